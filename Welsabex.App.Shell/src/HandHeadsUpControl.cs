/*
 * Three enumerations for heads-up replies: offers to send or link again, decision answers, and
 * decision arms.
 */
namespace Welsabex.App.Shell;

using System.Text.Json;
using Welsabex.Boundary;
using Welsabex.SharedApi;

public enum HeadsUpAnswerOffer
{
    SendAgain,
    LinkAgain,
}

public enum HeadsUpDecisionAnswer
{
    Proceed,
    Stop,
    Comment,
}

public enum HeadsUpDecisionArm
{
    Assumption,
    Challenge,
}
