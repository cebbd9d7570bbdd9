/*
 * Carries the reply to the payment QR code request: the QR code content to print and show.
 */
namespace Melnorel.RenlaZa.Data.IpirangaJsonClasses
{
    public class ConsultaQRCodeIpirangaResponse
    {
        public string QrCode { get; set; }
    }
}
