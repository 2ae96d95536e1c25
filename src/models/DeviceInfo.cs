/*
 * Row model for one device in a checkable list: its activation plan, chosen line region, traffic
 * and the display strings the grid shows. The caller fills both the raw values and their text and
 * colour forms, and nothing here derives one from the other. Only the checkbox state is announced
 * to bindings, through SetPropertyChanged. Every other property is a plain auto-property, so this
 * class pushes no later change to the view.
 */
using System;
using System.ComponentModel;

namespace MiriDor.models;

// 当前设备信息
public class DeviceInfo : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Swallows any exception a handler throws, so a failing binding never reaches the code that
    /// changed the row.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        try
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        catch { }
    }

    /// <summary>
    /// <para>设置属性数据改变</para>
    /// </summary>
    public void SetPropertyChanged()
    {
        // Call after setting RowIsCheck in code, because the setter itself raises nothing.
        OnPropertyChanged("RowIsCheck");
    }

    // 勾选状态
    public bool RowIsCheck { get; set; }

    // 设备ID
    public long Id { get; set; }

    // 设备备注
    public string DeviceRemark { get; set; }

    // 设备在线状态
    public bool DeviceOnlineState { get; set; }

    // 设备登录时间
    public DateTime DeviceLoginTime { get; set; }

    // 设备序号
    public int DeviceNumber { get; set; }

    // 客户端版号
    public string ClientVersion { get; set; }

    // 设备激活订单数量
    public int EmpowerOrder { get; set; }

    // 设备激活订单编号
    public long EmpowerId { get; set; }

    // 设备激活状态：0：未激活、1激活成功
    public int EmpowerState { get; set; }

    // 设备激活订单套餐份数
    public int EmpowerNumber { get; set; }

    // 设备激活订单到期时间
    public DateTime EmpowerExpire { get; set; }

    // 设备所属线路类型 0默认线路，1：指定线路
    public int LineType { get; set; }

    // 设备所属线路省份代码
    public string LineProvince { get; set; }

    // 设备所属线路城市代码
    public string LineCity { get; set; }

    // 设备所属线路地区代码
    public string LineRegion { get; set; }

    // 设备所属线路省份名称
    public string LineProvinceName { get; set; }

    // 设备所属线路城市名称
    public string LineCityName { get; set; }

    // 设备所属线路地区名称
    public string LineRegionName { get; set; }

    // 设备状态描述
    public string StateShow { get; set; }

    // 设备状态文本颜色
    public string StateColor { get; set; }

    // 设备连接持续时间
    public string OnlineTime { get; set; }

    // 设备连接登录时间
    public string LoginTime { get; set; }

    // 订单到期时间描述
    public string ExpireShow { get; set; }

    // 设备总计流量
    public long TotalFlow { get; set; }

    // 设备总计流量描述
    public string TotalFlowShow { get; set; }

    // 设备受授权数量已使用描述
    public string EmpowerNumberShow { get; set; }

    // 设备激活状态描述
    public string EmpowerStateShow { get; set; }

    // 设备激活状态文本颜色
    public string EmpowerStateColor { get; set; }
}
