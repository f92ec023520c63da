using System;
using System.Text;

namespace TalmeRo.Shared
{
  public static class StringUtilities
  {
    /// <summary>
    /// Escapes a string for use in a URI like Uri.EscapeUriString, and also escapes the characters
    /// that would start or split a query or fragment ('?', '#', '&amp;', '=', '+'), e.g. "a b#1.txt"
    /// gives "a%20b%231.txt".
    /// </summary>
    public static string EscapeUriStringWithQuery(string value)
    {
      var escaped = new StringBuilder();
      foreach (var c in Uri.EscapeUriString(value))
      {
        if (c == '?' || c == '#' || c == '&' || c == '=' || c == '+')
        {
          escaped.Append('%').Append(((int)c).ToString("X2"));
        }
        else
        {
          escaped.Append(c);
        }
      }

      return escaped.ToString();
    }
  }
}
