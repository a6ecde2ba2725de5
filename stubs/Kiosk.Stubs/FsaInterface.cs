// Stand-in for the kiosk's shell (Shell.FsaInterface), which keeps the money and the buttons of the
// machine and is not rebuilt here. The wallet, in pence, starts from the settings ShellCredit and
// ShellBank; PlatformId and Rtp come from ShellPlatformId and ShellRtp. The keys 0-9 and A-F of the
// kiosk's keyboard stand for its buttons 0-15: a button is closed while its key is held down.
namespace Shell
{
    using System;
    using System.Configuration;
    using System.Windows.Forms;

    public class FsaInterface : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x101;

        private readonly byte[] _offeredButtons = new byte[16];
        private int _credit;
        private int _bank;

        public delegate void OnConnectedDelegate();

        public event OnConnectedDelegate OnConnected;

        public event EventHandler OnWalletChanged;

        public event EventHandler OnSwitchesChanged;

        public FsaInterface()
        {
            _credit = Setting("ShellCredit", 0);
            _bank = Setting("ShellBank", 0);
            PlatformId = ConfigurationManager.AppSettings["ShellPlatformId"];
            Rtp = Setting("ShellRtp", 80);
        }

        public string PlatformId { get; private set; }

        public int Rtp { get; private set; }

        public int Credit
        {
            get { return _credit; }
            set
            {
                _credit = value;
                WalletChanged();
            }
        }

        public int Bank
        {
            get { return _bank; }
        }

        /// <summary>
        /// Gets the buttons held down: bit n for button n.
        /// </summary>
        public int ClosedSwitches { get; private set; }

        /// <summary>
        /// Gets what each of the 16 buttons is offered with; 0 where it is not offered.
        /// </summary>
        public byte[] OfferedButtons
        {
            get { return (byte[])_offeredButtons.Clone(); }
        }

        public void Connect(string appId, string version)
        {
            Console.WriteLine("FsaInterface: {0} {1} connected", appId, version);
            Application.AddMessageFilter(this);
            OnConnected?.Invoke();
        }

        public void Disconnect()
        {
            Application.RemoveMessageFilter(this);
            Console.WriteLine("FsaInterface: disconnected");
        }

        /// <summary>
        /// Moves the bank into the credit.
        /// </summary>
        public void Transfer()
        {
            _credit += _bank;
            _bank = 0;
            WalletChanged();
        }

        public void OfferButtons(ref byte[] buttons)
        {
            Array.Copy(buttons, _offeredButtons, _offeredButtons.Length);
            Console.WriteLine("FsaInterface: offered {0}", BitConverter.ToString(_offeredButtons));
        }

        public void UnofferButtons(ref byte[] buttons)
        {
            Array.Clear(_offeredButtons, 0, _offeredButtons.Length);
            Console.WriteLine("FsaInterface: no button offered");
        }

        public bool PreFilterMessage(ref Message m)
        {
            if ((m.Msg == WM_KEYDOWN || m.Msg == WM_KEYUP) && !(Control.FromHandle(m.HWnd) is TextBoxBase))
            {
                int button = "0123456789ABCDEF".IndexOf((char)m.WParam.ToInt32());
                if (button >= 0)
                {
                    int switches = m.Msg == WM_KEYDOWN ? ClosedSwitches | (1 << button) : ClosedSwitches & ~(1 << button);
                    if (switches != ClosedSwitches)
                    {
                        ClosedSwitches = switches;
                        OnSwitchesChanged?.Invoke(this, EventArgs.Empty);
                    }
                    return true;
                }
            }
            return false;
        }

        private void WalletChanged()
        {
            Console.WriteLine("FsaInterface: credit {0}p, bank {1}p", _credit, _bank);
            OnWalletChanged?.Invoke(this, EventArgs.Empty);
        }

        private static int Setting(string name, int def)
        {
            string value = ConfigurationManager.AppSettings[name];
            return value == null ? def : int.Parse(value);
        }
    }
}
