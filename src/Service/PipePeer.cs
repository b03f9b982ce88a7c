/*
 * Tells whether the process at the other end of the control pipe is the client app installed
 * beside the service.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GaltaRex.Client.Service;

public static class PipePeer
{
    private const string ClientExe = "GaltaRex.Client.exe";

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    /// <summary>True when the pipe's client is GaltaRex.Client.exe from the service's own folder.</summary>
    public static bool ClientIsUs(NamedPipeServerStream pipe)
    {
        if (!OperatingSystem.IsWindows() || !GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid)) return false;
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return string.Equals(process.MainModule?.FileName, Path.Combine(AppContext.BaseDirectory, ClientExe),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }
}
