/*
 * Carries the reply to the token request of the Unico loyalty service: the access token and the
 * moment it expires.
 */
using System;

namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ObtencaoTokenResponse
    {
        public string access_token { get; set; }
        public DateTime ExpiresDateTime { get; set; }
    }
}
