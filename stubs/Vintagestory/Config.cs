// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
namespace Vintagestory.API.Config;

public static class RuntimeEnv
{
    public static float GUIScale = 1f;
}

public static class GamePaths
{
    public static string ModConfig { get; set; } = Path.Combine(Path.GetTempPath(), "ModConfig");
}

public static class Lang
{
    public static string CurrentLocale;
    public static Dictionary<string, string> AvailableLanguages = new();
    public static string GetUnformatted(string key) => key;
}
