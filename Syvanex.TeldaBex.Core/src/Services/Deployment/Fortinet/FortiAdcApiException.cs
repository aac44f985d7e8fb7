/*
 * Exception that carries only a message describing a failed REST call.
 */
using System;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;

/// <summary>
/// A FortiADC REST call that did not return success.
/// </summary>
public sealed class FortiAdcApiException : Exception
{
    public FortiAdcApiException(string message) : base(message)
    {
    }
}
