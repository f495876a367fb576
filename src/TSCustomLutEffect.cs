/*
 * Registers a post-processing v2 effect that runs after the stack and hands its pass to the
 * plugin's active LutRenderer. IsEnabledAndSupported keeps the effect off in the Scene view and
 * whenever no renderer is ready. Render checks again and, if the renderer has gone, copies source
 * to destination unchanged so the destination is still written.
 */
using System;
using UnityEngine.Rendering.PostProcessing;

namespace TSCustomLut
{
    /// <summary>
    /// Post-processing v2 effect that runs the final grading pass after the stack.
    /// </summary>
    [Serializable]
    [PostProcess(typeof(TSCustomLutEffectRenderer), PostProcessEvent.AfterStack, "TSCustomLut/ColorGrading", false)]
    public sealed class TSCustomLutEffect : PostProcessEffectSettings
    {
        public override bool IsEnabledAndSupported(PostProcessRenderContext context)
        {
            LutRenderer renderer = LutRenderer.ActiveInstance;
            return enabled.value && renderer != null && renderer.IsReadyForPPv2 && !context.isSceneView;
        }
    }

    public sealed class TSCustomLutEffectRenderer : PostProcessEffectRenderer<TSCustomLutEffect>
    {
        public override void Render(PostProcessRenderContext context)
        {
            LutRenderer renderer = LutRenderer.ActiveInstance;
            if (renderer == null || !renderer.IsReadyForPPv2)
            {
                context.command.Blit(context.source, context.destination);
                return;
            }

            // Tells the renderer whether this camera is the board camera it was synced with; other
            // cameras can also run the effect.
            bool isTargetCamera = context.camera == renderer.TargetCamera;

            bool emitFxaaLuma = renderer.ShouldWriteFxaaLumaInAlpha(context);
            renderer.RenderIntoCommandBuffer(
                context.command,
                context.source,
                context.destination,
                context.width,
                context.height,
                isTargetCamera,
                emitFxaaLuma);
        }
    }
}
