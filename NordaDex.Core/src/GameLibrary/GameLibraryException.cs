using System;

namespace NordaDex.Core.GameLibrary
{
    /// <summary>
    /// Failure of a library operation; Reason is what callers report back.
    /// </summary>
    public class GameLibraryException : Exception
    {
        public GameLibraryException(GameLibraryExceptionType reason) : base(reason.ToString())
        {
            Reason = reason;
        }

        public GameLibraryExceptionType Reason { get; }
    }
}
