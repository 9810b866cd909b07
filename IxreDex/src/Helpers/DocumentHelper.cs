/*
 * Turns a document into a WPF image: a rendered first-page or full-image preview downloaded from
 * an M-Files vault when the extension allows it, otherwise a bundled icon chosen by extension.
 * GetPreviewAsync checks the extension, fetches the file from the vault as a base64 data URI, and
 * decodes it with either System.Drawing or PDFNet. Any failure on that path falls back to
 * GetDocumentIcon. Every result passes through ToBitmapImage, which re-encodes to PNG and returns
 * a frozen image. Extension matching is case-sensitive, so "scan.TIF" gets neither a preview nor
 * the image icon.
 */
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using MFilesAPI;
using pdftron;
using pdftron.Common;
using pdftron.PDF;
using Path = System.IO.Path;

namespace IxreDex.Helpers
{
    public static class DocumentHelper
    {
        /// <summary>
        /// Lower-case extensions that GetPreviewAsync tries to render; the set uses the default
        /// ordinal comparer, so upper-case variants are not found. It holds the image extensions of
        /// GetImage plus "pdf".
        /// </summary>
        private static readonly HashSet<string> previewableExtensions = new HashSet<string>
        {
            "bmp",
            "eps",
            "gif",
            "img",
            "jpg",
            "png",
            "ps",
            "tga",
            "tig",
            "tif",
            "tiff",
            "jpeg",
            "pdf"
        };

        /// <summary>
        /// Strips the dot and looks the extension up, e.g. "scan.tif" gives "tif" and true,
        /// "notes.txt" gives false, and a name without an extension gives "" and false.
        /// </summary>
        public static bool CanPreviewDocument(string fileNameWithExtension)
        {
            var extension = GetExtensionWithoutDot(fileNameWithExtension);
            return previewableExtensions.Contains(extension);
        }

        /// <summary>
        /// A null name yields a null extension, which the switch in GetImage sends to the default
        /// branch, so the generic icon comes back.
        /// </summary>
        public static BitmapImage GetDocumentIcon(string fileNameWithExtension)
        {
            var extension = GetExtensionWithoutDot(fileNameWithExtension);
            return ToBitmapImage(GetImage(extension));
        }

        /// <summary>
        /// Returns a preview only if the extension is previewable and the vault download and
        /// decoding succeed; every other path returns the extension icon, so callers always get an
        /// image back.
        /// </summary>
        public static async Task<BitmapImage> GetPreviewAsync(string documentId, string fileNameWithExtension, IVault vault)
        {
            if (fileNameWithExtension is null)
            {
                return GetDocumentIcon(fileNameWithExtension);
            }

            if (CanPreviewDocument(fileNameWithExtension))
            {
                try
                {
                    // Each vault call runs through Task.Run, so the blocking M-Files calls do not
                    // hold the calling thread while awaited.
                    var objId = await Task.Run(() => vault.ObjectOperations.GetObjIDByGUID(documentId));
                    var ovaps = await Task.Run(() => vault.ObjectOperations.GetLatestObjectVersionAndProperties(objId, true, false));
                    // M-Files collections are indexed from 1, so Files[1] is the first file of the
                    // latest version.
                    var dataUri = await Task.Run(() => vault.ObjectFileOperations.DownloadFileAsDataURIEx(ovaps.ObjVer,
                        ovaps.VersionData.Files[1].FileVer));
                    // The part before the comma is the data URI header, e.g.
                    // "data:application/pdf;base64" contains "pdf" and selects the PDF path.
                    var isPdf = dataUri.Split(',')[0].Contains("pdf");

                    // The base64 payload after the comma becomes the stream. For PDFs the bitmap
                    // is null, which a using statement allows. Both are disposed only after the
                    // image has been built from them.
                    using (var memoryStream = new MemoryStream(System.Convert.FromBase64String(dataUri.Split(',')[1])))
                    using (var bitmap = isPdf ? null : new Drawing.Bitmap(memoryStream))
                    {
                        return isPdf ? PdfToBitmapImage(memoryStream, fileNameWithExtension) : ToBitmapImage(bitmap);
                    }
                }
                #pragma warning disable CA1031
                catch (System.Exception)
                {
                    // Any failure in the lookup, download, base64 decoding or image decoding
                    // degrades to the icon instead of surfacing to the caller.
                    return GetDocumentIcon(fileNameWithExtension);
                }
                #pragma warning restore CA1031
            }

            // Non-previewable extensions never contact the vault.
            return GetDocumentIcon(fileNameWithExtension);
        }

