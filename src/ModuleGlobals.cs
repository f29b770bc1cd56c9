using System;
using System.Runtime.InteropServices;

namespace QUADATO.Harness.ImportExport
{
  /// <summary>
  /// A vertex with its normal.
  /// </summary>
  public struct VertexNormal
  {
    public float X, Y, Z, NX, NY, NZ;
  }

  /// <summary>
  /// An open-addressing hash from vertex/normal pairs to vertex indices, so that equal pairs share
  /// one index. A slot whose index is -1 is empty.
  /// </summary>
  public unsafe struct VertexNormalHash
  {
    public VertexNormal* Keys;
    public int* Indices;
    public int Capacity;
    public int Count;
  }

  /// <summary>
  /// A growing array of triangle indices.
  /// </summary>
  public unsafe struct IndexData
  {
    public int* Items;
    public long Count;
    public long Capacity;
  }

  /// <summary>
  /// The distinct vertex/normal pairs, in the order of their indices.
  /// </summary>
  public unsafe struct SortedVertexNormalData
  {
    public VertexNormal* Items;
    public long Count;
    public long Capacity;
  }

  /// <summary>
  /// The native helpers' functions, on unmanaged memory.
  /// </summary>
  public static unsafe class ModuleGlobals
  {
    public static void* allocate(int size)
    {
      return NativeMemory.AllocZeroed((nuint)size);
    }

    public static void delete(void* pointer, int size)
    {
      NativeMemory.Free(pointer);
    }

    public static VertexNormalHash* CreateVertexNormalHash()
    {
      var hash = (VertexNormalHash*)allocate(sizeof(VertexNormalHash));
      Rehash(hash, 64);
      return hash;
    }

    /// <summary>
    /// Frees the hash's tables and, when bit 1 of flags is set, the hash itself.
    /// </summary>
    public static void DeleteVertexNormalHash(VertexNormalHash* hash, uint flags)
    {
      NativeMemory.Free(hash->Keys);
      NativeMemory.Free(hash->Indices);
      if ((flags & 1) != 0)
        delete(hash, sizeof(VertexNormalHash));
    }

    /// <summary>
    /// Returns the index of an equal pair already held, or adds the pair under nextIndex and
    /// returns that.
    /// </summary>
    public static int AddVertexNormal(VertexNormalHash* hash, VertexNormal* vertex, int nextIndex)
    {
      if (2 * (hash->Count + 1) > hash->Capacity)
        Rehash(hash, 2 * hash->Capacity);
      int slot = FindSlot(hash, vertex);
      if (hash->Indices[slot] < 0)
      {
        hash->Keys[slot] = *vertex;
        hash->Indices[slot] = nextIndex;
        hash->Count++;
      }
      return hash->Indices[slot];
    }

    public static void CreateIndexData(IndexData* data)
    {
      *data = default;
    }

    public static void AppendIndex(IndexData* data, int index)
    {
      Grow(ref data->Items, data->Count, ref data->Capacity);
      data->Items[data->Count++] = index;
    }

    public static void DestroyIndexData(IndexData* data)
    {
      NativeMemory.Free(data->Items);
      *data = default;
    }

    public static void CreateSortedVertexNormalData(SortedVertexNormalData* data)
    {
      *data = default;
    }

    public static void AppendVertexNormal(SortedVertexNormalData* data, VertexNormal* vertex)
    {
      Grow(ref data->Items, data->Count, ref data->Capacity);
      data->Items[data->Count++] = *vertex;
    }

    public static void DestroySortedVertexNormalData(SortedVertexNormalData* data)
    {
      NativeMemory.Free(data->Items);
      *data = default;
    }

    /// <summary>
    /// The slot that holds the pair, or the empty slot where it belongs. Pairs are compared by
    /// their bits, as they are hashed.
    /// </summary>
    static int FindSlot(VertexNormalHash* hash, VertexNormal* vertex)
    {
      var bits = new ReadOnlySpan<int>(vertex, 6);
      uint h = 2166136261;
      foreach (int word in bits)
        h = (h ^ (uint)word) * 16777619;
      int slot = (int)(h % (uint)hash->Capacity);
      while (hash->Indices[slot] >= 0 && !bits.SequenceEqual(new ReadOnlySpan<int>(&hash->Keys[slot], 6)))
        slot = (slot + 1) % hash->Capacity;
      return slot;
    }

    static void Rehash(VertexNormalHash* hash, int capacity)
    {
      VertexNormal* keys = hash->Keys;
      int* indices = hash->Indices;
      int oldCapacity = hash->Capacity;
      hash->Keys = (VertexNormal*)NativeMemory.Alloc((nuint)capacity, (nuint)sizeof(VertexNormal));
      hash->Indices = (int*)NativeMemory.Alloc((nuint)capacity, sizeof(int));
      new Span<int>(hash->Indices, capacity).Fill(-1);
      hash->Capacity = capacity;
      for (int i = 0; i < oldCapacity; i++)
      {
        if (indices[i] >= 0)
        {
          int slot = FindSlot(hash, &keys[i]);
          hash->Keys[slot] = keys[i];
          hash->Indices[slot] = indices[i];
        }
      }
      NativeMemory.Free(keys);
      NativeMemory.Free(indices);
    }

    static void Grow<T>(ref T* items, long count, ref long capacity) where T : unmanaged
    {
      if (count < capacity)
        return;
      capacity = Math.Max(16, 2 * capacity);
      items = (T*)NativeMemory.Realloc(items, (nuint)(capacity * sizeof(T)));
    }
  }
}
