/*
 * Draws one overlay layer each frame in the AfterOIT stage through a single tinting shader, using
 * the renderKind uniform to select how each mesh is shaded. The layer can be an image, a voxel
 * shape, or a symmetry frame, optionally repeated across an array. A measurement guide and a
 * construction comparison are drawn alongside it. GPU resources are prepared ahead of drawing:
 * LoadImage and UpdatePixelization upload textures, UpdateShape uploads shape meshes keyed by
 * ShapeKey, and SetSymmetry and SetConstruction install externally built meshes. Every upload path
 * builds all replacements first and disposes the old resources only after every upload succeeds. A
 * drawing exception sets the failed flag, which suppresses drawing until a new image loads or the
 * shader generation changes.
 */
namespace ChiselGraph;

using System;
using System.IO;
using ChiselGraph.Core;
using System.Runtime.InteropServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using OpenTK.Graphics.OpenGL;

/// <summary>Renders one overlay as a perspective-correct image on a slightly offset plane.</summary>
public sealed class OverlayRenderer : IRenderer, IDisposable
{
  private readonly ICoreClientAPI api;
  private readonly Overlay overlay;
  private readonly Action<Exception> report;
  /// <summary>
  /// Scratch matrix written by FillModel before every draw; its contents are only valid until the
  /// next FillModel call.
  /// </summary>
  private readonly float[] model = new float[16];
  private readonly OverlayShader resources;
  /// <summary>
  /// True only when the constructor created its own OverlayShader, so Dispose releases the shader
  /// only in that case.
  /// </summary>
  private readonly bool ownsShader;
  /// <summary>
  /// Records whether the constructor registered this renderer, so Dispose unregisters only what was
  /// registered.
  /// </summary>
  private readonly bool registered;
  private readonly Func<bool> visible;
  private readonly Func<int> order;
  private readonly Func<int> range;
  /// <summary>
  /// Receives the GL viewport as x, y, width, height; only indices 2 and 3 are read.
  /// </summary>
  private readonly int[] constructionViewport = new int[4];
  /// <summary>
  /// Unit quad uploaded on first need and kept until Dispose; images draw it and the symmetry grid
  /// falls back to it.
  /// </summary>
  private MeshRef mesh;
  private MeshRef shapeOutline;
  private MeshRef shapeCells;
  private MeshRef shapeExtent;
  private MeshRef shapeVolumeGrid;
  /// <summary>
  /// Key of the shape meshes currently on the GPU; an equal key lets UpdateShape skip work, and
  /// RenderLayer reads its cell phase.
  /// </summary>
  private ShapeKey? uploadedShape;
  /// <summary>
  /// Last seen resources.Generation; a change clears failed so a rebuilt shader gets another
  /// attempt.
  /// </summary>
  private int shaderGeneration;
  /// <summary>
  /// Three groups of four slots: the main set at 0, vegetation at 4, snow at 8, each holding
  /// missing, excess, focus, exact.
  /// </summary>
  private MeshRef[] symmetryMeshes = new MeshRef[12];
  private LoadedTexture texture;
  private LoadedTexture pixelTexture;
  /// <summary>
  /// Key that pixelTexture was built from; cleared when a new image loads.
  /// </summary>
  private RasterKey? uploadedRaster;
  private readonly ShapeCache shapeCache = new();
  private readonly PixelizationCache pixelCache = new();
  /// <summary>
  /// Set when drawing throws; every draw path returns early while it is true.
  /// </summary>
  private bool failed;
  private bool disposed;
  private MeshRef measureMesh;
  /// <summary>
  /// Measure and block-floored camera position that measureMesh was built for; a change in either
  /// triggers a rebuild.
  /// </summary>
  private (MeasureArray measure, Point origin)? measureKey;
  private MeshRef constructionMissing, constructionExcess, constructionApproximate;
  private ConstructionKey? constructionKey;
  private Point constructionOrigin;

  /// <summary>Installs or removes a construction-verification overlay. Old meshes are kept if an upload fails.</summary>
  public void SetConstruction(ConstructionMeshes? meshes, ConstructionKey? key = default)
  {
    // Replacements are uploaded before anything is touched; Upload returns null for an empty mesh,
    // so any of the three may stay null.
    MeshRef missing = null, excess = null, approximate = null;
    try {
      if (meshes != null) {
        missing = Upload(meshes.Missing); excess = Upload(meshes.Excess);
        approximate = Upload(meshes.Approximate);
      }
    } catch {
      // A failed upload releases only the partial replacements and rethrows, leaving the installed
      // meshes intact.
      missing?.Dispose(); excess?.Dispose(); approximate?.Dispose(); throw;
    }
    // Old meshes are released only after all three uploads succeeded.
    constructionMissing?.Dispose(); constructionExcess?.Dispose(); constructionApproximate?.Dispose();
    constructionMissing = missing; constructionExcess = excess; constructionApproximate = approximate;
    // With null meshes the origin falls back to the default point, and all slots are cleared.
    constructionKey = key; constructionOrigin = meshes?.Origin ?? default;
  }

