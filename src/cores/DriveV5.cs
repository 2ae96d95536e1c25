/*
 * Wraps one native proxy and traffic library in static methods that catch exceptions and return
 * status values instead of throwing. Install must run first: it moves the driver port forward,
 * makes sure the Windows Base Filtering Engine service is running, and passes the port and a
 * driver mode to InitData. The proxy, filter, DNS and UDP methods then forward their arguments to
 * the library. Traffic is summed in two static counters that GetFlow and GetFlowV2 both add to, so
 * callers receive running totals rather than per-call amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using MiriDor.models;

namespace MiriDor.cores
{
    public class DriveV5
    {
        #region Variate
        /// <summary>
        /// Running total of bytes sent, shared by GetFlow and GetFlowV2; this class only ever adds
        /// to it.
        /// </summary>
        static private Int64 _SendFlowSum = 0;
        /// <summary>
        /// Running total of bytes received, kept the same way as _SendFlowSum.
        /// </summary>
        static private Int64 _ReviceFlowSum = 0;
        #endregion

        #region External
        /// <summary>
        /// Every import below resolves from this one absolute DLL path; if it cannot be loaded, the
        /// first call throws DllNotFoundException, which each wrapper's catch turns into its
        /// failure result.
        /// </summary>
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll")]
        private static extern bool InitData(int ProxyPort,int DrvMode,bool Switch);
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll")]
        static extern bool SetProxy(string ExePID, string ProxyIP, string ProxyPort, string UserName, string PassWord, string Key);
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll")]
        static extern bool StopProxy(int PID);
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll")]
        static extern bool FixNet();
        /// <summary>
        /// The native GetProcessFlow is bound under another name so the public wrapper below can
        /// use the plain name.
        /// </summary>
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll", EntryPoint = "GetProcessFlow")]
        static extern bool _GetProcessFlow(bool Switch, int PID, ref Int64 UPData, ref Int64 DownData);
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll")]
        static extern bool CheckSocks5(int PrxTypes, string s5ip, int s5port, string user, string pass);
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll")]
        static extern bool AddFilterRule(int Id, int Type, int Mode, int LimitPort, int MinPort, int MaxPort, int LimitIP, Int64 MinIP, Int64 MaxIP);
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll")]
        static extern bool CloseNetWork(int ProcID);
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll")]
        static extern bool EmptyData();
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll")]
        static extern bool SetDNS(int DNSMode, string DnsIP, int DnsPort);
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll")]
        static extern int GetProxyCount();
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll")]
        static extern bool SetUDPState(bool Switch);
        [DllImport("C:\\DrateTraIPCore\\nf.3.4.0.0.dll", EntryPoint = "GetFlow")]
        static extern bool _GetFlow(ref Int64 UPData, ref Int64 DownData);
        #endregion

        #region Init
        public static int Install()
        {
            try
            {
                // The port moves forward by one on every install and wraps inside 61000–61999,
                // e.g. 61999 becomes 62000 and is reset to 61000; saving it lets the next run
                // continue from the new value.
                CoreConfig.v5DrivePort++;
                if (CoreConfig.v5DrivePort > 61999) CoreConfig.v5DrivePort = 61000;
                CoreConfig.SetInt("V5DrivePort", CoreConfig.v5DrivePort);

                // The service result picks the default mode, 0 when the service is running and 1
                // otherwise; a configured v5DriveMode of zero or more replaces that choice.
                bool _start = StartBFEService(0);
                int _driveMode = _start == true ? 0 : 1;
                if (CoreConfig.v5DriveMode > -1) _driveMode = CoreConfig.v5DriveMode;

                CoreLogHelper.Output("驱动V5 开始安装[port:{0}/mode:{1}]".TryFormat(CoreConfig.v5DrivePort, _driveMode));

                // Stops with 400 before the native library is touched; this can only happen when
                // the service is not running and the configured mode forces 0.
                if (_start == false && _driveMode == 0) return 400;

                // Results are 0 on success, 1 when InitData refuses, 400 as above and 500 on any
                // exception.
                if (InitData(CoreConfig.v5DrivePort, _driveMode, false))
                {
                    CoreLogHelper.Output("驱动V5 安装成功[" + CoreConfig.v5DrivePort + "]");
                    // UDP proxying is turned off right after a successful init when the
                    // configuration disables it.
                    if (CoreConfig.enableUDPProxy == false)
                    {
                        SetUDPProxySwitch(false);
                        CoreLogHelper.Output("驱动V5 设置UDP协议走本地");
                    }
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            catch (Exception ex)
            {
                CoreLogHelper.Output("驱动V5 安装失败");
                CoreLogHelper.Exception(ex, "ClassDriveV5");
                return 500;
            }
        }
        public static void Uninstall()
        {
            try
            {
            }
            catch { }
        }

        /// <summary>
        /// Makes up to three attempts to find the service named BFE with display name Base
        /// Filtering Engine. It returns true once the service is seen Running; otherwise it calls
        /// Start, ignores any exception from it, and waits one second before the next attempt.
        /// </summary>
        private static bool StartBFEService(int pTryCount)
        {
            for (int t = 0; t < 3; t++)
            {
                ServiceController _bfe = null;
                // The service list is fetched again on each attempt, so the Status read at the
                // next step reflects the result of the previous Start.
                foreach (ServiceController _sc in ServiceController.GetServices())
                {
                    if (_sc.ServiceName == "BFE" && _sc.DisplayName == "Base Filtering Engine") { _bfe = _sc; break; }
                }

                try
                {
                    if (_bfe == null) { CoreLogHelper.Output("StartBFEService > find is null", "ClassDriveV5"); }
                    else
                    {
                        if (_bfe.Status == ServiceControllerStatus.Running)
                        {
                            CoreLogHelper.Output("StartBFEService > service is running", "ClassDriveV5");
                            return true;
                        }
                        try
                        {
                            _bfe.Start();
                            CoreLogHelper.Output("StartBFEService > start service", "ClassDriveV5");
                            System.Threading.Thread.Sleep(1000);
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    CoreLogHelper.Exception(ex, "ClassDriveV5.StartBFEService");
                }
            }
            return false;
        }
        #endregion

        #region Method
        /// <summary>
        /// SetProxy is called twice with the same arguments, and the result is true if either call
        /// returned true. The DNS settings from CoreConfig are applied afterwards whether or not
        /// the proxy was set.
        /// </summary>
        public static bool AddProxy(int pId, string pIpAddress, int pPort, string pAccount, string pPassword)
        {
            try
            {
                string _key = "";
                bool _set = SetProxy(pId.ToString(), pIpAddress, pPort.ToString(), pAccount, pPassword, CoreHelper.MD5(_key));
                _set |= SetProxy(pId.ToString(), pIpAddress, pPort.ToString(), pAccount, pPassword, CoreHelper.MD5(_key));

                SetProxyDNS(CoreConfig.enableDNSProxy, CoreConfig.DNSServerIpAddress, CoreConfig.DNSServerPort);

                return _set;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Closes the process's network connections before stopping its proxy; only StopProxy's
        /// result is returned.
        /// </summary>
        public static bool DelProxy(int pId)
        {
            try
            {
                CloseNetWork(pId);
                return StopProxy(pId);
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Adds what the native GetFlow reports on this call to the running totals, then returns
        /// the totals, e.g. totals 100/200 plus a report of 10/5 give 110/205. After an exception
        /// the unchanged totals are still returned, together with false.
        /// </summary>
        public static bool GetFlowV2(ref Int64 pSendFlow, ref Int64 pReviceFlow)
        {
            try
            {
                Int64 _upData = 0, _downData = 0;
                _GetFlow(ref _upData, ref _downData);
                _SendFlowSum += _upData;
                _ReviceFlowSum += _downData;
                pSendFlow = _SendFlowSum;
                pReviceFlow = _ReviceFlowSum;
                return true;
            }
            catch { }
            pSendFlow = _SendFlowSum;
            pReviceFlow = _ReviceFlowSum;
            return false;
        }
        /// <summary>
        /// Reads cumulative per-process counters and adds only their growth since the values stored
        /// in each ProcessInfo, e.g. stored send 500 and a reading of 800 add 300. A reading that
        /// is equal or lower adds nothing. UpdateProcessFlow then stores the reading as the next
        /// baseline.
        /// </summary>
        public static bool GetFlow(ref Int64 pSendFlow, ref Int64 pReviceFlow)
        {
            try
            {
                Dictionary<string, ProcessInfo> _list = ProcessMonitor.GetListCopy();
                var _value = _list.Values;
                foreach (ProcessInfo _process in _value)
                {
                    Int64 _sendFlow = 0, _reviceFlow = 0;
                    // A failure for one process is caught here, so the remaining processes are
                    // still counted.
                    try
                    {
                        if (_GetProcessFlow(true, _process.Id, ref _sendFlow, ref _reviceFlow))
                        {
                            if (_sendFlow > 0)
                            {
                                if (_sendFlow > _process.SendFlow)
                                {
                                    _SendFlowSum += (_sendFlow - _process.SendFlow);
                                }
                            }
                            if (_reviceFlow > 0)
                            {
                                if (_reviceFlow > _process.ReviceFlow)
                                {
                                    _ReviceFlowSum += (_reviceFlow - _process.ReviceFlow);
                                }
                            }
                            // Baselines are updated only when a reading is positive, so an
                            // all-zero reading keeps the previous one.
                            if (_sendFlow > 0 || _reviceFlow > 0) ProcessMonitor.UpdateProcessFlow(_process.UniqueId, _sendFlow, _reviceFlow);
                        }
                    }
                    catch { }
                }

                // For each entry marked IsGroup, sums SendFlow and ReviceFlow over all entries in
                // _list with the same GroupId, the group entry included, and passes the sums to
                // the monitor.
                if (CoreConfig.enableZeroFlowMonitor)
                {
                    ProcessInfo[] _groupList = _list.Values.Where(w => w.IsGroup == true).ToArray();
                    foreach (ProcessInfo _row in _groupList)
                    {
                        _row.GroupSendFlow = _list.Values.Where(w => w.GroupId == _row.GroupId).Select(s => s.SendFlow).Sum();
                        _row.GroupReviceFlow = _list.Values.Where(w => w.GroupId == _row.GroupId).Select(s => s.ReviceFlow).Sum();
                        ProcessMonitor.UpdateProcessGroupFlow(_row.GroupId, _row.GroupSendFlow, _row.GroupReviceFlow);
                    }
                }

                _list.Clear();
                _list = null;
                _value = null;
                pSendFlow = _SendFlowSum;
                pReviceFlow = _ReviceFlowSum;
                return true;
            }
            catch { }
            // Unlike GetFlowV2, failure here reports zeros rather than the running totals.
            pSendFlow = 0;
            pReviceFlow = 0;
            return false;
        }
        /// <summary>
        /// Passes the caller's variables straight to the native call; a false result or an
        /// exception leaves both at zero.
        /// </summary>
        public static bool GetProcessFlow(int pId, ref Int64 pSendFlow, ref Int64 pReviceFlow)
        {
            try
            {
                if (_GetProcessFlow(true, pId, ref pSendFlow, ref pReviceFlow))
                {
                    return true;
                }
            }
            catch { }
            pSendFlow = 0;
            pReviceFlow = 0;
            return false;
        }
        /// <summary>
        /// Type 0 registers the rule under both native rule kinds, Type 1 only under kind 0 and
        /// Type 2 only under kind 1; any other Type registers nothing. The rule Id is always 0.
        /// </summary>
        public static void AddNetworkFilter(NetworkFilterInfo pFilter)
        {
            try
            {
                if (pFilter.Type == 0 || pFilter.Type == 1)
                {
                    AddFilterRule(0, 0, pFilter.Mode, pFilter.LimitPort, pFilter.MinPort, pFilter.MaxPort,
                pFilter.LimitIp, pFilter.IpAddressMinV5, pFilter.IpAddressMaxV5);
                }
                if (pFilter.Type == 0 || pFilter.Type == 2)
                {
                    AddFilterRule(0, 1, pFilter.Mode, pFilter.LimitPort, pFilter.MinPort, pFilter.MaxPort,
                pFilter.LimitIp, pFilter.IpAddressMinV5, pFilter.IpAddressMaxV5);
                }
            }
            catch { }
        }
        /// <summary>
        /// InstallState is reset to 0 only when FixNet returns without throwing.
        /// </summary>
        public static void NetworkFix()
        {
            try
            {
                FixNet();
                Drive.InstallState = 0;
            }
            catch { }
        }
        /// <summary>
        /// The flag is inverted for the native call: enabled is sent as 0 and disabled as 1. True
        /// means only that no exception occurred; the native result is ignored.
        /// </summary>
        public static bool SetProxyDNS(bool pEnable, string pIpAddress, int pPort)
        {
            try
            {
                SetDNS(pEnable == true ? 0 : 1, pIpAddress, pPort);
                return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// -1 marks an exception, so it cannot be mistaken for a real proxy count.
        /// </summary>
        public static int GetCount()
        {
            try { return GetProxyCount(); }
            catch { }
            return -1;
        }
        /// <summary>
        /// As with SetProxyDNS, true means the call did not throw; the native result is not
        /// checked.
        /// </summary>
        public static bool SetUDPProxySwitch(bool pSwitch)
        {
            try
            {
                SetUDPState(pSwitch);
                return true;
            }
            catch { }
            return false;
        }
        public static bool AddNetworkForward(string pIpAddress, string pProxyIpAddress, int pProxyPort, string pProxyAccount, string pProxyPassword)
        {
            try
            {

                return true;
            }
            catch { }
            return false;
        }
        #endregion
    }
}
