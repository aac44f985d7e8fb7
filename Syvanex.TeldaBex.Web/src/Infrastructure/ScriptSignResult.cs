/*
 * Carries a signing outcome: success flag, signed script text or an error message.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure;

public sealed record ScriptSignResult(bool Succeeded, string? SignedScript, string? Error);
