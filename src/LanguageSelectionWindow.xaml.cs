/*
 * A modal dialog for choosing between Russian and English that relabels itself in the chosen
 * language as soon as a radio button is checked, and hands the choice back through
 * SelectedLanguage and DialogResult. The constructor attaches the Checked handlers before it
 * checks a button, so SelectedLanguage and every text are filled in before the window appears.
 * Once the window has loaded, focus goes to the button that matches the current choice.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Markup;
using Updater.Localization;

namespace Updater
{
    public partial class LanguageSelectionWindow : Window
    {
        public Languages SelectedLanguage { get; private set; }

        public LanguageSelectionWindow(Languages suggestedLanguage)
        {
            InitializeComponent();
            // These handlers are attached before the initial IsChecked assignment below so that
            // the assignment itself runs SelectLanguage. In the other order, SelectedLanguage
            // would keep its default value and this code would not set the texts.
            RussianButton.Checked += (sender, args) => SelectLanguage(Languages.Rus);
            EnglishButton.Checked += (sender, args) => SelectLanguage(Languages.Eng);

            // Any value other than Rus falls back to English.
            if (suggestedLanguage == Languages.Rus)
            {
                RussianButton.IsChecked = true;
            }
            else
            {
                EnglishButton.IsChecked = true;
            }

            // Focus is set only after the window has loaded, and it follows whichever language is
            // selected at that moment.
            Loaded += (sender, args) =>
            {
                if (SelectedLanguage == Languages.Rus)
                {
                    RussianButton.Focus();
                }
                else
                {
                    EnglishButton.Focus();
                }
            };
        }

        private void SelectLanguage(Languages language)
        {
            SelectedLanguage = language;
            bool isRu = language == Languages.Rus;
            Language = XmlLanguage.GetLanguage(isRu ? "ru-RU" : "en-US");
            Title = HeaderText.Text = isRu ? "Выберите язык" : "Choose your language";
            DescriptionText.Text = isRu
                ? "Затем выберите папку для файлов игры."
                : "Next, choose the folder for your game files.";
            ContinueButton.Content = isRu ? "Продолжить" : "Continue";
            string closeLabel = isRu ? "Закрыть лаунчер" : "Close launcher";
            CloseButton.ToolTip = closeLabel;
            // The close button's tooltip and its automation name use the same text, so screen
            // readers announce the same label that sighted users see.
            AutomationProperties.SetName(CloseButton, closeLabel);
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // On a window opened with ShowDialog, setting DialogResult closes it, and ShowDialog
            // returns this value.
            DialogResult = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove is valid only while the left button is down; WPF throws
                // InvalidOperationException otherwise.
                DragMove();
            }
        }
    }
}
