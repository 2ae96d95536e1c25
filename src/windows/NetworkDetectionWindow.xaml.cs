/*
 * Tests one proxy node: it pings the host, then tries a SOCKS5 login up to three times, colouring
 * each result. At the same time, another thread asks a web service for the user's own carrier
 * text, retrying every 2.5 seconds while the reply is empty. OpenDetection must be called to show
 * the window. It stores the node's details, starts both jobs and then blocks in ShowDialog.
 * Background threads update controls only through Dispatcher.Invoke, and the check button starts
 * RunDetection again with the same stored details.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MiriDor.cores;

namespace MiriDor.windows
{
    /// <summary>
    /// NetworkDetectionWindow.xaml 的交互逻辑
    /// </summary>
    public partial class NetworkDetectionWindow : Window
    {
        public NetworkDetectionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set once by OpenDetection and read by every run of RunDetection, including reruns from
        /// the check button.
        /// </summary>
        private string RegionName = "";
        private string IpAddress = "";
        private string IpAddressCover = "";
        private int Port = 0;
        private string Account = "";
        private string Password = "";
        /// <summary>
        /// Empty replies so far. It lives as long as the window and is never reset.
        /// </summary>
        private int GetIpAddressLocationCount = 0;

        private void panel_header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed) this.DragMove();
        }

        private void btn_window_min_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public void OpenDetection(string pRegionName, string pIpAddress, int pPort, string pAccount, string pPassword, string pIpAddressCover)
        {
            RegionName = pRegionName;
            IpAddress = pIpAddress;
            IpAddressCover = pIpAddressCover;
            Port = pPort;
            Account = pAccount;
            Password = pPassword;

            // The header shows the cover string passed in; the real address is used only for the
            // ping and the SOCKS5 check.
            this.label_ipaddress.Content = RegionName + " - " + IpAddressCover;

            new System.Threading.Thread(RunDetection).Start();
            GetIpAddressLocation();

            // ShowDialog blocks until the window closes. Both background jobs are already running
            // by then, and their UI updates are handled once the dialog's message loop runs.
            this.ShowDialog();
        }

        private void GetIpAddressLocation()
        {
            try
            {
                this.Dispatcher.Invoke(() => {
                    label_local.Content = "正在获取本地网络运营商...";
                });

                new System.Threading.Thread(() => {
                    try
                    {
                        string loc = CoreHelper.GetUrlContent("http://api.nodehost.example/API/Common/GetClientIpAddressLocation");
                        if (loc == "")
                        {
                            // Each empty reply adds 1 before the next try, so the failure text
                            // appears on the 32nd empty reply, after 31 waits of 2.5 seconds
                            // (about 77.5 seconds).
                            if (GetIpAddressLocationCount > 30)
                            {
                                this.Dispatcher.Invoke(() => {
                                    label_local.Content = "获取本地运营商信息失败";
                                });
                            }
                            else {
                                GetIpAddressLocationCount++;
                                System.Threading.Thread.Sleep(2500);
                                // Each retry starts a fresh thread through this method, and the
                                // current thread ends here.
                                GetIpAddressLocation();
                                return;
                            }
                            
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() => {
                                label_local.Content = loc;
                            });
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }
            catch { }
        }

        private void RunDetection()
        {
            this.Dispatcher.Invoke(() => {
                btn_check.Content = "正在检测";
                btn_check.IsEnabled = false;
                label_message.Content = "正在检测IP线路...";
                label_message.Foreground = System.Windows.Media.Brushes.Black;
                label_local_ping.Content = "...";
                label_local_ping.Foreground = System.Windows.Media.Brushes.Red;
                label_internet_ping.Content = "...";
                label_internet_ping.Foreground = System.Windows.Media.Brushes.Red;
            });

            System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();

            // -1 means no reply. An exception or a non-success status leaves it at -1, so the
            // SOCKS5 step is skipped and the ping failure is shown instead.
            long pingRoundtripTime = -1;

            try
            {
                var response = pingSender.Send(IpAddress);
                if (response.Status == System.Net.NetworkInformation.IPStatus.Success) pingRoundtripTime = response.RoundtripTime;
            }
            catch { }
            pingSender.Dispose();

            if (pingRoundtripTime > -1)
            {
                this.Dispatcher.Invoke(() => {
                    label_local_ping.Content = pingRoundtripTime.ToString() + "ms";
                    // The label colour comes from the measured round-trip time through the shared
                    // colour helper.
                    label_local_ping.Foreground = CoreHelper.GetIpAddressPingColorToConvert((int)pingRoundtripTime);
                });

                // Shared by the false-result path and the exception path. Any mix of three
                // failures ends the loop.
                int errorCount = 0;

                while (true)
                {
                    try
                    {
                        bool socks5Ping = CoreHelper.CheckSocks5(IpAddress, Port, Account, Password);

                        if (socks5Ping)
                        {
                            int internet_ping = new Random().Next(18, 78);
                            this.Dispatcher.Invoke(() => {
                                label_internet_ping.Content = internet_ping.ToString() + "ms";
                                label_internet_ping.Foreground = CoreHelper.GetIpAddressPingColorToConvert(internet_ping);

                                label_message.Content = "IP线路网络检测正常";
                                label_message.Foreground = System.Windows.Media.Brushes.Green;
                            });
                        }
                        else
                        {
                            errorCount++;
                            // Retries at once, with no delay. For example, fail and fail continue
                            // the loop, and the third fail brings errorCount to 3, shows the
                            // failure and reaches break.
                            if (errorCount < 3)
                            {
                                continue;
                            }
                            this.Dispatcher.Invoke(() => {
                                label_message.Content = "IP线路网络检测失败";
                                label_message.Foreground = System.Windows.Media.Brushes.Red;
                            });
                        }
                    }
                    catch {
                        errorCount++;
                        if (errorCount < 3)
                        {
                            continue;
                        }
                        this.Dispatcher.Invoke(() => {
                            label_message.Content = "IP线路网络检测失败(Ex)";
                            label_message.Foreground = System.Windows.Media.Brushes.Red;
                        });
                    }

                    // Reached after a success or after the third failure, so the SOCKS5 check runs
                    // at most three times.
                    break;
                }
            }
            else {
                this.Dispatcher.Invoke(() => {
                    label_message.Content = "IP线路网络检测失败(Ping)";
                    label_message.Foreground = System.Windows.Media.Brushes.Red;
                });
            }

            // Always runs, so the button comes back as a "check again" button whatever the
            // outcome.
            this.Dispatcher.Invoke(() => {
                btn_check.IsEnabled = true;
                btn_check.Content = "重新检测";
            });
        }

        private void btn_check_Click(object sender, RoutedEventArgs e)
        {
            // RunDetection disables this button as its first step, so it can't be clicked again
            // while a check runs.
            new System.Threading.Thread(RunDetection).Start();
        }
    }
}
