/*
 * Decides whether a content item applies to this machine by checking board strings, language,
 * platform flags and installed hardware against the item's allow and deny lists. The constructor
 * takes the board strings from PlatformInfo, then refreshes the graphics data, sets the card and
 * VGA flags and loads the audio and monitor ID lists from the registry. RefreshData repeats those
 * hardware steps later. Parse_DisplayID picks the display language, and ParseIsSupport compares
 * against that language. Show_DC_UI starts the notification process with an argument chosen by
 * UI_Platform.
 */
using System.Linq;
using Microsoft.Win32;
using System.Text.RegularExpressions;

using static PELRAVEL.CentralServer.DataCenter;

namespace PELRAVEL.CentralServer
{
    /// <summary>
    /// Inherits from EX_VGAEngine, which provides UpdateData, HasPELRAVELCard, IsSupport and
    /// IsExistHW for the graphics checks.
    /// </summary>
    class C_Common:EX_VGAEngine
    {
        /// <summary>
        /// The Compare_ strings are set once in the constructor and are searched by
        /// case-insensitive substring against the Allow and Deny entries.
        /// </summary>
        string Compare_MKT = "";
        string Compare_Model = "";
        /// <summary>
        /// Model, an underscore and the first character of PCB_Ver; for example Model "X1" with
        /// PCB_Ver "2.0" gives "X1_2".
        /// </summary>
        string Compare_ModelPCB = "";
        /// <summary>
        /// True when Platform_Manufacturer is not blank; this selects the full rule set in
        /// ParseIsSupport instead of the reduced one.
        /// </summary>
        bool IsPELRAVELBase = false;
        bool PELRAVELCard = false;
        bool VGASupport = false;
        /// <summary>
        /// Pulls the VEN_xxxx&amp;DEV_xxxx&amp;SUBSYS_xxxxxxxx part out of an audio hardware ID, so
        /// the stored value no longer carries the bus prefix or any trailing revision text.
        /// </summary>
        string AudioRegexStr = @"VEN_[a-zA-Z0-9]{4}&DEV_[a-zA-Z0-9]{4}&SUBSYS_[a-zA-Z0-9]{8}";
        System.Collections.Generic.List<string> List_Audio_HWData = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> List_Monitor_HWData = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> List_ExMonitor_HWData = new System.Collections.Generic.List<string>();
        internal C_Common()
        {
            // If any step throws, the remaining steps are skipped and the fields keep the defaults
            // set above.
            try
            {
                IsPELRAVELBase = !string.IsNullOrWhiteSpace(PlatformInfo.Platform_Manufacturer);
                Compare_MKT = PlatformInfo.MKT;
                Compare_Model = PlatformInfo.Model;
                Compare_ModelPCB = PlatformInfo.Model + "_" + (string.IsNullOrEmpty(PlatformInfo.PCB_Ver) ? "" : PlatformInfo.PCB_Ver.Substring(0, 1));

                UpdateData();
                PELRAVELCard = HasPELRAVELCard();
                VGASupport = IsSupport();
                Parse_RegData();
            }
            catch { }
        }
        internal void Show_DC_UI()
        {
            // Values other than 1, 2 and 3 launch nothing.
            switch (PlatformInfo.UI_Platform)
            {
                case 1: CS_CommonAPI.C_Task.ExecuteTask(PlatformInfo.Path_DC_Root + @"PELRAVEL.NotifyServer.exe", "ShowUI pelravel-dc:", false, 0); break;
                case 2: CS_CommonAPI.C_Task.ExecuteTask(PlatformInfo.Path_DC_Root + @"PELRAVEL.NotifyServer.exe", "ShowUI pelravel-cc:", false, 0); break;
                case 3: CS_CommonAPI.C_Task.ExecuteTask(PlatformInfo.Path_DC_Root + @"PELRAVEL.NotifyServer.exe", "ShowUI pelravel-bc:", false, 0); break;
            }
        }
        internal void Parse_DisplayID()
        {
            // Run_LCID is read first; a result of -1 falls back to the LCID value.
            int iLCID = CS_CommonAPI.C_Registry.GetKeyIntValue("Component\\SDK", "Run_LCID");
            if (iLCID == -1)
            {
                iLCID = CS_CommonAPI.C_Registry.GetKeyIntValue("Component\\SDK", "LCID");
            }
            switch (iLCID)
            {
                case 1036://fr-FR
                case 1031://de-DE
                case 1033://en-US
                case 1045://pl-PL
                case 1049://ru-RU
                case 1040://it-IT
                case 1043://nl-NL
                case 1055://tr-TR
                case 1028://zh-TW
                case 3082://es-ES
                case 1041://ja-JP
                case 2052://zh-CN
                case 1042://ko-KR
                    break;
                // Any unlisted value, including -1 when both reads fail, becomes 1033.
                default:
                    iLCID = 1033;
                    break;
            }
            // ParseIsSupport compares its DenyLangID and AllowLangID lists against the value
            // stored here.
            PlatformInfo.OS_LCID = System.Convert.ToUInt32(iLCID);
            if (PlatformInfo.OS_LCID == 1028)
            {
                Toast_Show_Eye = true;
            }
            // Writes 2 only for 2052 and 1 for every other language; for example, LCID 2052 stores
            // OS_LCID 2052 and Global Site 2.
            CS_CommonAPI.C_Registry.SetKeyValue(@"Component\SDK", "Global Site", PlatformInfo.OS_LCID == 2052 ? 2 : 1, RegistryValueKind.DWord);
            CS_CommonAPI.C_Log.Print("LCID :" + PlatformInfo.OS_LCID.ToString());
        }
        /// <summary>
        /// Each list is cleared and rebuilt from a count value followed by values indexed 0 to
        /// count-1 under Device. A count of zero or below leaves the list empty.
        /// </summary>
        private void Parse_RegData()
        {
            List_Audio_HWData.Clear();
            int Hardware_Counts = CS_CommonAPI.C_Registry.GetKeyIntValue("Device", "Audio_Hardware_Counts");
            if (Hardware_Counts > 0)
            {
                for (int i = 0; i < Hardware_Counts; i++)
                {
                    string RegValue = CS_CommonAPI.C_Registry.GetKeyValue("Device", "Audio_HardwareID_" + i.ToString());
                    Regex rg = new Regex(AudioRegexStr, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    // An ID without the VEN/DEV/SUBSYS pattern is dropped. A matching ID keeps
                    // only the matched text, so later device ID searches run against that part
                    // alone.
                    Match ma = rg.Match(RegValue);
                    if (ma.Success)
                    {
                        List_Audio_HWData.Add(ma.Value);
                    }
                }
            }

            List_Monitor_HWData.Clear();
            Hardware_Counts = CS_CommonAPI.C_Registry.GetKeyIntValue("Device", "Monitor_Counts");
            if (Hardware_Counts > 0)
            {
                for (int i = 0; i < Hardware_Counts; i++)
                {
                    string RegValue = CS_CommonAPI.C_Registry.GetKeyValue("Device", "Monitor_DeviceID_" + i.ToString());
                    // Blank entries are skipped, so a list can hold fewer items than its count.
                    if (!string.IsNullOrWhiteSpace(RegValue))
                    {
                        List_Monitor_HWData.Add(RegValue);
                    }
                }
            }
            List_ExMonitor_HWData.Clear();
            Hardware_Counts = CS_CommonAPI.C_Registry.GetKeyIntValue("Device", "ExMonitor_Counts");
            if (Hardware_Counts > 0)
            {
                for (int i = 0; i < Hardware_Counts; i++)
                {
                    string RegValue = CS_CommonAPI.C_Registry.GetKeyValue("Device", "ExMonitor_Model_" + i.ToString());
                    if (!string.IsNullOrWhiteSpace(RegValue))
                    {
                        List_ExMonitor_HWData.Add(RegValue);
                    }
                }
            }
        }
        /// <summary>
        /// Matches when the given ID appears, ignoring case, anywhere inside any entry of either
        /// monitor list.
        /// </summary>
        private bool IsExistHW_Monitor(string Compare_DeviceID)
        {
            return List_Monitor_HWData.FindIndex(x => x.IndexOf(Compare_DeviceID, System.StringComparison.OrdinalIgnoreCase) > -1) > -1
                || List_ExMonitor_HWData.FindIndex(x => x.IndexOf(Compare_DeviceID, System.StringComparison.OrdinalIgnoreCase) > -1) > -1;
        }
        /// <summary>
        /// Repeats the constructor's hardware steps in the same order; the Compare_ strings and
        /// IsPELRAVELBase are not read again.
        /// </summary>
        internal void RefreshData()
        {
            UpdateData();
            PELRAVELCard = HasPELRAVELCard();
            VGASupport = IsSupport();
            Parse_RegData();
        }
        /// <summary>
        /// A null content item always counts as supported. Explicit denials return false at once.
        /// Otherwise support is gathered in order from Intel, platform code, language, Allow and
        /// device matches. Later checks only run while support is still false, and the Deny lists
        /// can then take it back.
        /// </summary>
        internal bool ParseIsSupport(SupportContent Content)
        {
            if (Content == null) return true;
            bool IsSupport = false;
            int HID_maxError = 0;
            if (IsPELRAVELBase)
            {
                // When OnlyIntel is 1, a non-Intel machine is rejected outright and an Intel
                // machine is already supported.
                if (1 == Content.OnlyIntel)
                {
                    if (PlatformInfo.IsIntel)
                    {
                        IsSupport = true;
                    }
                    else
                    {
                        return false;
                    }
                }
                if (1 == Content.DenyNB)
                {
                    if (PatchInfo.IsNotSupportNB)
                    {
                        return false;
                    }
                }
                // FirstOrDefault yields 0 when nothing matches, so a nonzero result means the
                // current LCID is listed; an entry of 0 can never cause a match.
                if (Content.DenyLangID != null && 0 != Content.DenyLangID.FirstOrDefault(x => x == PlatformInfo.OS_LCID))
                {
                    return false;
                }
                // Codes 1 to 3 match the machine's Platform_Type; code 4 matches when the card
                // flag is set and code 5 when VGA support is set.
                if (Content.Platform != null && ((Content.Platform.Contains("1") && PlatformInfo.Platform_Type == 1)
                        || (Content.Platform.Contains("2") && PlatformInfo.Platform_Type == 2)
                        || (Content.Platform.Contains("3") && PlatformInfo.Platform_Type == 3)
                        || (Content.Platform.Contains("4") && PELRAVELCard)
                        || (Content.Platform.Contains("5") && VGASupport)))
                {
                    IsSupport = true;
                }
                if (!IsSupport && Content.AllowLangID != null && 0 != Content.AllowLangID.FirstOrDefault(x => x == PlatformInfo.OS_LCID))
                {
                    IsSupport = true;
                }
                if (!IsSupport && null != Content.Allow)
                {
                    for (int i = 0; i < Content.Allow.Length; i++)
                    {
                        // A case-insensitive substring test, so an entry "X1" also matches a model
                        // "X10"; "X1_2" needs both the model and the PCB digit.
                        if (Compare_MKT.IndexOf(Content.Allow[i], System.StringComparison.OrdinalIgnoreCase) >= 0
                            || Compare_Model.IndexOf(Content.Allow[i], System.StringComparison.OrdinalIgnoreCase) >= 0
                            || Compare_ModelPCB.IndexOf(Content.Allow[i], System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            IsSupport = true;
                            break;
                        }
                    }
                }
                // A Deny match removes support however it was granted above, including by
                // OnlyIntel.
                if (IsSupport && null != Content.Deny)
                {
                    for (int i = 0; i < Content.Deny.Length; i++)
                    {
                        if (Compare_MKT.IndexOf(Content.Deny[i], System.StringComparison.OrdinalIgnoreCase) >= 0
                            || Compare_Model.IndexOf(Content.Deny[i], System.StringComparison.OrdinalIgnoreCase) >= 0
                            || Compare_ModelPCB.IndexOf(Content.Deny[i], System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            IsSupport = false;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Machines without a manufacturer string get only the language denial and platform
                // codes 4 and 5; the Intel, notebook, language-allow and model lists are not used.
                if (Content.DenyLangID != null && 0 != Content.DenyLangID.FirstOrDefault(x => x == PlatformInfo.OS_LCID))
                {
                    return false;
                }
                if (Content.Platform != null && ((Content.Platform.Contains("4") && PELRAVELCard) || (Content.Platform.Contains("5") && VGASupport)))
                {
                    IsSupport = true;
                }
            }
            // Runs only when nothing has granted support yet. DeviceType[i] names the category for
            // the ID array DeviceID[i], so both arrays must have the same length or the whole step
            // is skipped.
            if (!IsSupport && null != Content.DeviceType && null != Content.DeviceID && Content.DeviceType.Length == Content.DeviceID.Length)
            {
                for (int i = 0; i < Content.DeviceType.Length; i++)
                {
                    switch (Content.DeviceType[i])
                    {
                        case "Audio":
                            for (int j = 0; j < Content.DeviceID[i].Length; j++)
                            {
                                if (List_Audio_HWData.FindIndex(x => x.IndexOf(Content.DeviceID[i][j], System.StringComparison.OrdinalIgnoreCase) > -1) > -1)
                                {
                                    IsSupport = true;
                                    break;
                                }
                            }
                            break;
                        case "HID":
                            // The whole ID array and its length go to IsDeviceExist in one call,
                            // and a positive result counts as present.
                            HID_maxError = Define_Dll.IsDeviceExist(Define_Dll.GUID_DEVINTERFACE_HID, Content.DeviceID[i], Content.DeviceID[i].Length);
                            IsSupport = HID_maxError > 0;
                            break;
                        case "VGA":
                            for (int j = 0; j < Content.DeviceID[i].Length; j++)
                            {
                                if (IsExistHW(Content.DeviceID[i][j]))
                                {
                                    IsSupport = true;
                                    break;
                                }
                            }
                            break;
                        case "Monitor":
                            for (int j = 0; j < Content.DeviceID[i].Length; j++)
                            {
                                if (IsExistHW_Monitor(Content.DeviceID[i][j]))
                                {
                                    IsSupport = true;
                                    break;
                                }
                            }
                            break;
                    }
                    // The search stops at the first category that grants support; unknown category
                    // names are ignored.
                    if (IsSupport) break;
                }
            }
            // Runs only when support was granted. It uses the same pairing rules as the allow
            // step, but any match returns false immediately instead of clearing a flag.
            if (IsSupport && null != Content.DenyDeviceType && null != Content.DenyDeviceID && Content.DenyDeviceType.Length == Content.DenyDeviceID.Length)
            {
                for (int i = 0; i < Content.DenyDeviceType.Length; i++)
                {
                    switch (Content.DenyDeviceType[i])
                    {
                        case "Audio":
                            for (int j = 0; j < Content.DenyDeviceID[i].Length; j++)
                            {
                                if (List_Audio_HWData.FindIndex(x => x.IndexOf(Content.DenyDeviceID[i][j], System.StringComparison.OrdinalIgnoreCase) > -1) > -1)
                                {
                                    return false;
                                }
                            }
                            break;
                        case "HID":
                            HID_maxError = Define_Dll.IsDeviceExist(Define_Dll.GUID_DEVINTERFACE_HID, Content.DenyDeviceID[i], Content.DenyDeviceID[i].Length);
                            if (HID_maxError > 0)
                            {
                                return false;
                            }
                            break;
                        case "VGA":
                            for (int j = 0; j < Content.DenyDeviceID[i].Length; j++)
                            {
                                if (IsExistHW(Content.DenyDeviceID[i][j]))
                                {
                                    return false;
                                }
                            }
                            break;
                        case "Monitor":
                            for (int j = 0; j < Content.DenyDeviceID[i].Length; j++)
                            {
                                if (IsExistHW_Monitor(Content.DenyDeviceID[i][j]))
                                {
                                    return false;
                                }
                            }
                            break;
                    }
                }
            }
            // Reaching here means no denial fired, so the result is whatever the allow steps
            // decided.
            return IsSupport;
        }
    }
}
