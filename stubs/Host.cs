// Stand-in for the host application's framework (the QUADATO.Harness.* namespaces that the host hands to
// this plug-in). It holds only the members that the import/export library calls, plainly: scene nodes,
// styles, maths, an in-memory serializer and a small solid modeller that writes the exchange stand-in's
// text form. It is not the host.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using QUADATO.Harness.Core.Props.Collections;
using QUADATO.Harness.Graphics.Geometrics.Geometries.Base;
using QUADATO.Harness.Graphics.Geometrics.Geometries.Volumetric;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;

namespace QUADATO.Harness.Core
{
  public static class GlobalExceptionHandler
  {
    /// <summary>
    /// The host would shut down in order; the stand-in reports the fault on the error stream.
    /// </summary>
    public static void RequestGracefulDeparture(Exception e)
    {
      Console.Error.WriteLine("graceful departure requested: " + e.Message);
    }
  }
}

namespace QUADATO.Harness.Core.Props
{
  public class Property
  {
    public Property(string name, object value)
    {
      Name = name;
      Value = value;
    }
    public string Name { get; }
    public object Value { get; }
  }
}

namespace QUADATO.Harness.Core.Props.Collections
{
  public class PropertyList : List<QUADATO.Harness.Core.Props.Property>
  {
  }
}

namespace QUADATO.Harness.Graphics
{
  public enum TesselationQuality { Low, Medium, High }
  public enum Units { Millimeter, Meter }
}

namespace QUADATO.Harness.Graphics.LoadContext
{
  public class LoadingContext
  {
  }
}

namespace QUADATO.Harness.Graphics.Textures
{
  public class BitmapImage
  {
  }
  public class Texture
  {
  }
}

namespace QUADATO.Harness.Graphics.Renderables.Common
{
  [Flags]
  public enum RenderableActionType { None = 0, Display = 1, Snap = 2, Shading = 4 }

  public class Renderable
  {
    public RenderableActionType DisabledActions { get; set; }
  }
}

namespace QUADATO.Harness.Graphics.Geometrics.Geometries.Base
{
  public abstract class Geometry1
  {
  }
}

namespace QUADATO.Harness.Graphics.Geometrics.Geometries.Volumetric
{
  /// <summary>
  /// A shell whose writers (filled between PrepareSharedGeometryWriters and DisposeWriters) become
  /// the arrays that are read back.
  /// </summary>
  public class ImportedShellGeometry
  {
    public List<float> VerticeW { get; private set; }
    public List<int> IndicesW { get; private set; }
    public List<float> NormalsW { get; private set; }
    public List<float> TexCoordsW { get; private set; }
    public float[] Vertices { get; private set; } = new float[0];
    public int[] Indices { get; private set; } = new int[0];
    public float[] Normals { get; private set; } = new float[0];

    internal void OpenWriters()
    {
      VerticeW = new List<float>(Vertices);
      IndicesW = new List<int>(Indices);
      NormalsW = new List<float>(Normals);
      TexCoordsW = new List<float>();
    }

    public void DisposeWriters()
    {
      Vertices = VerticeW.ToArray();
      Indices = IndicesW.ToArray();
      Normals = NormalsW.ToArray();
      VerticeW = null;
      IndicesW = null;
      NormalsW = null;
      TexCoordsW = null;
    }
  }
}

namespace QUADATO.Harness.Graphics.Geometrics.Geometries
{
  public class ImportedGeometryReference : Geometry1
  {
    public ImportedGeometryReference(ImportedShellGeometry geometry)
    {
      Geometry = geometry;
    }
    public ImportedShellGeometry Geometry { get; }
  }
}

namespace QUADATO.Harness.Graphics.Serializers
{
  public interface ISceneNodeSerializer
  {
    ImportedShellGeometry CreateImportedShellGeometry();
    void PrepareSharedGeometryWriters(ImportedShellGeometry geometry);
  }

  /// <summary>
  /// The host's in-memory serializer: shells keep what their writers were given.
  /// </summary>
  public class InMemorySceneNodeSerializer : ISceneNodeSerializer
  {
    public ImportedShellGeometry CreateImportedShellGeometry()
    {
      return new ImportedShellGeometry();
    }
    public void PrepareSharedGeometryWriters(ImportedShellGeometry geometry)
    {
      geometry.OpenWriters();
    }
  }
}

