/*
 * Builds and runs the settings dialog for overlay layers, laying every control out on a fixed
 * logical grid 580 units wide that B scales to fit the game window. Build throws away the previous
 * composer and recomposes from scratch. It picks the performance tab, the layer library, the empty
 * hint or the layer editor, and inside the editor a content, placement or measures subtab whose
 * content depends on the selected layer's kind. The control helpers register closures in three
 * lists. Those closures push values from session.Overlay into widgets once after composing
 * (initializers), on every RefreshState (controls), and on every UpdateLabels (labels). Widget
 * callbacks mostly defer their edits through Later, which runs them under session.Guard only if no
 * rebuild, disposal or selection change happened in between. The initializing flag mutes callbacks
 * while the code itself is setting widget values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Cairo;
using ChiselGraph.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ChiselGraph;

public sealed partial class OverlayDialog : GuiDialog
{
    /// <summary>
    /// Logical width of the content area. Every x and width passed to B lives in this space and is
    /// multiplied by scale; Text and Label also clamp widths so an element never reaches past this
    /// edge.
    /// </summary>
    private const double ContentWidth = 580;
    /// <summary>
    /// Holds the collection, the selected layer (read through Settings), the status text and
    /// persistence. Edits made here are reported with session.Changed.
    /// </summary>
    private OverlaySession session;
    /// <summary>
    /// While true, the text input, switch, slider and dropdown callbacks ignore events. Code can
    /// then call SetValue on widgets without the change echoing back as a user edit. Build holds it
    /// true for its whole run, and several helpers save and restore it so nested use keeps the
    /// outer value.
    /// </summary>
    private bool initializing;
    /// <summary>
    /// Read by the tasks queued in Later so that nothing they carry runs once Dispose has been
    /// called.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// True while the layer library replaces the layer editor. The add icon toggles it; cancelling
    /// or adding a kind clears it.
    /// </summary>
    private bool adding;
    /// <summary>
    /// Subtab flags for the layer editor. The tab buttons set at most one of them; both false means
    /// the content tab. UpdateSlice skips its work when either is set, because the slice slider is
    /// built only on the content tab.
    /// </summary>
    private bool placement;
    private bool measures;
    /// <summary>
    /// Top-level tab flag. When true, Build skips the layer list and editor, and listGap is forced
    /// to 0.
    /// </summary>
    private bool performance;
    /// <summary>
    /// Key of the text input whose change handler is running. The refresh closure made by Input
    /// skips that key, so a field is not overwritten with a reformatted value while the user is
    /// still typing in it.
    /// </summary>
    private string? activeInput;
    /// <summary>
    /// Vertical shift added by B to every row at y 31 or below it. Build sets it to 0 before adding
    /// the two top tab buttons, so those stay put, and to 38 afterwards on the layers tab, which
    /// pushes the collection header and everything under it down by 38 units.
    /// </summary>
    private double contentOffset;
    private double scale;
    /// <summary>
    /// Logical height the collection list leaves unused when it holds fewer than VisibleRows
    /// layers. Example: one layer gives (4 - 1) * 31 = 93 units, which B subtracts from every row
    /// at y 199 or further down.
    /// </summary>
    private double listGap;
    /// <summary>
    /// Counter raised by every Build and by Dispose. Later compares it with the value captured when
    /// the task was queued, so actions from a composer that has since been replaced are dropped.
    /// </summary>
    private int generation;
    /// <summary>
    /// Scroll position of the layer list in logical units (31 per row). It survives rebuilds, and
    /// Build clamps it to the current list length.
    /// </summary>
    private double listScroll;
    /// <summary>
    /// Set by FollowSelection and cleared at the end of Build. Only while it is set does Build
    /// scroll the list so the selected row is visible.
    /// </summary>
    private bool followSelection;
    /// <summary>
    /// Last status string written to the "status" text. UpdateStatus skips writing when the new
    /// status equals it.
    /// </summary>
    private string displayedStatus = "";
    /// <summary>
    /// Layer list parts for the current composer. All three stay null on the performance tab or
    /// when there are no layers, and Build syncs the scrollbar only when all three are present.
    /// </summary>
    private LayerListView? layerList;
    private LayerScrollbar? listBar;
    private ElementBounds? listClip;
    /// <summary>
    /// Number of 31-unit rows the collection list shows before it needs its scrollbar.
    /// </summary>
    private const int VisibleRows = 4;
    /// <summary>
    /// Closures that copy the current Settings values into interactive widgets. RefreshState
    /// replays them while initializing is set.
    /// </summary>
    private readonly List<Action> controls = [];
    /// <summary>
    /// Closures that recompute dynamic label texts. UpdateLabels replays them, and each one caches
    /// its last text so unchanged labels are not rewritten.
    /// </summary>
    private readonly List<Action> labels = [];
    /// <summary>
    /// Closures run exactly once after Compose. They set slider ranges, enable states and starting
    /// field values, which need composed elements.
    /// </summary>
    private readonly List<Action> initializers = [];

    /// <summary>
    /// The composer being built. After a successful Build it is also SingleComposer. The helpers
    /// capture it in a local named built, so each closure keeps addressing the composer it was
    /// created for.
    /// </summary>
    private GuiComposer? composer;
    /// <summary>
    /// Library view parts. They are set only while the library is open, and UpdateLibrary does
    /// nothing unless all three are present.
    /// </summary>
    private LibraryListView? library;
    private LayerScrollbar? libraryBar;
    private ElementBounds? libraryClip;
    /// <summary>
    /// Library scroll position in logical units. BuildLibrary and a search filter both reset it to
    /// 0.
    /// </summary>
    private double libraryScroll;

    /// <summary>
    /// Adds the width and height row at logical y. Each dimension gets a typed input and two step
    /// buttons. Below that comes either the size hint (images) or the thickness control, and, for
    /// shapes whose sizing can lock, a ratio-lock switch.
    /// </summary>
    private void Dimensions(double y)
    {
        Text(L10n.Get("width"), 0, y + 2, 66, 14);
        Input("width", () => Number(Settings.Width), 67, y, 70, number => Size(number, true));
        Text(L10n.Get("height"), 290, y + 2, 66, 14);
        Input("height", () => Number(Settings.Height), 357, y, 70, number => Size(number, false));
        // Creates one arrow button. Its action reads the current dimension, computes the next size
        // with Overlay.StepSize (one block, or one voxel with Shift) bounded by
        // Settings.MaximumSize, and applies it through ShapeCatalog.Resize.
        void Step(string key, string label, double x, bool horizontal, int direction)
        {
            StepButton(key, label, x, y, 32, fine =>
            {
                double value = horizontal ? Settings.Width : Settings.Height;
                ShapeCatalog.Resize(Settings, Overlay.StepSize(value, direction, fine, Settings.MaximumSize), horizontal);
                session.Changed();
                // UpdateSlice clamps the slice index and resets the slice slider range for
                // volumes, and it returns at once for other kinds.
                UpdateSlice();
                RefreshState();
            });
        }
        Step("width-minus", "←", 145, true, -1);
        Step("width-plus", "→", 183, true, 1);
        Step("height-minus", "↓", 435, false, -1);
        Step("height-plus", "↑", 473, false, 1);
        // Image layers never get the ratio lock, whatever ShapeSizing.CanLock would return for
        // them.
        bool lockable = Settings.Kind != LayerKind.Image && ShapeSizing.CanLock(Settings);
        if (Settings.Kind == LayerKind.Image) Text(L10n.Get("size-hint"), 0, y + 33, ContentWidth, 12);
        else ThicknessControl(0, y + 34);
        if (lockable)
        {
            // Toggling the lock rebuilds the whole dialog, so every control is recomposed from the
            // new lock state.
            Switch("shape-ratio", L10n.Get("shape-ratio"), 455, y + 34, () => ShapeSizing.Locked(Settings),
                on => { ShapeSizing.Lock(Settings, on); session.Changed(); Build(); }, 90);
            composer.AddHoverText(L10n.Get("shape-ratio-hint"), Font(12), 300, B(455, y + 34, 125), "shape-ratio-hint");
        }
    }

    /// <summary>
    /// Builds the content subtab. Spiral stairs, lines and ramps, and symmetry axes each have their
    /// own builder and return early. The remaining path serves images and the generic flat and
    /// volume shapes. Non-image kinds then finish in BuildRotation, while images get the
    /// quarter-turn, mirror, granularity and resolution rows that follow.
    /// </summary>
    private void BuildContent()
    {
        if (Settings.Kind == LayerKind.SpiralStair) { BuildSpiral(); return; }
        if (DirectedGeometry.IsKind(Settings.Kind))
        {
            if (Settings.Kind == LayerKind.Ramp) BuildRamp(); else BuildLine();
            return;
        }
        if (Settings.Kind == LayerKind.Axes) { BuildSymmetry(); return; }
        bool volume = VolumeCatalog.IsVolume(Settings.Kind);
        if (Settings.Kind == LayerKind.Image)
        {
            string[] files = ImageFiles.List(session.Folder);
            // When no image is chosen yet and the folder holds files, the first file is loaded at
            // once, so a new image layer shows something.
            if (Settings.Image.Length == 0 && files.Length > 0)
                session.Guard(() => session.LoadImage(files[0]));
            List<string> choices = files.ToList();
            // The current image is kept in the list even when its file is no longer in the folder,
            // so the dropdown can still show it as selected.
            if (Settings.Image.Length > 0 && !choices.Contains(Settings.Image)) choices.Insert(0, Settings.Image);
            // An empty entry keeps the dropdown from being empty; it is shown as the image-empty
            // label, and its selection handler ignores it.
            if (choices.Count == 0) choices.Add("");
            // IndexOf returns -1 for an image not in the list; Math.Max turns that into the first
            // entry. A choice loads the file under Guard and then rebuilds the dialog.
            composer.AddDropDown(choices.ToArray(), choices.Select(file => file.Length == 0 ? L10n.Get("image-empty") : file).ToArray(),
                Math.Max(0, choices.IndexOf(Settings.Image)),
                (value, on) => { if (on && !initializing && value.Length > 0) Later(() => { session.Guard(() => session.LoadImage(value)); Build(); }); },
                B(0, 371, 370), Font(), "image");
            // Reloads the current image file from disk (if one is set) and rebuilds the dialog.
            Button("reload", L10n.Get("reload"), 380, 371, 98, () => { if (Settings.Image.Length > 0) session.Guard(() => session.LoadImage(Settings.Image)); Build(); });
            // Opens the image folder through the shell so files can be added there.
            Button("folder", L10n.Get("folder"), 488, 371, 92, () => Process.Start(new ProcessStartInfo { FileName = session.Folder, UseShellExecute = true }));
            Dimensions(417);
            Button("ratio", L10n.Get("image-ratio"), 0, 486, 155, () =>
            {
                // Sets the height from the loaded image's pixel dimensions, using
                // Settings.HeightForImage on the renderer's image size.
                Settings.Height = Settings.HeightForImage(session.Renderer.ImageWidth, session.Renderer.ImageHeight);
                session.Changed();
                RefreshState();
            });
            Switch("smooth", L10n.Get("smooth"), 180, 489, () => Settings.Smooth, session.SetSmooth, 140);
            Switch("pixelate", L10n.Get("pixelate"), 380, 489, () => Settings.Pixelate, on => { Settings.Pixelate = on; session.Changed(); }, 165);
            Switch("grid", L10n.Get("grid"), 0, 530, () => Settings.Grid, on => { Settings.Grid = on; session.Changed(); }, 130);
            Label("grid-opacity-label", 180, 532, 130, () => L10n.Get("grid-opacity", Settings.GridOpacity * 100), 12);
            // The slider works in whole percent from 0 to 100 and is stored as a fraction.
            // Example: 35 becomes GridOpacity 0.35.
            Slider("grid-opacity", 310, 530, 270, () => (int)Math.Round(Settings.GridOpacity * 100), 100, "%",
                value => { Settings.GridOpacity = value / 100.0; session.Changed(); });
        }
        else
        {
            ShapeSelector();
            // Changing the display mode rebuilds the dialog, because the reference switch, the
            // granularity dropdown and the construction row depend on it.
            Drop("display", Enum.GetValues<ShapeDisplay>(), ShapeCatalog.ModeLabel, Settings.Display, 310, 371, 270,
                mode => { Settings.Display = mode; session.Changed(); Build(); });
            if (ArchitecturalGeometry.HasBays(Settings.Kind))
            {
                Text(L10n.Get("bays"), 0, 411, 158, 14);
                Input("bays", () => Settings.Bays.ToString(), 165, 407, 65, text =>
                {
                    // Accepts whole numbers from 1 to 32. Anything else only posts a note, and
                    // Settings stays unchanged.
                    if (!int.TryParse(text, out int value) || value is < 1 or > 32)
                        session.Note(L10n.Get("error-bays"));
                    else { Settings.Bays = value; session.Changed(); UpdateLabels(); }
                });
                composer.AddHoverText(L10n.Get("bays-hint"), Font(12), 300, B(0, 407, 158), "bays-hint");
            }
            else if (Settings.Kind == LayerKind.Polygon || VolumeCatalog.HasSides(Settings.Kind))
            {
                Text(L10n.Get("sides"), 0, 411, 158, 14);
                Input("sides", () => Settings.Sides.ToString(), 165, 407, 65, text =>
                {
                    // Accepts whole numbers from 3 to 64.
                    if (!int.TryParse(text, out int value) || value is < 3 or > 64) session.Note(L10n.Get("error-sides"));
                    else
                    {
                        // The side change is tried on a copy first. If ShapeAnchors.Ensure or the
                        // resize throws inside the Guard that runs this handler, the live layer
                        // stays untouched. Only after both succeed are sides, height, span and
                        // anchor copied over.
                        var trial = Settings.Copy();
                        trial.Sides = value;
                        ShapeAnchors.Ensure(trial);
                        ShapeCatalog.Resize(trial, trial.Width, true);
                        Settings.Sides = value;
                        Settings.Height = trial.Height;
                        Settings.Span = trial.Span;
                        Settings.AnchorId = trial.AnchorId;
                        session.Changed();
                        // The trial resize can change the height, so the height field is
                        // refreshed. The rotation suggestions are rebuilt because
                        // ShapeRotation.Suggestions is computed from the layer, which now has a
                        // new side count.
                        CoupledSize(true);
                        UpdateRotationSuggestions();
                        UpdateLabels();
                    }
                });
                if (!volume) Text(L10n.Get("polygon-hint"), 265, 411, 315, 12);
            }
            else if (!volume)
            {
                // States whether the current kind has a fixed aspect ratio, based on whether
                // ShapeCatalog.Ratio returns null.
                Text(ShapeCatalog.Ratio(Settings) is null ? L10n.Get("ratio-free") : L10n.Get("ratio-locked"), 0, 411, ContentWidth, 12);
            }
            if (volume)
            {
                // Volumes with sides or bays already use the left part of this row for that input.
                // Their slice switch therefore moves to x 265 and takes the shorter label, and the
                // slider starts at 400 instead of 270.
                bool sectional = VolumeCatalog.HasSides(Settings.Kind) || ArchitecturalGeometry.HasBays(Settings.Kind);
                Switch("slice-only", sectional ? L10n.Get("slice-short") : L10n.Get("slice"), sectional ? 265 : 0, 410,
                    () => Settings.SliceOnly, on => { Settings.SliceOnly = on; session.Changed(); }, sectional ? 90 : 210);
                int x = sectional ? 400 : 270;
                int count = VolumeCatalog.SliceCount(Settings);
                // The slider shows the slice index plus one and runs from 1 to at least 2, so it
                // always has a range. Example: with one slice it spans 1 to 2 and is disabled by
                // the initializer below. The value is clamped back into 0..count-1 when stored.
                Slider("slice-index", x, 410, ContentWidth - x, () => Math.Clamp(Settings.SliceIndex, 0, VolumeCatalog.SliceCount(Settings) - 1) + 1, Math.Max(2, count),
                    " / " + count, value => { Settings.SliceIndex = Math.Clamp(value - 1, 0, VolumeCatalog.SliceCount(Settings) - 1); session.Changed(); }, 1);
                // The slider is fetched before composing, so the initializer can set its enabled
                // state once the composer is built.
                var slider = (OverlaySlider)composer.GetElement("slice-index");
                initializers.Add(() => slider.Enabled = VolumeCatalog.SliceCount(Settings) > 1);
            }
            Dimensions(449);
            if (volume)
            {
                void Step(string key, string label, double x, int direction)
                {
                    StepButton(key, label, x, 518, 32, fine =>
                    {
                        // Steps the span by one block, or by one voxel with Shift, capped at 256,
                        // and resizes along axis 2.
                        VolumeCatalog.Resize(Settings, Overlay.StepSize(Settings.Span, direction, fine, 256), 2);
                        session.Changed();
                        UpdateSlice();
                        RefreshState();
                    });
                }
                Text(L10n.Get("span"), 0, 522, 75, 14);
                Input("span", () => Number(Settings.Span), 80, 518, 70, text =>
                {
                    if (!Parse(text, out double value)) session.Note(L10n.Get("error-span-input"));
                    else { VolumeCatalog.Resize(Settings, value, 2); session.Changed(); CoupledSize(true); CoupledSize(false); UpdateSlice(); UpdateLabels(); }
                });
                Step("span-minus", "−", 160, -1);
                Step("span-plus", "+", 198, 1);
                composer.AddHoverText(L10n.Get("span-hint"), Font(12), 290, B(0, 518, 150), "span-hint");
            }
            else
            {
                Text(L10n.Get("stroke"), 0, 522, 155, 12);
                Input("stroke", () => Number(Settings.Stroke), 165, 518, 65, text =>
                {
                    // Stroke must parse and lie within 0.25 to 16; otherwise only a note is
                    // posted.
                    if (Parse(text, out double value) && value is >= 0.25 and <= 16) { Settings.Stroke = value; session.Changed(); }
                    else session.Note(L10n.Get("error-stroke"));
                });
            }
            // The reference switch is hidden for the Continuous display mode.
            if (Settings.Display != ShapeDisplay.Continuous)
                Switch("reference", L10n.Get("reference"), 265, 521, () => Settings.Reference, on => { Settings.Reference = on; session.Changed(); }, 275);
        }
        // Every kind except Image returns through BuildRotation, so the rows below are built only
        // for image layers.
        if (Settings.Kind != LayerKind.Image) { BuildRotation(); return; }
        Button("rotate", L10n.Get("rotate"), 0, 567, 180, () =>
        {
            // Each press adds a quarter turn, wrapping 3 back to 0, and swaps width and height so
            // the footprint follows the turn. Example: 12 by 5 at rotation 3 becomes 5 by 12 at
            // rotation 0.
            Settings.Rotation = (Settings.Rotation + 1) % 4;
            (Settings.Width, Settings.Height) = (Settings.Height, Settings.Width);
            session.Changed();
            RefreshState();
        });
        Switch("mirror", L10n.Get("mirror"), 205, 570, () => Settings.Mirror, on => { Settings.Mirror = on; session.Changed(); }, 154);
        if (Settings.Kind == LayerKind.Image || Settings.Display == ShapeDisplay.Chiseled)
        {
            Drop("granularity", Enum.GetValues<ChiselGrid>().OrderDescending().ToArray(),
                grid => L10n.Get("granularity-value", (int)grid), Settings.Granularity, 400, 567, 180,
                grid => { Settings.Granularity = grid; session.Changed(); UpdateSlice(); UpdateLabels(); });
            composer.AddHoverText(L10n.Get("granularity-hint"), Font(12), 280, B(400, 567, 180), "granularity-hint");
        }
        // For an image, reports the voxel grid columns and rows from VoxelGrid.From. It appends a
        // partial-edge note when the grid does not end on whole cells, and chooses the key by the
        // pixelate flag.
        Label("resolution", 0, 604, ContentWidth, () =>
        {
            if (volume)
                return session.Renderer.GeometryNotice ?? (Settings.SliceOnly
                    ? L10n.Get("volume-slice", Math.Clamp(Settings.SliceIndex, 0, VolumeCatalog.SliceCount(Settings) - 1) + 1, VolumeCatalog.SliceCount(Settings), Number(Settings.Width), Number(Settings.Height), Number(Settings.Span))
                    : L10n.Get("volume-shell", Number(Settings.Width), Number(Settings.Height), Number(Settings.Span)));
            if (Settings.Kind != LayerKind.Image && Settings.Display == ShapeDisplay.Chiseled)
                return L10n.Get("resolution-chiseled", Settings.CellsPerBlock);
            if (Settings.Kind != LayerKind.Image)
                return L10n.Get(Settings.Display == ShapeDisplay.Continuous ? "resolution-outline" : "resolution-blocks");
            var grid = VoxelGrid.From(Settings);
            return L10n.Get(Settings.Pixelate ? "resolution-image" : "resolution-grid", grid.Columns, grid.Rows) + (grid.PartialEdges ? L10n.Get("resolution-partial") : "");
        }, 12);
    }

    /// <summary>
    /// Adds the kind dropdown, limited to kinds of the current kind's family. A new kind is first
    /// applied to a copy with the vector, ratio, free dimensions, angle, pose and quarter turn
    /// reset, the anchors reset and the size re-resolved. Only after Validate passes are those
    /// fields written back, so a failed switch leaves the layer as it was. Colour, opacity and the
    /// other fields not listed are kept.
    /// </summary>
    private void ShapeSelector()
    {
        Drop("shape-kind", LayerLibrary.Kinds(LayerLibrary.Family(Settings.Kind)), ShapeCatalog.Label, Settings.Kind, 0, 371, 290, kind =>
        {
            var replacement = Settings.Copy();
            replacement.Kind = kind;
            replacement.LineVector = null;
            replacement.RatioSize = null;
            replacement.FreeDimensions = false;
            replacement.Angle = 0;
            replacement.Pose = Rotation3.Identity;
            replacement.Rotation = 0;
            ShapeAnchors.Reset(replacement);
            ShapeCatalog.Resize(replacement, replacement.Width, true);
            if (DirectedGeometry.IsKind(kind))
            {
                // Lines and ramps get a direction vector built from the width along X; ramps also
                // rise by the height along Y. Slice mode is turned off for them.
                replacement.LineVector = new(replacement.Width, kind == LayerKind.Ramp ? replacement.Height : 0, 0);
                replacement.SliceOnly = false;
            }
            replacement.Validate();
            // The name follows the new kind only while it still equals the default label of the
            // old kind, so custom names are kept.
            if (Settings.Name == ShapeCatalog.Label(Settings.Kind))
                Settings.Name = ShapeCatalog.Label(kind);
            Settings.Kind = kind;
            Settings.LineVector = replacement.LineVector;
            Settings.Width = replacement.Width;
            Settings.Height = replacement.Height;
            Settings.Span = replacement.Span;
            Settings.SliceOnly = replacement.SliceOnly;
            Settings.AnchorId = replacement.AnchorId;
            Settings.RatioSize = replacement.RatioSize;
            Settings.FreeDimensions = replacement.FreeDimensions;
            Settings.Angle = replacement.Angle;
            Settings.Pose = replacement.Pose;
            Settings.Rotation = replacement.Rotation;
            session.Changed();
            // The whole layout depends on the kind, so the dialog is rebuilt.
            Build();
        });
    }

    /// <summary>
    /// Re-clamps the slice index to the current slice count and updates the slider. Example:
    /// SliceIndex 9 with 5 slices becomes 4, and the slider shows 5 with unit " / 5". Other kinds
    /// and the other subtabs are skipped, since the slider exists only on the content tab.
    /// </summary>
    private void UpdateSlice()
    {
        if (!VolumeCatalog.IsVolume(Settings.Kind) || placement || measures) return;
        bool saved = initializing;
        // SetValues would otherwise fire the slider callback and feed the value back as an edit.
        initializing = true;
        try
        {
            int max = VolumeCatalog.SliceCount(Settings);
            Settings.SliceIndex = Math.Clamp(Settings.SliceIndex, 0, max - 1);
            var slider = (OverlaySlider)SingleComposer.GetElement("slice-index");
            slider.SetValues(Settings.SliceIndex + 1, 1, Math.Max(2, max), 1, " / " + max);
            slider.Enabled = max > 1;
        }
        finally { initializing = saved; }
    }

    /// <summary>Refreshes the other dimension field after a coupled resize.</summary>
    private void CoupledSize(bool width)
    {
        // The flag stops the refreshed field from firing Size again. Passing width true refreshes
        // the height field, and false refreshes the width field.
        initializing = true;
        try
        {
            SingleComposer.GetTextInput(width ? "height" : "width").SetValue(Number(width ? Settings.Height : Settings.Width), true);
        }
        finally { initializing = false; }
    }

    /// <summary>
    /// Applies a typed width or height. Unparsable text only posts a note. A valid number resizes
    /// through ShapeCatalog.Resize, and for volumes the span field and slice slider are refreshed
    /// as well.
    /// </summary>
    private void Size(string value, bool width)
    {
        if (!Parse(value, out double number)) { session.Note(L10n.Get("error-size-input")); return; }
        ShapeCatalog.Resize(Settings, number, width);
        session.Changed();
        CoupledSize(width);
        if (VolumeCatalog.IsVolume(Settings.Kind))
        {
            // The span field is written while initializing is set, and the previous value is
            // restored, so the write is not taken as a span edit.
            bool saved = initializing;
            initializing = true;
            try { SingleComposer.GetTextInput("span").SetValue(Number(Settings.Span), true); }
            finally { initializing = saved; }
            UpdateSlice();
        }
        UpdateLabels();
    }

    /// <summary>
    /// Example at scale 1 with one layer (listGap 93) on the layers tab (contentOffset 38): y 245
    /// maps to 245 - 93 + 38 = 190, y 33 maps to 71, and y 20 stays 20. Every coordinate and size
    /// is then multiplied by scale.
    /// </summary>
    private ElementBounds B(double x, double y, double w, double h = 28)
    {
        // Rows below the collection header move up by the room the collection
        // list leaves unused when it holds fewer than four entries.
        return ElementBounds.Fixed(x * scale, ((y >= 199 ? y - listGap : y) + (y >= 31 ? contentOffset : 0)) * scale, w * scale, h * scale);
    }

    /// <summary>
    /// Sizes of 12 and below use the muted theme colour, larger ones the text colour. The colour
    /// array is cloned so each font has its own copy.
    /// </summary>
    private CairoFont Font(float size = 14) => CairoFont.WhiteSmallText().WithFontSize((float)(size * scale)).WithColor((double[])(size <= 12 ? OverlayTheme.Muted : OverlayTheme.Text).Clone());

    /// <summary>
    /// Prints up to four decimals. Example: 0.0625 stays "0.0625", 1/3 prints "0.3333", and -0
    /// prints "0" because -0 == 0 is true.
    /// </summary>
    private static string Number(double value) => ((value == 0 ? 0 : value).ToString("0.####")); // Canonicalize -0.

    /// <summary>
    /// A comma is read as a decimal point and parsing is culture-invariant. NaN and infinities are
    /// rejected. Example: "1,5" parses as 1.5.
    /// </summary>
    private static bool Parse(string value, out double number) =>
        double.TryParse(value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) && double.IsFinite(number);

    public static string AnchorLabel(AnchorPoint point) => L10n.EnumLabel("anchor", point);

    public static string OrientationLabel(PlaneOrientation value) => L10n.EnumLabel("plane", value);

    /// <summary>
    /// Adds static text fitted to its width, which is clamped so it ends at the content edge. When
    /// fitting shortened the text, a hover text shows the full string.
    /// </summary>
    private void Text(string text, double x, double y, double w, float size = 14)
    {
        var font = Font(size);
        var bounds = B(x, y, Math.Min(w, ContentWidth - x));
        string display = UiText.Fit(text, font, bounds.fixedWidth - 2 * scale);
        composer.AddStaticText(display, font, bounds);
        if (text != display) composer.AddHoverText(text, Font(12), 320, bounds.FlatCopy());
    }

    /// <summary>
    /// Adds a dynamic text that is empty at first, with a hover text for the full string. The text
    /// is filled later by the closure registered in labels. That closure calls value() and rewrites
    /// the label and hover only when the result changed; the hover is emptied when the fitted text
    /// is complete.
    /// </summary>
    private void Label(string key, double x, double y, double w, Func<string> value, float size = 14)
    {
        var font = Font(size);
        var bounds = B(x, y, Math.Min(w, ContentWidth - x));
        composer.AddDynamicText("", font, bounds, key);
        composer.AddHoverText("", Font(12), 340, bounds.FlatCopy(), key + "-full");
        var built = composer;
        string? previous = null;
        labels.Add(() =>
        {
            string text = value();
            if (text == previous) return;
            string display = UiText.Fit(text, font, bounds.fixedWidth - 2 * scale);
            built.GetDynamicText(key).SetNewText(display, false, false, false);
            built.GetHoverText(key + "-full").SetNewText(text == display ? "" : text);
            previous = text;
        });
    }

    /// <summary>
    /// Clicks never run the action directly; Later defers it to the main thread under Guard. The
    /// text is fitted to the button width minus 12 units, and a hover with the full text is added
    /// when it was shortened.
    /// </summary>
    private void Button(string key, string text, double x, double y, double w, Action action, bool enabled = true, bool selected = false, bool textured = false)
    {
        var font = Font().WithOrientation(EnumTextOrientation.Center);
        // Clip rather than wrap so a compact tab never doubles its height.
        string display = UiText.Fit(text, font, (w - 12) * scale);
        composer.AddInteractiveElement(new OverlayButton(capi, display, font,
            () => { Later(action); return true; }, B(x, y, w), selected, textured), key);
        if (text != display) composer.AddHoverText(text, Font(12), 320, B(x, y, w), key + "-full");
        composer.GetButton(key).Enabled = enabled;
    }

    /// <summary>Holding Shift steps by one voxel, otherwise by one block.</summary>
    private void StepButton(string key, string text, double x, double y, double width, Action<bool> action)
    {
        // Shift is read at click time, before the action is deferred, so the step size matches the
        // keys held at the moment of the click.
        composer.AddInteractiveElement(new OverlayButton(capi, text, Font().WithOrientation(EnumTextOrientation.Center), () =>
        {
            bool fine = capi.Input.KeyboardKeyState[(int)GlKeys.ShiftLeft] || capi.Input.KeyboardKeyState[(int)GlKeys.ShiftRight];
            Later(() => action(fine));
            return true;
        }, B(x, y, width), false, false), key);
    }

    /// <summary>
    /// Adds a 28-unit square icon button whose action is deferred through Later, with a hover hint.
    /// </summary>
    private void Icon(string key, string icon, string hint, double x, double y, Action action)
    {
        composer.AddInteractiveElement(new LayerIconButton(capi, icon, B(x, y, 28, 28), () => Later(action)), key);
        composer.AddHoverText(hint, Font(12), 250, B(x, y, 28, 28), key + "-hint");
    }

    /// <summary>Skips refreshing the field that is currently being edited.</summary>
    private void Input(string key, Func<string> value, double x, double y, double w, Action<string> changed)
    {
        // Changes arrive while the user types. They are ignored during initializing and otherwise
        // run under Guard, with activeInput set to this key so the refresh below leaves this field
        // alone.
        composer.AddTextInput(B(x, y, w), text =>
        {
            if (initializing) return;
            session.Guard(() =>
            {
                string? saved = activeInput;
                activeInput = key;
                try { changed(text); }
                finally { activeInput = saved; }
            });
        }, Font(), key);
        var built = composer;
        // Rewrites the field from value() unless its own change handler is running. It is
        // registered both as an initializer and as a control, so it fills the field after
        // composing and on every RefreshState.
        Action refresh = () => { if (activeInput != key) built.GetTextInput(key).SetValue(value(), true); };
        controls.Add(refresh);
        initializers.Add(refresh);
    }

    /// <summary>
    /// Adds a 22-unit switch with its label starting 31 units to the right. A toggle defers the
    /// change and a following RefreshState through Later, and it is ignored while initializing.
    /// </summary>
    private void Switch(string key, string text, double x, double y, Func<bool> value, Action<bool> changed, double width = 230)
    {
        composer.AddInteractiveElement(new OverlaySwitch(capi, on => { if (!initializing) Later(() => { changed(on); RefreshState(); }); }, B(x, y, 22, 22)), key);
        Text(text, x + 31, y, width);
        var built = composer;
        Action refresh = () => built.GetSwitch(key).SetValue(value());
        controls.Add(refresh);
        initializers.Add(refresh);
    }

    /// <summary>
    /// Unlike the other controls, slider moves run straight away under Guard rather than through
    /// Later, and they update the labels afterwards. The initializer sets range, increment and unit
    /// once; the control closure then only moves the value.
    /// </summary>
    private void Slider(string key, double x, double y, double w, Func<int> value, int maximum, string unit, Action<int> changed, int minimum = 0, int increment = 1)
    {
        var slider = new OverlaySlider(capi, v => { if (!initializing) session.Guard(() => { changed(v); UpdateLabels(); }); }, B(x, y, w, 24)) { Scale = scale };
        composer.AddInteractiveElement(slider, key);
        initializers.Add(() => slider.SetValues(value(), minimum, maximum, increment, unit));
        controls.Add(() => slider.SetValue(value()));
    }

    private void Drop<T>(string key, T[] values, Func<T, string> label, T selected, double x, double y, double w, Action<T> changed) where T : struct, Enum
    {
        // Options are keyed by enum name and parsed back on selection. If the selected value is
        // not in values, IndexOf gives -1.
        composer.AddDropDown(values.Select(v => v.ToString()).ToArray(), values.Select(label).ToArray(), Array.IndexOf(values, selected), (value, on) =>
        {
            if (!initializing && on && Enum.TryParse(value, out T parsed)) Later(() => changed(parsed));
        }, B(x, y, w), Font(), key);
    }

    /// <summary>
    /// Opening always rebuilds with follow-selection, so the list scrolls to the selected layer.
    /// </summary>
    public void Open()
    {
        FollowSelection();
        TryOpen();
    }

    /// <summary>
    /// The selected layer; every editor control reads and writes this object.
    /// </summary>
    private Overlay Settings => session.Overlay;

    private void FollowSelection()
    {
        followSelection = true;
        Build();
    }

    /// <returns>Null when the element is not composed yet.</returns>
    public GuiElement? LayerControl(string key) => layerList?.Control(key);

    public override string ToggleKeyCombinationCode => "chiselgraph-settings";

    public string PlaceKey => session.PlaceKey;

    /// <summary>
    /// Falls back to "W" when the toggle hotkey or its mapping is not found.
    /// </summary>
    private string VisibilityKey => capi.Input.GetHotKeyByCode("chiselgraph-toggle")?.CurrentMapping?.ToString() ?? "W";

    /// <summary>
    /// Recomposes the whole dialog. Build computes the layout height and scale, creates a fresh
    /// composer, clears all three closure lists and raises generation, then builds the tab content.
    /// Afterwards it syncs the list scrollbar, composes, runs the initializers, swaps the new
    /// composer in and disposes the old one. initializing stays set throughout, and on any
    /// exception the new composer is disposed and the exception rethrown.
    /// </summary>
    private void Build()
    {
        float uiScale = RuntimeEnv.GUIScale;
        // Rejects a non-finite or non-positive GUI scale, and one at which the 740-unit base
        // height would exceed 8192 pixels.
        if (!double.IsFinite(uiScale) || uiScale <= 0 || 740 * uiScale > 8192) throw new InvalidOperationException(L10n.Get("error-ui-scale"));
        double padding = 2 * GuiStyle.ElementToDialogPadding;
        listGap = performance ? 0 : (VisibleRows - Math.Min(VisibleRows, session.Collection.Layers.Count)) * 31;
        contentOffset = 0;
        bool empty = session.Collection.Layers.Count == 0;
        // The construction switch row appears only for shape layers that are not drawn Continuous, on
        // the layers tab with a selection and the library closed. It adds 34 units of height.
        bool compactConstruction = !performance && !empty && !adding && Settings.Kind is not (LayerKind.Image or LayerKind.Axes) && Settings.Display is not ShapeDisplay.Continuous;
        int constructionHeight = compactConstruction ? 34 : 0;
        // Logical height before scaling: 514 on the performance tab; otherwise 240 for the empty
        // hint, or 690 plus the construction row minus listGap, plus 38 in both cases. Example:
        // two layers with the construction row give 690 + 34 - 62 + 38 = 700.
        double natural = performance ? 514 : (empty && !adding ? 240 : 690 + constructionHeight - listGap) + 38;
        // Shrink the constant logical layout so the dialog fits inside the frame.
        scale = Math.Min(1, Math.Min((capi.Render.FrameWidth / uiScale - padding - 16) / ContentWidth, (capi.Render.FrameHeight / uiScale - padding - 16) / natural));
        // Fails rather than draw the dialog below an effective scale of 0.75.
        if (scale * uiScale < 0.75) throw new InvalidOperationException(L10n.Get("error-ui-small"));
        LayerIcons.Register(capi.Gui.Icons);
        var dialog = new ElementBounds().WithSizing(ElementSizing.FitToChildren).WithAlignment(EnumDialogArea.RightMiddle);
        var content = B(0, 0, ContentWidth, natural).WithFixedPadding(GuiStyle.ElementToDialogPadding);
        composer = GuiComposer.CreateEmpty(capi);
        composer.Clear(dialog);
        composer.DialogName = "chiselgraph-settings";
        // The old closures address the previous composer, so they are dropped before any new
        // control registers.
        controls.Clear();
        labels.Clear();
        initializers.Clear();
        initializing = true;
        // Raising generation here makes every action queued for the old composer a no-op.
        generation++;
        try
        {
        composer.AddShadedDialogBG(content, true, 1, 0.95f);
        OverlayTheme.Panel(composer, content, false, true);
        var title = Font(16);
        string heading = UiText.Fit(L10n.Get("title"), title, ContentWidth * scale + padding - 92);
        composer.AddDialogTitleBar(heading, () => Later(() => TryClose()), title).BeginChildElements(content);
        // The tab buttons are added while contentOffset is still 0, so they stay at y 31 while the
        // rows added after the offset is set move down.
        Button("tab-layers", L10n.Get("tab-layers"), 0, 31, 285, () => { performance = false; Build(); }, true, !performance, true);
        Button("tab-performance", L10n.Get("tab-performance"), 295, 31, 285, () => { performance = true; Build(); }, true, performance, true);
        // Cleared here because BuildList does not run on the performance tab, and stale references
        // would point at a disposed composer.
        layerList = null;
        listBar = null;
        listClip = null;
        if (!performance)
        {
            contentOffset = 38;
            BuildList();
        }
        library = null;
        libraryBar = null;
        libraryClip = null;
        if (performance) BuildPerformance();
        else if (adding) BuildLibrary();
        else if (empty)
        {
            Text(L10n.Get("empty-add"), 0, 27 + 228, ContentWidth, 14);
            Text(L10n.Get("empty-undo"), 0, 27 + 264, ContentWidth, 12);
        }
        else
        {
            OverlayTheme.Panel(composer, B(-8, 236, 596, 76), false, false);
            OverlayTheme.Panel(composer, B(-8, 253 + 109, 596, 263 + constructionHeight), false, false);
            Text(L10n.Get("name"), 0, 27 + 218, 48, 14);
            Input("name", () => Settings.Name, 52, 27 + 215, 372, text =>
            {
                // Names must be non-blank, at most 60 characters and free of control characters.
                if (string.IsNullOrWhiteSpace(text) || text.Length > 60 || text.Any(char.IsControl))
                { session.Note(L10n.Get("error-name")); return; }
                Settings.Name = text;
                session.Changed();
                // The list shows layer names, so it is refreshed in place instead of rebuilding
                // the dialog.
                layerList?.Refresh();
            });
            Switch("visible", L10n.Get("visible"), 458, 245, () => Settings.Visible, on =>
            {
                Settings.Visible = on;
                session.Changed();
                // Visibility changes rebuild the dialog.
                Build();
            }, 70);
            Label("opacity-label", 0, 284, 130, () => L10n.Get("opacity", Settings.Opacity * 100), 14);
            Slider("opacity", 130, 282, 260, () => (int)Math.Round(Settings.Opacity * 100), 100, "%",
                value => { Settings.Opacity = value / 100.0; session.Changed(); }, 0, 1);
            Text(L10n.Get("color"), 408, 284, 90, 12);
            Input("color", () => Settings.Color, 495, 280, 85, text =>
            {
                // Accepts exactly six hex digits with an optional leading '#', stored in upper
                // case. Example: "#ff8800" is stored as "FF8800"; "fff" is rejected with a note.
                string hex = text.Trim().TrimStart('#');
                if (hex.Length != 6 || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out _))
                { session.Note(L10n.Get("error-color-input")); return; }
                Settings.Color = hex.ToUpperInvariant();
                session.Changed();
            });
            // The content tab is named after the layer family: image, volume, symmetry or shape.
            Button("tab-content", Settings.Kind == LayerKind.Image ? L10n.Get("tab-image") : VolumeCatalog.IsVolume(Settings.Kind) ? L10n.Get("tab-volume") : Settings.Kind == LayerKind.Axes ? L10n.Get("tab-symmetry") : L10n.Get("tab-shape"), 0, 324, 185,
                () => { placement = measures = false; Build(); }, true, !placement && !measures, true);
            Button("tab-placement", L10n.Get("tab-placement"), 195, 324, 185, () => { placement = true; measures = false; Build(); }, true, placement, true);
            Button("tab-measures", L10n.Get("tab-measures"), 390, 324, 190, () => { measures = true; placement = false; Build(); }, true, measures, true);
            // Exactly one subtab builder runs, chosen by the measures flag first and then the
            // placement flag.
            if (measures) BuildMeasures();
            else if (placement) BuildPlacement();
            else BuildContent();
            if (compactConstruction)
            {
                Switch("construction", L10n.Get("construction"), 0, 635, () => Settings.Construction,
                    on => { Settings.Construction = on; session.Changed(); }, 210);
                composer.AddHoverText(L10n.Get("construction-hint"), Font(12), 380, B(0, 635, 240), "construction-hint");
                // With construction on, the label shows the construction status for this layer;
                // otherwise it shows the legend.
                Label("construction-status", 260, 637, 320, () => Settings.Construction ? session.Construction.Status(Settings.Id) : L10n.Get("construction-legend"), 12);
            }
            // The button closes the dialog before acting. On the measures tab it starts array
            // picking, for lines and ramps measure picking, and otherwise it prints the placement
            // help to chat.
            Button("place", measures ? L10n.Get("measure-pick") : DirectedGeometry.IsKind(Settings.Kind) ? L10n.Get("pick-start") : L10n.Get("place-button", PlaceKey), 0, 637 + constructionHeight, 270, () =>
            {
                TryClose();
                if (measures) session.BeginPicking(PickOperation.Array, true);
                else if (DirectedGeometry.IsKind(Settings.Kind)) session.BeginPicking(PickOperation.Measure, true);
                else capi.ShowChatMessage("[ChiselGraph] " + L10n.Get("place-help", PlaceKey, OrientationLabel(Settings.Orientation)));
            });
            Button("remove", L10n.Get("detach"), 285, 637 + constructionHeight, 295, () =>
            {
                // Detaching clears the anchor, the world origin, both measure points and array
                // repetition, and keeps every other setting.
                Settings.Anchor = null;
                Settings.WorldOrigin = null;
                Settings.Measure = Settings.Measure with { A = null, B = null, Repeat = false };
                session.Changed();
                session.Note(L10n.Get("detached"));
                RefreshState();
            });
        }
        // The status line sits under whichever layout is shown: performance, empty hint, or editor
        // with its optional construction row.
        int statusY = performance ? 27 + 463 : empty && !adding ? 27 + 323 : 27 + 645 + constructionHeight;
        composer.AddDynamicText("", Font(12), B(0, statusY, ContentWidth, 18), "status");
        composer.AddHoverText("", Font(12), 380, B(0, statusY, ContentWidth, 18), "status-full");
        composer.EndChildElements();
        dialog.CalcWorldBounds();
        // Runs after CalcWorldBounds, because UpdateLibrary reads the clip's inner height.
        UpdateLibrary();
        if (layerList is not null && listBar is not null && listClip is not null)
        {
            // Scrollbar heights are in pixels: the visible clip height against the full list of
            // 31-unit rows times scale and GUI scale.
            listBar.SetHeights((float)(listClip.InnerHeight), (float)(session.Collection.Layers.Count * 31 * scale * uiScale));
            // The clip height converted back into logical units.
            double visibleUnits = listClip.InnerHeight / (scale * uiScale);
            // Only explicit collection actions pull the list to the newly
            // selected layer; ordinary clicks leave the viewport where the
            // user placed it so a different row can still be chosen.
            if (followSelection && !empty)
            {
                int selectedTop = session.Collection.Layers.IndexOf(Settings) * 31;
                // Example: 124 visible units, listScroll 0 and the selected row at index 5 (top
                // 155): since 155 + 31 > 124, listScroll becomes 62 so the row's bottom edge is
                // just visible.
                if (selectedTop < listScroll) listScroll = selectedTop;
                else if (selectedTop + 31 > listScroll + visibleUnits) listScroll = selectedTop + 31 - visibleUnits;
            }
            // Clamps to the list length so removing layers never leaves the view scrolled past the
            // end.
            listScroll = Math.Clamp(listScroll, 0, Math.Max(0, session.Collection.Layers.Count * 31 - visibleUnits));
            listBar.CurrentYPosition = (float)(listScroll * scale * uiScale);
            // This callback fires while initializing is set, so the scrollbar handler moves the
            // list without writing listScroll back.
            listBar.TriggerChanged();
        }
        followSelection = false;
        // Refuses bounds smaller than 8 pixels or larger than eight 2048-square surfaces before
        // composing.
        if (dialog.OuterWidth < 8 || dialog.OuterHeight < 8 || dialog.OuterWidth * dialog.OuterHeight > 2048d * 2048d * 8)
            throw new InvalidOperationException(L10n.Get("error-ui-bounds"));
        composer.Compose(false);
        // Runs after Compose, since the initializers set values on composed elements.
        foreach (var initializer in initializers) initializer();
        layerList?.Refresh();
        var previous = SingleComposer;
        // The new composer takes over before the old one is disposed, so SingleComposer never
        // refers to a disposed composer here.
        SingleComposer = composer;
        previous?.Dispose();
        // Forces UpdateStatus to write into the new composer's status text even when the status
        // string has not changed (a status set during the build went to the old composer).
        displayedStatus = null;
        RefreshState();
        }
        catch
        {
            // Disposes the composer being built and rethrows; the finally block still clears
            // initializing.
            composer.Dispose();
            throw;
        }
        finally { initializing = false; }
    }

    /// <summary>
    /// Does nothing until a composer is composed. It replays the control closures with input muted,
    /// restoring the previous flag, then refreshes labels and the status.
    /// </summary>
    public void RefreshState()
    {
        if (SingleComposer?.Composed != true) return;
        bool saved = initializing;
        initializing = true;
        try { foreach (var c in controls) c(); }
        finally { initializing = saved; }
        UpdateLabels();
        UpdateStatus();
    }

    /// <summary>
    /// Only relabels while the dialog is open, so diagnostic updates do not touch a hidden dialog.
    /// </summary>
    public void RefreshDiagnostics()
    {
        if (IsOpened()) UpdateLabels();
    }

    /// <summary>
    /// Rebuilds through Later, so the rebuild is dropped if another rebuild or a selection change
    /// happens first.
    /// </summary>
    public void RefreshList()
    {
        if (SingleComposer?.Composed is true) Later(Build);
    }

    private void UpdateLabels()
    {
        if (SingleComposer?.Composed is not true) return;
        foreach (var c in labels) c();
        layerList?.Refresh();
    }

    public void UpdateStatus()
    {
        if (SingleComposer?.Composed != true) return;
        // Read-only mode overrides every other status message.
        string status = session.ReadOnly ? L10n.Get("read-only") : session.Status;
        if (status == displayedStatus) return;
        // The status is fitted to 578 logical units; the hover carries the full text.
        double width = 578 * scale;
        SingleComposer.GetDynamicText("status").SetNewText(UiText.Fit(status, Font(12), width), false, false, false);
        SingleComposer.GetHoverText("status-full").SetNewText(status);
        displayedStatus = status;
    }

    /// <summary>Runs an action on the main thread unless the dialog was rebuilt or disposed, or the selection changed meanwhile.</summary>
    private void Later(Action action)
    {
        // Generation and selection are captured when the action is queued. Example: a click
        // followed by a rebuild before the main thread runs the task leaves expected behind
        // generation, so the action is skipped.
        int expected = generation;
        string? selected = session.Collection.SelectedId;
        capi.Event.EnqueueMainThreadTask(() =>
        {
            // Every deferred action runs under session.Guard, so exceptions thrown by the actions below
            // reach the guard instead of the event queue.
            if (!disposed && expected == generation && selected == session.Collection.SelectedId) session.Guard(action);
        }, "chiselgraph-dialog");
    }

    public override void OnGuiClosed()
    {
        // Closing the dialog always saves the session.
        session.Save(true);
        base.OnGuiClosed();
    }

    public override void Dispose()
    {
        // A second Dispose returns at once. Raising generation makes any queued Later task skip
        // its action.
        if (disposed) return;
        TryClose();
        disposed = true;
        generation++;
        base.Dispose();
    }

    /// <summary>
    /// Adds a labelled number field with minus and plus step buttons and a units hint. Typed values
    /// must pass Overlay.ValidSize up to 256, or be exactly 0 when allowZero is set; the error
    /// names the lower bound 0 or 0.0625. Steps use Overlay.StepSize with the same 256 cap.
    /// </summary>
    private void DimensionControl(string key, string label, double x, double y, Func<double> get, Action<double> set, bool allowZero = false)
    {
        Text(label, x, y + 3, 110, 12);
        Input(key, () => Number(get()), x + 114, y, 62, text =>
        {
            if (!Parse(text, out double value) || (!allowZero || value != 0) && !Overlay.ValidSize(value, 256)) session.Note(L10n.Get("error-number-range", label, allowZero ? "0" : "0.0625", "256"));
            else { set(value); RefreshState(); }
        });
        foreach (int direction in new[] { -1, 1 })
            StepButton(key + (direction < 0 ? "-minus" : "-plus"), direction < 0 ? "−" : "+", x + (direction < 0 ? 183 : 217), y, 28,
                fine => { set(Overlay.StepSize(get(), direction, fine, 256)); RefreshState(); });
        composer.AddHoverText(L10n.Get("size-hint"), Font(12), 300, B(x, y, 245), key + "-units");
    }

    private void ThicknessControl(double x, double y)
    {
        // Thickness allows 0.
        DimensionControl("thickness", L10n.Get("thickness"), x, y, () => Settings.Thickness, value => { Settings.Thickness = value; session.Changed(); }, true);
        // Lines get their own wording of the thickness hint.
        composer.AddHoverText(L10n.Get(Settings.Kind == LayerKind.Line ? "thickness-line-hint" : "thickness-hint"), Font(12), 340, B(x, y, 110), "thickness-help");
    }

    /// <summary>
    /// Builds the ramp content tab. Run, rise and heading are edited through RampDimensions and
    /// applied with EditVector, which keeps the start point fixed. The rise field shows the
    /// absolute vertical component, and the descending switch holds its sign.
    /// </summary>
    private void BuildRamp()
    {
        ShapeSelector();
        Drop("display", Enum.GetValues<ShapeDisplay>(), ShapeCatalog.ModeLabel, Settings.Display, 310, 371, 270, mode =>
        { Settings.Display = mode; session.Changed(); Build(); });
        DimensionControl("ramp-run", L10n.Get("ramp-run"), 0, 409, () => DirectedGeometry.Run(Settings),
            value => EditVector(RampDimensions.WithRun(Settings, value)));
        DimensionControl("ramp-rise", L10n.Get("height"), 290, 409, () => Math.Abs(DirectedGeometry.Direction(Settings).Y),
            value => EditVector(RampDimensions.WithRise(Settings, value)));
        DimensionControl("span", L10n.Get("width"), 0, 447, () => Settings.Span, value => { Settings.Span = value; session.Changed(); });
        Text(L10n.Get("ramp-heading"), 290, 451, 95, 12);
        Input("ramp-heading", () => Number(RampDimensions.Heading(Settings)), 389, 447, 65, text =>
        {
            // Headings within ±36000 degrees are applied; other or unparsable input is ignored
            // without a note.
            if (Parse(text, out double heading) && Math.Abs(heading) <= 36000) SetHeading(heading);
        });
        // The first entry only labels the list. Picking one of the others sets the heading to 0,
        // 90, 180 or 270 degrees through Later.
        composer.AddDropDown(new[] { "custom", "0", "90", "180", "270" }, new[]
        { L10n.Get("rotation-suggestions"), L10n.Get("cardinal-east"), L10n.Get("cardinal-south"), L10n.Get("cardinal-west"), L10n.Get("cardinal-north") }, 0,
            (value, on) => { if (!initializing && on && value != "custom") Later(() => SetHeading(double.Parse(value))); }, B(464, 447, 116), Font(12), "ramp-heading-suggestions");
        composer.AddHoverText(L10n.Get("ramp-heading-hint"), Font(12), 280, B(290, 447, 290), "ramp-heading-help");
        ThicknessControl(0, 485);
        Switch("ramp-descending", L10n.Get("ramp-descending"), 290, 488, () => DirectedGeometry.Direction(Settings).Y < 0,
            SetDescent, 120);
        Button("line-reverse", L10n.Get("line-reverse"), 445, 485, 135, ReverseLine);
        PointButton("pick-measure", L10n.Get("pick-measure"), 0, 523, 270, PickOperation.Measure, L10n.Get("pick-points-hint", PlaceKey));
        Switch("reverse-depth", L10n.Get("line-other-side"), 290, 526, () => Settings.ReverseExtrusion, on => { Settings.ReverseExtrusion = on; session.Changed(); }, 230);
        Switch("reference", L10n.Get("reference-short"), 0, 568, () => Settings.Reference, on => { Settings.Reference = on; session.Changed(); }, 160);
        // Depth picking is enabled only once the layer is anchored; PointButton re-evaluates this
        // on every RefreshState.
        PointButton("pick-depth", L10n.Get("line-width"), 190, 565, 190, PickOperation.Depth, L10n.Get("pick-depth-hint"), () => Settings.Anchor is not null);
        Drop("granularity", Enum.GetValues<ChiselGrid>().OrderDescending().ToArray(), grid => L10n.Get("granularity-value", (int)grid), Settings.Granularity, 400, 565, 180,
            grid => { Settings.Granularity = grid; session.Changed(); });
        Label("line-metrics", 0, 604, ContentWidth, () => session.Renderer.GeometryNotice ?? WorldPlacement.Describe(Settings), 12);
    }

    private void SetHeading(double heading)
    {
        EditVector(RampDimensions.WithHeading(Settings, heading));
        RefreshState();
    }

    private void SetDescent(bool on)
    {
        var direction = DirectedGeometry.Direction(Settings);
        // Keeps the vertical magnitude and sets its sign from the switch. Example: Y of 3 becomes
        // -3 when descending is turned on.
        EditVector(direction with { Y = Math.Abs(direction.Y) * (on ? -1 : 1) });
    }

    /// <summary>Exchanges the terminal points of a line or ramp.</summary>
    private void ReverseLine()
    {
        var reversed = Settings.Copy();
        // The former end point becomes the new origin.
        var direction = DirectedGeometry.Direction(reversed);
        // Only anchored layers move their origin. The new origin is old origin plus direction, and
        // the vector is negated, so the segment covers the same points.
        if (reversed.Anchor is not null) reversed.WorldOrigin = DirectedGeometry.Origin(reversed) + direction;
        reversed.LineVector = direction * -1;
        // The depth remains on the right side of the supplied travel direction.
        if (reversed.Kind == LayerKind.Ramp) reversed.ReverseExtrusion = !reversed.ReverseExtrusion;
        // Applied as one placement, so the origin, vector and extrusion side change together.
        session.ApplyPlacement(reversed, false);
        RefreshState();
    }

    /// <summary>
    /// Builds the collection header, the clipped layer list with its scrollbar and, unless the
    /// library is open, the move, duplicate and undo row. Selecting or toggling a layer rebuilds
    /// without scrolling the list; removing, moving, duplicating and undoing rebuild and follow the
    /// selection.
    /// </summary>
    private void BuildList()
    {
        Label("collection-label", 0, 33, 490, () => L10n.Get("layers-count", session.Collection.Layers.Count) + (session.Collection.Visible ? "" : L10n.Get("layers-hidden")), 14);
        Icon("global-visible", session.Collection.Visible ? "chiselgraph-eye" : "chiselgraph-hidden", L10n.Get("visibility-hint", VisibilityKey), 507, 31, () =>
        {
            session.ToggleVisibility();
            Build();
        });
        Icon("add", "plus", L10n.Get("add-hint"), 547, 31, () => { adding = !adding; Build(); });
        layerList = null;
        listBar = null;
        listClip = null;
        if (session.Collection.Layers.Count > 0)
        {
            // The clipped parent supplies the four-layer viewport.
            var clip = B(0, 68, 550, Math.Min(VisibleRows, session.Collection.Layers.Count) * 31);
            listClip = clip;
            composer.BeginClip(clip);
            // The list element itself is sized for up to VisibleRows + 2 rows; the clip limits
            // what is visible.
            var layerBounds = ElementBounds.Fixed(0, 0, 550 * scale, Math.Min(VisibleRows + 2, session.Collection.Layers.Count) * 31 * scale);
            var list = new LayerListView(capi, layerBounds, clip, scale, session.Collection,
                action => Later(action),
                id => { session.Select(id); Build(); },
                id => { session.ToggleLayer(id); Build(); },
                id => { session.Remove(id); FollowSelection(); });
            layerList = list;
            composer.AddInteractiveElement(list, "layer-list");
            composer.EndClip();
            var bar = new LayerScrollbar(capi, value =>
            {
                // The scrollbar reports pixels; dividing by scale times GUI scale turns them into
                // logical list units.
                list.Scroll(value / (scale * RuntimeEnv.GUIScale), false);
                if (!initializing) listScroll = value / (scale * RuntimeEnv.GUIScale);
            }, B(560, 68, 18, Math.Min(VisibleRows, session.Collection.Layers.Count) * 31), clip);
            listBar = bar;
            composer.AddInteractiveElement(bar, "layer-scroll");
        }
        if (!adding)
        {
            // -1 when the list is empty. Move up is enabled only below the first row, and move
            // down only above the last.
            int selected = session.Collection.Layers.Count > 0 ? session.Collection.Layers.IndexOf(Settings) : -1;
            Button("move-up", "↑", 0, 199, 28, () => { session.Move(-1); FollowSelection(); }, selected > 0);
            Button("move-down", "↓", 34, 199, 28, () => { session.Move(1); FollowSelection(); }, selected < session.Collection.Layers.Count - 1);
            Button("duplicate", L10n.Get("duplicate"), 75, 199, 104, () => { session.Duplicate(); FollowSelection(); }, selected >= 0);
            Button("undo-delete", L10n.Get("undo"), 189, 199, 90, () => { session.UndoDelete(); FollowSelection(); }, session.CanUndoDelete);
            // Shows the scroll hint beyond four layers, the empty hint with none, and the
            // selection hint otherwise.
            Text(session.Collection.Layers.Count > VisibleRows ? L10n.Get("scroll-hint") : session.Collection.Layers.Count == 0 ? L10n.Get("empty-list") : L10n.Get("selection-hint"), 310, 202, 270, 12);
        }
    }

    /// <returns>Null when the element is not composed yet.</returns>
    public GuiElement? LibraryControl(string key) => library?.Control(key);

    private void BuildLibrary()
    {
        Text(L10n.Get("library-search"), 0, 202, 90, 12);
        // Filtering is deferred and resets the scroll, so the filtered results are shown from the
        // top.
        Input("library-search", () => library?.Search ?? "", 95, 199, 375, text =>
        { Later(() => { library?.Filter(text); libraryScroll = 0; UpdateLibrary(); }); });
        Button("library-cancel", L10n.Get("cancel"), 480, 199, 100, () => { adding = false; Build(); });
        OverlayTheme.Panel(composer, B(-8, 236, 596, 417), false, false);
        libraryClip = B(0, 243, 550, 403);
        composer.BeginClip(libraryClip);
        libraryScroll = 0;
        // Choosing a kind adds a layer, closes the library, returns to the content subtab and
        // rebuilds with the list following the new selection.
        library = new LibraryListView(capi, ElementBounds.Fixed(0, 0, 550 * scale, 403 * scale), libraryClip, scale,
            action => Later(action), kind =>
            {
                session.Add(kind);
                adding = placement = measures = false;
                FollowSelection();
            }, UpdateLibrary);
        composer.AddInteractiveElement(library, "library-list");
        composer.EndClip();
        libraryBar = new LayerScrollbar(capi, value =>
        {
            // Converts the scrollbar's pixel value into logical library units before scrolling the
            // view.
            libraryScroll = value / (scale * RuntimeEnv.GUIScale);
            library.Scroll(libraryScroll, false);
        }, B(560, 243, 18, 403), libraryClip);
        composer.AddInteractiveElement(libraryBar, "library-scroll");
    }

    /// <summary>
    /// Clamps the library scroll to its 31-unit rows and resizes the scrollbar. The content height
    /// counts at least one row, so an empty filter still gives the bar a nonzero height.
    /// </summary>
    private void UpdateLibrary()
    {
        if (library is null || libraryBar is null || libraryClip is null) return;
        double uiScale = scale * RuntimeEnv.GUIScale;
        double visibleUnits = libraryClip.InnerHeight / uiScale;
        libraryScroll = Math.Clamp(libraryScroll, 0, Math.Max(0, library.TotalRows * 31 - visibleUnits));
        libraryBar.SetHeights((float)libraryClip.InnerHeight, (float)(Math.Max(1, library.TotalRows) * 31 * uiScale));
        libraryBar.CurrentYPosition = (float)(libraryScroll * uiScale);
        libraryBar.TriggerChanged();
        library.Scroll(libraryScroll, true);
    }

    private void SetMeasure(MeasureArray next)
    {
        // Measure edits go through the session so they are tied to this layer's id; afterwards
        // only the labels are refreshed.
        session.ApplyMeasure(next, Settings.Id, false);
        UpdateLabels();
    }

    /// <summary>
    /// Builds the measures tab: pick buttons, guides and snap choices, editable coordinates for
    /// points A and B, distance and midpoint readouts, array settings (not for Axes layers), swap
    /// and clear buttons, and a summary of the planned array.
    /// </summary>
    private void BuildMeasures()
    {
        PointButton("measure-pick", L10n.Get("measure-pick"), 0, 371, 175, PickOperation.Array, L10n.Get("pick-points-hint", PlaceKey));
        Switch("measure-guides", L10n.Get("measure-guides"), 190, 374, () => Settings.Measure.Guides,
            on => SetMeasure(Settings.Measure with { Guides = on }), 90);
        composer.AddDropDown(new[] { "centers", "surface" }, new[] { L10n.Get("measure-centers"), L10n.Get("measure-surface") }, Settings.Measure.BlockCenters ? 0 : 1,
            (value, on) => { if (!initializing && on) Later(() => SetMeasure(Settings.Measure with { BlockCenters = value == "centers" })); }, B(325, 371, 255), Font(12), "measure-snap");
        void PointRow(bool first, double y)
        {
            string prefix = first ? "measure-a" : "measure-b";
            PointButton(prefix, first ? "A" : "B", 0, y, 75, first ? PickOperation.ArrayA : PickOperation.ArrayB, L10n.Get(first ? "measure-pick-a" : "measure-pick-b"));
            for (int i = 0; i < 3; i++)
            {
                int coordinate = i;
                // Re-reads the point on every call, so the closures below always see the latest
                // measure.
                WorldPoint? current() => first ? Settings.Measure.A : Settings.Measure.B;
                string axisLabel = coordinate == 0 ? "X" : coordinate == 1 ? "Y" : "Z";
                Text(axisLabel, 88 + i * 166, y + 4, 14, 12);
                Input(prefix + i, () => current() is { } p ? Number(coordinate == 0 ? p.Position.X : coordinate == 1 ? p.Position.Y : p.Position.Z) : "",
                    103 + i * 166, y, 145, text =>
                {
                    if (!Parse(text, out double value)) { session.Note(L10n.Get("error-pick-position")); return; }
                    var other = first ? Settings.Measure.B : Settings.Measure.A;
                    var playerPos = capi.World.Player.Entity.Pos;
                    // The edited point starts from this point, then from the other point, and then
                    // from the centre of the player's block. Example: a player at X 10.7 starts at
                    // X 10.5.
                    Core.Point position = (current() ?? other)?.Position ?? new Core.Point(Math.Floor(playerPos.X) + .5, Math.Floor(playerPos.Y) + .5, Math.Floor(playerPos.Z) + .5);
                    position = coordinate == 0 ? position with { X = value } : coordinate == 1 ? position with { Y = value } : position with { Z = value };
                    // Dimension and face are taken from the existing points first; after that the
                    // dimension comes from the player and the face from the anchor, defaulting to
                    // Up.
                    var point = new WorldPoint(position, (current() ?? other)?.Dimension ?? playerPos.Dimension, current()?.Face ?? Settings.Anchor?.Face ?? Face.Up);
                    SetMeasure(Settings.Measure.WithPoint(first, point));
                });
            }
        }
        PointRow(true, 411);
        PointRow(false, 449);
        Label("measure-distance", 0, 485, ContentWidth, () =>
        {
            var array = Settings.Measure;
            if (!array.Ready) return L10n.Get("measure-empty");
            string text = L10n.Get("measure-distance", array.Distance);
            // When a whole block count exists, the blocks between the ends are that count minus 2,
            // not below 0. Example: 5 blocks have 3 between them. Otherwise the raw delta is
            // shown.
            if (array.BlockCount() is { } blocks) text += L10n.Get("measure-blocks", blocks, Math.Max(0, blocks - 2));
            else text += L10n.Get("measure-delta", array.Delta.X, array.Delta.Y, array.Delta.Z);
            return text;
        }, 12);
        Label("measure-middle", 0, 510, ContentWidth, () =>
        {
            var array = Settings.Measure;
            if (!array.Ready) return "";
            var middle = array.Midpoint;
            int count = array.CentralBlocks().Length;
            // Adds a note when one or two central blocks lie at the midpoint.
            return L10n.Get("measure-middle", middle.X, middle.Y, middle.Z) + (count == 1 ? L10n.Get("measure-one-middle") : count > 1 ? L10n.Get("measure-two-middle") : "");
        }, 12);
        if (Settings.Kind != LayerKind.Axes)
        {
            Switch("array-repeat", L10n.Get("array-repeat"), 0, 543, () => Settings.Measure.Repeat,
                value => SetMeasure(Settings.Measure with { Repeat = value }), 128);
            Drop("array-mode", Enum.GetValues<ArrayMode>(), mode => L10n.EnumLabel("array-mode", mode), Settings.Measure.Mode, 177, 539, 175,
                mode => { SetMeasure(Settings.Measure with { Mode = mode }); Build(); });
            Switch("array-ends", L10n.Get("array-ends"), 371, 543, () => Settings.Measure.IncludeEnds,
                value => SetMeasure(Settings.Measure with { IncludeEnds = value }), 178);
            composer.AddHoverText(L10n.Get("array-ends-hint"), Font(12), 380, B(371, 539, 209), "array-ends-hint");
            // The mode fixes whether the field and step buttons edit the copy count or the
            // spacing.
            bool byCount = Settings.Measure.Mode == ArrayMode.Count;
            double value() => byCount ? Settings.Measure.Count : Settings.Measure.Spacing;
            void set(double number)
            {
                // Counts must be whole numbers from 1 to int.MaxValue. Both callers run inside
                // session.Guard, which receives the exception.
                if (byCount && (number != Math.Truncate(number) || number is < 1 or > int.MaxValue))
                    throw new InvalidDataException(L10n.Get("error-array"));
                // Counts are stored as int after the check above; spacing is stored unchanged.
                SetMeasure(byCount ? Settings.Measure with { Count = (int)number } : Settings.Measure with { Spacing = number });
            }
            Text(L10n.Get(byCount ? "array-count" : "array-spacing"), 0, 578, 94, 12);
            Input("array-value", () => Number(value()), 100, 573, 124, text =>
            { if (Parse(text, out double number)) set(number); else session.Note(L10n.Get("error-array")); });
            // Counts step by 1 and never go below 1. Spacing steps by 1, or by 0.0625 with Shift,
            // and never goes below 0.0625. Example: spacing 1 with Shift becomes 0.9375.
            StepButton("array-minus", "−", 234, 573, 28, fine => { set(Math.Max(byCount ? 1 : .0625, value() - (fine && !byCount ? .0625 : 1))); RefreshState(); });
            // Counts are capped at int.MaxValue and spacing at 1e9.
            StepButton("array-plus", "+", 270, 573, 28, fine => { set(Math.Min(byCount ? int.MaxValue : 1e9, value() + (fine && !byCount ? .0625 : 1))); RefreshState(); });
        }
        else Text(L10n.Get("measure-only"), 0, 545, ContentWidth, 12);
        Button("measure-swap", L10n.Get("measure-swap"), 326, 573, 124, () =>
        {
            // Swapping exchanges A and B and keeps every other array setting.
            SetMeasure(Settings.Measure with { A = Settings.Measure.B, B = Settings.Measure.A });
            RefreshState();
        });
        Button("measure-clear", L10n.Get("measure-clear"), 460, 573, 120, () =>
        {
            SetMeasure(Settings.Measure with { A = null, B = null, Repeat = false });
            RefreshState();
        });
        Label("array-summary", 0, 606, ContentWidth, () =>
        {
            // Axes layers and measures without both points show no summary.
            if (Settings.Kind == LayerKind.Axes || !Settings.Measure.Ready) return "";
            var plan = ArrayPlan.From(Settings.Measure);
            string text = L10n.Get("array-summary", plan.Count, plan.Step, plan.Start);
            // Notes are added when the plan rounds to the layer's grid, when copies may merge, and
            // when the renderer hit the draw budget.
            if (plan.Rounded(ArrayPlan.Grid(Settings))) text += L10n.Get("array-rounded", ArrayPlan.Grid(Settings));
            if (plan.MayMerge(ArrayPlan.Grid(Settings))) text += L10n.Get("array-merged");
            if (session.Renderer.ArrayLimited) text += L10n.Get("array-limited", ArrayPlan.DrawBudget);
            return text;
        }, 12);
    }

    /// <summary>
    /// Builds the performance tab. Each setting has a field and a slider, and both replace the
    /// whole PerformanceOptions record with a with-copy before saving and refreshing. The tab also
    /// has diagnostics labels for the selected layer and a reset button.
    /// </summary>
    private void BuildPerformance()
    {
        void Setting(string key, double y, Func<int> value, int min, int max, int step, Func<int, PerformanceOptions> change)
        {
            Text(L10n.Get(key), 0, y + 3, 250, 14);
            Input(key, () => Number(value()), 260, y, 90, text =>
            {
                // Typed values must be whole numbers within the setting's range; otherwise a note
                // shows that range.
                if (!int.TryParse(text, out int number) || number < min || number > max) session.Note(L10n.Get("performance-valid-range", min, max));
                else { session.Collection.Performance = change(number); session.Changed(); RefreshState(); }
            });
            Slider(key + "-slider", 375, y + 2, 205, value, max, "", number =>
            {
                session.Collection.Performance = change(number);
                session.Changed();
                RefreshState();
            }, min, step);
        }
        OverlayTheme.Panel(composer, B(-8, 85, 596, 94), false, false);
        OverlayTheme.Panel(composer, B(-8, 195, 596, 190), false, false);
        Setting("performance-radius", 103, () => session.Collection.Performance.RenderRadius, PerformanceOptions.MinRadius, PerformanceOptions.MaxRadius, 1, value => session.Collection.Performance with { RenderRadius = value });
        Text(L10n.Get("performance-radius-hint"), 0, 145, ContentWidth, 12);
        Setting("performance-budget", 212, () => session.Collection.Performance.DetailBudget, PerformanceOptions.MinBudget, PerformanceOptions.MaxBudget, 1024, value => session.Collection.Performance with { DetailBudget = value });
        Text(L10n.Get("performance-budget-hint"), 0, 250, ContentWidth, 12);
        Setting("performance-focus", 285, () => session.Collection.Performance.FocusRadius, 0, PerformanceOptions.MaxFocusRadius, 1, value => session.Collection.Performance with { FocusRadius = value });
        Text(L10n.Get("performance-focus-hint"), 0, 323, ContentWidth, 12);
        Text(L10n.Get("performance-lod-legend"), 40, 355, 540, 12);
        // Draws three short horizontal dashes, each 0.55 of a third of the area wide, as the
        // legend sample; the line width scales with the area height.
        composer.AddStaticCustomDraw(B(0, 355, 30, 18), (ctx, _, bounds) =>
        {
            ctx.SetSourceRGBA(0.78, 0.59, 1, 1);
            ctx.LineWidth = 2 * bounds.InnerHeight / 18;
            for (int i = 0; i < 3; i++)
            {
                ctx.MoveTo(bounds.drawX + i * bounds.InnerWidth / 3, bounds.drawY + bounds.InnerHeight / 2);
                ctx.LineTo(bounds.drawX + (i + .55) * bounds.InnerWidth / 3, bounds.drawY + bounds.InnerHeight / 2);
            }
            ctx.Stroke();
        });
        Label("performance-diagnostics", 0, 400, ContentWidth, () =>
        {
            // Shows the idle text when there are no layers or no diagnostics for the selected
            // layer.
            if (session.Collection.Layers.Count == 0 || session.Construction.Diagnostics(Settings.Id) is not { } d) return L10n.Get("performance-idle");
            return L10n.Get("performance-stats", d.Detailed, d.Approximate, d.Outside);
        }, 12);
        Label("performance-usage", 0, 424, ContentWidth, () =>
        {
            if (session.Collection.Layers.Count == 0 || session.Construction.Diagnostics(Settings.Id) is not { } d) return L10n.Get("performance-saved");
            return L10n.Get("performance-usage", d.Segments, session.Collection.Performance.DetailBudget);
        }, 12);
        Button("performance-reset", L10n.Get("performance-reset"), 0, 454, 285, () =>
        {
            // Resets every performance option to its defaults at once.
            session.Collection.Performance = new PerformanceOptions();
            session.Changed();
            RefreshState();
        });
    }

    /// <summary>
    /// The button closes the dialog and starts picking. Its enabled predicate is checked once at
    /// build and again on every RefreshState.
    /// </summary>
    private void PointButton(string key, string text, double x, double y, double width, PickOperation operation, string hint, Func<bool>? enabled = null)
    {
        Button(key, text, x, y, width, () => { TryClose(); session.BeginPicking(operation, true); }, enabled?.Invoke() ?? true);
        var button = composer.GetButton(key);
        controls.Add(() => button.Enabled = enabled?.Invoke() ?? true);
        composer.AddHoverText(hint, Font(12), 350, B(x, y, width), key + "-hint");
    }

    private void PointSnap(double x, double y, double width)
    {
        Text(L10n.Get("point-snap"), x, y + 3, 85, 12);
        // A null SnapToGrid counts as grid, since only an explicit false selects blocks.
        composer.AddDropDown(new[] { "blocks", "grid" }, new[] { L10n.Get("point-snap-blocks"), L10n.Get("point-snap-grid") },
            Settings.SnapToGrid != false ? 1 : 0,
            (value, on) =>
            {
                if (!initializing && on) { Settings.SnapToGrid = value == "grid"; session.Changed(); }
            }, B(x + 90, y, width - 90), Font(12), "point-snap");
    }

    /// <summary>
    /// Applies a new line or ramp vector. For an anchored layer the origin is pinned to its current
    /// position, so only the end point moves. Validate runs on the copy before the session applies
    /// it.
    /// </summary>
    private void EditVector(Core.Point vector)
    {
        var edit = Settings.Copy();
        var start = DirectedGeometry.Origin(edit);
        edit.LineVector = vector;
        // Scale changes the terminal points, not the fixed first point.
        if (edit.Anchor is not null) edit.WorldOrigin = start;
        edit.Validate();
        session.ApplyPlacement(edit, false);
        UpdateLabels();
    }

    /// <summary>
    /// Builds the line content tab: an X, Y and Z field with step buttons for each vector
    /// component, a length field, horizontal and vertical presets, reversal, thickness, reference
    /// and granularity.
    /// </summary>
    private void BuildLine()
    {
        ShapeSelector();
        Drop("display", Enum.GetValues<ShapeDisplay>(), ShapeCatalog.ModeLabel, Settings.Display, 310, 371, 270,
            mode => { Settings.Display = mode; session.Changed(); Build(); });
        void Component(int axis, string key, string label, double x)
        {
            Text(label, x, 412, 180, 12);
            Input(key, () => Number(DirectedGeometry.Direction(Settings) is var d ? axis == 0 ? d.X : axis == 1 ? d.Y : d.Z : 0), x, 439, 104, text =>
            {
                if (Parse(text, out double number))
                {
                    var vector = DirectedGeometry.Direction(Settings);
                    var edited = axis == 0 ? vector with { X = number } : axis == 1 ? vector with { Y = number } : vector with { Z = number };
                    EditVector(edited);
                }
                else session.Note(L10n.Get("error-line-vector"));
            });
            void Step(string suffix, int direction)
                => StepButton(key + suffix, direction < 0 ? "−" : "+", x + (direction < 0 ? 112 : 148), 439, 28,
                    fine => { var vector = DirectedGeometry.Direction(Settings);
                        // Each step moves one component by 1, or by 0.0625 with Shift, clamped to
                        // ±256.
                        var edited = axis == 0 ? vector with { X = Math.Clamp(vector.X + direction * (fine ? .0625 : 1), -256, 256) }
                            : axis == 1 ? vector with { Y = Math.Clamp(vector.Y + direction * (fine ? .0625 : 1), -256, 256) }
                            : vector with { Z = Math.Clamp(vector.Z + direction * (fine ? .0625 : 1), -256, 256) };
                        EditVector(edited);
                        RefreshState(); });
            Step("-minus", -1);
            Step("-plus", 1);
        }
        Component(0, "line-x", L10n.Get("line-x"), 0);
        Component(1, "line-y", L10n.Get("line-y"), 200);
        Component(2, "line-z", L10n.Get("line-z"), 400);
        composer.AddHoverText(L10n.Get("line-delta-hint"), Font(12), 360, B(0, 410, ContentWidth, 59), "line-delta-help");
        Text(L10n.Get("length"), 0, 485, 100, 14);
        Input("line-length", () => Number(DirectedGeometry.Length(Settings)), 105, 481, 145, text =>
        {
            if (Parse(text, out double length) && length >= .0625)
            {
                // Scales the vector to the typed length. Example: (3, 4, 0) has length 5; entering
                // 10 gives (6, 8, 0). Lengths below 0.0625 are rejected.
                EditVector(DirectedGeometry.Direction(Settings) * (length / DirectedGeometry.Length(Settings)));
                RefreshState();
            }
            else session.Note(L10n.Get("error-line-vector"));
        });
        PointButton("pick-measure", L10n.Get("pick-measure"), 280, 481, 300, PickOperation.Measure, L10n.Get("pick-points-hint", PlaceKey));
        // The presets keep the current length, capped at 256, and point it along +X or +Y.
        Button("line-horizontal", L10n.Get("line-horizontal"), 0, 521, 180, () => { EditVector(new(Math.Min(256, DirectedGeometry.Length(Settings)), 0, 0)); RefreshState(); });
        Button("line-vertical", L10n.Get("line-vertical-button"), 195, 521, 180, () => { EditVector(new(0, Math.Min(256, DirectedGeometry.Length(Settings)), 0)); RefreshState(); });
        Button("line-reverse", L10n.Get("line-reverse"), 390, 521, 190, ReverseLine);
        ThicknessControl(0, 567);
        Switch("reference", L10n.Get("reference-short"), 260, 570, () => Settings.Reference, on => { Settings.Reference = on; session.Changed(); }, 104);
        Drop("granularity", Enum.GetValues<ChiselGrid>().OrderDescending().ToArray(), grid => L10n.Get("granularity-value", (int)grid), Settings.Granularity, 400, 567, 180,
            grid => { Settings.Granularity = grid; session.Changed(); });
        Label("line-metrics", 0, 604, ContentWidth, () => session.Renderer.GeometryNotice ?? WorldPlacement.Describe(Settings), 12);
    }

    /// <summary>
    /// Builds line placement: editable world coordinates for the origin and the destination, each
    /// with a pick button, then snap and granularity choices, depth picking for ramps and measure
    /// picking. The destination can be picked only after the layer is anchored.
    /// </summary>
    private void BuildLinePlacement()
    {
        void PointRow(bool end, double y)
        {
            string key = end ? "point-b" : "point-a";
            PointButton(key, L10n.Get(end ? "pick-destination" : "pick-origin"), 0, y, 125, end ? PickOperation.Destination : PickOperation.Origin, L10n.Get(end ? "pick-destination-hint" : "pick-origin-hint"), () => !end || Settings.Anchor is not null);
            // The destination is the origin plus the direction vector.
            Core.Point point() => DirectedGeometry.Origin(Settings) + (end ? DirectedGeometry.Direction(Settings) : default);
            for (int i = 0; i < 3; i++)
            {
                int coordinate = i;
                Input(key + i, () => Number(point() is var p ? coordinate == 0 ? p.X : coordinate == 1 ? p.Y : p.Z : 0), 140 + i * 150, y, 140, text =>
                {
                    if (!Parse(text, out double value)) { session.Note(L10n.Get("error-pick-position")); return; }
                    var p = point();
                    p = coordinate == 0 ? p with { X = value } : coordinate == 1 ? p with { Y = value } : p with { Z = value };
                    // The dimension comes from the anchor or the player, and the face defaults to
                    // South when there is no anchor.
                    var world = new WorldPoint(p, Settings.Anchor?.Dimension ?? capi.World.Player.Entity.Pos.Dimension, Settings.Anchor?.Face ?? Face.South);
                    // Origin edits move the whole line; destination edits go through
                    // PointPlacement.Destination.
                    session.ApplyPlacement(end ? PointPlacement.Destination(Settings, world) : PointPlacement.MoveOrigin(Settings, world), false);
                    UpdateLabels();
                });
            }
        }
        Text("X", 140, 375, 130, 12);
        Text("Y", 290, 375, 130, 12);
        Text("Z", 440, 375, 130, 12);
        PointRow(false, 409);
        PointRow(true, 447);
        PointSnap(0, 493, 330);
        Drop("granularity", Enum.GetValues<ChiselGrid>().OrderDescending().ToArray(), grid => L10n.Get("granularity-value", (int)grid),
            Settings.Granularity, 365, 493, 215, grid => { Settings.Granularity = grid; session.Changed(); });
        if (Settings.Kind == LayerKind.Ramp)
            PointButton("pick-depth", L10n.Get("line-width"), 0, 537, 270, PickOperation.Depth, L10n.Get("pick-depth-hint"), () => Settings.Anchor is not null);
        // Without the ramp depth button, the measure button takes the full row.
        PointButton("pick-measure", L10n.Get("pick-measure"), Settings.Kind == LayerKind.Ramp ? 285 : 0, 537, Settings.Kind == LayerKind.Ramp ? 295 : 580, PickOperation.Measure,
            L10n.Get("pick-points-hint", PlaceKey));
        Label("line-metrics", 0, 591, ContentWidth, () => WorldPlacement.Describe(Settings), 12);
    }

    /// <summary>
    /// Adds the rotation rows shared by shapes, volumes and spiral stairs. Callers may pass their
    /// own resolution text and mirror label. Volumes choose a rotation axis, flat shapes show a
    /// label instead, and every kind gets a step angle, suggestions, turn buttons, reset and
    /// mirror.
    /// </summary>
    private void BuildRotation(Func<string>? resolution = null, string? mirrorLabel = null)
    {
        bool volume = VolumeCatalog.IsVolume(Settings.Kind);
        if (volume)
        {
            Drop("rotation-axis", Enum.GetValues<RotationAxis>(), axis => L10n.Get("rotation-axis", axis), Settings.RotationAxis, 0, 558, 100,
                axis => { Settings.RotationAxis = axis; session.Changed(); });
        }
        else Text(L10n.Get("rotation-step"), 0, 561, 100, 12);
        Input("rotation-angle", () => Number(Settings.RotationStep), 110, 558, 65, text =>
        {
            // The step angle must be greater than 0 and at most 360.
            if (!Parse(text, out double angle) || angle <= 0 || angle > 360) session.Note(L10n.Get("error-angle"));
            else { Settings.RotationStep = angle; session.Changed(); }
        });
        double[] suggestions = ShapeRotation.Suggestions(Settings);
        // Suggestions are keyed by index, and the handler reads the list again when it runs, so
        // the chosen angle comes from the current suggestions.
        composer.AddDropDown(new[] { "custom" }.Concat(Enumerable.Range(0, suggestions.Length).Select(i => i.ToString())).ToArray(),
            new[] { L10n.Get("rotation-suggestions") }.Concat(suggestions.Select(angle => Number(angle) + "°")).ToArray(), 0,
            (value, on) =>
            {
                if (!initializing && on && value != "custom") Later(() =>
                {
                    Settings.RotationStep = ShapeRotation.Suggestions(Settings)[int.Parse(value)];
                    session.Changed();
                    RefreshState();
                });
            }, B(185, 558, 140), Font(), "rotation-suggestion");
        composer.AddHoverText(L10n.Get("rotation-hint"), Font(12), 350, B(0, 558, 325), "rotation-hint");
        // Turns by the step angle around the chosen axis, then reclamps the slice in case the turn
        // changed the slice count.
        void Turn(int sign)
        {
            ShapeRotation.Turn(Settings, Settings.RotationAxis, sign * Settings.RotationStep);
            session.Changed();
            UpdateSlice();
            RefreshState();
        }
        Button("rotate-minus", "−", 335, 558, 34, () => Turn(-1));
        Button("rotate", "+", 379, 558, 34, () => Turn(1));
        Button("rotation-reset", L10n.Get("rotation-reset"), 425, 558, 155, () =>
        {
            ShapeRotation.Reset(Settings);
            session.Changed();
            UpdateSlice();
            RefreshState();
        });
        Switch("mirror", mirrorLabel ?? L10n.Get("mirror"), 0, 597, () => Settings.Mirror, on => { Settings.Mirror = on; session.Changed(); }, 165);
        if (Settings.Display is ShapeDisplay.Chiseled)
        {
            Drop("granularity", Enum.GetValues<ChiselGrid>().OrderDescending().ToArray(), grid => L10n.Get("granularity-value", (int)grid), Settings.Granularity, 190, 592, 170,
                grid => { Settings.Granularity = grid; session.Changed(); UpdateSlice(); UpdateLabels(); });
        }
        // The label moves right and narrows when the granularity dropdown takes part of the row.
        Label("resolution", Settings.Display is ShapeDisplay.Chiseled ? 375 : 200, 595, Settings.Display is ShapeDisplay.Chiseled ? 205 : 380, () =>
        {
            if (session.Renderer.GeometryNotice is { } notice) return notice;
            if (resolution is not null) return resolution();
            // For flat shapes the angle is shown without the quarter turns and wrapped into 0 to
            // 360. Example: Angle 30 with Rotation 1 gives -60, then 300.
            return volume ?
                Settings.SliceOnly ? L10n.Get("volume-slice", Math.Clamp(Settings.SliceIndex, 0, VolumeCatalog.SliceCount(Settings) - 1) + 1, VolumeCatalog.SliceCount(Settings), Number(Settings.Width), Number(Settings.Height), Number(Settings.Span))
                    : L10n.Get("volume-shell", Number(Settings.Width), Number(Settings.Height), Number(Settings.Span))
                : L10n.Get("rotation-current", (((Settings.Angle - Settings.Rotation * 90) % 360) + 360) % 360);
        }, 12);
    }

    /// <summary>
    /// Rebuilds the suggestion list in the composed dialog after a change it depends on and selects
    /// the "custom" entry again, with input muted so no angle is applied.
    /// </summary>
    private void UpdateRotationSuggestions()
    {
        bool saved = initializing;
        initializing = true;
        try
        {
            var suggestions = ShapeRotation.Suggestions(Settings);
            var dropDown = SingleComposer.GetDropDown("rotation-suggestion");
            dropDown.SetList(new[] { "custom" }.Concat(Enumerable.Range(0, suggestions.Length).Select(i => i.ToString())).ToArray(),
                new[] { L10n.Get("rotation-suggestions") }.Concat(suggestions.Select(angle => Number(angle) + "°")).ToArray());
            dropDown.SetSelectedIndex(0);
        }
        finally { initializing = saved; }
    }

    /// <summary>
    /// Builds the spiral stair tab. It holds the diameters and height, the turns, passage, rise and
    /// thickness, slicing, a clearance readout and the shared rotation rows, with a stair summary
    /// passed in as the resolution text.
    /// </summary>
    private void BuildSpiral()
    {
        ShapeSelector();
        Drop("display", Enum.GetValues<ShapeDisplay>(), ShapeCatalog.ModeLabel, Settings.Display, 310, 371, 270,
            mode => { Settings.Display = mode; session.Changed(); Build(); });
        void Dimension(string key, string label, int axis, double x)
        {
            Text(label, x, 411, 65, 12);
            Input(key, () => Number(axis == 0 ? Settings.Width : axis == 1 ? Settings.Height : Settings.Span), x + 68, 407, 58, text =>
            {
                if (!Parse(text, out double number)) { session.Note(L10n.Get("error-size-input")); return; }
                VolumeCatalog.Resize(Settings, number, axis);
                session.Changed();
                UpdateSlice();
                RefreshState();
            });
            // Steps each dimension through Overlay.StepSize up to 256 and resizes along its axis.
            void Step(string suffix, int direction) => StepButton(key + suffix, direction < 0 ? "−" : "+", x + (direction < 0 ? 131 : 161), 407, 25,
                fine => { VolumeCatalog.Resize(Settings, Overlay.StepSize(axis == 0 ? Settings.Width : axis == 1 ? Settings.Height : Settings.Span, direction, fine, 256), axis); session.Changed(); UpdateSlice(); RefreshState(); });
            Step("-minus", -1);
            Step("-plus", 1);
        }
        Dimension("width", L10n.Get("spiral-diameter-x"), 0, 0);
        Dimension("height", L10n.Get("spiral-diameter-y"), 1, 197);
        Dimension("span", L10n.Get("height"), 2, 394);
        void Setting(string key, string label, double x, double y, double labelWidth, double inputWidth, Func<double> value, Action<Overlay, double> change)
        {
            Text(label, x, y + 4, labelWidth - 5, 12);
            Input(key, () => Number(value()), x + labelWidth, y, inputWidth, text =>
            {
                if (!Parse(text, out double number)) { session.Note(L10n.Get("error-number")); return; }
                // Each value is applied to a copy and validated first; if Validate throws, the
                // handler stops and the live layer stays unchanged.
                var trial = Settings.Copy();
                change(trial, number);
                trial.Validate();
                change(Settings, number);
                session.Changed();
                RefreshState();
            });
        }
        Setting("spiral-turns", L10n.Get("spiral-turns"), 0, 442, 68, 58, () => Settings.SpiralTurns, (layer, v) => layer.SpiralTurns = v);
        void Step(string key, string label, double x, int direction)
        {
            Button(key, label, x, 442, 25, () => session.Guard(() =>
            {
                // Turns move by a quarter and are clamped to 0.125 to 32. Example: 0.25 minus one
                // step becomes 0, which is clamped to 0.125.
                Settings.SpiralTurns = Math.Clamp(Settings.SpiralTurns + direction * .25, .125, 32);
                session.Changed();
                RefreshState();
            }));
        }
        Step("spiral-turns-minus", "−", 131, -1);
        Step("spiral-turns-plus", "+", 161, 1);
        Switch("shape-ratio", L10n.Get("shape-ratio"), 210, 445, () => ShapeSizing.Locked(Settings), on => { ShapeSizing.Lock(Settings, on); session.Changed(); }, 115);
        composer.AddHoverText(L10n.Get("shape-ratio-hint"), Font(12), 300, B(210, 442, 160), "shape-ratio-hint");
        if (Settings.Display != ShapeDisplay.Continuous)
            Switch("reference", L10n.Get("reference"), 400, 445, () => Settings.Reference, on => { Settings.Reference = on; session.Changed(); }, 149);
        // The field shows the passage width, which is stored as a fraction of the smaller
        // diameter. Example: width 6, height 4 and a passage of 1 store 1 * 2 / 4 = 0.5.
        Setting("spiral-passage", L10n.Get("spiral-passage"), 0, 478, 68, 58, () => new SpiralStair(Settings).PassageWidth, (layer, v) => layer.SpiralPassage = v * 2 / Math.Min(layer.Width, layer.Height));
        Setting("spiral-rise", L10n.Get("spiral-rise"), 151, 478, 106, 58, () => Settings.SpiralStepHeight, (layer, v) => layer.SpiralStepHeight = v);
        Setting("spiral-thickness", L10n.Get("spiral-thickness"), 378, 478, 115, 87, () => Settings.SpiralThickness, (layer, v) => layer.SpiralThickness = v);
        composer.AddHoverText(L10n.Get("spiral-stairs-hint"), Font(12), 390, B(0, 478, ContentWidth), "spiral-stairs-hint");
        Switch("slice-only", L10n.Get("slice-short"), 0, 518, () => Settings.SliceOnly, on => { Settings.SliceOnly = on; session.Changed(); }, 78);
        int count = VolumeCatalog.SliceCount(Settings);
        // Same slice slider scheme as volumes: one-based, with a range of at least 1 to 2,
        // disabled when there is only one slice.
        Slider("slice-index", 113, 518, 160, () => Math.Clamp(Settings.SliceIndex, 0, VolumeCatalog.SliceCount(Settings) - 1) + 1, Math.Max(2, count), " / " + count,
            value => { Settings.SliceIndex = Math.Clamp(value - 1, 0, VolumeCatalog.SliceCount(Settings) - 1); session.Changed(); }, 1);
        var slider = (OverlaySlider)composer.GetElement("slice-index");
        initializers.Add(() => slider.Enabled = VolumeCatalog.SliceCount(Settings) > 1);
        Label("spiral-clearance", 290, 521, 290, () =>
        {
            var spiral = new SpiralStair(Settings);
            // Shows the headroom when the stair has one, otherwise only the pitch with the open
            // wording.
            return spiral.Headroom is { } headroom
                ? L10n.Get("spiral-clearance", Number(spiral.Pitch), Number(headroom))
                : L10n.Get("spiral-clearance-open", Number(spiral.Pitch));
        }, 12);
        composer.AddHoverText(L10n.Get("spiral-dimensions-hint"), Font(12), 390, B(0, 407, ContentWidth), "spiral-dimensions-hint");
        BuildRotation(() =>
        {
            var spiral = new SpiralStair(Settings);
            string text = L10n.Get("spiral-summary", spiral.Steps, Number(spiral.Rise), Number(spiral.Pitch), spiral.Headroom is { } headroom ? Number(headroom) : L10n.Get("spiral-open"));
            return text + (Settings.Display != ShapeDisplay.Continuous ? L10n.Get("spiral-grid-summary", Number(spiral.GridRise)) : "");
        }, L10n.Get("spiral-reverse"));
    }

    /// <summary>
    /// Builds the symmetry tab. The labels for the depth and reach fields are chosen from the
    /// plane's orientation relative to the effective face, so the wording says above, below or
    /// height where the plane is horizontal or vertical. Source, display and angle changes rebuild
    /// the dialog.
    /// </summary>
    private void BuildSymmetry()
    {
        Switch("symmetry-markers", L10n.Get("symmetry-markers"), 0, 374, () => Settings.SymmetryMarkers, on => { Settings.SymmetryMarkers = on; session.Changed(); }, 226);
        Drop("symmetry-direction", SymmetryControls.Sources(Settings), direction => SymmetryControls.SourceLabel(Settings, direction), Settings.Symmetry, 270, 371, 310,
            direction => { SymmetryControls.SetSource(Settings, direction); session.Changed(); Build(); });
        composer.AddHoverText(L10n.Get("symmetry-source-hint"), Font(12), 330, B(270, 371, 310), "symmetry-source-hint");
        // With symmetry off, the layout counts as vertical.
        bool vertical = SymmetryLayout.IsVertical(Settings) || Settings.Symmetry == SymmetryDirection.Off;
        var basis = Geometry.Basis(Geometry.EffectiveFace(Settings));
        // Positive when the face normal points up and negative when it points down; it decides the
        // above and below labels.
        double up = basis.Normal.Y;
        var normal = SymmetryFrame.Normal(Settings);
        var along = basis.Normal.Cross(normal);
        // Adds one field with steps. Input outside the range, and non-whole input for integral
        // fields, is rejected with a note. An integral depth may not become 0 while the opposite
        // depth is already 0, so at least one side keeps some depth.
        void PlaneDepth(string key, string label, double x, double y, Func<double> get, Action<double> set, double minimum, double maximum, bool integral = false)
        {
            Text(label, x, y + 3, 113, 12);
            Input(key, () => Number(get()), x + 114, y, 62, text =>
            {
                if (!Parse(text, out double value) || value < minimum || value > maximum || integral && value != Math.Truncate(value))
                { session.Note(L10n.Get(integral ? "error-integer-range" : "error-number-range", label, Number(minimum), Number(maximum))); return; }
                if (integral && value == 0 && (key == "symmetry-front" ? Settings.SymmetryBack : Settings.SymmetryFront) == 0)
                { session.Note(L10n.Get("symmetry-empty-depth")); return; }
                set(value);
                session.Changed();
                UpdateLabels();
            });
            foreach (int direction in new[] { -1, 1 })
                StepButton(key + (direction < 0 ? "-minus" : "-plus"), direction < 0 ? "−" : "+", x + (direction < 0 ? 183 : 217), y, 28,
                    fine => { double value = Math.Clamp(get() + direction * (fine && !integral ? .0625 : 1), minimum, maximum);
                        if (integral && value == 0 && (key == "symmetry-front" ? Settings.SymmetryBack : Settings.SymmetryFront) == 0) return;
                        set(value);
                        session.Changed();
                        RefreshState(); });
        }
        // Reach is half of the width (vertical layouts) or of the height. Example: a reach of 3
        // stores a width of 6. The label says height when the plane normal is vertical within
        // 1e-6.
        PlaneDepth("symmetry-reach", L10n.Get(Math.Abs(normal.Y) > .999999 ? "symmetry-height-side" : "symmetry-reach"),
            0, 407, () => (vertical ? Settings.Width : Settings.Height) / 2, value => { if (vertical) Settings.Width = 2 * value; else Settings.Height = 2 * value; }, .5, 128);
        PlaneDepth("symmetry-length", L10n.Get(Math.Abs(along.Y) > .999999 ? "symmetry-height" : "symmetry-length"),
            290, 407, () => vertical ? Settings.Height : Settings.Width, value => { if (vertical) Settings.Height = value; else Settings.Width = value; }, 1, 256);
        composer.AddHoverText(L10n.Get("symmetry-reach-hint"), Font(12), 300, B(0, 407, 245), "symmetry-reach-hint");
        // On an upward face the front depth is labelled above and the back below; on a downward
        // face the labels swap.
        PlaneDepth("symmetry-front", L10n.Get(up > 0 ? "symmetry-above" : up < 0 ? "symmetry-below" : "symmetry-front"),
            0, 443, () => Settings.SymmetryFront, value => Settings.SymmetryFront = (int)value, 0, SymmetryLayout.MaxDepth, true);
        PlaneDepth("symmetry-back", L10n.Get(up > 0 ? "symmetry-below" : up < 0 ? "symmetry-above" : "symmetry-back"),
            290, 443, () => Settings.SymmetryBack, value => Settings.SymmetryBack = (int)value, 0, SymmetryLayout.MaxDepth, true);
        composer.AddHoverText(L10n.Get("symmetry-depth-hint", SymmetryLayout.MaxDepth), Font(12), 320, B(0, 443, ContentWidth), "symmetry-depth-hint");
        Drop("symmetry-display", Enum.GetValues<ShapeDisplay>(), display => display == ShapeDisplay.Continuous ? L10n.Get("symmetry-exact") : ShapeCatalog.ModeLabel(display),
            SymmetryFrame.Display(Settings), 0, 479, 195,
            display =>
            {
                Settings.SymmetryDisplay = display;
                // Details are drawn for every display mode except blocks.
                Settings.SymmetryDetails = display != ShapeDisplay.Blocks;
                session.Changed();
                Build();
            });
        // Granularity shares this row with the display mode and the reference switch.
        Drop("granularity", Enum.GetValues<ChiselGrid>().OrderDescending().ToArray(), grid => L10n.Get("granularity-value", (int)grid), Settings.Granularity, 205, 479, 175,
            grid => { Settings.Granularity = grid; session.Changed(); });
        Switch("symmetry-reference", L10n.Get("symmetry-reference"), 397, 482, () => Settings.SymmetryReference, on => { Settings.SymmetryReference = on; session.Changed(); }, 150);
        composer.AddHoverText(L10n.Get("symmetry-display-hint"), Font(12), 340, B(0, 479, 195), "symmetry-display-hint");
        composer.AddHoverText(L10n.Get("symmetry-reference-hint"), Font(12), 300, B(397, 479, 183), "symmetry-reference-hint");
        composer.AddHoverText(L10n.Get("symmetry-precision-hint"), Font(12), 300, B(205, 479, 175), "granularity-hint");
        Switch("symmetry-excess", L10n.Get("symmetry-excess"), 0, 516, () => Settings.SymmetryExcess, on => { Settings.SymmetryExcess = on; session.Changed(); }, 220);
        Switch("grid", L10n.Get("grid"), 0, 550, () => Settings.Grid, on => { Settings.Grid = on; session.Changed(); }, 64);
        Slider("grid-opacity", 95, 550, 98, () => (int)Math.Round(Settings.GridOpacity * 100), 100, L10n.Get("grid-percent-unit"),
            value => { Settings.GridOpacity = value / 100.0; session.Changed(); });
        Switch("symmetry-distances", L10n.Get("symmetry-distances"), 365, 550, () => Settings.SymmetryDistances,
            on => { Settings.SymmetryDistances = on; session.Changed(); }, 184);
        Button("rotate", L10n.Get("symmetry-rotate"), 0, 581, 105, () =>
        {
            // Each press adds 90 degrees through SymmetryControls.SetAngle, then rebuilds the
            // dialog.
            SymmetryControls.SetAngle(Settings, Settings.SymmetryAngle + 90);
            session.Changed();
            Build();
        });
        Switch("symmetry-volume", L10n.Get("symmetry-volume"), 204, 550, () => Settings.SymmetryVolume, on => { Settings.SymmetryVolume = on; session.Changed(); }, 120);
        composer.AddHoverText(L10n.Get("symmetry-volume-hint"), Font(12), 320, B(204, 550, 151), "symmetry-volume-hint");
        Text(L10n.Get("vegetation"), 117, 585, 76, 12);
        Slider("vegetation-opacity", 198, 584, 115, () => (int)Math.Round(Settings.VegetationOpacity * 100), 100, "%",
            value => { Settings.VegetationOpacity = value / 100.0; session.Changed(); });
        composer.AddHoverText(L10n.Get("vegetation-hint"), Font(12), 340, B(117, 581, 196), "vegetation-hint");
        Text(L10n.Get("snow"), 326, 585, 60, 12);
        Slider("snow-opacity", 390, 584, 190, () => (int)Math.Round(Settings.SnowOpacity * 100), 100, "%",
            value => { Settings.SnowOpacity = value / 100.0; session.Changed(); });
        composer.AddHoverText(L10n.Get("snow-hint"), Font(12), 340, B(326, 581, 254), "snow-hint");
        composer.AddHoverText(L10n.Get("symmetry-legend"), Font(12), 300, B(0, 513, ContentWidth), "symmetry-legend-hint");
        // Without a source direction, the label asks for one; otherwise it shows the symmetry
        // status for this layer.
        Label("resolution", 0, 613, ContentWidth, () =>
            Settings.Symmetry == SymmetryDirection.Off ? L10n.Get("symmetry-choose-source") : session.Symmetry.Status(Settings.Id), 11);
    }
}
