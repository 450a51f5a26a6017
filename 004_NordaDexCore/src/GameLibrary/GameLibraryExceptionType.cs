namespace NordaDex.Core.GameLibrary
{
    public enum GameLibraryExceptionType
    {
        LibraryNotFound,
        LoginLibraryFailed,
        AuthenticationFailed,
        CannotAccessPrivateUser,
        UserNotLoggedIn,
        CannotConnectRemoteServer,
        CannotFoundAnyGamesMetadata,
        LibraryNotInstaled,
        PlayGameNotInstalled,
        GetCachedDataFailed,
        UnsupportedOperation,
        CannotFoundGame,
        CannotFoundGameProductId,
        CannotFoundManifestFile,
        ExistCustomGame,
        LaunchGameFailed,
        OnlyGetPartGamesMetadata,
        UnTrustedApp,
        RemoteServerForbiddenAccess,
        TooManyRequests,
        TokenExpired,
        /// <summary>
        /// Pinned to int.MaxValue so that values added above it do not shift it.
        /// </summary>
        CommonException = int.MaxValue,
    }
}
