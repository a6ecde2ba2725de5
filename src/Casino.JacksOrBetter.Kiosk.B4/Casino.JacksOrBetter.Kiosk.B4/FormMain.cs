/*
 * Hosts a Jacks or Better video-poker movie in a full-screen kiosk form and joins it to the
 * shell's wallet and button interface. Options come from app settings in the constructor, which
 * also sets the display resolution; the load handler then starts the movie, connects the shell
 * interface and launches an attract-video process. Once the interface reports a connection, a
 * poker game service, an API controller and an HTTP listener on port 8080 are built for the
 * category. Game requests arrive from the movie or over HTTP and all go through HandleGameRequest,
 * which moves the shell credit in and out of a stored customer record under a lock. Closing the
 * form or a movie exit command runs ExitMe, which stops everything, restores the resolution and
 * ends the application.
 */
namespace Casino.JacksOrBetter.Kiosk
{
    using System;
    using System.Collections;
    using System.Configuration;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;

    using AxShockwaveFlashObjects;

    using Casino.Domain.Objects;
    using Casino.Game.Dal;
    using Casino.Poker.Domain;
    using Casino.Poker.Domain.Objects;
    using Casino.Poker.Domain.Services;

    using FlashHelper;

    using Platform.Windows;

    using Shell;

    public partial class FormMain : Form
    {
        /// <summary>
        /// Read-only false, so LogMessage never writes a log file and only echoes to the console.
        /// </summary>
        private readonly bool log = false;
        /// <summary>
        /// The constructor appends the category to this ID, so category "B4" makes it
        /// "JackpotPoker.B4"; that form goes to the shell on Connect and is used to scope stored
        /// plays.
        /// </summary>
        private readonly string _AppID = "JackpotPoker";
        private readonly string _AppVersion = "1.2";

        // pop config
        private readonly string _PopOptions = "50|100";
        private readonly string _Currency = "GBP";

        /// <summary>
        /// Prefixes for the credit and bank labels that SetVars writes, e.g. "Credit £12.34".
        /// </summary>
        private readonly string _CreditPrefix = "Credit ";
        private readonly string _BankPrefix = "Bank ";

        /// <summary>
        /// FormMain_Load replaces this relative name with a full path under the current directory
        /// before loading the movie.
        /// </summary>
        private string _FlashFileName = "JacksOrBetter.swf";
        private Flash _flash;
        /// <summary>
        /// Placement of the movie control as laid out in the designer, saved in FormMain_Load
        /// before FullFlash moves it, so PartialFlash can restore it.
        /// </summary>
        private Point _FlashLocation = new Point(0, 0);
        private Size _FlashSize = new Size(0, 0);

        private bool _StandAlone = false;

        /// <summary>
        /// Static, and created in the constructor before Load subscribes to its events and connects
        /// it.
        /// </summary>
        private static FsaInterface _FsaInterface = null;
        private MyHttpServer _httpServer;
        private ApiController _apiController;
        /// <summary>
        /// Sixteen-byte array passed by reference to UnofferButtons; it is the same length as the
        /// offer array that OfferButtons builds.
        /// </summary>
        private static byte[] bs = new byte[16];

        // Game Service
        private IPokerGameService _gameService;
        private CasinoGameDal _casinoGameDal;
        private ICasinoGameConfiguration _casinoGameConfiguration;

        private static string _ShellIP;
        private static int _ShellPort;

        /// <summary>
        /// The values below are defaults; LoadOptions overwrites every one of these settings when
        /// the form is built.
        /// </summary>
        private static int _Debug = 0;
        private static int _CursorMode = 0;
        private static int _OnTopMode = 1;
        private static bool _ShowExceptions = false;
        /// <summary>
        /// LoadOptions uses true as its own default, so full screen is on unless FullScreen is set
        /// to false.
        /// </summary>
        private static bool _FullScreen = false;

        // resolution
        private string _forceResolution = null;
        /// <summary>
        /// Only looked at when no ForceResolution value is set.
        /// </summary>
        private bool _detectResolution = false;
        private Rectangle _originalDisplayBounds;
        /// <summary>
        /// Bounds the form fills in full-screen mode: the primary screen bounds, or 0,0 and the
        /// chosen width and height once a resolution change is asked for.
        /// </summary>
        private Rectangle _displayBounds;
        /// <summary>
        /// True only if SetDisplayResolution reported success; ExitMe restores the original
        /// resolution only in that case.
        /// </summary>
        private bool _displayChanged = false;

        /// <summary>
        /// Kiosk category; picks the game service in _FsaInterface_OnConnected and the attract file
        /// name in FormMain_Load.
        /// </summary>
        private string category;

        public Process process;

