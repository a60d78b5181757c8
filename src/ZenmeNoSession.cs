namespace ZenmeNo;

/// <summary>
/// Records whether live view is wanted; ZenmeNoNativeLive.Start and Stop keep it in step.
/// </summary>
internal static class ZenmeNoSession
{
    /// <summary>
    /// Not locked; written by Start and Stop outside their lock.
    /// </summary>
    internal static bool LiveRequested { get; set; }
}
