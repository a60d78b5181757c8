// Rhino's part, and no more: opens the document, loads the plug-in through the Rhino stand-in and
// runs the command lines typed on standard input until it ends.
using Rhino;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <document.json>");
    return 2;
}
var host = new RhinoHost(args[0], Console.In, Console.Out);
host.Load(typeof(ZenmeNo.ZenmeNoPlugin).Assembly);
host.RunCommandLines();
return 0;
