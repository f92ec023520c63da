using System.Runtime.InteropServices;

namespace TalmeRo.Interop.DataObjects
{
  /// <summary>
  /// Marker that carries IDispatch's IID: a COM object is an IDispatchGuidHolder when it answers
  /// QueryInterface for IDispatch, i.e. when it can be driven by late binding.
  /// </summary>
  [ComImport]
  [Guid("00020400-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IDispatchGuidHolder
  {
  }
}
