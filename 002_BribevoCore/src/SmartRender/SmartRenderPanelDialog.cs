/*
 * Hosts a locally served page in an embedded WebView2 browser inside a resizable window, with a
 * top bar holding a status label and refresh and external-browser buttons. The browser engine is
 * set up once, lazily, by EnsureWebViewInitializedAsync. That setup is started both when the
 * window is first shown and by each ShowPortal call. The target address lives in _currentUrl,
 * which ShowPortal, the buttons and the navigation methods all read and overwrite. Initialization
 * finishes by navigating to that address, so a URL set before the engine is ready is still loaded
 * once it is.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Ui;

namespace Bribevo.Core.SmartRender
{
    internal sealed class SmartRenderPanelDialog : Form
    {
        private readonly ICadHostEnvironment _environment;
        private readonly WebView2 _webView;
        private readonly Label _statusLabel;
        /// <summary>
        /// Last address requested or navigated to. It is rebuilt from SmartRenderLocalWebHost when
        /// empty or when a fresh address is asked for.
        /// </summary>
        private string _currentUrl;
        /// <summary>
        /// Set only while EnsureWebViewInitializedAsync is running, so a second caller returns at
        /// once instead of starting another setup.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Becomes true only after a successful setup. A failed attempt leaves it false, so a later
        /// Shown or ShowPortal call can try again.
        /// </summary>
        private bool _isInitialized;

        public SmartRenderPanelDialog(ICadHostEnvironment environment)
        {
            _environment = environment;

            var workingArea = Screen.PrimaryScreen == null
                ? new System.Drawing.Rectangle(60, 60, 1600, 960)
                : Screen.PrimaryScreen.WorkingArea;
            // Takes 94% of the working area but keeps 24px of margin, with a floor of 980. For a
            // 1920-wide area: min(1896, 1805) = 1805, and max(980, 1805) = 1805.
            var width = Math.Max(980, Math.Min(workingArea.Width - 24, (int)Math.Round(workingArea.Width * 0.94)));
            var height = Math.Max(700, Math.Min(workingArea.Height - 24, (int)Math.Round(workingArea.Height * 0.92)));

            Text = "蓝杉设计 - 智慧效果图";
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = true;
            TopMost = false;
            SizeGripStyle = SizeGripStyle.Show;
            AutoScaleMode = AutoScaleMode.Dpi;
            Size = new System.Drawing.Size(width, height);
            MinimumSize = new System.Drawing.Size(860, 620);
            BackColor = System.Drawing.Color.FromArgb(244, 246, 250);
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            // Centres the window in the working area but never closer than 12px to its top-left.
            // With width 1805 on a 1920-wide area starting at 0, the left edge is max(12, 57) =
            // 57.
            Location = new System.Drawing.Point(
                Math.Max(workingArea.Left + 12, workingArea.Left + (workingArea.Width - Width) / 2),
                Math.Max(workingArea.Top + 12, workingArea.Top + (workingArea.Height - Height) / 2));

            var topBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 42,
                Padding = new Padding(10, 8, 10, 6),
                BackColor = System.Drawing.Color.White
            };

            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                AllowExternalDrop = true
            };

            // The Fill control is added before the Top bar because WinForms docks in reverse
            // z-order. The bar claims its 42px strip first and the browser takes what remains.
            Controls.Add(_webView);
            Controls.Add(topBar);

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 210,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            topBar.Controls.Add(actions);

            var reloadButton = new Button
            {
                Text = "刷新",
                Width = 88,
                Height = 26
            };
            reloadButton.Click += (sender, args) => Reload();
            actions.Controls.Add(reloadButton);

            var browserButton = new Button
            {
                Text = "浏览器打开",
                Width = 110,
                Height = 26
            };
            browserButton.Click += (sender, args) => OpenInExternalBrowser();
            actions.Controls.Add(browserButton);

            _statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = System.Drawing.Color.FromArgb(88, 96, 112),
                Text = "准备启动智慧效果图面板..."
            };
            topBar.Controls.Add(_statusLabel);

            // First-show initialization. If ShowPortal already stored a URL, the navigation at the
            // end of setup loads it.
            Shown += async (sender, args) =>
            {
                await EnsureWebViewInitializedAsync().ConfigureAwait(true);
            };
        }

        /// <summary>
        /// Stores the address before showing the window, so whichever setup run finishes first
        /// navigates to it.
        /// </summary>
        public void ShowPortal(string url)
        {
            _currentUrl = url;
            if (!Visible)
            {
                Show();
            }

            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }

            BringToFront();
            Activate();
            // Deferred through the message queue so the show and activate calls are processed
            // first. If setup is still running from Shown, the awaited call returns immediately
            // and NavigateCurrentUrl only reports not-ready; the in-flight setup then navigates
            // itself.
            BeginInvoke((Action)(async () =>
            {
                await EnsureWebViewInitializedAsync().ConfigureAwait(true);
                NavigateCurrentUrl(false);
            }));
        }

        private async Task EnsureWebViewInitializedAsync()
        {
            // Guards against duplicate setup and against touching a disposed form when a deferred
            // call arrives after closing.
            if (_isInitialized || _isInitializing || IsDisposed)
            {
                return;
            }

            _isInitializing = true;
            try
            {
                // A fixed per-user folder keeps this panel's browser profile (cookies, cache)
                // separate and persistent across sessions.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanShanSheJi",
                    "webview2",
                    "smart-render");
                Directory.CreateDirectory(userDataFolder);

                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder).ConfigureAwait(true);
                await _webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);

                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                // Handlers are attached here, after the one successful setup, so they are never
                // registered twice.
                _webView.NavigationStarting += (sender, args) => UpdateStatus("正在加载智慧效果图页面...");
                _webView.NavigationCompleted += WebView_NavigationCompleted;
                _webView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

                _isInitialized = true;
                UiPanelDiagnosticLogService.Write("SmartRender WebView2 initialized.");
                UpdateStatus("智慧效果图面板已就绪。");
                NavigateCurrentUrl(false);
            }
            catch (Exception ex)
            {
                UiPanelDiagnosticLogService.WriteException("SmartRender WebView2 Initialize", ex);
                UpdateStatus("面板内核初始化失败，可先点“浏览器打开”继续使用。");
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Once the engine is ready, this reloads the page already shown without building a new
        /// address. Otherwise it builds a fresh entry URL and tries to navigate, which reports
        /// not-ready if the engine is still missing.
        /// </summary>
        private void Reload()
        {
            if (_isInitialized && _webView.CoreWebView2 != null)
            {
                _webView.Reload();
                UpdateStatus("智慧效果图页面已刷新。");
                return;
            }

            NavigateCurrentUrl(true);
        }

        private void NavigateCurrentUrl(bool rebuildFreshUrl)
        {
            // An empty or whitespace address is treated the same as an explicit request for a
            // fresh one.
            if (rebuildFreshUrl || string.IsNullOrWhiteSpace(_currentUrl))
            {
                _currentUrl = SmartRenderLocalWebHost.Instance.BuildFreshEntryUrl(_environment);
            }

            // If the host also returns nothing, the method quietly does nothing and leaves the
            // status unchanged.
            if (string.IsNullOrWhiteSpace(_currentUrl))
            {
                return;
            }

            if (_isInitialized && _webView.CoreWebView2 != null)
            {
                UiPanelDiagnosticLogService.Write("SmartRender WebView2 navigate: " + _currentUrl);
                _webView.Source = new Uri(_currentUrl, UriKind.Absolute);
                return;
            }

            UpdateStatus("面板内核尚未就绪，可先点“浏览器打开”继续使用。");
        }

        /// <summary>
        /// Shell execution hands the address to the system's default handler. The address used is
        /// kept in _currentUrl, so a later refresh or navigation reuses it.
        /// </summary>
        private void OpenInExternalBrowser()
        {
            try
            {
                var url = string.IsNullOrWhiteSpace(_currentUrl)
                    ? SmartRenderLocalWebHost.Instance.BuildFreshEntryUrl(_environment)
                    : _currentUrl;
                _currentUrl = url;
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                UpdateStatus("已使用外部浏览器打开智慧效果图。");
            }
            catch (Exception ex)
            {
                UiPanelDiagnosticLogService.WriteException("SmartRender OpenExternalBrowser", ex);
                UpdateStatus("外部浏览器打开失败: " + ex.Message);
            }
        }

        private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marked handled before anything else, so the embedded browser never opens its own
            // popup window, even when the target is rejected or launching fails.
            e.Handled = true;
            try
            {
                // An empty requested address falls back to the panel's current page.
                var target = string.IsNullOrWhiteSpace(e.Uri) ? _currentUrl : e.Uri;
                // Only absolute http or https targets are passed to the shell. Anything else, such
                // as file or custom schemes, is logged and dropped.
                if (!IsWebUri(target))
                {
                    UiPanelDiagnosticLogService.Write("SmartRender NewWindowRequested ignored: " + (target ?? string.Empty));
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = target,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                UiPanelDiagnosticLogService.WriteException("SmartRender NewWindowRequested", ex);
            }
        }

        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                // The logged URL is _currentUrl, which may differ from the page that actually
                // failed after in-page navigation.
                UiPanelDiagnosticLogService.Write(
                    "SmartRender WebView2 navigation failed. Url=" + (_currentUrl ?? string.Empty) + ", status=" + e.WebErrorStatus);
                UpdateStatus("页面加载失败，可先点“浏览器打开”继续使用。");
                return;
            }

            UpdateStatus("智慧效果图页面已加载。");
        }

        private void UpdateStatus(string message)
        {
            // A null message clears the label instead of failing.
            _statusLabel.Text = message ?? string.Empty;
        }

        private static bool IsWebUri(string value)
        {
            Uri uri;
            return !string.IsNullOrWhiteSpace(value)
                && Uri.TryCreate(value, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
