namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Captured from the incoming SCEP request: the transactionID and the sender nonce,
/// used when constructing the response envelope.
/// </summary>
public sealed record ScepResponseContext(string TransactionId, byte[] SenderNonce);
