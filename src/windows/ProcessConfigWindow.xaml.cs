/*
 * Edits the rules that choose which programs are proxied, and keeps each list twice: the ListBoxes
 * show the names, and ProcessList and ProcessReleaseList hold lowercase copies used for duplicate
 * checks and removal. InitData fills both from CoreRun.ProcessRuleList, and entries containing
 * "f::" go to the release side. Dropped files, project presets from a background query, the remote
 * emulator list and context-menu deletes then edit the lists and set IsChange. Saving joins the
 * normal names and the "f::"-prefixed release names into one comma-separated string and sends it
 * to the server. Only on success is that string copied into the runtime and local configuration.
 * The child-process checkbox is stored at once, separate from Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MiriDor.cores;
using MiriDor.models;

namespace MiriDor.windows
{
    /// <summary>
    /// 进程配置窗口
    /// </summary>
    public partial class ProcessConfigWindow : Window
    {
        /// <summary>
        /// Lowercase mirrors of the two ListBoxes. The displayed items may keep their original
        /// case, so every lookup lowercases the displayed text before comparing.
        /// </summary>
        List<string> ProcessList = new List<string>();
        List<string> ProcessReleaseList = new List<string>();

        /// <summary>
        /// IsChange gates saving. Every edit sets it, while InitData and a successful save clear
        /// it.
        /// </summary>
        bool IsChange = false;
        bool IsSave = false;

        /// <summary>
        /// 构造
        /// </summary>
        public ProcessConfigWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Set the checkbox before loading the lists. Its Click handler is the only place that
            // writes the setting back.
            this.checkbox_proxy_child.IsChecked = CoreConfig.enableProxyChildProcess;

            this.InitData();
        }

        /// <summary>
        /// 初始化加载数据
        /// </summary>
        private void InitData()
        {
            // Both views and both mirrors are cleared together. Reset calls this method too, and
            // it must not leave a half-filled list behind.
            this.IsChange = false;
            this.ListBox_process.Items.Clear();
            this.ListBox_process_release.Items.Clear();
            this.ProcessList.Clear();
            this.ProcessReleaseList.Clear();

            if (CoreRun.ProcessRuleList.Count > 0)
            {
                foreach (string item in CoreRun.ProcessRuleList)
                {
                    if(item == "") continue;
                    // Any rule containing "f::" belongs to the release list and keeps its prefix,
                    // for example "f::game.exe". Every other rule is a normal process.
                    if(item.IndexOf("f::") > -1)
                    {
                        this.ProcessReleaseList.Add(item.ToLower());
                        this.ListBox_process_release.Items.Add(item);
                    }
                    else
                    {
                        this.ProcessList.Add(item.ToLower());
                        this.ListBox_process.Items.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// 窗口拖动
        /// </summary>
        private void panel_header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down. The check keeps a late event from
            // calling it.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        /// <summary>
        /// 最小化窗口
        /// </summary>
        private void btn_window_min_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 判断文件列表是否含有文件夹
        /// </summary>
        private bool HasDirectory(string[] files)
        {
            // A null array counts as "no directory". The drop handlers check for null separately.
            if (files == null) return false;

            for (var i = 0; i < files.Length; i++)
            {
                // One folder anywhere in the selection makes this return true. The drop handlers
                // then reject the whole drop, including any files in it.
                if (Directory.Exists(files[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 进程列表 拖放
        /// </summary>
        private void ListBox_process_Drop(object sender, DragEventArgs e)
        {
            // "FileDrop" is the same format as DataFormats.FileDrop. The data is an array of full
            // paths.
            string[] fileNames = (string[])e.Data.GetData("FileDrop");

            if (fileNames == null || HasDirectory(fileNames))
                return;

            for (int i = 0; i < fileNames.Length; i++)
            {
                string filePath = fileNames[i];

                if (filePath == "") return;

                string extName = Path.GetExtension(filePath).ToLower();
                string fileName = Path.GetFileName(filePath);

                // For a shortcut, the list gets the file name of the shortcut's target rather than
                // the .lnk name. For example, a dropped "Game.lnk" is added as the target's
                // executable name.
                if (extName == ".lnk")
                {
                    string targetPath = CoreHelper.GetShortcutTargetPath(filePath);

                    fileName = Path.GetFileName(targetPath);
                }

                if (fileName == "") return;

                //添加进程
                if (!this.ProcessList.Contains(fileName.ToLower()))
                {
                    // The ListBox shows the name as dropped, while the mirror stores it
                    // lowercased. "Game.exe" and "game.exe" therefore count as one entry.
                    this.ListBox_process.Items.Add(fileName);
                    this.ProcessList.Add(fileName.ToLower());

                    this.IsChange = true;
                }
                    

            }
        }

        /// <summary>
        /// 进程列表 拖入
        /// </summary>
        private void ListBox_process_DragEnter(object sender, DragEventArgs e)
        {
            //是否是拖入文件
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Link is the effect shown for file drags. Any other data gets None, so the cursor
                // shows it cannot be dropped.
                e.Effects = DragDropEffects.Link;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// 释放进程列表 拖放
        /// </summary>
        private void ListBox_process_release_Drop(object sender, DragEventArgs e)
        {
            // Same flow as the normal-list drop, but names are stored without the "f::" prefix.
            // btn_save_Click adds the prefix when it builds the saved string.
            string[] fileNames = (string[])e.Data.GetData("FileDrop");

            if (fileNames == null || HasDirectory(fileNames))
                return;

            for (int i = 0; i < fileNames.Length; i++)
            {
                string filePath = fileNames[i];

                string extName = Path.GetExtension(filePath).ToLower();
                string fileName = Path.GetFileName(filePath);

                if (extName == ".lnk")
                {
                    string targetPath = CoreHelper.GetShortcutTargetPath(filePath);

                    fileName = Path.GetFileName(targetPath);
                }

                //添加进程
                if (!this.ProcessReleaseList.Contains(fileName.ToLower()))
                {
                    this.ListBox_process_release.Items.Add(fileName);
                    this.ProcessReleaseList.Add(fileName.ToLower());

                    this.IsChange = true;
                }
            }
        }

        /// <summary>
        /// 释放进程列表 拖入
        /// </summary>
        private void ListBox_process_release_DragEnter(object sender, DragEventArgs e)
        {
            //是否是拖入文件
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
        /// 执行查询方法线程
        /// </summary>
        private void ItemProcessQueryThread(object pParam)
        {
            // Runs on a worker thread started by btn_search_Click. Every control access goes
            // through Dispatcher.Invoke because the WPF controls belong to the UI thread.
            try
            {
                string key = (string)pParam;

                APIResponseData response = APIRequest.ItemProcessQuery(key);

                if(response.result == 0)
                {
                    // Each result row becomes a ListBoxItem whose Tag holds the project's process
                    // list. The selection handler later casts that Tag to string and splits it on
                    // commas.
                    List<ItemProcessInfo> rows = CoreHelper.JsonToObject<List<ItemProcessInfo>>(response.data);

                    if(rows.Count == 0)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            this.btn_search.IsEnabled = true;
                            this.ListBox_item_process.Items.Clear();
                            // The placeholder row is disabled so it cannot be selected. Its empty
                            // Tag is never handed to the selection handler.
                            this.ListBox_item_process.Items.Add(new System.Windows.Controls.ListBoxItem { Content = "未查询到项目信息", Tag = "", IsEnabled = false });
                        });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            this.btn_search.IsEnabled = true;
                            this.ListBox_item_process.Items.Clear();

                            foreach (var item in rows)
                            {
                                this.ListBox_item_process.Items.Add(new System.Windows.Controls.ListBoxItem { Content = item.ItemName, Tag = item.ItemProcessList });
                            }
                        });
                    }
                }
                else
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        this.btn_search.IsEnabled = true;
                        this.ListBox_item_process.Items.Clear();
                        this.ListBox_item_process.Items.Add(new System.Windows.Controls.ListBoxItem { Content = ClassExtend.TryFormat("查询失败，执行错误[{0}]", response.result), Tag = "", IsEnabled = false });
                    });
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.btn_search.IsEnabled = true;
                    this.ListBox_item_process.Items.Clear();
                    this.ListBox_item_process.Items.Add(new System.Windows.Controls.ListBoxItem { Content = ClassExtend.TryFormat("查询失败，执行错误[{0}]", ex.Message), Tag = "", IsEnabled = false });
                });
                return;
            }
        }

        /// <summary>
        /// 搜索操作
        /// </summary>
        private void btn_search_Click(object sender, RoutedEventArgs e)
        {
            // The key is trimmed before both checks. For example, " a " becomes "a" and is
            // rejected as shorter than 2 characters.
            string key = this.edit_item.Text.Trim();

            if (key == "")
            {
                CoreMessageHelper.Alert("请输入项目检索条件", "无虑包机");
                return;
            }

            if (key.Length < 2)
            {
                CoreMessageHelper.Alert("项目检索条件不能少于2个字符", "无虑包机");
                return;
            }

            // The button stays disabled until the worker re-enables it in one of its result
            // branches. This keeps a second query from starting while one is running.
            this.btn_search.IsEnabled = false;
            this.ListBox_item_process.Items.Clear();
            this.ListBox_item_process.Items.Add(new System.Windows.Controls.ListBoxItem { Content = "正在执行查询...", Tag = "" , IsEnabled = false });
            this.ListBox_item_process.Visibility = Visibility.Visible;

            {
                // The query runs off the UI thread so the window stays responsive while the
                // request waits.
                System.Threading.Thread thread = new System.Threading.Thread(ItemProcessQueryThread);

                thread.Start(key);
            }
        }

        /// <summary>
        /// 展开下载项目进程
        /// </summary>
        private void btn_item_process_dropdown_Click(object sender, RoutedEventArgs e)
        {
            if (this.ListBox_item_process.Visibility == Visibility.Collapsed)
            {
                this.ListBox_item_process.Visibility = Visibility.Visible;
            }
            else
            {
                this.ListBox_item_process.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 进程项目 选择
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListBox_item_process_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var curItem = this.ListBox_item_process.SelectedItem as System.Windows.Controls.ListBoxItem;

            if (curItem == null) return;

            // The dropdown is hidden as soon as a project is picked. The confirm dialog then
            // decides whether the preset replaces or merges with the current lists.
            this.ListBox_item_process.Visibility = Visibility.Collapsed;

            bool isClearOld = false;

            if(this.ProcessList.Count > 0 || this.ProcessReleaseList.Count > 0)
            {
                isClearOld = CoreMessageHelper.Confirm("是否清空已经添加的进程列表？", "无虑包机") == MessageBoxResult.OK;
            }

            string strProcessList = (string)curItem.Tag;
            // The preset is lowercased before splitting, so its entries match the lowercase
            // mirrors directly.
            string[] processes = strProcessList.ToLower().Split(',');

            //清空旧的
            if (isClearOld)
            {
                this.ListBox_process.Items.Clear();
                this.ListBox_process_release.Items.Clear();
                this.ProcessList.Clear();
                this.ProcessReleaseList.Clear();
            }

            //整理并添加
            int num = 0;

            foreach (string item in processes)
            {
                // Entries with "::" are only kept when they contain "f::", and then go to the
                // release list with the prefix. For example, "a.exe,f::b.exe,x::c.exe" adds a.exe
                // to the normal list and f::b.exe to the release list, skips x::c.exe, and num
                // ends at 2.
                if (item.IndexOf("::") > -1)
                {
                    if (item.IndexOf("f::") > -1 && !this.ProcessReleaseList.Contains(item))
                    {
                        this.ProcessReleaseList.Add(item);
                        this.ListBox_process_release.Items.Add(item);
                        num++;
                    }
                }
                else
                {
                    if (!this.ProcessList.Contains(item))
                    {
                        this.ProcessList.Add(item);
                        this.ListBox_process.Items.Add(item);
                        num++;
                    }
                }
            }

            // When every entry was skipped or already present, IsChange is left as it was and the
            // user is told to configure processes by hand.
            if (num == 0)
            {
                CoreMessageHelper.Alert("当前项目下无有效的进程数据，请手动配置进程", "无虑包机");
                return;
            }

            this.IsChange = true;
        }

        /// <summary>
        /// 进程菜单弹出测试
        /// </summary>
        private void ListBox_process_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            // Marking the event handled suppresses the menu when nothing is selected, so neither
            // Delete nor Clear is offered.
            if (this.ListBox_process.SelectedIndex == -1) e.Handled = true;
        }

        /// <summary>
        /// 进程菜单，删除进程
        /// </summary>
        private void ListBox_process_contextMenu_del_Click(object sender, RoutedEventArgs e)
        {
            // Index and item are read before RemoveAt, because removing the item changes the
            // selection.
            int idx = this.ListBox_process.SelectedIndex;
            object item = this.ListBox_process.SelectedItem;

            if(idx == -1) return;

            this.ListBox_process.Items.RemoveAt(idx);
            // The mirror is matched by lowercasing the displayed text. This pairs with the drop
            // handlers, which store the lowercase form.
            this.ProcessList.Remove(((string)item).ToLower());

            this.IsChange = true;
        }

        /// <summary>
        /// 进程菜单，清空全部进程
        /// </summary>
        private void ListBox_process_contextMenu_clear_Click(object sender, RoutedEventArgs e)
        {
            if(this.ProcessList.Count > 0)
            {
                if (CoreMessageHelper.Confirm("确定要清空当前普通进程列表吗？", "无虑包机") == MessageBoxResult.OK)
                {
                    this.ListBox_process.Items.Clear();
                    this.ProcessList.Clear();

                    this.IsChange = true;
                }
            }
        }

        /// <summary>
        /// 释放进程菜单弹出测试
        /// </summary>
        private void ListBox_process_release_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            if (this.ListBox_process_release.SelectedIndex == -1) e.Handled = true;
        }

        /// <summary>
        /// 释放进程菜单，删除进程
        /// </summary>
        private void ListBox_process_release_contextMenu_del_Click(object sender, RoutedEventArgs e)
        {
            int idx = this.ListBox_process_release.SelectedIndex;
            object item = this.ListBox_process_release.SelectedItem;

            if (idx == -1) return;

            this.ListBox_process_release.Items.RemoveAt(idx);
            this.ProcessReleaseList.Remove(((string)item).ToLower());

            this.IsChange = true;
        }

        /// <summary>
        /// 释放进程菜单，清空全部进程
        /// </summary>
        private void ListBox_process_release_contextMenu_clear_Click(object sender, RoutedEventArgs e)
        {
            if (this.ProcessReleaseList.Count > 0)
            {
                if (CoreMessageHelper.Confirm("确定要清空当前释放进程列表吗？", "无虑包机") == MessageBoxResult.OK)
                {
                    this.ListBox_process_release.Items.Clear();
                    this.ProcessReleaseList.Clear();

                    this.IsChange = true;
                }
            }
        }

        /// <summary>
        /// 添加模拟器进程
        /// </summary>
        private void btn_add_sim_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A confirmation is required because this appends many entries to the normal list
                // at once.
                if (CoreMessageHelper.Confirm("确定要添加模拟器进程吗？", "无虑包机") == MessageBoxResult.Cancel)
                    return;

                string srcContent = CoreHelper.GetUrlContent("http://processlist.example/API/simulator_process_exclude.txt");

                // Removing CR first lets both CRLF and LF line endings split cleanly on '\n'.
                srcContent = srcContent.Replace("\r", "");

                string[] lines = srcContent.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string item in lines)
                {
                    string[] fields = item.Split(',');

                    //单个进程名
                    string processName = fields[0];

                    if (!this.ProcessList.Contains(processName.ToLower()))
                    {
                        this.ProcessList.Add(processName.ToLower());
                        this.ListBox_process.Items.Add(processName.ToLower());

                        this.IsChange = true;
                    }
                }
            }
            catch(Exception ex)
            {
                // Download and parse failures are reported in an error dialog and leave the lists
                // as they were up to the failing line.
                CoreMessageHelper.Error("添加模拟器进程失败\r\n" + ex.Message, "无虑包机");
            }
        }

        /// <summary>
        /// 保存进程配置
        /// </summary>
        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            //至少一条进程
            if (this.ProcessList.Count == 0)
            {
                // A save needs at least one normal process. The release list alone is not enough.
                CoreMessageHelper.Alert("请配置普通进程", "无虑包机");
                return;
            }

            if (this.IsChange)
            {
                var rules = new List<string>();

                rules.AddRange(ProcessList);

                if (ProcessReleaseList.Count > 0)
                {
                    foreach (string item in ProcessReleaseList)
                    {
                        // Release names get the "f::" prefix only when they lack it. "f::a.exe"
                        // stays as it is, and dropped "b.exe" becomes "f::b.exe", so InitData can
                        // split the saved rules again.
                        rules.Add(item.StartsWith("f::") ? item : ClassExtend.TryFormat("f::{0}", item));
                    }
                }

                // For example, normal ["x.exe"] and release ["f::a.exe","b.exe"] give
                // "x.exe,f::a.exe,f::b.exe".
                string strProcesses = string.Join(",", rules);

                //保存
                APIResponseData response = APIRequest.SaveProcess(strProcesses);

                // The runtime rules and the local config are replaced only after the server
                // accepts the string. If the server rejects it, Reset still returns to the last
                // accepted state.
                if (response.result == 0)
                {
                    CoreRun.ProcessRuleList.Clear();
                    CoreRun.ProcessRuleList.AddRange(rules);

                    CoreConfig.proxyProcessNameList.Clear();
                    CoreConfig.proxyProcessNameList.AddRange(rules);

                    // Writes the updated name list to local storage, so the rules that were just
                    // accepted are also kept locally.
                    CoreConfig.SaveProxyProcessNameList();

                    this.IsSave = true;
                    this.IsChange = false;

                    CoreMessageHelper.Alert("进程配置保存成功\r\n如果需要其它机器全部使用一样的进程参数\r\n请点击【同步配置】按钮完成同步\r\n其它机器点击【读取配置】按钮即可完成配置同步", "无虑包机");
                }
                else
                {
                    CoreMessageHelper.Error(ClassExtend.TryFormat("进程配置保存失败[{0}]", response.result), "无虑包机");
                }
            }
            else
            {
                CoreMessageHelper.Alert("进程配置无任何变更，无需保存", "无虑包机");
            }
        }

        /// <summary>
        /// 重置还原
        /// </summary>
        private void btn_reset_Click(object sender, RoutedEventArgs e)
        {
            if (CoreMessageHelper.Confirm("确定要重置还原到上一次保存的配置状态吗？", "无虑包机") == MessageBoxResult.OK)
            {
                // Reset reloads from CoreRun.ProcessRuleList, which changes only on a successful
                // save. That makes it the last saved configuration.
                this.InitData();
            }
        }

        /// <summary>
        /// 关闭
        /// </summary>
        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 代理子进程选项
        /// </summary>
        private void checkbox_proxy_child_Click(object sender, RoutedEventArgs e)
        {
            // This writes the runtime flag and config.ini straight away, independent of Save and
            // of IsChange.
            CoreConfig.enableProxyChildProcess = (bool)this.checkbox_proxy_child.IsChecked;

            //本地保存
            CoreConfig.SetBoolear("EnableProxyChildProcess", CoreConfig.enableProxyChildProcess, "config.ini", "config");
        }
    }
}
