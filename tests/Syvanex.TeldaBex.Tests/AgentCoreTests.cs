/*
 * Exercises the agent's HTTP clients end to end against a loopback listener that stands in for the
 * server. The first test drives the machine client through bootstrap, enrolment, status polling
 * and heartbeats, and checks how each HTTP status and JSON answer becomes an outcome value. The
 * second runs a relay dispatcher on a named pipe and talks to it through the pipe-backed user
 * client. Each user call crosses the pipe, is checked against the identity FixedPeer reports, and
 * only then reaches the listener. StubServer records each Authorization header in arrival order,
 * and the assertions read that list to see how a call authenticated.
 */
using System.IO.Pipes;
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Http;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

namespace Syvanex.TeldaBex.Tests;

public class AgentCoreTests
{
    /// <summary>
    /// Certificate JSON shared by the issued enrolment answer and the approved status answer; the
    /// assertions only read back its serial number.
    /// </summary>
    private const string Cert =
        """{"serialNumber":"01","thumbprint":"AB","certificatePem":"PEM","chainPem":"","notBefore":"2026-01-01T00:00:00Z","notAfter":"2027-01-01T00:00:00Z"}""";

    [Fact]
    public async Task MachineClientMapsServerAnswersToOutcomes()
    {
        // Each Guid selects one branch of the stub, because requests are routed by the Guid the
        // path ends with. A fresh Guid matches none of them and falls through to 404.
        Guid pending = Guid.NewGuid(), approved = Guid.NewGuid(), rejected = Guid.NewGuid(), device = Guid.NewGuid();
        // The switch arms are tried in order. Bootstrap answers 401 when no Authorization header
        // came and 403 when one did, which separates an unauthenticated attempt from a refused
        // token.
        using var server = new StubServer(r => r.Url!.AbsolutePath switch
        {
            "/agent/bootstrap" => (r.Headers["Authorization"] is null ? 401 : 403, "{}"),
            "/agent/enrollment" => (201, $$"""{"requestId":"{{pending}}","status":"Issued","certificate":{{Cert}}}"""),
            var p when p.EndsWith(pending.ToString()) => (200, """{"status":"Pending"}"""),
            var p when p.EndsWith(approved.ToString()) => (200, $$"""{"status":"Approved","certificate":{{Cert}}}"""),
            var p when p.EndsWith(rejected.ToString()) => (200, """{"status":"Rejected","reviewComment":"no"}"""),
            var p when p.EndsWith(device + "/heartbeat") => (200, """{"pendingCommand":"Disable","agentSettings":{"userKeySize":4096}}"""),
            _ => (404, ""),
        });
        // The client takes its HttpClient from the stub's factory, so every call lands on the
        // loopback listener.
        var client = new TeldaBexClient(server.Factory, new NoOpMachineKerberos(), NullLogger<TeldaBexClient>.Instance);

        var bootstrap = await client.BootstrapAsync(new BootstrapRequest { CsrPem = "csr", Fqdn = "h" }, "token");
        Assert.Equal(BootstrapOutcome.TokenInvalid, bootstrap.Outcome);
        // The Kerberos attempt ends in 401, so the token is sent again as Bearer, which the server refuses.
        Assert.Equal("Bearer token", server.Authorizations.Last());

        var issued = await client.EnrollAsync(new EnrollmentSubmission("csr", Guid.NewGuid(), null));
        Assert.Equal((EnrollmentOutcome.Issued, "01"), (issued.Outcome, issued.Certificate!.SerialNumber));
        // A server status of Pending is expected as PendingApproval, while Approved with a
        // certificate is expected as Issued.
        Assert.Equal(EnrollmentOutcome.PendingApproval, (await client.GetEnrollmentStatusAsync(pending)).Outcome);
        Assert.Equal(EnrollmentOutcome.Issued, (await client.GetEnrollmentStatusAsync(approved)).Outcome);
        var refused = await client.GetEnrollmentStatusAsync(rejected);
        Assert.Equal((EnrollmentOutcome.Rejected, "no"), (refused.Outcome, refused.Reason));
        // The stub answers 404 for an unknown request id, and the client is expected to report
        // that as NotFound rather than throw.
        Assert.Equal(EnrollmentOutcome.NotFound, (await client.GetEnrollmentStatusAsync(Guid.NewGuid())).Outcome);

        var beat = await client.SendHeartbeatAsync(device, "1.0", "h");
        // The tuple compares status, command and a nested settings value in one assertion;
        // AgentSettings must be non-null for the member access to succeed.
        Assert.Equal((HeartbeatStatus.Ok, "Disable", 4096), (beat.Status, beat.PendingCommand, beat.AgentSettings!.UserKeySize));
        // Any other device id misses the heartbeat arm and gets 404, which is expected as
        // DeviceNotFound.
        Assert.Equal(HeartbeatStatus.DeviceNotFound, (await client.SendHeartbeatAsync(Guid.NewGuid(), "1.0")).Status);
    }

