// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
using System.Collections.Concurrent;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public delegate void KeyEventDelegate(KeyEvent e);

/// <summary>
/// Only these keys exist in this stub, so parsing any other key name throws; the game's GlKeys
/// names the whole keyboard.
/// </summary>
public enum GlKeys { ShiftLeft = 1, ShiftRight = 2, Up = 45, Down = 46, Left = 47, Right = 48, Enter = 49, Escape = 50, Home = 58, End = 59, G = 89, W = 105 }
public enum HotkeyType { CharacterControls, MovementControls }

public interface ICoreClientAPI
{
    IClientWorldAccessor World { get; }
    IClientEventAPI Event { get; }
    IInputAPI Input { get; }
    IRenderAPI Render { get; }
    IGuiAPI Gui { get; }
    IShaderAPI Shader { get; }
    IChatCommandApi ChatCommands { get; }
    ILogger Logger { get; }
    void ShowChatMessage(string message);
}

public interface IClientWorldAccessor
{
    IClientPlayer Player { get; }
    IBlockAccessor BlockAccessor { get; }
    string SavegameIdentifier { get; }
}

public interface IClientPlayer
{
    EntityPlayer Entity { get; }
    BlockSelection CurrentBlockSelection { get; }
    string PlayerUID { get; }
}

public interface IClientEventAPI
{
    event Action LevelFinalize;
    event Action LeaveWorld;
    event BlockChangedDelegate BlockChanged;
    event KeyEventDelegate KeyDown;
    event ActionBoolReturn ReloadShader;
    void RegisterRenderer(IRenderer renderer, EnumRenderStage stage, string name);
    void UnregisterRenderer(IRenderer renderer, EnumRenderStage stage);
    long RegisterGameTickListener(Action<float> onTick, int intervalMs);
    long RegisterGameTickListener(Action<float> onTick, int intervalMs, int initialDelayMs);
    void UnregisterGameTickListener(long listenerId);
    void EnqueueMainThreadTask(Action action, string code);
}

public interface IInputAPI
{
    int MouseX { get; }
    int MouseY { get; }
    float MouseYaw { get; }
    float MousePitch { get; }
    bool[] KeyboardKeyState { get; }
    void RegisterHotKey(string code, string name, GlKeys key, HotkeyType type, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
    void SetHotKeyHandler(string code, ActionConsumable<KeyCombination> handler);
    HotKey GetHotKeyByCode(string code);
}

public interface IGuiAPI
{
    IconUtil Icons { get; }
}

public interface ILogger
{
    void Error(string format, params object[] args);
}

public interface IChatCommandApi
{
    IChatCommand Create(string name);
}

public interface IChatCommand
{
    IChatCommand WithDescription(string description);
    IChatCommand HandleWith(OnCommandDelegate handler);
}

public class KeyCombination
{
    public int KeyCode;
    public int? SecondKeyCode;
    public bool Ctrl, Alt, Shift, OnKeyUp;

    // For example "Shift + W", "Ctrl + Alt + G" or "W".
    public override string ToString() => string.Join(" + ", new[] { Ctrl ? "Ctrl" : null, Alt ? "Alt" : null, Shift ? "Shift" : null,
        ((GlKeys)KeyCode).ToString(), SecondKeyCode > 0 ? ((GlKeys)SecondKeyCode).ToString() : null }.Where(s => s != null));
}

public class HotKey
{
    public string Code, Name;
    public HotkeyType KeyCombinationType;
    public KeyCombination CurrentMapping;
    public ActionConsumable<KeyCombination> Handler;
}

public class ClientInput : IInputAPI
{
    public readonly Dictionary<string, HotKey> HotKeys = new();
    public int MouseX { get; set; }
    public int MouseY { get; set; }
    public float MouseYaw { get; set; }
    public float MousePitch { get; set; }
    public bool[] KeyboardKeyState { get; } = new bool[512];

    // A code registered before keeps its mapping, as a player's saved keybind would.
    public void RegisterHotKey(string code, string name, GlKeys key, HotkeyType type, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
    {
        var hotKey = HotKeys.TryGetValue(code, out var known) ? known : HotKeys[code] = new HotKey
        {
            Code = code, CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed }
        };
        hotKey.Name = name; hotKey.KeyCombinationType = type;
    }

