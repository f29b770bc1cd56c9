/*
 * Holds a string's UTF-8 bytes in an array pinned through a GCHandle, so the array keeps a fixed
 * address. ToString decodes the bytes back, and Dispose calls Release.
 */
namespace QUADATO.Harness.ImportExport
{
  using System;
  using System.Runtime.InteropServices;
  public partial class UTF8String : global::System.IDisposable
  {
    private byte[] _bytes;
    private System.ValueType gcHandle;
    public UTF8String(string str)
    {
      _bytes = System.Text.Encoding.UTF8.GetBytes(str);
      gcHandle = GCHandle.Alloc(_bytes, GCHandleType.Pinned);
    }
    [System.Runtime.CompilerServices.SpecialName]
    public string op_Implicit()
    {
      return ToString();
    }
    public override string ToString()
    {
      return System.Text.Encoding.UTF8.GetString(_bytes);
    }
    protected virtual void Dispose(bool disposing)
    {
      Release();
    }
    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }
  }
}
