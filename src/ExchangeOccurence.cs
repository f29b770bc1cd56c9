/*
 * Represents one node of a product-occurrence tree: a name, a transform matrix, an optional style
 * index, user properties, an optional part and child occurrences. The tree is filled through
 * AddOccurence and AddModelOccurences. SetStyleIndexRecursive pushes one style index down every
 * level. A style change reaches the native occurrence at once only when one is attached; otherwise
 * the value is just stored.
 */
namespace QUADATO.Harness.ImportExport
{
  using System;
  using System.Runtime.InteropServices;
  using System.Collections.Generic;
  using QUADATO.Harness.Graphics.Geometrics;
  using QUADATO.Harness.Core.Props;
  using QUADATO.Harness.Core.Props.Collections;
  using QUADATO.Harness.MathLib;
  public partial class ExchangeOccurence : global::System.IDisposable
  {
    private unsafe void* _occurence;
    private unsafe A3DAsmProductOccurrenceData* _occurenceData;
    private ExchangePart _part;
    private List<ExchangeOccurence> _childOccurences;
    private string _name;
    private Matrix4 _matrix;
    private uint? _styleIndex;
    private PropertyList _properties;
    private unsafe void** _internalOccurenceList;
    /// <summary>
    /// Builds an occurrence with no native object and the identity matrix; name, style index and
    /// properties start as null.
    /// </summary>
    public unsafe ExchangeOccurence()
    {
      _occurence = null;
      _occurenceData = null;
      _part = null;
      _childOccurences = null;
      _matrix = Matrix4.Identity;
    }
    /// <summary>
    /// Wraps an existing native occurrence, so later StyleIndex assignments reach it through
    /// SetStyle.
    /// </summary>
    public unsafe ExchangeOccurence(void* pOccurence)
    {
      _occurence = pOccurence;
      _occurenceData = null;
      _part = null;
      _childOccurences = null;
      _matrix = Matrix4.Identity;
    }
    public void AddUserProperties(SceneNode scenenode)
    {
      if (scenenode != null && scenenode.UserProperties != null)
      {
        // The first list is stored as is, not copied, so later AddRange calls also grow the list
        // that came from the caller.
        if (_properties != null)
          _properties.AddRange(scenenode.UserProperties);
        else
          _properties = scenenode.UserProperties;
      }
    }
    public void AddUserProperties(PropertyList properties)
    {
      if (properties != null)
      {
        if (_properties != null)
          _properties.AddRange(properties);
        else
          _properties = properties;
      }
    }
    public ExchangePart Part
    {
      get
      {
        return _part;
      }
      set
      {
        _part = value;
      }
    }
    public string Name
    {
      get
      {
        return _name;
      }
      set
      {
        _name = value;
      }
    }
    public unsafe uint? StyleIndex
    {
      get
      {
        return _styleIndex;
      }
      set
      {
        _styleIndex = value;
        if (_occurence != null)
          SetStyle();
      }
    }
    public void AddOccurence(ExchangeOccurence occurence)
    {
      Occurences.Add(occurence);
    }
    public void AddModelOccurences(ExchangeModel model, SceneNode sceneNode)
    {
      int idx = 0;
      
      foreach (ExchangeOccurence occurence in model.Occurences)
      {
        // Pairs the model's occurrences with the scene node's sub-nodes by position. With three
        // occurrences and two sub-nodes, the first two get properties and the third gets none;
        // extra sub-nodes are ignored.
        if (idx < sceneNode.SubNodes.Count)
        {
          occurence.AddUserProperties(sceneNode.SubNodes[idx++]);
        }
        Occurences.Add(occurence);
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
    /// <summary>
    /// Sets the value on this occurrence's own StyleIndex and passes it down to every descendant.
    /// </summary>
    public void SetStyleIndexRecursive(uint? styleIndex)
    {
      // The value is assigned through the property, not the field, so SetStyle runs at each level
      // that has a native occurrence.
      StyleIndex = styleIndex;
      foreach (var child in Occurences)
      {
        child.SetStyleIndexRecursive(styleIndex);
      }
    }
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
        Destruct();
    }
    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }
  }
}
