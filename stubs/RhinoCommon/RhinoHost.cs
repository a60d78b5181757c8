// The host's part of the Rhino stand-in (Rhino itself is not rebuilt here), shared by example/
// and tests/: opens a document file, loads a plug-in and registers its commands by EnglishName,
// runs command lines, answers prompts from its input lines and raises Idle while it waits for a
// command line. Host commands beside the plug-in's: Save, NamedView, Move, Delete.
using System.Globalization;
using System.Reflection;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino;

public sealed class RhinoHost
{
    private static RhinoHost? _current;
    private readonly TextReader _input;
    private readonly TextWriter _output;
    private readonly List<PlugIn> _plugIns = new();
    private readonly Dictionary<string, Command> _commands = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Opens the document (new and empty when the file is missing); it becomes ActiveDoc.</summary>
    public RhinoHost(string documentPath, TextReader input, TextWriter output)
    {
        _input = input;
        _output = TextWriter.Synchronized(output);
        _current = this;
        Document = RhinoDoc.Open(documentPath);
    }

    public RhinoDoc Document { get; }

    internal static TextWriter Output => _current?._output ?? Console.Out;

    /// <summary>Shows the prompt and reads one line of input; null at end of input.</summary>
    internal static string? Ask(string prompt)
    {
        Output.Write(prompt + ": ");
        return _current?._input.ReadLine()?.Trim();
    }

    internal static bool TryParsePoint(string text, out Point3d point)
    {
        var parts = text.Split(',', StringSplitOptions.TrimEntries);
        var xyz = new double[3];
        var ok = parts.Length is 2 or 3
            && parts.Select((p, i) => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i])).All(parsed => parsed);
        point = new Point3d(xyz[0], xyz[1], xyz[2]);
        return ok;
    }

    /// <summary>Creates the assembly's plug-in, calls OnLoad, then registers its commands.</summary>
    public void Load(Assembly assembly)
    {
        var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToArray();
        var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => t.IsSubclassOf(typeof(PlugIn))))!;
        var error = string.Empty;
        if (plugIn.Load(ref error) != LoadReturnCode.Success)
            throw new InvalidOperationException("Plug-in failed to load: " + error);
        _plugIns.Add(plugIn);
        foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Command))))
        {
            var command = (Command)Activator.CreateInstance(type)!;
            _commands[command.EnglishName] = command;
        }
    }

    public Result Run(string commandLine)
    {
        var words = commandLine.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return Result.Nothing;
        var argument = words.Length > 1 ? words[1] : string.Empty;
        switch (words[0].ToLowerInvariant())
        {
            case "save":
                Document.Save();
                Output.WriteLine("Saved " + Document.Path);
                return Result.Success;
            case "namedview":
                return RestoreNamedView(argument);
            case "move":
                return Move(argument);
            case "delete":
                if (Guid.TryParse(argument, out var id) && Document.Objects.Delete(id, false))
                {
                    Document.Modified = true;
                    return Result.Success;
                }
                Output.WriteLine("Usage: Delete <id of an object>");
                return Result.Failure;
        }
        if (_commands.TryGetValue(words[0], out var command)) return command.Run(Document);
        Output.WriteLine("Unknown command: " + words[0]);
        return Result.Nothing;
    }

    /// <summary>Prompts "Command:" and runs each line until end of input, then shuts the plug-ins down.</summary>
    public void RunCommandLines()
    {
        while (true)
        {
            Output.Write("Command: ");
            // The line is read on another thread, so Idle keeps being raised while the user types.
            var read = Task.Run(_input.ReadLine);
            do RaiseIdle();
            while (!read.Wait(50));
            if (read.Result is not { } line) break;
            Run(line);
        }
        Output.WriteLine();
        Shutdown();
    }

    public void RaiseIdle() => RhinoApp.RaiseIdle();

    public void Shutdown()
    {
        foreach (var plugIn in _plugIns) plugIn.Shutdown();
        _plugIns.Clear();
    }

    private Result RestoreNamedView(string name)
    {
        var view = Document.NamedViews.Items.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        if (view is null)
        {
            Output.WriteLine("Named view not found: " + name);
            return Result.Failure;
        }
        Document.Views.ActiveView.ActiveViewport.Info = view.Viewport;
        return Result.Success;
    }

    /// <summary>Raises BeforeTransformObjects, then replaces the object with its moved copy.</summary>
    private Result Move(string argument)
    {
        var parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !Guid.TryParse(parts[0], out var id) || Document.Objects.FindId(id) is not { } obj
            || !TryParsePoint(parts[1], out var offset))
        {
            Output.WriteLine("Usage: Move <id of an object> <dx,dy,dz>");
            return Result.Failure;
        }
        RhinoDoc.RaiseBeforeTransform(Document, obj);
        Document.Objects.Transform(id, new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1, M03 = offset.X, M13 = offset.Y, M23 = offset.Z }, true);
        Document.Modified = true;
        return Result.Success;
    }
}
