/*
 * Notebook checks that read the processor: a notebook is supported when its processor is an Intel
 * or AMD one, and the Intel generation comes from the model number in the processor name
 * ("Intel(R) Core(TM) i7-1165G7" is 11, "i7-10750H" is 10, "i5-8250U" is 8).
 */
using System.Text.RegularExpressions;

namespace PELRAVEL.CentralServer
{
    internal class C_NB_Features
    {
        internal bool IsSupport()
        {
            string name = (DataCenter.PlatformInfo.CPU_Information.Processor ?? "").ToUpperInvariant();
            return name.Contains("INTEL") || name.Contains("AMD");
        }

        /// <summary>
        /// The Intel Core generation of ProcessorName (empty: this machine's processor), 0 for any
        /// other processor. Family and Model, when given, decide nothing the name does not.
        /// </summary>
        internal static int GetIntelProcessorGeneration(string ProcessorName, string Family, string Model)
        {
            if (string.IsNullOrWhiteSpace(ProcessorName)) ProcessorName = DataCenter.PlatformInfo.CPU_Information.Processor ?? "";
            if (ProcessorName.ToUpperInvariant().IndexOf("INTEL") < 0) return 0;
            Match match = Regex.Match(ProcessorName, @"i[3579]-(\d{4,5})", RegexOptions.IgnoreCase);
            if (!match.Success) return 0;
            string number = match.Groups[1].Value;
            return number[0] == '1' ? int.Parse(number.Substring(0, 2)) : int.Parse(number.Substring(0, 1));
        }
    }
}
