/*
 * Checks how window settings persist through the BepInEx config: a restart restores window edits,
 * out-of-range values are clamped whether loaded or set from outside, language and tonemapper fall
 * back to defaults, and edits are written once after a pause or on quit. Configure writes a raw
 * config before the plugin loads; DragSlider clicks a slider at a fraction of its width.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TSCustomLut.Tests
{
    public sealed class SettingsTests : HostTest
    {
        [Fact]
        public void ARestartRestoresWhatTheWindowChanged()
        {
            Directory.CreateDirectory(LutDir);
            File.WriteAllText(Path.Combine(LutDir, "Film.cube"), "LUT_3D_SIZE 2\n0 0 0\n1 0 0\n0 1 0\n1 1 0\n0 0 1\n1 0 1\n0 1 1\n1 1 1\n");
            EnterBoard();
            LoadPlugin();
            Tap(KeyCode.F4);
            // Exposure spans -2.5 to +2.5 EV, so 0.8 of the width gives -2.5 + 5 × 0.8 = +1.50,
            // asserted after the restart.
            DragSlider("Exposure (EV)", 0.8f);
            Click("AgX Punchy");
            Click("Film  (2³)");
            Vector2 title = Drawn("TSCustomLut").Center;
            Engine.Mouse(EventType.MouseDown, title);
            Engine.Mouse(EventType.MouseDrag, title + new Vector2(100f, 50f));
            Engine.Mouse(EventType.MouseUp, title + new Vector2(100f, 50f));
            Engine.Frame();
            // Switches the language, so labels after the restart are Russian.
            Click("EN");
            Quit();

            LoadPlugin();
            Tap(KeyCode.F4);

            Assert.Equal("+1.50", ValueText("Экспозиция (EV)"));
            // Drawn(string.Empty) is the window, whose position reflects the title drag.
            Assert.Equal(new Rect(124f, 307f, 392f, 566f), Drawn(string.Empty).Rect);
            Assert.Equal(2, Grading().GetInt(Shader.PropertyToID("_Tonemapper")));
            Assert.Equal(2f, Grading().GetFloat(Shader.PropertyToID("_LutSize")));
        }

        [Fact]
        public void OutOfRangeValuesAreClampedOnLoadAndOnOutsideChangesAndSavedClamped()
        {
            // Exposure 9 loads as +2.50; the high percentile 0.5, below the low 0.85, shows as 90
            // %.
            Configure("[Grading]\nExposure = 9\n[Exposure]\nAutoExposureLowPercentile = 0.85\nAutoExposureHighPercentile = 0.5\n");
            LutPlugin plugin = LoadPlugin();
            Tap(KeyCode.F4);
            // The second Adv ▾ button opens the rows holding the histogram percentiles.
            Click(Engine.Drawn.Where(d => d.Text == "Adv ▾").ElementAt(1));
            Assert.Equal(("+2.50", "85 %", "90 %"), (ValueText("Exposure (EV)"), ValueText("Hist Low %"), ValueText("Hist High %")));

            plugin.Config.Bind("Grading", "Exposure", 0f).Value = -3f;
            plugin.Config.Bind("UI", "WindowX", -1f).Value = 300f;
            plugin.Config.Bind("UI", "WindowY", -1f).Value = 200f;
            // Changes made through the config entries are clamped and applied within one frame.
            Engine.Frame();
            Assert.Equal("-2.50", ValueText("Exposure (EV)"));
            Assert.Equal((300f, 200f), (Drawn(string.Empty).Rect.x, Drawn(string.Empty).Rect.y));

            Click("Effect: ON");
            Frames(30);
            Assert.Contains("\nExposure = -2.5\n", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void AnUnknownTonemapperIsAcesAndOnlyRuInAnyCaseIsRussian()
        {
            Configure("[General]\nLanguage = ru\n[Grading]\nTonemapper = 7\n");
            EnterBoard();
            LutPlugin plugin = LoadPlugin();
            Tap(KeyCode.F4);
            // Tonemapper 7 is unknown, so the shader gets 3, ACES per this test's name.
            Assert.Equal(3, Grading().GetInt(Shader.PropertyToID("_Tonemapper")));
            Assert.NotNull(Engine.Find("Эффект: ВКЛ"));

            // A value other than ru in any case, here De, falls back to English.
            plugin.Config.Bind("General", "Language", "EN").Value = "De";
            Engine.Frame();
            Assert.NotNull(Engine.Find("Effect: ON"));
        }

        [Fact]
        public void AWindowEditIsWrittenOnceAfterNoEditFor04Seconds()
        {
            LoadPlugin();
            Tap(KeyCode.F4);
            Click("Effect: ON");
            Frames(20);
            Click("AgX");
            Frames(20);
            // At 60 frames a second the two clicks are 20 frames, about 0.33 s, apart, and 20
            // frames after the last the file still holds true.
            Assert.Contains("\nEnabled = true\n", File.ReadAllText(ConfigPath));

            // Five more frames make 25, about 0.42 s of quiet, past 0.4 s, so both edits land in
            // one save.
            Frames(5);
            string cfg = File.ReadAllText(ConfigPath);
            Assert.Contains("\nEnabled = false\n", cfg);
            Assert.Contains("\nTonemapper = AgXBase\n", cfg);

            File.Delete(ConfigPath);
            // With no new edit, a deleted file is not rewritten.
            Frames(60);
            Assert.False(File.Exists(ConfigPath));
        }

        [Fact]
        public void QuittingWritesAPendingEditAndNothingWhenNothingChanged()
        {
            LoadPlugin();
            Tap(KeyCode.F4);
            Click("Effect: ON");
            Quit();
            Assert.Contains("\nEnabled = false\n", File.ReadAllText(ConfigPath));

            LoadPlugin();
            File.Delete(ConfigPath);
            Frames(30);
            Quit();
            // Quitting with nothing changed writes no file.
            Assert.False(File.Exists(ConfigPath));
        }

        [Fact]
        public void AWindowSaveDoesNotReadTheHalfWrittenConfigBack()
        {
            LoadPlugin();
            Tap(KeyCode.F4);
            DragSlider("Exposure (EV)", 0.9f);
            DragSlider("LUT Intensity", 0.5f);
            Assert.Equal(("+2.00", "50 %"), (ValueText("Exposure (EV)"), ValueText("LUT Intensity")));

            // The reset must show the defaults 0.00 and 100 %, not the dragged values.
            Click("Reset All");

            Assert.Equal(("0.00", "100 %"), (ValueText("Exposure (EV)"), ValueText("LUT Intensity")));
        }

        private void Configure(string cfg)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, cfg);
        }

        private static void DragSlider(string label, float at)
        {
            Rect r = Slider(label).Rect;
            // Five pixels below the slider's top, at the given fraction of its width.
            var point = new Vector2(r.x + r.width * at, r.y + 5f);
            Engine.Mouse(EventType.MouseDown, point);
            Engine.Mouse(EventType.MouseUp, point);
            Engine.Frame();
        }
    }
}
