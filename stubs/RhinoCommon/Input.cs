// Stand-in for Rhino 8's Rhino.Input, Rhino.Input.Custom and Rhino.UI (RhinoCommon): only the
// members the plug-in calls. Each prompt reads its answer as one line of the host's input.
using System.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public static class RhinoGet
    {
        /// <summary>An empty line keeps the given value when acceptNothing is set; end of input cancels.</summary>
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            var line = RhinoHost.Ask($"{prompt} <{outputString}>");
            if (line is null || (line.Length == 0 && !acceptNothing)) return Result.Cancel;
            if (line.Length > 0) outputString = line;
            return Result.Success;
        }
    }
}

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass : IDisposable
    {
        private string _prompt = string.Empty;
        private Result _result = Result.Cancel;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        public Result CommandResult() => _result;

        public void Dispose() { }

        /// <summary>
        /// Asks until an answer parses; an empty line or end of input cancels.
        /// </summary>
        private protected void Get(Func<string, bool> accept)
        {
            _result = Result.Cancel;
            while (RhinoHost.Ask(_prompt) is { Length: > 0 } line)
            {
                if (accept(line))
                {
                    _result = Result.Success;
                    return;
                }
                RhinoApp.WriteLine("Invalid answer: " + line);
            }
        }
    }

    /// <summary>A point is typed as x,y,z or x,y (z is then 0).</summary>
    public sealed class GetPoint : GetBaseClass
    {
        private Point3d _point;

        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }

        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }

        public void Get() => Get(line => RhinoHost.TryParsePoint(line, out _point));

        public Point3d Point() => _point;
    }

    /// <summary>Objects are typed as their ids, separated by spaces or commas; each must be in the document.</summary>
    public sealed class GetObject : GetBaseClass
    {
        private List<Guid> _ids = new();

        public ObjectType GeometryFilter { get; set; }
        public bool SubObjectSelect { get; set; }
        public bool GroupSelect { get; set; }
        public int ObjectCount => _ids.Count;

        /// <summary>The stand-in has no selection to take objects from before the prompt.</summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }

        /// <summary>A maximum of 0 means no upper limit.</summary>
        public void GetMultiple(int minimumNumber, int maximumNumber) => Get(line =>
        {
            var words = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            _ids = words.Select(w => Guid.TryParse(w, out var id) ? id : Guid.Empty)
                .Where(id => RhinoDoc.ActiveDoc?.Objects.FindId(id) is not null).ToList();
            return _ids.Count == words.Length && _ids.Count >= minimumNumber && (maximumNumber <= 0 || _ids.Count <= maximumNumber);
        });

        public ObjRef Object(int index) => new(_ids[index]);
    }
}

namespace Rhino.UI
{
    public static class Dialogs
    {
        /// <summary>Lists the items by number; an empty line takes the preselected item; anything else cancels (null).</summary>
        public static object? ShowListBox(string title, string message, IList items, object selectedItem)
        {
            RhinoApp.WriteLine($"{title} · {message}");
            for (var i = 0; i < items.Count; i++) RhinoApp.WriteLine($"  {i + 1}. {items[i]}");
            var line = RhinoHost.Ask($"Number <{items.IndexOf(selectedItem) + 1}>");
            if (line == string.Empty) return selectedItem;
            return int.TryParse(line, out var number) && number >= 1 && number <= items.Count ? items[number - 1] : null;
        }
    }
}
