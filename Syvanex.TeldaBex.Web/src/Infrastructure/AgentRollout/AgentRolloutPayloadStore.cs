/*
 * Saves an install job's MSI and config XML under a per-job folder in the system temp directory.
 * The runner can then load them on a later tick with Read and remove them with Delete when the job
 * is finalized. Read rebuilds the payload from whatever files it finds, taking their names from
 * disk.
 */
using Syvanex.TeldaBex.Core.Services.AgentRollout;

namespace Syvanex.TeldaBex.Web.Infrastructure.AgentRollout;

/// <summary>
/// Short-lived on-disk copies of a job's installer MSI and config XML, so the hosted
/// <see cref="AgentRolloutJobRunnerService"/> can read them back outside of the request that submitted the job — the
/// <see cref="AgentPushPayload"/> would otherwise be disposed when the request completes, long before a large job
/// finishes running. Every install job payload is per-job scoped and the runner cleans it up via <see cref="Delete"/> in
/// <c>FinalizeIfDone</c> once every host of the job is in a terminal status. A crash before <c>FinalizeIfDone</c> leaves
/// a stray directory in the temp folder.
/// </summary>
public static class AgentRolloutPayloadStore {
    /// <summary>
    /// The folder is &lt;temp&gt;/teldabex-rollout/&lt;jobId&gt;, so each job has its own folder and
    /// jobs never share files.
    /// </summary>
    private static string DirectoryFor(Guid jobId)
        => Path.Combine(Path.GetTempPath(), "teldabex-rollout", jobId.ToString());

    public static void Write(Guid jobId, AgentPushPayload payload) {
        var dir = DirectoryFor(jobId);
        // CreateDirectory does nothing if the folder already exists. A second Write with the same
        // file names overwrites the earlier files.
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, payload.MsiFileName), payload.MsiBytes);
        File.WriteAllText(Path.Combine(dir, payload.ConfigFileName), payload.ConfigXml);
    }

    /// <summary>Returns null if the payload is gone (cleaned up after a prior run of this job, or incomplete).</summary>
    public static AgentPushPayload? Read(Guid jobId) {
        var dir = DirectoryFor(jobId);
        if (!Directory.Exists(dir)) {
            return null;
        }
        // Takes the first .msi and the first .xml it finds. If either is missing, for example
        // after a partial Write, the payload counts as gone.
        var msiPath = Directory.EnumerateFiles(dir, "*.msi").FirstOrDefault();
        var xmlPath = Directory.EnumerateFiles(dir, "*.xml").FirstOrDefault();
        if (msiPath is null || xmlPath is null) {
            return null;
        }
        return new AgentPushPayload(Path.GetFileName(msiPath), File.ReadAllBytes(msiPath), Path.GetFileName(xmlPath), File.ReadAllText(xmlPath));
    }

    public static void Delete(Guid jobId) {
        try {
            var dir = DirectoryFor(jobId);
            if (Directory.Exists(dir)) {
                // Deletes recursively, so the whole job folder goes, including any extra files in
                // it.
                Directory.Delete(dir, true);
            }
        }
        catch {
            // Best-effort cleanup.
        }
    }
}
