/*
 * Modal dialog that adds one process name to the normal, release or exclude list of the
 * ItemProcessConfigWindow that opened it. It must be shown through one of the three Open methods.
 * Each one stores the owner window and a target key, sets the title, then blocks in ShowDialog. On
 * submit the trimmed name is passed to the add method that matches the key, and the dialog closes
 * only when that method returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Net.Http;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace MiriDor.windows
{
    public partial class ItemProcessAddWindow : Window
    {
        #region 私有变量
        /// <summary>
        /// The key is "normal", "release" or "exclude" and picks the list on submit; it stays empty
        /// until an Open method runs.
        /// </summary>
        string target = "";
        /// <summary>
        /// This is the config window whose lists receive the name; an Open method sets it and
        /// closing clears it.
        /// </summary>
        ItemProcessConfigWindow window = null;
        #endregion

        /// <summary>
        /// 构造
        /// </summary>
        public ItemProcessAddWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 关闭之后
        /// </summary>
        private void Window_Closed(object sender, System.EventArgs e)
        {
            // Dropping the reference on close means the dialog no longer holds the config window.
            window = null;
        }

        /// <summary>
        /// 拖动窗口
        /// </summary>
        private void panel_header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed) this.DragMove();
        }

        /// <summary>
        /// 最小化窗口
        /// </summary>
        private void btn_window_min_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 添加普通进程
        /// </summary>
        public void OpenForNormal(ItemProcessConfigWindow pWindow)
        {
            // The owner and key are set before ShowDialog because that call blocks until the
            // dialog closes, and submit reads both in the meantime.
            window = pWindow;
            target = "normal";
            this.Title = "手动添加普通进程";
            window_title.Content = "手动添加普通进程";
            // ShowDialog returns only once the dialog closes, after an add or a cancel, so the
            // caller resumes from here.
            this.ShowDialog();
        }

        /// <summary>
        /// 添加释放进程
        /// </summary>
        public void OpenForRelease(ItemProcessConfigWindow pWindow)
        {
            window = pWindow;
            target = "release";
            this.Title = "手动添加释放进程";
            window_title.Content = "手动添加释放进程";
            this.ShowDialog();
        }

        /// <summary>
        /// 添加排除进程
        /// </summary>
        public void OpenForExclude(ItemProcessConfigWindow pWindow)
        {
            window = pWindow;
            target = "exclude";
            this.Title = "手动添加排除进程";
            window_title.Content = "手动添加排除进程";
            this.ShowDialog();
        }

        /// <summary>
        /// 提交添加
        /// </summary>
        private void btn_submit_Click(object sender, RoutedEventArgs e)
        {
            bool result = false;
            string processText = edit_process.Text.Trim();
            // Trimming makes whitespace-only input count as empty, so it is rejected without
            // calling any add method.
            if (processText == "") { CoreMessageHelper.Alert("请输入进程名称", "无虑包机"); return; }
            // A key other than the three cases leaves result false, so the dialog stays open.
            switch (target)
            {
                case "normal": result = window.ProcessNormalListAdd(processText); break;
                case "release": result = window.ProcessReleaseListAdd(processText); break;
                case "exclude": result = window.ProcessExcludeListAdd(processText); break;
            }
            // When the add method returns false the dialog stays open with the typed name so it
            // can be corrected and submitted again.
            if (result) this.Close();
        }

        /// <summary>
        /// 取消添加
        /// </summary>
        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
