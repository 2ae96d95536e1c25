/*
 * Main rule editor. The rules live in an ObservableCollection bound to the grid, so additions,
 * removals and in-place edits by NetworkFilterFormWindow show up without rebinding. On load it
 * fetches the preset catalogue, then reads rules from the JSON file; when no JSON file exists, it
 * migrates rules from the plain rule file instead. Toolbar buttons act on checked rows, context
 * menu items act on the selected row, and preset import parses downloaded lines with the same
 * parser used for migration. Save writes every rule as JSON and only enabled rules as
 * comma-separated lines to the plain file, which the client reads at restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Input;
using MiriDor.cores.StaticCall;
using MiriDor.models;
using MiriDor.windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;

namespace MiriDor.windows
{
    /// <summary>
    /// NetworkFilterWindow.xaml 的交互逻辑
    /// </summary>
    public partial class NetworkFilterWindow : Window
    {
        /// <summary>
        /// Rules shown in the rule grid; counting, saving and the next-index calculation all read
        /// this list.
        /// </summary>
        private ObservableCollection<NetworkFilterConfigData> GridList = new ObservableCollection<NetworkFilterConfigData>();

        /// <summary>
        /// Preset catalogue entries: name is shown in the grid, and file completes the download
        /// path used by import.
        /// </summary>
        private ObservableCollection<NetworkFilterPresupposeData> PresupposeGridList = new ObservableCollection<NetworkFilterPresupposeData>();

        public NetworkFilterWindow()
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
            //关闭窗口
            CoreRun.NetworkFilterWindow = null;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Both sources are bound before loading, so rows added by LoadPresuppose and
            // LoadConfig appear directly.
            grid.ItemsSource = GridList;
            grid_presuppose.ItemsSource = PresupposeGridList;

            //非异步加载预设规则
            LoadPresuppose();
            //非异步加载配置文件
            LoadConfig();
        }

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

        public void UpdateCount()
        {
            // The counts are recomputed over the whole list on each call, so any change to enable
            // or to list membership needs a call here to keep the label current.
            label_count.Content = string.Format("当前已配置 {0} 条规则 {1} 条启用 {2} 条禁用", GridList.Count, GridList.Where(w => w.enable).Count(), GridList.Where(w => !w.enable).Count());
        }

        private void LoadPresuppose()
        {
            try
            {
                //从远处读取列表
                string json = CoreHelper.GetUrlContent("https://rules.example/PresupposeNetworkFilter/list.txt");
                // The download runs on the UI thread during Loaded. An empty reply or any
                // exception, including a parse failure, leaves the preset grid empty with no
                // message.
                if (json != "")
                {
                    var list = json.TryToJsonForModel<List<NetworkFilterPresupposeData>>();
                    foreach (var pData in list)
                    {
                        PresupposeGridList.Add(pData);
                    }
                }
            }
            catch
            {
            }
        }

        private NetworkFilterConfigData parseRule(string pRule, string pName = "自定义规则", int pIndex = -1)
        {
            try
            {
                string[] confArr = pRule.Split(',');
                int type = Convert.ToInt32(confArr[0]);
                int mode = Convert.ToInt32(confArr[1]);
                string ip = "";
                string port = "";
                if (confArr[2].IndexOf(":") == -1)
                {
                    if (confArr[2].IndexOf(".") == -1)
                    {
                        port = confArr[2];
                    }
                    else
                    {
                        ip = confArr[2];
                    }
                }
                else
                {
                    string[] ipPort = confArr[2].Split(':');
                    ip = ipPort[0];
                    port = ipPort[1];
                }

                return new NetworkFilterConfigData
                {
                    RowIsCheck = false,
                    name = pName,
                    enable = true,
                    enableShow = "启用",
                    enableColor = "#008000",
                    index = pIndex,
                    type = type,
                    typeShow = GetTypeShow(type),
                    mode = mode,
                    modeShow = GetModeShow(mode),
                    ipaddressLimit = type == (int)ProtocolMode.domain ? true : ip == "" || ip == "0.0.0.0" ? false : true,
                    ipaddress = ip,
                    ipaddressShow = ip == "0.0.0.0" ? "-" : ip,
                    portLimit = type == (int)ProtocolMode.domain ? false : port == "" || port == "0" ? false : true,
                    port = type == (int)ProtocolMode.domain ? "" : port == "" || port == "0" ? "" : port,
                    portShow = type == (int)ProtocolMode.domain ? "-" : port == "" || port == "0" ? "-" : port
                };
            }
            catch
            {
                return null;
            }
        }

        private string FormatCondition(NetworkFilterConfigData pData)
        {
            return string.Format("{0},{1},{2}\r\n", pData.type, pData.mode, (pData.type != (int)ProtocolMode.domain && !pData.ipaddressLimit || pData.ipaddress == "" ? "0.0.0.0" : pData.ipaddress) + (pData.portLimit ? ":" + pData.port : ""));
        }

        //加载配置文件
        private void LoadConfig()
        {
            // An exception anywhere stops loading, keeping the rows added so far, and is logged
            // and shown in an alert; the count label is not updated in that case.
            try
            {
                //清空数据
                GridList.Clear();

                // The JSON file takes priority, and the plain rule file is migrated only until a
                // JSON file has been written.
                string json_path = CoreConfig.localDirectory + "NetworkFilterConfig.dat";
                if (!File.Exists(json_path))
                {
                    //从旧的系统文件中读取规则列表
                    string path = CoreConfig.localDirectory + "NetworkFilter.dat";
                    if (File.Exists(path))
                    {
                        // Rows are numbered from 1, and an unparsable line is skipped without
                        // using up a number, so names and indexes stay consecutive.
                        int row = 1;
                        string prefixName = "自定义规则";
                        string[] list = File.ReadAllLines(path);
                        foreach (string pRule in list)
                        {
                            NetworkFilterConfigData data = parseRule(pRule, prefixName + row.ToString(), row);
                            if (data == null)
                            {
                                continue;
                            }

                            GridList.Add(data);
                            row++;
                        }

                        //将旧的配置文件转换为新的配置文件
                        File.WriteAllText(json_path, CoreHelper.JsonToString(GridList));
                        //统计数据
                        UpdateCount();
                    }
                }
                else
                {
                    //从JSON配置文件中读取规则列表
                    string json = File.ReadAllText(json_path);
                    var list = CoreHelper.JsonToObject<List<NetworkFilterConfigData>>(json);
                    foreach (NetworkFilterConfigData pData in list)
                    {
                        //需要明确设置为未选中，否则绑定列表时，会提示系统错误
                        pData.RowIsCheck = false;
                        // enableColor and the IP and port display texts are recomputed from the
                        // stored flags, so they match enable, ipaddressLimit and portLimit
                        // whatever the file holds.
                        pData.enableColor = pData.enable ? "#008000" : "#DC143C";
                        pData.ipaddressShow = pData.ipaddressLimit ? pData.ipaddress : "-";
                        pData.portShow = pData.portLimit ? pData.port : "-";
                        GridList.Add(pData);
                    }
                    //统计数据
                    UpdateCount();
                }
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "Load", "NetworkFilter", false);
                CoreMessageHelper.Alert("读取配置执行错误\r\n" + ex.Message, "无虑包机");
            }
        }        

        private void grid_checkbox_all_Click(object sender, RoutedEventArgs e)
        {
            // The header checkbox state is copied to every row; toolbar delete, enable and disable
            // act on these RowIsCheck flags, not on the grid selection.
            CheckBox check = (CheckBox)sender;
            foreach (NetworkFilterConfigData pData in GridList)
            {
                pData.RowIsCheck = check.IsChecked.Value;
                pData.SetPropertyChanged();
            }
        }

        private void grid_checkbox_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btn_add_Click(object sender, RoutedEventArgs e)
        {
            new NetworkFilterFormWindow().OpenAdd();
        }

        private void btn_edit_Click(object sender, RoutedEventArgs e)
        {
            var data = (NetworkFilterConfigData)grid.SelectedItem;
            if (data == null)
            {
                CoreMessageHelper.Alert("请选择一行需要编辑的规则", "无虑包机");
                return;
            }

            new NetworkFilterFormWindow().OpenEdit(data);
        }

        private void btn_delete_Click(object sender, RoutedEventArgs e)
        {
            // ToList takes a snapshot, so removing items from GridList below does not change a
            // collection that the query is still enumerating.
            var list = GridList.Where(w => w.RowIsCheck == true).ToList();
            if (list.Count == 0)
            {
                CoreMessageHelper.Alert("请勾选需要删除的规则", "无虑包机");
                return;
            }

            if (CoreMessageHelper.Confirm("确定要删除勾选的配置规则吗？", "无虑包机") == MessageBoxResult.OK)
            {
                foreach (var data in list)
                {
                    GridList.Remove(data);
                }
                UpdateCount();
            }
        }

        private void btn_enable_Click(object sender, RoutedEventArgs e)
        {
            var list = GridList.Where(w => w.RowIsCheck == true).ToList();
            if (list.Count == 0)
            {
                CoreMessageHelper.Alert("请勾选需要启用的规则", "无虑包机");
                return;
            }

            foreach (var data in list)
            {
                // enable, its label and its colour are set together here, in btn_disable_Click and
                // in menu_enable_Click, so the three stay in step.
                data.enable = true;
                data.enableShow = "启用";
                data.enableColor = "#008000";
                data.SetPropertyChanged();
            }
            UpdateCount();
        }

        private void btn_disable_Click(object sender, RoutedEventArgs e)
        {
            var list = GridList.Where(w => w.RowIsCheck == true).ToList();
            if (list.Count == 0)
            {
                CoreMessageHelper.Alert("请勾选需要禁用的规则", "无虑包机");
                return;
            }

            foreach (var data in list)
            {
                data.enable = false;
                data.enableShow = "禁用";
                data.enableColor = "#DC143C";
                data.SetPropertyChanged();
            }
            UpdateCount();
        }

        private void menu_edit_Click(object sender, RoutedEventArgs e)
        {
            // Context menu items act on the single selected row, regardless of the checkboxes.
            var data = (NetworkFilterConfigData)grid.SelectedItem;
            if (data == null) return;

            new NetworkFilterFormWindow().OpenEdit(data);
        }

        private void menu_delete_Click(object sender, RoutedEventArgs e)
        {
            var data = (NetworkFilterConfigData)grid.SelectedItem;
            if (data == null) return;

            if (CoreMessageHelper.Confirm("确定要删除选择的配置规则吗？", "无虑包机") == MessageBoxResult.OK)
            {
                GridList.Remove(data);
                UpdateCount();
            }
        }

        private void menu_enable_Click(object sender, RoutedEventArgs e)
        {
            var data = (NetworkFilterConfigData)grid.SelectedItem;
            if (data == null) return;

            // Flips enable and derives the label and colour from the new value.
            data.enable = data.enable ? false : true;
            data.enableShow = data.enable ? "启用" : "禁用";
            data.enableColor = data.enable ? "#008000" : "#DC143C";
            data.SetPropertyChanged();
            UpdateCount();
        }

        public void Add(NetworkFilterConfigData pData)
        {
            // The new index is one above the current maximum, not the count, so numbers freed by
            // deletions are not reused: indexes 1, 2 and 5 give 6, and an empty list gives 1.
            // Every rule added here starts enabled.
            var index = GridList.Count == 0 ? 0 : GridList.Max(m => m.index);
            pData.index = index + 1;
            pData.enable = true;
            pData.enableShow = "启用";
            pData.enableColor = "#008000";
            GridList.Add(pData);
            //统计数据
            UpdateCount();
        }

        //清空规则表格中的所有数据
        private void btn_clear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing affects only the list in memory; the files change only on save.
            if (CoreMessageHelper.Confirm("确定要清空所有规则吗？", "无虑包机") == MessageBoxResult.OK)
            {
                GridList.Clear();
                UpdateCount();
            }
        }

        //将表格中的数据保存为JSON文本
        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The JSON file keeps every rule, including disabled ones, so they can be edited
                // later; the plain file gets only enabled rules, one FormatCondition line each.
                string json_path = CoreConfig.localDirectory + "NetworkFilterConfig.dat";
                string conf_path = CoreConfig.localDirectory + "NetworkFilter.dat";
                //保存为JSON配置文件
                File.WriteAllText(json_path, CoreHelper.JsonToString(GridList));
                
                //保存为系统配置文件
                string data = "";
                //获取已配置并启用的规则列表
                var list = GridList.Where(w => w.enable == true).ToList();
                foreach (var pData in list)
                {
                    data += FormatCondition(pData);
                }
                // If no rule is enabled, an empty plain file is written.
                File.WriteAllText(conf_path, data);
                CoreMessageHelper.Alert("保存配置成功\r\n重启客户端后规则才能生效", "无虑包机");
                CoreRun.NetworkFilterWindow = null;
                Close();
            }
            catch (Exception ex)
            {
                // When a write fails the window stays open with the list intact; if only the plain
                // file failed, the JSON file has already been written.
                CoreLogHelper.Exception(ex, "Save", "NetworkFilter", false);
                CoreMessageHelper.Alert("保存配置执行错误\r\n" + ex.Message, "无虑包机");
            }
        }

        private void btn_import_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var data = (NetworkFilterPresupposeData)grid_presuppose.SelectedItem;
                if (data == null)
                {
                    CoreMessageHelper.Alert("请选择一行需要导入的规则", "无虑包机");
                    return;
                }

                if (CoreMessageHelper.Confirm(string.Format("确定要导入规则【{0}】吗", data.name), "无虑包机") == MessageBoxResult.OK)
                {
                    //从远处读取配置
                    string json = CoreHelper.GetUrlContent("https://rules.example/PresupposeNetworkFilter/" + data.file);
                    if (json == "")
                    {
                        CoreMessageHelper.Alert("预设规则导入失败\r\n无效的配置选项", "无虑包机");
                    }
                    else
                    {
                        // The index passed to parseRule counts up from the current maximum, but
                        // Add assigns its own maximum-plus-one index, so the final numbering comes
                        // from Add.
                        var index = GridList.Count == 0 ? 0 : GridList.Max(m => m.index);
                        // Lines are split on CRLF only. A line parseRule cannot read, such as a
                        // trailing empty one whose type fails to convert, yields null and is
                        // skipped.
                        string[] lines = json.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                        foreach (string pRule in lines)
                        {
                            index++;
                            NetworkFilterConfigData rule = parseRule(pRule, data.name, index);
                            if (rule == null)
                            {
                                continue;
                            }
                            Add(rule);
                        }

                        // Switches back to the rule list tab so the imported rows are visible;
                        // they take effect only after saving and restarting the client.
                        tab_default.SelectedIndex = 0;
                        CoreMessageHelper.Alert("预设规则导入成功\r\n保存配置后，重启客户端生效", "无虑包机");
                    }
                }
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "Import", "NetworkFilter", false);
                CoreMessageHelper.Alert("预设规则导入失败\r\n执行错误\r\n" + ex.Message, "无虑包机");
            }
        }
    }
}
