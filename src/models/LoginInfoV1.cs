using System;

namespace MiriDor.models;

// 登录信息
public class LoginInfoV1
{
    // 认证Token
    public string Token { get; set; }

    // 会话ID
    public string SessionId { get; set; }

    // 代理QQ
    public string AgentQQ { get; set; }

    // 设备签名
    public string DeviceSign { get; set; }

    // 进程匹配规则
    public string ProcessRules { get; set; }

    // 设备备注
    public string DeviceRemark { get; set; }

    // 设备ID
    public long DeviceId { get; set; }

    // 授权订单ID
    public long EmpowerId { get; set; }

    // 授权订单到期时间
    public DateTime EmpowerExpire { get; set; }

    // 线路类型，0默认、1指定
    public int LineType { get; set; }

    // 线路地区_省份代码
    public string LineProvince { get; set; }

    // 线路地区_市代码
    public string LineCity { get; set; }

    // 线路地区_区代码
    public string LineRegion { get; set; }

    // 线路地区_省份名称
    public string LineProvinceName { get; set; }

    // 线路地区_市名称
    public string LineCityName { get; set; }

    // 线路地区_区名称
    public string LineRegionName { get; set; }

    // 线路地区_区状态
    public int LineRegionState { get; set; }

    // 指定线路IP文件
    public string LineRegions { get; set; }

    // 窗口数量限制
    public int WindowLimit { get; set; }

    // 授权订单序号
    public int EmpowerOrder { get; set; }

    // 线路类型，0必选、1可选
    public string EmpowerItem { get; set; }

    // 线路名称
    public string EmpowerItemName { get; set; }

    // 消息状态码
    public int MessageCode { get; set; }
}
