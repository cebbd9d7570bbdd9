/*
 * Body of the payment QR code request to the Ipiranga service. The caller sets no field of it.
 */
namespace Melnorel.RenlaZa.Data.IpirangaJsonClasses
{
    public class ConsultaQRCodeIpirangaRequest
    {
    }
}
