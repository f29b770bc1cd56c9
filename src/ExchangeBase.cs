/*
 * Connects the native progress callbacks of the A3D library to a managed event. InitExchange
 * creates one ProgressChangedEventArgs, a native cancel flag and five delegates. It keeps each
 * delegate reachable through a GCHandle and passes their function pointers to
 * A3D.SetProgressCallbacks. During a session the library calls ProgressStart, ProgressSize,
 * ProgressTitle and ProgressIncrement, which all write into that shared args object. Only
 * ProgressIncrement raises the event, and it sets the flag to 1 when a handler asks to cancel.
 * UnloadExchange ends the session and frees the handles and flag; before any InitExchange it
 * returns at once.
 */
namespace QUADATO.Harness.ImportExport
{
  using System;
  using System.Runtime.InteropServices;
  public class ExchangeBase
  {
    /// <summary>
    /// Each handle field holds a boxed GCHandle from Pin and is null outside a session.
    /// </summary>
    public System.ValueType _progressStartHandle;
    public System.ValueType _progressSizeHandle;
    public System.ValueType _progressIncrementHandle;
    public System.ValueType _progressEndHandle;
    public System.ValueType _progressTitleHandle;
    /// <summary>
    /// Points to one int in CoTaskMem memory, which does not move, so the library can read it
    /// during a call. It is 0 while running and 1 after a cancel.
    /// </summary>
    public unsafe int* _progressCancelFlag;
    private ProgressChangedHandler OnProgressChangedEvent;
    /// <summary>
    /// One instance per session; every callback updates it in place, so handlers see the latest
    /// Current, Total, Operation and ItemText together.
    /// </summary>
    public ProgressChangedEventArgs _progressChangedEventArgs;
    /// <summary>
    /// Each delegate type is marked Cdecl so the function pointer made from it uses that calling
    /// convention.
    /// </summary>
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
    public void ProgressStart(int iType)
    {
      // Type 1, 2 or 3 sets the operation text; any other value leaves the previous Operation
      // unchanged.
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
      // Total is the scale against which later Current positions are reported.
      _progressChangedEventArgs.Total = iSize;
    }
    /// <summary>
    /// Current is the absolute position, not a delta. On cancel, the exception stays here and the
    /// native flag is written, so the library stops with status Canceled.
    /// </summary>
    public unsafe void ProgressIncrement(int i)
    {
      _progressChangedEventArgs.Current = i;
      try
      {
        UpdateProgress();
      }
      catch (CanceledImportException)
      {
        *_progressCancelFlag = 1;
      }
    }
    /// <summary>
    /// Empty: the end of an operation changes no progress state.
    /// </summary>
    public void ProgressEnd()
    {
    }
    public unsafe void ProgressTitle(sbyte* title)
    {
      UTF8String titleUTF8String = new UTF8String(title);
      // Only ItemText takes the decoded title; the other fields keep their values.
      _progressChangedEventArgs.ItemText = titleUTF8String.ToString();
    }
    public void UpdateProgress()
    {
      // Copying the delegate to a local means a handler removed on another thread between the null
      // check and the call cannot cause a null invocation.
      var progressChangedHandler = OnProgressChangedEvent;
      
      if (progressChangedHandler != null)
        progressChangedHandler(this, _progressChangedEventArgs);
      
      // Cancel is checked after the handlers run, so a handler can set it in the same call. Once
      // true it stays true, and every later call throws until InitExchange makes new args.
      if (_progressChangedEventArgs.Cancel)
      {
        throw new CanceledImportException();
      }
    }
    public event ProgressChangedHandler OnProgressChanged
    {
      // Synchronized on an instance accessor locks the object itself, so concurrent subscribes and
      // unsubscribes do not lose each other's changes.
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add
      {
        OnProgressChangedEvent = (ProgressChangedHandler) global::System.Delegate.Combine(OnProgressChangedEvent, value);
      }
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove
      {
        OnProgressChangedEvent = (ProgressChangedHandler) global::System.Delegate.Remove(OnProgressChangedEvent, value);
      }
    }
    [System.Runtime.CompilerServices.SpecialName]
    protected void raise_OnProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      // Unlike UpdateProgress, this only invokes the handlers and never checks Cancel.
      var progressChangedHandler = OnProgressChangedEvent;
      if (progressChangedHandler != null)
        progressChangedHandler(sender, e);
    }
    /// <summary>
    /// Starts an exchange session with fresh progress state, and hands the five progress callbacks
    /// and the cancel flag to the library. The handles keep the delegates alive until UnloadExchange.
    /// </summary>
    public unsafe void InitExchange()
    {
      // New args are created before the callbacks are registered, so an earlier session's Cancel
      // or counts never carry over.
      _progressChangedEventArgs = new ProgressChangedEventArgs();
      // sizeof(int) bytes of unmanaged memory, freed only in UnloadExchange.
      _progressCancelFlag = (int*)Marshal.AllocCoTaskMem(sizeof(int));
      *_progressCancelFlag = 0;
      ExchangeModel.Check(A3D.Initialize());
      A3D.SetProgressCallbacks(Pin(new ProgressStartDelegate(ProgressStart), out _progressStartHandle),
                               Pin(new ProgressSizeDelegate(ProgressSize), out _progressSizeHandle),
                               Pin(new ProgressIncrementDelegate(ProgressIncrement), out _progressIncrementHandle),
                               Pin(new ProgressEndDelegate(ProgressEnd), out _progressEndHandle),
                               Pin(new ProgressTitleDelegate(ProgressTitle), out _progressTitleHandle),
                               _progressCancelFlag);
    }
    /// <summary>
    /// Ends the session, then frees the delegate handles and the cancel flag. A second call does
    /// nothing.
    /// </summary>
    public unsafe void UnloadExchange()
    {
      // A null flag means no session is open, either before InitExchange or after an earlier
      // UnloadExchange.
      if (_progressCancelFlag == null)
        return;
      // Terminate comes first, so the session is closed before the delegates lose their handles.
      A3D.Terminate();
      foreach (var handle in new[] { _progressStartHandle, _progressSizeHandle, _progressIncrementHandle, _progressEndHandle, _progressTitleHandle })
        ((GCHandle)handle).Free();
      // Cleared so that a later InitExchange starts from empty fields.
      _progressStartHandle = _progressSizeHandle = _progressIncrementHandle = _progressEndHandle = _progressTitleHandle = null;
      Marshal.FreeCoTaskMem((IntPtr)_progressCancelFlag);
      _progressCancelFlag = null;
    }
    private static IntPtr Pin(Delegate callback, out ValueType handle)
    {
      // This is a normal handle, not a pinned one: it stops the delegate from being collected. The
      // function pointer below stays usable only while the delegate lives.
      handle = GCHandle.Alloc(callback);
      return Marshal.GetFunctionPointerForDelegate(callback);
    }
  }
}
