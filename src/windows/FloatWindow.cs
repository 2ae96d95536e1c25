/*
 * Always-on-top floating panel that restores its last screen position from config, saves the
 * position again on every move, and refreshes its labels from global state once a second. Each
 * timer tick copies the formatted run time and, when changed, the total traffic and the "active
 * proxies / window limit" count into the labels. The tick does nothing while the float window
 * setting is off. Closing the panel stops the timer and clears the application's reference to it.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Net.Http;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Management;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;

namespace MiriDor.windows
{
    public partial class FloatWindow : Window
    {
        #region 私有变量
        DispatcherTimer SecondTimer = new DispatcherTimer();  // 1秒定时器
        /// <summary>
        /// These hold the values last drawn so the count label is rewritten only on change; as both
        /// start at 0, a count of 0 against a limit of 0 is never drawn.
        /// </summary>
        int LastProcessCount = 0;          // 上次进程数量
        int LastWindowLimit = 0;           // 上次窗口限制
        /// <summary>
        /// Starting empty makes the first non-empty traffic string count as a change and get drawn.
        /// </summary>
        string LastTotalFlowFormat = "";   // 上次总流量格式
        /// <summary>
        /// The position handlers, kept so that closing can remove them from the descriptors.
        /// </summary>
        EventHandler LeftChanged, TopChanged;   // 位置监听
        #endregion

        /// <summary>
        /// 构造
        /// </summary>
        public FloatWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 拖动
        /// </summary>
        private void window_MouseDragMove(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed) this.DragMove();
        }

        /// <summary>
        /// 更新节点窗口
        /// </summary>
        public void UpdateNodeWindowProxyCountData()
        {
            bool updateFlag = false;
            if (LastProcessCount != CoreGlobal.CurrentProxyNodeCount || LastWindowLimit != CoreConfig.userWindowLimit)
            {
                LastProcessCount = CoreGlobal.CurrentProxyNodeCount;
                LastWindowLimit = CoreConfig.userWindowLimit;
                updateFlag = true;
            }

            if (updateFlag)
            {
                // Invoke runs the label write on the UI thread, so callers on other threads can
                // use this method; from the timer tick it runs directly.
                this.Dispatcher.Invoke(() =>
                {
                    // With 3 active proxies and a limit of 5 the label reads "3/5".
                    label_process_count.Content = "{0}/{1}".TryFormat(LastProcessCount, LastWindowLimit);
                });
            }
        }

        /// <summary>
        /// 加载窗口
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //==读取窗口位置数据
            double t = 20;
            // The default puts the panel 20 down and one panel width (340) in from the right edge
            // of the work area, e.g. a 1920-wide work area gives left 1580.
            double l = SystemParameters.WorkArea.Width - 340;
            string[] wpos = CoreConfig.GetString("FloatWindowPosition", t.ToString(CultureInfo.InvariantCulture) + "," + l.ToString(CultureInfo.InvariantCulture)).Split(',');
            // The stored value is "top,left", the same order the change handlers below write it
            // in.
            t = Convert.ToDouble(wpos[0], CultureInfo.InvariantCulture);
            l = Convert.ToDouble(wpos[1], CultureInfo.InvariantCulture);
            this.Top = t;
            this.Left = l;

            //==监听窗口位置
            var LeftDescriptor = DependencyPropertyDescriptor.FromProperty(Window.LeftProperty, typeof(Window));
            // The handlers are attached after the restored Top and Left are applied, so loading
            // does not rewrite config; each later change to either coordinate saves both.
            LeftDescriptor.AddValueChanged(this, LeftChanged = (o, handle) =>
            {
                CoreConfig.SetString("FloatWindowPosition", this.Top.ToString(CultureInfo.InvariantCulture) + "," + this.Left.ToString(CultureInfo.InvariantCulture));
            });
            var TopDescriptor = DependencyPropertyDescriptor.FromProperty(Window.TopProperty, typeof(Window));
            TopDescriptor.AddValueChanged(this, TopChanged = (o, handle) =>
            {
                CoreConfig.SetString("FloatWindowPosition", this.Top.ToString(CultureInfo.InvariantCulture) + "," + this.Left.ToString(CultureInfo.InvariantCulture));
            });

            //==定时
            this.Topmost = true;
            SecondTimer.Tick += new EventHandler(SecondTimer_Tick);
            // One second, matching the run time shown in seconds.
            SecondTimer.Interval = new TimeSpan(0, 0, 0, 1);
            SecondTimer.Start();
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            SecondTimer.Stop();
            SecondTimer = null;
            // The descriptors hold their handlers strongly, so they are removed to let the closed
            // panel be freed; they are unset only if the panel closed before it loaded.
            if (LeftChanged != null) DependencyPropertyDescriptor.FromProperty(Window.LeftProperty, typeof(Window)).RemoveValueChanged(this, LeftChanged);
            if (TopChanged != null) DependencyPropertyDescriptor.FromProperty(Window.TopProperty, typeof(Window)).RemoveValueChanged(this, TopChanged);
            // Clearing the shared reference tells the rest of the application the panel is closed.
            CoreRun.FloatWindow = null;
        }

        /// <summary>
        /// 失去焦点前
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            try
            {
                Window window = (Window)sender;
                // Topmost is set again each time the panel loses focus to another window, so it
                // stays above other windows.
                window.Topmost = true;
            }
            catch { }
        }

        /// <summary>
        /// 定时任务
        /// </summary>
        private void SecondTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                //===非激活状态不更新
                if (!CoreConfig.enableFloatWindow) return;

                //===更新界面
                label_runtime.Content = CoreGlobal.RuntimeTimeFormat;
                if (LastTotalFlowFormat != CoreGlobal.TotalFlowFormat)
                {
                    LastTotalFlowFormat = CoreGlobal.TotalFlowFormat;
                    label_flow.Content = CoreGlobal.TotalFlowFormat;
                }
                UpdateNodeWindowProxyCountData();
            }
            catch (Exception ex)
            {
                // The exception is logged and the timer keeps running, so the next tick tries
                // again.
                CoreLogHelper.Exception(ex, "FloatWindow.SecondTimer_Tick", "");
            }
        }
    }
}
