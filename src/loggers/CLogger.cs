/*
 * Appends log entries with a timestamp, the calling member name and the line number to a text file
 * in a Config\Logs folder beside the running assembly. GetObject creates the instance on its first
 * call and returns it on later calls; a named mutex serializes the writes. The file name is chosen
 * on the first write and replaced by a new timestamped name once the file passes the size limit.
 * Every logging error is swallowed, so an entry can be lost without notice.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PSTCompress.loggers
{
    public class CLogger
    {
        static CLogger m_object = null;
        private string m_FilePath = "";
        private string m_FileName = "";

        private Mutex m_objMutex = null;
        private string CurrentFilePath = "";
        /// <summary>
        /// 1024 * 1024 * 10 = 10,485,760 bytes; the size is checked before appending, so a file can
        /// pass the limit by one entry.
        /// </summary>
        private int m_MaxFileSize = 1024 * 1024 * 10;
        private string m_JobId = "";

        private CLogger()
        {
            var processId = Process.GetCurrentProcess().Id;
            m_FileName = "Pprt" + processId;

            // The mutex name carries the process id, for example "SPSTPprt1234" for process 1234,
            // so separate runs of the program get separate mutexes.
            m_objMutex = new Mutex(false, "SPST" + m_FileName);
        }

        public static CLogger GetObject()
        {
            if (m_object == null)
            {
                m_object = new CLogger();
            }
            return m_object;
        }

        public void WriteLog(string text,
   [CallerLineNumber] int lineNumber = 0,
   [CallerMemberName] string FunName = "")
        {
            try
            {
                m_objMutex.WaitOne();
                string TimeStamp = DateTime.Now.ToString("dd MM yy HH:mm:ss");
                string MsgHeader = string.Join(" : ", TimeStamp, FunName, lineNumber.ToString(), text);

                if (string.IsNullOrEmpty(CurrentFilePath))
                {
                    // m_FileName is the separator in this Join, so the name is the timestamp, then
                    // "Pprt" and the process id, then ".txt".
                    string FileNameWithExtAndWithoutDir = string.Join(m_FileName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt");
                    CurrentFilePath = GetLogFilePath(FileNameWithExtAndWithoutDir);
                }

                // FileInfo loads its data on first access, which here comes after the file is
                // created, so a new file reports a length of 0.
                var fileInfo = new FileInfo(CurrentFilePath);
                if (!File.Exists(CurrentFilePath))
                    File.Create(CurrentFilePath).Close();

                if (fileInfo.Length > m_MaxFileSize)
                {
                    string FileNameWithExtAndWithoutDir = string.Join(m_FileName,DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt");
                    CurrentFilePath = GetLogFilePath(FileNameWithExtAndWithoutDir);
                }

                // Each entry is prefixed with a newline, so the file begins with an empty line and
                // has no trailing newline.
                File.AppendAllText(CurrentFilePath, Environment.NewLine + MsgHeader);
            }
            catch (Exception ex)
            {
                // Fail silently
            }
            finally
            {
                // ALWAYS release the Mutex so future logs don't crash with a deadlock!
                try { m_objMutex.ReleaseMutex(); } catch (Exception ex) { }
            }
        }

        public static string GetLogFilePath(string FileNameWithExtAndWithoutDir)
        {

            // Stays empty if any step throws; WriteLog then fails on the empty path, swallows the
            // error, and resolves a new path on its next call because its stored path is still
            // empty.
            string retVal = "";

            try
            {
                string assemblyLocation = Assembly.GetExecutingAssembly().Location;
                assemblyLocation = Path.GetFullPath(assemblyLocation);  // Normalize path

                string modulePath = Path.GetDirectoryName(assemblyLocation)!;

                string configDir = Path.Combine(modulePath, "Config", "Logs");

                if (!Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }

                retVal = EnsureLongPath(Path.Combine(configDir, FileNameWithExtAndWithoutDir));



            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

            }


            return retVal;


        }

        /// <summary>
        /// Returns blank and relative paths unchanged; a rooted path comes back normalized, and it
        /// gets the \\?\ prefix once it reaches 260 characters, the Windows MAX_PATH limit.
        /// </summary>
        public static string EnsureLongPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // Don't modify relative paths
            if (!Path.IsPathRooted(path))
                return path;

            // Normalize path (resolves .. and .)
            string fullPath = Path.GetFullPath(path);

            // Apply long-path prefix if needed
            if (fullPath.Length >= 260 && !fullPath.StartsWith(@"\\?\"))
            {
                // Example: a 259-character full path is returned as is, while a 260-character one
                // gains the four-character prefix; a path that already carries the prefix is not
                // prefixed again.
                return @"\\?\" + fullPath;
            }

            return fullPath;
        }

    }
}
