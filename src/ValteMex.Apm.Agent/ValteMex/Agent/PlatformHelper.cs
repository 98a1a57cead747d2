/*
 * Declares platform check states and the supported platforms. IsPlatform returns false for every
 * scope and platform.
 */
using ValvaVio.Instrumentation;

namespace ValteMex.Agent
{
    internal enum PlatformSetting : byte
    {
        NotChecked = 0,
        IsPlatform = 1,
        IsNotPlatform = 2,
    }

    internal enum SupportedPlatform : byte
    {
        Alpine = 1
    }

    static class PlatformHelper
    {
        static PlatformSetting _platformAlpine = PlatformSetting.NotChecked;
        public static bool IsPlatform(TracingScope scope, SupportedPlatform platform)
        {
            return false;
        }
    }
}
