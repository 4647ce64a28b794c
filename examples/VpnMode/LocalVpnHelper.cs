// Stand-in for the local VPN helper, the privileged device part that holds the kill switch and
// runs the tunnel. It keeps its armed and tunnel state and prints each call it gets.
using GalvoTor.Core;

namespace GalvoTor.Examples.VpnMode;

public sealed class LocalVpnHelper : IVpnHelper
{
    private bool _armed;
    private bool _tunnelUp;
    private bool _everApplied;
    private string _endpoint = "";

    public HelperReply Arm(string endpointHost, int endpointPort, IReadOnlyList<(string Host, int Port)> controlEndpoints)
    {
        _armed = true;
        _endpoint = $"{endpointHost}:{endpointPort}";
        Console.WriteLine($"helper: Arm kill switch, allowing {_endpoint}"
            + string.Concat(controlEndpoints.Select(c => $" and {c.Host}:{c.Port}")));
        return new HelperReply(true);
    }

    public HelperReply Apply(string configText, string configSha256)
    {
        _tunnelUp = _everApplied = true;
        Console.WriteLine($"helper: Apply config {configSha256}");
        return new HelperReply(true);
    }

    public HelperStatus Status() =>
        new(true, _armed, _tunnelUp, _everApplied, _tunnelUp, _armed && !_tunnelUp, _endpoint);

    public void Teardown()
    {
        _tunnelUp = false;
        Console.WriteLine("helper: Teardown tunnel");
    }

    public void Disarm()
    {
        _armed = false;
        Console.WriteLine("helper: Disarm kill switch");
    }
}
