using System.Text.Json;
using Welsabex.Auth;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;
