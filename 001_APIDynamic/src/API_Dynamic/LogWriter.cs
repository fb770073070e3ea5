/*
 * Appends timestamped lines to a log file in the common application data folder, opening,
 * appending and closing the file once per line. GlobalInstance hands out one lazily created shared
 * instance. The constructor prepares the folder, builds a caller tag from the assembly name and a
 * DLL's file version, and deletes the log once it has reached 20000 lines. Write errors go to the
 * console instead of the file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace API_Dynamic
{
    class LogWriter : TextWriter
    {
        private readonly string mFilename;
        private readonly string mPath;
        private string mFullPath;
        private readonly string mCallerName;
        private readonly CultureInfo mFormatProvider;

        private static LogWriter __globalInstance;
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static LogWriter GlobalInstance
        {
            get
            {
                if (__globalInstance == null)
                {
                    __globalInstance = new LogWriter();
                }

                return __globalInstance;
            }
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        public LogWriter()
        {
            AssemblyName assemblyInfo = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            mFormatProvider = new CultureInfo("en-us");

            mFilename = DataCenter.ComponentKey.Replace(" ", "") + ".log";
            mPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PELRAVEL\\NoteBook\\" + DataCenter.ComponentKey + "\\";

            try
            {
                if (!Directory.Exists(mPath))
                {
                    Directory.CreateDirectory(mPath);
                }
            }
            catch { }

            mFullPath = Path.Combine(mPath, mFilename);
            // Tag printed in brackets on every line: the assembly name with a fixed prefix
            // removed, followed by the DLL's file version when it can be read.
            mCallerName = assemblyInfo.Name.Replace("PELRAVEL ", "");
            try
            { 
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "API_NB_System Restore.dll"));
                mCallerName = mCallerName + " " + versionInfo.FileVersion;
            }
            catch { }
            try
            {
                // Size is checked only here, so the file is cleared at most once per instance;
                // ReadLines counts the lines without loading the whole file.
                if (File.Exists(mFullPath) && File.ReadLines(mFullPath).Count() >= 20000)
                {
                    File.Delete(mFullPath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Changes where all later lines go, including those written through GlobalInstance when
        /// this is that instance.
        /// </summary>
        public void SetFullPath(string fullPath)
        {
            mFullPath = fullPath;
        }

        /// <summary>
        /// The new path stays in effect for later calls as well.
        /// </summary>
        public void WriteLine(string logContent, string fullPath)
        {
            SetFullPath(fullPath);
            WriteLine(logContent);
        }

        public override void WriteLine(string logContent)
        {
            try
            {
                using (StreamWriter sw = File.AppendText(mFullPath))
                {
                    // Lines read yyyy-MM-dd HH:mm:ss [tag] : text, formatted with a fixed en-us
                    // culture so the output does not depend on machine settings.
                    string sTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", mFormatProvider);
                    sTime += " [" + mCallerName + "] : " + logContent;
                    sw.WriteLine(sTime);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
