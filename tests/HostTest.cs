/*
 * Plays the host around the plugin for one test, as the example does: a fresh engine and game, a
 * fresh game folder with the Login scene, the plugin added to BepInEx's manager object, and a
 * board with the camera rig. The plugin's log is read from the console.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Bouncyrock.Physics;
using TMPro;
using TSCustomLut;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TSCustomLut.Tests
{
    public abstract class HostTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();

        protected HostTest()
        {
            ResetGame();
            Game = Path.Combine(Path.GetTempPath(), "tscustomlut-" + Guid.NewGuid().ToString("N"));
            Paths.BepInExRootPath = Path.Combine(Game, "BepInEx");
            Console.SetOut(_log);
            Engine.LoadScene("Login", () => Copyright = new GameObject("Copyright Text").AddComponent<TMP_Text>());
            Copyright.text = "Game text";
        }

        protected string Game { get; }
        protected TMP_Text Copyright { get; private set; }
        protected GameObject Manager { get; private set; }
        protected Camera Camera { get; private set; }
        protected string Log => _log.ToString();
        protected string ConfigPath => Path.Combine(Paths.ConfigPath, LutPlugin.PluginGuid + ".cfg");
        protected string LutDir => Path.Combine(Paths.ConfigPath, "TSCustomLut", "LUTs");

        protected LutPlugin LoadPlugin()
        {
            Manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(Manager);
            return Manager.AddComponent<LutPlugin>();
        }

        /// <summary>The game's camera rig: an HDR camera, with a PostProcessLayer unless told otherwise.</summary>
        protected Camera MakeCamera(bool postProcessLayer = true, int volumeMask = 1 << 30)
        {
            var rig = new GameObject("Board Camera");
            UnityEngine.Object.DontDestroyOnLoad(rig);
            rig.transform.position = new Vector3(0f, 8f, -8f);
            rig.transform.forward = new Vector3(0f, -0.7f, 0.7f);
            Camera = rig.AddComponent<Camera>();
            if (postProcessLayer)
            {
                rig.AddComponent<PostProcessLayer>().volumeLayer = new LayerMask { value = volumeMask };
            }

            new CameraController { Camera = Camera };
            return Camera;
        }

        /// <summary>Enters a board with a board-mat floor, making the camera rig if there is none.</summary>
        protected PhysicsEngine EnterBoard(Guid? board = null)
        {
            if (Camera == null)
            {
                MakeCamera();
            }

            (BoardSessionManager.Instance ?? new BoardSessionManager()).EnterBoard(board ?? Guid.NewGuid());
            PhysicsEngine physics = PhysicsEngine.CreateDefault();
            physics.PhysicsWorld.AddBox(new Bounds(new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f)), "Board Mat");
            return physics;
        }

        protected static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Frame(deltaTime);
            }
        }

        protected static void Tap(KeyCode key)
        {
            Engine.PressKey(key);
            Engine.Frame();
            Engine.ReleaseKey(key);
        }

        protected static DrawnControl Drawn(string text) =>
            Engine.Find(text) ?? throw new InvalidOperationException("Nothing drawn shows '" + text + "'.");

        protected static void Click(string text, int button = 0) => Click(Drawn(text), button);

        protected static void Click(DrawnControl control, int button = 0)
        {
            Engine.Mouse(EventType.MouseDown, control.Center, button);
            Engine.Mouse(EventType.MouseUp, control.Center, button);
            Engine.Frame();
        }

        /// <summary>A slider row draws its label, the slider, then the value text.</summary>
        protected static DrawnControl Slider(string label) => Engine.Drawn[Engine.Drawn.IndexOf(Drawn(label)) + 1];

        protected static string ValueText(string label) => Engine.Drawn[Engine.Drawn.IndexOf(Drawn(label)) + 2].Text;

        /// <summary>The one material there is: the renderer's grading material.</summary>
        protected static Material Grading() => UnityEngine.Object.FindObjectsOfType<Material>(true).Single();

        protected void Quit() => UnityEngine.Object.Destroy(Manager);

        public void Dispose()
        {
            ResetGame();
            Console.SetOut(_console);
            try
            {
                Directory.Delete(Game, true);
            }
            catch (IOException)
            {
            }
        }

        private static void ResetGame()
        {
            Engine.Reset();
            BoardSessionManager.Clear();
            CameraController.Clear();
            AtmosphereManager.Clear();
            PhysicsEngine.CreateDefault(false);
            AppStateManager.UsingCodeInjection = false;
        }
    }
}
