/*
 * Looks up user-facing strings by key, using an English table loaded once from an embedded JSON
 * resource as the fallback for a resolver that Configure can replace at any time.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json;

namespace ChiselGraph.Core;

public static class L10n
{
    private static readonly FrozenDictionary<string, string> English = LoadEnglish();
    private static Func<string, string>? resolver;

    public static void Configure(Func<string, string>? lookup) => Volatile.Write(ref resolver, lookup);

    public static string EnumLabel<T>(string group, T value) where T : struct, Enum
    {
        if (!Enum.IsDefined(value))
            throw new ArgumentOutOfRangeException(nameof(value));
        return Get(group + "-" + value.ToString().ToLowerInvariant());
    }

    public static string Get(string key, params object[] args)
    {
        var fallback = English[key];
        // A missing translation, shown by null, by the key itself or by the key with the
        // chiselgraph: prefix, falls back to English; an unknown key throws from the English
        // lookup.
        var translated = Volatile.Read(ref resolver)?.Invoke(key) ?? fallback;
        if (translated == key || translated == "chiselgraph:" + key)
            translated = fallback;
        try
        {
            // A translation that fails to format is retried in English, while a failing English
            // string throws.
            return string.Format(CultureInfo.CurrentCulture, translated, args);
        }
        catch (FormatException) when (translated != fallback)
        {
            return string.Format(CultureInfo.CurrentCulture, fallback, args);
        }
    }

    private static FrozenDictionary<string, string> LoadEnglish()
    {
        using var stream = typeof(L10n).Assembly.GetManifestResourceStream("ChiselGraph.lang.en.json")!;
        return (JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!)
            .ToFrozenDictionary(StringComparer.Ordinal);
    }
}
