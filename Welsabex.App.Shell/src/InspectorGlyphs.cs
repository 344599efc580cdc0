/*
 * Holds two fixed single-character strings, Tray and Compose, given as Unicode escapes.
 */
namespace Welsabex.App.Shell;

public static class InspectorGlyphs
{
    public const string Tray = "\uEC50";
    public const string Compose = "\uE932";
}
