/*
 * Stand-in for the product's BurnRecovery.exe, the recovery-media tool that the Burn Recovery
 * plug-in copies to the recovery drive and starts. It only reports that it ran.
 */
using System;

namespace BurnRecovery
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("BurnRecovery stand-in started.");
        }
    }
}
