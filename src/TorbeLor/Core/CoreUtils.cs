/*
 * Small helpers shared by the add-ins: WPF window setup and key handling, a tolerance comparison
 * of Revit points, an append-only text log, and URL and folder utilities. Prepare attaches the
 * closing and key handlers, and the closing handler removes both again. FileLog builds one
 * pipe-separated LogItem line per call and appends it to a daily file, retrying the open when the
 * file is busy.
 */
using System;
using System.Diagnostics;
using System.IO;

using System.Windows;
using System.Windows.Shell;

namespace TorbeLor.Core
{
    public static class WindowExtensions
    {

        /// <summary>
        /// Removes both handlers that Prepare may have attached; removing the KeyDown handler does
        /// nothing when keysEvent was false.
        /// </summary>
        public static void ClosingEvent(object s, System.ComponentModel.CancelEventArgs e)
        {
            var win = s as Window;
            Finalize(win);
            win.Closing -= ClosingEvent;
            win.KeyDown -= KeyDownEvent;
        }

        /// <summary>
        /// Acts only while a modal dialog runs on the thread, as after ShowDialog, since WPF allows
        /// setting DialogResult only on a modal window. Return closes the window with DialogResult
        /// true and Escape closes it with false; other keys are ignored.
        /// </summary>
        public static void KeyDownEvent(object s, System.Windows.Input.KeyEventArgs e)
        {
            if (!System.Windows.Interop.ComponentDispatcher.IsThreadModal)
                return;
            bool applyChanges = e.Key == System.Windows.Input.Key.Return;
            if (applyChanges || e.Key == System.Windows.Input.Key.Escape)
            {
                var win = s as Window;
                win.DialogResult = applyChanges;
                win.Close();
            }
        }
       

        public static void Finalize(this Window win)
        {
        }

        /// <summary>
        /// Applies the common tool-window look. Call it before showing the window so that the
        /// Closing handler and, by default, the KeyDown handler are in place.
        /// </summary>
        public static void Prepare(this Window win, bool gripResize = false, bool keysEvent = true)
        {
            if (gripResize)
                win.ResizeMode = ResizeMode.CanResizeWithGrip;
            win.WindowStyle = WindowStyle.ToolWindow;
            win.ShowInTaskbar = false;
            win.FontFamily = new System.Windows.Media.FontFamily("Verdana");
            win.BorderThickness = new Thickness(0.2, 0, 0.2, 0.2);

            win.Closing += ClosingEvent;

            if (keysEvent)
                win.KeyDown += KeyDownEvent;
        }

        /// <summary>
        /// Compares each axis separately, so the tolerance bounds a box, not a distance: with tol
        /// 0.01, points differing by 0.01 on every axis still match although they are about 0.017
        /// apart.
        /// </summary>
        public static bool IsAlmostEq(this Autodesk.Revit.DB.XYZ a, Autodesk.Revit.DB.XYZ b, double tol)
        {
            return Math.Abs(a.X - b.X) <= tol && Math.Abs(a.Y - b.Y) <= tol && Math.Abs(a.Z - b.Z) <= tol;
        }
    }
    /// <summary>
    /// Appends lines to %AppData%\.caltetra-log\&lt;appName&gt;\yyyyMMdd.log. Instances with the
    /// same appName share the file.
    /// </summary>
    public class FileLog
    {
        private readonly string AppName;
        /// <summary>
        /// Shared by every FileLog in the AppDomain through AppDomain data, so the lines from one
        /// session carry the same id.
        /// </summary>
        private readonly int SessionId;
        /// <summary>
        /// Fixed at construction, so an instance kept past midnight keeps writing to the file of
        /// the day it was created.
        /// </summary>
        private string LogPath;
        private const string SessionIdKey = "_Toolbox_Log_SessionId";

        public FileLog(string appName)
        {
            AppName = appName;

            Object sessionObj = AppDomain.CurrentDomain.GetData(SessionIdKey);
            if (sessionObj is int)
                SessionId = (int)sessionObj;
            else
            {
                var random = new Random();
                // Random.Next excludes its upper bound, so ids range from 1000000 to 9999998.
                SessionId = random.Next(1000000, 9999999);
                AppDomain.CurrentDomain.SetData(SessionIdKey, SessionId);
            }

            CreateLogFile();
        }

        private void CreateLogFile()
        {
            var logFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                ".caltetra-log",
                AppName);

