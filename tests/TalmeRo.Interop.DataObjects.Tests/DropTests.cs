/*
 * Exercises the data-object wrappers that turn what a drag and drop delivers into files: file
 * drops that delete their files on Dispose, images converted to or loaded from files, virtual
 * files whose contents come as COM IStream or IStorage and are written under the temp path, the
 * temp-file naming helpers, and ZComDispatchWrapper's late-bound calls. VirtualFileSource plays
 * the other program, building the file group descriptor bytes by hand and handing out native COM
 * objects made from delegate vtables. Files are checked on disk before and after Dispose to show
 * which wrapper owns and removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalmeRo.Interop.DataObjects;
using Xunit;
using ComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace TalmeRo.Interop.DataObjects.Tests
{
  // File-drop data objects, temp files and the COM wrapper. WinForms custom formats need an X
  // display under Mono: build.sh starts Xvfb.
  public class DropTests
  {
    /// <summary>
    /// Each call makes a uniquely named folder under the library's temp path so tests never share
    /// files.
    /// </summary>
    private static string NewTempDir()
    {
      var dir = Path.Combine(TalmeRo.IO.Temp.TempPath, "dropt" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }

    [Fact]
    public void AutoDeleteDropDeletesFilesAndEmptiedTempFolderOnlyWithAutoDelete()
    {
      var dir = NewTempDir();
      var kept = Path.Combine(dir, "kept.txt");
      var deleted = Path.Combine(dir, "deleted.txt");
      File.WriteAllText(kept, "k");
      File.WriteAllText(deleted, "d");
      // With the flag false the file survives Dispose.
      new ZAutoDeleteFileDropDataObject(kept, false).Dispose();
      Assert.True(File.Exists(kept));
      // Leaves deleted.txt as the folder's last file, so the folder is empty once it goes, which
      // the Directory.Exists assertion relies on.
      File.Delete(kept);
      new ZAutoDeleteFileDropDataObject(new[] { deleted }, true).Dispose();
      Assert.False(File.Exists(deleted));
      Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void BitmapIsWrittenToBmpFileAndBmpFileDropIsUsedInPlace()
    {
      var source = new DataObject();
      source.SetData(DataFormats.Bitmap, new Bitmap(3, 2));
      // A bitmap in the source data is written out to a new .bmp file, captioned "Picture".
      var converted = ZConvertImageToBitmapFileDataObject.TryNewInstance(ZDataObject.FromData(source, false));
      var bmp = converted.SingleFileDrop;
      Assert.Equal(".bmp", Path.GetExtension(bmp));
      Assert.Equal("Picture", converted.Caption);
      using (var image = Image.FromFile(bmp)) Assert.Equal(3, image.Width);
      // A drop that already is a single .bmp file is used as it is, with no copy, so its Dispose
      // leaves the file; only disposing the converted object, which created the file, deletes it.
      var inPlace = ZConvertImageToBitmapFileDataObject.TryNewInstance(new ZAutoDeleteFileDropDataObject(bmp, false));
      inPlace.Dispose();
      Assert.Equal(bmp, inPlace.SingleFileDrop);
      Assert.True(File.Exists(bmp));
      converted.Dispose();
      Assert.False(File.Exists(bmp));
      // Data holding only text yields null.
      Assert.Null(ZConvertImageToBitmapFileDataObject.TryNewInstance(ZDataObject.FromData(new DataObject(DataFormats.Text, "x"), false)));
    }

    [Fact]
    public void ImageFileDropIsLoadedWithItsCaptionAndAnUnreadableOneIsNot()
    {
      var dir = NewTempDir();
      var gif = Path.Combine(dir, "Holiday.GIF");
      new Bitmap(4, 5).Save(gif, System.Drawing.Imaging.ImageFormat.Gif);
      var data = ZDataObjectWithImageFile.TryNewInstance(new ZAutoDeleteFileDropDataObject(gif, false));
      // The caption is the file name without its extension, case kept; the image is loaded, so
      // GetData(Bitmap) returns it with its 5-pixel height.
      Assert.Equal("Holiday", data.Caption);
      Assert.Equal(5, ((Image)data.GetData(DataFormats.Bitmap)).Height);
      var bad = Path.Combine(dir, "broken.jpg");
      File.WriteAllText(bad, "not an image");
      // A file with an image extension but unreadable content yields null instead of throwing.
      Assert.Null(ZDataObjectWithImageFile.TryNewInstance(new ZAutoDeleteFileDropDataObject(bad, false)));
    }

    // A drag source in another program: descriptor through WinForms, contents through OLE (IStream,
    // or IStorage when Storages is set).
    private sealed class VirtualFileSource : DataObject, ComDataObject
    {
      /// <summary>
      /// One zeroed buffer per descriptor entry, picked by the FORMATETC lindex in GetData.
      /// </summary>
      private readonly List<byte[]> contents = new List<byte[]>();
      private readonly bool statWorks;

      /// <summary>
      /// Writes the descriptor as the item count followed by one fixed-size record per file: 72
      /// bytes of fields left zero, then the name in a 260-character buffer of one or two bytes per
      /// character. With wide true each record is 72 + 520 = 592 bytes; the zeroed buffer supplies
      /// the name's terminator.
      /// </summary>
      public VirtualFileSource(bool wide, bool statWorks, params (string Name, int Size)[] files)
      {
        this.statWorks = statWorks;
        var charSize = wide ? 2 : 1;
        var descriptor = new MemoryStream();
        descriptor.Write(BitConverter.GetBytes(files.Length), 0, 4);
        foreach (var file in files)
        {
          var record = new byte[72 + 260 * charSize];
          var name = (wide ? Encoding.Unicode : Encoding.ASCII).GetBytes(file.Name);
          Array.Copy(name, 0, record, 72, name.Length);
          descriptor.Write(record, 0, record.Length);
          contents.Add(new byte[file.Size]);
        }

        descriptor.Position = 0;
        // The descriptor is published under the ANSI or Unicode format name through WinForms; the
        // contents are reached only through the COM GetData below.
        SetData(wide ? "FileGroupDescriptorW" : "FileGroupDescriptor", descriptor);
      }

      public Func<int, IntPtr> Storages { get; set; }

      // Bytes that Stat counts beyond a stream's end.
      public int StatedExtra { get; set; }

      /// <summary>
      /// Called by the code under test once per file: checks that it asked for the medium this
      /// source offers, then returns a new native stream sized by the file plus StatedExtra, or the
      /// storage Storages builds for that index.
      /// </summary>
      void ComDataObject.GetData(ref FORMATETC format, out STGMEDIUM medium)
      {
        Assert.Equal(Storages == null ? TYMED.TYMED_ISTREAM : TYMED.TYMED_ISTORAGE, format.tymed);
        medium = new STGMEDIUM { tymed = format.tymed, unionmember = Storages == null ? NewStream(contents[format.lindex], statWorks, contents[format.lindex].Length + StatedExtra) : Storages(format.lindex) };
      }

      /// <summary>
      /// Only GetData is expected to be called on this source.
      /// </summary>
      void ComDataObject.GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new NotImplementedException();
      int ComDataObject.QueryGetData(ref FORMATETC format) => throw new NotImplementedException();
      int ComDataObject.GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut) => throw new NotImplementedException();
      void ComDataObject.SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) => throw new NotImplementedException();
      IEnumFORMATETC ComDataObject.EnumFormatEtc(DATADIR direction) => throw new NotImplementedException();
      int ComDataObject.DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection) => throw new NotImplementedException();
      void ComDataObject.DUnadvise(int connection) => throw new NotImplementedException();
      int ComDataObject.EnumDAdvise(out IEnumSTATDATA enumAdvise) => throw new NotImplementedException();

      // An interface as another program's arrives: a COM object (a vtable of delegates, the slots
      // not given returning E_NOTIMPL), which the code may release with Marshal.ReleaseComObject,
      // unlike a managed object.
      private static IntPtr NewComObject(string iid, int slotCount, params (int Slot, Delegate Method)[] methods)
      {
        // QueryInterface answers only for these two IIDs, handing back the same pointer for both,
        // and returns an error HRESULT for any other.
        var iids = new[] { new Guid("00000000-0000-0000-C000-000000000046"), new Guid(iid) };
        // A one-pointer block holding the vtable address, the layout a COM interface pointer has.
        var self = Marshal.AllocHGlobal(IntPtr.Size);
        var slots = new Delegate[slotCount];
        // Every slot starts as the not-implemented stub; slots 0 to 2 are then replaced with
        // QueryInterface, AddRef and Release in the standard COM order.
        for (var i = 0; i < slots.Length; i++) slots[i] = new SelfFn(_ => unchecked((int)0x80004001));
        slots[0] = new QueryInterfaceFn((IntPtr _, ref Guid requested, out IntPtr ppv) =>
        {
          ppv = Array.IndexOf(iids, requested) >= 0 ? self : IntPtr.Zero;
          return ppv == IntPtr.Zero ? unchecked((int)0x80004002) : 0;
        });
        // AddRef and Release both return 1 and free nothing, so the object stays usable however
        // often the code under test releases it.
        slots[1] = slots[2] = new SelfFn(_ => 1);
        // A null method keeps the stub, which is how NewStream makes Stat fail when statWorks is
        // false.
        foreach (var method in methods) slots[method.Slot] = method.Method ?? slots[method.Slot];
        // The delegates must stay reachable while native code holds their function pointers, or
        // the garbage collector could collect them and those calls would crash.
        KeptAlive.Add(slots);
        var vtable = Marshal.AllocHGlobal(IntPtr.Size * slots.Length);
        for (var i = 0; i < slots.Length; i++) Marshal.WriteIntPtr(vtable, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(slots[i]));
        Marshal.WriteIntPtr(self, vtable);
        return self;
      }

      private static IntPtr NewStream(byte[] data, bool statWorks, long statedSize)
      {
        // Captured by the Read delegate, so each read continues where the last one stopped.
        var position = 0;
        var read = new ReadFn((_, pv, cb, pcbRead) =>
        {
          // Copies at most what is left; once the data is used up it reports 0 bytes read with
          // success, the end-of-stream signal a reader must stop on.
          var count = Math.Min(cb, data.Length - position);
          Marshal.Copy(data, position, pv, count);
          position += count;
          Marshal.WriteInt32(pcbRead, count);
          return 0;
        });
        var stat = new StatFn((_, pstatstg, flags) =>
        {
          // Zeroes the whole STATSTG, then fills only cbSize with statedSize, which may exceed the
          // real length by StatedExtra.
          Marshal.Copy(new byte[Marshal.SizeOf(typeof(STATSTG))], 0, pstatstg, Marshal.SizeOf(typeof(STATSTG)));
          Marshal.WriteInt64(pstatstg, (int)Marshal.OffsetOf(typeof(STATSTG), "cbSize"), statedSize);
          return 0;
        });
        // 14 slots in IStream vtable order, with Read at slot 3 and Stat at slot 12.
        return NewComObject("0000000C-0000-0000-C000-000000000046", 14, (3, read), (12, statWorks ? stat : null));
      }

      // An IStorage as a mail program hands one over: CopyTo writes the stream Body and the stream
      // Data in the sub-storage Sub into the destination.
      public static IntPtr NewStorage(byte[] body, byte[] data)
      {
        // 18 slots in IStorage vtable order with only CopyTo at slot 7, which writes into the
        // destination storage through the framework's interface wrapper.
        return NewComObject("0000000B-0000-0000-C000-000000000046", 18, (7, new CopyToFn((_, ciidExclude, rgiidExclude, snbExclude, pstgDest) =>
        {
          var destination = (UnsafeNativeMethods.IStorage)Marshal.GetObjectForIUnknown(pstgDest);
          destination.CreateStream("Body", 0x1012, 0, 0).Write(body, body.Length, IntPtr.Zero);
          destination.CreateStorage("Sub", 0x1012, 0, 0).CreateStream("Data", 0x1012, 0, 0).Write(data, data.Length, IntPtr.Zero);
          return 0;
        })));
      }

      /// <summary>
      /// Holds every vtable's delegates for the life of the test process.
      /// </summary>
      private static readonly List<Delegate[]> KeptAlive = new List<Delegate[]>();
      private delegate int SelfFn(IntPtr self);
      private delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr ppv);
      private delegate int ReadFn(IntPtr self, IntPtr pv, int cb, IntPtr pcbRead);
      private delegate int StatFn(IntPtr self, IntPtr pstatstg, int flags);
      private delegate int CopyToFn(IntPtr self, int ciidExclude, IntPtr rgiidExclude, IntPtr snbExclude, IntPtr pstgDest);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void VirtualFilesAreWrittenToTempFilesAndOnesOverTheLimitNamed(bool wide, bool statWorks)
    {
      var id = Guid.NewGuid().ToString("N");
      const int MB = 1024 * 1024;
      // The first two files share a name to force a suffix; the third is one byte over MB.
      var source = new VirtualFileSource(wide, statWorks, (id + ".txt", 10), (id + ".txt", MB), ("big" + id + ".bin", MB + 1));
      // With the limit argument 1, a file of exactly MB bytes is still written, but the one of MB
      // + 1 bytes is only named in InfoNeedsToBeNotified under the given heading.
      var drop = ZDataObjectWithIStreamFileContents.TryNewInstance(ZDataObject.FromData(source, false), 1, "Too large:");
      var files = (string[])drop.GetData(DataFormats.FileDrop);
      // The second file with the same name gets "[2]" before its extension.
      Assert.Equal(new[] { id + ".txt", id + "[2].txt" }, Array.ConvertAll(files, Path.GetFileName));
      Assert.Equal(new long[] { 10, MB }, Array.ConvertAll(files, f => new FileInfo(f).Length));
      Assert.Equal("Too large:" + Environment.NewLine + "big" + id + ".bin", drop.InfoNeedsToBeNotified);
      // The oversized file is never created under the temp path.
      Assert.False(File.Exists(Path.Combine(TalmeRo.IO.Temp.TempPath, "big" + id + ".bin")));
      drop.Dispose();
      // Dispose removes the temp files written for the drop.
      Assert.False(File.Exists(files[0]));
    }

    [Fact]
    public void StreamEndingBeforeItsStatedSizeIsWrittenAsFarAsItGoes()
    {
      var id = Guid.NewGuid().ToString("N");
      // Stat claims 15 bytes while Read delivers 10, so the copy must end when Read returns
      // nothing rather than wait for the stated size.
      var source = new VirtualFileSource(true, true, (id + ".txt", 10)) { StatedExtra = 5 };
      // Runs on a worker so a copy loop that never ends fails after 10 seconds instead of blocking
      // the test run.
      var drop = Task.Run(() => ZDataObjectWithIStreamFileContents.TryNewInstance(ZDataObject.FromData(source, false), 1, "Too large:"));
      Assert.True(drop.Wait(10000), "the drop hangs");
      var files = (string[])drop.Result.GetData(DataFormats.FileDrop);
      Assert.Equal(10, new FileInfo(files.Single()).Length);
      drop.Result.Dispose();
    }

    // The stream the compound file holds at path, as libgsf's gsf tool reads it.
    private static byte[] GsfCat(string file, string path)
    {
      // Reads all of gsf cat's stdout before waiting for exit; a nonzero exit code fails the test.
      using (var gsf = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gsf", $"cat \"{file}\" {path}") { UseShellExecute = false, RedirectStandardOutput = true }))
      {
        var bytes = new MemoryStream();
        gsf.StandardOutput.BaseStream.CopyTo(bytes);
        gsf.WaitForExit();
        Assert.Equal(0, gsf.ExitCode);
        return bytes.ToArray();
      }
    }

    [Fact]
    public void VirtualFilesDeliveredAsIStorageAreWrittenToCompoundFiles()
    {
      var id = Guid.NewGuid().ToString("N");
      // Each file gets its own body and data, so a mix-up between the two storages shows.
      Func<int, byte[]> body = i => Encoding.ASCII.GetBytes(new string((char)('a' + i), 5000));
      Func<int, byte[]> data = i => Encoding.ASCII.GetBytes("attachment " + i);
      // statWorks plays no part here, since GetData hands out storages and never streams.
      var source = new VirtualFileSource(true, false, (id + ".msg", 0), (id + ".msg", 0)) { Storages = i => VirtualFileSource.NewStorage(body(i), data(i)) };
      var drop = ZDataObjectWithIStorageFileContents.TryNewInstance(ZDataObject.FromData(source, false));
      var files = (string[])drop.GetData(DataFormats.FileDrop);
      Assert.Equal(new[] { id + ".msg", id + "[2].msg" }, Array.ConvertAll(files, Path.GetFileName));
      for (var i = 0; i < files.Length; i++)
      {
        // The first eight bytes read as a little-endian ulong, which is why the constant's byte
        // order is the reverse of the comment's.
        Assert.Equal(0xE11AB1A1E011CFD0, BitConverter.ToUInt64(File.ReadAllBytes(files[i]), 0)); // D0 CF 11 E0 A1 B1 1A E1
        // The file's streams, including the one inside the sub-storage, must read back exactly as
        // CopyTo wrote them.
        Assert.Equal(body(i), GsfCat(files[i], "Body"));
        Assert.Equal(data(i), GsfCat(files[i], "Sub/Data"));
      }

      drop.Dispose();
      // Dispose also deletes the compound files.
      Assert.All(files, f => Assert.False(File.Exists(f)));
    }

    [Fact]
    public void StorageThatCannotBeCreatedIsLeftOutAndTheOtherEntryKept()
    {
      var id = Guid.NewGuid().ToString("N");
      // The first name leads into a folder that the temp path does not have.
      var source = new VirtualFileSource(true, false, ("nosuch" + id + "/mail.msg", 0), (id + ".msg", 0)) { Storages = i => VirtualFileSource.NewStorage(new byte[1], new byte[1]) };
      var drop = ZDataObjectWithIStorageFileContents.TryNewInstance(ZDataObject.FromData(source, false));
      // Only the second entry remains, under its own name with no suffix.
      Assert.Equal(new[] { Path.Combine(TalmeRo.IO.Temp.TempPath, id + ".msg") }, (string[])drop.GetData(DataFormats.FileDrop));
      drop.Dispose();
    }

    [Fact]
    public void TempFileCopiesAndSavesGetNumericSuffixes()
    {
      var name = "t" + Guid.NewGuid().ToString("N") + ".txt";
      var source = Path.Combine(NewTempDir(), name);
      File.WriteAllText(source, "abc");
      // All four calls use the same file name: the copy keeps it unchanged, and each later save
      // gets the next numeric suffix, starting at [0].
      var paths = new[]
      {
        TempFileHelper.CopyToTempFile(source),
        TempFileHelper.SaveAsTempFile(name, "abc"),
        TempFileHelper.SaveAsTempFile(name, Encoding.ASCII.GetBytes("abc")),
        TempFileHelper.SaveAsTempFile(name, new MemoryStream(Encoding.ASCII.GetBytes("abc")))
      };
      // The last seven characters, such as "[0].txt", hold the suffix and extension; the part
      // before them is not compared.
      Assert.Equal(new[] { name, "[0].txt", "[1].txt", "[2].txt" }, new[] { Path.GetFileName(paths[0]), paths[1].Substring(paths[1].Length - 7), paths[2].Substring(paths[2].Length - 7), paths[3].Substring(paths[3].Length - 7) });
      Assert.All(paths, p => Assert.Equal("abc", File.ReadAllText(p)));
      Array.ForEach(paths, File.Delete);
    }

    [Theory]
    [InlineData(10, 10)]
    [InlineData(300, 250)]
    public void SafePathKeepsPathsWithinMaxPathLengthKeepingTheExtension(int nameLength, int keptLength)
    {
      // A 300-character name is cut to 250 characters with ".pdf" kept, giving 5 + 250 + 4 = 259
      // characters in all; a 10-character name is left whole.
      Assert.Equal("/tmp/" + new string('r', keptLength) + ".pdf", TempFileHelper.SafePath("/tmp", new string('r', nameLength) + ".pdf"));
    }

    [Theory]
    [InlineData("a", ".txt", 2, 20, "a[2].txt")]
    [InlineData("abcdef", ".txt", 12, 259, "ab[12].txt")]
    public void NumericSuffixGoesBeforeTheExtensionWithinMaxPathLength(string name, string extension, int number, int pathLength, string expected)
    {
      // With pathLength 20, "a" becomes "a[2].txt"; with 259, "abcdef" is cut to "ab" so that
      // "[12]" and ".txt" still fit, giving "ab[12].txt".
      Assert.Equal(expected, TempFileHelper.GetNameWithNumericSuffix(name, extension, number, pathLength));
    }

    /// <summary>
    /// Published to COM through IDispatchGuidHolder so the wrapper can reach its members by name.
    /// </summary>
    public class Dispatch : IDispatchGuidHolder
    {
      public string Name { get; set; }

      public Dispatch Child() => new Dispatch { Name = Name + ".child" };

      public string Join(Dispatch other, string separator) => Name + separator + other.Name;
    }

    [Fact]
    public void ComDispatchWrapperGetsSetsAndCallsWrappingAndUnwrapping()
    {
      // Round-trips the object through an IUnknown pointer so the wrapper is handed a COM-visible
      // object.
      var com = Marshal.GetObjectForIUnknown(Marshal.GetIUnknownForObject(new Dispatch()));
      var wrapper = new ZComDispatchWrapper(com);
      wrapper.InvokeSetProperty("Name", "doc");
      Assert.Equal("doc", wrapper.InvokeGetProperty("Name"));
      // A returned object comes back wrapped in a new ZComDispatchWrapper.
      var child = Assert.IsType<ZComDispatchWrapper>(wrapper.InvokeMethod("Child"));
      Assert.Equal("doc.child", child.InvokeGetProperty("Name"));
      // A wrapper passed as an argument is unwrapped before the call, so Join receives the child
      // Dispatch itself.
      Assert.Equal("doc+doc.child", wrapper.InvokeMethod("Join", child, "+"));
      // An unknown member name throws MissingMethodException.
      Assert.Throws<MissingMethodException>(() => wrapper.InvokeMethod("Missing"));
    }
  }
}
