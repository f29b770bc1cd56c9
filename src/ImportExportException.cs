/*
 * Exception carrying a message and a numeric Code, which starts at 0 and can be set after
 * construction.
 */
using System;

namespace QUADATO.Harness.ImportExport
{
  public class ImportExportException : Exception
  {
    private int _code;
    private string _description;

    public int Code
    {
      get
      {
        return _code;
      }
      set
      {
        _code = value;
      }
    }

    public string Description
    {
      get
      {
        return _description;
      }
    }

    public ImportExportException(string message)
      : base(message)
    {
      _code = 0;
    }
  }
}
