namespace GalvoTor.Core
{

/// <summary>
/// A gate's decision: whether it allows, its state, and the detail behind it.
/// </summary>
public sealed record GateDecision(bool Allowed, string State, string Detail);

/// <summary>The tray surface's evaluation of <see cref="GateDecision"/>.</summary>
public sealed record GatePanel(string State, string Remedy, bool CanToggleOn);
}
