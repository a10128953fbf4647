/*
 * Click handlers for the tab buttons and the bonus-code button; each tab handler calls its Show
 * method.
 */
using System.Windows;

namespace Updater
{
    public partial class MainWindow
    {
        private void HomeTab_Click(object sender, RoutedEventArgs e)
        {
            ShowHomeTab();
        }

        private void NewsTab_Click(object sender, RoutedEventArgs e)
        {
            ShowNewsTab();
        }

        private void SettingsTab_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingsTab();
        }

        private void BonusCode_Click(object sender, RoutedEventArgs e)
        {
            // With no config loaded yet, the null link is passed on to OpenUrl as it is.
            OpenUrl(_updateConfig?.BonusLink);
        }
    }
}
