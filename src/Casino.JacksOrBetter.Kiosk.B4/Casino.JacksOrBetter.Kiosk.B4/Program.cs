namespace Casino.JacksOrBetter.Kiosk
{
    using System;
    using System.Windows.Forms;

    public static class Program
    {
        /// <summary>
        /// Starts the kiosk for the machine category in args[0]: C, B3 or B4.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(new FormMain(args[0]));
        }
    }
}
