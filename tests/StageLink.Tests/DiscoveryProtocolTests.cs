using StageLink.Common.Discovery;

namespace StageLink.Tests;

/// <summary>The UDP discovery answer a Host sends and a Control parses.</summary>
public class DiscoveryProtocolTests
{
    [Fact]
    public void ParsesBuiltResponse()
    {
        Assert.True(DiscoveryProtocol.TryParseResponse(DiscoveryProtocol.BuildResponse("Régie son", 8765), out var name, out var port));
        Assert.Equal(("Régie son", 8765), (name, port));
    }

    [Theory]
    [InlineData("STAGELINK_SERVER_V2|PC|8765")]      // bad magic
    [InlineData("STAGELINK_SERVER_V1|8765")]         // too few parts
    [InlineData("STAGELINK_SERVER_V1|A|B|8765")]      // BuildResponse of a name holding '|'
    [InlineData("STAGELINK_SERVER_V1|PC|port")]      // port not a number
    public void RefusesMalformedResponse(string text)
    {
        Assert.False(DiscoveryProtocol.TryParseResponse(text, out var name, out var port));
        Assert.Equal(("", 0), (name, port));
    }
}
