namespace DSAServiceCore.WcfModels
{
    /// <summary>
    /// The outcome of a self-update, as the Update service answers it.
    /// </summary>
    public enum SelfUpdateResult
    {
        Success,
        NoUpdateNeeded,
        FailedToGetLocalVersion,
        FailedToGetServerVersion,
        FailedToDownloadFile,
        FailedToStartInstaller
    }
}
