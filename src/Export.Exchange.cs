using System;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.Geometrics.Geometries;
using QUADATO.Harness.MathLib;
using Geometry1 = QUADATO.Harness.Graphics.Geometrics.Geometries.Base.Geometry1;

namespace QUADATO.Harness.ImportExport
{
  public partial class Export
  {
    /// <summary>
    /// One exchange style per host style, remembered by the style's Guid. A style without a
    /// diffuse colour is written white.
    /// </summary>
    private unsafe uint GetStyleIndex(Style style)
    {
      uint index;
      if (!_styleDict.TryGetValue(style.Guid, out index))
      {
        Color3 diffuse = style.Diffuse ?? new Color3(1, 1, 1);
        var data = new A3DGraphStyleData { Red = diffuse.R, Green = diffuse.G, Blue = diffuse.B, Alpha = style.Alpha };
        ExchangeModel.Check(A3D.CreateStyle(&data, &index));
        _styleDict.Add(style.Guid, index);
      }
      return index;
    }

    /// <summary>
    /// Writes a shell's triangles, in its own coordinates, as a part of one representation item,
    /// in an occurrence named and styled after the node. The caller sets the occurrence's matrix.
    /// A geometry with no triangles gives null.
    /// </summary>
    private unsafe ExchangeOccurence ProcessGeometry(Geometry1 geometry, SceneNode parent, Matrix4 matrix)
    {
      var shell = (geometry as ImportedGeometryReference)?.Geometry;
      if (shell == null || shell.Indices.Length < 3)
        return null;
      int triangles = shell.Indices.Length / 3;
      var coords = new double[9 * triangles];
      var normals = new double[9 * triangles];
      var styles = new uint[triangles];
      Array.Fill(styles, A3D.NoStyle);
      for (int i = 0; i < 9 * triangles; i++)
      {
        int component = 3 * shell.Indices[i / 3] + i % 3;
        coords[i] = shell.Vertices[component];
        normals[i] = component < shell.Normals.Length ? shell.Normals[component] : 0;
      }
      void* repItem;
      void* part;
      fixed (double* c = coords, n = normals)
      fixed (uint* s = styles)
      {
        var repItemData = new A3DRiRepresentationItemData { TrianglesSize = (uint)triangles, Coords = c, Normals = n, StyleIndexes = s };
        ExchangeModel.Check(A3D.CreateRepItem(&repItemData, &repItem));
      }
      var partData = new A3DAsmPartDefinitionData { RepItemsSize = 1, RepItems = &repItem };
      ExchangeModel.Check(A3D.CreatePart(&partData, &part));
      var occurence = new ExchangeOccurence();
      occurence.Part = new ExchangePart(part);
      occurence.Name = parent.Name;
      if (parent.Style != null)
        occurence.StyleIndex = GetStyleIndex(parent.Style);
      return occurence;
    }
  }
}
