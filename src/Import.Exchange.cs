using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.Geometrics.Geometries;
using QUADATO.Harness.Graphics.Serializers;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;
using Style = QUADATO.Harness.Graphics.Geometrics.Style;

namespace QUADATO.Harness.ImportExport
{
  public partial class Import
  {
    /// <summary>
    /// Reads a CAD file through the exchange library into the tree that ReadHoopsMVO shapes: root
    /// "hep_import_root", under it a node named after the file, under that one node per occurrence
    /// with its name and matrix as the file has them. A part's faces are read once and grouped per
    /// style index; each group is a shell node under every occurrence that uses the part.
    /// </summary>
    void ReadHoopsExchange(string path, out SceneNode root, ISceneNodeSerializer serializer, TesselationQuality quality, Units unit)
    {
      using (var model = new ExchangeModel(path, quality, unit))
      {
        _root = SceneNode.CreateNewNode(_context);
        _root.Name = "hep_import_root";
        var child = SceneNode.CreateNewNode(_context);
        child.Name = Path.GetFileName(path);
        child.RenderableType = RENDERABLE_TYPE.RENDERABLE_GROUP;
        _root.SubNodes.Add(child);

        _progressTotal = CountOccurences(model.Occurences);
        ProgressStart(3);
        ProgressSize(_progressTotal);
        _progressChangedEventArgs.Current = 0;
        foreach (var occurence in model.Occurences)
        {
          child.SubNodes.Add(ExtractOccurence(occurence));
        }
      }
      root = _root;
    }

    int CountOccurences(List<ExchangeOccurence> occurences)
    {
      return occurences.Sum(occurence => 1 + CountOccurences(occurence.Occurences));
    }

    SceneNode ExtractOccurence(ExchangeOccurence occurence)
    {
      var node = SceneNode.CreateNewNode(_context);
      node.Name = occurence.Name;
      node.Matrix = occurence.Matrix;
      node.RenderableType = RENDERABLE_TYPE.RENDERABLE_GROUP;
      if (occurence.StyleIndex != null)
        node.Style = GetStyle(occurence.StyleIndex.Value);

      _progressChangedEventArgs.ItemText = occurence.Name;
      _progressChangedEventArgs.Current++;
      UpdateProgress();

      // shells, one per style index of the part's faces
      if (occurence.Part != null)
      {
        foreach (var geometry in ExtractPart(occurence.Part).Geometries)
        {
          var shellNode = SceneNode.CreateNewNode(_context);
          shellNode.Name = occurence.Name;
          shellNode.RenderableType = RENDERABLE_TYPE.RENDERABLE_SHELL;
          if (geometry.Key != A3D.NoStyle)
            shellNode.Style = GetStyle(geometry.Key);
          shellNode.Geometries.Add(new ImportedGeometryReference(geometry.Value.Geometry));
          node.SubNodes.Add(shellNode);
        }
      }

      // children
      foreach (var subOccurence in occurence.Occurences)
      {
        node.SubNodes.Add(ExtractOccurence(subOccurence));
      }
      return node;
    }

    /// <summary>
    /// Reads the part's triangles into one StyledGeometryManager, once per native part.
    /// </summary>
    unsafe StyledGeometryManager ExtractPart(ExchangePart part)
    {
      StyledGeometryManager manager;
      if (_geometryDict.TryGetValue((IntPtr)part.PartPtr, out manager))
        return manager;

      manager = new StyledGeometryManager(_serializer);
      _geometryDict.Add((IntPtr)part.PartPtr, manager);
      A3DAsmPartDefinitionData partData;
      ExchangeModel.Check(A3D.GetPart(part.PartPtr, &partData));
      for (int i = 0; i < partData.RepItemsSize; i++)
      {
        A3DRiRepresentationItemData repItemData;
        ExchangeModel.Check(A3D.GetRepItem(partData.RepItems[i], &repItemData));
        for (int t = 0; t < repItemData.TrianglesSize; t++)
        {
          manager.SetCurrentGeometryByStyleIndex(repItemData.StyleIndexes[t]);
          manager.Current.AddFace(repItemData.Coords + 9 * t, repItemData.Normals + 9 * t);
        }
      }
      manager.SendToStreams();
      return manager;
    }

    /// <summary>
    /// One host Style per exchange style index, made on first use.
    /// </summary>
    unsafe Style GetStyle(uint index)
    {
      while (_styles.Count <= index)
      {
        A3DGraphStyleData data;
        ExchangeModel.Check(A3D.GetStyle((uint)_styles.Count, &data));
        var style = new Style(string.Format("Style {0}", _styles.Count), StyleContent.Style_Diffuse);
        style.Diffuse = new Color3((float)data.Red, (float)data.Green, (float)data.Blue);
        style.Alpha = (float)data.Alpha;
        _styles.Add(style);
      }
      return _styles[(int)index];
    }

    /// <summary>
    /// Frees the geometry holders' native buffers and ends the exchange session.
    /// </summary>
    void Unload()
    {
      if (_geometryDict != null)
      {
        foreach (var manager in _geometryDict.Values)
        {
          manager.Dispose();
        }
        _geometryDict.Clear();
      }
      UnloadExchange();
    }
  }
}