        /// <summary>
        /// The category must be set before InitializeComponent runs so _AppID is complete for the
        /// log line below.
        /// </summary>
        public FormMain(string category)
        {
            this.category = category;
            _AppID += "." + this.category;
            this.InitializeComponent();

            try
            {
                LogMessage("");
                LogMessage(_AppID);

                // Options must load first, because InitialiseResolution reads the ForceResolution
                // and DetectResolution settings.
                LoadOptions();
                InitialiseResolution();

                _FsaInterface = new FsaInterface();

                if (_FullScreen)
                {
                    // Removing the border and setting DesktopBounds makes the form cover exactly
                    // the chosen display area.
                    this.FormBorderStyle = FormBorderStyle.None;
                    this.DesktopBounds = _displayBounds;
                }
            }
            catch (Exception e)
            {
                // A failure here is logged and, with ShowExceptions set, shown in a box; the form
                // is still created.
                LogException(e);
            }
        }

        /// <summary>
        /// Raised by the HTTP server on its listener thread, not the UI thread; the lock inside
        /// HandleGameRequest keeps it from running alongside a request from the movie or the Add
        /// button.
        /// </summary>
        private string _httpServer_HttpStatsRequestReceived(object sender, string data)
        {
            return HandleGameRequest(data);
        }

        // The kiosk's player anon plays with the shell's credit
        private string HandleGameRequest(string data)
        {
            // The same lock guards buttonAddCredit_Click, so credit cannot be changed in the
            // middle of a play; _gameService must already exist, which only happens after the
            // shell connects.
            lock (_gameService)
            {
                var customer = _casinoGameDal.GetCustomer("anon");
                // Shell credit is kept in pence and the customer balance in pounds, so 250 pence
                // becomes a balance of 2.50 before the play.
                customer.Balance = PenceToDecimal(_FsaInterface.Credit);
                _casinoGameDal.UpdateCustomer(customer);

                // The controller runs the play against the stored customer, which may change its
                // balance.
                string response = _apiController.AppRequest(data);

                // Moved by the play alone: credit added meanwhile stays
                _FsaInterface.Credit += (int)(_casinoGameDal.GetCustomer("anon").Balance * 100) - (int)(customer.Balance * 100);
                // Worked example: balance 2.50 before and 2.00 after gives 200 - 250 = -50 pence
                // added to credit; if 100 pence had been added meanwhile, credit goes from 350 to
                // 300, not to 200.
                return response;
            }
        }

        /// <summary>
        /// Returns the app setting for the key, or the default when the key is missing or reading
        /// the settings throws.
        /// </summary>
        private string StringOption(string setting, string def)
        {
            string value = def;

            try
            {
                string val = ConfigurationSettings.AppSettings[setting];
                if (val != null)
                {
                    value = val;
                }
            }
            catch
            {
            }

            return value;
        }

        /// <summary>
        /// A value that Int32.Parse rejects, such as "abc" or "1.5", gives the default, as does a
        /// missing key.
        /// </summary>
        private int IntOption(string setting, int def)
        {
            int value = def;

            try
            {
                string val = ConfigurationSettings.AppSettings[setting];
                if (val != null)
                {
                    try
                    {
                        value = Int32.Parse(val);
                    }
                    catch
                    {
                        value = def;
                    }
                }
            }
            catch
            {
            }

            return value;
        }

        /// <summary>
        /// Boolean.Parse accepts "true" or "false" in any case, with surrounding spaces; anything
        /// else gives the default.
        /// </summary>
        private bool BoolOption(string setting, bool def)
        {
            bool value = def;

            try
            {
                string val = ConfigurationSettings.AppSettings[setting];
                if (val != null)
                {
                    try
                    {
                        value = Boolean.Parse(val);
                    }
                    catch
                    {
                        value = def;
                    }
                }
            }
            catch
            {
            }

            return value;
        }

        private void LoadOptions()
        {
            _StandAlone = BoolOption("StandAlone", false);
            _Debug = IntOption("Debug", 0);
            _CursorMode = IntOption("CursorMode", 0);
            _OnTopMode = IntOption("OnTopMode", 1);
            _FullScreen = BoolOption("FullScreen", true);
            _ShowExceptions = BoolOption("ShowExceptions", false);
            _ShellIP = StringOption("ShellIP", "127.0.0.1");
            _ShellPort = IntOption("ShellPort", 6667);
            _forceResolution = StringOption("ForceResolution", null);
            _detectResolution = BoolOption("DetectResolution", false);
        }

