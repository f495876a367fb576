/*
 * Keeps a desaturated copy of the scene's ambient, fog and reflection settings in RenderSettings
 * only while the effect runs. AmbientRestoreHook is a MonoBehaviour that calls a stored callback
 * from its early Update each frame. AmbientNeutralizer saves each RenderSettings value it changes
 * together with the value it wrote. Apply always calls Restore first, so each frame starts from
 * the scene's own values and then rewrites them. Restore puts a saved value back only if the
 * setting still holds what Apply wrote; otherwise it leaves the current value alone.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace TSCustomLut;

// ---------------------------------------------------------------------------
// AmbientRestoreHook
// Runs at DefaultExecutionOrder(-2000) so its Update() executes early each
// frame and invokes the callback supplied through Init().
// ---------------------------------------------------------------------------
[DefaultExecutionOrder(-2000)]
internal sealed class AmbientRestoreHook : MonoBehaviour
{
    /// <summary>
    /// This stays null until Init runs, and Init replaces any earlier callback, so the hook holds
    /// only one callback at a time.
    /// </summary>
    private Action _onBeforeFrame;

    public void Init(Action onBeforeFrame)
    {
        _onBeforeFrame = onBeforeFrame;
    }

    private void Update()
    {
        // The null-conditional makes Update do nothing when Init has not been called or was given
        // null.
        _onBeforeFrame?.Invoke();
    }
}

// ---------------------------------------------------------------------------
// AmbientNeutralizer
// Temporarily neutralizes cool tints in the ambient, fog and reflection
// settings so that the LUT's colors arrive at the pixel unmixed.
//
// Usage:
//   1. Apply() while the LUT effect is active.
//   2. Restore() to put the original values back.
// ---------------------------------------------------------------------------
internal sealed class AmbientNeutralizer
{
    /// <summary>
    /// This serves both as the per-channel equality margin in NearColor and as the level below
    /// which an amount, mix or brightness counts as zero.
    /// </summary>
    private const float ColorTolerance = 0.001f;
    private const float FloatTolerance = 0.001f;

    // -- Modification flags --------------------------------------------------
    /// <summary>
    /// Each flag is set only when Apply changed its setting by more than the tolerance, and Restore
    /// always clears it; the matching _orig and _applied fields are meaningful only while it is
    /// true.
    /// </summary>
    private bool _modifiedSky;
    private bool _modifiedEquator;
    private bool _modifiedGround;
    private bool _modifiedFog;
    private bool _modifiedRefl;

    // -- Original (pre-modification) saved values ----------------------------
    private Color _origSky;
    /// <summary>
    /// Restore compares each _applied value with the live setting to find out whether something
    /// else changed it in the meantime.
    /// </summary>
    private Color _appliedSky;
    private Color _origEquator;
    private Color _appliedEquator;
    private Color _origGround;
    private Color _appliedGround;
    private Color _origFog;
    private Color _appliedFog;
    private float _origRefl;
    private float _appliedRefl;

    // -----------------------------------------------------------------------
    // Apply neutralization while the LUT effect is active.
    // ambientStrength : 0 = no change, 1 = fully desaturate ambient elements.
    // indoorFactor    : 0 = fully outdoor, 1 = fully indoor.
    //                   Raises the ambient weight slightly and scales the
    //                   reduction of reflection intensity.
    //
    // This method neutralizes only cool (bluish/cyan) ambient contamination;
    // warm or neutral colors are passed through unchanged.
    // -----------------------------------------------------------------------
    public void Apply(bool active, float ambientStrength, float indoorFactor)
    {
        // A negative strength clamps to 0, so it takes the early-return path and only restores.
        float effectiveAmbientStrength = Mathf.Clamp01(ambientStrength);
        if (!active || effectiveAmbientStrength <= ColorTolerance)
        {
            Restore();
            return;
        }

        // Restore any previous-frame state before computing new values.
        // This ensures we always read the authoritative ambient colors.
        Restore();

        float inFactor = Mathf.Clamp01(indoorFactor);

        // --- Ambient color channels ----------------------------------------
        // neutralizeAmount scales the neutralization strength from 85% of the
        // ambient strength (fully outdoor) to 100% (fully indoor).
        float neutralizeAmount = Mathf.Clamp01(effectiveAmbientStrength * (0.85f + 0.15f * inFactor));

        // Cache the ambient mode so it is read only once.
        AmbientMode mode = RenderSettings.ambientMode;

        // Sky color is used by both the Flat and Trilight modes.
        if (mode == AmbientMode.Flat || mode == AmbientMode.Trilight)
        {
            Color sky = RenderSettings.ambientSkyColor;
            Color newSky = NeutralizeCoolColor(sky, neutralizeAmount);
            // Warm or neutral colours come back unchanged, so their flag stays false and Restore
            // never touches them.
            if (!NearColor(sky, newSky))
            {
                // This is read after Restore, so it holds the unmodified scene value rather than
                // last frame's output.
                _origSky = sky;
                RenderSettings.ambientSkyColor = newSky;
                _appliedSky = newSky;
                _modifiedSky = true;
            }

            // Equator and ground only exist in Trilight
            if (mode == AmbientMode.Trilight)
            {
                Color eq = RenderSettings.ambientEquatorColor;
                Color newEq = NeutralizeCoolColor(eq, neutralizeAmount);
                if (!NearColor(eq, newEq))
                {
                    _origEquator = eq;
                    RenderSettings.ambientEquatorColor = newEq;
                    _appliedEquator = newEq;
                    _modifiedEquator = true;
                }

                Color gnd = RenderSettings.ambientGroundColor;
                Color newGnd = NeutralizeCoolColor(gnd, neutralizeAmount);
                if (!NearColor(gnd, newGnd))
                {
                    _origGround = gnd;
                    RenderSettings.ambientGroundColor = newGnd;
                    _appliedGround = newGnd;
                    _modifiedGround = true;
                }
            }
        }

        // --- Fog color -------------------------------------------------------
        if (RenderSettings.fog)
        {
            Color fog = RenderSettings.fogColor;
            // Fog gets a lighter touch (fogStrength = ambientStrength * 0.45).
            Color newFog = NeutralizeCoolColor(fog, effectiveAmbientStrength * 0.45f);
            if (!NearColor(fog, newFog))
            {
                _origFog = fog;
                RenderSettings.fogColor = newFog;
                _appliedFog = newFog;
                _modifiedFog = true;
            }
        }

        // --- Reflection intensity (indoor scenes) ----------------------------
        // Only applied when the indoor factor is above a small threshold.
        // Reducing reflectionIntensity on top of desaturation removes the
        // remaining saturated reflection cues. The reduction scales with the
        // indoor factor, up to 55% when fully indoor at full strength.
        if (inFactor > 0.02f)
        {
            float reflIntensity = RenderSettings.reflectionIntensity;
            // For example, inFactor 0.5 and strength 0.8 give a factor of 1 - 0.22 = 0.78, so an
            // intensity of 1.0 becomes 0.78. An intensity of 0 stays 0 and is never recorded.
            float newReflIntensity = reflIntensity * (1f - 0.55f * inFactor * effectiveAmbientStrength);
            if (Mathf.Abs(reflIntensity - newReflIntensity) > FloatTolerance)
            {
                _origRefl = reflIntensity;
                RenderSettings.reflectionIntensity = newReflIntensity;
                _appliedRefl = newReflIntensity;
                _modifiedRefl = true;
            }
        }
    }

    // -----------------------------------------------------------------------
    // Restore all neutralized properties to their pre-modification values.
    // A value is only put back if it still holds what Apply() wrote, so
    // changes made by others in the meantime are kept.
    // Always safe to call regardless of whether Apply() was called this frame.
    // -----------------------------------------------------------------------
    public void Restore()
    {
        if (_modifiedSky)
        {
            // If another writer changed the colour since Apply, this check keeps their value.
            if (NearColor(RenderSettings.ambientSkyColor, _appliedSky))
                RenderSettings.ambientSkyColor = _origSky;

            // The flag is cleared even when nothing is written back, so a repeated Restore never
            // overwrites a later value.
            _modifiedSky = false;
        }

        if (_modifiedEquator)
        {
            if (NearColor(RenderSettings.ambientEquatorColor, _appliedEquator))
                RenderSettings.ambientEquatorColor = _origEquator;

            _modifiedEquator = false;
        }

        if (_modifiedGround)
        {
            if (NearColor(RenderSettings.ambientGroundColor, _appliedGround))
                RenderSettings.ambientGroundColor = _origGround;

            _modifiedGround = false;
        }

        if (_modifiedFog)
        {
            if (NearColor(RenderSettings.fogColor, _appliedFog))
                RenderSettings.fogColor = _origFog;

            _modifiedFog = false;
        }

        if (_modifiedRefl)
        {
            if (Mathf.Abs(RenderSettings.reflectionIntensity - _appliedRefl) <= FloatTolerance)
                RenderSettings.reflectionIntensity = _origRefl;

            _modifiedRefl = false;
        }
    }

    // -----------------------------------------------------------------------
    // NeutralizeCoolColor
    // Mixes the color toward its luminance to remove sky-blue/cyan/teal style
    // contamination while preserving warm colors and dark values.
    // -----------------------------------------------------------------------
    private static Color NeutralizeCoolColor(Color c, float amount)
    {
        if (amount <= ColorTolerance) return c;

        // Negative channels are clamped to 0 for both the coolness test and the conversion; alpha
        // is always taken unchanged from c.
        float r = Mathf.Max(0f, c.r);
        float g = Mathf.Max(0f, c.g);
        float b = Mathf.Max(0f, c.b);
        float max = Mathf.Max(r, Mathf.Max(g, b));
        // Near-black colours are returned as they are.
        if (max <= ColorTolerance) return c;

        float coolBlue = Mathf.Max(0f, b - r);
        // The cap at 1.25 * (b - r) is 0 whenever blue does not exceed red, so only blue-leaning
        // colours go on. For example, (0.2, 0.4, 0.6) gives 0.14 + 0.39 - 0.2 = 0.33 against a cap
        // of 0.5, so 0.33. A warm colour such as (0.6, 0.4, 0.2) gives a negative value and is
        // returned unchanged.
        float coolGreenBlue = Mathf.Min((g * 0.35f) + (b * 0.65f) - r, coolBlue * 1.25f);
        if (coolGreenBlue <= 0f) return c;

        // The 0.05 floor keeps very dark colours from producing a large coolness. Continuing the
        // example, 0.33 / 0.6 = 0.55.
        float coolness = coolGreenBlue / Mathf.Max(max, 0.05f);
        // Coolness below 0.05 gives a mask of 0 and above 0.35 gives 1, with a smooth ramp in
        // between; 0.55 gives 1, so mix equals amount.
        float coolMask = SmoothStep01(0.05f, 0.35f, coolness);
        float mix = Mathf.Clamp01(amount * coolMask);
        if (mix <= ColorTolerance) return c;

        // Luminance is built from linear values with Rec. 709 weights, and the blend happens in
        // linear space before converting back. At mix 1 all three channels equal the luminance,
        // giving grey.
        float linearR = SrgbToLinear(r);
        float linearG = SrgbToLinear(g);
        float linearB = SrgbToLinear(b);
        float luminance = Mathf.Max(
            0f,
            (linearR * 0.2126f) + (linearG * 0.7152f) + (linearB * 0.0722f));

        return new Color(
            LinearToSrgb(Mathf.Lerp(linearR, luminance, mix)),
            LinearToSrgb(Mathf.Lerp(linearG, luminance, mix)),
            LinearToSrgb(Mathf.Lerp(linearB, luminance, mix)),
            c.a);
    }

    private static float SrgbToLinear(float c)
    {
        return c <= 0.04045f
            ? c / 12.92f
            : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
    }

    private static float LinearToSrgb(float v)
    {
        // Values at or below zero map to 0, which keeps a non-positive value out of Pow.
        if (v <= 0f) return 0f;
        return v <= 0.0031308f
            ? v * 12.92f
            : 1.055f * Mathf.Pow(v, 1f / 2.4f) - 0.055f;
    }

    private static float SmoothStep01(float edge0, float edge1, float x)
    {
        // edge1 must differ from edge0, otherwise this divides by zero. For example, x = 0.2 with
        // edges 0.05 and 0.35 gives t = 0.5, and the Hermite curve returns 0.25 * 2 = 0.5.
        float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
        return t * t * (3f - 2f * t);
    }

    // -----------------------------------------------------------------------
    // NearColor – epsilon equality helper
    // -----------------------------------------------------------------------
    private static bool NearColor(Color a, Color b)
    {
        // Check RGBA; alpha should never differ but guard anyway.
        return Mathf.Abs(a.r - b.r) <= ColorTolerance &&
               Mathf.Abs(a.g - b.g) <= ColorTolerance &&
               Mathf.Abs(a.b - b.b) <= ColorTolerance &&
               Mathf.Abs(a.a - b.a) <= ColorTolerance;
    }
}
