/*
 * Gives an app update one of two origins: Schedule or Person.
 */
namespace Welsabex.App.Shell;

using System.Text.Json;
using Welsabex.Boundary;

public enum AppUpdateOrigin
{
    Schedule,
    Person,
}
