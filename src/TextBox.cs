using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiriDor
{
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty InsideHeightProperty;

        public static readonly DependencyProperty IsPasswordProperty;

        public static readonly DependencyProperty PlaceholderProperty;

        public static readonly DependencyProperty CornerRadiusProperty;

        public static readonly DependencyProperty BorderBrushFocusProperty;

        static TextBox()
        {
            InsideHeightProperty = DependencyProperty.Register("InsideHeight", typeof(double), typeof(TextBox));
            IsPasswordProperty = DependencyProperty.Register("IsPassword", typeof(bool), typeof(TextBox));
            PlaceholderProperty = DependencyProperty.Register("Placeholder", typeof(string), typeof(TextBox));
            CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(TextBox));
            BorderBrushFocusProperty = DependencyProperty.Register("BorderBrushFocus", typeof(Brush), typeof(TextBox), new PropertyMetadata(null));
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));
        }

        public System.Windows.Controls.Border BorderBox { get; set; }
        public double InsideHeight
        {
            get { return (double)GetValue(InsideHeightProperty); }
            set { SetValue(InsideHeightProperty, value); }
        }
        public bool IsPassword
        {
            get { return (bool)GetValue(IsPasswordProperty); }
            set { SetValue(IsPasswordProperty, value); }
        }


        public void SetPassword(string pPassword)
        {
            Password = pPassword;
            Text = pPassword;
            PasswordBox.Password = pPassword;
        }

        public string Password { get; set; }

        public System.Windows.Controls.PasswordBox PasswordBox { get; set; }
        public string Placeholder
        {
            get { return (string)GetValue(PlaceholderProperty); }
            set { SetValue(PlaceholderProperty, value); }
        }

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public Brush BorderBrushFocus
        {
            get { return (Brush)GetValue(BorderBrushFocusProperty); }
            set { SetValue(BorderBrushFocusProperty, value); }
        }

        public System.Windows.Controls.Label PlaceholderLabel { get; set; }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Text = "";
            Password = "";
            InsideHeight = this.Height - 4;
            this.ApplyTemplate();
            if (IsPassword)
            {
                BorderBox = this.Template.FindName("_border", this) as System.Windows.Controls.Border;
                PlaceholderLabel = this.Template.FindName("_placeholder", this) as System.Windows.Controls.Label;
                PlaceholderLabel.Opacity = 1;
                TextBoxScrollViewer = this.Template.FindName("PART_ContentHost", this) as System.Windows.Controls.ScrollViewer;
                TextBoxScrollViewer.Visibility = Visibility.Collapsed;
                PasswordBox = this.Template.FindName("_passwordbox", this) as System.Windows.Controls.PasswordBox;

                PasswordBox.Password = Password;
                PasswordBox.Visibility = Visibility.Visible;
                PasswordBox.PasswordChanged += PasswordBox_PasswordChanged;
                PasswordBox.GotFocus += PasswordBox_GotFocus;
                PasswordBox.LostFocus += PasswordBox_LostFocus;
            }
        }
        public System.Windows.Controls.ScrollViewer TextBoxScrollViewer;
        private void _textbox_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            BorderBox.BorderBrush = this.BorderBrush;
            PlaceholderLabel.Opacity = Password == "" ? 1 : 0;
        }

        private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            BorderBox.BorderBrush = BorderBrushFocus;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Password = PasswordBox.Password;
            Text = Password;
            PlaceholderLabel.Opacity = Password == "" ? 1 : 0;
        }

    }
}
