/*
 * Buffers log entries in a shared concurrent queue and writes them to per-day text files from one
 * background thread, while also echoing each entry to the console and the debugger. Output and
 * Exception queue entries immediately, and Debug does so only when debug logging is enabled. The
 * first Output call runs Init, which creates the runtime folder and starts the writer thread, so
 * entries queued earlier by Debug wait until then. The writer drains the queue and stops once the
 * queue is empty and the program signals exit. ClearHistory and Clear delete log files by their
 * creation time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using MiriDor.models;

namespace MiriDor
{
    public class CoreLogHelper
    {
        /// <summary>
        /// Win32 OutputDebugString sends text to an attached debugger or debug viewer, and
        /// CharSet.Auto selects the Unicode entry point on current Windows.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        /// <summary>
        /// 是否已初始化
        /// </summary>
        private static bool _isInit = false;

        /// <summary>
        /// 队列
        /// </summary>
        private static ConcurrentQueue<LogInfo> _queue = new ConcurrentQueue<LogInfo>();

        /// <summary>
        /// 队列线程实例
        /// </summary>
        public static Thread QueueThread;

        /// <summary>
        /// 初始化
        /// </summary>
        private static void Init()
        {
            // One lock, so two threads logging for the first time start one writer thread.
            lock( _queue )
            {
                if( !_isInit )
                {
                    _isInit = true;

                    // CreateDirectory does nothing if the folder exists. localDirectory is joined
                    // without a separator, so it must already end in one.
                    Directory.CreateDirectory( CoreConfig.localDirectory + "runtime" );

                    #region 开启日志队列消息处理线程

                    QueueThread = new Thread( QueueThreadMethod );
                    QueueThread.Start();

                    #endregion
                }
            }
        }

        #region 队列线程处理方法 - QueueThreadMethod()
        /// <summary>
        /// 队列线程处理方法
        /// </summary>
        private static void QueueThreadMethod()
        {
            // The thread exits only when the queue is empty and the exit flag is set, so pending
            // entries are flushed first. While idle it polls every 100 ms.
            while( true )
            {
                // A failure while writing one entry is swallowed and the loop goes on; that entry
                // has already been dequeued and is not retried.
                try
                {
                    if( _queue.Count == 0 )
                    {
                        if( CoreRun.IsExitProgram )
                        {
                            Console.WriteLine( "退出日志输出线程" );
                            return;
                        }
                        Thread.Sleep( 100 );
                    }
                    else
                    {
                        LogInfo data;
                        if( _queue.TryDequeue( out data ) )
                        {

                            // The entry's own Time picks the day file. File "runtime" gives
                            // runtime\yyyy-MM-dd.runtime.log, and a Debug entry with pFile "net"
                            // gives runtime\yyyy-MM-dd.debug.net.log.
                            string Path = CoreConfig.localDirectory + "runtime\\" + data.Time.ToString( "yyyy-MM-dd" ) + ".";
                            string LogFile = Path + data.File + ".log";

                            if( !File.Exists( LogFile ) )
                            {
                                FileStream fs = File.Create( LogFile );
                                fs.Close();
                            }

                            // Content already ends with a newline, so entries are appended one
                            // after another.
                            File.AppendAllText( LogFile, data.Content, Encoding.UTF8 );

                            data = null;
                        }

                        // A short pause between entries while the queue still holds data.
                        Thread.Sleep( 1 );
                    }
                }
                catch { }
            }
        }
        #endregion

        #region 记录运行日志 - Output()
        /// <summary>
        /// 记录运行日志
        /// </summary>

        /// <param name="pLog">日志内容</param>
        /// <param name="pFile">日志文件路径</param>
        public static void Output( string pLog, string pFile = "", bool pIsException = false )
        {
            try
            {
                // 初始化
                if( !_isInit ) Init();

                // The same timestamp is shown in the header, to the millisecond, and decides which
                // daily file the entry lands in.
                DateTime nowTime = DateTime.Now;

                // An empty pFile maps to "runtime". Exception passes "<module>.Exception", which
                // with the default module gives "yyyy-MM-dd.all.Exception.log".
                LogInfo data = new LogInfo()
                {
                    File = pFile == "" ? "runtime" : pFile,
                    Content = "-------------------- " + nowTime.ToString( "yyyy-MM-dd HH:mm:ss:fff" ) + " --------------------" + Environment.NewLine +
                                         pLog + Environment.NewLine,
                    Time = nowTime,
                    IsException = pIsException
                };

                // The disk write happens later on the writer thread, so the file can lag behind
                // the console and debugger output.
                _queue.Enqueue( data );  // 加入队列中

                /* 屏幕输出和调试端口输出 */
                Console.Write( data.Content );
                // Runtime and debug entries carry different prefixes, so a debug viewer can tell
                // them apart.
                OutputDebugString( "DrateTraIP > " + data.Content );
            }
            catch { }
        }
        #endregion

        #region 记录调试日志 - Debug()
        /// <summary>
        /// 记录调试日志
        /// </summary>
        public static void Debug( string pLog, string pFile = "", bool pIsException = false, bool pNowWrite = false )
        {
            try
            {
                // With debug logging disabled, nothing is queued or echoed.
                if( !CoreConfig.enableDebugLog ) return;

                DateTime nowTime = DateTime.Now;
                // Debug file names always start with "debug": an empty pFile gives "debug", and
                // "net" gives "debug.net".
                LogInfo data = new LogInfo()
                {
                    File = pFile == "" ? "debug" : "debug." + pFile,
                    Content = "-------------------- " + nowTime.ToString( "yyyy-MM-dd HH:mm:ss:fff" ) + " --------------------" + Environment.NewLine +
                                         pLog + Environment.NewLine,
                    Time = nowTime,
                    IsException = pIsException
                };

                if( pNowWrite )
                {
                }
                else
                {
                    _queue.Enqueue( data );  // 加入队列中
                }

                /* 屏幕输出和调试端口输出 */
                Console.Write( data.Content );
                // Echoing works even before Init has run, unlike the file write, which waits for
                // the writer thread.
                OutputDebugString( "DrateTraIP Debug > " + data.Content );
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// 循环 InnerException 获取错误记录
        /// </summary>
        /// <param name="pInnerException"></param>
        /// <param name="pDepth"></param>
        /// <returns></returns>
        private static string InnerException( Exception pInnerException, int pDepth )
        {
            // Recurses down the InnerException chain and numbers each level from pDepth. A null
            // exception ends the recursion with "". For example, two nested inner exceptions give
            // sections (0) and (1). A failure at any level returns "" for that level and all
            // deeper ones.
            try
            {
                if( pInnerException == null ) return "";

                string text = "-------------------- InnerException(" + pDepth.ToString() + ") Message --------------------";
                text += Environment.NewLine + pInnerException.Message;
                text += Environment.NewLine + "-------------------- InnerException(" + pDepth.ToString() + ") Source --------------------";
                text += Environment.NewLine + pInnerException.Source;
                text += Environment.NewLine + "-------------------- InnerException(" + pDepth.ToString() + ") StackTrace --------------------";
                text += Environment.NewLine + pInnerException.StackTrace;
                text += InnerException( pInnerException.InnerException, pDepth + 1 );

                return text;
            }
            catch { }

            return "";
        }

        #region 记录异常日志 - Exception()

        /// <summary>
        /// 记录异常日志
        /// </summary>
        /// <param name="pException">异常类</param>
        /// <param name="pModule">模块名</param>
        /// <param name="pLog">日志内容</param>
        /// <param name="pNowWrite">立即写入到硬盘</param>
        public static void Exception( Exception pException, string pModule = "all", string pLog = "", bool pNowWrite = false )
        {
            try
            {
                // The header records CoreConfig.osVersion and CoreConfig.version, so every
                // exception entry shows which build produced it.
                string text = ClassExtend.TryFormat( "-------------------- Exception Message Version ({0}-{1}) --------------------", CoreConfig.osVersion, CoreConfig.version );

                // A null pException throws here, and the catch drops the call, so nothing is
                // logged.
                text += Environment.NewLine + pException.Message;
                text += Environment.NewLine + "-------------------- Exception Source --------------------";
                text += Environment.NewLine + pException.Source;
                text += Environment.NewLine + "-------------------- Exception StackTrace --------------------";
                text += Environment.NewLine + pException.StackTrace;
                text += InnerException( pException.InnerException, 0 );

                // Extra context text is appended only when it is not empty.
                if( pLog != "" )
                {
                    text += Environment.NewLine + "-------------------- Content --------------------";
                    text += Environment.NewLine + pLog;
                }

                // Routing through Output with pIsException true also triggers Init if needed and
                // echoes the report to the console and debugger.
                Output( text, pModule + ".Exception", true );
            }
            catch { }
        }
        #endregion

        #region ClearHistory
        public static void ClearHistory()
        {
            try
            {
                // The cutoff is two days before now and is compared with each file's creation
                // time, not its last write time.
                DateTime time = DateTime.Now.AddDays( -2 );
                DirectoryInfo TheFolder = new DirectoryInfo( CoreConfig.localDirectory + "runtime" );
                string Path = CoreConfig.localDirectory + "runtime" + "\\";

                // GetFiles is not recursive, so only files directly in runtime are checked here;
                // the exceptionLog subfolder is handled next.
                if(Directory.Exists(Path))
                {
                    FileInfo[] Files = TheFolder.GetFiles();
                    foreach( FileInfo NextFile in Files )
                    {
                        if( NextFile.CreationTime < time )
                        {
                            File.Delete( Path + NextFile.Name );
                        }
                    }
                }

                // The same two-day purge is applied to runtime\exceptionLog.
                Path = CoreConfig.localDirectory + "runtime" + "\\" + "exceptionLog" + "\\";
                TheFolder = new DirectoryInfo( Path );
                if( Directory.Exists( Path ) )
                {
                    FileInfo[] Files = TheFolder.GetFiles();
                    foreach( FileInfo NextFile in Files )
                    {
                        if( NextFile.CreationTime < time )
                        {
                            File.Delete( Path + NextFile.Name );
                        }
                    }
                }
            }
            catch( Exception e )
            {
                // A failure ends the purge at that file and prints the message, leaving the
                // remaining files in place.
                Console.WriteLine( e.Message );
            }
        }
        #endregion

        #region Clear
        /// <summary>
        /// 清理5分钟前日志
        /// </summary>
        public static void Clear()
        {
            try
            {
                // Five-minute cutoff. There is no existence check, so a missing runtime folder
                // makes GetFiles throw, and the catch below prints the message.
                DateTime time = DateTime.Now.AddMinutes( -5 );
                DirectoryInfo TheFolder = new DirectoryInfo( CoreConfig.localDirectory + "runtime" );
                FileInfo[] Files = TheFolder.GetFiles();
                foreach( FileInfo NextFile in Files )
                {
                    if( NextFile.CreationTime < time )
                    {
                        // The writer recreates a deleted day file when the next entry for that day
                        // arrives, because it creates missing files.
                        File.Delete( CoreConfig.localDirectory + "runtime" + "\\" + NextFile.Name );
                    }
                }
            }
            catch( Exception e )
            {
                Console.WriteLine( e.Message );
            }
        }
        #endregion
    }
}
