namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// The licence server's verdict on this install.
/// </summary>
public enum CallHomeVerdict { None, Active, Revoked, Suspended, Overdue, NotActivated }
