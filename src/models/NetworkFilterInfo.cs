/*
 * Parsed form of one filter rule, kept as public fields with the starting values set here.
 */
using System;

namespace MiriDor.models;

// 网络过滤规则
public class NetworkFilterInfo
{
    public string ItemNumber = "*";
    public int Type = -1;
    public int Mode = -1;
    public int LimitPort = 0;
    public int MinPort = -1;
    public int MaxPort = -1;
    public int LimitIp = 0;
    public int IpAddress = -1;
    public int IpAddressMin = -1;
    public int IpAddressMax = -1;
    /// <summary>
    /// The V5 address bounds are long, unlike the int address fields above.
    /// </summary>
    public long IpAddressMinV5 = -1;
    public long IpAddressMaxV5 = -1;
    public string IpAddressString = "";
}
