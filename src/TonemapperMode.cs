/*
 * Tone-curve choices; Vanilla is zero, so it is the default value.
 */
namespace TSCustomLut
{
    internal enum TonemapperMode
    {
        Vanilla = 0,
        AgXBase = 1,
        AgXPunchy = 2,
        ACESFilmic = 3
    }
}
