using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TalmeRo.Interop.DataObjects
{
    // We are simulating this structure and its deserialization
    // https://source.chromium.org/chromium/chromium/src/+/refs/heads/main:ui/base/clipboard/clipboard_format_type_win.cc;l=172-188

    internal class ZChromeMimeDataObject
    {
        #region Public Static Methods
        /// <summary>
        /// Determines whether data of Chrome custom MIME data format is present in the wrapped data.
        /// </summary>
        /// <param name="dataObject">Data object to explore.</param>
        /// <returns><c>true</c> if the data of CHROME MIME data format is available; otherwise <c>false</c>.</returns>
        public static bool GetDataPresent(IDataObject dataObject)
        {
            return dataObject.GetDataPresent(ZDataObjectMicrosoftOffice365.ZDataObjectWebFormat.ChromiumDataFormat);
        }

        /// <summary>
        /// Obtains the content of the data format wrapped by this data object.
        /// </summary>
        /// <param name="dataObject">Data object to obtain the data from.</param>
        /// <returns>Content of the data object.</returns>
        public static ZChromeMimeDataObject GetData(IDataObject dataObject)
        {
            var encoding = Encoding.Unicode;

            var ret = new ZChromeMimeDataObject();

            // The cast throws if the format comes back as anything other than a MemoryStream. A
            // null result fails when the BinaryReader is created.
            var ms = (MemoryStream)dataObject.GetData(ZDataObjectMicrosoftOffice365.ZDataObjectWebFormat.ChromiumDataFormat);
            using (var reader = new BinaryReader(ms))
            {
                // The header is three little-endian 32-bit integers, read in this order. The
                // string lengths that follow count UTF-16 characters, not bytes.
                ret.DataLength = reader.ReadInt32();
                ret.ItemCount = reader.ReadInt32();
                ret.DataFormatLength = reader.ReadInt32();

                ret.DataFormat = Read(ms, encoding, ret.DataFormatLength, out _);
                // A zero 16-bit value after the format string is skipped. Any other value is
                // rewound so that it is read as part of the content length.
                if (reader.ReadInt16() != default)
                {
                    ms.Position -= 2;
                }

                ret.ContentLength = reader.ReadInt32();
                ret.Content = Read(ms, encoding, ret.ContentLength, out _);

                return ret;
            }
        }
        #endregion

        #region Private Static Methods
        private static string Read(MemoryStream ms, Encoding encoding, int length, out int byteCount)
        {
            // Rejects negative lengths and lengths larger than the bytes left in the stream,
            // before the buffer is allocated.
            if (length < 0 || length > ms.Length - ms.Position)
            {
                throw new InvalidDataException("Declared string length does not match the available data.");
            }

            var buffer = new char[length];

            var currentPosition = ms.Position;
            // leaveOpen is true so that disposing the reader does not close the stream, which the
            // caller goes on reading.
            using (var stringReader = new StreamReader(ms, encoding, true, 1024, true))
            {
                stringReader.Read(buffer, 0, length);
            }

            // StreamReader buffers ahead, so the stream position is reset from the bytes actually
            // decoded. For example, 10 UTF-16 characters advance it by 20 bytes.
            byteCount = encoding.GetByteCount(buffer);

            ms.Position = currentPosition + byteCount;

            return new string(buffer);
        }
        #endregion

        #region Public Properties
        public int DataLength { get; set; }

        public int ItemCount { get; set; }

        public int DataFormatLength { get; set; }

        public string DataFormat { get; set; }

        public int ContentLength { get; set; }

        public string Content { get; set; }
        #endregion
    }
}
