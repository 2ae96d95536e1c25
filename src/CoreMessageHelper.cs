/*
 * Thin wrappers that show modal dialogs through MessageBoxWindow, each fixing the buttons and icon
 * and passing "max" as the last argument. All of them share one default title. Alert, AlertConfirm
 * and Confirm return the user's choice, while Error and Warning discard it.
 */
using System.Windows;

namespace MiriDor
{
    public class CoreMessageHelper
    {
        /// <summary> 
        /// 显示提示框 
        /// </summary> 
        /// <param name="msg">文字内容</param> 
        /// <returns>MessageBoxResult</returns> 
        public static MessageBoxResult Alert(string pMsg, string pTitle = "无虑包机")
        {
            return MessageBoxWindow.Show(pMsg, pTitle, MessageBoxButton.OK, MessageBoxImage.None, "max");
        }

        /// <summary> 
        /// 显示错误提示框 
        /// </summary> 
        /// <param name="msg">文字内容</param> 
        public static void Error(string pMsg, string pTitle = "无虑包机")
        {
            MessageBoxWindow.Show(pMsg, pTitle, MessageBoxButton.OK, MessageBoxImage.Error, "max");
        }

        /// <summary> 
        /// 显示警告提示框 
        /// </summary> 
        /// <param name="msg">文字内容</param> 
        public static void Warning(string pMsg, string pTitle = "无虑包机")
        {
            MessageBoxWindow.Show(pMsg, pTitle, MessageBoxButton.OK, MessageBoxImage.Warning, "max");
        }

        /// <summary> 
        /// 显示警告确认框 
        /// </summary> 
        /// <param name="msg">文字内容</param> 
        public static MessageBoxResult AlertConfirm(string pMsg, string pTitle = "无虑包机")
        {
            return MessageBoxWindow.Show(pMsg, pTitle, MessageBoxButton.OKCancel, MessageBoxImage.Warning, "max");
        }

        /// <summary> 
        /// 显示提问框 
        /// </summary> 
        /// <param name="msg">文字内容</param> 
        /// <returns>MessageBoxResult</returns> 
        public static MessageBoxResult Confirm(string pMsg, string pTitle = "无虑包机")
        {
            // Like AlertConfirm it offers OK and Cancel, so its result is tested against
            // MessageBoxResult.OK.
            return MessageBoxWindow.Show(pMsg, pTitle, MessageBoxButton.OKCancel, MessageBoxImage.Question, "max");
        }
    }
}