        /// <summary>
        /// Path.GetExtension keeps the dot and the case, e.g. "a.tar.gz" gives ".gz" and returns
        /// "gz". A name without an extension returns "" unchanged, and null returns null.
        /// </summary>
        private static string GetExtensionWithoutDot(string fileNameWithExtension)
        {
            var extension = Path.GetExtension(fileNameWithExtension);
            if (!string.IsNullOrWhiteSpace(extension) && extension[0] == '.')
            {
                return extension.Substring(1);
            }

            return extension;
        }

        /// <summary>
        /// Maps an extension to a bundled icon resource. Anything not listed, including "", null
        /// and upper-case forms, gets the default icon. PDFs have their own icon even though they
        /// are also previewable.
        /// </summary>
        private static Drawing.Bitmap GetImage(string extension)
        {
            switch (extension)
            {
                case "bmp":
                case "eps":
                case "gif":
                case "img":
                case "jpg":
                case "png":
                case "ps":
                case "tga":
                case "tig":
                case "tif":
                case "tiff":
                case "jpeg":
                    return Properties.Resources.image;
                case "doc":
                case "docx":
                case "dot":
                case "odt":
                    return Properties.Resources.document;
                case "dwg":
                    return Properties.Resources.cad;
                case "exe":
                    return Properties.Resources.application;
                case "htm":
                case "html":
                    return Properties.Resources.html;
                case "accdb":
                case "mdb":
                    return Properties.Resources.database;
                case "mp3":
                case "mpg":
                case "wav":
                case "wma":
                    return Properties.Resources.audio;
                case "msg":
                    return Properties.Resources.message;
                case "msi":
                    return Properties.Resources.installer;
                case "pdf":
                    return Properties.Resources.pdf;
                case "pot":
                case "ppt":
                case "pptx":
                case "odp":
                    return Properties.Resources.presentation;
                case "pub":
                    return Properties.Resources.publish;
                case "sql":
                    return Properties.Resources.sql;
                case "txt":
                    return Properties.Resources.text;
                case "mp4":
                case "wmv":
                case "avi":
                case "mkv":
                    return Properties.Resources.video;
                case "vsd":
                case "vsdx":
                    return Properties.Resources.diagram;
                case "xls":
                case "xlsx":
                case "xlt":
                case "ods":
                    return Properties.Resources.spreadsheet;
                case "xml":
                    return Properties.Resources.xml;
                case "zip":
                    return Properties.Resources.zip;
                default:
                    return Properties.Resources._default;
            }
        }

        /// <summary>
        /// The bitmap is written as PNG into a memory stream. The stream is rewound so the decoder
        /// reads from the start, not from the end.
        /// </summary>
        private static BitmapImage ToBitmapImage(Drawing.Bitmap bitmap)
        {
            using var memory = new MemoryStream();
            bitmap.Save(memory, ImageFormat.Png);
            memory.Position = 0;
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = memory;
            // OnLoad makes EndInit read the whole stream, so the BitmapImage stays valid after the
            // using disposes the stream at method exit.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            // Freezing makes the image read-only, which lets it be used from a thread other than
            // the one that built it.
            bitmapImage.Freeze();
            return bitmapImage;
        }

        /// <summary>
        /// Renders page 1 of the PDF at 92 DPI. PDFNetException falls back to the icon here, while
        /// any other exception propagates to the catch in GetPreviewAsync, which also returns the
        /// icon.
        /// </summary>
        private static BitmapImage PdfToBitmapImage(MemoryStream stream, string fileNameWithExtension)
        {
            try
            {
                using var pdfDraw = new PDFDraw();
                using var doc = new PDFDoc(stream);

                // Prepares the document's security handler before any page is read.
                doc.InitSecurityHandler();
                pdfDraw.SetDPI(92);

                // PDFNet numbers pages from 1, so this is the first page.
                var firstPage = doc.GetPage(1);
                return ToBitmapImage(pdfDraw.GetBitmap(firstPage));
            }
            #pragma warning disable CA1031 // Basically ignore errors with pdftron here.
            catch (PDFNetException)
            {
                return GetDocumentIcon(fileNameWithExtension);
            }
            #pragma warning restore CA1031
        }
    }
}
