/*
 * Checks how the catapult voices its sequence from its audio profile. Each test builds a catapult
 * site, fills the profile with short clips of known lengths and assigns it before any sequence
 * starts. The test then steps frames until a phase is reached and finds a voice by its clip name
 * under the seat or aim pivot. Together the tests cover which sounds each phase plays and in what
 * order, the source settings and mixer routing, how a loop follows its intro and then fades or
 * stops, and that no voices are left once a ride finishes or the catapult is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using FistVR;
using GroznyjGradHost;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using Phase = GroznyjGrad.GroznyjGradCatapult.SequencePhase;

namespace GroznyjGrad.Tests
{
    public class SoundTests : StandInTest
    {
        private readonly MapScene.CatapultSite site;
        private readonly GroznyjGradCatapultAudioProfile profile = ScriptableObject.CreateInstance<GroznyjGradCatapultAudioProfile>();
        /// <summary>
        /// The mixer has groups "Master" and "Master/SFX". With no profile output set, the routing
        /// test expects voices on the first group matching "Master".
        /// </summary>
        private readonly AudioMixer master = new AudioMixer("Master mixer", "Master", "Master/SFX");

        public SoundTests()
        {
            site = MapScene.BuildCatapult();
            GameObject sm = MapScene.Make("SM", null, Vector3.zero);
            // The SM object gets this mixer and is activated before any sequence starts, because
            // the default routing check reads its groups from this mixer.
            sm.AddComponent<SM>().MasterMixer = master;
            sm.SetActive(true);
            // Clip lengths matter to the tests. The 0.5 s axis intro sets when the axis loop may
            // start, and AxisMotor volume 0.8 times MasterVolume is the expected source volume.
            profile.Hop.Intro = Clip("hop", 0.3f);
            profile.Friction.Loop = Clip("friction loop", 1f);
            profile.AxisMotor.Intro = Clip("axis intro", 0.5f);
            profile.AxisMotor.Loop = Clip("axis loop", 1f);
            profile.AxisMotor.Volume = 0.8f;
            profile.MotorEnd.Intro = Clip("motor end", 0.3f);
            profile.AxisStop.Intro = Clip("axis stop", 0.2f);
            profile.Launch.Intro = Clip("launch", 0.4f);
            profile.Winding.Intro = Clip("winding", 0.5f);
            profile.HookMotor.Loop = Clip("hook loop", 1f);
            site.Catapult.SoundProfile = profile;
        }

        /// <summary>
        /// The sample count is 44100 × seconds at 44100 Hz, so the clip lasts exactly the given
        /// time. For example, 0.3 s gives 13230 samples on one channel, not streamed.
        /// </summary>
        private static AudioClip Clip(string name, float seconds) { return AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false); }

        private static AudioSource Voice(Transform anchor, string clip)
        {
            // The search includes inactive children and returns the first source whose clip has
            // that name, or null when there is none.
            return anchor.GetComponentsInChildren<AudioSource>(true).FirstOrDefault(s => s.clip.name == clip);
        }

        private void Begin()
        {
            // Starts a sequence on the route with a new rider, and the test fails if the catapult
            // refuses.
            Assert.True(site.Catapult.TryBeginSequence(site.Route, MapScene.Make("Rider", null, Vector3.zero)));
        }

        [Fact]
        public void ASosigRidePlaysEachPhasesSoundsAndLeavesNoVoices()
        {
            List<string> played = new List<string>();
            // Each label is cut to its first two words, so the expected list compares only the
            // phase and the sound name.
            site.Catapult.SoundPlayed += label => played.Add(string.Join(" ", label.Split(' ').Take(2)));
            Sosig sosig = MapScene.BuildSosig(new Vector3(0, 0, -5));
            // The sosig is sent along z from −5 to 33, and the test then waits for the catapult to
            // reach Boarding with no call to Begin.
            sosig.TryToGetTo(new Vector3(0, 0, 33));
            FramesUntil(() => site.Catapult.Phase == Phase.Boarding);
            // Two frames give the new voice time to start before isPlaying is checked.
            Frames(2);
            Assert.True(Voice(site.Catapult.SeatPivot, "hop").isPlaying);
            FramesUntil(() => site.Catapult.Phase == Phase.Aiming);
            Frames(2);
            AudioSource axis = Voice(site.Catapult.AimPivot, "axis intro");
            Assert.True(axis.isPlaying);
            Assert.Equal(0.8f * profile.MasterVolume, axis.volume, 4);
            Assert.Equal(1f, axis.spatialBlend);
            Assert.Equal(0f, axis.dopplerLevel);
            Assert.Equal(AudioRolloffMode.Linear, axis.rolloffMode);
            Assert.Equal(profile.MinDistance, axis.minDistance);
            Assert.Equal(profile.MaxDistance, axis.maxDistance);
            // No profile Output is set here, so the expected group is the master mixer's first
            // "Master" match.
            Assert.Same(master.FindMatchingGroups("Master")[0], axis.outputAudioMixerGroup);

            FramesUntil(() => site.Catapult.Released);
            FramesUntil(() => !site.Catapult.IsBusy);
            // Friction and axisMotor play again while Returning, and the motorEnd and axisStop
            // pair plays after both Ready and Resetting.
            Assert.Equal(new[]
            {
                "Boarding hop", "Aiming friction", "Aiming axisMotor", "Ready motorEnd", "Ready axisStop",
                "Firing launch", "Returning winding", "Returning hookMotor", "Returning friction", "Returning axisMotor",
                "Resetting motorEnd", "Resetting axisStop"
            }, played);
            // Voices are counted down to zero first, and only then is the check made that no
            // AudioSource component, active or not, is left.
            FramesUntil(() => site.Catapult.AudioVoiceCount == 0);
            Assert.Empty(site.Catapult.GetComponentsInChildren<AudioSource>(true));
        }

        [Fact]
        public void ALoopStartsAtItsIntrosEndAndFadesOutWhenAimingEnds()
        {
            Begin();
            FramesUntil(() => site.Catapult.Phase == Phase.Aiming);
            AudioSource loop = Voice(site.Catapult.AimPivot, "axis loop");
            // The time is measured on the DSP clock from the frame Aiming is seen. The loop should
            // start 0.5 to 0.55 s later, right after the 0.5 s axis intro.
            double startedAt = AudioSettings.dspTime;
            FramesUntil(() => loop.isPlaying);
            Assert.InRange(AudioSettings.dspTime - startedAt, 0.5, 0.55);

            FramesUntil(() => site.Catapult.Phase == Phase.Ready);
            Frames(1);
            // One frame after Ready the loop is quieter but still exists, so a loop that has
            // started fades out instead of stopping.
            Assert.True(loop.volume < 0.8f * profile.MasterVolume);
            Frames(5);
            // A destroyed Unity object compares equal to null, so within five more frames the
            // faded loop source has been removed.
            Assert.True(loop == null);
        }

        [Fact]
        public void ALoopNotYetStartedIsStoppedOutright()
        {
            // With 0.2 s of aiming, Aiming ends before the 0.5 s intro finishes, so the loop has
            // been scheduled but has not started.
            site.Catapult.AimSeconds = 0.2f;
            Begin();
            FramesUntil(() => site.Catapult.Phase == Phase.Aiming);
            AudioSource loop = Voice(site.Catapult.AimPivot, "axis loop");
            FramesUntil(() => site.Catapult.Phase == Phase.Ready);
            // At Ready the loop is still at full volume, so no fade is applied to a loop that
            // never started.
            Assert.Equal(0.8f * profile.MasterVolume, loop.volume, 4);
            Frames(1);
            Assert.False(loop.isPlaying);
            Frames(3);
            Assert.True(loop == null);
        }

        [Fact]
        public void TailOnlyStartsOnTheLoopAndTheProfileOutputWins()
        {
            // The profile output comes from a separate mixer's "Catapult" group, and the test
            // expects it to win over the master mixer's group.
            AudioMixerGroup own = new AudioMixer("Map mixer", "Catapult").FindMatchingGroups("Catapult")[0];
            profile.Output = own;
            Begin();
            FramesUntil(() => site.Catapult.Phase == Phase.Returning);
            // During Returning the aim pivot holds only the axis loop, with no intro voice.
            AudioSource[] axis = site.Catapult.AimPivot.GetComponentsInChildren<AudioSource>(true);
            Assert.DoesNotContain(axis, s => s.clip.name == "axis intro");
            AudioSource tail = Assert.Single(axis, s => s.clip.name == "axis loop");
            Frames(2);
            Assert.True(tail.isPlaying);
            Assert.Same(own, tail.outputAudioMixerGroup);
        }

        [Fact]
        public void DisablingTheCatapultStopsAndDestroysEveryVoice()
        {
            Begin();
            FramesUntil(() => site.Catapult.Phase == Phase.Aiming);
            Frames(2);
            AudioSource axis = Voice(site.Catapult.AimPivot, "axis intro");
            Assert.True(site.Catapult.AudioVoiceCount > 0);
            // The stop takes effect within the same call, with no frame stepped. The sources
            // themselves are gone one frame later.
            site.Catapult.enabled = false;
            Assert.False(axis.isPlaying);
            Assert.Equal(0, site.Catapult.AudioVoiceCount);
            Frames(1);
            Assert.Empty(site.Catapult.GetComponentsInChildren<AudioSource>(true));
        }
    }
}
