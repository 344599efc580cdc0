namespace Welsabex.App.Shell;

using Welsabex.Auth;
