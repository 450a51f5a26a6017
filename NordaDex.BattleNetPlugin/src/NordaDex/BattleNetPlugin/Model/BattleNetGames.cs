/*
 * Supplies the plugin's fixed catalogue of Battle.net games and a table that maps each game Id to
 * a product code. GetGamesFromRegion builds a new list of GameInfo records on every call. Every
 * record is marked owned, tagged with the "battle" library name and given a Windows-only platform
 * list. For the CN region, the method swaps in localized names from GameNameMap and drops games
 * that have none. GetGameProductIdFromId turns one of those Ids into its product code. The game
 * list and both dictionaries are separate literals keyed by the same Id strings, and nothing
 * checks that they agree, so a new game must be added to each table that should know about it.
 */
using System.Collections.Generic;
using System.Linq;
using NordaDex.Core.GameLibrary;

namespace NordaDex.BattleNetPlugin.Model
{
    /// <summary>
    /// Holds no state except the two read-only static dictionaries, which are only read after type
    /// initialization. The GameInfo objects are created per call, so calls share no mutable data.
    /// </summary>
    public class BattleNetGames
    {
        /// <summary>
        /// Maps each of the 17 catalogue Ids to the code returned by GetGameProductIdFromId. Keys
        /// use the default case-sensitive comparer, so "wow" yields "WoW" while "WOW" is not found.
        /// The values mix upper and lower case, so callers must use them exactly as stored.
        /// </summary>
        private static readonly Dictionary<string, string> GameProductIdMap = new Dictionary<string, string>
        {
            {"odin", "ODIN"},
            {"fore", "FORE"},
            {"wow", "WoW"},
            {"hs_beta", "WTCG"},
            {"osi", "OSI"},
            {"wow_classic", "WoW_wow_classic"},
            {"zeus", "ZEUS"},
            {"prometheus", "Pro"},
            {"diablo3", "D3"},
            {"w3", "w3"},
            {"lazarus", "LAZR"},
            {"s2", "S2"},
            {"heroes", "Hero"},
            {"viper", "VIPR"},
            {"s1", "S1"},
            {"wlby", "WLBY"},
            {"rtro", "RTRO"}
        };

        /// <summary>
        /// Holds localized display names per region code as ordered Id/name pairs. Only the "CN"
        /// key exists, and its list covers 9 of the 17 catalogue Ids. An Id missing from the list
        /// makes that game disappear from the CN catalogue; it does not keep its English name.
        /// Indexing with any other region key would throw KeyNotFoundException, so
        /// GetGamesFromRegion only reads this dictionary inside its CN branch.
        /// </summary>
        private static readonly Dictionary<string, List<KeyValuePair<string, string>>> GameNameMap =
            new Dictionary<string, List<KeyValuePair<string, string>>>
            {
                {
                    "CN",
                    new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("wow", "魔兽世界"),
                        new KeyValuePair<string, string>("hs_beta", "炉石传说"),
                        new KeyValuePair<string, string>("wow_classic", "魔兽世界（经典杯旧服）"),
                        new KeyValuePair<string, string>("prometheus", "守望先锋"),
                        new KeyValuePair<string, string>("diablo3", "黑暗破坏神III"),
                        new KeyValuePair<string, string>("w3", "魔兽争霸III: 重制版"),
                        new KeyValuePair<string, string>("s2", "星际争霸II"),
                        new KeyValuePair<string, string>("heroes", "风暴英雄"),
                        new KeyValuePair<string, string>("s1", "星际争霸：重制版")
                    }
                }
            };

