using System.Diagnostics;

namespace MiriDor.models;

// 系统进程信息读取
public class ProcessReadInfo
{
    // PID
    public string OnlyId;

    // 进程ID
    public int Id;

    // 进程创建时间
    public long CreateTime;

    // 进程对象
    public Process Process;
}
