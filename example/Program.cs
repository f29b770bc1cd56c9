// The host's part, at its shortest: imports <input> with the host's serializer, prints the scene tree
// and each progress event, and with <output> exports the nodes under the root again.
using System;
using System.IO;
using System.Linq;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.Geometrics.Geometries;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Serializers;
using QUADATO.Harness.ImportExport;

class Program
{
  static int Main(string[] args)
  {
    if (args.Length < 1)
    {
      Console.Error.WriteLine("usage: dotnet run --project example -- <input> [<output>]");
      // Exit code 2 means a usage error, 1 means any exception was thrown, and 0 means success.
      return 2;
    }
    try
    {
      // The handler is attached before Read so that the events raised while reading are printed
      // too.
      var import = new Import();
      import.OnProgressChanged += PrintProgress;
      import.Read(new LoadingContext(), args[0], out SceneNode root, new InMemorySceneNodeSerializer(), TesselationQuality.Medium, Units.Millimeter, false);
      PrintNode(root, 0);
      if (args.Length > 1)
      {
        // Only the root's direct children are exported, each with its name, translation and
        // orientation copied.
        var nodes = root.SubNodes.Select(node => new ExportNode { Node = node, Name = node.Name, Translation = node.Translation, Orientation = node.Orientation }).ToList();
        var export = new Export();
        export.OnProgressChanged += PrintProgress;
        export.Write(args[1], nodes, Path.GetFileNameWithoutExtension(args[1]));
        Console.WriteLine(File.Exists(args[1]) ? "written: " + args[1] : "not written: " + args[1]);
      }
      return 0;
    }
    catch (Exception e)
    {
      // A failure in import or export ends up here and is reported only by its message.
      Console.Error.WriteLine("error: " + e.Message);
      return 1;
    }
  }

  static void PrintProgress(object sender, ProgressChangedEventArgs e)
  {
    Console.WriteLine("progress: {0} {1}/{2} {3}", e.Operation, e.Current, e.Total, e.ItemText);
  }

  static void PrintNode(SceneNode node, int depth)
  {
    // Each depth level indents by two spaces, so a grandchild of the root gets four.
    string line = new string(' ', 2 * depth) + node.Name + " (" + node.RenderableType + ")";
    // The colour is appended only when the node has a style and that style has a diffuse colour.
    if (node.Style?.Diffuse is { } c)
      line += string.Format(" colour {0} {1} {2}", c.R, c.G, c.B);
    // Three indices make a triangle, so 36 indices print as 12 triangles.
    foreach (var geometry in node.Geometries.OfType<ImportedGeometryReference>())
      line += " shell of " + geometry.Geometry.Indices.Length / 3 + " triangles";
    Console.WriteLine(line);
    foreach (var child in node.SubNodes)
      PrintNode(child, depth + 1);
  }
}
