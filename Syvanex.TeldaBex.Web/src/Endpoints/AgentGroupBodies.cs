/*
 * Declares the request body records for group rules, group settings and server chain fetches;
 * every member is nullable, so a value the caller leaves out arrives as null and must be checked
 * before use.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record AgentGroupRuleBody(
    string? Field, string? Operator, string? Value,
    string? CombineWith, int? SortOrder);

/// <summary>
/// The Mac profile members default to null, so positional construction can stop after
/// EnableWinRmHttps.
/// </summary>
internal sealed record AgentGroupBody(
    string? Name, string? Description,
    Guid? MachineTemplateId, Guid? UserTemplateId,
    int? Priority, bool? EnrollmentEnabled,
    bool? EnableWinRmHttps,
    bool? MacProfileEnabled = null,
    string? MacProfileSsid = null,
    string? MacProfileEncryptionType = null,
    string? MacProfileTrustedServerNames = null,
    bool? MacProfileAutoJoin = null,
    bool? MacProfileHiddenNetwork = null,
    string? MacProfileExtraCaIds = null,
    string? MacProfileExtraCaPems = null,
    string? MacProfileAuthMode = null,
    bool? MacProfileDisableMacRandomization = null);

/// <summary>TLS chain fetch body: host plus optional port.</summary>
internal sealed record FetchServerChainBody(string? Host, int? Port);
