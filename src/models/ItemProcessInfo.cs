namespace MiriDor.models;

// 进程线路匹配信息
public class ItemProcessInfo
{
    // 线路名称
    public string ItemName { get; set; }

    // 允许数据
    public string ItemProcessList { get; set; }
}
