// Stand-in for the attract video player (Hotwire.Unit.Attract.exe), which is not rebuilt here:
// it prints the file that it was given (-filename=...) and waits until it is killed.
namespace Hotwire.Unit.Attract
{
    using System;
    using System.Threading;

    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg.StartsWith("-filename="))
                {
                    Console.WriteLine("Hotwire.Unit.Attract: playing {0}", arg.Substring("-filename=".Length));
                }
            }

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
