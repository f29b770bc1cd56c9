// Stand-in for the native CAD-exchange library (global namespace, as a C API has none). It is not that
// library: it reads and writes no real CAD format. Every export writes, whatever the format asked for, one
// line-based text form of the model, and a load reads that form back and refuses anything else with a
// non-zero status. Entities are unmanaged structs; a handle (void*) points at the library's own copy, and a
// Get… call fills the caller's struct with pointers into that copy, valid until the entity is deleted.
// Styles belong to the session (Initialize to Terminate) and are shared by all its model files.
//
// The text form, one item a line, tokens split by spaces, names and values percent-escaped ("%" alone is
// empty), "-" for no style or no part, numbers in invariant culture; blank lines and lines starting with #
// are passed over:
//   A3D <format> <binary|text>          first line: the format asked for (A3DFormat) and the binary flag
//   style <red> <green> <blue> <alpha>  the style table; the first style line is index 0, the next 1, ...
//   part <id>                           a part, referenced by occurrences through its id
//   rep                                 a representation item of the last part
//   tri <x y z> x3 <nx ny nz> x3 <style>  a triangle of the last rep: three corners, three vertex normals
//   occ <name> <part id> <style> <16 matrix numbers, row by row>   opens an occurrence, child of the open one
//   attr <name> <value>                 a name/value attribute of the open occurrence
//   end                                 closes the open occurrence
// For example, a unit triangle in red, one part used by two occurrences, the second moved along x by 5:
//   A3D Step text
//   style 1 0 0 1
//   part 0
//   rep
//   tri 0 0 0 1 0 0 0 1 0 0 0 1 0 0 1 0 0 1 0
//   occ Assembly - - 1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1
//   occ A 0 - 1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1
//   end
//   occ B 0 - 1 0 0 5 0 1 0 0 0 0 1 0 0 0 0 1
//   attr Material Steel
//   end
//   end
// A load calls the progress callbacks with type 1, the line count, the file name and each line; a write
// with type 2, the occurrence count, and each occurrence's name and position. A non-zero cancel flag after
// an increment stops either with status Canceled. Tessellation quality and unit reach the loader, but the
// form holds triangles already, in the file's own coordinates, so they change nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public unsafe struct A3DAsmModelFileData
{
  public uint OccurrencesSize;
  public void** Occurrences;
}

public unsafe struct A3DAsmProductOccurrenceData
{
  public sbyte* Name;
  public fixed double Matrix[16];
  public void* Part;
  public uint StyleIndex;
  public uint OccurrencesSize;
  public void** Occurrences;
  public uint AttributesSize;
  public sbyte** AttributeNames;
  public sbyte** AttributeValues;
}

public unsafe struct A3DAsmPartDefinitionData
{
  public uint RepItemsSize;
  public void** RepItems;
}

/// <summary>
/// Triangles: nine coordinates, nine normal components and one style index (or NoStyle) each.
/// </summary>
public unsafe struct A3DRiRepresentationItemData
{
  public uint TrianglesSize;
  public double* Coords;
  public double* Normals;
  public uint* StyleIndexes;
}

public struct A3DGraphStyleData
{
  public double Red, Green, Blue, Alpha;
}

public enum A3DFormat { Step, Acis, Iges, Jt, Obj, Parasolid, Prc, Vrml, U3d, Stl, ThreeMF }

public static unsafe class A3D
{
  public const uint NoStyle = uint.MaxValue;
  public const int Ok = 0, FileError = 1, FormatError = 2, Canceled = 3, InvalidEntity = 4;

  static readonly Dictionary<IntPtr, char> _live = new Dictionary<IntPtr, char>();
  static readonly List<A3DGraphStyleData> _styles = new List<A3DGraphStyleData>();
  static delegate* unmanaged[Cdecl]<int, void> _start, _size, _increment;
  static delegate* unmanaged[Cdecl]<void> _end;
  static delegate* unmanaged[Cdecl]<sbyte*, void> _title;
  static int* _cancel;
  static int _position;

