/*
 * Run-time figures shared by the main window, the float window and the keep-alive: the time since
 * sign-in and the driver's traffic totals, both also as display text, the number of proxied
 * process groups, and whether the licensed nodes are loaded. Tick refreshes the time and traffic
 * once a second from CoreRun's counter thread.
 */
using System;
using MiriDor.cores;

namespace MiriDor
{
    public class CoreGlobal
    {
        public static string RuntimeTimeFormat = "00:00:00";        //运行时间
        public static string TotalFlowFormat = "0B";                //总流量
        public static long SendFlow = 0;                            //上传流量
        public static long ReviceFlow = 0;                          //下载流量
        public static int CurrentProxyNodeCount = 0;                //当前代理的进程组数量
        public static bool Ready = false;                           //节点已加载，可以开始代理
        public static DateTime StartTime = DateTime.Now;            //登录成功时间

        public static void Tick()
        {
            TimeSpan runtime = DateTime.Now - StartTime;
            RuntimeTimeFormat = ClassExtend.TryFormat("{0:00}:{1:00}:{2:00}", (int)runtime.TotalHours, runtime.Minutes, runtime.Seconds);
            long send = 0, revice = 0;
            if (Drive.GetFlow(ref send, ref revice))
            {
                SendFlow = send;
                ReviceFlow = revice;
            }
            TotalFlowFormat = CoreHelper.FlowFormat(SendFlow + ReviceFlow);
        }
    }
}
