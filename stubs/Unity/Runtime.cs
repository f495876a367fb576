/*
 * Stand-in for Unity's runtime services: Time, Screen, Input, RenderSettings, SystemInfo, scenes
 * (SceneManager, Scene), UnityAction and the EventSystem. What a player or the device would
 * change is settable by the host; Engine puts it all back on Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Escape,
        F4,
        LeftControl,
        RightControl,
        LeftAlt,
        RightAlt,
        LeftShift,
        RightShift
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are settable in this stub, whereas Unity's Screen.width and
        /// Screen.height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly bool[] Buttons = new bool[3];

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < Buttons.Length && Buttons[button];

        internal static void Press(KeyCode key)
        {
            Held.Add(key);
            Pressed.Add(key);
        }

        internal static void Release(KeyCode key) => Held.Remove(key);
        internal static void SetMouseButton(int button, bool held) => Buttons[button] = held;

        internal static void BeginFrame()
        {
            Down.UnionWith(Pressed);
            Pressed.Clear();
        }

        internal static void EndFrame() => Down.Clear();

        internal static void Reset()
        {
            Held.Clear();
            Pressed.Clear();
            Down.Clear();
            Array.Clear(Buttons, 0, Buttons.Length);
        }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float reflectionIntensity { get; set; }

        internal static void Reset()
        {
            ambientMode = AmbientMode.Skybox;
            ambientSkyColor = ambientEquatorColor = ambientGroundColor = fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fog = false;
            reflectionIntensity = 1f;
        }
    }

    public static class SystemInfo
    {
        /// <summary>True unless the host turns them off (settable only in the stand-in).</summary>
        public static bool supportsComputeShaders { get; set; } = true;
        /// <summary>
        /// This is settable in this stub, whereas Unity's SystemInfo.supports3DTextures is
        /// read-only and reports what the device supports.
        /// </summary>
        public static bool supports3DTextures { get; set; } = true;

        /// <summary>
        /// Every format reports as supported in this stub, whereas Unity answers for the device's
        /// graphics hardware.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Skybox,
        Trilight,
        Flat
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single
    }

    public struct Scene
    {
        private readonly int _handle;

        internal Scene(int handle, string name)
        {
            _handle = handle;
            this.name = name;
        }

        public string name { get; }

        public bool IsValid() => _handle != 0;

        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object other) => other is Scene s && s == this;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        private static Scene _active;
        private static int _handles;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Unloads the active scene (its objects that were not kept), then makes and loads the new one.</summary>
        internal static void Load(string name, Action placeObjects)
        {
            Scene old = _active;
            if (old.IsValid())
            {
                foreach (GameObject go in Engine.Objects.OfType<GameObject>().Where(g => g.scene == old && !g.DontDestroy && g.Parent is null).ToArray())
                {
                    Object.Destroy(go);
                }

                sceneUnloaded?.Invoke(old);
            }

            _active = new Scene(++_handles, name);
            placeObjects?.Invoke();
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            _active = default;
            sceneLoaded = null;
            sceneUnloaded = null;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// This stub only stores the object, whereas Unity's EventSystem also sends deselect and
        /// select events to the old and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}
