using System;

namespace MiriDor.models;

// 套餐
public class AllotEmpower
{
    // 消息状态码
    public int MessageCode { get; set; }

    // 套餐ID
    public long EmpowerId { get; set; }

    // 套餐序号
    public int EmpowerOrder { get; set; }

    // 订单到期时间
    public DateTime EmpowerExpire { get; set; }

    // 地区类型，0单个、1多个
    public int LineType { get; set; }

    // 切换线路范围
    public string LineRegions { get; set; }

    // 窗口数量限制
    public int WindowLimit { get; set; }

    // 进程规则匹配，为空全局劫持
    public string ProcessRules { get; set; }

    // 线路类型，0必选、1可选
    public string EmpowerItem { get; set; }

    // 线路名称
    public string EmpowerItemName { get; set; }
}
