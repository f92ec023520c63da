/*
 * Turns a drop that carries a bitmap into a file-drop data object that points at a .bmp file. When
 * the drop already holds a .bmp file, that file is reused. Otherwise the in-memory bitmap is
 * written to a new temporary file. TryNewInstance picks the case, and the autoDelete flag passed
 * to the base class is true only for the temporary file created here.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using TalmeRo.IO;
using TalmeRo.Common;

namespace TalmeRo.Interop.DataObjects
{
    internal class ZConvertImageToBitmapFileDataObject : ZAutoDeleteFileDropDataObject
    {
        #region Constants
        protected const string BmpExtension = ".bmp";
        protected const string DefaultBitmapCaption = "Picture";
        #endregion

        #region Protected Constructors
        protected ZConvertImageToBitmapFileDataObject(string imageFile, string caption, bool autoDelete)
            : base(imageFile, autoDelete)
        {
            Caption = caption;
        }
        #endregion

        #region Public Static Methods
        /// <summary>
        /// Tries to instantiate a new instance of Bitmap File Data Object.
        /// </summary>
        /// <param name="data">Original data object.</param>
        /// <returns>A new instance of Bitmap File Data Object when data is a bitmap.</returns>
        public static ZDataObject TryNewInstance(ZDataObject data)
        {
            Argument.NotNull(data, nameof(data));

            ZDataObject ret = null;

            // Objects that were already converted are returned unchanged, so calling
            // TryNewInstance on its own result creates no second file.
            if (data is ZConvertImageToBitmapFileDataObject)
            {
                ret = data;
            }
            else if (IsBitmapFile(data))
            {
                // The dropped file is used where it is and keeps the drop's caption; autoDelete is
                // false here, unlike the temporary file below.
                ret = new ZConvertImageToBitmapFileDataObject(data.SingleFileDrop, data.Caption, false);
            }
            else if (data.IsBitmapOnly())
            {
                var image = (Image)data.GetData(DataFormats.Bitmap);
                // A null image yields null, the same result as when none of the three cases
                // applies.
                if (image != null)
                {
                    var tempFile = Temp.GetTempFileNameWithExtension(BmpExtension);
                    try
                    {
                        using (var ms = new MemoryStream())
                        {
                            // The image is encoded as BMP into memory first, so the temporary file
                            // is written with a single call.
                            image.Save(ms, ImageFormat.Bmp);
                            File.WriteAllBytes(tempFile, ms.ToArray());
                        }

                        ret = new ZConvertImageToBitmapFileDataObject(tempFile, DefaultBitmapCaption, true);
                    }
                    catch (Exception ex) when (!ex.IsCriticalException())
                    {
                        File.Delete(tempFile);
                        throw;
                    }
                }
            }

            return ret;
        }
        #endregion

        #region Private Static Methods
        /// <summary>
        /// FileInfo.Extension takes the text from the last dot, so "a.tmp.bmp" gives ".bmp" and
        /// counts, while a name without a dot gives an empty extension and does not.
        /// </summary>
        private static bool IsBitmapFile(ZDataObject data)
        {
            Argument.NotNull(data, nameof(data));

            // The extension comparison ignores case, so ".BMP" counts as a bitmap file too.
            return data.SingleFileDrop != null
                && string.Equals(new FileInfo(data.SingleFileDrop).Extension, BmpExtension, StringComparison.OrdinalIgnoreCase);
        }
        #endregion
    }
}
