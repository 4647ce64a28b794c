using System.Net;
using System.Net.Sockets;

namespace GalvoTor.Core;

/// <summary>
/// The client-side controller of the VPN mode. Connection is an explicit act. The kill switch
/// is armed before the entitlement gate and the tunnel start; a refused or failed attempt
/// withdraws the tunnel and disarms it, and leaving the mode disarms it.
/// </summary>
public sealed class VpnModeController
{
    // --- the two timing constants, and the close-prompt contract. ---------------------------
    public const int TeardownBoundSeconds = 60;
    public const int WarningLeadSeconds = 300;
    public const string ClosePromptMessage =
        "The VPN tunnel is still on. Closing now without turning it off would leave the tunnel "
        + "running until it is revoked or expires. Turn the VPN off and close, or cancel and stay on.";
    public const string CloseEndAndClose = "end_and_close";
    public const string CloseCancel = "cancel";

    public static readonly HashSet<string> GrantEndingStates = new()
    {
        "LICENSE_REVOKED", "LICENSE_SUSPENDED_OFFLINE", "VPN_NOT_ENTITLED", "DEVICE_NOT_ENROLLED",
    };

    private static readonly Dictionary<string, string> ReasonClass = new()
    {
        ["LICENSE_REVOKED"] = "revocation",
        ["user"] = "disconnect",
        ["grant_expired"] = "expiry",
    };

    private readonly IVpnEntitlement _entitlement;
    private readonly IVpnPolicyd _policyd;
    private readonly IVpnHelper _helper;
    private readonly string _configPath;
    private readonly string _registryPath;
    private readonly string _certFingerprint;
    private readonly string _cn;
    private readonly Func<double> _clock;
    private readonly Action<double> _sleep;
    private readonly IReadOnlyList<(string Host, int Port)> _extraControlEndpoints;
    private readonly double _tunnelWaitSeconds;

    public VpnSession? Session { get; private set; }
    public string State { get; private set; } = "off";
    public GateDecision? LastDecision { get; private set; }
    public string? EndReason { get; private set; }
    public double? TeardownSeconds { get; private set; }
    public long? EstablishedAt { get; private set; }
    public (string State, string Detail, string Remedy)? Refusal { get; private set; }

    public VpnModeController(
        IVpnEntitlement entitlement,
        IVpnPolicyd policyd,
        IVpnHelper helper,
        string configPath,
        string registryPath,
        string certFingerprint,
        string cn,
        Func<double>? clock = null,
        Action<double>? sleep = null,
        IReadOnlyList<(string Host, int Port)>? extraControlEndpoints = null,
        double tunnelWaitSeconds = 30.0)
    {
        _entitlement = entitlement;
        _policyd = policyd;
        _helper = helper;
        _configPath = configPath;
        _registryPath = registryPath;
        _certFingerprint = certFingerprint;
        _cn = cn;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
        _sleep = sleep ?? (s => Thread.Sleep(TimeSpan.FromSeconds(s)));
        _extraControlEndpoints = extraControlEndpoints ?? Array.Empty<(string, int)>();
        _tunnelWaitSeconds = tunnelWaitSeconds;
    }

    // -- refusal ------------------------------------------------------------------------

    private (bool Ok, (string State, string Detail, string Remedy)? Why) Refuse(
        string? state, string detail)
    {
        string? remedy = null;
        if (_entitlement is not null)
        {
            var p = _entitlement.Panel();
            if (p is not null)
            {
                remedy = p.Remedy;
                // An explicit state from the caller wins; the panel's state only fills a null one.
                state ??= p.State;
            }
        }
        Refusal = (state!, detail, remedy!);
        State = "refused";
        return (false, Refusal);
    }

    private void KillSwitchDisarmQuietly()
    {
        // Teardown comes before disarm, and each step is tried even when the other throws, so a
        // failed attempt leaves no tunnel up without a kill switch.
        try { _helper.Teardown(); } catch { /* best effort */ }
        try { _helper.Disarm(); } catch { /* best effort */ }
    }

