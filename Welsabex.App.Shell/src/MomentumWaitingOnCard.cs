/*
 * Equality on this record checks Rows with the list's own Equals, so separate lists holding equal
 * rows may differ.
 */
using System.Collections.Generic;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public sealed record MomentumWaitingOnCard(
    string Title,
    string Detail,
    IReadOnlyList<MomentumWaitingOnRow> Rows,
    string EmptyLine);
