/*
 * Runs one client session against a policy service that speaks JSON lines, from sign-in through
 * establish, monitoring and teardown. SessionController holds the state machine. Request signs in
 * and checks permission to reach "review", Approve establishes the session and confirms it in the
 * service's list to reach "connected", and Poll, Revoke or the close guard move it to "ended".
 * Every service call goes through PolicydClient, which builds request objects and hands them to an
 * IPolicydTransport. UdsTransport and TcpTransport each open a fresh connection per request and
 * use JsonLines.RoundTrip to write one line and read back the first reply line. Display helpers
 * take the session end as the earlier of its expiry and the certificate's not-after time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace GalvoTor.Core
{

/// <summary>
/// One fact from melrador-policyd's session list.
/// </summary>
public sealed class SessionFact
{
    /// <summary>
    /// Parsed by ListSessions from the "session_id" field, and matched against the id returned by
    /// establish to find this client's session.
    /// </summary>
    public required string SessionId { get; init; }
    public string? MandateId { get; init; }
    public required List<string> Destinations { get; init; }
    public required long ExpiresAt { get; init; }
}

/// <summary>
/// The Control API, as the client reaches it — framed JSON lines on a transport.
/// </summary>
public sealed class PolicydClient
{
    /// <summary>
    /// Every public method below is exactly one request/reply exchange on this transport, so any
    /// connection, timeout or parse failure surfaces to the caller as an exception.
    /// </summary>
    private readonly IPolicydTransport _transport;

    public PolicydClient(IPolicydTransport transport) => _transport = transport;

    public bool EndpointPresent() => _transport.EndpointPresent();

    /// <summary>
    /// A null fingerprint is sent as a JSON null field rather than omitted.
    /// </summary>
    public JsonObject Login(string identity, string password, string? fingerprint) =>
        _transport.Request(new JsonObject
        {
            ["type"] = "login",
            ["identity"] = identity,
            ["password"] = password,
            ["device_fingerprint"] = fingerprint
        });

    /// <summary>
    /// Identical to Establish apart from "type". password_verified is sent as true unconditionally,
    /// and the controller only calls this after Login has replied ok.
    /// </summary>
    public JsonObject MandateCheck(string identity, List<string> destinations,
        string? fingerprint, bool hardwareBacked)
    {
        // Destinations are copied into a JsonArray because a JsonObject value must be a JsonNode,
        // not a List.
        var dests = new JsonArray();
        foreach (var d in destinations) dests.Add(d);
        return _transport.Request(new JsonObject
        {
            ["type"] = "mandate_check",
            ["identity"] = identity,
            ["destinations"] = dests,
            ["device_fingerprint"] = fingerprint,
            ["password_verified"] = true,
            ["hardware_backed"] = hardwareBacked
        });
    }

    public JsonObject Establish(string identity, List<string> destinations,
        string? fingerprint, bool hardwareBacked)
    {
        var dests = new JsonArray();
        foreach (var d in destinations) dests.Add(d);
        return _transport.Request(new JsonObject
        {
            ["type"] = "establish",
            ["identity"] = identity,
            ["destinations"] = dests,
            ["device_fingerprint"] = fingerprint,
            ["password_verified"] = true,
            ["hardware_backed"] = hardwareBacked
        });
    }

    /// <summary>
    /// A reply with no "sessions" array yields an empty list. An entry without session_id or
    /// expires_at throws through the null-forgiving access, while a missing mandate_id becomes null
    /// and a missing destinations array becomes an empty list.
    /// </summary>
    public List<SessionFact> ListSessions()
    {
        var reply = _transport.Request(new JsonObject { ["type"] = "list" });
        var list = new List<SessionFact>();
        if (reply["sessions"] is JsonArray arr)
        {
            foreach (var node in arr)
            {
                var o = node!.AsObject();
                var dests = new List<string>();
                if (o["destinations"] is JsonArray da)
                    foreach (var d in da) dests.Add(d!.GetValue<string>());
                list.Add(new SessionFact
                {
                    SessionId = o["session_id"]!.GetValue<string>(),
                    MandateId = o["mandate_id"]?.GetValue<string>(),
                    Destinations = dests,
                    ExpiresAt = o["expires_at"]!.GetValue<long>()
                });
            }
        }
        return list;
    }

    /// <summary>
    /// The default reason is used by Approve's cleanup and by Revoke, and neither passes a reason.
    /// </summary>
    public JsonObject Kill(string sessionId, string reason = "revocation") =>
        _transport.Request(new JsonObject
        {
            ["type"] = "kill",
            ["session_id"] = sessionId,
            ["reason"] = reason
        });

    /// <summary>
    /// Read-only integrity check. JournalIntegrityWarning turns its reply into banner text.
    /// </summary>
    public JsonObject VerifyJournal() =>
        _transport.Request(new JsonObject { ["type"] = "verify_journal" });
}

/// <summary>The client's user-facing copy.</summary>
public static class Messages
{
    /// <summary>
    /// Keyed by the login reply's "result_class". Request shows a generic refusal for any class not
    /// listed here.
    /// </summary>
    public static readonly Dictionary<string, string> Login = new()
    {
        ["bad_password"] = "That name and password don't match.",
        ["device_not_enrolled"] = "This device isn't enrolled for that name.",
        ["disabled"] = "This account is disabled.",
        ["password_not_verified"] = "Sign-in didn't complete. Try again."
    };

    public const string EstablishRefusal =
        "No permission in force covers that request. The refusal has been recorded.";

    public const string ServiceUnavailable =
        "The Melrador service on this device isn't answering. Nothing was changed. " +
        "Make sure the service is running, then try again.";

    public const string ServiceNotInstalled =
        "The Melrador service component is not installed on this device. It is a separate " +
        "component, and session requests can't be made until it is installed. Nothing was changed.";

    public const string UnexpectedFault =
        "Something went wrong inside Melrador. Nothing was changed by this. Please restart the app.";

    public const string StartupFailure =
        "Melrador couldn't start on this device. Nothing was changed. Please restart the app; " +
        "if it happens again, the device may need its WebView2 runtime repaired.";

    /// <summary>
    /// Shown while WindowCloseRequest answers "prompt". The answer comes back to HandleCloseChoice
    /// as one of the two constants below.
    /// </summary>
    public const string ClosePrompt =
        "A session is still connected. Closing now without ending it would leave the session " +
        "running on the server until it expires or is revoked. End the session and close, or " +
        "cancel and stay connected.";

    /// <summary>
    /// Only this exact value ends the session. Any other choice, including CloseCancel or null,
    /// keeps the window open.
    /// </summary>
    public const string CloseEndAndClose = "end_and_close";
    public const string CloseCancel = "cancel";

    /// <summary>
    /// The {0} placeholder is filled with the journal reply's bad_seq by JournalIntegrityWarning.
    /// </summary>
    public const string IntegrityWarningTemplate =
        "Integrity warning: the receipt journal does not verify — first divergence at record " +
        "sequence {0}. Session facts cannot be trusted until this is resolved.";
}

/// <summary>
/// What the client knows about its one session — parsed from melrador-policyd's
/// establish reply and list.
/// </summary>
public sealed class SessionState
{
    public required string SessionId { get; init; }
    public string? MandateId { get; init; }
    public required List<string> Destinations { get; init; }
    public required long ExpiresAt { get; init; }
    /// <summary>
    /// Taken from the establish reply rather than the list. SessionEnd uses whichever of this and
    /// ExpiresAt comes first.
    /// </summary>
    public required long CertNotAfter { get; init; }
    public string? ConfigHash { get; init; }
}

/// <summary>
/// The client app's behaviour, host-independent.
/// </summary>
public sealed class SessionController
{
    /// <summary>
    /// 300 seconds. WarningDue is true only while the remaining time is above 0 and at most this.
    /// </summary>
    public const int WarningLeadSeconds = 5 * 60;
    /// <summary>
    /// Default for TeardownBound, the longest Revoke waits to see the session gone from the list.
    /// </summary>
    public const int TeardownBoundSeconds = 60;
    public const int MaxNameLength = 64;

    private readonly PolicydClient _policyd;

    public string? Fingerprint { get; }
    public bool HardwareBacked { get; }

    // "signed_out", "review", "connected", "ended"
    public string State { get; private set; } = "signed_out";
    /// <summary>
    /// Counts the user's acts: 1 after a successful Request, 2 once establish has replied, even
    /// with a refusal.
    /// </summary>
    public int Acts { get; private set; }
    public string? Identity { get; private set; }
    public string? Destination { get; private set; }
    public SessionState? Session { get; private set; }
    public string? EndReason { get; private set; }
    /// <summary>
    /// Holds the mandate check's reason on refusal, or the establish reply's reason whether or not
    /// it succeeded.
    /// </summary>
    public string? LastReplyReason { get; private set; }
    public double? TeardownSeconds { get; private set; }
    /// <summary>Unix time this Session's establish succeeded (Session facts).</summary>
    public long? EstablishedAt { get; private set; }

    /// <summary>The teardown bound the controller measures against — 60 seconds
    /// by default.</summary>
    public int TeardownBound { get; set; } = TeardownBoundSeconds;

    /// <summary>
    /// With a key path, the key file is read and hashed here, so a missing or unreadable file makes
    /// construction throw.
    /// </summary>
    public SessionController(PolicydClient policyd, string? deviceKeyPath = null, bool hardwareBacked = false)
    {
        _policyd = policyd;
        // The device's identity.
        Fingerprint = deviceKeyPath is null ? null : DeviceFingerprint(deviceKeyPath);
        HardwareBacked = hardwareBacked;
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 of the whole file, always 64 characters.
    /// </summary>
    public static string DeviceFingerprint(string keyPath) =>
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(keyPath))).ToLowerInvariant();

    /// <summary>Sign in, then ask Policy whether a covering permission is in force. The password is scrubbed.</summary>
    public (bool Ok, string? Message) Request(string? identity, string? password, string? destination)
    {
        // Every missing field is reported at once, e.g. a blank name and destination give "Enter
        // your name. Enter where this session should reach."
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(identity)) errors.Add("Enter your name.");
        if (string.IsNullOrEmpty(password)) errors.Add("Enter your password.");
        if (string.IsNullOrWhiteSpace(destination)) errors.Add("Enter where this session should reach.");
        if (errors.Count > 0) { password = null; return (false, string.Join(" ", errors)); }
        // Length counts UTF-16 code units, so a 65-unit name is refused before any service call.
        if (identity!.Length > MaxNameLength)
        {
            password = null;
            return (false, $"Names are limited to {MaxNameLength} characters.");
        }
        // Checked before connecting, so a missing socket file gives the not-installed message
        // instead of a connection error. TcpTransport always reports present.
        if (!_policyd.EndpointPresent())
        {
            password = null;
            return (false, Messages.ServiceNotInstalled);
        }
        JsonObject login;
        try
        {
            // Any failure here, whether connect, timeout or bad reply, maps to the unavailable
            // message, and the controller's state is left untouched.
            login = _policyd.Login(identity, password!, Fingerprint);
        }
        catch
        {
            password = null;
            return (false, Messages.ServiceUnavailable);
        }
        password = null;
        // A reply without "ok" counts as a refusal.
        if (!(login["ok"]?.GetValue<bool>() ?? false))
        {
            var rc = login["result_class"]?.GetValue<string>() ?? "";
            return (false, Messages.Login.TryGetValue(rc, out var m) ? m : "Sign-in was refused.");
        }
        JsonObject permission;
        try
        {
            // Only asks whether a covering permission is in force; no session is created until
            // Approve calls Establish.
            permission = _policyd.MandateCheck(identity!, new() { destination! }, Fingerprint, HardwareBacked);
        }
        catch
        {
            return (false, Messages.ServiceUnavailable);
        }
        // On refusal, State, Identity and Destination keep their previous values, and only
        // LastReplyReason changes.
        if (!(permission["ok"]?.GetValue<bool>() ?? false))
        {
            LastReplyReason = permission["reason"]?.GetValue<string>();
            return (false, Messages.EstablishRefusal);
        }
        // Identity and destination are stored only after both sign-in and the permission check
        // succeed, because Approve reuses them for establish.
        Identity = identity;
        Destination = destination;
        Acts = 1;
        State = "review";
        return (true, null);
    }

    /// <summary>The approval act: one explicit call to establish the Session.</summary>
    public (bool Ok, string? Message) Approve()
    {
        // Requires a prior successful Request. A second Approve after success is refused because
        // State is then "connected".
        if (State != "review") return (false, "There is no request to approve.");
        JsonObject resp;
        try
        {
            resp = _policyd.Establish(Identity!, new() { Destination! }, Fingerprint, HardwareBacked);
        }
        catch
        {
            // A transport failure drops back to signed_out, so a fresh Request is needed before
            // approving again.
            State = "signed_out";
            return (false, Messages.ServiceUnavailable);
        }
        Acts = 2;
        LastReplyReason = resp["reason"]?.GetValue<string>();
        if (!(resp["ok"]?.GetValue<bool>() ?? false))
        {
            State = "signed_out";
            return (false, Messages.EstablishRefusal);
        }
        // A successful reply must carry session_id; without it this line throws.
        var sid = resp["session_id"]!.GetValue<string>();
        SessionFact? fact = null;
        var serviceFailed = false;
        // Up to 50 list attempts with 50 ms sleeps between them, roughly 2.5 s plus request time.
        // The loop stops once the session appears or on the first transport exception.
        for (var attempt = 0; attempt < 50 && fact is null && !serviceFailed; attempt++)
        {
            try
            {
                foreach (var f in _policyd.ListSessions())
                    if (f.SessionId == sid) { fact = f; break; }
            }
            catch { serviceFailed = true; }
            if (fact is null && !serviceFailed) Thread.Sleep(50);
        }
        // A session the client could not see is killed, so a failed approval leaves none live on
        // the service.
        if (fact is null)
        {
            // Runs when the list failed or never showed the session. A kill failure is ignored so
            // the user still gets a message.
            try { _policyd.Kill(sid); } catch { /* best effort */ }
        }
        // When the list call itself failed, the unavailable message takes precedence over the
        // refusal message.
        if (serviceFailed)
        {
            State = "signed_out";
            return (false, Messages.ServiceUnavailable);
        }
        if (fact is null)
        {
            State = "signed_out";
            return (false, Messages.EstablishRefusal);
        }
        // Mandate, destinations and expiry come from the list fact, while the certificate end and
        // config hash come from the establish reply. An empty destination list falls back to the
        // requested destination.
        Session = new SessionState
        {
            SessionId = sid,
            MandateId = fact.MandateId,
            Destinations = fact.Destinations.Count > 0 ? fact.Destinations : new() { Destination! },
            ExpiresAt = fact.ExpiresAt,
            CertNotAfter = resp["cert_not_after"]!.GetValue<long>(),
            ConfigHash = resp["config_hash"]?.GetValue<string>()
        };
        // Recorded from the local clock after confirmation, not from any service timestamp.
        EstablishedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        State = "connected";
        return (true, null);
    }

    // -- What the client judges and displays as authoritative
    public long? SessionEnd() => Session is null ? null : Math.Min(Session.ExpiresAt, Session.CertNotAfter);
    /// <summary>
    /// Clamped at zero: with the end at 1000 and now at 1200 it returns 0, and with now at 700 it
    /// returns 300.
    /// </summary>
    public long? RemainingSeconds(long? now = null) { var e = SessionEnd(); return e is null ? null : Math.Max(0, e.Value - (now ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds())); }
    /// <summary>
    /// Formats the end as the device's local 24-hour clock time.
    /// </summary>
    public string? EndClock() { var e = SessionEnd(); return e is null ? null : DateTimeOffset.FromUnixTimeSeconds(e.Value).LocalDateTime.ToString("HH:mm"); }
    public string? EndDayLabel(long? now = null) { var e = SessionEnd(); return e is null ? null : DayLabel(e.Value, now ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds()); }

    /// <summary>
    /// Compares calendar dates only, so an end at 00:10 seen at 23:50 the previous day is
    /// "tomorrow". Past dates and dates two or more days ahead fall through to the yyyy-MM-dd form.
    /// </summary>
    public static string DayLabel(long endUnix, long nowUnix)
    {
        // Day boundaries in the user's local zone.
        var end = DateTimeOffset.FromUnixTimeSeconds(endUnix).LocalDateTime.Date;
        var now = DateTimeOffset.FromUnixTimeSeconds(nowUnix).LocalDateTime.Date;
        if (end == now) return "today";
        if (end == now.AddDays(1)) return "tomorrow";
        return end.ToString("yyyy-MM-dd"); // ISO 8601
    }

    /// <summary>
    /// With 300 seconds left it returns true, with 301 false, and with 0 false.
    /// </summary>
    public bool WarningDue(long? now = null) { var r = RemainingSeconds(now); return r is { } v && v > 0 && v <= WarningLeadSeconds; }

    /// <summary>Detect the service-side ending.</summary>
    public string Poll()
    {
        // Only a connected session is checked. A failed list call keeps the state as it is, so a
        // service outage alone never marks the session ended.
        if (State != "connected" || Session is null) return State;
        try
        {
            foreach (var f in _policyd.ListSessions())
                if (f.SessionId == Session.SessionId) return State;
        }
        catch { return State; }
        // Absence from the list ends the session with reason "ended", which SessionFacts
        // distinguishes from a user revocation.
        State = "ended";
        EndReason = "ended";
        return State;
    }

    /// <summary>The revoke act — the client's one instrument.</summary>
    public double? Revoke()
    {
        // Returns null without contacting the service unless a session is connected.
        if (State != "connected" || Session is null) return null;
        var sid = Session.SessionId;
        var t0 = DateTimeOffset.UtcNow;
        try
        {
            _policyd.Kill(sid);
            // The bound runs from t0, taken before Kill, so the kill round trip counts against it.
            var deadline = t0.AddSeconds(TeardownBound);
            var confirmed = false;
            while (DateTimeOffset.UtcNow < deadline)
            {
                var live = _policyd.ListSessions().Select(s => s.SessionId).ToList();
                if (!live.Contains(sid)) { confirmed = true; break; }
                Thread.Sleep(50);
            }
            // If the session is still listed when the bound runs out, or any call throws, State
            // stays "connected" and null is returned.
            if (!confirmed) return null;
        }
        catch { return null; }
        // Elapsed time rounded to two places, e.g. 1.2345 s becomes 1.23.
        TeardownSeconds = Math.Round((DateTimeOffset.UtcNow - t0).TotalSeconds, 2);
        State = "ended";
        EndReason = "revocation";
        return TeardownSeconds;
    }

    /// <summary>Window lifecycle: "close" with no Session, "prompt" while one is live.</summary>
    public string WindowCloseRequest() => (State == "connected" && Session is not null) ? "prompt" : "close";

    /// <summary>Apply the guard's answer: end-and-close or stay connected.</summary>
    public bool HandleCloseChoice(string? choice)
    {
        // With no live session the window may close whatever choice was passed.
        if (WindowCloseRequest() == "close") return true;
        // The window closes whatever Revoke returns, including null when teardown was not
        // confirmed.
        if (choice == Messages.CloseEndAndClose) { Revoke(); return true; }
        return false;
    }

    /// <summary>
    /// Clears only the session-facing values; Identity, Destination, Acts and LastReplyReason keep
    /// their last values.
    /// </summary>
    public void Reset()
    {
        State = "signed_out";
        Session = null;
        EndReason = null;
        TeardownSeconds = null;
        EstablishedAt = null;
    }

    // Integrity banner: the Control API's read-only verify_journal check.
    public string? JournalIntegrityWarning()
    {
        // Returns null when the check cannot run, when ok is true, or when bad_seq is missing or
        // not an integer. A banner therefore appears only for a reported failure with a numeric
        // sequence.
        JsonObject v;
        try { v = _policyd.VerifyJournal(); }
        catch { return null; }
        if (v["ok"]?.GetValue<bool>() ?? false) return null;
        var badSeq = v["bad_seq"];
        if (badSeq == null) return null;
        long seq;
        try { seq = badSeq.GetValue<long>(); }
        catch { return null; }
        return string.Format(Messages.IntegrityWarningTemplate, seq);
    }

    /// <summary>Session facts shown on the device surface.</summary>
    public List<(string Label, string Value)> SessionFacts()
    {
        // Empty when no session is held. Otherwise rows come in a fixed order, with the
        // end-of-session rows appended only once State is "ended".
        var facts = new List<(string, string)>();
        if (Session is null) return facts;
        if (EstablishedAt is not null)
            facts.Add(("Connected at", DateTimeOffset.FromUnixTimeSeconds(EstablishedAt.Value).LocalDateTime.ToString("HH:mm:ss")));
        facts.Add(("Permission", Session.MandateId ?? ""));
        facts.Add(("Where", string.Join(", ", Session.Destinations)));
        facts.Add(("Device key", "hardware-backed: " + (HardwareBacked ? "yes" : "no")));
        // Non-null here because Session is non-null past the guard above.
        var endUnix = SessionEnd()!.Value;
        var endLocal = DateTimeOffset.FromUnixTimeSeconds(endUnix).LocalDateTime;
        facts.Add(("Session ends", $"{EndClock()} ({endLocal:yyyy-MM-dd})"));
        var ch = Session.ConfigHash ?? "";
        // Hashes longer than 12 characters are cut to their first 12. Shorter or absent hashes are
        // shown whole, followed by the ellipsis.
        facts.Add(("Configuration", "generated — " + (ch.Length > 12 ? ch[..12] : ch) + "…"));
        if (State == "ended")
        {
            facts.Add(("Ended", EndReason ?? "ended"));
            // The teardown row appears only after a confirmed Revoke, since Poll ends sessions
            // without setting TeardownSeconds.
            if (TeardownSeconds is { } t) facts.Add(("Teardown took", $"{t:F2} s (bound: {TeardownBound} s)"));
        }
        return facts;
    }
}

