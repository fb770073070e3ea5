/*
 * Declares a restore-point record whose six properties are all data members, so a DataContract
 * serializer such as DataContractJsonSerializer reads and writes it under the property names: date
 * and time strings, a description, and three integer fields.
 */
using System.Runtime.Serialization;

[DataContractAttribute]
public class CRestorePoint
{
    [DataMemberAttribute]
    public string Date
    {
        get;
        set;
    }

    [DataMemberAttribute]
    public string Time
    {
        get;
        set;
    }

    [DataMemberAttribute]
    public string Description
    {
        get;
        set;
    }

    [DataMemberAttribute]
    public int EventType
    {
        get;
        set;
    }

    [DataMemberAttribute]
    public int RestorePointType
    {
        get;
        set;
    }

    [DataMemberAttribute]
    public int SequenceNumber
    {
        get;
        set;
    }
}
