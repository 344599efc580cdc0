/*
 * Opens a checked return link asynchronously and reports the outcome as a bool.
 */
namespace Welsabex.App.Shell;

using System.Text.Json;
using Welsabex.Boundary;
using Welsabex.SharedApi;

public interface IRawLinkOpener
{
    Task<bool> OpenAsync(CheckedReturnLink link);
}
