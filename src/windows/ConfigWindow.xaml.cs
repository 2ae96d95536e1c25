/*
 * Settings window: section buttons on the left, the settings in a scrolling panel on the right.
 * A section button scrolls the panel to its section, and scrolling marks the button of the section
 * in view. Each control shows the current CoreConfig value when the window loads; every change sets
 * the CoreConfig field and writes it to config.ini at once, under the key CoreConfig.Read reads;
 * the protocol is only written, since the driver in use changes at the next start.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MiriDor.windows
{
    public partial class ConfigWindow : Window
    {
        //分类按钮与对应区域的位置
        private List<ConfigWindowButtonPos> ButtonPosList = new List<ConfigWindowButtonPos>();

        public ConfigWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //读取当前配置（代理协议为下次启动使用的协议）
            string protocol = CoreConfig.GetString("ProxyProtocolMode", CoreConfig.proxyProtocolMode).ToLower();
            radio_protocol_v5.IsChecked = protocol == "v5";
            radio_protocol_v4.IsChecked = protocol == "v4";
            radio_protocol_lsp.IsChecked = protocol == "lsp";
            checkbox_udp_proxy.IsChecked = CoreConfig.enableUDPProxy;
            radio_mode_process.IsChecked = CoreConfig.ProxyMode != "global";
            radio_mode_global.IsChecked = CoreConfig.ProxyMode == "global";

            checkbox_dns_proxy.IsChecked = CoreConfig.enableDNSProxy;
            edit_dns_ip.Text = CoreConfig.DNSServerIpAddress;
            edit_dns_port.Text = CoreConfig.DNSServerPort.ToString();

            checkbox_auto_switch.IsChecked = CoreConfig.enableAutoSwitch;
            edit_auto_switch_timer.Text = CoreConfig.autoSwitchTimer.ToString();
            checkbox_node_state_check.IsChecked = CoreConfig.enableNodeStateCheck;

            checkbox_auto_minimize.IsChecked = CoreConfig.enableAutoMinimize;
            checkbox_disable_exit_handle.IsChecked = CoreConfig.disableProcessExitHandle;
            checkbox_process_exclude.IsChecked = CoreConfig.enableProcessExclude;

            //计算各区域在滚动面板中的位置
            UpdateLayout();
            AddButtonPos(btn_section_proxy, section_proxy);
            AddButtonPos(btn_section_dns, section_dns);
            AddButtonPos(btn_section_node, section_node);
            AddButtonPos(btn_section_process, section_process);
            SetActiveButton(btn_section_proxy);
        }

        private void AddButtonPos(Button pButton, FrameworkElement pSection)
        {
            double start = pSection.TranslatePoint(new Point(0, 0), panel_sections).Y;
            ButtonPosList.Add(new ConfigWindowButtonPos() { Button = pButton, Start = start, End = start + pSection.ActualHeight });
        }

        //标记当前区域按钮
        private void SetActiveButton(Button pButton)
        {
            foreach (ConfigWindowButtonPos pos in ButtonPosList)
            {
                pos.Button.FontWeight = pos.Button == pButton ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        private void btn_section_Click(object sender, RoutedEventArgs e)
        {
            foreach (ConfigWindowButtonPos pos in ButtonPosList)
            {
                if (pos.Button == sender) scroll_content.ScrollToVerticalOffset(pos.Start);
            }
        }

        private void scroll_content_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (ButtonPosList.Count == 0) return;
            double offset = scroll_content.VerticalOffset;
            //已滚动到底部时标记最后一个区域
            if (scroll_content.ScrollableHeight > 0 && offset >= scroll_content.ScrollableHeight)
            {
                SetActiveButton(ButtonPosList[ButtonPosList.Count - 1].Button);
                return;
            }
            foreach (ConfigWindowButtonPos pos in ButtonPosList)
            {
                if (offset >= pos.Start && offset < pos.End)
                {
                    SetActiveButton(pos.Button);
                    return;
                }
            }
        }

        private void panel_header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #region 代理协议

        private void radio_protocol_Click(object sender, RoutedEventArgs e)
        {
            // Only config.ini changes: the driver in use, and CoreConfig.proxyProtocolMode with it,
            // stay as they are until the next start.
            string mode = ((FrameworkElement)sender).Tag.ToString();
            if (mode == CoreConfig.GetString("ProxyProtocolMode", CoreConfig.proxyProtocolMode).ToLower()) return;
            CoreConfig.SetString("ProxyProtocolMode", mode);
            CoreMessageHelper.Alert("代理协议已修改，下次启动客户端时生效", "无虑包机");
        }

        private void checkbox_udp_proxy_Click(object sender, RoutedEventArgs e)
        {
            CoreConfig.enableUDPProxy = checkbox_udp_proxy.IsChecked == true;
            CoreConfig.SetBoolear("EnableUDPProxy", CoreConfig.enableUDPProxy);
        }

        private void radio_proxy_mode_Click(object sender, RoutedEventArgs e)
        {
            CoreConfig.ProxyMode = ((FrameworkElement)sender).Tag.ToString();
            CoreConfig.SetString("ProxyMode", CoreConfig.ProxyMode);
        }

        #endregion

        #region DNS

        private void checkbox_dns_proxy_Click(object sender, RoutedEventArgs e)
        {
            CoreConfig.enableDNSProxy = checkbox_dns_proxy.IsChecked == true;
            CoreConfig.SetBoolear("EnableDNSProxy", CoreConfig.enableDNSProxy);
        }

        private void edit_dns_ip_LostFocus(object sender, RoutedEventArgs e)
        {
            string text = edit_dns_ip.Text.Trim();
            if (IPAddress.TryParse(text, out IPAddress ip) && ip.AddressFamily == AddressFamily.InterNetwork && text.Split('.').Length == 4)
            {
                CoreConfig.DNSServerIpAddress = text;
                CoreConfig.SetString("DNSServerIpAddress", text);
            }
            else edit_dns_ip.Text = CoreConfig.DNSServerIpAddress;
        }

        private void edit_dns_port_LostFocus(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(edit_dns_port.Text.Trim(), out int port) && port >= 1 && port <= 65535)
            {
                CoreConfig.DNSServerPort = port;
                CoreConfig.SetInt("DNSServerPort", port);
            }
            else edit_dns_port.Text = CoreConfig.DNSServerPort.ToString();
        }

        #endregion

        #region 节点

        private void checkbox_auto_switch_Click(object sender, RoutedEventArgs e)
        {
            CoreConfig.enableAutoSwitch = checkbox_auto_switch.IsChecked == true;
            CoreConfig.SetBoolear("EnableAutoSwitch", CoreConfig.enableAutoSwitch);
            if (CoreConfig.enableAutoSwitch && CoreRun.RunPage != null) CoreRun.RunPage.StartAutoSwitch();
        }

        private void edit_auto_switch_timer_LostFocus(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(edit_auto_switch_timer.Text.Trim(), out int minutes) && minutes >= 1)
            {
                CoreConfig.autoSwitchTimer = minutes;
                CoreConfig.SetInt("AutoSwitchTimer", minutes);
            }
            else edit_auto_switch_timer.Text = CoreConfig.autoSwitchTimer.ToString();
        }

        private void checkbox_node_state_check_Click(object sender, RoutedEventArgs e)
        {
            CoreConfig.enableNodeStateCheck = checkbox_node_state_check.IsChecked == true;
            CoreConfig.SetBoolear("EnableNodeStateCheck", CoreConfig.enableNodeStateCheck);
        }

        #endregion

        #region 进程

        private void checkbox_auto_minimize_Click(object sender, RoutedEventArgs e)
        {
            CoreConfig.enableAutoMinimize = checkbox_auto_minimize.IsChecked == true;
            CoreConfig.SetBoolear("EnableAutoMinimize", CoreConfig.enableAutoMinimize);
        }

        private void checkbox_disable_exit_handle_Click(object sender, RoutedEventArgs e)
        {
            CoreConfig.disableProcessExitHandle = checkbox_disable_exit_handle.IsChecked == true;
            CoreConfig.SetBoolear("DisableProcessExitHandle", CoreConfig.disableProcessExitHandle);
        }

        private void checkbox_process_exclude_Click(object sender, RoutedEventArgs e)
        {
            CoreConfig.enableProcessExclude = checkbox_process_exclude.IsChecked == true;
            CoreConfig.SetBoolear("EnableProcessExclude", CoreConfig.enableProcessExclude);
            CoreConfig.LoadProcessExcludeList();
        }

        private void btn_process_config_Click(object sender, RoutedEventArgs e)
        {
            new ProcessConfigWindow() { Owner = this }.ShowDialog();
        }

        #endregion
    }
}
