namespace MiriDor.models;

// 心跳包服务器信息
public class KeepAliveServerInfo
{
    // 服务器IP或域名
    public string server { get; set; }

    // 服务器端口
    public int port { get; set; }
}
