// Stand-in for the screen's display mode (Platform.Windows.Display), a device that is not driven here:
// it keeps and prints the resolution that it is asked for.
namespace Platform.Windows
{
    using System;
    using System.Drawing;

    public static class Display
    {
        public static Size Resolution { get; private set; }

        public static bool SetDisplayResolution(int width, int height, int mode)
        {
            Console.WriteLine("Display: {0}x{1}", width, height);
            Resolution = new Size(width, height);
            return true;
        }
    }
}
