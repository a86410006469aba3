/*
 * Implements a full-screen blur as a Post Processing Stack v2 effect that runs after the stack.
 * Blur holds the tunable settings and BlurRenderer reads them each frame. Render first downsamples
 * the source into a smaller temporary texture with shader pass 0. It then runs pass 1 and pass 2
 * once per iteration, ping-ponging between temporary textures, and finally copies the result to
 * the destination.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

[Serializable]
[PostProcess(typeof(BlurRenderer), PostProcessEvent.AfterStack, "Custom/Blur", true)]
public sealed class Blur : PostProcessEffectSettings
{
    [Range(0, 2)]
    public IntParameter downsample = new IntParameter { value = 1 };

    [Range(0.0f, 10.0f)]
    public FloatParameter blurSize = new FloatParameter { value = 3.0f };

    [Range(0, 4)]
    public IntParameter blurIterations = new IntParameter { value = 2 };
}

/// <summary>
/// Init must run before Render: it caches the "Hidden/Blur" shader and the id of its _Parameter
/// property, which every pass reads as its sample spread.
/// </summary>
public sealed class BlurRenderer : PostProcessEffectRenderer<Blur>
{
    Shader shader;
    int parameterID;
    public override void Init()
    {
        base.Init();
        shader = Shader.Find("Hidden/Blur");
        parameterID = Shader.PropertyToID("_Parameter");
    }

    public override void Render(PostProcessRenderContext context)
    {
        int iterations = settings.blurIterations.value;

        // With zero iterations the frame is copied unchanged, so downsample alone never softens
        // the image.
        if (iterations == 0)
        {
            context.command.Blit(context.source, context.destination);
            return;
        }

        var cmd = context.command;

        var sheet = context.propertySheets.Get(shader);

        // The step is the reciprocal of the downsample factor. With downsample 1 it is 0.5, so the
        // default blurSize of 3 gives an initial _Parameter of 1.5.
        float stepSize = 1f / (1f * (1 << settings.downsample.value));
        float blurSize = settings.blurSize.value;
        sheet.properties.SetFloat(parameterID, blurSize * stepSize);

        // Each downsample level halves the texture size; for example, downsample 1 turns a
        // 1920-wide frame into a 960-wide buffer.
        int rtW = context.width >> settings.downsample.value;
        int rtH = context.height >> settings.downsample.value;

        var rt = RenderTexture.GetTemporary(rtW, rtH, 0, context.sourceFormat);
        rt.filterMode = FilterMode.Bilinear;

        RuntimeUtilities.BlitFullscreenTriangle(cmd, context.source, rt, sheet, 0);

        for (int i = 0; i < iterations; i++)
        {
            float offset = i * 1f;
            // The spread grows with each iteration. With blurSize 3 and step 0.5, iteration 0 uses
            // 1.5 and iteration 1 uses 4.5.
            sheet.properties.SetFloat(parameterID, blurSize * (stepSize + offset));

            var tempRT = RenderTexture.GetTemporary(rtW, rtH, 0, context.sourceFormat);
            tempRT.filterMode = FilterMode.Bilinear;

            RuntimeUtilities.BlitFullscreenTriangle(cmd, rt, tempRT, sheet, 1);
            // Each source texture is released as soon as it has been read, so only one
            // intermediate texture is alive between passes, plus the one being written.
            RenderTexture.ReleaseTemporary(rt);
            rt = tempRT;

            tempRT = RenderTexture.GetTemporary(rtW, rtH, 0, context.sourceFormat);
            tempRT.filterMode = FilterMode.Bilinear;

            RuntimeUtilities.BlitFullscreenTriangle(cmd, rt, tempRT, sheet, 2);
            RenderTexture.ReleaseTemporary(rt);
            rt = tempRT;
        }

        context.command.Blit(rt, context.destination);
        // The last temporary texture is released only after the blit to the destination has been
        // queued.
        RenderTexture.ReleaseTemporary(rt);
    }
}
