using System;
using System.Linq;
using GroznyjGradHost;
using HarmonyLib;
using UnityEngine;

// The host's part: load the plugin, build the map, run frames and print what happens.
MapScene.LoadPlugin();
MapScene.CatapultSite site = MapScene.BuildCatapult();
StandInEngine.Frame(1f / 60f);
int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("groznyjgrad.map"));
Console.WriteLine("Game methods carrying a patch: " + patched);
Console.WriteLine("Route configuration valid: " + site.Route.HasValidConfiguration());
Vector3 release;
bool solved = site.Catapult.TryGetReleasePosition(site.Route, out release);
Console.WriteLine("Release point solved: " + solved + " at " + release + " (seat at " + site.Catapult.SeatPivot.position + ")");
