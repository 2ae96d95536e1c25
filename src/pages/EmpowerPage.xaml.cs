/*
 * Shows the user's licences in a grid and acts on the rows that are ticked. The list lives in a
 * static ObservableCollection that the grid binds to. LoadData shows a loading panel and fetches
 * rows on a worker thread, which hands them back to the UI thread before it touches the
 * collection. Renew, pause and resume only collect the order numbers of ticked rows and open a
 * user-centre page for them. The switch button assigns one licence to this device through the API,
 * copies the reply into CoreConfig and refreshes the run page and main window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MiriDor.cores;
using MiriDor.models;

namespace MiriDor.pages
{
    public partial class EmpowerPage : Page
    {
        //加载状态
        private bool Page_Loaded_state = false;

        //列表数据
        public static ObservableCollection<EmpowerInfoV1> GridList = new ObservableCollection<EmpowerInfoV1>();


        //创建
        public EmpowerPage()
        {
            InitializeComponent();
        }

        //页面加载完成
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again whenever the page re-enters the visual tree, so this flag
            // makes the binding and the first fetch run only once.
            if (Page_Loaded_state) return;
            Page_Loaded_state = true;

            // GridList is static, so every instance of this page binds to and refreshes the same
            // list.
            grid.ItemsSource = GridList;
            LoadData();
        }

        #region 列表和数据

        //显示等待界面
        private void ShowLoading(string pMsg = "正在加载数据...", bool pShowButton = false)
        {
            // Marshalled through Dispatcher.Invoke because LoadDataThread calls this from a worker
            // thread. With pShowButton true the retry button appears, and clicking it calls
            // LoadData again.
            this.Dispatcher.Invoke(delegate
            {
                panel_grid_loading.Visibility = Visibility.Visible;
                panel_grid_loading_message.Content = pMsg;
                panel_grid_loading_button.Visibility = pShowButton ? Visibility.Visible : Visibility.Hidden;
            });
        }

        //隐藏等待界面
        private void HideLoading()
        {
            this.Dispatcher.Invoke(delegate
            {
                // Collapsed rather than Hidden, so the panel no longer takes layout space over the
                // grid.
                panel_grid_loading.Visibility = Visibility.Collapsed;
                panel_grid_loading_message.Content = "";
                panel_grid_loading_button.Visibility = Visibility.Hidden;
            });
        }

        //刷新列表数据(启动线程)
        private void LoadData()
        {
            // The panel is shown before the worker starts, so it appears at once. The worker then
            // removes it or replaces its text with an error.
            ShowLoading("正在加载数据...", false);
            new Thread(new ThreadStart(LoadDataThread)).Start();
        }

        //刷新列表数据线程
        private void LoadDataThread()
        {
            try
            {
                // Runs off the UI thread. A result of 0 means success, and in that case data holds
                // a JSON array of rows.
                APIResponseData response = APIRequest.GetEmpowers();

                if (response.result == 0)
                {
                    List<EmpowerInfoV1> rows = CoreHelper.JsonToObject<List<EmpowerInfoV1>>(response.data);
                    // The bound grid reacts to changes in the ObservableCollection, so the
                    // collection is changed only on the UI thread.
                    this.Dispatcher.Invoke(delegate
                    {
                        // Clearing and refilling happen inside one dispatcher call, so no
                        // rendering pass runs between the old rows and the new ones.
                        GridList.Clear();
                        foreach (EmpowerInfoV1 it in rows)
                        {
                            // A foreach variable is read-only and cannot be passed by ref, so it
                            // is copied into a local first. Whatever ParseEmpowerData leaves in
                            // data is what gets added.
                            EmpowerInfoV1 data = it;
                            CoreHelper.ParseEmpowerData(ref data);
                            GridList.Add(data);
                        }
                    });
                    HideLoading();
                }
                else ShowLoading("数据加载失败[{0}]".TryFormat(response.result), true);
            }
            catch (Exception ex)
            {
                // Any exception, including a JSON parse failure, ends in the failure text with the
                // retry button shown, and is logged.
                ShowLoading("数据加载失败[执行错误]", true);
                CoreLogHelper.Exception(ex, "EmpowerPage.LoadDataThread", "UIException", false);
            }
        }

        //列表 - 右键列表
        private void grid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        //列表 - 鼠标按下
        private void grid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        //列表 - 全选按钮
        private void grid_checkbox_all_Click(object sender, RoutedEventArgs e)
        {
        }

        //列表 - 行 - 选择按钮
        private void grid_checkbox_Click(object sender, RoutedEventArgs e)
        {
        }

        //重新加载列表
        private void btn_reload_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        //重新加载列表 - 加载失败时重新加载按钮
        private void panel_grid_loading_button_Click(object sender, RoutedEventArgs e)
        {
            // This button is visible only after a failed load, when ShowLoading was called with
            // pShowButton true.
            LoadData();
        }

        #endregion

        #region 操作事件

        //续费授权
        private void btn_renew_Click(object sender, RoutedEventArgs e)
        {
            // Takes the Order of every row whose RowIsCheck is set. It is used again below,
            // unchanged, by pause and resume.
            List<int> orders = GridList.Where(w => w.RowIsCheck).Select(s => s.Order).ToList();
            if (orders.Count == 0)
            {
                CoreMessageHelper.Alert("请勾选需要续费的授权", "无虑包机");
                return;
            }

            // With orders 12 and 15 ticked, the parameter becomes order=12,15.
            CoreHelper.OpenUserCenterPage("PCMachineClientRenew", "order=" + string.Join(",", orders));
        }

        //暂停授权
        private void btn_stop_Click(object sender, RoutedEventArgs e)
        {
            List<int> orders = GridList.Where(w => w.RowIsCheck).Select(s => s.Order).ToList();
            if (orders.Count == 0)
            {
                CoreMessageHelper.Alert("请勾选需要暂停时间的授权", "无虑包机");
                return;
            }

            // Same selection and joining as renew; only the user-centre page name differs.
            CoreHelper.OpenUserCenterPage("PCMachineClientStop", "order=" + string.Join(",", orders));
        }

        //恢复授权
        private void btn_recovery_Click(object sender, RoutedEventArgs e)
        {
            List<int> orders = GridList.Where(w => w.RowIsCheck).Select(s => s.Order).ToList();
            if (orders.Count == 0)
            {
                CoreMessageHelper.Alert("请勾选需要恢复暂停的授权", "无虑包机");
                return;
            }

            CoreHelper.OpenUserCenterPage("PCMachineClientStopRecovery", "order=" + string.Join(",", orders));
        }

        //执行授权解绑线程
        private void EmpowerUnbindingThread(object pParams)
        {
            try
            {
                Dictionary<long, long> empowerDeviceIds = (Dictionary<long, long>)pParams;
                foreach (KeyValuePair<long, long> item in empowerDeviceIds)
                {
                    APIResponseData response = APIRequest.RemoveEmpowerBind(item.Value, item.Key);
                    Console.WriteLine(response);
                }
            }
            catch { }
            LoadData();
        }

        //解绑授权
        private void btn_unbinding_Click(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region 授权分配切换

        //显示状态界面
        private void ShowPanelAllotLoading()
        {
            this.Dispatcher.Invoke(delegate { panel_allot_loading.Visibility = Visibility.Visible; });
        }

        //隐藏状态界面
        private void HidePanelAllotLoading()
        {
            this.Dispatcher.Invoke(delegate { panel_allot_loading.Visibility = Visibility.Collapsed; });
        }

        //执行授权分配切换
        private void btn_switch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exactly one ticked row is required. Zero rows and more than one row get
                // different alerts further down.
                List<EmpowerInfoV1> rows = GridList.Where(w => w.RowIsCheck).ToList();
                if (rows.Count == 0)
                {
                    CoreMessageHelper.Alert("请勾选一个需要分配的授权", "无虑包机");
                    return;
                }
                if (rows.Count == 1)
                {
                    EmpowerInfoV1 data = rows[0];
                    // Assigns only when the licence has a free seat. For example, with Count 3 and
                    // DeviceOnlineCount 3 no request is sent and the user is told it is fully
                    // occupied.
                    if (data.DeviceOnlineCount < data.Count)
                    {
                        ShowPanelAllotLoading();
                        // Called synchronously on the UI thread with this machine's device id and
                        // the chosen order, so the click handler waits for the reply.
                        APIResponseData response = APIRequest.AllotEmpower(CoreConfig.userDeviceId, data.Order);
                        // Success is checked at two levels: result is the status of the request,
                        // and MessageCode inside data is the outcome of the assignment itself.
                        if (response.result == 0)
                        {
                            HidePanelAllotLoading();
                            AllotEmpower model = response.data.TryToJsonForModel<AllotEmpower>();

                            if (model.MessageCode == 0)
                            {
                                CoreMessageHelper.Alert("授权分配执行成功", "无虑包机");

                                // From here the session uses this licence. The order comes from
                                // the selected row and every other value comes from the server's
                                // reply.
                                CoreConfig.userEmpowerId = model.EmpowerId;
                                CoreConfig.userEmpowerExpire = model.EmpowerExpire;
                                CoreConfig.userLineType = model.LineType;
                                CoreConfig.userLineRegions = model.LineRegions;
                                CoreConfig.userWindowLimit = model.WindowLimit;
                                CoreConfig.userEmpowerOrder = data.Order;
                                CoreConfig.userEmpowerItem = model.EmpowerItem;
                                CoreConfig.userEmpowerItemName = model.EmpowerItemName;

                                // An empty rule list leaves the saved process list as it was. Only
                                // a non-empty list replaces it, both in memory and on disk.
                                List<string> processRuleList = CoreHelper.ProcessRuleParse(model.ProcessRules, false);
                                if (processRuleList.Count > 0)
                                {
                                    CoreRun.ProcessRuleList = processRuleList;
                                    CoreConfig.proxyProcessNameList = processRuleList;
                                    CoreConfig.SaveProxyProcessNameList();
                                }

                                // The views are refreshed only after every CoreConfig value above
                                // has been set.
                                CoreRun.RunPage.HideEmpowerPanel();
                                CoreRun.RunPage.UpdateLineInfo();
                                CoreRun.RunPage.UpdateItemInfo();
                                CoreRun.MainWindow.UpdateEmpowerInfo();


                                // Reloads the grid so it shows the licences as the server now
                                // reports them, then moves to the run page and fetches nodes.
                                LoadData();
                                CoreRun.MainWindow.PageSwitch("run");

                                CoreRun.RunPage.GetNodes();
                            }
                            else CoreMessageHelper.Alert("授权分配执行失败[{0}]".TryFormat(model.MessageCode), "无虑包机");
                        }
                        else
                        {
                            HidePanelAllotLoading();
                            CoreMessageHelper.Alert("授权分配执行失败[{0}]\r\n{1}".TryFormat(response.result, response.message), "无虑包机");
                        }
                    }
                    else
                    {
                        CoreMessageHelper.Alert("勾选的授权已经被全部分配占用，请选择其它授权\r\n如果有机器意外结束未能正确释放授权，请5分钟后刷新列表重新尝试分配","无虑包机");
                        return;
                    }
                }
                else
                {
                    CoreMessageHelper.Alert("请勾选一个需要分配的授权\r\n只需要勾选其中一个授权", "无虑包机");
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the API call or from parsing its reply ends here; the
                // allotment panel is hidden and the message is shown to the user.
                HidePanelAllotLoading();
                CoreMessageHelper.Alert("执行授权切换时遇到错误\r\n" + ex.Message,"无虑包机");
            }
        }

        #endregion
    }
}
