// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public enum EnumShaderType { VertexShader, FragmentShader }
public enum EnumRenderStage { AfterOIT }
public enum EnumDrawMode { Triangles }

public interface IRenderer : IDisposable
{
    double RenderOrder { get; }
    int RenderRange { get; }
    void OnRenderFrame(float deltaTime, EnumRenderStage stage);
}

public interface IShader
{
    string Code { get; set; }
}

public interface IShaderProgram
{
    IShader VertexShader { get; set; }
    IShader FragmentShader { get; set; }
    bool Disposed { get; }
    bool Compile();
    void Use();
    void Stop();
    void Dispose();
    void Uniform(string name, float value);
    void Uniform(string name, int value);
    void Uniform(string name, Vec2f value);
    void Uniform(string name, Vec3f value);
    void UniformMatrix(string name, float[] matrix);
    void BindTexture2D(string samplerName, int textureId, int textureNumber);
}

public interface IShaderAPI
{
    IShaderProgram NewShaderProgram();
    IShader NewShader(EnumShaderType type);
    int RegisterMemoryShaderProgram(string name, IShaderProgram program);
}

public interface IRenderAPI
{
    int FrameWidth { get; }
    int FrameHeight { get; }
    IShaderProgram CurrentActiveShader { get; }
    float[] CurrentProjectionMatrix { get; }
    float[] CameraMatrixOriginf { get; }
    int GlGetMaxTextureSize();
    MeshRef UploadMesh(MeshData data);
    void RenderMesh(MeshRef mesh);
    void LoadTexture(BitmapExternal bmp, ref LoadedTexture intoTexture, bool linearMag = false, int clampMode = 0, bool generateMipmaps = false);
    void LoadOrUpdateTextureFromBgra(int[] bgraPixels, bool linearMag, int clampMode, ref LoadedTexture intoTexture);
    void Render2DTexturePremultipliedAlpha(int textureid, ElementBounds bounds, float z = 50);
    void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50);
}

public class MeshData
{
    public float[] xyz, Uv;
    public int[] Indices;
    public int VerticesCount, VerticesMax, IndicesCount, IndicesMax;
    public EnumDrawMode mode;
    public MeshData(bool initialiseArrays = true)
    {
        if (initialiseArrays) { xyz = []; Uv = []; Indices = []; }
    }
}

public class MeshRef
{
    public int VerticesCount, IndicesCount;
    public bool Disposed;
    public void Dispose() => Disposed = true;
}

public static class QuadMeshUtil
{
    // A quad in the XY plane at depth z, from (x, y) over width dw and height dh, with UVs 0..1.
    public static MeshData GetCustomQuadModelData(float x, float y, float z, float dw, float dh) => new(false)
    {
        xyz = [x, y, z, x + dw, y, z, x + dw, y + dh, z, x, y + dh, z], Uv = [0, 0, 1, 0, 1, 1, 0, 1],
        Indices = [0, 1, 2, 0, 2, 3], VerticesCount = 4, VerticesMax = 4, IndicesCount = 6, IndicesMax = 6, mode = EnumDrawMode.Triangles
    };
}

public class LoadedTexture(ICoreClientAPI capi)
{
    static int lastId;
    static readonly Dictionary<int, LoadedTexture> all = new();
    protected ICoreClientAPI capi = capi;
    public int TextureId, Width, Height;
    // Premultiplied BGRA rows, as Cairo's Argb32 stores them.
    public byte[] Pixels;

    public static LoadedTexture ById(int id) { lock (all) return all.GetValueOrDefault(id); }

    public void Set(int width, int height, byte[] pixels)
    {
        lock (all) if (TextureId == 0) all[TextureId = ++lastId] = this;
        Width = width; Height = height; Pixels = pixels;
    }

    public virtual void Dispose()
    {
        lock (all) all.Remove(TextureId);
        TextureId = 0; Pixels = null;
    }
}

public class Shader : IShader
{
    public string Code { get; set; }
}

public class ShaderProgram(RenderApi render) : IShaderProgram
{
    public IShader VertexShader { get; set; }
    public IShader FragmentShader { get; set; }
    public bool Disposed { get; private set; }
    public bool Compiled { get; private set; }
    public readonly Dictionary<string, object> Uniforms = new();

    /// <summary>
    /// Always reports success in this stub, unlike the game, whose shader program compiles the GLSL
    /// sources and returns false when compiling fails.
    /// </summary>
    public bool Compile() => Compiled = true;
    public void Use() => render.CurrentActiveShader = this;
    public void Stop() { if (render.CurrentActiveShader == this) render.CurrentActiveShader = null; }
    public void Dispose() { Stop(); Disposed = true; }
    public void Uniform(string name, float value) => Uniforms[name] = value;
    public void Uniform(string name, int value) => Uniforms[name] = value;
    public void Uniform(string name, Vec2f value) => Uniforms[name] = value;
    public void Uniform(string name, Vec3f value) => Uniforms[name] = value;
    public void UniformMatrix(string name, float[] matrix) => Uniforms[name] = (float[])matrix.Clone();
    public void BindTexture2D(string samplerName, int textureId, int textureNumber) => Uniforms[samplerName] = textureId;
}