  class StatusException : Exception
  {
    public readonly int Status;
    public StatusException(int status)
    {
      Status = status;
    }
  }

  class PendingOccurrence
  {
    public string Name;
    public double[] Matrix = new double[16];
    public void* Part;
    public uint Style;
    public List<IntPtr> Children = new List<IntPtr>();
    public List<string> Attributes = new List<string>();
  }

  public static int Initialize()
  {
    _styles.Clear();
    return Ok;
  }

  /// <summary>
  /// Ends the session: every entity still alive is freed, the styles and callbacks are dropped.
  /// </summary>
  public static int Terminate()
  {
    foreach (var entity in _live)
      Free((void*)entity.Key, entity.Value);
    _live.Clear();
    _styles.Clear();
    SetProgressCallbacks(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, null);
    return Ok;
  }

  public static void SetProgressCallbacks(IntPtr start, IntPtr size, IntPtr increment, IntPtr end, IntPtr title, int* cancel)
  {
    _start = (delegate* unmanaged[Cdecl]<int, void>)start;
    _size = (delegate* unmanaged[Cdecl]<int, void>)size;
    _increment = (delegate* unmanaged[Cdecl]<int, void>)increment;
    _end = (delegate* unmanaged[Cdecl]<void>)end;
    _title = (delegate* unmanaged[Cdecl]<sbyte*, void>)title;
    _cancel = cancel;
  }

  public static int CreateStyle(A3DGraphStyleData* data, uint* index)
  {
    *index = (uint)_styles.Count;
    _styles.Add(*data);
    return Ok;
  }

  public static int GetStyle(uint index, A3DGraphStyleData* data)
  {
    if (index >= _styles.Count)
      return InvalidEntity;
    *data = _styles[(int)index];
    return Ok;
  }

  public static int CreateRepItem(A3DRiRepresentationItemData* data, void** repItem)
  {
    var r = Alloc<A3DRiRepresentationItemData>(1);
    r->TrianglesSize = data->TrianglesSize;
    r->Coords = Copy(data->Coords, 9L * data->TrianglesSize);
    r->Normals = Copy(data->Normals, 9L * data->TrianglesSize);
    r->StyleIndexes = Copy(data->StyleIndexes, data->TrianglesSize);
    *repItem = Register(r, 'R');
    return Ok;
  }

  public static int GetRepItem(void* repItem, A3DRiRepresentationItemData* data)
  {
    return Get(repItem, 'R', data);
  }

  public static int CreatePart(A3DAsmPartDefinitionData* data, void** part)
  {
    var p = Alloc<A3DAsmPartDefinitionData>(1);
    p->RepItemsSize = data->RepItemsSize;
    p->RepItems = (void**)Copy((IntPtr*)data->RepItems, data->RepItemsSize);
    *part = Register(p, 'P');
    return Ok;
  }

  public static int GetPart(void* part, A3DAsmPartDefinitionData* data)
  {
    return Get(part, 'P', data);
  }

  public static int CreateOccurrence(A3DAsmProductOccurrenceData* data, void** occurrence)
  {
    var o = Alloc<A3DAsmProductOccurrenceData>(1);
    *o = *data;
    o->Name = CopyString(data->Name);
    o->Occurrences = (void**)Copy((IntPtr*)data->Occurrences, data->OccurrencesSize);
    o->AttributeNames = (sbyte**)Alloc<IntPtr>(data->AttributesSize);
    o->AttributeValues = (sbyte**)Alloc<IntPtr>(data->AttributesSize);
    for (int i = 0; i < data->AttributesSize; i++)
    {
      o->AttributeNames[i] = CopyString(data->AttributeNames[i]);
      o->AttributeValues[i] = CopyString(data->AttributeValues[i]);
    }
    *occurrence = Register(o, 'O');
    return Ok;
  }

  public static int GetOccurrence(void* occurrence, A3DAsmProductOccurrenceData* data)
  {
    return Get(occurrence, 'O', data);
  }