/// <summary>
/// Both transports open one connection per request and exchange exactly one line each way through
/// this helper.
/// </summary>
internal static class JsonLines
{
    /// <summary>
    /// Writes the request as one line, then reads until a newline arrives or the peer closes. Only
    /// the first line is parsed, so an empty reply makes the parse throw.
    /// </summary>
    public static JsonObject RoundTrip(Stream stream, JsonObject request)
    {
        var requestText = request.ToJsonString() + "\n";
        var requestBytes = Encoding.UTF8.GetBytes(requestText);
        stream.Write(requestBytes, 0, requestBytes.Length);
        stream.Flush();
        using var ms = new MemoryStream();
        var buffer = new byte[65536];
        while (true)
        {
            var n = stream.Read(buffer, 0, buffer.Length);
            if (n <= 0) break;
            ms.Write(buffer, 0, n);
            // Searches everything received so far after each read, so a reply split across reads
            // is still found.
            if (Array.IndexOf(ms.ToArray(), (byte)'\n') >= 0) break;
        }
        // Any bytes after the first newline are discarded.
        var text = Encoding.UTF8.GetString(ms.ToArray()).Split('\n')[0];
        return JsonNode.Parse(text)!.AsObject();
    }
}

/// <summary>
/// Unix-domain-socket transport. Used on Mac and Linux; Windows uses the
/// named-pipe transport instead.
/// </summary>
public sealed class UdsTransport : IPolicydTransport
{
    private readonly string _sockPath;

