/*
 * Holds the licensed proxy nodes (DataList, filled in order by the run page after GetNodes) and
 * the rows of the run page grid (GridList, one row per proxied process group with its node).
 * FindUse hands out a free node as a new grid row and counts it as used at once, and the row's
 * Ping shows its latency when a ping of it completes;
 * UpdateNodeAllotCount recounts a node from the rows that still use it, so that each node's
 * AllotCount always equals the number of grid rows on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using MiriDor.models;

namespace MiriDor.cores
{
    public static class NodeManage
    {
        #region Variate
        /// <summary>
        /// 授权节点列表（按拉取顺序）
        /// </summary>
        public static List<NodeInfo> DataList = new List<NodeInfo>();

        /// <summary>
        /// 运行列表，每行一个进程组及其节点（在UI线程修改）
        /// </summary>
        public static ObservableCollection<GridNodeInfo> GridList = new ObservableCollection<GridNodeInfo>();

        /// <summary>
        /// DataList锁
        /// </summary>
        private static readonly object _dataLock = new object();

        /// <summary>
        /// 上次分配的节点在DataList中的位置，-1为尚未分配
        /// </summary>
        private static int _lastIndex = -1;
        #endregion

        #region Method
        /// <summary>
        /// 分配一个空闲节点（AllotCount为0），取上次分配之后的下一个（循环）；无空闲返回null
        /// </summary>
        public static GridNodeInfo FindUse(bool pFromFirst)
        {
            lock (_dataLock)
            {
                int _count = DataList.Count;
                if (_count == 0) return null;

                int _index = -1;
                int _start = (pFromFirst || _lastIndex < 0) ? 0 : (_lastIndex + 1) % _count;
                for (int n = 0; n < _count; n++)
                {
                    int i = (_start + n) % _count;
                    if (DataList[i] != null && DataList[i].AllotCount == 0) { _index = i; break; }
                }
                if (_index < 0) return null;

                _lastIndex = _index;
                NodeInfo _node = DataList[_index];
                _node.AllotCount++;
                _node.RunState = true;

                GridNodeInfo _row = new GridNodeInfo
                {
                    AllotId = _node.AllotId,
                    RowIndex = _node.RowIndex,
                    RegionName = _node.RegionName,
                    RegionNumber = _node.RegionNumber,
                    NodeNumber = _node.NodeNumber,
                    NodeIpAddress = _node.NodeIpAddress,
                    NodeIpAddressCover = _node.NodeIpAddressCover,
                    NodeSocks5Port = _node.NodeSocks5Port,
                    NodeHttpPort = _node.NodeHttpPort,
                    NodeAccount = _node.NodeAccount,
                    NodePassword = _node.NodePassword,
                    PingShow = "-",
                    PingHistory = new List<int>(),
                    TotalFlow = "0B",
                    LastSwitchTime = DateTime.MinValue
                };
                _row.Ping.PingCompleted += PingCompleted;
                return _row;
            }
        }

        /// <summary>
        /// 节点行Ping完成（UserState为该行）：延迟写入LastPing与PingShow，在UI线程刷新该行
        /// </summary>
        private static void PingCompleted(object sender, PingCompletedEventArgs e)
        {
            GridNodeInfo _row = (GridNodeInfo)e.UserState;
            if (e.Error == null && !e.Cancelled && e.Reply.Status == IPStatus.Success)
            {
                _row.LastPing = (int)e.Reply.RoundtripTime;
                _row.PingShow = _row.LastPing + "ms";
            }
            else
            {
                _row.PingShow = "超时";
            }
            CoreRun.RunPage.Dispatcher.Invoke(new Action(_row.SetPropertyChanged));
        }

        /// <summary>
        /// 按GridList中使用该节点的行数重算节点分配计数
        /// </summary>
        public static void UpdateNodeAllotCount(long pAllotId)
        {
            int _rows = GridList.ToList().Count(w => w != null && w.AllotId == pAllotId);
            lock (_dataLock)
            {
                foreach (NodeInfo _node in DataList)
                {
                    if (_node == null || _node.AllotId != pAllotId) continue;
                    _node.AllotCount = _rows;
                    _node.RunState = _rows > 0;
                }
            }
        }
        #endregion
    }
}
