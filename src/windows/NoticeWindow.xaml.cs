/*
 * Shows a borderless notice in the lower-right corner of the work area, sliding up over 300 ms
 * unless animation is disabled. Open fills the title and text, appends any caller buttons and, for
 * a positive timeout, starts a one-second countdown. The countdown shows the remaining seconds
 * after the window title and closes the window once it reaches zero. The URL overload builds one
 * button that opens a link and closes the window, then hands off to the main Open. Show is
 * non-modal, so Open returns at once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows.Threading;

namespace MiriDor.windows
{
    public partial class NoticeWindow : Window
    {
        /// <summary>
        /// Created only when Open gets a positive timeout, so it stays null otherwise.
        /// </summary>
        DispatcherTimer AutoCloseTimer;
        private bool _disbleAnimation = false;
        string WindowTitle = "";
        /// <summary>
        /// Seconds left in the countdown; -1 means no countdown was requested.
        /// </summary>
        int AutoCloseTimeout = -1;


        public NoticeWindow()
        {
            InitializeComponent();
        }


        /// <summary>
        /// A call with no arguments binds to the parameterless constructor, leaving animation
        /// enabled.
        /// </summary>
        public NoticeWindow(bool isDisbleAnimation = false)
        {
            InitializeComponent();
            _disbleAnimation = isDisbleAnimation;
        }


        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ClassExtend.HideBoundingBox(this);

            // The work area excludes the taskbar, so the notice sits just above it.
            double width = System.Windows.SystemParameters.WorkArea.Width;
            double height = System.Windows.SystemParameters.WorkArea.Height;

            if (!_disbleAnimation)
            {
                // Example: a 1920x1040 work area and a 320x200 window give Left 1580, and Top
                // animates from 1040 (off-screen) to 820.
                this.Top = height;
                this.Left = width - this.Width - 20;

                DoubleAnimation _doubleAnimation = new DoubleAnimation();
                _doubleAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(300));
                _doubleAnimation.From = height;
                _doubleAnimation.To = height - this.Height - 20;

                this.BeginAnimation(Window.TopProperty, _doubleAnimation);
            }
            else 
            {
                // Same final spot as the animated path, set at once.
                this.Top = height - this.Height - 20;
                this.Left = width - this.Width - 20;
            }

        }


        /// <summary>
        /// pAutoTimeout is in seconds, pTitle goes to the window caption, and pIsClosed false hides
        /// the close button so only a button or the timer can close the window.
        /// </summary>
        public void Open(string pNoticTitle, string pNoticContent, int pAutoTimeout = 0, string pTitle = "系统提醒", List<Button> pButtons = null, bool pIsClosed = true)
        {

            label_title.Content = pTitle;
            label_title.Content = pNoticTitle;
            label_content.Text = pNoticContent;

            // Kept separately so each tick rebuilds the caption from the plain title instead of
            // stacking suffixes.
            this.WindowTitle = pTitle;
            label_window_title.Content = pTitle;
            this.Title = pTitle;

            if (!pIsClosed)
                btn_window_close.Visibility = Visibility.Collapsed;

            if (pButtons != null)
            {
                //按钮排列
                foreach (var btn in pButtons)
                {
                    // A 5-unit left margin spaces the buttons apart in the right-aligned panel.
                    btn.Margin = new Thickness(5, 0, 0, 0);
                    panel_buttons.Children.Add(btn);
                }
            }

            //自动关窗
            if (pAutoTimeout > 0)
            {
                AutoCloseTimeout = pAutoTimeout;
                AutoCloseTimer = new DispatcherTimer();
                AutoCloseTimer.Tick += AutoCloseTimer_Tick;
                AutoCloseTimer.Interval = new TimeSpan(0, 0, 0, 1);
                AutoCloseTimer.Start();
            }

            Show();
        }


        private void AutoCloseTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Trace for a 3-second timeout: the ticks show (3), (2), (1), then (0), and the
                // fourth tick closes the window, about four seconds after Open.
                label_window_title.Content = WindowTitle + "(" + AutoCloseTimeout.ToString() + ")";

                if (AutoCloseTimeout <= 0)
                {
                    AutoCloseTimer.Stop();
                    Close();
                }

                AutoCloseTimeout--;
            }
            catch
            {

            }
        }


        /// <summary>
        /// Url窗口
        /// </summary>
        public void Open(string pNoticTitle, string pNoticContent, string pUrl, string pUrlBtnText = "查看详情", int pAutoTimeout = 0, string pTitle = "系统提醒")
        {
            var urlBtn = new Button();
            urlBtn.Content = pUrlBtnText;
            urlBtn.Style = (Style)this.FindResource("btn_primary");
            // The handler captures pUrl, and clicking opens it and dismisses the notice in one
            // step.
            urlBtn.Click += (object sender, RoutedEventArgs e) =>
            {
                CoreHelper.OpenUrl(pUrl);
                Close();                //关闭当前窗口
            };

            var buttons = new List<Button>();
            buttons.Add(urlBtn);

            // Passes true so the close button always stays visible on link notices.
            Open(pNoticTitle, pNoticContent, pAutoTimeout, pTitle, buttons, true);
        }


    }
}
