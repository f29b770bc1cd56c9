using System;

namespace QUADATO.Harness.ImportExport
{
  /// <summary>
  /// Thrown by UpdateProgress when a progress handler sets Cancel, or after an exchange call so cancelled.
  /// </summary>
  public class CanceledImportException : Exception
  {
    public CanceledImportException()
    {
    }
  }
}
