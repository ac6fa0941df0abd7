using System.IO;
using System.Text.Json;

namespace ChiselGraph.Core;

public sealed partial class OverlayStore
{
    /// <summary>
    /// No file yet gives a new collection. A file of an older version is migrated; one that is
    /// newer, unreadable or invalid is left untouched: the store warns and turns read-only.
    /// </summary>
    public LayerCollection LoadCollection()
    {
        if (!File.Exists(PathName)) return LayerCollection.Create();
        try
        {
            LayerCollection collection;
            using (var input = File.OpenRead(PathName))
                collection = JsonSerializer.Deserialize<LayerCollection>(input, Json) ?? throw new InvalidDataException(L10n.Get("error-collection"));
            if (collection.Version > LayerCollection.SchemaVersion)
                throw new InvalidDataException(L10n.Get("layout-newer", collection.Version));
            if (collection.Version < LayerCollection.SchemaVersion && collection.Layers is not null)
            {
                foreach (var layer in collection.Layers.OfType<Overlay>()) { MigrateAxes(layer); ShapeAnchors.Ensure(layer); }
                collection.Version = LayerCollection.SchemaVersion;
            }
            collection.Validate();
            return collection;
        }
        catch (Exception error) when (error is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            Warning = L10n.Get("layout-unreadable", Path.GetFileName(PathName), error.Message);
            ReadOnly = true;
            return LayerCollection.Create();
        }
    }
}
