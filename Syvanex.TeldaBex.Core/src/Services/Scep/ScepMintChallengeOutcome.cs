/*
 * Success, Unauthorized and BackendDisabled are the names the SCEP HTTP surface uses for Minted,
 * BadCredentials and NotEnabled.
 */
namespace Syvanex.TeldaBex.Core.Services.Scep;

public enum ScepMintChallengeOutcome
{
    Minted,
    EndpointNotFound,
    NotEnabled,
    NotConfigured,
    BadCredentials,
    TemplateUnavailable,
    Success = Minted,
    Unauthorized = BadCredentials,
    BackendDisabled = NotEnabled
}
