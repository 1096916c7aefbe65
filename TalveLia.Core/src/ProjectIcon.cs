/*
 * Immutable record pairing a project icon glyph with its display name.
 */
namespace TalveLia.Core;

public sealed record ProjectIcon(string Glyph, string Name);
