/*
 * Tests the VPN side in two parts: VpnProvenance's text rules and registry lookup, and the order
 * in which VpnModeController.TurnOn uses its helper and entitlement gate. Build writes a config
 * file and a registry holding that config's hash. It pairs them with a RecordingHelper that logs
 * each call, an EmptyExit with no live sessions and a gate that always refuses or is absent. Every
 * TurnOn here therefore ends refused, and the log shows which steps ran.
 */
using GalvoTor.Core;

namespace GalvoTor.Tests;

public class VpnProvenanceTests
{
    /// <summary>
    /// A config that passes validation; the raw string ends with a newline after &lt;/ca&gt;, so
    /// text appended by tests starts on a line of its own.
    /// </summary>
    internal const string Generated = """
        client
        dev tun
        remote exit-1.example.net 1194
        data-ciphers AES-256-GCM:CHACHA20-POLY1305
        tls-version-min 1.2
        management /run/galvotor/management.sock unix
        <ca>
        -----BEGIN CERTIFICATE-----
        -----END CERTIFICATE-----
        </ca>

        """;

    /// <summary>
    /// Each added line yields exactly one problem; the permitted ciphers in reverse order are
    /// refused, and even a comment line mentioning passwords counts as a credential artefact.
    /// </summary>
    [Theory]
    [InlineData("comp-lzo yes", "forbidden directive: comp-lzo")]
    [InlineData("auth-user-pass", "forbidden directive: auth-user-pass")]
    [InlineData("comp-lz4", "compression directive forbidden: comp-lz4")]
    [InlineData("http-proxy proxy.example 8080", "directive outside generated grammar: http-proxy")]
    [InlineData("<extra-certs>\n</extra-certs>", "block not in grammar: extra-certs")]
    [InlineData("<cert>\n</key>", "mismatched block close: </key>")]
    [InlineData("data-ciphers CHACHA20-POLY1305:AES-256-GCM", "data-ciphers outside permitted set: CHACHA20-POLY1305:AES-256-GCM")]
    [InlineData("tls-version-min 1.0", "tls-version-min below floor")]
    [InlineData("management localhost 7505", "management must bind a unix socket only")]
    [InlineData("# passwords live elsewhere", "credential artefact present in config")]
    public void ValidateConfigNamesEachProblem(string addedLine, string problem)
    {
        var (ok, problems) = VpnProvenance.ValidateConfig(Generated + addedLine + "\n");
        Assert.False(ok);
        Assert.Equal(problem, Assert.Single(problems));
    }

    [Fact]
    public void ValidateConfigWantsTheCiphersAndTheFloor()
    {
        // With neither line present, both are reported, ciphers first.
        var (ok, problems) = VpnProvenance.ValidateConfig("client\nremote exit-1.example.net 1194\n");
        Assert.False(ok);
        Assert.Equal(new[] { "missing data-ciphers", "missing tls-version-min" }, problems);
    }

    [Fact]
    public void VerifyConfigPassesOnlyAValidConfigWhoseHashIsRegistered()
    {
        var registry = Path.GetTempFileName();
        // Registry JSON listing the SHA-256 of Generated, as ConfigSha256 computes it.
        File.WriteAllText(registry, $$"""{"configs":[{"sha256":"{{VpnProvenance.ConfigSha256(Generated)}}"}]}""");
        Assert.Equal((true, (string?)null), VpnProvenance.VerifyConfig(Generated, registry));
        // The text is still valid, but the added line changes the hash, which the registry does
        // not hold.
        Assert.Equal((false, "config_not_generated"), VpnProvenance.VerifyConfig(Generated + "verb 3\n", registry));
        // Validation runs before the hash lookup, so this unregistered text reports foreign_config
        // with its problems joined by "; ", and auth-user-pass-verify adds none of its own.
        Assert.Equal((false, "foreign_config: forbidden directive: comp-lzo; forbidden directive: compress; forbidden directive: auth-user-pass"),
            VpnProvenance.VerifyConfig(Generated + "comp-lzo\ncompress\nauth-user-pass\nauth-user-pass-verify\n", registry));
        // A null registry path and a missing registry file both read as not generated.
        Assert.Equal((false, "config_not_generated"), VpnProvenance.VerifyConfig(Generated, null));
        Assert.Equal((false, "config_not_generated"), VpnProvenance.VerifyConfig(Generated, registry + ".missing"));
        File.WriteAllText(registry, "{ not json");
        // Malformed registry JSON gives no hashes rather than an exception.
        Assert.Empty(VpnProvenance.RegistryHashes(registry));
        File.Delete(registry);
    }

