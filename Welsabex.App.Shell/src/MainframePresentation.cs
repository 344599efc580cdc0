using System.Text.Json;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;
