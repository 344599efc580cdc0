/*
 * Holds a message and a heading together as one immutable record.
 */
namespace Welsabex.App.Shell;

public sealed record IntroductionLeaveFailure(
    string Message, 
    string Heading);
