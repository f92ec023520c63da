/*
 * These tests cover the URL ACL reservation calls of HttpApi: set a descriptor for a prefix, read
 * it back for one prefix or for all prefixes, and delete it. Each test uses fresh random prefixes,
 * so tests and runs never collide. Failures come back as Win32Exception, while a lookup of an
 * absent prefix returns null.
 */
using System;
using System.ComponentModel;
using Xunit;

namespace TalmeRo.Interop.DataObjects.Tests
{
  // HttpApi runs on the httpapi.dll stand-in (stubs/HttpApi) that build.sh builds and puts on LD_LIBRARY_PATH.
  public class HttpApiTests
  {
    /// <summary>
    /// Builds a wildcard-host prefix on port 8080 whose path segment is a GUID in "N" format (32
    /// hex digits, no hyphens), so every call gives a new prefix.
    /// </summary>
    private static string NewPrefix()
    {
      return "http://+:8080/" + Guid.NewGuid().ToString("N") + "/";
    }

    [Fact]
    public void SetGetListDeleteRoundTrip()
    {
      string first = NewPrefix(), second = NewPrefix();
      using (var api = new HttpApi())
      {
        api.SetHttpServiceConfigUrlAclInfo(first, "D:(A;;GX;;;WD)");
        api.SetHttpServiceConfigUrlAclInfo(second, "D:(A;;GX;;;BU)");

        Assert.Equal("D:(A;;GX;;;WD)", api.GetHttpServiceConfigUrlAclInfo(first));
        // The parameterless overload returns a dictionary keyed by prefix. Other reservations may
        // exist, so the test checks only its own two keys.
        var all = api.GetHttpServiceConfigUrlAclInfo();
        Assert.Equal("D:(A;;GX;;;WD)", all[first]);
        Assert.Equal("D:(A;;GX;;;BU)", all[second]);

        api.DeleteHttpServiceConfigUrlAclInfo(first);
        api.DeleteHttpServiceConfigUrlAclInfo(second);
        Assert.Null(api.GetHttpServiceConfigUrlAclInfo(first));
        Assert.False(api.GetHttpServiceConfigUrlAclInfo().ContainsKey(second));
      }
    }

    [Fact]
    public void DuplicateSetAndMissingPrefixFail()
    {
      var prefix = NewPrefix();
      using (var api = new HttpApi())
      {
        Assert.Null(api.GetHttpServiceConfigUrlAclInfo(prefix));
        // Deleting an unreserved prefix throws, while the lookup just above reports the same
        // absence as null.
        Assert.Throws<Win32Exception>(() => api.DeleteHttpServiceConfigUrlAclInfo(prefix));

        api.SetHttpServiceConfigUrlAclInfo(prefix, "D:(A;;GX;;;WD)");
        try
        {
          // A second set on a reserved prefix throws and keeps the first descriptor. To change a
          // descriptor, delete it and then set it again.
          Assert.Throws<Win32Exception>(() => api.SetHttpServiceConfigUrlAclInfo(prefix, "D:(A;;GX;;;BU)"));
          Assert.Equal("D:(A;;GX;;;WD)", api.GetHttpServiceConfigUrlAclInfo(prefix));
        }
        finally
        {
          // Runs in finally so the reservation is released even when an assertion above fails.
          api.DeleteHttpServiceConfigUrlAclInfo(prefix);
        }
      }
    }
  }
}