namespace QUADATO.Harness.Graphics.Geometrics
{
  public enum RENDERABLE_TYPE
  {
    RENDERABLE_GROUP,
    RENDERABLE_SHELL,
    RENDERABLE_TYPE_COORDINATE_SYSTEM,
    RENDERABLE_TYPE_HANDLE2D,
    RENDERABLE_TYPE_HANDLE_CIRCULAR,
    RENDERABLE_TYPE_HANDLE_RECTANGULAR
  }

  public class Style
  {
    public Style(string name, StyleContent content)
    {
      Name = name;
    }
    public string Name { get; }
    public Guid Guid { get; } = Guid.NewGuid();
    public Color3? Diffuse { get; set; }
    public Color3? Specular { get; set; }
    public float Alpha { get; set; } = 1;
    public float Gloss { get; set; }
  }

  public class SceneNode
  {
    public static SceneNode CreateNewNode(LoadingContext context)
    {
      return new SceneNode();
    }

    public SceneNode()
    {
      SubNodes = new SubNodeList(this);
    }

    public string Name { get; set; }
    public Matrix4 Matrix { get; set; } = Matrix4.Identity;
    public RENDERABLE_TYPE RenderableType { get; set; }
    public Style Style { get; set; }
    public bool IsVisible { get; set; } = true;
    public Renderable Renderable { get; } = new Renderable();
    public PropertyList UserProperties { get; set; }
    public List<Geometry1> Geometries { get; } = new List<Geometry1>();
    public Collection<SceneNode> SubNodes { get; }
    public SceneNode Parent { get; private set; }

    /// <summary>
    /// The node's matrix times its parents', the parents' on the left.
    /// </summary>
    public Matrix4 NetMatrix
    {
      get { return Parent == null ? Matrix : Parent.NetMatrix * Matrix; }
    }
    public Vector3 Orientation
    {
      get { return Matrix.Rotation; }
    }
    public Vector3 Translation
    {
      get { return Matrix.Translation; }
    }

    class SubNodeList : Collection<SceneNode>
    {
      readonly SceneNode _owner;
      public SubNodeList(SceneNode owner)
      {
        _owner = owner;
      }
      protected override void InsertItem(int index, SceneNode item)
      {
        item.Parent = _owner;
        base.InsertItem(index, item);
      }
    }
  }

  /// <summary>
  /// What the host hands to Export.Write for one node of the scene.
  /// </summary>
  public class ExportNode
  {
    public SceneNode Node { get; set; }
    public string Name { get; set; }
    public Vector3 Translation { get; set; }
    public Vector3 Orientation { get; set; }
    public bool ExportCS { get; set; }
    public PropertyList Properties { get; set; }
    public List<ExportNode> SubNodes { get; } = new List<ExportNode>();
  }

  /// <summary>
  /// The host's solid modeller: shapes as flat-shaded triangles, saved in the exchange stand-in's text
  /// form (stubs/Exchange.cs), whatever the path's extension.
  /// </summary>
  public class Modeller
  {
    const int Segments = 8;

    /// <summary>
    /// A cylinder along +Z from the origin.
    /// </summary>
    public ModellerShape CreateCylinder(float radius, float height)
    {
      var shape = new ModellerShape();
      for (int i = 0; i < Segments; i++)
      {
        double a0 = 2 * Math.PI * i / Segments, a1 = 2 * Math.PI * (i + 1) / Segments;
        var p0 = new Point3(radius * Math.Cos(a0), radius * Math.Sin(a0), 0);
        var p1 = new Point3(radius * Math.Cos(a1), radius * Math.Sin(a1), 0);
        var up = new Point3(0, 0, height);
        var mid = (a0 + a1) / 2;
        shape.AddQuad(p0, p1, p1 + up, p0 + up, new Point3(Math.Cos(mid), Math.Sin(mid), 0));
        shape.AddTriangle(new Point3(0, 0, 0), p1, p0, new Point3(0, 0, -1));
        shape.AddTriangle(up, p0 + up, p1 + up, new Point3(0, 0, 1));
      }
      return shape;
    }

