using System.IO;
using PdfSharp.Fonts;

namespace StormCMS
{
    /// <summary>
    /// The fonts of PDFsharp (PDFPrint), which finds none of its own outside Windows: every family is
    /// drawn with DejaVu Sans (Debian's fonts-dejavu-core) in its regular, bold and oblique faces.
    /// </summary>
    public class DejaVuFontResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            return new FontResolverInfo("DejaVuSans" + (bold || italic ? "-" : "") + (bold ? "Bold" : "") + (italic ? "Oblique" : ""));
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/" + faceName + ".ttf");
        }
    }
}
