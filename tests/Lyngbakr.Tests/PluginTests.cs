/*
 * Starts a world without cheats and checks that the mod logs its load, registers its ten console
 * commands, reports that he hasn't been seen yet, and refuses a cheat command.
 */
using Xunit;

namespace Lyngbakr.Tests
{
    public class PluginTests
    {
        [Fact]
        public void StartRegistersCommandsThatAnswerWithTheModsText()
        {
            World.Start(cheats: false);
            Assert.True(World.Logged("Lyngbakr] Lyngbakr is loaded"));
            foreach (string name in new[] { "lyngbakr", "lyngbakr_reveal", "lyng_tp", "lyng_seed", "lyng_scout", "lyng_seamap",
                "lyng_portals", "lyng_remove", "lyng_near", "lyng_scenery" })
            {
                // The command name is the assert's message, so a failure says which one is
                // missing.
                Assert.True(Terminal.commands.ContainsKey(name), name);
            }
            Assert.Contains("Lyngbakr hasn't been seen in this world yet (still searching, or not spawned).", World.Run("lyngbakr"));
            // a cheat is refused without devcommands, as the game does
            Assert.DoesNotContain(World.Run("lyng_remove"), l => l.Contains("Type: lyng_remove confirm"));
        }
    }
}
