/*
 * Markup extensions that give XAML animation values which collapse when Windows client-area
 * animation is turned off: durations and key times become zero, and repeat-forever becomes a
 * single run. The system setting is read when ProvideValue runs as the markup loads, so objects
 * that already exist keep the values they were created with.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace Updater
{
    public sealed class MotionDurationExtension : MarkupExtension
    {
        public string Value { get; set; }

        public MotionDurationExtension(string value)
        {
            Value = value;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Value is parsed as an invariant-culture TimeSpan, so "0:0:0.25" gives 250 ms. Parse
            // runs only while animation is enabled, so an unparsable string throws FormatException
            // only in that case.
            return SystemParameters.ClientAreaAnimation
                ? new Duration(TimeSpan.Parse(Value, CultureInfo.InvariantCulture))
                : new Duration(TimeSpan.Zero);
        }
    }

    public sealed class MotionKeyTimeExtension : MarkupExtension
    {
        public string Value { get; set; }

        public MotionKeyTimeExtension(string value)
        {
            Value = value;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return KeyTime.FromTimeSpan(SystemParameters.ClientAreaAnimation
                ? TimeSpan.Parse(Value, CultureInfo.InvariantCulture)
                : TimeSpan.Zero);
        }
    }

    public sealed class MotionRepeatExtension : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return SystemParameters.ClientAreaAnimation
                ? RepeatBehavior.Forever
                : new RepeatBehavior(1);
        }
    }
}
