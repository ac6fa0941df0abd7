// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
// OpenGL as a state record in memory (no GPU); enum values are the OpenGL ones.
namespace OpenTK.Graphics.OpenGL;

public enum EnableCap { CullFace = 0x0B44, DepthTest = 0x0B71, PolygonOffsetFill = 0x8037 }
public enum IndexedEnableCap { Blend = 0x0BE2 }
public enum GetPName
{
    DepthWritemask = 0x0B72, DepthFunc = 0x0B74, PolygonOffsetFactor = 0x8038, PolygonOffsetUnits = 0x2A00,
    CullFaceMode = 0x0B45, FrontFace = 0x0B46, BlendSrcRgb = 0x80C9, BlendDstRgb = 0x80C8, BlendSrcAlpha = 0x80CB,
    BlendDstAlpha = 0x80CA, BlendEquationRgb = 0x8009, BlendEquationAlpha = 0x883D, ActiveTexture = 0x84E0,
    MaxDrawBuffers = 0x8824, TextureBinding2D = 0x8069, Viewport = 0x0BA2
}
public enum GetIndexedPName { ColorWritemask = 0x0C23 }
public enum TextureUnit { Texture0 = 0x84C0 }
public enum TextureTarget { Texture2D = 0x0DE1 }
public enum TriangleFace { Back = 0x0405 }
public enum FrontFaceDirection { Ccw = 0x0901 }
public enum DepthFunction { Less = 0x0201, Lequal = 0x0203 }
public enum BlendEquationMode { FuncAdd = 0x8006 }
public enum BlendingFactorSrc { Zero = 0, One = 1, SrcAlpha = 0x0302 }
public enum BlendingFactorDest { Zero = 0, OneMinusSrcAlpha = 0x0303 }
public enum TextureWrapMode { ClampToEdge = 0x812F }

public static class GL
{
    const int drawBuffers = 8;
    static readonly HashSet<EnableCap> enabled = new();
    static readonly HashSet<(IndexedEnableCap, int)> enabledIndexed = new();
    // Integer state by name and index (draw buffer for blending, texture unit for bindings, 0 otherwise).
    static readonly Dictionary<(GetPName, int), int> integers = new();
    static readonly Dictionary<int, bool[]> colorMasks = new();
    static bool depthMask = true;
    static float offsetFactor, offsetUnits;
    static int activeTexture = (int)TextureUnit.Texture0;
    /// <summary>
    /// The viewport stays at this size here; in OpenGL it starts at the window's size and follows
    /// glViewport.
    /// </summary>
    static readonly int[] viewport = { 0, 0, 1920, 1080 };

    static GL()
    {
        integers[(GetPName.DepthFunc, 0)] = (int)DepthFunction.Less;
        integers[(GetPName.CullFaceMode, 0)] = (int)TriangleFace.Back;
        integers[(GetPName.FrontFace, 0)] = (int)FrontFaceDirection.Ccw;
        for (int i = 0; i < drawBuffers; i++)
        {
            BlendFuncSeparate(i, BlendingFactorSrc.One, BlendingFactorDest.Zero, BlendingFactorSrc.One, BlendingFactorDest.Zero);
            BlendEquationSeparate(i, BlendEquationMode.FuncAdd, BlendEquationMode.FuncAdd);
            ColorMask(i, true, true, true, true);
        }
    }

    public static bool IsEnabled(EnableCap cap) => enabled.Contains(cap);
    public static bool IsEnabled(IndexedEnableCap cap, int index) => enabledIndexed.Contains((cap, index));
    public static void Enable(EnableCap cap) => enabled.Add(cap);
    public static void Disable(EnableCap cap) => enabled.Remove(cap);
    public static void Enable(IndexedEnableCap cap, int index) => enabledIndexed.Add((cap, index));
    public static void Disable(IndexedEnableCap cap, int index) => enabledIndexed.Remove((cap, index));

    /// <summary>
    /// Any name but the depth write mask reads false here, whereas OpenGL reports that state's
    /// actual value.
    /// </summary>
    public static bool GetBoolean(GetPName name) => name == GetPName.DepthWritemask && depthMask;
    public static void GetBoolean(GetIndexedPName name, int index, bool[] data) => colorMasks[index].CopyTo(data, 0);
    public static float GetFloat(GetPName name) => name == GetPName.PolygonOffsetFactor ? offsetFactor : name == GetPName.PolygonOffsetUnits ? offsetUnits : 0;
    public static int GetInteger(GetPName name) => name switch
    {
        GetPName.ActiveTexture => activeTexture,
        GetPName.MaxDrawBuffers => drawBuffers,
        GetPName.TextureBinding2D => integers.GetValueOrDefault((name, activeTexture)),
        _ => integers.GetValueOrDefault((name, 0))
    };
    public static void GetInteger(GetPName name, int[] data)
    {
        if (name == GetPName.Viewport) viewport.CopyTo(data, 0);
        else data[0] = GetInteger(name);
    }

    public static void ActiveTexture(TextureUnit unit) => activeTexture = (int)unit;
    /// <summary>
    /// The target is ignored, so every bind lands in the 2D binding of the active unit; OpenGL
    /// keeps one binding per target.
    /// </summary>
    public static void BindTexture(TextureTarget target, int texture) => integers[(GetPName.TextureBinding2D, activeTexture)] = texture;
    public static void CullFace(TriangleFace mode) => integers[(GetPName.CullFaceMode, 0)] = (int)mode;
    public static void FrontFace(FrontFaceDirection mode) => integers[(GetPName.FrontFace, 0)] = (int)mode;
    public static void DepthMask(bool flag) => depthMask = flag;
    public static void DepthFunc(DepthFunction func) => integers[(GetPName.DepthFunc, 0)] = (int)func;
    public static void PolygonOffset(float factor, float units) { offsetFactor = factor; offsetUnits = units; }
    public static void BlendEquationSeparate(int buf, BlendEquationMode rgb, BlendEquationMode alpha)
    {
        integers[(GetPName.BlendEquationRgb, buf)] = (int)rgb;
        integers[(GetPName.BlendEquationAlpha, buf)] = (int)alpha;
    }
    public static void BlendFuncSeparate(int buf, BlendingFactorSrc srcRgb, BlendingFactorDest dstRgb, BlendingFactorSrc srcAlpha, BlendingFactorDest dstAlpha)
    {
        integers[(GetPName.BlendSrcRgb, buf)] = (int)srcRgb; integers[(GetPName.BlendDstRgb, buf)] = (int)dstRgb;
        integers[(GetPName.BlendSrcAlpha, buf)] = (int)srcAlpha; integers[(GetPName.BlendDstAlpha, buf)] = (int)dstAlpha;
    }
    public static void ColorMask(int index, bool r, bool g, bool b, bool a) => colorMasks[index] = new[] { r, g, b, a };
}
