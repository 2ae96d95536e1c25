/*
 * Shared helpers of the client: HTTP text download, time stamps, MD5, IPv4 conversions, the
 * SOCKS5 handshake check, JSON conversion of API data, the display texts of traffic, expiry, line
 * and licence rows, process rule parsing, and a few Windows shell calls (links, shortcuts,
 * network reset).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MiriDor.cores;
using MiriDor.models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiriDor
{
    public class CoreHelper
    {
        /// <summary>
        /// GET of a text resource; "" on any failure, which is what every caller tests for.
        /// With ResourceServerAddress set the URL's path and query go to that address instead.
        /// </summary>
        public static string GetUrlContent(string pUrl)
        {
            try
            {
                if (CoreConfig.ResourceServerAddress != "") pUrl = CoreConfig.ResourceServerAddress.TrimEnd('/') + new Uri(pUrl).PathAndQuery;
                var request = (HttpWebRequest)WebRequest.Create(pUrl);
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return reader.ReadToEnd().Trim();
                }
            }
            catch
            {
                return "";
            }
        }

        public static long GetTimeStampSecond()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Lower-case hex MD5 of the UTF-8 text. With pKeepHashed a value that already is an MD5
        /// (32 hex digits) is returned as it is, so a remembered password, which config.ini stores
        /// hashed, is sent the same as the typed one.
        /// </summary>
        public static string MD5(string pValue, bool pKeepHashed = true)
        {
            if (pValue == null) pValue = "";
            if (pKeepHashed && System.Text.RegularExpressions.Regex.IsMatch(pValue, "^[0-9a-fA-F]{32}$")) return pValue.ToLower();
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(pValue));
                StringBuilder text = new StringBuilder();
                foreach (byte b in hash) text.Append(b.ToString("x2"));
                return text.ToString();
            }
        }

        public static bool IsWindows7()
        {
            Version version = Environment.OSVersion.Version;
            return Environment.OSVersion.Platform == PlatformID.Win32NT && version.Major == 6 && version.Minor == 1;
        }

        /// <summary>
        /// SOCKS5 greeting and, with an account, username/password authentication (RFC 1928/1929)
        /// against the node; true when the node accepts, false on refusal, timeout or error.
        /// </summary>
        public static bool CheckSocks5(string pIpAddress, int pPort, string pAccount, string pPassword)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(pIpAddress, pPort).Wait(3000)) return false;
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 3000;
                    stream.WriteTimeout = 3000;
                    bool auth = !string.IsNullOrEmpty(pAccount);
                    stream.Write(new byte[] { 5, 1, (byte)(auth ? 2 : 0) }, 0, 3);
                    byte[] reply = new byte[2];
                    if (!ReadAll(stream, reply) || reply[0] != 5 || reply[1] != (auth ? 2 : 0)) return false;
                    if (!auth) return true;
                    byte[] user = Encoding.UTF8.GetBytes(pAccount);
                    byte[] pass = Encoding.UTF8.GetBytes(pPassword ?? "");
                    List<byte> request = new List<byte> { 1, (byte)user.Length };
                    request.AddRange(user);
                    request.Add((byte)pass.Length);
                    request.AddRange(pass);
                    stream.Write(request.ToArray(), 0, request.Count);
                    return ReadAll(stream, reply) && reply[1] == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool ReadAll(Stream pStream, byte[] pBuffer)
        {
            int read = 0;
            while (read < pBuffer.Length)
            {
                int n = pStream.Read(pBuffer, read, pBuffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        public static List<string> GetLocalIPAddress(string pAddressFamilyName)
        {
            List<string> list = new List<string>();
            try
            {
                foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (address.AddressFamily.ToString() == pAddressFamilyName) list.Add(address.ToString());
                }
            }
            catch { }
            return list;
        }

        public static List<string> GetDomainNameIpAddress(string pDomain)
        {
            List<string> list = new List<string>();
            try
            {
                foreach (IPAddress address in Dns.GetHostAddresses(pDomain))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork) list.Add(address.ToString());
                }
            }
            catch { }
            return list;
        }

        private static byte[] ParseIPv4(string pIpAddress)
        {
            string[] parts = (pIpAddress ?? "").Trim().Split('.');
            if (parts.Length != 4) return null;
            byte[] bytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                if (!byte.TryParse(parts[i], out bytes[i])) return null;
            }
            return bytes;
        }

        /// <summary>
        /// Like Winsock's inet_addr: the address in network byte order read as a little-endian int,
        /// so "1.2.3.4" gives 0x04030201; -1 (INADDR_NONE) for an invalid address.
        /// </summary>
        public static int inet_addr(string pIpAddress)
        {
            byte[] b = ParseIPv4(pIpAddress);
            if (b == null) return -1;
            return b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24);
        }

        /// <summary>
        /// The address as a host-order number, so "1.2.3.4" gives 0x01020304 and ranges compare in
        /// order; -1 for an invalid address.
        /// </summary>
        public static long IPAddressToLong(string pIpAddress)
        {
            byte[] b = ParseIPv4(pIpAddress);
            if (b == null) return -1;
            return ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3];
        }

        public static Image GetResourcesIcon(string pName)
        {
            try
            {
                return new Image
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/resources/icon/" + pName + ".png")),
                    Width = 16,
                    Height = 16
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens a user-centre page signed with this session, for example
        /// OpenUserCenterPage("PCMachineClientRenew", "id=42").
        /// </summary>
        public static void OpenUserCenterPage(string pPage, string pQuery = "")
        {
            OpenUrl(ClassExtend.TryFormat("http://link.example/{0}?SessionId={1}&UniqueId={2}{3}", pPage, CoreConfig.userIdentitySessionId,
                CoreConfig.deviceUniqueId, pQuery == "" ? "" : "&" + pQuery));
        }

        public static void OpenUrl(string pUrl)
        {
            try
            {
                Process.Start(pUrl);
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "CoreHelper.OpenUrl", pUrl);
            }
        }

        /// <summary>
        /// Time left until pExpire by the server-adjusted clock: "剩余3天5小时", "剩余5小时20分钟",
        /// "剩余20分钟", or "已过期" once it has passed.
        /// </summary>
        public static string ExpireConvert(DateTime pExpire)
        {
            TimeSpan left = pExpire - DateTime.Now.AddSeconds(APIRequest.ServerTimeDiff);
            if (left.TotalMinutes < 1) return left.Ticks > 0 ? "剩余不足1分钟" : "已过期";
            if (left.TotalDays >= 1) return ClassExtend.TryFormat("剩余{0}天{1}小时", left.Days, left.Hours);
            if (left.TotalHours >= 1) return ClassExtend.TryFormat("剩余{0}小时{1}分钟", left.Hours, left.Minutes);
            return ClassExtend.TryFormat("剩余{0}分钟", left.Minutes);
        }

        public static T JsonToObject<T>(object pJson)
        {
            if (pJson == null) return default(T);
            if (pJson is string) return JsonConvert.DeserializeObject<T>((string)pJson);
            if (pJson is JToken) return ((JToken)pJson).ToObject<T>();
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(pJson));
        }

        public static string JsonToString(object pObject)
        {
            return JsonConvert.SerializeObject(pObject);
        }

        /// <summary>
        /// Splits comma-separated rule text ("game.exe,f::launcher.exe,jump::updater.exe") into
        /// trimmed rules, dropping empty and repeated ones; pToLower lower-cases each rule.
        /// </summary>
        public static List<string> ProcessRuleParse(string pRules, bool pToLower = true)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(pRules)) return list;
            foreach (string item in pRules.Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string rule = pToLower ? item.Trim().ToLower() : item.Trim();
                if (rule != "" && !list.Contains(rule)) list.Add(rule);
            }
            return list;
        }

        /// <summary>
        /// 网络修复: clears the proxy driver's state, resets Winsock and flushes the DNS cache. The
        /// driver is installed again only at the next start, so the alert asks for a restart.
        /// </summary>
        public static void ResetNetwork()
        {
            try
            {
                DriveV5.NetworkFix();
                foreach (string command in new[] { "winsock reset", "/flushdns" })
                {
                    ProcessStartInfo info = new ProcessStartInfo(command == "/flushdns" ? "ipconfig" : "netsh", command);
                    info.CreateNoWindow = true;
                    info.UseShellExecute = false;
                    Process.Start(info).WaitForExit(10000);
                }
                CoreMessageHelper.Alert("网络修复完成\r\n请重新启动客户端，如仍无法上网请重新启动电脑", "无虑包机");
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "CoreHelper.ResetNetwork");
                CoreMessageHelper.Alert("网络修复失败\r\n请以管理员身份运行客户端后重试", "无虑包机");
            }
        }

        /// <summary>
        /// Fills a licence row's display texts from its raw values: expiry, state (not yet
        /// activated, expired or activated) with its colour, window limit and whether this device holds it.
        /// </summary>
        public static void ParseEmpowerData(ref EmpowerInfoV1 pData)
        {
            bool expired = pData.Expire <= DateTime.Now.AddSeconds(APIRequest.ServerTimeDiff);
            pData.ExpireShow = ExpireConvert(pData.Expire);
            pData.ExpireTimeShow = pData.Expire.ToString("yyyy-MM-dd HH:mm:ss");
            if (pData.State == 0)
            {
                pData.StateShow = "待开通";
                pData.StateColor = "#F59E0B";
            }
            else if (expired)
            {
                pData.StateShow = "已过期";
                pData.StateColor = "#EF4444";
            }
            else
            {
                pData.StateShow = "已开通";
                pData.StateColor = "#10B981";
            }
            pData.WindowLimitShow = ClassExtend.TryFormat("{0}个窗口", pData.WindowLimit);
            pData.IsCurrentDeviceShow = pData.IsCurrentDevice == 1 ? "本机" : "";
        }

        /// <summary>
        /// Byte count as text: 512 gives "512B", 1536 "1.5KB", 1048576 "1MB".
        /// </summary>
        public static string FlowFormat(long pBytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = pBytes < 0 ? 0 : pBytes;
            int unit = 0;
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return Math.Round(value, 2).ToString("0.##") + units[unit];
        }

        /// <summary>
        /// The line's display name, as the line window names the types: 1 to 3 (and 4) are the
        /// nationwide lines, 11 a region line with its province, city and operator.
        /// </summary>
        public static string ParseLineTypeShow(LineConfigInfo pLine)
        {
            switch (pLine.Type)
            {
                case 1: return "全国动态混拨";
                case 2: return "全国电信动态混拨";
                case 3: return "全国联通动态混拨";
                case 4: return "全国移动动态混拨";
                case 11:
                    if (pLine.City == "all" && pLine.Region == "all") return "地区混拨[{0}-全省混拨]".TryFormat(pLine.ProvinceName);
                    if (pLine.Region == "all") return "地区混拨[{0}-{1}-全市混拨]".TryFormat(pLine.ProvinceName, pLine.CityName);
                    return "地区混拨[{0}-{1}-{2}]".TryFormat(pLine.ProvinceName, pLine.CityName, pLine.RegionName);
                default: return "-";
            }
        }

        /// <summary>
        /// Target of a .lnk file through the shell's WScript.Shell object; "" when it can't be read.
        /// </summary>
        public static string GetShortcutTargetPath(string pLnkPath)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(shellType);
                object shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { pLnkPath });
                return (string)shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Colour of a ping time: green under 100 ms, orange under 200 ms, red above or on failure.
        /// </summary>
        public static Brush GetIpAddressPingColorToConvert(int pMs)
        {
            if (pMs < 0) return Brushes.Red;
            if (pMs < 100) return Brushes.Green;
            if (pMs < 200) return Brushes.Orange;
            return Brushes.Red;
        }

        public static Brush ColorConvert(string pHex)
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(pHex));
            }
            catch
            {
                return Brushes.Black;
            }
        }
    }
}
