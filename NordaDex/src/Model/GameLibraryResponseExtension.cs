/*
 * Turns a game library failure, given as an error type or as an exception carrying one, into an
 * unsuccessful response. Its FailureReason is the enum member's name, in plain or typed form.
 */
using NordaDex.Core.GameLibrary;

namespace NordaDex.Model
{
    public static class GameLibraryResponseExtension
    {
        public static GameLibraryResponse ToGameLibraryResponse(this GameLibraryExceptionType type)
        {
            return new GameLibraryResponse
            {
                Success = false,
                FailureReason = type.ToString()
            };
        }
        /// <summary>
        /// The typed form leaves Data at its default, so a failed generic response carries null or
        /// zero as its payload.
        /// </summary>
        public static GameLibraryResponse<TData> ToGameLibraryResponse<TData>(this GameLibraryExceptionType type)
        {
            return new GameLibraryResponse<TData>
            {
                Success = false,
                FailureReason = type.ToString()
            };
        }
        /// <summary>
        /// Only the exception's Reason is kept; its message is not carried into the response.
        /// </summary>
        public static GameLibraryResponse ToGameLibraryResponse(this GameLibraryException exception)
        {
            return exception.Reason.ToGameLibraryResponse();
        }
        public static GameLibraryResponse<TData> ToGameLibraryResponse<TData>(this GameLibraryException exception)
        {
            return exception.Reason.ToGameLibraryResponse<TData>();
        }
    }
}