    public void SetHotKeyHandler(string code, ActionConsumable<KeyCombination> handler) => HotKeys[code].Handler = handler;
    public HotKey GetHotKeyByCode(string code) => HotKeys.GetValueOrDefault(code);
    public bool TriggerHotKey(string code) => GetHotKeyByCode(code) is { Handler: { } handler } hotKey && handler(hotKey.CurrentMapping);
}

public class ClientEvents : IClientEventAPI
{
    class Listener { public Action<float> OnTick; public int Interval; public long Due, Last; }
    readonly Dictionary<long, Listener> listeners = new();
    readonly ConcurrentQueue<Action> tasks = new();
    long lastListenerId;
    public readonly List<(IRenderer Renderer, EnumRenderStage Stage, string Name)> Renderers = new();
    public long ElapsedMilliseconds { get; private set; }

    public event Action LevelFinalize;
    public event Action LeaveWorld;
    public event BlockChangedDelegate BlockChanged;
    public event KeyEventDelegate KeyDown;
    public event ActionBoolReturn ReloadShader;

    public void RegisterRenderer(IRenderer renderer, EnumRenderStage stage, string name) => Renderers.Add((renderer, stage, name));
    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage stage) => Renderers.RemoveAll(r => r.Renderer == renderer && r.Stage == stage);
    public long RegisterGameTickListener(Action<float> onTick, int intervalMs) => RegisterGameTickListener(onTick, intervalMs, intervalMs);
    public long RegisterGameTickListener(Action<float> onTick, int intervalMs, int initialDelayMs)
    {
        listeners[++lastListenerId] = new Listener { OnTick = onTick, Interval = Math.Max(1, intervalMs), Due = ElapsedMilliseconds + initialDelayMs, Last = ElapsedMilliseconds };
        return lastListenerId;
    }
    public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);
    /// <summary>
    /// The code argument is ignored here, and tasks wait until the host calls RunTasks rather than
    /// running on the game's next frame.
    /// </summary>
    public void EnqueueMainThreadTask(Action action, string code) => tasks.Enqueue(action);

    public void FireLevelFinalize() => LevelFinalize?.Invoke();
    public void FireLeaveWorld() => LeaveWorld?.Invoke();
    public void FireKeyDown(KeyEvent e) => KeyDown?.Invoke(e);
    public void FireBlockChanged(BlockPos pos, Block oldBlock) => BlockChanged?.Invoke(pos, oldBlock);
    public bool FireReloadShader()
    {
        bool ok = true;
        foreach (ActionBoolReturn handler in ReloadShader?.GetInvocationList() ?? []) ok &= handler();
        return ok;
    }

    // Advances game time: runs due listeners in time order, draining the main-thread tasks after each.
    public void Tick(int ms)
    {
        long end = ElapsedMilliseconds + ms;
        while (listeners.Values.Where(l => l.Due <= end).MinBy(l => l.Due) is { } next)
        {
            ElapsedMilliseconds = Math.Max(ElapsedMilliseconds, next.Due);
            float dt = (ElapsedMilliseconds - next.Last) / 1000f;
            next.Last = ElapsedMilliseconds; next.Due += next.Interval;
            next.OnTick(dt);
            RunTasks();
        }
        ElapsedMilliseconds = end;
        RunTasks();
    }

    public void RunTasks() { while (tasks.TryDequeue(out var task)) task(); }

    // Each stage in order, renderers by RenderOrder; one unregistered meanwhile is skipped.
    public void RunRenderers(float dt)
    {
        foreach (var (renderer, stage, _) in Renderers.OrderBy(r => r.Stage).ThenBy(r => r.Renderer.RenderOrder).ToList())
            if (Renderers.Any(r => r.Renderer == renderer && r.Stage == stage)) renderer.OnRenderFrame(dt, stage);
    }
}

public class ClientPlayer : IClientPlayer
{
    public EntityPlayer Entity { get; } = new();
    public BlockSelection CurrentBlockSelection { get; set; }
    public string PlayerUID { get; set; } = "player";
}

