/*
 * Shows the devices signed in under the account in a grid, built like EmpowerPage: a static
 * ObservableCollection bound to the grid, a loading panel, and a worker thread that fetches the
 * rows and hands them to the UI thread. Ticked devices other than this one can be removed through
 * the API; this device is removed through MainWindow.RemoveCurrentDevice, which confirms, removes
 * it and exits the client.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MiriDor.cores;
using MiriDor.models;

namespace MiriDor.pages
{
    public partial class DevicePage : Page
    {
        //加载状态
        private bool Page_Loaded_state = false;

        //列表数据
        public static ObservableCollection<DeviceInfoV1> GridList = new ObservableCollection<DeviceInfoV1>();

        //创建
        public DevicePage()
        {
            InitializeComponent();
        }

        //页面加载完成
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (Page_Loaded_state) return;
            Page_Loaded_state = true;

            grid.ItemsSource = GridList;
            LoadData();
        }

        #region 列表和数据

        //显示等待界面
        private void ShowLoading(string pMsg = "正在加载数据...", bool pShowButton = false)
        {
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
                panel_grid_loading.Visibility = Visibility.Collapsed;
                panel_grid_loading_message.Content = "";
                panel_grid_loading_button.Visibility = Visibility.Hidden;
            });
        }

        //刷新列表数据(启动线程)
        private void LoadData()
        {
            ShowLoading("正在加载数据...", false);
            new Thread(new ThreadStart(LoadDataThread)).Start();
        }

        //刷新列表数据线程
        private void LoadDataThread()
        {
            try
            {
                APIResponseData response = APIRequest.GetDevices();

                if (response.result == 0)
                {
                    List<DeviceInfoV1> rows = CoreHelper.JsonToObject<List<DeviceInfoV1>>(response.data);
                    this.Dispatcher.Invoke(delegate
                    {
                        GridList.Clear();
                        foreach (DeviceInfoV1 it in rows)
                        {
                            ParseDeviceData(it);
                            GridList.Add(it);
                        }
                    });
                    HideLoading();
                }
                else ShowLoading("数据加载失败[{0}]".TryFormat(response.result), true);
            }
            catch (Exception ex)
            {
                ShowLoading("数据加载失败[执行错误]", true);
                CoreLogHelper.Exception(ex, "DevicePage.LoadDataThread", "UIException", false);
            }
        }

        //填充显示文本(服务端未提供时)
        private void ParseDeviceData(DeviceInfoV1 pData)
        {
            if (string.IsNullOrEmpty(pData.StateShow))
            {
                pData.StateShow = pData.DeviceOnlineState ? "在线" : "离线";
                pData.StateColor = pData.DeviceOnlineState ? "#FF19BE6B" : "#FF999999";
            }
            if (string.IsNullOrEmpty(pData.LoginTime)) pData.LoginTime = pData.DeviceLoginTime.ToString("yyyy-MM-dd HH:mm:ss");
            if (string.IsNullOrEmpty(pData.ExpireShow)) pData.ExpireShow = pData.EmpowerState == 1 ? CoreHelper.ExpireConvert(pData.EmpowerExpire) : "未激活";
        }

        //列表 - 全选按钮
        private void grid_checkbox_all_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = (CheckBox)sender;
            bool value = checkbox.IsChecked == true;
            foreach (DeviceInfoV1 item in GridList)
            {
                item.RowIsCheck = value;
                item.SetPropertyChanged();
            }
        }

        //重新加载列表
        private void btn_reload_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        //重新加载列表 - 加载失败时重新加载按钮
        private void panel_grid_loading_button_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        #endregion

        #region 操作事件

        //删除勾选的设备线程
        private void RemoveDevicesThread(object pParams)
        {
            List<long> ids = (List<long>)pParams;
            int success = 0;
            int fail = 0;
            foreach (long id in ids)
            {
                APIResponseData response = APIRequest.RemoveDevice(id);
                if (response.result == 0) success++;
                else fail++;
            }
            this.Dispatcher.Invoke(delegate
            {
                CoreMessageHelper.Alert("删除设备完成，成功{0}个，失败{1}个".TryFormat(success, fail), "无虑包机");
            });
            LoadData();
        }

        //删除勾选的设备
        private void btn_remove_Click(object sender, RoutedEventArgs e)
        {
            List<long> ids = GridList.Where(w => w.RowIsCheck && w.Id != CoreConfig.userDeviceId).Select(s => s.Id).ToList();
            if (ids.Count == 0)
            {
                CoreMessageHelper.Alert("请勾选需要删除的设备（本机请使用删除本机）", "无虑包机");
                return;
            }
            if (CoreMessageHelper.Confirm("确定要删除勾选的{0}个设备吗？".TryFormat(ids.Count), "无虑包机") != MessageBoxResult.OK) return;

            ShowLoading("正在删除设备...", false);
            new Thread(new ParameterizedThreadStart(RemoveDevicesThread)).Start(ids);
        }

        //删除本机
        private void btn_remove_current_Click(object sender, RoutedEventArgs e)
        {
            CoreRun.MainWindow.RemoveCurrentDevice();
        }

        #endregion
    }
}
