/*
 * ApiServer - a stand-in for the service's API server that this client talks to; NOT the real
 * service. This file: the in-memory state (accounts, devices, sessions, regions, projects,
 * agents), loaded at start from the data files accounts.json, regions.json, projects.json and
 * agents.json.
 */
using System.Text.Json;

namespace ApiServer;

public class Account
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string AgentQQ { get; set; } = "";
    public string ProcessRules { get; set; } = "";
    public string QQ { get; set; } = "";
}

public class Agent
{
    public string AgentSessionId { get; set; } = "";
    public string AgentQQNumber { get; set; } = "";
    public string AgentAlias { get; set; } = "";
}

public class Region
{
    public string RegionProvince { get; set; } = "";
    public string RegionProvinceName { get; set; } = "";
    public string RegionCity { get; set; } = "";
    public string RegionCityName { get; set; } = "";
    public string RegionNumber { get; set; } = "";
    public string RegionName { get; set; } = "";
    public string RegionOperator { get; set; } = "";
    public int NodeLoad { get; set; }
    public int NodeAllotCount { get; set; }
    public int NodeCount { get; set; }
    public int RegionDialEffectiveTime { get; set; }
    public int RegionState { get; set; }
    public bool? IsChecked { get; set; }
}

public class Project
{
    public string ItemNumber { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string ItemProcessList { get; set; } = "";
}

public class Device
{
    public long Id;
    public string Username = "";
    public string Sign = "";
    public string Remark = "";
    public bool Online;
    public DateTime LoginTime = DateTime.MinValue;
    public string ClientVersion = "";
    public long TotalFlow;
    public int LineType = 1;
    public string LineRegions = "";
    public string Item = "custom";
    public string ItemName = "";
    public string ProcessList;   // null = not saved, use the account's rules
}

public class Session
{
    public string Token = "";
    public string SessionId = "";
    public string Username = "";
    public long DeviceId;
}

public class State
{
    public readonly object Lock = new();
    public List<Account> Accounts = new();
    public List<Region> Regions = new();
    public List<Project> Projects = new();
    public List<Agent> Agents = new();
    public List<Device> Devices = new();
    public Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);
    public long NextDeviceId = 1001;

    public static State Load(string dir)
    {
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        T Read<T>(string file) where T : new()
        {
            string path = Path.Combine(dir, file);
            if (!File.Exists(path)) { Console.Error.WriteLine($"warning: {path} not found"); return new T(); }
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), opts) ?? new T();
        }
        return new State
        {
            Accounts = Read<List<Account>>("accounts.json"),
            Regions = Read<List<Region>>("regions.json"),
            Projects = Read<List<Project>>("projects.json"),
            Agents = Read<List<Agent>>("agents.json"),
        };
    }
}
