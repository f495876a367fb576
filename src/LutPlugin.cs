/*
 * Hosts the plugin. It binds every setting to the BepInEx config and copies the clamped values
 * into one shared LutState. Each frame it hands that state and the selected LUT to LutRenderer for
 * the board camera. Changes flow both ways: edits made in the config raise SettingChanged and are
 * read back into the state, while edits made in LutWindow reach SaveStateToConfig, which writes
 * the state back with the change event suppressed. Either path only marks the config dirty;
 * LateUpdate writes it to disk once the 0.4 s debounce has passed, and OnDestroy forces a last
 * write. Awake must bind the config before it builds the state, loader, renderer and window.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TSCustomLut
{
    /// <summary>
    /// BepInEx плагин TSCustomLut: пост-процессинг для TaleSpire.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [DefaultExecutionOrder(500)]
    public sealed class LutPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.velletra.tscustomlut";
        public const string PluginName = "TSCustomLut";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Hotkey that opens and closes the window. Update reads it every frame, so a new value
        /// takes effect at once.
        /// </summary>
        private ConfigEntry<KeyCode> _toggleKey;

        // ── Grading ──
        private ConfigEntry<bool> _cfgEnabled;
        private ConfigEntry<TonemapperMode> _cfgTonemapper;
        private ConfigEntry<string> _cfgLutName;
        private ConfigEntry<float> _cfgLutIntensity;
        private ConfigEntry<float> _cfgExposure;
        private ConfigEntry<float> _cfgTemperature;
        private ConfigEntry<float> _cfgTint;
        private ConfigEntry<float> _cfgContrast;
        private ConfigEntry<float> _cfgSaturation;
        private ConfigEntry<float> _cfgGamma;

        // ── Exposure ──
        private ConfigEntry<bool> _cfgAutoExp;
        private ConfigEntry<float> _cfgAutoExpSpeedBright;
        private ConfigEntry<float> _cfgAutoExpSpeedDark;
        private ConfigEntry<float> _cfgAutoExpLowPct;
        private ConfigEntry<float> _cfgAutoExpHighPct;
        private ConfigEntry<float> _cfgAutoExpBias;
        private ConfigEntry<float> _cfgAutoExpMinEv;
        private ConfigEntry<float> _cfgAutoExpMaxEv;

        private ConfigEntry<bool> _cfgLocalExp;
        private ConfigEntry<float> _cfgLocalShadowLift;
        private ConfigEntry<float> _cfgLocalHighlightCompress;
        private ConfigEntry<float> _cfgLocalDetail;

        private ConfigEntry<bool> _cfgIndoorEnabled;
        private ConfigEntry<float> _cfgIndoorDarkenEv;
        private ConfigEntry<float> _cfgIndoorTorchPreserve;

        private ConfigEntry<bool> _cfgShadowTintEnabled;
        private ConfigEntry<float> _cfgAmbientNeutralizeStrength;
        private ConfigEntry<float> _cfgShadowTintStrength;

        // ── UI ──
        private ConfigEntry<string> _cfgLanguage;
        private ConfigEntry<float> _cfgWindowX;
        private ConfigEntry<float> _cfgWindowY;

        /// <summary>
        /// One state object shared by the window, which edits it, the renderer, which reads it in
        /// LateUpdate, and this class, which keeps it in step with the config.
        /// </summary>
        private LutState _state;
        private LutLoader _loader;
        private LutRenderer _renderer;
        private LutWindow _window;
        private LoginModBadge _loginBadge;
        private AmbientRestoreHook _restoreHook;
        /// <summary>
        /// LUT entry resolved from _state.SelectedLutName. It is looked up again wherever the name
        /// can change: a config re-read, a window save or a reload.
        /// </summary>
        private LutEntry _activeLut;

        /// <summary>
        /// Debounce for disk writes. Each change pushes the deadline 0.4 s past Time.unscaledTime,
        /// so a run of quick changes ends in one save. Unscaled time keeps the timer running even
        /// when the time scale is zero.
        /// </summary>
        private bool _configDirty;
        /// <summary>
        /// Set while SaveStateToConfig writes entries, so that the SettingChanged events raised by
        /// those writes do not read the config back into the state.
        /// </summary>
        private bool _suppressConfigEvent;
        private float _nextConfigSaveTime;
        private const float ConfigSaveDebounceSeconds = 0.4f;

        private void Awake()
        {
            AppStateManager.UsingCodeInjection = true;
            _loginBadge = new LoginModBadge(PluginName, PluginVersion, Logger);

            // We manage our own Config.Save() calls; SettingChanged is only used to refresh the
            // state and mark the config dirty for a single debounced flush.
            Config.SaveOnConfigSet = false;

            // BindConfig creates any missing entries with their defaults, and the immediate Save
            // writes them, so the config file lists every setting.
            BindConfig();
            Config.Save();

            _state = new LutState();
            // The state is filled before the handler is attached. _loader is still null here, so
            // ApplyConfigToState skips the LUT lookup, which is done below once the loader exists.
            ApplyConfigToState();
            Config.SettingChanged += OnConfigSettingChanged;

            // Info.Location is the plugin DLL path. GetDirectoryName returns null for a root or
            // null path, and in that case the BepInEx plugin folder is used instead.
            string dllDir = Path.GetDirectoryName(Info.Location);
            if (dllDir == null)
            {
                dllDir = Paths.PluginPath;
            }

            // Two LUT folders:
            //   BepInEx/config/TSCustomLut/LUTs   — user config tree
            //   <plugin dir>/LUTs                 — DLL distribution folder
            string configLuts = Path.Combine(Paths.ConfigPath, PluginName, "LUTs");
            string dllLuts = Path.Combine(dllDir, "LUTs");

            _loader = new LutLoader(configLuts, dllLuts, Logger);
            // The saved LUT name can only be resolved after the loader has been built from both
            // folders.
            _activeLut = _loader.FindByName(_state.SelectedLutName);

            _renderer = new LutRenderer(Logger);
            _restoreHook = gameObject.AddComponent<AmbientRestoreHook>();
            // The hook is given the renderer's RestoreEnvironmentBeforeUpdate as a callback, so
            // the renderer must be created first.
            _restoreHook.Init(_renderer.RestoreEnvironmentBeforeUpdate);
            // The window edits _state directly and receives SaveStateToConfig and ReloadLuts as
            // callbacks, so the state and loader must already exist.
            _window = new LutWindow(_state, _loader, SaveStateToConfig, ReloadLuts);
            // useGUILayout stays false whenever the window is closed, which skips Unity's IMGUI
            // layout pass. Update turns it on when the window opens.
            useGUILayout = false;

            Logger.LogInfo(string.Format("{0} v{1} initialized (hotkey: {2}).", PluginName, PluginVersion, _toggleKey.Value));
        }

        /// <summary>
        /// Each Bind returns the saved value, or creates the entry with its default. Every numeric
        /// AcceptableValueRange here matches the range ApplyConfigToState clamps to.
        /// </summary>
        private void BindConfig()
        {
            _toggleKey = Config.Bind("General", "ToggleKey", KeyCode.F4, "Hotkey to open/close the TSCustomLut window.");
            _cfgLanguage = Config.Bind("General", "Language", "EN", "UI language (EN or RU).");
            // -1 means the default left-center position, so the window position entries carry no
            // range.
            _cfgWindowX = Config.Bind("UI", "WindowX", -1f, "Saved window X position (-1 = default left-center).");
            _cfgWindowY = Config.Bind("UI", "WindowY", -1f, "Saved window Y position (-1 = default left-center).");

            _cfgEnabled = Config.Bind("Grading", "Enabled", true, "Enable custom tonemapping and 3D LUT color grading.");
            _cfgTonemapper = Config.Bind("Grading", "Tonemapper", TonemapperMode.ACESFilmic,
                "HDR tonemapper (ACESFilmic, AgXBase, AgXPunchy, Vanilla).");
            _cfgLutName = Config.Bind("Grading", "SelectedLut", "None", "Name of the active 3D LUT.");
            _cfgLutIntensity = Config.Bind("Grading", "LutIntensity", 1f,
                new ConfigDescription("3D LUT blend strength.", new AcceptableValueRange<float>(0f, 1f)));
            _cfgExposure = Config.Bind("Grading", "Exposure", 0f,
                new ConfigDescription("Exposure adjustment in EV stops.", new AcceptableValueRange<float>(-2.5f, 2.5f)));
            _cfgTemperature = Config.Bind("Grading", "Temperature", 0f,
                new ConfigDescription("White balance temperature.", new AcceptableValueRange<float>(-1f, 1f)));
            _cfgTint = Config.Bind("Grading", "Tint", 0f,
                new ConfigDescription("White balance tint.", new AcceptableValueRange<float>(-1f, 1f)));
            _cfgContrast = Config.Bind("Grading", "Contrast", 1f,
                new ConfigDescription("Contrast multiplier.", new AcceptableValueRange<float>(0.5f, 1.8f)));
            _cfgSaturation = Config.Bind("Grading", "Saturation", 1f,
                new ConfigDescription("Saturation multiplier.", new AcceptableValueRange<float>(0f, 2f)));
            _cfgGamma = Config.Bind("Grading", "Gamma", 1f,
                new ConfigDescription("Gamma correction.", new AcceptableValueRange<float>(0.5f, 1.8f)));

            _cfgAutoExp = Config.Bind("Exposure", "AutoExposure", true,
                "Enable 64-bin GPU log-luminance histogram eye adaptation (auto exposure).");
            _cfgAutoExpSpeedBright = Config.Bind("Exposure", "AutoExposureSpeedBright", 3f,
                new ConfigDescription("Eye adaptation speed when moving dark -> bright.", new AcceptableValueRange<float>(0.3f, 8f)));
            _cfgAutoExpSpeedDark = Config.Bind("Exposure", "AutoExposureSpeedDark", 1.2f,
                new ConfigDescription("Eye adaptation speed when moving bright -> dark.", new AcceptableValueRange<float>(0.2f, 6f)));
            // The low and high ranges overlap (0–0.85 and 0.15–1), so the config on its own allows
            // high to be below low. ApplyConfigToState enforces the gap between them.
            _cfgAutoExpLowPct = Config.Bind("Exposure", "AutoExposureLowPercentile", 0.15f,
                new ConfigDescription("Histogram lower percentile cutoff (ignores darkest pixels).", new AcceptableValueRange<float>(0f, 0.85f)));
            _cfgAutoExpHighPct = Config.Bind("Exposure", "AutoExposureHighPercentile", 0.85f,
                new ConfigDescription("Histogram upper percentile cutoff (ignores brightest highlights).", new AcceptableValueRange<float>(0.15f, 1f)));
            _cfgAutoExpBias = Config.Bind("Exposure", "AutoExposureBias", 0f,
                new ConfigDescription("Auto exposure target brightness bias (EV).", new AcceptableValueRange<float>(-1.5f, 1.5f)));
            _cfgAutoExpMinEv = Config.Bind("Exposure", "AutoExposureMinEv", -1.2f,
                new ConfigDescription("Minimum auto exposure EV offset.", new AcceptableValueRange<float>(-3f, 0f)));
            _cfgAutoExpMaxEv = Config.Bind("Exposure", "AutoExposureMaxEv", 0.65f,
                new ConfigDescription("Maximum auto exposure EV offset.", new AcceptableValueRange<float>(0f, 2f)));

            _cfgLocalExp = Config.Bind("Exposure", "LocalExposure", true, "Enable 3D Bilateral Grid local exposure (shadow lift / highlight compression).");
            _cfgLocalShadowLift = Config.Bind("Exposure", "LocalShadowLift", 0.45f,
                new ConfigDescription("Local shadow lift strength.", new AcceptableValueRange<float>(0f, 1f)));
            _cfgLocalHighlightCompress = Config.Bind("Exposure", "LocalHighlightCompress", 0.4f,
                new ConfigDescription("Local highlight compression strength.", new AcceptableValueRange<float>(0f, 1f)));
            _cfgLocalDetail = Config.Bind("Exposure", "LocalDetail", 1f,
                new ConfigDescription("Bilateral Grid micro-detail clarity (1.0 = neutral).", new AcceptableValueRange<float>(0.5f, 1.5f)));

            _cfgIndoorEnabled = Config.Bind("Exposure", "IndoorDarkening", true,
                "Darken ambient light inside roofed buildings and dungeons while preserving torches/fireplaces.");
            _cfgIndoorDarkenEv = Config.Bind("Exposure", "IndoorDarkenEv", 0.75f,
                new ConfigDescription("Indoor ambient darkening strength in EV.", new AcceptableValueRange<float>(0f, 2f)));
            _cfgIndoorTorchPreserve = Config.Bind("Exposure", "IndoorTorchPreserve", 0.75f,
                new ConfigDescription("How strongly bright torches/fireplaces resist indoor darkening.", new AcceptableValueRange<float>(0f, 1f)));

            _cfgShadowTintEnabled = Config.Bind("Exposure", "NeutralShadows", true,
                "Neutralize TaleSpire's cool cyan/blue-swamp cast in shadows while preserving warm skies and torches.");
            _cfgAmbientNeutralizeStrength = Config.Bind("Exposure", "AmbientNeutralizeStrength", 0.75f,
                new ConfigDescription("Strength of cool-tint neutralization on RenderSettings ambient/fog/indoor reflections (set 0 for shader-only mode).", new AcceptableValueRange<float>(0f, 1f)));
            _cfgShadowTintStrength = Config.Bind("Exposure", "ShadowTintStrength", 0.45f,
                new ConfigDescription("Strength of shader-level cool-tint cleanup in dark shadows (sky specular & residual fog).", new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Copies every config entry into _state and clamps each number again to its declared
        /// range, so out-of-range values in the file still give a usable state.
        /// </summary>
        private void ApplyConfigToState()
        {
            float low = Mathf.Clamp(_cfgAutoExpLowPct.Value, 0f, 0.85f);
            // High is kept at least 0.05 above low. For example, low 0.85 with high 0.5 gives
            // Clamp(0.5, 0.90, 1) = 0.90, and a low of 0.9 is first cut to 0.85.
            float high = Mathf.Clamp(_cfgAutoExpHighPct.Value, low + 0.05f, 1f);

            _state.Enabled = _cfgEnabled.Value;
            // Enum.IsDefined catches an integer value that names no TonemapperMode, and such
            // values fall back to ACESFilmic.
            _state.Tonemapper = Enum.IsDefined(typeof(TonemapperMode), _cfgTonemapper.Value)
                ? _cfgTonemapper.Value
                : TonemapperMode.ACESFilmic;
            // A null name becomes "None", the same default that BindConfig uses.
            _state.SelectedLutName = _cfgLutName.Value ?? "None";
            _state.LutIntensity = Mathf.Clamp01(_cfgLutIntensity.Value);
            _state.Exposure = Mathf.Clamp(_cfgExposure.Value, -2.5f, 2.5f);
            _state.Temperature = Mathf.Clamp(_cfgTemperature.Value, -1f, 1f);
            _state.Tint = Mathf.Clamp(_cfgTint.Value, -1f, 1f);
            _state.Contrast = Mathf.Clamp(_cfgContrast.Value, 0.5f, 1.8f);
            _state.Saturation = Mathf.Clamp(_cfgSaturation.Value, 0f, 2f);
            _state.Gamma = Mathf.Clamp(_cfgGamma.Value, 0.5f, 1.8f);

            _state.AutoExposureEnabled = _cfgAutoExp.Value;
            _state.AutoExposureSpeedBright = Mathf.Clamp(_cfgAutoExpSpeedBright.Value, 0.3f, 8f);
            _state.AutoExposureSpeedDark = Mathf.Clamp(_cfgAutoExpSpeedDark.Value, 0.2f, 6f);
            _state.AutoExposureLowPct = low;
            _state.AutoExposureHighPct = high;
            _state.AutoExposureBias = Mathf.Clamp(_cfgAutoExpBias.Value, -1.5f, 1.5f);
            _state.AutoExposureMinEv = Mathf.Clamp(_cfgAutoExpMinEv.Value, -3f, 0f);
            _state.AutoExposureMaxEv = Mathf.Clamp(_cfgAutoExpMaxEv.Value, 0f, 2f);

            _state.LocalExposureEnabled = _cfgLocalExp.Value;
            _state.LocalShadowLift = Mathf.Clamp01(_cfgLocalShadowLift.Value);
            _state.LocalHighlightCompress = Mathf.Clamp01(_cfgLocalHighlightCompress.Value);
            _state.LocalDetail = Mathf.Clamp(_cfgLocalDetail.Value, 0.5f, 1.5f);

            _state.IndoorDarkeningEnabled = _cfgIndoorEnabled.Value;
            _state.IndoorDarkenEv = Mathf.Clamp(_cfgIndoorDarkenEv.Value, 0f, 2f);
            _state.IndoorTorchPreserve = Mathf.Clamp01(_cfgIndoorTorchPreserve.Value);

            _state.ShadowTintEnabled = _cfgShadowTintEnabled.Value;
            _state.AmbientNeutralizeStrength = Mathf.Clamp01(_cfgAmbientNeutralizeStrength.Value);
            _state.ShadowTintStrength = Mathf.Clamp01(_cfgShadowTintStrength.Value);

            // Only "RU" in any letter case (ru, Ru) selects Russian; every other value becomes
            // "EN", so the state only ever holds one of the two.
            _state.Language = string.Equals(_cfgLanguage.Value, "RU", StringComparison.OrdinalIgnoreCase) ? "RU" : "EN";
            // The position is copied without clamping, so the -1 default marker is kept.
            _state.WindowX = _cfgWindowX.Value;
            _state.WindowY = _cfgWindowY.Value;

            // The loader is null during the first call from Awake.
            if (_loader != null)
            {
                _activeLut = _loader.FindByName(_state.SelectedLutName);
            }
        }

        /// <summary>
        /// Runs for any entry changed outside SaveStateToConfig. It re-reads the whole config, not
        /// just the changed entry, so cross-entry rules such as the percentile gap are applied
        /// again.
        /// </summary>
        private void OnConfigSettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (_suppressConfigEvent)
            {
                return;
            }

            ApplyConfigToState();
            // Only X or Y changes make the window re-read its position from state. The
            // null-conditional guards against null event args.
            if (e?.ChangedSetting == _cfgWindowX || e?.ChangedSetting == _cfgWindowY)
            {
                _window?.ReloadPositionFromState();
            }

            // The save is deferred: LateUpdate writes the config once 0.4 s have passed since the
            // last change.
            _configDirty = true;
            _nextConfigSaveTime = Time.unscaledTime + ConfigSaveDebounceSeconds;
        }

        /// <summary>
        /// Callback given to the window. It first re-resolves the active LUT, because the selected
        /// name may have changed, then writes every state field back to its entry.
        /// </summary>
        private void SaveStateToConfig()
        {
            _activeLut = _loader.FindByName(_state.SelectedLutName);

            // Setting an entry's Value can raise SettingChanged. The flag makes the handler return
            // early, so it cannot re-read and re-clamp the config into the state while the entries
            // are only half written.
            _suppressConfigEvent = true;
            try
            {
                _cfgEnabled.Value = _state.Enabled;
                _cfgTonemapper.Value = _state.Tonemapper;
                _cfgLutName.Value = _state.SelectedLutName;
                _cfgLutIntensity.Value = _state.LutIntensity;
                _cfgExposure.Value = _state.Exposure;
                _cfgTemperature.Value = _state.Temperature;
                _cfgTint.Value = _state.Tint;
                _cfgContrast.Value = _state.Contrast;
                _cfgSaturation.Value = _state.Saturation;
                _cfgGamma.Value = _state.Gamma;

                _cfgAutoExp.Value = _state.AutoExposureEnabled;
                _cfgAutoExpSpeedBright.Value = _state.AutoExposureSpeedBright;
                _cfgAutoExpSpeedDark.Value = _state.AutoExposureSpeedDark;
                _cfgAutoExpLowPct.Value = _state.AutoExposureLowPct;
                _cfgAutoExpHighPct.Value = _state.AutoExposureHighPct;
                _cfgAutoExpBias.Value = _state.AutoExposureBias;
                _cfgAutoExpMinEv.Value = _state.AutoExposureMinEv;
                _cfgAutoExpMaxEv.Value = _state.AutoExposureMaxEv;

                _cfgLocalExp.Value = _state.LocalExposureEnabled;
                _cfgLocalShadowLift.Value = _state.LocalShadowLift;
                _cfgLocalHighlightCompress.Value = _state.LocalHighlightCompress;
                _cfgLocalDetail.Value = _state.LocalDetail;

                _cfgIndoorEnabled.Value = _state.IndoorDarkeningEnabled;
                _cfgIndoorDarkenEv.Value = _state.IndoorDarkenEv;
                _cfgIndoorTorchPreserve.Value = _state.IndoorTorchPreserve;

                _cfgShadowTintEnabled.Value = _state.ShadowTintEnabled;
                _cfgAmbientNeutralizeStrength.Value = _state.AmbientNeutralizeStrength;
                _cfgShadowTintStrength.Value = _state.ShadowTintStrength;

                _cfgLanguage.Value = _state.Language;
                _cfgWindowX.Value = _state.WindowX;
                _cfgWindowY.Value = _state.WindowY;
            }
            finally
            {
                // Inside finally, so the handler is re-enabled even if a setter throws; without
                // it, every later outside edit would be ignored.
                _suppressConfigEvent = false;
            }

            // Same debounce as outside edits, so a slider drag in the window produces one save
            // after the last change.
            _configDirty = true;
            _nextConfigSaveTime = Time.unscaledTime + ConfigSaveDebounceSeconds;
        }

        /// <summary>
        /// force skips the deadline check but never the dirty check, so nothing is written when
        /// nothing has changed.
        /// </summary>
        private void FlushConfigIfNeeded(bool force)
        {
            if (!_configDirty)
            {
                return;
            }

            if (!force && Time.unscaledTime < _nextConfigSaveTime)
            {
                return;
            }

            // The flag is cleared before saving, so a failing save is logged once rather than
            // retried every frame. The next change marks the config dirty again.
            _configDirty = false;
            try
            {
                Config.Save();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to save TSCustomLut config: " + ex.Message);
            }
        }

        /// <summary>
        /// Rescans the LUT folders and looks up the selected name again. If the entry found has a
        /// different name, ignoring case, the state takes that name and is saved, so the config
        /// matches the LUT being applied.
        /// </summary>
        private void ReloadLuts()
        {
            _loader.Reload();
            _activeLut = _loader.FindByName(_state.SelectedLutName);
            if (!string.Equals(_state.SelectedLutName, _activeLut.Name, StringComparison.OrdinalIgnoreCase))
            {
                _state.SelectedLutName = _activeLut.Name;
                SaveStateToConfig();
            }
        }

        private void Update()
        {
            // The key toggles the window only when no Ctrl, Alt or Shift is held, no IMGUI control
            // has keyboard focus and no uGUI or TextMeshPro input field is focused. This stops
            // typing the key into a text field from opening the window.
            if (Input.GetKeyDown(_toggleKey.Value) && !IsModifierHeld() && GUIUtility.keyboardControl == 0 && !IsTypingInUi())
            {
                _window.IsOpen = !_window.IsOpen;
                useGUILayout = _window.IsOpen;
            }
        }

        private static bool IsModifierHeld()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
                   Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ||
                   Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>
        /// Checks the selected uGUI object for a focused TextMeshPro field first, then for a legacy
        /// InputField. With no EventSystem or no selection it returns false.
        /// </summary>
        private static bool IsTypingInUi()
        {
            EventSystem es = EventSystem.current;
            if (es == null)
            {
                return false;
            }
            GameObject sel = es.currentSelectedGameObject;
            if (sel == null)
            {
                return false;
            }
            var tmp = sel.GetComponent<TMPro.TMP_InputField>();
            if (tmp != null && tmp.isFocused)
            {
                return true;
            }
            var legacy = sel.GetComponent<UnityEngine.UI.InputField>();
            return legacy != null && legacy.isFocused;
        }

        /// <summary>
        /// DefaultExecutionOrder(500) places this after scripts with the default order, so the
        /// renderer is synced with this frame's camera state.
        /// </summary>
        private void LateUpdate()
        {
            if (!_window.IsOpen)
            {
                // BeforeHold is cleared every frame while the window is closed, so it cannot stay
                // set after the window closes.
                _state.BeforeHold = false;
                if (useGUILayout)
                {
                    useGUILayout = false;
                }
            }

            // Called every frame, whether the window is open or closed.
            _window.SyncBlocker();

            // Sync is called even when no camera is found.
            _renderer.Sync(TryGetBoardCamera(), _state, _activeLut);
            // Called every frame, but it writes only after the debounce deadline.
            FlushConfigIfNeeded(false);
        }

        /// <summary>
        /// Draw may close the window, so IsOpen is checked again afterwards to turn layout off in
        /// the same frame.
        /// </summary>
        private void OnGUI()
        {
            if (!_window.IsOpen)
            {
                return;
            }
            _window.Draw();
            if (!_window.IsOpen)
            {
                useGUILayout = false;
            }
        }

        /// <summary>
        /// Returns null outside a board. It prefers the camera controller's camera while that
        /// camera is active, and otherwise falls back to Camera.main, but only if Camera.main has
        /// HDR enabled.
        /// </summary>
        private static Camera TryGetBoardCamera()
        {
            if (!BoardSessionManager.HasInstance || !BoardSessionManager.InBoard)
            {
                return null;
            }

            if (CameraController.HasInstance)
            {
                Camera controllerCamera = CameraController.GetCamera();
                if (controllerCamera != null && controllerCamera.isActiveAndEnabled)
                {
                    return controllerCamera;
                }
            }

            Camera main = Camera.main;
            if (main != null && main.isActiveAndEnabled && main.allowHDR)
            {
                return main;
            }

            return null;
        }

        /// <summary>
        /// Closes the window and calls the renderer's environment restore, so the renderer's
        /// changes do not remain while the plugin is disabled.
        /// </summary>
        private void OnDisable()
        {
            if (_window != null)
            {
                _window.IsOpen = false;
            }
            _renderer?.RestoreEnvironmentBeforeUpdate();
        }

        /// <summary>
        /// The handler is detached first, and pending debounced changes are then written even if
        /// their 0.4 s has not passed. The hook is destroyed before the renderer it calls back into
        /// is disposed.
        /// </summary>
        private void OnDestroy()
        {
            Config.SettingChanged -= OnConfigSettingChanged;
            FlushConfigIfNeeded(true);
            if (_restoreHook != null)
            {
                Destroy(_restoreHook);
                _restoreHook = null;
            }
            _renderer?.Dispose();
            _loader?.Dispose();
            _window?.Dispose();
            _loginBadge?.Dispose();
        }
    }
}
