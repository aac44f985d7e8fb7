/*
 * Reads the effective uid of the process at the other end of a unix-domain socket by asking the
 * kernel for the connection's peer credentials through a direct libc getsockopt call. The bytes
 * are copied into a managed XUCred and the uid is accepted only when the struct's version field
 * matches XUCRED_VERSION; every failure path yields null rather than an exception.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Syvanex.TeldaBex.Agent.Mac.Relay;

/// <summary>Identifies a unix-socket client's user from the connection itself (macOS).</summary>
/// <remarks>On Linux the same job is done by <c>SO_PEERCRED</c>; macOS uses
/// <c>LOCAL_PEERCRED</c>, which is exposed through <c>getsockopt</c> as an
/// <c>xucred</c>. The relay uses this in place of a peer-process-path check, which differs per user.</remarks>
[SupportedOSPlatform("macos")]
internal static class MacPeerCredentials
{
    private const int SOL_LOCAL = 0;          // SOL_LOCAL
    private const int LOCAL_PEERCRED = 0x001; // LOCAL_PEERCRED
    private const int XUCRED_VERSION = 0;
    private const int NGROUPS = 16;

    // struct xucred { u_int cr_version; uid_t cr_uid; short cr_ngroups; gid_t cr_groups[16]; }
    [StructLayout(LayoutKind.Sequential)]
    private struct XUCred
    {
        public uint cr_version;
        public uint cr_uid;
        public short cr_ngroups;
        /// <summary>
        /// The array is fixed at NGROUPS elements so that Marshal.SizeOf and PtrToStructure cover
        /// the same byte range the kernel fills for the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NGROUPS)] public uint[] cr_groups;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(IntPtr socket, int level, int option_name, IntPtr option_value, ref int option_len);

    /// <summary>The unix-socket client's effective uid, or <c>null</c> if it cannot be determined.</summary>
    public static uint? TryGetPeerUid(Socket socket)
    {
        var size = Marshal.SizeOf<XUCred>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            var len = size;
            if (getsockopt(socket.Handle, SOL_LOCAL, LOCAL_PEERCRED, buffer, ref len) != 0)
                return null;

            var cred = Marshal.PtrToStructure<XUCred>(buffer);
            // Any other version means the native layout may not match XUCred, so the uid is
            // discarded.
            return cred.cr_version == XUCRED_VERSION ? cred.cr_uid : null;
        }
        catch
        {
            // Marshalling errors and handle errors, such as reading Handle on a disposed socket,
            // are reported as an unknown peer, the same as a failed call.
            return null;
        }
        finally
        {
            // Runs on every path, including both early returns, so the unmanaged buffer is always
            // released.
            Marshal.FreeHGlobal(buffer);
        }
    }
}
