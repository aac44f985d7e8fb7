/*
 * Pairs a SAN type name with its value inside certificate responses.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed record SubjectAlternativeNameDto(string Type, string Value);
