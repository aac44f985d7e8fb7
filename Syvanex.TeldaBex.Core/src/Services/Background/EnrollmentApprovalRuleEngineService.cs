/*
 * Auto-decides pending certificate requests on each tick by running admin-defined rules against
 * them. RunOnceAsync loads the enabled rules and the pending requests whose template is loaded and
 * does not require approval, parses each CSR once for its subject DN, and walks the rules in the
 * order the repository returns them. Matches ANDs a rule's non-null conditions using ExtractCn,
 * SafeRegexMatch and IpMatchesCidr. The first matching rule approves or rejects through
 * EnrollmentService, then writes a rule-run record and an audit entry. A failure on one request is
 * logged and the loop moves on to the next request.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Background;

public sealed class EnrollmentApprovalRuleEngineService : PeriodicBackgroundServiceBase<EnrollmentApprovalRuleEngineOptions>
{
    private readonly ILogger<EnrollmentApprovalRuleEngineService> _logger;

    public EnrollmentApprovalRuleEngineService(
        IServiceScopeFactory scopeFactory,
        IOptions<EnrollmentApprovalRuleEngineOptions> options,
        ILogger<EnrollmentApprovalRuleEngineService> logger)
        : base(scopeFactory, options, logger) => _logger = logger;

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        // Every dependency comes from the provider passed in for this run, so it lives only for
        // this tick.
        var approvalRepo = scoped.GetRequiredService<IEnrollmentApprovalRuleRepository>();
        var enrollRepo   = scoped.GetRequiredService<IEnrollmentRequestRepository>();
        var enrollment   = scoped.GetRequiredService<EnrollmentService>();
        var audit        = scoped.GetRequiredService<IAuditRepository>();
        var caEngine     = scoped.GetRequiredService<ICaEngine>();

        // Load enabled rules.
        var rules = await approvalRepo.GetEnabledAsync(ct);
        // With no rules no request could match, so the pending query is never made.
        if (rules.Count == 0)
        {
            _logger.LogDebug("ApprovalRuleEngine tick: no enabled rules configured.");
            return;
        }

        // Load pending requests for auto-enroll templates only.
        var pending = (await enrollRepo.GetPendingAsync(ct))
            .Where(r => r.Template is not null && !r.Template.RequiresApproval)
            .ToList();

        // Requests on templates that require approval, or whose template is not loaded, are left
        // for manual review and never reach the rules.
        if (pending.Count == 0)
        {
            _logger.LogDebug("ApprovalRuleEngine tick: no pending auto-enroll requests.");
            return;
        }

        _logger.LogInformation(
            "ApprovalRuleEngine tick: evaluating {Pending} pending request(s) against {Rules} rule(s).",
            pending.Count, rules.Count);

        var approved = 0;
        var rejected = 0;

        foreach (var request in pending)
        {
            // Cancellation is checked only between requests; requests already approved or rejected
            // in this tick stay that way.
            ct.ThrowIfCancellationRequested();

            // Parse the subject DN once per request.
            string? subjectDn = null;
            // If parsing throws, subjectDn stays null: SubjectPattern rules then cannot match, and
            // FqdnPattern rules fall back to RequestedBy.
            try { subjectDn = caEngine.ParseCsr(request.CsrPem).SubjectDn; }
            catch { /* unparseable CSR — leave subjectDn null so SubjectPattern rules won't match */ }

            // Example: with rules A (no match), B (match) and C (match), only B acts, and C is
            // never evaluated for this request.
            foreach (var rule in rules)
            {
                if (!Matches(rule, request, subjectDn)) continue;

                if (rule.Action == ApprovalRuleAction.AutoApprove)
                {
                    try
                    {
                        // The actor string "system:rule:<name>" names the rule in the enrollment
                        // change, the run record and the audit entry; the rule's IssuingCaId is
                        // passed through to the approval.
                        await enrollment.ApproveAsync(request.Id, $"system:rule:{rule.Name}",
                            ruleIssuingCaId: rule.IssuingCaId, ct: ct);
                        // Counted as soon as the approval call returns, before the run and audit
                        // writes; if one of those writes throws, the request still counts as
                        // approved and the error is logged as an approval failure.
                        approved++;

                        await approvalRepo.AddRunAsync(new EnrollmentApprovalRuleRun
                        {
                            RuleId              = rule.Id,
                            EnrollmentRequestId = request.Id,
                            ActionTaken         = ApprovalRuleAction.AutoApprove,
                            Notes               = $"Auto-approved by rule '{rule.Name}'.",
                        }, ct);

                        await audit.AddAsync(new AuditLogEntry
                        {
                            EventType    = "Enrollment.AutoApproved",
                            ActorIdentity = $"system:rule:{rule.Name}",
                            ResourceId   = request.Id,
                            ResourceType = "EnrollmentRequest",
                            Description  = $"Enrollment request auto-approved by rule '{rule.Name}' (priority {rule.Priority}).",
                        }, ct);
                    }
                    catch (Exception ex)
                    {
                        // Caught per request so one failure does not stop the tick; the break
                        // below still runs, so no later rule is tried for this request.
                        _logger.LogError(ex,
                            "Failed to auto-approve enrollment request {RequestId} via rule '{Rule}'.",
                            request.Id, rule.Name);
                    }
                }
                else // AutoReject
                {
                    try
                    {
                        // Any action other than AutoApprove takes this branch.
                        await enrollment.RejectAsync(request.Id, $"system:rule:{rule.Name}",
                            $"Auto-rejected by rule '{rule.Name}'.", ct);
                        rejected++;

                        await approvalRepo.AddRunAsync(new EnrollmentApprovalRuleRun
                        {
                            RuleId              = rule.Id,
                            EnrollmentRequestId = request.Id,
                            ActionTaken         = ApprovalRuleAction.AutoReject,
                            Notes               = $"Auto-rejected by rule '{rule.Name}'.",
                        }, ct);

                        await audit.AddAsync(new AuditLogEntry
                        {
                            EventType    = "Enrollment.AutoRejected",
                            ActorIdentity = $"system:rule:{rule.Name}",
                            ResourceId   = request.Id,
                            ResourceType = "EnrollmentRequest",
                            Description  = $"Enrollment request auto-rejected by rule '{rule.Name}' (priority {rule.Priority}).",
                        }, ct);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "Failed to auto-reject enrollment request {RequestId} via rule '{Rule}'.",
                            request.Id, rule.Name);
                    }
                }

                // First matching rule wins — stop evaluating further rules for this request.
                break;
            }
        }

        // Unmatched is derived, not counted: pending minus approved minus rejected, so requests
        // whose action threw are included. Example: 10 pending, 3 approved, 2 rejected and 1
        // failed gives unmatched=5.
        _logger.LogInformation(
            "ApprovalRuleEngine tick complete: approved={Approved}, rejected={Rejected}, unmatched={Unmatched}.",
            approved, rejected, pending.Count - approved - rejected);
    }

    /// <summary>
    /// Returns true when every non-null condition on <paramref name="rule"/> matches <paramref name="request"/>.
    /// An empty rule (all conditions null) matches everything.
    /// </summary>
    private static bool Matches(EnrollmentApprovalRule rule, EnrollmentRequest request, string? subjectDn)
    {
        // 1. Template
        if (rule.TemplateId.HasValue && rule.TemplateId.Value != request.TemplateId)
            return false;

        // 2. Protocol
        if (rule.AllowedProtocol.HasValue && rule.AllowedProtocol.Value != request.Protocol)
            return false;

        // 3. FQDN / SAN hostname pattern — match against the CN portion of the CSR Subject DN.
        //    Falls back to RequestedBy if CN cannot be extracted.
        if (!string.IsNullOrWhiteSpace(rule.FqdnPattern))
        {
            // CN is tried first, then RequestedBy, then the empty string, so the pattern always
            // has an input; a pattern such as ".*" still matches a request that has neither.
            var cn = ExtractCn(subjectDn) ?? request.RequestedBy ?? string.Empty;
            // The pattern is unanchored, so "example\.test" also matches "web01.example.test"; an
            // exact match needs ^ and $.
            if (!SafeRegexMatch(rule.FqdnPattern, cn))
                return false;
        }

        // 4. Subject DN pattern
        if (!string.IsNullOrWhiteSpace(rule.SubjectPattern))
        {
            // Matched against the whole DN string as the CSR parser returned it.
            if (subjectDn is null || !SafeRegexMatch(rule.SubjectPattern, subjectDn))
                return false;
        }

        // 5. Requestor IP CIDR
        if (!string.IsNullOrWhiteSpace(rule.IpCidr))
        {
            // A request with no recorded IP never matches an IpCidr rule.
            if (!IpMatchesCidr(request.RequestorIpAddress, rule.IpCidr))
                return false;
        }

        // Reached only when every configured condition passed.
        return true;
    }

    // Extract the "CN=xxx" value from a comma-delimited DN string.
    private static string? ExtractCn(string? subjectDn)
    {
        // Example: "OU=Ops, CN=web01.example.test, C=US" splits on commas, and the first part
        // starting with CN= in any case yields "web01.example.test"; the result is null when no
        // part starts with CN=.
        if (string.IsNullOrWhiteSpace(subjectDn)) return null;
        foreach (var part in subjectDn.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..].Trim();
        }
        return null;
    }

    // Use the 200 ms timeout to prevent ReDoS from admin-provided patterns.
    private static bool SafeRegexMatch(string pattern, string input)
    {
        try
        {
            // Regex.IsMatch throws RegexMatchTimeoutException after 200 ms and ArgumentException
            // for a malformed pattern, and the catch below turns both into false.
            return Regex.IsMatch(input, pattern,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200));
        }
        catch
        {
            // If the pattern is invalid or times out, treat as no-match.
            return false;
        }
    }

    // Pure managed CIDR match (IPv4 or IPv6) — no native call.
    // Returns false if ip is null, or if either fails to parse.
    private static bool IpMatchesCidr(string? ip, string cidr)
    {
        // A null, empty or whitespace IP never matches.
        if (string.IsNullOrWhiteSpace(ip)) return false;
        try
        {
            // Handle bare IP without prefix (exact string comparison).
            if (!cidr.Contains('/'))
                return ip.Trim() == cidr.Trim();

            // Anything that fails here throws and is caught as no-match, including a prefix longer
            // than the address: /40 on IPv4 indexes past its 4 bytes.
            var parts  = cidr.Split('/');
            var network = IPAddress.Parse(parts[0]);
            var bits    = int.Parse(parts[1]);
            var addr    = IPAddress.Parse(ip.Trim());

            // An IPv4 address never matches an IPv6 range or the reverse, and that includes
            // IPv4-mapped IPv6 addresses.
            if (addr.AddressFamily != network.AddressFamily) return false;

            var netBytes  = network.GetAddressBytes();
            var addrBytes = addr.GetAddressBytes();

            var fullBytes  = bits / 8;
            var remainBits = bits % 8;

            for (var i = 0; i < fullBytes; i++)
                if (netBytes[i] != addrBytes[i]) return false;

            if (remainBits > 0)
            {
                // Shifting 0xFF left by 8 - remainBits and casting to byte keeps the top
                // remainBits bits; for example, remainBits=3 gives 0xE0.
                var mask = (byte)(0xFF << (8 - remainBits));
                if ((netBytes[fullBytes] & mask) != (addrBytes[fullBytes] & mask))
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
