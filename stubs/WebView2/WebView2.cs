/*
 * Stand-in for the WebView2 runtime and its WinForms control, built into Launcher.exe off Windows
 * in place of the package's assemblies, with the members Program and MainForm use. The control is
 * a plain panel; page messages come from standard input, one JSON object a line, raised as
 * WebMessageReceived on the UI thread; posts go to standard output, a line each.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static string GetAvailableBrowserVersionString() { return "stand-in"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; set; }
    }

    public class CoreWebView2
    {
        readonly Control _owner;
        readonly Dictionary<string, string> _folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(Control owner) { _owner = owner; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        // No page here opens a window.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _folders[hostName] = folderPath;
        }

        // Unless cancelled, says on standard error whether the mapped file exists, then reads input.
        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            var u = new Uri(uri);
            string folder;
            var file = _folders.TryGetValue(u.Host, out folder) ? Path.Combine(folder, u.AbsolutePath.TrimStart('/')) : null;
            Console.Error.WriteLine((file != null && File.Exists(file) ? "loaded " : "not found ") + uri);
            new Thread(ReadInput) { IsBackground = true }.Start();
        }

        void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var json = line.Trim();
                // As from the real control, a handler's exception goes to Application.ThreadException.
                if (json.Length > 0)
                    _owner.BeginInvoke(new Action(() =>
                    {
                        try { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json }); }
                        catch (Exception ex) { Application.OnThreadException(ex); }
                    }));
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Panel
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
