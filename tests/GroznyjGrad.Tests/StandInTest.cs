using GroznyjGradHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GroznyjGrad.Tests
{
    // Every test starts from an empty engine with the plugin loaded, as the game would have it.
    public abstract class StandInTest
    {
        protected StandInTest()
        {
            StandInEngine.Reset();
            MapScene.LoadPlugin();
        }

        protected static void Frames(int count) { for (int i = 0; i < count; i++) StandInEngine.Frame(1f / 60f); }

        // Runs frames until done holds, and returns the time at which it did.
        protected static float FramesUntil(System.Func<bool> done, int limit = 1800)
        {
            for (int i = 0; i < limit && !done(); i++) Frames(1);
            Assert.True(done());
            return Time.time;
        }
    }
}