// Blocks by position; unset positions hold air (Id 0).
public class ClientWorld(ClientEvents events) : IClientWorldAccessor, IBlockAccessor
{
    readonly Dictionary<BlockPos, (Block Block, BlockEntity Entity)> blocks = new();
    public static readonly Block Air = new();
    /// <summary>
    /// Fixed at 256 here, whereas the game takes the world height from the world's settings.
    /// </summary>
    public int MapSizeY = 256;
    public ClientPlayer Player { get; } = new();
    IClientPlayer IClientWorldAccessor.Player => Player;
    public IBlockAccessor BlockAccessor => this;
    public string SavegameIdentifier { get; set; } = "world";

    public bool IsValidPos(BlockPos pos) => pos.Y >= 0 && pos.Y < MapSizeY;
    // Every chunk of the valid world is loaded; a chunk is named by its 32-block cell.
    public object GetChunkAtBlockPos(BlockPos pos) => IsValidPos(pos) ? (pos.X >> 5, pos.Y >> 5, pos.Z >> 5, pos.dimension) : null;
    /// <summary>
    /// The layer argument is ignored, so every layer reads the one stored block, while the game
    /// keeps fluids in a layer of their own.
    /// </summary>
    public Block GetBlock(BlockPos pos, int layer) => blocks.TryGetValue(pos, out var b) ? b.Block : Air;
    public BlockEntity GetBlockEntity(BlockPos pos) => blocks.GetValueOrDefault(pos).Entity;

    public void SetBlock(int x, int y, int z, int dim, Block block, BlockEntity entity = null)
    {
        var pos = new BlockPos(x, y, z, dim);
        var old = GetBlock(pos, BlockLayersAccess.SolidBlocks);
        blocks[pos] = (block, entity);
        events.FireBlockChanged(pos, old);
    }
}

public class Logger : ILogger
{
    public readonly List<string> Errors = new();
    public void Error(string format, params object[] args)
    {
        var message = args.Length > 0 ? string.Format(format, args) : format;
        Errors.Add(message);
        Console.Error.WriteLine("[error] " + message);
    }
}

public class ChatCommand(string name) : IChatCommand
{
    public string Name = name, Description;
    public OnCommandDelegate Handler;
    public IChatCommand WithDescription(string description) { Description = description; return this; }
    public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
}

public class ChatCommandApi : IChatCommandApi
{
    public readonly Dictionary<string, ChatCommand> Commands = new();
    public IChatCommand Create(string name) => Commands[name] = new ChatCommand(name);
}

public class GuiApi(ICoreClientAPI capi) : IGuiAPI
{
    public IconUtil Icons { get; } = new IconUtil(capi);
}

// The game's side of the client, driven by the host program.
public class ClientApi : ICoreClientAPI
{
    public ClientEvents Event { get; } = new();
    public ClientWorld World { get; }
    public ClientInput Input { get; } = new();
    public RenderApi Render { get; }
    public ShaderApi Shader { get; }
    public GuiApi Gui { get; }
    public ChatCommandApi ChatCommands { get; } = new();
    public Logger Logger { get; } = new();
    public readonly List<string> ChatMessages = new();

    public ClientApi()
    {
        World = new ClientWorld(Event);
        Render = new RenderApi(this);
        Shader = new ShaderApi(Render);
        Gui = new GuiApi(this);
    }

    IClientWorldAccessor ICoreClientAPI.World => World;
    IClientEventAPI ICoreClientAPI.Event => Event;
    IInputAPI ICoreClientAPI.Input => Input;
    IRenderAPI ICoreClientAPI.Render => Render;
    IGuiAPI ICoreClientAPI.Gui => Gui;
    IShaderAPI ICoreClientAPI.Shader => Shader;
    IChatCommandApi ICoreClientAPI.ChatCommands => ChatCommands;
    ILogger ICoreClientAPI.Logger => Logger;

    /// <summary>
    /// The message goes to a list and the console instead of the game's chat window.
    /// </summary>
    public void ShowChatMessage(string message)
    {
        ChatMessages.Add(message);
        Console.WriteLine("[chat] " + message);
    }

    public bool RunChatCommand(string name)
    {
        if (!ChatCommands.Commands.TryGetValue(name, out var command) || command.Handler == null) return false;
        command.Handler("");
        return true;
    }
}