  public static int SetOccurrenceStyle(void* occurrence, uint styleIndex)
  {
    if (!IsLive(occurrence, 'O'))
      return InvalidEntity;
    ((A3DAsmProductOccurrenceData*)occurrence)->StyleIndex = styleIndex;
    return Ok;
  }

  public static int CreateModelFile(A3DAsmModelFileData* data, void** modelFile)
  {
    var m = Alloc<A3DAsmModelFileData>(1);
    m->OccurrencesSize = data->OccurrencesSize;
    m->Occurrences = (void**)Copy((IntPtr*)data->Occurrences, data->OccurrencesSize);
    *modelFile = Register(m, 'M');
    return Ok;
  }

  public static int GetModelFile(void* modelFile, A3DAsmModelFileData* data)
  {
    return Get(modelFile, 'M', data);
  }

  /// <summary>
  /// Frees the model file with its occurrences, parts and representation items. An entity that an earlier
  /// delete freed (a part shared with another model file) is passed over.
  /// </summary>
  public static int DeleteModelFile(void* modelFile)
  {
    if (!IsLive(modelFile, 'M'))
      return InvalidEntity;
    Delete(modelFile);
    return Ok;
  }

  public static int LoadModelFile(sbyte* path, int quality, int unit, void** modelFile)
  {
    string file = ReadString(path);
    string[] lines;
    try
    {
      lines = File.ReadAllLines(file);
    }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
    {
      return FileError;
    }
    try
    {
      string[] head = lines.Length > 0 ? Split(lines[0]) : new string[0];
      Require(head.Length == 3 && head[0] == "A3D" && Enum.TryParse<A3DFormat>(head[1], out _));
      Start(1);
      Size(lines.Length);
      Title(Path.GetFileName(file));
      var styles = new List<uint>();
      var parts = new Dictionary<string, List<List<double>>>();
      var created = new Dictionary<string, IntPtr>();
      List<List<double>> part = null;
      List<double> rep = null;
      var open = new Stack<PendingOccurrence>();
      var top = new List<IntPtr>();
      for (int n = 1; n < lines.Length; n++)
      {
        if (Increment(n + 1))
          throw new StatusException(Canceled);
        string[] t = Split(lines[n]);
        if (t.Length == 0 || t[0].StartsWith("#"))
          continue;
        if (t[0] == "style" && t.Length == 5)
        {
          var style = new A3DGraphStyleData { Red = Number(t[1]), Green = Number(t[2]), Blue = Number(t[3]), Alpha = Number(t[4]) };
          uint index;
          CreateStyle(&style, &index);
          styles.Add(index);
        }
        else if (t[0] == "part" && t.Length == 2)
          parts.Add(t[1], part = new List<List<double>>());
        else if (t[0] == "rep" && part != null)
          part.Add(rep = new List<double>());
        else if (t[0] == "tri" && t.Length == 20 && rep != null)
        {
          for (int k = 1; k < 19; k++)
            rep.Add(Number(t[k]));
          rep.Add(StyleOf(t[19], styles));
        }
        else if (t[0] == "occ" && t.Length == 20)
        {
          var o = new PendingOccurrence { Name = Unescape(t[1]), Style = StyleOf(t[3], styles) };
          if (t[2] != "-")
          {
            if (!created.ContainsKey(t[2]))
              created[t[2]] = (IntPtr)NewPart(parts[t[2]]);
            o.Part = (void*)created[t[2]];
          }
          for (int k = 0; k < 16; k++)
            o.Matrix[k] = Number(t[4 + k]);
          open.Push(o);
        }
        else if (t[0] == "attr" && t.Length == 3 && open.Count > 0)
        {
          open.Peek().Attributes.Add(Unescape(t[1]));
          open.Peek().Attributes.Add(Unescape(t[2]));
        }
        else if (t[0] == "end" && open.Count > 0)
        {
          IntPtr o = (IntPtr)NewOccurrence(open.Pop());
          (open.Count > 0 ? open.Peek().Children : top).Add(o);
        }
        else
          throw new StatusException(FormatError);
      }
      Require(open.Count == 0);
      var m = Alloc<A3DAsmModelFileData>(1);
      m->OccurrencesSize = (uint)top.Count;
      m->Occurrences = (void**)CopyArray(top.ToArray());
      *modelFile = Register(m, 'M');
      End();
      return Ok;
    }
    catch (Exception e) when (e is FormatException || e is OverflowException || e is KeyNotFoundException || e is ArgumentException)
    {
      return FormatError;
    }
    catch (StatusException e)
    {
      return e.Status;
    }
  }

