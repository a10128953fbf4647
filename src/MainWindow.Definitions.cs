/*
 * Holds two fixed time spans and a private, memberless exception type for the main window.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Updater
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private static readonly TimeSpan SlideInterval = TimeSpan.FromSeconds(9);
        /// <summary>
        /// 120 seconds, which is two minutes.
        /// </summary>
        private static readonly TimeSpan ServerStatusStaleAfter = TimeSpan.FromSeconds(120);

        /// <summary>
        /// Private and nested, so only MainWindow code can throw or catch it by type.
        /// </summary>
        private sealed class GameClientRunningException : Exception
        {
        }
    }
}
