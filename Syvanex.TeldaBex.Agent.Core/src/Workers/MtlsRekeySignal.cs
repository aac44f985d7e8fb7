/*
 * Holds one shared pending flag that one caller sets and others read or clear atomically. Any
 * number of requests before a consume collapse into a single pending re-key, and each consume
 * returns true to only one caller.
 */
using System.Threading;

namespace Syvanex.TeldaBex.Agent.Core.Workers;

/// <summary>
/// Single-shot signal that the server has requested an mTLS re-key (the Agent Identity CA
/// rolled). Set by <see cref="HeartbeatWorker"/> when a heartbeat response carries
/// <c>mtlsRekeyRequested = true</c>; consumed by the renewal worker rather than the
/// enrollment worker enrolling inline and blocking heartbeats.
/// </summary>
/// <remarks>
/// Idempotent: re-requesting while a re-key is already pending is harmless. Thread-safe via
/// interlocked exchange.
/// </remarks>
public sealed class MtlsRekeySignal
{
    /// <summary>
    /// 0 means idle and 1 means pending. Every access goes through Interlocked, so readers on other
    /// threads see the latest value.
    /// </summary>
    private int _pending;

    /// <summary>Records a re-key request. Safe to call repeatedly.</summary>
    public void Request() => Interlocked.Exchange(ref _pending, 1);

    /// <summary>True when a re-key has been requested and not yet consumed.</summary>
    public bool Peek() => Interlocked.CompareExchange(ref _pending, 0, 0) == 1;

    /// <summary>
    /// Atomically clears the pending request. Returns true when one was pending —
    /// i.e. the caller should perform a key-rotating enrollment this tick.
    /// </summary>
    public bool ConsumeIfRequested() => Interlocked.Exchange(ref _pending, 0) == 1;
}
