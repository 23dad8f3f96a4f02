/*
 * Keeps a plain-text error log in the application's isolated storage. Logging appends one
 * formatted line per call, and PullLogAndDeleteLogFile hands the whole text out once and removes
 * the file. Calls to DebugLogger are compiled only in DEBUG builds.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace GaltaDor
{
    public class ErrorLogger
    {
        static string errorLogFile = "Error.log";

        /// <summary>
        /// Formats with string.Format, so ("code {0}", 42) writes "code 42". Any storage or format
        /// exception is swallowed, so the caller never sees an exception.
        /// </summary>
        public static void Logging(string message, params object[] values)
        {
            try
            {
                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (IsolatedStorageFileStream isfs = isf.OpenFile(errorLogFile, FileMode.Append))
                    {
                        using (StreamWriter sw = new StreamWriter(isfs))
                        {
                            string m = string.Format(message, values);
                            //在程序里提示问题总比让程序崩溃要好
                            sw.WriteLine(m);//新行没有加时间信息
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Returns null when the file cannot be opened, for example when nothing has been logged.
        /// If DeleteFile fails after the read, the text is still returned but the file stays.
        /// </summary>
        public static string PullLogAndDeleteLogFile()
        {
            string log = null;
            try
            {
                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (IsolatedStorageFileStream isfs = isf.OpenFile(errorLogFile, FileMode.Open))
                    {
                        using (StreamReader sr = new StreamReader(isfs))
                        {
                            log = sr.ReadToEnd();
                        }
                    }
                    isf.DeleteFile(errorLogFile);
                }
            }
            catch (Exception)
            { }
            return log;
        }
    }

    public class DebugLogger
    {
        /// <summary>
        /// Because of Conditional("DEBUG"), calls and their argument expressions are dropped from
        /// builds without that symbol.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Logging(string message, params object[] values)
        {
        }
    }
}
