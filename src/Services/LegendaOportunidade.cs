/*
 * Immutable record pairing a text with a rectangle's position and size.
 */
namespace OFF.Services;

public sealed record LegendaOportunidade(
    string Text,
    float X,
    float Y,
    float Width,
    float Height);
