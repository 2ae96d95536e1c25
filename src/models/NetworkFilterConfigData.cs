/*
 * Row model for one network filter rule in a checkable grid. It holds each condition both as raw
 * data (enable, type, mode, ipaddress, port and their Limit flags) and as the display text shown
 * for it. Bindings learn of changes only when SetPropertyChanged is called.
 */
using System.ComponentModel;

namespace MiriDor.models;

// 网络过滤规则
public class NetworkFilterConfigData : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Exceptions from handlers are caught and ignored so refreshing a row never throws.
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
        // Announces the checkbox, name, index and the Show and Color strings only. The raw fields
        // and Limit flags raise nothing, so after changing one the caller must rewrite its display
        // string before calling this, or the grid keeps the old text.
        OnPropertyChanged("RowIsCheck");
        OnPropertyChanged("name");
        OnPropertyChanged("index");
        OnPropertyChanged("enableShow");
        OnPropertyChanged("enableColor");
        OnPropertyChanged("typeShow");
        OnPropertyChanged("modeShow");
        OnPropertyChanged("ipaddressShow");
        OnPropertyChanged("portShow");
    }

    // 勾选状态
    public bool RowIsCheck { get; set; }

    /// <summary>
    /// 规则名称
    /// </summary>
    public string name { get; set; }

    /// <summary>
    /// 当前加载规则序号
    /// </summary>
    public int index { get; set; }

    /// <summary>
    /// 是否永久启用
    /// </summary>
    public bool enable { get; set; }

    /// <summary>
    /// 是否永久启用
    /// </summary>
    public string enableShow { get; set; }

    /// <summary>
    /// 是否永久启用
    /// </summary>
    public string enableColor { get; set; }

    /// <summary>
    /// 限制类型
    /// </summary>
    public int type { get; set; }

    /// <summary>
    /// 限制类型
    /// </summary>
    public string typeShow { get; set; }

    /// <summary>
    /// 限制模式
    /// </summary>
    public int mode { get; set; }

    /// <summary>
    /// 限制模式
    /// </summary>
    public string modeShow { get; set; }

    /// <summary>
    /// 是否启用IP地址条件
    /// </summary>
    public bool ipaddressLimit { get; set; }

    /// <summary>
    /// IP地址范围
    /// </summary>
    public string ipaddress { get; set; }

    /// <summary>
    /// IP地址范围
    /// </summary>
    public string ipaddressShow { get; set; }

    /// <summary>
    /// 是否启用端口条件
    /// </summary>
    public bool portLimit { get; set; }

    /// <summary>
    /// 端口范围
    /// </summary>
    public string port { get; set; }

    /// <summary>
    /// 端口范围
    /// </summary>
    public string portShow { get; set; }
}
