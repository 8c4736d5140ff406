/*
 * The world's settings for Lyngbakr as his ZDO carries them, so every copy of him reads the same
 * story: his speed, published by the writer of his ZDO on every sync pass, and the seed of his deck.
 */
namespace Lyngbakr
{
    internal static class WorldSettings
    {
        private const string KeySpeed = "lyng_speed";
        private const string KeyDeckSeed = "lyng_deck_seed";
        private const int DefaultDeckSeed = 1;

        /// <summary>The seed lyng_scout is trying on this machine; null when not scouting.</summary>
        internal static int? ScoutSeed;

        internal static void Publish(ZDO zdo)
        {
            float speed = LyngbakrPlugin.Speed.Value;
            if (zdo.GetFloat(KeySpeed, -1f) != speed)
            {
                zdo.Set(KeySpeed, speed);
            }
        }

        // metres a second; the config value until a writer has published one
        internal static float Speed(ZDO zdo) => zdo.GetFloat(KeySpeed, LyngbakrPlugin.Speed.Value);

        internal static int DeckSeed(ZDO zdo) => zdo.GetInt(KeyDeckSeed, DefaultDeckSeed);

        internal static void SetDeckSeed(ZDO zdo, int seed) => zdo.Set(KeyDeckSeed, seed);
    }
}
