/*
 * Holds one laid-out piece of the receipt PDF: its rectangle in points and its content, which is
 * either a list of text lines drawn with Fonte or an image.
 */
using Ionic.Zip;
using MessagingToolkit.Barcode;
using MessagingToolkit.QRCode.Codec;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using SevenZip;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;

namespace Melnorel.RenlaZa
{
    class BlocoConteudoPDF
    {
        public XRect Retangulo { get; set; }
        public XFont Fonte { get; set; }
        public object Conteudo { get; set; }
        public bool CodigoBarras { get; set; }
    }
}
