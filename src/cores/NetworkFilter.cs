/*
 * Turns text filter conditions into NetworkFilterInfo rules and passes each rule to
 * Drive.AddNetworkFilter, while also collecting host-name mappings to write into the Windows hosts
 * file. Enable first adds one rule per local IPv4 address covering its a.b.c.0–a.b.c.255 range, or
 * three fallback conditions when no address is found, and then loads conditions from
 * NetworkFilter.dat. ParseData takes conditions as newline-separated text and then calls
 * LocalHostsSet, which writes the collected mappings. Each condition is a comma-separated string
 * whose first field chooses a branch in Add(string). Several fields also fill the shared static
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MiriDor.cores.StaticCall;
using MiriDor.models;

namespace MiriDor.cores
{
    public class NetworkFilter
    {
        #region Variate
        /// <summary>
        /// Every rule passed to Add(NetworkFilterInfo); Clear empties only this list.
        /// </summary>
        static List<NetworkFilterInfo> _list = new List<NetworkFilterInfo>();
        /// <summary>
        /// Pending hosts mappings in the form "ip,name", written and then emptied by LocalHostsSet.
        /// </summary>
        static List<string> _hostList = new List<string>();
        /// <summary>
        /// Addresses taken from conditions whose mode is 11; this class only appends to it.
        /// </summary>
        static List<string> _localVpnList = new List<string>();
        /// <summary>
        /// Exact condition strings already seen. A string is recorded before it is parsed, so an
        /// identical string is ignored later even if the first attempt failed, and Clear does not
        /// reset it.
        /// </summary>
        static List<string> _addHistory = new List<string>();
        #endregion

        #region Init
        static private void Init()
        {
            List<string> _localList = CoreHelper.GetLocalIPAddress("InterNetwork");
            foreach (string _row in _localList)
            {
                string[] _ipRow = _row.Split('.');
                string _minIpAddress = "{0}.{1}.{2}.0".TryFormat(_ipRow[0], _ipRow[1], _ipRow[2]);
                string _maxIpAddress = "{0}.{1}.{2}.255".TryFormat(_ipRow[0], _ipRow[1], _ipRow[2]);
                NetworkFilterInfo _filter = new NetworkFilterInfo();
                _filter.ItemNumber = "*";
                _filter.Type = 0;
                _filter.Mode = 1;
                _filter.LimitIp = 1;
                _filter.IpAddressString = _row;
                _filter.IpAddress = CoreHelper.inet_addr(_row);
                _filter.IpAddressMin = CoreHelper.inet_addr(_minIpAddress);
                _filter.IpAddressMax = CoreHelper.inet_addr(_maxIpAddress);
                _filter.IpAddressMinV5 = CoreHelper.IPAddressToLong(_minIpAddress);
                _filter.IpAddressMaxV5 = CoreHelper.IPAddressToLong(_maxIpAddress);
                _filter.LimitPort = 0;
                CoreLogHelper.Output("LocalIPAddress > " + _row);
                Add(_filter);
            }
            // Without any local IPv4 address, three wildcard conditions go through the string
            // parser instead.
            if (_localList.Count == 0)
            {
                Add("0,1,10.*.*.*");
                Add("0,1,172.16.*.*");
                Add("0,1,192.168.*.*");
            }
        }
        /// <summary>
        /// Local-range rules are added before the configured conditions from the file.
        /// </summary>
        static public void Enable()
        {
            Init();
            LoadConfig();
        }

        /// <summary>
        /// The rule is recorded locally and then forwarded to the driver layer.
        /// </summary>
        static public void Add(NetworkFilterInfo pFilter)
        {
            _list.Add(pFilter);
            Drive.AddNetworkFilter(pFilter);
        }
        /// <summary>
        /// Maps the port text onto the filter: "" or "0" means no port limit, "*" gives 0–65535,
        /// "80" gives 80–80, and "1000-2000" gives 1000–2000. Text that does not convert prints
        /// "error" to the console and is otherwise ignored.
        /// </summary>
        static private void ParsePort(ref NetworkFilterInfo pFilter, string pPort)
        {
            pFilter.LimitPort = 0;
            if (pPort == "" || pPort == "0") return;
            if (pPort == "*")
            {
                pFilter.LimitPort = 1;
                pFilter.MinPort = 0;
                pFilter.MaxPort = 65535;
            }
            else
            {
                try
                {
                    if (pPort.IndexOf("-") == -1)
                    {
                        pFilter.LimitPort = 1;
                        pFilter.MinPort = Convert.ToInt32(pPort);
                        pFilter.MaxPort = pFilter.MinPort;
                    }
                    else
                    {
                        string[] _portRow = pPort.Split('-');
                        pFilter.LimitPort = 1;
                        pFilter.MinPort = Convert.ToInt32(_portRow[0]);
                        pFilter.MaxPort = Convert.ToInt32(_portRow[1]);
                    }
                }
                catch
                {
                    Console.WriteLine("error");
                }
            }
        }
        static private void ParseIpAddress(ref NetworkFilterInfo pFilter, string pIpAddress)
        {
            pFilter.LimitIp = 0;
            if (pIpAddress == "" || pIpAddress == "0.0.0.0") return;
            if (pIpAddress == "*.*.*.*")
            {
                pFilter.LimitIp = 1;
                pFilter.IpAddress = CoreHelper.inet_addr(pIpAddress);
                pFilter.IpAddressMin = CoreHelper.inet_addr("1.0.0.0");
                pFilter.IpAddressMax = CoreHelper.inet_addr("255.255.255.255");
                pFilter.IpAddressMinV5 = CoreHelper.IPAddressToLong("1.0.0.0");
                pFilter.IpAddressMaxV5 = CoreHelper.IPAddressToLong("255.255.255.255");
            }
            else
            {
                try
                {
                    if (pIpAddress.IndexOf("*") == -1)
                    {
                        pFilter.LimitIp = 1;
                        pFilter.IpAddress = CoreHelper.inet_addr(pIpAddress);
                        pFilter.IpAddressMin = CoreHelper.inet_addr(pIpAddress);
                        pFilter.IpAddressMax = CoreHelper.inet_addr(pIpAddress);
                        pFilter.IpAddressMinV5 = CoreHelper.IPAddressToLong(pIpAddress);
                        pFilter.IpAddressMaxV5 = CoreHelper.IPAddressToLong(pIpAddress);
                    }
                    else
                    {
                        pFilter.LimitIp = 1;
                        string _minIpAddress = pIpAddress.Replace("*", "0");
                        string _maxIpAddress = pIpAddress.Replace("*", "255");
                        pFilter.IpAddress = CoreHelper.inet_addr(_minIpAddress);
                        pFilter.IpAddressMin = CoreHelper.inet_addr(_minIpAddress);
                        pFilter.IpAddressMax = CoreHelper.inet_addr(_maxIpAddress);
                        pFilter.IpAddressMinV5 = CoreHelper.IPAddressToLong(_minIpAddress);
                        pFilter.IpAddressMaxV5 = CoreHelper.IPAddressToLong(_maxIpAddress);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Parses "type,mode,value[,name]". Input that is null, empty or contains no dot is dropped
        /// before the history check. Parse exceptions, including a Type or Mode that is not an
        /// integer, reach the catch at the end and are logged.
        /// </summary>
        static public void Add(string pCondition, bool pIsSystem = false)
        {
            if (pCondition == null || pCondition == "" || pCondition.IndexOf(".") == -1) return;

            try
            {
                if (_addHistory.Contains(pCondition)) return;
                _addHistory.Add(pCondition);
                NetworkFilterInfo _filter = new NetworkFilterInfo();
                string[] _row = pCondition.Split(',');
                _filter.ItemNumber = "*";
                _filter.Type = Convert.ToInt32(_row[0]);
                _filter.Mode = Convert.ToInt32(_row[1]);
                CoreLogHelper.Debug(pCondition, "ClassNetworkFilter{0}.add".TryFormat(pIsSystem ? ".system" : ""));
                switch (_filter.Type)
                {
                    case (int)ProtocolMode.domain:
                        //域名记录
                        List<string> _domainIpAddress = CoreHelper.GetDomainNameIpAddress(_row[2]);
                        if (_domainIpAddress.Count == 0)
                        {
                            CoreLogHelper.Debug(_row[2], "ClassNetworkFilter{0}.domain.failed.add".TryFormat(pIsSystem ? ".system" : ""));
                        }
                        else
                        {
                            CoreLogHelper.Debug(_row[2] + " > " + string.Join(",", _domainIpAddress), "ClassNetworkFilter{0}.domain.success.add".TryFormat(pIsSystem ? ".system" : ""));
                            foreach (string _ip in _domainIpAddress)
                            {
                                if (Convert.ToInt32(_row[1]) == 11)
                                {
                                    _filter.Mode = 1;
                                    _localVpnList.Add(_ip);
                                }
                                Add(new NetworkFilterInfo()
                                {
                                    Type = 0,
                                    Mode = _filter.Mode,
                                    LimitPort = 0,
                                    LimitIp = 1,
                                    IpAddressString = _ip,
                                    IpAddress = CoreHelper.inet_addr(_ip),
                                    IpAddressMin = CoreHelper.inet_addr(_ip),
                                    IpAddressMax = CoreHelper.inet_addr(_ip),
                                    IpAddressMinV5 = CoreHelper.IPAddressToLong(_ip),
                                    IpAddressMaxV5 = CoreHelper.IPAddressToLong(_ip)
                                });
                            }
                        }
                        break;
                    case (int)ProtocolMode.host:
                        // Host conditions carry "ip,name". An ip of "0" or "-" means the name is
                        // resolved and its first address used; if resolution finds nothing, the
                        // method returns and no hosts entry is queued.
                        string _hostIpAddress = _row[2], _hostName = _row[3];
                        if (_hostIpAddress == "0" || _hostIpAddress == "-")
                        {
                            List<string> _getIpAddress = CoreHelper.GetDomainNameIpAddress(_hostName);
                            if (_getIpAddress.Count == 0) return;
                            _hostIpAddress = _getIpAddress[0];
                        }
                        // Mode 11 is turned into 1, so these addresses also get the rule below.
                        if (_filter.Mode == 11)
                        {
                            _filter.Mode = 1;
                            _localVpnList.Add(_hostIpAddress);
                        }
                        // Only mode 1 adds a filter rule, but every host condition that reaches
                        // this point queues a hosts mapping.
                        if (_filter.Mode == 1)
                        {
                            Add(new NetworkFilterInfo()
                            {
                                Type = 0,
                                Mode = 1,
                                LimitPort = 0,
                                LimitIp = 1,
                                IpAddressString = _hostIpAddress,
                                IpAddress = CoreHelper.inet_addr(_hostIpAddress),
                                IpAddressMin = CoreHelper.inet_addr(_hostIpAddress),
                                IpAddressMax = CoreHelper.inet_addr(_hostIpAddress),
                                IpAddressMinV5 = CoreHelper.IPAddressToLong(_hostIpAddress),
                                IpAddressMaxV5 = CoreHelper.IPAddressToLong(_hostIpAddress)
                            });
                        }
                        _hostList.Add(_hostIpAddress + "," + _hostName);
                        break;
                    case (int)ProtocolMode.udpUserSocket:
                        CoreLogHelper.Output("驱动{0} 设置UDP协议走本地".TryFormat(CoreConfig.proxyProtocolMode));
                        // In "v5" mode UDP is sent locally by switching the driver's UDP handling
                        // off; otherwise the same intent becomes a rule with Type 2 and Mode 1 for
                        // all addresses with no port limit.
                        if (CoreConfig.proxyProtocolMode == "v5") //设置UDP协议走本地
                        {
                            DriveV5.SetUDPProxySwitch(false);
                        }
                        else
                        {
                            _filter.Type = 2;
                            _filter.Mode = 1;
                            ParseIpAddress(ref _filter, "*.*.*.*");
                            ParsePort(ref _filter, "0");
                            Add(_filter);
                        }
                        break;
                    default:
                        string _port = "";
                        string _ipAddress = "";
                        if (_row[2].IndexOf(":") == -1)
                        {
                            if (_row[2].IndexOf(".") == -1)
                            {
                                _port = _row[2];
                            }
                            else
                            {
                                _ipAddress = _row[2];
                            }
                        }
                        else
                        {
                            string[] _newRow = _row[2].Split(':');
                            _ipAddress = _newRow[0];
                            _port = _newRow[1];
                        }
                        ParseIpAddress(ref _filter, _ipAddress);
                        ParsePort(ref _filter, _port);
                        // Mode 11 becomes 1, and a non-empty address is also added to the local
                        // VPN list.
                        if (_filter.Mode == 11)
                        {
                            _filter.Mode = 1;
                            if (_ipAddress != "")
                                _localVpnList.Add(_ipAddress);
                        }
                        Add(_filter);
                        break;
                }
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "ClassNetworkFilter", "filter condition parse failed");
            }
        }
        /// <summary>
        /// Rules already forwarded to Drive stay forwarded. _hostList, _localVpnList and
        /// _addHistory keep their contents.
        /// </summary>
        static public void Clear()
        {
            _list.Clear();
        }
        static public void LocalHostsSet()
        {
            try
            {
                if (_hostList.Count == 0) return;

                List<HostsInfo> _list = new List<HostsInfo>();
                List<HostsInfo> _fileList = new List<HostsInfo>();
                string _hostsPath = "C:\\WINDOWS\\system32\\drivers\\etc\\hosts";
                if (System.IO.File.Exists(_hostsPath) == false)
                {
                    // A missing hosts file is created with a single comment line before reading.
                    System.IO.File.WriteAllText(_hostsPath, "#wuyouip hosts", Encoding.UTF8);
                }
                // ReadOnly is cleared for the rewrite and set again after the appends.
                System.IO.File.SetAttributes(_hostsPath, System.IO.File.GetAttributes(_hostsPath) & ~System.IO.FileAttributes.ReadOnly);
                string[] _hostsLines = System.IO.File.ReadAllLines(_hostsPath);
                foreach (string _line in _hostsLines)
                {
                    if (_line == "" || _line.Length < 2)
                    {
                        continue;
                    }
                    if (_line.Substring(0, 1) == "#")
                    {
                        continue;
                    }
                    string _row = _line.TryReplaceSpace(",");
                    _row = _row.TryReplaceTab(",");
                    // A non-comment line that gives fewer than two fields throws here, and the
                    // catch at the end abandons the whole update.
                    string[] _item = _row.Split(',');
                    _fileList.Add(new HostsInfo()
                    {
                        IPAddress = _item[0],
                        Domain = _item[1]
                    });
                }

                foreach (string _row in _hostList)
                {
                    string[] _host = _row.Split(',');
                    HostsInfo _info = new HostsInfo()
                    {
                        IPAddress = _host[0],
                        Domain = _host[1],
                    };
                    if (_fileList.Where(w => w.IPAddress == _info.IPAddress && w.Domain == _info.Domain).Count() == 0)
                    {
                        _list.Add(_info);
                    }
                    else
                    if (_fileList.Where(w => w.IPAddress != _info.IPAddress && w.Domain == _info.Domain).Count() == 0)
                    {
                        _list.Add(_info);
                    }
                }
                // The file keeps its other lines; only the mappings of the domains set here are replaced.
                System.IO.File.WriteAllText(_hostsPath, string.Join(Environment.NewLine, _hostsLines.Where(w => w.StartsWith("#") || !_list.Any(a => w.TryReplaceSpace(",").TryReplaceTab(",").Split(',').ElementAtOrDefault(1) == a.Domain))), new UTF8Encoding(false));
                foreach (HostsInfo _host in _list)
                {
                    // Each mapping goes on a new line, with four spaces between address and
                    // domain.
                    System.IO.File.AppendAllText(_hostsPath, Environment.NewLine + _host.IPAddress + "    " + _host.Domain, Encoding.UTF8);
                    CoreLogHelper.Debug("Host Add > " + _host, "ClassNetworkFilter.addHosts");
                }
                System.IO.File.SetAttributes(_hostsPath, System.IO.File.GetAttributes(_hostsPath) | System.IO.FileAttributes.ReadOnly);

                // Mappings are cleared only after a complete write; after an exception they stay
                // and are retried on the next call.
                _hostList.Clear();
            }
            catch (Exception ex)
            {
                CoreLogHelper.Debug("Host Add Failed > " + ex.Message, "ClassNetworkFilter.addHosts");
            }
        }
        /// <summary>
        /// Conditions are split on '\n', and empty rows are skipped. The hosts file is updated
        /// once, after all rows have been parsed.
        /// </summary>
        static public void ParseData(string pFilter)
        {
            if (pFilter != "")
            {
                string[] _list = pFilter.Split('\n');
                foreach (string _row in _list)
                {
                    if (!string.IsNullOrEmpty(_row)) Add(_row, false);
                }
            }
            LocalHostsSet();
        }
        /// <summary>
        /// Each line of NetworkFilter.dat in the local directory is one condition, and a missing
        /// file adds nothing. LocalHostsSet is not called here, so host mappings from the file wait
        /// until ParseData or another caller runs it.
        /// </summary>
        static public void LoadConfig()
        {
            string _file = CoreConfig.localDirectory + "NetworkFilter.dat";
            if (System.IO.File.Exists(_file))
            {
                string[] _list = System.IO.File.ReadAllLines(_file);
                foreach (string _row in _list)
                {
                    Add(_row, false);
                }
            }
        }
        #endregion
    }
}
