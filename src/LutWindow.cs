/*
 * Draws a draggable, themed IMGUI settings window that edits a shared LutState in place and
 * reports edits through callbacks. Each frame the owner calls Draw, which sizes and clamps the
 * window, lets GUI.Window run DrawContents for the current event, then saves any move back into
 * the state. DrawContents builds the cards from top to bottom, gathers every edit into one changed
 * flag and invokes the change callback once per event. Sliders go through DrawSlider, which also
 * handles right-click reset and cached value text. Styles and textures are built on the first Draw
 * and released in Dispose, and an input blocker is kept in step with the open state and the window
 * rectangle.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TSCustomLut
{
    /// <summary>
    /// IMGUI window for editing the LUT pipeline parameters.
    /// Uses a custom visual style instead of engine default IMGUI skin.
    /// </summary>
    internal sealed class LutWindow : IDisposable
    {
        /// <summary>
        /// Identifies this window to GUI.Window; it has to differ from the ids of any other IMGUI
        /// windows drawn alongside it.
        /// </summary>
        private const int WindowId = 48192;
        /// <summary>
        /// Size of the per-slider text cache. DrawSlider slot numbers from 0 up to one below this
        /// are cached, and any other slot is formatted afresh on every call.
        /// </summary>
        private const int MaxCachedSliders = 24;

        // -------------------------------------------------------------------
        // Strings (EN / RU)
        // -------------------------------------------------------------------

        private static readonly string VersionLabel = "v" + LutPlugin.PluginVersion;

        /// <summary>
        /// Kept as GUIContent objects because the hold button is drawn by hand through GetRect and
        /// GUIStyle.Draw, which take content rather than a string. One instance per language avoids
        /// building one every frame.
        /// </summary>
        private static readonly GUIContent HoldBeforeEn      = new GUIContent("Hold: Before");
        private static readonly GUIContent HoldBeforeRu      = new GUIContent("Удерж.: До");
        /// <summary>
        /// Sample text that GetRect measures with the slider style to size the slider area between
        /// the label and value columns.
        /// </summary>
        private static readonly GUIContent SliderMeasureContent = new GUIContent("mmmm");

        // Cached GUI options for fixed element heights - no per-frame allocation
        private static readonly GUILayoutOption[] OptEmpty =
            Array.Empty<GUILayoutOption>();
        private static readonly GUILayoutOption[] OptH18 =
            new GUILayoutOption[] { GUILayout.Height(18f) };
        private static readonly GUILayoutOption[] OptH20 =
            new GUILayoutOption[] { GUILayout.Height(20f) };
        private static readonly GUILayoutOption[] OptH23 =
            new GUILayoutOption[] { GUILayout.Height(23f) };
        private static readonly GUILayoutOption[] OptH24 =
            new GUILayoutOption[] { GUILayout.Height(24f) };
        private static readonly GUILayoutOption[] OptEqualBtn24 =
            new GUILayoutOption[] { GUILayout.Height(24f), GUILayout.MinWidth(120f) };
        private static readonly GUILayoutOption[] OptEqualBtn28 =
            new GUILayoutOption[] { GUILayout.Height(28f), GUILayout.MinWidth(120f) };
        private static readonly GUILayoutOption[] OptDivider =
            new GUILayoutOption[] { GUILayout.Height(1f), GUILayout.ExpandWidth(true) };
        private static readonly GUILayoutOption[] OptLangBtn =
            new GUILayoutOption[] { GUILayout.Width(36f), GUILayout.Height(22f) };
        private static readonly GUILayoutOption[] OptCloseBtn =
            new GUILayoutOption[] { GUILayout.Width(26f), GUILayout.Height(22f) };
        private static readonly GUILayoutOption[] OptAdvBtn =
            new GUILayoutOption[] { GUILayout.Width(62f), GUILayout.Height(24f) };
        private static readonly GUILayoutOption[] OptAdvSmallBtn =
            new GUILayoutOption[] { GUILayout.Width(62f), GUILayout.Height(20f) };
        private static readonly GUILayoutOption[] OptLutScroll =
            new GUILayoutOption[] { GUILayout.Height(118f) };
        private static readonly GUILayoutOption[] OptSliderLabel =
            new GUILayoutOption[] { GUILayout.Width(122f), GUILayout.Height(18f) };
        private static readonly GUILayoutOption[] OptSliderValue =
            new GUILayoutOption[] { GUILayout.Width(46f), GUILayout.Height(18f) };
        private static readonly GUILayoutOption[] OptIndoorStatus =
            new GUILayoutOption[] { GUILayout.Width(58f), GUILayout.Height(24f) };

        /// <summary>
        /// One cached formatted number per slider slot. Valid separates an unused slot from one
        /// that really holds 0, since a default struct also has Value 0.
        /// </summary>
        private struct CachedValueString
        {
            public float Value;
            public string Text;
            public bool Valid;
        }

        // -------------------------------------------------------------------
        // State
        // -------------------------------------------------------------------

        private readonly LutState _state;
        /// <summary>
        /// Supplies the list of lookup tables and the folder they come from. The window only reads
        /// Entries and LutDirectory and asks for the directory to exist.
        /// </summary>
        private readonly LutLoader _loader;
        /// <summary>
        /// Called once per event in which any setting changed, and also when a drag moved the
        /// window, so the owner can apply or store the state.
        /// </summary>
        private readonly Action _onChanged;
        /// <summary>
        /// Invoked by the Reload button; the window does not rescan the folder itself.
        /// </summary>
        private readonly Action _onReloadLuts;

        /// <summary>
        /// Indexed by the slot argument of DrawSlider. The cache keys on the value only, so each
        /// slot must always be paired with the same slider and format string.
        /// </summary>
        private readonly CachedValueString[] _sliderCache =
            new CachedValueString[MaxCachedSliders];
        /// <summary>
        /// Receives the open flag and window rectangle after every change to either, via IsOpen,
        /// ReloadPositionFromState, SyncBlocker and Draw.
        /// </summary>
        private readonly WindowInputBlocker _inputBlocker = new WindowInputBlocker();

        /// <summary>
        /// Width stays 392. Height and position are overwritten by EnsureWindowPosition before the
        /// first draw.
        /// </summary>
        private Rect _windowRect = new Rect(24f, 180f, 392f, 566f);
        /// <summary>
        /// False until the first placement, and reset by ReloadPositionFromState so the saved
        /// WindowX and WindowY are applied again.
        /// </summary>
        private bool _positionInitialized;
        private Vector2 _mainScroll;
        private Vector2 _lutScroll;
        private bool _stylesReady;
        private bool _isOpen;
        private int _holdControlId;

        // Advanced parameter sections (collapsed by default)
        /// <summary>
        /// Expanded flags for the Adv sections. They only change layout, are not stored in the
        /// state, and each one adds a fixed amount to ComputeDesiredHeight.
        /// </summary>
        private bool _advTonemapper;
        private bool _advAutoExp;
        private bool _advLocalExp;
        private bool _advIndoor;
        private bool _advShadowTint;

        // Visual resources - created once, destroyed on Dispose
        /// <summary>
        /// All these textures are HideAndDontSave, so they outlive scene loads and are freed only
        /// by Dispose.
        /// </summary>
        private Texture2D _texWindow;
        private Texture2D _texCard;
        private Texture2D _texSubCard;
        private Texture2D _texBtn;
        private Texture2D _texBtnHover;
        private Texture2D _texAccent;
        private Texture2D _texAccentHover;
        private Texture2D _texAdvActive;
        private Texture2D _texDivider;
        private Texture2D _texSliderTrack;
        private Texture2D _texSliderThumb;
        private Texture2D _texSliderThumbActive;
        private Font _font;

        /// <summary>
        /// Built once in EnsureStyles from copies of GUI.skin styles; null until the first Draw of
        /// an open window.
        /// </summary>
        private GUIStyle _winStyle;
        private GUIStyle _cardStyle;
        private GUIStyle _subCardStyle;
        private GUIStyle _headerStyle;
        private GUIStyle _versionStyle;
        private GUIStyle _sectionTitleStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _valueStyle;
        private GUIStyle _statusOnStyle;
        private GUIStyle _statusMutedStyle;
        private GUIStyle _btnStyle;
        private GUIStyle _btnSelectedStyle;
        private GUIStyle _advBtnStyle;
        private GUIStyle _advBtnOpenStyle;
        private GUIStyle _smallBtnStyle;
        private GUIStyle _dividerStyle;
        private GUIStyle _sliderStyle;
        private GUIStyle _sliderThumbStyle;

        public bool IsOpen
        {
            get => _isOpen;
            // The setter carries the open and close side effects, so DrawContents and Draw close
            // the window through IsOpen rather than by writing _isOpen.
            set
            {
                bool wasOpen = _isOpen;
                _isOpen = value;
                if (!_isOpen)
                {
                    // Closing while a slider or the hold button has the mouse captured would leave
                    // that control owning the mouse with no window left to release it. Capture is
                    // therefore cleared, but only on an actual change from open to closed.
                    if (wasOpen && GUIUtility.hotControl != 0)
                    {
                        GUIUtility.hotControl = 0;
                    }

                    // Closing during a press on the hold button must not leave the ungraded
                    // comparison switched on.
                    _state.BeforeHold = false;
                    _inputBlocker.Sync(false, _windowRect);
                    return;
                }

                // Opening re-measures and clamps before the blocker sees the rectangle, so the
                // blocker gets the current size rather than the last one.
                EnsureWindowPosition();
                _inputBlocker.Sync(true, _windowRect);
            }
        }

        public void ReloadPositionFromState()
        {
            // Forces EnsureWindowPosition to take WindowX and WindowY from the state again, then
            // clamps and passes the result to the blocker.
            _positionInitialized = false;
            EnsureWindowPosition();
            _inputBlocker.Sync(_isOpen, _windowRect);
        }

        /// <summary>
        /// Keeps the input blocker in sync with the window's open state and position.
        /// </summary>
        public void SyncBlocker()
        {
            // Re-clamps only while open, so a screen resize is reflected before the rectangle is
            // handed to the blocker.
            if (_isOpen)
            {
                EnsureWindowPosition();
            }

            _inputBlocker.Sync(_isOpen, _windowRect);
        }

        /// <summary>
        /// Height is 566 plus a fixed amount for each expanded section, capped at the screen height
        /// minus 60 but never below 320. With all five sections open that is 566+122+162+80+60+60 =
        /// 1050. On a 900-pixel screen the cap is 840, so 840 is used and the main scroll view
        /// absorbs the rest. On a 300-pixel screen the cap becomes 320.
        /// </summary>
        private float ComputeDesiredHeight()
        {
            // Base height for the always-visible cards
            const float baseH = 566f;

            // Extra height added for each expanded section
            float extra = 0f;
            if (_advTonemapper) extra += 122f;
            if (_advAutoExp) extra += 162f;
            if (_advLocalExp) extra += 80f;
            if (_advIndoor) extra += 60f;
            if (_advShadowTint) extra += 60f;

            const float minH = 320f;
            float screenMax = Mathf.Max(minH, Screen.height - 60f);
            return Mathf.Min(baseH + extra, screenMax);
        }

        private void EnsureWindowPosition()
        {
            // Height is recomputed on every call, so opening or closing an Adv section resizes the
            // window on the next event.
            _windowRect.height = ComputeDesiredHeight();

            if (!_positionInitialized)
            {
                _positionInitialized = true;
                // A negative coordinate in the state means no saved position, so both must be zero
                // or more for the saved spot to be used.
                if (_state.WindowX >= 0f && _state.WindowY >= 0f)
                {
                    _windowRect.x = _state.WindowX;
                    _windowRect.y = _state.WindowY;
                }
                else
                {
                    _windowRect.x = 24f;
                    // Default placement is 24 pixels from the left and centred vertically, but no
                    // higher than y = 20. A 1080-pixel screen and a 566-pixel window give y =
                    // round(514 * 0.5) = 257.
                    _windowRect.y = Mathf.Max(20f, Mathf.Round((Screen.height - _windowRect.height) * 0.5f));
                }
            }

            // Keeps the whole window on screen. When the window is larger than the screen the
            // upper bound becomes 0 and the window pins to that edge. For example, on a 1920-wide
            // screen a 392-wide window at x 1700 clamps to 1528.
            _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
            _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - _windowRect.height));
        }

        /// <summary>
        /// Stores references only. No textures or styles are made until the first Draw, and both
        /// callbacks may be null since they are invoked with ?.
        /// </summary>
        public LutWindow(LutState state, LutLoader loader, Action onChanged, Action onReloadLuts)
        {
            _state = state;
            _loader = loader;
            _onChanged = onChanged;
            _onReloadLuts = onReloadLuts;
        }

        /// <summary>
        /// Any other Language value, including null, shows English text.
        /// </summary>
        private bool IsRu => string.Equals(_state.Language, "RU", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Picks the English or Russian text each time a control is drawn, so a language switch
        /// takes effect on the next event.
        /// </summary>
        private string T(string en, string ru) => IsRu ? ru : en;

        public void Draw()
        {
            // A closed window still clears BeforeHold on every call, so the comparison cannot stay
            // on while nothing is drawn.
            if (!_isOpen)
            {
                _state.BeforeHold = false;
                return;
            }

            // Escape is checked before the window is drawn, and the event is used so other
            // handlers do not also act on it.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                IsOpen = false;
                Event.current.Use();
                return;
            }

            // Styles need GUI.skin, which is only available during OnGUI, so they are created here
            // on the first draw instead of in the constructor.
            EnsureStyles();
            EnsureWindowPosition();
            // Records the position after clamping but before GUI.Window, so any difference below
            // comes from dragging in DrawContents.
            float prevWindowX = _windowRect.x;
            float prevWindowY = _windowRect.y;
            // GUI.Window runs DrawContents for the current event and returns the rectangle as
            // moved by GUI.DragWindow.
            _windowRect = GUI.Window(WindowId, _windowRect, DrawContents, string.Empty, _winStyle);
            // Clamps again so a drag cannot leave the window partly off screen, and the saved
            // position is always the clamped one.
            EnsureWindowPosition();
            // Only a move of more than 0.1 pixel is written to the state and reported, so a window
            // at rest causes no change callbacks.
            if (Mathf.Abs(_windowRect.x - prevWindowX) > 0.1f
                || Mathf.Abs(_windowRect.y - prevWindowY) > 0.1f)
            {
                _state.WindowX = _windowRect.x;
                _state.WindowY = _windowRect.y;
                _onChanged?.Invoke();
            }
            // The blocker gets the final rectangle after dragging and clamping. If Escape or the
            // close button closed the window, the IsOpen setter has already sent false.
            _inputBlocker.Sync(_isOpen, _windowRect);
        }

        private void DrawContents(int id)
        {
            // Gathers every edit made in this event so the change callback fires at most once per
            // pass through DrawContents.
            bool changed = false;

            // === Title bar ===
            GUILayout.BeginHorizontal();
            GUILayout.Label(LutPlugin.PluginName, _headerStyle);
            GUILayout.Space(4f);
            GUILayout.Label(VersionLabel, _versionStyle, OptH20);
            GUILayout.FlexibleSpace();
            // The button shows the current language code and switches between the two. The change
            // is reported so the choice can be stored.
            if (GUILayout.Button(_state.Language, _smallBtnStyle, OptLangBtn))
            {
                _state.Language = IsRu ? "EN" : "RU";
                changed = true;
            }
            GUILayout.Space(3f);
            if (GUILayout.Button("×", _smallBtnStyle, OptCloseBtn))
            {
                IsOpen = false;
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(5f);
            GUILayout.Box(GUIContent.none, _dividerStyle, OptDivider);
            GUILayout.Space(7f);

            // Passing GUIStyle.none as the horizontal bar hides it, so only a vertical scrollbar
            // appears when the height cap in ComputeDesiredHeight cuts off the content.
            _mainScroll = GUILayout.BeginScrollView(_mainScroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUI.skin.scrollView);

            // === 1. Master Grading Switch ===
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.BeginHorizontal();
            // The master Enabled flag flips on click, and the accent style marks it as on.
            if (GUILayout.Button(_state.Enabled ? T("Effect: ON", "Эффект: ВКЛ") : T("Effect: OFF", "Эффект: ВЫКЛ"),
                    _state.Enabled ? _btnSelectedStyle : _btnStyle, OptEqualBtn28))
            {
                _state.Enabled = !_state.Enabled;
                changed = true;
            }
            GUILayout.Space(4f);
            // Sits in the same row as the Effect button and uses the same size options, so both
            // buttons match.
            DrawHoldBeforeButton();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(7f);

            // === 2. HDR Tonemapper & Colour ===
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("HDR Tonemapper", "HDR Тонемаппер"), _sectionTitleStyle, OptH20);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(T("Reset All", "Сброс всех"), _smallBtnStyle, OptH20))
            {
                // The state performs the reset itself; the window only reports the change. Slider
                // text refreshes because the cache compares values.
                _state.ResetGrading();
                changed = true;
            }
            GUILayout.Space(3f);
            DrawAdvToggle(ref _advTonemapper, OptAdvSmallBtn);
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            // Each button reports true only when clicked, so the four results are OR-ed into
            // changed.
            changed |= DrawTonemapButton("ACES Filmic", TonemapperMode.ACESFilmic);
            GUILayout.Space(3f);
            changed |= DrawTonemapButton("AgX", TonemapperMode.AgXBase);
            GUILayout.EndHorizontal();

            GUILayout.Space(3f);
            GUILayout.BeginHorizontal();
            changed |= DrawTonemapButton("AgX Punchy", TonemapperMode.AgXPunchy);
            GUILayout.Space(3f);
            changed |= DrawTonemapButton("Vanilla", TonemapperMode.Vanilla);
            GUILayout.EndHorizontal();

            GUILayout.Space(5f);
            // Slot numbers are fixed per slider and must stay unique; slot 18 belongs to LUT
            // Intensity further down.
            changed |= DrawSlider(0, T("Exposure (EV)", "Экспозиция (EV)"),
                ref _state.Exposure, -2.5f, 2.5f, 0f, "+0.00;-0.00;0.00");

            // These sliders are laid out only while the section is expanded. Their values stay in
            // the state while hidden.
            if (_advTonemapper)
            {
                GUILayout.Space(4f);
                GUILayout.BeginVertical(_subCardStyle);
                changed |= DrawSlider(1, T("Temperature", "Температура"),
                    ref _state.Temperature, -1f, 1f, 0f, "+0.00;-0.00;0.00");
                changed |= DrawSlider(2, T("Tint", "Оттенок"),
                    ref _state.Tint, -1f, 1f, 0f, "+0.00;-0.00;0.00");
                changed |= DrawSlider(3, T("Contrast", "Контраст"),
                    ref _state.Contrast, 0.5f, 1.8f, 1f, "0.00");
                changed |= DrawSlider(4, T("Saturation", "Насыщенность"),
                    ref _state.Saturation, 0f, 2f, 1f, "0.00");
                changed |= DrawSlider(5, T("Gamma", "Гамма"),
                    ref _state.Gamma, 0.5f, 1.8f, 1f, "0.00");
                GUILayout.EndVertical();
            }
            GUILayout.EndVertical();

            GUILayout.Space(7f);

            // === 3. Smart Exposure & Lighting ===
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.Label(T("Smart Exposure", "Умная экспозиция"), _sectionTitleStyle, OptH18);

            // --- Auto Exposure ---
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            // Each feature toggle flips its state flag on click and shows the on state with the
            // accent style.
            if (GUILayout.Button(_state.AutoExposureEnabled
                    ? T("Auto Exposure: ON", "Автоэкспозиция: ВКЛ")
                    : T("Auto Exposure: OFF", "Автоэкспозиция: ВЫКЛ"),
                    _state.AutoExposureEnabled ? _btnSelectedStyle : _btnStyle, OptH24))
            {
                _state.AutoExposureEnabled = !_state.AutoExposureEnabled;
                changed = true;
            }
            GUILayout.Space(4f);
            DrawAdvToggle(ref _advAutoExp, OptAdvBtn);
            GUILayout.EndHorizontal();

            if (_advAutoExp)
            {
                GUILayout.Space(3f);
                GUILayout.BeginVertical(_subCardStyle);
                changed |= DrawSlider(6, T("Auto Bias (EV)", "Смещение авто"),
                    ref _state.AutoExposureBias, -1.5f, 1.5f, 0f, "+0.0;-0.0;0.0");
                changed |= DrawSlider(7, T("Speed Bright", "Скор. на свет"),
                    ref _state.AutoExposureSpeedBright, 0.3f, 8f, 3f, "0.0");
                changed |= DrawSlider(8, T("Speed Dark", "Скор. в тень"),
                    ref _state.AutoExposureSpeedDark, 0.2f, 6f, 1.2f, "0.0");
                // The two histogram sliders keep High at least 0.05 above Low. Raising Low to 0.85
                // while High is 0.85 pushes High to 0.90, and the Min keeps High at or below 1.
                if (DrawSlider(9, T("Hist Low %", "Нижн. отсечка"),
                    ref _state.AutoExposureLowPct, 0f, 0.85f, 0.15f, "P0"))
                {
                    if (_state.AutoExposureHighPct < _state.AutoExposureLowPct + 0.05f)
                        _state.AutoExposureHighPct = Mathf.Min(1f, _state.AutoExposureLowPct + 0.05f);
                    changed = true;
                }
                // Mirror rule for the upper bound: lowering High to 0.15 while Low is 0.15 pulls
                // Low down to 0.10, and the Max keeps it at 0 or above.
                if (DrawSlider(10, T("Hist High %", "Верхн. отсечка"),
                    ref _state.AutoExposureHighPct, 0.15f, 1f, 0.85f, "P0"))
                {
                    if (_state.AutoExposureLowPct > _state.AutoExposureHighPct - 0.05f)
                        _state.AutoExposureLowPct = Mathf.Max(0f, _state.AutoExposureHighPct - 0.05f);
                    changed = true;
                }
                changed |= DrawSlider(11, T("Min EV", "Мин. EV"),
                    ref _state.AutoExposureMinEv, -3f, 0f, -1.2f, "+0.0;-0.0;0.0");
                changed |= DrawSlider(12, T("Max EV", "Макс. EV"),
                    ref _state.AutoExposureMaxEv, 0f, 2f, 0.65f, "+0.0;-0.0;0.0");
                GUILayout.EndVertical();
            }

            // --- Local Exposure ---
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_state.LocalExposureEnabled
                    ? T("Local Exposure: ON", "Лок. экспозиция: ВКЛ")
                    : T("Local Exposure: OFF", "Лок. экспозиция: ВЫКЛ"),
                    _state.LocalExposureEnabled ? _btnSelectedStyle : _btnStyle, OptH24))
            {
                _state.LocalExposureEnabled = !_state.LocalExposureEnabled;
                changed = true;
            }
            GUILayout.Space(4f);
            DrawAdvToggle(ref _advLocalExp, OptAdvBtn);
            GUILayout.EndHorizontal();

            if (_advLocalExp)
            {
                GUILayout.Space(3f);
                GUILayout.BeginVertical(_subCardStyle);
                changed |= DrawSlider(13, T("Shadow Lift", "Подъём теней"),
                    ref _state.LocalShadowLift, 0f, 1f, 0.45f, "P0");
                changed |= DrawSlider(14, T("Highlight Comp.", "Сжатие светов"),
                    ref _state.LocalHighlightCompress, 0f, 1f, 0.40f, "P0");
                changed |= DrawSlider(15, T("Detail Clarity", "Чёткость деталей"),
                    ref _state.LocalDetail, 0.5f, 1.5f, 1f, "0.00");
                GUILayout.EndVertical();
            }

            // --- Indoor Darkening ---
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_state.IndoorDarkeningEnabled
                    ? T("Indoor Darkening: ON", "Затемнение комнат: ВКЛ")
                    : T("Indoor Darkening: OFF", "Затемнение комнат: ВЫКЛ"),
                    _state.IndoorDarkeningEnabled ? _btnSelectedStyle : _btnStyle, OptH24))
            {
                _state.IndoorDarkeningEnabled = !_state.IndoorDarkeningEnabled;
                changed = true;
            }
            if (_state.IndoorDarkeningEnabled)
            {
                // CurrentIndoorFactor picks the badge. 0.65 and up shows Indoors, 0.15 up to 0.65
                // shows Partial, and below 0.15 shows Outdoors; only Outdoors uses the muted
                // style.
                bool indoors = _state.CurrentIndoorFactor >= 0.15f;
                GUILayout.Label(
                    _state.CurrentIndoorFactor >= 0.65f ? T("Indoors", "Внутри")
                        : (indoors ? T("Partial", "Навес") : T("Outdoors", "Улица")),
                    indoors ? _statusOnStyle : _statusMutedStyle,
                    OptIndoorStatus);
            }
            GUILayout.Space(4f);
            DrawAdvToggle(ref _advIndoor, OptAdvBtn);
            GUILayout.EndHorizontal();

            if (_advIndoor)
            {
                GUILayout.Space(3f);
                GUILayout.BeginVertical(_subCardStyle);
                changed |= DrawSlider(16, T("Indoor Darken", "Затемнение (EV)"),
                    ref _state.IndoorDarkenEv, 0f, 2f, 0.75f, "0.00");
                changed |= DrawSlider(17, T("Torch Preserve", "Сохранение огней"),
                    ref _state.IndoorTorchPreserve, 0f, 1f, 0.75f, "P0");
                GUILayout.EndVertical();
            }

            // === 4. Neutral Shadows ===
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_state.ShadowTintEnabled
                    ? T("Neutral Shadows: ON", "Нейтр. тени: ВКЛ")
                    : T("Neutral Shadows: OFF", "Нейтр. тени: ВЫКЛ"),
                    _state.ShadowTintEnabled ? _btnSelectedStyle : _btnStyle, OptH24))
            {
                _state.ShadowTintEnabled = !_state.ShadowTintEnabled;
                changed = true;
            }
            GUILayout.Space(4f);
            DrawAdvToggle(ref _advShadowTint, OptAdvBtn);
            GUILayout.EndHorizontal();

            if (_advShadowTint)
            {
                GUILayout.Space(3f);
                GUILayout.BeginVertical(_subCardStyle);
                // Slots 19 and 20 follow 17 because slot 18 is used by the LUT Intensity slider.
                changed |= DrawSlider(19, T("Ambient Fix", "Фикс ambient"),
                    ref _state.AmbientNeutralizeStrength, 0f, 1f, 0.75f, "P0");
                changed |= DrawSlider(20, T("Shadow Tint", "Тинт в тенях"),
                    ref _state.ShadowTintStrength, 0f, 1f, 0.45f, "P0");
                GUILayout.EndVertical();
            }
            GUILayout.EndVertical();

            GUILayout.Space(7f);

            // === 5. LUT Selector & Intensity ===
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("3D LUT (.cube / .png)", "3D LUT (.cube / .png)"), _sectionTitleStyle, OptH20);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(T("Reload", "Обновить"), _smallBtnStyle, OptH20))
            {
                // Rescanning is left to the owner through the callback.
                _onReloadLuts?.Invoke();
            }
            GUILayout.Space(3f);
            if (GUILayout.Button(T("Folder", "Папка"), _smallBtnStyle, OptH20))
            {
                // The folder is created first so there is something to open. Any failure to start
                // the process is ignored and the window carries on.
                _loader.EnsureDirectory();
                try
                {
                    // The path is wrapped in quotes so folders with spaces arrive as one argument.
                    // The using block only releases the Process handle.
                    using (Process.Start("explorer.exe", "\"" + _loader.LutDirectory + "\"")) { }
                }
                catch
                {
                    // Opening Explorer is non-critical.
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            _lutScroll = GUILayout.BeginScrollView(_lutScroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUI.skin.scrollView, OptLutScroll);
            // Entries are read afresh on every event, so a reload shows up without the window
            // keeping its own copy.
            IReadOnlyList<LutEntry> entries = _loader.Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                LutEntry entry = entries[i];
                // Selection is matched by name, ignoring case. If no entry matches the stored
                // name, no button is highlighted.
                bool selected = string.Equals(
                    _state.SelectedLutName, entry.Name, StringComparison.OrdinalIgnoreCase);
                // An entry with Size 0 or less stands for no table and is shown with the localised
                // None text instead of its own label.
                if (GUILayout.Button(entry.Size > 0 ? entry.DisplayLabel : T("None (No LUT)", "Нет (без LUT)"),
                    selected ? _btnSelectedStyle : _btnStyle, OptH23))
                {
                    _state.SelectedLutName = entry.Name;
                    changed = true;
                }
            }
            GUILayout.EndScrollView();

            GUILayout.Space(4f);
            changed |= DrawSlider(18, T("LUT Intensity", "Сила LUT"),
                ref _state.LutIntensity, 0f, 1f, 1f, "P0");
            GUILayout.EndVertical();

            GUILayout.EndScrollView();

            // Raised once after all cards, so several edits in one event produce a single
            // callback.
            if (changed)
            {
                _onChanged?.Invoke();
            }

            // Called last so the title-bar buttons get their clicks before the drag area. The drag
            // area covers the top 32 pixels across the full width.
            GUI.DragWindow(new Rect(0f, 0f, _windowRect.width, 32f));
        }

        /// <summary>
        /// Flips the caller's flag through ref. The window height follows on the next
        /// EnsureWindowPosition, and nothing is reported because these flags are not part of the
        /// state.
        /// </summary>
        private void DrawAdvToggle(ref bool expanded, GUILayoutOption[] opts)
        {
            if (GUILayout.Button(expanded ? T("Adv ▴", "Доп ▴") : T("Adv ▾", "Доп ▾"),
                expanded ? _advBtnOpenStyle : _advBtnStyle, opts))
            {
                expanded = !expanded;
            }
        }

        /// <summary>
        /// A hand-built button that stays active while the left mouse button is held and mirrors
        /// that into BeforeHold. GUILayout.Button, by contrast, only reports on release.
        /// </summary>
        private void DrawHoldBeforeButton()
        {
            // A control id is requested on every event so IMGUI keeps giving this button the same
            // id across the layout, input and repaint passes.
            int controlId = GUIUtility.GetControlID(FocusType.Passive);
            _holdControlId = controlId;
            GUIContent content = IsRu ? HoldBeforeRu : HoldBeforeEn;
            // GetRect reserves layout space in every event type, so the rectangle is in place for
            // the input checks below.
            Rect rect = GUILayoutUtility.GetRect(content, _btnStyle, OptEqualBtn28);
            Event ev = Event.current;

            switch (ev.type)
            {
                case EventType.MouseDown:
                    // Capture only starts on a left click inside the button while no other control
                    // owns the mouse, so it never takes over a slider drag.
                    if (ev.button == 0 && GUIUtility.hotControl == 0 && rect.Contains(ev.mousePosition))
                    {
                        GUIUtility.hotControl = controlId;
                        _state.BeforeHold = true;
                        ev.Use();
                    }

                    break;

                case EventType.MouseDrag:
                    // Drags are used while the button is held, so other controls do not react to
                    // the moving mouse.
                    if (GUIUtility.hotControl == controlId)
                    {
                        ev.Use();
                    }

                    break;

                case EventType.MouseUp:
                    // Release clears capture and BeforeHold. Only the capturing button does this,
                    // so a mouse-up elsewhere is ignored.
                    if (GUIUtility.hotControl == controlId)
                    {
                        GUIUtility.hotControl = 0;
                        _state.BeforeHold = false;
                        ev.Use();
                    }

                    break;

                case EventType.Repaint:
                    // If the mouse-up never reached this control, for example when released
                    // outside the window, the polled button state ends the hold on the next
                    // repaint.
                    if (GUIUtility.hotControl == controlId && !Input.GetMouseButton(0))
                    {
                        GUIUtility.hotControl = 0;
                        _state.BeforeHold = false;
                    }

                    // The held state is written to BeforeHold on every repaint, so it always
                    // follows the capture even if an earlier path missed it.
                    bool held = GUIUtility.hotControl == controlId;
                    _state.BeforeHold = held;
                    GUIStyle style = held ? _btnSelectedStyle : _btnStyle;
                    // Draws with the accent style while held, passing hover and active so the
                    // style picks the matching backgrounds.
                    style.Draw(rect, content, rect.Contains(ev.mousePosition), held, false, false);
                    break;
            }
        }

        /// <summary>
        /// Highlights the button that matches the current tonemapper. It returns true whenever a
        /// click sets the mode, even if that mode was already chosen.
        /// </summary>
        private bool DrawTonemapButton(string label, TonemapperMode mode)
        {
            bool selected = _state.Tonemapper == mode;
            if (GUILayout.Button(label, selected ? _btnSelectedStyle : _btnStyle, OptEqualBtn24))
            {
                _state.Tonemapper = mode;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lays out one row of label, slider and value text, writes back through ref, and returns
        /// true only when the stored value changes. A right click on the row resets the value to
        /// defaultValue. fmt is a .NET numeric format, and slot selects the text cache entry.
        /// </summary>
        private bool DrawSlider(int slot, string label, ref float value,
            float min, float max, float defaultValue, string fmt)
        {
            GUILayout.BeginHorizontal(OptEmpty);
            GUILayout.Label(label, _labelStyle, OptSliderLabel);
            Rect labelRect = GUILayoutUtility.GetLastRect();
            Rect sliderRect = GUILayoutUtility.GetRect(SliderMeasureContent, _sliderStyle);
            // A right click on the slider track is consumed before GUI.HorizontalSlider runs, so
            // the slider does not also start a drag from it.
            Event ev = Event.current;
            bool resetRequested = false;
            if (ev.type == EventType.MouseDown && ev.button == 1 && sliderRect.Contains(ev.mousePosition))
            {
                ev.Use();
                resetRequested = true;
            }

            // Called even when resetting so the control keeps its id and layout for this event.
            // Its result is then ignored in favour of the default.
            float newValue = GUI.HorizontalSlider(sliderRect, value, min, max, _sliderStyle, _sliderThumbStyle);
            // Shows the default at once when resetting, so the text does not lag one event behind
            // the value.
            GUILayout.Label(
                FormatCached(slot, resetRequested ? defaultValue : newValue, fmt),
                _valueStyle,
                OptSliderValue);
            // The last rect is the value label, whose right edge closes the row rectangle below.
            Rect rowRect = GUILayoutUtility.GetLastRect();
            GUILayout.EndHorizontal();

            // Right-click only the row: label, slider, and value (skipped if slider already handled it).
            if (!resetRequested && ev.type == EventType.MouseDown && ev.button == 1)
            {
                // A second check catches right clicks on the label or the value text. The row
                // spans from the label's left edge to the value label's right edge, and vertically
                // over both label and slider, so clicks in the margins are left alone.
                float minY = Mathf.Min(labelRect.yMin, sliderRect.yMin);
                float maxY = Mathf.Max(labelRect.yMax, sliderRect.yMax);
                Rect controlRow = new Rect(
                    labelRect.xMin,
                    minY,
                    rowRect.xMax - labelRect.xMin,
                    maxY - minY);
                if (controlRow.Contains(ev.mousePosition))
                {
                    ev.Use();
                    resetRequested = true;
                }
            }

            if (resetRequested)
            {
                // A reset reports a change only if the value was not already at its default, so
                // right-clicking a slider at its default triggers no callback.
                if (!Mathf.Approximately(value, defaultValue))
                {
                    value = defaultValue;
                    return true;
                }

                return false;
            }

            // Mathf.Approximately stops rounding noise from the slider counting as an edit.
            if (!Mathf.Approximately(newValue, value))
            {
                value = newValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the text for a slider slot and formats again only when the value differs from
        /// the cached one. A slider resting at 0.45 formats once and then reuses the same string.
        /// Slots outside the array skip the cache.
        /// </summary>
        private string FormatCached(int slot, float val, string fmt)
        {
            if (slot < 0 || slot >= _sliderCache.Length)
            {
                return FormatValue(val, fmt);
            }

            ref CachedValueString cache = ref _sliderCache[slot];
            // The format string is not part of the key, so the cache relies on each slot always
            // using the same format.
            if (!cache.Valid || !Mathf.Approximately(cache.Value, val))
            {
                cache.Value = val;
                cache.Text = FormatValue(val, fmt);
                cache.Valid = true;
            }

            return cache.Text;
        }

        private static string FormatValue(float val, string fmt)
        {
            // Values within 0.0005 of zero are shown as exact zero. With a three-part format such
            // as "+0.00;-0.00;0.00", a value like -0.0003 then prints as "0.00" with no sign.
            float displayValue = Mathf.Abs(val) < 0.0005f ? 0f : val;
            // Invariant culture keeps a dot as the decimal separator whatever the system locale;
            // "P0" shows 0.15 as a whole percentage, 15.
            string text = displayValue.ToString(fmt, CultureInfo.InvariantCulture);
            // If a small negative value still formats as a signed zero, it is shown as plain zero.
            // For example, -0.004 with "0.00" rounds to a zero that can carry a minus sign.
            if (text == "-0.00") return "0.00";
            if (text == "-0.0") return "0.0";
            return text;
        }

        // -------------------------------------------------------------------
        // Style creation - called once on first OnGUI frame
        // -------------------------------------------------------------------

        private void EnsureStyles()
        {
            // Runs once per window; everything built here is kept until Dispose.
            if (_stylesReady) return;
            _stylesReady = true;

            // --- Textures ---
            // Each bordered texture has a fill colour and a one-pixel edge colour. Paired with the
            // one-pixel border below, the style stretches the centre and keeps the edge crisp.
            _texWindow = MakeBorderedTex(
                new Color32(17, 22, 31, 248),
                new Color32(58, 76, 102, 255));
            _texCard = MakeBorderedTex(
                new Color32(26, 34, 46, 255),
                new Color32(44, 58, 78, 255));
            _texSubCard = MakeBorderedTex(
                new Color32(20, 27, 37, 255),
                new Color32(40, 52, 70, 255));
            _texBtn = MakeBorderedTex(
                new Color32(34, 45, 60, 255),
                new Color32(52, 68, 90, 255));
            _texBtnHover = MakeBorderedTex(
                new Color32(44, 58, 77, 255),
                new Color32(72, 95, 125, 255));
            _texAccent = MakeBorderedTex(
                new Color32(44, 96, 144, 255),
                new Color32(82, 146, 202, 255));
            _texAccentHover = MakeBorderedTex(
                new Color32(54, 112, 166, 255),
                new Color32(98, 164, 220, 255));
            _texAdvActive = MakeBorderedTex(
                new Color32(39, 64, 92, 255),
                new Color32(72, 112, 152, 255));
            _texDivider = MakeSolidTex(new Color32(52, 68, 90, 180));
            _texSliderTrack = MakeSliderTrackTex();
            _texSliderThumb = MakeSliderThumbTex(
                new Color32(110, 174, 228, 255),
                new Color32(190, 224, 252, 255));
            _texSliderThumbActive = MakeSliderThumbTex(
                new Color32(146, 202, 248, 255),
                new Color32(235, 246, 255, 255));

            // --- Font ---
            _font = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 13);

            // Matches the one-pixel edge of the 3×3 textures, so only the centre pixel stretches
            // when a card or button is scaled.
            RectOffset thinBorder = new RectOffset(1, 1, 1, 1);

            // --- Window ---
            _winStyle = new GUIStyle(GUI.skin.window)
            {
                font = _font,
                border = thinBorder,
                padding = new RectOffset(11, 11, 10, 11)
            };
            // The same background is used in every window state, so the look does not change when
            // the window gains or loses focus.
            _winStyle.normal.background = _texWindow;
            _winStyle.onNormal.background = _texWindow;
            _winStyle.focused.background = _texWindow;
            _winStyle.onFocused.background = _texWindow;

            // --- Card (top-level groupings) ---
            _cardStyle = new GUIStyle(GUI.skin.box)
            {
                border = thinBorder,
                padding = new RectOffset(9, 9, 7, 7),
                margin = new RectOffset(0, 0, 0, 0)
            };
            _cardStyle.normal.background = _texCard;
            // Prevents Unity from drawing its default yellow/blue focus-highlight
            // overlay behind the GUILayout.Box card when any sibling button is focused.
            _cardStyle.focused.background = null;

            // --- Sub-Card (collapsable Advanced items) ---
            _subCardStyle = new GUIStyle(GUI.skin.box)
            {
                border = thinBorder,
                padding = new RectOffset(8, 8, 6, 6),
                margin = new RectOffset(0, 0, 0, 0)
            };
            _subCardStyle.normal.background = _texSubCard;
            _subCardStyle.focused.background = null;

            // --- Header ---
            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0)
            };
            _headerStyle.normal.textColor = new Color32(242, 247, 254, 255);

            // --- Version ---
            _versionStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 11,
                alignment = TextAnchor.MiddleLeft,
                margin = new RectOffset(0, 0, 1, 0),
                padding = new RectOffset(0, 0, 0, 0)
            };
            _versionStyle.normal.textColor = new Color32(130, 152, 178, 255);

            // --- Section title ---
            _sectionTitleStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0)
            };
            _sectionTitleStyle.normal.textColor = new Color32(188, 208, 232, 255);

            // --- Label ---
            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 12,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                margin = new RectOffset(0, 0, 1, 1),
                padding = new RectOffset(0, 0, 0, 0)
            };
            _labelStyle.normal.textColor = new Color32(226, 235, 245, 255);

            // --- Value ---
            _valueStyle = new GUIStyle(_labelStyle)
            {
                alignment = TextAnchor.MiddleRight
            };
            _valueStyle.normal.textColor = new Color32(166, 188, 212, 255);

            // --- Status ON ---
            _statusOnStyle = new GUIStyle(_labelStyle)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                margin = new RectOffset(0, 0, 0, 0)
            };
            _statusOnStyle.normal.textColor = new Color32(132, 204, 255, 255);

            // --- Status muted ---
            _statusMutedStyle = new GUIStyle(_labelStyle)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleCenter,
                margin = new RectOffset(0, 0, 0, 0)
            };
            _statusMutedStyle.normal.textColor = new Color32(132, 150, 172, 255);

            // --- Default button ---
            _btnStyle = new GUIStyle(GUI.skin.button)
            {
                font = _font,
                fontSize = 12,
                border = thinBorder,
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip,
                padding = new RectOffset(6, 6, 2, 2),
                margin = new RectOffset(0, 0, 0, 0)
            };
            // Normal and hover use the plain textures and pressed uses the accent texture, so a
            // click flashes the accent colour.
            _btnStyle.normal.background = _texBtn;
            _btnStyle.normal.textColor = new Color32(224, 234, 245, 255);
            _btnStyle.hover.background = _texBtnHover;
            _btnStyle.hover.textColor = Color.white;
            _btnStyle.active.background = _texAccent;
            _btnStyle.active.textColor = Color.white;
            // Null focused/on-state backgrounds to prevent Unity's default yellow
            // focus border appearing on every IMGUI control.
            _btnStyle.focused.background = null;
            _btnStyle.onNormal.background = null;
            _btnStyle.onHover.background = null;
            _btnStyle.onActive.background = null;
            _btnStyle.onFocused.background = null;

            // --- Selected / ON button ---
            _btnSelectedStyle = new GUIStyle(_btnStyle);
            // A copy of the default button with the accent texture at rest, used for whatever is
            // on or selected. The pressed state is inherited from the default style.
            _btnSelectedStyle.normal.background = _texAccent;
            _btnSelectedStyle.normal.textColor = Color.white;
            _btnSelectedStyle.hover.background = _texAccentHover;
            _btnSelectedStyle.hover.textColor = Color.white;

            // --- Advanced toggle button (closed) ---
            _advBtnStyle = new GUIStyle(_btnStyle)
            {
                fontSize = 11,
                padding = new RectOffset(4, 4, 2, 2)
            };
            _advBtnStyle.normal.textColor = new Color32(178, 198, 220, 255);

            // --- Advanced toggle button (open) ---
            _advBtnOpenStyle = new GUIStyle(_advBtnStyle);
            // Open Adv buttons get a darker accent at rest and the full accent on hover.
            _advBtnOpenStyle.normal.background = _texAdvActive;
            _advBtnOpenStyle.normal.textColor = new Color32(225, 240, 255, 255);
            _advBtnOpenStyle.hover.background = _texAccent;

            // --- Small button (title row) ---
            _smallBtnStyle = new GUIStyle(_btnStyle)
            {
                fontSize = 11,
                padding = new RectOffset(6, 6, 2, 2)
            };

            // --- Divider ---
            _dividerStyle = new GUIStyle
            {
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0)
            };
            _dividerStyle.normal.background = _texDivider;

            // --- Slider ---
            _sliderStyle = new GUIStyle(GUI.skin.horizontalSlider)
            {
                fixedHeight = 14f,
                margin = new RectOffset(4, 4, 3, 3),
                padding = new RectOffset(0, 0, 0, 0),
                border = new RectOffset(1, 1, 0, 0),
                overflow = new RectOffset(0, 0, 0, 0)
            };
            // The track texture's height matches fixedHeight 14, so the groove rows land in the
            // middle of the slider. The one-pixel left and right borders keep the ends from
            // stretching.
            _sliderStyle.normal.background = _texSliderTrack;
            _sliderStyle.focused.background = null;

            // --- Slider Thumb ---
            _sliderThumbStyle = new GUIStyle(GUI.skin.horizontalSliderThumb)
            {
                fixedWidth = 12f,
                fixedHeight = 14f,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0),
                border = new RectOffset(0, 0, 0, 0),
                overflow = new RectOffset(0, 0, 0, 0)
            };
            // Hover and drag use the brighter thumb texture. fixedWidth and fixedHeight match the
            // 12×14 thumb texture, so it is drawn at its own size.
            _sliderThumbStyle.normal.background = _texSliderThumb;
            _sliderThumbStyle.hover.background = _texSliderThumbActive;
            _sliderThumbStyle.active.background = _texSliderThumbActive;
            _sliderThumbStyle.focused.background = null;
        }

        // -------------------------------------------------------------------
        // Texture factories
        // -------------------------------------------------------------------

        /// <summary>Solid single-pixel texture.</summary>
        private static Texture2D MakeSolidTex(Color32 color)
        {
            // HideAndDontSave keeps the texture out of scene saving and unloading, so it must be
            // destroyed by hand.
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        /// <summary>3×3 texture: 1px border + fill centre. Used for cards and buttons.</summary>
        private static Texture2D MakeBorderedTex(Color32 fill, Color32 border)
        {
            // Point filtering stops the border colour blending into the fill when the 3×3 texture
            // is stretched.
            var tex = new Texture2D(3, 3, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < 3; y++)
            {
                for (int x = 0; x < 3; x++)
                {
                    // Only the centre pixel (1,1) gets the fill; the eight pixels around it form
                    // the border.
                    bool interior = (x == 1 && y == 1);
                    tex.SetPixel(x, y, interior ? fill : border);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>4×14 texture for horizontal slider track with a centred groove.</summary>
        private static Texture2D MakeSliderTrackTex()
        {
            const int W = 4;
            const int H = 14;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;

            Color32 transparent = new Color32(0, 0, 0, 0);
            Color32 tick = new Color32(52, 68, 90, 255);
            Color32 mid = new Color32(15, 20, 28, 255);

            for (int y = 0; y < H; y++)
            {
                Color32 col;
                // Rows 5 and 8 are the lighter edges and rows 6 and 7 the dark groove, which
                // leaves a four-pixel line centred in the 14-pixel height. All other rows are
                // transparent, so only the groove shows.
                if (y == 5 || y == 8)
                    col = tick;
                else if (y == 6 || y == 7)
                    col = mid;
                else
                    col = transparent;

                for (int x = 0; x < W; x++)
                    tex.SetPixel(x, y, col);
            }

            tex.Apply();
            return tex;
        }

        /// <summary>12×14 elliptical slider thumb.</summary>
        private static Texture2D MakeSliderThumbTex(Color32 fill, Color32 rim)
        {
            const int W = 12;
            const int H = 14;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            // Bilinear filtering softens the ellipse edge when the thumb is drawn at another size.
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;

            Color32 transparent = new Color32(0, 0, 0, 0);
            // The ellipse centre is (5.5, 6.5) on the 12×14 grid. Radii of 4.8 and 5.4 leave
            // transparent pixels around the edge.
            float cx = (W - 1) / 2f;
            float cy = (H - 1) / 2f;
            float rx = 4.8f;
            float ry = 5.4f;

            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    float dx = (x - cx) / rx;
                    float dy = (y - cy) / ry;
                    float dist2 = dx * dx + dy * dy;

                    // The normalised squared distance picks the colour: above 1 is outside, 0.65
                    // to 1 is the rim band, and below 0.65 is the fill. Pixel (5,6) gives about
                    // 0.011 + 0.009 = 0.02, which is fill. Pixel (0,6) gives (5.5/4.8)² ≈ 1.31,
                    // which is transparent.
                    if (dist2 > 1.0f)
                    {
                        tex.SetPixel(x, y, transparent);
                    }
                    else if (dist2 > 0.65f)
                    {
                        tex.SetPixel(x, y, rim);
                    }
                    else
                    {
                        tex.SetPixel(x, y, fill);
                    }
                }
            }

            tex.Apply();
            return tex;
        }

        // -------------------------------------------------------------------
        // Cleanup
        // -------------------------------------------------------------------

        public void Dispose()
        {
            // The blocker is released first. Each texture and the font are destroyed only if
            // EnsureStyles created them, so a window that was never drawn only disposes the
            // blocker.
            _inputBlocker.Dispose();
            if (_texWindow != null) UnityEngine.Object.Destroy(_texWindow);
            if (_texCard != null) UnityEngine.Object.Destroy(_texCard);
            if (_texSubCard != null) UnityEngine.Object.Destroy(_texSubCard);
            if (_texBtn != null) UnityEngine.Object.Destroy(_texBtn);
            if (_texBtnHover != null) UnityEngine.Object.Destroy(_texBtnHover);
            if (_texAccent != null) UnityEngine.Object.Destroy(_texAccent);
            if (_texAccentHover != null) UnityEngine.Object.Destroy(_texAccentHover);
            if (_texAdvActive != null) UnityEngine.Object.Destroy(_texAdvActive);
            if (_texDivider != null) UnityEngine.Object.Destroy(_texDivider);
            if (_texSliderTrack != null) UnityEngine.Object.Destroy(_texSliderTrack);
            if (_texSliderThumb != null) UnityEngine.Object.Destroy(_texSliderThumb);
            if (_texSliderThumbActive != null) UnityEngine.Object.Destroy(_texSliderThumbActive);
            // The dynamic font was created from OS fonts in EnsureStyles and belongs to this
            // window, so it is destroyed along with the textures.
            if (_font != null) UnityEngine.Object.Destroy(_font);
        }
    }
}
