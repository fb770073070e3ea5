/*
 * Holds the counter and text that the GetTimeTicks and UpdateAll commands return; Process_Main has
 * an empty body.
 */
using System.Collections.Concurrent;
using CS_CommonAPI;
using Microsoft.Win32;

namespace API_Dynamic
{
    public class BurnRecovery
    {
        // basic Information
        internal int CurCounts = 0;
        internal string _perfMonData = "";

        #region [Internal Methods]
        internal void Process_Main()
        {
        }
        #endregion


    }
}
