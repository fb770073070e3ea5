/*
 * Registry access for the product. "Key" members work below the product's root key in
 * HKEY_LOCAL_MACHINE; "Extern" members take a path from the top of HKEY_LOCAL_MACHINE. Readers
 * answer -1 or "" when a key or value is missing, since their callers use the result unguarded.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace CS_CommonAPI
{
    public static class C_Registry
    {
        /// <summary>
        /// Each "Key" member turns its SubKey into Root\SubKey through Full; a null or empty SubKey
        /// means Root itself.
        /// </summary>
        public const string Root = @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center";

        // Mono keeps registry keys as lower-case folders. Off Windows each key written here also
        // holds its own name under this value, so that key names are listed as they were written.
        private const string NameValue = "(Key Name)";
        /// <summary>
        /// Decided once from the path separator: '/' means a Unix-like system, where the name value
        /// is written and read.
        /// </summary>
        private static readonly bool KeepsNames = System.IO.Path.DirectorySeparatorChar == '/';

        private static string Full(string SubKey)
        {
            return string.IsNullOrEmpty(SubKey) ? Root : Root + "\\" + SubKey;
        }

        public static int GetKeyIntValue(string SubKey, string Name) { return GetExternKeyIntValue(Full(SubKey), Name); }
        public static string GetKeyValue(string SubKey, string Name) { return GetExternKeyValue(Full(SubKey), Name); }
        public static bool SetKeyValue(string SubKey, string Name, object Value, RegistryValueKind Kind = RegistryValueKind.Unknown) { return SetExternKeyValue(Full(SubKey), Name, Value, Kind); }
        /// <summary>
        /// Removes the value Name, not a key, from Root\SubKey; it answers false when the key or
        /// the value is missing.
        /// </summary>
        public static bool DeleteKey(string SubKey, string Name) { return DeleteExternKey(Full(SubKey), Name); }

        public static int GetExternKeyIntValue(string Path, string Name)
        {
            // Read gives null for a missing key or value, which becomes -1; text "12" gives 12,
            // while text "abc" or a byte array makes Convert throw and also gives -1.
            try { return Convert.ToInt32(Read(Path, Name) ?? -1); }
            catch { return -1; }
        }

        public static string GetExternKeyValue(string Path, string Name)
        {
            object value = Read(Path, Name);
            // Convert.ToString renders non-text values as text, so a DWord 5 comes back as "5".
            return value == null ? "" : Convert.ToString(value);
        }

        public static bool SetExternKeyValue(string Path, string Name, object Value, RegistryValueKind Kind = RegistryValueKind.Unknown)
        {
            try
            {
                // CreateSubKey opens the key or creates it together with any missing parents, so a
                // write to a new path does not fail for want of the key.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Path))
                {
                    // DWord and QWord convert the value, so true becomes 1 and "7" becomes 7; with
                    // Unknown, anything other than int, string or byte[] is stored as its ToString
                    // text, so true becomes "True".
                    if (Kind == RegistryValueKind.DWord) Value = Convert.ToInt32(Value);
                    else if (Kind == RegistryValueKind.QWord) Value = Convert.ToInt64(Value);
                    else if (Kind == RegistryValueKind.Unknown && !(Value is int || Value is string || Value is byte[])) Value = Value.ToString();
                    // Path here is the parameter, which shadows System.IO.Path; its last segment,
                    // "AU" for ...\WindowsUpdate\AU, or the whole string when it has no backslash,
                    // is stored as the key's own name.
                    if (KeepsNames) key.SetValue(NameValue, Path.Substring(Path.LastIndexOf('\\') + 1));
                    // With Unknown, SetValue picks the registry kind from the value's runtime
                    // type.
                    if (Kind == RegistryValueKind.Unknown) key.SetValue(Name, Value);
                    else key.SetValue(Name, Value, Kind);
                }
                return true;
            }
            catch (Exception ex)
            {
                // A failed write is logged and reported as false rather than thrown.
                C_Log.Print("Registry write " + Path + "\\" + Name + " : " + ex.Message);
                return false;
            }
        }

        private static bool DeleteExternKey(string Path, string Name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Path, true))
                {
                    // A missing value answers false rather than letting DeleteValue throw.
                    if (key == null || key.GetValue(Name) == null) return false;
                    key.DeleteValue(Name);
                }
                return true;
            }
            catch { return false; }
        }

        public static bool DeleteSubKeyTree(string SubKey, string Name)
        {
            try
            {
                // Name is a subkey of Root\SubKey; that subkey and everything below it are
                // removed.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Full(SubKey), true))
                {
                    if (key == null) return false;
                    key.DeleteSubKeyTree(Name);
                }
                return true;
            }
            catch { return false; }
        }

        public static string[] GetSubKeyNames(string SubKey) { return GetExternKeyNames(Full(SubKey)); }

        public static string[] GetExternKeyNames(string Path)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Path))
                {
                    if (key == null) return new string[0];
                    string[] names = key.GetSubKeyNames();
                    // KeepsNames sits in the loop condition, so on Windows the loop never runs;
                    // elsewhere each listed folder name, such as "cpu", is replaced by the name
                    // stored when it was written, such as "CPU", and a key without that value
                    // keeps its listed name.
                    for (int i = 0; KeepsNames && i < names.Length; i++)
                    {
                        using (RegistryKey sub = key.OpenSubKey(names[i]))
                        {
                            names[i] = (sub == null ? null : sub.GetValue(NameValue) as string) ?? names[i];
                        }
                    }
                    return names;
                }
            }
            catch { return new string[0]; }
        }

        public static Dictionary<string, object> GetSubKeyValues(string SubKey)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            // Unlike the readers, this has no catch, so an error opening the key reaches the
            // caller; a missing key gives an empty dictionary.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Full(SubKey)))
            {
                if (key != null)
                    foreach (string name in key.GetValueNames())
                        if (name != NameValue) values[name] = key.GetValue(name);
            }
            return values;
        }

        /// <summary>
        /// This is the shared reader behind both getters: it gives null for a missing key, a
        /// missing value or any error, which they map to -1 or "".
        /// </summary>
        private static object Read(string Path, string Name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Path))
                {
                    return key == null ? null : key.GetValue(Name);
                }
            }
            catch { return null; }
        }
    }
}
