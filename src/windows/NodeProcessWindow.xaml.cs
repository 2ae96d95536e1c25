/*
 * Shows, in a modal dialog, the processes that ProcessMonitor reports for one row index, and keeps
 * the list current. OpenShow stores the index, binds the grid to a shared ObservableCollection,
 * fills it once and starts a five-second timer whose ticks run the same refresh. Each refresh
 * builds fresh rows on CoreRun.RunPage's dispatcher. Then, on this window's dispatcher, it removes
 * rows whose pid has vanished and appends rows with new pids, so rows already shown keep their
 * place. The close button stops the timer before the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MiriDor.cores;
using MiriDor.models;


namespace MiriDor.windows
{
    public partial class NodeProcessWindow : Window
    {
        /// <summary>
        /// Created on the UI thread, so its Tick runs there; OpenShow sets the five-second interval
        /// and starts it.
        /// </summary>
        private DispatcherTimer RefreshTimer = new DispatcherTimer();

        /// <summary>
        /// Bound as the grid's ItemsSource, and rows are matched only by pid, so a row that stays
        /// present keeps the state and traffic text it was first added with.
        /// </summary>
        ObservableCollection<ProcessGridInfo> DataList = new ObservableCollection<ProcessGridInfo>();

        /// <summary>
        /// The row index handed to ProcessMonitor.GetNodeProcess on every refresh.
        /// </summary>
        int GridDataRowIndex = 0;

        public NodeProcessWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Any way of closing stops the timer; after the close button it is already null.
            RefreshTimer?.Stop();
        }


        private void panel_header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void btn_window_min_Click(object sender, RoutedEventArgs e)
        {

        }


        private void btn_window_close_Click(object sender, RoutedEventArgs e)
        {
            // Stopping first keeps further ticks from refreshing a window that is going away.
            RefreshTimer.Stop();
            RefreshTimer = null;
            Close();
        }

        /// <summary>
        /// 打开窗口
        /// </summary>
        public void OpenShow(int pRowIndex)
        {
            // Must be set before the first gridRefresh, which reads it.
            GridDataRowIndex = pRowIndex;

            grid.ItemsSource = DataList;

            gridRefresh();

            RefreshTimer.Tick += RefreshTimer_Tick;
            RefreshTimer.Interval = new TimeSpan(0, 0, 0, 5);
            RefreshTimer.Start();

            // ShowDialog blocks until the window closes, while the timer keeps refreshing.
            ShowDialog();
        }


        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            gridRefresh();
        }



        private void gridRefresh()
        {
            try
            {

                List<ProcessGridInfo> dataRows = new List<ProcessGridInfo>();

                // Invoke is synchronous, so dataRows is complete by the time the removal pass
                // below reads it.
                CoreRun.RunPage.Dispatcher.Invoke(() =>
                {

                    var processList = ProcessMonitor.GetNodeProcess(GridDataRowIndex);
                    foreach (var row in processList)
                    {
                        dataRows.Add(new ProcessGridInfo()
                        {
                            runState = row.RunState ? "运行" : "结束",
                            runStateColor = row.RunState ? "#32CD32" : "#FF0000",
                            ppid = row.ParentId,
                            pid = row.Id,
                            name = row.Name,
                            diskId = row.HardwareDisk,
                            MAC = row.HardwareMac,
                            flowSend = CoreHelper.FlowFormat(row.SendFlow),
                            flowReceive = CoreHelper.FlowFormat(row.ReviceFlow)
                        });
                    }
                });                

                //移除已断开线路
                List<ProcessGridInfo> _removeRows = new List<ProcessGridInfo>();
                // Example: shown pids {10, 11} and fresh pids {11, 12} give removal of 10 and
                // addition of 12, leaving rows 11 then 12.
                foreach (var row in DataList)
                {
                    if (dataRows.Where(w => w.pid == row.pid).FirstOrDefault() == null)
                    {
                        _removeRows.Add(row);
                    }
                }

                // The grid is bound to DataList, so changes to it must happen on this window's UI
                // thread.
                this.Dispatcher.Invoke(() =>
                {
                    //移除
                    foreach (var p in _removeRows)
                    {
                        DataList.Remove(p);
                    }

                    //新增
                    foreach (var row in dataRows)
                    {
                        if (DataList.Where(w => w.pid == row.pid).FirstOrDefault() == null)
                        {
                            DataList.Add(row);
                        }
                    }

                });

            }
            catch
            {

            }

        }




        private void menu_process_exit_Click(object sender, RoutedEventArgs e)
        {

        }

        private void menu_process_add_proxy_Click(object sender, RoutedEventArgs e)
        {

        }

        private void menu_process_exclude_Click(object sender, RoutedEventArgs e)
        {
           
        }

        private void menu_process_freed_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
