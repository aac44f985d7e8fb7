/*
 * Records which push ports answered on a host and derives whether each push route is usable, e.g.
 * 135 open but 445 closed rules out WMI/SMB.
 */
namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

/// <summary>Which of the push-related ports answered on a host.</summary>
public sealed record PushPorts(bool Rpc135, bool Smb445, bool WinRmHttp5985, bool WinRmHttps5986)
{
    /// <summary>WMI/SMB push needs both RPC (135) and SMB (445).</summary>
    public bool CanUseWmiSmb => Rpc135 && Smb445;

    /// <summary>WinRM works over either HTTP (5985) or HTTPS (5986).</summary>
    public bool CanUseWinRm => WinRmHttp5985 || WinRmHttps5986;

    public string Summary()
    {
        // Prints each port as "open" or "closed", so all four states appear in one fixed-order
        // line.
        static string S(bool open) => open ? "open" : "closed";
        return $"135 (WMI/RPC) {S(Rpc135)}, 445 (SMB) {S(Smb445)}, 5985 (WinRM) {S(WinRmHttp5985)}, 5986 (WinRM HTTPS) {S(WinRmHttps5986)}";
    }
}
