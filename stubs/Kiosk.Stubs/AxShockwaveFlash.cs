// Stand-in for the Flash player ActiveX (AxShockwaveFlashObjects.AxShockwaveFlash) and the game's movie,
// a renderer that is not rebuilt here. It shows each call that it gets as a line of text, GetVariable
// answers what SetVariable set, and a line typed into its input box and ended with Enter is raised as
// FlashCall, as the movie's ExternalInterface.call would raise it.
namespace AxShockwaveFlashObjects
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Forms;

    public delegate void _IShockwaveFlashEvents_FlashCallEventHandler(object sender, _IShockwaveFlashEvents_FlashCallEvent e);

    public class _IShockwaveFlashEvents_FlashCallEvent
    {
        public string request;

        public _IShockwaveFlashEvents_FlashCallEvent(string request)
        {
            this.request = request;
        }
    }

    public class AxShockwaveFlash : UserControl, ISupportInitialize
    {
        private readonly ListBox _calls = new ListBox() { Dock = DockStyle.Fill, HorizontalScrollbar = true, TabStop = false };
        private readonly TextBox _input = new TextBox() { Dock = DockStyle.Top, TabStop = false };
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();

        public event _IShockwaveFlashEvents_FlashCallEventHandler FlashCall;

        public AxShockwaveFlash()
        {
            Controls.Add(_calls);
            Controls.Add(_input);
            _input.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    string request = _input.Text;
                    _input.Clear();
                    RaiseFlashCall(request);
                }
            };
        }

        public AxHost.State OcxState { get; set; }

        public bool EmbedMovie { get; set; }

        public string AllowScriptAccess { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void LoadMovie(int layer, string url)
        {
            Show("LoadMovie", layer + ", " + url);
        }

        public void SetVariable(string name, string value)
        {
            _variables[name] = value;
            Show("SetVariable", name + ", " + value);
        }

        public string GetVariable(string name)
        {
            string value;
            _variables.TryGetValue(name, out value);
            Show("GetVariable", name);
            return value;
        }

        public void CallFunction(string request)
        {
            Show("CallFunction", request);
        }

        /// <summary>
        /// Raises FlashCall with the request, as the movie does.
        /// </summary>
        public void RaiseFlashCall(string request)
        {
            Show("FlashCall", request);
            FlashCall?.Invoke(this, new _IShockwaveFlashEvents_FlashCallEvent(request));
        }

        private void Show(string call, string args)
        {
            _calls.TopIndex = _calls.Items.Add(call + "(" + args + ")");
        }
    }
}
