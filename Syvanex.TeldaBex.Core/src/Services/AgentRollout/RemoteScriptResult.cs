namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

/// <summary>What a small remote PowerShell script reported back: its stdout, stderr and exit code.</summary>
public sealed record RemoteScriptResult(string StdOut, string StdErr, int ExitCode);
