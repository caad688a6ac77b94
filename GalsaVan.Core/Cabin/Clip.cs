/*
 * Describes an audio clip with a type, tags and optional custom suffix, formatted into a label.
 */
namespace GalsaVan.Core.Cabin;

public sealed record Clip(string Path, string Type, IReadOnlySet<string> Tags, string Custom)
{
    public string Label => Type
        + string.Concat(Tags.OrderBy(t => t, StringComparer.Ordinal).Select(t => $"[{t}]"))
        + (Custom.Length > 0 ? $" ~{Custom}" : "");
}
