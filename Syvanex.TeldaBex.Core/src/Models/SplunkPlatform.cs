/*
 * The operating system a Splunk server runs on; Linux is reached over SSH, Windows over WinRM.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum SplunkPlatform
{
    Linux,
    Windows
}
