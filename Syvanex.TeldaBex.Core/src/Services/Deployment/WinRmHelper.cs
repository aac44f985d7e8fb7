/*
 * Runs a PowerShell script on a remote Windows host by driving a WS-Management shell exchange and
 * collecting stdout, stderr and the exit code. InvokeWithResultAsync picks one poster by port and
 * sends Create, Command, Send, a Receive polling loop and, in a finally block, Delete, all through
 * SendAsync. SendAsync turns any non-success reply into an exception; a timed-out long-poll gets
 * its own exception type, which the Receive loop catches and retries until its deadline.
 * String-scanning helpers pull the shell and command IDs, base64 stream payloads, exit codes and
 * fault details out of the replies without an XML parser. InvokeAsync wraps the result and throws
 * when the exit code is non-zero, and BuildSslValidator builds a TLS certificate callback.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// Minimal zero-dependency WinRM client built on WS-Management over HTTP.
///
/// <para>
/// WinRM remote execution is nothing more than a well-defined SOAP exchange with
/// the built-in WinRM service (http/5985 or https/5986). Five messages are all
/// that's needed to run a command on a Windows host:
/// <list type="number">
///   <item>Create — creates a session (shell)</item>
///   <item>Command — starts a program in that session</item>
///   <item>Send — feeds the script to the program's stdin</item>
///   <item>Receive — fetches output</item>
///   <item>Delete — closes the session</item>
/// </list>
/// This intentionally avoids the System.Management.Automation NuGet tree.
/// </para>
///
/// <para>
/// HTTP (5985) uses authentication with message encryption — the same
/// mechanism as PowerShell (<c>Invoke-Command</c>, which defaults to port 5985).
/// Any other port is treated as HTTPS and runs over TLS.
/// </para>
/// </summary>
internal static class WinRmHelper
{
    /// <summary>
    /// Resource URI placed in the ResourceURI header of every envelope, including Delete, so each
    /// message addresses the same cmd shell resource.
    /// </summary>
    private const string ShellResource = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/cmd";

    /// <summary>
    /// One UTF-8 decoder per output builder, so a character split across stream blocks decodes whole.
    /// </summary>
    private static readonly ConditionalWeakTable<StringBuilder, Decoder> StreamDecoders = new();

    /// <summary>
    /// Runs a PowerShell script on a remote WinRM host and returns its stdout.
    ///
    /// <para>
    /// A small UTF‑16LE base64‑encoded bootstrap is handed to <c>powershell.exe
    /// -EncodedCommand</c>; it reads the script from stdin and runs it, which
    /// side‑steps every cmd.exe/argv quoting problem. Each call opens a
    /// short‑lived shell and closes it when done.
    /// </para>
    /// </summary>
    /// <param name="host">Target host name or IP (no scheme, no port).</param>
    /// <param name="port">5985 (HTTP); any other value uses HTTPS.</param>
    /// <param name="ignoreCertErrors">
    /// Suppresses TLS certificate validation on an HTTPS connection —
    /// analogous to WinRM's <c>-SkipCACheck</c>/<c>-SkipCNCheck</c>.
    /// </param>
    /// <param name="username">Windows username (DOMAIN\user, user@domain, or MACHINE\user).</param>
    /// <param name="password">Password of the account.</param>
    /// <param name="script">PowerShell source to execute.</param>
    /// <param name="timeout">Overall operation timeout; defaults to 60 seconds.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The concatenated stdout of the remote command.</returns>
    /// <exception cref="WinRmRemoteCommandException">
    /// The remote command ran but exited non‑zero. The exception carries the
    /// exit code, stdout and stderr separately so callers can be selective,
    /// e.g. ignore GlobalAssemblyCache warnings while reporting real errors.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// A WSMan request was rejected (HTTP error or WSManFault), or the command
    /// did not complete within the timeout.
    /// </exception>
    public static async Task<string> InvokeAsync(
        string host, int port, bool ignoreCertErrors,
        string username, string password, string script,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // All remote work happens in InvokeWithResultAsync; this wrapper only turns a non-zero
        // exit code into an exception.
        var result = await InvokeWithResultAsync(
            host, port, ignoreCertErrors, username, password, script, timeout, ct);
        // A missing or unparseable ExitCode in the final response is reported as 0, so that case
        // returns normally here.
        if (result.ExitCode != 0)
        {
            // The message uses CleanStdErr to strip CLIXML wrapping and a trimmed stdout, with
            // "(none)" for blank streams, while the exception properties keep the raw, untrimmed
            // text.
            throw new WinRmRemoteCommandException(
                $"Remote command on {host}:{port} reported failure " +
                $"(exit code {result.ExitCode}). " +
                $"stderr: {(string.IsNullOrWhiteSpace(result.StdErr) ? "(none)" : CleanStdErr(result.StdErr))}. " +
                $"stdout: {(string.IsNullOrWhiteSpace(result.StdOut) ? "(none)" : result.StdOut.Trim())}",
                result.ExitCode, result.StdOut, result.StdErr);
        }
        // Stdout is returned exactly as accumulated, without trimming, so a trailing newline from
        // the remote output is kept.
        return result.StdOut;
    }

    /// <summary>
    /// Same as <see cref="InvokeAsync"/>, but returns stdout, stderr and exit
    /// code separately instead of throwing on non‑zero exit — useful when the
    /// caller needs to distinguish hard failures from known‑harmless noise,
    /// e.g. PowerShell's <c>GlobalAssemblyCache</c> attribute warnings on
    /// newer .NET SDKs, which flip a non‑zero exit even when the real payload
    /// ran correctly.
    /// </summary>
    public static async Task<WinRmResult> InvokeWithResultAsync(
        string host, int port, bool ignoreCertErrors,
        string username, string password, string script,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // A null timeout means 60 seconds; this value bounds the Receive polling loop and also
        // feeds the per-request and HTTP timeouts below.
        var effectiveTimeout = timeout ?? TimeSpan.FromSeconds(60);
        // Only exactly 5985 selects HTTP; 5986, 443 or any other port uses HTTPS.
        var scheme = port == 5985 ? "http" : "https";
        // The same URL is the POST target and the wsa:To header of every envelope, so host must
        // carry no scheme or port.
        var baseUrl = $"{scheme}://{host}:{port}/wsman";

        // Split DOMAIN\user or user@domain into Windows domain + account name
        // for the network credential.
        var domain = string.Empty;
        // With neither a backslash nor an '@', domain stays empty and the whole username is the
        // account.
        var account = username;
        if (username.Contains('\\'))
        {
            // Splitting into at most two parts keeps anything after the first backslash in the
            // account, e.g. "CORP\svc\x" gives domain "CORP" and account "svc\x". The backslash
            // form is checked first, so "CORP\a@b" gives domain "CORP" and account "a@b".
            var kv = username.Split('\\', 2);
            domain = kv[0]; account = kv[1];
        }
        else if (username.Contains('@'))
        {
            var kv = username.Split('@', 2);
            account = kv[0]; domain = kv[1];
        }
        // The split credential goes to the poster, while the original username string is kept for
        // the HTTP poster and for error messages.
        var credential = new NetworkCredential(account, password, domain);

        // The HTTP-level timeout is 15 seconds longer than the overall timeout, so a long-poll
        // that runs the full server window ends with a server reply rather than a client-side
        // abort.
        var wsmanTimeout = effectiveTimeout + TimeSpan.FromSeconds(15);

        // HTTP uses message encryption (see SealedWsmanPoster); HTTPS uses
        // PlainWsmanPoster over TLS. One poster serves the whole exchange.
        using IWsmanPoster poster = scheme == "http"
            ? new SealedWsmanPoster(host, credential, username, wsmanTimeout)
            : new PlainWsmanPoster(credential, ignoreCertErrors, wsmanTimeout);

        // 1) Create shell ──────────────────────────────────────────────
        var opTimeout = Math.Clamp(effectiveTimeout.TotalSeconds, 5, 30);
        // The per-request server wait is clamped to between 5 and 30 seconds and sent as an ISO
        // 8601 duration: the 60-second default gives "PT30.000S" and a 3-second timeout gives
        // "PT5.000S". This also caps how long each Receive long-poll waits.
        var timeoutPt = $"PT{opTimeout:F0}.000S";

        // Every envelope gets a fresh uppercase GUID as its MessageID.
        var createId = NewUuid();
        // The shell is declared with stdin as its input stream and stdout and stderr as output
        // streams, which the Send and Receive bodies below then refer to by name.
        var createEnvelope =
            $$"""
            <s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope"
                        xmlns:wsa="http://schemas.xmlsoap.org/ws/2004/08/addressing"
                        xmlns:wsman="http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd"
                        xmlns:rsp="http://schemas.microsoft.com/wbem/wsman/1/windows/shell">
              <s:Header>
                <wsa:Action s:mustUnderstand="true">http://schemas.xmlsoap.org/ws/2004/09/transfer/Create</wsa:Action>
                <wsa:To>{{baseUrl}}</wsa:To>
                <wsa:MessageID>uuid:{{createId}}</wsa:MessageID>
                <wsa:ReplyTo><wsa:Address s:mustUnderstand="true">http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:Address></wsa:ReplyTo>
                <wsman:ResourceURI s:mustUnderstand="true">{{ShellResource}}</wsman:ResourceURI>
                <wsman:OperationTimeout>{{timeoutPt}}</wsman:OperationTimeout>
              </s:Header>
              <s:Body>
                <rsp:Shell>
                  <rsp:InputStreams>stdin</rsp:InputStreams>
                  <rsp:OutputStreams>stdout stderr</rsp:OutputStreams>
                </rsp:Shell>
              </s:Body>
            </s:Envelope>
            """;

        // SendAsync throws on any non-success reply, so createResp is always a success body here.
        var createResp = await SendAsync(poster, baseUrl, createEnvelope, username, ct);
        // The shell ID is read first as a ShellId element; if that is empty, the Selector element
        // whose tag contains Name and ShellId is tried.
        var shellId = ExtractElement(createResp, "ShellId");
        if (string.IsNullOrEmpty(shellId))
        {
            // Some implementations nest the ShellId as <rsp:Selector Name="ShellId">…
            shellId = ExtractElement(createResp, "Selector", "Name", "ShellId");
        }
        // Without a shell ID no later message can be addressed, so the exchange stops before any
        // command runs and no Delete is attempted.
        if (string.IsNullOrEmpty(shellId))
        {
            throw new InvalidOperationException(
                $"WinRM Create shell failed — no ShellId returned from {baseUrl}. " +
                $"Response: {Truncate(createResp, 500)}");
        }

        // 2) Execute command ──────────────────────────────────────────
        var commandArgs = Convert.ToBase64String(
            Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop';$src=[Console]::In.ReadToEnd();& ([ScriptBlock]::Create($src))"));

        var cmdId = NewUuid();
        // The bootstrap sets $ErrorActionPreference to Stop before running the script read from
        // stdin, so non-terminating errors stop the script instead of letting it continue.
        var cmdEnvelope =
            $$"""
            <s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope"
                        xmlns:wsa="http://schemas.xmlsoap.org/ws/2004/08/addressing"
                        xmlns:wsman="http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd"
                        xmlns:rsp="http://schemas.microsoft.com/wbem/wsman/1/windows/shell">
              <s:Header>
                <wsa:Action s:mustUnderstand="true">http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Command</wsa:Action>
                <wsa:To>{{baseUrl}}</wsa:To>
                <wsa:MessageID>uuid:{{cmdId}}</wsa:MessageID>
                <wsa:ReplyTo><wsa:Address s:mustUnderstand="true">http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:Address></wsa:ReplyTo>
                <wsman:ResourceURI s:mustUnderstand="true">{{ShellResource}}</wsman:ResourceURI>
                <wsman:SelectorSet><wsman:Selector Name="ShellId">{{shellId}}</wsman:Selector></wsman:SelectorSet>
                <wsman:OperationTimeout>{{timeoutPt}}</wsman:OperationTimeout>
              </s:Header>
              <s:Body>
                <rsp:CommandLine>
                  <rsp:Command>powershell.exe</rsp:Command>
                  <rsp:Arguments>-NonInteractive -NoProfile -EncodedCommand {{commandArgs}}</rsp:Arguments>
                </rsp:CommandLine>
              </s:Body>
            </s:Envelope>
            """;

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // Stays 0 unless a Done response carries an ExitCode that parses as an integer.
        int exitCode = 0;

        // The finally block attempts Delete on every exit once the shell exists: normal
        // completion, a failed Command or Send, the deadline exception, a fault or cancellation.
        try
        {
            // The CommandId returned here is what ties the stdin Send and every Receive to this
            // particular process in the shell.
            var cmdResp = await SendAsync(poster, baseUrl, cmdEnvelope, username, ct);
            var commandId = ExtractElement(cmdResp, "CommandId");
            if (string.IsNullOrEmpty(commandId))
            {
                // A missing CommandId aborts the exchange; the finally block below still deletes the
                // shell created above.
                throw new InvalidOperationException("WinRM Command failed — no CommandId returned. Response: " + Truncate(cmdResp, 500));
            }

            // 3) Send script input ────────────────────────────────────────
            var scriptB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(script + "\n"));
            var sendId = NewUuid();
            // The whole script is sent in one stdin Stream marked End="true"; closing stdin is what
            // lets the bootstrap's ReadToEnd return and the script start running.
            var sendEnvelope =
                $$"""
                <s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope"
                            xmlns:wsa="http://schemas.xmlsoap.org/ws/2004/08/addressing"
                            xmlns:wsman="http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd"
                            xmlns:rsp="http://schemas.microsoft.com/wbem/wsman/1/windows/shell">
                  <s:Header>
                    <wsa:Action s:mustUnderstand="true">http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Send</wsa:Action>
                    <wsa:To>{{baseUrl}}</wsa:To>
                    <wsa:MessageID>uuid:{{sendId}}</wsa:MessageID>
                    <wsa:ReplyTo><wsa:Address s:mustUnderstand="true">http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:Address></wsa:ReplyTo>
                    <wsman:ResourceURI s:mustUnderstand="true">{{ShellResource}}</wsman:ResourceURI>
                    <wsman:SelectorSet><wsman:Selector Name="ShellId">{{shellId}}</wsman:Selector></wsman:SelectorSet>
                    <wsman:OperationTimeout>{{timeoutPt}}</wsman:OperationTimeout>
                  </s:Header>
                  <s:Body>
                    <rsp:Send>
                      <rsp:Stream Name="stdin" CommandId="{{commandId}}" End="true">{{scriptB64}}</rsp:Stream>
                    </rsp:Send>
                  </s:Body>
                </s:Envelope>
                """;

            // The Send reply body is not inspected; only a failure, raised as an exception by
            // SendAsync, matters.
            await SendAsync(poster, baseUrl, sendEnvelope, username, ct);

            // 4) Receive output (polled until CommandState=Done) ──────────
            // The deadline starts after Create, Command and Send, so their round trips do not count
            // against the polling timeout.
            var deadline = DateTime.UtcNow + effectiveTimeout;

            bool done = false;
            while (!done)
            {
                // Each poll is a new message with its own MessageID, but it names the same shell
                // and command.
                var pollId = NewUuid();
                var receiveEnvelope =
                    $$"""
                    <s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope"
                                xmlns:wsa="http://schemas.xmlsoap.org/ws/2004/08/addressing"
                                xmlns:wsman="http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd"
                                xmlns:rsp="http://schemas.microsoft.com/wbem/wsman/1/windows/shell">
                      <s:Header>
                        <wsa:Action s:mustUnderstand="true">http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Receive</wsa:Action>
                        <wsa:To>{{baseUrl}}</wsa:To>
                        <wsa:MessageID>uuid:{{pollId}}</wsa:MessageID>
                        <wsa:ReplyTo><wsa:Address s:mustUnderstand="true">http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:Address></wsa:ReplyTo>
                        <wsman:ResourceURI s:mustUnderstand="true">{{ShellResource}}</wsman:ResourceURI>
                        <wsman:SelectorSet><wsman:Selector Name="ShellId">{{shellId}}</wsman:Selector></wsman:SelectorSet>
                        <wsman:OperationTimeout>{{timeoutPt}}</wsman:OperationTimeout>
                      </s:Header>
                      <s:Body>
                        <rsp:Receive>
                          <rsp:DesiredStream CommandId="{{commandId}}">stdout stderr</rsp:DesiredStream>
                        </rsp:Receive>
                      </s:Body>
                    </s:Envelope>
                    """;

                string receiveResp;
                try
                {
                    // The server holds this request open until output is available or the
                    // OperationTimeout window ends.
                    receiveResp = await SendAsync(poster, baseUrl, receiveEnvelope, username, ct);
                }
                catch (WinRmOperationTimeoutException)
                {
                    // "Receive operation timed out" is a NORMAL WSMan response
                    // when the remote command hasn't produced output by the end
                    // of the long-poll window — the command is still running.
                    // Keep polling until our own overall deadline, then give up.
                    if (DateTime.UtcNow >= deadline)
                    {
                        // The deadline is checked only after a timed-out poll returns, so the real
                        // wait can exceed the timeout by up to one long-poll window plus the HTTP
                        // round trip.
                        throw new InvalidOperationException(
                            $"WinRM command did not complete within {effectiveTimeout.TotalSeconds:F0}s on {baseUrl}.");
                    }
                    // The loop re-polls at once with no delay; the server's long-poll window is
                    // what paces the loop.
                    continue;
                }

                // Output can arrive over many Receive replies; each reply's blocks are decoded and
                // appended in order, so the builders hold the full streams once the command is
                // done.
                AppendStreams(receiveResp, "stdout", stdout);
                AppendStreams(receiveResp, "stderr", stderr);

                // CommandState Done — extract ExitCode and exit. Check by NAME
                // rather than exact attribute string: namespaces/attributes
                // vary between servers (case, qualification order, etc.).
                if (receiveResp.Contains("CommandState", StringComparison.Ordinal) &&
                    receiveResp.Contains("/windows/shell/CommandState/Done", StringComparison.Ordinal))
                {
                    // Both substrings may appear anywhere in the reply. Output in this same reply
                    // was already appended above, so no data is lost when the loop ends here.
                    done = true;
                    var exitText = ExtractElement(receiveResp, "ExitCode");
                    if (!string.IsNullOrWhiteSpace(exitText) &&
                        int.TryParse(exitText.Trim(), out var exitParsed))
                    {
                        // Only a parseable integer overwrites the default of 0, e.g. an ExitCode
                        // of "1" gives 1, while an empty or non-numeric value leaves 0.
                        exitCode = exitParsed;
                    }
                }

                // A successful reply that is not Done also counts against the deadline: with a
                // 60-second timeout, partial output arriving at 61 seconds still ends the run with
                // an exception.
                if (!done && DateTime.UtcNow >= deadline)
                {
                    throw new InvalidOperationException(
                        $"WinRM command did not complete within {effectiveTimeout.TotalSeconds:F0}s on {baseUrl}.");
                }
            }
        }
        finally
        {
            // 5) Close shell (best-effort) ───────────────────────────
            try
            {
                // Delete uses the transfer Delete action with an empty body and identifies the
                // shell only through its selector.
                var deleteId = NewUuid();
                var deleteEnvelope =
                    $$"""
                    <s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope"
                                xmlns:wsa="http://schemas.xmlsoap.org/ws/2004/08/addressing"
                                xmlns:wsman="http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd">
                      <s:Header>
                        <wsa:Action s:mustUnderstand="true">http://schemas.xmlsoap.org/ws/2004/09/transfer/Delete</wsa:Action>
                        <wsa:To>{{baseUrl}}</wsa:To>
                        <wsa:MessageID>uuid:{{deleteId}}</wsa:MessageID>
                        <wsa:ReplyTo><wsa:Address s:mustUnderstand="true">http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:Address></wsa:ReplyTo>
                        <wsman:ResourceURI s:mustUnderstand="true">{{ShellResource}}</wsman:ResourceURI>
                        <wsman:SelectorSet><wsman:Selector Name="ShellId">{{shellId}}</wsman:Selector></wsman:SelectorSet>
                      </s:Header>
                      <s:Body/>
                    </s:Envelope>
                    """;
                // Delete runs on its own 10-second token instead of ct, so it is still attempted
                // after the caller has cancelled.
                using var deleteCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // Any failure here is swallowed, so the exception from the try block, if any, is
                // what reaches the caller.
                await SendAsync(poster, baseUrl, deleteEnvelope, username, deleteCts.Token);
            }
            catch
            {
                // Closing is best-effort; servers reclaim idle shells eventually.
            }
        }

        // Streams are returned as decoded, with no CLIXML cleanup or trimming.
        return new WinRmResult(stdout.ToString(), stderr.ToString(), exitCode);
    }

    /// <summary>
    /// Returns a TLS validation callback honouring the <paramref name="ignoreCertErrors"/>
    /// flag while still enforcing certificate checks when it's off.
    /// </summary>
    public static RemoteCertificateValidationCallback BuildSslValidator(bool ignoreCertErrors)
    {
        // The sender and certificate arguments are not used; the decision rests only on the flag,
        // the policy errors and the chain status.
        return (_, _, chain, errors) =>
        {
            // With the flag set, every certificate is accepted whatever the policy errors.
            if (ignoreCertErrors)
            {
                return true;
            }

            // Any policy error other than a chain error fails; chain errors are
            // judged below by their individual status.
            if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                // A name mismatch or a missing certificate fails here, even if the chain itself is
                // fine.
                return false;
            }

            if (chain != null)
            {
                // Only revocation checks that could not complete are tolerated; any other chain
                // flag, such as an untrusted root or an expired certificate, rejects the
                // connection.
                foreach (var status in chain.ChainStatus)
                {
                    switch (status.Status)
                    {
                        case X509ChainStatusFlags.NoError:
                        case X509ChainStatusFlags.RevocationStatusUnknown:
                        case X509ChainStatusFlags.OfflineRevocation:
                            continue;
                        default:
                            return false;
                    }
                }
            }
            // Reached when no policy error other than chain errors is set and every chain status
            // is one of the tolerated kinds.
            return true;
        };
    }

    /// <summary>
    /// Posts one envelope and returns its body on success. On failure it either throws
    /// WinRmOperationTimeoutException for a timed-out long-poll or throws InvalidOperationException
    /// with the status, user, auth challenge, fault details and a truncated body.
    /// </summary>
    private static async Task<string> SendAsync(
        IWsmanPoster poster, string url, string body, string username, CancellationToken ct)
    {
        var reply = await poster.PostAsync(url, body, ct);
        var text = reply.Text;

        if (!reply.IsSuccess)
        {
            // The WWW-Authenticate value is included in the error so the log shows which
            // authentication schemes the server offered.
            var challenges = reply.WwwAuthenticate;
            // Extract the Code attribute of <WSManFault> and the fault's
            // Message (or, failing that, Text) element. Either can be the
            // difference between "unknown WinRM error" and a specific cause.
            var faultCode = ExtractAttribute(text, "WSManFault", "Code");
            // Message is preferred over Text; when both the code and the message are blank, no
            // fault suffix is added.
            var faultMessage = ExtractElement(text, "Message");
            if (string.IsNullOrWhiteSpace(faultMessage))
                faultMessage = ExtractElement(text, "Text");
            // A multi-line fault message is collapsed onto one line, giving a suffix such as "
            // WSManFault[Code=…]: Access is denied."
            var faultSuffix = string.IsNullOrWhiteSpace(faultCode) && string.IsNullOrWhiteSpace(faultMessage)
                ? string.Empty
                : $" WSManFault[Code={faultCode}]: {CollapseWs(faultMessage)}.";

            // Windows often returns a WSManFault with a "receive operation
            // timed out" message when a long-poll has exhausted its
            // OperationTimeout window without any output — this is a normal
            // polling mechanic, not a transport failure.
            if (faultCode == "2150858793" || text.Contains("TimedOut", StringComparison.OrdinalIgnoreCase))
            {
                // This check runs for every message, not only Receive, and matches "TimedOut"
                // anywhere in the failure body, case-insensitively. Only the Receive loop catches
                // the result; from Create, Command or Send it reaches the caller.
                throw new WinRmOperationTimeoutException(
                    $"WinRM Receive operation timed out (no output within the operation window) on {url}.");
            }

            // Remediation text is added only for HTTP 401; other statuses get just the fault and
            // body details.
            var unauthorizedHint = reply.StatusCode == 401 ? Build401Hint(url) : string.Empty;

            // The server body is capped at 1500 characters so one failure cannot flood the log.
            throw new InvalidOperationException(
                $"WinRM HTTP {reply.StatusCode} from {url} " +
                $"[user={username}, WWW-Authenticate={challenges}].{faultSuffix}{unauthorizedHint} " +
                $"Server response: {Truncate(text, 1500)}");
        }

        return text;
    }

    /// <summary>
    /// Extra remediation guidance for HTTP 401, tailored to the scheme of the
    /// failed connection.
    /// </summary>
    internal static string Build401Hint(string url)
    {
        // The hint depends on the URL scheme: HTTP gets account, username-format and TrustedHosts
        // guidance, while HTTPS gets only the TrustedHosts guidance.
        var uri = new Uri(url);
        var host = uri.Host;
        if (uri.Scheme == Uri.UriSchemeHttp)
        {
            // Our plain-HTTP path encrypts its messages — like PowerShell's
            // Invoke-Command — so the target's AllowUnencrypted setting is
            // not the problem.
            return
                $" This server encrypts its WinRM traffic on port 5985 (as PowerShell does), so the target's AllowUnencrypted setting is not the cause. " +
                $"Check the password, that the account may use WinRM on the target (local Administrators or Remote Management Users), and the username format: DOMAIN\\user or user@domain for a domain account - a bare username may be read as a local account on the target. " +
                $"If the target is a non-domain host, it must also be in this server's WinRM TrustedHosts: Set-Item WSMan:\\localhost\\Client\\TrustedHosts -Value '{host}' -Force";
        }
        // For HTTPS only the TrustedHosts command is suggested, with the failing host inserted.
        return
            $" If this is a non-domain host, ensure the target is in WinRM TrustedHosts: Set-Item WSMan:\\localhost\\Client\\TrustedHosts -Value '{host}' -Force";
    }

    #region XML helpers ────────────────────────────────────────────────

    /// <summary>
    /// Inner text of the first <paramref name="element"/> element found, with an
    /// optional attribute filter (e.g. find &lt;rsp:Selector Name="ShellId"&gt;).
    ///
    /// <para>
    /// Prefix- and case-insensitive by design: servers use different namespace
    /// prefixes, so only the local name after the optional <c>prefix:</c> is compared.
    /// </para>
    ///
    /// <para>
    /// The local name must match exactly: searching for <c>Selector</c> must not
    /// match <c>SelectorSet</c>. A self-closing match yields an empty string.
    /// </para>
    /// </summary>
    private static string ExtractElement(string xml, string element, string? attrName = null, string? attrValue = null)
    {
        // Iterate every possible match of <element> until we find one whose
        // requested attribute filter also matches.
        var searchFrom = 0;
        // Declared outside the loop because, after a break, it must still point at the '>' of the
        // matched open tag.
        int openEnd;
        while (true)
        {
            // Each pass resumes after the previous candidate's '>', so a tag that fails the
            // attribute filter is never rechecked.
            var start = FindOpenTag(xml, element, searchFrom);
            if (start < 0)
            {
                return string.Empty;
            }

            // A '<' with no later '>' means the document is cut off, so the method returns empty
            // instead of throwing.
            openEnd = xml.IndexOf('>', start);
            if (openEnd < 0)
            {
                return string.Empty;
            }

            // Self-closing tag — inner text empty by definition.
            var selfClosing = xml[openEnd - 1] == '/';

            // Without a filter, the first tag with the right local name is taken, even a
            // self-closing one that yields an empty string.
            if (attrName is null || attrValue is null)
            {
                // Simple mode — first match wins, even 'empty' self-closed ones.
                if (selfClosing)
                {
                    return string.Empty;
                }
                break;
            }

            // The attribute name and value are each searched as plain substrings anywhere in the
            // tag text, case-insensitively, not as a name="value" pair.
            var tag = xml[start..(openEnd + 1)];
            if (tag.Contains(attrName, StringComparison.OrdinalIgnoreCase) &&
                tag.Contains(attrValue, StringComparison.OrdinalIgnoreCase))
            {
                if (selfClosing)
                {
                    return string.Empty;
                }
                break;
            }

            // Not a match — keep scanning after this opening tag.
            searchFrom = openEnd + 1;
        }

        // The inner text runs from just after the open tag to the next close tag with the same
        // local name, and is then trimmed.
        var innerStart = openEnd + 1;
        var closeStart = FindCloseTag(xml, element, innerStart);
        if (closeStart < 0)
        {
            return string.Empty;
        }
        return xml[innerStart..closeStart].Trim();
    }

    /// <summary>
    /// Attribute value of the first <paramref name="element"/> open tag found.
    /// Prefix-insensitive and case-insensitive like <see cref="ExtractElement"/>,
    /// so non-Microsoft servers that use different namespace prefixes still parse.
    /// </summary>
    private static string ExtractAttribute(string xml, string element, string attr)
    {
        // Only the first matching open tag is examined; no later tag with the same name is tried.
        var start = FindOpenTag(xml, element, 0);
        if (start < 0)
        {
            return string.Empty;
        }
        var openEnd = xml.IndexOf('>', start);
        if (openEnd < 0)
        {
            return string.Empty;
        }
        // The tag text stops before '>', so "Code=\"" is looked up inside the open tag only, and
        // only double-quoted values are found.
        var tag = xml[start..openEnd];
        var key = attr + "=\"";
        var attrStart = tag.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (attrStart < 0)
        {
            return string.Empty;
        }
        // The value is everything up to the next double quote, trimmed; an unterminated value
        // yields an empty string.
        attrStart += key.Length;
        var attrEnd = tag.IndexOf('"', attrStart);
        return attrEnd < 0 ? string.Empty : tag[attrStart..attrEnd].Trim();
    }

    /// <summary>
    /// Collapses <c>\r\n</c> and internal whitespace so multi-line SOAP fault
    /// strings fit on one log line.
    /// </summary>
    private static string CollapseWs(string? s)
    {
        // Splitting with a null separator splits on any whitespace, so "Access\r\n   denied"
        // becomes "Access denied"; null or blank input gives an empty string.
        return string.IsNullOrWhiteSpace(s)
            ? string.Empty
            : string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Scans for an XML open (or self‑closing) tag whose local name matches
    /// <paramref name="element"/>, case‑insensitively and after an optional
    /// <c>prefix:</c> qualifier. Manual scanning instead of regex so that
    /// "Selector" never matches "SelectorSet" by construction.
    /// Returns the index of the '&lt;' or -1.
    /// </summary>
    private static int FindOpenTag(string xml, string element, int from)
    {
        // Scans every '<' from the start position and returns the first one that opens an element
        // with the right local name.
        int i = from;
        while (true)
        {
            var lt = xml.IndexOf('<', i);
            if (lt < 0)
            {
                return -1;
            }
            // Skip closing tags, comments/declarations and processing
            // instructions without a name comparison.
            if (lt + 1 < xml.Length && (xml[lt + 1] is '/' or '!' or '?'))
            {
                // Tags starting with '/', '!' or '?' are stepped over without comparing names.
                i = lt + 1;
                continue;
            }
            // The whole local name must match, e.g. "<rsp:SelectorSet" has local name
            // "SelectorSet" and is not taken for "Selector".
            if (LocalNameMatches(xml, lt + 1, element))
            {
                return lt;
            }
            i = lt + 1;
        }
    }

    /// <summary>Finds the next closing tag ("&lt;/") whose local name matches <paramref name="element"/>.</summary>
    private static int FindCloseTag(string xml, string element, int from)
    {
        int i = from;
        while (true)
        {
            // Only "</" sequences are considered, and the first one whose local name matches is
            // returned; no nesting depth is tracked.
            var tok = xml.IndexOf("</", i, StringComparison.Ordinal);
            if (tok < 0)
            {
                return -1;
            }
            if (LocalNameMatches(xml, tok + 2, element))
            {
                return tok;
            }
            i = tok + 2;
        }
    }

    /// <summary>
    /// True when the QName starting at <paramref name="nameStart"/> has a local
    /// name equal (case-insensitively) to <paramref name="element"/>, ignoring
    /// any namespace prefix. The name ends at XML whitespace, '/' or '>'.
    /// </summary>
    private static bool LocalNameMatches(string xml, int nameStart, string element)
    {
        var i = nameStart;
        // The name ends at whitespace, '/', '>' or the end of the string, so "<rsp:Stream/>"
        // yields "rsp:Stream".
        while (i < xml.Length && xml[i] is not (' ' or '\t' or '\r' or '\n' or '/' or '>'))
        {
            i++;
        }
        var qname = xml.AsSpan(nameStart, i - nameStart);
        var colon = qname.IndexOf(':');
        // Everything up to and including the first colon is dropped as the prefix, so
        // "rsp:ShellId" compares as "ShellId".
        var local = colon < 0 ? qname : qname[(colon + 1)..];
        return local.Equals(element.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Collects text from all <c>&lt;rsp:Stream Name="name"&gt;</c> blocks.</summary>
    private static void AppendStreams(string xml, string streamName, StringBuilder sb)
    {
        // Walks every Stream element in the reply, keeps those whose tag names the requested
        // stream, and appends each decoded payload to sb in document order.
        int searchFrom = 0;
        while (true)
        {
            var open = FindOpenTag(xml, "Stream", searchFrom);
            if (open < 0)
            {
                break;
            }
            var openEnd = xml.IndexOf('>', open);
            if (openEnd < 0)
            {
                break;
            }
            var tag = xml[open..(openEnd + 1)];
            // The stream name must appear quoted, in either quote style, e.g. Name="stdout" or
            // Name='stdout', so a bare "stdout" elsewhere in the tag does not match.
            if (!tag.Contains($"\"{streamName}\"", StringComparison.OrdinalIgnoreCase) &&
                !tag.Contains($"'{streamName}'", StringComparison.OrdinalIgnoreCase))
            {
                searchFrom = openEnd + 1;
                continue;
            }

            // Self-closing Stream element (`<rsp:Stream Name="stderr"/>`) is a
            // normal way for a server to say "no output on this stream"; skip it.
            if (xml[openEnd - 1] == '/')
            {
                // Resuming after the '>' moves past the self-closing tag so the next Stream is
                // found.
                searchFrom = openEnd + 1;
                continue;
            }

            var innerStart = openEnd + 1;
            // Without a matching close tag the scan stops, keeping whatever was appended before.
            var closeStart = FindCloseTag(xml, "Stream", innerStart);
            if (closeStart < 0)
            {
                break;
            }
            var b64 = xml[innerStart..closeStart].Trim();
            if (!string.IsNullOrWhiteSpace(b64))
            {
                // Each block is base64-decoded and fed through this builder's UTF-8 decoder, which
                // keeps a partial character until the next block completes it.
                var bytes = Convert.FromBase64String(b64);
                var decoder = StreamDecoders.GetValue(sb, _ => Encoding.UTF8.GetDecoder());
                var chars = new char[decoder.GetCharCount(bytes, 0, bytes.Length)];
                decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
                sb.Append(chars);
            }
            // Resuming at the close tag works because FindOpenTag skips "</", so the next open tag
            // found lies after it.
            searchFrom = closeStart; // next close tag (</…>) is beyond this
        }
    }

    // Write-Error text is wrapped in PowerShell CLIXML records:
    // `#< CLIXML<Objs …><S S="Error">Real message_x000D__x000A_</S></Objs>`.
    // Extract just the genuine Error/Warning payloads so diagnostics are legible.
    private static string CleanStdErr(string stderr)
    {
        // Collects the text of each CLIXML string record whose open tag mentions Error or Warning,
        // then joins them into one line.
        var issues = new List<string>();
        var search = 0;
        while (true)
        {
            // The space after "S" keeps this from matching other tags that merely start with S,
            // such as "<SD".
            var open = stderr.IndexOf("<S ", search, StringComparison.OrdinalIgnoreCase);
            if (open < 0)
            {
                break;
            }
            var openEnd = stderr.IndexOf('>', open);
            if (openEnd < 0)
            {
                break;
            }
            var closeStart = stderr.IndexOf("</S>", openEnd, StringComparison.OrdinalIgnoreCase);
            if (closeStart < 0)
            {
                break;
            }
            // The tag text is taken up to but not including '>', e.g. `<S S="Error"`, and is only
            // checked for Error or Warning.
            var tag = stderr[open..openEnd];
            if (tag.Contains("Error", StringComparison.OrdinalIgnoreCase) || tag.Contains("Warning", StringComparison.OrdinalIgnoreCase))
            {
                // Escaped line breaks are turned into plain text: "Real message_x000D__x000A_"
                // loses the CR, turns the LF into a space and trims to "Real message".
                var text = stderr[(openEnd + 1)..closeStart].Replace("_x000D_", string.Empty).Replace("_x000A_", " ").Trim();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    issues.Add(text);
                }
            }
            // Skips the four characters of "</S>" so the next search starts after this record.
            search = closeStart + 4;
        }
        // When no Error or Warning record had text, raw CLIXML is truncated to 300 characters; any
        // other stderr is only trimmed and collapsed.
        if (issues.Count > 0)
        {
            return CollapseWs(string.Join(" ", issues));
        }
        return stderr.Contains("CLIXML", StringComparison.OrdinalIgnoreCase)
            ? CollapseWs(Truncate(stderr, 300))
            : CollapseWs(stderr.Trim());
    }

    /// <summary>
    /// Uppercase hyphenated GUID text, used after "uuid:" in each MessageID.
    /// </summary>
    private static string NewUuid() => Guid.NewGuid().ToString("D").ToUpperInvariant();

    /// <summary>
    /// True when a line of the script output starts with the "OK:" success sentinel; an "OK:"
    /// inside another line (ROLE_OK:, an account name ending in "ok") does not count.
    /// </summary>
    internal static bool HasOkLine(string output) =>
        output.Split('\n').Any(l => l.Trim().StartsWith("OK:", StringComparison.Ordinal));

    private static string Truncate(string s, int max)
    {
        // Input at or below max is returned unchanged; longer input, e.g. 600 characters with max
        // 500, keeps the first 500 characters plus an ellipsis.
        return s.Length > max ? s[..max] + "…" : s;
    }

    #endregion
}

/// <summary>
/// Thrown when a WSMan envelope reports the WinRM operation timed out.
/// This is not a transport failure: it usually means the remote command has
/// not produced output yet and the client should keep polling until its own
/// deadline expires.
/// </summary>
internal sealed class WinRmOperationTimeoutException(string message) : Exception(message);

/// <summary>
/// Result of a WinRM round-trip that distinguishes stdout, stderr and exit code.
/// Produced by <see cref="WinRmHelper.InvokeWithResultAsync"/>.
/// </summary>
internal sealed record WinRmResult(string StdOut, string StdErr, int ExitCode);