  /// <summary>
  /// Writes the model file in the text form; parts are written once, however many occurrences use them.
  /// </summary>
  public static int WriteModelFile(void* modelFile, sbyte* path, A3DFormat format, int binary)
  {
    if (!IsLive(modelFile, 'M'))
      return InvalidEntity;
    var m = (A3DAsmModelFileData*)modelFile;
    var text = new StringBuilder("A3D " + format + (binary != 0 ? " binary\n" : " text\n"));
    foreach (var s in _styles)
      text.Append("style " + Format(s.Red) + " " + Format(s.Green) + " " + Format(s.Blue) + " " + Format(s.Alpha) + "\n");
    var tree = new StringBuilder();
    var parts = new Dictionary<IntPtr, int>();
    try
    {
      Start(2);
      Size(Count(m->Occurrences, m->OccurrencesSize));
      _position = 0;
      for (int i = 0; i < m->OccurrencesSize; i++)
        WriteOccurrence(m->Occurrences[i], text, tree, parts);
      File.WriteAllText(ReadString(path), text.Append(tree).ToString());
      End();
      return Ok;
    }
    catch (StatusException e)
    {
      return e.Status;
    }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
    {
      return FileError;
    }
  }

  static void WriteOccurrence(void* occurrence, StringBuilder parts, StringBuilder tree, Dictionary<IntPtr, int> partIds)
  {
    if (!IsLive(occurrence, 'O'))
      throw new StatusException(InvalidEntity);
    var o = (A3DAsmProductOccurrenceData*)occurrence;
    string name = ReadString(o->Name);
    Title(name);
    if (Increment(++_position))
      throw new StatusException(Canceled);
    string partId = "-";
    if (o->Part != null)
    {
      if (!partIds.TryGetValue((IntPtr)o->Part, out int id))
      {
        partIds[(IntPtr)o->Part] = id = partIds.Count;
        WritePart(o->Part, id, parts);
      }
      partId = id.ToString(CultureInfo.InvariantCulture);
    }
    tree.Append("occ " + Escape(name) + " " + partId + " " + StyleText(o->StyleIndex));
    for (int k = 0; k < 16; k++)
      tree.Append(" " + Format(o->Matrix[k]));
    tree.Append('\n');
    for (int i = 0; i < o->AttributesSize; i++)
      tree.Append("attr " + Escape(ReadString(o->AttributeNames[i])) + " " + Escape(ReadString(o->AttributeValues[i])) + "\n");
    for (int i = 0; i < o->OccurrencesSize; i++)
      WriteOccurrence(o->Occurrences[i], parts, tree, partIds);
    tree.Append("end\n");
  }

  static void WritePart(void* part, int id, StringBuilder text)
  {
    if (!IsLive(part, 'P'))
      throw new StatusException(InvalidEntity);
    var p = (A3DAsmPartDefinitionData*)part;
    text.Append("part " + id + "\n");
    for (int i = 0; i < p->RepItemsSize; i++)
    {
      if (!IsLive(p->RepItems[i], 'R'))
        throw new StatusException(InvalidEntity);
      var r = (A3DRiRepresentationItemData*)p->RepItems[i];
      text.Append("rep\n");
      for (long t = 0; t < r->TrianglesSize; t++)
      {
        text.Append("tri");
        for (int k = 0; k < 9; k++)
          text.Append(" " + Format(r->Coords[9 * t + k]));
        for (int k = 0; k < 9; k++)
          text.Append(" " + Format(r->Normals[9 * t + k]));
        text.Append(" " + StyleText(r->StyleIndexes[t]) + "\n");
      }
    }
  }

