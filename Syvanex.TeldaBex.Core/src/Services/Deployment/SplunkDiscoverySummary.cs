/*
 * Positional record with value equality: Web, Hec and MgmtRequireClientCert are required, and the
 * other management fields default to null.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment;

public sealed record SplunkDiscoverySummary(
  SplunkSurfaceSummary Web,
  SplunkSurfaceSummary Hec,
  bool? MgmtRequireClientCert,
  int? MgmtPort = null,
  string? ResolvedSplunkHome = null,
  SplunkSurfaceSummary? Mgmt = null,
  string? MgmtKvStoreBlock = null);