public class ShaderApi(RenderApi render) : IShaderAPI
{
    public readonly Dictionary<string, IShaderProgram> Programs = new();
    public IShaderProgram NewShaderProgram() => new ShaderProgram(render);
    public IShader NewShader(EnumShaderType type) => new Shader();
    public int RegisterMemoryShaderProgram(string name, IShaderProgram program) { Programs[name] = program; return Programs.Count; }
}

public record MeshDraw(int VerticesCount, int IndicesCount, IReadOnlyDictionary<string, object> Uniforms)
{
    public object RenderKind => Uniforms.GetValueOrDefault("renderKind");
}
public record TextureDraw(int TextureId, double X, double Y, double Width, double Height, float Z);

public class RenderApi(ICoreClientAPI capi) : IRenderAPI
{
    public ImageSurface Screen = new(Format.Argb32, 1920, 1080);
    public readonly List<object> Draws = new();
    public int MaxTextureSize = 8192;
    public int FrameWidth => Screen.Width;
    public int FrameHeight => Screen.Height;
    public IShaderProgram CurrentActiveShader { get; set; }
    // Column-major: a 70 degree perspective, near 0.1, far 1500.
    public float[] CurrentProjectionMatrix { get; set; } = Perspective(70 * MathF.PI / 180, 1920f / 1080, 0.1f, 1500);
    public float[] CameraMatrixOriginf { get; set; } = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];

    static float[] Perspective(float fov, float aspect, float near, float far)
    {
        float f = 1 / MathF.Tan(fov / 2);
        return [f / aspect, 0, 0, 0, 0, f, 0, 0, 0, 0, (far + near) / (near - far), -1, 0, 0, 2 * far * near / (near - far), 0];
    }

    /// <summary>
    /// Returns the fixed MaxTextureSize here, where the game asks the OpenGL driver for its limit.
    /// </summary>
    public int GlGetMaxTextureSize() => MaxTextureSize;
    public MeshRef UploadMesh(MeshData data) => new() { VerticesCount = data.VerticesCount, IndicesCount = data.IndicesCount };
    /// <summary>
    /// Nothing is drawn in this stub: it records the mesh counts and a copy of the active program's
    /// uniforms in Draws, where the game issues an OpenGL draw call.
    /// </summary>
    public void RenderMesh(MeshRef mesh) =>
        Draws.Add(new MeshDraw(mesh.VerticesCount, mesh.IndicesCount, new Dictionary<string, object>((CurrentActiveShader as ShaderProgram)?.Uniforms ?? new())));

    /// <summary>
    /// linearMag, clampMode and generateMipmaps are ignored here, and the pixels are kept in a byte
    /// array rather than uploaded as a GPU texture.
    /// </summary>
    public void LoadTexture(BitmapExternal bmp, ref LoadedTexture intoTexture, bool linearMag = false, int clampMode = 0, bool generateMipmaps = false)
    {
        intoTexture ??= new LoadedTexture(capi);
        intoTexture.Set(bmp.Width, bmp.Height, Premultiply(bmp.bmp.Bytes));
    }

    public void LoadOrUpdateTextureFromBgra(int[] bgraPixels, bool linearMag, int clampMode, ref LoadedTexture intoTexture)
    {
        var bytes = new byte[bgraPixels.Length * 4];
        Buffer.BlockCopy(bgraPixels, 0, bytes, 0, bytes.Length);
        intoTexture.Set(intoTexture.Width, intoTexture.Height, Premultiply(bytes));
    }

    static byte[] Premultiply(byte[] p)
    {
        for (int i = 0; i < p.Length; i += 4)
            for (int c = 0; c < 3; c++) p[i + c] = (byte)(p[i + c] * p[i + 3] / 255);
        return p;
    }

    public void Render2DTexturePremultipliedAlpha(int textureid, ElementBounds bounds, float z = 50) =>
        Render2DTexturePremultipliedAlpha(textureid, bounds.renderX, bounds.renderY, bounds.OuterWidth, bounds.OuterHeight, z);

    // Paints the texture, scaled to the given box, onto Screen.
    public void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50)
    {
        Draws.Add(new TextureDraw(textureid, posX, posY, width, height, z));
        var texture = LoadedTexture.ById(textureid);
        if (texture?.Pixels == null || texture.Width <= 0 || texture.Height <= 0) return;
        using var source = new ImageSurface(texture.Pixels, Format.Argb32, texture.Width, texture.Height, texture.Width * 4);
        using var ctx = new Context(Screen);
        ctx.Translate(posX, posY);
        ctx.Scale(width / texture.Width, height / texture.Height);
        ctx.SetSourceSurface(source, 0, 0);
        ctx.Rectangle(0, 0, texture.Width, texture.Height);
        ctx.Fill();
    }

    public void ClearScreen()
    {
        using var ctx = new Context(Screen);
        ctx.Operator = Operator.Clear;
        ctx.Paint();
    }

    public void SaveScreen(string png)
    {
        Screen.Flush();
        Screen.WriteToPng(png);
    }
}