  static int Count(void** occurrences, uint size)
  {
    int count = 0;
    for (int i = 0; i < size; i++)
    {
      var o = (A3DAsmProductOccurrenceData*)occurrences[i];
      if (IsLive(o, 'O'))
        count += 1 + Count(o->Occurrences, o->OccurrencesSize);
    }
    return count;
  }

  static void* NewPart(List<List<double>> reps)
  {
    var p = Alloc<A3DAsmPartDefinitionData>(1);
    p->RepItemsSize = (uint)reps.Count;
    p->RepItems = (void**)Alloc<IntPtr>(reps.Count);
    for (int i = 0; i < reps.Count; i++)
    {
      var r = Alloc<A3DRiRepresentationItemData>(1);
      int n = reps[i].Count / 19;
      r->TrianglesSize = (uint)n;
      r->Coords = Alloc<double>(9 * n);
      r->Normals = Alloc<double>(9 * n);
      r->StyleIndexes = Alloc<uint>(n);
      for (int t = 0; t < n; t++)
      {
        for (int k = 0; k < 9; k++)
        {
          r->Coords[9 * t + k] = reps[i][19 * t + k];
          r->Normals[9 * t + k] = reps[i][19 * t + 9 + k];
        }
        r->StyleIndexes[t] = (uint)reps[i][19 * t + 18];
      }
      p->RepItems[i] = Register(r, 'R');
    }
    return Register(p, 'P');
  }

  static void* NewOccurrence(PendingOccurrence pending)
  {
    var o = Alloc<A3DAsmProductOccurrenceData>(1);
    o->Name = NewString(pending.Name);
    for (int k = 0; k < 16; k++)
      o->Matrix[k] = pending.Matrix[k];
    o->Part = pending.Part;
    o->StyleIndex = pending.Style;
    o->OccurrencesSize = (uint)pending.Children.Count;
    o->Occurrences = (void**)CopyArray(pending.Children.ToArray());
    o->AttributesSize = (uint)pending.Attributes.Count / 2;
    o->AttributeNames = (sbyte**)Alloc<IntPtr>(o->AttributesSize);
    o->AttributeValues = (sbyte**)Alloc<IntPtr>(o->AttributesSize);
    for (int i = 0; i < o->AttributesSize; i++)
    {
      o->AttributeNames[i] = NewString(pending.Attributes[2 * i]);
      o->AttributeValues[i] = NewString(pending.Attributes[2 * i + 1]);
    }
    return Register(o, 'O');
  }

  static void Delete(void* entity)
  {
    if (!_live.Remove((IntPtr)entity, out char kind))
      return;
    if (kind == 'M')
    {
      var m = (A3DAsmModelFileData*)entity;
      for (int i = 0; i < m->OccurrencesSize; i++)
        Delete(m->Occurrences[i]);
    }
    else if (kind == 'O')
    {
      var o = (A3DAsmProductOccurrenceData*)entity;
      for (int i = 0; i < o->OccurrencesSize; i++)
        Delete(o->Occurrences[i]);
      Delete(o->Part);
    }
    else if (kind == 'P')
    {
      var p = (A3DAsmPartDefinitionData*)entity;
      for (int i = 0; i < p->RepItemsSize; i++)
        Delete(p->RepItems[i]);
    }
    Free(entity, kind);
  }

