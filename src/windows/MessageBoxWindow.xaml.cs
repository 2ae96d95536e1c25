/*
 * Modal message dialog used by CoreMessageHelper in place of the system message box. Show puts the
 * title, the message and a small glyph for the image into the window, offers OK (and Cancel for
 * OKCancel) and returns the choice; closing the window without a button counts as Cancel for
 * OKCancel and OK otherwise. Calls from other threads are run on the application's UI thread.
 */
using System.Windows;
using System.Windows.Media;

namespace MiriDor
{
    public partial class MessageBoxWindow : Window
    {
        private MessageBoxResult result = MessageBoxResult.OK;

        public MessageBoxWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the dialog and waits for the user. pSize is accepted for the callers ("max") and not used.
        /// </summary>
        public static MessageBoxResult Show(string pMessage, string pTitle, MessageBoxButton pButton, MessageBoxImage pImage, string pSize)
        {
            Application app = Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess())
            {
                return app.Dispatcher.Invoke(() => Show(pMessage, pTitle, pButton, pImage, pSize));
            }

            MessageBoxWindow window = new MessageBoxWindow();
            window.Title = pTitle;
            window.text_message.Text = pMessage;
            window.SetImage(pImage);
            if (pButton == MessageBoxButton.OKCancel)
            {
                window.btn_cancel.Visibility = Visibility.Visible;
                window.result = MessageBoxResult.Cancel;
            }

            Window owner = app?.MainWindow;
            if (owner != null && owner != window && owner.IsVisible)
            {
                window.Owner = owner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            window.ShowDialog();
            return window.result;
        }

        private void SetImage(MessageBoxImage pImage)
        {
            switch (pImage)
            {
                case MessageBoxImage.Error:
                    text_icon.Text = "×";
                    text_icon.Foreground = Brushes.Red;
                    break;
                case MessageBoxImage.Warning:
                    text_icon.Text = "!";
                    text_icon.Foreground = Brushes.DarkOrange;
                    break;
                case MessageBoxImage.Question:
                    text_icon.Text = "?";
                    text_icon.Foreground = Brushes.RoyalBlue;
                    break;
                case MessageBoxImage.Information:
                    text_icon.Text = "i";
                    text_icon.Foreground = Brushes.RoyalBlue;
                    break;
                default:
                    return;
            }
            text_icon.Visibility = Visibility.Visible;
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.OK;
            Close();
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.Cancel;
            Close();
        }
    }
}
