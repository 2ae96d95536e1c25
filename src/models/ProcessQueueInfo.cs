using System;

namespace MiriDor.models;

// 系统进程信息（待处理进程）
public class ProcessQueueInfo
{
    // 动作
    public int Action;

    // 进程ID
    public int ProcessId;

    // 参与处理的父进程对象
    public ProcessInfo ProcessInfo;

    // 父级进程创建时间
    public long ProcessCreateTime = 0;
}
