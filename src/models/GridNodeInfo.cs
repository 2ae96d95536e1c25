/*
 * View model for one proxy node row: address, ports, credentials, bound process, traffic, ping
 * statistics and the window title it serves. SetPropertyChanged refreshes the bound columns and
 * also pushes the node's current address and credentials to CoreNodeNetworkCheck under AllotId.
 * StartNetworkCheck and StopNetworkCheck add and remove the row there by that same AllotId. A
 * private loop can also probe the node itself and ask the run page to switch it on failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading;
using MiriDor.cores;

namespace MiriDor.models;

// 节点节点数据
public class GridNodeInfo : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        // Handler exceptions are dropped so a failing binding cannot stop the refresh or the
        // checker update that follows it.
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
        // Raises only the listed display columns; raw fields such as SendFlow, ReviceFlow or
        // LastPing are not announced, so their text forms must be updated first.
        OnPropertyChanged("RowIsCheck");
        OnPropertyChanged("ProcessName");
        OnPropertyChanged("ProcessCount");
        OnPropertyChanged("TotalFlow");
        OnPropertyChanged("PingShow");
        OnPropertyChanged("PingColor");
        OnPropertyChanged("RegionName");
        OnPropertyChanged("NodeIpAddressCover");
        OnPropertyChanged("WindowTitle");
        // Runs on every full refresh, so whatever address and credentials the row holds at that
        // moment are what the checker gets.
        CoreNodeNetworkCheck.Update(this.AllotId, this.NodeIpAddress, this.NodeSocks5Port, this.NodeAccount, this.NodePassword);
    }

    /// <summary>
    /// <para>刷流量为0的属性数据改变</para>
    /// </summary>
    public void SetPropertyChangedForTotalFlow()
    {
        OnPropertyChanged("TotalFlow");
    }

    /// <summary>
    /// <para>设置属性数据改变</para>
    /// </summary>
    public void SetPropertyChanged(string pName)
    {
        OnPropertyChanged(pName);
    }

    // 临时关闭节点
    public bool SetTempNotProxy { get; set; } = false;

    /// <summary>
    /// <para>启动节点网络检测</para>
    /// </summary>
    public void StartNetworkCheck()
    {
        CoreNodeNetworkCheck.Add(this.AllotId, this.NodeIpAddress, this.NodeSocks5Port, this.NodeAccount, this.NodePassword);
    }

    /// <summary>
    /// <para>关闭节点网络检测</para>
    /// </summary>
    public void StopNetworkCheck()
    {
        Console.WriteLine("StopNetworkCheck");
        // Removal is keyed on AllotId alone, so call this while AllotId still holds the value it
        // was added with.
        CoreNodeNetworkCheck.Delete(this.AllotId);
    }

    // 节点网络检测处理
    private bool IsRunNetworkCheck = true;

    /// <summary>
    /// Endless loop for its own thread. Every five seconds, when CoreConfig enables node checking,
    /// it tests a socks5 connection with the row's credentials, and on failure it asks
    /// CoreRun.RunPage.switchNode to replace the node and logs the row.
    /// </summary>
    private void NetworkCheckThread()
    {
        while (true)
        {
            // Clearing IsRunNetworkCheck is the only way out; it is read once per pass, so
            // stopping can lag by up to five seconds.
            if (!IsRunNetworkCheck)
            {
                Console.WriteLine("IsRunNetworkCheck Stop");
                return;
            }
            // 检测是否开启Ping检测
            if (CoreConfig.enableNodeStateCheck && this.PingShow != "切换")
            {
                // Probing is skipped while PingShow holds the text "切换", so a row showing that
                // state is never switched again by this loop.
                try
                {
                    // 检测是否检测成功
                    if (CoreHelper.CheckSocks5(this.NodeIpAddress, this.NodeSocks5Port, this.NodeAccount, this.NodePassword))
                    {
                        // 检测成功，继续执行
                    }
                    else
                    {
                        // 检测失败，执行IP切换
                        String switchMessage = "";
                        // The row itself is passed, so any change switchNode makes shows up on
                        // this same instance.
                        CoreRun.RunPage.switchNode(this, ref switchMessage, false);
                        CoreLogHelper.Output($"检测到行[{this.RowIndex}]节点IP[{this.NodeIpAddressCover}]网络异常，执行切换", $"NodeNetworkCheckThread.failed", false);
                    }
                }
                catch
                {
                    // 异常忽略
                }
            }
            Thread.Sleep(5000);
        }
    }

    // 勾选状态
    public bool RowIsCheck { get; set; }

    // 节点行索引，以及INDEX
    public int RowIndex { get; set; }

    // 进程组ID
    public int ProcessGroupId { get; set; }

    // 分配授权ID
    public long AllotId { get; set; }

    // 地区名称
    public string RegionName { get; set; }

    // 地区序号
    public string RegionNumber { get; set; }

    // IP序号
    public string NodeNumber { get; set; }

    // IP地址
    public string NodeIpAddress { get; set; }

    // IP地址隐藏
    public string NodeIpAddressCover { get; set; }

    // socks5端口
    public int NodeSocks5Port { get; set; }

    // http端口
    public int NodeHttpPort { get; set; }

    // 代理账号
    public string NodeAccount { get; set; }

    // 代理密码
    public string NodePassword { get; set; }

    // 节点进程名
    public string ProcessName { get; set; }

    // 节点进程数量
    public int ProcessCount { get; set; }

    // 上传流量
    public long SendFlow { get; set; }

    // 下载流量
    public long ReviceFlow { get; set; }

    // 总流量
    public string TotalFlow { get; set; }

    // Ping显示
    public string PingShow { get; set; }

    // Ping颜色
    public string PingColor { get; set; }

    // Ping最后
    public int LastPing { get; set; }

    // Ping最小
    public int MinPing { get; set; }

    // Ping最大
    public int MaxPing { get; set; }

    // Ping平均
    public int AveragePing { get; set; }

    // PingHistory
    public List<int> PingHistory { get; set; }

    // 检测状态
    public bool PingState { get; set; }

    // Ping总共
    public int PingCount { get; set; }

    // Ping成功
    public int PingSuccess { get; set; }

    // Ping失败
    public int PingFailed { get; set; }

    // Ping连续失败
    public int PingFailedCount { get; set; }

    // Ping丢包率
    public float PingLost { get; set; }

    // Ping对象
    public Ping Ping = new Ping();

    // 硬件MAC
    public string HardwareMac { get; set; }

    // 硬件磁盘
    public string HardwareDisk { get; set; }

    // 最后切换时间
    public DateTime LastSwitchTime { get; set; }

    // 劫持的窗口标题
    public string WindowTitle { get; set; }
}
