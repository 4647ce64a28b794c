// Stand-in for the VPN entitlement, a licence check: this device holds none, so the gate always
// refuses and names no control endpoint.
using GalvoTor.Core;

namespace GalvoTor.Examples.VpnMode;

public sealed class RefusingEntitlement : IVpnEntitlement
{
    private static readonly GateDecision Refused =
        new(false, "VPN_NOT_ENTITLED", "this device holds no VPN entitlement");

    public GateDecision Require() => Refused;

    public GateDecision Check() => Refused;

    public GatePanel Panel() =>
        new("VPN_NOT_ENTITLED", "Ask your administrator to entitle this device for VPN mode.", false);

    public (string Host, int Port)? ControlEndpoint() => null;
}
