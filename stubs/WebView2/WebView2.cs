// Stand-in for the WebView2 control and its runtime (Microsoft Edge WebView2, Windows only).
// It keeps the real package's namespaces and only the members MainForm calls, and hands the
// page on to Debian's chromium, started headless and driven over the DevTools protocol. The
// control paints chromium's frames and passes clicks and typing back to the page.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2EnvironmentOptions
    {
        public string? AdditionalBrowserArguments { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        internal string BrowserPath { get; private set; } = "chromium";
        internal string? UserDataFolder { get; private set; }
        internal string? AdditionalBrowserArguments { get; private set; }

        /// <summary>
        /// The real control expects this folder to hold the WebView2 runtime; this stub instead
        /// starts a program named chromium from it, or from the search path when the folder is
        /// null.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromResult(new CoreWebView2Environment
            {
                BrowserPath = browserExecutableFolder is null ? "chromium" : Path.Combine(browserExecutableFolder, "chromium"),
                UserDataFolder = userDataFolder,
                AdditionalBrowserArguments = options?.AdditionalBrowserArguments,
            });
    }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2
    {
        private const string BindingName = "__webviewPostMessage";
        private readonly Process _browser;
        private readonly DevToolsSocket _page;
        private readonly Control _owner;
        private Task _navigation = Task.CompletedTask;
        private TaskCompletionSource<bool>? _loaded;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        private CoreWebView2(Process browser, DevToolsSocket page, Control owner)
        {
            _browser = browser;
            _page = page;
            _owner = owner;
            _page.EventReceived += OnEvent;
        }

        /// <summary>
        /// Starts chromium on the environment's profile and arguments, opens one page over the
        /// DevTools protocol and wires window.chrome.webview.postMessage to WebMessageReceived.
        /// Throws when chromium cannot start.
        /// </summary>
        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment, Control owner)
        {
            var arguments = "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking "
                + "--disable-component-update --disable-sync --remote-debugging-port=0";
            if (environment.UserDataFolder is not null) arguments += $" \"--user-data-dir={environment.UserDataFolder}\"";
            if (!string.IsNullOrEmpty(environment.AdditionalBrowserArguments)) arguments += " " + environment.AdditionalBrowserArguments;
            var browser = new Process
            {
                StartInfo = new ProcessStartInfo(environment.BrowserPath, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                },
                EnableRaisingEvents = true,
            };
            var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            browser.ErrorDataReceived += (_, e) =>
            {
                const string marker = "DevTools listening on ";
                if (e.Data is { } line && line.StartsWith(marker)) listening.TrySetResult(line.Substring(marker.Length).Trim());
            };
            browser.Exited += (_, _) => listening.TrySetException(new InvalidOperationException("chromium exited at start"));
            browser.Start();
            browser.BeginErrorReadLine();
            browser.BeginOutputReadLine();
            try
            {
                if (await Task.WhenAny(listening.Task, Task.Delay(TimeSpan.FromSeconds(30))).ConfigureAwait(false) != listening.Task)
                    throw new TimeoutException("chromium did not open its DevTools endpoint");
                var browserUri = new Uri(await listening.Task.ConfigureAwait(false));
                var browserSocket = await DevToolsSocket.ConnectAsync(browserUri).ConfigureAwait(false);
                var target = await browserSocket.SendAsync("Target.createTarget", new JsonObject { ["url"] = "about:blank" }).ConfigureAwait(false);
                var pageUri = new Uri(browserUri, "/devtools/page/" + target["targetId"]!.GetValue<string>());
                var page = await DevToolsSocket.ConnectAsync(pageUri).ConfigureAwait(false);
                var core = new CoreWebView2(browser, page, owner);
                await page.SendAsync("Page.enable").ConfigureAwait(false);
                await page.SendAsync("Runtime.enable").ConfigureAwait(false);
                await page.SendAsync("Runtime.addBinding", new JsonObject { ["name"] = BindingName }).ConfigureAwait(false);
                await page.SendAsync("Page.addScriptToEvaluateOnNewDocument", new JsonObject
                {
                    ["source"] = "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){"
                        + BindingName + "(JSON.stringify(m));}};",
                }).ConfigureAwait(false);
                await page.SendAsync("Emulation.setFocusEmulationEnabled", new JsonObject { ["enabled"] = true }).ConfigureAwait(false);
                return core;
            }
            catch
            {
                try { browser.Kill(); } catch { }
                throw;
            }
        }

        private void OnEvent(string method, JsonObject parameters)
        {
            switch (method)
            {
                case "Runtime.bindingCalled" when parameters["name"]?.GetValue<string>() == BindingName:
                    var json = parameters["payload"]!.GetValue<string>();
                    // WebView2 raises its events on the window's UI thread.
                    _owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json))));
                    break;
                case "Page.loadEventFired":
                    _loaded?.TrySetResult(true);
                    break;
            }
        }

        internal void NavigateToString(string html) => _navigation = NavigateAsync(html);

        /// <summary>
        /// The real NavigateToString refuses content over 2 MB; this stub has no such check and
        /// sends any size as a base64 data URL.
        /// </summary>
        private async Task NavigateAsync(string html)
        {
            _loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _page.SendAsync("Page.navigate", new JsonObject
            {
                ["url"] = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)),
            }).ConfigureAwait(false);
            await Task.WhenAny(_loaded.Task, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false);
        }

        /// <summary>The script's result as JSON; "null" for undefined or a thrown script, as WebView2 gives.</summary>
        internal async Task<string> ExecuteScriptAsync(string script)
        {
            try { await _navigation; } catch { }
            var reply = await _page.SendAsync("Runtime.evaluate", new JsonObject
            {
                ["expression"] = script,
                ["returnByValue"] = true,
            });
            if (reply["exceptionDetails"] is not null) return "null";
            return reply["result"]?["value"]?.ToJsonString() ?? "null";
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var reply = await _page.SendAsync("Page.captureScreenshot", new JsonObject
            {
                ["format"] = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg",
            });
            var bytes = Convert.FromBase64String(reply["data"]!.GetValue<string>());
            await imageStream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>Lays the page out at the control's size.</summary>
        internal async Task ResizeAsync(int width, int height)
        {
            if (width <= 0 || height <= 0) return;
            await _page.SendAsync("Emulation.setDeviceMetricsOverride", new JsonObject
            {
                ["width"] = width, ["height"] = height, ["deviceScaleFactor"] = 1, ["mobile"] = false,
            }).ConfigureAwait(false);
        }

        internal Task MouseAsync(string type, int x, int y) =>
            _page.SendAsync("Input.dispatchMouseEvent", new JsonObject
            {
                ["type"] = type, ["x"] = x, ["y"] = y, ["button"] = "left", ["clickCount"] = 1,
            });

        internal Task InsertTextAsync(string text) =>
            _page.SendAsync("Input.insertText", new JsonObject { ["text"] = text });

        internal async Task KeyAsync(string key, int virtualKeyCode, string? text)
        {
            var down = new JsonObject
            {
                ["type"] = text is null ? "rawKeyDown" : "keyDown",
                ["key"] = key, ["code"] = key, ["windowsVirtualKeyCode"] = virtualKeyCode,
            };
            if (text is not null) down["text"] = text;
            await _page.SendAsync("Input.dispatchKeyEvent", down);
            await _page.SendAsync("Input.dispatchKeyEvent", new JsonObject
            {
                ["type"] = "keyUp", ["key"] = key, ["code"] = key, ["windowsVirtualKeyCode"] = virtualKeyCode,
            });
        }

        /// <summary>Ends chromium with the window.</summary>
        internal void Close()
        {
            _page.Dispose();
            try { if (!_browser.HasExited) _browser.Kill(); } catch { }
        }
    }

    /// <summary>One DevTools protocol connection: numbered commands and their replies, and events.</summary>
    internal sealed class DevToolsSocket : IDisposable
    {
        private readonly ClientWebSocket _socket = new();
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
        private int _nextId;

        public event Action<string, JsonObject>? EventReceived;

        public static async Task<DevToolsSocket> ConnectAsync(Uri uri)
        {
            var socket = new DevToolsSocket();
            await socket._socket.ConnectAsync(uri, CancellationToken.None).ConfigureAwait(false);
            _ = Task.Run(socket.ReceiveLoopAsync);
            return socket;
        }

        public async Task<JsonObject> SendAsync(string method, JsonObject? parameters = null)
        {
            var id = Interlocked.Increment(ref _nextId);
            var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = reply;
            var bytes = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JsonObject(),
            }.ToJsonString());
            await _sendGate.WaitAsync().ConfigureAwait(false);
            try { await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _pending.TryRemove(id, out _); reply.TrySetException(ex); }
            finally { _sendGate.Release(); }
            return await reply.Task.ConfigureAwait(false);
        }

        private async Task ReceiveLoopAsync()
        {
            var buffer = new byte[65536];
            using var message = new MemoryStream();
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    var part = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var node = JsonNode.Parse(Encoding.UTF8.GetString(message.ToArray()))!.AsObject();
                    message.SetLength(0);
                    if (node["id"] is { } id && _pending.TryRemove(id.GetValue<int>(), out var reply))
                    {
                        if (node["error"] is { } error) reply.TrySetException(new InvalidOperationException(error.ToJsonString()));
                        else reply.TrySetResult(node["result"]?.AsObject() ?? new JsonObject());
                    }
                    else if (node["method"] is { } method)
                        EventReceived?.Invoke(method.GetValue<string>(), node["params"]?.AsObject() ?? new JsonObject());
                }
            }
            catch { }
            foreach (var id in _pending.Keys)
                if (_pending.TryRemove(id, out var reply)) reply.TrySetException(new IOException("the DevTools connection closed"));
        }

        public void Dispose()
        {
            try { _socket.Abort(); } catch { }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The control: it shows the page's frames at its size and passes input to it.</summary>
    public class WebView2 : Control
    {
        /// <summary>
        /// The real control shows the page live; this stub repaints a captured frame at most every
        /// 200 ms, so the picture can lag the page.
        /// </summary>
        private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 200 };
        private Bitmap? _frame;
        private bool _capturing;

        public WebView2()
        {
            SetStyle(ControlStyles.Selectable, true);
            _refresh.Tick += OnRefresh;
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is not null) return;
            var core = await CoreWebView2.StartAsync(environment ?? await CoreWebView2Environment.CreateAsync(), this);
            CoreWebView2 = core;
            await core.ResizeAsync(ClientSize.Width, ClientSize.Height);
            _refresh.Start();
        }

        public void NavigateToString(string htmlContent) => CoreWebView2.NavigateToString(htmlContent);

        public Task<string> ExecuteScriptAsync(string script) => CoreWebView2.ExecuteScriptAsync(script);

        /// <summary>Paints the page's current frame, a few times a second.</summary>
        private async void OnRefresh(object? sender, EventArgs e)
        {
            if (_capturing || !Visible) return;
            _capturing = true;
            try
            {
                var png = new MemoryStream();
                await CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, png);
                _frame?.Dispose();
                png.Position = 0;
                _frame = new Bitmap(png);
                Invalidate();
            }
            catch { }
            finally { _capturing = false; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent?.BackColor ?? BackColor);
            if (_frame is not null) e.Graphics.DrawImage(_frame, 0, 0, _frame.Width, _frame.Height);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _ = CoreWebView2?.ResizeAsync(ClientSize.Width, ClientSize.Height);
        }

        /// <summary>
        /// Only left-button presses and releases reach the page here, with no moves or wheel; the
        /// real control passes all mouse input.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (e.Button == MouseButtons.Left) _ = CoreWebView2?.MouseAsync("mousePressed", e.X, e.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) _ = CoreWebView2?.MouseAsync("mouseReleased", e.X, e.Y);
        }

        protected override bool IsInputKey(Keys keyData) => keyData is Keys.Tab or Keys.Enter || base.IsInputKey(keyData);

        /// <summary>
        /// Keys other than Backspace, Tab, Enter and printable characters never reach the page in
        /// this stub, unlike the real control.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Back: _ = CoreWebView2?.KeyAsync("Backspace", 8, null); break;
                case Keys.Tab: _ = CoreWebView2?.KeyAsync("Tab", 9, null); break;
                case Keys.Enter: _ = CoreWebView2?.KeyAsync("Enter", 13, "\r"); break;
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar)) _ = CoreWebView2?.InsertTextAsync(e.KeyChar.ToString());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _refresh.Dispose();
                CoreWebView2?.Close();
            }
            base.Dispose(disposing);
        }
    }
}
