using System;
using System.Threading;

namespace TalmeRo.Common
{
  public static class ExceptionExtensions
  {
    /// <summary>
    /// True for the exceptions after which the process state cannot be trusted, which a
    /// catch-all handler must let through. OutOfMemoryException is not among them: GDI+ reports an
    /// unreadable image with it, and the image loaders catch that as a failed load.
    /// </summary>
    public static bool IsCriticalException(this Exception ex)
    {
      return ex is StackOverflowException
        || ex is ThreadAbortException
        || ex is AccessViolationException
        || ex is NullReferenceException;
    }
  }
}
