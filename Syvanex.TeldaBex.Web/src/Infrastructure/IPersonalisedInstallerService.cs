/*
 * Builds personalised agent installer bundles; PersonalisedInstallerService implements it.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>Assembles an agent installer bundle with its own enrolment token.</summary>
public interface IPersonalisedInstallerService
{
    Task<PersonalisedInstallerResult> CreateAsync(PersonalisedInstallerRequest request, string? createdBy, CancellationToken ct = default);
}
