/*
 * Row model for one plan order summary: order number, count, window limit, expiry, pause times,
 * whether this device is activated under it and how many devices use it. Raw numbers and their
 * display strings sit side by side, and the caller sets both. Only RowIsCheck is reported to
 * bindings.
 */
using System;
using System.ComponentModel;

namespace MiriDor.models;

// 授权订单信息
public class EmpowerInfoV1 : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Exceptions from subscribers are discarded so notification never throws.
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
        // Call after setting RowIsCheck from code, because its setter is silent.
        OnPropertyChanged("RowIsCheck");
    }

    // 勾选状态
    public bool RowIsCheck { get; set; }

    // 授权订单序号
    public int Order { get; set; }

    // 授权订单数量
    public int Count { get; set; }

    // 窗口数量限制
    public int WindowLimit { get; set; }

    // 授权订单到期时间
    public DateTime Expire { get; set; }

    // 授权订单状态，0待开通，1已开通
    public int State { get; set; }

    // 套餐激活时间
    public DateTime StopTime { get; set; }

    // 套餐暂停时间
    public int StopExpire { get; set; }

    // 套餐下次可用时间
    public DateTime StopInvalid { get; set; }

    // 当前设备是否激活
    public int IsCurrentDevice { get; set; }

    // 已导入授权设备数量
    public int DeviceOnlineCount { get; set; }

    // 套餐描述
    public string ExpireShow { get; set; }

    // 套餐到期时间
    public string ExpireTimeShow { get; set; }

    // 授权订单状态描述
    public string StateShow { get; set; }

    // 授权订单状态文本颜色
    public string StateColor { get; set; }

    // 窗口数量限制
    public string WindowLimitShow { get; set; }

    // 当前设备是否激活
    public string IsCurrentDeviceShow { get; set; }
}
