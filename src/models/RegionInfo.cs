namespace MiriDor.models;

// 地区负载信息
public class RegionInfo
{
    // 地区序号
    public string RegionNumber { get; set; }
    // 地区内可用IP数量
    public int NodeCount { get; set; }
    // 地区内已使用IP数量
    public int NodeAllotCount { get; set; }
}