  /// <summary>Draws the latest construction status of the layer compared with world blocks.</summary>
  private void RenderConstruction()
  {
    // Draws only when the stored key still equals the key derived from the current overlay, so
    // results computed for older settings are never shown.
    if (!ConstructionKey.Active(overlay) || overlay.Opacity <= 0 || constructionKey != ConstructionKey.From(overlay) || shader == null ||
        api.World.Player.Entity.Pos.Dimension != constructionKey.Value.Dimension ||
        (constructionMissing == null && constructionExcess == null && constructionApproximate == null)) return;
    var player = api.World.Player.Entity; var cameraPosition = player.CameraPos;
    // The camera Y is shifted by DimensionYAdjustment so camera and meshes share the dimension's
    // local coordinates.
    var camera = new Point(cameraPosition.X, cameraPosition.Y - player.Pos.DimensionYAdjustment, cameraPosition.Z);
    // The active shader is stopped here and restored in the finally block, so other renderers keep
    // their program.
    var previous = api.Render.CurrentActiveShader;
    using var state = new OverlayGlState();
    try {
      previous?.Stop();
      state.Configure();
      shader.Use();
      shader.UniformMatrix("projectionMatrix", api.Render.CurrentProjectionMatrix);
      shader.UniformMatrix("viewMatrix", api.Render.CameraMatrixOriginf);
      shader.Uniform("distanceLimit", (float)RenderRange);
      // An axis-aligned unit plane gives a pure translation, so mesh vertices are block offsets
      // from the construction origin.
      FillModel(model, new Plane(constructionOrigin, new Point(1, 0, 0), new Point(0, 1, 0), new Point(0, 0, 1), 1, 1), camera);
      shader.UniformMatrix("modelMatrix", model);
      GL.GetInteger(GetPName.Viewport, constructionViewport);
      // Clamping to 1 keeps the uniform non-zero while the viewport is collapsed.
      shader.Uniform("viewportSize", new Vec2f(Math.Max(1, constructionViewport[2]), Math.Max(1, constructionViewport[3])));
      // Missing and excess both use kind 5 and differ only in color; the approximate mesh switches
      // to kind 6.
      shader.Uniform("renderKind", 5); shader.Uniform("opacity", (float)overlay.Opacity);
      if (constructionMissing != null) { shader.Uniform("layerColor", new Vec3f(0.35f, 0.77f, 0.91f)); api.Render.RenderMesh(constructionMissing); }
      if (constructionExcess != null) { shader.Uniform("layerColor", new Vec3f(1, 0.62f, 0.22f)); api.Render.RenderMesh(constructionExcess); }
      if (constructionApproximate != null) { shader.Uniform("renderKind", 6); shader.Uniform("layerColor", new Vec3f(0.78f, 0.59f, 1)); api.Render.RenderMesh(constructionApproximate); }
    } finally { shader.Uniform("distanceLimit", 0f); shader.Stop(); if (previous != null && !previous.Disposed) previous.Use(); }
  }

  /// <summary>Current tinting shader program.</summary>
  private IShaderProgram shader => resources.Program;

  /// <summary>Indicates whether the current frame stopped at the repeat renderer's safety limit.</summary>
  public bool ArrayLimited { get; private set; }

  /// <summary>Number of repeat translations drawn in the most recent frame.</summary>
  public int ArrayRendered { get; private set; }

  /// <summary>Notice reported by the last shape build, or null.</summary>
  public string GeometryNotice { get; private set; }

  /// <summary>Current shape-glyph cell count.</summary>
  public int CellCount { get; private set; }

  /// <summary>Draws guides after transparent overlays but before Vintage Story's edit frame.</summary>
  public double RenderOrder => .8 + order() * 1e-6;

  /// <summary>Local model-render distance in blocks.</summary>
  public int RenderRange => range();

  /// <summary>Packed width of the currently loaded image.</summary>
  public int ImageWidth => texture?.Width ?? 0;

  /// <summary>Packed height of the currently loaded image.</summary>
  public int ImageHeight => texture?.Height ?? 0;

