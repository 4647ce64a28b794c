// Stand-in for the exit's session service: its own list of live sessions, and Kill removes
// from it.
using GalvoTor.Core;

namespace GalvoTor.Examples.VpnMode;

public sealed class ExitSessions : IVpnPolicyd
{
    private readonly List<VpnSessionInfo> _sessions = new();

    public List<VpnSessionInfo> ListSessions() => new(_sessions);

    public void Kill(string? sessionId = null, string? cn = null, string? reasonClass = null)
    {
        var removed = _sessions.RemoveAll(s => (sessionId is not null && s.SessionId == sessionId) || (cn is not null && s.Cn == cn));
        Console.WriteLine($"exit: Kill {sessionId ?? cn} ({reasonClass}), {removed} session(s) ended");
    }
}
