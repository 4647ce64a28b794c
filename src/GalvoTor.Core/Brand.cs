/*
 * Holds the product's fixed display text and colour palette as compile-time string constants, so
 * every screen reads the same identity strings and colours from one place.
 */
namespace GalvoTor.Core;

/// <summary>
/// Identity, palette, and fixed constants — fixed across every screen of the client.
/// </summary>
public static class Brand
{
    public const string ProductName = "PelraNor Melrador";
    public const string ProductShort = "Melrador";
    /// <summary>
    /// SplashVersionLine repeats this version inside its own literal, so changing the version means
    /// editing both constants together.
    /// </summary>
    public const string ProductVersion = "0.1.7";
    public const string ProductDescriptor = "Mandate-bound remote access";
    public const string ClaimLine = "No permission, no route.";
    public const string SplashVersionLine = "Version 0.1.7";
    public const string SplashTagline = "Provenance. Governance. Proof.";
    public const string ProprietaryLine =
        "© PelraNor Technologies LLC — Proprietary · Company Intellectual Property";

    // Palette.
    public const string Bg = "#0d1b2a";
    /// <summary>
    /// Each palette entry is a six-digit "#rrggbb" hex colour kept as text.
    /// </summary>
    public const string Bg2 = "#080c14";
    public const string Cyan = "#0ff6f7";
    public const string Blue = "#00d4ff";
    public const string Purple = "#7b2cbf";
    public const string Text = "#fefefe";
    public const string Muted = "#a0aec0";
    public const string Warn = "#ffb454";
    public const string Danger = "#ff8a7a";
    public const string Panel = "#12283d";
    public const string Field = "#0a1622";
}
