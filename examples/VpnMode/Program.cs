// The caller's part of GalvoTor.Core's VPN mode: judge a config against the registry, then turn
// the mode on and off through a VpnModeController.
//
//   dotnet run --project examples/VpnMode -- CONFIG REGISTRY
using GalvoTor.Core;
using GalvoTor.Examples.VpnMode;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: VpnMode CONFIG REGISTRY");
    return 2;
}
var (configPath, registryPath) = (args[0], args[1]);

var (verified, error) = VpnProvenance.VerifyConfig(File.ReadAllText(configPath), registryPath);
Console.WriteLine(verified ? "config: verified" : "config: refused, " + error);

var controller = new VpnModeController(new RefusingEntitlement(), new ExitSessions(), new LocalVpnHelper(),
    configPath, registryPath, certFingerprint: "device-certificate-fingerprint", cn: "galvotor-device");
var (ok, _) = controller.TurnOn();
Console.WriteLine($"TurnOn: {(ok ? "on" : "refused")}");
Console.WriteLine($"State: {controller.State}");
if (controller.Refusal is { } refusal)
    Console.WriteLine($"Refusal: {refusal.State}: {refusal.Detail}. Remedy: {refusal.Remedy}");
Console.WriteLine($"Poll: {controller.Poll()}");
var seconds = controller.TurnOff();
Console.WriteLine($"TurnOff: {(seconds is null ? "no session to end" : $"{seconds:F3} s")}, State: {controller.State}");
return 0;
