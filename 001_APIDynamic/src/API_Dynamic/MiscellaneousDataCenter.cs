/*
 * Keeps a daily usage counter per code in the registry. Once the stored date no longer equals
 * today, it turns those counters into dated history entries, keeps the last 30 days and sends that
 * history to the kernel. The constructor loads counters, history and the last date from values
 * under the component's MiscellaneousData key, runs one day-change check, then starts a 24-hour
 * timer. StoreDailyCollectionData is the single place the day change is handled, and the timer,
 * the constructor and every DataCount call all go through it under a shared lock. History is
 * stored as a JSON registry string, so it survives a restart or a failed send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Win32;
using System.Text;
using System.Timers;

namespace API_Dynamic
{
    public class MiscellaneousDataCenter
    {
        private string sComponentName = DataCenter.ComponentKey;
        /// <summary>
        /// Dated per-code counts waiting to be sent, mirrored in the ListData registry value and
        /// emptied only after the kernel confirms a send.
        /// </summary>
        List<CodeData> L_CodeData = new List<CodeData>();
        /// <summary>
        /// Codes that are counted; DataCount ignores any code not listed here, so tracking a new
        /// code means adding it to the plug-in's DataCenter.Codes.
        /// </summary>
        private List<string> L_code = new List<string>(DataCenter.Codes);
        /// <summary>
        /// In-memory copy of the current day's counter per code, kept equal to the DWORD registry
        /// values of the same names.
        /// </summary>
        Dictionary<string, int> DailyCollection = new Dictionary<string, int>();
        /// <summary>
        /// Static, so the lock serializes the day-change check across all instances as well as
        /// between timer threads and callers.
        /// </summary>
        private static Object _storeDailyData = new Object();
        /// <summary>
        /// Day the current counters belong to, as yyyyMMdd; the registry LastDate value replaces it
        /// whenever one is stored.
        /// </summary>
        private string sLastDate = DateTime.Now.ToString("yyyyMMdd");

        /// <summary>
        /// 86400000 ms is 24 hours; System.Timers.Timer raises Elapsed on a thread-pool thread,
        /// which is why StoreDailyCollectionData takes a lock.
        /// </summary>
        Timer timer = new Timer(86400000);

        public MiscellaneousDataCenter()
        {
            try
            {
                for (int i = 0; i < L_code.Count; i++)
                {
                    // A missing value means the code has never been counted, so it is created as 0
                    // both in the registry and in memory.
                    object result = RegistryReadValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), L_code[i], RegistryView.Registry32);
                    if (result != null)
                    {
                        DailyCollection.Add(L_code[i], Convert.ToInt32(result));
                    }
                    else
                    {
                        RegistryWriteValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), L_code[i], 0, RegistryValueKind.DWord, RegistryView.Registry32);
                        DailyCollection.Add(L_code[i], 0);
                    }
                }

                object outS = RegistryReadValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), "ListData", RegistryView.Registry32);
                if (outS != null)
                {
                    // Deserialization failure returns null, which the else branch replaces with an
                    // empty list, so a corrupt ListData starts an empty history.
                    L_CodeData = JSONDeSerializer<List<CodeData>>(Convert.ToString(outS));
                    if ((L_CodeData != null) && (L_CodeData.Count > 0))
                    {
                        for (int i = 0; i < L_CodeData.Count; i++)
                        {
                            if (L_CodeData.Count > i)
                            {
                                // Entries stored without Ticks get them rebuilt from Date:
                                // characters 0-3 give the year, 4-5 the month and 6-7 the day, and
                                // the result is the tick count of that midnight as a string.
                                if (L_CodeData[i].Ticks == null)
                                {
                                    L_CodeData[i].Ticks = new DateTime(Convert.ToInt32(L_CodeData[i].Date.Substring(0, 4)), Convert.ToInt32(L_CodeData[i].Date.Substring(4, 2)), Convert.ToInt32(L_CodeData[i].Date.Substring(6, 2))).Ticks.ToString();
                                }
                            }
                        }
                    }
                    else
                    {
                        L_CodeData = new List<CodeData>();
                    }
                }

                object outTime = RegistryReadValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), "LastDate", RegistryView.Registry32);
                if (outTime != null)
                {
                    // Restores the day the stored counters belong to, so a day change that
                    // happened while the program was not running is caught by the check below.
                    sLastDate = Convert.ToString(outTime);
                }

                // Runs before the timer starts, so counts from an earlier day are flushed at
                // startup rather than up to a day later.
                StoreDailyCollectionData();

                timer.Elapsed += T_Elapsed;
                timer.Enabled = true;
                timer.Start();
            }
            catch (Exception err)
            {
                Console.WriteLine("PELRAVEL Recovery: MiscellaneousDataCenter failed : {0}", err.Message);
            }

        }

        private void T_Elapsed(object sender, ElapsedEventArgs e)
        {
            StoreDailyCollectionData();
        }

        /// <summary>
        /// Stops and disposes the timer; the day-change check still runs on every DataCount call,
        /// which does not depend on the timer.
        /// </summary>
        public void Release()
        {
            timer.Enabled = false;
            timer.Stop();
            timer.Close();
            timer.Dispose();
        }

        public void DataCount(string sCode, int increase = 1)
        {
            // Runs first so that after midnight the previous day's counts are stored and reset
            // before this increment lands on the new day's counter.
            lock (_storeDailyData)
            {
                StoreDailyCollectionData();
                if (DailyCollection.ContainsKey(sCode))
                {
                    DailyCollection[sCode] += increase;
                    RegistryWriteValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), sCode, DailyCollection[sCode], RegistryValueKind.DWord, RegistryView.Registry32);
                    // LastDate is stamped with today on every count, so the registry counters stay
                    // tagged with the day they were collected on.
                    RegistryWriteValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), "LastDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String, RegistryView.Registry32);
                    sLastDate = DateTime.Now.ToString("yyyyMMdd");
                }
            }
        }

        private void StoreDailyCollectionData()
        {
            // Under the lock, a change of day appends one entry per code carrying the old day's
            // count, drops old entries, saves and sends the history, and resets the counters; on
            // an unchanged day nothing happens. Every exception is caught and logged, for example
            // one from a LastDate too short for the Substring calls.
            lock (_storeDailyData)
            {
                try
                {
                    string sToday = DateTime.Now.ToString("yyyyMMdd");

                    // Read from the registry rather than taken from the field, so the value last
                    // written by DataCount or CleanDailyStore decides.
                    object outTime = RegistryReadValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), "LastDate", RegistryView.Registry32);
                    if (outTime != null)
                    {
                        sLastDate = Convert.ToString(outTime);
                    }

                    if ((string.Compare(sLastDate, sToday, StringComparison.InvariantCultureIgnoreCase) != 0) && (L_CodeData != null))
                    {
                        for (int i = 0; i < DailyCollection.Count; i++)
                        {
                            CodeData data = new CodeData();
                            data.Date = sLastDate;
                            // Tick count of midnight of sLastDate, built from its yyyyMMdd
                            // characters in the same way as in the constructor.
                            data.Ticks = new DateTime(Convert.ToInt32(sLastDate.Substring(0, 4)), Convert.ToInt32(sLastDate.Substring(4, 2)), Convert.ToInt32(sLastDate.Substring(6, 2))).Ticks.ToString();
                            data.Code = DailyCollection.ElementAt(i).Key;
                            data.Data = DailyCollection.ElementAt(i).Value.ToString();
                            L_CodeData.Add(data);
                        }

                        // Walks backwards so RemoveAt does not shift entries not yet visited. An
                        // entry stays only if its Date parses as yyyyMMdd and lies at most 30 days
                        // before today: 30 whole days back gives TotalDays 30 and is kept, while
                        // 31 gives 31 and is removed.
                        for (int i = L_CodeData.Count - 1; i >= 0; i--)
                        {
                            DateTime dToday = DateTime.ParseExact(sToday, "yyyyMMdd", CultureInfo.InvariantCulture);
                            DateTime dDate;
                            if (!DateTime.TryParseExact(L_CodeData[i].Date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dDate) || (dToday - dDate).TotalDays > 30)
                            {
                                L_CodeData.RemoveAt(i);
                            }
                        }

                        if (L_CodeData.Count > 0)
                        {
                            // History is saved to ListData before the send, so if the send fails
                            // or throws, it is still stored and goes out again with the next day's
                            // entries.
                            string sCodeData = JSONSerializer(L_CodeData);
                            RegistryWriteValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), "ListData", sCodeData, RegistryValueKind.String, RegistryView.Registry32);

                            // Counters return to 0 and LastDate to today as soon as the old day is
                            // in the history, whether or not the send below succeeds.
                            CleanDailyStore();

                            // Package
                            byte[] b = Encoding.ASCII.GetBytes(sCodeData);
                            // The packet is this fixed 8-byte header followed by the JSON as ASCII
                            // bytes; Encoding.ASCII turns any non-ASCII character into '?'.
                            byte[] bs = new byte[] { 5, 3, 1, 8, 0x00, 0x00, 0x08, 0x02 };
                            // Resize keeps the header and grows the array so the JSON starts at
                            // offset 8; for example, 100 bytes of JSON give a 108-byte packet.
                            Array.Resize(ref bs, 8 + b.Length);
                            Array.Copy(b, 0, bs, 8, b.Length);

                            Console.WriteLine("PELRAVEL Recovery: Collection Data before send to kernel : " + sCodeData);
                            byte[] result = DataCenter.Transfer_ToAPI("Kernel", bs);
                            // Only a reply of exactly one byte with value 1 counts as success; any
                            // other reply leaves the history in memory and in the registry for a
                            // later attempt.
                            if ((result.Length == 1) && result[0] == 1)
                            {
                                Console.WriteLine("PELRAVEL Recovery: Collection Data finish : " + sCodeData);
                                // After a confirmed send, both copies of the history are emptied
                                // so the same entries are not sent twice.
                                RegistryWriteValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), "ListData", "[]", RegistryValueKind.String, RegistryView.Registry32);
                                L_CodeData.Clear();
                            }
                            else
                            {
                                Console.WriteLine("PELRAVEL Recovery: Collection Data failed : " + sCodeData);
                            }
                        }
                        else
                        {
                            // Reached when pruning removed every entry; the history is then
                            // emptied in both places and the counters start the new day.
                            Console.WriteLine("PELRAVEL Recovery: Collection Data Empty.");
                            RegistryWriteValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), "ListData", "[]", RegistryValueKind.String, RegistryView.Registry32);
                            L_CodeData.Clear();
                            CleanDailyStore();
                        }
                    }
                }
                catch (Exception err)
                {
                    Console.WriteLine("PELRAVEL Recovery: StoreDailyCollectionData failed : {0}", err.Message);
                }
            }
        }

        /// <summary>
        /// CleanDailyStore
        /// </summary>
        private void CleanDailyStore()
        { 
            // Rebuilds every counter listed in L_code at 0, both in memory and in the registry,
            // and marks the counters as today's through LastDate.
            DailyCollection.Clear(); 
            for (int i = 0; i < L_code.Count; i++)
            {
                RegistryWriteValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), L_code[i], 0, RegistryValueKind.DWord, RegistryView.Registry32);
                DailyCollection.Add(L_code[i], 0);
            }

            // Writing today's date here is what stops the next StoreDailyCollectionData call from
            // seeing a day change again.
            RegistryWriteValue(RegistryHive.LocalMachine, (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sComponentName + "\\MiscellaneousData"), "LastDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String, RegistryView.Registry32);
            sLastDate = DateTime.Now.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Read Registry Value
        /// </summary>
        private object RegistryReadValue(RegistryHive hKey, string sRegPath, string sValueName, RegistryView hKeyView = RegistryView.Registry32)
        {
            // Returns null when the key or value is missing or any error occurs; callers treat
            // null as nothing stored yet.
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hKey, hKeyView))
                // OpenSubKey gives null for a missing path, which falls through to the null
                // return.
                using (RegistryKey key = baseKey.OpenSubKey(sRegPath))
                if (key != null)
                {
                    return key.GetValue(sValueName, null);
                }
            }
            catch (Exception) { }

            return null;
        }

        private void RegistryWriteValue(RegistryHive hKey, string sRegPath, string sValueName, object value, RegistryValueKind valueKind, RegistryView hKeyView = RegistryView.Registry32)
        {
            // Errors are swallowed, so a failed write is silent and the in-memory state can then
            // differ from the registry.
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hKey, hKeyView))
                // CreateSubKey opens the path for writing and creates any missing part of it, so
                // the first write builds the whole key.
                using (RegistryKey key = baseKey.CreateSubKey(sRegPath))
                if (key != null)
                {
                    key.SetValue(sValueName, value, valueKind);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// JSONSerializer
        /// </summary>
        private static string JSONSerializer<T>(T t)
        {
            // Stays empty if serialization throws, so callers get an empty string instead of an
            // exception.
            string jsonString = "";

            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                try
                {
                    System.Runtime.Serialization.Json.DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
                    serializer.WriteObject(stream, t);

                    // DataContractJsonSerializer writes UTF-8, so the bytes are decoded the same
                    // way.
                    jsonString = Encoding.UTF8.GetString(stream.ToArray());
                }
                catch
                {
                }
            }

            return jsonString;
        }

        /// <summary>
        /// JSONDeSerializer
        /// </summary>
        private static T JSONDeSerializer<T>(string JSONString)
        {
            // Returned unchanged, as default(T) (null for a list), when the text is not valid JSON
            // for T.
            T obj = default(T);

            try
            {
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(JSONString)))
                {
                    System.Runtime.Serialization.Json.DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));

                    obj = (T)serializer.ReadObject(stream);
                }
            }
            catch
            {
            }

            return obj;
        }
    }

    //Daily Collection Data
    [DataContractAttribute]
    public class CodeData
    {
        /// <summary>
        /// Day the count belongs to, as yyyyMMdd; it is also the value tested by the 30-day
        /// pruning.
        /// </summary>
        [DataMemberAttribute(Name = "Date")]
        public string Date
        {
            get;
            set;
        }

        /// <summary>
        /// DateTime ticks of that day's midnight, kept as a decimal string.
        /// </summary>
        [DataMemberAttribute(Name = "Ticks")]
        public string Ticks
        {
            get;
            set;
        }

        /// <summary>
        /// One of the codes listed in L_code.
        /// </summary>
        [DataMemberAttribute(Name = "Code")]
        public string Code
        {
            get;
            set;
        }

        /// <summary>
        /// That day's counter value for the code, as a decimal string.
        /// </summary>
        [DataMemberAttribute(Name = "Data")]
        public string Data
        {
            get;
            set;
        }
    }
}
