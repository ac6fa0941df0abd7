// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
namespace Vintagestory.API.Server;

public interface ICoreServerAPI { }
