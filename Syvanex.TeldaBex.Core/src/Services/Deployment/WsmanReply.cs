using System.Net.Http.Headers;
using System.Net.Security;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>Result of a single WSMan POST: status, success flag, body, WWW-Authenticate.</summary>
internal readonly record struct WsmanReply(int StatusCode, bool IsSuccess, string Text, string WwwAuthenticate);
