/*
 * Synchronously supplies a UPN string, with no cancellation.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Workers;

public interface IUpnProvider
{
    string GetUpn();
}
