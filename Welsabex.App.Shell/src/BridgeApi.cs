namespace Welsabex.App.Shell;
