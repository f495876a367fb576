/*
 * The start, playing only the host's part: the game starts on its Login scene with its camera rig
 * up, BepInEx loads every plugin in <game>/BepInEx/plugins onto its manager object, the player
 * enters a board (a roofed place under a cool ambient light), taps F4 to open the window, switches
 * the effect twice, opens the LUT folder, taps F4 again to close it, and quits, which destroys the
 * plugin's object. Usage: dotnet run --project examples/Host -- <game folder>
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using Bouncyrock.Physics;
using DataModel;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
Paths.BepInExRootPath = Path.Combine(game, "BepInEx");
Directory.CreateDirectory(Paths.PluginPath);
File.Copy(Path.Combine(AppContext.BaseDirectory, "TSCustomLut.dll"), Path.Combine(Paths.PluginPath, "TSCustomLut.dll"), true);

TMP_Text copyright = null;
Engine.LoadScene("Login", () => copyright = new GameObject("Copyright Text").AddComponent<TMP_Text>());
copyright.text = "Example game, all rights reserved.";

var rig = new GameObject("Board Camera");
UnityEngine.Object.DontDestroyOnLoad(rig);
rig.transform.position = new Vector3(0f, 8f, -8f);
rig.transform.forward = new Vector3(0f, -0.7f, 0.7f);
Camera camera = rig.AddComponent<Camera>();
rig.AddComponent<PostProcessLayer>().volumeLayer = new LayerMask { value = 1 << 30 };
new CameraController { Camera = camera };

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll"))
{
    foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() is not null))
    {
        manager.AddComponent(type);
    }
}

Console.WriteLine("Login text: " + copyright.text);

new BoardSessionManager().EnterBoard(Guid.NewGuid());
new AtmosphereManager().SetExposure(1.25f);
ref var world = ref PhysicsEngine.CreateDefault().PhysicsWorld;
world.AddBox(new Bounds(new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f)), "Board Mat");
world.AddPlaceable(new Bounds(new Vector3(0f, 12.25f, 0f), new Vector3(30f, 0.5f, 30f)), "Tile", new ShaderState { DropDirectionIsIn = true });
RenderSettings.ambientMode = AmbientMode.Trilight;
RenderSettings.ambientSkyColor = new Color(0.2f, 0.4f, 0.6f, 1f);

Run(30);
foreach (var buffer in camera.LastRender)
{
    Console.WriteLine(buffer.name + ": " + string.Join("; ", buffer.Commands.Where(c => c.StartsWith("Blit") || c.StartsWith("Dispatch"))));
}

Tap(KeyCode.F4);
Run(30);
Console.WriteLine("Ambient sky RGBA(0.2, 0.4, 0.6, 1) graded as " + RenderSettings.ambientSkyColor);
Console.WriteLine("Window: " + string.Join(" | ", Engine.Drawn.Select(d => d.Text).Where(t => t.Length > 0)));
Click("Effect:", "Эффект:");
Run(30);
Console.WriteLine("Saved after 0.4 s: " + File.ReadLines(Path.Combine(Paths.ConfigPath, "com.velletra.tscustomlut.cfg")).First(l => l.StartsWith("Enabled")));
Click("Effect:", "Эффект:");
Click("Folder", "Папка");
Thread.Sleep(500);
Tap(KeyCode.F4);
Run(30);

UnityEngine.Object.Destroy(manager);
Console.WriteLine("Login text: " + copyright.text);

static void Run(int frames)
{
    for (int i = 0; i < frames; i++)
    {
        Engine.Frame();
    }
}

static void Click(params string[] texts)
{
    Vector2 at = Engine.Drawn.First(d => texts.Any(t => d.Text.StartsWith(t))).Center;
    Engine.Mouse(EventType.MouseDown, at);
    Engine.Mouse(EventType.MouseUp, at);
    Engine.Frame();
}

static void Tap(KeyCode key)
{
    Engine.PressKey(key);
    Engine.Frame();
    Engine.ReleaseKey(key);
}
