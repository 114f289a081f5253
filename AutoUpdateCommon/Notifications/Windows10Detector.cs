/*
 * Reports whether the running Windows has major version 10 or higher.
 */
using System;

namespace AutoUpdate.Notifications
{
    public static class Windows10Detector
    {
        public static bool IsWindows10OrHigher() => OperatingSystem.IsWindowsVersionAtLeast(10);
    }
}