        /// <summary>
        /// Picks a target resolution and changes the display only when one was asked for; otherwise
        /// the form uses the current primary screen bounds.
        /// </summary>
        private void InitialiseResolution()
        {
            _originalDisplayBounds = Screen.PrimaryScreen.Bounds;
            _displayBounds = _originalDisplayBounds;

            int width = _originalDisplayBounds.Width;
            int height = _originalDisplayBounds.Height;

            bool changeResolution = false;

            if (_forceResolution != null)
            {
                // The setting must be "width,height", e.g. "1280,720"; a value like "1280x720"
                // splits into one word and leaves the display unchanged.
                string[] words = _forceResolution.Split(",".ToCharArray());
                if (words.Length == 2)
                {
                    // If only the width parses, width is changed but changeResolution stays false,
                    // so nothing is applied and _displayBounds keeps the original screen bounds.
                    if (Int32.TryParse(words[0], out width) && Int32.TryParse(words[1], out height))
                    {
                        changeResolution = true;
                    }
                }
            }
            else if (_detectResolution)
            {
                // Reads the "PMode" setting through the platform registry helper; Init must run
                // before GetOpenSetting.
                Registry objReg = new Registry();
                objReg.Init();

                string pmode = objReg.GetOpenSetting("PMode", null);
                // "3i" selects 1366x768; any other value, including a missing one, selects
                // 1024x768.
                if (pmode == "3i")
                {
                    width = 1366;
                    height = 768;
                }
                else
                {
                    // assume 4:3
                    width = 1024;
                    height = 768;
                }

                changeResolution = true;
            }

            // change the display mode if needed and adjust the forms bounds accordingly.
            if (changeResolution)
            {
                // The form bounds are set to the requested size even if the switch fails; only
                // _displayChanged records whether the switch happened.
                _displayChanged = Display.SetDisplayResolution(width, height, 0);

                _displayBounds = new Rectangle(0, 0, width, height);
            }
        }

        /// <summary>
        /// Order matters here: _flash must exist before SetVars uses it, and handlers are attached
        /// before Connect so an early connection or wallet event is not missed.
        /// </summary>
        private void FormMain_Load(object sender, EventArgs e)
        {
            // flash

            _FlashFileName = Path.Combine(Directory.GetCurrentDirectory(), _FlashFileName);

            // The movie is loaded from the file path at run time rather than from data stored with
            // the control.
            axShockwaveFlash1.EmbedMovie = false;
            axShockwaveFlash1.LoadMovie(0, _FlashFileName);
            // Lets the movie make external calls, which arrive in axShockwaveFlash1_FlashCall.
            axShockwaveFlash1.AllowScriptAccess = "always";
            axShockwaveFlash1.SetVariable("/:_Debug", _Debug.ToString());

            _flash = new Flash(axShockwaveFlash1);

            // Saved before FullFlash below moves and resizes the control, so PartialFlash can go
            // back to the designer layout.
            _FlashLocation = axShockwaveFlash1.Location;
            _FlashSize = axShockwaveFlash1.Size;

            _FsaInterface.OnConnected += _FsaInterface_OnConnected;
            _FsaInterface.OnWalletChanged += _FsaInterface_OnWalletChanged;
            _FsaInterface.OnSwitchesChanged += _FsaInterface_OnSwitchesChanged;
            _FsaInterface.Connect(_AppID, _AppVersion);

            SetVars();
            DoOptions();
            FullFlash();

            // For category "B4" the attract process receives -filename=attract.B4.wmv and runs
            // from the "attract" subfolder.
            string args = $"-filename=attract.{category}.wmv";
            LaunchProcess("Hotwire.Unit.Attract.exe", Path.Combine(Environment.CurrentDirectory, "attract"), args);
        }

        /// <summary>
        /// Starts an external process and keeps it in the process field so Kill can stop it;
        /// returns 0 if it started and -1 if Start threw.
        /// </summary>
        private int LaunchProcess(string fileName, string workingDirectory, string args)
        {
            int ret = -1;

            try
            {
                process = new Process();

                process.StartInfo.FileName = fileName;

                // sets the working directory of the exe
                process.StartInfo.WorkingDirectory = workingDirectory;

                process.StartInfo.Arguments = args;

                process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;

                process.EnableRaisingEvents = true;

                process.Start();
                ret = 0;
            }
            catch (Exception)
            {
                // On failure the handle is released and the field cleared, so Kill later does
                // nothing.
                process.Close();
                process = null;
            }

            return ret;
        }

        /// <summary>
        /// Stops the launched process if it is still running; the field is cleared in every case,
        /// so a second call does nothing.
        /// </summary>
        public void Kill()
        {
            if (process != null)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process = null;
            }
        }

        /// <summary>
        /// Applies the loaded options to the window, cursor, debug button and movie.
        /// </summary>
        private void DoOptions()
        {
            // Under a debugger the form is not forced on top, so the debugger window stays
            // reachable.
            if (!Debugger.IsAttached)
            {
                this.TopMost = (_OnTopMode > 0);
            }

            if (_CursorMode > 0)
            {
                Cursor.Show();
            }
            else
            {
                Cursor.Hide();
            }

            if (_Debug > 0)
            {
                buttonFlash.Visible = true;
            }
            else
            {
                buttonFlash.Visible = false;
            }

            // Sends the debug level to the movie again; the value is the same one set in
            // FormMain_Load.
            axShockwaveFlash1.SetVariable("/:_Debug", _Debug.ToString());
        }

