/*
 * Holds one received message as its numeric type, its raw field bytes and the terminal it came
 * from, all set once by the constructor.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public class MensagemRecebidaSitef
    {
        public int Tipo { get; set; }

        public byte[] Campos { get; set; }

        public string Terminal { get; set; }

        public MensagemRecebidaSitef(int tipo, byte[] campos, string terminal)
        {
            this.Tipo = tipo;
            this.Campos = campos;
            this.Terminal = terminal;
        }
    }
}
