/*
 * Internal three-state sprint setting for a new project: On, Off or Unknown.
 */
namespace Welsabex.App.Shell;

using System.Text.Json;
using Welsabex.SharedApi;

internal enum NewProjectSprint { On, Off, Unknown }
