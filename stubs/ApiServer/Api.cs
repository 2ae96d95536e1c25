/*
 * ApiServer - a stand-in for the service's API server that this client talks to; NOT the real
 * service. This file: the endpoint handlers, each computing its answer from the in-memory state
 * and the request. It stands for a licence server that always refuses: nothing grants a licence.
 * It also stands for the sign-up service the registration page calls (plain JSON answers, no
 * envelope) and for its SMS gateway: the code is printed on the console.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ApiServer;

public class Api
{
    // Result codes known to the client (APIResultStatus).
    const int Ok = 0, Fail = 1, UserSigninFail = 101, IdentityFail = 104, Refused = 403, NotFound = 404;
    const string NoDate = "0001-01-01T00:00:00";

    readonly State st;
    readonly Dictionary<string, Func<Dictionary<string, string>, Reply>> routes;
    readonly Dictionary<string, Func<Dictionary<string, string>, object>> signUp;

    public Api(State state)
    {
        st = state;
        routes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["UserLogin"] = UserLogin,
            ["UserLogout"] = f => WithSession(f, s => { EndSession(s); return Done(); }),
            ["KeepAlive"] = KeepAlive,
            ["GetServerTimestamp"] = _ => new Reply(Ok, "", DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            ["GetEmpower"] = f => WithSession(f, s => Done(EmpowerData(s))),
            ["RefreshEmpower"] = f => WithSession(f, s => Done(EmpowerData(s))),
            ["GetEmpowers"] = f => WithSession(f, _ => Done(new List<object>())),
            ["AllotEmpower"] = f => WithSession(f, _ => Done(AllotRefusal())),
            ["GetNodes"] = f => WithSession(f, _ => Refuse()),
            ["RequestNode"] = f => WithSession(f, _ => Refuse()),
            ["UpdateNode"] = f => WithSession(f, _ => Refuse()),
            ["RemoveEmpowerBind"] = f => WithSession(f, _ => Refuse()),
            ["ReleaseNode"] = _ => Refuse(),
            ["ReleaseNodeV2"] = _ => Refuse(),
            ["GetDevices"] = f => WithSession(f, GetDevices),
            ["RemoveDevice"] = f => WithSession(f, s => RemoveDevice(s, f)),
            ["SaveDeviceRemark"] = f => WithDevice(f, (s, d) => { d.Remark = Get(f, "remark"); return Done(); }),
            ["GetLineRegions"] = f => WithSession(f, _ => Done(st.Regions.Select(r => { r.IsChecked = null; return r; }).ToList())),
            ["SaveLineConfig"] = f => WithDevice(f, (s, d) => SaveLineConfig(d, f)),
            ["ItemQuery"] = f => WithSession(f, _ => Done(Search(f).Select(p => new { p.ItemName, p.ItemNumber, p.ItemProcessList }).ToList())),
            ["ItemProcessQuery"] = f => WithSession(f, _ => Done(Search(f).Select(p => new { p.ItemName, p.ItemProcessList }).ToList())),
            ["SaveItemProcessConfig"] = f => WithDevice(f, (s, d) => SaveItemProcessConfig(d, f)),
            ["SaveProcess"] = f => WithDevice(f, (s, d) => { d.ProcessList = Get(f, "processList"); return Done(); }),
        };
        signUp = new(StringComparer.OrdinalIgnoreCase)
        {
            ["AgentInfor/GetAgentInforBySession"] = GetAgentInfor,
            ["AgentInfor/SmsByPhone"] = SmsByPhone,
            ["BasUserInfor/PCUserRegister"] = PCUserRegister,
        };
    }

    public Reply Handle(string name, Dictionary<string, string> f)
    {
        if (!routes.TryGetValue(name, out var handler)) return new Reply(NotFound, "unknown api", null);
        lock (st.Lock) return handler(f);
    }

    /// The sign-up service's answer for that path, or null when the path is not one of its own.
    public object HandleSignUp(string path, Dictionary<string, string> f)
    {
        if (!signUp.TryGetValue(path, out var handler)) return null;
        lock (st.Lock) return handler(f);
    }

    // ---------- helpers ----------
    static string Get(Dictionary<string, string> f, string key) => f.TryGetValue(key, out var v) ? v ?? "" : "";
    static Reply Done(object data = null) => new(Ok, "", data);
    static Reply Refuse() => new(Refused, "未授权", null);
    static string Iso(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
    static string NewId() => Guid.NewGuid().ToString("N");

    static string Md5Hex(string s) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    static long ToLong(string s) => long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    Reply WithSession(Dictionary<string, string> f, Func<Session, Reply> body) =>
        st.Sessions.TryGetValue(Get(f, "token"), out var s) ? body(s) : new Reply(IdentityFail, "身份验证失败，请重新登录", null);

    /// Resolves the account's device named by "deviceId" (the session's device when absent).
    Reply WithDevice(Dictionary<string, string> f, Func<Session, Device, Reply> body) => WithSession(f, s =>
    {
        string raw = Get(f, "deviceId").Trim();
        long id = raw == "" ? s.DeviceId : ToLong(raw);
        var d = st.Devices.FirstOrDefault(x => x.Id == id && x.Username == s.Username);
        return d == null ? new Reply(Fail, "设备不存在", null) : body(s, d);
    });

    Account AccountOf(Session s) => st.Accounts.First(a => a.Username == s.Username);

    void EndSession(Session s)
    {
        st.Sessions.Remove(s.Token);
        var d = st.Devices.FirstOrDefault(x => x.Id == s.DeviceId);
        if (d != null && !st.Sessions.Values.Any(x => x.DeviceId == d.Id)) d.Online = false;
    }

    // ---------- account / session ----------
    Reply UserLogin(Dictionary<string, string> f)
    {
        string user = Get(f, "username"), pass = Get(f, "password"), sign = Get(f, "sign");
        var acc = st.Accounts.FirstOrDefault(a => a.Username == user);
        if (acc == null || !string.Equals(Md5Hex(acc.Password), pass.Trim(), StringComparison.OrdinalIgnoreCase))
            return new Reply(UserSigninFail, "账户名称或账户密码错误", null);

        var dev = sign == "" ? null : st.Devices.FirstOrDefault(d => d.Username == acc.Username && d.Sign == sign);
        if (dev == null)
        {
            long id = st.NextDeviceId++;
            string deviceName = Get(f, "deviceName");
            dev = new Device { Id = id, Username = acc.Username, Sign = NewId(), Remark = deviceName != "" ? deviceName : "设备" + id };
            st.Devices.Add(dev);
        }
        dev.Online = true;
        dev.LoginTime = DateTime.Now;
        dev.ClientVersion = Get(f, "clientVersion");

        var s = new Session { Token = NewId(), SessionId = NewId(), Username = acc.Username, DeviceId = dev.Id };
        st.Sessions[s.Token] = s;

        return Done(new
        {
            s.Token, s.SessionId, acc.AgentQQ, DeviceSign = dev.Sign,
            ProcessRules = dev.ProcessList ?? acc.ProcessRules,
            DeviceRemark = dev.Remark, DeviceId = dev.Id, EmpowerId = 0L, EmpowerExpire = NoDate,
            LineType = dev.LineType, LineProvince = "all", LineCity = "all", LineRegion = "all",
            LineProvinceName = "", LineCityName = "", LineRegionName = "", LineRegionState = 0,
            LineRegions = dev.LineRegions, WindowLimit = 0, EmpowerOrder = 0,
            EmpowerItem = dev.Item, EmpowerItemName = dev.ItemName, MessageCode = 0,
        });
    }

    Reply KeepAlive(Dictionary<string, string> f) => WithSession(f, s =>
    {
        var d = st.Devices.FirstOrDefault(x => x.Id == s.DeviceId);
        if (d != null)
        {
            d.TotalFlow = ToLong(Get(f, "sendFlow")) + ToLong(Get(f, "reviceFlow"));
            d.Online = true;
        }
        return Done(new { EmpowerExpire = NoDate, EmpowerWindowLimit = 0, s.Token, MessageCode = 0 });
    });

    // ---------- sign-up service (RegPage) ----------
    object GetAgentInfor(Dictionary<string, string> f)
    {
        var a = st.Agents.FirstOrDefault(x => x.AgentSessionId == Get(f, "AgentSessionId"));
        return new { agentQQNumber = a?.AgentQQNumber ?? "", agentAlias = a?.AgentAlias ?? "" };
    }

    /// The SMS gateway: the code goes to this console; the token the client posts back as
    /// smsMD5Code is the MD5 of the phone and the code.
    object SmsByPhone(Dictionary<string, string> f)
    {
        string phone = Get(f, "Phone");
        if (st.Accounts.Any(a => a.Username == phone)) return new { result = 1020, code = "" };
        string code = Random.Shared.Next(1000000).ToString("D6", CultureInfo.InvariantCulture);
        Console.WriteLine($"SMS code for {phone}: {code}");
        return new { result = Ok, code = Md5Hex(phone + code) };
    }

    object PCUserRegister(Dictionary<string, string> f)
    {
        string phone = Get(f, "moiblePhone"), password = Get(f, "passwordPlaintext");
        if (new[] { phone, password, Get(f, "qq"), Get(f, "smsCode"), Get(f, "smsMD5Code") }.Contains(""))
            return new { result = 1022 };
        if (Md5Hex(phone + Get(f, "smsCode")) != Get(f, "smsMD5Code")) return new { result = 1023 };
        if (st.Accounts.Any(a => a.Username == phone)) return new { result = 1025 };
        st.Accounts.Add(new Account { Username = phone, Password = password, QQ = Get(f, "qq") });
        return new { result = Ok };
    }

    // ---------- licences: always refused ----------
    object EmpowerData(Session s)
    {
        var d = st.Devices.FirstOrDefault(x => x.Id == s.DeviceId);
        return new
        {
            EmpowerId = 0L, EmpowerExpire = NoDate, LineType = d?.LineType ?? 1,
            LineProvince = "all", LineCity = "all", LineRegion = "all",
            LineProvinceName = "", LineCityName = "", LineRegionName = "", LineRegionState = 0, WindowLimit = 0,
        };
    }

    static object AllotRefusal() => new
    {
        MessageCode = 1, EmpowerId = 0L, EmpowerOrder = 0, EmpowerExpire = NoDate, LineType = 0,
        LineRegions = "", WindowLimit = 0, ProcessRules = "", EmpowerItem = "", EmpowerItemName = "",
    };

    // ---------- devices ----------
    Reply GetDevices(Session s)
    {
        int n = 0;
        return Done(st.Devices.Where(d => d.Username == s.Username).Select(d => new
        {
            RowIsCheck = false, d.Id, DeviceRemark = d.Remark, DeviceOnlineState = d.Online,
            DeviceLoginTime = Iso(d.LoginTime), DeviceNumber = ++n, d.ClientVersion,
            EmpowerOrder = 0, EmpowerId = 0L, EmpowerState = 0, EmpowerNumber = 0, EmpowerExpire = NoDate,
            StateShow = d.Online ? "在线" : "离线", StateColor = d.Online ? "#10B981" : "#9CA3AF",
            OnlineTime = "", LoginTime = d.LoginTime == DateTime.MinValue ? "" : d.LoginTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ExpireShow = "未授权", d.TotalFlow, TotalFlowShow = FlowShow(d.TotalFlow),
            EmpowerNumberShow = "", EmpowerStateShow = "未授权", EmpowerStateColor = "#9CA3AF",
        }).ToList());
    }

    static string FlowShow(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int u = 0;
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return v.ToString(u == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + units[u];
    }

    Reply RemoveDevice(Session s, Dictionary<string, string> f)
    {
        long id = ToLong(Get(f, "deviceId"));
        var d = st.Devices.FirstOrDefault(x => x.Id == id && x.Username == s.Username);
        if (d == null) return new Reply(Fail, "设备不存在或不属于当前账户", null);
        st.Devices.Remove(d);
        foreach (var t in st.Sessions.Values.Where(x => x.DeviceId == id).Select(x => x.Token).ToList())
            st.Sessions.Remove(t);
        return Done();
    }

    // ---------- lines and projects ----------
    static Reply SaveLineConfig(Device d, Dictionary<string, string> f)
    {
        if (!int.TryParse(Get(f, "type").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int type))
            return new Reply(Fail, "线路类型错误", null);
        d.LineType = type;
        d.LineRegions = Get(f, "regions");
        return Done();
    }

    IEnumerable<Project> Search(Dictionary<string, string> f)
    {
        string q = Get(f, "search").Trim();
        return st.Projects.Where(p => p.ItemNumber != "simulator" &&
            (q == "" || p.ItemName.Contains(q, StringComparison.OrdinalIgnoreCase)));
    }

    Reply SaveItemProcessConfig(Device d, Dictionary<string, string> f)
    {
        string type = Get(f, "type"), item = Get(f, "item");
        string number, name, list;
        switch (type)
        {
            case "item":
                var p = st.Projects.FirstOrDefault(x => x.ItemNumber == item && x.ItemNumber != "simulator");
                if (p == null) return Done(new { MessageCode = 2, ProcessList = "" });
                (number, name, list) = (p.ItemNumber, p.ItemName, p.ItemProcessList);
                break;
            case "simulator":
                var sim = st.Projects.FirstOrDefault(x => x.ItemNumber == "simulator");
                (number, name, list) = ("simulator", sim?.ItemName ?? "模拟器", sim?.ItemProcessList ?? "");
                break;
            case "custom":
                (number, name, list) = ("custom", "", Get(f, "processList"));
                break;
            default:
                return Done(new { MessageCode = 1, ProcessList = "" });
        }
        d.Item = number;
        d.ItemName = name;
        d.ProcessList = list;
        return Done(new { MessageCode = 0, ProcessList = list });
    }
}
