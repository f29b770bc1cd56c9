/*
 * Loads a model file into a SceneNode tree. Read picks the path by extension: .hsf, .hmf, .ply,
 * .stl and .wrl are read through HOOPS segments, and every other extension goes through the
 * exchange library between Init and Unload. The segment path reads the file, collapses matrices,
 * merges shells and expands includes. ExtractSegment then turns each segment into a node with
 * name, matrix, style and shell geometry, and DestroySegment deletes the segment tree. During that
 * walk _nodeDict maps segment keys to nodes, so a segment reached more than once yields one shared
 * node.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;

using QUADATO.Harness.Core;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.Textures;
using QUADATO.Harness.MathLib.Styling;
using QUADATO.Harness.Graphics.Serializers;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.Hoops;
using QUADATO.Harness.Graphics.Geometrics.Geometries;
using QUADATO.Harness.Graphics.Geometrics.Geometries.Volumetric;
using QUADATO.Harness.Graphics.LoadContext;
using Style = QUADATO.Harness.Graphics.Geometrics.Style;

namespace QUADATO.Harness.ImportExport
{
  public partial class Import : ExchangeBase
  {
    int sceneNodeMax;

    Dictionary<System.IntPtr, StyledGeometryManager> _geometryDict;
    Dictionary<long, SceneNode> _nodeDict;
    List<Style> _styles;
    List<BitmapImage> _bitmaps;
    List<Texture> _textures;
    SceneNode _root;
    ISceneNodeSerializer _serializer;
    LoadingContext _context;

    int _progressTotal;
    bool _saveBrep;

    void ReadHoopsMVO(string path, out SceneNode root, ISceneNodeSerializer serializer, TesselationQuality quality, Units unit)
    {
      var segment = new Segment("?Include Library/import");
      try
      {
        segment.Read(path);
        segment.CollapseMatrices();
        segment.MergeShells();
        segment.ExpandIncludes();

        _nodeDict = new Dictionary<long, SceneNode>();

        _root = SceneNode.CreateNewNode(_context);
        _root.Name = "hep_import_root";
        var child = ExtractSegment(segment);
        // The top node under the root takes the file name: a path ending in parts/pump.hsf gives
        // pump.hsf.
        child.Name = Path.GetFileName(path);
        _root.SubNodes.Add(child);
      }
      finally
      {
        // The segment tree is deleted once the scene nodes have been built, or the read has failed,
        // so no segment keys are used after this point.
        DestroySegment(segment);
      }
      var vrmlSegment = new Segment("?Include Library/vrml");
      vrmlSegment.Delete();

      // Emptied after the walk so the map holds no nodes once the read is done.
      _nodeDict.Clear();
      root = _root;
    }

    SceneNode ExtractSegment(Segment parentSegment)
    {
      // Every segment gets its own Style object, named from the node name and segment key.
      Style style=null;

      // A node enters the map only at the end of its own call, after all its children and includes
      // are built.
      if (_nodeDict.ContainsKey(parentSegment.KeyId))
      {
        return _nodeDict[parentSegment.KeyId];
      }

      // The new node is left unnamed when the segment name starts with @.
      var node = SceneNode.CreateNewNode(_context);

      // name
      if (!parentSegment.Name.StartsWith("@"))
        node.Name = parentSegment.Name;

      // matrix
      if (parentSegment.Matrix.IsValid())
      {
        node.Matrix = parentSegment.Matrix;
      }

      // Any child or include makes the node a group; only a segment with neither is a shell.
      if (parentSegment.Children.Count > 0 || parentSegment.Includes.Count > 0)
        node.RenderableType = RENDERABLE_TYPE.RENDERABLE_GROUP;
      else
        node.RenderableType = RENDERABLE_TYPE.RENDERABLE_SHELL;

      // Style
      style = new Style(string.Format("Style '{0}' ({1})", node.Name, parentSegment.KeyId), StyleContent.Style_Diffuse);

      // Styles
      foreach (var styleSegment in parentSegment.Styles)
      {
        // Style segments are read in list order, so a later one overrides values set by an earlier
        // one.
        ExtractStyle(styleSegment.StyleSegment, ref style);
        styleSegment.Delete();
      }

      // The segment's own attributes are read last, so where both set a value, the segment's own
      // wins.
      ExtractStyle(parentSegment, ref style);
      
      // set found style
      if (style.Diffuse != null)
      {
        // A style is attached only if a diffuse color was found; specular, alpha or gloss alone
        // are dropped.
        node.Style = style;
      }

      // children
      foreach (Segment subSegment in parentSegment.Children)
      {
        node.SubNodes.Add(ExtractSegment(subSegment));
      }

      // includes
      foreach (Include include in parentSegment.Includes)
      {
        Segment includeSegment = include.IncludeSegment;
        SceneNode subNode;

        if (_nodeDict.ContainsKey(includeSegment.KeyId))
        {
          subNode = _nodeDict[includeSegment.KeyId];
        }
        else
        {
          subNode = ExtractSegment(includeSegment);
        }
        node.SubNodes.Add(subNode);
      }

      // geometry
      GeometryHandlerImpl geometryHandler = new GeometryHandlerImpl();

      // Only shell geometries are converted; any other geometry in the segment is skipped.
      foreach (var geometry in parentSegment.Geometries)
      {

        // shell
        if (geometry.IsShell())
        {
          ImportedShellGeometry importedShellGeometry = _serializer.CreateImportedShellGeometry();
          // Writers are prepared before the handler fills them and disposed before the geometry is
          // referenced, the same order StyledGeometryManager.SendToStreams keeps.
          _serializer.PrepareSharedGeometryWriters(importedShellGeometry);
          geometryHandler.ExtractShellGeometry(geometry.KeyId, importedShellGeometry.VerticeW, importedShellGeometry.IndicesW,
                                               importedShellGeometry.NormalsW, importedShellGeometry.TexCoordsW);
          importedShellGeometry.DisposeWriters();
          node.Geometries.Add(new ImportedGeometryReference(importedShellGeometry));
        }

      }

      _nodeDict.Add(parentSegment.KeyId, node);
      return node;
    }

    void ExtractStyle(Segment segment, ref Style style)
    {
      FlexColor flexColor;

      // Each attribute is copied only when valid, so an unset one keeps whatever an earlier call
      // set.
      flexColor = segment.FaceDiffuseColor;
      if (flexColor != FlexColor.Invalid)
      {
        style.Diffuse = (Color3)flexColor;
      }
      
      flexColor = segment.FaceSpecularColor;
      if (flexColor != FlexColor.Invalid)
      {
        style.Specular = (Color3)flexColor;
      }
      
      FlexColor transmissionFlexColor = segment.FaceTransmissionColor;
      if (transmissionFlexColor != FlexColor.Invalid)
      {
        // Alpha is one minus the red channel of the transmission color: R = 0.25 gives Alpha 0.75.
        style.Alpha = (float)(1.0 - transmissionFlexColor.R);
      }
      
      FlexColor glossFlexColor = segment.FaceGloss;
      if (glossFlexColor != FlexColor.Invalid)
      {
        // Gloss is taken from the red channel only.
        style.Gloss = glossFlexColor.R;
      }
    }

    void DestroySegment(Segment parentSegment)
    {
      // styles
      foreach (var styleSegment in parentSegment.Styles)
      {
        // Style segments are deleted first, then includes and children, and the segment itself
        // last.
        styleSegment.Delete();
      }

      // includes
      foreach (var include in parentSegment.Includes)
      {
        DestroySegment(include.IncludeSegment);
      }

      // children
      foreach (var subSegment in parentSegment.Children)
      {
        DestroySegment(subSegment);
      }

      // delete segment
      parentSegment.Delete();
    }
    
    void Init()
    {
      // Each exchange read starts with empty geometry, style, bitmap and texture collections.
      _geometryDict = new Dictionary<System.IntPtr, StyledGeometryManager>();
      _styles = new List<Style>();
      _bitmaps = new List<BitmapImage>();
      _textures = new List<Texture>();

      InitExchange();
    }
    
    public void Read(LoadingContext context, string path, out SceneNode root, ISceneNodeSerializer serializer, TesselationQuality quality, Units unit, bool saveBrep)
    {
      // These are stored before branching because ExtractSegment reads _serializer and _context
      // from the fields.
      _serializer = serializer;
      _saveBrep = saveBrep;
      _context = context;

      string ext = Path.GetExtension(path);

      // The match is case-sensitive, so .STL is not in the list and goes to the exchange path.
      if (new List<string> { ".hsf", ".hmf", ".ply", ".stl", ".wrl" }.Contains(ext))
      {
        ReadHoopsMVO(path, out root, serializer, quality, unit);
      }
      else
      {
        // Set first so that root is defined even when one of the caught exceptions ends the read.
        root = null;
        try
        {
          Init();
          ReadHoopsExchange(path, out root, serializer, quality, unit);
        }
        catch (System.AccessViolationException accessViolation)
        {
          // These failures are handed to GlobalExceptionHandler instead of propagating; other
          // exceptions still leave after the finally block.
          GlobalExceptionHandler.RequestGracefulDeparture(accessViolation);
        }
        catch (System.StackOverflowException stackOverflow)
        {
          GlobalExceptionHandler.RequestGracefulDeparture(stackOverflow);
        }
        catch (System.Runtime.InteropServices.SEHException sehException)
        {
          GlobalExceptionHandler.RequestGracefulDeparture(sehException);
        }
        finally
        {
          // Unload runs on success, failure and cancellation alike.
          Unload();
        }
      }
    }
  }
}
