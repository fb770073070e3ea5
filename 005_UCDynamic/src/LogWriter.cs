/*
 * Appends timestamped lines to one log file under the common application data folder.
 * GlobalInstance creates a single writer the first time it is used, and the dialog shares it. The
 * constructor makes sure the folder exists and deletes the file once it holds 20000 lines, so the
 * log starts again instead of growing forever. Each WriteLine opens the file, appends and closes
 * it, so no file handle stays open between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using Microsoft.Win32;

namespace UC_Dynamic
{
    internal class LogWriter : TextWriter
    {
        private readonly String mFilename;
        private readonly String mPath;

        private string mFullPath;
        private readonly string mCallerName = null;
        private readonly System.Globalization.CultureInfo mFormatProvider = null;

        /// <summary>
        /// Created on first access to GlobalInstance and reused for every later access.
        /// </summary>
        private static LogWriter __globalInstance = null;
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
            get
            {
                return System.Text.Encoding.UTF8;
            }
        }

        public LogWriter()
        {
            var Obj_AssemblyExecuting = Assembly.GetExecutingAssembly();
            var Obj_AssemblyName = Obj_AssemblyExecuting.GetName();

            // The en-us culture keeps the timestamp digits and separators the same whatever the
            // user's locale is.
            mFormatProvider = new System.Globalization.CultureInfo("en-us");

            this.mFilename = "SystemRestore" + ".log"; //generate file name
            this.mPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + "PELRAVEL" + @"\" + "NoteBook" + @"\" + "System Restore" + @"\"; //指定路徑存放  

            // Errors while creating the folder are ignored. Later writes then fail inside
            // WriteLine and are only reported to the console.
            try //check folder exist
            {
                if (!System.IO.Directory.Exists(this.mPath))
                {
                    System.IO.Directory.CreateDirectory(this.mPath);
                }
            }
            catch { }

            mFullPath = Path.Combine(mPath, mFilename);
            // Every log line is tagged with the assembly name, with a fixed prefix removed.
            mCallerName = Obj_AssemblyName.Name.Replace("PELRAVEL ", "");

            try
            {
                if (File.Exists(mFullPath))
                {
                    // Counts lines by reading the whole file. At 20000 lines or more the file is
                    // deleted, and the next append creates a new one.
                    if (System.Linq.Enumerable.Count(File.ReadLines(mFullPath)) >= 20000)
                    {
                        File.Delete(mFullPath);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Changes the target for every later write through this shared instance, not just the next
        /// write.
        /// </summary>
        public void SetFullPath(string fullPath)
        {
            mFullPath = fullPath;
        }

        public void WriteLine(string logContent, string fullPath)
        {
            SetFullPath(fullPath);
            WriteLine(logContent);
        }

        public override void WriteLine(string logContent)
        {
            try
            {
                using (System.IO.StreamWriter sw = System.IO.File.AppendText(mFullPath))
                {
                    // A line looks like: timestamp "yyyy-MM-dd HH:mm:ss", a space, the caller name
                    // in square brackets, " : ", then the text.
                    string combination = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", mFormatProvider);
                    combination += " [" + mCallerName + "] : " + logContent;

                    sw.WriteLine(combination);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                // A failed write goes only to the console, and the caller gets no sign of it.
                Console.WriteLine(ex.Message);
            }
        }

    }
}
