using System;

namespace MiriDor.models;

// 线路信息
public class LineConfigInfo
{
    // 线路类型:0全部地区，1指定地区
    public int Type { get; set; }

    // 线路地区_省份代码
    public string Province { get; set; }
    // 线路地区_省份名称
    public string ProvinceName { get; set; }

    // 线路地区_市代码
    public string City { get; set; }
    // 线路地区_市名称
    public string CityName { get; set; }

    // 线路地区_区代码
    public string Region { get; set; }
    //  线路地区_区名称
    public string RegionName { get; set; }

    // 线路地区状态：0默认，1停用
    public int RegionState { get; set; }
}
