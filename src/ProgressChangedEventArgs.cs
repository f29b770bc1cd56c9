/*
 * Mutable progress state passed to ProgressChangedHandler subscribers. ExchangeBase reuses one
 * instance for a whole session, updating Current, Total, Operation and ItemText in place. It reads
 * Cancel after each handler call.
 */
using System;

namespace QUADATO.Harness.ImportExport
{
  public delegate void ProgressChangedHandler(object sender, ProgressChangedEventArgs e);

  public class ProgressChangedEventArgs : EventArgs
  {
    private int _current;
    private int _total;
    private string _operation;
    private string _itemText;
    private bool _cancel;
    private bool _infinite;
    public int Current
    {
      get
      {
        return _current;
      }
      set
      {
        _current = value;
      }
    }
    public int Total
    {
      get
      {
        return _total;
      }
      set
      {
        _total = value;
      }
    }
    public string Operation
    {
      get
      {
        return _operation;
      }
      set
      {
        _operation = value;
      }
    }
    public string ItemText
    {
      get
      {
        return _itemText;
      }
      set
      {
        _itemText = value;
      }
    }
    /// <summary>
    /// Setting this to true in a handler makes ExchangeBase.UpdateProgress throw, and
    /// ProgressIncrement then sets the library's cancel flag.
    /// </summary>
    public bool Cancel
    {
      get
      {
        return _cancel;
      }
      set
      {
        _cancel = value;
      }
    }
    public bool Infinite
    {
      get
      {
        return _infinite;
      }
      set
      {
        _infinite = value;
      }
    }
    /// <summary>
    /// Strings start empty rather than null, so handlers can show Operation and ItemText without a
    /// null check.
    /// </summary>
    public ProgressChangedEventArgs()
    {
      Current = 0;
      Total = 0;
      Operation = "";
      ItemText = "";
      Cancel = false;
      Infinite = false;
    }
  }
}
