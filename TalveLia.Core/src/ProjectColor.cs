/*
 * Immutable record pairing a project colour value with its display name.
 */
namespace TalveLia.Core;

public sealed record ProjectColor(string Value, string Name);
