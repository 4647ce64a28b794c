/*
 * Hosts a WebView2 page as the whole user interface of a session client and keeps that page in
 * step with a SessionController. On load it creates a browser profile, inlines the brand images
 * and splash audio as data URIs, and navigates to the shell page. The page sends JSON commands
 * that OnWebMessage turns into controller calls, runs off the UI thread where they may block, and
 * follows with a view change. Push then sends the page a full state snapshot built by StateJson.
 * When the GALVOTOR_DRIVE variable is set, RunDriveAsync also replays a scripted list of UI steps
 * and writes trace lines and screenshots.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using GalvoTor.Core;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvoTor;

/// <summary>
/// Main window: the page is told only what StateJson builds, and _view is the single place where
/// the host decides which screen the page shows.
/// </summary>
public sealed class MainForm : Form
{
    private readonly SessionController _controller;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Set only after the WebView2 core exists and the message handler is attached; until then Push
    /// does nothing, because ExecuteScriptAsync needs the core.
    /// </summary>
    private bool _coreReady;
    /// <summary>
    /// Set just before the host closes itself after the user chose to end the session, so
    /// OnFormClosing lets that Close through instead of prompting again.
    /// </summary>
    private bool _closeApproved;
    /// <summary>
    /// Host-side view name sent to the page, for example "signin", "review", "connected", "record"
    /// or "close_prompt".
    /// </summary>
    private string _view = "signin";
    private string _signinMessage = "";
    private string _signinMessageKind = "error";

    public MainForm(SessionController controller)
    {
        _controller = controller;
        Text = "CymeVik";
        ClientSize = new Size(470, 680);
        MinimumSize = new Size(420, 560);
        BackColor = ColorTranslator.FromHtml(Brand.Bg);
        try
        {
            // A missing or unreadable icon file leaves the default form icon; any load error is
            // swallowed by the empty catch.
            string ico = Path.Combine(AppContext.BaseDirectory, "assets", "melrador.ico");
            if (File.Exists(ico)) Icon = new Icon(ico);
        }
        catch { }

        Controls.Add(_web);
        Load += OnLoad;
        FormClosing += OnFormClosing;
    }

    /// <summary>While a session is active, closing the window is intercepted
    /// and the user is asked whether to end the session and close, or cancel.
    /// The choice goes through SessionController.HandleCloseChoice.</summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_closeApproved) return;
        // Only a "prompt" answer cancels the close; any other answer, including null, lets the
        // window close normally.
        string? decision = _controller.WindowCloseRequest();
        if (decision != "prompt") return;
        // Cancelling keeps the window open, and the page then shows the close prompt, whose
        // buttons send "close_end" or "close_cancel".
        e.Cancel = true;
        _view = "close_prompt";
        Push();
    }

    private async void OnLoad(object? sender, EventArgs e)
    {
        // A crash before the first paint must NEVER leave the dark window
        // silently empty: show a visible, honest, non-mutating message.
        try { await OnLoadCore(); }
        catch { ShowStartupFailure(); }
    }

    /// <summary>Startup could not complete (for example the Edge WebView2
    /// runtime is missing or its profile is unusable).
    /// Show a clear human message instead of a silent empty window. This path
    /// touches only local UI state.</summary>
    private void ShowStartupFailure()
    {
        try
        {
            // The browser control is hidden rather than removed, and the label is docked to fill
            // the client area in its place.
            _web.Visible = false;
            Controls.Add(new Label
            {
                Text = Messages.StartupFailure,
                Dock = DockStyle.Fill,
                ForeColor = ColorTranslator.FromHtml(Brand.Text),
                BackColor = ColorTranslator.FromHtml(Brand.Bg),
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(24),
            });
        }
        catch { }
    }

    private async Task OnLoadCore()
    {
        // The profile lives under the user's local application data, for example
        // %LOCALAPPDATA%\CymeVik\WebView2; CreateDirectory does nothing if it already exists.
        string profile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CymeVik", "WebView2");
        Directory.CreateDirectory(profile);
        // Autoplay with sound must work without a user gesture.
        var envOptions = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
        };
        var env = await CoreWebView2Environment.CreateAsync(null, profile, envOptions);

        await _web.EnsureCoreWebView2Async(env);
        // The handler is attached before _coreReady is set and before navigation, so no message
        // from the page can arrive without a handler.
        _web.CoreWebView2.WebMessageReceived += OnWebMessage;
        _coreReady = true;

        // Brand assets are embedded as data URIs so the page renders without a
        // virtual-host mapping.
        string iconPath = Path.Combine(AppContext.BaseDirectory, "assets", "icon-512.png");
        // If an asset file is missing, its filename in the page is replaced by an empty string, so
        // the page gets an empty source rather than a relative path.
        string iconDataUri = File.Exists(iconPath)
            ? "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(iconPath))
            : "";
        string markPath = Path.Combine(AppContext.BaseDirectory, "assets", "eclipse-mark.png");
        string markDataUri = File.Exists(markPath)
            ? "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(markPath))
            : "";
        string audioPath = Path.Combine(AppContext.BaseDirectory, "assets", "splash-a-two-tone-mark.ogg");
        string audioDataUri = File.Exists(audioPath)
            ? "data:audio/ogg;base64," + Convert.ToBase64String(File.ReadAllBytes(audioPath))
            : "";
        // Replacement is plain text substitution on the page markup, so each asset's filename must
        // appear in the markup exactly as written here.
        string page = ShellPage.Html()
            .Replace("icon-512.png", iconDataUri)
            .Replace("eclipse-mark.png", markDataUri)
            .Replace("splash-a-two-tone-mark.ogg", audioDataUri);
        // Freeze-hold captures: show the splash still for a long, audio-
        // independent hold (the env var enables it).
        if (Environment.GetEnvironmentVariable("MELRADOR_SPLASH_FREEZE_HOLD") == "1")
        {
            // Both replacements match literal text; if the markup does not contain it,
            // string.Replace leaves the page unchanged and the hold has no effect.
            page = page.Replace("splashReduced?1000:2600", "60000")
                .Replace("</style></head>",
                    ".splash{animation:none!important}.markimg,.ring circle,.sword,.shair,.sslot,.stag,.sun{animation:none!important;opacity:1!important}.ring circle{stroke-dashoffset:0!important}.moon{animation:none!important;transform:translate(0,0)!important}.corona{animation:none!important;opacity:.8!important}.flare{animation:none!important;opacity:1!important}</style></head>");
        }
        _web.NavigateToString(page);

        // The drive runs without being awaited, so OnLoadCore finishes at once; RunDriveAsync
        // waits for the first render itself.
        string? drive = Environment.GetEnvironmentVariable("GALVOTOR_DRIVE");
        if (!string.IsNullOrEmpty(drive))
        {
            string evidence = Environment.GetEnvironmentVariable("MELRADOR_EVIDENCE_DIR")
                              ?? Path.Combine(Path.GetTempPath(), "melrador-evidence");
            _ = RunDriveAsync(drive, evidence);
        }
    }

    // ---- Rendering ---------------------------------------------------------

    private JsonObject StateJson(bool includeRecord = false)
    {
        // Every push sends the whole state, not a diff; the integrity warning is sent as an empty
        // string when the controller returns null.
        var state = new JsonObject
        {
            ["view"] = _view,
            ["signinMessage"] = _signinMessage,
            ["signinMessageKind"] = _signinMessageKind,
            ["integrity"] = _controller.JournalIntegrityWarning() ?? "",
        };

        // The review block is also sent while connected or whenever the view is "review", so the
        // page can show who, what and where in either screen.
        if (_controller.State == "review" || _controller.State == "connected"
            || _view == "review")
        {
            state["review"] = new JsonObject
            {
                ["who"] = _controller.Identity ?? "",
                ["what"] = "A tunnel session",
                ["where"] = _controller.Destination ?? "",
                ["howlong"] = "As long as the permission in force allows — "
                              + "the exact end time appears once you are connected.",
            };
        }

        if (_controller.Session is { } s)
        {
            string pid = s.MandateId ?? "";
            // Long permission ids are shortened for display: a 40-character id becomes its first
            // 28 characters followed by an ellipsis.
            if (pid.Length > 28) pid = pid[..28] + "…";
            string warning = "";
            if (_controller.WarningDue())
            {
                // A null remaining time counts as 0; 125 seconds formats as "2:05 left".
                long remaining = _controller.RemainingSeconds() ?? 0;
                warning = $"This session ends soon — {remaining / 60}:{remaining % 60:D2} left.";
            }
            // The countdown is hours:minutes:seconds, so 3725 seconds formats as "1:02:05"; hours
            // are not padded or capped at 24.
            long left = _controller.RemainingSeconds() ?? 0;
            state["connected"] = new JsonObject
            {
                ["where"] = string.Join(", ", s.Destinations),
                ["permission"] = pid,
                ["ends"] = _controller.EndClock() + " " + _controller.EndDayLabel(),
                ["left"] = $"{left / 3600}:{left % 3600 / 60:D2}:{left % 60:D2}",
                ["warning"] = warning,
            };
        }

        if (includeRecord)
        {
            var facts = new JsonArray();
            // Each fact becomes a two-element array [heading, value], so the page receives a list
            // of pairs in the order SessionFacts yields them.
            foreach (var (heading, value) in _controller.SessionFacts())
                facts.Add(new JsonArray(heading, value));
            state["recordFacts"] = facts;
        }
        return state;
    }

    private void Push(bool includeRecord = false)
    {
        if (!_coreReady) return;
        string json = StateJson(includeRecord).ToJsonString();
        // The JSON text is inserted directly as the argument of the page's render function, which
        // works because JSON is a valid JavaScript expression.
        string script = $"window.melradorRender({json});";
        // Push may be called off the UI thread, so the script call is then marshalled onto the
        // form's thread; the script task is not awaited in either branch.
        if (InvokeRequired)
            BeginInvoke(() => _ = _web.ExecuteScriptAsync(script));
        else
            _ = _web.ExecuteScriptAsync(script);
    }

    private void SetMessage(string text, string kind)
    {
        _signinMessage = text;
        _signinMessageKind = kind;
    }

    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject? msg;
        // Malformed JSON, or a message that is not a JSON object, makes AsObject or Parse throw
        // and the message is dropped without a reply.
        try { msg = JsonNode.Parse(e.WebMessageAsJson)?.AsObject(); }
        catch { return; }
        // A missing or unknown command falls through the switch and does nothing.
        string cmd = msg?["cmd"]?.GetValue<string>() ?? "";

        try
        {
            switch (cmd)
            {
                case "request":
                    string destination = (msg?["destination"]?.GetValue<string>() ?? "").Trim();
                    // The controller call runs on the thread pool so a slow service does not
                    // freeze the window; the await resumes on the UI thread before _view and Push
                    // are touched.
                    var (ok, message) = await Task.Run(() => _controller.Request(
                        msg?["name"]?.GetValue<string>() ?? "",
                        msg?["password"]?.GetValue<string>() ?? "",
                        destination));
                    HostTrace($"request ok={ok} state={_controller.State} reason={_controller.LastReplyReason} msg={message}");
                    if (!ok)
                        SetMessage(message ?? "Sign-in was refused.", "error");
                    else
                    {
                        SetMessage("", "info");
                        _view = "review";
                    }
                    Push();
                    break;
                case "approve":
                    var (okA, msgA) = await Task.Run(() => _controller.Approve());
                    HostTrace($"approve ok={okA} state={_controller.State} reason={_controller.LastReplyReason} msg={msgA}");
                    // A failed approval returns to sign-in with the controller's message, or an
                    // empty one when it gives none.
                    if (!okA) { SetMessage(msgA ?? "", "error"); _view = "signin"; }
                    else _view = "connected";
                    Push();
                    break;
                case "revoke":
                    double? seconds = await Task.Run(() => _controller.Revoke());
                    // A returned duration means teardown was confirmed; with F2 a value of 0.4567
                    // shows as "0.46" seconds.
                    if (seconds is double revokedSeconds)
                    {
                        SetMessage(
                            $"Session revoked — torn down in {revokedSeconds:F2} seconds " +
                            $"(the bound is {_controller.TeardownBound}).", "info");
                        _controller.Reset();
                        _view = "signin";
                    }
                    else if (_controller.State == "connected")
                    {
                        // The service did not confirm the end: say so plainly
                        // and keep the connected view.
                        SetMessage(Messages.ServiceUnavailable, "error");
                    }
                    else
                    {
                        // Revoke gave no duration and the controller is no longer connected, so
                        // the session is treated as over and the host goes back to sign-in.
                        _controller.Reset();
                        _view = "signin";
                    }
                    Push();
                    break;
                case "record":
                    _view = "record";
                    // Only this path asks StateJson for the record facts, so other pushes stay
                    // small.
                    Push(includeRecord: true);
                    break;
                case "back_from_record":
                    _view = _controller.State == "connected" ? "connected" : "signin";
                    Push();
                    break;
                case "show":
                    // The page picks the view directly here; a missing view falls back to
                    // "signin".
                    _view = msg?["view"]?.GetValue<string>() ?? "signin";
                    Push();
                    break;
                case "close_end":
                    // The end-and-close choice may call the service, so it runs off the UI thread
                    // before the window is allowed to close.
                    await Task.Run(() => _controller.HandleCloseChoice(Messages.CloseEndAndClose));
                    _closeApproved = true;
                    Close();
                    break;
                case "close_cancel":
                    // Cancelling is handled synchronously, and the view then goes back to the
                    // screen that matches the controller's state.
                    _controller.HandleCloseChoice(Messages.CloseCancel);
                    _view = _controller.State == "connected" ? "connected" : "signin";
                    Push();
                    break;
                case "about_close":
                    // Leaving the about screen returns to connected, review or sign-in, in that
                    // order of preference, based on the controller state.
                    _view = _controller.State == "connected" ? "connected"
                          : _controller.State == "review" ? "review" : "signin";
                    Push();
                    break;
                case "tick":
                    // Ticks from the page are ignored unless connected; Poll may move the
                    // controller to "ended", which resets it and returns to sign-in.
                    if (_controller.State == "connected")
                    {
                        await Task.Run(() => _controller.Poll());
                        if (_controller.State == "ended")
                        {
                            SetMessage("Session ended — the permission expired "
                                       + "or was revoked, and the tunnel is down.", "info");
                            _controller.Reset();
                            _view = "signin";
                        }
                        Push();
                    }
                    break;
            }
        }
        catch
        {
            // Keep the window useful.
            try { SetMessage(Messages.UnexpectedFault, "error"); Push(); }
            catch { }
        }
    }

    /// <summary>
    /// One lock for the whole process, so trace lines from the host and from the drive loop append
    /// one at a time to the same file.
    /// </summary>
    private static readonly object _traceGate = new();
    internal static void TraceLine(string path, string line)
    {
        lock (_traceGate)
        {
            // A write failure is ignored so that tracing never interrupts the UI or the drive.
            try { File.AppendAllText(path, line + "\n"); } catch { }
        }
    }
    private void HostTrace(string line)
    {
        // Host traces are written only when an evidence directory is named; each line starts with
        // an ISO 8601 UTC timestamp from the "o" format.
        string? evidence = Environment.GetEnvironmentVariable("MELRADOR_EVIDENCE_DIR");
        if (string.IsNullOrEmpty(evidence)) return;
        TraceLine(Path.Combine(evidence, "drive-steps.txt"),
            DateTime.UtcNow.ToString("o") + " host " + line);
    }

    // ---- End-to-end UI drive -----------------------------------------------
    // GALVOTOR_DRIVE=<json steps file> drives the window: type, click,
    // wait for state, capture PNG evidence.

    private static void DriveTrace(string line, string tracePath) => TraceLine(tracePath, DateTime.UtcNow.ToString("o") + " " + line);

    private async Task RunDriveAsync(string stepsPath, string evidenceDir)
    {
        // Steps are a JSON array of objects, each with an "action" and its own fields; a file that
        // fails to read or parse produces drive-error.json and closes the window.
        Directory.CreateDirectory(evidenceDir);
        string stepsDir = Path.GetDirectoryName(Path.GetFullPath(stepsPath))!;
        JsonArray steps;
        try
        {
            steps = JsonNode.Parse(await File.ReadAllTextAsync(stepsPath))!.AsArray();
        }
        catch (Exception ex)
        {
            await File.WriteAllTextAsync(Path.Combine(evidenceDir, "drive-error.json"),
                JsonSerializer.Serialize(new { error = ex.Message }));
            Close();
            return;
        }

        // The fixed delay gives the page time to draw before the first step.
        await Task.Delay(1500); // let the first render settle
        string log = Path.Combine(evidenceDir, "drive-steps.txt");
        DriveTrace($"drive start steps={steps.Count}", log);
        int i = 0, iterations = 0;
        int pollsAtWait = 0;
        while (i < steps.Count)
        {
            // Every pass counts, including each re-poll of a waiting step, so a wait that never
            // ends stops after 4000 passes in total.
            if (++iterations > 4000) break; // hard runaway stop
            // The index is advanced before the step runs, so i - 1 is the current step, and
            // waiting steps decrement i to repeat themselves.
            JsonObject step = steps[i++].AsObject();
            string action = step["action"]?.GetValue<string>() ?? "";
            if (action != "wait_state") DriveTrace($"step {i - 1} {action}", log);
            int wait = 500;
            switch (action)
            {
                case "set_name":
                    // Values are passed through JsonSerializer.Serialize so they arrive as quoted,
                    // escaped JavaScript string literals.
                    await Js("window.driveSet('nameEntry', "
                             + JsonSerializer.Serialize(
                                 step["value"]?.GetValue<string>() ?? "") + ");");
                    break;
                case "set_password_file":
                    // The password comes from a file named by the step, trimmed of surrounding
                    // whitespace and newlines; a missing "path" field throws.
                    string pw = (await File.ReadAllTextAsync(
                        step["path"]!.GetValue<string>())).Trim();
                    await Js("window.driveSet('passwordEntry', "
                             + JsonSerializer.Serialize(pw) + ");");
                    break;
                case "set_destination":
                    await Js("window.driveSet('destEntry', "
                             + JsonSerializer.Serialize(
                                 step["value"]?.GetValue<string>() ?? "") + ");");
                    break;
                case "click_request":
                    await Js("window.driveClick('requestButton');");
                    break;
                case "click_approve":
                    await Js("window.driveClick('approveButton');");
                    break;
                case "click_revoke":
                    await Js("window.driveClick('revokeButton');");
                    break;
                case "click_record":
                    await Js("window.driveClick('recordButton');");
                    break;
                case "click_back_from_record":
                    await Js("window.driveClick('backFromRecord');");
                    break;
                case "wait_state":
                {
                    // The step names a host state, not a view: "signed_out" renders as view
                    // "signin".
                    string wantedState = step["state"]?.GetValue<string>() ?? "";
                    // For example, state "connected" waits for view "connected", while
                    // "signed_out" waits for "signin".
                    string want = wantedState == "signed_out" ? "signin" : wantedState;
                    string got = await JsString("window.driveGetView();");
                    if (got != want)
                    {
                        i--;
                        wait = 250;
                        // Polls run every 250 ms, so logging every 40th poll writes one progress
                        // line about every 10 seconds.
                        if (++pollsAtWait % 40 == 0)
                            DriveTrace($"wait_state {wantedState} still view={got} polls={pollsAtWait}", log);
                    }
                    else
                        DriveTrace($"wait_state {wantedState} reached view={got}", log);
                    break;
                }
                case "wait_warning":
                    if (await JsString("String(window.driveWarningVisible());") != "true")
                    {
                        i--;
                        wait = 500;
                    }
                    break;
                case "wait_ended":
                    string vNow = await JsString("window.driveGetView();");
                    // This step finishes as soon as either the controller reports "ended" or the
                    // page already shows sign-in.
                    if (_controller.State != "ended" && vNow != "signin")
                    {
                        i--;
                        wait = 500;
                    }
                    break;
                case "signal":
                {
                    // Write a marker, then stay on this step until the runner
                    // answers with a go-<name> file.
                    string name = step["name"]!.GetValue<string>();
                    // The marker is rewritten on every poll, and the step advances only once the
                    // go file exists next to the steps file.
                    await File.WriteAllTextAsync(Path.Combine(stepsDir, "signal-" + name), "1");
                    i--; wait = 300;
                    if (File.Exists(Path.Combine(stepsDir, "go-" + name))) i++;
                    break;
                }
                case "shot":
                    // The step's name is used as the file name inside the evidence directory, so
                    // it should include the .png extension.
                    await CaptureAsync(Path.Combine(evidenceDir, step["name"]!.GetValue<string>()));
                    wait = 200;
                    break;
                case "splash_audio_outcome":
                    // Read the app's reported outcome and write it outside the
                    // rendered page.
                    string outcome = await JsString(
                        "String(window.driveSplashAudioOutcome());");
                    await File.WriteAllTextAsync(Path.Combine(evidenceDir, "splash-audio-outcome.txt"), outcome);
                    break;
                case "wait_ms":
                    // A step without "ms" waits the default 500 ms; this value replaces the delay
                    // for this pass only.
                    wait = step["ms"]?.GetValue<int>() ?? 500;
                    break;
                case "attempt_close":
                    // This goes through OnFormClosing, so with an active session it shows the
                    // close prompt instead of closing.
                    Close();
                    break;
                case "click_close_end":
                    await Js("window.driveClick('closeEndButton');");
                    break;
                case "click_close_cancel":
                    await Js("window.driveClick('closeCancelButton');");
                    break;
                case "quit":
                    DriveTrace("drive quit", log);
                    Close();
                    // Returning here skips the closing "drive loop ended" trace and the final
                    // Close below.
                    return;
            }
            // Unknown actions fall through the switch and only wait the default 500 ms.
            await Task.Delay(wait);
        }
        DriveTrace($"drive loop ended i={i}", log);
        // A drive that runs out of steps or hits the pass limit closes the window, which may still
        // raise the close prompt.
        Close();
    }

    private async Task Js(string script) => await _web.ExecuteScriptAsync(script);

    private async Task<string> JsString(string script)
    {
        // ExecuteScriptAsync returns the result encoded as JSON, so a string result comes back
        // quoted and is decoded here.
        string json = await _web.ExecuteScriptAsync(script);
        try { return JsonNode.Parse(json)?.GetValue<string>() ?? ""; }
        catch { return json.Trim('"'); }
    }

    private async Task CaptureAsync(string path)
    {
        // The short delay lets a just-triggered render paint before capture; File.Create
        // overwrites any earlier file with the same name.
        await Task.Delay(150);
        using var fs = File.Create(path);
        await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
    }
}
