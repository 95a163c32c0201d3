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
    }
}
