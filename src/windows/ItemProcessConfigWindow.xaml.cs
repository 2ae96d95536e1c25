/*
 * Lets the user choose which programs the proxy covers: a project found by a server search, all
 * emulators, or three custom lists of normal, released and excluded process names. Three
 * List<string> fields mirror the three list boxes, and every add, delete and clear path changes a
 * field and its box together, while the add methods refuse a name already held by another list.
 * OpenForItem or OpenForCustom sets Mode before the modal show, and Window_Loaded then fills the
 * lists from the global rule list. Searches run on worker threads that post results back through
 * the Dispatcher, and btn_save_Click turns Mode and the lists into a server call, then updates
 * global config and the run page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using MiriDor.cores;
using MiriDor.models;

namespace MiriDor.windows
{
    /// <summary>
    /// ItemProcessConfigWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ItemProcessConfigWindow : Window
    {

        #region "可用变量和属性"

        public ItemProcessConfigWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Normal process names, stored lower-cased; btn_save_Click writes them first and without a
        /// prefix.
        /// </summary>
        List<string> ProcessNormalList = new List<string>();

        /// <summary>
        /// Release names, stored without the "f::" prefix; btn_save_Click adds the prefix back when
        /// building the rule text.
        /// </summary>
        List<string> ProcessReleaseList = new List<string>();

        /// <summary>
        /// Excluded names, stored without the "jump::" prefix; btn_save_Click adds the prefix back
        /// when building the rule text.
        /// </summary>
        List<string> ProcessExcludeList = new List<string>();

        /// <summary>
        /// Set only by ModeSwitch to "item", "simulator" or "custom"; btn_save_Click chooses what
        /// to send from this value.
        /// </summary>
        string Mode = ""; //当前选择模式

        /// <summary>
        /// Number of the project picked from the search results; btn_save_Click refuses item mode
        /// while it is empty and sends it as the API parameter.
        /// </summary>
        string ItemNumber = "";

        /// <summary>
        /// Name of the picked project, shown in the search box and stored in
        /// CoreConfig.userEmpowerItemName after a successful save in item mode.
        /// </summary>
        string ItemName = "";

        string ItemProcessList = "";


        #endregion

        /// <summary>
        /// The window has no system frame (WindowStyle None), so the header acts as the title bar;
        /// DragMove is called only while the left button is still down, because it throws if it is
        /// not.
        /// </summary>
        private void panel_header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                this.DragMove();
        }

        private void btn_window_min_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The checkbox shows the stored flag; its own click handler saves it, separately from
            // the Save button.
            checkbox_proxy_child.IsChecked = CoreConfig.enableProxyChildProcess;


            // userEmpowerItem holds the literal "simulator" or "custom", and any other value is
            // treated as a project number. For example, "custom" selects the custom label, while a
            // project number with name "X" gives the project label followed by " > X".
            string pCurrentMode = "指定项目代理";

            if (CoreConfig.userEmpowerItem == "simulator")
                pCurrentMode = "所有模拟器";

            if (CoreConfig.userEmpowerItem == "custom")
                pCurrentMode = "代理自定义进程";


            if (pCurrentMode == "指定项目代理")
                pCurrentMode = pCurrentMode + " > " + CoreConfig.userEmpowerItemName;


            label_current.Content = pCurrentMode;

            //----------------------------------------------------------------------

            InitProcessList();
        }

        /// <summary>
        /// Rebuilds the three lists and boxes from rules. With no argument it uses the live
        /// CoreRun.ProcessRuleList; otherwise it parses the given rule text, such as the
        /// comma-joined text btn_save_Click builds. Rules "game.exe", "f::Launcher.exe",
        /// "jump::upd.exe" and "x::a" give normal game.exe, release launcher.exe and exclude
        /// upd.exe, and "x::a" is dropped.
        /// </summary>
        void InitProcessList(string pProcessList = "")
        {
            // Each list is cleared together with its box so that the later add, delete and save
            // code sees the same contents in both.
            ProcessNormalList.Clear();
            listbox_normal.Items.Clear();

            ProcessReleaseList.Clear();
            listbox_release.Items.Clear();

            ProcessExcludeList.Clear();
            listbox_exclude.Items.Clear();


            // An empty argument means "use the live rules", so this parameter cannot request an
            // empty rule set.
            List<string> pProcessRuleList = pProcessList == "" ? CoreRun.ProcessRuleList : CoreHelper.ProcessRuleParse(pProcessList, false);

            if (pProcessRuleList.Count > 0)
            {
                foreach (string pRule in pProcessRuleList)
                {
                    if (pRule == "")
                        continue;

                    if (CoreConfig.disableProcessList.Contains(pRule.ToLower()))
                        continue;

                    // The match is by containment, so "f::" found anywhere in the rule sends it
                    // here, and Replace removes every occurrence of the prefix before
                    // lower-casing.
                    if (pRule.IndexOf("f::") > -1)
                    {
                        string pReplace = pRule.Replace("f::", "").ToLower();
                        ProcessReleaseList.Add(pReplace);
                        listbox_release.Items.Add(pReplace);
                    }
                    else if (pRule.IndexOf("jump::") > -1)
                    {
                        string pReplace = pRule.Replace("jump::", "").ToLower();
                        ProcessExcludeList.Add(pReplace);
                        listbox_exclude.Items.Add(pReplace);
                    }
                    else if (pRule.IndexOf("::") == -1)
                    {
                        // The list and the box both keep the lower-cased name, so "Game.exe" is
                        // stored and displayed as "game.exe" and deleting the box entry finds it
                        // in the list.
                        ProcessNormalList.Add(pRule.ToLower());
                        listbox_normal.Items.Add(pRule.ToLower());
                    }
                    else
                    {
                        //丢弃
                    }

                }

                // The XAML starts the release and exclude panels Hidden, so any loaded release or
                // exclude rule turns on the checkbox and shows those panels.
                if (ProcessExcludeList.Count > 0 || ProcessReleaseList.Count > 0)
                {
                    checkbox_more_process_config.IsChecked = true;
                    ShowMoreProcessConfig(true);
                }

            }


        }

        /// <summary>
        /// Selects item mode and ticks its radio in code, then shows the window modally; ShowDialog
        /// returns only after the window closes.
        /// </summary>
        public void OpenForItem()
        {
            ModeSwitch("item", true);
            this.ShowDialog();
        }

        public void OpenForCustom()
        {
            ModeSwitch("custom", true);
            this.ShowDialog();
        }

        /// <summary>
        /// Disables both panels and collapses the search dropdown, then enables only the panel for
        /// the chosen mode, so simulator mode leaves both panels disabled. pRaiseEvent is true only
        /// from the OpenFor methods, where the radio must be ticked in code; the radio click
        /// handlers pass false because the radio is already checked.
        /// </summary>
        void ModeSwitch(string pMode, bool pRaiseEvent = false)
        {
            Mode = pMode;

            panel_item.IsEnabled = false;
            panel_custom.IsEnabled = false;
            ListBox_item_process.Visibility = Visibility.Collapsed;

            switch (pMode)
            {
                case "item":
                    panel_item.IsEnabled = true;
                    if (pRaiseEvent)
                        radio_item.IsChecked = true;
                    break;
                case "simulator":
                    panel_item.IsEnabled = false;
                    if (pRaiseEvent)
                        radio_simulator.IsChecked = true;
                    break;
                case "custom":
                    panel_custom.IsEnabled = true;
                    if (pRaiseEvent)
                        radio_custom.IsChecked = true;
                    break;
            }
        }

        private void radio_item_Click(object sender, RoutedEventArgs e)
        {
            ModeSwitch("item");
        }

        private void radio_simulator_Click(object sender, RoutedEventArgs e)
        {
            ModeSwitch("simulator");
        }

        private void radio_custom_Click(object sender, RoutedEventArgs e)
        {
            ModeSwitch("custom");
        }

        /// <summary>
        /// Text of the latest search started by the button or by typing. Each query thread compares
        /// its own text with this after waiting and stops if they differ.
        /// </summary>
        string LastItemSearch = "";

        /// <summary>
        /// Rejects empty or one-character input with an alert, shows a placeholder row in the
        /// dropdown, records the text as the latest search and starts a query thread with it.
        /// </summary>
        private void btn_search_Click(object sender, RoutedEventArgs e)
        {
            string pSearch = edit_item.Text.Trim();

            if (pSearch == "")
            {
                CoreMessageHelper.Alert("请输入项目检索条件", "无虑包机");
                return;
            }

            if (pSearch.Length < 2)
            {
                CoreMessageHelper.Alert("项目检索条件不能少于2个字符", "无虑包机");
                return;
            }


            ListBox_item_process.Items.Clear();
            // The placeholder is disabled so it cannot be selected and trigger
            // ListBox_item_process_SelectionChanged.
            ListBox_item_process.Items.Add(new System.Windows.Controls.ListBoxItem() { Content = "正在执行查询...", Tag = "", IsEnabled = false });

            ListBox_item_process.Visibility = Visibility.Visible;


            LastItemSearch = pSearch;

            // Each search starts a new thread. Earlier threads are not stopped, but they drop out
            // in ItemQueryThread once LastItemSearch has moved on.
            new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(ItemQueryThread)).Start(pSearch);
        }

        /// <summary>
        /// Runs on a worker thread. It waits two seconds and sends the query only if its text still
        /// equals LastItemSearch. Typing "ab" and then "abc" within two seconds starts two threads;
        /// the "ab" thread wakes, sees "abc" and returns, so only "abc" reaches the server. All
        /// control updates go through Dispatcher.Invoke because the controls belong to the UI
        /// thread.
        /// </summary>
        private void ItemQueryThread(object pParam)
        {
            try
            {
                System.Threading.Thread.Sleep(2000);

                string pSearch = (string)pParam;
                if (pSearch == "" || LastItemSearch == "" || pSearch != LastItemSearch)
                {
                    Console.WriteLine("取消本次线程 > " + pSearch);
                    return;
                }

                APIResponseData response = APIRequest.ItemQuery(pSearch);

                // A result of 0 means the request succeeded, and data then holds JSON for a list
                // of ItemInfoV1 rows.
                if (response.result == 0)
                {
                    List<ItemInfoV1> rows = CoreHelper.JsonToObject<List<ItemInfoV1>>(response.data);

                    if (rows.Count == 0)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            btn_search.IsEnabled = true;
                            ListBox_item_process.Items.Clear();
                            ListBox_item_process.Items.Add(new System.Windows.Controls.ListBoxItem() { Content = "未查询到项目信息", Tag = "", IsEnabled = false });
                        });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            btn_search.IsEnabled = true;

                            ListBox_item_process.Items.Clear();

                            foreach (ItemInfoV1 row in rows)
                            {
                                // The row object is kept in Tag so the selection handler can read
                                // its number and name; placeholder and error rows carry a string
                                // Tag instead.
                                ListBox_item_process.Items.Add(new System.Windows.Controls.ListBoxItem() { Content = row.ItemName, Tag = row });
                            }
                        });
                    }
                }
                else
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        btn_search.IsEnabled = true;
                        ListBox_item_process.Items.Clear();
                        ListBox_item_process.Items.Add(new System.Windows.Controls.ListBoxItem() { Content = "查询失败，执行错误[{0}]".TryFormat(response.result), Tag = "" });
                    });
                }

            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() =>
                {
                    btn_search.IsEnabled = true;
                    ListBox_item_process.Items.Clear();
                    ListBox_item_process.Items.Add(new System.Windows.Controls.ListBoxItem() { Content = "查询失败，执行错误[{0}]".TryFormat(ex.Message), Tag = "" });
                });
            }
        }

        /// <summary>
        /// Selecting any row hides the dropdown, but only a row whose Tag is an ItemInfoV1 changes
        /// the chosen project; rows with a string Tag just close it.
        /// </summary>
        private void ListBox_item_process_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            System.Windows.Controls.ListBoxItem ListItem = (System.Windows.Controls.ListBoxItem)ListBox_item_process.SelectedItem;

            if (ListItem == null)
                return;


            ListBox_item_process.Visibility = Visibility.Collapsed;


            ItemInfoV1 row = ListItem.Tag as ItemInfoV1;
            if (row != null)
            {
                // The choice is held only in these fields and reaches the server when
                // btn_save_Click runs.
                ItemName = row.ItemName;
                ItemNumber = row.ItemNumber;

                if (ItemProcessList != "")
                    InitProcessList(ItemProcessList);

                // Setting Text in code raises no KeyUp, so this does not start another search.
                edit_item.Text = ItemName;


                CoreMessageHelper.Alert("当前已经选择了项目【{0}】\r\n点击保存按钮后立即生效".TryFormat(ItemName), "无虑包机");
            }


        }

        /// <summary>
        /// Builds the API mode, parameter and custom rule text from Mode and sends them. On success
        /// it updates global config and rules, refreshes the run page and closes the window. Item
        /// mode needs a picked project and custom mode needs at least one normal process, while
        /// simulator mode sends only the mode.
        /// </summary>
        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            string pAPIMode = "";
            //已授权项目的进程规则代码，也可以理解为项目编码
            string pAPIParam = "";
            //规则代码
            string pCustomCode = "";


            switch (Mode)
            {
                case "item":
                    pAPIMode = "item";
                    pAPIParam = ItemNumber;
                    if (ItemNumber == "")
                    {
                        CoreMessageHelper.Alert("请选择需要指定的项目", "无虑包机");
                        return;
                    }
                    break;
                case "simulator":
                    pAPIMode = "simulator";
                    pAPIParam = "";
                    break;
                case "custom":
                    pAPIMode = "custom";
                    pAPIParam = "";

                    if (ProcessNormalList.Count == 0)
                    {
                        CoreMessageHelper.Alert("当前还未配置普通进程", "无虑包机");
                        return;
                    }

                    // The rule text lists normal, release and exclude names in that order with
                    // their prefixes. Normal a.exe, release b.exe and exclude c.exe give
                    // "a.exe,f::b.exe,jump::c.exe", the form InitProcessList reads back.
                    List<string> pAllProcessList = new List<string>();

                    foreach (string pItem in ProcessNormalList)
                        pAllProcessList.Add(pItem);

                    foreach (string pItem in ProcessReleaseList)
                        pAllProcessList.Add("f::" + pItem);

                    foreach (string pItem in ProcessExcludeList)
                        pAllProcessList.Add("jump::" + pItem);

                    pCustomCode = string.Join(",", pAllProcessList);

                    break;
            }


            try
            {
                // The call returns its response directly, so the UI thread waits for it. An
                // exception from the call or from parsing the reply goes to the catch below and is
                // shown as a warning.
                APIResponseData response = APIRequest.SaveItemProcessConfig(pAPIMode, pAPIParam, pCustomCode);

                if (response.result == 0)
                {
                    // Two codes are checked: response.result for the request itself, then
                    // MessageCode inside the returned SaveItemProcess data.
                    SaveItemProcess rspData = response.data.TryToJsonForModel<SaveItemProcess>();

                    if (rspData.MessageCode == 0)
                    {
                        // Item mode stores the project number and the other modes store the
                        // literal mode name; Window_Loaded reads this value to build its label.
                        CoreConfig.userEmpowerItem = pAPIMode == "item" ? ItemNumber : pAPIMode;
                        CoreConfig.userEmpowerItemName = pAPIMode == "item" ? ItemName : "";

                        // Project and emulator rules come from the server's ProcessList, and
                        // custom rules come from the text just sent, parsed the same way as in
                        // InitProcessList.
                        List<string> pProcessRuleList = CoreHelper.ProcessRuleParse((pAPIMode == "item" || pAPIMode == "simulator") ? rspData.ProcessList : pCustomCode, false);
                        // When parsing yields no rules, the previous rule list and saved name list
                        // stay as they were.
                        if (pProcessRuleList.Count > 0)
                        {
                            CoreRun.ProcessRuleList.Clear();
                            CoreConfig.proxyProcessNameList.Clear();

                            CoreRun.ProcessRuleList = pProcessRuleList;
                            CoreConfig.proxyProcessNameList = pProcessRuleList;

                            CoreConfig.SaveProxyProcessNameList();
                        }

                        // The run page is told about the new project before the success alert, and
                        // its empty-process panel is hidden and its ready panel shown after the
                        // alert.
                        CoreRun.RunPage.UpdateItemInfo();

                        CoreMessageHelper.Alert("配置保存成功", "无虑包机");

                        CoreRun.RunPage.panel_process_empty.Visibility = Visibility.Collapsed;
                        CoreRun.RunPage.ShowPanelReady();

                        this.Close();

                    }
                    else
                    {
                        CoreMessageHelper.Warning("配置保存失败[{0}]".TryFormat(rspData.MessageCode), "无虑包机");
                    }
                }
                else
                {
                    CoreMessageHelper.Warning("配置保存失败[{0}]".TryFormat(response.result), "无虑包机");
                }

            }
            catch (Exception ex)
            {
                CoreMessageHelper.Warning("配置保存错误[{0}]".TryFormat(ex.Message), "无虑包机");
            }

        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Returns true when any path in the array is an existing directory, and false for a null
        /// or empty array.
        /// </summary>
        bool HasDirectory(string[] files)
        {
            if (files == null)
                return false;

            for (int i = 0; i < files.Length; i++)
            {
                if (System.IO.Directory.Exists(files[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns dropped paths into bare file names. Directories and empty paths are skipped, and a
        /// .lnk shortcut is replaced by its target's file name. A shortcut C:\Games\Play.lnk
        /// pointing to D:\G\play.exe yields "play.exe", and C:\Tools\run.exe yields "run.exe". Any
        /// exception ends the scan and returns the names collected so far.
        /// </summary>
        List<string> GetFileDrop(string[] pFiles)
        {
            List<string> result = new List<string>();


            //拖拽区域不支持拖拽文件夹

            try
            {

                if (pFiles == null)
                    return result;

                foreach (string itempath in pFiles)
                {
                    if (itempath == "")
                        continue;

                    if (System.IO.Directory.Exists(itempath))
                        continue;

                    // The extension is lower-cased, so "APP.LNK" is treated as a shortcut too.
                    string pFileExtension = System.IO.Path.GetExtension(itempath).ToLower();
                    string pFileName = System.IO.Path.GetFileName(itempath);

                    if (pFileExtension == ".lnk")
                    {
                        string target = CoreHelper.GetShortcutTargetPath(itempath);
                        pFileName = System.IO.Path.GetFileName(target);
                    }

                    // If a shortcut's target gives no file name, the entry is skipped and nothing
                    // is added for it.
                    if (string.IsNullOrEmpty(pFileName))
                    {
                        continue;
                    }


                    result.Add(pFileName);
                }

                return result;
            }
            catch
            {
                
                return result;
            }
           
        }

        /// <summary>
        /// Adds one name to the normal list and its box, so that a name sits in at most one of the
        /// three lists. It first refuses names in CoreConfig.disableProcessList, then names already
        /// in the exclude or release list, each with an alert. A name already in the normal list
        /// returns false with no alert, and the method returns true only when it added the name.
        /// </summary>
        public bool ProcessNormalListAdd(string pProcess)
        {
            // Only the normal list checks disableProcessList; the release and exclude add methods
            // do not.
            if (CoreConfig.disableProcessList.Contains(pProcess.ToLower()))
            {
                CoreMessageHelper.Alert("不支持代理社交聊天工具和网页浏览器", "无虑包机");
                return false;
            }

            if (ProcessExcludeList.Contains(pProcess, StringComparer.OrdinalIgnoreCase))
            {
                CoreMessageHelper.Alert("进程[{0}]在排除进程列表中已经存在".TryFormat(pProcess), "无虑包机");
                return false;
            }

            if (ProcessReleaseList.Contains(pProcess, StringComparer.OrdinalIgnoreCase))
            {
                CoreMessageHelper.Alert("进程[{0}]在释放进程列表中已经存在".TryFormat(pProcess), "无虑包机");
                return false;
            }


            if (!ProcessNormalList.Contains(pProcess))
            {
                ProcessNormalList.Add(pProcess);
                listbox_normal.Items.Add(pProcess);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each dropped name goes through ProcessNormalListAdd, so a refused name shows its own
        /// alert and the remaining names are still added.
        /// </summary>
        private void listbox_normal_Drop(object sender, DragEventArgs e)
        {
            List<string> pFileList = GetFileDrop((string[])e.Data.GetData(DataFormats.FileDrop));

            foreach (string file in pFileList)
            {
                if (ProcessNormalListAdd(file) == false)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// File drops show the link cursor, and any other data shows the no-drop cursor.
        /// </summary>
        private void listbox_normal_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Link;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Only the file name part is added, so C:\Games\play.exe becomes "play.exe".
        /// </summary>
        private void btn_custom_normal_add_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                ProcessNormalListAdd(System.IO.Path.GetFileName(openFileDialog.FileName));
        }

        /// <summary>
        /// The selected items are copied into pDelItem first, because removing from Items while
        /// looping over SelectedItems would change that collection during enumeration and throw.
        /// </summary>
        private void btn_custom_normal_del_Click(object sender, RoutedEventArgs e)
        {
            System.Collections.IList items = listbox_normal.SelectedItems;

            List<string> pDelItem = new List<string>();

            if (items.Count > 0)
            {
                foreach (object item in items)
                {
                    pDelItem.Add(item.ToString());
                }

                foreach (string item in pDelItem)
                {
                    //删除关联
                    ProcessNormalList.Remove(item);
                    listbox_normal.Items.Remove(item);
                }
            }
            else
            {
                CoreMessageHelper.Alert("请选择一个或多个需要删除的进程", "无虑包机");
            }
        }

        /// <summary>
        /// Clears the list without asking, and empties both the box and the list so they stay in
        /// step.
        /// </summary>
        private void btn_custom_normal_clr_Click(object sender, RoutedEventArgs e)
        {
            listbox_normal.Items.Clear();
            ProcessNormalList.Clear();
        }

        /// <summary>
        /// Follows the same rules as ProcessNormalListAdd without the disableProcessList check; it
        /// refuses a name found in the normal or exclude list.
        /// </summary>
        public bool ProcessReleaseListAdd(string pProcess)
        {
            if (ProcessNormalList.Contains(pProcess, StringComparer.OrdinalIgnoreCase))
            {
                CoreMessageHelper.Alert("进程[{0}]在普通进程列表中已经存在".TryFormat(pProcess), "无虑包机");
                return false;
            }

            if (ProcessExcludeList.Contains(pProcess, StringComparer.OrdinalIgnoreCase))
            {
                CoreMessageHelper.Alert("进程[{0}]在排除进程列表中已经存在".TryFormat(pProcess), "无虑包机");
                return false;
            }


            if (!ProcessReleaseList.Contains(pProcess))
            {
                ProcessReleaseList.Add(pProcess);
                listbox_release.Items.Add(pProcess);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Dropped names go through ProcessReleaseListAdd one by one, so refusals alert and do not
        /// stop the rest.
        /// </summary>
        private void listbox_release_Drop(object sender, DragEventArgs e)
        {
            List<string> pFileList = GetFileDrop((string[])e.Data.GetData(DataFormats.FileDrop));

            foreach (string file in pFileList)
            {
                if (ProcessReleaseListAdd(file) == false)
                {
                    continue;
                }
            }
        }

        private void listbox_release_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Link;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Like the normal browse button, this keeps only the file name of the picked file.
        /// </summary>
        private void btn_custom_release_add_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                ProcessReleaseListAdd(System.IO.Path.GetFileName(openFileDialog.FileName));
        }

        /// <summary>
        /// Copies the selection before removing anything, for the same reason as
        /// btn_custom_normal_del_Click.
        /// </summary>
        private void btn_custom_release_del_Click(object sender, RoutedEventArgs e)
        {
            System.Collections.IList items = listbox_release.SelectedItems;

            List<string> pDelItem = new List<string>();

            if (items.Count > 0)
            {
                foreach (object item in items)
                {
                    pDelItem.Add(item.ToString());
                }

                foreach (string item in pDelItem)
                {
                    //删除关联
                    ProcessReleaseList.Remove(item);
                    listbox_release.Items.Remove(item);
                }
            }
            else
            {
                CoreMessageHelper.Alert("请选择一个或多个需要删除的进程", "无虑包机");
            }
        }

        private void btn_custom_release_clr_Click(object sender, RoutedEventArgs e)
        {
            listbox_release.Items.Clear();
            ProcessReleaseList.Clear();
        }


        /// <summary>
        /// Refuses a name found in the normal or release list; like the release add, it skips the
        /// disableProcessList check.
        /// </summary>
        public bool ProcessExcludeListAdd(string pProcess)
        {
            if (ProcessNormalList.Contains(pProcess, StringComparer.OrdinalIgnoreCase))
            {
                CoreMessageHelper.Alert("进程[{0}]在普通进程列表中已经存在".TryFormat(pProcess), "无虑包机");
                return false;
            }

            if (ProcessReleaseList.Contains(pProcess, StringComparer.OrdinalIgnoreCase))
            {
                CoreMessageHelper.Alert("进程[{0}]在释放进程列表中已经存在".TryFormat(pProcess), "无虑包机");
                return false;
            }


            if (!ProcessExcludeList.Contains(pProcess))
            {
                ProcessExcludeList.Add(pProcess);
                listbox_exclude.Items.Add(pProcess);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Dropped names go through ProcessExcludeListAdd one by one, so refusals alert and do not
        /// stop the rest.
        /// </summary>
        private void listbox_exclude_Drop(object sender, DragEventArgs e)
        {
            List<string> pFileList = GetFileDrop((string[])e.Data.GetData(DataFormats.FileDrop));

            foreach (string file in pFileList)
            {
                if (ProcessExcludeListAdd(file) == false)
                {
                    continue;
                }
            }
        }

        private void listbox_exclude_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Link;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void btn_custom_exclude_add_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                ProcessExcludeListAdd(System.IO.Path.GetFileName(openFileDialog.FileName));
        }

        /// <summary>
        /// Copies the selection before removing anything, for the same reason as
        /// btn_custom_normal_del_Click.
        /// </summary>
        private void btn_custom_exclude_del_Click(object sender, RoutedEventArgs e)
        {
            System.Collections.IList items = listbox_exclude.SelectedItems;

            List<string> pDelItem = new List<string>();

            if (items.Count > 0)
            {
                foreach (object item in items)
                {
                    pDelItem.Add(item.ToString());
                }

                foreach (string item in pDelItem)
                {
                    //删除关联
                    ProcessExcludeList.Remove(item);
                    listbox_exclude.Items.Remove(item);
                }
            }
            else
            {
                CoreMessageHelper.Alert("请选择一个或多个需要删除的进程", "无虑包机");
            }
        }

        private void btn_custom_exclude_clr_Click(object sender, RoutedEventArgs e)
        {
            listbox_exclude.Items.Clear();
            ProcessExcludeList.Clear();
        }

        /// <summary>
        /// Reopens or hides the last results without searching again. Picking a row collapses the
        /// list, and a new search refills it.
        /// </summary>
        private void btn_item_process_dropdown_Click(object sender, RoutedEventArgs e)
        {
            ListBox_item_process.Visibility = ListBox_item_process.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Behaves like btn_search_Click without its alerts. Any key release, arrows included, with
        /// at least two characters starts a new delayed query, and ItemQueryThread's check lets
        /// only the latest one reach the server.
        /// </summary>
        private void edit_item_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            string pSearch = edit_item.Text.Trim();

            if (pSearch == "" || pSearch.Length < 2)
            {
                return;
            }

            ListBox_item_process.Items.Clear();
            ListBox_item_process.Items.Add(new System.Windows.Controls.ListBoxItem() { Content = "正在执行查询...", Tag = "", IsEnabled = false });

            ListBox_item_process.Visibility = Visibility.Visible;

            LastItemSearch = pSearch;

            new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(ItemQueryThread)).Start(pSearch);
        }

        private void edit_item_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {

        }

        /// <summary>
        /// The panels are set to Hidden rather than Collapsed, so they keep their space in the
        /// grid.
        /// </summary>
        void ShowMoreProcessConfig(bool pIsShow)
        {
            panel_custom_release.Visibility = pIsShow ? Visibility.Visible: Visibility.Hidden;
            panel_custom_exclude.Visibility = pIsShow ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Unticking only hides the panels; the release and exclude lists keep their entries and
        /// are still saved in custom mode.
        /// </summary>
        private void checkbox_more_process_config_Click(object sender, RoutedEventArgs e)
        {
            bool pIsShow = (bool)checkbox_more_process_config.IsChecked;
            ShowMoreProcessConfig(pIsShow);
        }

        /// <summary>
        /// Takes effect at once and is written to config.ini under the "config" section, whether or
        /// not the user later saves or cancels.
        /// </summary>
        private void checkbox_proxy_child_Click(object sender, RoutedEventArgs e)
        {
            CoreConfig.enableProxyChildProcess = (bool)checkbox_proxy_child.IsChecked;

            CoreConfig.SetBoolear("EnableProxyChildProcess", CoreConfig.enableProxyChildProcess, "config.ini", "config");
        }

        /// <summary>
        /// Opens a separate window for typed names and passes this window to it.
        /// </summary>
        private void btn_custom_normal_input_Click(object sender, RoutedEventArgs e)
        {
            new ItemProcessAddWindow().OpenForNormal(this);
        }

        private void btn_custom_release_input_Click(object sender, RoutedEventArgs e)
        {
            new ItemProcessAddWindow().OpenForRelease(this);
        }

        private void btn_custom_exclude_input_Click(object sender, RoutedEventArgs e)
        {
            new ItemProcessAddWindow().OpenForExclude(this);
        }
    }
}
