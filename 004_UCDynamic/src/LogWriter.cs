/*
 * Appends timestamped lines to a single log file under the common application data folder. Both
 * views share one lazily created instance. The constructor makes sure the folder exists and
 * deletes the file once it reaches 20000 lines. Each WriteLine opens, appends to and closes the
 * file, so no handle stays open between calls. Only the string WriteLine overloads write to the
 * file; the other TextWriter members keep their base behavior.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using System.Reflection;

namespace UC_Dynamic
{
    class LogWriter : TextWriter
    {
        readonly string mFilename = null;
        readonly string mPath = null;
        string mFullPath = null;
        readonly string mCallerName;
        readonly CultureInfo mFormatProvider;
        private static LogWriter __globalInstance;

        /// <summary>
        /// Built on first access and reused afterwards, so every caller writes to the same path and
        /// any SetFullPath change affects all of them.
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

        public override Encoding Encoding { get { return System.Text.Encoding.UTF8; } }

        public LogWriter()
        {
            AssemblyName appAssemblyName = Assembly.GetExecutingAssembly().GetName();
            mFormatProvider = new CultureInfo("en-us");
           
            mFilename = "PELRAVELRecovery.log";
            
            
            mPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\PELRAVEL\NoteBook\Burn Recovery\";

            try
            {
                // A folder that cannot be created is ignored here, and every later write then
                // fails inside WriteLine's catch.
                if (!Directory.Exists(mPath))
                    Directory.CreateDirectory(mPath);
            }
            catch
            {

            }
            mFullPath = Path.Combine(mPath, mFilename);
          
            // The tag shown in brackets on each line is the assembly name with a fixed prefix
            // removed.
            mCallerName = appAssemblyName.Name.Replace("PELRAVEL ", "");

            // 判斷 log 筆數是否超過20000行，如果超過的話就刪除
            try
            {
                // Counting the lines reads the whole file each time an instance is constructed,
                // which through GlobalInstance happens once. A file at or above the limit is
                // deleted, so the next write starts a new one.
                if(File.Exists(mFullPath) && File.ReadLines(mFullPath).Count() >= 20000)
                {
                    File.Delete(mFullPath);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// This path stays in force for all later writes of this instance, not only the next one.
        /// </summary>
        public void SetFullPath(string fullPath)
        {
            mFullPath = fullPath;
        }

        /// <summary>
        /// The new path stays in effect after this line, so later plain WriteLine calls also go to
        /// it.
        /// </summary>
        public void WriteLine(string logContent,string fullPath)
        {
            SetFullPath(fullPath);
            WriteLine(logContent);
        }

        public override void WriteLine(string logContent)
        {
            try
            {
                // AppendText creates the file if it does not exist. If the file is locked or the
                // folder is missing, the catch reports the error to the console and that line is
                // lost.
                using (StreamWriter writer = File.AppendText(mFullPath))
                {
                    // format: {time} [{appname}] : {statement}  
                    // eg: 2011-11-18 10:45:47 [test_log] : Starting...  
                    String timeNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", mFormatProvider);
                    String logStatement = timeNow + " [" + mCallerName + "] : " + logContent;
                    writer.WriteLine(logStatement);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