        //
        // SECTION: FsaInterface Events
        //

        private void _FsaInterface_OnConnected()
        {
            // The interface may raise this from another thread; BeginInvoke reruns it on the UI
            // thread and the first call returns at once.
            if (InvokeRequired)
            {
                BeginInvoke(new FsaInterface.OnConnectedDelegate(_FsaInterface_OnConnected));
                return;
            }

            Console.WriteLine("FsaInterface Connected");
            // Passes the platform ID, category and return-to-player value from the shell to the
            // movie.
            _flash.Configure(_FsaInterface.PlatformId, category, (decimal)_FsaInterface.Rtp);

            _casinoGameConfiguration = new CasinoGameConfiguration();
            _casinoGameConfiguration.Rtp = (decimal)_FsaInterface.Rtp;

            _casinoGameDal = new CasinoGameDal();

            // We need to delete any old games to make sure the DB doesn't overload
            _casinoGameDal.DeleteOldPlays("anon", _AppID, 5);

            // Only categories "C", "B3" and "B4" create a game service; the controller and HTTP
            // handler below use whichever one was made.
            switch (category)
            {
                case "C":
                    _gameService = new KioskCatCPokerGameService(_casinoGameDal, _casinoGameConfiguration);
                    break;

                case "B3":
                    _gameService = new KioskCatB3PokerGameService(_casinoGameDal, _casinoGameConfiguration);
                    break;

                case "B4":
                    _gameService = new KioskCatB4PokerGameService(_casinoGameDal, _casinoGameConfiguration);
                    break;
            }

            _apiController = new ApiController(_gameService, _AppID);
            // The HTTP server is only created after the shell connects, so HTTP game requests
            // cannot arrive before the game service exists.
            _httpServer = new MyHttpServer(8080);
            _httpServer.HttpStatsRequestReceived += _httpServer_HttpStatsRequestReceived;

            //Start listening for connections on a separate thread for incoming clients
            Thread thr = new Thread(new ThreadStart(_httpServer.listen));
            // listen runs on its own thread; ExitMe stops it by calling end on the server.
            thr.Start();
        }

        /// <summary>
        /// Redraws the credit and bank labels and sends the new wallet to the movie, always on the
        /// UI thread.
        /// </summary>
        private void _FsaInterface_OnWalletChanged(object sender, EventArgs e)
        {
            Console.WriteLine("FsaInterface WalletChanged");
            if (InvokeRequired)
            {
                BeginInvoke(new EventHandler(_FsaInterface_OnWalletChanged), sender, e);
                return;
            }

            SetVars();
        }

