namespace MiriDor.models;

// 线路地区数据
public class LineRegionInfo
{
    // 地区省份代码
    public string RegionProvince { get; set; }
    // 地区省份名称
    public string RegionProvinceName { get; set; }

    // 地区市代码
    public string RegionCity { get; set; }
    // 地区市名称
    public string RegionCityName { get; set; }

    // 地区地区代码
    public string RegionNumber { get; set; }
    // 地区地区名称
    public string RegionName { get; set; }

    // 地区内可用IP数量
    public int NodeCount { get; set; }

    // 选择状态
    public bool? IsChecked { get; set; }
}
