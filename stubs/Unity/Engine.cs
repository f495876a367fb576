/*
 * Stand-in's own, with no Unity counterpart: the part of the engine that runs by itself. It keeps
 * every live object, loads scenes, steps frames (Update, LateUpdate, camera rendering, then OnGUI
 * once per queued input event and once for a Repaint) and takes the player's keys and mouse from
 * the host. It also keeps what the last repaint drew, so the host can find a control and click it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>One control drawn by the last repaint, in screen coordinates.</summary>
    public sealed class DrawnControl
    {
        public string Text;
        public Rect Rect;
        public float Value;

        public Vector2 Center => new Vector2(Rect.x + Rect.width * 0.5f, Rect.y + Rect.height * 0.5f);
    }

    public static class Engine
    {
        internal static readonly List<Object> Objects = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Event> Queue = new List<Event>();
        private static int _nextId;
        private static Vector2 _mouse;

        /// <summary>What the last repaint drew, in drawing order.</summary>
        public static readonly List<DrawnControl> Drawn = new List<DrawnControl>();

        /// <summary>Destroys every object and puts all engine state back to a fresh start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.OfType<GameObject>().Where(g => g.Parent is null).ToArray())
            {
                Object.Destroy(go);
            }

            Objects.Clear();
            Queue.Clear();
            Drawn.Clear();
            _mouse = default;
            Time.unscaledTime = 0f;
            Time.unscaledDeltaTime = 0f;
            Input.Reset();
            SceneManager.Reset();
            Shader.Globals.Clear();
            Screen.width = 1920;
            Screen.height = 1080;
            RenderSettings.Reset();
            SystemInfo.supportsComputeShaders = true;
            SystemInfo.supports3DTextures = true;
            GUIUtility.hotControl = 0;
            GUIUtility.keyboardControl = 0;
            Event.current = null;
            RenderTexture.active = null;
            EventSystem.current = null;
            PostProcessManager.Reset();
        }

        /// <summary>Loads a scene by name; placeObjects makes its objects before sceneLoaded is raised.</summary>
        public static void LoadScene(string name, Action placeObjects = null) => SceneManager.Load(name, placeObjects);

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Input.BeginFrame();

            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour b in Behaviours())
                {
                    if (b.isActiveAndEnabled)
                    {
                        Send(b, message);
                    }
                }
            }

            foreach (Camera cam in Objects.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray())
            {
                cam.Render();
            }

            var events = new List<Event>(Queue) { new Event { type = EventType.Repaint, mousePosition = _mouse } };
            Queue.Clear();
            foreach (Event e in events)
            {
                if (e.type == EventType.Repaint)
                {
                    Drawn.Clear();
                }

                Event.current = e;
                foreach (MonoBehaviour b in Behaviours())
                {
                    if (b.isActiveAndEnabled && Message(b.GetType(), "OnGUI") is not null)
                    {
                        GUIUtility.BeginOnGUI();
                        Send(b, "OnGUI");
                    }
                }
            }

            Event.current = null;
            Input.EndFrame();
        }

        /// <summary>A key goes down: GetKeyDown holds for the next frame, GetKey until ReleaseKey.</summary>
        public static void PressKey(KeyCode key)
        {
            Input.Press(key);
            Queue.Add(new Event { type = EventType.KeyDown, keyCode = key, mousePosition = _mouse });
        }

        public static void ReleaseKey(KeyCode key) => Input.Release(key);

        /// <summary>
        /// Moves the mouse and presses, drags or releases a button. The event reaches OnGUI in the next
        /// frame; reachesGui false changes only the polled button, as a release outside the game window.
        /// </summary>
        public static void Mouse(EventType type, Vector2 position, int button = 0, bool reachesGui = true)
        {
            if (type == EventType.MouseDown || type == EventType.MouseUp)
            {
                Input.SetMouseButton(button, type == EventType.MouseDown);
            }

            if (reachesGui)
            {
                Queue.Add(new Event { type = type, button = button, mousePosition = position, delta = position - _mouse });
            }

            _mouse = position;
        }

        /// <summary>The first control of the last repaint that shows this text, or null.</summary>
        public static DrawnControl Find(string text) => Drawn.FirstOrDefault(d => d.Text == text);

        internal static int Register(Object o)
        {
            Objects.Add(o);
            return ++_nextId;
        }

        internal static void Unregister(Object o)
        {
            o.Destroyed = true;
            Objects.Remove(o);
        }

        /// <summary>Calls a message method (private or not) as the engine does; its exceptions reach the caller.</summary>
        internal static void Send(object target, string message)
        {
            MethodInfo method = Message(target.GetType(), message);
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static MethodInfo Message(Type type, string message)
        {
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method is null && t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[(type, message)] = method;
            }

            return method;
        }

        private static List<MonoBehaviour> Behaviours()
        {
            return Objects.OfType<MonoBehaviour>()
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0)
                .ToList();
        }
    }
}
