// Stand-in for MessagingToolkit's barcode and QR code encoders (not served by any package registry).
// Only the members that the project calls; the symbols are drawn by ZXing.Net.
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace MessagingToolkit.Barcode
{
    public enum BarcodeFormat
    {
        CODE_128,
        QR_CODE
    }

    public class BarcodeEncoder
    {
        public Bitmap Encode(BarcodeFormat formato, string conteudo, int largura, int altura)
        {
            var writer = new BarcodeWriter
            {
                Format = formato == BarcodeFormat.QR_CODE ? ZXing.BarcodeFormat.QR_CODE : ZXing.BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = largura, Height = altura, Margin = 0, PureBarcode = true }
            };
            return writer.Write(conteudo);
        }
    }
}

namespace MessagingToolkit.QRCode.Codec
{
    using MessagingToolkit.Barcode;

    public class QRCodeEncoder
    {
        public Bitmap Encode(string conteudo)
        {
            return new BarcodeEncoder().Encode(BarcodeFormat.QR_CODE, conteudo, 150, 150);
        }
    }
}
