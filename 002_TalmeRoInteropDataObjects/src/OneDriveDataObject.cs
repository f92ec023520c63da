/*
 * Extracts a OneDrive item's path from its URL.
 */
using System;

namespace TalmeRo.Interop.DataObjects
{
  internal class OneDriveDataObject
  {
    public const string HttpsHeader = "https://";

    public static string GetItemPath(string content)
    {
      Uri uri = new Uri(content);
      string path = uri.AbsolutePath;
      var tenantNameStartIndex = path.IndexOf('/', 1);
      var tenantNameEndIndex = path.IndexOf('/', tenantNameStartIndex + 1);
      var userNameEndIndex = path.IndexOf('/', tenantNameEndIndex + 1);

      // Drops the first three path segments, e.g. "/a/b/c/Docs/x.docx" gives "Docs/x.docx".
      return path.Substring(userNameEndIndex + 1);
    }
  }
}