    [Fact]
    public void ParseRemoteTakesTheFirstNumericRemoteOnly()
    {
        // The first remote has a non-numeric port and is skipped; the third is ignored once the
        // second matches.
        Assert.Equal(("b.example", (int?)443), VpnModeController.ParseRemote("remote a.example https\nremote b.example 443\nremote c.example 80\n"));
        Assert.Equal(((string?)null, (int?)null), VpnModeController.ParseRemote("client\n"));
    }
}

/// <summary>The caller's helper, recording each call; Arm may throw or refuse.</summary>
internal sealed class RecordingHelper : IVpnHelper
{
    public List<string> Calls { get; } = new();
    /// <summary>
    /// Arm succeeds by default; tests swap this to throw or to refuse.
    /// </summary>
    public Func<HelperReply> OnArm { get; set; } = () => new HelperReply(true);

    public HelperReply Arm(string endpointHost, int endpointPort, IReadOnlyList<(string Host, int Port)> controlEndpoints)
    {
        // Logged before OnArm runs, so an arm that throws or refuses still appears in Calls.
        Calls.Add($"arm {endpointHost}:{endpointPort}");
        return OnArm();
    }

    public HelperReply Apply(string configText, string configSha256) { Calls.Add("apply"); return new HelperReply(true); }
    public HelperStatus Status() => new(true, true, false, false, false, false, "");
    public void Teardown() => Calls.Add("teardown");
    public void Disarm() => Calls.Add("disarm");
}

/// <summary>The caller's exit session list: none live.</summary>
internal sealed class EmptyExit : IVpnPolicyd
{
    public List<VpnSessionInfo> ListSessions() => new();
    public void Kill(string? sessionId = null, string? cn = null, string? reasonClass = null) { }
}

/// <summary>The caller's entitlement: it always refuses, with the state given (or none).</summary>
internal sealed class RefusingGate(string? state) : IVpnEntitlement
{
    public int Requires { get; private set; }
    /// <summary>
    /// The state is passed on as given, null included; with a null state the controller takes the
    /// panel's state instead.
    /// </summary>
    public GateDecision Require() { Requires++; return new(false, state!, "not entitled here"); }
    public GateDecision Check() => new(false, state!, "not entitled here");
    public GatePanel Panel() => new("PANEL_STATE", "Ask for an entitlement.", false);
    public (string Host, int Port)? ControlEndpoint() => null;
}

public class VpnModeControllerTests
{
    /// <summary>
    /// The registry always holds the hash of the config text, or of empty text when no config file
    /// is written; the gate may be null.
    /// </summary>
    private static (VpnModeController Controller, RecordingHelper Helper) Build(string? config, IVpnEntitlement? gate)
    {
        var configPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ovpn");
        if (config is not null) File.WriteAllText(configPath, config);
        var registryPath = configPath + ".json";
        File.WriteAllText(registryPath, $$"""{"configs":[{"sha256":"{{VpnProvenance.ConfigSha256(config ?? "")}}"}]}""");
        var helper = new RecordingHelper();
        return (new VpnModeController(gate!, new EmptyExit(), helper, configPath, registryPath, "fp", "device-cn"), helper);
    }

