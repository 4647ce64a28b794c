/*
 * Checks the input rules of SessionController.Request using a controller aimed at a fresh,
 * never-created socket path, so a request that passes every rule fails only at the service step.
 */
using GalvoTor.Core;

namespace GalvoTor.Tests;

public class RequestChecksTests
{
    private static SessionController Unreachable() =>
        new(new PolicydClient(new UdsTransport(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sock"))));

    [Fact]
    public void EveryMissingFieldIsReportedInOneMessage()
    {
        // Empty and whitespace-only values both count as missing.
        var (ok, message) = Unreachable().Request("", "", " ");
        Assert.False(ok);
        Assert.Equal("Enter your name. Enter your password. Enter where this session should reach.", message);
    }

    [Fact]
    public void NameOverSixtyFourCharactersIsRefusedBeforeSignIn()
    {
        var controller = Unreachable();
        Assert.Equal((false, "Names are limited to 64 characters."), controller.Request(new string('a', 65), "pw", "db-1"));
        // 64 characters pass the length check and reach the next one.
        Assert.Equal((false, Messages.ServiceNotInstalled), controller.Request(new string('a', 64), "pw", "db-1"));
        // The refusals leave the state at signed_out.
        Assert.Equal("signed_out", controller.State);
    }
}
