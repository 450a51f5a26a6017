/*
 * Result of a game query: the games, whether loading finished, and an optional error.
 */
using System.Collections.Generic;

namespace NordaDex.Core.GameLibrary
{
    public class GameList
    {
        public GameLibraryExceptionType? ErrorType { get; set; }

        public bool IsCompleted { get; set; }

        public IEnumerable<GameInfo> GamesMetadata { get; set; }
    }
}