    public ModellerShape CreateCenteredBox(Point3 size)
    {
      var shape = new ModellerShape();
      var h = size * 0.5;
      for (int axis = 0; axis < 3; axis++)
      {
        for (int sign = -1; sign <= 1; sign += 2)
        {
          // corners of the face on this side, counter-clockwise seen from outside
          var c = new Point3[4];
          for (int k = 0; k < 4; k++)
          {
            double u = (k == 1 || k == 2) ? 1 : -1, v = k >= 2 ? 1 : -1;
            if (sign < 0)
              u = -u;
            var p = new double[3];
            p[axis] = sign;
            p[(axis + 1) % 3] = u;
            p[(axis + 2) % 3] = v;
            c[k] = new Point3(p[0] * h.X, p[1] * h.Y, p[2] * h.Z);
          }
          var n = new double[3];
          n[axis] = sign;
          shape.AddQuad(c[0], c[1], c[2], c[3], new Point3(n[0], n[1], n[2]));
        }
      }
      return shape;
    }
  }

  public class ModellerShape
  {
    readonly List<Point3[]> _triangles = new List<Point3[]>();
    Color3 _color = new Color3(1, 1, 1);

    internal void AddTriangle(Point3 a, Point3 b, Point3 c, Point3 normal)
    {
      _triangles.Add(new[] { a, b, c, normal });
    }

    internal void AddQuad(Point3 a, Point3 b, Point3 c, Point3 d, Point3 normal)
    {
      AddTriangle(a, b, c, normal);
      AddTriangle(a, c, d, normal);
    }

    public void SetColor(Color3 color)
    {
      _color = color;
    }

    /// <summary>
    /// One style, one part of one representation, one occurrence at the origin.
    /// </summary>
    public void Save(string path)
    {
      var text = new StringBuilder("A3D Step text\n");
      text.AppendLine(string.Format(CultureInfo.InvariantCulture, "style {0} {1} {2} 1", _color.R, _color.G, _color.B));
      text.AppendLine("part 0").AppendLine("rep");
      foreach (var t in _triangles)
      {
        text.Append("tri");
        for (int k = 0; k < 6; k++)
        {
          var p = t[k < 3 ? k : 3];
          text.Append(string.Format(CultureInfo.InvariantCulture, " {0:R} {1:R} {2:R}", p.X, p.Y, p.Z));
        }
        text.AppendLine(" 0");
      }
      text.AppendLine("occ Shape 0 - 1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1").AppendLine("end");
      File.WriteAllText(path, text.ToString());
    }
  }
}

namespace QUADATO.Harness.MathLib.Styling
{
  public enum StyleContent { Style_Diffuse }

  public struct FlexColor
  {
    public float R, G, B, A;

    public FlexColor(float r, float g, float b, float a)
    {
      R = r;
      G = g;
      B = b;
      A = a;
    }

    public static FlexColor Invalid => new FlexColor(-1, -1, -1, -1);
    public static FlexColor Red => new FlexColor(1, 0, 0, 1);
    public static FlexColor Green => new FlexColor(0, 1, 0, 1);
    public static FlexColor Blue => new FlexColor(0, 0, 1, 1);
    public static FlexColor Orange => new FlexColor(1, 0.5f, 0, 1);

    public static bool operator ==(FlexColor a, FlexColor b)
    {
      return a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
    }
    public static bool operator !=(FlexColor a, FlexColor b)
    {
      return !(a == b);
    }
    public override bool Equals(object obj)
    {
      return obj is FlexColor c && this == c;
    }
    public override int GetHashCode()
    {
      return HashCode.Combine(R, G, B, A);
    }
    public static explicit operator Color3(FlexColor c)
    {
      return new Color3(c.R, c.G, c.B);
    }
  }
}

namespace QUADATO.Harness.MathLib.Utils
{
  public static class AngleUtils
  {
    public static double DegreesToRadians(double degrees)
    {
      return degrees * Math.PI / 180;
    }
  }
}

namespace QUADATO.Harness.MathLib
{
  public struct Color3
  {
    public float R, G, B;
    public Color3(float r, float g, float b)
    {
      R = r;
      G = g;
      B = b;
    }
  }

  public struct Vector3
  {
    public double X, Y, Z;
    public Vector3(double x, double y, double z)
    {
      X = x;
      Y = y;
      Z = z;
    }
    public static Vector3 operator *(double s, Vector3 v)
    {
      return new Vector3(s * v.X, s * v.Y, s * v.Z);
    }
  }

