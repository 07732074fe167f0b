namespace Guardian.Models.Computers
{
    /// <summary>
    /// What asking for a scan of every computer came to
    /// </summary>
    public enum FullScanRequest
    {
        /// <summary>
        /// NotListed is its own result, apart from Rejected.
        /// </summary>
        Started,
        Rejected,
        NotListed
    }
}
