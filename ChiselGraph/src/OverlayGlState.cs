/*
 * Snapshots the OpenGL state an overlay pass touches, switches that state to the overlay's
 * settings in Configure, and writes the snapshot back in Dispose. Field initializers read most of
 * the state before the constructor body runs. The constructor then adds each draw buffer's color
 * write mask and the 2D texture bound to unit 0. Construct it before calling Configure so the
 * snapshot holds the state from before the overlay's changes, and note that every call needs a
 * current GL context.
 */
using OpenTK.Graphics.OpenGL;
using System;

namespace ChiselGraph;

/// <summary>Captures the OpenGL state the overlay changes and restores it when disposed.</summary>
public sealed class OverlayGlState : IDisposable
{
    private readonly int texture0;
    private readonly bool[][] colorMasks;

    /// <summary>
    /// Blend is read and later restored for draw buffer 0 only, matching the indexed enable in
    /// Configure.
    /// </summary>
    private readonly bool blend = GL.IsEnabled(IndexedEnableCap.Blend, 0), cull = GL.IsEnabled(EnableCap.CullFace);
    private readonly bool depth = GL.IsEnabled(EnableCap.DepthTest);
    private readonly bool depthMask = GL.GetBoolean(GetPName.DepthWritemask);
    private readonly int depthFunc = GL.GetInteger(GetPName.DepthFunc);
    private readonly bool offset = GL.IsEnabled(EnableCap.PolygonOffsetFill);
    private readonly float offsetFactor = GL.GetFloat(GetPName.PolygonOffsetFactor);
    private readonly float offsetUnits = GL.GetFloat(GetPName.PolygonOffsetUnits);
    private readonly int cullMode = GL.GetInteger(GetPName.CullFaceMode);
    private readonly int frontFace = GL.GetInteger(GetPName.FrontFace);
    private readonly int srcRgb = GL.GetInteger(GetPName.BlendSrcRgb), dstRgb = GL.GetInteger(GetPName.BlendDstRgb);
    private readonly int srcAlpha = GL.GetInteger(GetPName.BlendSrcAlpha), dstAlpha = GL.GetInteger(GetPName.BlendDstAlpha);
    private readonly int eqRgb = GL.GetInteger(GetPName.BlendEquationRgb);
    private readonly int eqAlpha = GL.GetInteger(GetPName.BlendEquationAlpha);
    private readonly int activeTexture = GL.GetInteger(GetPName.ActiveTexture);

    public OverlayGlState()
    {
        // One mask per possible draw buffer, each holding the red, green, blue and alpha write
        // flags.
        colorMasks = new bool[GL.GetInteger(GetPName.MaxDrawBuffers)][];
        for (int i = 0; i < colorMasks.Length; i++) { colorMasks[i] = new bool[4]; GL.GetBoolean(GetIndexedPName.ColorWritemask, i, colorMasks[i]); }
        // This switches the active unit to 0 in order to read its binding; the previously active
        // unit was already captured in activeTexture by its field initializer, and Dispose
        // reselects it.
        GL.ActiveTexture(TextureUnit.Texture0); texture0 = GL.GetInteger(GetPName.TextureBinding2D);
    }

    public void Configure()
    {
        // Depth testing stays on with Lequal but depth writes are off, so nearer geometry hides
        // the overlay while the overlay never changes the depth buffer.
        GL.Enable(IndexedEnableCap.Blend, 0); GL.Disable(EnableCap.CullFace); GL.Enable(EnableCap.DepthTest);
        GL.CullFace(TriangleFace.Back); GL.FrontFace(FrontFaceDirection.Ccw); GL.DepthMask(false); GL.DepthFunc(DepthFunction.Lequal);
        GL.Disable(EnableCap.PolygonOffsetFill); GL.BlendEquationSeparate(0, BlendEquationMode.FuncAdd, BlendEquationMode.FuncAdd);
        // Color uses straight alpha blending, while destination alpha accumulates with One and
        // OneMinusSrcAlpha.
        GL.BlendFuncSeparate(0, BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha, BlendingFactorSrc.One, BlendingFactorDest.OneMinusSrcAlpha);
        // Only draw buffer 0 receives the overlay; every other draw buffer is masked off.
        GL.ColorMask(0, true, true, true, true);
        for (int i = 1; i < colorMasks.Length; i++) GL.ColorMask(i, false, false, false, false);
    }

    public void Dispose()
    {
        if (blend) GL.Enable(IndexedEnableCap.Blend, 0); else GL.Disable(IndexedEnableCap.Blend, 0);
        Set(EnableCap.CullFace, cull); Set(EnableCap.DepthTest, depth); GL.CullFace((TriangleFace)cullMode); GL.FrontFace((FrontFaceDirection)frontFace);
        GL.DepthMask(depthMask); GL.DepthFunc((DepthFunction)depthFunc); GL.PolygonOffset(offsetFactor, offsetUnits); Set(EnableCap.PolygonOffsetFill, offset);
        GL.BlendEquationSeparate(0, (BlendEquationMode)eqRgb, (BlendEquationMode)eqAlpha);
        GL.BlendFuncSeparate(0, (BlendingFactorSrc)srcRgb, (BlendingFactorDest)dstRgb, (BlendingFactorSrc)srcAlpha, (BlendingFactorDest)dstAlpha);
        for (int i = 0; i < colorMasks.Length; i++) { bool[] m = colorMasks[i]; GL.ColorMask(i, m[0], m[1], m[2], m[3]); }
        // Texture 0's binding must be restored while unit 0 is active; only after that is the
        // original active unit reselected.
        GL.ActiveTexture(TextureUnit.Texture0); GL.BindTexture(TextureTarget.Texture2D, texture0);
        GL.ActiveTexture((TextureUnit)activeTexture);
    }

    private static void Set(EnableCap cap, bool enabled)
    {
        if (enabled) GL.Enable(cap);
        else GL.Disable(cap);
    }
}
