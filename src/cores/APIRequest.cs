/*
 * Wraps each call the client makes to its backend API as a static method that posts a fixed set of
 * fields, mostly token and device identifiers read from CoreConfig, to a path under a base
 * address. GetBaseUri resolves that address on every request: a configured address wins; otherwise
 * a cached one is probed over TCP, refetched from a remote text file when empty or unreachable,
 * and replaced by a built-in default when the fetch yields nothing. Post sends a form-encoded body
 * through WebClient and, if that throws, retries once with a JSON body through HttpWebRequest,
 * which turns its own failures into an Error response. So the public wrappers report failures as
 * an APIResponseData with Error status instead of throwing. ServerTimeProofread stores a clock
 * offset in static fields that the whole process reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MiriDor.models;

namespace MiriDor.cores
{
    /// <summary>
    /// All members are static, so BaseUri, ServerTime and ServerTimeDiff are shared by every caller
    /// and thread in the process.
    /// </summary>
    public class APIRequest
    {
        //APIU后台链接地址
        private static String BaseUri = "";

        //服务器时间
        private static long ServerTime = 0;

        //服务器时间差(UTC时间戳大于0表示本机提前，小于0表示本机延迟)
        public static long ServerTimeDiff = 0;

        //获取API后台地址
        private static String GetBaseUri()
        {
            // A non-empty configured address skips probing and caching entirely; BaseUri is
            // neither read nor written on this path.
            if (CoreConfig.ApiServerAddress != "") return CoreConfig.ApiServerAddress;

            //检测已缓存的地址是否可连接
            if (BaseUri != "")
            {
                try
                {
                    var uri = BaseUri.Replace("http://", "");
                    var uriSplit = uri.Split(':');
                    var uriHost = uriSplit[0];
                    var uriPort = Convert.ToInt32(uriSplit[1]);
                    // Only a literal IP is probed. A cached host name is kept and returned with no
                    // reachability check.
                    if (IPAddress.TryParse(uriHost, out _))
                    {
                        using (var tmpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                        {
                            // The connect is started asynchronously so the wait below can cap the
                            // probe at two seconds instead of blocking for the system connect
                            // timeout.
                            IAsyncResult result = tmpSocket.BeginConnect(IPAddress.Parse(uriHost), uriPort, null, null);
                            //等待2000ms
                            result.AsyncWaitHandle.WaitOne(2000, true);
                            // Here only an attempt still pending after two seconds clears the
                            // cache. If the attempt finished without connecting, Shutdown throws
                            // on the unconnected socket and the catch clears the cache. Only a
                            // host that accepted the connection keeps its cached address.
                            if (result.IsCompleted)
                            {
                                tmpSocket.Shutdown(SocketShutdown.Both);
                                tmpSocket.Close();
                            }
                            else
                            {
                                //清除地址，下次再获取远程地址
                                BaseUri = "";
                            }

                            tmpSocket.Dispose();
                        }
                    }
                }
                catch
                {
                    //清除地址，下次再获取远程地址
                    BaseUri = "";
                }
            }

            // Reached with an empty cache on first use or after a failed probe. GetUrlContent's
            // result becomes the new cache, and if it is empty the next request fetches again.
            if (BaseUri == "")
            {
                BaseUri = CoreHelper.GetUrlContent("http://config.example/Servers/MachinePCClient/address_v1.txt");
            }

            // Raises the per-host connection cap used by WebClient and HttpWebRequest before any
            // request goes out. PostHttpWebRequest later sets the same global value to 100.
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;
            // The built-in default is returned without being cached, so BaseUri stays empty and
            // each later call repeats the remote fetch until it returns something.
            return BaseUri == "" ? "http://203.0.113.10:1121" : BaseUri;
        }

        //接口请求封装函数，通过WebClient
        private static APIResponseData PostForWebClient(String pUrl, Dictionary<String, Object> pData)
        {
            try
            {
                // pUrl is appended after a slash, so callers pass relative paths such as
                // "api/KeepAlive" with no leading slash.
                var serverUrl = String.Format("{0}/{1}", GetBaseUri(), pUrl);
                var requestParams = "";
                foreach (KeyValuePair<string, object> kv in pData)
                {
                    // Only values are URL-encoded; keys go in as they are. Every pair ends with
                    // '&', so a trailing '&' remains, and a null value becomes an empty value.
                    // Example: {token: "a b"} gives "token=a+b&".
                    requestParams += kv.Key + "=" + WebUtility.UrlEncode(kv.Value?.ToString()) + "&";
                }

                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    wc.Headers["ContentType"] = "application/json";//类型设置UTF-8
                    // UTF-8 governs both how the body is encoded on upload and how the response
                    // string is decoded.
                    wc.Encoding = Encoding.UTF8;
                    // The call blocks until the reply arrives. A non-success HTTP status surfaces
                    // as a WebException and is handled like any network failure.
                    var resutBody = wc.UploadString(serverUrl, "POST", requestParams);
                    return resutBody.JsonToObject<APIResponseData>();
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and the call is retried once through PostHttpWebRequest
                // with the same fields, sent as JSON rather than a form. This includes one thrown
                // while parsing the reply.
                CoreLogHelper.Exception(e, "APIRequest.PostForWebClient");
                return PostHttpWebRequest(pUrl, pData);
            }
        }

        //接口请求封装函数，通过HttpClient
        private static APIResponseData PostForHttpClient(String pUrl, Dictionary<String, Object> pData)
        {
            // Posts the same fields as a form through HttpClient. On any exception it falls back
            // to PostHttpWebRequest without logging.
            try
            {
                var serverUrl = String.Format("{0}/{1}", GetBaseUri(), pUrl);
                var myHandler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip//启用自动解压缩功能
                }; 
                using (var httpClient = new HttpClient())
                {
                    var postParams = new Dictionary<String, String>();
                    foreach (KeyValuePair<String, Object> kv in pData)
                    {
                        // Values are converted with ToString, so a null value throws here and
                        // sends the call down the fallback path.
                        postParams.Add(kv.Key, kv.Value.ToString());
                    }
                    var content = new FormUrlEncodedContent(postParams);
                    var resClick = httpClient.PostAsync(serverUrl, content);
                    // Waits synchronously on the task. A transport failure surfaces when Result is
                    // read and is caught below.
                    resClick.Wait();
                    // A non-success status throws, so only success responses reach the body read.
                    if (resClick.Result.IsSuccessStatusCode) resClick.Result.EnsureSuccessStatusCode();
                    else{ throw new Exception("请求失败"); }
                    var retRight = resClick.Result;
                    var resutBody = retRight.Content.ReadAsStringAsync();
                    return resutBody.Result.JsonToObject<APIResponseData>();
                }
            }
            catch
            {
                return PostHttpWebRequest(pUrl, pData);
            }
        }

        //接口请求封装函数，通过HttpWebRequest
        private static APIResponseData PostHttpWebRequest(String pUrl, Dictionary<String, Object> pData)
        {
            try
            {
                // This is a process-wide setting, so it also applies to requests made later
                // through WebClient.
                ServicePointManager.DefaultConnectionLimit = 100;
                var serverUrl = String.Format("{0}/{1}", GetBaseUri(), pUrl);
                // The whole field dictionary is serialized to JSON and sent as the raw body,
                // unlike the form body of the other two paths.
                var postContent = Encoding.GetEncoding("UTF-8").GetBytes(pData.JsonToString());
                var request = (HttpWebRequest)HttpWebRequest.Create(serverUrl);
                // Keep-alive off closes the connection after this single response.
                request.KeepAlive = false;
                request.UseDefaultCredentials = true;
                request.Method = "POST";
                // ContentLength is the UTF-8 byte count, not the character count, which differs as
                // soon as a value has non-ASCII text.
                request.ContentLength = postContent.Length;
                request.ContentType = "application/json";
                request.MaximumAutomaticRedirections = 1;
                request.AllowAutoRedirect = true;
                //请求超时10s
                request.Timeout = 10000;
                // The same 10-second limit also applies to the wait for a 100-Continue reply and
                // to each read or write on the streams.
                request.ContinueTimeout = 10000;
                request.ReadWriteTimeout = 10000;
                // A null proxy sends the request directly and skips the system proxy lookup.
                request.Proxy = null;
                var requestStream = request.GetRequestStream();
                requestStream.Write(postContent, 0, postContent.Length);
                requestStream.Close();
                // GetResponse throws a WebException for a non-success status, which lands in the
                // catch.
                var response = (HttpWebResponse)request.GetResponse();
                var streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                var resutBody = streamReader.ReadToEnd();
                streamReader.Close();
                response.Close();
                request.Abort();
                postContent = null;
                response = null;
                request = null;
                return resutBody.JsonToObject<APIResponseData>();
            }
            catch (Exception e)
            {
                // This is the last fallback. Failures are logged and returned as an Error response
                // carrying the exception message, so this path does not raise to its caller.
                CoreLogHelper.Exception(e, "APIRequest.PostHttpWebRequest");
                return new APIResponseData() { result = APIResultStatus.Error, message = e.Message };
            }
        }

        //接口请求封装函数
        private static APIResponseData Post(String pUrl, Dictionary<String, Object> pData)
        {
            try
            {
                // Every public wrapper goes through here: WebClient first, then HttpWebRequest.
                // Both inner paths catch their own exceptions, so this catch only runs if
                // something escapes them, such as an exception thrown by the logging call.
                return PostForWebClient(pUrl, pData);
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.Post");
                return new APIResponseData() { result = APIResultStatus.Error, message = e.Message };
            }
        }

        //服务器时间校准
        public static void ServerTimeProofread()
        {
            try
            {
                // The round trip is timed so the local reading can be moved back to the moment the
                // request was sent.
                Stopwatch sw = new Stopwatch();
                sw.Start();
                var ret = Post("api/GetServerTimestamp", new Dictionary<String, Object>() { });
                sw.Stop();
                // A result of 0 is treated as success. data must then convert to a string that
                // parses as a 64-bit integer. A null data or a non-numeric value throws and is
                // only logged, leaving both fields unchanged.
                if (ret.result == 0)
                {
                    var serverTimeStr = ret.data.ToString();
                    var requestSeconds = sw.Elapsed.TotalSeconds;
                    var serverTime = Convert.ToInt64(serverTimeStr);
                    var currentTime = CoreHelper.GetTimeStampSecond();
                    ServerTime = serverTime;
                    // Elapsed seconds are truncated to whole seconds and subtracted from the
                    // current local stamp, then that value is taken from the server stamp.
                    // Example: server 1000, local 1005, request took 2.7 s; (long)2.7 = 2, local
                    // at send = 1003, diff = 1000 − 1003 = −3.
                    ServerTimeDiff = serverTime - (currentTime - (long)requestSeconds);
                }
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.ServerTimeProofread");
            }
        }

        //请求接入认证
        public static APIResponseData Login()
        {
            try
            {
                // Looks up DeviceUniqueId in config.ini for the entry tied to the current
                // username. Whatever it returns, possibly empty, is sent as sign.
                var configSign = CoreConfig.GetString("DeviceUniqueId", "", 2048, "config.ini", "acc_" + CoreConfig.username);
                // The password goes out as the result of the MD5(true) extension. ipaddress and
                // tcpConnects are sent as empty strings and keepAlive as "1".
                return Post("api/UserLogin", new Dictionary<String, Object>() {{"username", CoreConfig.username},
                    { "password", CoreConfig.password.MD5(true) }, { "sign", configSign},
                    { "clientVersion", CoreConfig.version },  { "ipaddress", "" },  { "driveVersion", CoreConfig.proxyProtocolMode },  { "tcpConnects", "" },
                    { "deviceName", CoreConfig.computerName },  { "deviceVersion", CoreConfig.osVersion },  { "keepAlive", "1" } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.Login");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //请求退出登录
        public static APIResponseData Logout()
        {
            try
            {
                // The catch mainly guards reading the config values, since Post already turns
                // request failures into an Error response.
                return Post("api/UserLogout", new Dictionary<String, Object>() { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.Logout");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //心跳保持
        public static APIResponseData KeepAlive()
        {
            try
            {
                // Sends the traffic counters CoreGlobal.SendFlow and ReviceFlow as they are at
                // call time, with the token, the session id and deviceUniqueId as sign.
                return Post("api/KeepAlive", new Dictionary<String, Object>() {
                    { "token", CoreConfig.userIdentityToken }, { "sessionId", CoreConfig.userIdentitySessionId },
                    { "sign", CoreConfig.deviceUniqueId }, { "sendFlow", CoreGlobal.SendFlow }, { "reviceFlow", CoreGlobal.ReviceFlow }
                });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.KeepAlive");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //获取节点列表
        public static APIResponseData GetNodes()
        {
            try
            {
                // In the form path each value, including windowLimit, is sent as its ToString
                // text.
                return Post("api/GetNodes", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId },
                    { "empowerId", CoreConfig.userEmpowerId }, { "windowLimit", CoreConfig.userWindowLimit } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.GetNodes");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //请求节点
        public static APIResponseData RequestNode()
        {
            try
            {
                // Sends the same identifiers as GetNodes, without windowLimit.
                return Post("api/RequestNode", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId },
                    {"empowerId", CoreConfig.userEmpowerId } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.RequestNode");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //更新节点
        public static APIResponseData UpdateNode(Int64 pAllotId)
        {
            try
            {
                // pAllotId selects the allocation; token and deviceId come from the current
                // session.
                return Post("api/UpdateNode", new Dictionary<String, Object>() { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId }, { "allotId", pAllotId } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.UpdateNode");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //释放节点
        public static APIResponseData ReleaseNode(Int64 pAllotId)
        {
            try
            {
                // Unlike most wrappers, this sends no token, only the device id and the allocation
                // id.
                return Post("api/ReleaseNode", new Dictionary<String, Object>() { { "deviceId", CoreConfig.userDeviceId }, { "allotId", pAllotId } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.ReleaseNode");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //释放节点V2
        public static APIResponseData ReleaseNodeV2(Int64 pAllotId, bool pCheckResult)
        {
            try
            {
                // Same fields as ReleaseNode plus checkResult. In the form path the bool is sent
                // as "True" or "False", the ToString text.
                return Post("api/ReleaseNodeV2", new Dictionary<String, Object>() { { "deviceId", CoreConfig.userDeviceId }, { "allotId", pAllotId }, { "checkResult", pCheckResult } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.ReleaseNode");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //获取线路区域列表
        public static APIResponseData GetLineRegions()
        {
            try
            {
                // Needs only the session token.
                return Post("api/GetLineRegions", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.GetLineRegions");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //保存线路区域设定
        public static APIResponseData SaveLineConfig(Int32 pType, String pRegions)
        {
            try
            {
                // pType and pRegions are passed through unchanged.
                return Post("api/SaveLineConfig", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId }, { "type", pType }, { "regions", pRegions } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.SaveLineConfig");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //获取进程配置
        public static APIResponseData ItemProcessQuery(String pSearch)
        {
            try
            {
                // The search text goes through the SQLCharFilter extension before it is sent.
                return Post("api/ItemProcessQuery", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "search", pSearch.SQLCharFilter() } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.ItemProcessQuery");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //保存进程配置
        public static APIResponseData SaveProcess(String pProcessList)
        {
            try
            {
                // pProcessList is sent as given, with no filtering.
                return Post("api/SaveProcess", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId }, { "processList", pProcessList } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.SaveProcess");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //同步进程配置
        public static APIResponseData SyncProcess()
        {
            try
            {
                // Sends only the session token and the current device id.
                return Post("api/SyncProcess", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.SyncProcess");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //获取设备进程配置
        public static APIResponseData ReadProcess()
        {
            try
            {
                // Same two identifiers as SyncProcess; only the endpoint differs.
                return Post("api/ReadProcess", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.ReadProcess");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //获取组权限列表
        public static APIResponseData GetEmpowers()
        {
            try
            {
                // Sends the session token and the current device id.
                return Post("api/GetEmpowers", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.GetEmpowers");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //获取授权设备列表
        public static APIResponseData GetDevices()
        {
            try
            {
                // Sends the session token and the current device id.
                return Post("api/GetDevices", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.GetDevices");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //刷新授权
        public static APIResponseData RefreshEmpower()
        {
            try
            {
                // Sends the session token and the current device id.
                return Post("api/RefreshEmpower", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.RefreshEmpower");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //获取授权
        public static APIResponseData GetEmpower()
        {
            try
            {
                // Sends the session token and the current device id.
                return Post("api/GetEmpower", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.GetEmpower");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //删除组权限与设备的绑定
        public static APIResponseData RemoveEmpowerBind(long pDeviceId, long pEmpowerId)
        {
            try
            {
                // The device id comes from the parameter rather than from CoreConfig, so this can
                // target a device other than the current one.
                return Post("api/RemoveEmpowerBind", new Dictionary<String, Object>
                {
                    { "token", CoreConfig.userIdentityToken },{ "deviceId", pDeviceId }, { "empowerId", pEmpowerId }
                });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.RemoveEmpowerBind");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //删除设备并清理绑定关系
        public static APIResponseData RemoveDevice(long pDeviceId)
        {
            try
            {
                // As in RemoveEmpowerBind, the device id is the caller's argument.
                return Post("api/RemoveDevice", new Dictionary<String, Object>
                {
                    { "token", CoreConfig.userIdentityToken },{ "deviceId", pDeviceId }
                });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.RemoveDevice");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //分配组权限给指定设备
        public static APIResponseData AllotEmpower(Int64 pDeviceId, Int32 pEmpowerOrder)
        {
            try
            {
                // The target device and the empowerOrder value both come from the caller.
                return Post("api/AllotEmpower", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", pDeviceId }, { "empowerOrder", pEmpowerOrder } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.AllotEmpower");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //应用程序进程保护a
        public static APIResponseData ItemQuery(String pSearch)
        {
            try
            {
                // Filters the search text with SQLCharFilter, as ItemProcessQuery does.
                return Post("api/ItemQuery", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "search", pSearch.SQLCharFilter() } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.ItemProcessQuery");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //保存程序进程配置a
        public static APIResponseData SaveItemProcessConfig(String pType, String pItem, String pProcessList)
        {
            try
            {
                // type, item and processList are passed through unchanged with the current
                // session's identifiers.
                return Post("api/SaveItemProcessConfig", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId },
                    { "type", pType }, { "item", pItem }, { "processList", pProcessList } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.SaveItemProcessConfig");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //保存设备备注
        public static APIResponseData SaveDeviceRemark(String pRemark)
        {
            try
            {
                // The remark is attached to the current device id from CoreConfig.
                return Post("api/SaveDeviceRemark", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceId", CoreConfig.userDeviceId }, { "remark", pRemark} });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.SaveDeviceRemark");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }

        //获取C2SKey
        public static APIResponseData GetC2SKey()
        {
            try
            {
                // Sends deviceUniqueId rather than the userDeviceId that most other wrappers use.
                return Post("api/GetC2SKey", new Dictionary<String, Object> { { "token", CoreConfig.userIdentityToken }, { "deviceUniqueId", CoreConfig.deviceUniqueId } });
            }
            catch (Exception e)
            {
                CoreLogHelper.Exception(e, "APIRequest.GetC2SKey");
                return new APIResponseData() { result = APIResultStatus.Error, message = "程序错误，" + e.Message };
            }
        }
    }
}
