/*
 * Row model for one purchased plan order in a checkable list: purchase and expiry times,
 * line-region choice, pause window, bound device and window limit. Each raw value is paired with a
 * display string or colour that the caller sets. No property derives its text from another, so
 * LineShow, StateShow and the time strings must be kept in step by whoever loads the row. Only the
 * checkbox state is pushed to bindings, through SetPropertyChanged.
 */
using System;
using System.ComponentModel;

namespace MiriDor.models;

// 授权订单信息
public class EmpowerInfo : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Handler exceptions are swallowed so a broken binding cannot abort the update that raised it.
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
        // Needed after changing RowIsCheck from code, since the auto-property setter raises
        // nothing.
        OnPropertyChanged("RowIsCheck");
    }

    // 勾选状态
    public bool RowIsCheck { get; set; }

    // 订单ID
    public long Id { get; set; }

    // 订单状态：0待开通，1已开通
    public int State { get; set; }

    // 购买数量
    public int Number { get; set; }

    // 购买时间
    public DateTime BuyTime { get; set; }

    // 到期时间
    public DateTime Expire { get; set; }

    // 是否绑定设备
    public bool Bind { get; set; }

    // 线路类型:0全部地区，1指定地区
    public int LineType { get; set; }

    // 线路地区省份代码
    public string LineProvince { get; set; }

    // 线路地区城市代码
    public string LineCity { get; set; }

    // 线路地区地区代码
    public string LineRegion { get; set; }

    // 线路地区省份名称
    public string LineProvinceName { get; set; }

    // 线路地区城市名称
    public string LineCityName { get; set; }

    // 线路地区地区名称
    public string LineRegionName { get; set; }

    // 线路地区状态，0默认、1停用
    public int LineRegionState { get; set; }

    // 套餐限制时间
    public DateTime StopTime { get; set; }

    // 套餐暂停时间
    public int StopExpire { get; set; }

    // 套餐下次可用时间
    public DateTime StopInvalid { get; set; }

    // 设备ID
    public long DeviceId { get; set; }

    // 设备备注
    public string DeviceRemark { get; set; }

    // 设备在线状态
    public bool DeviceOnlineState { get; set; }

    // 设备登录时间
    public DateTime DeviceLoginTime { get; set; }

    // 窗口数量限制
    public int WindowLimit { get; set; }

    // 购买时间描述
    public string BuyTimeShow { get; set; }

    // 到期时间描述
    public string ExpireTime { get; set; }

    // 线路类型显示文本
    public string LineShow { get; set; }

    // 订单状态显示文本
    public string StateShow { get; set; }

    // 订单状态显示文本颜色
    public string StateColor { get; set; }

    // 套餐绑定设备持续时间显示文本
    public string DeviceOnlineTime { get; set; }

    // 是否限制窗口显示文本
    public string ShowWindowLimit { get; set; }
}
