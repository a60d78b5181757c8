/*
 * Plug-in entry point: loading starts the model watcher, and shutdown stops live view before
 * detaching the watcher.
 */
using Rhino.PlugIns;

namespace ZenmeNo;

/// <summary>
/// V.AIR Rhino plug-in.
/// </summary>
[System.Runtime.InteropServices.Guid("89B15D41-4D6D-4EAB-A37E-8F8CA37E1C21")]
public sealed class ZenmeNoPlugin : PlugIn
{
    public static ZenmeNoPlugin? Instance { get; private set; }

    /// <summary>
    /// Instance stays null until Rhino constructs the plug-in.
    /// </summary>
    public ZenmeNoPlugin() => Instance = this;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        ZenmeNoModelWatcher.Start();
        return LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        ZenmeNoNative.StopLive();
        ZenmeNoModelWatcher.Stop();
        base.OnShutdown();
    }
}
