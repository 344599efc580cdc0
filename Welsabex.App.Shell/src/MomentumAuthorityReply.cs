using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// A momentum reply is a racing worker's report: it carries the generation it
// was told to compute and nothing else. A reply from an older generation is
// not "the" answer - it is the remains of an attempt this recorder has
// already replaced - and handing it to the engine would let it overwrite the
// projection the newer generation is busy building. The generation is the
// whole of the staleness rule.
public readonly record struct MomentumAuthorityReply(
    int Generation, MomentumProjection? Momentum,
    MomentumGovernedProjection? Governed);
