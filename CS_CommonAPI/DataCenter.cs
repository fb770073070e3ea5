using System;

namespace CS_CommonAPI
{
    public static class DataCenter
    {
        /// <summary>Update site; the setting PELRAVEL_WEBSITE points it elsewhere.</summary>
        public static string WebSiteTargetUrl = Environment.GetEnvironmentVariable("PELRAVEL_WEBSITE") ?? "https://liveupdate.example/ODC";
        public static Enum_Platform Platform_Type = Enum_Platform.Non_Support;
    }
}
