// Plain stand-in of the PDFTron PDF renderer (PDFNet): it opens a document only to check that it is
// a PDF, and renders every page as a blank white US Letter bitmap at the set resolution.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using pdftron.Common;

namespace pdftron
{
    /// <summary>The library's entry class; nothing of it is called (it gives the pdftron namespace its place).</summary>
    public static class PDFNet
    {
    }
}

namespace pdftron.Common
{
    public class PDFNetException : Exception
    {
        public PDFNetException(string message)
            : base(message)
        {
        }
    }
}

namespace pdftron.PDF
{
    public class PDFDoc : IDisposable
    {
        /// <summary>Reads the document; one that does not start with "%PDF-" throws PDFNetException.</summary>
        public PDFDoc(Stream stream)
        {
            var header = new byte[5];
            var read = stream.Read(header, 0, header.Length);
            if (read < header.Length || Encoding.ASCII.GetString(header) != "%PDF-")
            {
                throw new PDFNetException("PDFDoc: the stream is not a PDF document.");
            }
        }

        /// <summary>The stand-in reads no encryption: true, the document is open.</summary>
        public bool InitSecurityHandler()
        {
            return true;
        }

        /// <summary>Page numbers start at 1.</summary>
        public Page GetPage(int page_num)
        {
            return page_num >= 1 ? new Page(page_num) : null;
        }

        public void Dispose()
        {
        }
    }

    public class Page
    {
        internal Page(int number)
        {
            this.Number = number;
        }

        internal int Number { get; }
    }

    public class PDFDraw : IDisposable
    {
        private double dpi = 92;

        public void SetDPI(double dpi)
        {
            this.dpi = dpi;
        }

        /// <summary>A blank white page of 8.5 x 11 inches at the set DPI.</summary>
        public Bitmap GetBitmap(Page page)
        {
            if (page == null)
            {
                throw new PDFNetException("PDFDraw: there is no page to draw.");
            }

            var bitmap = new Bitmap((int)Math.Round(8.5 * this.dpi), (int)Math.Round(11 * this.dpi));
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
            }

            return bitmap;
        }

        public void Dispose()
        {
        }
    }
}
