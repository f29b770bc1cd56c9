/*
 * Builds indexed triangle meshes grouped by style index. StyledGeometryManager keeps one
 * ConstructedGeometryHolder per style index. SetCurrentGeometryByStyleIndex selects or creates
 * one, faces go to Current.AddFace, and SendToStreams finally writes every holder into its
 * ImportedShellGeometry. Each holder gathers data in native buffers: a hash finds repeated
 * vertex-and-normal pairs, a sorted buffer keeps distinct pairs in index order, and an index
 * buffer holds three indices per triangle. Disposing the manager disposes every holder, which
 * frees those buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.Geometrics.Geometries;
using QUADATO.Harness.Graphics.Geometrics.Geometries.Volumetric;
using QUADATO.Harness.Graphics.Serializers;
using QUADATO.Harness.Graphics.Textures;
using QUADATO.Harness.MathLib;

namespace QUADATO.Harness.ImportExport
{
  public class ConstructedGeometryHolder : global::System.IDisposable
  {
    private ImportedShellGeometry _geometry;
    /// <summary>
    /// Looks up vertex-and-normal pairs already seen and gives each its index.
    /// </summary>
    private unsafe VertexNormalHash* _vtxNormHash;
    private unsafe IndexData* _idxData;
    private unsafe SortedVertexNormalData* _vtxNormSortedData;
    /// <summary>
    /// Count of distinct vertices so far, and the index the next new one will get.
    /// </summary>
    private int _lastVertexIndex;
    private bool _hasTextureCoords;
    /// <summary>
    /// Makes the native buffers for the given empty shell.
    /// </summary>
    public unsafe ConstructedGeometryHolder(ImportedShellGeometry geometry)
    {
      _geometry = geometry;
      _vtxNormHash = ModuleGlobals.CreateVertexNormalHash();
      // Allocated with ModuleGlobals.allocate and freed with ModuleGlobals.delete at the same size
      // in Release.
      _idxData = (IndexData*)ModuleGlobals.allocate(sizeof(IndexData));
      ModuleGlobals.CreateIndexData(_idxData);
      _vtxNormSortedData = (SortedVertexNormalData*)ModuleGlobals.allocate(sizeof(SortedVertexNormalData));
      ModuleGlobals.CreateSortedVertexNormalData(_vtxNormSortedData);
      _lastVertexIndex = 0;
    }
    /// <summary>
    /// Adds a triangle from nine coordinates and nine normal components. A corner whose vertex and
    /// normal equal an earlier corner's takes that corner's index.
    /// </summary>
    public unsafe void AddFace(double* coords, double* normals)
    {
      // coords and normals each hold nine doubles, x, y and z per corner, read at offset 3 *
      // corner.
      for (int corner = 0; corner < 3; corner++)
      {
        double* p = coords + 3 * corner;
        double* n = normals + 3 * corner;
        // Values are narrowed to float before the lookup, so corners that differ only beyond float
        // precision share one index.
        var vertex = new VertexNormal { X = (float)p[0], Y = (float)p[1], Z = (float)p[2], NX = (float)n[0], NY = (float)n[1], NZ = (float)n[2] };
        // The counter is passed as the index for a new entry. A result equal to it means the pair
        // was new, and a smaller result is an earlier vertex. Triangles ABC then ACD give indices
        // 0,1,2,0,2,3 and four vertices.
        int index = ModuleGlobals.AddVertexNormal(_vtxNormHash, &vertex, _lastVertexIndex);
        if (index == _lastVertexIndex)
        {
          // Appended only when new, so position i of the sorted buffer holds the vertex with index
          // i.
          ModuleGlobals.AppendVertexNormal(_vtxNormSortedData, &vertex);
          _lastVertexIndex++;
        }
        ModuleGlobals.AppendIndex(_idxData, index);
      }
    }
    /// <summary>
    /// Writes the distinct vertices and their normals, in index order, and the triangle indices to
    /// the shell's prepared writers.
    /// </summary>
    public unsafe void SendToStreams()
    {
      // Writers must already be prepared; StyledGeometryManager.SendToStreams does that for each
      // holder.
      for (long i = 0; i < _vtxNormSortedData->Count; i++)
      {
        VertexNormal v = _vtxNormSortedData->Items[i];
        // Three floats per vertex and three per normal, so vertex i starts at float 3 * i in both
        // streams.
        _geometry.VerticeW.AddRange(new[] { v.X, v.Y, v.Z });
        _geometry.NormalsW.AddRange(new[] { v.NX, v.NY, v.NZ });
      }
      for (long i = 0; i < _idxData->Count; i++)
        _geometry.IndicesW.Add(_idxData->Items[i]);
    }
    private unsafe void Release()
    {
      // Everything is freed inside this check, so a second call finds a null hash and does
      // nothing.
      if (_vtxNormHash != null)
      {
        ModuleGlobals.DeleteVertexNormalHash(_vtxNormHash, 1u);
        _vtxNormHash = null;
        
        if (_idxData != null)
        {
          ModuleGlobals.DestroyIndexData(_idxData);
          ModuleGlobals.delete(_idxData, sizeof(IndexData));
        }
        _idxData = null;
        
        if (_vtxNormSortedData != null)
        {
          ModuleGlobals.DestroySortedVertexNormalData(_vtxNormSortedData);
          ModuleGlobals.delete(_vtxNormSortedData, sizeof(SortedVertexNormalData));
        }
        _vtxNormSortedData = null;
      }
    }
    public ImportedShellGeometry Geometry
    {
      get
      {
        return _geometry;
      }
    }
    public bool HasTextureCoords
    {
      get
      {
        return _hasTextureCoords;
      }
      set
      {
        _hasTextureCoords = value;
      }
    }
    protected virtual void Dispose(bool disposing)
    {
      // Native buffers are freed whether or not disposing is true.
      Release();
    }
    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }
  }
  
  public class StyledGeometryManager : global::System.IDisposable
  {
    /// <summary>
    /// Keyed by style index: one holder, and so one shell, per distinct index.
    /// </summary>
    private Dictionary<uint, ConstructedGeometryHolder> _geometries;
    private ConstructedGeometryHolder _currentConstructedGeometryHolder;
    private ISceneNodeSerializer _serializer;
    private Matrix4 _matrix;
    private bool _disposed;
    public StyledGeometryManager(ISceneNodeSerializer serializer)
    {
      _geometries = new Dictionary<uint, ConstructedGeometryHolder>();
      _serializer = serializer;
      _disposed = false;
    }
    /// <summary>
    /// The _disposed flag makes this idempotent. It disposes every holder's native buffers. After it
    /// runs, _geometries is null, and any further use of the manager throws.
    /// </summary>
    private void Release()
    {
      if (!_disposed)
      {
        _disposed = true;
        _currentConstructedGeometryHolder = null;
        _serializer = null;
        foreach (var holder in _geometries.Values)
          holder.Dispose();
        _geometries.Clear();
        _geometries = null;
      }
    }
    public void SetCurrentGeometryByStyleIndex(uint styleIndex)
    {
      // Style 5 seen twice returns the same holder, so faces of one style from separate calls end
      // up in one shell.
      if (_geometries.TryGetValue(styleIndex, out ConstructedGeometryHolder geometryHolder))
      {
        _currentConstructedGeometryHolder = geometryHolder;
      }
      else
      {
        // A new holder starts with an empty shell from the serializer.
        _currentConstructedGeometryHolder = new ConstructedGeometryHolder(_serializer.CreateImportedShellGeometry());
        _geometries[styleIndex] = _currentConstructedGeometryHolder;
      }
    }
    public void SendToStreams()
    {
      foreach (ConstructedGeometryHolder holder in _geometries.Values)
      {
        // Each holder's writers are prepared right before its data is written and disposed right
        // after.
        _serializer.PrepareSharedGeometryWriters(holder.Geometry);
        holder.SendToStreams();
        holder.Geometry.DisposeWriters();
      }
    }
    public ConstructedGeometryHolder Current
    {
      get
      {
        return _currentConstructedGeometryHolder;
      }
    }
    /// <summary>
    /// Returns the live dictionary, which becomes null once the manager is disposed.
    /// </summary>
    public Dictionary<uint, ConstructedGeometryHolder> Geometries
    {
      get
      {
        return _geometries;
      }
    }
    public Matrix4 Matrix
    {
      get
      {
        return _matrix;
      }
      set
      {
        _matrix = value;
      }
    }
    protected virtual void Dispose(bool disposing)
    {
      Release();
    }
    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }
  }
}
