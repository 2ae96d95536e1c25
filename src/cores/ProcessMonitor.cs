/*
 * Watches the running processes and proxies the ones the process rules name. A background thread
 * lists every process once a second (WMI Win32_Process: id, parent id, name, creation time; the
 * "enumeration" monitor, the only one there is). Processes already running when the nodes become
 * ready are left alone; each later process is decided once by MatchRule and, when proxied, either
 * starts a new group on a free node (a new grid row) or joins its parent's group. In the global
 * proxy mode (CoreConfig.ProxyMode "global") MatchGlobalRule decides instead, from
 * CoreConfig.globalProxyProcessNameList, and all those processes share one group. When every
 * process of a group has exited, its row is removed and its node counted free again.
 *
 * The rule decisions (MatchRule, MatchGlobalRule) and the group and flow bookkeeping (AddProcess,
 * RemoveProcess, the Update/Get methods) use only plain arguments and the private list, so they run
 * without a window; everything that touches CoreRun, the dispatcher, the driver or the log is in
 * the thread loop and the Apply methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using MiriDor.models;

namespace MiriDor.cores
{
    /// <summary>
    /// 进程规则匹配结果
    /// </summary>
    public enum ProcessRule
    {
        None = 0,       //未匹配
        Proxy = 1,      //代理
        Release = 2,    //释放 f::
        Exclude = 3     //排除 jump:: 或排除列表
    }

    /// <summary>
    /// AddProcess的处理结果
    /// </summary>
    public enum ProcessAddResult
    {
        Ignored = 0,        //不处理
        NewGroup = 1,       //新建进程组（需加入GridList并代理）
        Joined = 2,         //加入父进程组（需代理）
        Released = 3,       //加入父进程组但释放（需取消代理）
        LimitReached = 4,   //窗口数量已达上限
        NoNode = 5          //无可用节点
    }

    /// <summary>
    /// RemoveProcess的处理结果
    /// </summary>
    public class ProcessRemoveResult
    {
        // 退出的进程
        public ProcessInfo Process;

        // 进程组ID
        public int GroupId;

        // 进程组节点行
        public GridNodeInfo Row;

        // 进程组是否已全部退出（需移除行并重算节点计数）
        public bool GroupEnded;

        // 进程组剩余运行进程数量
        public int RemainingCount;

        // 从列表中移除的进程（组结束时为整个组）
        public List<ProcessInfo> Removed = new List<ProcessInfo>();
    }

    public static class ProcessMonitor
    {
        #region Variate
        /// <summary>
        /// 已代理的进程，键为ProcessInfo.UniqueId
        /// </summary>
        private static Dictionary<string, ProcessInfo> _list = new Dictionary<string, ProcessInfo>();

        private static readonly object _listLock = new object();

        /// <summary>
        /// 进程组ID种子
        /// </summary>
        private static int _groupIdSeed = 0;

        /// <summary>
        /// 全局代理模式的进程组ID，0为尚无
        /// </summary>
        private static int _globalGroupId = 0;

        /// <summary>
        /// 已判断过的进程UniqueId（仅监控线程使用）
        /// </summary>
        private static HashSet<string> _seen = new HashSet<string>();

        /// <summary>
        /// 节点就绪时已在运行的进程是否已记录
        /// </summary>
        private static bool _baselineTaken = false;

        private static Thread _thread = null;
        private static readonly object _startLock = new object();
        #endregion

        #region Start
        /// <summary>
        /// 启动进程监控线程（仅第一次调用有效）
        /// </summary>
        public static void Start()
        {
            lock (_startLock)
            {
                if (_thread != null) return;
                if (CoreConfig.processMonitorMode != "enumeration")
                {
                    CoreLogHelper.Output("进程监控模式[{0}]不可用，使用enumeration".TryFormat(CoreConfig.processMonitorMode), "ProcessMonitor");
                }
                _thread = new Thread(MonitorThread);
                _thread.IsBackground = true;
                _thread.Name = "ProcessMonitor";
                _thread.Start();
            }
        }

        private static void MonitorThread()
        {
            while (true)
            {
                try
                {
                    Poll();
                }
                catch (Exception ex)
                {
                    CoreLogHelper.Exception(ex, "ProcessMonitor.Poll");
                }
                Thread.Sleep(1000);
            }
        }
        #endregion

        #region Rule
        /// <summary>
        /// 判断进程名对应的规则：jump::name 或排除列表 = Exclude，f::name = Release，name = Proxy，否则None。
        /// 不区分大小写，".exe"后缀可有可无。
        /// </summary>
        public static ProcessRule MatchRule(string pProcessName, IList<string> pRules, IList<string> pExcludeList, bool pEnableExclude)
        {
            string _name = NormalizeName(pProcessName);
            if (_name == "") return ProcessRule.None;

            if (pEnableExclude && pExcludeList != null)
            {
                foreach (string _item in pExcludeList)
                {
                    if (_item == null) continue;
                    if (NormalizeName(_item.Split(',')[0]) == _name) return ProcessRule.Exclude;
                }
            }

            bool _proxy = false, _release = false;
            if (pRules != null)
            {
                foreach (string _rule in pRules)
                {
                    if (_rule == null) continue;
                    string _value = _rule.Trim();
                    int _sep = _value.IndexOf("::", StringComparison.Ordinal);
                    if (_sep < 0)
                    {
                        if (NormalizeName(_value) == _name) _proxy = true;
                        continue;
                    }
                    string _prefix = _value.Substring(0, _sep).Trim().ToLowerInvariant();
                    if (NormalizeName(_value.Substring(_sep + 2)) != _name) continue;
                    if (_prefix == "jump") return ProcessRule.Exclude;
                    if (_prefix == "f") _release = true;
                }
            }
            if (_release) return ProcessRule.Release;
            if (_proxy) return ProcessRule.Proxy;
            return ProcessRule.None;
        }

        /// <summary>
        /// 全局代理模式的规则：pNameList（CoreConfig.globalProxyProcessNameList）中的"*"为所有进程，否则为逗号分隔的
        /// 进程名，列出的进程按Proxy处理，排除列表仍然有效。
        /// </summary>
        public static ProcessRule MatchGlobalRule(string pProcessName, string pNameList, IList<string> pExcludeList, bool pEnableExclude)
        {
            List<string> _names = CoreHelper.ProcessRuleParse(pNameList).Select(s => s == "*" ? pProcessName : s).ToList();
            return MatchRule(pProcessName, _names, pExcludeList, pEnableExclude);
        }

        /// <summary>
        /// 进程名统一：去空白，小写，去掉".exe"
        /// </summary>
        private static string NormalizeName(string pName)
        {
            if (pName == null) return "";
            string _name = pName.Trim().ToLowerInvariant();
            if (_name.EndsWith(".exe")) _name = _name.Substring(0, _name.Length - 4);
            return _name;
        }

        /// <summary>
        /// 唯一ID：进程ID_创建时间
        /// </summary>
        public static string MakeUniqueId(int pId, long pCreateTime)
        {
            return pId + "_" + pCreateTime;
        }
        #endregion

        #region Bookkeeping
        /// <summary>
        /// 记录一个新进程。pProcess需已填好Id、Name、ParentId、CreateTime、UniqueId（ParentCreateTime可选）。
        /// 父进程为已记录的进程（同ID且创建时间不晚于它）时加入父进程组；Proxy规则且无父进程组时，
        /// 在组数小于pWindowLimit时用pFindNode分配节点新建进程组；pGlobal（全局代理模式）时无父进程组的Proxy进程
        /// 加入唯一的全局进程组，全局进程组不存在时才新建。返回调用方需要做的处理。
        /// </summary>
        public static ProcessAddResult AddProcess(ProcessInfo pProcess, ProcessRule pRule, bool pProxyChild, int pWindowLimit, Func<GridNodeInfo> pFindNode, bool pGlobal = false)
        {
            if (pProcess == null || pRule == ProcessRule.Exclude) return ProcessAddResult.Ignored;
            if (string.IsNullOrEmpty(pProcess.UniqueId)) pProcess.UniqueId = MakeUniqueId(pProcess.Id, pProcess.CreateTime);

            lock (_listLock)
            {
                if (_list.ContainsKey(pProcess.UniqueId)) return ProcessAddResult.Ignored;

                ProcessInfo _parent = FindParent(pProcess);
                ProcessInfo _head = _parent == null ? null : FindHead(_parent.GroupId);
                if (_head == null && pGlobal && pRule == ProcessRule.Proxy) _head = FindHead(_globalGroupId);

                if (_head != null)
                {
                    // Joins the parent's group: as released, as a proxied rule process, or as a
                    // child of a proxied process.
                    if (pRule == ProcessRule.None && !pProxyChild) return ProcessAddResult.Ignored;

                    pProcess.GroupId = _head.GroupId;
                    pProcess.GroupInfo = _head;
                    pProcess.NodeInfo = _head.NodeInfo;
                    pProcess.NodeId = _head.NodeInfo != null ? _head.NodeInfo.AllotId : _head.NodeId;
                    pProcess.NodeRowIndex = _head.NodeRowIndex;
                    pProcess.ParentUniqueId = _parent?.UniqueId;
                    pProcess.ParentName = _parent?.Name;
                    pProcess.ParentCreateTime = _parent?.CreateTime ?? 0;
                    pProcess.IsGroup = false;
                    pProcess.IsChild = true;
                    pProcess.IsFreed = pRule == ProcessRule.Release;
                    pProcess.IsStart = !pProcess.IsFreed;
                    pProcess.RunState = true;
                    pProcess.IsExit = false;
                    _list.Add(pProcess.UniqueId, pProcess);

                    if (_head.NodeInfo != null) _head.NodeInfo.ProcessCount = CountRunning(_head.GroupId);
                    return pProcess.IsFreed ? ProcessAddResult.Released : ProcessAddResult.Joined;
                }

                if (pRule != ProcessRule.Proxy) return ProcessAddResult.Ignored;

                if (CountGroups() >= pWindowLimit) return ProcessAddResult.LimitReached;

                GridNodeInfo _row = pFindNode == null ? null : pFindNode();
                if (_row == null) return ProcessAddResult.NoNode;

                _groupIdSeed++;
                pProcess.GroupId = _groupIdSeed;
                if (pGlobal) _globalGroupId = _groupIdSeed;
                pProcess.GroupInfo = pProcess;
                pProcess.NodeInfo = _row;
                pProcess.NodeId = _row.AllotId;
                pProcess.NodeRowIndex = _row.RowIndex;
                pProcess.IsGroup = true;
                pProcess.IsChild = false;
                pProcess.IsFreed = false;
                pProcess.IsStart = true;
                pProcess.RunState = true;
                pProcess.IsExit = false;
                _list.Add(pProcess.UniqueId, pProcess);

                _row.ProcessGroupId = pProcess.GroupId;
                _row.ProcessName = pProcess.Name;
                _row.ProcessCount = 1;
                return ProcessAddResult.NewGroup;
            }
        }

        /// <summary>
        /// 记录进程退出。非组主进程直接移除；组主进程保留（RunState=false）直到组内进程全部退出，
        /// 此时整个组被移除并返回GroupEnded。未记录的进程返回null。
        /// </summary>
        public static ProcessRemoveResult RemoveProcess(string pUniqueId)
        {
            if (pUniqueId == null) return null;
            lock (_listLock)
            {
                if (!_list.TryGetValue(pUniqueId, out ProcessInfo _process)) return null;

                _process.IsExit = true;
                _process.RunState = false;

                ProcessRemoveResult _result = new ProcessRemoveResult
                {
                    Process = _process,
                    GroupId = _process.GroupId,
                    Row = _process.NodeInfo
                };
                if (!_process.IsGroup)
                {
                    _list.Remove(pUniqueId);
                    _result.Removed.Add(_process);
                }

                _result.RemainingCount = CountRunning(_process.GroupId);
                if (_result.RemainingCount == 0)
                {
                    List<ProcessInfo> _group = _list.Values.Where(w => w.GroupId == _process.GroupId).ToList();
                    foreach (ProcessInfo _item in _group)
                    {
                        _list.Remove(_item.UniqueId);
                        _result.Removed.Add(_item);
                    }
                    _result.GroupEnded = true;
                }
                else if (_result.Row != null)
                {
                    _result.Row.ProcessCount = _result.RemainingCount;
                }
                return _result;
            }
        }

        /// <summary>
        /// 当前进程组数量
        /// </summary>
        public static int GetGroupCount()
        {
            lock (_listLock)
            {
                return CountGroups();
            }
        }

        /// <summary>
        /// 清空所有记录（组ID种子不重置）
        /// </summary>
        public static void Clear()
        {
            lock (_listLock)
            {
                _list.Clear();
            }
        }

        private static ProcessInfo FindParent(ProcessInfo pProcess)
        {
            if (pProcess.ParentId <= 0 || pProcess.ParentId == pProcess.Id) return null;
            ProcessInfo _parent = null;
            foreach (ProcessInfo _item in _list.Values)
            {
                if (_item.Id != pProcess.ParentId) continue;
                // A parent cannot start after its child; this skips a reused process id.
                if (pProcess.CreateTime > 0 && _item.CreateTime > pProcess.CreateTime) continue;
                if (_parent == null || _item.CreateTime > _parent.CreateTime) _parent = _item;
            }
            return _parent;
        }

        private static ProcessInfo FindHead(int pGroupId)
        {
            return _list.Values.FirstOrDefault(w => w.IsGroup && w.GroupId == pGroupId);
        }

        private static int CountGroups()
        {
            return _list.Values.Count(w => w.IsGroup);
        }

        private static int CountRunning(int pGroupId)
        {
            return _list.Values.Count(w => w.GroupId == pGroupId && !w.IsExit);
        }
        #endregion

        #region Flow
        /// <summary>
        /// 进程列表副本（新字典，值为同一批ProcessInfo）
        /// </summary>
        public static Dictionary<string, ProcessInfo> GetListCopy()
        {
            lock (_listLock)
            {
                return new Dictionary<string, ProcessInfo>(_list);
            }
        }

        /// <summary>
        /// 更新进程流量（累计值）
        /// </summary>
        public static void UpdateProcessFlow(string pUniqueId, long pSendFlow, long pReviceFlow)
        {
            lock (_listLock)
            {
                if (pUniqueId != null && _list.TryGetValue(pUniqueId, out ProcessInfo _process))
                {
                    _process.SendFlow = pSendFlow;
                    _process.ReviceFlow = pReviceFlow;
                }
            }
        }

        /// <summary>
        /// 更新进程组流量（累计值），流量无变化时GrouFlowZeroTime加1，否则清零
        /// </summary>
        public static void UpdateProcessGroupFlow(int pGroupId, long pSendFlow, long pReviceFlow)
        {
            lock (_listLock)
            {
                ProcessInfo _head = FindHead(pGroupId);
                if (_head == null) return;
                if (pSendFlow == _head.GroupLastSendFlow && pReviceFlow == _head.GroupLastReviceFlow)
                {
                    _head.GrouFlowZeroTime++;
                }
                else
                {
                    _head.GrouFlowZeroTime = 0;
                    _head.GroupLastSendFlow = pSendFlow;
                    _head.GroupLastReviceFlow = pReviceFlow;
                }
                _head.GroupSendFlow = pSendFlow;
                _head.GroupReviceFlow = pReviceFlow;
            }
        }

        /// <summary>
        /// 节点行流量：节点行索引为pRowIndex的所有进程的流量之和
        /// </summary>
        public static bool GetNodeFlow(int pRowIndex, ref long pSendFlow, ref long pReviceFlow)
        {
            long _send = 0, _revice = 0;
            bool _found = false;
            lock (_listLock)
            {
                foreach (ProcessInfo _process in _list.Values)
                {
                    if (RowIndexOf(_process) != pRowIndex) continue;
                    _send += _process.SendFlow;
                    _revice += _process.ReviceFlow;
                    _found = true;
                }
            }
            pSendFlow = _send;
            pReviceFlow = _revice;
            return _found;
        }

        /// <summary>
        /// 节点行上的进程（含已退出但仍保留的组主进程），按启动顺序
        /// </summary>
        public static List<ProcessInfo> GetNodeProcess(int pRowIndex)
        {
            lock (_listLock)
            {
                return _list.Values.Where(w => RowIndexOf(w) == pRowIndex).OrderBy(o => o.CreateTime).ToList();
            }
        }

        /// <summary>
        /// 进程组内运行中的进程
        /// </summary>
        public static List<ProcessInfo> GetGroupProcesss(int pGroupId)
        {
            lock (_listLock)
            {
                return _list.Values.Where(w => w.GroupId == pGroupId && !w.IsExit).OrderBy(o => o.CreateTime).ToList();
            }
        }

        private static int RowIndexOf(ProcessInfo pProcess)
        {
            return pProcess.NodeInfo != null ? pProcess.NodeInfo.RowIndex : pProcess.NodeRowIndex;
        }

        /// <summary>
        /// 刷新当前代理的进程组数量
        /// </summary>
        public static void RefreshProxyNodeCount()
        {
            CoreGlobal.CurrentProxyNodeCount = GetGroupCount();
        }
        #endregion

        #region Proxy / Exit
        /// <summary>
        /// 进程组切换节点后重新设置代理（已释放的进程与暂停代理的行除外）
        /// </summary>
        public static void UpdateGroupProxy(int pGroupId, string pIpAddress, int pSocks5Port, string pAccount, string pPassword)
        {
            foreach (ProcessInfo _process in GetGroupProcesss(pGroupId))
            {
                if (_process.NodeInfo != null) _process.NodeId = _process.NodeInfo.AllotId;
                if (_process.IsFreed || (_process.NodeInfo != null && _process.NodeInfo.SetTempNotProxy)) continue;
                try
                {
                    Drive.AddProxy(_process.Id, pIpAddress, pSocks5Port, pAccount, pPassword);
                }
                catch { }
            }
        }

        /// <summary>
        /// 结束所有已代理的进程
        /// </summary>
        public static void ExitAllProcess()
        {
            List<int> _groups;
            lock (_listLock)
            {
                _groups = _list.Values.Where(w => w.IsGroup).Select(s => s.GroupId).ToList();
            }
            foreach (int _groupId in _groups)
            {
                ExitProcessForGroup(_groupId, true);
            }
        }

        /// <summary>
        /// 结束进程组：pForce为true时直接结束，否则先关闭主窗口，稍后仍在运行再结束（后台执行）
        /// </summary>
        public static void ExitProcessForGroup(int pGroupId, bool pForce)
        {
            List<ProcessInfo> _procs = GetGroupProcesss(pGroupId);
            if (_procs.Count == 0) return;
            if (pForce)
            {
                foreach (ProcessInfo _process in _procs) KillProcess(_process);
                return;
            }
            Thread _thread = new Thread(() =>
            {
                foreach (ProcessInfo _process in _procs)
                {
                    try
                    {
                        Process _current = GetProcess(_process);
                        if (_current != null && !_current.HasExited) _current.CloseMainWindow();
                    }
                    catch { }
                }
                Thread.Sleep(3000);
                foreach (ProcessInfo _process in _procs) KillProcess(_process);
            });
            _thread.IsBackground = true;
            _thread.Start();
        }

        private static void KillProcess(ProcessInfo pProcess)
        {
            try
            {
                Process _current = GetProcess(pProcess);
                if (_current != null && !_current.HasExited) _current.Kill();
            }
            catch { }
        }

        /// <summary>
        /// 进程对象：优先使用Current，否则按ID获取并核对创建时间
        /// </summary>
        private static Process GetProcess(ProcessInfo pProcess)
        {
            if (pProcess.Current != null) return pProcess.Current;
            try
            {
                Process _process = Process.GetProcessById(pProcess.Id);
                // The id may have been reused: the start time must match the recorded one (WMI keeps
                // microseconds, so allow a small difference).
                if (pProcess.CreateTime > 0 && Math.Abs(_process.StartTime.Ticks - pProcess.CreateTime) > TimeSpan.TicksPerSecond) return null;
                return _process;
            }
            catch { }
            return null;
        }
        #endregion

        #region Monitor
        /// <summary>
        /// 进程快照
        /// </summary>
        private class ProcessSnapshot
        {
            public int Id;
            public int ParentId;
            public string Name;
            public long CreateTime;
            public string UniqueId;
        }

        /// <summary>
        /// 一轮监控：处理退出的进程，节点就绪后判断新进程
        /// </summary>
        private static void Poll()
        {
            Dictionary<string, ProcessSnapshot> _snapshot = QueryProcesses();
            if (_snapshot == null) return;

            // Exits first, so a reused process id is released before a new process takes it.
            List<string> _tracked;
            lock (_listLock)
            {
                _tracked = _list.Keys.ToList();
            }
            foreach (string _uniqueId in _tracked)
            {
                if (_snapshot.ContainsKey(_uniqueId)) continue;
                ProcessRemoveResult _removed = RemoveProcess(_uniqueId);
                if (_removed != null) ApplyRemove(_removed);
            }

            _seen.RemoveWhere(w => !_snapshot.ContainsKey(w));

            if (!CoreGlobal.Ready) return;

            if (!_baselineTaken)
            {
                // Processes already running when the nodes became ready are not proxied.
                foreach (string _uniqueId in _snapshot.Keys) _seen.Add(_uniqueId);
                _baselineTaken = true;
                return;
            }

            List<ProcessSnapshot> _news = _snapshot.Values.Where(w => !_seen.Contains(w.UniqueId)).OrderBy(o => o.CreateTime).ToList();
            if (_news.Count == 0) return;

            List<string> _rules = CopyList(CoreRun.ProcessRuleList);
            List<string> _excludes = CopyList(CoreConfig.ProcessExcludeList);
            bool _enableExclude = CoreConfig.enableProcessExclude;
            bool _global = CoreConfig.ProxyMode == "global";
            string _globalNames = CoreConfig.globalProxyProcessNameList;

            foreach (ProcessSnapshot _item in _news)
            {
                _seen.Add(_item.UniqueId);
                try
                {
                    ProcessRule _rule = _global ? MatchGlobalRule(_item.Name, _globalNames, _excludes, _enableExclude) : MatchRule(_item.Name, _rules, _excludes, _enableExclude);
                    if (_rule == ProcessRule.Exclude) continue;

                    ProcessInfo _process = new ProcessInfo
                    {
                        Id = _item.Id,
                        Name = _item.Name,
                        ParentId = _item.ParentId,
                        CreateTime = _item.CreateTime,
                        UniqueId = _item.UniqueId
                    };
                    if (_rule == ProcessRule.None && !HasTrackedParent(_process)) continue;
                    try
                    {
                        _process.Current = Process.GetProcessById(_item.Id);
                    }
                    catch
                    {
                        // Already gone.
                        continue;
                    }

                    ProcessAddResult _result = AddProcess(_process, _rule, CoreConfig.enableProxyChildProcess, CoreConfig.userWindowLimit,
                        () => NodeManage.FindUse(CoreConfig.nodeProxyModeFirst), _global);
                    ApplyAdd(_process, _result);
                }
                catch (Exception ex)
                {
                    CoreLogHelper.Exception(ex, "ProcessMonitor.Add");
                }
            }
        }

        private static bool HasTrackedParent(ProcessInfo pProcess)
        {
            lock (_listLock)
            {
                return FindParent(pProcess) != null;
            }
        }

        private static List<string> CopyList(List<string> pList)
        {
            try
            {
                if (pList != null) return pList.ToList();
            }
            catch { }
            return new List<string>();
        }

        /// <summary>
        /// 执行AddProcess结果的界面与驱动处理
        /// </summary>
        private static void ApplyAdd(ProcessInfo pProcess, ProcessAddResult pResult)
        {
            switch (pResult)
            {
                case ProcessAddResult.NewGroup:
                    {
                        GridNodeInfo _row = pProcess.NodeInfo;
                        try
                        {
                            CoreRun.RunPage.Dispatcher.Invoke(new Action(() =>
                            {
                                NodeManage.GridList.Add(_row);
                            }));
                        }
                        catch (Exception ex)
                        {
                            // The row could not be shown: give the node back and forget the group.
                            CoreLogHelper.Exception(ex, "ProcessMonitor.NewGroup");
                            RemoveProcess(pProcess.UniqueId);
                            try { NodeManage.UpdateNodeAllotCount(_row.AllotId); } catch { }
                            return;
                        }
                        foreach (ProcessInfo _item in GetGroupProcesss(pProcess.GroupId))
                        {
                            if (!_item.IsFreed) Drive.AddProxy(_item.Id, _row.NodeIpAddress, _row.NodeSocks5Port, _row.NodeAccount, _row.NodePassword);
                        }
                        _row.StartNetworkCheck();
                        RefreshProxyNodeCount();
                        CoreRun.RunPage.HidePanelReady();
                        if (CoreConfig.userEmpowerItem == "simulator") pProcess.GetSimulatorWindow();
                        else pProcess.GetWindowTitle();
                        if (CoreConfig.enableNodePing) _row.Ping.SendAsync(_row.NodeIpAddress, 1000, _row);
                        CoreLogHelper.Output("代理进程[{0}:{1}]组[{2}]节点[{3}]".TryFormat(pProcess.Name, pProcess.Id, pProcess.GroupId, _row.NodeIpAddressCover), "ProcessMonitor");
                        break;
                    }
                case ProcessAddResult.Joined:
                    {
                        GridNodeInfo _row = pProcess.NodeInfo;
                        if (_row != null)
                        {
                            // A paused row keeps its processes on the local network.
                            if (!_row.SetTempNotProxy) Drive.AddProxy(pProcess.Id, _row.NodeIpAddress, _row.NodeSocks5Port, _row.NodeAccount, _row.NodePassword);
                            _row.SetPropertyChanged("ProcessCount");
                        }
                        break;
                    }
                case ProcessAddResult.Released:
                    {
                        Drive.DelProxy(pProcess.Id);
                        if (pProcess.NodeInfo != null) pProcess.NodeInfo.SetPropertyChanged("ProcessCount");
                        break;
                    }
                case ProcessAddResult.LimitReached:
                    CoreLogHelper.Output("进程[{0}:{1}]未代理，窗口数量已达上限[{2}]".TryFormat(pProcess.Name, pProcess.Id, CoreConfig.userWindowLimit), "ProcessMonitor");
                    break;
                case ProcessAddResult.NoNode:
                    CoreLogHelper.Output("进程[{0}:{1}]未代理，无可用节点".TryFormat(pProcess.Name, pProcess.Id), "ProcessMonitor");
                    break;
            }
        }

        /// <summary>
        /// 执行RemoveProcess结果的界面与驱动处理
        /// </summary>
        private static void ApplyRemove(ProcessRemoveResult pResult)
        {
            foreach (ProcessInfo _item in pResult.Removed)
            {
                try { Drive.DelProxy(_item.Id); } catch { }
            }
            GridNodeInfo _row = pResult.Row;
            if (_row == null) return;
            if (!pResult.GroupEnded)
            {
                _row.SetPropertyChanged("ProcessCount");
                return;
            }

            try
            {
                CoreRun.RunPage.Dispatcher.Invoke(new Action(() =>
                {
                    if (NodeManage.GridList.Contains(_row)) NodeManage.GridList.Remove(_row);
                    NodeManage.UpdateNodeAllotCount(_row.AllotId);
                }));
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "ProcessMonitor.GroupEnded");
            }
            _row.StopNetworkCheck();
            RefreshProxyNodeCount();
            CoreLogHelper.Output("进程组[{0}]已全部退出".TryFormat(pResult.GroupId), "ProcessMonitor");
        }

        /// <summary>
        /// 枚举所有进程（WMI），键为UniqueId；失败返回null
        /// </summary>
        private static Dictionary<string, ProcessSnapshot> QueryProcesses()
        {
            try
            {
                Dictionary<string, ProcessSnapshot> _result = new Dictionary<string, ProcessSnapshot>();
                using (ManagementObjectSearcher _searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, Name, CreationDate FROM Win32_Process"))
                using (ManagementObjectCollection _rows = _searcher.Get())
                {
                    foreach (ManagementBaseObject _row in _rows)
                    {
                        using (_row)
                        {
                            try
                            {
                                int _id = Convert.ToInt32(_row["ProcessId"]);
                                if (_id <= 4) continue;
                                long _createTime = 0;
                                string _date = _row["CreationDate"] as string;
                                if (!string.IsNullOrEmpty(_date)) _createTime = ManagementDateTimeConverter.ToDateTime(_date).Ticks;
                                ProcessSnapshot _item = new ProcessSnapshot
                                {
                                    Id = _id,
                                    ParentId = Convert.ToInt32(_row["ParentProcessId"]),
                                    Name = (_row["Name"] as string) ?? "",
                                    CreateTime = _createTime,
                                    UniqueId = MakeUniqueId(_id, _createTime)
                                };
                                _result[_item.UniqueId] = _item;
                            }
                            catch { }
                        }
                    }
                }
                return _result;
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "ProcessMonitor.QueryProcesses");
                return null;
            }
        }
        #endregion
    }
}
