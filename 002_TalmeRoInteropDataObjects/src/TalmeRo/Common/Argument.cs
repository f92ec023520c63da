using System;

namespace TalmeRo.Common
{
  /// <summary>
  /// Argument checks at the start of public members.
  /// </summary>
  public static class Argument
  {
    public static void NotNull(object value, string name)
    {
      if (value == null)
      {
        throw new ArgumentNullException(name);
      }
    }
  }
}
