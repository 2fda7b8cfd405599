using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace DorveFen.Services
{
    /// <summary>
    /// Points Windows's per-user proxy, which browsers and most programs follow, at the core's
    /// local HTTP port. It works only on Windows, where the registry and wininet are.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class SystemProxyManager
    {
        private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const int InternetOptionRefresh = 37;
        private const int InternetOptionSettingsChanged = 39;

        public static void Enable(int port)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", "127.0.0.1:" + port);
            }
            NotifySettingsChanged();
        }

        public static void Disable()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            }
            NotifySettingsChanged();
        }

        /// <summary>
        /// Without this, running browsers keep the old proxy until they restart.
        /// </summary>
        private static void NotifySettingsChanged()
        {
            InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
        }

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int bufferLength);
    }
}
