/*
 * Dispatcher over the proxy driver modes "v5", "v4" and "lsp". Only the v5 driver (DriveV5) is
 * part of the client, so installing any other mode reports 404 and the caller moves on to the
 * next mode. Every other call reaches DriveV5 only after it was installed successfully; before
 * that, or after DriveV5.NetworkFix resets InstallState, calls return false or do nothing.
 */
using System;
using MiriDor.models;

namespace MiriDor.cores
{
    public static class Drive
    {
        #region Variate
        /// <summary>
        /// 驱动安装状态：0 未安装，200 已安装
        /// </summary>
        public static int InstallState = 0;

        /// <summary>
        /// 已安装的驱动模式
        /// </summary>
        private static string _installMode = "";
        #endregion

        #region Init
        /// <summary>
        /// 安装驱动，返回0为成功
        /// </summary>
        public static int Install(string pMode)
        {
            string _mode = (pMode ?? "").Trim().ToLower();
            int _result;
            switch (_mode)
            {
                case "v5":
                    _result = DriveV5.Install();
                    break;
                default:
                    // v4, lsp and unknown modes have no driver in this client.
                    CoreLogHelper.Output("驱动{0} 不可用".TryFormat(_mode));
                    _result = 404;
                    break;
            }
            if (_result == 0)
            {
                _installMode = _mode;
                InstallState = 200;
            }
            return _result;
        }

        /// <summary>
        /// True when the v5 driver is installed and in use.
        /// </summary>
        private static bool IsV5()
        {
            return InstallState == 200 && _installMode == "v5";
        }
        #endregion

        #region Method
        public static bool AddProxy(int pId, string pIpAddress, int pSocks5Port, string pAccount, string pPassword)
        {
            if (IsV5()) return DriveV5.AddProxy(pId, pIpAddress, pSocks5Port, pAccount, pPassword);
            return false;
        }

        public static bool DelProxy(int pId)
        {
            if (IsV5()) return DriveV5.DelProxy(pId);
            return false;
        }

        public static void AddNetworkFilter(NetworkFilterInfo pFilter)
        {
            if (IsV5()) DriveV5.AddNetworkFilter(pFilter);
        }

        public static bool GetFlow(ref Int64 pSendFlow, ref Int64 pReviceFlow)
        {
            if (IsV5()) return DriveV5.GetFlow(ref pSendFlow, ref pReviceFlow);
            return false;
        }
        #endregion
    }
}
