// Stand-in for Unity's UnityEngine.Application and RuntimePlatform: the platform is set by the
// host (default LinuxPlayer).
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
    }

    public static class Application
    {
        /// <summary>Settable in the stand-in only; EngineStandIn.Reset puts it back to LinuxPlayer.</summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
    }
}
