/*
 * The client's running state: the main window and the pages and windows it hosts, whether the user
 * is signed in and the process rules in force. It minimizes to the tray, exits, shows notices and
 * the float window, keeps the session alive, and Start() starts, once after sign-in, everything that
 * runs from then on: network filter, node checks, process monitor, the one-second counters, the
 * float window, server time calibration and log clean-up.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using MiriDor.cores;
using MiriDor.models;
using MiriDor.pages;
using MiriDor.windows;

namespace MiriDor
{
    public class CoreRun
    {
        public static MainWindow MainWindow = null;
        public static SigninPage SigninPage = null;
        public static RegPage RegPage = null;
        public static RunPage RunPage = null;
        public static EmpowerPage EmpowerPage = null;
        public static DevicePage DevicePage = null;
        public static ConfigWindow ConfigWindow = null;
        public static NetworkFilterWindow NetworkFilterWindow = null;
        public static FloatWindow FloatWindow = null;

        public static bool UserSigninState = false;                     //已登录
        public static bool IsExitProgram = false;                       //正在退出
        public static List<string> ProcessRuleList = new List<string>();  //代理进程规则
        private static bool IsStarted = false;

        public static void Init(MainWindow pMainWindow)
        {
            MainWindow = pMainWindow;
        }

        private static void Invoke(Action pAction)
        {
            Application.Current.Dispatcher.Invoke(pAction);
        }

        /// <summary>
        /// 最小化到托盘
        /// </summary>
        public static void Mini()
        {
            // Exiting closes the main window, whose Closing handler would otherwise bring the tray
            // icon back after Exit hid it.
            if (IsExitProgram) return;
            Invoke(() =>
            {
                MainWindow.ShowInTaskbar = false;
                MainWindow.WindowState = WindowState.Minimized;
                MainWindow.NotifyIconShow(true);
            });
        }

        /// <summary>
        /// 退出客户端; false when it did not exit
        /// </summary>
        public static bool Exit()
        {
            try
            {
                IsExitProgram = true;
                CoreConfig.isExitProgram = true;
                if (UserSigninState) APIRequest.Logout();
                Invoke(() =>
                {
                    MainWindow.NotifyIconShow(false);
                    Application.Current.Shutdown();
                });
                // Loops started by the pages are foreground threads; the process ends once the
                // log writer has flushed.
                new Thread(() =>
                {
                    CoreLogHelper.QueueThread?.Join(3000);
                    Environment.Exit(0);
                }) { IsBackground = true }.Start();
                return true;
            }
            catch (Exception ex)
            {
                IsExitProgram = false;
                CoreConfig.isExitProgram = false;
                CoreLogHelper.Exception(ex, "CoreRun.Exit");
                return false;
            }
        }

        public static void ShowFlowWindow()
        {
            Invoke(() =>
            {
                if (FloatWindow == null) FloatWindow = new FloatWindow();
                FloatWindow.Show();
            });
        }

        public static void HideFlowWindow()
        {
            Invoke(() =>
            {
                if (FloatWindow != null) FloatWindow.Close();
            });
        }

        /// <summary>
        /// Notice with a link button; pIsDisableAnimation shows it in place without sliding in.
        /// </summary>
        public static void CreateNoticWindow(string pNoticTitle, string pNoticContent, string pUrl, string pUrlButtonText, int pAutoTimeout, string pTitle, bool pIsDisableAnimation, bool pIsClosed)
        {
            if (CoreConfig.disableAllNotice) return;
            Invoke(() => new NoticeWindow(pIsDisableAnimation).Open(pNoticTitle, pNoticContent, pUrl, pUrlButtonText, pAutoTimeout, pTitle));
        }

        /// <summary>
        /// Notice; pIsClosed false hides its close button.
        /// </summary>
        public static void CreateNoticWindow(string pNoticTitle, string pNoticContent, int pAutoTimeout, string pTitle, bool pIsDisableAnimation, bool pIsClosed)
        {
            if (CoreConfig.disableAllNotice) return;
            Invoke(() => new NoticeWindow(pIsDisableAnimation).Open(pNoticTitle, pNoticContent, pAutoTimeout, pTitle, null, pIsClosed));
        }

        /// <summary>
        /// 心跳保持: every 10 seconds while signed in, and copies what the server answers into
        /// CoreConfig.
        /// </summary>
        public static void KeepAliveInitThread(object pParams)
        {
            while (UserSigninState && !IsExitProgram)
            {
                Thread.Sleep(10000);
                try
                {
                    APIResponseData response = APIRequest.KeepAlive();
                    if (response.result != 0) continue;
                    KeepAliveInfo info = CoreHelper.JsonToObject<KeepAliveInfo>(response.data);
                    CoreConfig.userEmpowerExpire = info.EmpowerExpire;
                    CoreConfig.userWindowLimit = info.EmpowerWindowLimit;
                    if (!string.IsNullOrEmpty(info.Token)) CoreConfig.userIdentityToken = info.Token;
                }
                catch (Exception ex)
                {
                    CoreLogHelper.Exception(ex, "CoreRun.KeepAliveInitThread");
                }
            }
        }

        /// <summary>
        /// 登录成功后启动运行组件
        /// </summary>
        public static void Start()
        {
            if (IsStarted) return;
            IsStarted = true;
            CoreGlobal.StartTime = DateTime.Now;

            NetworkFilter.Enable();
            CoreNodeNetworkCheck.StartRun();
            ProcessMonitor.Start();
            new Thread(() =>
            {
                while (!IsExitProgram)
                {
                    try { CoreGlobal.Tick(); } catch { }
                    Thread.Sleep(1000);
                }
            }) { IsBackground = true }.Start();
            if (CoreConfig.enableFloatWindow) ShowFlowWindow();
            new Thread(APIRequest.ServerTimeProofread) { IsBackground = true }.Start();
            new Thread(CoreLogHelper.ClearHistory) { IsBackground = true }.Start();
        }
    }
}
