namespace QUADATO.Harness.ImportExport
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Text;
  using QUADATO.Harness.Graphics;
  public partial class ExchangeModel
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
    /// Loads a file through the exchange library and wraps its occurrences and their parts.
    /// </summary>
    public ExchangeModel(string path)
      : this(path, TesselationQuality.Medium, Units.Millimeter)
    {
    }
    internal unsafe ExchangeModel(string path, TesselationQuality quality, Units unit)
      : this()
    {
      void* modelFile;
      fixed (byte* pathUTF8 = Encoding.UTF8.GetBytes(path + "\0"))
        Check(A3D.LoadModelFile((sbyte*)pathUTF8, (int)quality, (int)unit, &modelFile));
      _modelFile = modelFile;
      _loaded = true;
      _modelFileData = (A3DAsmModelFileData*)Marshal.AllocCoTaskMem(sizeof(A3DAsmModelFileData));
      Check(A3D.GetModelFile(_modelFile, _modelFileData));
      for (int i = 0; i < _modelFileData->OccurrencesSize; i++)
      {
        var occurence = new ExchangeOccurence(_modelFileData->Occurrences[i]);
        occurence.Read();
        Occurences.Add(occurence);
      }
    }
    /// <summary>
    /// Turns a non-zero status of the exchange library into an ImportExportException with that Code,
    /// and Canceled into CanceledImportException.
    /// </summary>
    internal static void Check(int status)
    {
      if (status == A3D.Canceled)
        throw new CanceledImportException();
      if (status != A3D.Ok)
        throw new ImportExportException("The exchange library failed with status " + status + ".") { Code = status };
    }
    public void SaveSTEP(string path)
    {
      Save(path, A3DFormat.Step, false);
    }
    public void SaveACIS(string path, bool binary)
    {
      Save(path, A3DFormat.Acis, binary);
    }
    public void SaveIGES(string path)
    {
      Save(path, A3DFormat.Iges, false);
    }
    public void SaveJT(string path)
    {
      Save(path, A3DFormat.Jt, false);
    }
    public void SaveOBJ(string path)
    {
      Save(path, A3DFormat.Obj, false);
    }
    public void SaveXT(string path)
    {
      Save(path, A3DFormat.Parasolid, false);
    }
    public void SavePRC(string path)
    {
      Save(path, A3DFormat.Prc, false);
    }
    public void SaveVRML(string path)
    {
      Save(path, A3DFormat.Vrml, false);
    }
    public void SaveU3D(string path)
    {
      Save(path, A3DFormat.U3d, false);
    }
    public void SaveSTL(string path)
    {
      Save(path, A3DFormat.Stl, false);
    }
    public void Save3MF(string path)
    {
      Save(path, A3DFormat.ThreeMF, false);
    }
    /// <summary>
    /// Builds the native model from the occurrence tree on the first save (a loaded model has one
    /// already), then writes it.
    /// </summary>
    private unsafe void Save(string path, A3DFormat format, bool binary)
    {
      if (_modelFile == null)
      {
        int count = Occurences.Count;
        _internalOccurenceList = (void**)Marshal.AllocCoTaskMem(count * sizeof(void*));
        for (int i = 0; i < count; i++)
          _internalOccurenceList[i] = Occurences[i].Build();
        _modelFileData = (A3DAsmModelFileData*)Marshal.AllocCoTaskMem(sizeof(A3DAsmModelFileData));
        _modelFileData->OccurrencesSize = (uint)count;
        _modelFileData->Occurrences = _internalOccurenceList;
        void* modelFile;
        Check(A3D.CreateModelFile(_modelFileData, &modelFile));
        _modelFile = modelFile;
      }
      fixed (byte* pathUTF8 = Encoding.UTF8.GetBytes(path + "\0"))
        Check(A3D.WriteModelFile(_modelFile, (sbyte*)pathUTF8, format, binary ? 1 : 0));
    }
    /// <summary>
    /// Deletes the native model file with the occurrences it holds, frees what was allocated for it,
    /// and disposes the occurrences. A second call does nothing.
    /// </summary>
    private unsafe void Destruct()
    {
      if (_modelFile != null)
        A3D.DeleteModelFile(_modelFile);
      _modelFile = null;
      Marshal.FreeCoTaskMem((IntPtr)_modelFileData);
      _modelFileData = null;
      Marshal.FreeCoTaskMem((IntPtr)_internalOccurenceList);
      _internalOccurenceList = null;
      if (_childOccurences != null)
        foreach (var occurence in _childOccurences)
          occurence.Dispose();
    }
  }
}
