using System.Windows.Controls;

namespace MiriDor.models;

// 线路地区数据
public class LineRegionInfoV1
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

    // 地区运营商
    public string RegionOperator { get; set; }

    // 地区的IP平均负载
    public int NodeLoad { get; set; }

    // 地区的IP已分配数量
    public int NodeAllotCount { get; set; }

    // 地区的IP总计数量
    public int NodeCount { get; set; }

    // 地区绑定的省份行对象
    public ListBoxItem ProvinceListBoxItem { get; set; }

    // 地区绑定的省份复选框对象
    public CheckBox ProvinceCheckBox { get; set; }

    // 地区绑定的市行对象
    public ListBoxItem CityListBoxItem { get; set; }

    // 地区绑定的市复选框对象
    public CheckBox CityCheckBox { get; set; }

    // 地区绑定的行对象
    public ListBoxItem ListBoxItem { get; set; }

    // 地区绑定的复选框对象
    public CheckBox CheckBox { get; set; }

    // 地区绑定的状态标签背景色边框对象
    public Border StateBorder { get; set; }

    // 选择状态
    public bool? IsChecked { get; set; }

    // 地区的IP平均负载
    public double Load { get; set; }
}
