/*
 * Lists and reads image files in a folder by bare file name, accepting only .png, .jpg, .jpeg and
 * .webp extensions, compared case-insensitively. Read validates the name before opening the file,
 * then rejects empty files and files over MaxBytes before loading the whole file into memory.
 */
using System.IO;
namespace ChiselGraph.Core;

public static class ImageFiles
{
    public const int MaxBytes = 16 * 1024 * 1024; public const int MaxDimension = 4096;
    public static bool Supported(string path) { var extension = Path.GetExtension(path).ToLowerInvariant(); return extension is ".png" or ".jpg" or ".jpeg" or ".webp"; }
    /// <summary>
    /// Names longer than 255 characters, names containing separators, colons or NUL, rooted paths
    /// and unsupported extensions all throw, so Read only ever combines a plain file name with the
    /// folder.
    /// </summary>
    public static void ValidateName(string name) { if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.IndexOfAny(['/', '\\', ':', '\0']) >= 0 || Path.IsPathRooted(name) || !Supported(name)) throw new InvalidDataException(L10n.Get("error-image-file")); }
    /// <summary>
    /// OfType drops any null names, and the result is sorted ordinally ignoring case.
    /// </summary>
    public static string[] List(string folder) => [.. Directory.EnumerateFiles(folder).Where(Supported).Select(Path.GetFileName).OfType<string>().Order(StringComparer.OrdinalIgnoreCase)];
    public static byte[] Read(string folder, string name)
    {
        ValidateName(name); using var stream = new FileStream(Path.Combine(folder, name), FileMode.Open, FileAccess.Read, FileShare.Read);
        // The buffer is sized from Stream.Length, so oversized files are rejected before allocating.
        if (stream.Length is <= 0 or > MaxBytes) throw new InvalidDataException(L10n.Get("error-image-bytes")); var bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes); return bytes;
    }
}
