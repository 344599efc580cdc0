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

    [Fact]
    public void The_scheme_is_registered_only_from_a_Velopack_install_and_only_what_differs()
    {
        string root = Path.GetFullPath("Welsabex"), stub = Path.Combine(root, ProtocolRegistration.StubFileName);
        string[] files = [Path.Combine(root, "Update.exe"), stub];
        Assert.Equal(stub, ProtocolRegistration.StubFor(Path.Combine(root, "current") + Path.DirectorySeparatorChar, files.Contains));
        Assert.Null(ProtocolRegistration.StubFor(root, files.Contains));
        Assert.Null(ProtocolRegistration.StubFor(Path.Combine(root, "current"), files[1..].Contains));

        // A registration whose opener is the stub is ours, and only its other values are written; another opener is not.
        var command = ProtocolRegistration.CommandFor(stub);
        Assert.True(ProtocolRegistration.IsOurs(command.Data.ToUpperInvariant(), stub));
        Assert.False(ProtocolRegistration.IsOurs("\"other.exe\" \"%1\"", stub));
        Assert.Equal(3, ProtocolRegistration.Changes(ProtocolRegistration.For(stub), value => value == command ? command.Data : null).Count);
        Assert.Throws<ArgumentException>(() => ProtocolRegistration.For("Welsabex Buzz.exe"));
    }
}
