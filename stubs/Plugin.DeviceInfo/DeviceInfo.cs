// Stand-in for the Xam.Plugin.DeviceInfo package, which the package registry does not serve:
// the platform and OS version of the machine the app runs on.
using System;
using System.Runtime.InteropServices;
using Plugin.DeviceInfo.Abstractions;

namespace Plugin.DeviceInfo.Abstractions
{
    public enum Platform { Unknown, iOS, Android, Windows, macOS }

    public interface IDeviceInfo
    {
        Platform Platform { get; }
        Version VersionNumber { get; }
    }
}

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static IDeviceInfo Current { get; } = new RunningDevice();

        class RunningDevice : IDeviceInfo
        {
            public Platform Platform
            {
                get
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return Platform.Windows;
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return Platform.macOS;
                    return Platform.Unknown;
                }
            }

            public Version VersionNumber => Environment.OSVersion.Version;
        }
    }
}
