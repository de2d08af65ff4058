/*
 * Declares the managed interop types for the Windows IFilter COM interface, used to pull text out
 * of documents through installed filters, along with its flags, chunk enums and structs, and
 * IClassFactory. The layouts mirror the native definitions: sequential structs, an explicit-layout
 * union in PROPSPEC, and enums marshaled as 4-byte unsigned values. The IFilter methods are marked
 * PreserveSig, so each native return code comes back as a value instead of being turned into an
 * exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace EPocalipse.IFilter
{
  #region IFilter declarations

  /// <summary>
  /// Flags are combined with bitwise OR when passed to Init. The values must match the native
  /// IFILTER_INIT constants, so they cannot be renumbered.
  /// </summary>
  [Flags]
  enum IFILTER_INIT
  {
    NONE = 0,
    CANON_PARAGRAPHS = 1,
    HARD_LINE_BREAKS = 2,
    CANON_HYPHENS = 4,
    CANON_SPACES = 8,
    APPLY_INDEX_ATTRIBUTES = 0x10,
    APPLY_CRAWL_ATTRIBUTES = 0x100,
    APPLY_OTHER_ATTRIBUTES = 0x20,
    INDEXING_ONLY = 0x40,
    SEARCH_LINKS = 0x80,
    FILTER_OWNED_VALUE_OK = 0x200
  }

  [Flags]
  enum IFILTER_FLAGS
  {
    IFILTER_FLAGS_OLE_PROPERTIES = 1
  }

  /// <summary>
  /// Tells whether a chunk carries text, which is read with GetText, or a property value, which is
  /// read with GetValue.
  /// </summary>
  public enum CHUNKSTATE
  {
    CHUNK_TEXT = 0x1,
    CHUNK_VALUE = 0x2,
    CHUNK_FILTER_OWNED_VALUE = 0x4
  }

  /// <summary>
  /// The kind of break that separates a chunk from the previous one: none, end of word, sentence,
  /// paragraph or chapter.
  /// </summary>
  public enum CHUNK_BREAKTYPE
  {
    CHUNK_NO_BREAK = 0,
    CHUNK_EOW = 1,
    CHUNK_EOS = 2,
    CHUNK_EOP = 3,
    CHUNK_EOC = 4
  }

  /// <summary>
  /// Identifies a span of characters within a chunk; it is passed to BindRegion.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct FILTERREGION
  {
    public int idChunk;
    public int cwcStart;
    public int cwcExtent;
  }

  /// <summary>
  /// Definition of structure FULLPROPSPEC
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct FULLPROPSPEC
  {
    public Guid guidPropSet;
    public PROPSPEC psProperty;
  }

  /// <summary>
  /// Definition of structure PROPSPEC
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct PROPSPEC
  {
    /// <summary>
    /// ulKind selects which of the two members that overlap at offset 4 is valid: the numeric
    /// propid or the string pointer lpwstr.
    /// </summary>
    [FieldOffset(0)]
    public int ulKind;
    [FieldOffset(4)]
    public int propid;
    [FieldOffset(4)]
    public IntPtr lpwstr;
  }


  /// <summary>
  /// Defintion of structure STAT_CHUNK
  /// </summary>
  public struct STAT_CHUNK
  {
    public int idChunk;
    /// <summary>
    /// Marshaled as a 4-byte unsigned integer to match the width of the native field.
    /// </summary>
    [MarshalAs(UnmanagedType.U4)]
    public CHUNK_BREAKTYPE breakType;

    [MarshalAs(UnmanagedType.U4)]
    public CHUNKSTATE flags;
    public int locale;
    public FULLPROPSPEC attribute;
    public int idChunkSource;
    public int cwcStartSource;
    public int cwcLenSource;
  }

  /// <summary>
  /// IFilter interface
  /// </summary>
  [ComImport(), Guid("89BCB740-6119-101A-BCB7-00DD010655AF"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IFilter
  {
    /// <summary>
    /// The order of these methods must match the native vtable, because COM calls them by slot.
    /// With PreserveSig, callers have to check the returned code themselves.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
    IFilterReturnCode Init(IFILTER_INIT grfFlags, int cAttributes, IntPtr aAttributes, out IFILTER_FLAGS pdwFlags);
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
    IFilterReturnCode GetChunk(out STAT_CHUNK pStat);
    /// <summary>
    /// pcwcBuffer passes in the buffer size in characters and comes back holding the number of
    /// characters written.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
    IFilterReturnCode GetText(ref UInt32 pcwcBuffer, [Out, MarshalAs(UnmanagedType.LPArray)] char[] awcBuffer);
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
    Int32 GetValue(ref IntPtr PropVal); //should be declared as pointer to CAggregatedPropVar, in reality is pointer to pointer to PropVariant. Avoid marshaling.
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
    Int32 BindRegion(ref FILTERREGION origPos, ref Guid riid, ref Object ppunk);
  }
  #endregion

  #region IClassFactory declaration

  /// <summary>
  /// IClassFactory declaration
  /// </summary>
  [ComImport(), ComVisible(false),
    Guid("00000001-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IClassFactory
  {
    /// <summary>
    /// Standard COM factory: CreateInstance builds an object for the requested interface id, and
    /// LockServer keeps the server loaded.
    /// </summary>
    void CreateInstance([MarshalAs(UnmanagedType.Interface)]
    object pUnkOuter, [In]
    ref Guid refiid, [MarshalAs(UnmanagedType.Interface)]
    out object ppunk);

    void LockServer(bool fLock);
  }
  #endregion
}
