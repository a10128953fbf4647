using System;

namespace Updater.Annotations
{
    /// <summary>
    /// Marks a parameter that callers must not pass as null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field |
        AttributeTargets.Method | AttributeTargets.ReturnValue)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks the method that raises PropertyChanged, so analyzers know its argument is a property
    /// name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
