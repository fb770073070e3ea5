using NamedPipeClientLib;

namespace API_Dynamic
{
    internal static class DataCenter
    {
        //Define Client to Sever command
        public static byte[] CMD_StructData = { 00, 00, 00, 00, 00, 00, 00, 03 };  //CMD + 00 + 00 + 00 + 00 + 00 + 00 + 03  Client send platform data to API API response 0x01，Success，
        public static byte[] CMD_RunPELRAVELRecoveryInitial = { 00, 00, 00, 00, 00, 00, 00, 200 };
        

        //Winget install app time cmd
        public static byte[] CMD_SendUWP_Version = { 83, 69, 78, 68, 95, 69, 82, 71 };

        public static int ComponentID = 0;

        public static string ComponentName = "PELRAVELRecovery";

        public static string[] DisplayName = { "PELRAVELRecovery", "PELRAVELRecovery" };

        // The component's key under Component in the registry, which also names its log, and the
        // usage codes that MiscellaneousDataCenter counts.
        public static string ComponentKey = "PELRAVEL Recovery";
        public static string[] Codes = { "P025", "P140", "P141", "P142", "P143", "P144", "P145" };

        public static CS_CommonAPI.CommandHandler Transfer_ToAPI = null;

        public static CS_CommonAPI.Struct_PlatformInfo PlatformInfo;

        public static PELRAVELRecovery _pelravelRecovery;

        public static MiscellaneousDataCenter mDataCenter;



    }
}
