/*
 * Lets the user pick a line mode and, for regional mode, a province, city and region, then saves
 * that choice to the service. Province, city and region come from one flat region list fetched on
 * a worker thread and kept for 60 seconds. Each list's selection fills the next: province, then
 * city, then region. The window reopens on the line the user already has, restoring each level
 * from the CoreConfig user fields. On save, the chosen type and region code go to the service on a
 * worker thread, and CoreConfig is updated only when the service accepts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MiriDor.cores;
using MiriDor.models;

namespace MiriDor.windows
{
    /// <summary>
    /// LineConfigWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LineConfigWindow : Window
    {
        public LineConfigWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Flat rows from the service, one per region, each carrying its province and city codes
        /// and names. The province, city and region lists are all built by filtering this list, and
        /// a successful fetch replaces it as a whole.
        /// </summary>
        private List<LineRegionInfo> DataList = new List<LineRegionInfo>();

        private string LastSelectProvince = "";
        private string LastSelectCity = "";

        /// <summary>
        /// Set while a fetch thread runs, so a second thread started meanwhile returns at once
        /// instead of fetching again.
        /// </summary>
        private bool GetLineRegionsThreadRunState = false;
        /// <summary>
        /// Cache expiry for DataList. It starts 120 seconds in the past so the first GetLineRegions
        /// call always fetches.
        /// </summary>
        private DateTime GetLineRegionsNextTime = DateTime.Now.AddSeconds(-120);

        /// <summary>
        /// Filled on the UI thread by btn_save_Click and read by SaveConfigThread. They reach
        /// CoreConfig only after the service accepts the save.
        /// </summary>
        private int SaveLineType = 0;
        private string SaveLineProvince = "";
        private string SaveLineCity = "";
        private string SaveLineRegion = "";

        private string SaveLineProvinceName = "";
        private string SaveLineCityName = "";
        private string SaveLineRegionName = "";

        /// <summary>
        /// Setting ListBox_LineType.SelectedIndex raises its SelectionChanged handler. For type 11
        /// that handler starts the region load, and the province, city and region lists then
        /// restore themselves from CoreConfig.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string name = "-";

            switch (CoreConfig.userLineType)
            {
                case 1:
                    name = "全国动态混拨";
                    ListBox_LineType.SelectedIndex = 0;
                    break;
                case 2:
                    name = "全国电信动态混拨";
                    ListBox_LineType.SelectedIndex = 1;
                    break;
                case 3:
                    name = "全国联通动态混拨";
                    ListBox_LineType.SelectedIndex = 2;
                    break;
                case 11:
                    ListBox_LineType.SelectedIndex = 3;
                    // The label depends on which levels are "all". City and region both "all"
                    // gives the province-wide text, a city with region "all" gives the city-wide
                    // text, and all three set gives the full path. City "all" with a specific
                    // region matches none of these, so the label stays "-".
                    if (CoreConfig.userLineCity == "all" && CoreConfig.userLineRegion == "all") name = "地区混拨[{0}-全省混拨]".TryFormat(CoreConfig.userLineProvinceName);
                    if (CoreConfig.userLineCity != "all" && CoreConfig.userLineRegion == "all") name = "地区混拨[{0}-{1}-全市混拨]".TryFormat(CoreConfig.userLineProvinceName, CoreConfig.userLineCityName);
                    if (CoreConfig.userLineCity != "all" && CoreConfig.userLineRegion != "all") name = "地区混拨[{0}-{1}-{2}]".TryFormat(CoreConfig.userLineProvinceName, CoreConfig.userLineCityName, CoreConfig.userLineRegionName);
                    break;
            }

            label_line_info.Content = "当前线路：" + name;
        }

        private void panel_header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed) this.DragMove();
        }

        private void btn_window_min_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Uses the cached DataList while it is less than 60 seconds old. Otherwise it shows a
        /// loading placeholder and fetches again on a worker thread, which fills the province list
        /// when it finishes.
        /// </summary>
        private void GetLineRegions()
        {
            if (GetLineRegionsNextTime <= DateTime.Now)
            {
                ListBox_LineProvince.Items.Clear();
                ListBox_LineProvince.Items.Add("数据加载中...");
                new System.Threading.Thread(GetLineRegionsThread).Start();
            }
            else
            {
                SetLineProvinceItems();
            }
        }

        private void GetLineRegionsThread()
        {
            if (GetLineRegionsThreadRunState) return;
            GetLineRegionsThreadRunState = true;

            try
            {
                var resp = APIRequest.GetLineRegions();
                // Only result 0 replaces the data and moves the expiry forward. A failed result or
                // an exception leaves GetLineRegionsNextTime as it was, so the next call fetches
                // again.
                if (resp.result == 0)
                {
                    DataList.Clear();
                    DataList = CoreHelper.JsonToObject<List<LineRegionInfo>>(resp.data);
                    GetLineRegionsNextTime = DateTime.Now.AddSeconds(60);
                    SetLineProvinceItems();
                }
                else
                {
                    CoreMessageHelper.Alert("数据加载失败[{0}]".TryFormat(resp.result), "无虑包机");
                }
            }
            catch (Exception ex)
            {
                CoreMessageHelper.Alert("数据加载失败[执行错误]", "无虑包机");
                CoreLogHelper.Exception(ex, "LineConfigWindow.GetLineRegionsThread", "UIException", false);
            }

            GetLineRegionsThreadRunState = false;
        }

        private void SetLineProvinceItems()
        {
            // Runs the body on the UI thread because it is called both from the fetch thread and
            // from the UI thread.
            this.Dispatcher.Invoke(() => {
                List<string> provinces = new List<string>();
                int lastSelectIndex = -1;
                int itemIndex = 0;

                ListBox_LineProvince.IsEnabled = true;
                ListBox_LineProvince.Items.Clear();
                foreach (LineRegionInfo row in DataList)
                {
                    // One item per distinct province code, in order of first appearance. The count
                    // is the number of rows with that province, so a province with three regions
                    // shows as "Name(3)".
                    if (provinces.Contains(row.RegionProvince)) continue;
                    provinces.Add(row.RegionProvince);
                    int pcount = DataList.Where(w => w.RegionProvince == row.RegionProvince).Count();
                    ListBox_LineProvince.Items.Add(new ListBoxItem() { Content = "{0}({1})".TryFormat(row.RegionProvinceName, pcount), Tag = row.RegionProvince, ToolTip = row.RegionProvinceName });

                    if (row.RegionProvince == CoreConfig.userLineProvince) lastSelectIndex = itemIndex;
                    itemIndex++;
                }

                ListBox_LineCity.Items.Clear();
                ListBox_LineRegion.Items.Clear();

                // Restores the saved province only when the saved mode is regional. Setting the
                // selection fires the province SelectionChanged handler, which calls
                // SetLineCityItems and continues the restore down to city and region.
                if (CoreConfig.userLineType == 11 && lastSelectIndex > -1)
                {
                    ListBox_LineProvince.SelectedIndex = lastSelectIndex;
                }

                provinces.Clear();
            });
        }

        private void SetLineCityItems(string pProvince)
        {
            this.Dispatcher.Invoke(() => {
                List<string> citys = new List<string>();
                int lastSelectIndex = -1;
                // Starts at 1 because index 0 is always the province-wide item added before the
                // loop.
                int itemIndex = 1;

                LastSelectProvince = pProvince;

                var selectedProvinceLists = DataList.Where(w => w.RegionProvince == pProvince).ToArray();

                ListBox_LineCity.IsEnabled = true;
                ListBox_LineCity.Items.Clear();
                // The "all" tag marks the whole province and is what gets saved as the city code.
                ListBox_LineCity.Items.Add(new ListBoxItem() { Content = "全省混拨", Tag = "all", ToolTip = "全省混拨" });
                foreach (LineRegionInfo row in selectedProvinceLists)
                {
                    if (citys.Contains(row.RegionCity)) continue;
                    citys.Add(row.RegionCity);
                    // Counts matching rows across all of DataList by city code, not only the rows
                    // of this province.
                    int ccount = DataList.Where(w => w.RegionCity == row.RegionCity).Count();
                    ListBox_LineCity.Items.Add(new ListBoxItem() { Content = "{0}({1})".TryFormat(row.RegionCityName, ccount), Tag = row.RegionCity, ToolTip = row.RegionCityName });

                    if (row.RegionCity == CoreConfig.userLineCity) lastSelectIndex = itemIndex;
                    itemIndex++;
                }

                ListBox_LineRegion.Items.Clear();

                if (CoreConfig.userLineType == 11 && lastSelectIndex > -1)
                {
                    ListBox_LineCity.SelectedIndex = lastSelectIndex;
                }

                // Runs after the match above, so a saved city of "all" selects the province-wide
                // item. Like any selection change, it fires SetLineRegionItems.
                if (CoreConfig.userLineType == 11 && CoreConfig.userLineCity == "all")
                {
                    ListBox_LineCity.SelectedIndex = 0;
                }

                citys.Clear();
            });
        }

        private void SetLineRegionItems(string pCity)
        {
            this.Dispatcher.Invoke(() => {
                LastSelectCity = pCity;

                // When the whole province is chosen, the region list is fixed to one disabled
                // "all" item. That way btn_save_Click still finds a selected region and saves
                // "all" as the region code.
                if (pCity == "all")
                {
                    ListBox_LineRegion.Items.Clear();
                    ListBox_LineRegion.Items.Add(new ListBoxItem() { Content = "全省混拨", Tag = "all", ToolTip = "全省混拨" });
                    ListBox_LineRegion.SelectedIndex = 0;
                    ListBox_LineRegion.IsEnabled = false;
                }
                else
                {
                    int lastSelectIndex = -1;
                    int itemIndex = 1;

                    var selectedCityLists = DataList.Where(w => w.RegionCity == pCity).ToArray();

                    ListBox_LineRegion.IsEnabled = true;
                    ListBox_LineRegion.Items.Clear();
                    ListBox_LineRegion.Items.Add(new ListBoxItem() { Content = "全市混拨", Tag = "all", ToolTip = "全市混拨" });
                    // Rows are not deduplicated: each row is one region, tagged with its
                    // RegionNumber, and that number is the value sent to the service on save.
                    foreach (LineRegionInfo row in selectedCityLists)
                    {
                        ListBox_LineRegion.Items.Add(new ListBoxItem() { Content = row.RegionName, Tag = row.RegionNumber, ToolTip = row.RegionName });

                        if (row.RegionNumber == CoreConfig.userLineRegion) lastSelectIndex = itemIndex;
                        itemIndex++;
                    }

                    if (CoreConfig.userLineType == 11 && lastSelectIndex > -1)
                    {
                        ListBox_LineRegion.SelectedIndex = lastSelectIndex;
                    }

                    if (CoreConfig.userLineType == 11 && CoreConfig.userLineRegion == "all")
                    {
                        ListBox_LineRegion.SelectedIndex = 0;
                    }
                }
            });
        }

        private void ListBox_LineType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = (ListBoxItem)ListBox_LineType.SelectedItem;
            int type = Convert.ToInt32(item.Tag);
            // Tags 1 to 10 are the nationwide modes, which need no location, so the three location
            // lists are cleared and disabled.
            if (type >= 1 && type <= 10)
            {
                ListBox_LineProvince.Items.Clear();
                ListBox_LineCity.Items.Clear();
                ListBox_LineRegion.Items.Clear();
                ListBox_LineProvince.IsEnabled = false;
                ListBox_LineCity.IsEnabled = false;
                ListBox_LineRegion.IsEnabled = false;
            }

            switch (type)
            {
                // Also covers tag 1 and any tag not listed here. The placeholders are plain
                // strings, not ListBoxItems, so they carry no tag.
                default:
                    ListBox_LineProvince.Items.Add("全国动态混拨");
                    ListBox_LineCity.Items.Add("全国动态混拨");
                    ListBox_LineRegion.Items.Add("全国动态混拨");
                    break;
                case 2:
                    ListBox_LineProvince.Items.Add("全国电信动态混拨");
                    ListBox_LineCity.Items.Add("全国电信动态混拨");
                    ListBox_LineRegion.Items.Add("全国电信动态混拨");
                    break;
                case 3:
                    ListBox_LineProvince.Items.Add("全国联通动态混拨");
                    ListBox_LineCity.Items.Add("全国联通动态混拨");
                    ListBox_LineRegion.Items.Add("全国联通动态混拨");
                    break;
                // Regional mode shows placeholders until GetLineRegions fills the province list,
                // from the cache or after the fetch.
                case 11:
                    ListBox_LineProvince.IsEnabled = false;
                    ListBox_LineProvince.Items.Clear();
                    ListBox_LineProvince.Items.Add("加载中...");
                    ListBox_LineCity.IsEnabled = false;
                    ListBox_LineCity.Items.Clear();
                    ListBox_LineCity.Items.Add("请先选择省份");
                    ListBox_LineRegion.IsEnabled = false;
                    ListBox_LineRegion.Items.Clear();
                    ListBox_LineRegion.Items.Add("请先选择城市");

                    GetLineRegions();
                    break;
            }

        }

        private void ListBox_LineProvince_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = (ListBoxItem)ListBox_LineProvince.SelectedItem;
            // Clearing the items removes the selection and raises this event with nothing
            // selected, so null is ignored.
            if (item == null) return;

            SetLineCityItems((string)item.Tag);
        }

        private void ListBox_LineCity_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = (ListBoxItem)ListBox_LineCity.SelectedItem;
            if (item == null) return;

            SetLineRegionItems((string)item.Tag);
        }

        private void ListBox_LineRegion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            var item = (ListBoxItem)ListBox_LineType.SelectedItem;
            if (item == null)
            {
                CoreMessageHelper.Alert("请选择线路模式", "无虑包机");
                return;
            }

            string message = "当前选择线路：\r\n{0}\r\n确定继续保存配置吗?";
            int type = Convert.ToInt32(item.Tag);
            var lineName = item.Content;
            var lineProvince = (ListBoxItem)ListBox_LineProvince.SelectedItem;
            var lineCity = (ListBoxItem)ListBox_LineCity.SelectedItem;
            var lineRegion = (ListBoxItem)ListBox_LineRegion.SelectedItem;

            // The codes are reset before validation, so a nationwide save sends an empty region
            // code.
            SaveLineType = type;
            SaveLineProvince = "";
            SaveLineCity = "";
            SaveLineRegion = "";

            // Each level is checked from the top down, and the first missing one stops the save
            // with a prompt.
            if (type == 11)
            {
                if (lineProvince == null) {
                    CoreMessageHelper.Alert("请选择省份（直辖市）", "无虑包机");
                    return;
                }
                if (lineCity == null) {
                    CoreMessageHelper.Alert("请选择城市（区）", "无虑包机");
                    return;
                }
                if (lineRegion == null) {
                    CoreMessageHelper.Alert("请选择地区线路", "无虑包机");
                    return;
                }

                // ToolTip holds the plain name without the "(n)" count, so the saved names and the
                // confirmation text carry no counts.
                string pName = (string)lineProvince.ToolTip;
                string cName = (string)lineCity.ToolTip;
                string rName = (string)lineRegion.ToolTip;

                SaveLineProvince = (string)lineProvince.Tag;
                SaveLineCity = (string)lineCity.Tag;
                SaveLineRegion = (string)lineRegion.Tag;

                SaveLineProvinceName = pName;
                SaveLineCityName = cName;
                SaveLineRegionName = rName;

                // The message reads as the mode text followed by the province, city and region
                // names, joined by "-".
                message = message.TryFormat(lineName + "-" + pName + "-" + cName + "-" + rName);
            }
            else
            {
                message = message.TryFormat(lineName);
            }

            // Close, save and cancel are disabled while the thread runs, so the window can't be
            // closed or saved twice. Only a failed result or an error re-enables them.
            if (CoreMessageHelper.Confirm(message, "无虑包机") == MessageBoxResult.OK) {
                btn_window_close.IsEnabled = false;
                btn_save.IsEnabled = false;
                btn_cancel.IsEnabled = false;
                new System.Threading.Thread(SaveConfigThread).Start();
            }
        }

        private void SaveConfigThread()
        {
            try
            {
                // Only the type and the region code are sent. The province and city codes and the
                // names are kept only locally in CoreConfig.
                var response = APIRequest.SaveLineConfig(SaveLineType, SaveLineRegion);
                // The response is handled on the UI thread because it touches controls, shared
                // configuration and RunPage.
                this.Dispatcher.Invoke(() => {
                    if (response.result == 0)
                    {
                        CoreMessageHelper.Alert("线路配置成功\r\n将开始重新初始化线路资源", "无虑包机");

                        // GetNodes is called before the CoreConfig line fields are updated;
                        // UpdateLineInfo is called after them.
                        CoreRun.RunPage.GetNodes();

                        CoreConfig.userLineType = SaveLineType;
                        CoreConfig.userLineProvince = SaveLineProvince;
                        CoreConfig.userLineProvinceName = SaveLineProvinceName;
                        CoreConfig.userLineCity = SaveLineCity;
                        CoreConfig.userLineCityName = SaveLineCityName;
                        CoreConfig.userLineRegion = SaveLineRegion;
                        CoreConfig.userLineRegionName = SaveLineRegionName;
                        CoreRun.RunPage.UpdateLineInfo();

                        this.Close();
                    }
                    else
                    {
                        btn_window_close.IsEnabled = true;
                        btn_save.IsEnabled = true;
                        btn_cancel.IsEnabled = true;

                        CoreMessageHelper.Alert("线路配置失败", "无虑包机");
                    }
                });
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() => {
                    btn_window_close.IsEnabled = true;
                    btn_save.IsEnabled = true;
                    btn_cancel.IsEnabled = true;
                });
                CoreMessageHelper.Alert("线路配置失败[执行错误]", "无虑包机");
                // The exception is logged under this method's name and the "UIException" category.
                CoreLogHelper.Exception(ex, "LineConfigWindow.SaveConfigThread", "UIException", false);
            }
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
