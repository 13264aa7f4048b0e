/*
 * Forwards the firewall rule setup to the shared helper with the server data directory.
 */
using StageLink.Common.Platform;

namespace StageLink.Server;

static class FirewallSetup
{
    public static void EnsureRuleOnce(string ruleName) => Common.Platform.FirewallSetup.EnsureRuleOnce(ruleName, AppDataPaths.DataDirectory);
}
