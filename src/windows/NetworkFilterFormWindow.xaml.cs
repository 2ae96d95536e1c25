/*
 * Modal form that collects one filter rule and writes it into a NetworkFilterConfigData record.
 * OpenAdd starts from a fresh record with index 0, while OpenEdit keeps the record object taken
 * from the rule grid and fills the inputs from it; both block in ShowDialog until the form closes.
 * On save the inputs are checked and then turned into the record's stored and display fields. A
 * new record is handed to the shared rule window's Add; an edited record is already the object in
 * the grid, so only the counts are refreshed. Cancel and close discard input, because nothing is
 * written to the record before save.
 */
using System;
using System.Net.Http;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Input;
using MiriDor.cores.StaticCall;
using MiriDor.models;
using MiriDor.windows;
using System.Windows.Controls;

namespace MiriDor.windows
{
    /// <summary>
    /// NetworkFilterFormWindow.xaml 的交互逻辑
    /// </summary>
    public partial class NetworkFilterFormWindow : Window
    {
        /// <summary>
        /// Record being filled. OpenAdd or OpenEdit sets it before ShowDialog, and only
        /// btn_save_Click writes to it.
        /// </summary>
        private NetworkFilterConfigData data = null;

        public NetworkFilterFormWindow()
        {
            InitializeComponent();
        }

        private void panel_header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void btn_window_min_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void OpenAdd()
        {
            Title = "添加规则";
            label_window_title.Content = "添加规则";

            // Index 0 marks a new rule for btn_save_Click; the rule window's Add assigns the real
            // index later.
            data = new NetworkFilterConfigData
            {
                index = 0,
            };

            ShowDialog();
        }

        public void OpenEdit(NetworkFilterConfigData pData)
        {
            Title = "编辑规则";
            label_window_title.Content = "编辑规则";

            // The caller's own object is kept, so a successful save changes the grid row in place.
            data = pData;

            text_name.Text = pData.name;

            combobox_type.SelectedIndex = pData.type;
            combobox_mode.SelectedIndex = pData.mode;

            // Domain rules (type 3) keep their domain in the ipaddress field, so that one field
            // fills either the domain box or the IP box. The enabled states here match what
            // combobox_type_DropDownClosed sets.
            text_domain.Text = pData.type == (int)ProtocolMode.domain ? pData.ipaddress : "";
            text_domain.IsEnabled = pData.type == (int)ProtocolMode.domain;

            text_ipaddress.Text = pData.type == (int)ProtocolMode.domain ? "" : pData.ipaddress;
            text_ipaddress.IsEnabled = pData.type != (int)ProtocolMode.domain;

            text_port.Text = pData.type == (int)ProtocolMode.domain ? "" : pData.port;
            text_port.IsEnabled = pData.type != (int)ProtocolMode.domain;

            ShowDialog();
        }

        private void combobox_type_DropDownClosed(object sender, EventArgs e)
        {
            // Index 3 is domain resolution, which takes only a domain; the other protocol choices
            // take IP and port instead.
            int selectedindex = combobox_type.SelectedIndex;
            text_domain.IsEnabled = selectedindex == (int)ProtocolMode.domain;
            text_ipaddress.IsEnabled = selectedindex != (int)ProtocolMode.domain;
            text_port.IsEnabled = selectedindex != (int)ProtocolMode.domain;
        }

        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            string name = text_name.Text.Trim();
            int type = combobox_type.SelectedIndex;
            int mode = combobox_mode.SelectedIndex;
            string domain = text_domain.Text.Trim();
            string ipaddress = text_ipaddress.Text.Trim();
            string port = text_port.Text.Trim();

            if (name == "")
            {
                name = "未命名规则";
            }
            // Both checks return before any field of data is touched, so a rejected save leaves an
            // edited rule unchanged.
            if (type == (int)ProtocolMode.domain && domain == "")
            {
                CoreMessageHelper.Alert("请配置域名地址", "无虑包机");
                return;
            }
            // A protocol rule needs at least one of IP or port; either one alone is accepted.
            if (type < (int)ProtocolMode.domain && ipaddress == "" && port == "")
            {
                CoreMessageHelper.Alert("请配置IP规则或端口规则", "无虑包机");
                return;
            }

            data.name = name;
            data.type = type;
            data.typeShow = GetTypeShow(type);
            data.mode = mode;
            data.modeShow = GetModeShow(mode);
            // Example: type 1 with an empty IP and port 443 gives ipaddressLimit false, an empty
            // ipaddress shown as -, portLimit true and port shown as 443. For type 3 the domain
            // goes into ipaddress with ipaddressLimit true and no port.
            data.ipaddressLimit = type == (int)ProtocolMode.domain ? true : type < (int)ProtocolMode.domain && ipaddress != "" ? true : false;
            data.ipaddress = type == (int)ProtocolMode.domain ? domain : data.ipaddressLimit ? ipaddress : "";
            data.ipaddressShow = type == (int)ProtocolMode.domain ? domain : data.ipaddressLimit ? data.ipaddress : "-";
            data.portLimit = type != (int)ProtocolMode.domain && type < (int)ProtocolMode.domain && port != "" ? true : false;
            data.port = type == (int)ProtocolMode.domain ? "" : data.portLimit ? port : "";
            data.portShow = data.portLimit ? port : "-";

            //如果是新增规则，提交后执行新增操作
            if (data.index == 0)
            {
                CoreRun.NetworkFilterWindow.Add(data);
            }
            else
            {
                //如果是编辑规则，刷新类属性
                data.SetPropertyChanged();
                // The edited record is already in the grid's list, so after the refresh only the
                // enabled and disabled counts need recomputing.
                CoreRun.NetworkFilterWindow.UpdateCount();
            }
            Close();
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Maps the combobox index to the grid label, and any value outside 0 to 3 shows -.
        /// GetModeShow does the same for 0 and 1.
        /// </summary>
        private string GetTypeShow(int pType)
        {
            if (pType == (int)ProtocolMode.all)
            {
                return "全部协议";
            }
            else if (pType == (int)ProtocolMode.tcp)
            {
                return "TCP协议";
            }
            else if (pType == (int)ProtocolMode.udp)
            {
                return "UDP协议";
            }
            else if (pType == (int)ProtocolMode.domain)
            {
                return "域名解析";
            }
            else
            {
                return "-";
            }
        }

        private string GetModeShow(int pMode)
        {
            if (pMode == 0)
            {
                return "禁止访问";
            }
            else if (pMode == 1)
            {
                return "本地放行";
            }
            else
            {
                return "-";
            }
        }
    }
}
