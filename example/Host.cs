/*
 * Runs the mod's client side from a text script and plays the game's part around it. The
 * constructor points the config folder, world and player at the given values, starts the mod and
 * fires LevelFinalize. After that, each Execute line is one player action or game step. A line can
 * set hotkeys or held keys, place plain or chiselled blocks, move and aim the player, or act on
 * the topmost open dialog's elements. It can also advance time, render a frame and print what was
 * drawn or shown. Execute always drains main-thread tasks last, and tick waits for thread-pool
 * builds between steps.
 */
using System.Globalization;
using ChiselGraph.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiselGraph.Example;

/// <summary>
/// Does the game's part and no more: loads ChiselGraphSystem on the stand-in client as the game
/// does, then turns typed player input into the client's hotkeys, keys, mouse, world and time.
/// </summary>
public sealed class Host
{
    public readonly ClientApi Api = new();
    public readonly ChiselGraphSystem System = new();
    readonly TextWriter output;
    /// <summary>
    /// Shared by the block and chisel commands. It starts at 1 because air is Id 0, so each placed
    /// block gets a new id.
    /// </summary>
    int nextBlockId = 1;

    public Host(TextWriter output, string dataFolder, string savegame = "world", string player = "player")
    {
        this.output = output;
        GamePaths.ModConfig = dataFolder;
        Api.World.SavegameIdentifier = savegame;
        Api.World.Player.PlayerUID = player;
        // When the mod does not load on the client, the host stops here, and neither
        // StartClientSide nor LevelFinalize runs.
        if (!System.ShouldLoad(EnumAppSide.Client)) return;
        System.StartClientSide(Api);
        Api.Event.FireLevelFinalize();
    }

