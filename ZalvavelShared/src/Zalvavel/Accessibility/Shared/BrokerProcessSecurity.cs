using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Zalvavel.Accessibility.Shared;

/// <summary>
/// ElevationType is the token's TOKEN_ELEVATION_TYPE: 1 default, 2 full, 3 limited.
/// </summary>
internal sealed record BrokerProcessSecurityInfo(
    string UserSid,
    int SessionId,
    bool UiAccess,
    bool Elevated,
    int ElevationType,
    int IntegrityRid);

/// <summary>
/// Reads a process's security from its primary token. A failing call throws Win32Exception.
/// </summary>
internal static class BrokerProcessSecurity
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const uint TokenDuplicate = 0x0002;
    private const uint TokenImpersonate = 0x0004;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int informationClass, nint information, int length, out int returnLength);

    public static BrokerProcessSecurityInfo Read(int processId, bool impersonate)
    {
        nint process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0)
            throw new Win32Exception();

        try
        {
            // With impersonate the token is opened with the rights to impersonate it, so Read fails
            // where the caller could not.
            uint access = impersonate ? TokenQuery | TokenDuplicate | TokenImpersonate : TokenQuery;
            if (!OpenProcessToken(process, access, out nint token))
                throw new Win32Exception();

            try
            {
                return new BrokerProcessSecurityInfo(
                    Query(token, 1, buffer => FormatSid(Marshal.ReadIntPtr(buffer))),
                    Query(token, 12, Marshal.ReadInt32),
                    Query(token, 26, Marshal.ReadInt32) != 0,
                    Query(token, 20, Marshal.ReadInt32) != 0,
                    Query(token, 18, Marshal.ReadInt32),
                    // The integrity level is the last sub-authority of the label's SID.
                    Query(token, 25, buffer =>
                    {
                        nint sid = Marshal.ReadIntPtr(buffer);
                        return Marshal.ReadInt32(sid, 4 + 4 * Marshal.ReadByte(sid, 1));
                    }));
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    private static T Query<T>(nint token, int informationClass, Func<nint, T> read)
    {
        // The first call only asks for the size, and fails with ERROR_INSUFFICIENT_BUFFER.
        _ = GetTokenInformation(token, informationClass, 0, 0, out int length);
        nint buffer = Marshal.AllocHGlobal(Math.Max(length, 1));
        try
        {
            if (!GetTokenInformation(token, informationClass, buffer, length, out _))
                throw new Win32Exception();
            return read(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static string FormatSid(nint sid)
    {
        // A SID is a revision, a sub-authority count, a 48-bit big-endian authority, then 32-bit
        // sub-authorities.
        long authority = 0;
        for (int index = 2; index < 8; index++)
            authority = authority << 8 | Marshal.ReadByte(sid, index);
        return $"S-{Marshal.ReadByte(sid)}-{authority}" + string.Concat(
            Enumerable.Range(0, Marshal.ReadByte(sid, 1)).Select(index => $"-{(uint)Marshal.ReadInt32(sid, 8 + 4 * index)}"));
    }
}
