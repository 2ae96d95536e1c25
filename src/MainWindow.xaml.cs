/*
 * Main client window: it signs the user in, switches pages, installs the proxy driver on a
 * background thread and refreshes the traffic and process counters once a second. Window_Loaded
 * calls CoreRun.Init with this window, starts InstallDriveThread and opens the sign-in page. After
 * a successful sign-in, SigninInitComplete starts the one-second timer, and PageSwitch then shows
 * the run, empower and device tabs. Closing the window only minimizes it unless the user confirmed
 * an exit through the close button. Methods that background threads call (PageSwitch,
 * UpdateUserInfo, UpdateEmpowerInfo, the progress messages) route their work through
 * Dispatcher.Invoke.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Threading;
using MiriDor.cores;
using MiriDor.models;
using MiriDor.pages;
using System.Windows.Forms;
using System.Diagnostics;
using MiriDor.windows;

namespace MiriDor
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so SecondTimer_Tick can write to controls
        /// directly without Dispatcher.Invoke.
        /// </summary>
        private DispatcherTimer SecondTimer = new DispatcherTimer();
        /// <summary>
        /// Created lazily by InitialTray, so it stays null until the tray icon is first needed.
        /// </summary>
        private NotifyIcon notifyIcon = null;
		/// <summary>
		/// Animation frame index for the traffic icon; GetLabelFlowIcon cycles it through 0, 1, 2,
		/// 3 and back to 0.
		/// </summary>
		private int flowIconFrame = 0;
		/// <summary>
		/// Last shown process count and traffic text; the tick rewrites those labels only when the
		/// value has changed.
		/// </summary>
		private int LastProcessCount = 0;
		private string LastTotalFlowFormat = "";
		/// <summary>
		/// Set only by the close button just before CoreRun.Exit; while false, Window_Closing turns
		/// every close request into a minimize.
		/// </summary>
		private bool IsManualClose = false;
		//初始化菜单
		private System.Windows.Controls.ContextMenu WindowMenu = null;
		//驱动安装状态 
		private int InstallDriveState = 0;

        public MainWindow()
        {
            InitializeComponent();
        }

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			//应用模板
			ApplyTemplate();
			// Setting Topmost to true and then false brings the window to the front without
			// leaving it always on top.
			Topmost = true;
            Topmost = false;
            //初始化主窗口组件并加载数据
	    	label_version.Content = CoreConfig.version;
			// CoreRun must hold this window before the install thread or PageSwitch runs, because
			// both go through CoreRun.
			CoreRun.Init(this);
			// The driver install runs while the user signs in. A new Thread is a foreground thread
			// by default, so the process stays alive until the install loop ends.
			Thread SetupThread = new Thread(InstallDriveThread);
			SetupThread.Start();
			//主动打开登录页面
			PageSwitch("signin");
		}

		/// <summary>
		/// 窗口关闭事件
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The close button sets IsManualClose before calling CoreRun.Exit; any other close
			// (taskbar, system) is cancelled and the window is minimized instead.
			if (!IsManualClose)
			{
				e.Cancel = true;
				CoreRun.Mini();
			}
		}

		/// <summary>
		/// 初始化菜单栏
		/// </summary>
		private void InitialTray()
		{
			// The tray icon is built only once; later calls only change its visibility.
			if (notifyIcon != null) return;
			notifyIcon = new NotifyIcon();
			notifyIcon.BalloonTipText = "无虑包机已最小化，点击图标显示客户端"; //设置程序启动时显示的文本
			notifyIcon.Text = "无虑包机";
			// The icon is loaded from the resources folder under CoreConfig.localDirectory, not
			// from embedded resources.
			notifyIcon.Icon = new System.Drawing.Icon(CoreConfig.localDirectory + "resources\\wuyou.ico");//程序图标
			notifyIcon.Visible = true;
			notifyIcon.BalloonTipTitle = "无虑包机客户端";
			// The balloon tip shows only here, when the tray icon is first created, with a 2000 ms
			// timeout.
			notifyIcon.ShowBalloonTip(2000);
			notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(notifyIcon_MouseClick);
			notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(NotifyIcon_MouseDoubleClick);
		}
	
		/// <summary>
		/// Creates the tray icon if needed, then shows it or hides it; the double-click handler
		/// passes false once the window is restored.
		/// </summary>
		public void NotifyIconShow(bool pShow = true)
		{
			InitialTray();
			notifyIcon.Visible = pShow;
		}

		/// <summary>
		/// 点击托盘图标打开窗口
		/// </summary>
		private void NotifyIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Restores the window, puts it back in the taskbar and raises it, then hides the tray
			// icon again.
			WindowState = System.Windows.WindowState.Normal;
            ShowInTaskbar = true;
			ShowActivated = true;
			Topmost = true;
			Topmost = false;
			NotifyIconShow(false);
		}

		/// <summary>
		/// 托盘菜单
		/// </summary>
		private void notifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// A left click toggles between minimized and normal; other buttons are ignored.
			if (e.Button == System.Windows.Forms.MouseButtons.Left)
			{
				WindowState = WindowState == System.Windows.WindowState.Minimized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Minimized;
				ShowInTaskbar = true;
				ShowActivated = true;
				Topmost = true;
				Topmost = false;
			}
		}
        /// <summary>
        /// Yields a four-frame cycle of frame 1, base, frame 2, base, one frame per timer tick. The
        /// else branch returns the base icon without resetting the index.
        /// </summary>
        private string GetLabelFlowIcon()
        {
            if (flowIconFrame == 0)
            {
                flowIconFrame = 1;
                return "resources/icon/icon_bindwidth_flow_1.png";
            }
            else if (flowIconFrame == 1)
            {
                flowIconFrame = 2;
                return "resources/icon/icon_bindwidth_flow.png";
            }
            else if (flowIconFrame == 2)
            {
                flowIconFrame = 3;
                return "resources/icon/icon_bindwidth_flow_2.png";
            }
            else if (flowIconFrame == 3)
            {
                flowIconFrame = 0;
                return "resources/icon/icon_bindwidth_flow.png";
            }
            else
                return "resources/icon/icon_bindwidth_flow.png";
        }
        /// <summary>
        /// 登录成功后初始化该方法
        /// </summary>
        public void SigninInitComplete()
        {

            // A handler is attached each time this is called, so it is meant to run once per
            // sign-in.
            SecondTimer.Tick += new EventHandler(SecondTimer_Tick);
            SecondTimer.Interval = new TimeSpan(0, 0, 0, 1);
            SecondTimer.Start();
        }
        /// <summary>
        /// 秒操作
        /// </summary>
        private void SecondTimer_Tick(object sender, EventArgs e)
        {
            try
			{
				// The timer keeps ticking after sign-out but skips all work while
				// CoreRun.UserSigninState is false.
				if (!CoreRun.UserSigninState) return;                 
                // Runtime text and icon frame change every second, so they are written each tick
                // without comparing.
                label_runtime.Content = CoreGlobal.RuntimeTimeFormat;
                if (LastTotalFlowFormat != CoreGlobal.TotalFlowFormat)
                {
                    LastTotalFlowFormat = CoreGlobal.TotalFlowFormat;
                    label_flow.Content = CoreGlobal.TotalFlowFormat;
                }
                // A relative URI is resolved against the application's base location, the same way
                // as the image paths in GetLabelFlowIcon.
                label_flow.Icon = new BitmapImage(new Uri(GetLabelFlowIcon(), UriKind.Relative));
                //进程数量
                ProcessMonitor.RefreshProxyNodeCount();
                if (LastProcessCount != CoreGlobal.CurrentProxyNodeCount)
                {
                    LastProcessCount = CoreGlobal.CurrentProxyNodeCount;
                    label_process_count.Content = CoreGlobal.CurrentProxyNodeCount;
                }
			}
            catch (Exception error)
            {
                // Exceptions are logged and swallowed so one failed tick does not stop the timer.
                CoreLogHelper.Exception(error, "MainWindow.SecondTimer_Tick");
            }
        }
        /// <summary>
        /// 切换主窗口功能页面
        /// </summary>
        /// <param name="pName">登录 signin、注册 reg、运行 run、授权 empower、设备 device</param>
        public void PageSwitch(string pName)
        {
            try
            {
                // Invoke runs the switch on the UI thread and waits for it, so sign-in and
                // background threads can call PageSwitch directly.
                Dispatcher.Invoke(() =>
                {
                    // 第二层页面切换
                    panel_page_signin.Visibility = Visibility.Collapsed;
                    // All five panels are collapsed first; a name outside the five cases leaves
                    // every panel hidden.
                    panel_page_reg.Visibility = Visibility.Collapsed;
                    panel_page_run.Visibility = Visibility.Collapsed;
                    panel_page_empower.Visibility = Visibility.Collapsed;
                    panel_page_device.Visibility = Visibility.Collapsed; //设备管理
					                                                       //动态载入页面类
                    switch (pName)
                    {
                        // 加载账号密码登录窗口
                        case "signin":
                            // Each page object is created on first use, cached in CoreRun and
                            // reused, so its state survives tab switches.
                            if (CoreRun.SigninPage == null) CoreRun.SigninPage = new SigninPage();
                            panel_page_signin.Content = CoreRun.SigninPage;
                            panel_page_signin.Visibility = Visibility.Visible;
                            break;
                        // 加载注册窗口
                        case "reg":
                            if (CoreRun.RegPage == null) CoreRun.RegPage = new RegPage();
                            panel_page_reg.Content = CoreRun.RegPage;
                            panel_page_reg.Visibility = Visibility.Visible;
                            break;
                        // 加载运行窗口
                        case "run":
                            if (CoreRun.RunPage == null) CoreRun.RunPage = new RunPage();
                            panel_page_run.Content = CoreRun.RunPage;
                            panel_page_run.Visibility = Visibility.Visible;
                            break;
                        case "empower":
                            if (CoreRun.EmpowerPage == null) CoreRun.EmpowerPage = new EmpowerPage();
                            panel_page_empower.Content = CoreRun.EmpowerPage;
                            panel_page_empower.Visibility = Visibility.Visible;
                            break;
                        // 加载设备管理窗口页面
                        case "device":
                            if (CoreRun.DevicePage == null) CoreRun.DevicePage = new DevicePage();
                            panel_page_device.Content = CoreRun.DevicePage;
                            panel_page_device.Visibility = Visibility.Visible;
                            break;
                    }
                    // 已登录时加载登录成功后的窗口状态
                    if (CoreRun.UserSigninState)
                    {
                        //登录注册切换
                        if (btn_tab_signin.Visibility != Visibility.Collapsed) btn_tab_signin.Visibility = Visibility.Collapsed;
                        // After sign-in the sign-in tab is hidden and the three feature tabs are
                        // shown together, checked only through the run tab's visibility.
                        if (btn_tab_run.Visibility == Visibility.Collapsed)
                        {
                            btn_tab_run.Visibility = Visibility.Visible;
                            btn_tab_empower.Visibility = Visibility.Visible;
                            btn_tab_device.Visibility = Visibility.Visible;
                        }
                        //菜单样式更改
                        btn_tab_run.Style = (Style)FindResource("btn_nav");
                        btn_tab_empower.Style = (Style)FindResource("btn_nav");
                        btn_tab_device.Style = (Style)FindResource("btn_nav");
                    }

					// 功能切换
					switch (pName)
					{
						// 运行
						case "run":
							btn_tab_run.Style = (Style)FindResource("btn_nav_active");
							// Border thickness is set per active tab: the active tab gets left,
							// top and right borders, and some side borders are removed from the
							// other two tabs.
							btn_tab_run.BorderThickness = new Thickness(1, 1, 1, 0);
							btn_tab_empower.BorderThickness = new Thickness(0, 1, 0, 0);
							btn_tab_device.BorderThickness = new Thickness(1, 1, 1, 0);
							// The underline canvas is moved to sit under the active tab, offset by
							// 1 from the tab's left margin.
							canvas_tab_active_line.Margin = new Thickness(btn_tab_run.Margin.Left + 1, 0, 0, 0);
							break;
						// 授权菜单
						case "empower":
							btn_tab_empower.Style = (Style)FindResource("btn_nav_active");
							btn_tab_empower.BorderThickness = new Thickness(1, 1, 1, 0);
							btn_tab_run.BorderThickness = new Thickness(1, 1, 0, 0);
							btn_tab_device.BorderThickness = new Thickness(0, 1, 1, 0);
							canvas_tab_active_line.Margin = new Thickness(btn_tab_empower.Margin.Left + 1, 0, 0, 0);
							break;
						// 设备管理
						case "device":
							btn_tab_device.Style = (Style)FindResource("btn_nav_active");
							btn_tab_device.BorderThickness = new Thickness(1, 1, 1, 0);
							btn_tab_run.BorderThickness = new Thickness(1, 1, 0, 0);
							btn_tab_empower.BorderThickness = new Thickness(1, 1, 0, 0);
							canvas_tab_active_line.Margin = new Thickness(btn_tab_device.Margin.Left + 1, 0, 0, 0);
							break;

					}
                });
            }
            catch (Exception error)
            {
                // Errors inside the Invoke are rethrown to the caller, so they are caught and
                // logged here.
                CoreLogHelper.Exception(error, "MainWindow.PageSwitch");
            }
        }
        /// <summary>
        /// 窗口移动标题栏
        /// </summary>
        private void panel_header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove needs the left button to still be down, so the check keeps it from being
			// called after a quick release.
			if (Mouse.LeftButton == MouseButtonState.Pressed)
				DragMove();
        }
        /// <summary>
        /// 悬浮窗操作
        /// </summary>
        private void FloatWindowMenu_Click(object sender, RoutedEventArgs e)
		{
            // Each menu handler flips its flag in CoreConfig and saves it as a bool under the same
            // key in the "config" section of config.ini.
            bool value = !CoreConfig.enableFloatWindow;
            CoreConfig.enableFloatWindow = value;
            CoreConfig.SetBoolear("EnableFloatWindow", value, "config.ini", "config");
            // Only the float window setting takes effect at once, by showing or hiding the window;
            // the other three settings are only stored.
            if (value)
            {
				CoreRun.ShowFlowWindow();
			}
			else
			{
				CoreRun.HideFlowWindow();
			}
		}
		private void MemoryOptimizeMenu_Click(object sender, RoutedEventArgs e)
		{
			bool value = !CoreConfig.enableMemoryOptimize;
			CoreConfig.enableMemoryOptimize = value;
			CoreConfig.SetBoolear("EnableMemoryOptimize", value, "config.ini", "config");

		}
		private void DisableLocalMenu_Click(object sender, RoutedEventArgs e)
		{
			bool value = !CoreConfig.enableDisableLocal;
			CoreConfig.enableDisableLocal = value;
			CoreConfig.SetBoolear("EnableDisableLocal", value, "config.ini", "config");
		}
		private void AbnormalProtectionMenu_Click(object sender, RoutedEventArgs e)
		{
			bool value = !CoreConfig.enableAbnormalProtection;
			CoreConfig.enableAbnormalProtection = value;
			CoreConfig.SetBoolear("EnableAbnormalProtection", value, "config.ini", "config");
		}
		/// <summary>
		/// 窗口菜单操作
		/// </summary>
		private void btn_window_menu_Click(object sender, RoutedEventArgs e)
		{
			// The settings menu is available only after sign-in.
			if (!CoreRun.UserSigninState) return;
			// The menu is built once. Its item positions are fixed: 0 float window, 1 separator, 2
			// performance, 3 disable local, 4 abnormal protection, and the index lookups below
			// rely on that order.
			if (WindowMenu == null)
			{
				WindowMenu = new System.Windows.Controls.ContextMenu();
				//菜单设置
				System.Windows.Controls.MenuItem floatWindowMenu = new System.Windows.Controls.MenuItem();
				floatWindowMenu.Header = "显示漂浮窗口";
				floatWindowMenu.Click += new RoutedEventHandler(FloatWindowMenu_Click);
				WindowMenu.Items.Add(floatWindowMenu);
				//分隔线
				WindowMenu.Items.Add(new Separator());
				//菜单设置
				System.Windows.Controls.MenuItem memoryOptimizeMenu = new System.Windows.Controls.MenuItem();
				memoryOptimizeMenu.Header = "开启性能优化";
				memoryOptimizeMenu.Click += new RoutedEventHandler(MemoryOptimizeMenu_Click);
				WindowMenu.Items.Add(memoryOptimizeMenu);
				//菜单设置
				System.Windows.Controls.MenuItem disableLocalMenu = new System.Windows.Controls.MenuItem();
				disableLocalMenu.Header = "开启禁用本地";
				disableLocalMenu.Click += new RoutedEventHandler(DisableLocalMenu_Click);
				WindowMenu.Items.Add(disableLocalMenu);
				//菜单设置
				System.Windows.Controls.MenuItem abnormalProtectionMenu = new System.Windows.Controls.MenuItem();
				abnormalProtectionMenu.Header = "开启异常保护";
				abnormalProtectionMenu.Click += new RoutedEventHandler(AbnormalProtectionMenu_Click);
				WindowMenu.Items.Add(abnormalProtectionMenu);
			}
			//浮动窗口
			System.Windows.Controls.MenuItem floatWindowItem = (System.Windows.Controls.MenuItem)WindowMenu.Items[0];
			// Headers and icons are refreshed from CoreConfig every time the menu opens, so each
			// item names the action that its next click will perform.
			floatWindowItem.Header = CoreConfig.enableFloatWindow ? "隐藏悬浮窗口" : "显示悬浮窗口";
			floatWindowItem.Icon = null;
			floatWindowItem.Icon = CoreHelper.GetResourcesIcon(CoreConfig.enableFloatWindow ? "icon_menu_window_enable" : "icon_menu_window");
			//内存优化
			System.Windows.Controls.MenuItem memoryOptimizeItem = (System.Windows.Controls.MenuItem)WindowMenu.Items[2];
			memoryOptimizeItem.Header = CoreConfig.enableMemoryOptimize ? "关闭性能优化" : "开启性能优化";
			memoryOptimizeItem.Icon = null;
			memoryOptimizeItem.Icon = CoreHelper.GetResourcesIcon(CoreConfig.enableMemoryOptimize ? "icon_menu_performance_enable" : "icon_menu_performance");
			//禁用本地
			System.Windows.Controls.MenuItem disableLocalItem = (System.Windows.Controls.MenuItem)WindowMenu.Items[3];
			disableLocalItem.Header = CoreConfig.enableDisableLocal ? "关闭禁用本地" : "开启禁用本地";
			disableLocalItem.Icon = null;
			disableLocalItem.Icon = CoreHelper.GetResourcesIcon(CoreConfig.enableDisableLocal ? "icon_menu_disable_enable" : "icon_menu_disable");
			//异常保护
			System.Windows.Controls.MenuItem abnormalProtectionItem = (System.Windows.Controls.MenuItem)WindowMenu.Items[4];
			abnormalProtectionItem.Header = CoreConfig.enableAbnormalProtection ? "关闭异常保护" : "开启异常保护";
			abnormalProtectionItem.Icon = null;
			abnormalProtectionItem.Icon = CoreHelper.GetResourcesIcon(CoreConfig.enableAbnormalProtection ? "icon_menu_security_enable" : "icon_menu_security");
			//设置菜单
			WindowMenu.PlacementTarget = btn_window_menu;
			WindowMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			WindowMenu.IsOpen = true;
		}
        /// <summary>
        /// 窗口最小化
        /// </summary>
        private void btn_window_min_Click(object sender, RoutedEventArgs e)
        {
            CoreRun.Mini();
        }
        /// <summary>
        /// 关闭操作
        /// </summary>
        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling the confirm dialog leaves the window running.
            if (CoreMessageHelper.Confirm("确定要退出无虑包机客户端吗？", "无虑包机") == MessageBoxResult.Cancel) return;
			IsManualClose = true;
			// If CoreRun.Exit reports failure, the flag is cleared so later closes minimize again
			// instead of closing.
			if (!CoreRun.Exit()) IsManualClose = false;
        }
        /// <summary>
        /// 帮助按钮点击事件 
        /// </summary>
        private void btn_help_Click(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// 更新日志按钮点击事件
        /// </summary>
        private void btn_change_log_Click(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// 在线客服打开
        /// </summary>
        private void btn_service_Click(object sender, RoutedEventArgs e)
        {
            new OnlineServiceWindow().Show();
        }
        /// <summary>
        /// 充值、购买、续费点击事件
        /// </summary>
        private void btn_topup_buy_renew_click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag chooses the user-center page; for example, the tag "renew"
            // opens "PCMachineClientRenew", and any other tag opens "PCMachineClient".
            System.Windows.Controls.Button btn = (System.Windows.Controls.Button)sender;
            string action = btn.Tag.ToString();
            string pos;
            switch (action)
            {
                case "topup":pos = "PCMachineClientTopup"; break;
                case "buy": pos = "PCMachineClientBuy"; break;
                case "renew": pos = "PCMachineClientRenew"; break;
                default: pos = "PCMachineClient"; break;
            }
            CoreHelper.OpenUserCenterPage(pos);
        }
        /// <summary>
        /// 驱动模式切换点击事件
        /// </summary>
        private void btn_drive_switch_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// 驱动安装线程
        /// </summary>
        private void InstallDriveThread()
        {
            try
            {
				// Guards against a second concurrent run; the state goes to 1 before the loop
				// starts.
				if (InstallDriveState > 0) return;
				InstallDriveState = 1;
				int DriveInstallFailedCount = 0;
                // Installation starts with the configured protocol mode and then cycles through
                // v5, v4 and lsp; a mode outside these three is left unchanged by the switch.
                string DriveInstallFailedSwitch = CoreConfig.proxyProtocolMode;
                int DriveInstallFailedCountSwitch = 0;
                //开始循环安装驱动内核
                while (true)
                {
                    //进行驱动安装
                    int result = Drive.Install(DriveInstallFailedSwitch);
                    //结果判断
                    if (result == 0)
                    {
                        // On success the chosen mode is shown and the drive switch button appears,
                        // and the loop ends.
                        InstallDriveState = 200;
                        Dispatcher.Invoke(() =>
                        {
                            label_runtime_message.Content = $"驱动模式[{DriveInstallFailedSwitch}]";
                            btn_drive_switch.Visibility = Visibility.Visible;
                        });
                        //跳出继续外层代码
                        break;
                    }else
                    {
                        //安装失败
                        if(DriveInstallFailedCount < 3)
                        {
                            // Each mode gets four attempts: the first three failures raise the
                            // counter to 3 with a one-second pause each, and the fourth failure
                            // moves on to the next mode.
                            DriveInstallFailedCount++;
							Thread.Sleep(1000);
							Dispatcher.Invoke(() =>
							{
								label_runtime_message.Content = $"正在安装驱动{DriveInstallFailedSwitch}({DriveInstallFailedCount})[{result}]...";
							});
						}
                        else
                        {
                            //重试3次后切换其他模式进行重试
                            DriveInstallFailedCount = 0;
                            // Worked example starting from v5: four failures move to v4, four more
                            // move to lsp, and after lsp's four failures the mode is set back to
                            // v5. The switch counter then reaches 3, so twelve attempts end with
                            // the message showing v5.
                            switch (DriveInstallFailedSwitch)
                            {
                                case "v5": DriveInstallFailedSwitch = "v4"; break;
                                case "v4": DriveInstallFailedSwitch = "lsp"; break;
                                case "lsp": DriveInstallFailedSwitch = "v5"; break;
                            }
                            DriveInstallFailedCountSwitch++;
                            if(DriveInstallFailedCountSwitch < 3)
                            {
								Thread.Sleep(1000);
							}
                            else
                            {
                                // Final failure: state 500, the failure message and the switch
                                // button are shown, and a notice window opens; its text mentions
                                // process interception when CoreConfig.proxyDriveInstallFailed is
                                // set.
                                InstallDriveState = 500;
                                Dispatcher.Invoke(() =>
                                {
                                    label_runtime_message.Content = $"驱动安装失败[{DriveInstallFailedSwitch}]";
                                    btn_drive_switch.Visibility = Visibility.Visible;
                                    CoreRun.CreateNoticWindow("驱动安装失败", "代理驱动内核安装失败" + (CoreConfig.proxyDriveInstallFailed ? "，已开启进程拦截" : ""), "http://link.xinghe.example/PCClientDriveInstallFailed", "解决办法", 0, "系统提醒", false, true);
                                });
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Any exception ends the install loop and is only logged, leaving
                // InstallDriveState at its last value.
                CoreLogHelper.Exception(error, "MainWindow.InstallDriveThread");
            }
        }
        /// <summary>
        /// 主标题菜单点击事件
        /// </summary>
        private void btn_tab_run_Click(object sender, RoutedEventArgs e)
        {
            PageSwitch("run");
        }
        private void btn_tab_empower_Click(object sender, RoutedEventArgs e)
        {
            PageSwitch("empower");
        }
        private void btn_tab_device_Click(object sender, RoutedEventArgs e)
        {
            PageSwitch("device");
        }
        /// <summary>
        /// 更新用户信息
        /// </summary>
        public void UpdateUserInfo()
        {
            // The labels are filled from CoreConfig, so the caller must have loaded the user data
            // before calling this.
            Dispatcher.Invoke(() =>
            {
                label_username.Content = CoreConfig.username;
                label_device_remark.Content = CoreConfig.deviceRemark;
                btn_agent_qq.Content = "专属客户经理QQ：" + CoreConfig.agentQQ;
                btn_agent_qq.Visibility = Visibility.Visible;

            });
        }
        /// <summary>
        /// 更新授权到期时间
        /// </summary>
        public void UpdateEmpowerExpire()
        {
            // Same as UpdateEmpowerInfo; both names lead to one refresh.
            UpdateEmpowerInfo();
        }
        public void UpdateEmpowerInfo()
        {
            Dispatcher.Invoke(() =>
            {
                string text = "还未绑定授权";
                int limit = 0;
                // The local clock is shifted by the server offset in seconds; for example, with
                // APIRequest.ServerTimeDiff = 30, a local time of 12:00:00 is compared with the
                // expiry as 12:00:30.
                DateTime now = DateTime.Now.AddSeconds(APIRequest.ServerTimeDiff);
                // With no bound license (id 0 or less), the "not bound" text and a window limit of
                // 0 are shown. An expired license still shows its window limit.
                if (CoreConfig.userEmpowerId > 0)
                {
                    text = now < CoreConfig.userEmpowerExpire ? CoreHelper.ExpireConvert(CoreConfig.userEmpowerExpire) : "授权已经过期";
                    limit = CoreConfig.userWindowLimit;
                }
                label_empower_expire.Content = "本机授权到期时间：" + text;
                label_empower_expire.Visibility = Visibility.Visible;
                label_window_limit.Content = limit;
            });
        }
        /// <summary>
        /// 显示/隐藏进度消息
        /// </summary>
        /// <param name="pMsg"></param>
        public void ShowProgressMessage(string pMsg)
        {
            Dispatcher.Invoke(() =>
            {
                panel_progress_message.Visibility = Visibility.Visible;
                label_progress_message.Content = pMsg;
            });
        }
        public void HideProgressMessage(string pMsg)
        {
            // Hides the panel and clears the text; the pMsg argument is not read.
            Dispatcher.Invoke(() =>
            {
                panel_progress_message.Visibility = Visibility.Hidden;
                label_progress_message.Content = "";
            });
        }
        //删除本机线程
        private void RemoveCurrentDeviceThread()
        {
            try
            {
                // Runs on a worker thread so the network call does not block the UI; the dialogs
                // and the exit are marshalled back through Dispatcher.Invoke.
                APIResponseData rd = APIRequest.RemoveDevice(CoreConfig.userDeviceId);
                // A result of 0 means the device was removed, and the client then exits after the
                // alert.
                if (rd.result == 0)
                {
                    Dispatcher.Invoke(() =>
					{
						CoreMessageHelper.Alert("已成功删除当前设备\r\n请重新启动无虑包机客户端", "无虑包机");
						CoreRun.Exit();
                    });
                    return;
                }
            }
            catch { }
            // A non-zero result and any exception both end here with the failure alert.
            Dispatcher.Invoke(() =>
			{
				HideProgressMessage("");
				CoreMessageHelper.Alert("删除操作失败，请重新尝试\r\n或通过用户中心进行删除操作", "无虑包机");
            });

        }
        /// <summary>
        /// 删除本机
        /// </summary>
        public void RemoveCurrentDevice()
        {
            Dispatcher.Invoke(() =>
            {
                // Removal is refused while any proxy process is running, as counted by
                // CoreGlobal.CurrentProxyNodeCount.
                if (CoreGlobal.CurrentProxyNodeCount > 0)
                {
                    CoreMessageHelper.Alert("当前正在上号，请结束所有窗口后再进行操作", "无虑包机");
                }
                else if (CoreMessageHelper.Confirm("确定要删除当前设备吗？", "无虑包机") == MessageBoxResult.OK)
                {
                    // Already on the UI thread here, so the nested Invoke inside
                    // ShowProgressMessage runs at once.
                    ShowProgressMessage("正在执行删除当前设备，请稍后...");
                    new Thread(RemoveCurrentDeviceThread).Start();
                }
            });
        }
        //专属客户经理QQ联系
        private void btn_agent_qq_Click(object sender, RoutedEventArgs e)
        {
            try
            {
				// The modal alert appears first; the protocol link with CoreConfig.agentQQ as the
				// Uin is launched only after it closes.
				CoreMessageHelper.Alert($"将启动你本地的腾讯QQ（TIM），如果未安装\r\n可主动联系专属客户经理服务QQ：{CoreConfig.agentQQ}\r\n每天在线服务时间：9:00-24:00", "无虑包机");
                // Process.Start hands the URI to whatever handler is registered for the scheme,
                // and throws if none exists; that exception is logged below.
                Process.Start($"tencent://Message/?Uin={CoreConfig.agentQQ}");
            }
            catch (Exception error)
            {
                CoreLogHelper.Exception(error, "MainWindow.btn_agent_qq_Click");
            }
        }
        //加载资源位
        [Obsolete]
        private void LoadMediaThread()
        {
            try
            {
                // Expects JSON with enable, startTime, deadline, title, img and url; a missing key
                // or a bad value throws and is silently ignored.
                string Url = "http://media.xinghe.example/Servers/PCClient/MaxMedia/data.txt";
                string UrlContent = CoreHelper.GetUrlContent(Url);
                Dictionary<string, object> dic = UrlContent.TryToJsonForDictionary();
                bool enable = Convert.ToBoolean(dic["enable"]);
                DateTime startTime = Convert.ToDateTime(dic["startTime"]);
                DateTime deadline = Convert.ToDateTime(dic["deadline"]);
                // The banner is shown only when it is enabled and the local time lies within
                // startTime to deadline.
                if (!enable) return;
                if (startTime > DateTime.Now) return;
                if (deadline < DateTime.Now) return;
                string title = dic["title"].ToString();
                string img = dic["img"].ToString();
                string url = dic["url"].ToString();

                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        panel_top_media_img.ToolTip = title;
                        panel_top_media_img.Tag = url;
                        // BitmapFrame.Create loads the image from the absolute URI; a load error
                        // is swallowed and the image is left unchanged.
                        panel_top_media_img.Source = BitmapFrame.Create(new Uri(img), BitmapCreateOptions.None, BitmapCacheOption.Default);
                    }
                    catch { }
                });
            }
            catch { }
        }
        //资源位点击打开链接
        private void panel_top_media_img_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image image = (Image)sender;
                // The link stored in Tag may hold {SessionId}, {UniqueId} and {Token}
                // placeholders, which are replaced with the current session values before the link
                // is opened.
                string url = image.Tag.ToString();
                if (url != "")
                {
                    url = url.Replace("{SessionId}", CoreConfig.userIdentitySessionId);
                    url = url.Replace("{UniqueId}", CoreConfig.deviceUniqueId);
                    url = url.Replace("{Token}", CoreConfig.userIdentityToken);
                    CoreHelper.OpenUrl(url);
                }
            }
            catch { }
        }

        //修改本机备注
        private void label_device_remark_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Editing the remark needs a signed-in user; the dialog is modal.
            if (!CoreRun.UserSigninState) return;
            new EditRemarkWindow().ShowDialog();
        }
		/// <summary>
		/// 按下键盘事件
		/// </summary>
		private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Alt+空格键按下
			if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Alt && e.SystemKey == Key.Space)
			{
				// 屏蔽键事件
				e.Handled = true;
			}
			// Alt+F4按下
			else if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Alt && e.SystemKey == Key.F4)
			{
				// 屏蔽键事件
				e.Handled = true;
			}
			else
			{
				// While Alt is held, WPF reports the pressed key in SystemKey, which is why the
				// two checks above read SystemKey. Alt+Space (the system menu) and Alt+F4 are
				// swallowed, and every other key passes on to the base handler.
				base.OnKeyDown(e);
			}
		}
		/// <summary>
		/// 复制账号信息
		/// </summary>
		private void label_username_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (!CoreRun.UserSigninState) return;
			try
			{
				// Clipboard access can fail when another process holds the clipboard; such errors
				// are ignored without any message.
				System.Windows.Clipboard.SetText(CoreConfig.username);
				CoreMessageHelper.Alert("已成功复制你星河账号", "无虑包机");
			}
			catch
			{

			}
		}
	}
}
