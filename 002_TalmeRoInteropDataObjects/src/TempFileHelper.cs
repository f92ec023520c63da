/*
 * Writes copied files, strings, bytes or streams to uniquely named files in the system temp
 * directory and returns the path. GetTempFile keeps only the file name, and SafePath trims it so
 * the full path stays within MaxPathLength. GetUniqueTempFileName then tries suffixes [0], [1] and
 * so on until no file exists at the path.
 */
using System.IO;

namespace TalmeRo.Interop.DataObjects
{
  public static class TempFileHelper
  {
    public const int MaxPathLength = 259;

    /// <summary>
    /// Copies the file itself, keeping its name, into the temp directory.
    /// </summary>
    public static string CopyToTempFile(string filename)
    {
      string uniqueTempFileName = GetUniqueTempFileName(filename);
      if (!string.IsNullOrEmpty(uniqueTempFileName))
      {
        File.Copy(filename, uniqueTempFileName);
      }
      else
      {
        throw new IOException("Failed to copy file to temp file");
      }
      return uniqueTempFileName;
    }

    public static string SaveAsTempFile(string filename, string content)
    {
      string uniqueTempFileName = GetUniqueTempFileName(filename);
      if (!string.IsNullOrEmpty(uniqueTempFileName))
      {
        File.WriteAllText(uniqueTempFileName, content);
      }
      else
      {
        throw new IOException("Failed to save string content to temp file");
      }
      return uniqueTempFileName;
    }

    public static string SaveAsTempFile(string filename, byte[] content)
    {
      string uniqueTempFileName = GetUniqueTempFileName(filename);
      if (!string.IsNullOrEmpty(uniqueTempFileName))
      {
        File.WriteAllBytes(uniqueTempFileName, content);
      }
      else
      {
        throw new IOException("Failed to save byte content to temp file");
      }
      return uniqueTempFileName;
    }

    /// <summary>
    /// Copies from the stream's current position.
    /// </summary>
    public static string SaveAsTempFile(string filename, Stream content)
    {
      string uniqueTempFileName = GetUniqueTempFileName(filename);
      if (!string.IsNullOrEmpty(uniqueTempFileName))
      {
        using (FileStream fileStream = File.OpenWrite(uniqueTempFileName))
        {
          content.CopyTo(fileStream);
        }
      }
      else
      {
        throw new IOException("Failed to save stream content to temp file");
      }
      return uniqueTempFileName;
    }

    /// <summary>
    /// Numbering starts at [0], and every attempt builds on the original name and length. If
    /// "a.txt" is taken, "a[0].txt" is tried next, then "a[1].txt".
    /// </summary>
    private static string GetUniqueTempFileName(string filename)
    {
      string uniqueTempFilePath = GetTempFile(filename);
      int count = 0;
      int pathLength = uniqueTempFilePath.Length;
      // Uses a backslash separator, so the result is a Windows-style path.
      string directory = Path.GetDirectoryName(uniqueTempFilePath) + @"\";
      string fileName = Path.GetFileNameWithoutExtension(uniqueTempFilePath);
      string extension = Path.GetExtension(uniqueTempFilePath);
      while (File.Exists(uniqueTempFilePath))
      {
        // The suffix shortens the name as far as the path would pass MaxPathLength.
        uniqueTempFilePath = directory + GetNameWithNumericSuffix(fileName, extension, count, pathLength);
        count++;
      }
      return uniqueTempFilePath;
    }

    /// <summary>
    /// The file name with "[number]" before the extension, e.g. ("a", ".txt", 2) gives "a[2].txt".
    /// pathLength is the length of the path that the name replaces the name of; the name part is
    /// shortened by as much as that path plus the suffix would go past MaxPathLength.
    /// </summary>
    public static string GetNameWithNumericSuffix(string fileNameWithoutExtension, string extension, int number, int pathLength)
    {
      string suffix = "[" + number + "]";
      int excess = pathLength + suffix.Length - MaxPathLength;
      // No trimming happens when the excess would use up the whole name.
      if (excess > 0 && excess < fileNameWithoutExtension.Length)
      {
        fileNameWithoutExtension = fileNameWithoutExtension.Substring(0, fileNameWithoutExtension.Length - excess);
      }
      return fileNameWithoutExtension + suffix + extension;
    }

    public static string GetTempFile(string fileName)
    {
      return SafePath(Path.GetTempPath(), Path.GetFileName(fileName));
    }

    /// <summary>
    /// When the combined path exceeds 259 characters, the base name is cut so the path is exactly
    /// 259 with the extension kept; a length of 270 with a 20-character base name keeps 9
    /// characters. If that is impossible, the whole name including the extension is cut. If both
    /// fail, the long path is returned unchanged.
    /// </summary>
    public static string SafePath(string directory, string fileName)
    {
      string result = Path.Combine(directory, fileName);
      if (result.Length > MaxPathLength)
      {
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        if (MaxPathLength - (result.Length - fileNameWithoutExtension.Length) > 0)
        {
          result = Path.Combine(directory, fileNameWithoutExtension.Substring(0, MaxPathLength - (result.Length - fileNameWithoutExtension.Length)) + Path.GetExtension(fileName));
        }
        else if (MaxPathLength - (result.Length - fileName.Length) > 0)
        {
          result = Path.Combine(directory, fileName.Substring(0, MaxPathLength - (result.Length - fileName.Length)));
        }
      }
      return result;
    }
  }
}
