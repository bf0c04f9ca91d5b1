/*
 * Appends timestamped lines to a text log in a Config\Logs folder beside the executing assembly,
 * and starts a new file once the current one passes a size limit. The single shared instance from
 * GetObject holds the current file path, and a named mutex serializes WriteLog calls. WriteLog
 * swallows every failure, so the caller gets no exception from it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PstSplit.loggers
{
    public class CLogger
    {
        private Mutex m_objMutex;

        private static CLogger m_object;

        private string m_FilePath = "";

        private string m_FileName = "";

        private string CurrentFilePath = "";

        /// <summary>
        /// 10 MiB, that is 10 × 1024 × 1024 bytes.
        /// </summary>
        private int m_MaxFileSize = 10485760;

        private string m_JobId = "";

        /// <summary>
        /// Both the file name base and the mutex name include the process id; for example, id 42
        /// gives the base Pprt42.
        /// </summary>
        private CLogger()
        {
            int id = Process.GetCurrentProcess().Id;
            m_FileName = "Pprt" + id.ToString();
            m_objMutex = new Mutex(initiallyOwned: false, "SPST" + m_FileName);
        }

        public static CLogger GetObject()
        {
            if (m_object == null)
            {
                // If two threads race, each may build an instance, but only the first one stored
                // is kept and returned to every caller.
                Interlocked.CompareExchange(ref m_object, new CLogger(), null);
            }

            return m_object;
        }

        public void WriteLog(string text, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string FunName = "")
        {
            try
            {
                m_objMutex.WaitOne();
                // Each line holds the time, calling member, line number and text, separated by " :
                // ". The line number is whatever value the caller passed, if any.
                string logLine = string.Join(" : ", DateTime.Now.ToString("dd MM yy HH:mm:ss"), FunName, lineNumber.ToString(), text);
                if (string.IsNullOrEmpty(CurrentFilePath))
                {
                    // string.Join uses m_FileName as the separator, giving the timestamp, then
                    // m_FileName, then .txt with nothing between the last two, for example
                    // <timestamp>Pprt42.txt.
                    string logFileName = string.Join(m_FileName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt");
                    CurrentFilePath = GetLogFilePath(logFileName);
                }

                FileInfo fileInfo = new FileInfo(CurrentFilePath);
                if (!File.Exists(CurrentFilePath))
                {
                    File.Create(CurrentFilePath).Close();
                }

                // The size is checked before appending, so a file can grow slightly past the
                // limit; once it is over, later lines go to a new timestamped file.
                if (fileInfo.Length > m_MaxFileSize)
                {
                    string logFileName = string.Join(m_FileName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt");
                    CurrentFilePath = GetLogFilePath(logFileName);
                }

                // Each line is prefixed with a newline, so every file starts with an empty line.
                File.AppendAllText(CurrentFilePath, Environment.NewLine + logLine);
            }
            catch (Exception)
            {
                // Any failure, such as an empty path from GetLogFilePath, drops this line; while
                // CurrentFilePath is empty, the next call tries again to build the path.
                return;
            }
            finally
            {
                try
                {
                    // Release is attempted even when WaitOne failed, and any error it raises is
                    // ignored.
                    m_objMutex.ReleaseMutex();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// If the folder cannot be resolved or created, this prints the error to the console and
        /// returns an empty string.
        /// </summary>
        public static string GetLogFilePath(string FileNameWithExtAndWithoutDir)
        {
            string result = "";
            try
            {
                string directoryName = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
                string path = Path.Combine(directoryName, "Config", "Logs");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                result = EnsureLongPath(Path.Combine(path, FileNameWithExtAndWithoutDir));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns null, blank and relative paths unchanged. A rooted path is made full, and one of
        /// 260 or more characters gets the \\?\ extended-length prefix unless it already has it;
        /// for example, a 300-character rooted path comes back with \\?\ in front.
        /// </summary>
        public static string EnsureLongPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            if (!Path.IsPathRooted(path))
            {
                return path;
            }

            string fullPath = Path.GetFullPath(path);
            if (fullPath.Length >= 260 && !fullPath.StartsWith("\\\\?\\"))
            {
                return "\\\\?\\" + fullPath;
            }

            return fullPath;
        }
    }
}
