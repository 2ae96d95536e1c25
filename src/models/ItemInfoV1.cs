namespace MiriDor.models;

// 线路信息
public class ItemInfoV1
{
    // 线路名称
    public string ItemName { get; set; }

    // 线路序号
    public string ItemNumber { get; set; }

    // 允许数据
    public string ItemProcessList { get; set; }
}
