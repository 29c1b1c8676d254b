using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Starts an installer whose bytes are pinned by an open handle: the handle was opened without write or
/// delete sharing, so while it is held the file at the path cannot be replaced, and the path is checked to
/// still name the very file the handle holds before the OS is asked to start it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class PinnedImageLaunch
{
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    /// <summary>
    /// Starts <paramref name="path"/> in <paramref name="workingDirectory"/> while <paramref name="pin"/> is
    /// held, after proving that the path still names the pinned file.
    /// </summary>
    public static PinnedLaunchResult Start(SafeFileHandle pin, string path, string workingDirectory)
    {
        ArgumentNullException.ThrowIfNull(pin);
        if (pin.IsInvalid || pin.IsClosed)
        {
            return new PinnedLaunchResult(PinnedLaunchOutcome.ImageNotVerified, null, "the installer's pinning handle is not open");
        }

        if (!GetFileInformationByHandle(pin, out var pinned))
        {
            var error = Marshal.GetLastWin32Error();
            return new PinnedLaunchResult(PinnedLaunchOutcome.ImageNotVerified, null,
                $"the pinned installer could not be identified (error {error})", error);
        }

        try
        {
            using (var byPath = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!GetFileInformationByHandle(byPath, out var named))
                {
                    var error = Marshal.GetLastWin32Error();
                    return new PinnedLaunchResult(PinnedLaunchOutcome.ImageNotVerified, null,
                        $"the installer path could not be identified (error {error})", error);
                }

                if (named.VolumeSerialNumber != pinned.VolumeSerialNumber
                    || named.FileIndexHigh != pinned.FileIndexHigh
                    || named.FileIndexLow != pinned.FileIndexLow)
                {
                    return new PinnedLaunchResult(PinnedLaunchOutcome.ImageNotVerified, null,
                        "the installer path no longer names the file that was verified");
                }
            }

            // Shell execution honours the installer's elevation manifest (a plain CreateProcess would fail
            // with ERROR_ELEVATION_REQUIRED); the pin is still held, so the bytes cannot change meanwhile.
            var child = Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                WorkingDirectory = workingDirectory,
            });

            return child is null
                ? new PinnedLaunchResult(PinnedLaunchOutcome.Failed, null, "the operating system did not start the installer")
                : new PinnedLaunchResult(PinnedLaunchOutcome.Started, child, "started");
        }
        catch (Win32Exception ex)
        {
            return new PinnedLaunchResult(PinnedLaunchOutcome.Failed, null,
                $"the operating system refused to start the installer ({ex.Message})", ex.NativeErrorCode);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new PinnedLaunchResult(PinnedLaunchOutcome.ImageNotVerified, null,
                $"the installer path could not be opened to compare it with the verified file ({ex.Message})");
        }
    }
}