        /// <summary>
        /// Forwards the shell's closed-switch state to the movie on the UI thread.
        /// </summary>
        private void _FsaInterface_OnSwitchesChanged(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new EventHandler(_FsaInterface_OnSwitchesChanged), sender, e);
                return;
            }

            _flash.SetInputs(_FsaInterface.ClosedSwitches);
        }

        /// <summary>
        /// Converts whole pence to pounds, e.g. 1234 becomes 12.34, with no rounding because the
        /// type is decimal.
        /// </summary>
        private decimal PenceToDecimal(int pence)
        {
            return ((decimal)pence) / 100.0m;
        }

        /// <summary>
        /// Shuts down in order: HTTP server, shell link, hide window, child process, display
        /// resolution, then the message loop.
        /// </summary>
        private void ExitMe()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new NullDelegate(ExitMe));
                return;
            }

            // Stop http server and thread
            if (_httpServer != null)
            {
                _httpServer.end();
                _httpServer = null;
            }

            if (_FsaInterface != null)
                _FsaInterface.Disconnect();

            // Hiding and updating the form first means the kiosk does not show the window while
            // the resolution is being switched back.
            this.Visible = false;
            this.Update();

            Kill();

            if (_displayChanged)
            {
                // Restores the size read at start-up, and only when InitialiseResolution actually
                // changed it.
                Display.SetDisplayResolution(_originalDisplayBounds.Width, _originalDisplayBounds.Height, 0);
                this.Update();
            }

            Application.Exit();
        }

        //
        // Section: Eventhandlers
        //

        private delegate void IntParameterDelegate(int val);

        private delegate void NullDelegate();

        private delegate void StringParameterDelegate(string val);

        /// <summary>
        /// Decodes one external call from the movie and runs the matching command; exceptions are
        /// caught and written to the console.
        /// </summary>
        private void HandleFlashCall(string parms)
        {
            if (InvokeRequired)
            {
                // Invoke waits for the UI thread, so the caller blocks until the command has been
                // handled.
                Invoke(new StringParameterDelegate(HandleFlashCall), parms);
                return;
            }

            try
            {
                FlashCall flash_call = new FlashCall(parms);
                if (flash_call.CommandName == "gameRequest")
                {
                    if (flash_call.Args.Count >= 1)
                    {
                        ArrayList args = new ArrayList();
                        // The reply goes back to the movie as a "gameResponse" call whose one
                        // argument is the response text.
                        args.Add(HandleGameRequest((string)flash_call.Args[0]));
                        flashCall("gameResponse", args);
                    }
                }
                else if (flash_call.CommandName == "OfferButtons")
                {
                    // One byte per button, sixteen buttons, all zero unless set by the argument.
                    byte[] set_offers = new byte[16];

                    if (flash_call.Args.Count >= 1)
                    {
                        string str = (string)flash_call.Args[0];

                        // The argument is comma-separated hex pairs "button=value"; "0A=1,3=FF"
                        // sets button 10 to 1 and button 3 to 255.
                        string[] pairs = str.Split(",".ToCharArray());
                        foreach (string pair in pairs)
                        {
                            string[] assig = pair.Split("=".ToCharArray());

                            // Pairs without exactly one "=" are skipped, and a pair that fails to
                            // parse as hex is ignored by the empty catch.
                            if (assig.Length == 2)
                            {
                                int button = 0;
                                int correct_base = 0;

                                try
                                {
                                    button = Convert.ToInt32(assig[0], 16);
                                    correct_base = Convert.ToInt32(assig[1], 16);

                                    // Button indexes outside 0 to 15 are ignored; the value cast
                                    // to byte keeps only its low byte, so 1FF stores 255.
                                    if (button >= 0 && button < set_offers.Length)
                                    {
                                        set_offers[button] = ((byte)correct_base);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }

                        // The offer array is only sent when an argument was given.
                        _FsaInterface.OfferButtons(ref set_offers);
                    }
                }
                else if (flash_call.CommandName == "UnofferButtons")
                {
                    _FsaInterface.UnofferButtons(ref bs);
                }
                else if (flash_call.CommandName == "TimeOut")
                {
                    ExitMe();
                }
                else if (flash_call.CommandName == "ExitMe")
                {
                    ExitMe();
                }
                else if (flash_call.CommandName == "TransferBank")
                {
                    _FsaInterface.Transfer();
                }
                else
                {
                    // Unknown commands are ignored, or shown in a box when ShowExceptions is set.
                    if (_ShowExceptions)
                        MessageBox.Show("Unhandled Flash Call: " + flash_call.CommandName);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception: {0}", e.Message));
            }
        }

        /// <summary>
        /// BeginInvoke queues the request and lets the control's event return at once;
        /// HandleFlashCall then runs later on the UI thread.
        /// </summary>
        private void axShockwaveFlash1_FlashCall(object sender, _IShockwaveFlashEvents_FlashCallEvent e)
        {
            BeginInvoke(new StringParameterDelegate(HandleFlashCall), e.request);
        }

        /// <summary>
        /// Fills the whole client area; a Location.X of 0 is what ToggleFlash and FormMain_Resize
        /// read as full mode.
        /// </summary>
        private void FullFlash()
        {
            axShockwaveFlash1.Location = new System.Drawing.Point(0, 0);
            axShockwaveFlash1.Size = this.ClientSize;
        }

        private void PartialFlash()
        {
            axShockwaveFlash1.Location = _FlashLocation;
            axShockwaveFlash1.Size = _FlashSize;
        }

        /// <summary>
        /// The designer places the control at X = 144, so X = 0 means full mode and the toggle
        /// switches back to the saved layout.
        /// </summary>
        private void ToggleFlash()
        {
            if (axShockwaveFlash1.Location.X == 0)
            {
                PartialFlash();
            }
            else
            {
                FullFlash();
            }
        }

        /// <summary>
        /// Builds the call string for the movie from a function name and arguments and runs it; a
        /// failure is shown in a message box.
        /// </summary>
        private void flashCall(string context, ArrayList args)
        {
            FlashCallback callback = new FlashCallback(context, args);

            try
            {
                axShockwaveFlash1.CallFunction(callback.CommandString);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Only visible when the Debug setting is above 0, as set in DoOptions.
        /// </summary>
        private void buttonFlash_Click(object sender, EventArgs e)
        {
            ToggleFlash();
        }

        private void buttonExit_Click(object sender, EventArgs e)
        {
            ExitMe();
        }

        #region Logging

        private void LogMessage(string msg)
        {
            if (log)
            {
                string directory = Environment.CurrentDirectory;
                // Appends to one file per day, named from the product name and the date, e.g.
                // App-20240101.log style names.
                string file = Path.Combine(directory, Application.ProductName + "-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

                using (StreamWriter w = new StreamWriter(file, true))
                {
                    // An empty message writes the timestamp alone; the constructor uses this as a
                    // separator line.
                    if (msg != "")
                    {
                        w.WriteLine(DateTime.Now.ToString() + " - " + msg);
                    }
                    else
                    {
                        w.WriteLine(DateTime.Now.ToString());
                    }

                    w.Close();
                }
            }

            Console.WriteLine(msg);
        }

        private void LogException(Exception ex)
        {
            // Always logged; the message box only appears with ShowExceptions set.
            LogMessage("EXCEPTION: " + ex.Message);

            if (_ShowExceptions)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Formats pence as pounds with two decimals, e.g. 1234 gives "£12.34"; the decimal
        /// separator follows the current culture.
        /// </summary>
        private string ToCurrency(int pence)
        {
            float pounds = ((float)pence) / 100.0f;
            string value = String.Format("£{0:0.00}", pounds);
            return value;
        }

        private string ToCurrency(decimal pounds)
        {
            string value = String.Format("£{0:0.00}", pounds);
            return value;
        }

        /// <summary>
        /// Credit is in pence, so 1234 shows "Credit £12.34" and is sent to the movie as 12.34.
        /// </summary>
        private void SetVars()
        {
            string credit = _CreditPrefix + ToCurrency(_FsaInterface.Credit);
            string bank = _BankPrefix + ToCurrency(_FsaInterface.Bank);

            labelCredit.Text = credit;
            labelBank.Text = bank;

            // changed over to decimal
            _flash.SetWallet((decimal)_FsaInterface.Credit / 100, (decimal)_FsaInterface.Bank / 100);
        }

        /// <summary>
        /// Only refits the movie in full mode; in partial mode it keeps its saved designer layout.
        /// </summary>
        private void FormMain_Resize(object sender, EventArgs e)
        {
            if (axShockwaveFlash1.Location.X == 0)
            {
                FullFlash();
            }
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // ExitMe's Application.Exit closes the form again; Mono raises FormClosing for it anew
            if (e.CloseReason != CloseReason.ApplicationExitCall)
                ExitMe();
        }

        /// <summary>
        /// Debug aid that shows the movie's "/:_Context" variable.
        /// </summary>
        private void buttonGetFrame_Click(object sender, EventArgs e)
        {
            MessageBox.Show(axShockwaveFlash1.GetVariable("/:_Context"));
        }

        private void buttonDoStatsRun_Click(object sender, EventArgs e)
        {
            DoStatsRun();
        }

        /// <summary>
        /// Simulates numPermutations plays through the game service with random stakes and prints a
        /// report to the console after each batch; the shell credit and stored customer are not
        /// touched.
        /// </summary>
        private void DoStatsRun()
        {
            int plays = 0;

            decimal staked = 0.0m;
            decimal won = 0.0m;

            int base_bonuses = 0;
            int number_of_w1_plays = 0;
            int number_of_w1_spins_plays = 0;
            decimal prizeDrop_won = 0.0m;
            decimal prizeDrop_won_excluding_spins = 0.0m;

            int number_of_w2_plays = 0;
            int number_of_w2_spins_plays = 0;
            decimal superDrop_won = 0.0m;
            decimal superDrop_won_excluding_spins = 0.0m;

            int number_of_w3_plays = 0;
            int number_of_w3_spins_plays = 0;
            decimal megaDrop_won = 0.0m;
            decimal megaDrop_won_excluding_spins = 0.0m;

            int number_of_w4_plays = 0;
            int number_of_w4_spins_plays = 0;
            decimal ultimateDrop_won = 0.0m;
            decimal ultimateDrop_won_excluding_spins = 0.0m;

            int startCode = -1;

            bool break_out = false;

            int win_plays = 0;

            // With 10000 plays and batches of up to 100000, the batch is cut to 10000, so the
            // report prints once.
            long numPermutations = 10000;

            decimal target_rtp = 78.00m;
            double drift = 0.0;
            double min_drift = Double.MaxValue;
            double max_drift = Double.MinValue;
            int errors = 0;

            // Comp-level bands in descending order, ending with a very low sentinel so the band
            // search stops inside the array.
            decimal[] levels = { 25.0m, 12.5m, -12.5m, -25.0m, -1000000 };
            int[] counts = new int[levels.Length];

            decimal[] jack_levels = { -5.00m, -6.50m, -8.00m, -10.00m, -1000000 };
            int[] jack_counts = new int[jack_levels.Length];

            Random random = new Random();

            Console.WriteLine("Run Starting");
            // The same two state objects are reused across plays; each play gets a fresh PlayState
            // for the result.
            GameState lastGameState = new GameState();
            lastGameState.PlayState = new PlayState();
            lastGameState.CompState = new CompState();
            GameState newGameState = new GameState();
            newGameState.CompState = new CompState();
            while (plays < numPermutations && !break_out)
            {
                long batch = 100000;
                if (batch > numPermutations - plays)
                {
                    batch = numPermutations - plays;
                }

                while (batch > 0 && !break_out)
                {
                    decimal iterationStaked = 0.0m;
                    decimal iterationWon = 0.0m;

                    plays++;
                    batch--;

                    newGameState.PlayState = new PlayState();
                    lastGameState.PlayState.Action = "SpinReels";

                    // Next(3) returns 0, 1 or 2, giving stakes of 0.25, 0.5 or 1.0 with equal
                    // chance.
                    int stakeChoice = random.Next(3);

                    switch (stakeChoice)
                    {
                        case 0:
                            lastGameState.PlayState.Stake = 0.25m;
                            break;
                        case 1:
                            lastGameState.PlayState.Stake = 0.5m;
                            break;
                        case 2:
                            lastGameState.PlayState.Stake = 1.0m;
                            break;
                        default:
                            Console.WriteLine("Error choosing stake");
                            break;
                    }

                    lastGameState.PlayState.StartCode = startCode;

                    // First call deals the hand; the second call below draws, using the holds set
                    // between the two.
                    _gameService.DoPlay(ref lastGameState, ref newGameState);

                    // Draw, holding the cards that the deal hints
                    lastGameState.PlayState.Action = "DrawCards";
                    // Holds are reset to five zeros each play, then set to 1 at each hinted card
                    // index 0 to 4; with no hand win nothing is held.
                    lastGameState.PlayState.BaseGame = new BaseGameModel() { Hand = new Hand() { Holds = new int[5] } };
                    HandWin handWin = newGameState.PlayState.BaseGame.Hand.HandWin;
                    if (handWin != null)
                    {
                        foreach (int reel in handWin.Hints)
                            lastGameState.PlayState.BaseGame.Hand.Holds[reel] = 1;
                    }

                    _gameService.DoPlay(ref lastGameState, ref newGameState);

                    iterationStaked += newGameState.PlayState.TotalStaked;
                    iterationWon += newGameState.PlayState.TotalWon;

                    CompState state = newGameState.CompState;
                    int i = 0;
                    while (state.BaseComp <= levels[i]) i++;
                    counts[i]++;

                    staked += iterationStaked;
                    won += iterationWon;

                    if (iterationWon > 0)
                        win_plays++;

                    // Drift is actual win minus the target share of stake: a 1.00 stake that wins
                    // nothing lowers it by 0.78, and a win of 2.00 then raises it by 2.00.
                    drift -= (double)target_rtp / 100.0 * (double)iterationStaked;
                    drift += (double)iterationWon;
                    if (drift > max_drift)
                        max_drift = drift;
                    if (drift < min_drift)
                        min_drift = drift;
                }

                Console.WriteLine("----------REPORT------------------------------------------");

                Console.WriteLine("Overall");
                Console.WriteLine($"  Permutations                  : {numPermutations}");
                Console.WriteLine($"  Total Plays                   : {plays}");
                Console.WriteLine($"  Total Staked                  : {staked:F6}");
                Console.WriteLine($"  Total Win                     : {won:F6}");
                Console.WriteLine($"  Bonus Freq                    : {SafeDivide(plays, base_bonuses):F6}");
                // Plays per winning play, e.g. 10000 plays with 2500 wins gives 4.
                Console.WriteLine($"  Win Freq                      : {SafeDivide(plays, win_plays):F6}");
                Console.WriteLine($"  Target Rtp                    : {target_rtp:F6}");
                // staked is positive once any play ran, since every stake choice is above zero.
                Console.WriteLine($"  Actual Rtp                    : {won * 100.0m / staked:F6}");
                Console.WriteLine($"  Standard Deviation            : {Math.Sqrt((double)won / (win_plays - 1)):F6}");

                Console.WriteLine("PrizeDrop Bonus");
                Console.WriteLine($"  Number Of Bonuses             : {number_of_w1_plays}");
                Console.WriteLine($"  Total Win (excl initial win)  : {prizeDrop_won:F6}");
                Console.WriteLine($"  Rtp (excl initial win)        : {prizeDrop_won * 100.0m / staked:F6}");
                Console.WriteLine($"  Avg Win                       : {SafeDivide(prizeDrop_won, number_of_w1_plays):F6}");
                Console.WriteLine($"  Total PrizeDrop Spins         : {number_of_w1_spins_plays}");
                Console.WriteLine($"  Total Win (incl initial win)  : {prizeDrop_won + prizeDrop_won_excluding_spins:F6}");
                Console.WriteLine($"  Avg Win (incl initial win)    : {SafeDivide(prizeDrop_won + prizeDrop_won_excluding_spins, number_of_w1_plays):F6}");
                Console.WriteLine($"  Freq                          : {SafeDivide(plays, number_of_w1_plays):F6}");
                Console.WriteLine($"  Rtp (incl initial win)        : {(prizeDrop_won + prizeDrop_won_excluding_spins) * 100.0m / staked:F6}");

                Console.WriteLine("SuperDrop Bonus");
                Console.WriteLine($"  Number Of Bonuses             : {number_of_w2_plays}");
                Console.WriteLine($"  Total Win (excl initial win)  : {superDrop_won:F6}");
                Console.WriteLine($"  Rtp (excl initial win)        : {superDrop_won * 100.0m / staked:F6}");
                Console.WriteLine($"  Avg Win                       : {SafeDivide(superDrop_won, number_of_w2_plays):F6}");
                Console.WriteLine($"  Total SuperDrop Spins         : {number_of_w2_spins_plays}");
                Console.WriteLine($"  Total Win (incl initial win)  : {superDrop_won + superDrop_won_excluding_spins:F6}");
                Console.WriteLine($"  Avg Win (incl initial win)    : {SafeDivide(superDrop_won + superDrop_won_excluding_spins, number_of_w2_plays):F6}");
                Console.WriteLine($"  Freq                          : {SafeDivide(plays, number_of_w2_plays):F6}");
                Console.WriteLine($"  Rtp (incl initial win)        : {(superDrop_won + superDrop_won_excluding_spins) * 100.0m / staked:F6}");

                Console.WriteLine("MegaDrop Bonus");
                Console.WriteLine($"  Number Of Bonuses             : {number_of_w3_plays}");
                Console.WriteLine($"  Total Win (excl initial win)  : {megaDrop_won:F6}");
                Console.WriteLine($"  Rtp (excl initial win)        : {megaDrop_won * 100.0m / staked:F6}");
                Console.WriteLine($"  Avg Win                       : {SafeDivide(megaDrop_won, number_of_w3_plays):F6}");
                Console.WriteLine($"  Total MegaDrop Spins          : {number_of_w3_spins_plays}");
                Console.WriteLine($"  Total Win (incl initial win)  : {megaDrop_won + megaDrop_won_excluding_spins:F6}");
                Console.WriteLine($"  Avg Win (incl initial win)    : {SafeDivide(megaDrop_won + megaDrop_won_excluding_spins, number_of_w3_plays):F6}");
                Console.WriteLine($"  Freq                          : {SafeDivide(plays, number_of_w3_plays):F6}");
                Console.WriteLine($"  Rtp (incl initial win)        : {(megaDrop_won + megaDrop_won_excluding_spins) * 100.0m / staked:F6}");

                Console.WriteLine("UltimateDrop Bonus");
                Console.WriteLine($"  Number Of Bonuses             : {number_of_w4_plays}");
                Console.WriteLine($"  Total Win (excl initial win)  : {ultimateDrop_won:F6}");
                Console.WriteLine($"  Rtp (excl initial win)        : {ultimateDrop_won * 100.0m / staked:F6}");
                Console.WriteLine($"  Avg Win                       : {SafeDivide(ultimateDrop_won, number_of_w4_plays):F6}");
                Console.WriteLine($"  Total UltimateDrop Spins      : {number_of_w4_spins_plays}");
                Console.WriteLine($"  Total Win (incl initial win)  : {ultimateDrop_won + ultimateDrop_won_excluding_spins:F6}");
                Console.WriteLine($"  Avg Win (incl initial win)    : {SafeDivide(ultimateDrop_won + ultimateDrop_won_excluding_spins, number_of_w4_plays):F6}");
                Console.WriteLine($"  Freq                          : {SafeDivide(plays, number_of_w4_plays):F6}");
                Console.WriteLine($"  Rtp (incl initial win)        : {(ultimateDrop_won + ultimateDrop_won_excluding_spins) * 100.0m / staked:F6}");

                Console.WriteLine("Drift");
                Console.WriteLine($"  Current                       : {drift:F2}");
                Console.WriteLine($"  Min                           : {min_drift:F2}");
                Console.WriteLine($"  Max                           : {max_drift:F2}");

                Console.WriteLine("Base Plays/Level");
                // Counts are printed in band order, matching the levels array.
                for (int i = 0; i < levels.Length; i++)
                {
                    Console.WriteLine($"  Level {i}                     : {counts[i]}");
                }

                Console.WriteLine("Jack Plays/Level");
                for (int i = 0; i < jack_levels.Length; i++)
                {
                    Console.WriteLine($"  Level {i}                     : {jack_counts[i]}");
                }

                if (errors > 0)
                {
                    Console.WriteLine($"Errors: {errors}");
                }

                Console.WriteLine();
            }

            Console.WriteLine("Run Complete");
        }

        /// <summary>
        /// Returns 0 instead of dividing by zero, so a frequency with no matching plays prints as
        /// 0.
        /// </summary>
        private decimal SafeDivide(decimal dividend, decimal divisor)
        {
            if (divisor == 0.0m)
            {
                return 0.0m;
            }

            return dividend / divisor;
        }

        /// <summary>
        /// Adds 100 pence (£1.00) to the shell credit under the game lock, so it cannot collide
        /// with a play in HandleGameRequest.
        /// </summary>
        private void buttonAddCredit_Click(object sender, EventArgs e)
        {
            lock (_gameService)
            {
                _FsaInterface.Credit += 100;
            }
        }
    }
}
