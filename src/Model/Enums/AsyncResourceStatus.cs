namespace ELVAZO.NetworkClient.Model.Enums
{
    /// <summary>
    /// Load state of a cached resource. A new resource has not been loaded yet, so None and
    /// Undefined are the same state.
    /// </summary>
    public enum AsyncResourceStatus
    {
        None = 0,
        Undefined = None,
        Waiting,
        Loading,
        NewData,
        Cached,
        Success,
        Failed,
        Failure,
        Error
    }
}