        /// <summary>
        /// Returns the catalogue as seen from one region. Each call allocates new GameInfo objects,
        /// so callers may change the returned items without affecting later calls. The region
        /// comparison is exact and case-sensitive. "CN" gets the localized, filtered list, while
        /// "US", "cn", an empty string or null all get the full English list of 17 games.
        /// </summary>
        public static IEnumerable<GameInfo> GetGamesFromRegion(string region)
        {
            // Both branches keep the games in this order, because Select and Where preserve
            // sequence order. Each Id is the key that the two dictionaries above are looked up by.
            var games = new List<GameInfo>
            {
                new GameInfo
                {
                    // Each Id must match the dictionary keys exactly. A mismatch leaves the game
                    // without a product code, and in the CN branch it also removes the game from
                    // the result.
                    Id = "odin",
                    Icon = "https://blznav.akamaized.net/img/games/logo-codmw-d57b296321d6b444.png",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//59/326ed260bc958ddd26713761683a4489-_Kronos-Bnet_Game-Shop_Background_Desktop-2280x910.jpg",
                    Name = "Call of Duty: Warzone",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "fore",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/bltdbe988a11f72d788/6179f1c61bb8c23cf8bbe9c4/VanguardGold.svg",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//f94/d9d4f33efd0ed10acacf1d032479cd01-CODVG_Reveal_Standard_Keyart_Textless-Bnet-Shop_Background_Desktop-1600x680.jpg",
                    Name = "Call of Duty: Vanguard",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "wow",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/bltb7c1db49cad77069/60a81b45b078b00d8a909fce/world-of-warcraft.svg",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//5f/77af837d4817cd358f11267f0fe01692-product-feature-wow-eras-bcc-960x540.png",
                    Name = "World of Warcraft",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "hs_beta",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/blt5538a5cdb0e16552/60db86c967d3385db9b805be/hearthstone.svg",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//fac/895ca992a21d9c960bd30f9738d7bfb8-prod-mobile-bg.jpg",
                    Name = "Hearthstone",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "osi",
                    Icon = "https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/blt9ba52a3f1100a00c/60db86c967d3385db9b805ba/diablo-ii.svg",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//70/23fd57c691805861a899eabaa12f39f5-prod-mobile-bg.jpg",
                    Name = "Diablo II: Resurrected",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "wow_classic",
                    Name = "World of Warcraft Classic",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/blt9582745a3585002b/60db86c9ad189d64efcca224/world-of-warcraft-classic.svg",
                    BackgroundImage =
                        @"https://blz-contentstack-images.akamaized.net/v3/assets/blt9c12f249ac15c7ec/blt17ae55e2603def12/62192cf1e6884429b74fa10a/cinematic_2_thumb.jpg?auto=webp",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "zeus",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//60/d4b6308a9c0ffb51f723462ef1bb73b9-CODBO_CW-Bnet_Product_Desktop-Background-2280x910-UPDATE-For_20200826.jpg",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/blt9b410089e8178011/60db86bb3681555f01d08321/call-of-duty-black-ops-cold-war.svg",
                    Name = "Call of Duty: Black Ops Cold War",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "prometheus",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/blt59cf83e466644d55/60db86c92d26525ef67ac5a8/overwatch.svg",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//fc3/e21df4ac2fd75cd9884a55744a1786c3-prod-mobile-bg.jpg",
                    Name = "Overwatch",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "diablo3",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/blt9d75ebc1f2d9db84/60a311ced941d00d913e3c53/diablo-iii.svg",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//fad/6a06a79f8b1134a80d794dc24c9cd2d1-prod-mobile-bg.jpg",
                    Name = "Diablo III",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "w3",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/bltc013d62eab6b634f/60db86c9ef929764f0bb47ba/warcraft-iii.svg",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//11/b924dd7257d4728f314822837d9a5e68-prod-mobile-bg.jpg",
                    Name = "Warcraft III: Reign of Chaos",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "lazarus",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/blt20dbad195544277b/60db86bb67d3385db9b805b6/call-of-duty-mw2cr.svg",
                    BackgroundImage = @"https://bnetproduct-a.akamaihd.net//f90/ca5641d89e0495fcd468350d298097d5-Lazarus-Bnet_Placeholder-Shop_Background_Desktop-2280x910-For_20200331.jpg",
                    Name = "Call of Duty: MW2 Campaign Remastered",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "s2",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/bltcadd0c49e316fea2/60db86c9ce1eb95db45df71f/starcraft-ii.svg",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//fcd/ab0419d498190f5f2ccf69414265b70b-prod-mobile-bg.jpg",
                    Name = "StarCraft II",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "heroes",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/blte9a32f331b70f4a0/60db86c93681555f01d08325/heroes-of-the-storm.svg",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//f88/9eaac80f3496502843198b092eb35b84-prod-mobile-bg.jpg",
                    Name = "Heroes of the Storm",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "viper",
                    Icon = @"https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/blt959140aefa0792de/60db86bbad189d64efcca220/call-of-duty.svg",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//5d/411c53766cdf6155fcc952f79f304b4a-prod-mobile-bg.jpg",
                    Name = "Call of Duty: Black Ops 4",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "s1",
                    Icon = "https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/blte2114932bc6a3b4b/60db86c94ff91563ab257a00/starcraft-remastered.svg",
                    BackgroundImage =
                        @"https://bnetproduct-a.akamaihd.net//fb2/eb1b3feb5cc03da2d05f3e9e88aaec2a-prod-mobile-bg.jpg",
                    Name = "StarCraft",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "wlby",
                    Name = "Crash Bandicoot 4: It's About Time",
                    Icon = "https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/bltb39d6b2c23d8be08/60db86bb2b55c663af1b7110/crash-bandicoot-4.svg",
                    BackgroundImage = "https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/blte07d4d255a024a64/612559f319b5613c6defc70d/21811-165996.png?width=400&format=webpll",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                },
                new GameInfo
                {
                    Id = "rtro",
                    Name = "Blizzard Arcade Collection",
                    Icon = "https://images.blz-contentstack.com/v3/assets/bltf408a0557f4e4998/bltfbd1ff48b59c89d2/60db86bbce1eb95db45df717/blizzard-arcade.svg",
                    BackgroundImage = "https://bnetcmsus-a.akamaihd.net/cms/blog_header/6k/6KTTLS9D8F971611938683175.jpg",
                    Owned = true,
                    LibraryName = "battle",
                    Platforms = new List<string> { "Windows" }
                }
            };
            // This literal has the same value as BattleNetRegion.CN, and the match is ordinal and
            // case-sensitive.
            if (region == "CN")
            {
                // The ToList at the end runs the projection once, here. Without it, the name
                // rewrite inside the lambda would run again each time a caller enumerated the
                // result.
                return games.Select(game =>
                { 
                    // List.Find returns default(KeyValuePair) when no pair matches, and its Value
                    // is null, so an unmatched game gets a null Name rather than causing an
                    // exception. For example, "wow" gets its CN name, while "odin" has no pair,
                    // gets null and is removed by the Where below. Nine games are left.
                    game.Name = GameNameMap["CN"].Find(p => p.Key == game.Id).Value;
                    // The same instance is returned after its Name is overwritten. It was built
                    // earlier in this call, so no other caller sees the change.
                    return game; 
                }).Where(game => !string.IsNullOrEmpty(game.Name)).ToList();
            }
            // Every region other than "CN" ends up here and receives the List itself, with English
            // names and all 17 entries.
            return games;
        }
        /// <summary>
        /// Returns the product code for a catalogue Id, or string.Empty for an unknown Id. For
        /// example, "diablo3" gives "D3", while "Diablo3" gives "" because keys are case-sensitive.
        /// A null gameId makes the dictionary throw ArgumentNullException.
        /// </summary>
        public static string GetGameProductIdFromId(string gameId)
        {
            // Checking membership first keeps an unknown Id from raising KeyNotFoundException on
            // the indexer below.
            if (!GameProductIdMap.ContainsKey(gameId))
            {
                // The result is never null, so callers must treat an empty string as meaning no
                // product code exists.
                return string.Empty;
            }
            return GameProductIdMap[gameId];
        }
    }
}
