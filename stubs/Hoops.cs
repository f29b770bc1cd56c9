// Stand-in for the host's segment-based graphics system (namespace QUADATO.Harness.Hoops). It holds only
// what the import library calls. Segment.Read reads ASCII STL alone: each `solid` becomes a child segment
// with one shell; any other format is refused with an exception that says so. Segments read this way
// carry no matrices, includes or styles, so collapsing, merging and expanding leave them as they are.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;

namespace QUADATO.Harness.Hoops
{
  public class Segment
  {
    static long _nextKey;
    internal static readonly Dictionary<long, Geometry> Shells = new Dictionary<long, Geometry>();

    public Segment(string path)
    {
      KeyId = ++_nextKey;
      Name = path.Substring(path.LastIndexOf('/') + 1);
    }

    public long KeyId { get; }
    public string Name { get; }
    public Matrix4 Matrix { get; } = new Matrix4(new double[16]);
    public List<Segment> Children { get; } = new List<Segment>();
    public List<Include> Includes { get; } = new List<Include>();
    public List<Style> Styles { get; } = new List<Style>();
    public List<Geometry> Geometries { get; } = new List<Geometry>();
    public FlexColor FaceDiffuseColor => FlexColor.Invalid;
    public FlexColor FaceSpecularColor => FlexColor.Invalid;
    public FlexColor FaceTransmissionColor => FlexColor.Invalid;
    public FlexColor FaceGloss => FlexColor.Invalid;

    /// <summary>
    /// Reads an ASCII STL file into child segments, one per solid.
    /// </summary>
    public void Read(string path)
    {
      string[] lines = File.ReadAllLines(path);
      if (!path.EndsWith(".stl", StringComparison.OrdinalIgnoreCase) || lines.Length == 0 || !lines[0].TrimStart().StartsWith("solid"))
        throw new NotSupportedException("The segment stand-in reads ASCII STL only, not " + Path.GetFileName(path) + ".");
      Geometry shell = null;
      float[] normal = null;
      foreach (string line in lines)
      {
        string[] t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (t.Length == 0)
          continue;
        if (t[0] == "solid")
        {
          var child = new Segment(t.Length > 1 ? string.Join(" ", t, 1, t.Length - 1) : "@solid");
          shell = new Geometry();
          child.Geometries.Add(shell);
          Children.Add(child);
        }
        else if (t[0] == "facet" && t.Length == 5)
        {
          normal = new[] { Number(t[2]), Number(t[3]), Number(t[4]) };
        }
        else if (t[0] == "vertex" && t.Length == 4)
        {
          shell.Indices.Add(shell.Vertices.Count / 3);
          shell.Vertices.AddRange(new[] { Number(t[1]), Number(t[2]), Number(t[3]) });
          shell.Normals.AddRange(normal);
        }
      }
    }

    static float Number(string s)
    {
      return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public void CollapseMatrices()
    {
    }

    public void MergeShells()
    {
    }

    public void ExpandIncludes()
    {
    }

    public void Delete()
    {
      foreach (var geometry in Geometries)
        Shells.Remove(geometry.KeyId);
    }
  }

  public class Include
  {
    public Segment IncludeSegment { get; set; }
  }

  /// <summary>
  /// A style item of a segment: the segment whose attributes it applies.
  /// </summary>
  public class Style
  {
    public Segment StyleSegment { get; set; }

    public void Delete()
    {
      StyleSegment?.Delete();
    }
  }

  public class Geometry
  {
    static long _nextKey;
    internal readonly List<float> Vertices = new List<float>();
    internal readonly List<float> Normals = new List<float>();
    internal readonly List<int> Indices = new List<int>();

    public Geometry()
    {
      KeyId = ++_nextKey;
      Segment.Shells[KeyId] = this;
    }

    public long KeyId { get; }

    public bool IsShell()
    {
      return true;
    }
  }

  public class GeometryHandlerImpl
  {
    /// <summary>
    /// Writes the shell's vertices, triangle indices and vertex normals to the writers.
    /// </summary>
    public void ExtractShellGeometry(long keyId, List<float> vertices, List<int> indices, List<float> normals, List<float> texCoords)
    {
      Geometry shell = Segment.Shells[keyId];
      vertices.AddRange(shell.Vertices);
      indices.AddRange(shell.Indices);
      normals.AddRange(shell.Normals);
    }
  }
}
