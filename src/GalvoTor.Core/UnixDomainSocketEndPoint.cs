#if NETFRAMEWORK
using System.Text;

namespace System.Net.Sockets;

/// <summary>
/// The Unix socket endpoint that .NET Framework lacks: UdsTransport connects with it on net48,
/// and Mono connects a Unix socket from its SocketAddress (the Unix family, then the path's bytes).
/// </summary>
public sealed class UnixDomainSocketEndPoint : EndPoint
{
    private readonly string _path;

    public UnixDomainSocketEndPoint(string path) => _path = path;

    public override AddressFamily AddressFamily => AddressFamily.Unix;

    public override SocketAddress Serialize()
    {
        var bytes = Encoding.UTF8.GetBytes(_path);
        // Two bytes of family, the path, then its terminating zero.
        var address = new SocketAddress(AddressFamily.Unix, 2 + bytes.Length + 1);
        for (var i = 0; i < bytes.Length; i++) address[2 + i] = bytes[i];
        return address;
    }
}
#endif
