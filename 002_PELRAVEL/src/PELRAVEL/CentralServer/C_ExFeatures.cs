/*
 * Static holder for one internal, parameterless method that returns nothing.
 */
namespace PELRAVEL.CentralServer
{
    static class C_ExFeatures
    {
        internal static void DetectUWPApp()
        {
        }
    }
}
