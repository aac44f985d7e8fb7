namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Thrown by <see cref="IActiveDirectoryProvisioner"/>.PreCreateComputerAsync when an AD
/// principal with the requested sAMAccountName already exists in the target domain.
/// </summary>
public sealed class AdNameCollisionException(string message, Exception? inner = null) : Exception(message, inner);
