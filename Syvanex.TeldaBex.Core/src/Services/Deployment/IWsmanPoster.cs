/*
 * Posts one WS-Management SOAP envelope and returns the reply: PlainWsmanPoster over HTTPS,
 * SealedWsmanPoster over HTTP with NTLM message sealing.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment;

internal interface IWsmanPoster : IDisposable
{
    Task<WsmanReply> PostAsync(string url, string soap, CancellationToken ct);
}
