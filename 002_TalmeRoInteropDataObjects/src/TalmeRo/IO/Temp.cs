using System;
using System.IO;

namespace TalmeRo.IO
{
  /// <summary>
  /// The user's temp folder, where dropped and converted files are written.
  /// </summary>
  public static class Temp
  {
    /// <summary>
    /// The temp folder without a trailing separator, so it compares equal to
    /// Path.GetDirectoryName of a file directly inside it.
    /// </summary>
    public static string TempPath => Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// A new unique file name in the temp folder with the given extension (e.g. ".bmp"). The file
    /// is not created.
    /// </summary>
    public static string GetTempFileNameWithExtension(string extension)
    {
      return Path.Combine(TempPath, Guid.NewGuid().ToString("N") + extension);
    }
  }
}
