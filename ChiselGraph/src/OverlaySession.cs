/*
 * Keeps one layer collection for each world and player, loaded from and saved to a layout file
 * under the mod config folder, and drives edits to it from the dialog and hotkeys. Each layer gets
 * an OverlayRenderer, kept in a dictionary keyed by layer id. That dictionary is handed to the
 * collection renderer and to the symmetry and construction controllers, so they see renderers
 * added or removed here. Each mutation goes through Changed, which validates the collection and
 * marks it dirty. A one-second tick listener then saves it, refreshes dialog diagnostics and
 * updates the performance HUD. Errors are funnelled through Report into the status line, the log
 * and chat, and OverlayShader rebuilds the shared shader program whenever the engine reloads
 * shaders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChiselGraph.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace ChiselGraph
{
    public sealed class OverlaySession : IDisposable
    {
        private readonly OverlayStore store;
        private readonly OverlayShader shader;
        private readonly CollectionRenderer collectionRenderer;
        /// <summary>
        /// Holds only the most recently deleted layer for a one-step undo, so a second delete
        /// replaces it.
        /// </summary>
        private Overlay removed;
        private int removedIndex;
        private readonly long saveListener;
        private OverlayDialog dialog;
        /// <summary>
        /// Set by Changed and cleared only by a successful save.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Stops the tick listener from retrying a failing save every second until Changed runs
        /// again or Save is called with retry.
        /// </summary>
        private bool saveFailed;
        private bool disposed;
        private PerformanceHud performanceHud;
        /// <summary>
        /// Shared by reference with the collection renderer and controllers, so Register and Remove
        /// here change what they render.
        /// </summary>
        private readonly Dictionary<string, OverlayRenderer> renderers = new();
        public ICoreClientAPI Api { get; }
        public LayerCollection Collection { get; }
        public Overlay Overlay => Collection.Selected;
        public string Folder { get; }
        /// <summary>
        /// Looks up the selected layer's id, so it depends on Register having run for that layer.
        /// </summary>
        public OverlayRenderer Renderer => this.renderers[Overlay.Id];
        /// <summary>
        /// Falls back to a localized default label when the hotkey or its current mapping is
        /// missing.
        /// </summary>
        public string PlaceKey => this.Api.Input.GetHotKeyByCode("chiselgraph-place")?.CurrentMapping?.ToString() ?? L10n.Get("key-shift-w");
        public bool ReadOnly => this.store.ReadOnly;
        public string Status { get; private set; } = "";
        public ConstructionController Construction { get; }
        public SymmetryController Symmetry { get; }
        public WorldPlacement Picking { get; }
        public bool CanUndoDelete => removed != null;
        /// <summary>
        /// Throws if the world has no savegame identifier. The order matters: the shader must exist
        /// before Register passes it to renderers. Renderers must be registered before the
        /// collection renderer and the controllers receive the dictionary.
        /// </summary>
        public OverlaySession(ICoreClientAPI api)
        {
            Api = api;
            Status = L10n.Get("session-instructions", this.PlaceKey);
            Folder = Path.Combine(GamePaths.ModConfig, "ChiselGraph");
            Directory.CreateDirectory(Folder);
            var world = api.World.SavegameIdentifier;
            if (string.IsNullOrWhiteSpace(world)) throw new InvalidOperationException(L10n.Get("error-world-id"));
            // The file name is built from the world id and player UID, giving each world and
            // player pair its own layout file.
            store = new OverlayStore(Path.Combine(Folder, "layouts", OverlayStore.WorldFile(world, api.World.Player.PlayerUID)));
            Collection = store.LoadCollection();
            shader = new OverlayShader(api, Report);
            foreach (var layer in Collection.Layers)
            {
                Register(layer);
            }
            collectionRenderer = new CollectionRenderer(api, Collection, renderers);
            Symmetry = new SymmetryController(api, Collection, renderers, Report);
            Construction = new ConstructionController(api, Collection, renderers, Report);
            Picking = new WorldPlacement(this, shader);
            if (store.Warning != null)
            {
                Status = store.Warning;
                api.ShowChatMessage("[ChiselGraph] " + Status);
            }
            // Each image load is wrapped in Guard, so one missing or bad file is reported without
            // aborting construction.
            foreach (var layer in Collection.Layers.Where(l => l.Kind == LayerKind.Image && l.Image.Length > 0))
            {
                Guard(() => renderers[layer.Id].LoadImage(Folder, layer.Image, layer.Smooth));
            }
            // Runs every 1000 ms; Save returns at once when nothing has changed.
            saveListener = api.Event.RegisterGameTickListener(_ =>
            {
                Save();
                dialog?.RefreshDiagnostics();
                RefreshPerformanceNotice();
            }, 1000);
        }
        private void Register(Overlay layer)
        {
            // Renderer errors are re-wrapped with the layer name. The render radius is read
            // through a lambda, so a change to performance settings applies without recreating the
            // renderer. Dictionary.Add throws if the id is already registered.
            renderers.Add(layer.Id, new OverlayRenderer(Api, layer, error => Report(new InvalidOperationException(layer.Name + " : " + error.Message, error)), shader, () => Collection.Visible, null, false, () => Collection.Performance.RenderRadius));
        }
        public void Select(string id)
        {
            // Unknown ids are ignored, and picking is cancelled only when the selection actually
            // changes.
            if (!Collection.Layers.Any(l => l.Id == id)) return;
            if (id != Collection.SelectedId) Picking.Cancel(notify: false);
            Collection.SelectedId = id;
            Changed();
        }
        public void Add(LayerKind kind)
        {
            Picking.Cancel(notify: false);
            var layer = Collection.Add(kind);
            Register(layer);
            Changed();
            Note(L10n.Get("layer-added", layer.Name, this.PlaceKey));
        }
        public void Duplicate()
        {
            Picking.Cancel(notify: false);
            var copy = Collection.Duplicate();
            Register(copy);
            if (copy.Kind == LayerKind.Image && copy.Image.Length > 0)
                Guard(() => Renderer.LoadImage(Folder, copy.Image, copy.Smooth));
            Changed();
            Note(L10n.Get("duplicate-created"));
        }
        public void Remove(string id)
        {
            Picking.Cancel(notify: false);
            if (!Collection.Layers.Any(l => l.Id == id)) return;
            // The index is kept for UndoDelete. The layer is then selected because
            // Collection.Remove takes no id and acts on the selection.
            removedIndex = Collection.Layers.FindIndex(l => l.Id == id);
            var selected = Collection.SelectedId;
            Select(id);
            removed = Collection.Remove();
            renderers.Remove(removed.Id, out var renderer);
            renderer?.Dispose();
            // Restores the earlier selection if it survived. For example, with A selected,
            // deleting C leaves A selected again.
            if (Collection.Layers.Any(l => l.Id == selected)) Collection.SelectedId = selected;
            // Ensures whatever the collection selects after removal has a renderer.
            if (Collection.Layers.Count > 0 && !renderers.ContainsKey(Overlay.Id)) Register(Overlay);
            Changed();
            Note(L10n.Get("layer-deleted"));
        }
        public void UndoDelete()
        {
            if (!CanUndoDelete) return;
            var restored = removed;
            removed = null;
            // The clamp covers layers deleted since. A layer removed at index 3 with only two
            // layers left is appended at index 2.
            Collection.Layers.Insert(Math.Clamp(removedIndex, 0, Collection.Layers.Count), restored);
            // Selected before loading, so Renderer below resolves to the restored layer's
            // renderer.
            Collection.SelectedId = restored.Id;
            Register(restored);
            if (restored.Kind == LayerKind.Image && restored.Image.Length > 0)
                Guard(() => Renderer.LoadImage(Folder, restored.Image, restored.Smooth));
            Changed();
            Note(L10n.Get("layer-restored"));
        }
        public void ToggleLayer(string id)
        {
            // First throws for an unknown id, unlike Select and Remove, which return silently.
            var layer = Collection.Layers.First(l => l.Id == id);
            layer.Visible = !layer.Visible;
            Changed();
        }
        public void Move(int direction)
        {
            Collection.Move(direction);
            Changed();
        }
        /// <summary>
        /// Does nothing once disposed. Exceptions are reported rather than propagated to the
        /// caller.
        /// </summary>
        public void Guard(Action action)
        {
            if (disposed) return;
            try { action(); }
            catch (Exception exception) { Report(exception); }
        }
        private void Report(Exception e)
        {
            Status = e.Message;
            Api.Logger.Error("[ChiselGraph] {0}", e);
            Api.ShowChatMessage("[ChiselGraph] " + Status);
            dialog?.UpdateStatus();
        }
        internal void PickingError(Exception error) => Report(error);
        /// <summary>
        /// Updates only the status line, without logging or chat, unlike Report.
        /// </summary>
        public void Note(string message)
        {
            Status = message;
            dialog?.UpdateStatus();
        }
        public void Changed()
        {
            Collection.Validate();
            dirty = true;
            // Clearing saveFailed lets the next tick try saving again after any edit.
            saveFailed = false;
        }
        public void ToggleDialog()
        {
            Picking.Cancel(notify: false);
            // The dialog is created on first use and reused after that.
            dialog ??= new OverlayDialog(this);
            if (dialog.IsOpened()) dialog.TryClose();
            else dialog.Open();
        }
        public void LoadImage(string name)
        {
            // Loads first, so if loading throws, the stored image name and dirty flag stay
            // unchanged. Changed runs only when the name differs, but the note is always shown.
            Renderer.LoadImage(Folder, name, Overlay.Smooth);
            bool changed = Overlay.Image != name;
            Overlay.Image = name;
            if (changed) Changed();
            Note(L10n.Get("image-loaded", name, Renderer.ImageWidth, Renderer.ImageHeight));
        }
        public void SetSmooth(bool value)
        {
            // Reloads the texture with the new filter before the flag is stored.
            if (Overlay.Image.Length > 0) Renderer.LoadImage(Folder, Overlay.Image, value);
            Overlay.Smooth = value;
            Changed();
        }
        /// <summary>
        /// Checks run in order: confirm an active pick, require a layer, measure directed kinds
        /// immediately, require a targeted block face, and require a loaded texture for images.
        /// Anchored layers only move their origin. Otherwise the layer is anchored to the block
        /// face.
        /// </summary>
        public void PlaceTarget()
        {
            if (Picking.Active)
            {
                Picking.Confirm();
                return;
            }
            if (Collection.Layers.Count == 0)
            {
                Note(L10n.Get("place-add-first"));
                Api.ShowChatMessage("[ChiselGraph] " + Status);
                return;
            }
            if (DirectedGeometry.IsKind(Overlay.Kind))
            {
                this.BeginPicking(PickOperation.Measure, reopen: false);
                Picking.Confirm();
                return;
            }
            var selection = Api.World.Player.CurrentBlockSelection;
            if (selection?.Position == null || selection.Face == null)
            {
                Note(L10n.Get("place-target-first"));
                Api.ShowChatMessage("[ChiselGraph] " + Status);
                return;
            }
            // A TextureId of 0 means no image has been loaded into the renderer yet.
            if (Overlay.Kind == LayerKind.Image && Renderer.TextureId == 0)
            {
                Note(L10n.Get("place-image-first"));
                Api.ShowChatMessage("[ChiselGraph] " + Status);
                return;
            }
            if (Overlay.AnchorId != null)
            {
                var target = WorldPlacement.ReadTarget(Api, Overlay.PlacementCellsPerBlock, false);
                if (target == null)
                {
                    Note(L10n.Get("place-target-first"));
                    return;
                }
                this.ApplyPlacement(PointPlacement.MoveOrigin(Overlay, target.Value), reveal: true);
                Note(L10n.Get("layer-placed", ShapeAnchors.Label(Overlay)));
                return;
            }
            var position = selection.Position;
            // The face code is parsed case-insensitively. A failure throws to the caller instead
            // of going through Guard.
            if (!Enum.TryParse(selection.Face.Code, true, out Face face))
            {
                throw new InvalidOperationException(L10n.Get("error-face"));
            }
            Overlay.Anchor = new Anchor(position.X, position.Y, position.Z, position.dimension, face);
            // Clears any previous origin and offsets, so the new anchor starts flat on the
            // targeted face.
            Overlay.WorldOrigin = null;
            Overlay.OffsetU = 0;
            Overlay.OffsetV = 0;
            Overlay.OffsetN = 0;
            Overlay.Depth = 0;
            if (Overlay.Kind == LayerKind.Axes)
            {
                // Puts the symmetry centre at the middle of the face, 0.5 in both U and V.
                Overlay.SymmetryCenterU = Overlay.SymmetryCenterV = .5;
                OrientSymmetry();
            }
            Symmetry.Reset(Overlay.Id);
            Overlay.Visible = true;
            Collection.Visible = true;
            Changed();
            Note(Overlay.Kind == LayerKind.Axes ? L10n.Get("axis-placed") : L10n.Get("layer-placed", OverlayDialog.AnchorLabel(Overlay.AnchorPoint)));
            Api.ShowChatMessage("[ChiselGraph] " + Status);
            dialog?.RefreshList();
        }
        public void OrientSymmetry()
        {
            if (Overlay.Kind != LayerKind.Axes) return;
            // Uses yaw only with pitch 0, so the view direction passed to SymmetryFrame is
            // horizontal.
            var view = EntityPos.GetViewVector(0, Api.Input.MouseYaw);
            SymmetryFrame.Follow(Overlay, new Point(view.X, view.Y, view.Z));
            Changed();
        }
        public void BeginPicking(PickOperation operation, bool reopen = true)
        {
            // Closes the dialog so the mouse is free for world picking. The reopen value is passed
            // on to Picking.
            dialog?.TryClose();
            Picking.Begin(operation, reopen);
        }
        public void ApplyPlacement(Overlay next, bool reveal = false)
        {
            next.Validate();
            // Validate runs first, so an invalid placement throws even when the selection no
            // longer matches. A result for a different layer than the one now selected is dropped.
            if (Collection.Layers.Count == 0 || Overlay.Id != next.Id) return;
            var target = Overlay;
            PointPlacement.CopyTo(next, target);
            if (reveal)
            {
                target.Visible = true;
                Collection.Visible = true;
            }
            Changed();
            dialog?.RefreshState();
        }
        public void ApplyMeasure(MeasureArray measure, string id, bool reveal = false)
        {
            measure.Validate();
            if (Collection.Layers.Count == 0 || Overlay.Id != id) return;
            Overlay.Measure = measure;
            if (reveal)
            {
                Overlay.Visible = true;
                Collection.Visible = true;
            }
            Changed();
            dialog?.RefreshState();
        }
        internal void ReopenAfterPicking()
        {
            dialog ??= new OverlayDialog(this);
            dialog.Open();
        }
        public void ToggleVisibility()
        {
            Collection.Visible = !Collection.Visible;
            Changed();
            Note(Collection.Visible ? L10n.Get("collection-shown") : L10n.Get("collection-hidden"));
            dialog?.RefreshList();
        }
        public void RefreshPerformanceNotice()
        {
            // An empty array closes the HUD. Otherwise the first three entries fill it.
            var notice = Construction.Notice();
            if (notice.Length == 0)
            {
                performanceHud?.TryClose();
                return;
            }
            performanceHud ??= new PerformanceHud(Api);
            performanceHud.Update(notice[0], notice[1], notice[2]);
            if (!performanceHud.IsOpened()) performanceHud.TryOpen();
        }
        public void Save(bool retry = false)
        {
            // Skips when clean or disposed, and skips after a failure unless retry is set.
            if (!dirty || disposed || (saveFailed && !retry)) return;
            try
            {
                store.Save(Collection);
                dirty = false;
                saveFailed = false;
            }
            catch (Exception e)
            {
                saveFailed = true;
                Report(new IOException(L10n.Get("error-save", e.Message), e));
            }
        }
        public void Dispose()
        {
            if (disposed) return;
            // Must run before disposed is set, because Save returns early once disposed. Retry
            // forces one last attempt even after a failed save.
            Save(retry: true);
            disposed = true;
            Picking.Dispose();
            // Unregistered early so the tick cannot save or touch the dialog during teardown.
            Api.Event.UnregisterGameTickListener(saveListener);
            Symmetry.Dispose();
            Construction.Dispose();
            performanceHud?.Dispose();
            dialog?.Dispose();
            collectionRenderer.Dispose();
            foreach (var renderer in renderers.Values) renderer.Dispose();
            renderers.Clear();
            // Disposed last because every renderer was built with this shader.
            shader.Dispose();
        }
    }
    /// <summary>
    /// Builds the single shader program shared by all overlay renderers and rebuilds it on each
    /// engine shader reload.
    /// </summary>
    public sealed class OverlayShader : IDisposable
    {
        private readonly ICoreClientAPI api;
        private readonly Action<Exception> report;
        public IShaderProgram Program { get; private set; }
        public bool Failed { get; private set; }
        public int Generation { get; private set; }
        public OverlayShader(ICoreClientAPI api, Action<Exception> report)
        {
            this.api = api;
            this.report = report;
            // Reload is subscribed before the first build so later engine reloads rebuild the
            // program as well.
            api.Event.ReloadShader += Reload;
            Reload();
        }
        private bool Reload()
        {
            // Bumped on every attempt, even a failed one, so holders can tell the program was
            // replaced.
            Generation++;
            try
            {
                Program?.Dispose();
                Program = api.Shader.NewShaderProgram();
                Program.VertexShader = api.Shader.NewShader(EnumShaderType.VertexShader);
                Program.VertexShader.Code = ShaderSource.Vertex;

                Program.FragmentShader = api.Shader.NewShader(EnumShaderType.FragmentShader);
                Program.FragmentShader.Code = ShaderSource.Fragment;
                // Registered under a fixed name before compiling. A failed compile sets Failed and
                // is thrown so it reaches the catch below.
                api.Shader.RegisterMemoryShaderProgram("chiselgraph", Program);
                Failed = !Program.Compile();
                if (Failed) throw new InvalidOperationException(L10n.Get("error-shader"));
                return true;
            }
            catch (Exception e) { Failed = true; report(e); return false; }
        }
        public void Dispose()
        {
            // Unsubscribes so a later engine reload cannot rebuild a disposed program.
            api.Event.ReloadShader -= Reload;
            Program?.Dispose();
            Program = null;
        }
    }
}
