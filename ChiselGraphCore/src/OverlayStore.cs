/*
 * Stores an overlay layer collection as indented JSON at one path; WorldFile names one such file
 * per world and player pair by hash. Save validates the collection and writes a uniquely named
 * temporary file flushed to disk. It then swaps that file in with File.Replace, keeping a .bak
 * copy, or moves it into place when no file exists yet, and the finally block removes the
 * temporary file if any step failed. While ReadOnly is true, saves return without writing, and
 * Load returns the selected layer of the loaded collection.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ChiselGraph.Core;

public sealed partial class OverlayStore(string path)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public string PathName { get; } = path;
    public string? Warning { get; private set; }
    public bool ReadOnly { get; private set; }

    /// <summary>
    /// The NUL separator keeps ("ab","c") and ("a","bc") from hashing alike; the name is 64
    /// lowercase hex characters plus .json.
    /// </summary>
    public static string WorldFile(string worldId, string playerId)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(worldId + "\0" + playerId))).ToLowerInvariant() + ".json";
    private static void MigrateAxes(Overlay layer)
    {
        if (layer.Kind != LayerKind.Axes) return;
        var pivot = Geometry.Pivot(layer.AnchorPoint);
        // For Width .5 a pivot U of 0 gives a centre of .25 and a pivot U of 1 gives .75; V uses
        // Height the same way.
        layer.SymmetryCenterU = (1 - layer.Width) * pivot.U + layer.Width / 2;
        layer.SymmetryCenterV = (1 - layer.Height) * pivot.V + layer.Height / 2;
    }

    public Overlay Load() => LoadCollection().Selected;

    public void Save(Overlay overlay) => Save(LayerCollection.From(overlay));

    public void Save(LayerCollection collection)
    {
        if (ReadOnly) return;
        collection.Validate(); Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        // The GUID keeps concurrent saves apart, and CreateNew throws rather than overwrite an
        // existing file of that name.
        var temporary = PathName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Write to a unique temporary file first, then swap it in and keep the previous version as a backup.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(output, collection, Json); output.Flush(true); }
            // File.Replace needs an existing destination, so the first save moves the file
            // instead.
            if (File.Exists(PathName)) File.Replace(temporary, PathName, PathName + ".bak"); else File.Move(temporary, PathName);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
