using Welsabex.App.Shell;

namespace Welsabex.Tests;

public sealed class CommandLineTests
{
    // A redirected second launch carries its whole command line; the consent link must come out whole.
    [Theory]
    [InlineData("\"C:\\Program Files\\Welsabex\\Welsabex.exe\" \"duzzybuzz://connect/x\"", new[] { @"C:\Program Files\Welsabex\Welsabex.exe", "duzzybuzz://connect/x" })]
    [InlineData("a\\\\\\\"b \"c \"\"d\"\" e\" f\\\\g \"\"  ", new[] { "a\\\"b", "c \"d\" e", "f\\\\g", "" })]
    public void A_launch_line_splits_by_the_Windows_rules(string line, string[] expected) =>
        Assert.Equal(expected, CommandLine.Split(line));
}