            System.IO.Directory.CreateDirectory(logFolder);
            var dtStamp = DateTime.Now.ToString("yyyyMMdd");
            LogPath = System.IO.Path.Combine(logFolder, string.Format("{0}.log", dtStamp));
        }

        /// <summary>
        /// Opens the file, writes one line and closes it for each entry. If the file cannot be
        /// opened, the entry is dropped without an error.
        /// </summary>
        private void CreateLog(string eventName, LogLevel level = LogLevel.INFO, string message = "", object detail = null)
        {
            StreamWriter sw;
            if (TryOpen(out sw))
            {
                var logItem = new LogItem
                {
                    EventName = eventName,
                    Message = message,
                    Meta = detail,
                    LogLevel = level,
                    AppName = AppName,
                    SessionId = SessionId,
                };
                sw.WriteLine(logItem.ToString());
                sw.Dispose();
            }
        }

        /// <summary>
        /// Makes up to 10 attempts with a 5 ms pause after each failure, about 50 ms at most, to
        /// get past short locks while another writer has the file open.
        /// </summary>
        private bool TryOpen(out StreamWriter sw)
        {
            int attemps = 10;
            while (attemps > 0)
            {
                attemps--;
                // try to create the log file several times in very quick sucession
                try
                {
                    sw = System.IO.File.AppendText(LogPath);
                    return true;
                }
                catch
                {
                    System.Threading.Thread.Sleep(5);
                    continue;
                }
            }
            sw = null;
            return false;
        }

        public void LogException(Exception ex)
        {
            // Newlines in the stack trace become tabs so that the entry stays on one log line.
            var msg = "Message:" + ex.Message + ", Source:" + ex.Source + ", StackTrace:" + ex.StackTrace.Replace("\n", "\t");
            CreateLog(string.Format("Exc: {0}", ex.GetType()), LogLevel.ERRO, msg);
        }
        public void CriticalMsg(string msg, Type t = null)
        {
            var evtName = t == null ? "" : string.Format("Cmd: {0}", t);
            CreateLog(evtName, LogLevel.CRIT, msg);
        }
        public void WarningMsg(string msg, Type t = null)
        {
            var evtName = t == null ? "" : string.Format("Cmd: {0}", t);
            CreateLog(evtName, LogLevel.WARN, msg);
        }
        public void InfoMsg(string msg, Type t = null)
        {
            var evtName = t == null ? "" : string.Format("Cmd: {0}", t);
            CreateLog(evtName, LogLevel.INFO, msg);
        }
        public void DebugMsg(string msg, Type t = null)
        {
            var evtName = t == null ? "" : string.Format("Cmd: {0}", t);
            CreateLog(evtName, LogLevel.DEBG, msg);
        }

        public void CommandStarted(Type t)
        {
            CreateLog(string.Format("Cmd: {0}", t), LogLevel.INFO, "Started");
        }
        public void CommandFinished(Type t)
        {
            CreateLog(string.Format("Cmd: {0}", t), LogLevel.INFO, "Finished");
        }
    }

    /// <summary>
    /// Holds one log entry. ToString gives a line such as time|INFO|DEBUG|1234567|Revit|Cmd:
    /// X|Started, with |detail appended only when Meta is set, and the timestamp is taken when
    /// ToString runs.
    /// </summary>
    class LogItem
    {
        public string AppName;
        public string Timestamp => DateTime.Now.ToString("O");
        public LogLevel LogLevel;
        public string EventName;
        public string Agent => "DEBUG";
        public int SessionId;
        public string Message;
        public object Meta;

        public override string ToString()
        {
            var detail = (Meta == null) ? "" : string.Format("|{0}", Meta);
            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}{7}",
                                Timestamp, LogLevel, Agent, SessionId, AppName, EventName, Message, detail);
        }
    }
    public class CoreUtils
    {
        public static void OpenURL(string url)
        {
            Process.Start(url);
        }
        /// <summary>
        /// Checks writability by creating a randomly named file that is deleted when closed. A
        /// missing folder or any exception yields false.
        /// </summary>
        public static bool IsDirectoryWritable(string dirPath)
        {

            try
            {
                if (Directory.Exists(dirPath))
                {
                    using (FileStream fs = File.Create(
                           Path.Combine(dirPath, Path.GetRandomFileName()),
                           1, FileOptions.DeleteOnClose))
                    { }
                    return true;
                }
                else return false;
            }
            catch { return false; }
        }
    }
}
