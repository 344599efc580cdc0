using Welsabex.SharedApi;

namespace Welsabex.App.Shell;
