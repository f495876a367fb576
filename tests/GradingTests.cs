/*
 * Drives the grading plugin through whole frames on the host and checks what it recorded: the Blit
 * and DispatchCompute steps in the effect's command buffer, the values left on the grading
 * material, the weight of the priority-9999 volume, and, when the camera has no PostProcessLayer,
 * the buffers attached at AfterImageEffects. Each test enters the board, loads the plugin and runs
 * frames before reading any state. Several tests change config entries through Config.Bind between
 * frames to check that the next frame follows them. The helpers at the end turn the recorded
 * command strings into arrays that can be compared with fixed expectations.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace TSCustomLut.Tests
{
    public sealed class GradingTests : HostTest
    {
        /// <summary>
        /// The luma blit and the three histogram dispatches that start every expectation here in
        /// which compute shaders are available.
        /// </summary>
        private static readonly string[] ComputePasses =
        {
            "Blit source -> _TSCustomLutLumaA pass 1",
            "DispatchCompute TSCustomLutHistogram.CSClearHistogram 1x1x1",
            "DispatchCompute TSCustomLutHistogram.CSBuildHistogram 16x9x1",
            "DispatchCompute TSCustomLutHistogram.CSAdaptHistogram 1x1x1",
        };

        /// <summary>
        /// Four ping-pong blits with pass 2 between the two luma targets, ending back in
        /// _TSCustomLutLumaA. The expectations use them where _UseBilateralGrid is 0.
        /// </summary>
        private static readonly string[] BlurPasses =
        {
            "Blit _TSCustomLutLumaA -> _TSCustomLutLumaB pass 2",
            "Blit _TSCustomLutLumaB -> _TSCustomLutLumaA pass 2",
            "Blit _TSCustomLutLumaA -> _TSCustomLutLumaB pass 2",
            "Blit _TSCustomLutLumaB -> _TSCustomLutLumaA pass 2",
        };

        [Fact]
        public void TheBoardCameraIsGradedThroughTheAfterStackEffectWithTheStateOnTheMaterial()
        {
            // The layer is enabled before the plugin's effect type is known, as in the game.
            PostProcessManager.instance.settingsTypes.Remove(typeof(TSCustomLutEffect));
            EnterBoard();
            // This value is set before the plugin exists, and _AtmosphereExposure still reads 1.25
            // below, so the plugin picks up a value set earlier.
            new AtmosphereManager().SetExposure(1.25f);
            // The layer built its bundles without the effect type, and the stub's InitBundles
            // returns early once it has run. So the effect can only render below if the plugin
            // gets it into the layer after loading.
            LutPlugin plugin = LoadPlugin();
            Frames(2);

            Assert.Contains("Registered TSCustomLut HDR AfterStack effect on PostProcessLayer (Board Camera).", Log);
            // With the stub defaults, compute and 3D textures are both on, so five bilateral-grid
            // dispatches take the place of the four blur blits. That gives ten passes in all.
            Assert.Equal(ComputePasses.Concat(new[]
            {
                "DispatchCompute TSCustomLutBilateral.CSClearGrid 144x1x1",
                "DispatchCompute TSCustomLutBilateral.CSSplatGrid 16x9x1",
                "DispatchCompute TSCustomLutBilateral.CSBlurX 4x5x8",
                "DispatchCompute TSCustomLutBilateral.CSBlurY 4x5x8",
                "DispatchCompute TSCustomLutBilateral.CSBlurZAndWrite 4x5x1",
                "Blit source -> destination pass 0",
            }), Passes(Effect()));
            Assert.Equal(3, Grading().GetInt(Id("_Tonemapper")));
            Assert.Equal(1.25f, Grading().GetFloat(Id("_AtmosphereExposure")));
            Assert.Equal(1f, VanillaKill().weight);

            // Switching to the Vanilla tonemapper sets the priority-9999 volume's weight to 0 and
            // resets _AtmosphereExposure to 1, while the Exposure entry lands on _Exposure.
            plugin.Config.Bind("Grading", "Exposure", 0f).Value = 1.5f;
            plugin.Config.Bind("Grading", "Tonemapper", TonemapperMode.Vanilla).Value = TonemapperMode.Vanilla;
            Frames(1);
            Assert.Equal(1.5f, Grading().GetFloat(Id("_Exposure")));
            Assert.Equal(1f, Grading().GetFloat(Id("_AtmosphereExposure")));
            Assert.Equal(0f, VanillaKill().weight);
        }

        [Fact]
        public void ACameraWithoutALayerGetsTheFallbackBufferThatFollowsTheSettings()
        {
            // With no PostProcessLayer the effect has no layer to run in, so grading shows up as a
            // buffer attached at AfterImageEffects, identified by its name.
            MakeCamera(postProcessLayer: false);
            EnterBoard();
            LutPlugin plugin = LoadPlugin();
            Frames(1);
            Assert.Equal(new[] { "TSCustomLut.FallbackExposure" }, Attached());
            Assert.Contains(Camera.LastRender, b => b.name == "TSCustomLut.FallbackExposure");

            // Turning off both auto and local exposure replaces the exposure buffer with the
            // simple one rather than attaching both.
            plugin.Config.Bind("Exposure", "AutoExposure", true).Value = false;
            plugin.Config.Bind("Exposure", "LocalExposure", true).Value = false;
            Frames(1);
            Assert.Equal(new[] { "TSCustomLut.FallbackSimple" }, Attached());

            plugin.Config.Bind("Grading", "Enabled", true).Value = false;
            Frames(1);
            Assert.Empty(Attached());

            plugin.Config.Bind("Grading", "Enabled", true).Value = true;
            // A MouseDown with no MouseUp keeps the "Hold: Before" control pressed after F4 is
            // tapped. While it is held, no buffer is attached even though grading is enabled.
            Tap(KeyCode.F4);
            Engine.Mouse(EventType.MouseDown, Drawn("Hold: Before").Center);
            Frames(2);
            Assert.Empty(Attached());
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void WithoutComputeOrWithout3DTexturesTheExposurePassesFallBack(bool compute, bool textures3D)
        {
            SystemInfo.supportsComputeShaders = compute;
            SystemInfo.supports3DTextures = textures3D;
            EnterBoard();
            LoadPlugin();
            Frames(1);

            // Compute without 3D textures keeps the histogram dispatches but uses the blur blits
            // instead of the grid. Without compute, pass 3 and a copy between render textures
            // replace the histogram dispatches.
            string[] expected = compute
                ? ComputePasses.Concat(BlurPasses).Append("Blit source -> destination pass 0").ToArray()
                : new[] { "Blit source -> _TSCustomLutLumaA pass 1" }.Concat(BlurPasses).Concat(new[]
                {
                    "Blit _TSCustomLutLumaA -> RenderTexture pass 3",
                    "Blit RenderTexture -> RenderTexture",
                    "Blit source -> destination pass 0",
                }).ToArray();
            Assert.Equal(expected, Passes(Effect()));
            // Losing either capability leaves _UseBilateralGrid at 0, and the fallback message is
            // logged only in the case without compute.
            Assert.Equal(0f, Grading().GetFloat(Id("_UseBilateralGrid")));
            Assert.Equal(!compute, Log.Contains("Compute shaders unsupported; using fragment fallback for Auto Exposure."));
        }

        [Fact]
        public void ExposureSnapsOnABoardChangeATonemapperSwitchToOrFromVanillaAndReEnabling()
        {
            EnterBoard();
            LutPlugin plugin = LoadPlugin();
            // After each change below, _ForceSnap reads 1 on the first frame and 0 on the next, so
            // exposure snaps once and then adapts.
            Assert.Equal(new[] { 1, 0 }, Snaps(2));

            EnterBoard();
            Assert.Equal(new[] { 1, 0 }, Snaps(2));

            plugin.Config.Bind("Grading", "Tonemapper", TonemapperMode.Vanilla).Value = TonemapperMode.Vanilla;
            Assert.Equal(new[] { 1, 0 }, Snaps(2));
            plugin.Config.Bind("Grading", "Tonemapper", TonemapperMode.Vanilla).Value = TonemapperMode.AgXBase;
            Assert.Equal(new[] { 1, 0 }, Snaps(2));

            plugin.Config.Bind("Grading", "Enabled", true).Value = false;
            // One frame runs with grading off before it is turned back on, and the snap follows
            // the re-enable.
            Frames(1);
            plugin.Config.Bind("Grading", "Enabled", true).Value = true;
            Assert.Equal(new[] { 1, 0 }, Snaps(2));
        }

        [Theory]
        [InlineData((1 << 30) | (1 << 3), 30)]
        [InlineData((1 << 7) | (1 << 5), 5)]
        public void TheVolumesTakeLayer30WhenTheMaskHasItElseItsLowestLayer(int mask, int layer)
        {
            // In the first case bits 30 and 3 are set, so layer 30 is taken even though 3 is
            // lower. In the second case bits 7 and 5 are set with no bit 30, so the lowest, 5, is
            // taken.
            MakeCamera(volumeMask: mask);
            EnterBoard();
            LoadPlugin();
            Frames(2);

            Assert.Equal(layer, VanillaKill().gameObject.layer);
            // A non-null effect shows that a volume enabling it passed the stub layer's
            // volumeLayer mask check on the chosen layer.
            Assert.NotNull(Effect());
        }

        [Fact]
        public void ASecondaryCameraOnlyComposites()
        {
            EnterBoard();
            var overlay = new GameObject("Overlay Camera");
            Camera secondary = overlay.AddComponent<Camera>();
            // The second camera has its own layer, which sees layer 30, the layer the volumes take
            // when the mask includes it.
            overlay.AddComponent<PostProcessLayer>().volumeLayer = new LayerMask { value = 1 << 30 };
            LoadPlugin();
            Frames(2);

            // The host camera runs all ten passes. The secondary camera only composites with one
            // blit, yet it still receives the local-exposure flag.
            Assert.Equal(10, Passes(Effect()).Length);
            Assert.Equal(new[] { "Blit source -> destination pass 0" }, Passes(Effect(secondary)));
            Assert.Contains("SetGlobalFloat _TSCustomLut_LocalExposureEnabled 1", Effect(secondary).Commands);
        }

        [Fact]
        public void TheLutParametersAreSetOnlyForASelectedLutWithATexture()
        {
            EnterBoard();
            LutPlugin plugin = LoadPlugin();
            Frames(1);
            Assert.Equal((0f, 0f), (Grading().GetFloat(Id("_LutSize")), Grading().GetFloat(Id("_LutIntensity"))));
            Assert.Null(Grading().GetTexture(Id("_LutTex")));

            // Selecting the built-in Noir LUT binds a texture 16 wide, and _LutSize follows that
            // width as 16.
            plugin.Config.Bind("Grading", "SelectedLut", "None").Value = "[Built-in] Noir";
            plugin.Config.Bind("Grading", "LutIntensity", 1f).Value = 0.5f;
            Frames(1);
            Assert.Equal(16, Grading().GetTexture(Id("_LutTex")).width);
            Assert.Equal((16f, 0.5f), (Grading().GetFloat(Id("_LutSize")), Grading().GetFloat(Id("_LutIntensity"))));
            Assert.Equal(new Vector4(1f, 1f, 1f, 1f), Grading().GetVector(Id("_LutDomainMax")));
        }

        [Fact]
        public void FxaaGetsLumaInAlphaUnlessItKeepsAlpha()
        {
            EnterBoard();
            PostProcessLayer layer = Camera.GetComponent<PostProcessLayer>();
            LoadPlugin();
            Frames(1);
            // The flag is the first command in the buffer, ahead of every pass. It reads 1 only
            // while FXAA is on and keepAlpha is off.
            Assert.Equal("SetGlobalFloat _TSCustomLut_WriteLumaInAlpha 0", Effect().Commands[0]);

            layer.antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
            Frames(1);
            Assert.Equal("SetGlobalFloat _TSCustomLut_WriteLumaInAlpha 1", Effect().Commands[0]);

            layer.fastApproximateAntialiasing.keepAlpha = true;
            Frames(1);
            Assert.Equal("SetGlobalFloat _TSCustomLut_WriteLumaInAlpha 0", Effect().Commands[0]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AdaptationTexturesThatLoseTheirContentsAreRecreatedWithASnap(bool postProcessLayer)
        {
            MakeCamera(postProcessLayer);
            EnterBoard();
            LoadPlugin();
            Frames(3);
            // With a layer, the adaptation texture is identified by the command that binds
            // _AdaptedLumaUAV. Without a layer, it is identified by the name of the single
            // attached fallback buffer.
            string before = postProcessLayer ? Uav() : Attached().Single();
            CommandBuffer fallback = Camera.GetCommandBuffers(CameraEvent.AfterImageEffects).SingleOrDefault();

            // Every render texture is released, including inactive ones, so their contents are
            // gone before the next frame.
            foreach (RenderTexture rt in UnityEngine.Object.FindObjectsOfType<RenderTexture>(true))
            {
                rt.Release();
            }

            Frames(1);
            if (postProcessLayer)
            {
                // A changed UAV command means a new texture was bound, and _ForceSnap 1 shows the
                // exposure snapped instead of adapting from the lost contents.
                Assert.NotEqual(before, Uav());
                Assert.Contains("SetComputeIntParam TSCustomLutHistogram _ForceSnap 1", Effect().Commands);
            }
            else
            {
                // Without a layer, the plugin attaches a new buffer instead of reusing the earlier
                // one.
                Assert.NotSame(fallback, Camera.GetCommandBuffers(CameraEvent.AfterImageEffects).Single());
                Assert.Equal(1, Grading().GetInt(Id("_ForceSnap")));
            }
        }

        private static int Id(string name) => Shader.PropertyToID(name);

        /// <summary>
        /// The volume is picked out by its priority of 9999. Single throws if no volume, or more
        /// than one, has that priority.
        /// </summary>
        private static PostProcessVolume VanillaKill() =>
            UnityEngine.Object.FindObjectsOfType<PostProcessVolume>(true).Single(v => v.priority == 9999f);

        /// <summary>
        /// The name comes from the stub layer's "PostProcessing " + type name rule. SingleOrDefault
        /// gives null when the effect is not among the buffers of the last render.
        /// </summary>
        private CommandBuffer Effect(Camera cam = null) =>
            (cam ?? Camera).LastRender.SingleOrDefault(b => b.name == "PostProcessing TSCustomLutEffect");

        private string[] Attached() => Camera.GetCommandBuffers(CameraEvent.AfterImageEffects).Select(b => b.name).ToArray();

        /// <summary>
        /// Single fails the test unless exactly one command names _AdaptedLumaUAV.
        /// </summary>
        private string Uav() => Effect().Commands.Single(c => c.Contains("_AdaptedLumaUAV"));

        /// <summary>
        /// Numbered ids such as RenderTexture#12 become RenderTexture, so the expectations do not
        /// depend on how many textures were made before.
        /// </summary>
        private static string[] Passes(CommandBuffer buffer) => buffer.Commands
            .Where(c => c.StartsWith("Blit", StringComparison.Ordinal) || c.StartsWith("DispatchCompute", StringComparison.Ordinal))
            .Select(c => Regex.Replace(c, @"RenderTexture#\d+", "RenderTexture"))
            .ToArray();

        /// <summary>
        /// Each element runs one frame and then parses the fourth space-separated token of the
        /// _ForceSnap command, for example 1 from "SetComputeIntParam TSCustomLutHistogram
        /// _ForceSnap 1".
        /// </summary>
        private int[] Snaps(int frames) => Enumerable.Range(0, frames).Select(_ =>
        {
            Engine.Frame();
            return int.Parse(Effect().Commands.Single(c => c.StartsWith("SetComputeIntParam TSCustomLutHistogram _ForceSnap", StringComparison.Ordinal)).Split(' ')[3]);
        }).ToArray();
    }
}
