namespace Casino.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using AxShockwaveFlashObjects;
    using Casino.JacksOrBetter.Kiosk;
    using FlashHelper;
    using Shell;
    using Xunit;

    /// <summary>
    /// FormMain as Program starts it, on a thread of its own, with some of its settings changed; driven from
    /// outside as its users drive it. Disposing it closes the window.
    /// </summary>
    public sealed class Kiosk : IDisposable
    {
        public const string Url = "http://localhost:8080/";

        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly Thread _thread;

        static Kiosk()
        {
            // The attract player is shell-executed from PATH, as the README starts the kiosk
            string attract = Path.Combine(Environment.CurrentDirectory, "attract");
            Environment.SetEnvironmentVariable("PATH", attract + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public Kiosk(string category, params string[] settings)
        {
            foreach (string setting in settings)
            {
                string[] pair = setting.Split('=');
                _saved[pair[0]] = ConfigurationManager.AppSettings[pair[0]];
                Set(pair[0], pair[1]);
            }

            _thread = new Thread(() => Program.Main(new[] { category }));
            _thread.Start();
            for (int i = 0; i < 300 && !Listening(); i++)
            {
                Thread.Sleep(100);
            }
            Form = Application.OpenForms.OfType<FormMain>().Single();
            Ui(() => { });
        }

        public FormMain Form { get; private set; }

        public AxShockwaveFlash Flash
        {
            get { return Control<AxShockwaveFlash>("axShockwaveFlash1"); }
        }

        public FsaInterface Shell
        {
            get { return Field<FsaInterface>("_FsaInterface"); }
        }

        /// <summary>
        /// Gets the calls that the movie got, one line each.
        /// </summary>
        public string[] Calls
        {
            get { return Ui(() => Flash.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray()); }
        }

        public static bool Listening()
        {
            try
            {
                using (new TcpClient("localhost", 8080))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Posts a request to the HTTP API and answers the body of the response, which must have the status.
        /// </summary>
        public static string Post(string body, HttpStatusCode status = HttpStatusCode.OK)
        {
            using (var client = new WebClient())
            {
                try
                {
                    string answer = client.UploadString(Url, body);
                    Assert.Equal(status, HttpStatusCode.OK);
                    return answer;
                }
                catch (WebException e) when (e.Response != null)
                {
                    Assert.Equal(status, ((HttpWebResponse)e.Response).StatusCode);
                    return new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                }
            }
        }

        public static string Call(string name, params object[] args)
        {
            return new FlashCallback(name, new ArrayList(args)).CommandString;
        }

        public T Ui<T>(Func<T> func)
        {
            return (T)Form.Invoke(func);
        }

        public void Ui(Action action)
        {
            Form.Invoke(action);
        }

        public T Control<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true).Single();
        }

        public T Field<T>(string name)
        {
            return (T)typeof(FormMain).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Form);
        }

        /// <summary>
        /// Raises FlashCall from the movie, and waits until the kiosk has handled it.
        /// </summary>
        public void Movie(string name, params string[] args)
        {
            Ui(() => Flash.RaiseFlashCall(Call(name, args)));
            Ui(() => { });
        }

        public void Click(string button)
        {
            Ui(() => Control<Button>(button).PerformClick());
        }

        public bool WaitForExit()
        {
            return _thread.Join(20000);
        }

        public void Dispose()
        {
            if (_thread.IsAlive)
            {
                Form.BeginInvoke(new Action(Form.Close));
                WaitForExit();
            }

            foreach (var setting in _saved)
            {
                Set(setting.Key, setting.Value);
            }
        }

        /// <summary>
        /// Changes a setting in the configuration that Mono keeps for the test host.
        /// </summary>
        private static void Set(string name, string value)
        {
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var configuration = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            configuration.AppSettings.Settings.Remove(name);
            if (value != null)
            {
                configuration.AppSettings.Settings.Add(name, value);
            }
        }
    }
}
