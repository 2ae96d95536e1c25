/*
 * Extension helpers shared across the client: tolerant string formatting, JSON conversion through
 * Newtonsoft.Json, MD5 and small text filters. Every Try* method returns a fallback instead of
 * throwing, because callers use them inline in UI and log code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using Newtonsoft.Json;

namespace MiriDor
{
    public static class ClassExtend
    {
        /// <summary>
        /// string.Format that never throws: placeholders without an argument are filled with "",
        /// so "{0} > {1}" with one argument "a" gives "a > ". A format that still fails comes back
        /// unchanged.
        /// </summary>
        public static string TryFormat(this string pFormat, params object[] pArgs)
        {
            if (pFormat == null) return "";
            if (pArgs == null) pArgs = new object[0];
            try
            {
                return string.Format(pFormat, pArgs);
            }
            catch (FormatException)
            {
                int count = pArgs.Length;
                foreach (Match match in Regex.Matches(pFormat, @"\{(\d+)"))
                {
                    count = Math.Max(count, Convert.ToInt32(match.Groups[1].Value) + 1);
                }
                object[] args = new object[count];
                for (int i = 0; i < count; i++) args[i] = i < pArgs.Length ? pArgs[i] : "";
                try
                {
                    return string.Format(pFormat, args);
                }
                catch
                {
                    return pFormat;
                }
            }
        }

        public static T JsonToObject<T>(this string pJson)
        {
            return JsonConvert.DeserializeObject<T>(pJson);
        }

        public static string JsonToString(this object pObject)
        {
            return CoreHelper.JsonToString(pObject);
        }

        public static string MD5(this string pValue, bool pKeepHashed = true)
        {
            return CoreHelper.MD5(pValue, pKeepHashed);
        }

        /// <summary>
        /// Strips the characters that could break out of an SQL string on the server side.
        /// </summary>
        public static string SQLCharFilter(this string pValue)
        {
            if (pValue == null) return "";
            return Regex.Replace(pValue.Replace("--", ""), @"['"";\\]", "");
        }

        /// <summary>
        /// Each run of spaces becomes one pReplace, so "1.2.3.4    host" with "," gives "1.2.3.4,host".
        /// </summary>
        public static string TryReplaceSpace(this string pValue, string pReplace)
        {
            return pValue == null ? "" : Regex.Replace(pValue, " +", pReplace);
        }

        public static string TryReplaceTab(this string pValue, string pReplace)
        {
            return pValue == null ? "" : Regex.Replace(pValue, "\t+", pReplace);
        }

        public static Dictionary<string, object> TryToJsonForDictionary(this string pJson)
        {
            try
            {
                return JsonConvert.DeserializeObject<Dictionary<string, object>>(pJson) ?? new Dictionary<string, object>();
            }
            catch
            {
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Converts a JSON string, a parsed token (as APIResponseData.data arrives) or any object to
        /// T; default(T) when it does not convert.
        /// </summary>
        public static T TryToJsonForModel<T>(this object pJson)
        {
            try
            {
                return CoreHelper.JsonToObject<T>(pJson);
            }
            catch
            {
                return default(T);
            }
        }

        public static int TryToInt(this object pValue, int pDefault)
        {
            try
            {
                return Convert.ToInt32(pValue);
            }
            catch
            {
                return pDefault;
            }
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Gives the window the tool-window style, so it has no box in the Alt+Tab switcher.
        /// </summary>
        public static void HideBoundingBox(Window pWindow)
        {
            try
            {
                const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000;
                IntPtr hwnd = new WindowInteropHelper(pWindow).Handle;
                SetWindowLong(hwnd, GWL_EXSTYLE, (GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW) & ~WS_EX_APPWINDOW);
            }
            catch { }
        }
    }
}
