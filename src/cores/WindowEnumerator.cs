/*
 * Finds top-level windows by owning process through user32. FindByProcessId returns the first
 * visible window with a title owned by a process; FindBySimulatorProcessId also looks at the
 * process's children and then its parent, because an emulator often draws its main window from
 * a related process. CoreWindowAPI brings a window to the front, restoring it when minimised.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace MiriDor
{
    /// <summary>
    /// 窗口信息
    /// </summary>
    public class WindowInfo
    {
        // 窗口所属进程ID
        public int ProcessId { get; set; }

        // 窗口句柄
        public IntPtr Hwnd { get; set; }

        // 窗口标题
        public string Title { get; set; }
    }

    /// <summary>
    /// 窗口枚举
    /// </summary>
    public static class WindowEnumerator
    {
        #region External
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr hWnd);
        #endregion

        /// <summary>
        /// 查找进程的窗口
        /// </summary>
        public static WindowInfo FindByProcessId(int pId)
        {
            try
            {
                return FindFirst(GetWindows(), pId);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 查找模拟器进程的窗口：自身，子进程，父进程
        /// </summary>
        public static WindowInfo FindBySimulatorProcessId(int pId)
        {
            try
            {
                List<WindowInfo> _windows = GetWindows();
                WindowInfo _window = FindFirst(_windows, pId);
                if (_window != null) return _window;

                foreach (int _childId in QueryIds("SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = " + pId, "ProcessId"))
                {
                    _window = FindFirst(_windows, _childId);
                    if (_window != null) return _window;
                }

                foreach (int _parentId in QueryIds("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + pId, "ParentProcessId"))
                {
                    if (_parentId <= 0 || _parentId == pId) continue;
                    _window = FindFirst(_windows, _parentId);
                    if (_window != null) return _window;
                }
            }
            catch { }
            return null;
        }

        private static WindowInfo FindFirst(List<WindowInfo> pWindows, int pId)
        {
            foreach (WindowInfo _window in pWindows)
            {
                if (_window.ProcessId == pId) return _window;
            }
            return null;
        }

        /// <summary>
        /// 枚举所有可见且有标题的顶层窗口（按Z序）
        /// </summary>
        private static List<WindowInfo> GetWindows()
        {
            List<WindowInfo> _list = new List<WindowInfo>();
            EnumWindows((hWnd, lParam) =>
            {
                try
                {
                    if (!IsWindowVisible(hWnd)) return true;
                    int _length = GetWindowTextLength(hWnd);
                    if (_length <= 0) return true;
                    StringBuilder _title = new StringBuilder(_length + 1);
                    GetWindowText(hWnd, _title, _title.Capacity);
                    if (_title.Length == 0) return true;
                    GetWindowThreadProcessId(hWnd, out uint _pid);
                    _list.Add(new WindowInfo { ProcessId = (int)_pid, Hwnd = hWnd, Title = _title.ToString() });
                }
                catch { }
                return true;
            }, IntPtr.Zero);
            return _list;
        }

        private static List<int> QueryIds(string pQuery, string pField)
        {
            List<int> _ids = new List<int>();
            try
            {
                using (ManagementObjectSearcher _searcher = new ManagementObjectSearcher(pQuery))
                using (ManagementObjectCollection _results = _searcher.Get())
                {
                    foreach (ManagementBaseObject _row in _results)
                    {
                        using (_row)
                        {
                            _ids.Add(Convert.ToInt32(_row[pField]));
                        }
                    }
                }
            }
            catch { }
            return _ids;
        }
    }

    /// <summary>
    /// 窗口操作
    /// </summary>
    public static class CoreWindowAPI
    {
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// 激活并显示窗口，参数为装箱的IntPtr句柄（可作为ParameterizedThreadStart）
        /// </summary>
        public static void ActiveShowWindow(object pHwnd)
        {
            try
            {
                if (!(pHwnd is IntPtr _hwnd) || _hwnd == IntPtr.Zero) return;
                if (IsIconic(_hwnd)) ShowWindow(_hwnd, SW_RESTORE);
                SetForegroundWindow(_hwnd);
            }
            catch { }
        }
    }
}
