/*
 * Holds one mutable set of colour-grading, exposure and interface settings as public fields with
 * starting values, and ResetGrading writes the grading and exposure tuning values back to those
 * same numbers. Callers read and write the fields directly, so no validation or clamping happens
 * here.
 */
namespace TSCustomLut
{
    internal sealed class LutState
    {
        public bool Enabled = true;
        public TonemapperMode Tonemapper = TonemapperMode.ACESFilmic;
        public string SelectedLutName = "None";
        public float LutIntensity = 1f;
        public float Contrast = 1f;
        public float Saturation = 1f;
        public float Gamma = 1f;
        public float Exposure;
        public float Temperature;
        public float Tint;

        /// <summary>
        /// The defaults keep the low percentage (0.15) below the high one (0.85) and the minimum EV
        /// (-1.2) below the maximum (0.65); nothing here keeps that order after edits.
        /// </summary>
        public bool AutoExposureEnabled = true;
        public float AutoExposureSpeedBright = 3f;
        public float AutoExposureSpeedDark = 1.2f;
        public float AutoExposureLowPct = 0.15f;
        public float AutoExposureHighPct = 0.85f;
        public float AutoExposureMinEv = -1.2f;
        public float AutoExposureMaxEv = 0.65f;
        public float AutoExposureBias;

        public bool LocalExposureEnabled = true;
        public float LocalShadowLift = 0.45f;
        public float LocalHighlightCompress = 0.4f;
        public float LocalDetail = 1f;

        public bool IndoorDarkeningEnabled = true;
        public float IndoorDarkenEv = 0.75f;
        public float IndoorTorchPreserve = 0.75f;
        public float CurrentIndoorFactor;
        public bool ShadowTintEnabled = true;
        public float AmbientNeutralizeStrength = 0.75f;
        public float ShadowTintStrength = 0.45f;
        public string Language = "EN";
        public float WindowX = -1f;
        public float WindowY = -1f;
        public bool BeforeHold;

        /// <summary>
        /// Restores only the numeric tuning values; the on/off switches, tonemapper, selected LUT
        /// name, language, window position, CurrentIndoorFactor and BeforeHold keep their current
        /// values. These numbers repeat the field initializers, so a changed default must be edited
        /// in both places.
        /// </summary>
        public void ResetGrading()
        {
            Exposure = 0f;
            Temperature = 0f;
            Tint = 0f;
            Contrast = 1f;
            Saturation = 1f;
            Gamma = 1f;
            LutIntensity = 1f;
            AutoExposureSpeedBright = 3f;
            AutoExposureSpeedDark = 1.2f;
            AutoExposureLowPct = 0.15f;
            AutoExposureHighPct = 0.85f;
            AutoExposureBias = 0f;
            AutoExposureMinEv = -1.2f;
            AutoExposureMaxEv = 0.65f;
            LocalShadowLift = 0.45f;
            LocalHighlightCompress = 0.4f;
            LocalDetail = 1f;
            IndoorDarkenEv = 0.75f;
            IndoorTorchPreserve = 0.75f;
            AmbientNeutralizeStrength = 0.75f;
            ShadowTintStrength = 0.45f;
        }
    }
}
