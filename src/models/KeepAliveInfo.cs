using System;

namespace MiriDor.models;

// 心跳包信息
public class KeepAliveInfo
{
    // 套餐到期时间
    public DateTime EmpowerExpire { get; set; }

    // 窗口数量限制
    public int EmpowerWindowLimit { get; set; }

    // 认证Token
    public string Token { get; set; }

    // 消息状态码
    public int MessageCode { get; set; }
}