    public UdsTransport(string sockPath) => _sockPath = sockPath;

    /// <summary>
    /// Only checks that the socket path exists, not that anything is listening on it.
    /// </summary>
    public bool EndpointPresent() => File.Exists(_sockPath);

    /// <summary>
    /// A new socket per call. The timeout is converted to milliseconds, so 15 s becomes 15000 for
    /// both send and receive.
    /// </summary>
    public JsonObject Request(JsonObject request, double timeoutSeconds = 15)
    {
        using var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        sock.SendTimeout = (int)(timeoutSeconds * 1000);
        sock.ReceiveTimeout = (int)(timeoutSeconds * 1000);
        sock.Connect(new UnixDomainSocketEndPoint(_sockPath));
        // The stream does not own the socket; the socket's own using declaration disposes it.
        using var stream = new NetworkStream(sock, ownsSocket: false);
        return JsonLines.RoundTrip(stream, request);
    }
}

/// <summary>
/// TCP transport — the same Control API reached over a TCP port.
/// </summary>
public sealed class TcpTransport : IPolicydTransport
{
    private readonly string _host;
    private readonly int _port;

    public TcpTransport(string host, int port)
    {
        _host = host;
        _port = port;
    }

    /// <summary>
    /// Always true, so the not-installed check in Request never trips over TCP, and an absent
    /// service shows up as a connection failure instead.
    /// </summary>
    public bool EndpointPresent() => true;

    public JsonObject Request(JsonObject request, double timeoutSeconds = 15)
    {
        using var client = new TcpClient();
        client.SendTimeout = (int)(timeoutSeconds * 1000);
        client.ReceiveTimeout = (int)(timeoutSeconds * 1000);
        // The host must be an IP address literal, because IPAddress.Parse throws on a host name.
        client.Connect(IPAddress.Parse(_host), _port);
        using var stream = client.GetStream();
        return JsonLines.RoundTrip(stream, request);
    }
}
}
