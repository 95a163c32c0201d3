using System.Linq;
using FistVR;
using GroznyjGradHost;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace GroznyjGrad.Tests
{
    public class AmbienceTests : StandInTest
    {
        /// <summary>
        /// Returns a copy of the renderer's current block; GetPropertyBlock empties the given block
        /// first, so the result holds only what the renderer itself was given.
        /// </summary>
        private static MaterialPropertyBlock Block(Renderer renderer)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block;
        }

        [Fact]
        public void CloseShadowsCapWhileEnabledAndRestoreWhatOthersSet()
        {
            GameObject go = MapScene.Make("Shadows", null, Vector3.zero);
            GroznyjGradCloseShadows shadows = go.AddComponent<GroznyjGradCloseShadows>();
            go.SetActive(true);
            // Activation alone applies the cap, before any frame runs.
            Assert.Equal(10f, QualitySettings.shadowDistance);
            Assert.Equal(2, QualitySettings.shadowCascades);

            QualitySettings.shadowDistance = 60f;
            Frames(70);
            Assert.Equal(10f, QualitySettings.shadowDistance);
            shadows.enabled = false;
            Assert.Equal(60f, QualitySettings.shadowDistance);
            Assert.Equal(4, QualitySettings.shadowCascades);

            // The restore value comes from the latest outside write (30), not from the first
            // round.
            shadows.enabled = true;
            QualitySettings.shadowDistance = 30f;
            shadows.enabled = false;
            Assert.Equal(30f, QualitySettings.shadowDistance);
            Assert.Equal(4, QualitySettings.shadowCascades);
        }

        [Fact]
        public void ReviewPiecesHideAtPlayAndStayInEditMode()
        {
            GameObject played = MapScene.Make("Piece", null, Vector3.zero);
            played.AddComponent<GroznyjGradCollisionReviewPiece>();
            played.SetActive(true);
            // In play mode the piece switches itself off as soon as it is activated.
            Assert.False(played.activeSelf);

            Application.isPlaying = false;
            GameObject edited = MapScene.Make("Piece", null, Vector3.zero);
            edited.AddComponent<GroznyjGradCollisionReviewPiece>();
            edited.SetActive(true);
            Assert.True(edited.activeSelf);
        }

        [Fact]
        public void FixtureLightsGoToTheNearestFixturesInSightOfThePlayer()
        {
            MapScene.Rig rig = MapScene.BuildPlayer(new Vector3(0, 0, -1));
            Application.isPlaying = false;
            GameObject root = MapScene.Make("Fixture lights", null, Vector3.zero);
            GroznyjGradDynamicFixtureLights lights = root.AddComponent<GroznyjGradDynamicFixtureLights>();
            // Seen from the rig at (0, 0, -1), near is about 3.16 away, blocked about 3.20, second
            // about 4.24 and far about 20, so on distance alone blocked would take the second
            // slot.
            Light near = Fixture(root, new Vector3(1, 3, -1)), blocked = Fixture(root, new Vector3(0, 2.5f, -3));
            Light second = Fixture(root, new Vector3(3, 3, -1)), far = Fixture(root, new Vector3(20, 3, -1)), off = Fixture(root, Vector3.zero);
            // The disabled fixture is left out of the list that OnValidate builds, as the next
            // assertion shows.
            off.enabled = false;
            lights.BakedFixtures = new[] { near, blocked, second, far, off };
            lights.ActiveBudget = 2;
            // The wall at z = -2 stands between the rig at z = -1 and blocked at z = -3.
            GameObject wall = MapScene.Make("Wall", null, new Vector3(0, 2, -2), LayerMask.NameToLayer("Environment"));
            MapScene.Box(wall, new Vector3(2, 2, 0.1f));
            wall.SetActive(true);
            root.SetActive(true);
            root.SendMessage("OnValidate");
            Assert.Equal(new[] { near.transform, blocked.transform, second.transform, far.transform }, lights.Fixtures.Select(f => f.Source));

            Application.isPlaying = true;
            Frames(2);
            // The fixtures are Lights under root too, so only the children named Realtime are the
            // pool.
            Light[] pool = root.GetComponentsInChildren<Light>(false).Where(l => l.name.StartsWith("Realtime")).ToArray();
            Assert.Equal(2, pool.Length);
            Assert.Equal(near.transform.position, pool[0].transform.position);
            Assert.Equal(second.transform.position, pool[1].transform.position);
            // Pool lights use intensity 1 and range 6 whatever the fixtures carry (2 and 10 here).
            Assert.True(pool.All(l => l.enabled && l.intensity == 1f && l.range == 6f));

            // Without a player body the pool does not go dark at once: it is still lit after one
            // frame and all off after fourteen more.
            GM.CurrentPlayerBody = null;
            Frames(1);
            Assert.True(pool[0].enabled);
            Frames(14);
            Assert.True(pool.All(l => !l.enabled));
        }

        private static Light Fixture(GameObject root, Vector3 at)
        {
            Light light = MapScene.Make("Fixture", root.transform, at).AddComponent<Light>();
            light.intensity = 2f;
            light.range = 10f;
            return light;
        }

        [Fact]
        public void WindWaitsForThePlayerThenFadesUnderARoofAndBindsToTheAmbientGroup()
        {
            GameObject root = MapScene.Make("Ambience", null, Vector3.zero);
            GroznyjGradEnvironmentAudio ambience = root.AddComponent<GroznyjGradEnvironmentAudio>();
            AudioSource[] winds = { Wind(root, "Wind A"), Wind(root, "Wind B") };
            ambience.OutdoorWinds = winds;
            ambience.RoofLayers = LayerMask.GetMask("Environment");
            FVRLoopedAudioEntity hum = MapScene.Make("Hum", root.transform, Vector3.zero).AddComponent<FVRLoopedAudioEntity>();
            hum.Source = hum.gameObject.AddComponent<AudioSource>();
            hum.Source.clip = AudioClip.Create("hum", 88200, 1, 44100, false);
            hum.Source.volume = hum.Volume = 0.8f;
            root.SetActive(true);
            // With no player yet, nothing plays and every source, the hum included, stays at
            // volume 0.
            Frames(30);
            Assert.True(winds.All(w => !w.isPlaying && w.volume == 0f));
            Assert.False(hum.enabled);
            Assert.False(hum.Source.isPlaying);
            Assert.Equal(0f, hum.Source.volume);

            // Wind B is inactive when the player arrives, and wind A still not playing 30 frames
            // later shows A also waits until B is active again.
            winds[1].gameObject.SetActive(false);
            MapScene.Ground(Vector3.zero, new Vector3(10, 0, 10));
            MapScene.BuildPlayer(new Vector3(0, 0, -1));
            Frames(30);
            Assert.False(winds[0].isPlaying);
            winds[1].gameObject.SetActive(true);
            Frames(120);
            Assert.True(winds.All(w => w.isPlaying));
            Assert.True(hum.enabled);
            Assert.True(hum.Source.isPlaying);
            Assert.Equal(0.8f, hum.Source.volume);
            // Under open sky each of the two winds settles at 0.144 / √2 ≈ 0.1018, with its
            // low-pass filter fully open at 22000 Hz.
            Assert.Equal(0.144f / Mathf.Sqrt(2), winds[0].volume, 4);
            Assert.Equal(22000f, winds[0].GetComponent<AudioLowPassFilter>().cutoffFrequency, 0);

            FVRPlayerBody body = GM.CurrentPlayerBody;
            GM.CurrentPlayerBody = null;
            Frames(1);
            Assert.False(hum.enabled);
            Assert.False(hum.Source.isPlaying);
            GM.CurrentPlayerBody = body;

            // The roof is on the Environment layer that RoofLayers names, above the player at (0,
            // 0, -1).
            GameObject roof = MapScene.Make("Roof", null, new Vector3(0, 4, -1), LayerMask.NameToLayer("Environment"));
            MapScene.Box(roof, new Vector3(4, 0.5f, 4));
            roof.SetActive(true);
            // The first mixer also has an Environment Main Ambient group, yet the winds and hum
            // must bind to the group of the mixer named Enviroment.
            new AudioMixer("Other", "Environment Main Ambient");
            AudioMixerGroup ambient = new AudioMixer("Enviroment", "Environment Main Ambient").FindMatchingGroups("Environment")[0];
            Frames(150);
            // Under the roof the level drops to 0.030 / √2 ≈ 0.0212 and the cutoff to 900 Hz.
            Assert.Equal(0.030f / Mathf.Sqrt(2), winds[0].volume, 4);
            Assert.Equal(900f, winds[1].GetComponent<AudioLowPassFilter>().cutoffFrequency, 0);
            Assert.True(winds.All(w => w.outputAudioMixerGroup == ambient));
            Assert.Same(ambient, hum.Source.outputAudioMixerGroup);

            // Disabling stops and silences everything at once, with no frame in between.
            ambience.enabled = false;
            Assert.True(winds.All(w => !w.isPlaying && w.volume == 0f));
            Assert.False(hum.enabled);
            Assert.False(hum.Source.isPlaying);
        }

        private static AudioSource Wind(GameObject root, string name)
        {
            GameObject go = MapScene.Make(name, root.transform, Vector3.zero);
            AudioSource source = go.AddComponent<AudioSource>();
            // 352800 samples at 44100 Hz make an 8-second looping clip.
            source.clip = AudioClip.Create(name, 352800, 1, 44100, false);
            source.loop = true;
            go.AddComponent<AudioLowPassFilter>().cutoffFrequency = 22000f;
            return source;
        }

        [Fact]
        public void SnowfallFollowsTheViewWarmsAfterAJumpAndClearsWithoutOne()
        {
            GameObject go = MapScene.Make("Snow", null, Vector3.zero);
            GroznyjGradSnowfall snow = go.AddComponent<GroznyjGradSnowfall>();
            go.SetActive(true);
            ParticleSystem particles = snow.Particles;
            // With no camera and no player the particles stay stopped.
            Frames(2);
            Assert.False(particles.isPlaying);

            Camera camera = MapScene.Make("Camera", null, new Vector3(5, 2, 5)).AddComponent<Camera>();
            camera.gameObject.SetActive(true);
            Frames(1);
            // The snow sits 20 above the camera (y = 2 gives 22), and a time of about 22 right
            // after starting shows the system is warmed rather than started empty.
            Assert.Equal(new Vector3(5, 22, 5), go.transform.position);
            Assert.True(particles.isPlaying);
            Assert.Equal(ParticleSystemSimulationSpace.World, particles.main.simulationSpace);
            Assert.Equal(22f, particles.time, 1);

            MapScene.Ground(Vector3.zero, new Vector3(10, 0, 10));
            MapScene.Rig rig = MapScene.BuildPlayer(new Vector3(0, 0, -1));
            // Once a player exists it is followed instead of the camera, and time only creeps from
            // 22 to about 22.5 over these 30 frames.
            Frames(30);
            Assert.Equal(new Vector3(0, 22, -1), go.transform.position);
            Assert.Equal(22.5f, particles.time, 1);
            // After the rig jumps to y = 20 the snow sits at 28.7, not simply 20 above it, and
            // time back at about 22 shows a fresh warm-up.
            rig.Movement.transform.position = new Vector3(0, 20, 40);
            Frames(1);
            Assert.Equal(new Vector3(0, 28.7f, 40), go.transform.position);
            Assert.Equal(22f, particles.time, 1);
            // TargetOverride takes precedence over the player.
            snow.TargetOverride = camera.transform;
            Frames(1);
            Assert.Equal(new Vector3(5, 22, 5), go.transform.position);

            snow.TargetOverride = null;
            GM.CurrentPlayerBody = null;
            camera.enabled = false;
            // With no override, no player body and the only camera disabled, the system stops and
            // its time resets to 0.
            Frames(1);
            Assert.False(particles.isPlaying);
            Assert.Equal(0f, particles.time);
        }

        [Fact]
        public void WorldTextKeepsTheDepthMaterialWithTheFontsOwnAtlas()
        {
            Texture atlas = new Texture();
            Font font = new Font { material = new Material { mainTexture = atlas } };
            Material depth = new Material();
            GameObject go = MapScene.Make("Sign", null, Vector3.zero);
            go.AddComponent<TextMesh>().font = font;
            GroznyjGradWorldText text = go.AddComponent<GroznyjGradWorldText>();
            text.DepthMaterial = depth;
            // Activation gives the TextMesh renderer the depth material, while the glyph atlas
            // travels in the property block's _MainTex.
            go.SetActive(true);
            Renderer glyphs = go.GetComponent<Renderer>();
            Assert.Same(depth, glyphs.sharedMaterial);
            Assert.Same(atlas, Block(glyphs).GetTexture("_MainTex"));

            Texture rebuilt = new Texture();
            font.RebuildAtlas(rebuilt);
            Assert.Same(rebuilt, Block(glyphs).GetTexture("_MainTex"));
            // Another font's rebuild leaves this text's atlas alone.
            new Font { material = new Material() }.RebuildAtlas(new Texture());
            Assert.Same(rebuilt, Block(glyphs).GetTexture("_MainTex"));

            // A material swapped in by other code is put back on the next frame.
            glyphs.sharedMaterial = new Material();
            Frames(1);
            Assert.Same(depth, glyphs.sharedMaterial);
            Texture swapped = new Texture();
            // A texture change on the font material without a rebuild event is still picked up
            // after a frame.
            font.material.mainTexture = swapped;
            Frames(1);
            Assert.Same(swapped, Block(glyphs).GetTexture("_MainTex"));

            // Once disabled, the text ignores rebuild events and keeps the last atlas.
            text.enabled = false;
            font.RebuildAtlas(new Texture());
            Assert.Same(swapped, Block(glyphs).GetTexture("_MainTex"));
        }
    }
}
