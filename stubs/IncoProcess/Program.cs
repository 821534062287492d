// Plain stand-in for the Inco helper program that PelvoTia unpacks and runs: it reports that it
// ran and exits.
using System;

namespace IncoProcess
{
    internal static class Program
    {
        private static int Main()
        {
            Console.WriteLine("IncoProcess stand-in ran at " + DateTime.Now.ToString("s"));
            return 0;
        }
    }
}
