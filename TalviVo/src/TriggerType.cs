namespace TalviVo
{
    /// <summary>
    /// What happened to a watched process when a ProcessObserver is notified.
    /// </summary>
    public enum TriggerType
    {
        Started,
        Stopped
    }
}
