using System.Text.Json.Nodes;

namespace GalvoTor.Core;

/// <summary>
/// The transport seam to the exit's policy service: JSON requests and replies.
/// </summary>
public interface IPolicydTransport
{
    /// <summary>
    /// The timeout is given in seconds and defaults to 15.
    /// </summary>
    JsonObject Request(JsonObject request, double timeoutSeconds = 15.0);
    /// <summary>True when the endpoint is present.</summary>
    bool EndpointPresent();
}

/// <summary>
/// The entitlement gate the VPN mode consults before and while connected.
/// </summary>
public interface IVpnEntitlement
{
    /// <summary>
    /// Require is the gate run before connecting; Check is the re-check that Poll runs while
    /// connected.
    /// </summary>
    GateDecision Require();
    GateDecision Check();
    /// <summary>
    /// The panel supplies the remedy text, and the state when none is given, for refusals.
    /// </summary>
    GatePanel Panel();
    (string Host, int Port)? ControlEndpoint();
}

/// <summary>
/// The transport seam to the local VPN helper: kill switch, tunnel start, status and teardown.
/// </summary>
public interface IVpnHelper
{
    HelperReply Arm(string endpointHost, int endpointPort,
        IReadOnlyList<(string Host, int Port)> controlEndpoints);
    HelperReply Apply(string configText, string configSha256);
    HelperStatus Status();
    /// <summary>
    /// Teardown withdraws the tunnel only; Disarm removes the kill switch separately.
    /// </summary>
    void Teardown();
    void Disarm();
}

/// <summary>
/// The exit's session operations: list the live sessions and end one.
/// </summary>
public interface IVpnPolicyd
{
    List<VpnSessionInfo> ListSessions();
    /// <summary>
    /// Each call names a session either by its id or by its certificate name.
    /// </summary>
    void Kill(string? sessionId = null, string? cn = null, string? reasonClass = null);
}
