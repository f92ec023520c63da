/*
 * Declares the OLE compound-file API: the IStorage COM interface and ole32's StgCreateDocfile,
 * reached through a wrapper that rejects a null file name before the native call. The wrapper
 * returns the raw HRESULT instead of throwing, so a caller must test it and use ppstgOpen only
 * when it reports success.
 */
using System;
using System.Runtime.InteropServices;
using TalmeRo.Common;

namespace TalmeRo.Interop.DataObjects
{
  internal static class UnsafeNativeMethods
  {
    /// <summary>
    /// The OLE structured storage interface. The methods are declared in vtable order up to the
    /// last one called (Commit).
    /// </summary>
    [ComImport]
    [Guid("0000000B-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStorage
    {
      /// <summary>
      /// Calls go by vtable slot for an InterfaceIsIUnknown ComImport interface, so moving, adding
      /// or removing a method here shifts every method after it onto the wrong native function.
      /// </summary>
      [return: MarshalAs(UnmanagedType.Interface)]
      System.Runtime.InteropServices.ComTypes.IStream CreateStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, int grfMode, int reserved1, int reserved2);

      [return: MarshalAs(UnmanagedType.Interface)]
      System.Runtime.InteropServices.ComTypes.IStream OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr reserved1, int grfMode, int reserved2);

      [return: MarshalAs(UnmanagedType.Interface)]
      IStorage CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, int grfMode, int reserved1, int reserved2);

      [return: MarshalAs(UnmanagedType.Interface)]
      IStorage OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr pstgPriority, int grfMode, IntPtr snbExclude, int reserved);

      void CopyTo(int ciidExclude, [MarshalAs(UnmanagedType.LPArray)] Guid[] rgiidExclude, IntPtr snbExclude, [MarshalAs(UnmanagedType.Interface)] IStorage pstgDest);

      void MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [MarshalAs(UnmanagedType.Interface)] IStorage pstgDest, [MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName, int grfFlags);

      void Commit(int grfCommitFlags);
    }

    /// <summary>
    /// Returns the HRESULT as an int rather than throwing, because a DllImport keeps the native
    /// signature by default.
    /// </summary>
    [DllImport("ole32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int StgCreateDocfile([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, int grfMode, int reserved, out IStorage ppstgOpen);

    /// <summary>
    /// Creates a compound file (ole32's StgCreateDocfile) after checking the file name; returns
    /// its HRESULT.
    /// </summary>
    public static int StgCreateDocfileContractChecked(string pwcsName, int grfMode, int reserved, out IStorage ppstgOpen)
    {
      // A null name fails here with ArgumentNullException naming pwcsName, before ole32 is
      // reached.
      Argument.NotNull(pwcsName, nameof(pwcsName));
      return StgCreateDocfile(pwcsName, grfMode, reserved, out ppstgOpen);
    }
  }
}
