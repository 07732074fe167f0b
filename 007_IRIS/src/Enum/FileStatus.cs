namespace IRIS.Enum
{
    public enum FileStatus
    {
        Queued,
        Pending,
        Clean,
        Dirty,
        Unknown,
        Invalid,
        Mismatch,
        Error,
        ErrorUnknown,
        Cancelled
    }
}
