/*
 * Declares an empty record with no members, so it carries no data.
 */
namespace Welsabex.Boundary
{
    public sealed record HeadsUpViewerUnresolved();
}
