/*
 * A themed replacement for MessageBox. Show picks an owner, builds the window, runs it modally and
 * turns its outcome into a MessageBoxResult. The constructor fills bindable text, visibility and
 * brush properties before InitializeComponent: button labels by dialog kind, then caller
 * overrides, then icon and colours. Everything is localized through L. Click handlers, the close
 * button and Escape each write Result and close the dialog by setting DialogResult. If anything
 * throws, Show logs it and falls back to the system MessageBox, or to a default answer when custom
 * button labels were requested.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Updater.Localization;

namespace Updater
{
  
	public partial class NotificationWindow : Window
	{
		/// <summary>
		/// Dialog kind fixed at construction; it decides default focus, Cancel visibility and which
		/// MessageBoxResult each button reports.
		/// </summary>
		private readonly MessageBoxButton _buttons;

		public string CancelText
		{
			get { return L("Отмена", "Cancel", "ยกเลิก"); }
		}

		public Visibility CancelButtonVisibility
		{
			get
			{
				// Only YesNoCancel shows a third Cancel button; OKCancel uses the secondary button
				// for Cancel instead.
				return _buttons == MessageBoxButton.YesNoCancel
					? Visibility.Visible
					: Visibility.Collapsed;
			}
		}

		/// <summary>
		/// The Loaded handler focuses the primary button only for OK-only dialogs; OKCancel, YesNo
		/// and YesNoCancel focus the secondary (Cancel/No) button.
		/// </summary>
		public bool PrimaryIsDefault
		{
			get { return _buttons == MessageBoxButton.OK; }
		}

		public bool SecondaryIsDefault
		{
			get { return !PrimaryIsDefault; }
		}

		/// <summary>
		/// These are set once in the constructor, before DataContext is assigned, and raise no
		/// change notification, so the XAML reads them once as final values.
		/// </summary>
		public string Header { get; private set; }
		public string Text { get; private set; }
		public string PrimaryButtonText { get; private set; }
		public string SecondaryButtonText { get; private set; }
		public Visibility SecondaryButtonVisibility { get; private set; }
		public string CloseText { get; private set; }
		public string IconText { get; private set; }
		public string IconAsset { get; private set; }
		public Visibility InfoIconVisibility { get; private set; }
		public Visibility WarningIconVisibility { get; private set; }
		public Visibility ConfirmIconVisibility { get; private set; }
		public string TypeText { get; private set; }
		public Brush AccentBrush { get; private set; }
		public Brush IconSurfaceBrush { get; private set; }
		/// <summary>
		/// Stays None if the window closes without any handler setting it; Show then substitutes
		/// DefaultResult.
		/// </summary>
		public MessageBoxResult Result { get; private set; }

		public NotificationWindow(
			string header,
			string text,
			MessageBoxButton buttons = MessageBoxButton.OK,
			MessageBoxImage image = MessageBoxImage.Information,
			string primaryButtonText = null,
			string secondaryButtonText = null
		)
		{
			// Null, empty or whitespace headers fall back to the launcher title.
			Header = String.IsNullOrWhiteSpace(header) ? "Symeria Launcher" : header;
			Text = text ?? String.Empty;
			_buttons = buttons;
			CloseText = L("Закрыть", "Close", "ปิด");
			// Defaults are set first so the non-blank overrides below replace them;
			// whitespace-only overrides are ignored. For OK dialogs a secondary override changes
			// only the text, since the button stays collapsed.
			ConfigureButtons(buttons);

			if (!String.IsNullOrWhiteSpace(primaryButtonText))
				PrimaryButtonText = primaryButtonText;

			if (!String.IsNullOrWhiteSpace(secondaryButtonText))
				SecondaryButtonText = secondaryButtonText;

			ConfigureIcon(image);
			// Every bound property is assigned before this, so the initial bindings see complete
			// values.
			InitializeComponent();
			DataContext = this;

			Loaded += (sender, args) =>
			{
				if (PrimaryIsDefault)
					PrimaryButton.Focus();
				else
					SecondaryButton.Focus();

				// Animation honours the system client-area animation setting. The window fades
				// from 0 to 1 over 180 ms while the named DialogScale transform grows from 98% to
				// 100% over 200 ms.
				if (SystemParameters.ClientAreaAnimation)
				{
					BeginAnimation(
						OpacityProperty,
						new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(180))
					);

					DialogScale.BeginAnimation(
						ScaleTransform.ScaleXProperty,
						new DoubleAnimation(0.98, 1.0, TimeSpan.FromMilliseconds(200))
					);

					DialogScale.BeginAnimation(
						ScaleTransform.ScaleYProperty,
						new DoubleAnimation(0.98, 1.0, TimeSpan.FromMilliseconds(200))
					);
				}
			};
		}

		public static MessageBoxResult Show(
			Window owner,
			string text,
			string header = null,
			MessageBoxButton buttons = MessageBoxButton.OK,
			MessageBoxImage image = MessageBoxImage.Information,
			string primaryButtonText = null,
			string secondaryButtonText = null
		)
		{
			try
			{
				// With no owner given, the first active application window is used, otherwise
				// MainWindow. Without an Application the owner stays null and the dialog is shown
				// unowned.
				if (owner == null)
				{
					owner = Application.Current?
						.Windows
						.OfType<Window>()
						.FirstOrDefault(w => w.IsActive)
						?? Application.Current?.MainWindow;
				}

				var window = new NotificationWindow(
					header,
					text,
					buttons,
					image,
					primaryButtonText,
					secondaryButtonText
				);

				// A hidden owner is not attached.
				if (owner != null && owner.IsVisible)
					window.Owner = owner;

				window.ShowDialog();
				// A window closed without a handler, for example by the system menu, reports None
				// and is mapped to the dismissal answer.
				return window.Result == MessageBoxResult.None
					? DefaultResult(buttons)
					: window.Result;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("[NotificationWindow] " + ex);

				// The system MessageBox cannot show custom labels, so the dismissal answer is
				// returned without asking the user.
				if (primaryButtonText != null || secondaryButtonText != null)
					return DefaultResult(buttons);

				return MessageBox.Show(
					text ?? String.Empty,
					header ?? "Symeria Launcher",
					buttons,
					image
				);
			}
		}

		/// <summary>
		/// The answer a dismissal means: OKCancel and YesNoCancel give Cancel, YesNo gives No, and
		/// OK or any other value gives OK.
		/// </summary>
		private static MessageBoxResult DefaultResult(MessageBoxButton buttons)
		{
			switch (buttons)
			{
				case MessageBoxButton.OKCancel:
				case MessageBoxButton.YesNoCancel:
					return MessageBoxResult.Cancel;

				case MessageBoxButton.YesNo:
					return MessageBoxResult.No;

				default:
					return MessageBoxResult.OK;
			}
		}

		private void ConfigureButtons(MessageBoxButton buttons)
		{
			switch (buttons)
			{
				case MessageBoxButton.OKCancel:
					PrimaryButtonText = L("OK", "OK", "ตกลง");
					SecondaryButtonText = L("Отмена", "Cancel", "ยกเลิก");
					SecondaryButtonVisibility = Visibility.Visible;
					break;

				case MessageBoxButton.YesNo:
				case MessageBoxButton.YesNoCancel:
					PrimaryButtonText = L("Да", "Yes", "ใช่");
					SecondaryButtonText = L("Нет", "No", "ไม่");
					SecondaryButtonVisibility = Visibility.Visible;
					break;

				default:
					PrimaryButtonText = L("OK", "OK", "ตกลง");
					SecondaryButtonText = String.Empty;
					SecondaryButtonVisibility = Visibility.Collapsed;
					break;
			}
		}

		/// <summary>
		/// All three icon visibilities are reset first so exactly one ends up visible. Error and
		/// Warning share the warning image and differ only in label and colour. Information, None
		/// and any other value take the info branch.
		/// </summary>
		private void ConfigureIcon(MessageBoxImage image)
		{
			InfoIconVisibility = Visibility.Collapsed;
			WarningIconVisibility = Visibility.Collapsed;
			ConfirmIconVisibility = Visibility.Collapsed;

			switch (image)
			{
				case MessageBoxImage.Error:
					IconText = "!";
					IconAsset = "pictures/ui/icon_warning.png";
					WarningIconVisibility = Visibility.Visible;
					TypeText = L("ОШИБКА", "ERROR", "ข้อผิดพลาด");
					SetSemanticColors(Color.FromRgb(255, 100, 88));
					break;

				case MessageBoxImage.Warning:
					IconText = "!";
					IconAsset = "pictures/ui/icon_warning.png";
					WarningIconVisibility = Visibility.Visible;
					TypeText = L("ПРЕДУПРЕЖДЕНИЕ", "WARNING", "คำเตือน");
					SetSemanticColors(Color.FromRgb(245, 178, 67));
					break;

				case MessageBoxImage.Question:
					IconText = "?";
					IconAsset = "pictures/ui/icon_confirm.png";
					ConfirmIconVisibility = Visibility.Visible;
					TypeText = L("ПОДТВЕРЖДЕНИЕ", "CONFIRMATION", "ยืนยัน");
					SetSemanticColors(Color.FromRgb(168, 91, 255));
					break;

				default:
					IconText = "i";
					IconAsset = "pictures/ui/icon_info.png";
					InfoIconVisibility = Visibility.Visible;
					TypeText = L("УВЕДОМЛЕНИЕ", "NOTIFICATION", "แจ้งเตือน");
					SetSemanticColors(Color.FromRgb(143, 201, 232));
					break;
			}
		}

		private void SetSemanticColors(Color accent)
		{
			AccentBrush = new SolidColorBrush(accent);
			// Alpha 34 of 255 is about 13% opacity; for example the info accent (143, 201, 232)
			// gives a surface of ARGB (34, 143, 201, 232).
			IconSurfaceBrush = new SolidColorBrush(Color.FromArgb(34, accent.R, accent.G, accent.B));
		}

		/// <summary>
		/// Any language other than Rus or Thai, including new enum values, gets the English text.
		/// </summary>
		private static string L(string rus, string eng, string thai)
		{
			switch (LangInfo.Lang)
			{
				case Languages.Rus:
					return rus;

				case Languages.Thai:
					return thai;

				default:
					return eng;
			}
		}

		private void PrimaryButton_Click(object sender, RoutedEventArgs e)
		{
			// YesNo and YesNoCancel report Yes; every other kind reports OK. Setting DialogResult
			// ends ShowDialog.
			Result = _buttons == MessageBoxButton.YesNo ||
					 _buttons == MessageBoxButton.YesNoCancel
				? MessageBoxResult.Yes
				: MessageBoxResult.OK;

			DialogResult = true;
		}

		private void SecondaryButton_Click(object sender, RoutedEventArgs e)
		{
			// OKCancel reports Cancel; YesNo and YesNoCancel report No.
			Result = _buttons == MessageBoxButton.OKCancel
				? MessageBoxResult.Cancel
				: MessageBoxResult.No;

			DialogResult = false;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			Result = MessageBoxResult.Cancel;
			DialogResult = false;
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			// The close button counts as a dismissal, so it reports the same answer as Escape.
			Result = DefaultResult(_buttons);
			DialogResult = false;
		}

		private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove is called only while the left button is still down, because WPF throws from
			// DragMove otherwise.
			if (e.LeftButton == MouseButtonState.Pressed)
				DragMove();
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Escape)
				return;

			// Marked handled in the preview phase so the focused button never sees Escape.
			e.Handled = true;
			Result = DefaultResult(_buttons);
			DialogResult = false;
		}
	}
}
