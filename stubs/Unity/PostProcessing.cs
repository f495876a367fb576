/*
 * Stand-in for Unity's post-processing v2 package. The manager scans the loaded assemblies for
 * [PostProcess] effect settings when it is made (ReloadBaseTypes), a layer builds one bundle per
 * known effect (InitBundles, also from OnEnable), and a camera render runs each AfterStack effect
 * that a global, enabled volume in the layer's mask switches on and that agrees it is supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>
    /// This stub has only AfterStack, while the package's enum also has BeforeTransparent and
    /// BeforeStack.
    /// </summary>
    public enum PostProcessEvent
    {
        AfterStack
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PostProcessAttribute : Attribute
    {
        /// <summary>
        /// This stub drops menuItem and allowInSceneView, whereas the package's attribute keeps
        /// both as fields.
        /// </summary>
        public PostProcessAttribute(Type renderer, PostProcessEvent eventType, string menuItem, bool allowInSceneView = true)
        {
            this.renderer = renderer;
            this.eventType = eventType;
        }

        public Type renderer { get; }
        public PostProcessEvent eventType { get; }
    }

    public class ParameterOverride<T>
    {
        public T value;
        public bool overrideState;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public sealed class BoolParameter : ParameterOverride<bool>
    {
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter();

        public virtual bool IsEnabledAndSupported(PostProcessRenderContext context) => enabled.value;
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
    }

    /// <summary>
    /// This stub renderer has no Init, Release or GetCameraFlags, which the package's renderer
    /// offers as overridable hooks.
    /// </summary>
    public abstract class PostProcessEffectRenderer
    {
        public abstract void Render(PostProcessRenderContext context);

        internal abstract void SetSettings(PostProcessEffectSettings settings);
    }

    public abstract class PostProcessEffectRenderer<T> : PostProcessEffectRenderer where T : PostProcessEffectSettings
    {
        public T settings { get; private set; }

        internal override void SetSettings(PostProcessEffectSettings value) => settings = (T)value;
    }

    public sealed class PostProcessRenderContext
    {
        public Camera camera { get; internal set; }
        public CommandBuffer command { get; internal set; }
        public RenderTargetIdentifier source { get; internal set; }
        public RenderTargetIdentifier destination { get; internal set; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public bool isSceneView { get; internal set; }
        public PostProcessLayer.Antialiasing antialiasing { get; internal set; }
    }

    public sealed class PostProcessManager
    {
        private static PostProcessManager s_Instance;

        public readonly Dictionary<Type, PostProcessAttribute> settingsTypes = new Dictionary<Type, PostProcessAttribute>();

        private PostProcessManager()
        {
            ReloadBaseTypes();
        }

        public static PostProcessManager instance => s_Instance ??= new PostProcessManager();

        internal static void Reset() => s_Instance = null;

        private void ReloadBaseTypes()
        {
            settingsTypes.Clear();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t is not null).ToArray();
                }

                foreach (Type t in types)
                {
                    PostProcessAttribute attribute = t.GetCustomAttribute<PostProcessAttribute>();
                    if (attribute is not null && !t.IsAbstract && t.IsSubclassOf(typeof(PostProcessEffectSettings)))
                    {
                        settingsTypes[t] = attribute;
                    }
                }
            }
        }
    }

    public sealed class PostProcessBundle
    {
        internal PostProcessBundle(PostProcessAttribute attribute, Type settingsType)
        {
            this.attribute = attribute;
            settings = (PostProcessEffectSettings)Activator.CreateInstance(settingsType, true);
            renderer = (PostProcessEffectRenderer)Activator.CreateInstance(attribute.renderer, true);
            renderer.SetSettings(settings);
        }

        public PostProcessAttribute attribute { get; }
        public PostProcessEffectSettings settings { get; private set; }
        public PostProcessEffectRenderer renderer { get; private set; }

        internal void Release()
        {
            Object.Destroy(settings);
            settings = null;
            renderer = null;
        }
    }

    public sealed class FastApproximateAntialiasing
    {
        public bool keepAlpha;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing
        {
            None,
            FastApproximateAntialiasing
        }

        public LayerMask volumeLayer;
        public Antialiasing antialiasingMode;
        public FastApproximateAntialiasing fastApproximateAntialiasing = new FastApproximateAntialiasing();

        private Dictionary<Type, PostProcessBundle> m_Bundles;

        public bool haveBundlesBeenInited { get; private set; }

        public void InitBundles()
        {
            if (haveBundlesBeenInited)
            {
                return;
            }

            m_Bundles = PostProcessManager.instance.settingsTypes.ToDictionary(kv => kv.Key, kv => new PostProcessBundle(kv.Value, kv.Key));
            haveBundlesBeenInited = true;
        }

        private void OnEnable() => InitBundles();

        /// <summary>
        /// An effect runs when the highest-priority global volume that overrides its enabled flag, among
        /// the enabled ones with weight above 0 whose layer is in volumeLayer, sets it true, and the
        /// effect then agrees that it is enabled and supported.
        /// </summary>
        internal void RenderAfterStack(Camera cam, List<CommandBuffer> ran)
        {
            // This stub skips local volumes, whereas the package also blends them in by the
            // camera's distance to their colliders.
            PostProcessVolume[] volumes = FindObjectsOfType<PostProcessVolume>(false)
                .Where(v => v.isActiveAndEnabled && v.isGlobal && v.weight > 0f && v.sharedProfile != null
                    && (volumeLayer.value & (1 << v.gameObject.layer)) != 0)
                .OrderBy(v => v.priority)
                .ToArray();

            foreach (KeyValuePair<Type, PostProcessBundle> kv in m_Bundles ?? new Dictionary<Type, PostProcessBundle>())
            {
                PostProcessBundle bundle = kv.Value;
                if (bundle.settings is null || bundle.attribute.eventType != PostProcessEvent.AfterStack)
                {
                    continue;
                }

                bool on = false;
                foreach (PostProcessVolume volume in volumes)
                {
                    PostProcessEffectSettings s = volume.sharedProfile.settings.FirstOrDefault(x => x.GetType() == kv.Key);
                    if (s != null && s.enabled.overrideState)
                    {
                        on = s.enabled.value;
                    }
                }

                bundle.settings.enabled.value = on;
                var context = new PostProcessRenderContext
                {
                    camera = cam,
                    command = new CommandBuffer { name = "PostProcessing " + kv.Key.Name },
                    source = new RenderTargetIdentifier("source"),
                    destination = new RenderTargetIdentifier("destination"),
                    width = cam.pixelWidth,
                    height = cam.pixelHeight,
                    antialiasing = antialiasingMode,
                };
                if (on && bundle.settings.IsEnabledAndSupported(context))
                {
                    bundle.renderer.Render(context);
                    context.command.Execute();
                    ran.Add(context.command);
                }
            }
        }
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public readonly List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        /// <summary>
        /// Adding the same type twice leaves a duplicate entry in this stub, whereas the package's
        /// AddSettings throws InvalidOperationException when the effect already exists.
        /// </summary>
        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            T effect = CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public PostProcessProfile sharedProfile;
    }
}
