/*
 * Small shared services: the log, byte helpers, JSON, files, the product's data encryption and
 * downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace CS_CommonAPI
{
    public static class C_Log
    {
        private static string LogFile = null;
        private static readonly object Lock = new object();

        /// <summary>Logs go to Path\Folder\Prefix_yyyyMMdd.log.</summary>
        public static void Init(string Path, string Folder, string Prefix)
        {
            string dir = System.IO.Path.Combine(Path, Folder);
            Directory.CreateDirectory(dir);
            LogFile = System.IO.Path.Combine(dir, Prefix + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        public static void Print(string Message)
        {
            if (LogFile == null) return;
            lock (Lock)
            {
                try { File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff ") + Message + Environment.NewLine); }
                catch { }
            }
        }
    }

    public static class C_API
    {
        /// <summary>0 when both arrays hold the same bytes.</summary>
        public static int CompareBytes(byte[] Source, byte[] Target)
        {
            if (Source == null || Target == null || Source.Length != Target.Length) return -1;
            return CompareBytes(Source, Target, 0, Source.Length);
        }

        /// <summary>0 when both arrays hold the same bytes from Start for Length bytes.</summary>
        public static int CompareBytes(byte[] Source, byte[] Target, int Start, int Length)
        {
            if (Source == null || Target == null || Source.Length < Start + Length || Target.Length < Start + Length) return -1;
            for (int i = Start; i < Start + Length; i++)
            {
                if (Source[i] != Target[i]) return Source[i] < Target[i] ? -1 : 1;
            }
            return 0;
        }

        public static string BytesToStr(byte[] Data)
        {
            return Data == null ? "" : BitConverter.ToString(Data).Replace("-", " ");
        }
    }

    public static class C_JSON
    {
        public static string JSONSerializer<T>(T Data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, Data);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>The object in JSONText, or the type's default (null) when the text does not parse, as the callers check.</summary>
        public static T JSONDeSerializer<T>(string JSONText)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(JSONText)))
                {
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
                }
            }
            catch { return default(T); }
        }
    }

    public static class C_File
    {
        /// <summary>The file's text, or "" when it cannot be read.</summary>
        public static string GetFileContent(string FilePath)
        {
            try { return File.ReadAllText(FilePath); }
            catch { return ""; }
        }

        /// <summary>The file's lines, each cut at the first of the given comment marks, blank ones left out.</summary>
        public static List<string> GetFileContent_List(string FilePath, string[] CommentMarks)
        {
            List<string> lines = new List<string>();
            if (!File.Exists(FilePath)) return lines;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string text = line.Split(CommentMarks, StringSplitOptions.None)[0].Trim();
                if (text.Length > 0) lines.Add(text);
            }
            return lines;
        }

        public static bool WriteStrToFile(string FolderPath, string FileName, string Content)
        {
            try
            {
                Directory.CreateDirectory(FolderPath);
                File.WriteAllText(Path.Combine(FolderPath, FileName), Content);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Upper-case hex SHA-256 of the file, or "" when it cannot be read.</summary>
        public static string GetSHA256(string FilePath)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(FilePath))
                {
                    return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                }
            }
            catch { return ""; }
        }
    }

    public static class C_Encrypt
    {
        /// <summary>AES under a key and IV derived from Key.</summary>
        private static Aes Cipher(string Key)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            using (MD5 md5 = MD5.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(Key));
                aes.IV = md5.ComputeHash(Encoding.UTF8.GetBytes(Key));
            }
            return aes;
        }

        /// <summary>AES of the UTF-8 text under a key derived from Key, as Base64.</summary>
        public static string EncryptBase64(string Text, string Key)
        {
            using (Aes aes = Cipher(Key))
            using (ICryptoTransform enc = aes.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(Text);
                return Convert.ToBase64String(enc.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>The text that EncryptBase64 gave Base64 for under the same Key; "" when Base64 is none of its output.</summary>
        public static string DecryptBase64(string Base64, string Key)
        {
            try
            {
                using (Aes aes = Cipher(Key))
                using (ICryptoTransform dec = aes.CreateDecryptor())
                {
                    byte[] data = Convert.FromBase64String(Base64);
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch { return ""; }
        }
    }

    public static class C_Web
    {
        /// <summary>Bytes that a run of DownloadEx calls will fetch in all; the base of their percentage.</summary>
        public static long TotalSize
        {
            get { return _TotalSize; }
            set { _TotalSize = value; Downloaded = 0; }
        }
        private static long _TotalSize = 0;
        private static long Downloaded = 0;

        public static bool Download(string Url, string FolderPath, string FileName)
        {
            return DownloadEx(Url, FolderPath, FileName, null);
        }

        /// <summary>Downloads Url to FolderPath\FileName, reporting the percentage of TotalSize done so far.</summary>
        public static bool DownloadEx(string Url, string FolderPath, string FileName, Action<long> Percentage)
        {
            string target = Path.Combine(FolderPath, FileName);
            try
            {
                Directory.CreateDirectory(FolderPath);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
                request.Timeout = 15000;
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(target + ".part"))
                {
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        Downloaded += read;
                        if (Percentage != null && TotalSize > 0) Percentage(Downloaded * 100 / TotalSize);
                    }
                }
                if (File.Exists(target)) File.Delete(target);
                File.Move(target + ".part", target);
                return true;
            }
            catch (Exception ex)
            {
                C_Log.Print("Download " + Url + " : " + ex.Message);
                return false;
            }
        }
    }
}
