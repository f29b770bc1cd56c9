namespace QUADATO.Harness.ImportExport
{
  using System;
  using System.Runtime.InteropServices;
  /// <summary>
  /// Bridges the exchange library's native progress callbacks to the managed OnProgressChanged
  /// event.
  /// </summary>
  public class ExchangeBase
  {
    /// <summary>
    /// These hold the delegate handles given to native code. They must outlive the import, or
    /// native code would call into collected delegates.
    /// </summary>
    public System.ValueType _progressStartHandle;
    public System.ValueType _progressSizeHandle;
    public System.ValueType _progressIncrementHandle;
    public System.ValueType _progressEndHandle;
    public System.ValueType _progressTitleHandle;
    public unsafe int* _progressCancelFlag;
    private ProgressChangedHandler OnProgressChangedEvent;
    public ProgressChangedEventArgs _progressChangedEventArgs;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressStartDelegate(int iType);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressSizeDelegate(int iSize);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressIncrementDelegate(int i);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressEndDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void ProgressTitleDelegate(sbyte* title);
    /// <summary>
    /// Type codes other than 1 to 3 leave the previous Operation text unchanged.
    /// </summary>
    public void ProgressStart(int iType)
    {
      switch (iType)
      {
        case 1:
          _progressChangedEventArgs.Operation = "Parsing the file";
          break;
        case 2:
          _progressChangedEventArgs.Operation = "Writing the file";
          break;
        case 3:
          _progressChangedEventArgs.Operation = "Reading the model";
          break;
      }
    }
    public void ProgressSize(int iSize)
    {
      _progressChangedEventArgs.Total = iSize;
    }
    /// <summary>
    /// Current is the absolute position, not a delta. On cancel, UpdateProgress throws before the
    /// native flag below is written.
    /// </summary>
    public unsafe void ProgressIncrement(int i)
    {
      _progressChangedEventArgs.Current = i;
      UpdateProgress();
      if (_progressChangedEventArgs.Cancel)
        *_progressCancelFlag = 1;
    }
    public void ProgressEnd()
    {
    }
    public unsafe void ProgressTitle(sbyte* title)
    {
      UTF8String titleUTF8String = new UTF8String(title);
      _progressChangedEventArgs.ItemText = titleUTF8String.ToString();
    }
    /// <summary>
    /// Raises the event and then throws CanceledImportException if any handler asked to cancel.
    /// </summary>
    public void UpdateProgress()
    {
      var progressChangedHandler = OnProgressChangedEvent;
      
      if (progressChangedHandler != null)
        progressChangedHandler(this, _progressChangedEventArgs);
      
      if (_progressChangedEventArgs.Cancel)
      {
        throw new CanceledImportException();
      }
    }
    public event ProgressChangedHandler OnProgressChanged
    {
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add
      {
        OnProgressChangedEvent = (ProgressChangedHandler) global::System.Delegate.Combine((global::System.Delegate) OnProgressChangedEvent, (global::System.Delegate) value);
      }
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove
      {
        OnProgressChangedEvent = (ProgressChangedHandler) global::System.Delegate.Remove((global::System.Delegate) OnProgressChangedEvent, (global::System.Delegate) value);
      }
    }
    [System.Runtime.CompilerServices.SpecialName]
    protected void raise_OnProgressChanged(object value0, ProgressChangedEventArgs value1)
    {
      var progressChangedHandler = OnProgressChangedEvent;
      if (progressChangedHandler != null)
        progressChangedHandler(value0, value1);
    }
  }
}
