/*
 * Declares one asynchronous query for game rank lists, global or not depending on the flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordaDex.Model
{
    public interface IGameRankProvider
    {
        Task<GameLibraryResponse<IEnumerable<GameRankInfo>>> GetAsync(bool isGlobal);
    }
}
