using System;

namespace QUADATO.Harness.ImportExport
{
  /// <summary>
  /// Thrown by UpdateProgress when a progress handler sets Cancel.
  /// </summary>
  public class CanceledImportException : Exception
  {
    public CanceledImportException()
    {
    }
  }
}
