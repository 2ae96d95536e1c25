namespace MiriDor.models;

// 域名信息
public class HostsInfo
{
    // IP地址
    public string IPAddress { get; set; }

    // 域名
    public string Domain { get; set; }
}
