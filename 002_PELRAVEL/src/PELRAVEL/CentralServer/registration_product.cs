/*
 * Declares the data contract for a product registration record: ten string members, each
 * serialized under the name in its DataMember attribute. The class has no logic, and members
 * absent from the data stay null.
 */
using System.Runtime.Serialization;
using CS_CommonAPI;

namespace PELRAVEL.CentralServer
{
    /// <summary>
    /// The contract Name fixes the type name the serializer uses, independent of the C# class name.
    /// </summary>
    [DataContract(Name = "registration_product")]
    public class registration_product
    {
        [DataMember(Name = "DataType")]
        public string DataType
        {
            get;
            set;
        }

        [DataMember(Name = "email")]
        public string email
        {
            get;
            set;
        }

        [DataMember(Name = "SN")]
        public string SN
        {
            get;
            set;
        }

        [DataMember(Name = "purchase_date")]
        public string purchase_date
        {
            get;
            set;
        }

        [DataMember(Name = "where_to_buy")]
        public string where_to_buy
        {
            get;
            set;
        }

        [DataMember(Name = "store_name")]
        public string store_name
        {
            get;
            set;
        }

        [DataMember(Name = "country")]
        public string country
        {
            get;
            set;
        }

        [DataMember(Name = "language")]
        public string language
        {
            get;
            set;
        }

        [DataMember(Name = "mac")]
        public string mac
        {
            get;
            set;
        }

        [DataMember(Name = "sid")]
        public string sid
        {
            get;
            set;
        }
    }

}
