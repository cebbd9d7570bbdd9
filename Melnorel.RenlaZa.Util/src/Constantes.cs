/*
 * Builds two 8-byte keys once, in the static constructor, from fixed 64-bit numbers through
 * BitConverter, so their byte order follows the machine's endianness. The data key is used to
 * decrypt ConfigAzure.cfg in AcessoAzureStorage.
 */
using System;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Text;
using System.IO.Compression;
using System.Management;
using System.Net.NetworkInformation;
using System.Security;
using System.ServiceProcess;

namespace Melnorel.RenlaZa
{
    public class Constantes
    {
        private static readonly long chaveDados = 6925714625471;
        private static readonly long chaveRegistro = 325468976513215487;

        public static byte[] ChaveCriptografiaDados { get; private set; }
        public static byte[] ChaveCriptografiaRegistro { get; private set; }

        static Constantes()
        {
            ChaveCriptografiaDados = BitConverter.GetBytes(chaveDados);
            ChaveCriptografiaRegistro = BitConverter.GetBytes(chaveRegistro);
        }
    }
}
