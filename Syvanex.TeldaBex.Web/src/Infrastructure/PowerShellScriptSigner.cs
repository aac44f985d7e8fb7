/*
 * Signs a PowerShell script with Authenticode through a child Windows PowerShell process. The
 * script, the PFX, an optional PEM chain and a generated helper script go into a fresh temp
 * directory. The helper adds chain certificates to the machine Root or CA stores, imports the PFX
 * into the My store, signs the file in place with SHA-256, deletes the imported certificate and
 * the chain certificates it added, and prints SIGN_OK or SIGN_FAIL. The caller judges success by
 * that marker, reads the rewritten file back and always deletes the directory.
 */
using System.Diagnostics;
using System.Text;

namespace Syvanex.TeldaBex.Web.Infrastructure;

public static class PowerShellScriptSigner
{
    /// <summary>
    /// Failures inside the try block come back as Succeeded false with a message, and non-Windows
    /// hosts get that result before anything touches the disk.
    /// </summary>
    public static ScriptSignResult Sign(string scriptText, byte[] pfxBytes, string? pfxPassword, string fileName, string? chainPem = null)
    {
        if (!OperatingSystem.IsWindows())
            return new ScriptSignResult(false, null, "Script signing is only supported on Windows.");

        // A GUID in "N" format gives each call its own directory, so concurrent signings do not
        // share paths.
        var workDir = Path.Combine(Path.GetTempPath(), "teldabex-sign-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);

        // The script keeps the upload's extension because Set-AuthenticodeSignature chooses the
        // signature format by extension; a name without one, such as "deploy", is signed as
        // script.ps1.
        var ext = Path.GetExtension(fileName);
        if (string.IsNullOrWhiteSpace(ext)) ext = ".ps1";

        var scriptPath = Path.Combine(workDir, "script" + ext);
        var pfxPath = Path.Combine(workDir, "signer.pfx");
        var chainPath = Path.Combine(workDir, "chain.pem");
        var psPath = Path.Combine(workDir, "sign.ps1");

        try
        {
            File.WriteAllText(scriptPath, scriptText, new UTF8Encoding(false));
            File.WriteAllBytes(pfxPath, pfxBytes);
            // The chain file is written only for a non-blank chain, and the same test guards
            // -ChainPath below, so the helper only gets a path that exists.
            if (!string.IsNullOrWhiteSpace(chainPem))
                File.WriteAllText(chainPath, chainPem!, new UTF8Encoding(false));

            // The password is read from the TELDABEX_PFX_PW env var (set by the parent
            // process) instead of being embedded in the script or on the command line:
            // a script in the local temp dir is readable by any local account while it
            // runs, and a command line appears in process-creation auditing.
            // If a CA chain is supplied, its certificates are added to the LocalMachine Root/CA stores
            // first, and those it added are removed again once signing is done.
            var psScript = @"param([string]$ScriptPath,[string]$PfxPath,[string]$ChainPath)
$ErrorActionPreference = 'Stop'
$pw = $env:TELDABEX_PFX_PW
$added = @()
if ($ChainPath -and (Test-Path $ChainPath)) {
    $chainText = Get-Content $ChainPath -Raw
    foreach ($m in [regex]::Matches($chainText, '(?s)-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----')) {
        try {
            $c = [System.Security.Cryptography.X509Certificates.X509Certificate2]::new([System.Text.Encoding]::ASCII.GetBytes($m.Value))
            $sn = if ($c.Subject -eq $c.Issuer) { 'Root' } else { 'CA' }
            $st = [System.Security.Cryptography.X509Certificates.X509Store]::new($sn, [System.Security.Cryptography.X509Certificates.StoreLocation]::LocalMachine)
            $st.Open('ReadWrite')
            if (-not ($st.Certificates | Where-Object { $_.Thumbprint -eq $c.Thumbprint })) { $st.Add($c); $added += ,@($sn, $c) }
            $st.Close()
        } catch { }
    }
}
$thumb = ([System.Security.Cryptography.X509Certificates.X509Certificate2]::new($PfxPath, $pw)).Thumbprint
# Import via a legacy CSP: Windows PowerShell's Set-AuthenticodeSignature uses CryptoAPI,
# which fails on CNG keys (the default for a BouncyCastle-exported PFX) with ""No provider
# was specified for the store or object"". Forcing the Enhanced RSA/AES CSP makes the key
# a CAPI key the signer can use.
& certutil -f -p $pw -csp ""Microsoft Enhanced RSA and AES Cryptographic Provider"" -importpfx My $PfxPath ""NoChain,NoRoot"" | Out-Null
$result = ''
$signCert = $null
foreach ($loc in @('LocalMachine','CurrentUser')) {
    $p = ""Cert:\$loc\My\$thumb""
    if (Test-Path $p) { $ci = Get-Item $p; if ($ci.HasPrivateKey) { $signCert = $ci; break } }
}
try {
    if (-not $signCert) { $result = 'SIGN_FAIL:NoKey:signing cert not found with a private key after import' }
    else {
        $r = Set-AuthenticodeSignature -FilePath $ScriptPath -Certificate $signCert -HashAlgorithm SHA256
        if ($r.Status -ne 'Valid') { $result = ""SIGN_FAIL:$($r.Status):$($r.StatusMessage)"" } else { $result = 'SIGN_OK' }
    }
} catch {
    $result = ""SIGN_FAIL:Exception:$($_.Exception.Message)""
} finally {
    try {
        if ($signCert -and $signCert.PrivateKey -is [System.Security.Cryptography.RSACryptoServiceProvider]) {
            $signCert.PrivateKey.PersistKeyInCsp = $false
            $signCert.PrivateKey.Clear()
        }
    } catch { }
    try { & certutil -f -delstore My $thumb | Out-Null } catch { }
    try { & certutil -f -user -delstore My $thumb | Out-Null } catch { }
    foreach ($a in $added) {
        try {
            $st = [System.Security.Cryptography.X509Certificates.X509Store]::new($a[0], [System.Security.Cryptography.X509Certificates.StoreLocation]::LocalMachine)
            $st.Open('ReadWrite'); $st.Remove($a[1]); $st.Close()
        } catch { }
    }
}
Write-Output $result
if ($result -ne 'SIGN_OK') { exit 3 }";
            File.WriteAllText(psPath, psScript, new UTF8Encoding(false));

            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // -NonInteractive makes any prompt fail instead of hanging, and -ExecutionPolicy
            // Bypass lets the unsigned helper run under any machine policy.
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-File");
            psi.ArgumentList.Add(psPath);
            psi.ArgumentList.Add("-ScriptPath");
            psi.ArgumentList.Add(scriptPath);
            psi.ArgumentList.Add("-PfxPath");
            psi.ArgumentList.Add(pfxPath);
            if (!string.IsNullOrWhiteSpace(chainPem))
            {
                psi.ArgumentList.Add("-ChainPath");
                psi.ArgumentList.Add(chainPath);
            }
            psi.Environment["TELDABEX_PFX_PW"] = pfxPassword;

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start powershell.exe.");
            // Standard output is read to its end before standard error, then the exit is awaited
            // for up to 60 seconds; the helper's exit code is never consulted.
            var stdout = proc.StandardOutput.ReadToEnd();
            var stderr = proc.StandardError.ReadToEnd();
            proc.WaitForExit(60000);

            // Success rests on the SIGN_OK marker, which the helper prints only when
            // Set-AuthenticodeSignature reports a Valid status.
            if (!stdout.Contains("SIGN_OK", StringComparison.Ordinal))
            {
                // Error text comes from stdout when it has a SIGN_FAIL line, else from stderr if
                // non-blank, else from stdout, so a helper that stopped before printing a marker
                // reports its stderr.
                var err = stdout.Contains("SIGN_FAIL", StringComparison.Ordinal) ? stdout.Trim()
                        : string.IsNullOrWhiteSpace(stderr) ? stdout.Trim() : stderr.Trim();
                return new ScriptSignResult(false, null, "Authenticode signing failed: " + err);
            }

            // Set-AuthenticodeSignature rewrites the file in place with the signature block
            // appended, so reading it back gives the signed script.
            var signed = File.ReadAllText(scriptPath);

            return new ScriptSignResult(true, signed, null);
        }
        catch (Exception ex)
        {
            return new ScriptSignResult(false, null, "Signing error: " + ex.Message);
        }
        finally
        {
            // Removes the script, the PFX and the helper; a failed delete is swallowed so it
            // cannot replace the signing result.
            try { Directory.Delete(workDir, true); } catch { }
        }
    }
}
