/*
 * Checks that LaunchOptionsParser accepts --role in its spaced and equals forms, lets a help flag
 * override any error, and rejects bad arguments with a known message part. It then checks how a
 * role, or its absence, maps to a launch action.
 */
using StageLink.Common.Launch;

namespace StageLink.Tests;

/// <summary>The launcher's and the programs' command line: --role parsing and the role decision.</summary>
public class LaunchTests
{
    /// <summary>
    /// The option name is case-insensitive, and the value is trimmed and case-insensitive. Aliases
    /// such as allow-control and controller map to a role, and no arguments at all succeed with no
    /// role.
    /// </summary>
    [Theory]
    [InlineData(null, new string[0])]
    [InlineData(AppRole.Host, "--role", "host")]
    [InlineData(AppRole.Control, "--role=control")]
    [InlineData(AppRole.Host, "--ROLE= Allow-Control ")]
    [InlineData(AppRole.Control, "--role", "controller")]
    public void ParsesRole(AppRole? expected, params string[] args)
    {
        var result = LaunchOptionsParser.Parse(args);
        Assert.True(result.IsSuccess);
        Assert.Equal(expected, result.Options.Role);
    }

    [Theory]
    [InlineData("--bogus", "--HELP")]
    [InlineData("--role", "nope", "-h")]
    public void HelpWinsOverErrors(params string[] args)
    {
        var result = LaunchOptionsParser.Parse(args);
        Assert.True(result.IsHelp);
        Assert.Null(result.ErrorMessage);
    }

    /// <summary>
    /// A following token that starts with -- counts as a missing value, not as the role. An empty
    /// value after = is refused the same way.
    /// </summary>
    [Theory]
    [InlineData("plusieurs fois", "--role", "host", "--role=host")]
    [InlineData("Argument vide", "--role=host", " ")]
    [InlineData("Option inconnue", "--verbose")]
    [InlineData("Argument inattendu", "host")]
    [InlineData("attend une valeur", "--role")]
    [InlineData("attend une valeur", "--role", "--x")]
    [InlineData("attend une valeur", "--role=")]
    [InlineData("--role inconnue", "--role", "admin")]
    public void RefusesBadArguments(string messagePart, params string[] args)
    {
        var result = LaunchOptionsParser.Parse(args);
        Assert.False(result.IsSuccess);
        Assert.False(result.IsHelp);
        Assert.Contains(messagePart, result.ErrorMessage);
    }

    /// <summary>
    /// Without a role, the command line leads to the chooser, while a chooser that returns no role
    /// means Cancelled.
    /// </summary>
    [Theory]
    [InlineData(AppRole.Control, RoleLaunchAction.LaunchControl, RoleLaunchAction.LaunchControl)]
    [InlineData(AppRole.Host, RoleLaunchAction.LaunchHost, RoleLaunchAction.LaunchHost)]
    [InlineData(null, RoleLaunchAction.ShowChooser, RoleLaunchAction.Cancelled)]
    public void DecidesRoleFromCommandLineOrChooser(AppRole? role, RoleLaunchAction fromRole, RoleLaunchAction fromChooser)
    {
        Assert.Equal(fromRole, RoleLaunchDecision.FromRole(role));
        Assert.Equal(fromChooser, RoleLaunchDecision.FromChooserResult(role));
    }
}
