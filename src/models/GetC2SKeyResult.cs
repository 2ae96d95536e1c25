namespace MiriDor.models;

// 隧道加密协议信息
public class GetC2SKeyResult
{
    // 是否启用隧道加密协议
    public bool enable { get; set; }
    // 服务器IP:Port
    public string server { get; set; }
    // 隧道验证密钥
    public string vkey { get; set; }
}
