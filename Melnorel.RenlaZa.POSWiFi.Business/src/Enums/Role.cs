/*
 * Roles whose Description attributes hold lowercase text, with Partner as 0 and User as 1.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.POSWiFi.Business.Enums
{
    public enum Role
    {
        [Description("partner")]
        Partner = 0,

        [Description("user")]
        User = 1,
    }
}
