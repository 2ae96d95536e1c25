/*
 * Adds processes to the excluded list (CoreConfig.ProcessExcludeList), which the process monitor
 * never proxies while CoreConfig.enableProcessExclude is on, and optionally saves them to
 * processExclude.dat as "process,name" lines, the form CoreConfig.LoadProcessExcludeList reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MiriDor.cores
{
    public static class ProcessExcludeManage
    {
        private static readonly object _fileLock = new object();

        /// <summary>
        /// 添加排除进程
        /// </summary>
        /// <param name="pName">显示名称</param>
        /// <param name="pProcess">进程文件名</param>
        /// <param name="pSave">是否保存到文件</param>
        public static void Add(string pName, string pProcess, bool pSave)
        {
            if (string.IsNullOrWhiteSpace(pProcess)) return;
            // A comma would split the saved line, so it cannot be part of either field.
            string _process = pProcess.Trim().ToLower().Replace(",", "");
            string _name = (string.IsNullOrWhiteSpace(pName) ? _process : pName.Trim()).Replace(",", "");

            if (!CoreConfig.ProcessExcludeList.Contains(_process))
            {
                CoreConfig.ProcessExcludeList.Add(_process);
            }

            if (!pSave) return;
            try
            {
                lock (_fileLock)
                {
                    string _filePath = CoreConfig.localDirectory + "processExclude.dat";
                    string _prefix = "";
                    if (File.Exists(_filePath))
                    {
                        string _content = File.ReadAllText(_filePath, Encoding.Default);
                        bool _exists = _content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .Any(line => line.ToLower().Split(',')[0] == _process);
                        if (_exists) return;
                        if (_content.Length > 0 && !_content.EndsWith("\n")) _prefix = "\r\n";
                    }
                    File.AppendAllText(_filePath, _prefix + _process + "," + _name + "\r\n", Encoding.Default);
                }
            }
            catch (Exception ex)
            {
                CoreLogHelper.Exception(ex, "ProcessExcludeManage.Add");
            }
        }
    }
}
