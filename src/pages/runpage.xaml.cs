/*
 * Runs the main page: on load it checks the device licence, then fetches the licensed proxy nodes
 * on a background thread while a loading overlay animates, and finally shows a ready, licence or
 * empty-process overlay over the process grid. The grid is bound to NodeManage.GridList, whose
 * rows each hold one proxied process group and its node; a timer refreshes their traffic, and the
 * context menu and button bar end processes, switch node IPs, pause proxying or open config
 * windows. Background threads for auto switching and node checks marshal every grid or UI change
 * onto the dispatcher. Loading hands off through lineLoadingState: GetNodes sets 1, the fetch
 * thread sets 200 or 500, and the progress thread ends the sweep and hides the overlay.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using MiriDor.cores;
using MiriDor.models;
using MiriDor.windows;

namespace MiriDor.pages
{
    /// <summary>
    /// RunPage.xaml 的交互逻辑
    /// </summary>
    public partial class RunPage : Page
    {
        #region 全局变量
        /// <summary>
        /// Fires every 3 seconds once Page_Loaded has started it, and refreshes the traffic column
        /// of every grid row.
        /// </summary>
        private DispatcherTimer _refreshTotalFlowTimer = null;

        /// <summary>
        /// Only builds the XAML tree; all start-up work waits for Page_Loaded so it runs once the
        /// page is in the visual tree.
        /// </summary>
        public RunPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Guards Page_Loaded, because WPF raises Loaded again each time the page is reattached to
        /// a frame; without it a second timer and a second auto-switch thread would start.
        /// </summary>
        private bool Page_Loaded_state = false;

        /// <summary>
        /// Starts the flow timer and, if enabled, the auto-switch loop, binds the grid, then picks
        /// one of three paths: no licence id shows the licence panel, an expired licence shows it
        /// as well, otherwise the node fetch starts.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (Page_Loaded_state) return;
            Page_Loaded_state = true;

            // The timer is created on the UI thread, so its Tick handler may touch grid rows
            // directly without Dispatcher.Invoke.
            _refreshTotalFlowTimer = new DispatcherTimer();
            _refreshTotalFlowTimer.Interval = new TimeSpan(0, 0, 3);
            _refreshTotalFlowTimer.Tick += _refreshTotalFlowTimer_Tick;
            _refreshTotalFlowTimer.Start();

            // StartAutoSwitch returns at once; the loop it starts sleeps a minute between checks
            // and rereads CoreConfig.enableAutoSwitch each time.
            if (CoreConfig.enableAutoSwitch) StartAutoSwitch();

            // Binding the shared list means rows added or removed elsewhere in NodeManage appear
            // here without further calls.
            grid.ItemsSource = NodeManage.GridList;

            // A licence id of 0 means this device has none assigned, so neither line info nor
            // nodes are loaded.
            if (CoreConfig.userEmpowerId == 0)
            {
                ShowEmpowerPanel("未能获取到有效授权", false);
            }
            else
            {
                UpdateLineInfo();
                UpdateItemInfo();
                // Local time is shifted by the server offset in seconds before comparing with the
                // expiry; with an offset of 30, a local 10:00:00 is checked as 10:00:30.
                DateTime _dt = DateTime.Now.AddSeconds(APIRequest.ServerTimeDiff);
                if (CoreConfig.userEmpowerExpire <= _dt)
                {
                    ShowEmpowerPanel("当前授权已经到期", true);
                }
                else
                {
                    CoreLogHelper.Output("RunPage.Page_Loaded > 初始化拉取节点", "");
                    GetNodes();
                }
            }
        }
        #endregion

        #region 页面事件逻辑
        /// <summary>
        /// Sums each row's upload and download byte counts from ProcessMonitor and stores the
        /// formatted total, then raises change notification so the bound flow column redraws.
        /// </summary>
        private void _refreshTotalFlowTimer_Tick(object sender, EventArgs e)
        {
            // Skips the work while signed out or while no node is being proxied, when there is no
            // traffic to show.
            if (!CoreRun.UserSigninState || CoreGlobal.CurrentProxyNodeCount == 0) return;

            //流量更新
            try
            {
                // Enumerates the live list on the UI thread, the same thread that adds and removes
                // rows, so the list does not change during the loop.
                foreach (var item in NodeManage.GridList)
                {
                    // Each row has its own try so one failing lookup leaves the other rows still
                    // updating.
                    try
                    {
                        long up = 0;
                        long down = 0;

                        // The row index is the key ProcessMonitor uses for the node's counters; it
                        // is the position given to each node when the list was fetched.
                        ProcessMonitor.GetNodeFlow(item.RowIndex, ref up, ref down);

                        item.TotalFlow = CoreHelper.FlowFormat(up + down);
                        item.SetPropertyChangedForTotalFlow();
                    }
                    catch { }
                }
            }
            catch { }
        }
        #endregion

        #region 线路处理

        /// <summary>
        /// 拉取节点
        /// </summary>
        public void GetNodes()
        {
            // Shows the overlay with the current retry count, so repeated attempts read as [1],
            // [2] and so on.
            ShowGridLoading(ClassExtend.TryFormat("正在初始化线路资源[{0}]...", GetNodesThreadRunTry), false);
            // State 1 makes the progress thread start moving the bar; the fetch thread later sets
            // 200 or 500.
            lineLoadingState = 1;
            new Thread(GetNodesThread).Start();
        }
        /// <summary>
        /// Set while a fetch thread runs, so a second thread started in that window returns at
        /// once.
        /// </summary>
        private bool GetNodesThreadRun = false;
        /// <summary>
        /// Counts consecutive failed fetches; it is reset to 0 after a success or after the sixth
        /// failure.
        /// </summary>
        private int GetNodesThreadRunTry = 0;
        /// <summary>
        /// 拉取节点缓存
        /// </summary>
        private void GetNodesThread()
        {
            // The guard is a plain field read and write, not a lock; it only keeps a thread from
            // starting work while the flag is already set.
            if (GetNodesThreadRun) return;
            GetNodesThreadRun = true;
            try
            {
                var response = APIRequest.GetNodes();
                if (response.result == 0)
                {
                    // The response data is the JSON array of node records licensed to this device.
                    List<NodeInfo> _list = CoreHelper.JsonToObject<List<NodeInfo>>(response.data);
                    // An empty array is final: state 500 stops the animation and the overlay shows
                    // a reload button instead of the bar.
                    if (_list.Count == 0)
                    {
                        lineLoadingState = 500;
                        ShowGridLoading("线路资源初始化失败[null]", true);
                    }
                    else
                    {
                        // Each node gets its position as RowIndex, so the first node is 0 and the
                        // fifth is 4; the flow timer and the process window key on this value.
                        int i = 0;

                        // The old node list is cleared before the new one is filled, so nodes from
                        // a previous line never mix with the new set.
                        NodeManage.DataList.Clear();
                        foreach (var item in _list)
                        {
                            item.RowIndex = i;
                            item.RunState = false;
                            item.AllotCount = 0;
                            NodeManage.DataList.Add(item);
                            i++;
                        }
                        // Resetting this lets HidePanelReady run again once the ready panel is
                        // shown for the new nodes.
                        isHidePanelReady = false;
                        CoreGlobal.Ready = true;
                        // Does not hide the overlay itself; the progress thread sees 200 and hides
                        // it at the end of the current sweep.
                        lineLoadingState = 200;
                        GetNodesThreadRunTry = 0;
                    }
                }
                else
                {
                    // A non-zero result counts as one failure; the first five request another
                    // attempt and the sixth shows the error code with a reload button.
                    GetNodesThreadRunTry++;
                    if (GetNodesThreadRunTry > 5)
                    {
                        GetNodesThreadRunTry = 0;
                        lineLoadingState = 500;
                        ShowGridLoading(ClassExtend.TryFormat("线路资源初始化失败[{0}]", response.result), true);
                    }
                    else
                    {
                        // Calls GetNodes rather than looping here, so the overlay text refreshes
                        // with the new retry count before the next thread starts. The guard is
                        // cleared first so that thread is not turned away, and the return keeps
                        // this thread from clearing it again while that thread runs.
                        GetNodesThreadRun = false;
                        GetNodes();
                        return;
                    }
                }
            }
            catch
            {
                // A failed request or parse, such as an empty payload, ends like the other
                // failures: state 500 and the overlay with the reload button.
                lineLoadingState = 500;
                ShowGridLoading("线路资源初始化失败[执行错误]", true);
            }
            // Cleared after the try so that an exception, which the catch turns into the failure
            // overlay, still lets later fetches run.
            GetNodesThreadRun = false;

        }
        #endregion

        #region 表格遮罩处理
        /// <summary>
        /// Callable from any thread: hides the ready, licence and empty-process overlays, shows the
        /// loading overlay with pMsg, and shows either the reload button (pShowButton true) or the
        /// progress bar, never both.
        /// </summary>
        public void ShowGridLoading(string pMsg, bool pShowButton = false)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                panel_ready.Visibility = Visibility.Collapsed;
                panel_empower.Visibility = Visibility.Collapsed;
                panel_process_empty.Visibility = Visibility.Collapsed;

                panel_grid_loading.Visibility = Visibility.Visible;
                panel_grid_loading_message.Content = pMsg;

                panel_grid_loading_button.Visibility = pShowButton ? Visibility.Visible : Visibility.Collapsed;

                // The animation thread is created only on the first call and then runs for the
                // page's lifetime, so later calls only reset the bar.
                if (!panel_grid_loading_progress_thread_state)
                {
                    panel_grid_loading_progress_thread_state = true;
                    new Thread(panel_grid_loading_progress_thread).Start();
                }
                // Restarting at 0 makes each new loading message begin a fresh sweep of the bar.
                panel_grid_loading_progress_value = 0;
                panel_grid_loading_progress.Visibility = pShowButton ? Visibility.Collapsed : Visibility.Visible;
            }));
        }
        /// <summary>
        /// Marks that the animation thread has been started; it is never cleared.
        /// </summary>
        private bool panel_grid_loading_progress_thread_state = false;
        /// <summary>
        /// Bar width in pixels, moved in steps of 12 up to the 144-pixel track.
        /// </summary>
        private int panel_grid_loading_progress_value = 0;

        /// <summary>
        /// 线路加载进度
        /// 0默认
        /// 1加载中
        /// 200加载成功
        /// 500加载失败
        /// </summary>
        private int lineLoadingState = -1;
        /// <summary>
        /// Endless loop that every 250 ms adds 12 pixels to the bar while loading (state 1) or
        /// finished (state 200), wrapping above 144 back to 12; one full sweep therefore takes 12
        /// steps, about 3 seconds.
        /// </summary>
        private void panel_grid_loading_progress_thread()
        {
            try
            {
                while (true)
                {
                    // Any other state (-1, 0 or 500) leaves the bar frozen but keeps the loop
                    // polling.
                    if (lineLoadingState == 1 || lineLoadingState == 200)
                    {
                        panel_grid_loading_progress_value = panel_grid_loading_progress_value + 12;
                        // The value 144 itself is kept for one tick before wrapping, which is what
                        // lets the completion check below see it.
                        if (panel_grid_loading_progress_value > 144) panel_grid_loading_progress_value = 12;
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            panel_grid_loading_progress_bar.Width = panel_grid_loading_progress_value;
                            // Completion waits for a full sweep: after a fast fetch that sets 200
                            // while the bar is at 60, the bar still moves on to 144 before the
                            // overlay hides, so it never vanishes half drawn.
                            if (panel_grid_loading_progress_value == 144 && lineLoadingState == 200)
                            {
                                // Setting state 0 here stops the animation and makes sure the
                                // notice and panel below run once per successful load.
                                lineLoadingState = 0;
                                panel_grid_loading_progress_value = 0;
                                HideGridLoading();
                                CoreRun.CreateNoticWindow("准备就绪", "线路资源初始化完毕", 10, "系统提醒", false, true);

                                // In process proxy mode with no process rules there is nothing to
                                // proxy, so the empty-process panel with its config button is
                                // shown instead of the ready panel.
                                if (CoreConfig.ProxyMode == "process" && CoreRun.ProcessRuleList.Count == 0)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        panel_process_empty.Visibility = Visibility.Visible;
                                    }));
                                }
                                else
                                {
                                    ShowPanelReady();
                                    if (CoreConfig.enableAutoMinimize) CoreRun.Mini();
                                }
                            }
                        }));
                    }
                    // Sets the animation step rate; a shorter sleep would speed up the sweep and
                    // the delay before completion.
                    Thread.Sleep(250);
                }
            }
            catch { }
        }

        /// <summary>
        /// Resets the message, button and bar width too, so the next ShowGridLoading starts from an
        /// empty state.
        /// </summary>
        public void HideGridLoading()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                panel_grid_loading.Visibility = Visibility.Collapsed;
                panel_grid_loading_message.Content = "";
                panel_grid_loading_button.Visibility = Visibility.Collapsed;
                panel_grid_loading_progress_value = 0;
                panel_grid_loading_progress_bar.Width = 0;
            }));
        }
        #endregion

        #region 授权处理

        /// <summary>
        /// Shows the licence overlay with the not-assigned text, raises an alert box and then asks
        /// the main window to switch to its "empower" page; the Invoke lets worker threads call it.
        /// </summary>
        public void ShowEmpowerPanel(string pMsg = "未能获取到有效授权", bool pIsExpire = false)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                panel_empower.Visibility = Visibility.Visible;
                label_empower_msg.Content = "当前设备未分配授权，请进行授权分配";
                CoreMessageHelper.Alert("当前设备未分配授权，请进行授权分配", "无虑包机");

                CoreRun.MainWindow.PageSwitch("empower");
            }));
        }

        /// <summary>
        /// Hides the licence overlay and clears its text; the refresh button calls it before
        /// showing the loading overlay so the two never overlap.
        /// </summary>
        public void HideEmpowerPanel()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                panel_empower.Visibility = Visibility.Collapsed;
                label_empower_msg.Content = "";
            }));
        }
        #endregion

        #region 线路选择栏
        /// <summary>
        /// Shows the hint asking the user to start the processes to proxy and rearms
        /// HidePanelReady.
        /// </summary>
        public void ShowPanelReady()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                isHidePanelReady = false;
                panel_ready.Visibility = Visibility.Visible;
            }));
        }
        /// <summary>
        /// Once true, HidePanelReady returns without dispatching; it is reset by ShowPanelReady and
        /// by a successful node fetch.
        /// </summary>
        private bool isHidePanelReady = false;
        /// <summary>
        /// The flag lets frequent callers ask to hide the ready hint cheaply, since only the first
        /// call after it was shown reaches the dispatcher.
        /// </summary>
        public void HidePanelReady()
        {
            if (isHidePanelReady) return;
            isHidePanelReady = true;
            this.Dispatcher.Invoke(new Action(() =>
            {
                panel_ready.Visibility = Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Rebuilds the "current line" label from the line fields held in CoreConfig; run it after
        /// any of those fields change.
        /// </summary>
        public void UpdateLineInfo()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // The line type, province, city and region values are packed into one
                // LineConfigInfo so the shared formatter can produce the display text.
                string _linenameshow = CoreHelper.ParseLineTypeShow(new LineConfigInfo
                {
                    Type = CoreConfig.userLineType,
                    Province = CoreConfig.userLineProvince,
                    ProvinceName = CoreConfig.userLineProvinceName,
                    City = CoreConfig.userLineCity,
                    CityName = CoreConfig.userLineCityName,
                    Region = CoreConfig.userLineRegion,
                    RegionName = CoreConfig.userLineRegionName,
                    RegionState = CoreConfig.userLineRegionState
                });

                label_line_info.Content = "当前线路：" + _linenameshow;
            }));
        }

        /// <summary>
        /// Shows the current project: a fixed label for "simulator" and "custom", the configured
        /// item name for any other value, and a prompt to configure a licence when no licence id is
        /// set.
        /// </summary>
        public void UpdateItemInfo()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                string _showname = "请先配置授权";
                // A licence id of 0 keeps the prompt text whatever userEmpowerItem holds.
                if (CoreConfig.userEmpowerId > 0)
                {
                    switch (CoreConfig.userEmpowerItem)
                    {
                        default: _showname = CoreConfig.userEmpowerItemName; break;
                        case "simulator": _showname = "所有模拟器"; break;
                        case "custom": _showname = "自定义代理"; break;
                    }
                }
                label_process_info.Content = "当前项目：" + _showname;
            }));
        }
        #endregion

        #region 列表基本操作
        /// <summary>
        /// Ends every proxied process, stops each row's network check, then empties the grid list.
        /// </summary>
        private void ExitAllProcess()
        {
            ProcessMonitor.ExitAllProcess();
            foreach(var item in NodeManage.GridList)
            {
                item.StopNetworkCheck();
            }
            // Clearing comes last so every row has its check stopped before it leaves the list.
            NodeManage.GridList.Clear();
        }

        /// <summary>
        /// Ends only the process groups whose rows are ticked, stopping their checks and removing
        /// their rows.
        /// </summary>
        private void ExitCheckedProcess()
        {
            // ToList takes a snapshot, because removing rows from GridList while enumerating it
            // directly would throw.
            List<GridNodeInfo> _grids = NodeManage.GridList.Where(w => w.RowIsCheck).ToList();
            foreach (var item in _grids)
            {
                // The second argument is true here, while GridCheckedExitProcess passes false for
                // the same call.
                ProcessMonitor.ExitProcessForGroup(item.ProcessGroupId, true);
                item.StopNetworkCheck();
                NodeManage.GridList.Remove(item);
            }
        }

        /// <summary>
        /// Relabels the pause item to match the selected row: "恢复代理" when proxying is paused,
        /// otherwise "暂停代理".
        /// </summary>
        private void grid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                // Index 10 counts the three separators, so it is the last item, the pause item;
                // with no row selected the cast yields null and the property read throws into the
                // catch, leaving the label as it was.
                GridNodeInfo _grid = (GridNodeInfo)grid.SelectedItem;
                ((MenuItem)grid_context_menu.Items[10]).Header = _grid.SetTempNotProxy ? "恢复代理" : "暂停代理";
            }
            catch { }
        }

        private void grid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Brings the selected group's windows to the front, one thread per window handle.
        /// </summary>
        private void menu_active_window_Click(object sender, RoutedEventArgs e)
        {
            GridNodeInfo _grid = (GridNodeInfo)grid.SelectedItem;
            if (_grid == null) return;

            List<ProcessInfo> _procs = ProcessMonitor.GetGroupProcesss(_grid.ProcessGroupId);
            foreach (var proc in _procs)
            {
                // A simulator window handle, when set, is preferred over the process's own main
                // window handle; processes with neither are skipped.
                IntPtr _handle = proc.SimulatorWindowHandle == IntPtr.Zero ? proc.Current.MainWindowHandle : proc.SimulatorWindowHandle;
                if (_handle != IntPtr.Zero)
                {
                    // Each activation runs on its own thread so the menu click returns at once.
                    new Thread(new ParameterizedThreadStart(CoreWindowAPI.ActiveShowWindow)).Start(_handle);

                }
            }
        }

        /// <summary>
        /// Ends the selected row's process group, stops its network check and removes the row; with
        /// no selection nothing happens.
        /// </summary>
        private void menu_process_exit_Click(object sender, RoutedEventArgs e)
        {
            GridNodeInfo _grid = (GridNodeInfo)grid.SelectedItem;
            if (_grid == null) return;
            ProcessMonitor.ExitProcessForGroup(_grid.ProcessGroupId, true);
            _grid.StopNetworkCheck();
            NodeManage.GridList.Remove(_grid);
        }

        /// <summary>
        /// With exit handling disabled, only ticked rows are ended through GridCheckedExitProcess;
        /// otherwise the user confirms before every process ends.
        /// </summary>
        private void menu_process_exit_all_Click(object sender, RoutedEventArgs e)
        {
            if (CoreConfig.disableProcessExitHandle)
            {
                GridCheckedExitProcess();
            }
            else
            {
                if (CoreMessageHelper.Confirm("确定要结束所有已代理的进程吗？", "无虑包机") == MessageBoxResult.OK)
                {
                    ExitAllProcess();
                }
            }
        }

        /// <summary>
        /// Copies the header checkbox state into every row and raises change notification so the
        /// row checkboxes redraw.
        /// </summary>
        private void grid_checkbox_all_Click(object sender, RoutedEventArgs e)
        {
            CheckBox _checkbox = (CheckBox)sender;

            foreach (GridNodeInfo item in NodeManage.GridList)
            {
                item.RowIsCheck = _checkbox.IsChecked.Value;
                item.SetPropertyChanged();
            }
        }

        private void grid_checkbox_Click(object sender, RoutedEventArgs e)
        {

        }
        #endregion

        #region 按钮栏事件
        /// <summary>
        /// Line config is offered only when a licence exists and nothing is being proxied; a new
        /// line would change the nodes under running processes.
        /// </summary>
        private void btn_line_config_Click(object sender, RoutedEventArgs e)
        {
            if (CoreConfig.userEmpowerId > 0)
            {
                if (CoreGlobal.CurrentProxyNodeCount > 0)
                {
                    CoreMessageHelper.Alert("当前已经代理了项目进程\r\n请全部结束后再进行线路配置", "无虑包机");
                }
                else new windows.LineConfigWindow().ShowDialog();
            }
        }

        private void btn_process_config_Click(object sender, RoutedEventArgs e)
        {
            new windows.ItemProcessConfigWindow().OpenForCustom();
        }

        /// <summary>
        /// Ends ticked rows when any are ticked, or all rows after confirmation when none are; an
        /// empty grid does nothing.
        /// </summary>
        private void btn_exit_process_Click(object sender, RoutedEventArgs e)
        {
            if (NodeManage.GridList.Count() == 0) return;

            // Same branch as the context menu: disabled exit handling always goes through the
            // tick-only path, with no confirmation.
            if (CoreConfig.disableProcessExitHandle)
            {
                GridCheckedExitProcess();
            }
            else
            {
                // Counting ticked rows first decides between ending all rows and ending the
                // selection.
                int _ischeckcount = NodeManage.GridList.Where(w => w.RowIsCheck).Count();
                if (_ischeckcount == 0)
                {
                    if (CoreMessageHelper.Confirm("确定要结束所有已代理的进程吗？", "无虑包机") == MessageBoxResult.OK)
                    {
                        ExitAllProcess();
                    }
                }
                else
                {
                    ExitCheckedProcess();
                }
            }
        }

        /// <summary>
        /// Opens the user-centre renew page with the licence id as query text, for example "id=42";
        /// without a licence id it does nothing.
        /// </summary>
        private void btn_renew_Click(object sender, RoutedEventArgs e)
        {
            if (CoreConfig.userEmpowerId > 0)
            {
                CoreHelper.OpenUserCenterPage("PCMachineClientRenew", ClassExtend.TryFormat("id={0}", CoreConfig.userEmpowerId));
            }
        }

        /// <summary>
        /// The config window is kept in CoreRun.ConfigWindow so other code can reach it while the
        /// modal dialog is open.
        /// </summary>
        private void btn_config_Click(object sender, RoutedEventArgs e)
        {
            CoreRun.ConfigWindow = new windows.ConfigWindow();
            CoreRun.ConfigWindow.Height = 450;
            CoreRun.ConfigWindow.ShowDialog();
        }
        #endregion
        #region 授权面板事件
        /// <summary>
        /// Worker-thread body for the refresh button: asks the server for the licence again, copies
        /// its line fields into CoreConfig, updates the labels and restarts the node fetch;
        /// failures show the licence panel with the result code or 500.
        /// </summary>
        private void RefreshEmpowerThread()
        {
            try
            {
                var user_empower_response = APIRequest.RefreshEmpower();
                // Result 0 means the request succeeded; the licence itself may still be missing or
                // expired.
                if (user_empower_response.result == 0)
                {
                    GetEmpower _data = CoreHelper.JsonToObject<GetEmpower>(user_empower_response.data);
                    // Hides the "re-fetching licence" overlay before any licence panel is shown.
                    HideGridLoading();
                    if (_data.EmpowerId == 0)
                    {
                        ShowEmpowerPanel("未能获取到有效授权", false);
                    }
                    else
                    {
                        // An expired licence raises the licence panel, but the fields are still
                        // copied and the fetch still starts below.
                        DateTime _dt = DateTime.Now.AddSeconds(APIRequest.ServerTimeDiff);
                        if (_data.EmpowerExpire <= _dt)
                        {
                            ShowEmpowerPanel("当前授权已经到期", true);
                        }

                        // These CoreConfig fields feed UpdateLineInfo and the line menus, so they
                        // are written before the labels refresh.
                        CoreConfig.userEmpowerId = _data.EmpowerId;
                        CoreConfig.userEmpowerExpire = _data.EmpowerExpire;
                        CoreConfig.userLineType = _data.LineType;
                        CoreConfig.userLineProvince = _data.LineProvince;
                        CoreConfig.userLineProvinceName = _data.LineProvinceName;
                        CoreConfig.userLineCity = _data.LineCity;
                        CoreConfig.userLineCityName = _data.LineCityName;
                        CoreConfig.userLineRegion = _data.LineRegion;
                        CoreConfig.userLineRegionName = _data.LineRegionName;
                        CoreConfig.userLineRegionState = _data.LineRegionState;
                        CoreConfig.userWindowLimit = _data.WindowLimit;

                        UpdateLineInfo();
                        CoreRun.MainWindow.UpdateEmpowerExpire();

                        // GetNodes is safe from a worker thread because ShowGridLoading marshals
                        // to the dispatcher.
                        GetNodes();
                    }
                }
                else
                {
                    // The server's result code is shown in brackets, e.g. "获取授权失败[3]".
                    ShowEmpowerPanel(ClassExtend.TryFormat("获取授权失败[{0}]", user_empower_response.result), false);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed parse of the response, is logged and shown
                // with the fixed code 500.
                CoreLogHelper.Exception(ex, "RunPage.GetEmpower");
                ShowEmpowerPanel("获取授权失败[500]", false);
            }
        }
        /// <summary>
        /// Swaps the licence overlay for the loading overlay before the request thread starts, so
        /// the user sees progress right away.
        /// </summary>
        private void btn_empower_refresh_Click(object sender, RoutedEventArgs e)
        {
            HideEmpowerPanel();
            ShowGridLoading("正在重新获取授权...", false);
            new Thread(RefreshEmpowerThread).Start();
        }

        /// <summary>
        /// Same flow as RefreshEmpowerThread but calls GetEmpower, and starts the node fetch only
        /// for a licence that has not expired.
        /// </summary>
        private void GetEmpowerThread()
        {
            try
            {
                var user_empower_response = APIRequest.GetEmpower();
                if (user_empower_response.result == 0)
                {
                    GetEmpower _data = CoreHelper.JsonToObject<GetEmpower>(user_empower_response.data);
                    HideGridLoading();
                    if (_data.EmpowerId == 0)
                    {
                        ShowEmpowerPanel("未能获取到有效授权", false);
                    }
                    else
                    {
                        DateTime _dt = DateTime.Now.AddSeconds(APIRequest.ServerTimeDiff);
                        // The id test is always true here, since an id of 0 took the branch above.
                        if (_data.EmpowerId > 0 && _data.EmpowerExpire <= _dt)
                        {
                            ShowEmpowerPanel("当前授权已经到期", true);
                        }

                        CoreConfig.userEmpowerId = _data.EmpowerId;
                        CoreConfig.userEmpowerExpire = _data.EmpowerExpire;
                        CoreConfig.userLineType = _data.LineType;
                        CoreConfig.userLineProvince = _data.LineProvince;
                        CoreConfig.userLineProvinceName = _data.LineProvinceName;
                        CoreConfig.userLineCity = _data.LineCity;
                        CoreConfig.userLineCityName = _data.LineCityName;
                        CoreConfig.userLineRegion = _data.LineRegion;
                        CoreConfig.userLineRegionName = _data.LineRegionName;
                        CoreConfig.userLineRegionState = _data.LineRegionState;
                        CoreConfig.userWindowLimit = _data.WindowLimit;

                        UpdateLineInfo();
                        CoreRun.MainWindow.UpdateEmpowerExpire();
                        // This test compares with plain local time, while the panel test above
                        // uses the server-adjusted time.
                        if (_data.EmpowerId > 0 && _data.EmpowerExpire > DateTime.Now) GetNodes();
                    }
                }
                else
                {
                    ShowEmpowerPanel(ClassExtend.TryFormat("获取授权失败[{0}]", user_empower_response.result), false);
                }
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "RunPage.GetEmpower");
                ShowEmpowerPanel("获取授权失败[500]", false);
            }

        }
        private void btn_empower_get_Click(object sender, RoutedEventArgs e)
        {
            CoreRun.MainWindow.PageSwitch("empower");
        }

        private void btn_empower_buy_Click(object sender, RoutedEventArgs e)
        {
            CoreHelper.OpenUserCenterPage("PCMachineClientBuy", "");
        }

        private void btn_empower_manage_Click(object sender, RoutedEventArgs e)
        {
            CoreRun.MainWindow.PageSwitch("empower");
        }


        /// <summary>
        /// Opens the process window for the row whose name was clicked.
        /// </summary>
        private void Grid_ProcessCount_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                TextBlock textBlock = (TextBlock)sender;
                // The TextBlock's Tag is bound to RowIndex, so it unboxes to the row's int index;
                // a missing or other-typed tag throws and is logged.
                int _nodeindex = (int)textBlock.Tag;
                new NodeProcessWindow().OpenShow(_nodeindex);
            }
            catch(Exception ex)
            {
                CoreLogHelper.Exception(ex,"RunPage.Grid_ProcessCount_Click");
            }
            

        }

        private void btn_process_empty_config_Click(object sender, RoutedEventArgs e)
        {
            new windows.ItemProcessConfigWindow().OpenForCustom();
        }

        #endregion

        #region 代理进程右键菜单操作
        private void menu_process_add_proxy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GridNodeInfo _grid = (GridNodeInfo)grid.SelectedItem;
                if (_grid == null) return;
            }
            catch { }
        }

        /// <summary>
        /// Adds the selected row's process name to the excluded processes, passing the name for
        /// both the first two arguments.
        /// </summary>
        private void menu_process_exclude_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GridNodeInfo _grid = (GridNodeInfo)grid.SelectedItem;
                if (_grid == null) return;

                ProcessExcludeManage.Add(_grid.ProcessName, _grid.ProcessName, true);
            }
            catch { }
        }
        #endregion

        #region 线路快速切换菜单
        /// <summary>
        /// Saves a new line type to the server, then on success re-fetches nodes and resets
        /// province, city and region to "all" with empty names before refreshing the label.
        /// </summary>
        private void SaveLineSwitch(int pLineType)
        {
            try
            {
                // Runs on the calling thread; from the line menu that is the UI thread, so the
                // window waits for the server reply.
                var response = APIRequest.SaveLineConfig(pLineType, "");
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (response.result == 0)
                    {
                        CoreMessageHelper.Alert("线路配置成功\r\n将开始重新初始化线路资源", "无虑包机");
                        // The fetch starts before the line fields change; GetNodesThread reads
                        // none of these fields.
                        CoreRun.RunPage.GetNodes();

                        // Only type and place fields are reset; userLineRegionState keeps its old
                        // value.
                        CoreConfig.userLineType = pLineType;
                        CoreConfig.userLineProvince = "all";
                        CoreConfig.userLineProvinceName = "";
                        CoreConfig.userLineCity = "all";
                        CoreConfig.userLineCityName = "";
                        CoreConfig.userLineRegion = "all";
                        CoreConfig.userLineRegionName = "";

                        CoreRun.RunPage.UpdateLineInfo();
                    }
                    else
                    {
                        CoreMessageHelper.Alert("线路配置失败", "无虑包机");
                    }
                }));
            }
            catch (Exception ex)
            {
                CoreMessageHelper.Alert("线路配置失败[执行错误]", "无虑包机");
                CoreLogHelper.Exception(ex, "RunPage.SaveLineSwitch", "UIException");
            }
        }
        //生成线路切换菜单
        private System.Windows.Controls.ContextMenu lineSwitchMenu = null;
        /// <summary>
        /// Handler for the line menu that btn_line_switch_Click builds and keeps in lineSwitchMenu;
        /// types 1–10 other than the current one save that type, type 11 opens the region window,
        /// and picking the current type does nothing.
        /// </summary>
        private void lineSwitchMenuClick(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem _menuitem = (MenuItem)sender;
                // Tags were stored as boxed ints when the menu was built, so this unboxing matches
                // them.
                int _linetype = (int)_menuitem.Tag;
                if (CoreGlobal.CurrentProxyNodeCount > 0)
                {
                    CoreMessageHelper.Alert("当前已经代理了项目进程\r\n请全部结束后再进行线路配置", "无虑包机");
                    return;
                }

                // For example, with the current type 2, picking type 3 saves it while picking 2
                // again falls through and does nothing.
                if (_linetype != 11 && _linetype != CoreConfig.userLineType && _linetype >= 1 && _linetype <= 10)
                {
                    SaveLineSwitch(_linetype);
                    return;
                }

                // Region lines need a province or city choice, so they go through the region
                // dialog instead of a direct save.
                if (_linetype == 11)
                {
                    new RegionConfigWindow().ShowDialog();
                }
            }
            catch { }
        }
        /// <summary>
        /// Builds the line menu once, then on each open moves the check icon to the current line
        /// type and shows the menu above the button.
        /// </summary>
        private void btn_line_switch_Click(object sender, RoutedEventArgs e)
        {
            // Item order is fixed here and the icon code below reads items by index, so adding or
            // reordering items means updating those indexes.
            if(lineSwitchMenu == null)
            {
                lineSwitchMenu = new System.Windows.Controls.ContextMenu();

                System.Windows.Controls.MenuItem _item;
                _item = new System.Windows.Controls.MenuItem();
                _item.Header = "全国短效动态";
                _item.Tag = 1;
                _item.Click += lineSwitchMenuClick;
                this.lineSwitchMenu.Items.Add(_item);

                _item = new System.Windows.Controls.MenuItem();
                _item.Header = "全国电信动态";
                _item.Tag = 2;
                _item.Click += lineSwitchMenuClick;
                this.lineSwitchMenu.Items.Add(_item);

                _item = new System.Windows.Controls.MenuItem();
                _item.Header = "全国联通动态";
                _item.Tag = 3;
                _item.Click += lineSwitchMenuClick;
                this.lineSwitchMenu.Items.Add(_item);

                _item = new System.Windows.Controls.MenuItem();
                _item.Header = "全国移动动态";
                _item.Tag = 4;
                _item.Click += lineSwitchMenuClick;
                this.lineSwitchMenu.Items.Add(_item);

                // The separator at index 4 and the region item at index 5 are both collapsed, so
                // only the four national lines are visible.
                System.Windows.Controls.Separator separator = new System.Windows.Controls.Separator();
                separator.Visibility = Visibility.Collapsed;
                this.lineSwitchMenu.Items.Add(separator);


                // Tag 11 is the value lineSwitchMenuClick tests to open the region dialog.
                _item = new System.Windows.Controls.MenuItem();
                _item.Header = "地区动态";
                _item.Tag = 11;
                _item.Click += lineSwitchMenuClick;
                _item.Visibility = Visibility.Collapsed;
                this.lineSwitchMenu.Items.Add(_item);
            }

            // The icon is recomputed on each open because the line type can change through other
            // windows between openings.
            System.Windows.Controls.MenuItem _item_syslinetype_1 = (System.Windows.Controls.MenuItem)lineSwitchMenu.Items[0];
            _item_syslinetype_1.Icon = CoreConfig.userLineType == 1 ? CoreHelper.GetResourcesIcon("icon_menu_check") : null;
            System.Windows.Controls.MenuItem _item_syslinetype_2 = (System.Windows.Controls.MenuItem)lineSwitchMenu.Items[1];
            _item_syslinetype_2.Icon = CoreConfig.userLineType == 2 ? CoreHelper.GetResourcesIcon("icon_menu_check") : null;
            System.Windows.Controls.MenuItem _item_syslinetype_3 = (System.Windows.Controls.MenuItem)lineSwitchMenu.Items[2];
            _item_syslinetype_3.Icon = CoreConfig.userLineType == 3 ? CoreHelper.GetResourcesIcon("icon_menu_check") : null;
            System.Windows.Controls.MenuItem _item_syslinetype_4 = (System.Windows.Controls.MenuItem)lineSwitchMenu.Items[3];
            _item_syslinetype_4.Icon = CoreConfig.userLineType == 4 ? CoreHelper.GetResourcesIcon("icon_menu_check") : null;
            // Index 5 skips the separator at index 4.
            System.Windows.Controls.MenuItem _item_syslinetype_dq = (System.Windows.Controls.MenuItem)lineSwitchMenu.Items[5];
            _item_syslinetype_dq.Icon = CoreConfig.userLineType == 11 ? CoreHelper.GetResourcesIcon("icon_menu_check") : null;

            // Placing the menu above the button keeps it inside the window, since the button bar
            // sits at the bottom.
            lineSwitchMenu.PlacementTarget = btn_line_switch;
            lineSwitchMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            lineSwitchMenu.IsOpen = true;
        }

        /// <summary>
        /// The reload button, shown only after a failed fetch, simply starts a new fetch.
        /// </summary>
        private void panel_grid_loading_button_Click(object sender, RoutedEventArgs e)
        {
            GetNodes();
        }
        #endregion

        #region 代理项目菜单切换菜单
        //生成代理项目切换菜单
        private System.Windows.Controls.ContextMenu itemProcessSwitchMenu = null;

        /// <summary>
        /// Handles the project menu: picking "simulator" when it is not current saves it on the
        /// server and replaces the process rules with those returned; "item" and "custom" open the
        /// project window in the matching mode.
        /// </summary>
        private void itemProcessSwitchMenuClick(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem _menuitem = (MenuItem)sender;
                string _type = (string)_menuitem.Tag;
                if (CoreGlobal.CurrentProxyNodeCount > 0)
                {
                    CoreMessageHelper.Alert("当前已经代理了项目进程\r\n请全部结束后再进行项目和进程配置", "无虑包机");
                    return;
                }
                // Picking "simulator" while it is already current takes the else branch, where
                // neither test matches, so nothing happens.
                if (_type == "simulator" && CoreConfig.userEmpowerItem != "simulator")
                {
                    var response = APIRequest.SaveItemProcessConfig("simulator", "", "");
                    if (response.result == 0)
                    {
                        SaveItemProcess _data = response.data.TryToJsonForModel<SaveItemProcess>();
                        // A request can succeed while the server still rejects the change, which
                        // it reports through MessageCode; only 0 means saved.
                        if (_data.MessageCode == 0)
                        {
                            CoreMessageHelper.Alert("配置保存成功", "无虑包机");
                            CoreConfig.userEmpowerItem = "simulator";

                            // Rules are replaced only when the parsed list is non-empty, so an
                            // empty reply keeps the existing rules.
                            List<string> processvalues = CoreHelper.ProcessRuleParse(_data.ProcessList, false);
                            if (processvalues.Count > 0)
                            {
                                CoreRun.ProcessRuleList.Clear();

                                CoreConfig.proxyProcessNameList.Clear();

                                // The same list instance is assigned to both the runtime rules and
                                // the saved config, then written through SaveProxyProcessNameList.
                                CoreRun.ProcessRuleList = processvalues;

                                CoreConfig.proxyProcessNameList = processvalues;
                                CoreConfig.SaveProxyProcessNameList();
                            }

                            UpdateItemInfo();
                            // With rules in place the empty-process overlay is dismissed.
                            panel_process_empty.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            CoreMessageHelper.Warning(ClassExtend.TryFormat("配置保存失败[{0}]", _data.MessageCode), "无虑包机");
                        }
                        return;
                    }
                    else
                    {
                        CoreMessageHelper.Warning(ClassExtend.TryFormat("配置保存失败[{0}]", response.result), "无虑包机");
                        return;
                    }
                }
                else
                {
                    // Each pick builds a new window; "item" and "custom" choose which mode it
                    // opens in.
                    ItemProcessConfigWindow _content = new ItemProcessConfigWindow();
                    if (_type == "item") _content.OpenForItem();

                    if (_type == "custom") _content.OpenForCustom();
                }
                
            }
            catch { }
        }

        /// <summary>
        /// Builds the project menu once, then on each open ticks the entry matching userEmpowerItem
        /// and shows it above the button.
        /// </summary>
        private void btn_item_process_switch_Click(object sender, RoutedEventArgs e)
        {
            if(itemProcessSwitchMenu == null)
            {
                itemProcessSwitchMenu = new System.Windows.Controls.ContextMenu();

                System.Windows.Controls.MenuItem _item;
                _item = new System.Windows.Controls.MenuItem();
                _item.Header = "指定项目代理";
                _item.Tag = "item";
                _item.Click += itemProcessSwitchMenuClick;
                this.itemProcessSwitchMenu.Items.Add(_item);

                _item = new System.Windows.Controls.MenuItem();
                _item.Header = "所有模拟器";
                _item.Tag = "simulator";
                _item.Click += itemProcessSwitchMenuClick;
                this.itemProcessSwitchMenu.Items.Add(_item);

                _item = new System.Windows.Controls.MenuItem();
                _item.Header = "代理自定义进程";
                _item.Tag = "custom";
                _item.Click += itemProcessSwitchMenuClick;
                this.itemProcessSwitchMenu.Items.Add(_item);

            }
            // Any value other than "simulator" or "custom" counts as a named project, so the first
            // entry gets the tick.
            MenuItem _item_switch_item = (MenuItem)itemProcessSwitchMenu.Items[0];
            _item_switch_item.Icon = CoreConfig.userEmpowerItem != "simulator" && CoreConfig.userEmpowerItem != "custom" ? CoreHelper.GetResourcesIcon("icon_menu_check") : null;

            MenuItem _item_switch_simulator = (MenuItem)itemProcessSwitchMenu.Items[1];
            _item_switch_simulator.Icon = CoreConfig.userEmpowerItem == "simulator" ? CoreHelper.GetResourcesIcon("icon_menu_check") : null;

            MenuItem _item_switch_custom = (MenuItem)itemProcessSwitchMenu.Items[2];
            _item_switch_custom.Icon = CoreConfig.userEmpowerItem == "custom" ? CoreHelper.GetResourcesIcon("icon_menu_check") : null;

            itemProcessSwitchMenu.PlacementTarget = btn_item_process_switch;
            itemProcessSwitchMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            itemProcessSwitchMenu.IsOpen = true;
        }
        #endregion

        #region 节点热切换
        /// <summary>
        /// Moves one grid row onto a freshly allocated node: copies the new node's address, ports
        /// and account into the row, starts a ping, reapplies the group's proxy and updates the old
        /// node's allocation count. Returns false with pErrorMessage set when throttled, when no
        /// node is available or on an exception; outside "v5" mode or with a null row it returns
        /// false and leaves the message unchanged.
        /// </summary>
        public bool switchNode(GridNodeInfo pGrid, ref string pErrorMessage, bool pIsForce = false)
        {
            try
            {
                // Hot switching reapplies the proxy to running processes through UpdateGroupProxy,
                // and this method only does so in "v5" mode.
                if (CoreConfig.proxyProtocolMode != "v5") return false;

                if (pGrid == null) return false;

                // Unless forced, a row may switch once every 60 seconds; a row last switched 45
                // seconds ago gets "剩余15秒".
                var times = DateTime.Now - pGrid.LastSwitchTime;
                if (!pIsForce && times.TotalSeconds < 60)
                {
                    pErrorMessage = ClassExtend.TryFormat("请求切换过于频繁，剩余{0}秒", 60 - (int)times.TotalSeconds);
                    return false;
                }

                // FindUse supplies a node record to take values from; null means no node is free
                // and the row keeps its current node.
                GridNodeInfo _newgrid = NodeManage.FindUse(false);
                if (_newgrid != null)
                {
                    // The old allocation id is kept so its count can be updated after the row has
                    // moved away from it.
                    long _oldallotid = pGrid.AllotId;

                    pGrid.LastSwitchTime = DateTime.Now;
                    pGrid.AllotId = _newgrid.AllotId;
                    pGrid.RowIndex = _newgrid.RowIndex;
                    pGrid.RegionName = _newgrid.RegionName;
                    pGrid.RegionNumber = _newgrid.RegionNumber;
                    pGrid.NodeNumber = _newgrid.NodeNumber;
                    pGrid.NodeIpAddress = _newgrid.NodeIpAddress;
                    pGrid.NodeIpAddressCover = _newgrid.NodeIpAddressCover;
                    pGrid.NodeSocks5Port = _newgrid.NodeSocks5Port;
                    pGrid.NodeHttpPort = _newgrid.NodeHttpPort;
                    pGrid.NodeAccount = _newgrid.NodeAccount;
                    pGrid.NodePassword = _newgrid.NodePassword;
                    pGrid.PingShow = "切换";
                    // The ping uses a 1000 ms timeout and passes the row as the user token, and
                    // the delay column shows "切换" until NodeManage's PingCompleted handler shows
                    // the result and refreshes the row.
                    pGrid.Ping.SendAsync(pGrid.NodeIpAddress, 1000, pGrid);


                    // Pushes the new address, SOCKS5 port and credentials to every process in the
                    // group, so running processes switch without restarting.
                    ProcessMonitor.UpdateGroupProxy(pGrid.ProcessGroupId, pGrid.NodeIpAddress, pGrid.NodeSocks5Port, pGrid.NodeAccount, pGrid.NodePassword);

                    //更新实例计数
                    NodeManage.UpdateNodeAllotCount(_oldallotid);

                    return true;
                }
                else
                {
                    pErrorMessage = "线路分配失败";
                }
                return false;
            }
            catch(Exception e)
            {
                CoreLogHelper.Exception(e, "RunPage.switchNode");
                pErrorMessage = "客户端执行错误";
                return false;
            }
        }

        /// <summary>
        /// Switches the selected row's IP, subject to the 60-second limit, and resumes a paused
        /// row on success; errors appear in an alert.
        /// </summary>
        private void menu_process_switch_Click(object sender, RoutedEventArgs e)
        {
            if (CoreConfig.proxyProtocolMode == "v5")
            {
                try
                {
                    GridNodeInfo _grid = (GridNodeInfo)grid.SelectedItem;
                    if (_grid == null) return;

                    string _message = "";
                    if (switchNode(_grid, ref _message))
                    {
                        // A paused row is resumed on its new node (switchNode leaves it unproxied),
                        // and the context menu shows "暂停代理" again for this row.
                        if (_grid.SetTempNotProxy)
                        {
                            _grid.SetTempNotProxy = false;
                            ProcessMonitor.UpdateGroupProxy(_grid.ProcessGroupId, _grid.NodeIpAddress, _grid.NodeSocks5Port, _grid.NodeAccount, _grid.NodePassword);
                        }
                    }
                    else
                    {
                        CoreMessageHelper.Alert("IP切换失败[" + _message + "]", "无虑包机");
                    }
                }
                catch (Exception ex)
                {
                    CoreMessageHelper.Alert("IP切换失败[请求错误]\r\n" + ex.Message, "无虑包机");
                }
            }
            else
            {
                CoreMessageHelper.Alert("仅驱动V5模式下支持热切换IP", "无虑包机");
            }
        }

        /// <summary>
        /// Switches every ticked row, each on its own thread started 2 seconds after the previous
        /// one.
        /// </summary>
        private void btn_switch_node_Click(object sender, RoutedEventArgs e)
        {
            if (NodeManage.GridList.Count() == 0) return;

            if (CoreConfig.proxyProtocolMode != "v5")
            {
                CoreMessageHelper.Alert("仅驱动V5模式下支持热切换IP", "无虑包机");
            }
            else
            {
                // Only ticked rows are switched; with none ticked the user is asked to tick some.
                List<GridNodeInfo> _grids = NodeManage.GridList.Where(w => w.RowIsCheck).ToList();

                if (_grids.Count == 0)
                {
                    CoreMessageHelper.Alert("请先勾选需要切换IP的进程（项目）", "无虑包机");
                }
                else
                {
                    // Delay grows by 2000 ms per row: the first row switches at once, the third
                    // after 4 seconds, which spreads node requests out.
                    int _thread_wait = 0;
                    foreach (var _grid in _grids)
                    {
                        new Thread(new ParameterizedThreadStart(SwitchNodeThread)).Start(new SwitchNodeThreadParams { node = _grid, delayed = _thread_wait * 2000 });
                        _thread_wait++;
                    }
                }
            }
        }
        #endregion

        #region 自动切换节点
        /// <summary>
        /// Starts the auto-switch loop; AutoSwitchThread returns at once if a loop is already
        /// running.
        /// </summary>
        public void StartAutoSwitch()
        {
            new Thread(new ThreadStart(AutoSwitchThread)).Start();
        }
        private bool AutoSwitchThreadRunState = false;
        /// <summary>
        /// Endless loop that checks once a minute and, while auto switch is on and the mode is
        /// "v5", switches every row once the minute count reaches CoreConfig.autoSwitchTimer.
        /// </summary>
        public void AutoSwitchThread()
        {
            // Only one loop may run; later calls, such as a repeat StartAutoSwitch, return here.
            if (AutoSwitchThreadRunState) return;
            AutoSwitchThreadRunState = true;
            // Counts elapsed minutes: with a timer of 5 the count climbs 0 to 5 over five sleeps,
            // so the first switch comes after 5 minutes and, since the switching minute resets to
            // 0 without counting, later ones every 6 minutes.
            int _minuteCount = 0;
            while (true)
            {
                try
                {
                    if (CoreConfig.enableAutoSwitch)
                    {
                        // Outside "v5" mode the count keeps climbing without switching, so a
                        // switch follows at the first check after the mode becomes "v5".
                        if (_minuteCount >= CoreConfig.autoSwitchTimer && CoreConfig.proxyProtocolMode == "v5")
                        {
                            _minuteCount = 0;
                            if (NodeManage.GridList.Count() > 0)
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    // Rows are copied on the UI thread so the loop sees a fixed
                                    // set even if rows are removed meanwhile.
                                    List<GridNodeInfo> _grids = NodeManage.GridList.ToList();
                                    int _thread_wait = 0;
                                    foreach (var _grid in _grids)
                                    {
                                        new Thread(new ParameterizedThreadStart(SwitchNodeThread)).Start(new SwitchNodeThreadParams { node = _grid, delayed = _thread_wait * 2000 });
                                        _thread_wait++;
                                    }
                                }));
                            }
                        }
                        else
                        {
                            _minuteCount++;
                        }
                    }
                }
                catch { }

                // One-minute sleep; this is the unit of autoSwitchTimer.
                Thread.Sleep(1000 * 60);
            }
        }
        /// <summary>
        /// Thread body for a staggered switch: waits the given delay, then calls switchNode on the
        /// UI thread and ignores its error message.
        /// </summary>
        private void SwitchNodeThread(object pParams)
        {
            try
            {
                SwitchNodeThreadParams data = (SwitchNodeThreadParams)pParams;
                // Sleeping on this worker thread, not the UI thread, keeps the window responsive
                // during the staggered delays.
                Thread.Sleep(data.delayed);
                Console.WriteLine("执行切换 > " + data.delayed);
                // switchNode updates bound row properties, so it runs through the dispatcher.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    string _message = "";
                    switchNode(data.node, ref _message);
                }));
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// Ends the process groups of ticked rows, passing false as the second argument, with a 250
        /// ms pause between groups; rows are not removed or their checks stopped here.
        /// </summary>
        private void GridCheckedExitProcess()
        {
            List<GridNodeInfo> _grids = NodeManage.GridList.Where(w => w.RowIsCheck).ToList();
            if (_grids.Count == 0)
            {
                CoreMessageHelper.Alert("请勾选需要结束的窗口", "无虑包机");
            }
            else
            {
                foreach (var grid in _grids)
                {
                    // The pause runs on the UI thread, so ten ticked rows hold the window for
                    // about 2.5 seconds.
                    ProcessMonitor.ExitProcessForGroup(grid.ProcessGroupId, false);
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Opens the network test window with the selected row's region, node address, SOCKS5 port,
        /// account, password and display IP.
        /// </summary>
        private void menu_network_detection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GridNodeInfo _grid = (GridNodeInfo)grid.SelectedItem;
                if (_grid == null) return;

                new NetworkDetectionWindow().OpenDetection(_grid.RegionName, _grid.NodeIpAddress, _grid.NodeSocks5Port, _grid.NodeAccount, _grid.NodePassword, _grid.NodeIpAddressCover);
            }
            catch(Exception ex)
            {
                CoreMessageHelper.Alert("操作执行错误\r\n" + ex.Message, "无虑包机");
            }
        }

        /// <summary>
        /// The filter window is kept in CoreRun.NetworkFilterWindow while shown modally.
        /// </summary>
        private void btn_network_filter_Click(object sender, RoutedEventArgs e)
        {
            CoreRun.NetworkFilterWindow = new windows.NetworkFilterWindow();
            CoreRun.NetworkFilterWindow.ShowDialog();
        }

        /// <summary>
        /// Endless loop that, while node checks are enabled, starts a check thread for every grid
        /// row once a second.
        /// </summary>
        private void NodeNetworkWhileCheckThread()
        {
            while (true)
            {
                try
                {
                    if (CoreConfig.enableNodeStateCheck)
                    {
                        if (NodeManage.GridList.Count() > 0)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                // Rows are copied on the UI thread before threads start, so
                                // removing rows does not disturb the loop.
                                List<GridNodeInfo> _grids = NodeManage.GridList.ToList();
                                foreach (var _grid in _grids)
                                {
                                    new Thread(new ParameterizedThreadStart(NodeNetworkCheckThread)).Start(_grid);
                                }
                            }));
                        }
                    }
                }
                catch { }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Tests one row's node with a SOCKS5 handshake using its address, port and credentials; on
        /// failure it switches the row to another node.
        /// </summary>
        private void NodeNetworkCheckThread(object pParams)
        {
            try
            {
                GridNodeInfo node = (GridNodeInfo)pParams;

                // A passing check only writes a log line and changes nothing.
                if (CoreHelper.CheckSocks5(node.NodeIpAddress, node.NodeSocks5Port, node.NodeAccount, node.NodePassword))
                {
                    CoreLogHelper.Output(ClassExtend.TryFormat("检测到节点IP[{0}]网络正常 > {1}", node.NodeIpAddressCover), "NodeNetworkCheckThread.success");
                }
                else
                {
                    // The switch obeys the 60-second limit, so a node that keeps failing a
                    // once-per-second check is replaced at most once a minute.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        string _message = "";
                        switchNode(node, ref _message);
                    }));
                    CoreLogHelper.Output(ClassExtend.TryFormat("检测到节点IP[{0}]网络异常，执行切换", node.NodeIpAddressCover), "NodeNetworkCheckThread.failed");
                }
            }
            catch { }
        }

        /// <summary>
        /// Toggles proxying for the selected row's process group: when active, asks for
        /// confirmation and removes each process's driver proxy; when paused, re-adds each
        /// process's proxy from its own node info, except for released (f::) processes.
        /// </summary>
        private void menu_process_set_proxy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GridNodeInfo _grid = (GridNodeInfo)grid.SelectedItem;
                // Only pausing asks for confirmation; resuming goes ahead at once, and a null
                // selection throws into the outer catch.
                if (!_grid.SetTempNotProxy)
                {
                    if (CoreMessageHelper.Confirm("确定要暂停当前窗口的代理吗？\r\n暂停后所有已代理的进程网络请求将请求本地网络\r\n右键点击可再次恢复代理", "无虑包机") == MessageBoxResult.Cancel) return;
                }

                try
                {
                    List<ProcessInfo> _procs = ProcessMonitor.GetGroupProcesss(_grid.ProcessGroupId);
                    foreach (var proc in _procs)
                    {
                        // The flag still holds the state before this click, so true here means the
                        // group is paused and is being resumed; processes released by f:: stay so.
                        if (_grid.SetTempNotProxy)
                        {
                            if (!proc.IsFreed) Drive.AddProxy(proc.Id, proc.NodeInfo.NodeIpAddress, proc.NodeInfo.NodeSocks5Port, proc.NodeInfo.NodeAccount, proc.NodeInfo.NodePassword);
                        }
                        else
                        {
                            Drive.DelProxy(proc.Id);
                        }
                    }
                }
                catch { }

                // The flag flips even when a driver call threw, since the inner catch swallows
                // that error.
                _grid.SetTempNotProxy = !_grid.SetTempNotProxy;
            }
            catch { }
        }
    }
}