    [Fact]
    public async Task RelayCarriesUserCallsToTheServer()
    {
        var requestId = Guid.NewGuid();
        // Filled in by the handler so the test can inspect the JSON the relay forwarded for
        // enrolment.
        string? enrolBody = null;
        using var server = new StubServer(r =>
        {
            // Heartbeats are answered directly. Every other request is treated as the enrolment
            // call, and its body is read before the 202 reply.
            if (r.Url!.AbsolutePath.EndsWith("/heartbeat")) return (200, """{"pendingCommand":"None"}""");
            enrolBody = new StreamReader(r.InputStream).ReadToEnd();
            return (202, $$"""{"requestId":"{{requestId}}","status":"PendingApproval"}""");
        });
        // Shared by the test and the dispatcher: raising a request here is what makes a later
        // relayed heartbeat carry ClearAndReenroll.
        var broadcast = new UserReenrollBroadcast();
        // The dispatcher's user client calls the listener directly; the last argument is the
        // Negotiate target handed back to pipe clients.
        var dispatcher = new RelayDispatcher(
            new UserAgentClient(server.Factory.CreateClient(""), NullLogger<UserAgentClient>.Instance),
            NullLogger<RelayDispatcher>.Instance, broadcast, "HTTP/server.corp.example");

        // A random pipe name keeps concurrent runs from connecting to each other's relay.
        var pipe = "teldabex-test-" + Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource();
        // Serves one connection at a time. Each pass opens a single-instance pipe, waits for a
        // client, hands the connection to the dispatcher and disposes the pipe before listening
        // again.
        var relay = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                await using var conn = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await conn.WaitForConnectionAsync(stop.Token);
                await dispatcher.HandleConnectionAsync(conn, new FixedPeer(), stop.Token);
            }
        });
        // The user-side client only knows the pipe name, so every call below goes through the
        // dispatcher above.
        var client = new RelayUserAgentClient(new NamedPipeRelayTransport(pipe), 10, NullLogger<RelayUserAgentClient>.Instance);

        // The stub never returns this string, so it can only come from the dispatcher's own
        // configuration.
        Assert.Equal("HTTP/server.corp.example", await client.GetNegotiateTargetAsync());

        // The UPN matches the one FixedPeer reports, so the dispatcher forwards the request. The
        // last argument is expected to reach the server as the Negotiate credential.
        var enrolled = await client.EnrollUserAsync(new UserEnrollmentSubmission("csr", "alice@corp.example", Guid.NewGuid(), null, "dG9r"));
        Assert.Equal((EnrollmentOutcome.PendingApproval, requestId), (enrolled.Outcome, enrolled.RequestId));
        Assert.Equal("Negotiate dG9r", server.Authorizations.Last());
        Assert.Contains("\"upn\":\"alice@corp.example\"", enrolBody);

        // Another user's UPN is refused by the machine agent, without reaching the server.
        var foreign = await client.EnrollUserAsync(new UserEnrollmentSubmission("csr", "bob@corp.example", Guid.NewGuid(), null, null));
        Assert.Equal(EnrollmentOutcome.Rejected, foreign.Outcome);
        // Exactly one Negotiate header reached the listener, from the matching enrolment, so the
        // mismatched request stopped at the dispatcher.
        Assert.Equal(1, server.Authorizations.Count(a => a.StartsWith("Negotiate")));

        // The stub always answers None, so ClearAndReenroll in the first heartbeat can only come
        // from this broadcast. The second heartbeat shows the request is handed out once.
        broadcast.RequestForAllUsers(DateTimeOffset.UtcNow);
        Assert.Equal("ClearAndReenroll", (await client.SendHeartbeatAsync(Guid.NewGuid(), null)).PendingCommand);
        Assert.Equal("None", (await client.SendHeartbeatAsync(Guid.NewGuid(), null)).PendingCommand);

        // Cancelling ends the accept loop, which is waiting in WaitForConnectionAsync.
        stop.Cancel();
        // WhenAny waits for the loop to finish without rethrowing the cancellation exception it
        // ends with.
        await Task.WhenAny(relay);
    }

    /// <summary>
    /// Reports the same identity for every pipe client; the dispatcher compares submitted UPNs
    /// against it.
    /// </summary>
    private sealed class FixedPeer : IRelayPeerResolver
    {
        public Task<RelayPeerIdentity> ResolveAsync(CancellationToken ct)
            => Task.FromResult(new RelayPeerIdentity("uid 1000", "alice@corp.example"));
    }

    /// <summary>Loopback HTTP listener answering each request with the handler's status and JSON.</summary>
    private sealed class StubServer : IDisposable, IHttpClientFactory
    {
        private readonly HttpListener _listener = new();
        private readonly Uri _base;
        public List<string> Authorizations { get; } = [];
        public IHttpClientFactory Factory => this;

        /// <summary>
        /// Binds the listener to a loopback port and starts a background loop that serves requests
        /// one at a time while the listener is open.
        /// </summary>
        public StubServer(Func<HttpListenerRequest, (int Status, string Body)> handler)
        {
            var port = FreePort();
            _base = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(_base.ToString());
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var ctx = await _listener.GetContextAsync();
                    // Recorded before the handler runs, with an empty string when no header came,
                    // so Authorizations keeps one entry per request in arrival order.
                    Authorizations.Add(ctx.Request.Headers["Authorization"] ?? "");
                    var (status, body) = handler(ctx.Request);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json";
                    var bytes = Encoding.UTF8.GetBytes(body);
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    // Closing the response completes it, and the client's pending call returns.
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Every client shares the listener's base address whatever name is asked for, so relative
        /// paths such as /agent/bootstrap resolve against it.
        /// </summary>
        public HttpClient CreateClient(string name) => new() { BaseAddress = _base };

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync fail, which ends the serving
        /// loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
