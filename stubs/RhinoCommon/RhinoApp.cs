// Stand-in for Rhino 8's RhinoApp, RhinoMath and UnitSystem (RhinoCommon): only the members the
// plug-in calls. Output goes to the stand-in's host; Idle is raised by the host between commands.
using System.Collections.Concurrent;

namespace Rhino;

public enum UnitSystem { None, Millimeters, Centimeters, Meters, Kilometers, Inches, Feet }

public static class RhinoMath
{
    /// <summary>The factor that turns a length in one unit system into the other.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to) => Meters(from) / Meters(to);

    private static double Meters(UnitSystem unit) => unit switch
    {
        UnitSystem.Millimeters => 0.001,
        UnitSystem.Centimeters => 0.01,
        UnitSystem.Kilometers => 1000,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        _ => 1,
    };
}

public static class RhinoApp
{
    private static readonly ConcurrentQueue<Action> UiQueue = new();

    public static event EventHandler? Idle;

    public static void WriteLine(string message) => RhinoHost.Output.WriteLine(message);

    /// <summary>Queued and run on the host's thread at its next idle pass.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args)
        => UiQueue.Enqueue(() => method.DynamicInvoke(args));

    internal static void RaiseIdle()
    {
        while (UiQueue.TryDequeue(out var action)) action();
        Idle?.Invoke(null, EventArgs.Empty);
    }
}
