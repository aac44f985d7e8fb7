/*
 * Heartbeat results; DeviceNotFound is kept distinct from a transient failure.
 */
namespace Syvanex.TeldaBex.Agent.Core.Http;

public enum HeartbeatStatus
{
    Ok,
    DeviceNotFound,
    TransientFailure,
}
