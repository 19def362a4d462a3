// Stand-in for Unity's UnityEngine.Time: simulated time that advances only by each frame's delta
// (EngineStandIn.RunFrame), so waits cost no real time.
namespace UnityEngine
{
    public static class Time
    {
        private static double elapsed;

        public static float deltaTime { get; private set; }

        public static float realtimeSinceStartup
        {
            get { return (float)elapsed; }
        }

        internal static void Advance(float delta)
        {
            deltaTime = delta;
            elapsed += delta;
        }

        internal static void Reset()
        {
            deltaTime = 0f;
            elapsed = 0;
        }
    }
}
