/*
 * Keeps a lock-guarded map from allocation id to each in-service node's address, port and
 * credentials, and runs one background thread that probes them with CoreHelper.CheckSocks5.
 * Callers register, replace or drop entries with Add, Update and Delete, and the thread works on a
 * snapshot from Copy so probes never run under the lock. On a failed probe the thread moves onto
 * CoreRun.RunPage's dispatcher. There it drops the entry if NodeManage.GridList has no row for it,
 * or asks the page to switch that row's node. About every thousand passes it also prunes entries
 * whose rows are gone; StartRun starts the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MiriDor.models;

namespace MiriDor.cores
{
    /// <summary>
    /// 服务中节点网络检测
    /// </summary>
    public class CoreNodeNetworkCheck
    {
        #region 动态成员
        /// <summary>
        /// 数据集
        /// </summary>
        private static Dictionary<Int64, CoreNodeNetworkCheckData> DataList = new Dictionary<Int64, CoreNodeNetworkCheckData>();

        /// <summary>
        /// 运行状态
        /// </summary>
        private static bool RunState = false;

        /// <summary>
        /// 锁对象
        /// </summary>
        private static readonly object ListLock = new object();
        #endregion

        /// <summary>
        /// 加入队列
        /// </summary>
        /// <param name="pAllotId"></param>
        /// <param name="pIpAddress"></param>
        /// <param name="pPort"></param>
        /// <param name="pAccount"></param>
        /// <param name="pPassword"></param>
        public static void Add(Int64 pAllotId, String pIpAddress, Int32 pPort, String pAccount, String pPassword)
        {
            try
            {
                lock (ListLock)
                {
                    // Dictionary.Add throws on a duplicate id and the empty catch swallows it, so
                    // a second Add for the same id keeps the original entry. Update is the way to
                    // change it.
                    DataList.Add(pAllotId, new CoreNodeNetworkCheckData { AllotId = pAllotId, IpAddress = pIpAddress, Port = pPort, Account = pAccount, Password = pPassword });
                }
            }
            catch { }
        }

        /// <summary>
        /// 更新队列
        /// </summary>
        /// <param name="pAllotId"></param>
        /// <param name="pIpAddress"></param>
        /// <param name="pPort"></param>
        /// <param name="pAccount"></param>
        /// <param name="pPassword"></param>
        public static void Update(Int64 pAllotId, String pIpAddress, Int32 pPort, String pAccount, String pPassword)
        {
            try
            {
                lock (ListLock)
                {
                    // Ids that are not present are ignored, so Update never creates an entry.
                    if (DataList.ContainsKey(pAllotId))
                    {
                        // A new entry, so a check reading the old one never sees half an update.
                        DataList[pAllotId] = new CoreNodeNetworkCheckData { AllotId = pAllotId, IpAddress = pIpAddress, Port = pPort, Account = pAccount, Password = pPassword };
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 从队列移除
        /// </summary>
        /// <param name="pAllotId"></param>
        public static void Delete(Int64 pAllotId)
        {
            try
            {
                lock (ListLock)
                {
                    // Deleting an id that is absent does nothing.
                    if (DataList.ContainsKey(pAllotId))
                    {
                        DataList.Remove(pAllotId);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 复制集合
        /// </summary>
        /// <returns></returns>
        public static Dictionary<Int64, CoreNodeNetworkCheckData> Copy()
        {
            try
            {
                lock (ListLock)
                {
                    // Only the map is copied; the entry objects are the same instances held in
                    // DataList.
                    return new Dictionary<Int64, CoreNodeNetworkCheckData>(DataList);
                }
            }
            catch { return new Dictionary<Int64, CoreNodeNetworkCheckData>(); }
        }

        /// <summary>
        /// 启动节点网络检测运行
        /// </summary>
        public static void StartRun()
        {
            // RunThread never returns and nothing shown resets RunState, so later calls do not
            // start a second thread.
            if (RunState) return;
            RunState = true;
            // A background thread does not keep the process alive at exit.
            new Thread(RunThread) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 节点网络检测线程
        /// </summary>
        public static void RunThread()
        {
            // counter counts outer-loop passes, including passes where checking is disabled.
            int counter = 0;
            while (true)
            {
                try
                {
                    if (CoreConfig.enableNodeStateCheck)
                    {
                        var dataList = Copy();
                        foreach (var data in dataList.Values)
                        {
                            try
                            {
                                // Probes run one after another on this thread. The inner catch
                                // means a probe that throws is skipped and the remaining entries
                                // are still checked.
                                var checkState = CoreHelper.CheckSocks5(data.IpAddress, data.Port, data.Account, data.Password);
                                if (!checkState)
                                {
                                    // GridList and the page are touched only through the
                                    // dispatcher. Invoke blocks this thread until the UI work
                                    // completes.
                                    CoreRun.RunPage.Dispatcher.Invoke(() =>
                                    {
                                        var error = "";
                                        var nodeElement = NodeManage.GridList.Where(w => w.AllotId == data.AllotId).FirstOrDefault();
                                        // A failing entry with no matching grid row is stale and
                                        // is removed.
                                        if (nodeElement == null) Delete(data.AllotId);
                                        else
                                        {
                                            //尝试切换已失效的IP
                                            if (nodeElement.PingShow != "切换" && nodeElement.NodeIpAddress == data.IpAddress)
                                            {
                                                // Switches only when the row is not already showing
                                                // "切换" and still holds the IP that failed. A row
                                                // that has already moved to a new address is not
                                                // switched again because the old address failed.
                                                CoreRun.RunPage.switchNode(nodeElement, ref error, false);
                                                CoreLogHelper.Output($"检测到行[{nodeElement.RowIndex}]节点IP[{nodeElement.NodeIpAddressCover}]网络异常，执行切换", "NodeNetworkCheckThread.failed");
                                            }
                                        }
                                    });
                                }
                            }
                            catch { }
                            // With n entries a pass takes about n × 50 ms plus probe time,
                            // followed by the one-second sleep.
                            Thread.Sleep(50);
                        }

                        //输出当前行数
                        Console.WriteLine("CoreNodeNetworkCheck rows > " + dataList.Count);

                        //数据清理，每1000轮执行一次
                        if (counter >= 1000)
                        {
                            // counter starts at 0 and rises once per pass, so the first cleanup
                            // runs on the 1001st pass if checking is enabled then. After the
                            // reset, the next cleanup comes 1000 passes later.
                            counter = 0;
                            // Takes a fresh snapshot, because entries may have been added or
                            // removed during the probe pass.
                            Dictionary<Int64, CoreNodeNetworkCheckData> netList = Copy();
                            CoreRun.RunPage.Dispatcher.Invoke(() =>
                            {
                                // An empty grid means no node is in service, so every entry is
                                // dropped at once.
                                if (NodeManage.GridList.Count == 0)
                                {
                                    lock (ListLock)
                                    {
                                        DataList.Clear();
                                    }
                                }
                                else
                                {
                                    // Otherwise each snapshot entry with no row is removed; Delete
                                    // takes the lock itself.
                                    foreach (var data in netList.Values)
                                    {
                                        var nodeElement = NodeManage.GridList.Where(w => w.AllotId == data.AllotId).FirstOrDefault();
                                        if (nodeElement == null)
                                            Delete(data.AllotId);
                                    }
                                }
                            });
                            CoreLogHelper.Output("rows > " + DataList.Count, "NodeNetworkCheckThread.count");
                        }
                    }
                }
                catch { }
                counter++;
                // Sleeps one second after every pass, including passes where checking is off or
                // the pass threw.
                Thread.Sleep(1000);
            }
        }
    }
}
