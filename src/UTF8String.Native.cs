namespace QUADATO.Harness.ImportExport
{
  using System;
  using System.Runtime.InteropServices;
  public partial class UTF8String
  {
    /// <summary>
    /// Copies a NUL-terminated UTF-8 string from native code; nothing is pinned for it.
    /// </summary>
    public unsafe UTF8String(sbyte* str)
    {
      int length = 0;
      while (str[length] != 0)
        length++;
      _bytes = new ReadOnlySpan<byte>(str, length).ToArray();
    }
    /// <summary>
    /// Frees the pinned handle, if one is held; a second call does nothing.
    /// </summary>
    private void Release()
    {
      if (gcHandle is GCHandle handle && handle.IsAllocated)
        handle.Free();
      gcHandle = null;
    }
  }
}
