/*
 * Holds one label and value row for a properties list, optionally with a link.
 */
namespace MediaExplorer.Models;

/// <summary>
/// A label/value metadata row for the Properties box. A row with a <see cref="Link"/> renders as a
/// hyperlink.
/// </summary>
public sealed record PhotoProperty(string Label, string Value, string? Link = null)
{
    /// <summary>
    /// A link made only of whitespace counts as no link.
    /// </summary>
    public bool HasLink => !string.IsNullOrWhiteSpace(Link);
}
