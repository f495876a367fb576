/*
 * Drives the plugin's window through a simulated engine: each test loads the plugin, opens the
 * window with F4, then feeds key taps, mouse events and frames. Afterwards it checks the drawn
 * labels, the config file on disk, whether the grading effect was in the last render, and the
 * blocker canvas. The tests share the game folder, ConfigPath and LutDir from HostTest. Several
 * tests read the config only after a run of frames, so they do not require the write to happen on
 * the click's own frame. The helpers at the end locate the grading behaviour, the single canvas
 * and its panel, and the stub folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TSCustomLut.Tests
{
    public sealed class WindowTests : HostTest
    {
        [Fact]
        public void F4OpensTheWindowWhoseControlsEditTheSettingsAndEscapeClosesIt()
        {
            LoadPlugin();
            Tap(KeyCode.F4);
            Assert.NotNull(Engine.Find("TSCustomLut"));
            Assert.NotNull(Engine.Find("ACES Filmic"));

            // The toggle relabels itself to "Effect: OFF" at once, but the config is read only
            // after 30 frames.
            Click("Effect: ON");
            Assert.NotNull(Engine.Find("Effect: OFF"));
            Frames(30);
            Assert.Contains("\nEnabled = false\n", File.ReadAllText(ConfigPath));

            Tap(KeyCode.Escape);
            Assert.Null(Engine.Find("TSCustomLut"));
            // Closing the window must also deactivate the blocker canvas.
            Assert.False(Blocker().activeSelf);
        }

        /// <summary>
        /// Each case blocks the hotkey on its own: a held Shift, a focused TextMeshPro field, a
        /// focused legacy UI field, and a non-zero IMGUI keyboard control.
        /// </summary>
        [Fact]
        public void F4IsIgnoredWithAModifierOrAFocusedTextField()
        {
            LoadPlugin();
            Engine.PressKey(KeyCode.LeftShift);
            Tap(KeyCode.F4);
            Engine.ReleaseKey(KeyCode.LeftShift);
            Assert.Null(Engine.Find("TSCustomLut"));

            EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
            var chat = new GameObject("Chat");
            chat.AddComponent<TMP_InputField>().isFocused = true;
            EventSystem.current.SetSelectedGameObject(chat);
            Tap(KeyCode.F4);
            Assert.Null(Engine.Find("TSCustomLut"));

            var legacy = new GameObject("Legacy");
            legacy.AddComponent<UnityEngine.UI.InputField>().isFocused = true;
            EventSystem.current.SetSelectedGameObject(legacy);
            Tap(KeyCode.F4);
            Assert.Null(Engine.Find("TSCustomLut"));

            // Clearing the selection isolates the last case, so only the IMGUI keyboard control
            // can block F4 here.
            EventSystem.current.SetSelectedGameObject(null);
            GUIUtility.keyboardControl = 3;
            Tap(KeyCode.F4);
            Assert.Null(Engine.Find("TSCustomLut"));
        }

        [Fact]
        public void HoldBeforeShowsTheUngradedPictureWhileTheMouseIsHeld()
        {
            LoadPlugin();
            EnterBoard();
            Tap(KeyCode.F4);
            Vector2 hold = Drawn("Hold: Before").Center;

            Engine.Mouse(EventType.MouseDown, hold);
            Frames(2);
            Assert.False(Graded());
            Engine.Mouse(EventType.MouseUp, hold);
            Frames(2);
            Assert.True(Graded());

            Engine.Mouse(EventType.MouseDown, hold);
            Frames(2);
            // The release lands far from the window and does not reach the GUI, yet the hold still
            // ends, so grading is restored.
            Engine.Mouse(EventType.MouseUp, new Vector2(1900f, 1000f), reachesGui: false);
            Frames(2);
            Assert.True(Graded());
        }

        [Fact]
        public void EscapeAndTheCloseButtonCloseTheWindowAndEndTheHold()
        {
            LoadPlugin();
            EnterBoard();
            Tap(KeyCode.F4);
            Engine.Mouse(EventType.MouseDown, Drawn("Hold: Before").Center);
            Frames(2);
            // Escape while the button is still held must close the window and restore grading in
            // the same step.
            Tap(KeyCode.Escape);
            Frames(1);
            Assert.Null(Engine.Find("TSCustomLut"));
            Assert.True(Graded());

            Tap(KeyCode.F4);
            Click("×");
            Assert.Null(Engine.Find("TSCustomLut"));
            Assert.False(Blocker().activeSelf);
        }

        [Fact]
        public void SlidersDragResetAndKeepThePercentileGap()
        {
            LoadPlugin();
            Tap(KeyCode.F4);
            // Positions are taken as fractions of the slider's width, so the test follows the
            // layout rather than fixed pixels.
            Rect exposure = Slider("Exposure (EV)").Rect;
            Engine.Mouse(EventType.MouseDown, new Vector2(exposure.x + exposure.width * 0.8f, exposure.y + 5f));
            Engine.Mouse(EventType.MouseDrag, new Vector2(exposure.x + exposure.width * 0.9f, exposure.y + 5f));
            Engine.Mouse(EventType.MouseUp, new Vector2(exposure.x + exposure.width * 0.9f, exposure.y + 5f));
            Engine.Frame();
            Assert.Equal("+2.00", ValueText("Exposure (EV)"));

            // Clicking the value text with the extra argument 1 resets the slider to its default
            // of 0.00.
            Click(ValueText("Exposure (EV)"), 1);
            Assert.Equal("0.00", ValueText("Exposure (EV)"));

            // The second "Adv ▾" toggle expands the section that holds the histogram sliders.
            Click(Engine.Drawn.Where(d => d.Text == "Adv ▾").ElementAt(1));
            Rect low = Slider("Hist Low %").Rect;
            Engine.Mouse(EventType.MouseDown, new Vector2(low.x + 1f, low.y + 5f));
            Engine.Mouse(EventType.MouseDrag, new Vector2(low.xMax + 50f, low.y + 5f));
            Engine.Mouse(EventType.MouseUp, new Vector2(low.xMax + 50f, low.y + 5f));
            Engine.Frame();
            // Low is dragged past the right edge and ends at 85 %, and high is pushed from 85 % to
            // 90 %, so the two stay 5 points apart.
            Assert.Equal(("85 %", "90 %"), (ValueText("Hist Low %"), ValueText("Hist High %")));

            Rect high = Slider("Hist High %").Rect;
            Engine.Mouse(EventType.MouseDown, new Vector2(high.x, high.y + 5f));
            Engine.Mouse(EventType.MouseUp, new Vector2(high.x, high.y + 5f));
            Engine.Frame();
            // Pulling high to its minimum gives high 15 % and pushes low down to 10 %, which keeps
            // the same 5-point gap.
            Assert.Equal(("10 %", "15 %"), (ValueText("Hist Low %"), ValueText("Hist High %")));

            Click("Reset All");
            // Reset All restores the defaults of 15 % and 85 %, which match
            // AutoExposureLowPercentile = 0.15 in the config.
            Assert.Equal(("15 %", "85 %"), (ValueText("Hist Low %"), ValueText("Hist High %")));
        }

        [Fact]
        public void TheLanguageButtonSwitchesTheLabelsToRussian()
        {
            LoadPlugin();
            Tap(KeyCode.F4);
            Assert.NotNull(Engine.Find("Outdoors"));

            Click("EN");

            Assert.NotNull(Engine.Find("RU"));
            Assert.NotNull(Engine.Find("Эффект: ВКЛ"));
            Assert.NotNull(Engine.Find("Улица"));
            Assert.NotNull(Engine.Find("Нет (без LUT)"));
        }

        [Fact]
        public void ClickingALutSelectsItAndReloadKeepsItByName()
        {
            Directory.CreateDirectory(LutDir);
            // This is a size-2 cube with the 2³ = 8 lattice rows, so the list shows it as "Film
            // (2³)".
            File.WriteAllText(Path.Combine(LutDir, "Film.cube"), "LUT_3D_SIZE 2\n0 0 0\n1 0 0\n0 1 0\n1 1 0\n0 0 1\n1 0 1\n0 1 1\n1 1 1\n");
            LoadPlugin();
            EnterBoard();
            Tap(KeyCode.F4);

            Click("Film  (2³)");
            File.Copy(Path.Combine(LutDir, "Film.cube"), Path.Combine(LutDir, "Added.cube"));
            // Reload rescans the folder and keeps the selection by its file name, so Film stays
            // selected while Added appears in the list.
            Click("Reload");
            Frames(30);

            Assert.NotNull(Engine.Find("Added  (2³)"));
            Assert.Contains("\nSelectedLut = Film\n", File.ReadAllText(ConfigPath));
            Assert.Equal(2f, Grading().GetFloat(Shader.PropertyToID("_LutSize")));

            File.Delete(Path.Combine(LutDir, "Film.cube"));
            // Once the selected file is gone, a reload falls back to None in the saved config.
            Click("Reload");
            Frames(30);
            Assert.Contains("\nSelectedLut = None\n", File.ReadAllText(ConfigPath));
        }

        [Fact]
        [UnsupportedOSPlatform("windows")]
        public void TheFolderButtonOpensTheLutFolderInExplorer()
        {
            string bin = Path.Combine(Game, "bin");
            string opened = Path.Combine(Game, "opened.txt");
            Directory.CreateDirectory(bin);
            // This wrapper runs the stub and writes its output to a .part file before moving it,
            // so the polling loop never sees a half-written file.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"),
                $"#!/bin/sh\n\"{Stubs()}/explorer.exe\" \"$@\" > \"{opened}.part\" && mv \"{opened}.part\" \"{opened}\"\n");
            // The wrapper must be executable to be found and run through PATH.
            File.SetUnixFileMode(Path.Combine(bin, "explorer.exe"), (UnixFileMode)0b111_101_101);
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting bin first on PATH makes the plugin's explorer.exe launch resolve to this
            // wrapper.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                LoadPlugin();
                Tap(KeyCode.F4);
                Click("Folder");
                // The wait is at most 100 × 50 ms, about 5 seconds.
                for (int i = 0; i < 100 && !File.Exists(opened); i++)
                {
                    Thread.Sleep(50);
                }
            }
            finally
            {
                // PATH is restored even if loading or clicking throws, so later tests see the
                // original value.
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.Equal("explorer.exe: " + LutDir + "\nREADME.txt\n", File.ReadAllText(opened));
        }

        [Fact]
        public void DraggingTheTitleMovesTheWindowWithinTheScreenAndTheBlockerFollows()
        {
            LoadPlugin();
            Tap(KeyCode.F4);
            Assert.Equal(new Rect(24f, 257f, 392f, 566f), Drawn(string.Empty).Rect);
            Vector2 title = Drawn("TSCustomLut").Center;

            Engine.Mouse(EventType.MouseDown, title);
            Engine.Mouse(EventType.MouseDrag, title + new Vector2(100f, 50f));
            Engine.Mouse(EventType.MouseUp, title + new Vector2(100f, 50f));
            Frames(30);
            // A drag of (100, 50) moves the window from (24, 257) to (124, 307). The blocker panel
            // takes the same x with y negated and keeps the window's size.
            Assert.Equal(new Rect(124f, 307f, 392f, 566f), Drawn(string.Empty).Rect);
            Assert.Equal(new Vector2(124f, -307f), Panel().anchoredPosition);
            Assert.Equal(new Vector2(392f, 566f), Panel().sizeDelta);
            string cfg = File.ReadAllText(ConfigPath);
            Assert.Contains("\nWindowX = 124\n", cfg);
            Assert.Contains("\nWindowY = 307\n", cfg);

            title = Drawn("TSCustomLut").Center;
            Engine.Mouse(EventType.MouseDown, title);
            Engine.Mouse(EventType.MouseDrag, title + new Vector2(3000f, -3000f));
            Engine.Mouse(EventType.MouseUp, title + new Vector2(3000f, -3000f));
            Engine.Frame();
            // The window is clamped to the screen: 1528 + 392 = 1920 puts its right edge at x =
            // 1920, and y stops at 0.
            Assert.Equal(new Rect(1528f, 0f, 392f, 566f), Drawn(string.Empty).Rect);
        }

        /// <summary>
        /// The frame counts as graded when the last camera render included the plugin's
        /// post-processing behaviour.
        /// </summary>
        private bool Graded() => Camera.LastRender.Any(b => b.name == "PostProcessing TSCustomLutEffect");

        /// <summary>
        /// Single() asserts that exactly one Canvas exists, counting inactive ones, and that canvas
        /// is the blocker.
        /// </summary>
        private static GameObject Blocker() => UnityEngine.Object.FindObjectsOfType<Canvas>(true).Single().gameObject;

        private static RectTransform Panel() => UnityEngine.Object.FindObjectsOfType<RectTransform>(true).Single(r => r.name == "BlockerRect");

        private static string Stubs()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test binary's folder until it reaches one containing
            // stubs/explorer.exe.
            while (!File.Exists(Path.Combine(dir, "stubs", "explorer.exe")))
            {
                dir = Path.GetDirectoryName(dir);
            }

            return Path.Combine(dir, "stubs");
        }
    }
}
