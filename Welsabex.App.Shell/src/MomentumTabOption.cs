/*
 * Record for one tab choice; Badge is nullable, so a tab can carry no count at all.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public sealed record MomentumTabOption(
    MomentumTab Tab,
    string Title,
    int? Badge,
    string BadgeDetail,
    bool IsSelected);