  public struct Point3
  {
    public double X, Y, Z;
    public Point3(double x, double y, double z)
    {
      X = x;
      Y = y;
      Z = z;
    }
    public static Point3 Ones => new Point3(1, 1, 1);
    public static Point3 operator *(Point3 p, double s)
    {
      return new Point3(p.X * s, p.Y * s, p.Z * s);
    }
    public static Point3 operator +(Point3 a, Point3 b)
    {
      return new Point3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }
    public static explicit operator Vector3(Point3 p)
    {
      return new Vector3(p.X, p.Y, p.Z);
    }
  }

  /// <summary>
  /// A 4x4 matrix for column vectors (p' = M p), stored row by row. Rotations are Euler angles in
  /// radians, composed as Rz * Ry * Rx.
  /// </summary>
  public class Matrix4
  {
    readonly double[] _m;

    public Matrix4(double[] rowMajor)
    {
      _m = (double[])rowMajor.Clone();
    }

    public double this[int row, int column] => _m[row * 4 + column];

    public static Matrix4 Identity => FromScale(new Vector3(1, 1, 1));

    public static Matrix4 FromScale(Vector3 s)
    {
      return new Matrix4(new[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });
    }

    public static Matrix4 FromTranslation(Vector3 t)
    {
      return new Matrix4(new[] { 1, 0, 0, t.X, 0, 1, 0, t.Y, 0, 0, 1, t.Z, 0, 0, 0, 1 });
    }

    public static Matrix4 FromRotation(Vector3 r)
    {
      double cx = Math.Cos(r.X), sx = Math.Sin(r.X), cy = Math.Cos(r.Y), sy = Math.Sin(r.Y);
      double cz = Math.Cos(r.Z), sz = Math.Sin(r.Z);
      return new Matrix4(new[]
      {
        cz * cy, cz * sy * sx - sz * cx, cz * sy * cx + sz * sx, 0,
        sz * cy, sz * sy * sx + cz * cx, sz * sy * cx - cz * sx, 0,
        -sy, cy * sx, cy * cx, 0,
        0, 0, 0, 1
      });
    }

    public static Matrix4 operator *(Matrix4 a, Matrix4 b)
    {
      var m = new double[16];
      for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
          for (int k = 0; k < 4; k++)
            m[r * 4 + c] += a[r, k] * b[k, c];
      return new Matrix4(m);
    }

    public Vector3 Translation => new Vector3(_m[3], _m[7], _m[11]);

    public Vector3 Scale => new Vector3(ColumnLength(0), ColumnLength(1), ColumnLength(2));

    /// <summary>
    /// The Euler angles of the matrix with its scale divided out.
    /// </summary>
    public Vector3 Rotation
    {
      get
      {
        var s = Scale;
        double r00 = _m[0] / s.X, r10 = _m[4] / s.X, r20 = _m[8] / s.X;
        double r21 = _m[9] / s.Y, r22 = _m[10] / s.Z, r01 = _m[1] / s.Y, r11 = _m[5] / s.Y;
        double y = Math.Asin(Math.Clamp(-r20, -1, 1));
        if (Math.Abs(r20) > 0.9999999)
          return new Vector3(0, y, Math.Atan2(-r01, r11));
        return new Vector3(Math.Atan2(r21, r22), y, Math.Atan2(r10, r00));
      }
    }

    /// <summary>
    /// A matrix is valid when all its elements are finite and it can be inverted.
    /// </summary>
    public bool IsValid()
    {
      foreach (var v in _m)
        if (!double.IsFinite(v))
          return false;
      double det = _m[0] * (_m[5] * _m[10] - _m[6] * _m[9]) - _m[1] * (_m[4] * _m[10] - _m[6] * _m[8])
                 + _m[2] * (_m[4] * _m[9] - _m[5] * _m[8]);
      return det != 0;
    }

    double ColumnLength(int c)
    {
      return Math.Sqrt(_m[c] * _m[c] + _m[4 + c] * _m[4 + c] + _m[8 + c] * _m[8 + c]);
    }
  }
}

namespace QUADATO.Harness.IO
{
  public static class FlexIOBase
  {
    public static string BuildPath(string directory, string name)
    {
      return Path.Combine(directory, name);
    }
    public static string GetPublicUsrHpDTempDir()
    {
      return Path.GetTempPath();
    }
    /// <summary>
    /// Deletes a file; with throwOnError false a file that cannot be deleted is left quietly.
    /// </summary>
    public static void DeleteFile(string path, bool throwOnError)
    {
      try
      {
        File.Delete(path);
      }
      catch (IOException) when (!throwOnError)
      {
      }
    }
  }
}
