/*
 * Row model for one process in the proxy grid: order, run state and colour, parent and own id,
 * name, region, address, hardware identifiers and traffic as preformatted strings.
 */
using System.ComponentModel;

namespace MiriDor.models;

// 进程数据
public class ProcessGridInfo : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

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
        // Announces only run state, colour, region, address and the two traffic strings.
        // nodeOrder, the ids, name, diskId and MAC raise nothing, so they must be set before the
        // row is bound.
        OnPropertyChanged("runState");
        OnPropertyChanged("runStateColor");
        OnPropertyChanged("region");
        OnPropertyChanged("ipAddress");
        OnPropertyChanged("flowSend");
        OnPropertyChanged("flowReceive");
    }

    // 序号
    public int nodeOrder { get; set; }

    // 断开状态
    public string runState { get; set; }

    // 断开状态颜色
    public string runStateColor { get; set; }

    // 父ID
    public int ppid { get; set; }

    // 进程ID
    public int pid { get; set; }

    // 进程名称
    public string name { get; set; }

    // 地区代码
    public string region { get; set; }

    // IP地址
    public string ipAddress { get; set; }

    // 硬盘ID
    public string diskId { get; set; }

    // MAC
    public string MAC { get; set; }

    // 发送流量
    public string flowSend { get; set; }

    // 接收流量
    public string flowReceive { get; set; }
}
