namespace QUADATO.Harness.ImportExport
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using QUADATO.Harness.MathLib;
  public partial class ExchangeOccurence
  {
    public List<ExchangeOccurence> Occurences
    {
      get
      {
        if (_childOccurences == null)
          _childOccurences = new List<ExchangeOccurence>();
        return _childOccurences;
      }
    }
    /// <summary>
    /// Reads the native occurrence's name, matrix, part, style index and children into this wrapper.
    /// </summary>
    internal unsafe void Read()
    {
      A3DAsmProductOccurrenceData data;
      ExchangeModel.Check(A3D.GetOccurrence(_occurence, &data));
      _name = data.Name == null ? null : new UTF8String(data.Name).ToString();
      var matrix = new double[16];
      for (int k = 0; k < 16; k++)
        matrix[k] = data.Matrix[k];
      _matrix = new Matrix4(matrix);
      if (data.Part != null)
        _part = new ExchangePart(data.Part);
      if (data.StyleIndex != A3D.NoStyle)
        _styleIndex = data.StyleIndex;
      for (int i = 0; i < data.OccurrencesSize; i++)
      {
        var child = new ExchangeOccurence(data.Occurrences[i]);
        child.Read();
        Occurences.Add(child);
      }
    }
    /// <summary>
    /// Creates the native occurrence from this wrapper, its children first: name, matrix, part,
    /// style index, and the user properties as name/value attributes. A wrapper built before frees
    /// that build first.
    /// </summary>
    internal unsafe void* Build()
    {
      if (_occurenceData != null)
        Destruct();
      int count = Occurences.Count;
      _internalOccurenceList = (void**)Marshal.AllocCoTaskMem(count * sizeof(void*));
      for (int i = 0; i < count; i++)
        _internalOccurenceList[i] = Occurences[i].Build();
      _occurenceData = (A3DAsmProductOccurrenceData*)Marshal.AllocCoTaskMem(sizeof(A3DAsmProductOccurrenceData));
      *_occurenceData = default;
      _occurenceData->Name = (sbyte*)Marshal.StringToCoTaskMemUTF8(_name);
      for (int k = 0; k < 16; k++)
        _occurenceData->Matrix[k] = _matrix[k / 4, k % 4];
      _occurenceData->Part = _part == null ? null : _part.PartPtr;
      _occurenceData->StyleIndex = _styleIndex ?? A3D.NoStyle;
      _occurenceData->OccurrencesSize = (uint)count;
      _occurenceData->Occurrences = _internalOccurenceList;
      int attributes = _properties == null ? 0 : _properties.Count;
      _occurenceData->AttributesSize = (uint)attributes;
      _occurenceData->AttributeNames = (sbyte**)Marshal.AllocCoTaskMem(attributes * sizeof(IntPtr));
      _occurenceData->AttributeValues = (sbyte**)Marshal.AllocCoTaskMem(attributes * sizeof(IntPtr));
      for (int i = 0; i < attributes; i++)
      {
        _occurenceData->AttributeNames[i] = (sbyte*)Marshal.StringToCoTaskMemUTF8(_properties[i].Name);
        _occurenceData->AttributeValues[i] = (sbyte*)Marshal.StringToCoTaskMemUTF8(Convert.ToString(_properties[i].Value));
      }
      void* occurence;
      ExchangeModel.Check(A3D.CreateOccurrence(_occurenceData, &occurence));
      _occurence = occurence;
      return occurence;
    }
    /// <summary>
    /// Applies StyleIndex to the native occurrence.
    /// </summary>
    private unsafe void SetStyle()
    {
      ExchangeModel.Check(A3D.SetOccurrenceStyle(_occurence, _styleIndex ?? A3D.NoStyle));
    }
    /// <summary>
    /// Frees what Build allocated and disposes the children. The native occurrence belongs to its
    /// model file, which deletes it. A second call does nothing.
    /// </summary>
    private unsafe void Destruct()
    {
      if (_occurenceData != null)
      {
        for (int i = 0; i < _occurenceData->AttributesSize; i++)
        {
          Marshal.FreeCoTaskMem((IntPtr)_occurenceData->AttributeNames[i]);
          Marshal.FreeCoTaskMem((IntPtr)_occurenceData->AttributeValues[i]);
        }
        Marshal.FreeCoTaskMem((IntPtr)_occurenceData->AttributeNames);
        Marshal.FreeCoTaskMem((IntPtr)_occurenceData->AttributeValues);
        Marshal.FreeCoTaskMem((IntPtr)_occurenceData->Name);
        Marshal.FreeCoTaskMem((IntPtr)_occurenceData);
        _occurenceData = null;
      }
      Marshal.FreeCoTaskMem((IntPtr)_internalOccurenceList);
      _internalOccurenceList = null;
      _occurence = null;
      if (_childOccurences != null)
        foreach (var child in _childOccurences)
          child.Dispose();
    }
  }
}
