/*
 * Decides whether a fitted graphics card is supported by comparing hardware IDs read from the
 * registry against the entries of a data file, and stores the outcome as registry flags.
 * UpdateData fills two lists, one from each source, and must run before IsSupport or IsExistHW,
 * which only read those lists and otherwise see them empty. Both lists hold IDs in the same
 * VEN_xxxx&DEV_xxxx&SUBSYS_xxxxxxxx form, so they can be compared as whole strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using CS_CommonAPI;

namespace PELRAVEL.CentralServer
{
    class EX_VGAEngine
    {
        List<string> List_Graphics_SupportData = new List<string>();
        List<string> List_Graphics_HWData = new List<string>();
        /// <summary>
        /// Matches IDs whose vendor is 1002 or 10DE and whose subsystem ends in 1462. Only the
        /// matched part of a longer ID string is kept.
        /// </summary>
        string VGARegexStr = "VEN_1002&DEV_[a-zA-Z0-9]{4}&SUBSYS_[a-zA-Z0-9]{4}1462|VEN_10DE&DEV_[a-zA-Z0-9]{4}&SUBSYS_[a-zA-Z0-9]{4}1462";

        /// <summary>
        /// Rebuilds the supported list from the "[Graphics]" section. Each line must split on '|'
        /// into at least five fields. Example: "1002|1234|ABCD|1462|x" becomes
        /// "VEN_1002&amp;DEV_1234&amp;SUBSYS_ABCD1462". A 10DE line needs no 1462 in field 3 but
        /// still gets 1462 appended. A missing file or section leaves the list empty.
        /// </summary>
        private void ParseCfgFile()
        {
            List_Graphics_SupportData.Clear();
            string CfgPath = DataCenter.PlatformInfo.Path_DC_Data + @"VGAData_v2.dat";
            if (File.Exists(CfgPath))
            {
                List<string> List_Content = C_File.GetFileContent_List(CfgPath, new string[] { ";" });
                if (List_Content.Count > 0)
                {
                    int Section_BaseIndex = List_Content.FindIndex(Content => Content.Equals("[Graphics]"));
                    if (Section_BaseIndex > -1)
                    {
                        // Every line after the header is read, up to the end of the content.
                        for (int i = Section_BaseIndex + 1; i < List_Content.Count; i++)
                        {
                            string[] Value = List_Content[i].Split('|');
                            if (Value.Length > 4)
                            {
                                if (Value[0].Equals("10DE") || (Value[0].Equals("1002") && Value[3].Equals("1462")))
                                    List_Graphics_SupportData.Add(string.Format(@"VEN_{0}&DEV_{1}&SUBSYS_{2}1462", Value[0], Value[1], Value[2]));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the stored hardware-ID count and then the values VGA_HardwareID_0 to
        /// VGA_HardwareID_(count-1). Example:
        /// "PCI\VEN_10DE&amp;DEV_1234&amp;SUBSYS_ABCD1462&amp;REV_A1" adds
        /// "VEN_10DE&amp;DEV_1234&amp;SUBSYS_ABCD1462". IDs that do not match are dropped.
        /// </summary>
        private void ParseRegData()
        {
            List_Graphics_HWData.Clear();
            int VGA_HWCounts = C_Registry.GetKeyIntValue("Device", "VGA_Hardware_Counts");

            if (VGA_HWCounts > 0)
            {
                for (int i = 0; i < VGA_HWCounts; i++)
                {
                    string RawData = C_Registry.GetKeyValue("Device", "VGA_HardwareID_" + i.ToString());
                    Regex R = new Regex(VGARegexStr, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    var m = R.Match(RawData);
                    if (m.Success)
                    {
                        List_Graphics_HWData.Add(m.Value);
                    }
                }
            }
        }

        internal void UpdateData()
        {
            ParseCfgFile();
            ParseRegData();
        }

        /// <summary>
        /// Looks only at the stored count, not at the IDs themselves. It writes 1 to the flag when
        /// the count is positive and 2 otherwise.
        /// </summary>
        internal bool HasPELRAVELCard()
        {
            if (C_Registry.GetKeyIntValue("Device", "VGA_Hardware_Counts") > 0)
            {
                C_Registry.SetKeyValue(@"Component\SDK", "IsMSIVGA", 1, Microsoft.Win32.RegistryValueKind.DWord);
                return true;
            }
            else
            {
                C_Registry.SetKeyValue(@"Component\SDK", "IsMSIVGA", 2, Microsoft.Win32.RegistryValueKind.DWord);
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as any hardware ID equals a supported ID, ignoring case, and
        /// records the result as 1 or 2. With either list empty it returns false and writes 2.
        /// </summary>
        internal bool IsSupport()
        {
            foreach (var Item in List_Graphics_HWData)
            {
                int pos = List_Graphics_SupportData.FindIndex(x => x.Equals(Item, StringComparison.OrdinalIgnoreCase));
                if (pos > -1)
                {
                    C_Registry.SetKeyValue(@"Component\SDK", "IsSupport_VGACard", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    return true;
                }
            }

            C_Registry.SetKeyValue(@"Component\SDK", "IsSupport_VGACard", 2, Microsoft.Win32.RegistryValueKind.DWord);
            return false;
        }

        /// <summary>
        /// A substring test that ignores case, so "DEV_1234" matches any stored ID that contains
        /// it. An empty argument matches whenever the list has any entry.
        /// </summary>
        internal bool IsExistHW(string Compare_DeviceID)
        {
            int pos = List_Graphics_HWData.FindIndex(x => x.IndexOf(Compare_DeviceID, StringComparison.OrdinalIgnoreCase) > -1);
            if (pos > -1)
            {
                return true;
            }

            return false;
        }
    }
}
