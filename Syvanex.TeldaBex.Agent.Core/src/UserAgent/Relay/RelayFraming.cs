/*
 * The relay's wire format between RelayUserAgentClient and RelayDispatcher: one request and one
 * response per connection, each a 4-byte big-endian length followed by that many bytes of UTF-8
 * JSON. A response carries either the answer for the method asked or an error text.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Http;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

internal sealed record RelayRequest(
    RelayMethod Method,
    Guid? DeviceId = null,
    string? AgentVersion = null,
    UserEnrollmentSubmission? Submission = null,
    Guid? RequestId = null);

internal sealed record RelayResponse(
    HeartbeatResponse? Heartbeat = null,
    EnrollmentResult? Enrollment = null,
    string? Target = null,
    string? Error = null);

internal static class RelayFraming
{
    /// <summary>Any local user can connect, so a frame's size is bounded before it is allocated.</summary>
    private const int MaxFrameBytes = 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, JsonOpts);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(body, ct);
        await stream.FlushAsync(ct);
    }

    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length is < 0 or > MaxFrameBytes)
            throw new InvalidDataException($"Relay frame of {length} bytes refused.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct);
        return JsonSerializer.Deserialize<T>(body, JsonOpts);
    }
}
