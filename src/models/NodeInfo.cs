namespace MiriDor.models;

// 节点节点数据
public class NodeInfo
{
    // 行索引，以及INDEX
    public int RowIndex { get; set; }

    // 分配授权ID
    public long AllotId { get; set; }

    // 地区名称
    public string RegionName { get; set; }

    // 地区序号
    public string RegionNumber { get; set; }

    // IP序号
    public string NodeNumber { get; set; }

    // IP地址
    public string NodeIpAddress { get; set; }

    // IP地址隐藏
    public string NodeIpAddressCover { get; set; }

    // socks5端口
    public int NodeSocks5Port { get; set; }

    // http端口
    public int NodeHttpPort { get; set; }

    // 代理账号
    public string NodeAccount { get; set; }

    // 代理密码
    public string NodePassword { get; set; }

    // 节点运行状态
    public bool RunState { get; set; }

    // 分配总计数量
    public int AllotCount { get; set; }

    // 节点隧道域名
    public string NodePublicDomain { get; set; }

    // 节点的公网出口IP地址
    public string NodeTruePublicIPAddress { get; set; }

    // 节点的公网出口地区
    public string NodeTrueRegionName { get; set; }
}