  /// <summary>OpenGL texture name. Useful for tests asserting that the image is valid.</summary>
  public int TextureId => texture?.TextureId ?? 0;

  /// <summary>Creates a renderer; a shared shader is not disposed by this instance.</summary>
  public OverlayRenderer(ICoreClientAPI api, Overlay overlay, Action<Exception> report,
    OverlayShader shared = null, Func<bool> visible = null, Func<int> order = null, bool register = true, Func<int> range = null)
  {
    this.api = api;
    this.overlay = overlay;
    this.report = report;
    // Without callbacks the layer is always visible, has order 0, and uses a 96-block render
    // range.
    this.visible = visible ?? (() => true);
    this.order = order ?? (() => 0);
    this.range = range ?? (() => 96);
    resources = shared ?? new OverlayShader(api, report);
    ownsShader = shared == null;
    registered = register;
    // The registration name includes the overlay id, so each overlay gets its own renderer entry.
    if (registered)
      api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "chiselgraph-" + overlay.Id);
  }

  /// <summary>Loads and uploads an image from the mod's image directory.</summary>
  public void LoadImage(string folder, string name, bool smooth)
  {
    using var decoded = ImageDecoder.Decode(ImageFiles.Read(folder, name));
    // Rejects images wider or taller than the GPU's maximum texture size before anything is
    // allocated.
    if (decoded.Width > api.Render.GlGetMaxTextureSize() ||
        decoded.Height > api.Render.GlGetMaxTextureSize()) {
      throw new InvalidDataException(L10n.Get("error-image-gpu"));
    }

    // Keeps a managed copy of width times height pixels so the pixelization cache can work on them
    // without the bitmap.
    var pixels = new int[decoded.Width * decoded.Height];
    Marshal.Copy(decoded.bmp.GetPixels(), pixels, 0, pixels.Length);

    // The texture is loaded into a fresh object; on failure it is disposed and the previous image
    // stays loaded.
    var replacement = new LoadedTexture(api);
    try {
      api.Render.LoadTexture(decoded, ref replacement, smooth, (int)TextureWrapMode.ClampToEdge, false);
      if (replacement.TextureId <= 0)
        throw new InvalidOperationException(L10n.Get("error-texture"));
    } catch {
      replacement.Dispose();
      throw;
    }

    var old = texture;
    texture = replacement;
    old?.Dispose();
    // The cache gets the new pixels, and the old pixelated texture is dropped so the next
    // UpdatePixelization rebuilds from them.
    pixelCache.SetSource(pixels, decoded.Width, decoded.Height);
    pixelTexture?.Dispose(); pixelTexture = null; uploadedRaster = null;
    // A successful load clears failed, so a layer that threw gets drawn again.
    failed = false;
  }

  /// <summary>Uploads a mathematically transformed pixelated ready raster only when required.</summary>
  public LoadedTexture UpdatePixelization(Overlay geometry = null)
  {
    var source = geometry ?? overlay;
    // Pending pixelization work is cancelled whenever pixelation is off, no image is loaded, or
    // the renderer is disposed.
    if (!source.Pixelate || texture == null || disposed) { pixelCache.Cancel(); return null; }
    var key = RasterKey.From(source);
    // Reuses the uploaded raster while its key is unchanged.
    if (uploadedRaster == key && pixelTexture != null) return pixelTexture;
    var raster = pixelCache.Get(key);
    // Null means the cache has not finished this raster yet; RenderLayer then binds the
    // full-resolution texture instead.
    if (raster == null) return null;
    // Width and height are set before the BGRA upload, which takes its size from the texture
    // object.
    var replacement = new LoadedTexture(api) { Width = raster.Width, Height = raster.Height };
    try {
      api.Render.LoadOrUpdateTextureFromBgra(raster.Pixels, false, (int)TextureWrapMode.ClampToEdge, ref replacement);
      if (replacement.TextureId <= 0) throw new InvalidOperationException(L10n.Get("error-pixel-texture"));
    } catch { replacement.Dispose(); throw; }
    var old = pixelTexture; pixelTexture = replacement; uploadedRaster = key; old?.Dispose();
    return pixelTexture;
  }

  /// <summary>Creates or retains a true voxel glyph mesh. False means cancelled work or an invalid layer.</summary>
  public bool UpdateShape(Overlay geometry = null)
  {
    var source = geometry ?? overlay;
    // Image layers have no voxel shape.
    if (disposed || source.Kind == LayerKind.Image) return false;
    var key = ShapeKey.From(source);
    // An unchanged key reports success without touching the GPU.
    if (uploadedShape == key) return true;
    // A null result from the cache means the work was cancelled or the layer is invalid;
    // RenderLayer then skips the frame.
    var meshes = shapeCache.Get(source);
    if (meshes == null) return false;
    MeshRef outline = null, cells = null, extent = null, volume = null;
    try {
      // Outline and cells are always uploaded; extent and volume grid only when the cache produced
      // them.
      outline = Upload(meshes.Outline);
      cells = Upload(meshes.Cells);
      if (meshes.Extent != null) extent = Upload(meshes.Extent);
      if (meshes.VolumeGrid != null) volume = Upload(meshes.VolumeGrid);
    } catch { outline?.Dispose(); cells?.Dispose(); extent?.Dispose(); volume?.Dispose(); throw; }
    // Old shape meshes are released only after all new uploads succeeded.
    shapeOutline?.Dispose(); shapeCells?.Dispose(); shapeExtent?.Dispose(); shapeVolumeGrid?.Dispose();
    shapeOutline = outline; shapeCells = cells; shapeExtent = extent; shapeVolumeGrid = volume; uploadedShape = key;
    // Notice and cell count always describe the meshes currently installed.
    GeometryNotice = meshes.Notice; CellCount = meshes.CellCount;
    return true;
  }

  /// <summary>Cached exact shape geometry for tests and supplemental editor previews.</summary>
  public ShapeMeshes ShapeData(Overlay geometry) => disposed ? null : shapeCache.Get(geometry);

  /// <summary>Installs already computed symmetry diagnostics. Passing null removes all helpers.</summary>
  public void SetSymmetry(SymmetryMeshes data)
  {
    // Unfilled slots stay null, so a null argument installs an empty set and disposes every
    // previous helper.
    var replacement = new MeshRef[12];
    // Fills four consecutive slots from start; the exact mesh is optional.
    void Install(SymmetryMeshes set, int start)
    {
      replacement[start] = Upload(set.Missing);
      replacement[start + 1] = Upload(set.Excess);
      replacement[start + 2] = Upload(set.Focus);
      if (set.Exact != null) replacement[start + 3] = Upload(set.Exact);
    }
    try {
      if (data != null) {
        Install(data, 0);
        if (data.Vegetation != null) Install(data.Vegetation, 4);
        if (data.Snow != null) Install(data.Snow, 8);
      }
    } catch {
      // A failed upload releases only the partial replacements and leaves the installed set in
      // place.
      foreach (var item in replacement) item?.Dispose();
      throw;
    }
    foreach (var item in symmetryMeshes) item?.Dispose();
    symmetryMeshes = replacement;
  }

  /// <summary>
  /// Returns null for a mesh with no indices; every caller treats a null slot as nothing to draw.
  /// </summary>
  private MeshRef Upload(PlanarMesh data)
  {
    return data.Indices.Length == 0 ? null : api.Render.UploadMesh(ToMeshData(data));
  }

  /// <summary>Converts a Core mesh into VS geometry.</summary>
  public static MeshData ToMeshData(PlanarMesh data)
  {
    // Positions are flat xyz triples, so 12 floats give 4 vertices; counts equal their maxima, so
    // the buffers are exactly full.
    return new(false)
    {
      xyz=data.Positions, Uv=data.Uv, Indices=data.Indices, VerticesCount=data.Positions.Length/3,
      VerticesMax=data.Positions.Length/3, IndicesCount=data.Indices.Length, IndicesMax=data.Indices.Length,
      mode=EnumDrawMode.Triangles
    };
  }

  /// <inheritdoc />
  public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
  {
    // The generation check runs before the early return, so a rebuilt shader always clears failed.
    if (shaderGeneration != resources.Generation) { failed = false; shaderGeneration = resources.Generation; }
    // Per-frame counters reset before any early return, so skipped frames report zero.
    ArrayLimited = false; ArrayRendered = 0;
    if (disposed || failed || resources.Failed || !visible() ||
        !overlay.Visible || shader == null || shader.Disposed) return;

    try {
      // The measurement guide is drawn first, for every layer kind.
      RenderMeasure();
      if (overlay.Kind != LayerKind.Axes) {
        var measured = overlay.Measure;
        // A repeating layer with a ready measure draws its template across the array plan; Axes
        // layers never repeat.
        if (measured is { Repeat: true, Ready: true }) {
          var plan = ArrayPlan.From(overlay.Measure);
          // A plan with no translations draws no layer, but the construction overlay is still
          // drawn.
          if (plan.Count > 0) RenderLayer(plan.Template(overlay), plan);
          RenderConstruction();
          return;
        }
      }
      RenderLayer(overlay, null);
      RenderConstruction();
    } catch (Exception error) {
      // Errors from the measure and construction passes land here and stop drawing until failed is
      // reset.
      failed = true;
      report(error);
    }
  }

  /// <summary>
  /// Here overlay means the parameter, which for arrays is the plan's template rather than the
  /// field.
  /// </summary>
  private void RenderLayer(Overlay overlay, ArrayPlan? array)
  {
    bool image = overlay.Kind == LayerKind.Image, symmetry = overlay.Kind == LayerKind.Axes;
    // Zero opacity still renders an image or symmetry layer whose grid is visible.
    if (disposed || failed || resources.Failed || !visible() || !overlay.Visible ||
        overlay.Opacity <= 0 && (!(image || symmetry) || !overlay.Grid || overlay.GridOpacity <= 0) ||
        image && texture == null || overlay.Anchor == null ||
        shader == null || shader.Disposed) return;

    try {
      var player = api.World.Player.Entity;
      // Layers in another dimension than the player are not drawn.
      if (player.Pos.Dimension != overlay.Anchor.Dimension) return;

      var cameraVec = player.CameraPos;
      var camera = new Point(cameraVec.X, cameraVec.Y - player.Pos.DimensionYAdjustment, cameraVec.Z);
      var plane = Geometry.Create(overlay);
      bool directed = DirectedGeometry.IsDirected(overlay);
      // Volume kinds and directed shapes measure distance through the layer's span rather than the
      // flat plane.
      bool volume = VolumeCatalog.IsVolume(overlay.Kind) || directed;
      bool rotated = !directed && ShapeRotation.Active(overlay);
      (Point Min, Point Max)? bounds = directed ? DirectedGeometry.Bounds(overlay) : rotated ? ShapeRotation.Bounds(overlay) : null;
      // Directed shapes take their own origin; rotated shapes measure from the plane origin in
      // plane axes.
      Point boundsOrigin = directed ? DirectedGeometry.Origin(overlay) : plane.Origin;
      // Returns a squared distance. For boxed shapes the eye is clamped into the box, so a point
      // inside gives 0, and local X 5 against box X 0..3 gives (2,0,0), which is 4.
      double Distance(Point eye) {
        if (directed || rotated) {
          var relative = eye - boundsOrigin;
          Point local = directed ? relative
            : new Point(relative.Dot(plane.Right), relative.Dot(plane.Up), relative.Dot(plane.Normal));
          var outsideVector = local - new Point(Math.Clamp(local.X, bounds.Value.Min.X, bounds.Value.Max.X),
            Math.Clamp(local.Y, bounds.Value.Min.Y, bounds.Value.Max.Y),
            Math.Clamp(local.Z, bounds.Value.Min.Z, bounds.Value.Max.Z));
          return outsideVector.Dot(outsideVector);
        }
        if (symmetry && overlay.Symmetry != SymmetryDirection.Off) return SymmetryFrame.DistanceSquared(overlay, eye);
        return volume ? plane.DistanceSquared(eye, overlay.Span) : plane.DistanceSquared(eye);
      }
      // Find only repeat translations that can affect this frame. A ten-million-cell array
      // therefore costs the same small constant amount as a single overlay near the clipping plane.
      (long First, long Last, bool Limited) window;
      // Only array instances whose origin lies within reach of the camera are visited.
      if (array is { } arrayPlan) {
        var arrayDisplacement = arrayPlan.Position(0);
        // Camera position relative to the first instance: plane origin minus the displacement of
        // index 0.
        var fromFirst = camera - (plane.Origin - arrayDisplacement);
        // Reach adds the layer's width, height, span and direction length to the range, so any
        // instance that could cross the range is kept.
        double localReach = RenderRange + 2 + overlay.Width + overlay.Height + overlay.Span
          + (directed ? Math.Sqrt(DirectedGeometry.Direction(overlay).Dot(DirectedGeometry.Direction(overlay))) : 0);
        window = arrayPlan.Window(fromFirst, localReach);
      } else window = (0, 0, false);
      ArrayLimited = window.Limited;

      // A single instance is culled here by squared distance, for example 97 squared, 9409, for
      // range 96; array instances are tested one by one below.
      if (window.Last < window.First
          || array == null && Distance(camera) > (RenderRange + 1) * (RenderRange + 1)) return;
      // Shapes not yet built skip the frame entirely.
      if (!image && !UpdateShape(overlay)) return;
      var pixelated = image ? UpdatePixelization(overlay) : null;
      var voxelGrid = VoxelGrid.From(overlay);
      if (image || symmetry && overlay.Grid && shapeVolumeGrid == null) {
        // The unit quad is uploaded once and reused. Images draw it, and the symmetry grid falls
        // back to it when there is no volume grid mesh.
        mesh ??= api.Render.UploadMesh(QuadMeshUtil.GetCustomQuadModelData(0f, 0f, 0f, 1f, 1f));
      }

      var previous = api.Render.CurrentActiveShader;
      using var state = new OverlayGlState();
      try {
        previous?.Stop();
        state.Configure();
        shader.Use();
        shader.UniformMatrix("projectionMatrix", api.Render.CurrentProjectionMatrix);
        shader.UniformMatrix("viewMatrix", api.Render.CameraMatrixOriginf);
        // distanceLimit is reset to 0 in finally, so other users of the shared program are not
        // clipped.
        shader.Uniform("distanceLimit", (float)RenderRange);
        shader.Uniform("rotation", overlay.Rotation);
        shader.Uniform("mirrorImage", overlay.Mirror ? 1 : 0);
        shader.Uniform("showGrid", overlay.Grid ? 1 : 0);
        shader.Uniform("gridOpacity", (float)overlay.GridOpacity);
        shader.Uniform("pixelated", pixelated != null ? 1 : 0);
        // Binds the pixelated raster when ready, otherwise the full image, on texture unit 0.
        if (image) shader.BindTexture2D("imageTex", (pixelated ?? texture).TextureId, 0);

        // 24-bit color is #rrggbb. Opacity remains separate for straightforward UI slider reuse.
        uint color = Convert.ToUInt32(overlay.Color, 16);
        // "ff8000" parses to 0xFF8000, giving red 1, green 128/255 (about 0.502), and blue 0.
        var tint = new Vec3f(((color >> 16) & 255) / 255f, ((color >> 8) & 255) / 255f, (color & 255) / 255f);
        // Consecutive indices mapping to the same translation are drawn once.
        Point? previousTranslation = null;
        for (long index = window.First; index <= window.Last; index++)
        {
          var translation = array == null ? new Point() : array.Value.Translation(index, ArrayPlan.Grid(overlay));
          // Each instance gets its own range check against the camera shifted opposite to its
          // translation.
          if (previousTranslation == translation || Distance(camera - translation) > (RenderRange + 1) * (RenderRange + 1)) continue;
          previousTranslation = translation; ArrayRendered++;
          // Moving the camera by minus the translation places the instance without changing the
          // plane.
          FillModel(model, plane, camera - translation);
          shader.UniformMatrix("modelMatrix", model);
          // Per-instance uniforms are reset here because the inner draws below change opacity,
          // color and kind.
          shader.Uniform("opacity", (float)overlay.Opacity);
          shader.Uniform("layerColor", tint);
          shader.Uniform("renderKind", image ? 0 : 1);
          shader.Uniform("voxelSize", new Vec2f((float)voxelGrid.Width, (float)voxelGrid.Height));
          shader.Uniform("gridPhase", new Vec2f((float)voxelGrid.PhaseU, (float)voxelGrid.PhaseV));
          if (image) api.Render.RenderMesh(mesh);
          else {
            if (symmetry && shapeExtent != null) {
              // The extent is drawn at 22 percent of the layer opacity, and opacity is restored
              // for the following draws.
              shader.Uniform("opacity", (float)overlay.Opacity * .22f); api.Render.RenderMesh(shapeExtent);
              shader.Uniform("opacity", (float)overlay.Opacity);
            }
            // A symmetry Grid is a faint cell-aligned voxel wireframe via the renderer's outline
            // primitive; composition does not require block grid lines.
            if (symmetry && overlay.Grid && overlay.GridOpacity > 0) {
              int cell = overlay.CellsPerBlock; var (u, v) = Geometry.PlaneOffset(overlay);
              shader.Uniform("renderKind", 3); shader.Uniform("opacity", (float)overlay.GridOpacity);
              // With a volume grid mesh the pattern repeats per cell at zero phase; the quad
              // fallback spans the whole layer in cells with phase from the fractional plane
              // offset.
              shader.Uniform("voxelSize", shapeVolumeGrid != null ? new Vec2f(cell, cell)
                : new Vec2f((float)overlay.Width * cell, (float)overlay.Height * cell));
              shader.Uniform("gridPhase", shapeVolumeGrid != null ? new Vec2f(0f, 0f)
                : new Vec2f((float)ShapeRasterizer.Fraction(u * cell), (float)ShapeRasterizer.Fraction(v * cell)));
              api.Render.RenderMesh(shapeVolumeGrid ?? mesh);
              shader.Uniform("opacity", (float)overlay.Opacity);
            }
            // Cells are hidden in Continuous display and while a construction check is active.
            if (overlay.Display != ShapeDisplay.Continuous && shapeCells != null && !ConstructionKey.Active(overlay)) {
              // uploadedShape is non-null here because UpdateShape succeeded for this layer above.
              var data = uploadedShape!.Value; int cell = data.CellsPerBlock;
              shader.Uniform("renderKind", 2);
              shader.Uniform("voxelSize", volume ? new Vec2f(1, 1) : new Vec2f((float)overlay.Width * cell, (float)overlay.Height * cell));
              // Integer phase removes the denominator from the cell pattern itself.
              shader.Uniform("gridPhase", volume ? new Vec2f(0, 0) : new Vec2f((float)data.PhaseX, (float)data.PhaseY));
              api.Render.RenderMesh(shapeCells);
            }
            // Outlines appear for symmetry, continuous, reference, or noticed layers;
            // non-continuous outlines are drawn in white.
            if (symmetry || overlay.Display == ShapeDisplay.Continuous || overlay.Reference || GeometryNotice != null) {
              if (shapeOutline != null) {
                shader.Uniform("renderKind", 1);
                if (overlay.Display != ShapeDisplay.Continuous) shader.Uniform("layerColor", new Vec3f(1f, 1f, 1f));
                api.Render.RenderMesh(shapeOutline);
              }
            }
            if (symmetry && overlay.SymmetryMarkers && overlay.Symmetry != SymmetryDirection.Off) {
              // Auxiliary geometry is in absolute voxel coordinates, independent of source cells.
              shader.Uniform("voxelSize", new Vec2f(1, 1)); shader.Uniform("gridPhase", new Vec2f(0, 0));
              // The main group uses full opacity, while the vegetation and snow groups use their
              // own opacity settings.
              RenderSymmetry(color, 0, 1);
              RenderSymmetry(color, 4, overlay.VegetationOpacity);
              RenderSymmetry(color, 8, overlay.SnowOpacity);
            }
          }
        }
      }
      finally {
        shader.Uniform("distanceLimit", 0f);
        shader.Stop();
        if (previous != null && !previous.Disposed) previous.Use();
      }
    }
    catch (Exception error) {
      // Later frames skip this layer until failed is cleared.
      failed = true;
      report(error);
    }
  }

  private void RenderSymmetry(uint color, int start, double opacity)
  {
    // A group with zero or negative opacity draws nothing.
    if (opacity <= 0) return;
    bool reveal = SymmetryFrame.Display(overlay) == ShapeDisplay.Continuous;
    void Draw(int index, int kind, Vec3f tint, double alpha)
    {
      var content = symmetryMeshes[start + index]; if (content == null) return;
      shader.Uniform("renderKind", kind); shader.Uniform("layerColor", tint);
      // Final opacity multiplies the three factors; layer 0.8, group 0.5 and alpha 0.7 give 0.28.
      shader.Uniform("opacity", (float)(overlay.Opacity * opacity * alpha)); api.Render.RenderMesh(content);
    }
    // Normal transformed mass stays attached to the source layer. Opaque compositions reveal it
    // independently; missing and overshoot diagnostics remain separate in both views.
    if (!reveal) {
      // The transformed mass and the excess are shown only when not revealing; missing-cell output
      // is not drawn here.
      Draw(0, 2, new Vec3f(((color >> 16) & 255) / 255f, ((color >> 8) & 255) / 255f, (color & 255) / 255f), .7);
      if (overlay.SymmetryExcess) Draw(1, 2, new Vec3f(1, .62f, .22f), .75);
    }
    // The exact mesh is stronger when revealing, 0.8 against 0.35.
    if (SymmetryFrame.Exact(overlay)) Draw(3, 1, new Vec3f(.93f, .91f, .83f), reveal ? .8 : .35);
    // The focus mesh in slot 2 is drawn in every view.
    Draw(2, 1, new Vec3f(1, .94f, .78f), .65);
  }

  /// <summary>Writes a row-major local model matrix. Origin is camera-relative to limit precision loss.</summary>
  public static void FillModel(float[] into, Plane plane, Point camera)
  {
    // Clearing leaves every unassigned entry at zero, so only entry 15 needs to be set to 1.
    Array.Clear(into);
    // Right and up are scaled by the plane size, so a unit quad covers the whole plane; the normal
    // stays unscaled.
    var u = plane.Right * plane.Width;
    var v = plane.Up * plane.Height;
    // Subtracting the camera in doubles before the float casts keeps far-away coordinates precise.
    var origin = plane.Origin - camera;
    // Axes occupy entries 0-2, 4-6 and 8-10, and the translation occupies entries 12-14.
    into[0] = (float)u.X; into[1] = (float)u.Y; into[2] = (float)u.Z;
    into[4] = (float)v.X; into[5] = (float)v.Y; into[6] = (float)v.Z;
    into[8] = (float)plane.Normal.X; into[9] = (float)plane.Normal.Y; into[10] = (float)plane.Normal.Z;
    into[12] = (float)origin.X; into[13] = (float)origin.Y; into[14] = (float)origin.Z; into[15] = 1;
  }

  public void Dispose()
  {
    // A repeat call returns at once.
    if (disposed) return;
    disposed = true;
    if (registered) api.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT);
    mesh?.Dispose(); mesh = null;
    texture?.Dispose(); texture = null; pixelCache.Dispose(); pixelTexture?.Dispose(); pixelTexture = null;
    shapeCache.Dispose(); shapeOutline?.Dispose(); shapeCells?.Dispose(); shapeExtent?.Dispose(); shapeVolumeGrid?.Dispose();
    // Passing null runs the normal swap path, which disposes every installed helper mesh.
    measureMesh?.Dispose(); SetSymmetry(null); SetConstruction(null);
    if (ownsShader) resources.Dispose();
  }

  /// <summary>Draws the measurement guide around the first measured point.</summary>
  private void RenderMeasure()
  {
    var measure = overlay.Measure;
    // Falls back to point B when A is unset.
    var focus = measure.A ?? measure.B;
    var player = api.World.Player.Entity;
    if (!measure.Guides || focus == null || overlay.Opacity <= 0 ||
        player.Pos.Dimension != focus.Value.Dimension) return;
    var camera = player.CameraPos;
    var playerCamera = new Point(camera.X, camera.Y - player.Pos.DimensionYAdjustment, camera.Z);
    // Flooring to the block means the guide is rebuilt only when the camera crosses a block
    // boundary or the measure changes.
    var origin = new Point(Math.Floor(playerCamera.X), Math.Floor(playerCamera.Y), Math.Floor(playerCamera.Z));
    var key = (measure, origin);
    if (measureKey is not { } cached || cached.measure != measure || cached.origin != origin) {
      // The guide is built with reach 98 around the origin; an empty build uploads as null and
      // nothing is drawn.
      var replacement = Upload(MeasureGuide.Build(measure, origin, 98));
      measureMesh?.Dispose(); measureMesh = replacement; measureKey = key;
    }
    if (measureMesh == null) return;
    var previous = api.Render.CurrentActiveShader;
    using var state = new OverlayGlState();
    try {
      // Face culling is disabled, so guide faces draw regardless of winding.
      previous?.Stop(); state.Configure(); GL.Disable(EnableCap.CullFace); shader.Use();
      // A unit, axis-aligned plane at the floored origin turns guide vertices into plain offsets
      // from it.
      FillModel(model, new Plane(origin, new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), 1, 1), playerCamera);
      shader.UniformMatrix("projectionMatrix", api.Render.CurrentProjectionMatrix);
      shader.UniformMatrix("viewMatrix", api.Render.CameraMatrixOriginf);
      shader.Uniform("distanceLimit", (float)RenderRange);
      shader.UniformMatrix("modelMatrix", model);
      shader.Uniform("renderKind", 1); shader.Uniform("opacity", (float)overlay.Opacity);
      shader.Uniform("layerColor", new Vec3f(.88f, .82f, .64f));
      // Every uniform is set explicitly because the program keeps the values left by the previous
      // frame's layer draw.
      shader.Uniform("rotation", 0); shader.Uniform("mirrorImage", 0); shader.Uniform("showGrid", 0);
      shader.Uniform("gridOpacity", 0f); shader.Uniform("pixelated", 0); shader.Uniform("voxelSize", new Vec2f(1, 1));
      shader.Uniform("gridPhase", new Vec2f(0, 0));
      api.Render.RenderMesh(measureMesh);
    } finally { shader.Uniform("distanceLimit", 0f); shader.Stop(); if (previous != null && !previous.Disposed) previous.Use(); }
  }
}
