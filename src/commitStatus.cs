namespace ProximityLockApi {
    /// <summary>
    /// Result of CONFIG.Commit and CONFIG.Commit_Parameters.
    /// </summary>
    public enum commitStatus
    {
        SUCCESS_MONITOR_RUNNING,
        SUCCESS_MONITOR_STOPPED,
        FAILED
    }
}
