/*
 * Internal list of five host operations, with a refused walk kept apart from a walk.
 */
namespace Welsabex.App.Shell;

using System.Text.Json;
using Welsabex.SharedApi;

internal enum HostOp { Read, Open, Walk, RefusedWalk, Start }
