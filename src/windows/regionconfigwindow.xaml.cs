/*
 * Loads the district list from the service on a worker thread and builds three linked columns:
 * provinces, cities and districts. Beside them sit parallel panels of checkboxes, status dots and
 * dial-period labels. Each district's IsChecked flag is the source of truth for the selection, and
 * each LineRegionInfoV2 row keeps references to its own controls and to its province and city
 * controls, so filters, bulk buttons and search toggle those controls instead of rebuilding the
 * lists. Clicks at any level write the district flags first; RegionCityCheckboxUpdate and
 * RegionProvinceCheckedUpdate then recompute the parent tri-state boxes from those flags, and
 * UpdateSelectCount refreshes the totals. Saving joins the checked district numbers with commas
 * and stores them in CoreConfig.userLineRegions, the same comma list read back on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MiriDor.cores;
using MiriDor.models;
using static MoreLinq.Extensions.DistinctByExtension;

namespace MiriDor.windows
{
    /// <summary>
    /// regionconfigwindow.xaml 的交互逻辑
    /// </summary>
    public partial class RegionConfigWindow : Window
    {
        /// <summary>
        /// One entry per district from the service. After SetLineRegions each entry also carries
        /// the controls built for it, and its IsChecked flag is what preview, counts and save read.
        /// </summary>
        private List<LineRegionInfoV2> DataList = new List<LineRegionInfoV2>();
        /// <summary>
        /// Set while a fetch thread is running, so a second thread started meanwhile returns at
        /// once instead of fetching again.
        /// </summary>
        private bool GetLineRegionsThreadRunState = false;
        /// <summary>
        /// Earliest time a new fetch is allowed. Starting 120 seconds in the past makes the first
        /// load fetch. A successful fetch moves it 60 seconds ahead, so reloads within that minute
        /// redraw from DataList.
        /// </summary>
        private DateTime GetLineRegionsNextTime = DateTime.Now.AddSeconds(-120);

        public RegionConfigWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lets the custom header bar move the borderless window; DragMove needs the left button to
        /// be down, hence the check.
        /// </summary>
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

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetLineRegions();
        }

        /// <summary>
        /// Either fetches fresh data or, inside the 60-second window set by a successful fetch,
        /// redraws the columns from the cached DataList. The fetch path shows a disabled
        /// placeholder first and runs the request on a new thread so the window stays responsive.
        /// </summary>
        private void GetLineRegions()
        {
            if (GetLineRegionsNextTime <= DateTime.Now)
            {
                this.ListBox_LineProvince.Items.Clear();
                ListBox_LineProvince.Items.Add(new ListBoxItem() { Content = "数据加载中...", IsEnabled = false });

                Thread thread = new Thread(GetLineRegionsThread);
                thread.Start();
            }
            else
            {
                SetLineRegions();
            }
        }

        /// <summary>
        /// Runs off the UI thread: calls the service, replaces DataList, derives load and initial
        /// selection, then hands drawing to SetLineRegions. A non-zero result or an exception is
        /// reported in an alert and nothing is redrawn, so the loading placeholder stays in the
        /// province list.
        /// </summary>
        private void GetLineRegionsThread()
        {
            if (GetLineRegionsThreadRunState) return;
            GetLineRegionsThreadRunState = true;
            try
            {
                var response = APIRequest.GetLineRegions();
                if (response.result == 0)
                {
                    DataList.Clear();
                    DataList = CoreHelper.JsonToObject<List<LineRegionInfoV2>>(response.data);

                    // userLineRegions holds the previously saved district numbers as a comma list,
                    // the same format btn_save_Click writes.
                    string[] savedRegions = CoreConfig.userLineRegions.Split(',');

                    foreach (var row in DataList)
                    {
                        // Load is allotted nodes as a percentage of total capacity. For example,
                        // 190 allotted over NodeLoad 50 times NodeCount 4 gives 190 / 200 * 100 =
                        // 95.
                        row.Load = (double)row.NodeAllotCount / (double)(row.NodeLoad * row.NodeCount) * 100;
                        // A district starts checked only if it was saved before and is not under
                        // maintenance (RegionState other than 0).
                        row.IsChecked = (row.RegionState == 0 && savedRegions.Contains(row.RegionNumber));
                    }

                    // Only a successful response reaches here, so after a failure the time is
                    // unchanged and the next call fetches again.
                    GetLineRegionsNextTime = DateTime.Now.AddSeconds(60);
                    SetLineRegions();
                }
                else
                {
                    CoreMessageHelper.Alert("数据加载失败[{0}]".TryFormat(response.result), "无虑包机");
                }
            }
            catch (Exception ex)
            {
                CoreMessageHelper.Alert("数据加载失败[执行错误]", "无虑包机");
                CoreLogHelper.Exception(ex, "RegionConfig.GetLineRegionsThread", "UIException", false);
            }
            GetLineRegionsThreadRunState = false;
        }

        /// <summary>
        /// Rebuilds the columns from DataList. The list boxes and the vertical WrapPanels beside
        /// them line up only because items are added in the same order with matching heights, so a
        /// row added to one column has to be added to its neighbours too.
        /// </summary>
        private void SetLineRegions()
        {
            // Everything below touches controls, so it is marshalled to the UI thread, and the
            // worker thread waits until it finishes.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.ListBox_LineProvince.Items.Clear();
                this.ListBox_LineProvinceCheckBox.Children.Clear();

                this.ListBox_LineCity.Items.Clear();
                this.ListBox_LineCityCheckBox.Children.Clear();

                this.ListBox_LineRegion.Items.Clear();
                this.ListBox_LineRegionState.Children.Clear();
                this.ListBox_LineRegionCheckBox.Children.Clear();

                // Keyed by province code. Each value holds the province's list item at index 0 and
                // its checkbox at index 1, so each province is drawn once and later districts of
                // it reuse the same controls.
                Dictionary<string, List<object>> provinces = new Dictionary<string, List<object>>();
                // Counts provinces drawn, starting at 1 so the first checkbox can be given its own
                // margin.
                int province_index = 1;

                Dictionary<string, List<object>> cities = new Dictionary<string, List<object>>();
                int city_index = 1;

                // The 'all' entry has no checkbox; its Tag "all" is what SetLineCityItems tests to
                // show everything.
                ListBox_LineProvince.Items.Add(new ListBoxItem()
                {
                    Content = "全部地区({0})".TryFormat(DataList.Count),
                    Tag = "all",
                    Height = 20
                });

                foreach (var row in DataList)
                {
                    if (provinces.Keys.Contains(row.RegionProvince))
                    {
                        var provinceControls = provinces[row.RegionProvince];
                        row.ProvinceListBoxItem = (ListBoxItem)provinceControls[0];
                        row.ProvinceCheckBox = (CheckBox)provinceControls[1];
                    }
                    else
                    {
                        // totalCount is every district in the province and checkedCount the checked ones.
                        // totalCount is at least 1 because the current row is included.
                        int totalCount = DataList.Where(w => w.RegionProvince == row.RegionProvince).Count();
                        int checkedCount = DataList.Where(w => w.RegionProvince == row.RegionProvince && w.IsChecked == true).Count();
                        var provinceItem = new ListBoxItem()
                        {
                            Content = "{0}({1})".TryFormat(row.RegionProvinceName, totalCount),
                            Tag = row.RegionProvince,
                            ToolTip = row.RegionProvinceName,
                            Height = 20
                        };
                        ListBox_LineProvince.Items.Add(provinceItem);

                        // Tri-state seed from the flags: with 5 districts, 0 checked gives false,
                        // 3 gives null (indeterminate) and 5 gives true.
                        bool? state = false;
                        if (totalCount == checkedCount)
                        {
                            state = true;
                        }
                        else if (checkedCount > 0 && checkedCount < totalCount)
                        {
                            state = null;
                        }

                        // The first province box gets a top margin of 23, the 20-pixel 'all' row
                        // plus the usual 3, so it sits beside the first real province item. The
                        // rest use 3 on every side.
                        var checkbox = new CheckBox()
                        {
                            IsThreeState = true,
                            IsChecked = state,
                            Margin = new Thickness(3, province_index == 1 ? 23 : 3, 3, 3),
                            Tag = row.RegionProvince,
                        };

                        checkbox.Click += RegionProvinceCheckbox_Click;
                        this.ListBox_LineProvinceCheckBox.RegisterName("province" + row.RegionProvince, checkbox);
                        this.ListBox_LineProvinceCheckBox.Children.Add(checkbox);

                        row.ProvinceListBoxItem = provinceItem;
                        row.ProvinceCheckBox = checkbox;
                        provinces.Add(row.RegionProvince, new List<object>() { provinceItem, checkbox });

                        province_index++;
                    }

                    // Cities are keyed by RegionCity alone, with the same one-item-per-key reuse
                    // and the same tri-state rule as provinces.
                    if (cities.Keys.Contains(row.RegionCity))
                    {
                        var cityControls = cities[row.RegionCity];
                        row.CityListBoxItem = (ListBoxItem)cityControls[0];
                        row.CityCheckBox = (CheckBox)cityControls[1];
                    }
                    else
                    {
                        int totalCount = DataList.Where(w => w.RegionCity == row.RegionCity).Count();
                        int checkedCount = DataList.Where(w => w.RegionCity == row.RegionCity && w.IsChecked == true).Count();
                        // The city label carries the province name as well, shown as
                        // province-city(count).
                        var cityItem = new ListBoxItem()
                        {
                            Content = "{0}({1})".TryFormat(row.RegionProvinceName + "-" + row.RegionCityName, totalCount),
                            Tag = row.RegionCity,
                            ToolTip = row.RegionCityName,
                            Height = 20
                        };
                        ListBox_LineCity.Items.Add(cityItem);

                        bool? state = false;
                        if (totalCount == checkedCount)
                        {
                            state = true;
                        }
                        else if (checkedCount > 0 && checkedCount < totalCount)
                        {
                            state = null;
                        }

                        var checkbox = new CheckBox()
                        {
                            IsThreeState = true,
                            IsChecked = state,
                            Margin = new Thickness(3),
                            Tag = row.RegionCity,
                        };

                        checkbox.Click += RegionCityCheckbox_Click;
                        this.ListBox_LineCityCheckBox.RegisterName("city" + row.RegionCity, checkbox);
                        this.ListBox_LineCityCheckBox.Children.Add(checkbox);

                        row.CityListBoxItem = cityItem;
                        row.CityCheckBox = checkbox;
                        cities.Add(row.RegionCity, new List<object>() { cityItem, checkbox });

                        city_index++;
                    }

                    // Every row gets its own district item, so district rows match DataList one to
                    // one, unlike the deduplicated province and city columns.
                    ListBoxItem regionItem = new ListBoxItem()
                    {
                        Content = row.RegionProvinceName + "-" + row.RegionName,
                        Tag = row.RegionNumber,
                        ToolTip = row.RegionName,
                        Height = 20
                    };
                    ListBox_LineRegion.Items.Add(regionItem);

                    // Status dot: maintenance (RegionState not 0) is red '维护'. Otherwise a load
                    // above 95 is orange '拥挤' and anything else green '流畅'. Load 95 from 190/200
                    // is not above 95 and shows green; 196/200 gives 98 and shows orange.
                    var border = new Border() { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Margin = new Thickness(5), ToolTip = (row.RegionState == 0 ? (row.Load > 95 ? "拥挤" : "流畅") : "维护"), Background = CoreHelper.ColorConvert((row.RegionState == 0 ? (row.Load > 95 ? "#FF8000" : "#36D900") : "#FF0000")) };
                    this.ListBox_LineRegionState.Children.Add(border);

                    // A dial period of 0 shows '长效' in green; any other value shows that many days
                    // in orange.
                    var dial_time = new Label()
                    {
                        Content = row.RegionDialEffectiveTime == 0 ? "长效" : row.RegionDialEffectiveTime + "天",
                        ToolTip = "地区IP拨号周期",
                        Width = 40,
                        Height = 20,
                        Foreground = CoreHelper.ColorConvert(row.RegionDialEffectiveTime == 0 ? "#698C00" : "#D96D00")
                    };
                    this.ListBox_LineRegionDial.Children.Add(dial_time);

                    // Maintenance districts get a disabled box. A box is drawn checked only when
                    // the district is up, below 100 percent and flagged. At exactly 100 it is
                    // drawn empty while the IsChecked flag keeps its loaded value, and
                    // btn_save_Click later removes checked rows at or above 100.
                    var regionCheckBox = new CheckBox()
                    {
                        IsEnabled = row.RegionState == 0,
                        IsChecked = (row.RegionState == 0 && row.Load < 100) ? row.IsChecked : false,
                        Margin = new Thickness(3),
                        Tag = row.RegionNumber,
                    };
                    regionCheckBox.Click += RegionCheckbox_Click;

                    this.ListBox_LineRegionCheckBox.RegisterName("region" + row.RegionNumber, regionCheckBox);
                    this.ListBox_LineRegionCheckBox.Children.Add(regionCheckBox);

                    // Keeps references to every control of this row; filters, search and bulk
                    // buttons toggle these directly.
                    row.ListBoxItem = regionItem;
                    row.StateBorder = border;
                    row.DialEffectiveTime = dial_time;
                    row.CheckBox = regionCheckBox;
                }

                UpdateSelectCount();
            }));
        }

        /// <summary>
        /// Shows the chosen province's cities and filters the district rows to that province too.
        /// With 'all', every city shows, and SetLineRegionItems("all") resets the district rows
        /// after this Invoke returns.
        /// </summary>
        private void SetLineCityItems(string pProvince)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                foreach (var row in DataList)
                {
                    var visibility = Visibility.Collapsed;
                    if (row.RegionProvince == pProvince || pProvince == "all")
                    {
                        visibility = Visibility.Visible;
                    }
                    row.CityListBoxItem.Visibility = visibility;
                    row.CityCheckBox.Visibility = visibility;

                    if (pProvince != "all")
                    {
                        row.ListBoxItem.Visibility = visibility;
                        row.StateBorder.Visibility = visibility;
                        row.DialEffectiveTime.Visibility = visibility;
                        row.CheckBox.Visibility = visibility;
                    }
                }
            }));
            if (pProvince == "all") SetLineRegionItems("all");
        }

        /// <summary>
        /// Filters the district rows to one city code, or shows all of them for 'all'; the province
        /// and city columns are left as they are.
        /// </summary>
        private void SetLineRegionItems(string pCity)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                foreach (var row in DataList)
                {
                    var visibility = Visibility.Collapsed;
                    if (row.RegionCity == pCity || pCity == "all")
                    {
                        visibility = Visibility.Visible;
                    }
                    row.ListBoxItem.Visibility = visibility;
                    row.StateBorder.Visibility = visibility;
                    row.DialEffectiveTime.Visibility = visibility;
                    row.CheckBox.Visibility = visibility;
                }
            }));
        }

        /// <summary>
        /// Applies a province click to every district in it, then recomputes the parents from the
        /// flags. A three-state box goes from checked to indeterminate on click, so null is turned
        /// into false and each click acts as a plain toggle.
        /// </summary>
        private void RegionProvinceCheckbox_Click(object sender, RoutedEventArgs e)
        {
            var obj = (CheckBox)sender;
            if (!obj.IsChecked.HasValue) obj.IsChecked = false;
            bool? state = obj.IsChecked;
            string province = obj.Tag.ToString();

            var rows = DataList.Where(w => w.RegionProvince == province).ToArray();
            // Tracks which cities and districts were already set, so each box is written once even
            // when several rows share a city.
            List<string> ls_city = new List<string>();
            List<string> ls_region = new List<string>();

            foreach (var row in rows)
            {
                // Districts under maintenance have disabled boxes and stay unselected in the data
                // whatever the clicked state.
                row.IsChecked = row.CheckBox.IsEnabled ? state : false;
                if (!ls_city.Contains(row.RegionCity))
                {
                    ls_city.Add(row.RegionCity);
                    row.CityCheckBox.IsChecked = state;
                }

                if (!ls_region.Contains(row.RegionNumber))
                {
                    ls_region.Add(row.RegionNumber);
                    row.CheckBox.IsChecked = row.IsChecked;
                }
            }
            ls_city.Clear();
            ls_city = null;
            ls_region.Clear();
            ls_region = null;

            // Recompute from the flags. A province of 4 districts with one under maintenance, once
            // checked, has 3 of 4 flags true and so ends indeterminate.
            RegionProvinceCheckedUpdate();
            RegionCityCheckboxUpdate();
            UpdateSelectCount();
        }

        private void ListBox_LineProvince_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var obj = (ListBoxItem)ListBox_LineProvince.SelectedItem;
            if (obj == null) return;

            SetLineCityItems((string)obj.Tag);
        }

        /// <summary>
        /// Recomputes every province box from the district flags with the same false/null/true rule
        /// as SetLineRegions, one pass per distinct province, then refreshes the counts.
        /// </summary>
        private void RegionProvinceCheckedUpdate()
        {
            var rows = DataList.DistinctBy(d => new { d.RegionProvince }).ToArray();
            foreach (var item in rows)
            {
                int totalCount = DataList.Where(w => w.RegionProvince == item.RegionProvince).Count();
                int checkedCount = DataList.Where(w => w.RegionProvince == item.RegionProvince && w.IsChecked == true).Count();
                bool? state = false;
                if (totalCount == checkedCount)
                {
                    state = true;
                }
                else if (checkedCount > 0 && checkedCount < totalCount)
                {
                    state = null;
                }
                item.ProvinceCheckBox.IsChecked = state;
            }

            UpdateSelectCount();
        }

        /// <summary>
        /// Recomputes every city box the same way, then chains to the province pass, which in turn
        /// refreshes the counts.
        /// </summary>
        private void RegionCityCheckboxUpdate()
        {
            var rows = DataList.DistinctBy(d => new { d.RegionCity }).ToArray();
            foreach (var item in rows)
            {
                int totalCount = DataList.Where(w => w.RegionCity == item.RegionCity).Count();
                int checkedCount = DataList.Where(w => w.RegionCity == item.RegionCity && w.IsChecked == true).Count();
                bool? state = false;
                if (totalCount == checkedCount)
                {
                    state = true;
                }
                else if (checkedCount > 0 && checkedCount < totalCount)
                {
                    state = null;
                }
                item.CityCheckBox.IsChecked = state;
            }

            RegionProvinceCheckedUpdate();
        }

        /// <summary>
        /// Sets every district of the clicked city, turning indeterminate into false as the
        /// province handler does, then recomputes the province boxes; the city box keeps the
        /// clicked value.
        /// </summary>
        private void RegionCityCheckbox_Click(object sender, RoutedEventArgs e)
        {
            var obj = (CheckBox)sender;
            if (!obj.IsChecked.HasValue) obj.IsChecked = false;
            string city = obj.Tag.ToString();
            var rows = DataList.Where(w => w.RegionCity == city).ToArray();
            string province_code = "";
            foreach (var row in rows)
            {
                province_code = row.RegionProvince;
                row.IsChecked = row.CheckBox.IsEnabled ? obj.IsChecked : false;
                row.CheckBox.IsChecked = obj.IsChecked;
            }

            RegionProvinceCheckedUpdate();
        }

        private void ListBox_LineCity_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var obj = (ListBoxItem)ListBox_LineCity.SelectedItem;
            if (obj == null) return;

            SetLineRegionItems((string)obj.Tag);
        }

        /// <summary>
        /// Finds the district by the number in its Tag and copies the box state into the flag, then
        /// recomputes city, province and counts through the chained update.
        /// </summary>
        private void RegionCheckbox_Click(object sender, RoutedEventArgs e)
        {
            var obj = (CheckBox)sender;
            bool? state = obj.IsChecked;
            var row = DataList.Where(w => w.RegionNumber == obj.Tag.ToString()).FirstOrDefault();
            row.IsChecked = obj.IsEnabled ? state : false;
            RegionCityCheckboxUpdate();
        }

        private void ListBox_LineRegion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Counts distinct provinces, cities and districts among checked rows; two checked
        /// districts in one city give 1, 1 and 2. Dispatcher.Invoke runs at once when already on
        /// the UI thread, as it is when called from SetLineRegions.
        /// </summary>
        private void UpdateSelectCount()
        {
            int count_province = DataList.Where(w => w.IsChecked == true).DistinctBy(d => new { d.RegionProvince }).Count();
            int count_city = DataList.Where(w => w.IsChecked == true).DistinctBy(d => new { d.RegionCity }).Count();
            int count_region = DataList.Where(w => w.IsChecked == true).DistinctBy(d => new { d.RegionNumber }).Count();
            Dispatcher.Invoke(new Action(() =>
            {
                label_province_count.Content = count_province.ToString();
                label_city_count.Content = count_city.ToString();
                label_region_count.Content = count_region.ToString();
            }));
        }

        /// <summary>
        /// Checks every enabled district and lifts any province, city or search filter by making
        /// the controls visible, then recomputes parents and counts.
        /// </summary>
        private void btn_select_all_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in DataList)
            {
                row.IsChecked = row.CheckBox.IsEnabled;

                row.ProvinceListBoxItem.Visibility = Visibility.Visible;
                row.ProvinceCheckBox.Visibility = Visibility.Visible;
                row.CityListBoxItem.Visibility = Visibility.Visible;
                row.CityCheckBox.Visibility = Visibility.Visible;
                row.ListBoxItem.Visibility = Visibility.Visible;
                row.StateBorder.Visibility = Visibility.Visible;
                row.DialEffectiveTime.Visibility = this.Visibility;
                row.CheckBox.IsChecked = true;
                row.CheckBox.Visibility = Visibility.Visible;
            }

            RegionProvinceCheckedUpdate();
            RegionCityCheckboxUpdate();
            UpdateSelectCount();
        }

        /// <summary>
        /// Selects only districts whose RegionOperator contains "01" and clears the rest; disabled
        /// districts stay unselected in the data. The two handlers below repeat this with "02" and
        /// "03".
        /// </summary>
        private void btn_select_telecom_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in DataList)
            {
                bool state = row.RegionOperator.IndexOf("01") > -1;
                row.IsChecked = row.CheckBox.IsEnabled ? state : false;

                row.ProvinceListBoxItem.Visibility = Visibility.Visible;
                row.ProvinceCheckBox.Visibility = Visibility.Visible;
                row.CityListBoxItem.Visibility = Visibility.Visible;
                row.CityCheckBox.Visibility = Visibility.Visible;
                row.ListBoxItem.Visibility = Visibility.Visible;
                row.StateBorder.Visibility = Visibility.Visible;
                row.DialEffectiveTime.Visibility = this.Visibility;
                row.CheckBox.IsChecked = state;
                row.CheckBox.Visibility = Visibility.Visible;
            }

            RegionProvinceCheckedUpdate();
            RegionCityCheckboxUpdate();
            UpdateSelectCount();
        }

        /// <summary>
        /// Same as the handler above, matching "02".
        /// </summary>
        private void btn_select_unicom_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in DataList)
            {
                bool state = row.RegionOperator.IndexOf("02") > -1;
                row.IsChecked = row.CheckBox.IsEnabled ? state : false;

                row.ProvinceListBoxItem.Visibility = Visibility.Visible;
                row.ProvinceCheckBox.Visibility = Visibility.Visible;
                row.CityListBoxItem.Visibility = Visibility.Visible;
                row.CityCheckBox.Visibility = Visibility.Visible;
                row.ListBoxItem.Visibility = Visibility.Visible;
                row.StateBorder.Visibility = Visibility.Visible;
                row.DialEffectiveTime.Visibility = this.Visibility;
                row.CheckBox.IsChecked = state;
                row.CheckBox.Visibility = Visibility.Visible;
            }

            RegionProvinceCheckedUpdate();
            RegionCityCheckboxUpdate();
            UpdateSelectCount();
        }

        /// <summary>
        /// Same as the handler above, matching "03".
        /// </summary>
        private void btn_select_mobile_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in DataList)
            {
                bool state = row.RegionOperator.IndexOf("03") > -1;
                row.IsChecked = row.CheckBox.IsEnabled ? state : false;

                row.ProvinceListBoxItem.Visibility = Visibility.Visible;
                row.ProvinceCheckBox.Visibility = Visibility.Visible;
                row.CityListBoxItem.Visibility = Visibility.Visible;
                row.CityCheckBox.Visibility = Visibility.Visible;
                row.ListBoxItem.Visibility = Visibility.Visible;
                row.StateBorder.Visibility = Visibility.Visible;
                row.DialEffectiveTime.Visibility = this.Visibility;
                row.CheckBox.IsChecked = state;
                row.CheckBox.Visibility = Visibility.Visible;
            }

            RegionProvinceCheckedUpdate();
            RegionCityCheckboxUpdate();
            UpdateSelectCount();
        }

        /// <summary>
        /// Lists the checked districts as labels in the overlay; double-clicking a label removes
        /// that district from the selection. With nothing checked it alerts and shows no overlay.
        /// </summary>
        private void btn_preview_Click(object sender, RoutedEventArgs e)
        {
            var rows = DataList.Where(w => w.IsChecked == true).ToList();
            if (rows.Count == 0)
            {
                CoreMessageHelper.Alert("请先选择配置地区", "无虑包机");
                return;
            }

            panel_preview_list.Children.Clear();
            foreach (var row in rows)
            {
                var previewLabel = new Label()
                {
                    Content = row.RegionProvinceName + "-" + row.RegionName,
                    Width = 170,
                    Height = 20,
                    Tag = row.RegionNumber,
                    ToolTip = row.RegionProvinceName + "-" + row.RegionCityName + "-" + row.RegionName,
                    Margin = new Thickness(0, 0, 0, 5)
                };
                previewLabel.MouseDoubleClick += region_preview_MouseDoubleClick;
                panel_preview_list.Children.Add(previewLabel);
            }

            this.panel_preview.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Unchecks the district and drops its label. The parent boxes and counts are recomputed
        /// later, when the overlay is closed.
        /// </summary>
        private void region_preview_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var obj = (Label)sender;
            var tag = obj.Tag.ToString();

            var row = DataList.Where(w => w.RegionNumber == tag).FirstOrDefault();

            row.IsChecked = false;
            row.CheckBox.IsChecked = false;

            panel_preview_list.Children.Remove(obj);
        }

        /// <summary>
        /// Unchecks every district, city and province box and makes the province, city and district
        /// rows visible again. The parents are set to false directly, so no recompute pass runs.
        /// </summary>
        private void btn_clear_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in DataList)
            {
                row.IsChecked = false;

                row.ProvinceListBoxItem.Visibility = Visibility.Visible;
                row.ProvinceCheckBox.IsChecked = false;
                row.CityListBoxItem.Visibility = Visibility.Visible;
                row.CityCheckBox.IsChecked = false;
                row.CityCheckBox.Visibility = Visibility.Visible;
                row.ListBoxItem.Visibility = Visibility.Visible;
                row.StateBorder.Visibility = Visibility.Visible;
                row.DialEffectiveTime.Visibility = this.Visibility;
                row.CheckBox.IsChecked = false;
                row.CheckBox.Visibility = Visibility.Visible;
            }

            UpdateSelectCount();
        }

        /// <summary>
        /// Checks the selection before saving. An empty selection stops with an alert. Any checked
        /// district at or above 100 percent load is unchecked with a warning and the save stops, so
        /// the user has to save again. Three or fewer districts ask for confirmation, and only then
        /// is the list sent.
        /// </summary>
        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Comma-joined district numbers, the same format read from userLineRegions on
                // load.
                var checkedRegions = DataList.Where(w => w.IsChecked == true).Select(s => s.RegionNumber).ToList();
                string regions = string.Join(",", checkedRegions);
                if (checkedRegions.Count == 0)
                {
                    CoreMessageHelper.Alert("请先选择配置地区", "无虑包机");
                    return;
                }

                var saturatedNames = DataList.Where(w => w.IsChecked == true && w.Load >= 100).Select(s => s.RegionName).ToList();
                if (saturatedNames.Count > 0)
                {
                    string str = string.Join("、", saturatedNames);
                    // More than three saturated names are shortened, so five become 'A、B、C等5个地区';
                    // up to three are listed in full.
                    if (saturatedNames.Count > 3) str = "{0}、{1}、{2}等{3}个地区".TryFormat(saturatedNames[0], saturatedNames[1], saturatedNames[2], saturatedNames.Count);
                    CoreMessageHelper.Alert("以下地区负载已经饱和：\r\n{0}\r\n请选择配置其他地区，已自动排除这{1}个地区".TryFormat(str, saturatedNames.Count), "无虑包机");
                    var saturatedRows = DataList.Where(w => w.IsChecked == true && w.Load >= 100).ToList();
                    foreach (var row in saturatedRows)
                    {
                        row.IsChecked = false;
                        row.CheckBox.IsChecked = false;
                    }
                    RegionProvinceCheckedUpdate();
                    RegionCityCheckboxUpdate();
                    UpdateSelectCount();
                    return;
                }

                // With three or fewer districts the user is warned that IPs may be allotted more
                // than once; Cancel leaves the selection unsaved.
                if (checkedRegions.Count <= 3)
                {
                    if (CoreMessageHelper.Confirm("当前配置所选地区较少\r\n地区维护或资源较少的情况下，IP存在重复分配的可能\r\n是否继续保存分配", "无虑包机") == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }

                // The request runs on the UI thread, so the window waits for it, and the Invoke
                // below runs immediately.
                var response = APIRequest.SaveLineConfig(11, regions);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (response.result == 0)
                    {
                        CoreMessageHelper.Alert("地区配置成功\r\n将开始重新初始化线路资源", "无虑包机");
                        CoreRun.RunPage.GetNodes();

                        // The shared config switches to the multi-district list. The single
                        // province, city and district fields are emptied and userLineRegions takes
                        // the new list before the main page refreshes its line display.
                        CoreConfig.userLineType = 11;
                        CoreConfig.userLineProvince = "";
                        CoreConfig.userLineProvinceName = "";
                        CoreConfig.userLineCity = "";
                        CoreConfig.userLineCityName = "";
                        CoreConfig.userLineRegion = "";
                        CoreConfig.userLineRegionName = "";
                        CoreConfig.userLineRegions = regions;

                        CoreRun.RunPage.UpdateLineInfo();

                        Close();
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
                // Any exception from the request or the config update is reported and logged, and
                // the window stays open.
                CoreLogHelper.Exception(ex, "RegionConfig.btn_save_Click", "UIException", false);
            }
        }

        /// <summary>
        /// Closing the preview is where removals made by double-click reach the tri-state boxes and
        /// the counts.
        /// </summary>
        private void btn_preview_close_Click(object sender, RoutedEventArgs e)
        {
            panel_preview.Visibility = Visibility.Hidden;
            RegionProvinceCheckedUpdate();
            RegionCityCheckboxUpdate();
            UpdateSelectCount();
        }

        /// <summary>
        /// Filters district rows by name as the user types, with spaces removed from the keyword.
        /// An empty keyword restores every row. Otherwise all province and city rows show, and only
        /// districts whose RegionName contains the keyword stay visible.
        /// </summary>
        private void text_region_search_KeyUp(object sender, KeyEventArgs e)
        {
            string kw = text_region_search.Text.Trim();
            kw = kw.Replace(" ", "");
            if (kw == "")
            {
                foreach (var row in DataList)
                {
                    var visibility = Visibility.Visible;
                    row.ProvinceListBoxItem.Visibility = visibility;
                    row.ProvinceCheckBox.Visibility = visibility;
                    row.CityListBoxItem.Visibility = visibility;
                    row.CityCheckBox.Visibility = visibility;
                    row.ListBoxItem.Visibility = visibility;
                    row.StateBorder.Visibility = visibility;
                    row.DialEffectiveTime.Visibility = visibility;
                    row.CheckBox.Visibility = visibility;
                }
            }
            else
            {
                foreach (var row in DataList)
                {
                    var visibility = row.RegionName.IndexOf(kw) > -1 ? Visibility.Visible : Visibility.Collapsed;
                    row.ProvinceListBoxItem.Visibility = Visibility.Visible;
                    row.ProvinceCheckBox.Visibility = Visibility.Visible;
                    row.CityListBoxItem.Visibility = Visibility.Visible;
                    row.CityCheckBox.Visibility = Visibility.Visible;
                    row.ListBoxItem.Visibility = visibility;
                    row.StateBorder.Visibility = visibility;
                    row.DialEffectiveTime.Visibility = visibility;
                    row.CheckBox.Visibility = visibility;
                }
            }
        }
    }
}
