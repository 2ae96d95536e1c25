/*
 * State for one process bound to a proxy node: its own and parent identity, group membership,
 * traffic counters, node link and, for emulators, the window found for it. Each public Get method
 * starts a thread that waits five seconds and looks up a window for Id. When a window is found,
 * the thread writes its title into NodeInfo and refreshes that row, which also updates the node
 * checker.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace MiriDor.models;

// 系统进程信息（劫持）
public class ProcessInfo
{
    // 进程组ID
    public int GroupId;

    // 当前时间进程
    public Process Current;

    // 父级进程
    public Process Parent;

    // 唯一ID
    public string UniqueId;

    // 进程ID
    public int Id;

    // 进程文件名
    public string Name;

    // 父ID
    public string ParentUniqueId;

    // 父级进程ID
    public int ParentId;

    // 父级进程文件名
    public string ParentName;

    // 父级进程创建时间
    public long ParentCreateTime;

    // 进程创建时间
    public long CreateTime;

    // 进程命令行
    public string CommandLine;

    /// <summary>
    /// <para>获取模拟器窗口句柄</para>
    /// </summary>
    public void GetSimulatorWindow()
    {
        // Uses a plain foreground thread, so a pending lookup can keep the application alive for
        // up to five seconds after the main window closes.
        new Thread(GetSimulatorWindowThread).Start();
    }

    /// <summary>
    /// <para>获取模拟器窗口句柄线程</para>
    /// </summary>
    void GetSimulatorWindowThread()
    {
        try
        {
            Thread.Sleep(5000);
            WindowInfo windowInfo;
            // Searches by the emulator's process id. The matching window's own process id is
            // stored separately, since it can differ from Id.
            windowInfo = WindowEnumerator.FindBySimulatorProcessId(Id);
            // When no window is found, all fields stay as they were. A null NodeInfo or any lookup
            // error is swallowed by the catch, so failures are silent.
            if (windowInfo != null)
            {
                SimulatorWindowProcessId = windowInfo.ProcessId;
                SimulatorWindowHandle = windowInfo.Hwnd;
                this.NodeInfo.WindowTitle = windowInfo.Title;
                // This full refresh also pushes the node's address and credentials to
                // CoreNodeNetworkCheck.
                this.NodeInfo.SetPropertyChanged();
            }
        }
        catch { }
    }

    /// <summary>
    /// <para>获取窗口标题</para>
    /// </summary>
    public void GetWindowTitle()
    {
        new Thread(GetWindowTitleThread).Start();
    }

    /// <summary>
    /// <para>获取窗口标题线程</para>
    /// </summary>
    void GetWindowTitleThread()
    {
        try
        {
            Thread.Sleep(5000);
            WindowInfo windowInfo;
            // Unlike the emulator lookup, this stores only the title and leaves the window handle
            // fields untouched.
            windowInfo = WindowEnumerator.FindByProcessId(Id);
            if (windowInfo != null)
            {
                this.NodeInfo.WindowTitle = windowInfo.Title;
                this.NodeInfo.SetPropertyChanged();
            }
        }
        catch { }
    }

    // 是否子窗口
    public bool IsGroup = false;

    // 进程是否退出
    public bool IsExit = false;

    // 组发送流量统计
    public long GroupSendFlow = 0;

    // 组接收流量统计
    public long GroupReviceFlow = 0;

    // 上次发送流量
    public long GroupLastSendFlow = 0;

    // 上次接收流量
    public long GroupLastReviceFlow = 0;

    // 组流量为0时间
    public int GrouFlowZeroTime = 0;

    // 程度运行状态
    public bool RunState = true;

    // 节点ID
    public long NodeId = 0;

    // 节点行
    public int NodeRowIndex = -1;

    // 节点使用
    public bool IsStart = false;

    // 窗口劫持
    public bool IsWindow = false;
    public bool IsWindowProxy = false;

    // 全局劫持
    public bool IsWindows = false;
    public bool IsWindowsProxy = false;

    // 释放状态
    public bool IsFreed = false;

    // 目标进程是否子进程
    public bool IsChild = false;

    public bool IsSubsidiary = false;

    public bool IsDisableLocal = false;

    // 发送流量统计
    public long SendFlow = 0;

    // 接收流量统计
    public long ReviceFlow = 0;

    // 节点信息类
    public GridNodeInfo NodeInfo = null;

    // 当前进程组主进程对象
    public ProcessInfo GroupInfo = null;

    // 模拟器序号
    public string SimulatorIndex = "";

    // 模拟器名称
    public string SimulatorName = "";

    // 硬件MAC
    public string HardwareMac = "-";

    // 硬件磁盘
    public string HardwareDisk = "-";

    // 模拟器窗口进程ID
    public int SimulatorWindowProcessId = 0;

    // 模拟器窗口句柄
    public IntPtr SimulatorWindowHandle = IntPtr.Zero;
}