    static double D(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    static int I(string text) => int.Parse(text, CultureInfo.InvariantCulture);
    static GlKeys Key(string name) => Enum.Parse<GlKeys>(name, true);

    /// <summary>The open dialog or HUD's element with that key, list rows included.</summary>
    public (GuiComposer Composer, GuiElement Element) Find(string key)
    {
        // Newest dialog first, so the topmost dialog wins when two share a key; overlay dialogs
        // also search their layer and library rows.
        foreach (var dialog in GuiDialog.Opened.Reverse())
        {
            var element = dialog.SingleComposer?.Elements.GetValueOrDefault(key)
                ?? (dialog as OverlayDialog)?.LayerControl(key) ?? (dialog as OverlayDialog)?.LibraryControl(key);
            if (element != null) return (dialog.SingleComposer!, element);
        }
        throw new KeyNotFoundException("no element " + key);
    }

    /// <summary>
    /// Pool threads in use, as maximum minus available. The initialiser of idle runs before the
    /// constructor body, so its count is taken before the mod starts.
    /// </summary>
    static int Busy() { ThreadPool.GetMaxThreads(out var max, out _); ThreadPool.GetAvailableThreads(out var available, out _); return max - available; }
    /// <summary>Pool threads busy before the mod started: the caller's own, a test runner's.</summary>
    readonly int idle = Busy();

    /// <summary>Waits until background work on the thread pool (mesh and template builds) is done.</summary>
    void Settle()
    {
        // Polls every 2 ms and gives up after about 5 s of sleeping. It returns once no thread
        // beyond idle is busy and no work item waits.
        for (var waited = 0; waited < 5000 && (Busy() > idle || ThreadPool.PendingWorkItemCount > 0); waited += 2) Thread.Sleep(2);
    }

    public void Execute(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith('#')) return;
        // The line after the command word with its inner spaces kept, for the text arguments of
        // type, choose and screenshot.
        var rest = line.Trim()[words[0].Length..].Trim();
        switch (words[0])
        {
            case "key": Api.Input.TriggerHotKey(words[1]); break;
            case "press":
                var args = new KeyEvent { KeyCode = (int)Key(words[1]) };
                Api.Event.FireKeyDown(args);
                // Dialogs see the key only if no KeyDown handler took it, newest first, stopping
                // at the first that handles it.
                foreach (var dialog in GuiDialog.Opened.Reverse()) if (args.Handled || dialog.KeyDown(args)) break;
                break;
            case "hold" or "release": Api.Input.KeyboardKeyState[(int)Key(words[1])] = words[0] == "hold"; break;
            case "chat": Api.RunChatCommand(words[1].TrimStart('.', '/')); break;
            case "block":
                var kind = words[4].ToLowerInvariant();
                Block block = kind switch
                {
                    "air" => ClientWorld.Air, "log" => new BlockLog(), "plant" => new BlockPlant(), "leaves" => new BlockLeaves(),
                    "bamboo" => new BlockBamboo(), "fern" => new BlockFernTree(), "fruittree" => new BlockFruitTreePart(),
                    "snow" => new BlockSnow(), "snowlayer" => new BlockSnowLayer(), _ => new Block()
                };
                // Air keeps its shared instance. Any other block gets the next id, and its
                // material comes from the kind word if that parses as EnumBlockMaterial, else
                // Stone.
                if (block != ClientWorld.Air) { block.Id = nextBlockId++; block.BlockMaterial = Enum.TryParse<EnumBlockMaterial>(kind, true, out var m) ? m : EnumBlockMaterial.Stone; }
                Api.World.SetBlock(I(words[1]), I(words[2]), I(words[3]), Api.World.Player.Entity.Pos.Dimension, block);
                break;
            case "chisel":
                // The micro block's material id is the id the block takes just below, so with
                // nextBlockId 5 both use 5 and the counter moves to 6.
                var entity = new BlockEntityMicroBlock { BlockIds = [nextBlockId] };
                // Words after x y z come in groups of six, one cuboid each; an incomplete trailing
                // group is dropped, so 16 words give two cuboids.
                for (var i = 4; i + 5 < words.Length; i += 6)
                    entity.VoxelCuboids.Add(BlockEntityMicroBlock.ToUint(I(words[i]), I(words[i + 1]), I(words[i + 2]), I(words[i + 3]), I(words[i + 4]), I(words[i + 5]), 0));
                Api.World.SetBlock(I(words[1]), I(words[2]), I(words[3]), Api.World.Player.Entity.Pos.Dimension,
                    new BlockMicroBlock { Id = nextBlockId++, BlockMaterial = EnumBlockMaterial.Stone }, entity);
                break;
            case "at":
                var pos = Api.World.Player.Entity.Pos;
                (pos.X, pos.Y, pos.Z) = (D(words[1]), D(words[2]), D(words[3]));
                // Yaw and pitch are typed in degrees and stored in radians; 5 or 7 words mean the
                // last word is the dimension.
                if (words.Length >= 6) { Api.Input.MouseYaw = (float)(D(words[4]) * Math.PI / 180); Api.Input.MousePitch = (float)(D(words[5]) * Math.PI / 180); }
                if (words.Length is 5 or 7) pos.Dimension = I(words[^1]);
                break;
            case "aim":
                if (words[1] == "none") { Api.World.Player.CurrentBlockSelection = null; break; }
                var face = Enum.Parse<Face>(words[4], true);
                // With no hit given, a face whose normal is (0, 1, 0) is hit at (0.5, 1, 0.5).
                var normal = Geometry.Basis(face).Normal;
                Api.World.Player.CurrentBlockSelection = new BlockSelection
                {
                    Position = new BlockPos(I(words[1]), I(words[2]), I(words[3]), Api.World.Player.Entity.Pos.Dimension),
                    Face = new BlockFacing(face.ToString().ToLowerInvariant()),
                    // The hit defaults to the middle of the aimed face.
                    HitPosition = words.Length >= 8 ? new Vec3d(D(words[5]), D(words[6]), D(words[7]))
                        : new Vec3d(.5 + normal.X / 2, .5 + normal.Y / 2, .5 + normal.Z / 2)
                };
                break;
            case "click": { var (composer, element) = Find(words[1]); if (!composer.Click(element, words.Length > 2 ? D(words[2]) : .5)) output.WriteLine("? missed " + words[1]); break; }
            case "type": { var (composer, element) = Find(words[1]); composer.Type(element, rest[words[1].Length..].Trim()); break; }
            case "choose": { var (composer, element) = Find(words[1]); composer.Choose(element, rest[words[1].Length..].Trim()); break; }
            case "wheel": { var (composer, element) = Find(words[1]); composer.Wheel(element, (float)D(words[2])); break; }
            case "tick":
                // Time moves in steps of at most 50 ms, settled before each, so tick 120 runs 50,
                // 50 and 20. The final RunTasks takes tasks queued by work that finished after the
                // last step.
                for (var left = I(words[1]); left > 0; left -= 50) { Settle(); Api.Event.Tick(Math.Min(50, left)); }
                Settle(); Api.Event.RunTasks();
                break;
            case "frame":
                // Clearing the draws first makes the printed lines cover only this frame; world
                // renderers run before dialogs.
                Api.Render.Draws.Clear(); Api.Render.ClearScreen();
                Api.Event.RunRenderers(1 / 60f);
                foreach (var dialog in GuiDialog.Opened) dialog.Render(1 / 60f);
                foreach (var draw in Api.Render.Draws.OfType<MeshDraw>())
                    output.WriteLine($"mesh kind {draw.RenderKind} vertices {draw.VerticesCount} indices {draw.IndicesCount}");
                output.WriteLine($"textures drawn {Api.Render.Draws.OfType<TextureDraw>().Count()}");
                break;
            case "show":
                foreach (var dialog in GuiDialog.Opened)
                {
                    output.WriteLine($"[{dialog.GetType().Name}]");
                    foreach (var (key, element) in dialog.SingleComposer?.Elements ?? new Dictionary<string, GuiElement>())
                        output.WriteLine($"  {key}: {GuiComposer.Describe(element)}" + (element is OverlaySlider slider ? $" {slider.GetValue()}" : ""));
                }
                break;
            case "screenshot": Api.Render.SaveScreen(rest); break;
            case "leave": Api.Event.FireLeaveWorld(); break;
            // An unknown command throws, so a misspelt script line stops the run.
            default: throw new ArgumentException("unknown command " + words[0]);
        }
        // The game runs queued main-thread tasks (deferred clicks, key actions) on its next frame.
        Api.Event.RunTasks();
    }
}