    [Fact]
    public void TurnOnArmsTheKillSwitchBeforeTheGateThenTearsDownAndDisarms()
    {
        var gate = new RefusingGate("VPN_NOT_ENTITLED");
        var (controller, helper) = Build(VpnProvenanceTests.Generated, gate);
        // Arm comes first, then the gate is asked once, and its refusal brings teardown and then
        // disarm; the refusal pairs the gate's state and detail with the panel's text.
        var (ok, why) = controller.TurnOn();
        Assert.False(ok);
        Assert.Equal(new[] { "arm exit-1.example.net:1194", "teardown", "disarm" }, helper.Calls);
        Assert.Equal(1, gate.Requires);
        Assert.Equal(("VPN_NOT_ENTITLED", "not entitled here", "Ask for an entitlement."), why);
        Assert.Equal(why, controller.Refusal);
        Assert.Equal("refused", controller.State);

        // After a refusal, Poll changes nothing, TurnOff disarms and ends no session, and the
        // window may close.
        Assert.Equal("refused", controller.Poll());
        // TurnOff after a refusal returns null, appends one more disarm and moves the state to
        // off.
        Assert.Null(controller.TurnOff());
        Assert.Equal("disarm", helper.Calls[^1]);
        Assert.Equal("off", controller.State);
        // When off there is nothing to guard: close goes straight through, and even Cancel reports
        // that the window may close.
        Assert.Equal("close", controller.WindowCloseRequest());
        Assert.True(controller.HandleCloseChoice(VpnModeController.CloseCancel));
    }

    [Fact]
    public void AGateRefusalWithoutAStateCarriesThePanels()
    {
        var (controller, _) = Build(VpnProvenanceTests.Generated, new RefusingGate(null));
        Assert.Equal(("PANEL_STATE", "not entitled here", "Ask for an entitlement."), controller.TurnOn().Why);
    }

    [Fact]
    public void NoEntitlementIsRefusedAfterTeardownAndDisarm()
    {
        // With no gate at all, the refusal still follows arm, teardown and disarm.
        var (controller, helper) = Build(VpnProvenanceTests.Generated, null);
        var why = controller.TurnOn().Why!.Value;
        Assert.Equal("VPN_NOT_ENTITLED", why.State);
        Assert.Equal(new[] { "arm exit-1.example.net:1194", "teardown", "disarm" }, helper.Calls);
    }

    [Fact]
    public void RefusalsBeforeTheGateArmNothingOrDisarmAtOnce()
    {
        var gate = new RefusingGate("VPN_NOT_ENTITLED");
        // One gate is shared by five controllers, each stopping before the gate is asked, so
        // Requires stays 0 at the end.
        var (noFile, noFileHelper) = Build(null, gate);
        Assert.StartsWith("no generated config on this device", noFile.TurnOn().Why!.Value.Detail);
        Assert.Empty(noFileHelper.Calls);

        var (foreign, foreignHelper) = Build(VpnProvenanceTests.Generated + "comp-lzo\n", gate);
        // The detail is the VerifyConfig reason behind a fixed prefix.
        Assert.Equal("configuration refused: foreign_config: forbidden directive: comp-lzo", foreign.TurnOn().Why!.Value.Detail);
        Assert.Empty(foreignHelper.Calls);

        // Without the remote line the text is still valid and registered, but ParseRemote finds no
        // endpoint.
        var (noRemote, noRemoteHelper) = Build(VpnProvenanceTests.Generated.Replace("remote exit-1.example.net 1194\n", ""), gate);
        Assert.Equal("generated config carries no remote endpoint", noRemote.TurnOn().Why!.Value.Detail);
        Assert.Empty(noRemoteHelper.Calls);

        var (throwing, throwingHelper) = Build(VpnProvenanceTests.Generated, gate);
        throwingHelper.OnArm = () => throw new InvalidOperationException("no helper");
        // The message of an exception from Arm is carried into the detail.
        Assert.Equal("kill switch could not arm: no helper", throwing.TurnOn().Why!.Value.Detail);

        var (refusing, refusingHelper) = Build(VpnProvenanceTests.Generated, gate);
        refusingHelper.OnArm = () => new HelperReply(false, "busy");
        // A refusing Arm gets a fixed detail; its own reason, busy, is not shown.
        Assert.Equal("kill switch refused to arm", refusing.TurnOn().Why!.Value.Detail);
        Assert.Equal(0, gate.Requires);
    }
}
