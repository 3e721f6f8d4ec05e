/*
 * A borderless window shows the launcher's web page in WebView2, served from the extracted "ui"
 * folder under the virtual host app.local. The form creates the AppController and hands it
 * callbacks to post JSON, minimize, drag and close. Messages from the page go to OnMessage.
 * Replies pass through PostJson, which moves them onto the UI thread. Navigation is limited to
 * app.local, and new windows are blocked.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Talnenor.Launcher.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Talnenor.Launcher
{
    sealed class MainForm : Form
    {
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        static readonly Color Back = Color.FromArgb(11, 20, 32);

        readonly AppController _ctl;
        readonly string _dir;
        readonly Log _log;
        readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Back };

        public MainForm(string root, string dir, string exe, Log log)
        {
            _dir = dir;
            _log = log;
            Text = NativeText.Title;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Back;
            // Scales the base 1000×600 client size by the monitor DPI; at 144 DPI the factor is
            // 1.5 and the size 1500×900.
            float scale;
            using (var g = CreateGraphics()) scale = g.DpiX / 96f;
            ClientSize = new Size((int)(1000 * scale), (int)(600 * scale));
            // A failed icon extraction leaves the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(exe); } catch (Exception) { }
            Controls.Add(_web);
            _ctl = new AppController(root, dir, exe, log, PostJson,
                () => WindowState = FormWindowState.Minimized,
                BeginDrag,
                () => BeginInvoke(new Action(Close)));
            // WebView2 setup starts on Load, once the window handle exists.
            Load += async (s, e) => await InitWebAsync();
            // The WebView is hidden while minimized, and on restore or activation it is shown and
            // its bounds are reset to the client area.
            Resize += (s, e) => SyncWebVisibility();
            Activated += (s, e) => SyncWebVisibility();
            FormClosing += (s, e) => _ctl.Shutdown();
        }

        async System.Threading.Tasks.Task InitWebAsync()
        {
            try
            {
                // Keeps the WebView2 user data in the launcher's own "webview" folder.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(_dir, "webview"));
                await _web.EnsureCoreWebView2Async(env);
                var c = _web.CoreWebView2;
                c.Settings.AreDefaultContextMenusEnabled = false;
                // Developer tools are enabled only when a file named "devtools" exists in the data
                // folder.
                c.Settings.AreDevToolsEnabled = File.Exists(Path.Combine(_dir, "devtools"));
                c.Settings.IsZoomControlEnabled = false;
                c.Settings.IsStatusBarEnabled = false;
                c.Settings.AreBrowserAcceleratorKeysEnabled = false;
                c.Settings.IsNonClientRegionSupportEnabled = true;
                // Deny blocks cross-origin requests to the mapped folder, so only pages from
                // app.local itself can load these files.
                c.SetVirtualHostNameToFolderMapping("app.local", Path.Combine(_dir, "ui"),
                    CoreWebView2HostResourceAccessKind.Deny);
                c.NewWindowRequested += (s, e) => e.Handled = true;
                c.NavigationStarting += (s, e) =>
                {
                    // Cancels every navigation outside app.local; external pages open only through
                    // the controller's openLink command.
                    if (!e.Uri.StartsWith("https://app.local/", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
                };
                c.WebMessageReceived += (s, e) => _ctl.OnMessage(e.WebMessageAsJson);
                c.Navigate("https://app.local/index.html");
            }
            catch (Exception ex)
            {
                _log.Write("WebView2 klaida: " + ex);
                MessageBox.Show(ex.Message, NativeText.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Without a working WebView the window is useless, so it closes, and Main then
                // returns.
                Close();
            }
        }

        /// <summary>
        /// May be called from worker threads, so it re-posts itself to the UI thread; BeginInvoke
        /// throws InvalidOperationException once the handle is gone, and the message is then
        /// dropped. Messages sent before CoreWebView2 is ready are also dropped.
        /// </summary>
        void PostJson(object message)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => PostJson(message))); }
                catch (InvalidOperationException) { }
                return;
            }
            if (_web.CoreWebView2 != null)
                _web.CoreWebView2.PostWebMessageAsJson(Json.Write(message, false));
        }

        void SyncWebVisibility()
        {
            var shown = WindowState != FormWindowState.Minimized;
            if (_web.Visible != shown) _web.Visible = shown;
            if (shown && _web.Bounds != ClientRectangle) _web.Bounds = ClientRectangle;
        }

        // Dragging the custom header: hand the move to Windows
        const int WmNclButtonDown = 0xA1, HtCaption = 2;

        void BeginDrag()
        {
            // Releases the mouse capture held by the WebView so Windows can start its own window
            // move loop from the faked caption click.
            ReleaseCapture();
            SendMessage(Handle, WmNclButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
        }
    }
}
