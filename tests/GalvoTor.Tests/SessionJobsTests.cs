/*
 * Runs SessionController against a real PolicyService that PolicydHarness starts for each test,
 * writing a temporary data file of four users, a device key and a journal path, then listening on
 * a Unix socket in the same directory. Tests drive the controller through Request, then Approve,
 * then Poll, Revoke or the close guard. They check its State against what a second client sees
 * through ListSessions and Kill. ListFailingTransport breaks only session lists, to show Approve
 * ending a session it cannot confirm.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using GalvoTor.Core;
using GalvoTor.Policyd;

namespace GalvoTor.Tests;

/// <summary>The policy service stand-in on a temporary socket, with its own data and journal.</summary>
public sealed class PolicydHarness : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galvotor-").FullName;

    /// <summary>
    /// The default certificate lifetime, 28800 s, outlasts every mandate's session_seconds below,
    /// so the session expiry decides the end; a value under 3600 lets the certificate decide it
    /// instead.
    /// </summary>
    public PolicydHarness(long certLifetimeSeconds = 28800)
    {
        KeyPath = Path.Combine(_dir, "device.key");
        File.WriteAllText(KeyPath, "test device key");
        // Same form that SessionController.DeviceFingerprint is checked for further down:
        // lowercase hex SHA-256 of the key file bytes. A controller given KeyPath therefore
        // matches carol's enrolled device, while one without a key is refused as not enrolled.
        var fingerprint = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(KeyPath))).ToLowerInvariant();
        DataPath = Path.Combine(_dir, "policyd.json");
        // Four users, one per case: alice may reach db-1 and db-2 for an hour, bob is disabled,
        // carol is bound to the fingerprint above, and dave's one-second session lets a test see
        // expiry.
        File.WriteAllText(DataPath, $$"""
        {"cert_lifetime_seconds": {{certLifetimeSeconds}}, "users": [
          {"identity": "alice", "password": "a-pw", "mandates": [{"id": "m-db", "destinations": ["db-1", "db-2"], "session_seconds": 3600}]},
          {"identity": "bob", "password": "b-pw", "disabled": true, "mandates": [{"id": "m-db", "destinations": ["db-1"], "session_seconds": 3600}]},
          {"identity": "carol", "password": "c-pw", "device_fingerprint": "{{fingerprint}}", "mandates": [{"id": "m-web-deploy-with-a-long-name", "destinations": ["web-1"], "session_seconds": 3600}]},
          {"identity": "dave", "password": "d-pw", "mandates": [{"id": "m-short", "destinations": ["jump"], "session_seconds": 1}]}
        ]}
        """);
        JournalPath = Path.Combine(_dir, "journal.jsonl");
        Service = new PolicyService(DataPath, JournalPath);
        SocketPath = Service.ListenUnix(Path.Combine(_dir, "policyd.sock"));
    }

    public string KeyPath { get; }
    public string DataPath { get; }
    public string JournalPath { get; }
    public string SocketPath { get; }
    public PolicyService Service { get; }

    public PolicydClient Client() => new(new UdsTransport(SocketPath));

    /// <summary>A controller joined as Program.MainCore joins it.</summary>
    public SessionController Controller(string? keyPath = null, bool hardwareBacked = false) =>
        new(Client(), keyPath, hardwareBacked);

    /// <summary>
    /// Runs Request then Approve and asserts that both succeed, so the controller returned is
    /// connected; each call opens one more session on the service.
    /// </summary>
    public SessionController Connected(string name = "alice", string password = "a-pw", string destination = "db-1")
    {
        var controller = Controller();
        Assert.Equal((true, (string?)null), controller.Request(name, password, destination));
        Assert.Equal((true, (string?)null), controller.Approve());
        return controller;
    }

    public void Dispose()
    {
        Service.Dispose();
        Directory.Delete(_dir, true);
    }
}

/// <summary>The stand-in's socket, with every session list failing.</summary>
internal sealed class ListFailingTransport(string socketPath) : IPolicydTransport
{
    private readonly UdsTransport _inner = new(socketPath);

    /// <summary>
    /// Only requests whose type is list throw; sign-in and session creation pass through to the
    /// real socket, so Approve gets far enough to create a session it then cannot see.
    /// </summary>
    public JsonObject Request(JsonObject request, double timeoutSeconds = 15.0) =>
        request["type"]?.GetValue<string>() == "list"
            ? throw new IOException("list failed")
            : _inner.Request(request, timeoutSeconds);

    public bool EndpointPresent() => _inner.EndpointPresent();
}

public class SessionJobsTests
{
    [Fact]
    public void RequestWithACoveringPermissionMovesToReview()
    {
        using var policyd = new PolicydHarness();
        var controller = policyd.Controller();
        Assert.Equal((true, (string?)null), controller.Request("alice", "a-pw", "db-2"));
        Assert.Equal("review", controller.State);
        Assert.Equal(("alice", "db-2"), (controller.Identity, controller.Destination));
    }

    [Fact]
    public void EachRefusalShowsItsMessage()
    {
        using var policyd = new PolicydHarness();
        var controller = policyd.Controller();
        // A wrong password and an unknown name get the same message, so the reply does not tell
        // which one failed.
        Assert.Equal(Messages.Login["bad_password"], controller.Request("alice", "wrong", "db-1").Message);
        Assert.Equal(Messages.Login["bad_password"], controller.Request("nobody", "a-pw", "db-1").Message);
        Assert.Equal(Messages.Login["disabled"], controller.Request("bob", "b-pw", "db-1").Message);
        Assert.Equal(Messages.Login["device_not_enrolled"], controller.Request("carol", "c-pw", "web-1").Message);
        // alice has no mandate for web-1; the user sees the general refusal, while the service's
        // reason is kept in LastReplyReason.
        Assert.Equal(Messages.EstablishRefusal, controller.Request("alice", "a-pw", "web-1").Message);
        Assert.Equal("no_mandate_covers_request", controller.LastReplyReason);
        Assert.Equal("signed_out", controller.State);
    }

    [Fact]
    public void ServiceNotAnsweringGivesTheUnavailableMessage()
    {
        using var policyd = new PolicydHarness();
        // The socket file stays behind a service that has stopped.
        policyd.Service.Dispose();
        // An empty file now sits at the socket path with nothing answering, which reads as
        // unavailable; the never-created path in RequestChecksTests reads as not installed
        // instead.
        File.WriteAllText(policyd.SocketPath, "");
        Assert.Equal((false, Messages.ServiceUnavailable), policyd.Controller().Request("alice", "a-pw", "db-1"));
    }

    [Fact]
    public void ApproveConnectsUntilTheEarlierOfExpiryAndCertificate()
    {
        using (var policyd = new PolicydHarness(certLifetimeSeconds: 28800))
        {
            var controller = policyd.Connected();
            Assert.Equal("connected", controller.State);
            Assert.Equal(2, controller.Acts);
            Assert.Equal(controller.Session!.ExpiresAt, controller.SessionEnd());
            // The mandate gives 3600 s; the ten-second lower margin absorbs time spent between
            // Approve and this read.
            Assert.InRange(controller.RemainingSeconds()!.Value, 3590, 3600);
        }
        // A 600-second certificate ends before the 3600-second session, so SessionEnd returns
        // CertNotAfter, the earlier of about now+600 and now+3600.
        using (var policyd = new PolicydHarness(certLifetimeSeconds: 600))
        {
            var controller = policyd.Connected();
            Assert.Equal(controller.Session!.CertNotAfter, controller.SessionEnd());
            Assert.True(controller.Session.CertNotAfter < controller.Session.ExpiresAt);
        }
    }

    [Fact]
    public void ApproveWithoutAReviewIsRefused()
    {
        using var policyd = new PolicydHarness();
        Assert.Equal((false, "There is no request to approve."), policyd.Controller().Approve());
    }

    [Fact]
    public void ApproveThatCannotSeeItsSessionKillsIt()
    {
        using var policyd = new PolicydHarness();
        var controller = new SessionController(new PolicydClient(new ListFailingTransport(policyd.SocketPath)));
        Assert.Equal((true, (string?)null), controller.Request("alice", "a-pw", "db-1"));
        Assert.Equal((false, Messages.ServiceUnavailable), controller.Approve());
        Assert.Equal("signed_out", controller.State);
        // The normal client sees no session left: Approve ended the one it created rather than
        // leave it running unseen.
        Assert.Empty(policyd.Client().ListSessions());
    }

    [Fact]
    public void PollSeesASessionKilledElsewhereOrExpiredEnd()
    {
        using var policyd = new PolicydHarness();
        var killed = policyd.Connected();
        Assert.Equal("connected", killed.Poll());
        // Killed from a second client by session id; the controller learns of it on its next Poll.
        policyd.Client().Kill(killed.Session!.SessionId);
        Assert.Equal("ended", killed.Poll());
        Assert.Equal("ended", killed.EndReason);

        var expiring = policyd.Connected("dave", "d-pw", "jump");
        // dave's session lasts one second, so after 1.1 s of sleep Poll is past the expiry.
        Thread.Sleep(1100);
        Assert.Equal("ended", expiring.Poll());
    }

    [Fact]
    public void RevokeConfirmsTheTeardownAndRecordsIt()
    {
        using var policyd = new PolicydHarness();
        var controller = policyd.Connected();
        // Revoke returns the seconds the teardown took, or null when it cannot confirm one, as the
        // silent-service test below shows.
        var seconds = controller.Revoke();
        Assert.NotNull(seconds);
        Assert.InRange(seconds!.Value, 0, 60);
        Assert.Equal(("ended", "revocation"), (controller.State, controller.EndReason));
        Assert.Empty(policyd.Client().ListSessions());
        var facts = controller.SessionFacts();
        Assert.Contains(("Ended", "revocation"), facts);
        // The duration is shown with two decimals, e.g. 0.0312 becomes "0.03 s (bound: 60 s)".
        Assert.Contains(("Teardown took", $"{seconds:F2} s (bound: 60 s)"), facts);
    }

    [Fact]
    public void RevokeAgainstASilentServiceStaysConnected()
    {
        using var policyd = new PolicydHarness();
        var controller = policyd.Connected();
        policyd.Service.Dispose();
        // With the service stopped, Revoke cannot confirm teardown, so it returns null and the
        // state is not moved to ended.
        Assert.Null(controller.Revoke());
        Assert.Equal("connected", controller.State);
    }

    [Fact]
    public void CloseGuardCancelKeepsTheSessionAndEndAndCloseRevokes()
    {
        using var policyd = new PolicydHarness();
        var controller = policyd.Connected();
        // While connected, closing the window asks first. Cancel returns false and keeps the
        // session. End and close returns true with the session ended, and afterwards a close needs
        // no prompt.
        Assert.Equal("prompt", controller.WindowCloseRequest());
        Assert.False(controller.HandleCloseChoice(Messages.CloseCancel));
        Assert.Equal("connected", controller.State);
        Assert.True(controller.HandleCloseChoice(Messages.CloseEndAndClose));
        Assert.Equal("ended", controller.State);
        Assert.Empty(policyd.Client().ListSessions());
        Assert.Equal("close", controller.WindowCloseRequest());
    }

    [Fact]
    public void SessionFactsCarryTheDeviceKeyAndTheConfiguration()
    {
        using var policyd = new PolicydHarness();
        // The key file that carol's fingerprint came from, with hardwareBacked set, which the
        // Device key fact echoes as yes.
        var controller = policyd.Controller(policyd.KeyPath, hardwareBacked: true);
        Assert.Equal((true, (string?)null), controller.Request("carol", "c-pw", "web-1"));
        Assert.Equal((true, (string?)null), controller.Approve());
        var facts = controller.SessionFacts().ToDictionary(f => f.Label, f => f.Value);
        Assert.Equal(new[] { "Connected at", "Permission", "Where", "Device key", "Session ends", "Configuration" }, facts.Keys);
        Assert.Equal("m-web-deploy-with-a-long-name", facts["Permission"]);
        Assert.Equal("web-1", facts["Where"]);
        Assert.Equal("hardware-backed: yes", facts["Device key"]);
        // The configuration fact shows only the first 12 characters of ConfigHash, followed by an
        // ellipsis.
        Assert.Equal("generated — " + controller.Session!.ConfigHash![..12] + "…", facts["Configuration"]);
        Assert.StartsWith(controller.EndClock() + " (", facts["Session ends"]);
    }

    [Fact]
    public void AnEditedJournalRecordRaisesTheIntegrityWarning()
    {
        using var policyd = new PolicydHarness();
        var controller = policyd.Connected();
        // A second session adds records after the first, so the journal has a second line to edit.
        policyd.Connected();
        Assert.Null(controller.JournalIntegrityWarning());
        var lines = File.ReadAllLines(policyd.JournalPath);
        // Replacing the identity in the second record breaks the integrity check, and the warning
        // is expected with 2 filled into IntegrityWarningTemplate.
        lines[1] = lines[1].Replace("alice", "mallory");
        File.WriteAllLines(policyd.JournalPath, lines);
        Assert.Equal(string.Format(Messages.IntegrityWarningTemplate, 2), controller.JournalIntegrityWarning());
    }

    [Fact]
    public void TcpTransportReachesTheSameService()
    {
        using var policyd = new PolicydHarness();
        // Port 0 lets the OS pick a free port; ListenTcp returns the one it bound.
        var port = policyd.Service.ListenTcp("127.0.0.1", 0);
        var controller = new SessionController(new PolicydClient(new TcpTransport("127.0.0.1", port)));
        Assert.Equal((true, (string?)null), controller.Request("alice", "a-pw", "db-1"));
        Assert.Equal((true, (string?)null), controller.Approve());
        // The session made over TCP is the single one listed over the Unix socket, so both
        // listeners serve one service.
        Assert.Equal(controller.Session!.SessionId, Assert.Single(policyd.Client().ListSessions()).SessionId);
    }
}

public class SessionRulesTests
{
    [Fact]
    public void DayLabelComparesLocalCalendarDates()
    {
        // From 23:50 local time, +5 min is 23:55 the same day (today), +20 min is 00:10 the next
        // day (tomorrow), and +25 h is 00:50 two days on, shown as a yyyy-MM-dd date.
        var evening = new DateTimeOffset(new DateTime(2026, 3, 10, 23, 50, 0, DateTimeKind.Local)).ToUnixTimeSeconds();
        Assert.Equal("today", SessionController.DayLabel(evening + 5 * 60, evening));
        Assert.Equal("tomorrow", SessionController.DayLabel(evening + 20 * 60, evening));
        Assert.Equal("2026-03-12", SessionController.DayLabel(evening + 25 * 3600, evening));
    }

    [Fact]
    public void WarningIsDueOnlyInTheLastFiveMinutes()
    {
        using var policyd = new PolicydHarness();
        var controller = policyd.Connected();
        var end = controller.SessionEnd()!.Value;
        // Due with 300 s left, but not with 301 s left or at the end itself.
        Assert.True(controller.WarningDue(end - 300));
        Assert.False(controller.WarningDue(end - 301));
        Assert.False(controller.WarningDue(end));
        // Past the end, the remaining time is clamped to 0 rather than going negative.
        Assert.Equal(0, controller.RemainingSeconds(end + 10));
    }

    [Fact]
    public void DeviceFingerprintIsTheLowercaseSha256OfTheKeyFile()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "abc");
        // A file holding abc, checked against its lowercase hex SHA-256, the same form the harness
        // computes for carol's key.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", SessionController.DeviceFingerprint(path));
        File.Delete(path);
    }
}
