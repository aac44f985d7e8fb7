/*
 * Tallies target rows into an enabled count and three count groups: all targets, targets holding a
 * public certificate, and targets holding only an issued certificate. From builds the groups and
 * Count splits each group by last status.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// Counts for one set of targets: how many are configured (<see cref="Configured"/>), how many
/// are currently deployed, how many failed their last run, and how many are still pending.
/// <see cref="Configured"/> always equals
/// <see cref="Deployed"/> + <see cref="Failed"/> + <see cref="Pending"/>.
/// </summary>
public sealed record TargetCounts(int Configured, int Deployed, int Failed, int Pending);

/// <summary>
/// A pre-deployment breakdown of a configuration's targets: how many are enabled, the counts over
/// all targets, over the targets with a public certificate, and over the targets that have only an
/// issued (private) certificate. Each count group carries the same deployed/failed/pending split.
/// </summary>
public sealed record DeploymentTargetSummary(
    int Enabled,
    TargetCounts All,
    TargetCounts Public,
    TargetCounts Private)
{
    /// <summary>Builds a summary from the given target rows.</summary>
    public static DeploymentTargetSummary From(IEnumerable<Row> rows)
    {
        // Materialised once because the rows are scanned four times below; a one-shot sequence
        // would otherwise be exhausted after the first pass.
        var list = rows.ToList();

        // A row with both IDs counts as Public only, and a row with neither counts only in All.
        // For example, rows {public+issued, issued only, neither} give All 3, Public 1 and Private
        // 1.
        return new DeploymentTargetSummary(
            Enabled: list.Count(r => r.IsEnabled),
            All: Count(list),
            Public: Count(list.Where(r => r.PublicCertificateId.HasValue)),
            Private: Count(list.Where(r => r.IssuedCertificateId.HasValue && !r.PublicCertificateId.HasValue)));
    }

    private static TargetCounts Count(IEnumerable<Row> rows)
    {
        var list = rows.ToList();
        var deployed = list.Count(r => r.LastStatus is DeploymentTargetResultStatus.Success or DeploymentTargetResultStatus.AlreadyCorrect);
        var failed = list.Count(r => r.LastStatus is DeploymentTargetResultStatus.Failed or DeploymentTargetResultStatus.AssertionFailed);

        // Pending = the rest.
        var pending = list.Count - deployed - failed;

        // Any status outside the four named ones lands in Pending; for example, 5 rows with 2
        // deployed and 1 failed give Pending 2.
        return new TargetCounts(Configured: list.Count, Deployed: deployed, Failed: failed, Pending: pending);
    }

    /// <summary>One deployment target, carrying just the fields the summary tallies over.</summary>
    public readonly record struct Row(
        Guid? PublicCertificateId,
        Guid? IssuedCertificateId,
        DeploymentTargetResultStatus LastStatus,
        bool IsEnabled);
}
