/*
 * Drives the map as a script, advancing time only through StandInEngine.Frame in 1/60 s steps and
 * printing the results. It first checks the plugin's Harmony patches and the route. It then
 * simulates the player clicking a destination, grabbing the handle and riding until the catapult
 * is Idle again. Finally it sends a Sosig beyond the route and logs every catapult phase the
 * Sosig's ride passes through.
 */
using System;
using System.Linq;
using FistVR;
using GroznyjGrad;
using GroznyjGradHost;
using HarmonyLib;
using UnityEngine;

// The host's part: load the plugin, build the map, run frames and print what happens.
MapScene.LoadPlugin();
MapScene.CatapultSite site = MapScene.BuildCatapult();
StandInEngine.Frame(1f / 60f);
// Harmony lists every patched method in the process; only those whose patch owners include the ID
// groznyjgrad.map are counted.
int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("groznyjgrad.map"));
Console.WriteLine("Game methods carrying a patch: " + patched);
Console.WriteLine("Route configuration valid: " + site.Route.HasValidConfiguration());
Vector3 release;
bool solved = site.Catapult.TryGetReleasePosition(site.Route, out release);
Console.WriteLine("Release point solved: " + solved + " at " + release + " (seat at " + site.Catapult.SeatPivot.position + ")");

// The player's ride: point at the destination button with the trigger down, grab the handle, fly.
MapScene.Rig rig = MapScene.BuildPlayer(new Vector3(0, 0, -1));
StandInEngine.Frame(1f / 60f);
// The trigger is held only for the OnPoint call and let go before the next frame, so the press
// lasts for that one call.
rig.Hand.Input.TriggerDown = true;
site.Button.OnPoint(rig.Hand);
rig.Hand.Input.TriggerDown = false;
StandInEngine.Frame(1f / 60f);
Console.WriteLine("Selected destination " + site.Player.SelectedDestination + ": " + site.Player.Status.text.Replace("\n", " / "));
Action<GroznyjGradCatapult.SequencePhase> showPhase = phase => Console.WriteLine("  " + phase + ": " + site.Player.Status.text.Replace("\n", " / "));
site.Catapult.PhaseChanged += showPhase;
site.Handle.BeginInteraction(rig.Hand);
bool released = false;
site.Catapult.LaunchReleased += route => released = true;
// The released flag keeps the loop going through any Idle phase seen before the launch; 1200
// frames caps the loop at 20 s of game time.
for (int frame = 0; frame < 1200 && !(released && site.Catapult.Phase == GroznyjGradCatapult.SequencePhase.Idle); frame++)
    StandInEngine.Frame(1f / 60f);
// Removed so that this handler's status lines stop once the player's ride is over.
site.Catapult.PhaseChanged -= showPhase;
Vector3 feet = rig.Movement.transform.position;
Console.WriteLine("Player landed at " + feet + " beside the link end " + MapScene.LinkEnd + " (" + Vector3.Distance(feet, MapScene.LinkEnd).ToString("F2")
    + " m); in control again: " + !rig.Movement.isForceControlled + ", catapult " + site.Catapult.Phase);

// A Sosig's ride: sent to a point beyond the route, it walks to the link and the catapult takes it.
Sosig sosig = MapScene.BuildSosig(new Vector3(3, 0, -5));
Vector3 target = new Vector3(0, 0, 33);
sosig.TryToGetTo(target);
GroznyjGradCatapult.SequencePhase last = site.Catapult.Phase;
// landing stays Vector3.zero if no rider flight ends during the loop.
Vector3 landing = Vector3.zero;
site.Catapult.RiderFlightFinished += (rider, success) =>
{
    landing = sosig.Agent.transform.position;
    Console.WriteLine("  Sosig flight finished, success " + success + ", landed at " + landing);
};
// Runs all 1800 frames (30 s) with no early exit, printing each change of catapult phase with the
// agent's position.
for (int frame = 0; frame < 1800; frame++)
{
    StandInEngine.Frame(1f / 60f);
    if (site.Catapult.Phase != last) Console.WriteLine("  Sosig ride: " + (last = site.Catapult.Phase) + " at " + sosig.Agent.transform.position);
}
Console.WriteLine("Sosig landed " + Vector3.Distance(landing, MapScene.LinkEnd).ToString("F2") + " m from the link end " + MapScene.LinkEnd
    + " and walked on to " + sosig.Agent.transform.position + " (target " + target + ")");
