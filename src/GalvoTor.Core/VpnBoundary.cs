/*
 * Checks that OpenVPN-style config text stays inside a fixed directive grammar and that its
 * SHA-256 hash appears in a JSON registry, and defines the session and helper records used around
 * the VPN boundary. VerifyConfig runs ValidateConfig first, then hashes the exact text with
 * ConfigSha256 and looks the hash up in the set that RegistryHashes reads. Both checks must pass.
 * A missing path, a missing file or malformed JSON gives an empty registry, so no config can
 * match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalvoTor.Core;

public sealed class VpnSession
{
    public required string SessionId { get; init; }
    public string? TunnelIp { get; init; }
    public string? CertFingerprint { get; init; }
    public long? NotAfter { get; init; }
    public required string Exit { get; init; }
}

public static class VpnProvenance
{
    /// <summary>
    /// The data-ciphers value must equal this string exactly, order included. For example,
    /// "CHACHA20-POLY1305:AES-256-GCM" is rejected.
    /// </summary>
    public const string DataCiphers = "AES-256-GCM:CHACHA20-POLY1305";
    static readonly HashSet<string> AllowedDirectives = new()
    {
        "port", "proto", "dev", "dev-type", "topology", "server", "ifconfig-pool",
        "ca", "cert", "key", "dh", "tls-crypt-v2", "data-ciphers", "tls-version-min",
        "tls-cipher", "auth", "cipher", "persist-key", "persist-tun", "keepalive",
        "explicit-exit-notify", "remote", "client", "nobind", "remote-cert-tls",
        "verify-x509-name", "management", "status", "log-append", "verb", "mute",
        "user", "group", "daemon", "server-poll-timeout", "connect-retry-max",
        "resolv-retry", "push", "route", "dhcp-option", "redirect-gateway",
        "client-config-dir", "ccd-exclusive", "duplicate-cn", "max-clients",
        "script-security", "plugin", "auth-gen-token", "reneg-sec", "inactive",
        "ping", "ping-exit", "hand-window", "tran-window", "tls-timeout",
        "key-direction",
    };
    /// <summary>
    /// Only these tags may open an inline block. Lines inside a block are skipped without any
    /// directive checks.
    /// </summary>
    static readonly HashSet<string> AllowedBlocks = new() { "ca", "cert", "key", "tls-crypt-v2", "dh" };
    /// <summary>
    /// These are checked before the allowlist, so they get a more specific message than "outside
    /// generated grammar".
    /// </summary>
    static readonly HashSet<string> ForbiddenDirectives = new()
    {
        "comp-lzo", "compress", "comp-noadapt", "data-ciphers-fallback",
        "auth-user-pass", "auth-user-pass-verify", "management-query-passwords",
        "client-cert-not-required", "username-as-common-name",
    };

    public static string ConfigSha256(string text)
    {
        // The hash covers the exact UTF-8 bytes. Changing whitespace or line endings alters the
        // hash and fails the registry lookup, even when validation passes.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Collects every problem in a single pass instead of stopping at the first one. The result is
    /// ok only when the list is empty. Because lines are split on '\n', a trailing '\r' is removed
    /// by Trim.
    /// </summary>
    public static (bool ok, List<string> problems) ValidateConfig(string text)
    {
        var problems = new List<string>();
        string? openBlock = null;
        bool sawCiphers = false, sawFloor = false;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';'))
            {
                continue;
            }
            if (line.StartsWith('<') && line.EndsWith('>'))
            {
                // Strips angle brackets and slashes from both ends, then takes the first token.
                // For example, "</ca>" becomes "ca" and "<tls-crypt-v2>" becomes "tls-crypt-v2".
                string tag = (line.Trim("<>/".ToCharArray()).Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault() ?? "");
                if (line.StartsWith("</"))
                {
                    // A close tag with no open block is compared against null, so it is reported
                    // as mismatched.
                    if (tag != openBlock)
                    {
                        problems.Add("mismatched block close: " + line);
                    }
                    openBlock = null;
                    continue;
                }
                if (!AllowedBlocks.Contains(tag))
                {
                    problems.Add("block not in grammar: " + tag);
                }
                // A disallowed tag still becomes the open block, so its contents are skipped
                // rather than reported line by line. Opening a block while another is open
                // replaces it.
                openBlock = tag;
                continue;
            }
            if (openBlock is not null)
            {
                continue; // inline PEM/cert material
            }
            string[] parts = line.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
            string directive = parts[0];
            if (ForbiddenDirectives.Contains(directive))
            {
                problems.Add("forbidden directive: " + directive);
                continue;
            }
            // Catches any comp-prefixed directive that is not in the forbidden list, such as
            // "comp-foo".
            if (directive.StartsWith("comp") || directive == "compress")
            {
                problems.Add("compression directive forbidden: " + directive);
                continue;
            }
            if (!AllowedDirectives.Contains(directive))
            {
                problems.Add("directive outside generated grammar: " + directive);
                continue;
            }
            if (directive == "data-ciphers")
            {
                sawCiphers = true;
                // Takes everything after the first space or tab, trimmed. For example,
                // "data-ciphers  AES-256-GCM:CHACHA20-POLY1305" yields the exact permitted string.
                string value = parts.Length > 1 ? line[(line.IndexOfAny(['\t', ' ']) + 1)..].Trim() : "";
                if (value != DataCiphers)
                {
                    problems.Add("data-ciphers outside permitted set: " + value);
                }
            }
            if (directive == "tls-version-min")
            {
                sawFloor = true;
                // Only the last token is checked, so "tls-version-min 1.2 or-highest" is reported
                // because its last token is "or-highest".
                if (parts[^1] != "1.2" && parts[^1] != "1.3")
                {
                    problems.Add("tls-version-min below floor");
                }
            }
            // "unix" must appear as its own whitespace-separated token somewhere on the line.
            if (directive == "management" && !parts.Contains("unix"))
            {
                problems.Add("management must bind a unix socket only");
            }
        }
        if (openBlock is not null)
        {
            problems.Add("unclosed block: " + openBlock);
        }
        if (!sawCiphers)
        {
            problems.Add("missing data-ciphers");
        }
        if (!sawFloor)
        {
            problems.Add("missing tls-version-min");
        }
        // A case-insensitive substring check over the whole text, comments and inline blocks
        // included. A comment containing "Password" fails.
        if (text.ToLowerInvariant().Contains("passw"))
        {
            problems.Add("credential artefact present in config");
        }
        return (problems.Count == 0, problems);
    }

    /// <summary>
    /// Entries are added as stored, with no case change. Uppercase hex will not match the lowercase
    /// output of ConfigSha256.
    /// </summary>
    public static HashSet<string> RegistryHashes(string? path)
    {
        var result = new HashSet<string>();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return result; // fail closed: no registry => nothing passes
        }
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("configs", out JsonElement configs))
            {
                foreach (JsonElement entry in configs.EnumerateArray())
                {
                    if (entry.TryGetProperty("sha256", out JsonElement sha) && sha.GetString() is { } s)
                    {
                        result.Add(s);
                    }
                }
            }
        }
        catch (JsonException)
        {
            // empty set ⇒ fail closed
        }
        return result;
    }

    public static (bool ok, string? error) VerifyConfig(string configText, string? registryPath)
    {
        var (ok, problems) = ValidateConfig(configText);
        if (!ok)
        {
            // Only the first three problems go into the error message.
            return (false, "foreign_config: " + string.Join("; ", problems.Take(3)));
        }
        // The registry file is reread on every call, so edits to it take effect on the next
        // verification.
        if (!RegistryHashes(registryPath).Contains(ConfigSha256(configText)))
        {
            return (false, "config_not_generated");
        }
        return (true, null);
    }
}

public sealed record VpnSessionInfo(
    string SessionId,
    string? Cn,
    string? TunnelIp,
    string? CertFingerprint,
    long? NotAfter);

public sealed record HelperReply(bool Ok, string? Error = null);
public sealed record HelperStatus(
    bool Ok, bool Armed, bool OpenvpnAlive, bool EverApplied,
    bool TunnelUp, bool Blocked, string Endpoint);
