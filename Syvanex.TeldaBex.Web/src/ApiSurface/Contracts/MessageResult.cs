/*
 * Carries a single human-readable message string back to API callers.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed record MessageResult(string Message);
