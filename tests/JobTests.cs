/*
 * Tests for reading and writing scene files through the exchange library. Every test gets its own
 * temporary directory: the field initializer creates it and Dispose deletes it with its contents.
 * The helpers pair up: ShellNode builds a small coloured square, Exported wraps it with a name and
 * an X offset for Export, and Read imports a file back into a SceneNode tree that All walks. Most
 * tests write a file, then check its text lines or read it back and compare the resulting tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Props.Collections;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.Geometrics.Geometries;
using QUADATO.Harness.Graphics.Geometrics.Geometries.Volumetric;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Serializers;
using QUADATO.Harness.ImportExport;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;
using Xunit;

// The exchange library holds one session at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests : IDisposable
{
  /// <summary>
  /// xUnit builds a new instance for each test, so no two tests share this directory.
  /// </summary>
  readonly string _dir = Directory.CreateTempSubdirectory("importexport").FullName;

  public void Dispose()
  {
    // Deleting recursively removes every file the test wrote, including any exports that were left
    // behind.
    Directory.Delete(_dir, true);
  }

  string PathOf(string name)
  {
    return Path.Combine(_dir, name);
  }

  /// <summary>
  /// A fresh Import is used unless the caller passes one, so progress handlers only apply to the
  /// test that attached them. Geometry is tessellated at medium quality in millimetres.
  /// </summary>
  static SceneNode Read(string path, Import import = null)
  {
    (import ?? new Import()).Read(new LoadingContext(), path, out SceneNode root, new InMemorySceneNodeSerializer(), TesselationQuality.Medium, Units.Millimeter, false);
    return root;
  }

  static ImportedShellGeometry Shell(SceneNode node)
  {
    return ((ImportedGeometryReference)node.Geometries.Single()).Geometry;
  }

  static IEnumerable<SceneNode> All(SceneNode node)
  {
    // Pre-order: the node comes first, then each subtree in turn. This lets queries search the
    // whole tree at once.
    return new[] { node }.Concat(node.SubNodes.SelectMany(All));
  }

  /// <summary>
  /// A square of two triangles that share an edge, as the host's serializer keeps it.
  /// </summary>
  static SceneNode ShellNode(string name, Color3? colour)
  {
    // The shared writers must be prepared before any AddRange and disposed afterwards, or the
    // shell is left incomplete.
    var serializer = new InMemorySceneNodeSerializer();
    var shell = serializer.CreateImportedShellGeometry();
    serializer.PrepareSharedGeometryWriters(shell);
    shell.VerticeW.AddRange(new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0 });
    shell.NormalsW.AddRange(new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 });
    // Four vertices, two triangles: (0,1,2) and (1,3,2) share vertices 1 and 2, so the square
    // keeps 4 vertices rather than 6.
    shell.IndicesW.AddRange(new[] { 0, 1, 2, 1, 3, 2 });
    shell.DisposeWriters();
    var node = new SceneNode { Name = name, RenderableType = RENDERABLE_TYPE.RENDERABLE_SHELL };
    if (colour != null)
      node.Style = new Style(name, StyleContent.Style_Diffuse) { Diffuse = colour };
    node.Geometries.Add(new ImportedGeometryReference(shell));
    return node;
  }

  static ExportNode Exported(SceneNode node, string name, double x)
  {
    return new ExportNode { Node = node, Name = name, Translation = new Vector3(x, 0, 0) };
  }

  [Fact]
  public void ImportsAMeshFileAsOneShellPerSolid()
  {
    const string facet = "facet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 1 0 0\nvertex 0 1 0\nendloop\nendfacet\n";
    // Two ASCII STL solids: "bracket" has two facets and "pin" has one. Each facet repeats its
    // three vertices.
    File.WriteAllText(PathOf("parts.stl"), "solid bracket\n" + facet + facet + "endsolid bracket\nsolid pin\n" + facet + "endsolid pin\n");
    SceneNode root = Read(PathOf("parts.stl"));
    Assert.Equal("hep_import_root", root.Name);
    SceneNode file = Assert.Single(root.SubNodes);
    Assert.Equal("parts.stl", file.Name);
    Assert.Equal(new[] { "bracket", "pin" }, file.SubNodes.Select(n => n.Name));
    Assert.Equal(RENDERABLE_TYPE.RENDERABLE_SHELL, file.SubNodes[0].RenderableType);
    // Facet vertices are not merged. Bracket's two facets give six separate vertices, indexed 0 to
    // 5.
    Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, Shell(file.SubNodes[0]).Indices);
    Assert.Equal(new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, Shell(file.SubNodes[1]).Vertices);
    Assert.Equal(new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 }, Shell(file.SubNodes[1]).Normals);
  }

  [Fact]
  public void AMeshFileThatCannotBeReadEndsInAnException()
  {
    // A missing file and an unsupported format fail with ordinary .NET exceptions, not
    // ImportExportException.
    Assert.Throws<FileNotFoundException>(() => Read(PathOf("missing.stl")));
    File.WriteAllText(PathOf("cube.ply"), "ply\nformat ascii 1.0\n");
    Assert.Throws<NotSupportedException>(() => Read(PathOf("cube.ply")));
  }

  [Fact]
  public void ExportWritesTheSceneForEachExtensionItNames()
  {
    ExportNode part = Exported(ShellNode("part", new Color3(1, 0, 0)), " Part\r\n1 ", 0.5);
    part.Properties = new PropertyList { new Property("Material", "Steel") };
    SceneNode hidden = ShellNode("hidden", null);
    hidden.IsVisible = false;
    var nodes = new[] { part, Exported(hidden, "hidden", 0) };
    var headers = new Dictionary<string, string>
    {
      [".stp"] = "Step text", [".step"] = "Step text", [".stpz"] = "Step text", [".sab"] = "Acis binary",
      [".sat"] = "Acis text", [".igs"] = "Iges text", [".iges"] = "Iges text", [".jt"] = "Jt text", [".obj"] = "Obj text",
      [".x_t"] = "Parasolid text", [".prc"] = "Prc text", [".vrml"] = "Vrml text", [".u3d"] = "U3d text",
      [".stl"] = "Stl text", [".3mf"] = "ThreeMF text"
    };
    foreach (var header in headers)
    {
      new Export().Write(PathOf("scene" + header.Key), nodes, "scene");
      // The format is chosen by extension. Each written file starts with "A3D " followed by that
      // format's name.
      Assert.Equal("A3D " + header.Value, File.ReadLines(PathOf("scene" + header.Key)).First());
    }
    string[] lines = File.ReadAllLines(PathOf("scene.stp"));
    Assert.Contains("style 1 0 0 1", lines);
    // The name " Part\r\n1 " is expected to be trimmed, with its line break written as %20. The
    // 0.5 X offset is expected as 500, a factor of 1000.
    Assert.Contains(lines, l => l.StartsWith("occ Part%201 - 0 1 0 0 500 "));
    Assert.Contains("attr Material Steel", lines);
    // The expected count is exactly two tri lines, although two squares were passed in.
    Assert.Equal(2, lines.Count(l => l.StartsWith("tri ")));
    foreach (string name in new[] { "scene.txt", "scene.STP" })
    {
      // An unknown extension and the upper-case ".STP" are both rejected, so extension matching is
      // case-sensitive. No partial file may remain afterwards.
      Assert.Throws<ImportExportException>(() => new Export().Write(PathOf(name), nodes, "scene"));
      Assert.False(File.Exists(PathOf(name)));
    }
  }

  [Fact]
  public void ExportMarksCoordinateSystemsAndHandlesWithColouredShapes()
  {
    string[] before = Directory.GetFiles(Path.GetTempPath(), "*.stp");
    var types = new[] { RENDERABLE_TYPE.RENDERABLE_TYPE_COORDINATE_SYSTEM, RENDERABLE_TYPE.RENDERABLE_TYPE_HANDLE2D,
                        RENDERABLE_TYPE.RENDERABLE_TYPE_HANDLE_CIRCULAR, RENDERABLE_TYPE.RENDERABLE_TYPE_HANDLE_RECTANGULAR };
    var nodes = types.Select(t => new ExportNode { Node = new SceneNode { Name = t.ToString(), RenderableType = t }, Name = "marker", ExportCS = true });
    new Export().Write(PathOf("markers.stp"), nodes, "markers");
    // Comparing the system temp directory before and after checks that the export leaves no .stp
    // files behind there.
    Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "*.stp"));
    var shells = All(Read(PathOf("markers.stp"))).Where(n => n.RenderableType == RENDERABLE_TYPE.RENDERABLE_SHELL);
    // Four markers are expected to become six shells. The coordinate system gives three axes, X, Y
    // and Z, in red, green and blue. Each handle type gives one "Handle" shell, coloured blue,
    // orange and green in the order of the types array.
    Assert.Equal(new[] { ("X", (Color3)FlexColor.Red), ("Y", (Color3)FlexColor.Green), ("Z", (Color3)FlexColor.Blue),
                         ("Handle", (Color3)FlexColor.Blue), ("Handle", (Color3)FlexColor.Orange), ("Handle", (Color3)FlexColor.Green) },
                 shells.Select(n => (n.Name, n.Style.Diffuse.Value)));
  }

  [Fact]
  public void AModelAssembledByHandIsSavedAsItsTree()
  {
    var session = new ExchangeBase();
    // Building ExchangeModel objects needs an open session. The finally block closes it even when
    // an assertion fails.
    session.InitExchange();
    try
    {
      var source = new ExchangeModel();
      source.AddOccurence(new ExchangeOccurence { Name = "a" });
      source.AddOccurence(new ExchangeOccurence { Name = "b" });
      var scene = new SceneNode();
      scene.SubNodes.Add(new SceneNode { UserProperties = new PropertyList { new Property("Material", "Steel") } });
      var assembly = new ExchangeOccurence { Name = "assembly" };
      // The source's occurrences a and b are copied in. The one scene subnode's Material property
      // ends up on the first of them, a.
      assembly.AddModelOccurences(source, scene);
      // Occurences[1] is b, so c is nested under b.
      assembly.Occurences[1].AddOccurence(new ExchangeOccurence { Name = "c" });
      assembly.SetStyleIndexRecursive(7);
      using (var model = new ExchangeModel())
      {
        model.AddOccurence(assembly);
        model.SaveSTEP(PathOf("hand.stp"));
      }
      // Only the first four space-separated tokens are compared. Each "end" closes one occurrence:
      // a, then c, then b, then assembly. The style index 7 set recursively appears on every
      // occurrence.
      Assert.Equal(new[] { "A3D Step text", "occ assembly - 7", "occ a - 7", "attr Material Steel", "end", "occ b - 7", "occ c - 7", "end", "end", "end" },
                   File.ReadLines(PathOf("hand.stp")).Select(l => string.Join(" ", l.Split(' ').Take(4))));
    }
    finally
    {
      session.UnloadExchange();
    }
  }

  [Fact]
  public void ExportReportsProgressWhileWriting()
  {
    var events = new List<string>();
    var export = new Export();
    export.OnProgressChanged += (sender, e) => events.Add(e.Operation + "|" + e.Current + "/" + e.Total + "|" + e.ItemText);
    export.Write(PathOf("progress.stp"), new[] { Exported(ShellNode("part", null), "Part", 0) }, "scene");
    // Three steps are expected: the scene name, the ExportNode name "Part", then the SceneNode
    // name "part".
    Assert.Equal(new[] { "Writing the file|1/3|scene", "Writing the file|2/3|Part", "Writing the file|3/3|part" }, events);
  }

  [Fact]
  public void ImportReadsBackWhatExportWrote()
  {
    ExportNode part = Exported(ShellNode("part", new Color3(0, 0, 1)), "Part", 0.5);
    part.Orientation = new Vector3(0, 0, Math.PI / 2);
    new Export().Write(PathOf("scene.igs"), new[] { part }, "scene");
    SceneNode file = Read(PathOf("scene.igs")).SubNodes.Single();
    Assert.Equal("scene.igs", file.Name);
    // The read-back tree is file, then "scene", then Part, then one child holding the shell.
    SceneNode node = file.SubNodes.Single(n => n.Name == "scene").SubNodes.Single();
    Assert.Equal("Part", node.Name);
    // The 0.5 offset comes back as 500. The Z rotation of π/2 comes back unchanged.
    Assert.Equal(500, node.Translation.X, 9);
    Assert.Equal(Math.PI / 2, node.Orientation.Z, 9);
    Assert.Equal(new Color3(0, 0, 1), node.Style.Diffuse);
    ImportedShellGeometry shell = Shell(node.SubNodes.Single().SubNodes.Single());
    Assert.Equal(2, shell.Indices.Length / 3);
    // Four vertices of three floats each show that the shared vertices of the square survive the
    // round trip.
    Assert.Equal(4 * 3, shell.Vertices.Length);
  }

  [Fact]
  public void APartUsedByTwoOccurrencesIsReadOnceForBoth()
  {
    const string identity = " 1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1\nend\n";
    // Part 7 is defined once and referenced by two occurrences, A and B, each with an identity
    // transform.
    File.WriteAllText(PathOf("shared.jt"), "A3D Jt text\nstyle 1 0 0 1\npart 7\nrep\ntri 0 0 0 1 0 0 0 1 0 0 0 1 0 0 1 0 0 1 0\n" +
                      "occ A 7 -" + identity + "occ B 7 -" + identity);
    var nodes = Read(PathOf("shared.jt")).SubNodes.Single().SubNodes;
    Assert.Equal(new[] { "A", "B" }, nodes.Select(n => n.Name));
    // Both occurrences must get the very same shell object, not two equal copies.
    Assert.Same(Shell(nodes[0].SubNodes.Single()), Shell(nodes[1].SubNodes.Single()));
    Assert.Equal(new Color3(1, 0, 0), nodes[1].SubNodes.Single().Style.Diffuse);
  }

  [Fact]
  public void AFileTheExchangeLibraryRefusesEndsInImportExportException()
  {
    File.WriteAllText(PathOf("bad.igs"), "ISO-10303-21;\n");
    var e = Assert.Throws<ImportExportException>(() => Read(PathOf("bad.igs")));
    // A refusal from the library carries a nonzero error code.
    Assert.NotEqual(0, e.Code);
  }

  [Fact]
  public unsafe void ImportReportsProgressAndCanBeCancelled()
  {
    new Export().Write(PathOf("scene.jt"), new[] { Exported(ShellNode("part", null), "Part", 0) }, "scene");
    int lines = File.ReadAllLines(PathOf("scene.jt")).Length;
    var events = new List<string>();
    var import = new Import();
    import.OnProgressChanged += (sender, e) => events.Add(e.Operation + "|" + e.Current + "/" + e.Total + "|" + e.ItemText);
    Read(PathOf("scene.jt"), import);
    // The first parse event has Total equal to the file's line count and Current at 2.
    Assert.Equal("Parsing the file|2/" + lines + "|scene.jt", events.First());
    Assert.Equal("Reading the model|3/3|part", events.Last());

    var cancelling = new Import();
    cancelling.OnProgressChanged += (sender, e) => e.Cancel = true;
    // Cancelling from a handler surfaces as CanceledImportException. Afterwards the cancel flag
    // must be cleared to null.
    Assert.Throws<CanceledImportException>(() => Read(PathOf("scene.jt"), cancelling));
    Assert.True(cancelling._progressCancelFlag == null);
    // The library itself is told to cancel, and no exception crosses its frames.
    cancelling.InitExchange();
    try
    {
      void* modelFile;
      // The path is passed as UTF-8 with a trailing NUL. The byte array is pinned while the native
      // call reads it.
      fixed (byte* path = System.Text.Encoding.UTF8.GetBytes(PathOf("scene.jt") + "\0"))
        Assert.Equal(A3D.Canceled, A3D.LoadModelFile((sbyte*)path, 1, 0, &modelFile));
    }
    finally
    {
      cancelling.UnloadExchange();
    }
    // After the cancelled runs, a normal read of the same file still yields exactly one shell.
    Assert.Single(All(Read(PathOf("scene.jt"))), n => n.RenderableType == RENDERABLE_TYPE.RENDERABLE_SHELL);
  }
}
