/*
 * Region codes as string constants; CN is the value GetGamesFromRegion checks.
 */
namespace NordaDex.BattleNetPlugin.Model
{
    public class BattleNetRegion
    {
        public const string CN = "CN";
        public const string US = "US";
    }
}
