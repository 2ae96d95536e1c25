namespace MiriDor.models;

// 网络过滤规则
public class NetworkFilterPresupposeData
{
    /// <summary>
    /// 规则名称
    /// </summary>
    public string name { get; set; }

    /// <summary>
    /// 规则说明
    /// </summary>
    public string explain { get; set; }

    /// <summary>
    /// 规则完成名称
    /// </summary>
    public string file { get; set; }
}
