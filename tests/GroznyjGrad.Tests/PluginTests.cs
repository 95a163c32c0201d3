/*
 * Checks that every listed game method carries at least one prefix or postfix declared in the
 * assembly of GroznyjGradCatapult. Each name is resolved with AccessTools on its owner type before
 * Harmony is asked for its patch info.
 */
using System;
using System.Linq;
using FistVR;
using HarmonyLib;
using Xunit;

namespace GroznyjGrad.Tests
{
    public class PluginTests : StandInTest
    {
        [Fact]
        public void PluginAwakeAppliesEveryPatchOfTheMap()
        {
            Type[] owners = { typeof(Sosig), typeof(FVRMovementManager), typeof(TNH_DestructibleBarrier) };
            string[] patched =
            {
                "Sosig.AttemptToRecoverFromBallistic", "Sosig.LegsUpdate", "Sosig.TryToGetTo", "Sosig.SetMovementState",
                "Sosig.SetMovementSpeed", "Sosig.SetBodyPose", "Sosig.BodyUpdate", "Sosig.LegsUpdate_MoveToPoint",
                "Sosig.EndLink", "Sosig.SosigPhys", "FVRMovementManager.Update", "FVRMovementManager.FU",
                "FVRMovementManager.UpdateMovementWithHand", "FVRMovementManager.TeleportToPoint",
                "FVRMovementManager.Jump", "TNH_DestructibleBarrier.InitToPlace"
            };
            foreach (string name in patched)
            {
                // The part before the dot picks the owner type by name, and the part after names
                // the method.
                string[] parts = name.Split('.');
                Patches info = Harmony.GetPatchInfo(AccessTools.Method(owners.First(t => t.Name == parts[0]), parts[1]));
                Assert.True(info != null, name + " carries no patch");
                Assert.Contains(info.Prefixes.Concat(info.Postfixes),
                    p => p.PatchMethod.DeclaringType.Assembly == typeof(GroznyjGradCatapult).Assembly);
            }
        }
    }
}
