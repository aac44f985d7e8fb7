/*
 * Turns stored JSON text and uploaded files into values for API responses. Each JSON helper
 * returns null instead of throwing when its input is null or unparsable, so bad stored data looks
 * the same as missing data. The authorization summary maps each domain to its status and first
 * challenge error.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Fido2NetLib;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    // Parses a JSONB column value into a JsonElement for embedding directly in the response,
    // avoiding the double-serialization that would result from returning a JSON string.
    private static object? ParseJsonOrNull(string? json)
    {
        if (json is null) return null;
        // Any parse error, including malformed text, is swallowed and yields null rather than
        // failing the response.
        try { return JsonSerializer.Deserialize<object>(json); }
        catch { return null; }
    }

    private static List<string>? ParseStringListOrNull(string? json)
    {
        if (json is null) return null;
        // An array holding non-string items throws here and so also ends in null.
        try { return JsonSerializer.Deserialize<List<string>>(json); }
        catch { return null; }
    }

    private static Dictionary<string, object>? MapAuthorizationStatuses(
        string? authorizationsJson)
    {
        if (string.IsNullOrWhiteSpace(authorizationsJson))
            return null;

        try
        {
            // A root that isn't an array makes AsArray throw, which the catch below turns into
            // null.
            var array = System.Text.Json.Nodes.JsonNode.Parse(authorizationsJson)?.AsArray();
            if (array is null) return null;

            // Keys ignore case, so a domain repeated with different casing overwrites the earlier
            // entry.
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in array)
            {
                var identifier = node?["identifier"]?["value"]?.GetValue<string>();
                if (string.IsNullOrEmpty(identifier)) continue;

                var status = node?["status"]?.GetValue<string>() ?? "unknown";
                string? error = null;
                // Takes the first challenge whose error has a detail or type, preferring detail;
                // for example, challenges [{}, {error:{type:"t"}}] give "t".
                foreach (var challenge in node?["challenges"]?.AsArray() ?? [])
                {
                    var errNode = challenge?["error"];
                    if (errNode is not null)
                    {
                        error = errNode["detail"]?.GetValue<string>() ?? errNode["type"]?.GetValue<string>();
                        if (error is not null) break;
                    }
                }

                result[identifier] = new { Status = status, Error = error };
            }

            // When no entry has a usable identifier, this returns null rather than an empty map.
            return result.Count > 0 ? result : null;
        }
        catch { return null; }
    }

    internal static async Task<byte[]?> ReadFormFileBytesAsync(IFormFile f, CancellationToken ct)
    {
        // A null or empty upload returns null, so callers never get a zero-length array.
        if (f is null || f.Length == 0) return null;
        using var ms = new MemoryStream();
        await f.CopyToAsync(ms, ct);
        return ms.ToArray();
    }
}
