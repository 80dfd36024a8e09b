// Stand-in for the tablet's flash helper CameraFlash.exe, which MeldeRel starts from its working
// folder with the flash and torch commands as numbers (MainWindow.Operations). It only prints the
// numbers it gets; the vendor's helper drives the LED.
using System;

namespace CameraFlash
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine(string.Join(" ", args));
            return 0;
        }
    }
}
