/*
 * Two ways out of the introduction welcome: Leave or PutAway.
 */
namespace Welsabex.App.Shell;

using System.Text.Json;
using Welsabex.SharedApi;

public enum IntroductionWelcomeEscape
{
    Leave,
    PutAway,
}
