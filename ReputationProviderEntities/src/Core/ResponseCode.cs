namespace ReputationProvider.Entities.Core
{

    /// <summary>
    /// Generic outcome code; 0 (NotProcessed) is the default for a field that was never set.
    /// </summary>
    public enum ResponseCode
    {
        NotProcessed = 0,
        Present = 1,
        FatalError = 2,
        TemporaryError = 3,
        /// <summary>
        /// for test porpose to check if he is correct answer of HttpCode 400
        /// For exsempl (Not an SHA2, MD4, MD5, SHA1, or SSDeep hash.)
        /// </summary>
        InvalidInput = 4,
        NotPresent = 5,
    }
}
