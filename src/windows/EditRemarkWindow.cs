/*
 * Dialog that edits the device remark: on load it shows the remark held in CoreConfig, and on
 * submit it trims the text, rejects an empty value and sends it to the service through
 * APIRequest.SaveDeviceRemark. Only a result of 0 counts as success; then the cached remark is
 * replaced, the main window's user info is refreshed and the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Http;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace MiriDor.windows
{
    public partial class EditRemarkWindow : Window
    {
        /// <summary>
        /// 构造
        /// </summary>
        public EditRemarkWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 拖动窗口
        /// </summary>
        private void panel_header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed) this.DragMove();
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 提交修改
        /// </summary>
        private void btn_submit_Click(object sender, RoutedEventArgs e)
        {
            // Trimming makes whitespace-only input count as empty, so it is rejected before any
            // request is sent.
            string remarkText = edit_remark.Text.Trim();
            if (remarkText == "") { CoreMessageHelper.Alert("请输入备注信息", "无虑包机"); return; }

            models.APIResponseData apiData = cores.APIRequest.SaveDeviceRemark(remarkText);
            if(apiData.result == 0) {
                // The local remark changes only after the service returns 0, so a failed save
                // leaves the cached value untouched.
                CoreConfig.deviceRemark = remarkText;
                CoreRun.MainWindow.UpdateUserInfo();
                CoreMessageHelper.Alert("备注信息保存成功", "无虑包机");
                this.Close();
                return;
            }

            // On any non-zero result the dialog stays open with the typed text so it can be
            // retried, and the alert shows the numeric result.
            CoreMessageHelper.Alert("备注信息保存失败[{0}]".TryFormat(apiData.result), "无虑包机");
        }

        /// <summary>
        /// 加载完成
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            edit_remark.Text = CoreConfig.deviceRemark;
        }

        /// <summary>
        /// 取消修改
        /// </summary>
        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
