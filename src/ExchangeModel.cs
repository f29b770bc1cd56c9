/*
 * Wraps a native assembly model file and the list of top-level occurrences built for it.
 * AddOccurence and AddModelOccurences append to that list, and disposing runs Destruct.
 */
namespace QUADATO.Harness.ImportExport
{
  using System;
  using System.Runtime.InteropServices;
  using System.Collections.Generic;
  public partial class ExchangeModel : global::System.IDisposable
  {
    private unsafe void* _modelFile;
    private unsafe A3DAsmModelFileData* _modelFileData;
    private List<ExchangeOccurence> _childOccurences;
    private unsafe void** _internalOccurenceList;
    private bool _loaded;
    public unsafe ExchangeModel()
    {
      _modelFile = null;
      _modelFileData = null;
      _childOccurences = null;
      _internalOccurenceList = null;
      _loaded = false;
    }
    public void AddOccurence(ExchangeOccurence occurence)
    {
      Occurences.Add(occurence);
    }
    /// <summary>
    /// Adds each of the other model's occurrences, as the same objects and in their order.
    /// </summary>
    public void AddModelOccurences(ExchangeModel model)
    {
      foreach (ExchangeOccurence occurence in model.Occurences)
      {
        Occurences.Add(occurence);
      }
    }
    protected virtual void Dispose(bool disposing)
    {
      // Dispose(false) releases nothing.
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
