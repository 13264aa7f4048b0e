using StageLink.Common.Launch;
using Xunit;
namespace StageLink.Tests;
public class SmokeTests { [Fact] public void Runs() => Assert.True(LaunchOptionsParser.Parse(new[]{"--help"}).IsHelp); }
