/*
 * Loads a colour-grading shader and optional compute shaders from an embedded asset bundle, then
 * applies the grading through one of two routes. On the PPv2 route, a `TSCustomLutEffect` bundle
 * is registered in each camera's `PostProcessLayer`, and `RenderIntoCommandBuffer` records the
 * passes. On the fallback route, a prerecorded command buffer is attached to the camera. `Sync`
 * runs once per frame before rendering. It picks the route, sets the volume weights and pushes
 * every setting into the shared material. It also fills `_needHistogram`, `_needLocalBlur` and the
 * adaptation factors, which the recording methods read afterwards. Adaptation textures, compute
 * buffers and the `_needsInitialSnap` flag are shared by both routes. Many events set the flag,
 * and the next adaptation pass consumes it so exposure jumps straight to the new value instead of
 * easing toward it.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Logging;
using Bounce.Singletons;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace TSCustomLut
{
    /// <summary>
    /// Owns every GPU object it creates and frees them in `Dispose`. `ActiveInstance` points at the
    /// most recently constructed renderer, so the PPv2 effect can reach it without a reference
    /// being passed in.
    /// </summary>
    internal sealed class LutRenderer : IDisposable
    {
        /// <summary>
        /// Name of the embedded resource that holds the asset bundle. `ShaderName` is only used
        /// when the bundle does not contain the shader asset.
        /// </summary>
        private const string BundleResource = "TSCustomLut.Shader";
        private const string ShaderName = "Hidden/TSCustomLut/ColorGrading";
        /// <summary>
        /// The fallback command buffers run at this camera event, after the camera's other image
        /// effects.
        /// </summary>
        private const CameraEvent FallbackEvent = CameraEvent.AfterImageEffects;

        // GPU Log-Luminance Histogram and Bilateral Grid resolutions
        private const int HistogramBins = 64;
        /// <summary>
        /// The grid holds 32 × 18 × 16 cells. The raw splat buffer stores two 4-byte values per
        /// cell, and each ping/pong buffer stores one 8-byte element per cell.
        /// </summary>
        private const int BilateralW = 32;
        private const int BilateralH = 18;
        private const int BilateralD = 16;
        private const int BilateralTotal = BilateralW * BilateralH * BilateralD; // 9216

        /// <summary>
        /// Property IDs are hashed once at type load, so per-frame calls pass integers instead of
        /// strings.
        /// </summary>
        private static readonly int IdTonemapper = Shader.PropertyToID("_Tonemapper");
        private static readonly int IdExposure = Shader.PropertyToID("_Exposure");
        private static readonly int IdAtmosphereExposure = Shader.PropertyToID("_AtmosphereExposure");
        private static readonly int IdTemperature = Shader.PropertyToID("_Temperature");
        private static readonly int IdTint = Shader.PropertyToID("_Tint");
        private static readonly int IdContrast = Shader.PropertyToID("_Contrast");
        private static readonly int IdSaturation = Shader.PropertyToID("_Saturation");
        private static readonly int IdGamma = Shader.PropertyToID("_Gamma");

        private static readonly int IdLutTex = Shader.PropertyToID("_LutTex");
        private static readonly int IdLutSize = Shader.PropertyToID("_LutSize");
        private static readonly int IdLutIntensity = Shader.PropertyToID("_LutIntensity");
        private static readonly int IdLutDomainMin = Shader.PropertyToID("_LutDomainMin");
        private static readonly int IdLutDomainMax = Shader.PropertyToID("_LutDomainMax");

        private static readonly int IdAutoExpEnabled = Shader.PropertyToID("_AutoExposureEnabled");
        private static readonly int IdAutoExpMinEv = Shader.PropertyToID("_AutoExposureMinEv");
        private static readonly int IdAutoExpMaxEv = Shader.PropertyToID("_AutoExposureMaxEv");
        private static readonly int IdAutoExpBias = Shader.PropertyToID("_AutoExposureBias");
        /// <summary>
        /// This ID and the `_TSCustomLut_*` IDs below are set as global shader values (through
        /// `Shader` or `cmd.SetGlobal*`), not on the material. Later commands in the same buffer
        /// can therefore override them.
        /// </summary>
        private static readonly int IdLocalExpEnabled = Shader.PropertyToID("_TSCustomLut_LocalExposureEnabled");

        private static readonly int IdUseBilateralGrid = Shader.PropertyToID("_UseBilateralGrid");
        private static readonly int IdLocalShadowLift = Shader.PropertyToID("_LocalShadowLift");
        private static readonly int IdLocalHighlightCompress = Shader.PropertyToID("_LocalHighlightCompress");
        private static readonly int IdLocalDetail = Shader.PropertyToID("_LocalDetail");
        private static readonly int IdIndoorDarken = Shader.PropertyToID("_IndoorDarken");
        private static readonly int IdIndoorTorchPreserve = Shader.PropertyToID("_IndoorTorchPreserve");
        private static readonly int IdShadowTintNeutralize = Shader.PropertyToID("_ShadowTintNeutralize");
        private static readonly int IdWriteLumaInAlpha = Shader.PropertyToID("_TSCustomLut_WriteLumaInAlpha");
        private static readonly int IdBilateralGridTex = Shader.PropertyToID("_TSCustomLut_BilateralGridTex");

        private static readonly int IdBlurDir = Shader.PropertyToID("_TSCustomLut_BlurDir");
        private static readonly int IdLumaStep = Shader.PropertyToID("_TSCustomLut_LumaStep");
        private static readonly int IdPrevAdaptedTex = Shader.PropertyToID("_TSCustomLut_PrevAdaptedTex");
        private static readonly int IdLocalLumaTex = Shader.PropertyToID("_TSCustomLut_LocalLumaTex");
        private static readonly int IdAdaptedLumaTex = Shader.PropertyToID("_TSCustomLut_AdaptedLumaTex");

        /// <summary>
        /// The IDs from here down to `IdBilateralGridUAV` name compute-kernel parameters rather
        /// than material properties.
        /// </summary>
        private static readonly int IdLogLumaTex = Shader.PropertyToID("_LogLumaTex");
        private static readonly int IdHistogramBuffer = Shader.PropertyToID("_HistogramBuffer");
        private static readonly int IdAdaptedStateBuffer = Shader.PropertyToID("_AdaptedStateBuffer");
        private static readonly int IdAdaptedLumaUAV = Shader.PropertyToID("_AdaptedLumaUAV");
        private static readonly int IdLogLumaSize = Shader.PropertyToID("_LogLumaSize");
        private static readonly int IdLowPercentile = Shader.PropertyToID("_LowPercentile");
        private static readonly int IdHighPercentile = Shader.PropertyToID("_HighPercentile");
        private static readonly int IdAdaptFactorBright = Shader.PropertyToID("_AdaptFactorBright");
        private static readonly int IdAdaptFactorDark = Shader.PropertyToID("_AdaptFactorDark");
        private static readonly int IdForceSnap = Shader.PropertyToID("_ForceSnap");

        private static readonly int IdGridRawBuffer = Shader.PropertyToID("_GridRawBuffer");
        private static readonly int IdGridPingBuffer = Shader.PropertyToID("_GridPingBuffer");
        private static readonly int IdGridPongBuffer = Shader.PropertyToID("_GridPongBuffer");
        private static readonly int IdBilateralGridUAV = Shader.PropertyToID("_BilateralGridUAV");

        /// <summary>
        /// `IdLumaA` holds the downsampled luminance, and `IdLumaB` is its ping-pong partner during
        /// blurring. Both are temporary RTs that must be released by whoever records their
        /// allocation.
        /// </summary>
        private static readonly int IdTempRT = Shader.PropertyToID("_TSCustomLutTempRT");
        private static readonly int IdLumaA = Shader.PropertyToID("_TSCustomLutLumaA");
        private static readonly int IdLumaB = Shader.PropertyToID("_TSCustomLutLumaB");

        /// <summary>
        /// Blur offsets for pass 2. The second horizontal/vertical pair uses twice the step of the
        /// first, so four passes widen the effective kernel.
        /// </summary>
        private static readonly Vector4 BlurH1 = new Vector4(1.5f, 0f, 0f, 0f);
        private static readonly Vector4 BlurV1 = new Vector4(0f, 1.5f, 0f, 0f);
        private static readonly Vector4 BlurH2 = new Vector4(3.0f, 0f, 0f, 0f);
        private static readonly Vector4 BlurV2 = new Vector4(0f, 3.0f, 0f, 0f);

        /// <summary>
        /// Starting value for the compute adaptation state. `CreateClearedAdaptationRT` clears
        /// textures to the same value, so every adaptation path starts from the same point.
        /// </summary>
        private static readonly float[] InitialAdaptedState = new float[] { -2.35f };

        /// <summary>
        /// Reused for `SetComputeIntParams`, which avoids allocating a new array every frame.
        /// </summary>
        private readonly int[] _lumaSizeParam = new int[2];
        private readonly ManualLogSource _log;
        private readonly IndoorDetector _indoorDetector = new IndoorDetector();
        private readonly AmbientNeutralizer _ambientNeutralizer = new AmbientNeutralizer();

        /// <summary>
        /// The bundle stays loaded for the renderer's lifetime. `Dispose` unloads it together with
        /// its loaded assets.
        /// </summary>
        private AssetBundle _bundle;
        private Material _material;

        private ComputeShader _histogramCs;
        /// <summary>
        /// Kernel indices stay -1 unless all three kernels were found. They are used only while
        /// `_useComputeHistogram` is true.
        /// </summary>
        private int _kernelClear = -1;
        private int _kernelBuild = -1;
        private int _kernelAdapt = -1;
        private bool _useComputeHistogram;
        private ComputeBuffer _histogramBuffer;
        private ComputeBuffer _adaptedStateBuffer;
        private RenderTexture _adaptedUavRT;

        private ComputeShader _bilateralCs;
        private int _kernelGridClear = -1;
        private int _kernelGridSplat = -1;
        private int _kernelGridBlurX = -1;
        private int _kernelGridBlurY = -1;
        private int _kernelGridBlurZ = -1;
        private bool _useBilateralGrid;
        /// <summary>
        /// True once a grid dispatch has been recorded since the grid was last reset. Secondary
        /// cameras sample the grid only when this is set.
        /// </summary>
        private bool _bilateralPopulated;
        private ComputeBuffer _gridRawBuffer;
        private ComputeBuffer _gridPingBuffer;
        private ComputeBuffer _gridPongBuffer;
        private RenderTexture _bilateralGridRT;

        /// <summary>
        /// `Simple` only grades, while `Exposure` also runs fragment adaptation.
        /// `_attachedFallbackCmd` and `_attachedFallbackCamera` record which of the two is attached
        /// where, so `Sync` can swap or detach it.
        /// </summary>
        private CommandBuffer _fallbackCmdSimple;
        private CommandBuffer _fallbackCmdExposure;
        private CommandBuffer _attachedFallbackCmd;
        private Camera _attachedFallbackCamera;

        /// <summary>
        /// 1×1 textures used by fragment adaptation. Pass 3 reads `prev` and writes `cur`, then
        /// `cur` is copied back into `prev` for the next frame.
        /// </summary>
        private RenderTexture _adaptedPrev;
        private RenderTexture _adaptedCur;

        /// <summary>
        /// Caches for the current target camera. `_lastAllCamerasCount` = -1 forces a rescan of
        /// other cameras, and `_lastVolumeMask` tracks the mask last applied to the volume layer.
        /// </summary>
        private Camera _cachedCamera;
        private PostProcessLayer _cachedPpLayer;
        private bool _cachedLayerHasBundle;
        private bool _cachedLayerWasEnabled;
        private int _lastVolumeMask;
        private int _lastAllCamerasCount;
        private Guid _lastBoardId;
        private bool _usingPPv2;

        /// <summary>
        /// Remembers whether the previous frame used the vanilla tonemapper, so a switch in either
        /// direction requests an exposure snap.
        /// </summary>
        private bool _lastWasVanilla;
        private bool _hasTonemapHistory;
        /// <summary>
        /// Written by `Sync` and read by `RenderIntoCommandBuffer`, so `Sync` must run first in the
        /// frame.
        /// </summary>
        private bool _needHistogram;
        private bool _needLocalBlur;

        /// <summary>
        /// Clamped and derived in `Sync`, then passed to the adapt kernel as parameters.
        /// </summary>
        private float _lowPct, _highPct, _adaptFactorBright, _adaptFactorDark;
        /// <summary>
        /// Grown on demand to `Camera.allCamerasCount`; entries are nulled after each scan.
        /// </summary>
        private Camera[] _allCamerasBuf = new Camera[16];
        private bool _needsInitialSnap = true;

        /// <summary>
        /// A single hidden object carries both global volumes. Its layer is kept inside the
        /// camera's volume mask.
        /// </summary>
        private GameObject _volumeGo;
        private PostProcessVolume _lutVolume;
        private PostProcessProfile _lutProfile;
        private PostProcessVolume _vanillaKillVolume;
        private PostProcessProfile _vanillaKillProfile;

        /// <summary>
        /// Non-public PPv2 members looked up by name. Each is null if the lookup fails, and every
        /// use guards with `?.` or a null test.
        /// </summary>
        private static readonly MethodInfo ReloadBaseTypesMethod = typeof(PostProcessManager).GetMethod("ReloadBaseTypes", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo HaveBundlesInitedField = typeof(PostProcessLayer).GetField("<haveBundlesBeenInited>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo LayerBundlesField = typeof(PostProcessLayer).GetField("m_Bundles", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo BundleReleaseMethod = typeof(PostProcessBundle).GetMethod("Release", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Zero-overhead expression tree compilation to read atmosphere fields.
        /// </summary>
        private static Func<TOwner, TField> BuildFieldGetter<TOwner, TField>(string fieldName)
        {
            // Returns null when the field does not exist. Callers must check the delegate before
            // invoking it.
            FieldInfo field = typeof(TOwner).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            if (field == null) return null;

            // Builds and compiles `x => x.field` once, so later reads are plain delegate calls
            // without reflection.
            ParameterExpression objParam = Expression.Parameter(typeof(TOwner), "x");
            MemberExpression fieldExpr = Expression.Field(objParam, field);
            return Expression.Lambda<Func<TOwner, TField>>(fieldExpr, objParam).Compile();
        }

        /// <summary>
        /// Either delegate may be null; `ReadAtmosphereExposure` checks both.
        /// </summary>
        private static readonly Func<AtmosphereManager, AtmosphereApplier> GetApplier = BuildFieldGetter<AtmosphereManager, AtmosphereApplier>("_applier");
        private static readonly Func<AtmosphereApplier, float> GetCurrentExposure = BuildFieldGetter<AtmosphereApplier, float>("_currentExposure");

        internal static LutRenderer ActiveInstance { get; private set; }
        /// <summary>
        /// False whenever the shader failed to load. `Sync` then treats the effect as inactive.
        /// </summary>
        public bool IsShaderReady => _material != null;
        internal bool IsReadyForPPv2 => _material != null && _usingPPv2;
        internal Camera TargetCamera => _cachedCamera;

        /// <summary>
        /// Undoes whatever `AmbientNeutralizer.Apply` changed. `Sync` applies it again on the next
        /// frame in which grading is active.
        /// </summary>
        public void RestoreEnvironmentBeforeUpdate()
        {
            _ambientNeutralizer.Restore();
        }

        /// <summary>
        /// `ActiveInstance` is set first, then the manager registration, the shader and the
        /// volumes, in that order. Each step catches its own exceptions, so construction completes
        /// even when some features are unavailable.
        /// </summary>
        public LutRenderer(ManualLogSource log)
        {
            _log = log;
            ActiveInstance = this;
            RegisterWithPPv2Manager();
            LoadShader();
            CreateVolumes();
        }

        private void RegisterWithPPv2Manager()
        {
            try
            {
                // Asks the PPv2 manager to rescan effect types so `TSCustomLutEffect` is known.
                // This is skipped when the method was not found.
                ReloadBaseTypesMethod?.Invoke(PostProcessManager.instance, null);
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"PostProcessManager.ReloadBaseTypes failed (will fall back if needed): {ex.Message}");
            }
        }

        /// <summary>
        /// A return at any failure leaves `_material` null. In that case no compute paths or
        /// fallback buffers are created, and the renderer stays inactive.
        /// </summary>
        private void LoadShader()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BundleResource))
                {
                    if (stream == null)
                    {
                        _log?.LogError($"Embedded shader bundle '{BundleResource}' not found.");
                        return;
                    }

                    // stream.Read may return fewer bytes than requested. Loop until the
                    // declared length is read or the stream truly ends, to avoid AssetBundle.LoadFromMemory
                    // failing on a partially-populated byte array.
                    byte[] bundleBytes = new byte[stream.Length];
                    int read = 0;
                    while (read < bundleBytes.Length)
                    {
                        int n = stream.Read(bundleBytes, read, bundleBytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    // `LoadFromMemory` needs the whole bundle in one array, which is why the
                    // stream is read fully first.
                    _bundle = AssetBundle.LoadFromMemory(bundleBytes);
                    if (_bundle == null)
                    {
                        _log?.LogError("Failed to load shader AssetBundle from memory.");
                        return;
                    }

                    // Prefers the shader asset inside the bundle. If that asset is missing, it
                    // looks the shader up by name.
                    Shader shader = _bundle.LoadAsset<Shader>("Assets/TSCustomLut.shader") ?? Shader.Find(ShaderName);
                    if (shader == null || !shader.isSupported)
                    {
                        _log?.LogError("TSCustomLut shader is null or not supported on this GPU.");
                        // Unloading with `true` also frees assets already loaded from the bundle.
                        _bundle.Unload(true);
                        _bundle = null;
                        return;
                    }

                    // The material must exist before `InitFallbackBuffers`, because the recorded
                    // blits reference it.
                    _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };

                    TryInitComputeHistogram();
                    TryInitBilateralGrid();
                    InitFallbackBuffers();
                }
            }
            catch (Exception ex)
            {
                _log?.LogError($"Failed to initialize TSCustomLut shader: {ex}");
            }
        }

        /// <summary>
        /// Any early return or exception leaves `_useComputeHistogram` false, so adaptation uses
        /// the fragment passes instead.
        /// </summary>
        private void TryInitComputeHistogram()
        {
            if (!SystemInfo.supportsComputeShaders)
            {
                _log?.LogInfo("Compute shaders unsupported; using fragment fallback for Auto Exposure.");
                return;
            }

            try
            {
                _histogramCs = _bundle.LoadAsset<ComputeShader>("Assets/TSCustomLutHistogram.compute");
                if (_histogramCs == null) return;

                // All three kernels are checked before `FindKernel` is called, because
                // `FindKernel` throws for a missing kernel.
                if (!_histogramCs.HasKernel("CSClearHistogram") ||
                    !_histogramCs.HasKernel("CSBuildHistogram") ||
                    !_histogramCs.HasKernel("CSAdaptHistogram"))
                {
                    return;
                }

                _kernelClear = _histogramCs.FindKernel("CSClearHistogram");
                _kernelBuild = _histogramCs.FindKernel("CSBuildHistogram");
                _kernelAdapt = _histogramCs.FindKernel("CSAdaptHistogram");

                // 64 bins of 4 bytes each. The state buffer holds one 4-byte adapted value that
                // the adapt kernel carries between frames.
                _histogramBuffer = new ComputeBuffer(HistogramBins, 4);
                _adaptedStateBuffer = new ComputeBuffer(1, 4);
                _adaptedStateBuffer.SetData(InitialAdaptedState);

                _adaptedUavRT = CreateClearedAdaptationRT(RenderTextureFormat.RFloat, randomWrite: true);
                _useComputeHistogram = true;
                _log?.LogInfo("Initialized 64-bin GPU Log-Luminance Histogram Compute Shader.");
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Compute histogram init failed, falling back to fragment adaptation: " + ex.Message);
                ReleaseComputeResources(); // release any GPU resources half-created before the throw
            }
        }

        /// <summary>
        /// Needs 3D texture support in addition to compute, because the output grid is a 3D render
        /// texture. On failure `_useBilateralGrid` stays false and local exposure uses the 2D blur.
        /// </summary>
        private void TryInitBilateralGrid()
        {
            if (!SystemInfo.supportsComputeShaders || !SystemInfo.supports3DTextures)
            {
                return;
            }

            try
            {
                _bilateralCs = _bundle.LoadAsset<ComputeShader>("Assets/TSCustomLutBilateral.compute");
                if (_bilateralCs == null) return;

                if (!_bilateralCs.HasKernel("CSClearGrid") ||
                    !_bilateralCs.HasKernel("CSSplatGrid") ||
                    !_bilateralCs.HasKernel("CSBlurX") ||
                    !_bilateralCs.HasKernel("CSBlurY") ||
                    !_bilateralCs.HasKernel("CSBlurZAndWrite"))
                {
                    return;
                }

                _kernelGridClear = _bilateralCs.FindKernel("CSClearGrid");
                _kernelGridSplat = _bilateralCs.FindKernel("CSSplatGrid");
                _kernelGridBlurX = _bilateralCs.FindKernel("CSBlurX");
                _kernelGridBlurY = _bilateralCs.FindKernel("CSBlurY");
                _kernelGridBlurZ = _bilateralCs.FindKernel("CSBlurZAndWrite");

                // Raw buffer: 9216 × 2 = 18432 four-byte slots. Ping/pong buffers: 9216 elements
                // of two `uint`s each.
                _gridRawBuffer = new ComputeBuffer(BilateralTotal * 2, 4);
                _gridPingBuffer = new ComputeBuffer(BilateralTotal, sizeof(uint) * 2);
                _gridPongBuffer = new ComputeBuffer(BilateralTotal, sizeof(uint) * 2);

                _bilateralGridRT = CreateBilateralGridRT();

                _useBilateralGrid = true;
                _log?.LogInfo($"Initialized 3D Bilateral Grid Local Exposure ({BilateralW}x{BilateralH}x{BilateralD}).");
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Bilateral Grid init failed, falling back to 2D blur Local Exposure: " + ex.Message);
                ReleaseBilateralResources(); // see above
            }
        }

        /// <summary>
        /// An RGFloat volume sized to the grid constants. Random write lets the Z-blur kernel write
        /// it, and bilinear filtering lets the grading pass interpolate between cells.
        /// </summary>
        private static RenderTexture CreateBilateralGridRT()
        {
            var rt = new RenderTexture(BilateralW, BilateralH, 0, RenderTextureFormat.RGFloat);
            rt.dimension = TextureDimension.Tex3D;
            rt.volumeDepth = BilateralD;
            rt.enableRandomWrite = true;
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.hideFlags = HideFlags.HideAndDontSave;
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Both fallback buffers are recorded once and replayed every frame by the camera they are
        /// attached to.
        /// </summary>
        private void InitFallbackBuffers()
        {
            _adaptedPrev = CreateClearedAdaptationRT(RenderTextureFormat.RHalf, randomWrite: false);
            _adaptedCur = CreateClearedAdaptationRT(RenderTextureFormat.RHalf, randomWrite: false);

            _fallbackCmdSimple = new CommandBuffer { name = "TSCustomLut.FallbackSimple" };
            // The simple fallback always disables luma-in-alpha and local exposure for its own
            // blit.
            _fallbackCmdSimple.SetGlobalFloat(IdWriteLumaInAlpha, 0.0f);
            _fallbackCmdSimple.SetGlobalFloat(IdLocalExpEnabled, 0.0f);

            // Width and height of -1 give a temporary RT at camera pixel size. The camera target
            // is copied out first, so pass 0 reads the copy while writing back to the target.
            _fallbackCmdSimple.GetTemporaryRT(IdTempRT, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
            _fallbackCmdSimple.Blit(BuiltinRenderTextureType.CameraTarget, IdTempRT);
            _fallbackCmdSimple.Blit(IdTempRT, BuiltinRenderTextureType.CameraTarget, _material, 0);
            _fallbackCmdSimple.ReleaseTemporaryRT(IdTempRT);

            RebuildFallbackExposureCmd();
        }

        /// <summary>
        /// The recorded commands capture the current `_adaptedPrev` and `_adaptedCur` objects, so
        /// this buffer must be re-recorded whenever those textures are replaced. If the old buffer
        /// is attached, it is detached and the new one attached to the same camera.
        /// </summary>
        private void RebuildFallbackExposureCmd()
        {
            bool reattach = _attachedFallbackCamera != null && ReferenceEquals(_attachedFallbackCmd, _fallbackCmdExposure);
            Camera attachedCamera = _attachedFallbackCamera;
            if (reattach)
            {
                DetachFallback();
            }

            _fallbackCmdExposure?.Dispose();
            _fallbackCmdExposure = new CommandBuffer { name = "TSCustomLut.FallbackExposure" };

            _fallbackCmdExposure.SetGlobalFloat(IdWriteLumaInAlpha, 0.0f);

            _fallbackCmdExposure.GetTemporaryRT(IdTempRT, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
            _fallbackCmdExposure.Blit(BuiltinRenderTextureType.CameraTarget, IdTempRT);

            // The fallback always uses a fixed 128×72 luma target. The PPv2 route sizes it from
            // the aspect ratio instead.
            AppendFragmentExposurePasses(_fallbackCmdExposure, IdTempRT, 128, 72);

            _fallbackCmdExposure.Blit(IdTempRT, BuiltinRenderTextureType.CameraTarget, _material, 0);

            // Releases `LumaB` and `LumaA`, which `AppendBlurPasses` and
            // `AppendFragmentExposurePasses` allocated inside this buffer.
            _fallbackCmdExposure.ReleaseTemporaryRT(IdLumaB);
            _fallbackCmdExposure.ReleaseTemporaryRT(IdLumaA);
            _fallbackCmdExposure.ReleaseTemporaryRT(IdTempRT);

            if (reattach && attachedCamera != null)
            {
                _attachedFallbackCamera = attachedCamera;
                _attachedFallbackCmd = _fallbackCmdExposure;
                _attachedFallbackCamera.AddCommandBuffer(FallbackEvent, _fallbackCmdExposure);
            }
        }

        /// <summary>
        /// Creates a 1×1 point-filtered texture and clears its colour channels to -2.35 with alpha
        /// 1. `RenderTexture.active` is switched only for the `GL.Clear` and then restored.
        /// </summary>
        private static RenderTexture CreateClearedAdaptationRT(RenderTextureFormat format, bool randomWrite)
        {
            var rt = new RenderTexture(1, 1, 0, format);
            rt.filterMode = FilterMode.Point;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.enableRandomWrite = randomWrite;
            rt.hideFlags = HideFlags.HideAndDontSave;
            rt.Create();

            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(false, true, new Color(-2.35f, -2.35f, -2.35f, 1f));
            RenderTexture.active = prev;

            return rt;
        }

        /// <summary>
        /// Render textures can lose their contents (`IsCreated` false). This recreates them in the
        /// initial cleared state and sets a snap so adaptation does not ease in from the reset
        /// value. The compute texture matters only when `ppv2Ready` is true, because compute
        /// dispatches are recorded only in `RenderIntoCommandBuffer`.
        /// </summary>
        private void EnsureAdaptationResources(bool ppv2Ready)
        {
            if (_useComputeHistogram && ppv2Ready)
            {
                if (_adaptedUavRT == null || !_adaptedUavRT.IsCreated())
                {
                    if (_adaptedUavRT != null)
                    {
                        _adaptedUavRT.Release();
                        UnityEngine.Object.Destroy(_adaptedUavRT);
                    }
                    _adaptedUavRT = CreateClearedAdaptationRT(RenderTextureFormat.RFloat, randomWrite: true);
                    // Resets the carried state to match the freshly cleared texture.
                    _adaptedStateBuffer?.SetData(InitialAdaptedState);
                    _needsInitialSnap = true;
                }
            }
            else
            {
                if (_adaptedPrev == null || !_adaptedPrev.IsCreated() ||
                    _adaptedCur == null || !_adaptedCur.IsCreated())
                {
                    if (_adaptedPrev != null) { _adaptedPrev.Release(); UnityEngine.Object.Destroy(_adaptedPrev); }
                    if (_adaptedCur != null) { _adaptedCur.Release(); UnityEngine.Object.Destroy(_adaptedCur); }
                    _adaptedPrev = CreateClearedAdaptationRT(RenderTextureFormat.RHalf, randomWrite: false);
                    _adaptedCur = CreateClearedAdaptationRT(RenderTextureFormat.RHalf, randomWrite: false);
                    // The fallback buffer still references the destroyed textures until it is
                    // re-recorded.
                    RebuildFallbackExposureCmd();
                    _needsInitialSnap = true;
                }
            }

            // A recreated grid is empty, so `_bilateralPopulated` is cleared. Secondary cameras
            // then skip the grid until the primary camera dispatches again.
            if (_needLocalBlur && _useBilateralGrid && ppv2Ready)
            {
                if (_bilateralGridRT == null || !_bilateralGridRT.IsCreated())
                {
                    if (_bilateralGridRT != null)
                    {
                        _bilateralGridRT.Release();
                        UnityEngine.Object.Destroy(_bilateralGridRT);
                    }
                    _bilateralGridRT = CreateBilateralGridRT();
                    _bilateralPopulated = false;
                }
            }
        }

        /// <summary>
        /// Five dispatches, each reading the previous one's output: clear raw, splat luma from
        /// `IdLumaA`, blur X (raw→ping), blur Y (ping→pong), then blur Z and write the 3D texture.
        /// `IdLumaA` must already hold the luma of the current frame.
        /// </summary>
        private void DispatchBilateralGrid(CommandBuffer cmd, int lumaW, int lumaH)
        {
            int totalThreads = BilateralTotal * 2; // 18432
            // 18432 threads at 128 per group gives 144 groups, one thread per raw slot.
            int threadGroups = (totalThreads + 127) / 128;

            cmd.SetComputeBufferParam(_bilateralCs, _kernelGridClear, IdGridRawBuffer, _gridRawBuffer);
            cmd.DispatchCompute(_bilateralCs, _kernelGridClear, threadGroups, 1, 1);

            _lumaSizeParam[0] = lumaW;
            _lumaSizeParam[1] = lumaH;

            cmd.SetComputeTextureParam(_bilateralCs, _kernelGridSplat, IdLogLumaTex, IdLumaA);
            cmd.SetComputeBufferParam(_bilateralCs, _kernelGridSplat, IdGridRawBuffer, _gridRawBuffer);
            cmd.SetComputeIntParams(_bilateralCs, IdLogLumaSize, _lumaSizeParam);
            // Uses 8×8 tiles over the luma target; 128×72 gives 16×9 groups.
            cmd.DispatchCompute(_bilateralCs, _kernelGridSplat, (lumaW + 7) / 8, (lumaH + 7) / 8, 1);

            // For 32×18×16 this gives 4×5×8 groups. The Z-blur dispatch uses only X and Y, with a
            // depth of 1.
            int blurGroupsX = (BilateralW + 7) / 8;
            int blurGroupsY = (BilateralH + 3) / 4;
            int blurGroupsZ = (BilateralD + 1) / 2;

            cmd.SetComputeBufferParam(_bilateralCs, _kernelGridBlurX, IdGridRawBuffer, _gridRawBuffer);
            cmd.SetComputeBufferParam(_bilateralCs, _kernelGridBlurX, IdGridPingBuffer, _gridPingBuffer);
            cmd.DispatchCompute(_bilateralCs, _kernelGridBlurX, blurGroupsX, blurGroupsY, blurGroupsZ);

            cmd.SetComputeBufferParam(_bilateralCs, _kernelGridBlurY, IdGridPingBuffer, _gridPingBuffer);
            cmd.SetComputeBufferParam(_bilateralCs, _kernelGridBlurY, IdGridPongBuffer, _gridPongBuffer);
            cmd.DispatchCompute(_bilateralCs, _kernelGridBlurY, blurGroupsX, blurGroupsY, blurGroupsZ);

            cmd.SetComputeBufferParam(_bilateralCs, _kernelGridBlurZ, IdGridPongBuffer, _gridPongBuffer);
            cmd.SetComputeTextureParam(_bilateralCs, _kernelGridBlurZ, IdBilateralGridUAV, _bilateralGridRT);
            cmd.DispatchCompute(_bilateralCs, _kernelGridBlurZ, blurGroupsX, blurGroupsY, 1);

            // Set as soon as the commands are recorded, before the GPU executes them.
            _bilateralPopulated = true;
            cmd.SetGlobalTexture(IdBilateralGridTex, _bilateralGridRT);
        }

        /// <summary>
        /// Allocates `LumaB` and runs four pass-2 blits (H, V, wider H, wider V) that alternate
        /// between the two targets. The final result ends in `IdLumaA`, and the caller must release
        /// `LumaB`.
        /// </summary>
        private void AppendBlurPasses(CommandBuffer cmd, int lumaW, int lumaH)
        {
            cmd.GetTemporaryRT(IdLumaB, lumaW, lumaH, 0, FilterMode.Bilinear, RenderTextureFormat.RHalf);

            cmd.SetGlobalVector(IdBlurDir, BlurH1);
            cmd.Blit(IdLumaA, IdLumaB, _material, 2);

            cmd.SetGlobalVector(IdBlurDir, BlurV1);
            cmd.Blit(IdLumaB, IdLumaA, _material, 2);

            cmd.SetGlobalVector(IdBlurDir, BlurH2);
            cmd.Blit(IdLumaA, IdLumaB, _material, 2);

            cmd.SetGlobalVector(IdBlurDir, BlurV2);
            cmd.Blit(IdLumaB, IdLumaA, _material, 2);
        }

        /// <summary>
        /// Downsamples the source with pass 1 into `LumaA` and blurs it. Pass 3 then combines it
        /// with last frame's value from `prev` into `cur`, and `cur` is copied into `prev` for the
        /// next frame. Both temporary RTs are left allocated for the caller to release.
        /// </summary>
        private void AppendFragmentExposurePasses(CommandBuffer cmd, RenderTargetIdentifier source, int lumaW, int lumaH)
        {
            cmd.GetTemporaryRT(IdLumaA, lumaW, lumaH, 0, FilterMode.Bilinear, RenderTextureFormat.RHalf);

            // A step of 0.33 texel in each axis, for example 0.33/128 ≈ 0.00258 horizontally.
            cmd.SetGlobalVector(IdLumaStep, new Vector4(0.33f / lumaW, 0.33f / lumaH, 0f, 0f));
            cmd.Blit(source, IdLumaA, _material, 1);

            AppendBlurPasses(cmd, lumaW, lumaH);

            cmd.SetGlobalTexture(IdPrevAdaptedTex, _adaptedPrev);
            cmd.Blit(IdLumaA, _adaptedCur, _material, 3);
            cmd.Blit(_adaptedCur, _adaptedPrev);

            // Both globals point at this frame's results, so the grading pass that follows can
            // sample them.
            cmd.SetGlobalTexture(IdLocalLumaTex, IdLumaA);
            cmd.SetGlobalTexture(IdAdaptedLumaTex, _adaptedCur);
        }

        /// <summary>
        /// Only matters when FXAA is the active antialiasing mode. With no layer it defaults to
        /// true; otherwise luma is written only when FXAA is not keeping the existing alpha.
        /// </summary>
        internal bool ShouldWriteFxaaLumaInAlpha(PostProcessRenderContext context)
        {
            if (context.antialiasing != PostProcessLayer.Antialiasing.FastApproximateAntialiasing)
                return false;

            PostProcessLayer layer = (context.camera == _cachedCamera)
                ? _cachedPpLayer
                : context.camera?.GetComponent<PostProcessLayer>();

            if (layer == null) return true;
            return !layer.fastApproximateAntialiasing.keepAlpha;
        }

        /// <summary>
        /// Records into the command buffer supplied by the PPv2 effect. Secondary cameras, and
        /// frames that need no adaptation, only composite with the last results. The primary camera
        /// also runs luminance analysis first, through compute when available or fragment passes
        /// otherwise.
        /// </summary>
        internal void RenderIntoCommandBuffer(
            CommandBuffer cmd,
            RenderTargetIdentifier source,
            RenderTargetIdentifier destination,
            int width,
            int height,
            bool isPrimaryCamera,
            bool writeLumaInAlpha)
        {
            cmd.SetGlobalFloat(IdWriteLumaInAlpha, writeLumaInAlpha ? 1.0f : 0.0f);

            // Secondary cameras, or no adaptation needed: composite only, reusing the existing adaptation results
            if (!isPrimaryCamera || !_needHistogram)
            {
                // Reuses whichever adaptation texture the active path last wrote, without
                // dispatching anything.
                if (_useComputeHistogram && _adaptedUavRT != null)
                {
                    cmd.SetGlobalTexture(IdAdaptedLumaTex, _adaptedUavRT);
                }
                else if (_adaptedCur != null)
                {
                    cmd.SetGlobalTexture(IdAdaptedLumaTex, _adaptedCur);
                }

                // The grid is sampled only if the primary camera has already filled it. Otherwise
                // local exposure is switched off for this camera.
                bool useGrid = _needLocalBlur && _useBilateralGrid && _bilateralPopulated && _bilateralGridRT != null;
                if (useGrid)
                {
                    cmd.SetGlobalTexture(IdBilateralGridTex, _bilateralGridRT);
                }
                cmd.SetGlobalFloat(IdLocalExpEnabled, useGrid ? 1.0f : 0.0f);

                cmd.Blit(source, destination, _material, 0);
                return;
            }

            cmd.SetGlobalFloat(IdLocalExpEnabled, _needLocalBlur ? 1.0f : 0.0f);

            const int lumaW = 128;
            // Keeps the luma target's aspect ratio at a width of 128. For example, 1920×1080 gives
            // 72, and 1080×1920 gives 228, clamped to 128. A zero width gives 72.
            int lumaH = width > 0 ? Mathf.Clamp(Mathf.RoundToInt(lumaW * height / (float)width), 36, 128) : 72;

            // The snap flag is consumed here for the PPv2 route. `Sync` consumes it for the
            // fallback route.
            int forceSnapVal = _needsInitialSnap ? 1 : 0;
            _needsInitialSnap = false;

            if (_useComputeHistogram)
            {
                cmd.GetTemporaryRT(IdLumaA, lumaW, lumaH, 0, FilterMode.Bilinear, RenderTextureFormat.RHalf);

                cmd.SetGlobalVector(IdLumaStep, new Vector4(0.33f / lumaW, 0.33f / lumaH, 0f, 0f));
                cmd.Blit(source, IdLumaA, _material, 1);

                // Clear
                cmd.SetComputeBufferParam(_histogramCs, _kernelClear, IdHistogramBuffer, _histogramBuffer);
                // A single group clears all 64 bins.
                cmd.DispatchCompute(_histogramCs, _kernelClear, 1, 1, 1);

                _lumaSizeParam[0] = lumaW;
                _lumaSizeParam[1] = lumaH;

                // Build
                cmd.SetComputeTextureParam(_histogramCs, _kernelBuild, IdLogLumaTex, IdLumaA);
                cmd.SetComputeBufferParam(_histogramCs, _kernelBuild, IdHistogramBuffer, _histogramBuffer);
                cmd.SetComputeIntParams(_histogramCs, IdLogLumaSize, _lumaSizeParam);
                // 8×8 tiles, so 128×72 luma gives 16×9 groups.
                cmd.DispatchCompute(_histogramCs, _kernelBuild, (lumaW + 7) / 8, (lumaH + 7) / 8, 1);

                // Adapt on GPU
                cmd.SetComputeBufferParam(_histogramCs, _kernelAdapt, IdHistogramBuffer, _histogramBuffer);
                cmd.SetComputeBufferParam(_histogramCs, _kernelAdapt, IdAdaptedStateBuffer, _adaptedStateBuffer);
                cmd.SetComputeTextureParam(_histogramCs, _kernelAdapt, IdAdaptedLumaUAV, _adaptedUavRT);
                cmd.SetComputeFloatParam(_histogramCs, IdLowPercentile, _lowPct);
                cmd.SetComputeFloatParam(_histogramCs, IdHighPercentile, _highPct);
                cmd.SetComputeFloatParam(_histogramCs, IdAdaptFactorBright, _adaptFactorBright);
                cmd.SetComputeFloatParam(_histogramCs, IdAdaptFactorDark, _adaptFactorDark);
                cmd.SetComputeIntParam(_histogramCs, IdForceSnap, forceSnapVal);
                // One group turns the histogram and the previous state into the new adapted value.
                // `_lowPct`/`_highPct` and the two factors from `Sync` control the percentiles and
                // adaptation rates.
                cmd.DispatchCompute(_histogramCs, _kernelAdapt, 1, 1, 1);

                bool blurApplied = false;
                if (_needLocalBlur)
                {
                    // The grid path publishes its own texture and never allocates `LumaB`. The 2D
                    // blur does allocate it, so `blurApplied` tracks whether `LumaB` must be
                    // released.
                    if (_useBilateralGrid)
                    {
                        DispatchBilateralGrid(cmd, lumaW, lumaH);
                    }
                    else
                    {
                        AppendBlurPasses(cmd, lumaW, lumaH);
                        cmd.SetGlobalTexture(IdLocalLumaTex, IdLumaA);
                        blurApplied = true;
                    }
                }

                cmd.SetGlobalTexture(IdAdaptedLumaTex, _adaptedUavRT);
                cmd.Blit(source, destination, _material, 0);

                if (blurApplied)
                {
                    cmd.ReleaseTemporaryRT(IdLumaB);
                }
                cmd.ReleaseTemporaryRT(IdLumaA);
            }
            else
            {
                // The snap value goes straight onto the material rather than into the buffer.
                // `AppendFragmentExposurePasses` always blurs, so both temporary RTs exist and are
                // released.
                _material.SetInt(IdForceSnap, forceSnapVal);
                AppendFragmentExposurePasses(cmd, source, lumaW, lumaH);
                cmd.Blit(source, destination, _material, 0);
                cmd.ReleaseTemporaryRT(IdLumaB);
                cmd.ReleaseTemporaryRT(IdLumaA);
            }
        }

        /// <summary>
        /// Both volumes are global and start at weight 0 until `Sync` sets them. The kill volume
        /// has the higher priority and overrides `ColorGrading` with enabled = false, so at weight
        /// 1 it switches off the game's own grading. Both persist across scene loads.
        /// </summary>
        private void CreateVolumes()
        {
            try
            {
                _volumeGo = new GameObject("TSCustomLut_PostProcessVolumes") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_volumeGo);

                _lutProfile = ScriptableObject.CreateInstance<PostProcessProfile>();
                _lutProfile.hideFlags = HideFlags.HideAndDontSave;
                var lutSettings = _lutProfile.AddSettings<TSCustomLutEffect>();
                lutSettings.enabled.Override(true);
                _lutVolume = _volumeGo.AddComponent<PostProcessVolume>();
                _lutVolume.isGlobal = true;
                _lutVolume.priority = 9998f;
                _lutVolume.weight = 0f;
                _lutVolume.sharedProfile = _lutProfile;

                _vanillaKillProfile = ScriptableObject.CreateInstance<PostProcessProfile>();
                _vanillaKillProfile.hideFlags = HideFlags.HideAndDontSave;
                var cgSettings = _vanillaKillProfile.AddSettings<ColorGrading>();
                cgSettings.enabled.Override(false);
                _vanillaKillVolume = _volumeGo.AddComponent<PostProcessVolume>();
                _vanillaKillVolume.isGlobal = true;
                _vanillaKillVolume.priority = 9999f;
                _vanillaKillVolume.weight = 0f;
                _vanillaKillVolume.sharedProfile = _vanillaKillProfile;
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"Could not create PPv2 volumes: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true only when the camera's layer is active and holds the `TSCustomLutEffect`
        /// bundle. Along the way it registers the bundle, aligns the volume layer and covers other
        /// cameras.
        /// </summary>
        private bool EnsureCameraPPv2Ready(Camera cam)
        {
            // A new camera invalidates all cached layer state and requests an exposure snap.
            if (cam != _cachedCamera)
            {
                _cachedCamera = cam;
                _cachedPpLayer = cam != null ? cam.GetComponent<PostProcessLayer>() : null;
                _cachedLayerHasBundle = false;
                _cachedLayerWasEnabled = false;
                _lastVolumeMask = 0;
                _lastAllCamerasCount = -1;
                _needsInitialSnap = true;
            }

            // Clearing `_cachedLayerWasEnabled` makes the layer go through registration again when
            // it comes back.
            if (_cachedPpLayer == null || !_cachedPpLayer.isActiveAndEnabled)
            {
                _cachedLayerWasEnabled = false;
                return false;
            }

            // Registration runs on the first frame after (re)enabling, and again on every frame
            // the bundle is still missing. Otherwise, only a change in the volume mask is handled.
            if (!_cachedLayerWasEnabled || !_cachedLayerHasBundle)
            {
                _cachedLayerWasEnabled = true;
                EnsureBundleRegistered(_cachedPpLayer);
                _cachedLayerHasBundle = HasBundle(_cachedPpLayer);
                SyncVolumeLayer(_cachedPpLayer);
            }
            else if (_cachedPpLayer.volumeLayer.value != _lastVolumeMask)
            {
                SyncVolumeLayer(_cachedPpLayer);
            }

            // Other cameras are scanned only when the camera count changes, not every frame.
            int count = Camera.allCamerasCount;
            if (count != _lastAllCamerasCount)
            {
                _lastAllCamerasCount = count;
                RegisterOnOtherPPv2Cameras(count);
            }

            return _cachedLayerHasBundle;
        }

        /// <summary>
        /// Reads the layer's private `m_Bundles` dictionary. It returns false if that field or
        /// dictionary is unavailable.
        /// </summary>
        private static bool HasBundle(PostProcessLayer layer)
        {
            if (layer == null) return false;
            if (!(LayerBundlesField?.GetValue(layer) is System.Collections.Generic.Dictionary<Type, PostProcessBundle> bundles))
                return false;
            return bundles.ContainsKey(typeof(TSCustomLutEffect));
        }

        private void RegisterOnOtherPPv2Cameras(int camCount)
        {
            if (camCount <= 0) return;

            if (_allCamerasBuf.Length < camCount)
                _allCamerasBuf = new Camera[camCount];

            int count = Camera.GetAllCameras(_allCamerasBuf);
            for (int i = 0; i < count; i++)
            {
                Camera c = _allCamerasBuf[i];
                // Clears the slot so the reused buffer does not keep references to cameras.
                _allCamerasBuf[i] = null;
                if (c == null || c == _cachedCamera || !c.isActiveAndEnabled)
                    continue;

                PostProcessLayer layer = c.GetComponent<PostProcessLayer>();
                if (layer != null && layer.isActiveAndEnabled && !HasBundle(layer))
                    EnsureBundleRegistered(layer);
            }
        }

        /// <summary>
        /// Forces the layer to rebuild its bundles so the new effect type is included. It first
        /// makes sure the manager knows the type, then releases existing bundles, resets the
        /// "inited" flag and calls `InitBundles`. Failures are logged and skipped.
        /// </summary>
        private void EnsureBundleRegistered(PostProcessLayer layer)
        {
            try
            {
                if (layer == null || !layer.isActiveAndEnabled || HasBundle(layer))
                    return;

                if (!PostProcessManager.instance.settingsTypes.ContainsKey(typeof(TSCustomLutEffect)))
                {
                    ReloadBaseTypesMethod?.Invoke(PostProcessManager.instance, null);
                }

                if (BundleReleaseMethod != null && LayerBundlesField?.GetValue(layer) is System.Collections.Generic.Dictionary<Type, PostProcessBundle> bundles)
                {
                    foreach (var kvp in bundles)
                    {
                        if (kvp.Value != null)
                        {
                            BundleReleaseMethod.Invoke(kvp.Value, null);
                        }
                    }
                }

                HaveBundlesInitedField?.SetValue(layer, false);
                layer.InitBundles();

                if (HasBundle(layer))
                {
                    _log?.LogInfo($"Registered TSCustomLut HDR AfterStack effect on PostProcessLayer ({layer.gameObject.name}).");
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"Could not register AfterStack bundle on PostProcessLayer: {ex.Message}");
            }
        }

        /// <summary>
        /// The volumes only affect a camera whose volume mask includes their layer. Layer 30 is
        /// preferred when it is in the mask; otherwise the lowest set bit wins, so a mask of
        /// 0b10000100 selects layer 2. A zero mask is recorded and otherwise ignored.
        /// </summary>
        private void SyncVolumeLayer(PostProcessLayer layer)
        {
            if (_volumeGo == null) return;

            int mask = layer.volumeLayer.value;
            _lastVolumeMask = mask;

            if (mask == 0) return;

            int targetLayer = -1;
            if ((mask & (1 << 30)) != 0)
            {
                targetLayer = 30;
            }
            else
            {
                for (int i = 0; i < 32; i++)
                {
                    if ((mask & (1 << i)) != 0)
                    {
                        targetLayer = i;
                        break;
                    }
                }
            }

            if (targetLayer >= 0)
            {
                if (_volumeGo.layer != targetLayer)
                {
                    _volumeGo.layer = targetLayer;
                    ReRegisterVolume(_lutVolume);
                    ReRegisterVolume(_vanillaKillVolume);
                }
            }
        }

        /// <summary>
        /// Toggling `enabled` makes PPv2 re-register the volume under its new layer. Disabled
        /// volumes are left as they are.
        /// </summary>
        private static void ReRegisterVolume(PostProcessVolume vol)
        {
            if (vol == null || !vol.enabled) return;
            vol.enabled = false;
            vol.enabled = true;
        }

        /// <summary>
        /// Uses `Guid.Empty` outside a valid board, so entering, leaving and switching boards all
        /// count as changes. A change clears the grid, resets indoor detection and requests a snap.
        /// </summary>
        private void CheckBoardChanged()
        {
            Guid boardId = Guid.Empty;
            if (BoardSessionManager.HasInstance && BoardSessionManager.InBoard && BoardSessionManager.CurrentBoardInfo.IsValid)
            {
                boardId = (Guid)BoardSessionManager.CurrentBoardInfo.Id.Value;
            }

            if (boardId != _lastBoardId)
            {
                _lastBoardId = boardId;
                _needsInitialSnap = true;
                _bilateralPopulated = false;
                _indoorDetector.Reset();
            }
        }

        /// <summary>
        /// Runs once per frame. There are three outcomes: inactive (no shader, camera or enable),
        /// hold (`BeforeHold`, which keeps history but stops grading), or grading through PPv2 or
        /// the fallback.
        /// </summary>
        public void Sync(Camera cam, LutState state, LutEntry activeLut)
        {
            CheckBoardChanged();

            bool effectActive = IsShaderReady && cam != null && cam.isActiveAndEnabled && state.Enabled;
            bool hold = effectActive && state.BeforeHold;
            bool grading = effectActive && !hold;

            // PPv2 readiness is only probed while grading, so bundle registration never runs in
            // the other states.
            bool ppv2Active = grading && EnsureCameraPPv2Ready(cam);
            _usingPPv2 = ppv2Active;

            bool isVanillaTonemap = state.Tonemapper == TonemapperMode.Vanilla;
            if (!_hasTonemapHistory || isVanillaTonemap != _lastWasVanilla)
            {
                _hasTonemapHistory = true;
                _lastWasVanilla = isVanillaTonemap;
                _needsInitialSnap = true;
            }

            // Vanilla grading is disabled only when a custom tonemapper takes over. The LUT
            // volume's weight follows the PPv2 route alone.
            bool takeoverActive = grading && !isVanillaTonemap;
            if (_vanillaKillVolume != null)
                _vanillaKillVolume.weight = takeoverActive ? 1.0f : 0f;
            if (_lutVolume != null)
                _lutVolume.weight = ppv2Active ? 1f : 0f;

            // Inactive: state is reset fully, so re-enabling starts with a snap and fresh indoor
            // detection.
            if (!effectActive)
            {
                _needsInitialSnap = true;
                _indoorDetector.Reset();
                _ambientNeutralizer.Restore();
                state.CurrentIndoorFactor = 0f;
                DetachFallback();
                return;
            }

            // Hold: cancels pending indoor-detection work and restores ambient, but keeps the
            // adaptation history and indoor state.
            if (!grading)
            {
                _indoorDetector.CancelPendingCycle();
                _ambientNeutralizer.Restore();
                DetachFallback();
                return;
            }

            // Indoor detection runs when either indoor darkening or ambient neutralization needs
            // its factor. Strengths at or below 0.001 count as off.
            bool wantNeutralize = state.ShadowTintEnabled && (state.AmbientNeutralizeStrength > 0.001f || state.ShadowTintStrength > 0.001f);
            float indoorFactor = _indoorDetector.Update(cam, state.IndoorDarkeningEnabled || wantNeutralize);
            state.CurrentIndoorFactor = indoorFactor;

            _ambientNeutralizer.Apply(state.ShadowTintEnabled, state.AmbientNeutralizeStrength, indoorFactor);

            bool prevNeedHistogram = _needHistogram;
            _needHistogram = state.AutoExposureEnabled || state.LocalExposureEnabled;
            _needLocalBlur = state.LocalExposureEnabled;
            // Turning adaptation back on snaps immediately rather than easing in from a stale
            // value.
            if (_needHistogram && !prevNeedHistogram)
            {
                _needsInitialSnap = true;
            }

            if (_needHistogram)
            {
                EnsureAdaptationResources(ppv2Active);
            }

            if (ppv2Active)
            {
                DetachFallback();
            }
            else
            {
                // The exposure buffer is chosen only when adaptation is needed. Swapping the
                // buffer or the camera reattaches and requests a snap.
                CommandBuffer desired = _needHistogram ? _fallbackCmdExposure : _fallbackCmdSimple;
                if (_attachedFallbackCamera != cam || !ReferenceEquals(_attachedFallbackCmd, desired))
                {
                    DetachFallback();
                    _attachedFallbackCamera = cam;
                    _attachedFallbackCmd = desired;
                    _attachedFallbackCamera.AddCommandBuffer(FallbackEvent, desired);
                    _needsInitialSnap = true;
                }
            }

            // The delta time is clamped to 0.001–0.25 s, so a long stall cannot jump exposure in
            // one step. For example, dt = 1/60 with speed 3 gives a factor of 1 − e^−0.05 ≈ 0.049
            // per frame.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.25f);
            _lowPct = Mathf.Clamp(state.AutoExposureLowPct, 0f, 0.9f);
            // Keeps the high percentile at least 0.05 above the low one. For example, low = 0.9
            // forces high into 0.95–1.
            _highPct = Mathf.Clamp(state.AutoExposureHighPct, _lowPct + 0.05f, 1f);
            _adaptFactorBright = 1f - Mathf.Exp(-dt * state.AutoExposureSpeedBright);
            _adaptFactorDark = 1f - Mathf.Exp(-dt * state.AutoExposureSpeedDark);

            // The game's atmosphere exposure is read only while the custom tonemapper replaces
            // vanilla grading; otherwise 1 is used.
            float atmosphereExposure = takeoverActive ? ReadAtmosphereExposure() : 1f;

            _material.SetInt(IdTonemapper, (int)state.Tonemapper);
            _material.SetFloat(IdExposure, state.Exposure);
            _material.SetFloat(IdAtmosphereExposure, atmosphereExposure);
            _material.SetFloat(IdTemperature, state.Temperature);
            _material.SetFloat(IdTint, state.Tint);
            _material.SetFloat(IdContrast, state.Contrast);
            _material.SetFloat(IdSaturation, state.Saturation);
            _material.SetFloat(IdGamma, state.Gamma);

            _material.SetFloat(IdAutoExpEnabled, state.AutoExposureEnabled ? 1f : 0f);
            _material.SetFloat(IdAutoExpMinEv, state.AutoExposureMinEv);
            _material.SetFloat(IdAutoExpMaxEv, state.AutoExposureMaxEv);
            _material.SetFloat(IdAutoExpBias, state.AutoExposureBias);

            // Tells the shader to use the grid only when the PPv2 route and both compute features
            // are available.
            bool useGrid = ppv2Active && _useComputeHistogram && _useBilateralGrid;
            _material.SetFloat(IdUseBilateralGrid, useGrid ? 1f : 0f);

            _material.SetFloat(IdLocalShadowLift, state.LocalShadowLift);
            _material.SetFloat(IdLocalHighlightCompress, state.LocalHighlightCompress);
            _material.SetFloat(IdLocalDetail, state.LocalDetail);
            // Darkening in EV scales with the indoor factor. For example, a factor of 0.5 with
            // `IndoorDarkenEv` = 2 gives 1.
            _material.SetFloat(IdIndoorDarken, state.IndoorDarkeningEnabled ? indoorFactor * state.IndoorDarkenEv : 0f);
            _material.SetFloat(IdIndoorTorchPreserve, state.IndoorTorchPreserve);

            // Strength is scaled by 0.85 outdoors up to 1.15 fully indoors, then clamped to 1. For
            // example, strength 0.8 at factor 1 gives 0.92.
            float shadowTintNeutralize = state.ShadowTintEnabled
                ? Mathf.Clamp01(state.ShadowTintStrength * (0.85f + 0.30f * indoorFactor))
                : 0f;
            _material.SetFloat(IdShadowTintNeutralize, shadowTintNeutralize);

            // These are global defaults. The command buffers override the luma-alpha flag, and the
            // simple fallback also overrides local exposure, while their commands execute.
            Shader.SetGlobalFloat(IdLocalExpEnabled, state.LocalExposureEnabled ? 1f : 0f);
            Shader.SetGlobalFloat(IdWriteLumaInAlpha, 0.0f);

            _material.SetFloat(IdAdaptFactorBright, _adaptFactorBright);
            _material.SetFloat(IdAdaptFactorDark, _adaptFactorDark);
            // The fallback buffer is prerecorded and cannot read the flag, so the snap is handed
            // to the material here. The PPv2 route consumes it in `RenderIntoCommandBuffer`
            // instead.
            if (!ppv2Active && _needHistogram)
            {
                _material.SetInt(IdForceSnap, _needsInitialSnap ? 1 : 0);
                _needsInitialSnap = false;
            }

            // A LUT is applied only when it has a texture and a size above 1. Otherwise a size and
            // intensity of 0 disable it in the shader.
            if (activeLut != null && activeLut.Texture != null && activeLut.Size > 1)
            {
                _material.SetTexture(IdLutTex, activeLut.Texture);
                _material.SetFloat(IdLutSize, activeLut.Size);
                _material.SetFloat(IdLutIntensity, state.LutIntensity);
                // The domain bounds are packed as `Vector4`s, with w = 0 for the minimum and w = 1
                // for the maximum.
                _material.SetVector(IdLutDomainMin, new Vector4(activeLut.DomainMin.x, activeLut.DomainMin.y, activeLut.DomainMin.z, 0f));
                _material.SetVector(IdLutDomainMax, new Vector4(activeLut.DomainMax.x, activeLut.DomainMax.y, activeLut.DomainMax.z, 1f));
            }
            else
            {
                _material.SetFloat(IdLutSize, 0f);
                _material.SetFloat(IdLutIntensity, 0f);
            }
        }

        /// <summary>
        /// Returns 1 whenever the manager, the applier or either getter is missing, so grading
        /// falls back to neutral atmosphere exposure.
        /// </summary>
        private static float ReadAtmosphereExposure()
        {
            if (!AtmosphereManager.HasInstance || GetApplier == null || GetCurrentExposure == null)
            {
                return 1f;
            }

            AtmosphereApplier applier = GetApplier(AtmosphereManager.Instance);
            if (applier == null)
            {
                return 1f;
            }
            return GetCurrentExposure(applier);
        }

        /// <summary>
        /// Exceptions from removing the buffer are swallowed. The fields are cleared in every case,
        /// so later calls see nothing attached.
        /// </summary>
        private void DetachFallback()
        {
            if (_attachedFallbackCamera != null && _attachedFallbackCmd != null)
            {
                try { _attachedFallbackCamera.RemoveCommandBuffer(FallbackEvent, _attachedFallbackCmd); }
                catch { }
            }

            _attachedFallbackCamera = null;
            _attachedFallbackCmd = null;
        }

        /// <summary>
        /// Clearing `_useComputeHistogram` first routes all later rendering to the fragment path.
        /// Each resource is freed only if present, so this also runs after a partial
        /// initialisation.
        /// </summary>
        private void ReleaseComputeResources()
        {
            _useComputeHistogram = false;
            _histogramCs = null;
            if (_histogramBuffer != null) { _histogramBuffer.Release(); _histogramBuffer = null; }
            if (_adaptedStateBuffer != null) { _adaptedStateBuffer.Release(); _adaptedStateBuffer = null; }
            if (_adaptedUavRT != null) { _adaptedUavRT.Release(); UnityEngine.Object.Destroy(_adaptedUavRT); _adaptedUavRT = null; }
        }

        /// <summary>
        /// Clears both flags before freeing, so the grid is neither dispatched nor sampled
        /// afterwards.
        /// </summary>
        private void ReleaseBilateralResources()
        {
            _useBilateralGrid = false;
            _bilateralPopulated = false;
            _bilateralCs = null;
            if (_gridRawBuffer != null) { _gridRawBuffer.Release(); _gridRawBuffer = null; }
            if (_gridPingBuffer != null) { _gridPingBuffer.Release(); _gridPingBuffer = null; }
            if (_gridPongBuffer != null) { _gridPongBuffer.Release(); _gridPongBuffer = null; }
            if (_bilateralGridRT != null) { _bilateralGridRT.Release(); UnityEngine.Object.Destroy(_bilateralGridRT); _bilateralGridRT = null; }
        }

        /// <summary>
        /// `ActiveInstance` is cleared only if it still points at this renderer. Fallback buffers
        /// are detached from the camera before being disposed, and the material is destroyed before
        /// its bundle is unloaded.
        /// </summary>
        public void Dispose()
        {
            if (ReferenceEquals(ActiveInstance, this))
            {
                ActiveInstance = null;
            }
            _usingPPv2 = false;
            _ambientNeutralizer.Restore();
            _indoorDetector.Dispose();
            DetachFallback();
            ReleaseComputeResources();
            ReleaseBilateralResources();

            if (_fallbackCmdSimple != null) { _fallbackCmdSimple.Dispose(); _fallbackCmdSimple = null; }
            if (_fallbackCmdExposure != null) { _fallbackCmdExposure.Dispose(); _fallbackCmdExposure = null; }

            if (_adaptedPrev != null) { _adaptedPrev.Release(); UnityEngine.Object.Destroy(_adaptedPrev); _adaptedPrev = null; }
            if (_adaptedCur != null) { _adaptedCur.Release(); UnityEngine.Object.Destroy(_adaptedCur); _adaptedCur = null; }

            if (_material != null) { UnityEngine.Object.Destroy(_material); _material = null; }
            if (_bundle != null) { _bundle.Unload(true); _bundle = null; }
            if (_lutProfile != null) { UnityEngine.Object.Destroy(_lutProfile); _lutProfile = null; }
            if (_vanillaKillProfile != null) { UnityEngine.Object.Destroy(_vanillaKillProfile); _vanillaKillProfile = null; }
            // Destroying the object also removes both volume components, so only the references
            // are cleared.
            if (_volumeGo != null) { UnityEngine.Object.Destroy(_volumeGo); _volumeGo = null; }
            _lutVolume = null;
            _vanillaKillVolume = null;
        }
    }
}
