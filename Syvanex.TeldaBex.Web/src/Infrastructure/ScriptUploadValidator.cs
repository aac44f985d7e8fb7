/*
 * Screens an uploaded script's name and text before signing and returns (true, null) or (false,
 * message). Checks run in a fixed order, from name and extension through emptiness, UTF-8 size,
 * NUL bytes and leading binary signatures to the control-character share, and the first failing
 * one supplies the message.
 */
using System.Text;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Validates uploaded scripts before they are signed.
/// <para>
/// <b>Allowed:</b> .ps1, .psm1, .psd1 (PowerShell scripts). Every other extension is rejected.
/// </para>
/// <para>
/// Content checks reject empty and oversized uploads, NUL bytes, binary signatures such as
/// PE ("MZ"), ZIP ("PK"), ELF and PDF, and content with an unusually high share of control characters.
/// </para> </summary>
public static class ScriptUploadValidator
{
    /// <summary>
    /// Measured in UTF-8 bytes, not characters.
    /// </summary>
    private const int MaxBytes = 1_000_000; // 1 MB

    // PowerShell-class only.
    private static readonly string[] AllowedExtensions = [".ps1", ".psm1", ".psd1"];

    /// <summary>True if the file is acceptable for signing.</summary>
    public static (bool Ok, string? Error) Validate(string? fileName, string content)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return (false, "A file name is required.");

        // Lowercased before the lookup, so "Deploy.PS1" passes, and only the last extension
        // counts: "a.ps1.txt" yields ".txt" and is rejected.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (Array.IndexOf(AllowedExtensions, ext) < 0)
            return (false, "Only PowerShell scripts (.ps1, .psm1, .psd1) can be signed."); // explicit list helps operators

        // Whitespace-only text is not empty here and passes this check.
        if (string.IsNullOrEmpty(content)) return (false, "The script is empty.");

        // A 600,000-character text of two-byte UTF-8 characters counts as 1,200,000 bytes and is
        // rejected.
        var bytes = Encoding.UTF8.GetByteCount(content);
        if (bytes > MaxBytes) return (false, "The script exceeds the 1 MB size limit.");

        // Binary content sniffing - a belt-and-braces guard against renamed files.
        if (content.IndexOf('\0') >= 0)
            return (false, "The upload contains NUL bytes and does not look like a text script.");

        // Executable / archive signatures (start-of-file). String compare because the
        // content is a C# string, not a byte for byte buffer.
        var lead = content.TrimStart();
        // Signatures are tested after leading whitespace is trimmed, so padding before a header
        // does not hide it.
        if (lead.StartsWith("MZ", StringComparison.Ordinal))
            return (false, "The upload looks like a Windows executable (PE 'MZ' header), not a PowerShell script.");
        if (lead.StartsWith("\u0050K\u0003\u0004", StringComparison.Ordinal))
            return (false, "The upload looks like a ZIP archive, not a script.");
        if (lead.StartsWith("\u007FELF", StringComparison.Ordinal))
            return (false, "The upload looks like an ELF binary, not a script.");
        if (lead.StartsWith("%PDF", StringComparison.Ordinal))
            return (false, "The upload looks like a PDF, not a script.");

        // Tab, line feed and carriage return are normal in scripts and are not counted.
        var controlCount = content.Count(ch => char.IsControl(ch) && ch != '\t' && ch != '\n' && ch != '\r');
        // The limit is one percent by integer division: 250 characters allow 2 control characters
        // and reject 3, and text under 100 characters rejects any single one.
        if (controlCount > 0 && controlCount > content.Length / 100)
            return (false, "The upload contains unexpected control characters and may be a binary file, not a script.");

        return (true, null);
    }
}
