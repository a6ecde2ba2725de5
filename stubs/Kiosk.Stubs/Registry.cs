// Stand-in for the platform's settings in the registry (Platform.Windows.Registry): it reads them
// through Microsoft.Win32.Registry (which Mono keeps in files) under HKEY_CURRENT_USER\Software\Platform\Open.
namespace Platform.Windows
{
    using Microsoft.Win32;

    public class Registry
    {
        public const string OpenKey = @"Software\Platform\Open";

        private RegistryKey _key;

        public void Init()
        {
            _key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(OpenKey);
        }

        public string GetOpenSetting(string name, string def)
        {
            return _key == null ? def : (string)_key.GetValue(name, def);
        }
    }
}
