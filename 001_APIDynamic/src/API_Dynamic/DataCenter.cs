/*
 * Holds the component's shared static state: its id and name, the platform info whose
 * Path_Reg_Root roots the registry key that MiscellaneousDataCenter uses, the Transfer_ToAPI
 * delegate that carries packets to the kernel, and the single MiscellaneousDataCenter instance.
 */
namespace API_Dynamic
{
    public class SystemRestore
    {
        internal int CurCounts;
         
        internal void Process_Main()
        { 
        }

        internal string _perfMonData = "";
    }

    /// <summary>
    /// DataCenter
    /// </summary>
    internal static class DataCenter
    {
        internal static int ComponentID;
        internal static CS_CommonAPI.Struct_PlatformInfo PlatformInfo;
        internal static string ComponentName = "System Restore";
        internal static string[] DisplayName = { "System Restore" };
        /// <summary>The component's key under Component in the registry, which also names its log.</summary>
        internal static string ComponentKey = "System Restore";
        /// <summary>The usage codes that MiscellaneousDataCenter counts.</summary>
        internal static string[] Codes = { "P024" };
        internal static SystemRestore _systemRestore = null;

        internal static bool Running = true;
        internal static CS_CommonAPI.CommandHandler Transfer_ToAPI = null;

        //Declare command for Dynamic invoke
        internal static byte[] CMD_SendUWP_Version = new byte[] { 0x05, 0x03, 0x01, 0x08, 0x07, 0x00, 0x00, 0x06 };

        internal static MiscellaneousDataCenter mDataCenter = null;
    }
}
