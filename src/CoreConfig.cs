using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace MiriDor
{
    public class CoreConfig
    {
        public static DateTime userEmpowerExpire;                       //授权过期时间
        public static int curUseNodeCount;                              //当前使用节点数量

        //初始化变量
        public static string driverDirectory = "C:\\ElbeRexCore\\";                  //创建驱动需要的文件夹
        public static string localDirectory = "";                  //当前程序目录

        public static int versionMajor = 1;                          //当前主版本
        public static int versionMinor = 0;                          //当前小版本
        public static int versionRevise = 0;                         //当前修正版本
        public static string versionDate = "250919";                   //当前日期版本
        public static string version = "";                              //当前版本        
        public static string closeMainHandle = "";
        public static int socketTryConnectCount = 0;
        public static bool enableDebugLog = true;                       //启用日志
        public static bool enableRandomProgramName = false;             //启用客户端软件随机名称
        public static string randomClientProgramName = "";              //随机客户端名称

        public static bool enableAbnormalProtection = true;             //启用异常进程守护
        public static bool enableNodeBind = false;                       //节点绝对绑定
        public static string nodeBindMode = "auto";                      //节点绝对绑定 auto和config 模式
        public static int nodeBindBatch = 1;                            //节点绝对绑定 批数

        public static bool enableBootAutoStartup = false;               //开机自动启动
        public static bool enableDisableLocal = true;                   //限制IP直接上网
        public static int disableLocalMode = 1;                         //限制模式
        public static bool enableMemoryOptimize = true;                 //优化内存占用

        public static bool enableNodeStateCheck = false;                //启用节点状态检测
        public static bool enableVirtualHardware = false;               //启用虚拟硬件信息
        public static bool virtualHardwareCopy = false;                 //启用虚拟硬件 效能拷贝
        public static bool virtualHardwareMac = false;                  //启用虚拟硬件 虚拟MAC
        public static bool virtualHardwareDisk = false;                 //启用虚拟硬件 虚拟硬盘
        public static bool virtualHardwareGpu = false;                  //启用虚拟硬件 虚拟显卡
        public static bool enableAutoMinimize = false;                   //自动最小化
        public static bool enableFloatWindow = true;                    //启用悬浮窗口
        public static bool enableOpenVpn = false;                       //启用OpenVpn
        public static bool disableOpenVpn = false;                      //关闭OpenVpn
        public static bool disableUpdate = false;                       //关闭自动更新
        public static string proxyProtocolMode = "v5";                  //代理协议模式
        public static bool proxyDriveInstallFailed = true;              //代理驱动安装失败

        public static string processMonitorMode = "drive";               //进程监控模式 程序枚举和驱动监控
        public static string processMonitorDriveMode = "v1";            //驱动监控版本
        
        public static string nodeProxyMode = "order";                   //节点代理方式
        public static bool nodeProxyModeFirst = false;                  //从第一个节点开始代理
        //用户信息
        public static string username = "";                             //登陆用户名
        public static string password = "";                             //登陆密码
        public static string deviceNumber = "";                         //机器码号     
        public static string deviceUniqueId = "";                       //设备机器特征码
        public static string deviceRemark = "";                         //设备备注

        public static long userDeviceId = 0;                            //授权设备ID
        public static long userEmpowerId = 0;                           //授权ID
        public static int userEmpowerOrder = 0;                         //授权订单ID
        public static string userEmpowerItem = "";                      //授权对应套餐ID
        public static string userEmpowerItemName = "";                  //授权对应套餐名称
        public static bool userEmpowerExpireRemind = false;             //授权过期时提醒
        public static bool userEmpowerSoonExpireRemind = false;             //授权即将过期时提醒
        public static int userLineType = 0;                             //用户线路分类
        public static string userLineProvince = "";                     //用户指定线路省
        public static string userLineCity = "";                         //用户指定线路市
        public static string userLineRegion = "";                       //用户指定线路运营商
        public static string userLineRegions = "";                      //用户允许使用的线路

        public static string userLineProvinceName = "";                 //用户指定的线路省名称
        public static string userLineCityName = "";                     //用户指定的线路市名称
        public static string userLineRegionName = "";                   //用户指定的线路运营商名称
        public static int userLineRegionState = 0;                      //运营商开关状态
        public static int userWindowLimit = 0;                          //可代理的窗口数量

        public static bool rememberPassword = false;                    //记住密码
        public static bool autoSigin = false;                           //自动登陆

        public static List<string> usernameList = new List<string>();  //登陆过得帐号
        public static List<string> proxyProcessNameList = new List<string>();  //代理进程名称列表

        //服务器信息
        public static string hostServerIpAddress = "";          //连接的中控IP
        public static int hostServerPort = 6001;                  //连接的中控端口

        public static string clientVersion = "0.0.0";                   //客户端软件版本
        public static string updateVersion = "0.0.0";                   //更新服务器版本

        //界面相关数据信息
        public static int floatWindowAlpha = 0;                      //悬浮窗口透明度
        public static int v5DrivePort = 61000;                          //驱动服务端口
        public static int v5DriveMode = 0;                              //驱动模式0标准1存活通信 

        public static bool enableGlobalProxy = false;                   //启动全局代理
        public static string globalProxyNodeInfo = "";                  //全局代理使用节点
        public static string globalProxyProcessNameList = "";       //启用全局代理进程名称列表 *全部 以达到仅代理指定进程的目的
        public static bool enableZeroFlowMonitor = false;               //启用零流量监控
        public static int zeroFlowMonitorTimer = 5;                     //零流量监控时间
        public static bool activeZeroFlowMonitor = false;               //是否激活零流量
        public static int startupTimer = 15;                            //启动窗口倒数时间
        public static int pageRowsLimit = 50;                           //单页节点显示量
        public static bool isInitLoadUseData = false;                   //使用记录是否初始化
        public static bool enableNodeSwitchProtect = false;             //节点隔离保护机制
        public static int nodeSwitchProtectTryCount = 1;                //节点隔离保护-时间
        public static bool disbleNodeBind = false;                      //临时禁止绑定
        public static bool enableOnlineAlive = true;                   //启用隧道保活    
        public static bool isSocketTryConnect = false;                  //正在重新连接
        public static bool isExitProgram = false;                       //正在退出软件
        public static string computerName = "";                         //计算机名称
        public static string osOEM = "";                                //计算机OEM
        public static string osVersion = "";                            //计算机系统版本
        public static bool specialOS = false;                           //特殊系统 指定系统版本 目前是win7家庭版
        public static bool socketConnectState = false;                  //服务器连接状态
        public static long runtime = 0;                                 //运行时间 秒
        public static string runtimeFormat = "00:00:00";                //格式化时间
        public static int curUseNodeWindowAllot = 0;                    //分配机有几个可用窗口
        public static int curUseNodeWindowUse = 0;                      //有几个窗口正在代理
        public static string curRuntimeFlow = "0b";                     //当前代理流量
        public static string lastRuntimeFlow = "0b";                    //最后一次流量
        public static System.Diagnostics.Process abnormalProtectionHandle = null;        //异常，进程保护的句柄
        public static string userIdentityToken = "";                    //用户身份Token验证
        public static string userIdentitySessionId = "";               //用户身份Session验证
        public static string agentQQ = "100000000";                    //客服QQ
        public static bool antiVirusSoftwareRemind = true;              //杀毒软件启动时提示
        public static bool enableDNSProxy = false;                      //代理DNS
        public static bool enableLocalNetworkMonitoring = true;       //启用局域网监控

        public static string agentSessionId = "";                       //代理人识别SessionId
        public static string agentQQNumber = "";                        //代理人QQ
        public static string agentAlias = "";                           //代理人昵称

        public static bool enableProcessExclude = false;                //启用进程排除
        public static List<string> ProcessExcludeList = new List<string>();     //进程排除列表

        public static string DNSServerIpAddress = "8.8.8.8";            //DNS服务器地址
        public static int DNSServerPort = 53;                            //DNS端口服务
        public static bool enableExpirationReminder = true;             //开启过期提示
        public static bool enableStartUpAutoSwitchNode = false;         //启动时自动切换节点
        public static bool enableNodePing = true;                       //节点检测使用Ping
        public static bool enableProcessMonitorSimpleMode = false;      //进程监控是否开启精简模式，如启用则启动的程序不收录到进程监控中 都会代理到
        public static bool clientCompleteUpgrade = false;               //客户端程序完整更新整个程序包认为是最新的
        public static bool enableUDPProxy = true;                       //代理UDP
        public static bool enableProxyChildProcess = true;              //代理子进程
        public static string localNetworkMac = "";                      //本地网络连接MAC地址
        public static string disableProcessMode = "";                   //禁止IP上网模式
        public static List<string> disableProcessList = new List<string>();     //禁止IP上网进程列表
        public static bool disableProcessExitHandle = false;            //关闭进程退出时处理
        public static bool closeSystemNetworkFilter = false;             //关闭系统网卡过滤
        public static bool enableAutoSwitch = false;                    //自动切换IP
        public static int autoSwitchTimer = 5;                          //自动切换IP定时秒
        public static bool disableAllNotice = false;                    //关闭所有通知
        public static string openVpnProtoMode = "tcp";                  //openvpn传输协议 tcp udp
        public static string ProxyMode = "process";                     //代理模式 global 全局 process 指定进程
        public static string ApiServerAddress = "";                     //API后台地址 如 http://127.0.0.1:18121，为空时远程获取
        public static string UserServerAddress = "";                    //注册服务地址 如 http://127.0.0.1:18121，为空时用官方地址
        public static string ResourceServerAddress = "";                //下载内容地址 如 http://127.0.0.1:18121，为空时用原地址

        //需要写到配置文件的变量
        /*
         * EnableDebugLog                       是否允许输入底层过程日志
         * EnableRandomProgramName              启用随机客户端进程名称，防止被杀，需要重新授权时修改
         */

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        // 读取配置文件的API函数
        [DllImport("kernel32")]
        private static extern long GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        /// <param name="pKey">赋值的KEY</param>
        /// <param name="pDefValue">默认值</param>
        /// <param name="pSize">读取大小</param>
        /// <param name="pFile">文件名</param>
        /// <param name="pSection">配置文件区域</param>
        public static string GetString(string pKey, string pDefValue = "", int pSize = 2048, string pFile = "config.ini", string pSection = "config")
        {
            try
            {
                StringBuilder temp = new StringBuilder(pSize > 0 ? pSize : 1024);
                GetPrivateProfileString(pSection, pKey, pDefValue, temp, temp.Capacity, localDirectory + pFile);
                return temp.ToString();
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "Config.GetString", pKey, false);
                return pDefValue;
            }
        }


        public static int GetInt(string pKey, int pDefValue = -1, int pSize = 2048, string pFile = "config.ini", string pSection = "config")
        {
            try
            {
                string temp = GetString(pKey, pDefValue.ToString(), pSize, pFile, pSection);
                return Convert.ToInt32(temp);
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "Config.GetInt", pKey, false);
                return pDefValue;
            }
        }



        public static bool GetBoolean(string pKey, bool pDefValue = false, int pSize = 2048, string pFile = "config.ini", string pSection = "config")
        {
            try
            {
                string temp = GetString(pKey, pDefValue ? "1" : "0", pSize, pFile, pSection);
                if (temp == "1")
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "Config.GetBoolean", pKey, false);
                return pDefValue;
            }
        }

        /// <summary>
        /// 返回数组
        /// </summary>
        private static List<object> GetArray(string pKey, char pSplit = ',')
        {
            List<object> returnValue = new List<object>();
            try
            {
                string temp = GetString(pKey);
                if (temp != "")
                {
                    string[] temps = temp.Split(pSplit);
                    foreach (string tempValue in temps)
                    {
                        returnValue.Add(tempValue);
                    }
                }
            }
            catch
            {

            }

            return returnValue;
        }


        /// <summary>
        /// 保存信息到配置文件
        /// </summary>
        public static bool SetString(string pKey, string pValue, string pFile = "config.ini", string pSection = "config", string pDirectory = "")
        {
            try
            {
                if (WritePrivateProfileString(pSection, pKey, pValue, (pDirectory == "" ? localDirectory : pDirectory) + pFile) == 0)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }

        }

        public static bool SetInt(string pKey, int pValue, string pFile = "config.ini", string pSection = "config")
        {
            try
            {
                return SetString(pKey, pValue.ToString(), pFile, pSection);
            }
            catch
            {
                return false;
            }
        }

        public static bool SetBoolear(string pKey, bool pValue, string pFile = "config.ini", string pSection = "config")
        {
            try
            {
                return SetString(pKey, pValue ? "1" : "0", pFile, pSection);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 读取配置文件
        /// </summary>
        public static void Read()
        {
            try
            {
                SetString("VelreViaLocalDirectory", localDirectory, "config.ini", "config", driverDirectory);
                //初始化变量
                version = string.Format("{0}.{1}", versionMajor, versionDate);
                closeMainHandle = GetString("CloseMainHandle");
                computerName = Environment.MachineName;
                osOEM = "";
                osVersion = CoreHelper.IsWindows7() ? "windows 7" : "windows 10";
                enableDebugLog = GetBoolean("EnableDebugLog", true);
                SetString("ClientVersion", version);
                //读取变量
                enableRandomProgramName = GetBoolean("EnableRandomProgramName", false);
                randomClientProgramName = GetString("RandomClientProgramName");
                enableAbnormalProtection = GetBoolean("EnableAbnormalProtection", true);
                enableNodeBind = GetBoolean("EnableNodeBind", false);
                nodeBindMode = "auto";
                try
                {
                    if (nodeBindMode == "config")
                    {
                        nodeBindMode = "auto";
                        SetString("NodeBindMode", "auto");
                        if (File.Exists(localDirectory + "NodeBindConfigData.dat"))
                        {
                            File.Move(localDirectory + "NodeBindConfigData.dat", localDirectory + "NodeBindAutoData.dat");
                        }
                    }
                    if (File.Exists(localDirectory + "NodeBindAuthData.dat"))
                    {
                        File.Move(localDirectory + "NodeBindAuthData.dat", localDirectory + "NodeBindAutoData.dat");
                    }
                }
                catch
                {

                }
                nodeBindBatch = GetInt("NodeBindBatch", 1);
                enableBootAutoStartup = GetBoolean("EnableBootAutoStartup", false);
                enableDisableLocal = GetBoolean("EnableDisableLocal", true);
                disableLocalMode = GetInt("DisableLocalMode", 1);
                enableMemoryOptimize = GetBoolean("EnableMemoryOptimize", true);
                enableNodeStateCheck = GetBoolean("EnableNodeStateCheck", false);
                enableVirtualHardware = GetBoolean("EnableVirtualHardware", false);
                virtualHardwareCopy = GetBoolean("VirtualHardwareCopy", true);
                virtualHardwareMac = GetBoolean("VirtualHardwareMac", true);
                virtualHardwareDisk = GetBoolean("VirtualHardwareDisk", true);
                virtualHardwareGpu = GetBoolean("VirtualHardwareGpu", true);
                enableAutoMinimize = GetBoolean("EnableAutoMinimize", false);
                enableFloatWindow = GetBoolean("EnableFloatWindow", true);
                enableOpenVpn = GetBoolean("EnableOpenVpnTestUnit", false);
                disableOpenVpn = GetBoolean("DisableOpenVpn2", true);
                disableUpdate = GetBoolean("DisableUpdate", false);
                proxyProtocolMode = GetString("ProxyProtocolMode", "v5");
                proxyProtocolMode = proxyProtocolMode.ToLower();
                proxyDriveInstallFailed = GetBoolean("ProxyDriveInstallFailed", true);
                processMonitorMode = GetString("ProcessMonitorMode", "enumeration");
                processMonitorDriveMode = GetString("ProcessMonitorDriveMode", "v1");
                nodeProxyMode = GetString("NodeProxyMode", "order");
                nodeProxyModeFirst = GetBoolean("NodeProxyModeFirst", false);
                username = GetString("Username");
                password = GetString("Password");
                deviceNumber = GetString("DeviceNumber");
                deviceUniqueId = GetString("DeviceUniqueId");
                deviceRemark = GetString("DeviceRemark");
                rememberPassword = GetBoolean("RememberPassword", false);
                autoSigin = GetBoolean("AutoSigin", false);

                List<object> tempList = GetArray("UsernameList");
                usernameList.Clear();

                foreach (object tempValue in tempList)
                    usernameList.Add(tempValue.ToString());

                hostServerPort = 0;
                clientVersion = GetString("ClientVersion", "0.0.0");
                updateVersion = GetString("UpdateVersion", "0.0.0");
                floatWindowAlpha = GetInt("FloatWindowAlpha", 255);
                v5DrivePort = GetInt("V5DrivePort", 61000);
                v5DriveMode = GetInt("V5DriveMode", -1);
                enableGlobalProxy = GetBoolean("EnableGlobalProxy", false);
                globalProxyProcessNameList = GetString("GlobalProxyProcessNameList", "*");
                enableZeroFlowMonitor = GetBoolean("EnableZeroFlowMonitor", false);
                zeroFlowMonitorTimer = GetInt("ZeroFlowMonitorTimer", 5);
                startupTimer = GetInt("StartupTimer", 15);
                pageRowsLimit = GetInt("PageRowsLimit", 20);
                enableNodeSwitchProtect = GetBoolean("EnableNodeSwitchProtect", false);
                nodeSwitchProtectTryCount = GetInt("NodeSwitchProtectTryCount", 5);
                enableOnlineAlive = GetBoolean("EnableKeepAlive", true);
                antiVirusSoftwareRemind = GetBoolean("AntiVirusSoftwareRemind", true);
                enableDNSProxy = GetBoolean("EnableDNSProxy", false);
                openVpnProtoMode = GetString("OpenVpnProtoMode", "tcp");
                enableLocalNetworkMonitoring = GetBoolean("EnableLocalNetworkMonitoring", true);
                agentSessionId = GetString("AgentSessionId");
                enableProcessExclude = GetBoolean("EnableProcessExclude", false);
                LoadProcessExcludeList();
                DNSServerIpAddress = GetString("DNSServerIpAddress", "8.8.8.8");
                DNSServerPort = GetInt("DNSServerPort", 53);
                enableExpirationReminder = GetBoolean("EnableExpirationReminder", true);
                enableStartUpAutoSwitchNode = GetBoolean("EnableStartUpAutoSwitchNode", false);
                enableNodePing = GetBoolean("EnableNodePing", true);
                enableProcessMonitorSimpleMode = GetBoolean("EnableProcessMonitorSimpleMode", false);
                clientCompleteUpgrade = GetBoolean("ClientCompleteUpgrade", false);
                enableUDPProxy = GetBoolean("EnableUDPProxy", true);
                enableProxyChildProcess = GetBoolean("EnableProxyChildProcess", true);
                ProxyMode = GetString("ProxyMode", "process");
                disableProcessExitHandle = GetBoolean("DisableProcessExitHandle", false);
                closeSystemNetworkFilter = GetBoolean("CloseSystemNetworkFilter", false);
                enableAutoSwitch = GetBoolean("EnableAutoSwitch", false);
                autoSwitchTimer = GetInt("AutoSwitchTimer",5);
                disableAllNotice = GetBoolean("DisableAllNotice", false);
                ApiServerAddress = GetString("ApiServerAddress");
                UserServerAddress = GetString("UserServerAddress");
                ResourceServerAddress = GetString("ResourceServerAddress");

                SetBoolear("EnableDisableLocal", enableDisableLocal);

                SetInt("DisableLocalMode", disableLocalMode);

                SetString("NodeProxyMode", nodeProxyMode);

                SetBoolear("EnableUDPProxy", enableUDPProxy);
                SetBoolear("EnableProxyChildProcess", enableProxyChildProcess);
                SetBoolear("EnableVirtualHardware", enableVirtualHardware);
                SetBoolear("EnableKeepAlive", enableOnlineAlive);

                SetString("ProxyMode", ProxyMode);

                SetBoolear("EnableAutoSwitch", enableAutoSwitch);
                SetInt("AutoSwitchTimer", autoSwitchTimer);



            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "Config.Read", "", false);
            }
        }

        /// <summary>
        /// 保存基础配置
        /// </summary>
        public static void Save()
        {
            try
            {
                SetString("ProxyProtocolMode", proxyProtocolMode);

                if (autoSigin == true) rememberPassword = true;
                SetString("Username", username);
                if (rememberPassword == true || autoSigin == true) SetString("Password", CoreHelper.MD5(password, true));
                SetBoolear("RememberPassword", rememberPassword);
                SetBoolear("AutoSigin", autoSigin);
                SetString("DeviceRemark", deviceRemark);

            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "Config.Save", "", false);
            }
        }


        public static void AddUsernameList(string pUsername)
        {
            if (!usernameList.Contains(pUsername))
            {
                usernameList.Add(pUsername);
                SetString("UsernameList", string.Join(",", usernameList.ToArray()));
            }
        }
        /// <summary>
        /// 保存提取的进程名称
        /// </summary>
        public static void SaveProxyProcessNameList()
        {
            try
            {
                string filePath = localDirectory + "process_list.dat";
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                string tempData = "[" + string.Join("][", proxyProcessNameList.ToArray()) + "]";
                tempData = tempData.Replace("[]", "");
                //进程都强制大写处理
                tempData = tempData.ToUpper();
                File.AppendAllText(filePath, tempData, Encoding.Default);
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "SaveProxyProcessNameList", "", false);
            }
        }

        public static void LoadProcessExcludeList()
        {
            ProcessExcludeList.Clear();
            if (enableProcessExclude == true)
            {
                string filePath = localDirectory + "processExclude.dat";
                if (File.Exists(filePath))
                {
                    string[] lines = File.ReadAllLines(filePath, Encoding.Default);
                    foreach (string line in lines)
                    {
                        if (line == "") continue;
                        string lower = line.ToLower();
                        string[] vals = lower.Split(',');

                        ProcessExcludeList.Add(vals[0]);
                    }
                }
            }
        }
    }
}
