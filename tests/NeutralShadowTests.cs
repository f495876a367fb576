/*
 * Checks how the plugin neutralises cool ambient and fog colours while grading and gives the
 * scene's own values back. Scene sets a Trilight ambient and fog on a board with the camera on the
 * floor; Spread measures how far a colour is from grey; EarlyWatcher records what scripts running
 * early in a frame see. Tests also cover turning the effect off, holding the before view,
 * disabling the plugin, outside edits and reflections cut indoors.
 */
using System.Linq;
using Bouncyrock.Physics;
using DataModel;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace TSCustomLut.Tests
{
    public sealed class NeutralShadowTests : HostTest
    {
        /// <summary>
        /// Cool colours have blue above red; the warm ground is the reverse and must pass through
        /// untouched.
        /// </summary>
        private static readonly Color CoolSky = new Color(0.2f, 0.4f, 0.6f, 1f);
        private static readonly Color CoolEquator = new Color(0.3f, 0.45f, 0.55f, 1f);
        private static readonly Color WarmGround = new Color(0.6f, 0.4f, 0.2f, 1f);
        private static readonly Color CoolFog = new Color(0.35f, 0.5f, 0.6f, 1f);

        [Fact]
        public void CoolAmbientAndFogAreNeutralisedWhileGradingAndTheScenesOwnAreBackEarlyEachFrame()
        {
            Scene();
            var watcher = new GameObject("Watcher").AddComponent<EarlyWatcher>();
            LoadPlugin();
            Frames(2);

            // Sky chroma must at least halve: CoolSky spreads 0.6 - 0.2 = 0.4, so the graded sky
            // must spread under 0.2.
            Assert.True(Spread(RenderSettings.ambientSkyColor) < Spread(CoolSky) * 0.5f);
            Assert.True(Spread(RenderSettings.ambientEquatorColor) < Spread(CoolEquator));
            Assert.True(Spread(RenderSettings.fogColor) < Spread(CoolFog));
            Assert.Equal(WarmGround, RenderSettings.ambientGroundColor);
            // The early script still sees the original colours, so the scene's values are back
            // before its Update each frame.
            Assert.Equal((CoolSky, CoolFog), (watcher.Sky, watcher.Fog));
        }

        [Fact]
        public void EffectOffHoldAndDisablingThePluginLeaveTheScenesOwnValues()
        {
            Scene();
            LutPlugin plugin = LoadPlugin();
            Frames(2);
            // Bind with the same section and key returns the plugin's own entry, so this flips its
            // setting.
            plugin.Config.Bind("Grading", "Enabled", true).Value = false;
            Frames(2);
            Assert.Equal((CoolSky, CoolFog), (RenderSettings.ambientSkyColor, RenderSettings.fogColor));

            plugin.Config.Bind("Grading", "Enabled", true).Value = true;
            Tap(KeyCode.F4);
            // While the mouse is held on Hold: Before the scene's sky shows; release brings the
            // neutralised one back.
            Engine.Mouse(EventType.MouseDown, Drawn("Hold: Before").Center);
            Frames(2);
            Assert.Equal(CoolSky, RenderSettings.ambientSkyColor);
            Engine.Mouse(EventType.MouseUp, Drawn("Hold: Before").Center);
            Frames(2);
            Assert.NotEqual(CoolSky, RenderSettings.ambientSkyColor);

            plugin.enabled = false;
            // Disabling restores at once, with no frame in between, and later frames do not
            // reapply.
            Assert.Equal(CoolSky, RenderSettings.ambientSkyColor);
            Frames(2);
            Assert.Equal(CoolSky, RenderSettings.ambientSkyColor);
        }

        [Fact]
        public void AValueChangedBySomeoneElseIsKept()
        {
            Scene();
            LoadPlugin();
            Frames(2);
            var warmSky = new Color(0.8f, 0.3f, 0.2f, 1f);
            RenderSettings.ambientSkyColor = warmSky;
            Frames(2);

            Assert.Equal(warmSky, RenderSettings.ambientSkyColor);
        }

        [Fact]
        public void IndoorsReflectionsAreCutByTheIndoorFactor()
        {
            PhysicsEngine physics = Scene();
            LoadPlugin();
            Frames(60);
            Assert.Equal(1f, RenderSettings.reflectionIntensity);

            physics.PhysicsWorld.AddPlaceable(new Bounds(new Vector3(0f, 3.25f, 0f), new Vector3(20f, 0.5f, 20f)), "Tile", new ShaderState { DropDirectionIsIn = true });
            Frames(60);
            float darken = Grading().GetFloat(Shader.PropertyToID("_IndoorDarken"));
            Assert.True(darken > 0.4f);
            // Reflection intensity is 1 - 0.55 × darken; a darken of 0.5 gives 0.725.
            Assert.Equal(1f - 0.55f * darken, RenderSettings.reflectionIntensity, 4);
        }

        /// <summary>A board under a cool Trilight ambient with cool fog; the camera looks at the floor.</summary>
        private PhysicsEngine Scene()
        {
            PhysicsEngine physics = EnterBoard();
            Camera.transform.position = new Vector3(0f, 1.5f, -1.5f);
            Camera.transform.forward = new Vector3(0f, -1f, 1f);
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = CoolSky;
            RenderSettings.ambientEquatorColor = CoolEquator;
            RenderSettings.ambientGroundColor = WarmGround;
            RenderSettings.fog = true;
            RenderSettings.fogColor = CoolFog;
            return physics;
        }

        /// <summary>
        /// Largest channel minus smallest, 0 for any grey.
        /// </summary>
        private static float Spread(Color c) => Mathf.Max(c.r, Mathf.Max(c.g, c.b)) - Mathf.Min(c.r, Mathf.Min(c.g, c.b));

        /// <summary>A scene script that runs early in the frame, after the plugin's restore hook.</summary>
        [DefaultExecutionOrder(-1000)]
        private sealed class EarlyWatcher : MonoBehaviour
        {
            public Color Sky;
            public Color Fog;

            private void Update()
            {
                Sky = RenderSettings.ambientSkyColor;
                Fog = RenderSettings.fogColor;
            }
        }
    }
}
