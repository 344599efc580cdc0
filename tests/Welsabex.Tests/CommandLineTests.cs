using Welsabex.App.Shell;

namespace Welsabex.Tests;

/// <summary>Job 3, as far as it runs off Windows: the launch line of a redirected start and the consent link it carries.</summary>
public sealed class CommandLineTests
{
    // A redirected second launch carries its whole command line; the consent link must come out whole.
    [Theory]
    [InlineData("\"C:\\Program Files\\Welsabex\\Welsabex.exe\" \"duzzybuzz://connect/x\"", new[] { @"C:\Program Files\Welsabex\Welsabex.exe", "duzzybuzz://connect/x" })]
    [InlineData("a\\\\\\\"b \"c \"\"d\"\" e\" f\\\\g \"\"  ", new[] { "a\\\"b", "c \"d\" e", "f\\\\g", "" })]
    public void A_launch_line_splits_by_the_Windows_rules(string line, string[] expected) =>
        Assert.Equal(expected, CommandLine.Split(line));

    [Fact]
    public void A_launch_hands_on_the_first_consent_link_of_its_arguments()
    {
        var id = Guid.NewGuid();
        Assert.Equal(new ConsentLink.Valid(id), ConsentLink.FromArguments(CommandLine.Split($"Welsabex.exe --hidden duzzybuzz://connect/{id:D}")));
        // The scheme is found in any case, but only its own spelling parses; a launch without one brings no link.
        Assert.Same(ConsentLink.Invalid.Instance, ConsentLink.FromArguments(["Welsabex.exe", $"DUZZYBUZZ://connect/{id:D}", $"duzzybuzz://connect/{id:D}"]));
        Assert.Null(ConsentLink.FromArguments(CommandLine.Split("Welsabex.exe")));
    }
}
