/*
 * Stand-in for Unity's renderer side: Camera, Shader, Material, ComputeShader, ComputeBuffer,
 * AssetBundle, textures, Font, GL and CommandBuffer. There is no GPU and no pixel is drawn: what
 * the renderer is handed (material properties, shader globals, recorded commands, dispatches) is
 * kept so it can be read. An AssetBundle is read from the plain-text asset list that stands in for
 * the editor-built bundle; PNG decoding is handed on to StbImageSharp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using StbImageSharp;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32,
        RGBAHalf
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum RenderTextureFormat
    {
        DefaultHDR,
        RFloat,
        RGFloat,
        RHalf
    }

    public sealed class Shader : Object
    {
        private static readonly List<string> Names = new List<string>();
        internal static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        /// <summary>
        /// isSupported is always true in this stub, unlike Unity, which gives false for a shader
        /// that the graphics device cannot run.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            int id = Names.IndexOf(name);
            if (id < 0)
            {
                id = Names.Count;
                Names.Add(name);
            }

            return id;
        }

        internal static string NameOf(int id) => id >= 0 && id < Names.Count ? Names[id] : id.ToString(CultureInfo.InvariantCulture);

        /// <summary>No shader is built into the stand-in; shaders come only from a loaded bundle.</summary>
        public static Shader Find(string name) => null;

        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;

        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;

        public static Vector4 GetGlobalVector(int nameID) => Globals.TryGetValue(nameID, out object v) && v is Vector4 x ? x : default;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _properties = new Dictionary<int, object>();

        /// <summary>
        /// The shader argument is ignored in this stub, which only keeps the properties set on the
        /// material, unlike Unity, where the material takes that shader and its property defaults.
        /// </summary>
        public Material(Shader shader)
        {
        }

        public void SetInt(int nameID, int value) => _properties[nameID] = (float)value;
        public void SetFloat(int nameID, float value) => _properties[nameID] = value;
        public void SetTexture(int nameID, Texture value) => _properties[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => _properties[nameID] = value;

        public float GetFloat(int nameID) => _properties.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public Vector4 GetVector(int nameID) => _properties.TryGetValue(nameID, out object v) && v is Vector4 x ? x : default;
        public Texture GetTexture(int nameID) => _properties.TryGetValue(nameID, out object v) ? v as Texture : null;
    }

    public sealed class ComputeShader : Object
    {
        internal readonly List<string> Kernels = new List<string>();

        public bool HasKernel(string name) => Kernels.Contains(name);

        public int FindKernel(string name)
        {
            int index = Kernels.IndexOf(name);
            if (index < 0)
            {
                throw new ArgumentException("Kernel '" + name + "' not found.");
            }

            return index;
        }
    }

    public sealed class ComputeBuffer
    {
        private Array _data;

        /// <summary>
        /// Count and stride are ignored in this stub and nothing is allocated, unlike Unity, which
        /// makes a GPU buffer of count times stride bytes; SetData here only keeps a copy of the
        /// array.
        /// </summary>
        public ComputeBuffer(int count, int stride)
        {
        }

        public void SetData(Array data) => _data = (Array)data.Clone();
        public void Release() => _data = null;
    }

    /// <summary>
    /// The bundle is the plain-text stand-in: a first line that says what it is, then one asset per
    /// line ("Assets/X.shader", or "Assets/X.compute" followed by its kernel names).
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> _listed = new Dictionary<string, string[]>();
        private readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            foreach (string line in Encoding.UTF8.GetString(binary).Split('\n').Skip(1))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0 && parts[0].StartsWith("Assets/", StringComparison.Ordinal))
                {
                    bundle._listed[parts[0]] = parts.Skip(1).ToArray();
                }
            }

            if (bundle._listed.Count == 0)
            {
                Destroy(bundle);
                return null;
            }

            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_listed.TryGetValue(name, out string[] kernels))
            {
                return null;
            }

            if (!_loaded.TryGetValue(name, out Object asset))
            {
                switch (Path.GetExtension(name))
                {
                    case ".shader":
                        asset = new Shader();
                        break;
                    case ".compute":
                        var cs = new ComputeShader();
                        cs.Kernels.AddRange(kernels);
                        asset = cs;
                        break;
                    default:
                        return null;
                }

                asset.name = Path.GetFileNameWithoutExtension(name);
                _loaded[name] = asset;
            }

            return asset as T;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in _loaded.Values)
                {
                    Destroy(asset);
                }
            }

            Destroy(this);
        }
    }

    public sealed class Font : Object
    {
        /// <summary>
        /// The size argument is ignored in this stub, unlike Unity, which makes the dynamic font at
        /// that size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = string.Join(", ", fontnames) };
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// Format, mipChain and linear are ignored in this stub, which keeps only a width by height
        /// array of colors, unlike Unity, which makes the texture in that format, with mipmaps when
        /// asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public Color[] GetPixels() => (Color[])_pixels.Clone();

        /// <summary>
        /// Empty in this stub, unlike Unity, which uploads the pixels set since the last call to
        /// the GPU; here GetPixels reads the same array that SetPixel writes.
        /// </summary>
        public void Apply()
        {
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color[w * h];
        }
    }

    public sealed class Texture3D : Texture
    {
        private Color[] _pixels;

        /// <summary>
        /// Format and mipChain are ignored in this stub, unlike Unity, which makes the texture in
        /// that format, with mipmaps when asked.
        /// </summary>
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height * depth];
        }

        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>Stand-in's own: reads back what SetPixels gave, even after Apply made it unreadable.</summary>
        public Color[] GetPixels() => (Color[])_pixels.Clone();
    }

    public class RenderTexture : Texture
    {
        private bool _created;

        /// <summary>
        /// The depth-buffer bits and the format are ignored in this stub, unlike Unity, which makes
        /// the texture with that depth buffer and format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public TextureDimension dimension { get; set; }
        public int volumeDepth { get; set; }
        public bool enableRandomWrite { get; set; }

        /// <summary>
        /// Create only sets a flag in this stub, unlike Unity, which allocates the texture on the
        /// GPU.
        /// </summary>
        public bool Create() => _created = true;
        public bool IsCreated() => _created;

        /// <summary>Frees the contents; the host also calls it to make the texture lose them.</summary>
        public void Release() => _created = false;
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG (or any image StbImageSharp reads) into Unity's bottom-row-first order.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }

            if (image?.Data is null)
            {
                return false;
            }

            // markNonReadable is ignored in this stub, so the pixels stay readable, unlike Unity,
            // which makes the texture non-readable when it is true.
            tex.Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.SetPixel(x, y, new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f));
                }
            }

            return true;
        }
    }

    public static class GL
    {
        /// <summary>No pixels exist, so clearing the active target has nothing to write.</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }
    }

    public sealed class Camera : Behaviour
    {
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        /// <summary>
        /// Camera.main is the first enabled camera in object order, whatever its tag, in this stub,
        /// unlike Unity, which returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Enabled().FirstOrDefault();
        public static int allCamerasCount => Enabled().Length;

        public static int GetAllCameras(Camera[] cameras)
        {
            Camera[] all = Enabled();
            int n = Math.Min(all.Length, cameras.Length);
            Array.Copy(all, cameras, n);
            return n;
        }

        public bool allowHDR { get; set; } = true;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// pixelWidth and pixelHeight follow the screen size in this stub and ignore any target
        /// texture or viewport rect, unlike Unity, which takes both into account.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        /// <summary>Stand-in's own: the command buffers that the last render of this camera ran, in order.</summary>
        public List<CommandBuffer> LastRender { get; private set; } = new List<CommandBuffer>();

        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 forward = transform.forward.Normalized();
            Vector3 right = Vector3.Cross(new Vector3(0f, 1f, 0f), forward).Normalized();
            if (right.x == 0f && right.y == 0f && right.z == 0f)
            {
                right = new Vector3(1f, 0f, 0f);
            }

            Vector3 up = Vector3.Cross(forward, right);
            float tanHalf = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            float aspect = pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f;
            Vector3 dir = forward + right * ((pos.x * 2f - 1f) * tanHalf * aspect) + up * ((pos.y * 2f - 1f) * tanHalf);
            return new Ray(transform.position, dir);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!_buffers.TryGetValue(evt, out List<CommandBuffer> list))
            {
                _buffers[evt] = list = new List<CommandBuffer>();
            }

            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (_buffers.TryGetValue(evt, out List<CommandBuffer> list))
            {
                list.Remove(buffer);
            }
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            _buffers.TryGetValue(evt, out List<CommandBuffer> list) ? list.ToArray() : Array.Empty<CommandBuffer>();

        /// <summary>Runs the PostProcessLayer's AfterStack effects, then the attached buffers.</summary>
        internal void Render()
        {
            var ran = new List<CommandBuffer>();
            PostProcessLayer layer = GetComponent<PostProcessLayer>();
            if (layer != null && layer.isActiveAndEnabled)
            {
                layer.RenderAfterStack(this, ran);
            }

            foreach (CommandBuffer buffer in _buffers.Values.SelectMany(l => l).ToArray())
            {
                buffer.Execute();
                ran.Add(buffer);
            }

            LastRender = ran;
        }

        private static Camera[] Enabled() => Engine.Objects.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        AfterImageEffects
    }

    public enum BuiltinRenderTextureType
    {
        CameraTarget
    }

    public enum TextureDimension
    {
        Tex2D,
        Tex3D
    }

    /// <summary>Names what a command reads or writes, in readable form.</summary>
    public struct RenderTargetIdentifier
    {
        private readonly string _name;

        internal RenderTargetIdentifier(string name)
        {
            _name = name;
        }

        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(Shader.NameOf(nameID));
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type.ToString());

        public static implicit operator RenderTargetIdentifier(Texture tex) =>
            new RenderTargetIdentifier(tex is null ? "null" : tex.GetType().Name + "#" + tex.InstanceId);

        public override string ToString() => _name;
    }

    /// <summary>
    /// Records each call in order as one readable line, in the stand-in's own Commands list.
    /// Executing it applies what it sets globally; everything else is GPU work with nothing to run.
    /// </summary>
    public class CommandBuffer : IDisposable
    {
        private readonly List<Action> _globals = new List<Action>();

        public string name { get; set; }

        public List<string> Commands { get; } = new List<string>();

        public void SetGlobalFloat(int nameID, float value)
        {
            Record("SetGlobalFloat {0} {1}", Shader.NameOf(nameID), value);
            _globals.Add(() => Shader.SetGlobalFloat(nameID, value));
        }

        public void SetGlobalVector(int nameID, Vector4 value)
        {
            Record("SetGlobalVector {0} {1}", Shader.NameOf(nameID), value);
            _globals.Add(() => Shader.SetGlobalVector(nameID, value));
        }

        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Record("SetGlobalTexture {0} {1}", Shader.NameOf(nameID), value);

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            Record("GetTemporaryRT {0} {1}x{2} {3}", Shader.NameOf(nameID), width, height, format);

        public void ReleaseTemporaryRT(int nameID) => Record("ReleaseTemporaryRT {0}", Shader.NameOf(nameID));

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Record("Blit {0} -> {1}", source, dest);

        /// <summary>
        /// The material is ignored in this stub, and the blit is only recorded with its pass
        /// number, unlike Unity, which draws the source through that pass of the material.
        /// </summary>
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) =>
            Record("Blit {0} -> {1} pass {2}", source, dest, pass);

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) =>
            Record("SetComputeBufferParam {0} {1} {2}", Kernel(computeShader, kernelIndex), Shader.NameOf(nameID), buffer is null ? "null" : "buffer");

        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) =>
            Record("SetComputeTextureParam {0} {1} {2}", Kernel(computeShader, kernelIndex), Shader.NameOf(nameID), rt);

        public void SetComputeIntParams(ComputeShader computeShader, int nameID, params int[] values) =>
            Record("SetComputeIntParams {0} {1} {2}", computeShader.name, Shader.NameOf(nameID), string.Join(",", values));

        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) =>
            Record("SetComputeIntParam {0} {1} {2}", computeShader.name, Shader.NameOf(nameID), val);

        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) =>
            Record("SetComputeFloatParam {0} {1} {2}", computeShader.name, Shader.NameOf(nameID), val);

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
            Record("DispatchCompute {0} {1}x{2}x{3}", Kernel(computeShader, kernelIndex), threadGroupsX, threadGroupsY, threadGroupsZ);

        public void Dispose()
        {
            Commands.Clear();
            _globals.Clear();
        }

        internal void Execute()
        {
            foreach (Action set in _globals)
            {
                set();
            }
        }

        private static string Kernel(ComputeShader cs, int index) => cs.name + "." + cs.Kernels[index];

        private void Record(string format, params object[] args) => Commands.Add(string.Format(CultureInfo.InvariantCulture, format, args));
    }
}
