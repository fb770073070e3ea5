/*
 * Defines serialization contracts for a queue of pre-install packages and a patch record.
 * Define_PreInstall wraps a list of PreInstall_Data entries, and only members marked DataMember
 * are carried by DataContractSerializer.
 */
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Management;
using System.Security.Cryptography;
using System.Runtime.Serialization;


namespace PELRAVEL.CentralServer
{
    #region "預先安裝列隊"
    /// <summary>
    /// IsSupport and Priority have no DataMember, so they never pass through the payload and stay
    /// false and zero after deserializing.
    /// </summary>
    [DataContract]
    public class PreInstall_Data
    {
        [DataMember(Name = "Name")]
        public string Name { get; set; }
        [DataMember(Name = "DisplayStr")]
        public string DisplayStr { get; set; }
        [DataMember(Name = "Description")]
        public string Description { get; set; }
        [DataMember(Name = "Parameter")]
        public string Parameter { get; set; }
        [DataMember(Name = "WebPath")]
        public string WebPath { get; set; }
        [DataMember(Name = "LocalPath")]
        public string LocalPath { get; set; }
        [DataMember(Name = "FileType")]
        public int FileType { get; set; }
        [DataMember(Name = "CRC")]
        public string CRC { get; set; }
        [DataMember(Name = "Support")]
        public SupportContent Support { get; set; }

        #region 定義區
        //是否支援(共用)
        public bool IsSupport { get; set; }
        //執行優先度(共用)
        public int Priority { get; set; }
        #endregion
    }
    [DataContract]
    public class Define_PreInstall
    {
        /// <summary>
        /// The list is read and written under the key Define_PreInstall, not List_Data.
        /// </summary>
        [DataMember(Name = "Define_PreInstall")]
        public List<PreInstall_Data> List_Data { get; set; }
    }
    #endregion

    [DataContract]
    public class Struct_PatchInfo
    {
        [DataMember(Name = "IsNotSupportNB")]
        public bool IsNotSupportNB { get; set; }
    }
}
