/*
 * The second group holds the names the SCEP HTTP surface maps; the aliases give the service's
 * challenge and CA outcomes under those names.
 */
namespace Syvanex.TeldaBex.Core.Services.Scep;

public enum ScepEnrollOutcome
{
    Issued,
    Pending,
    Rejected,
    TemplateNotFound,
    CaNotInitialised,
    BadChallenge,
    ExpiredChallenge,
    UsedChallenge,
    RevokedChallenge,
    IdentityMismatch,
    ProvisioningFailed,
    TransientError,

    Replayed,
    ChallengeMismatch,
    RenewalUnknown,
    ValidityOutOfBounds,
    EndpointNotFound,
    ChallengeInvalid = BadChallenge,
    ChallengeExpired = ExpiredChallenge,
    ChallengeReused = UsedChallenge,
    BackendNotConfigured = CaNotInitialised
}