  static void Free(void* entity, char kind)
  {
    if (kind == 'M')
      NativeMemory.Free(((A3DAsmModelFileData*)entity)->Occurrences);
    else if (kind == 'P')
      NativeMemory.Free(((A3DAsmPartDefinitionData*)entity)->RepItems);
    else if (kind == 'R')
    {
      var r = (A3DRiRepresentationItemData*)entity;
      NativeMemory.Free(r->Coords);
      NativeMemory.Free(r->Normals);
      NativeMemory.Free(r->StyleIndexes);
    }
    else
    {
      var o = (A3DAsmProductOccurrenceData*)entity;
      for (int i = 0; i < o->AttributesSize; i++)
      {
        NativeMemory.Free(o->AttributeNames[i]);
        NativeMemory.Free(o->AttributeValues[i]);
      }
      NativeMemory.Free(o->AttributeNames);
      NativeMemory.Free(o->AttributeValues);
      NativeMemory.Free(o->Occurrences);
      NativeMemory.Free(o->Name);
    }
    NativeMemory.Free(entity);
  }

  static bool IsLive(void* entity, char kind)
  {
    return _live.TryGetValue((IntPtr)entity, out char k) && k == kind;
  }

  static int Get<T>(void* entity, char kind, T* data) where T : unmanaged
  {
    if (!IsLive(entity, kind))
      return InvalidEntity;
    *data = *(T*)entity;
    return Ok;
  }

  static void* Register(void* entity, char kind)
  {
    _live[(IntPtr)entity] = kind;
    return entity;
  }

  static T* Alloc<T>(long count) where T : unmanaged
  {
    return count == 0 ? null : (T*)NativeMemory.AllocZeroed((nuint)count, (nuint)sizeof(T));
  }

  static T* Copy<T>(T* source, long count) where T : unmanaged
  {
    T* copy = source == null ? null : Alloc<T>(count);
    if (copy != null)
      Buffer.MemoryCopy(source, copy, count * sizeof(T), count * sizeof(T));
    return copy;
  }

  static T* CopyArray<T>(T[] source) where T : unmanaged
  {
    fixed (T* s = source)
      return Copy(s, source.Length);
  }

  static sbyte* CopyString(sbyte* s)
  {
    long n = 0;
    while (s != null && s[n] != 0)
      n++;
    return Copy(s, n + 1);
  }

  static sbyte* NewString(string s)
  {
    return (sbyte*)CopyArray(Encoding.UTF8.GetBytes(s + "\0"));
  }

  static string ReadString(sbyte* s)
  {
    return s == null ? null : Marshal.PtrToStringUTF8((IntPtr)s);
  }

  static void Start(int type)
  {
    if (_start != null)
      _start(type);
  }

  static void Size(int size)
  {
    if (_size != null)
      _size(size);
  }

  static void End()
  {
    if (_end != null)
      _end();
  }

  static void Title(string title)
  {
    if (_title == null)
      return;
    sbyte* s = NewString(title ?? "");
    try
    {
      _title(s);
    }
    finally
    {
      NativeMemory.Free(s);
    }
  }

  /// <summary>
  /// Reports the position and tells whether the caller has set the cancel flag.
  /// </summary>
  static bool Increment(int position)
  {
    if (_increment != null)
      _increment(position);
    return _cancel != null && *_cancel != 0;
  }

  static void Require(bool condition)
  {
    if (!condition)
      throw new StatusException(FormatError);
  }

  static string[] Split(string line)
  {
    return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
  }

  static double Number(string s)
  {
    return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
  }

  static string Format(double v)
  {
    return v.ToString("R", CultureInfo.InvariantCulture);
  }

  static uint StyleOf(string token, List<uint> styles)
  {
    return token == "-" ? NoStyle : styles[int.Parse(token, CultureInfo.InvariantCulture)];
  }

  static string StyleText(uint style)
  {
    return style == NoStyle ? "-" : style.ToString(CultureInfo.InvariantCulture);
  }

  static string Escape(string s)
  {
    return string.IsNullOrEmpty(s) ? "%" : Uri.EscapeDataString(s);
  }

  static string Unescape(string s)
  {
    return s == "%" ? "" : Uri.UnescapeDataString(s);
  }
}
