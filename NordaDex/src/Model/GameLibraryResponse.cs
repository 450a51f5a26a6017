/*
 * Result envelope for game library calls: a success flag, a failure reason string, and a typed
 * Data payload in the generic subclass.
 */
namespace NordaDex.Model
{
    public class GameLibraryResponse
    {
        public bool Success { get; set; }

        public string FailureReason { get; set; }

        public static GameLibraryResponse Default { get; } = new GameLibraryResponse() { Success = true };
    }

    public class GameLibraryResponse<TData> : GameLibraryResponse
    {
        public TData Data { get; set; }
    }
}
