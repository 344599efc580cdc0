using System.Text.Json.Serialization;
using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;
