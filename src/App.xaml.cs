using System.Windows;

namespace Updater
{
    /// <summary>
    /// Opens MainWindow through StartupUri; the window itself runs the startup sequence.
    /// </summary>
    public partial class App : Application
    {
    }
}