    /// <summary>
    /// The first <c>remote host port</c> line of a configuration, or <c>(null, null)</c> when
    /// there is none.
    /// </summary>
    public static (string? Host, int? Port) ParseRemote(string configText)
    {
        // Only the first remote line that has a numeric port counts; a line with a non-numeric
        // port is skipped, and later remote lines are ignored.
        foreach (var line in configText.Split('\n'))
        {
            var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3 && parts[0] == "remote" && int.TryParse(parts[2], out var port))
                return (parts[1], port);
        }
        return (null, null);
    }

    // -- connect (kill switch first; no partial tunnel) ----------------------------------

    /// <summary>
    /// Arm the kill switch first, gate, then connect. Returns <c>(true, null)</c> when the
    /// mode is already on or blocked, or when the tunnel is up and this device's session is
    /// adopted. A refusal after arming withdraws the tunnel and disarms the kill switch.
    /// </summary>
    public (bool Ok, (string State, string Detail, string Remedy)? Why) TurnOn()
    {
        // A mode already on or blocked counts as success, so a repeated call neither re-arms the
        // kill switch nor starts a second tunnel.
        if (State is "on" or "blocked")
            return (true, null);
        // Clear the previous refusal so a successful attempt does not report a stale reason.
        Refusal = null;

        string cfg;
        try { cfg = File.ReadAllText(_configPath); }
        catch (Exception ex) { return Refuse(null, "no generated config on this device: " + ex.Message); }

        var (verified, vdetail) = VpnProvenance.VerifyConfig(cfg, _registryPath);
        if (!verified)
            return Refuse(null, "configuration refused: " + vdetail);

        var (host, port) = ParseRemote(cfg);
        if (host is null || port is null)
            return Refuse(null, "generated config carries no remote endpoint");

        var controlHosts = new List<(string, int)>();
        var cep = _entitlement?.ControlEndpoint();
        if (cep is { } ce)
        {
            // A literal address is normalised through IPAddress so that the kill switch gets the
            // canonical form.
            if (IPAddress.TryParse(ce.Host, out var address))
                controlHosts.Add((address.ToString(), ce.Port));
            else
            {
                try
                {
                    // Only IPv4 results are kept, and only the first of them; a name with no IPv4
                    // address adds no control endpoint.
                    var resolved = Dns.GetHostAddresses(ce.Host)
                        .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                        .ToList();
                    if (resolved.Count > 0)
                        controlHosts.Add((resolved[0].ToString(), ce.Port));
                }
                catch { /* the grant names no resolvable control endpoint */ }
            }
        }
        // Extra endpoints are always allowed through the kill switch, even when the entitlement
        // gives none.
        controlHosts.AddRange(_extraControlEndpoints);

        // The kill switch must be armed before the entitlement gate runs, so the gate's own
        // traffic and the tunnel start already happen behind it.
        State = "arming";
        HelperReply armed;
        try { armed = _helper.Arm(host, port.Value, controlHosts); }
        catch (Exception ex) { State = "off"; return Refuse(null, "kill switch could not arm: " + ex.Message); }
        if (!armed.Ok)
        {
            State = "off";
            return Refuse(null, "kill switch refused to arm");
        }

        // Gate only after the kill switch is up.
        if (_entitlement is null)
        {
            // Every refusal after arming tears down and disarms before returning, so no partial
            // tunnel or stray kill switch is left behind.
            KillSwitchDisarmQuietly();
            State = "off";
            return Refuse("VPN_NOT_ENTITLED", "no entitlement is configured for VPN mode on this device");
        }
        var decision = _entitlement.Require();
        LastDecision = decision;
        if (!decision.Allowed)
        {
            KillSwitchDisarmQuietly();
            State = "off";
            return Refuse(decision.State, decision.Detail ?? "the entitlement gate refused");
        }

        State = "connecting";
        // The helper receives the hash of the exact text that was verified, tying the started
        // tunnel to that configuration.
        HelperReply applied;
        try { applied = _helper.Apply(cfg, VpnProvenance.ConfigSha256(cfg)); }
        catch (Exception ex) { applied = new HelperReply(false, ex.Message); }
        if (!applied.Ok)
        {
            KillSwitchDisarmQuietly();
            State = "off";
            return Refuse(null, "the tunnel could not start: " + applied.Error);
        }

        // Wait for the tunnel, bounded.
        double deadline = _clock() + _tunnelWaitSeconds;
        bool tunnelSeen = false;
        string? adoptDetail = null;
        while (_clock() < deadline)
        {
            HelperStatus st;
            try { st = _helper.Status(); }
            catch { st = new HelperStatus(false, false, false, false, false, false, null); }

            // Tunnel loss is checked before TunnelUp, so a connection the exit rejects ends the
            // attempt at once.
            if (st.EverApplied && !st.OpenvpnAlive)
            {
                // The tunnel came up and went away — the exit refused the connection.
                try { _policyd.Kill(cn: _cn, reasonClass: "kill"); } catch { /* best effort */ }
                KillSwitchDisarmQuietly();
                State = "off";
                return Refuse(null,
                    "the exit refused the connection (the refusal is receipted in the exit's session ledger)");
            }

            if (st.TunnelUp)
            {
                tunnelSeen = true;
                var (session, adoptError) = AdoptSession(host, port.Value);
                if (session is not null)
                {
                    Session = session;
                    EstablishedAt = (long)_clock();
                    State = "on";
                    return (true, null);
                }
                // Adoption is retried on each pass while the tunnel is up; only the last error is
                // kept for the refusal.
                adoptDetail = adoptError;
            }
            _sleep(0.2);
        }

        // No session appeared: withdraw the tunnel and say so.
        try { _policyd.Kill(cn: _cn, reasonClass: "kill"); } catch { /* best effort */ }
        KillSwitchDisarmQuietly();
        State = "off";
        if (tunnelSeen && adoptDetail is not null)
            return Refuse(null, "the tunnel came up but its session could not be adopted (" + adoptDetail + ")");
        return Refuse(null, tunnelSeen
            ? "the tunnel came up but no session for this device appeared at the exit"
            : "the tunnel did not come up");
    }

    private (VpnSession? Session, string? Detail) AdoptSession(string host, int port)
    {
        List<VpnSessionInfo> sessions;
        try { sessions = _policyd.ListSessions(); }
        catch (Exception) { return (null, "the policy service could not be reached"); }
        foreach (var s in sessions)
        {
            // The first session whose certificate name matches this device is adopted; when
            // several match, the rest are ignored.
            if (s.Cn != _cn)
                continue;
            return (new VpnSession
            {
                SessionId = s.SessionId,
                TunnelIp = s.TunnelIp,
                CertFingerprint = s.CertFingerprint,
                NotAfter = s.NotAfter,
                Exit = $"{host}:{port}",
            }, null);
        }
        // A reachable policy service that lists no matching session gives no detail, so the caller
        // keeps waiting.
        return (null, null);
    }

    // -- teardown (bounded) -----------------------------------------------------------------

    private double Teardown(string reasonKey)
    {
        double t0 = _clock();
        if (Session is not null)
        {
            try
            {
                _policyd.Kill(sessionId: Session.SessionId,
                    reasonClass: ReasonClass.GetValueOrDefault(reasonKey, "kill"));
            }
            catch { /* best effort */ }
        }
        try { _helper.Teardown(); } catch { /* best effort */ }
        // Rounded to milliseconds, so for example 0.12345 s is recorded as 0.123.
        TeardownSeconds = Math.Round(_clock() - t0, 3);
        EndReason = reasonKey;
        Session = null;
        // Teardown leaves the kill switch armed; only TurnOff disarms it.
        State = "ended";
        return TeardownSeconds.Value;
    }

    /// <summary>
    /// The explicit end: kill the session, withdraw the tunnel and disarm the kill switch.
    /// Returns the recorded teardown seconds, or null when the mode was neither on nor blocked.
    /// </summary>
    public double? TurnOff()
    {
        double? seconds = null;
        if (State is "on" or "blocked")
            seconds = Teardown("user");
        // The kill switch is disarmed even when no teardown ran, so an armed state left by any
        // path is cleared.
        try { _helper.Disarm(); } catch { /* best effort */ }
        State = "off";
        return seconds;
    }

    /// <summary>
    /// The periodic re-check. A lost tunnel blocks the mode; a grant-ending state or a session
    /// the exit no longer lists ends the session and withdraws the tunnel; an unreachable policy
    /// service does nothing. The kill switch stays armed.
    /// </summary>
    public string Poll()
    {
        if (State == "on")
        {
            HelperStatus st;
            try { st = _helper.Status(); }
            catch { st = new HelperStatus(false, false, false, false, false, false, null); }

            // Tunnel loss is checked before the entitlement and session checks; a blocked mode is
            // not polled again until it is turned off.
            if (!st.TunnelUp)
            {
                // Unexpected tunnel loss while connected → withdraw it; the kill switch stays
                // armed (fail-closed).
                try { _helper.Teardown(); } catch { /* best effort */ }
                State = "blocked";
                return State;
            }

            if (_entitlement is not null)
            {
                var decision = _entitlement.Check();
                LastDecision = decision;
                // A refusal whose state is not grant-ending leaves the session running.
                if (!decision.Allowed && decision.State is not null
                    && GrantEndingStates.Contains(decision.State))
                {
                    Teardown(decision.State);
                    return State;
                }
            }

            List<VpnSessionInfo>? sessions;
            try { sessions = _policyd.ListSessions(); }
            catch (IOException) { sessions = null; }
            if (sessions is not null && Session is not null
                && !sessions.Any(s => s.SessionId == Session.SessionId))
                Teardown("exit_session_ended");
        }
        return State;
    }

    // -- awareness: the clock is the session's notAfter --------------------------------------

    public long? SessionEnd() => Session?.NotAfter;

    public long? RemainingSeconds(long? now = null)
    {
        long? end = SessionEnd();
        if (end is null)
            return null;
        long current = now ?? (long)_clock();
        // Clamped at zero, so an expired session reads 0 rather than a negative value.
        return Math.Max(0, end.Value - current);
    }

    public bool WarningDue(long? now = null)
    {
        long? r = RemainingSeconds(now);
        // The warning fires only while 1 to 300 seconds remain; at zero it stops.
        return r is not null && r.Value > 0 && r.Value <= WarningLeadSeconds;
    }

    /// <summary>The who/where/expiry summary the mode screen shows.</summary>
    public List<(string Label, string Value)> SessionFacts()
    {
        var facts = new List<(string, string)>();
        if (Session is null)
            return facts;
        facts.Add(("Exit", Session.Exit));
        facts.Add(("Tunnel address", Session.TunnelIp ?? ""));
        var fp = Session.CertFingerprint ?? "";
        // At most the first 12 characters of the fingerprint are shown, for example 64 hex
        // characters become 12 followed by an ellipsis.
        facts.Add(("Configuration", "generated — device " + (fp.Length > 12 ? fp[..12] : fp) + "…"));
        if (SessionEnd() is { } endUnix)
        {
            var local = DateTimeOffset.FromUnixTimeSeconds(endUnix).LocalDateTime;
            facts.Add(("Session ends", $"{local:HH:mm} ({local:yyyy-MM-dd})"));
        }
        if (EstablishedAt is { } e)
        {
            var loc = DateTimeOffset.FromUnixTimeSeconds(e).LocalDateTime;
            // Connected-at is inserted first, so it heads the list above Exit.
            facts.Insert(0, ("Connected at", $"{loc:HH:mm:ss}"));
        }
        if (State == "ended")
        {
            facts.Add(("Ended", EndReason ?? "ended"));
            if (TeardownSeconds is { } td)
                facts.Add(("Teardown took", $"{td:F3} s (bound: {TeardownBoundSeconds} s)"));
        }
        return facts;
    }

    /// <summary>"close" when closing is safe — the mode is not on or blocked, or no session
    /// is live — otherwise "prompt".</summary>
    public string WindowCloseRequest()
        => State is "on" or "blocked" && (Session is not null || State == "blocked")
            ? "prompt"
            : "close";

    /// <summary>
    /// Apply the close prompt's answer: end-and-close maps to <see cref="TurnOff"/>; cancel
    /// means no state change. Returns true when closing may proceed.
    /// </summary>
    public bool HandleCloseChoice(string choice)
    {
        // When closing is already allowed, the choice is ignored; any answer other than
        // end-and-close is treated as cancel.
        if (WindowCloseRequest() == "close")
            return true;
        if (choice == CloseEndAndClose)
        {
            TurnOff();
            return true;
        }
        return false;
    }
}
