/*
 * Represents one tag-length-value field and lists the tag numbers the messages use. Outgoing
 * fields are built from ASCII text or raw bytes and laid out by Mensagem.GetDados; Parser reads
 * the first field from a received byte array, taking tag and length as big-endian. The length
 * always follows the value, being set from the array at construction and whenever Valor is
 * replaced.
 */
using System;
using System.Text;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    class Campo
    {
        #region Constantes

        /// <summary>
        /// Field tags; the 0x1001 to 0x100E range is used by the terminal command messages built in
        /// Comandos.
        /// </summary>
        public const int DATAHORA_SITEF = 10;

        public const int VALOR_TRN = 1;
        public const int NUM_PARC = 2;
        public const int TIPO_TRN = 3;
        public const int MOD_TRN = 4;
        public const int TRANS_HAB = 5;
        public const int COD_CLIENTE = 6;

        public const int CUPOM_FISCAL = 7;
        public const int DATA_FISCAL = 8;
        public const int HORA_FISCAL = 9;

        public const int IMP_XX = 16;

        public const int TERMINAL = 17;
        public const int COD_RESP = 18;
        public const int CODTRANS = 19;
        public const int REDE_AUT = 20;
        public const int BANDEIRA = 21;
        public const int TIPO_PARC = 22;

        /// <summary>
        /// NSU da transação da p¢s én£o recarga - 23
        /// </summary>
        public const int NSU_SITEF = 23;
        /// <summary>
        /// NSU da transação da p¢s é recarga - 24
        /// </summary>
        public const int NSU_SITEF_RECARGA = 24;
        /// <summary>
        /// NSU da comunicação da p¢s € host  - 25
        /// </summary>
        public const int NSU_HOST = 25;
        /// <summary>
        /// NSU da comunicação da p¢s € host quando for recarga - 32
        /// </summary>

        public const int NSU_HOST_RECARGA = 32;
        /// <summary>
        /// NSU da comunicação da p¢s € host informado manualmente - 33
        /// </summary>
        public const int NSU_HOST_DIGITADO = 33;

        /// <summary>
        /// Codigo como codigo de autoriza‡¶o - 34
        /// </summary>
        public const int COD_AUTORIZACAO = 34;

        public const int VLTROCO = 35;

        public const int COMPROVANTE_1VIA = 36;
        public const int COMPROVANTE_2VIA = 37;
        public const int RECCEL_OPERADORA = 39;
        public const int RECCEL_DDD_TELEFONE = 40;
        public const int RESULTADOS = 41;

        public const int ID_OPERACAO = 274;
        public const int NID_TRANSACAO = 277;
        public const int STATUS_CONFIRMACAO = 278;
        public const int RESP_CONFIRMACAO = 279;

        public const int COMANDO = 0x1001;
        public const int TIPO_CAMPO = 0x1002;
        public const int MASCARA = 0x1003;
        public const int TAM_MIN = 0x1004;

        public const int TAM_MAX = 0x1005;
        public const int DADOS_CMD = 0x1006;
        public const int TIMEOUT_CMD = 0x1007;
        public const int STATUS_COMANDO = 0x1008;
        public const int OUTPUT = 0x1009;
        public const int BEEP = 0x100A;
        public const int MODO_EDICAO = 0x100B;
        public const int MODO_CANCELA = 0x100C;
        public const int TITULO_PAGINA = 0x100D;

        public const int TITULO_CAMPO = 0x100E;

        #endregion

        int tipo;
        int tamanho;
        byte[] valor;

        /// <summary>
        /// Text goes through Encoding.ASCII, so characters outside ASCII, such as accented letters,
        /// become '?', and a null string throws.
        /// </summary>
        public Campo(int t, string val)
            : this(t, Encoding.ASCII.GetBytes(val))
        {
        }

        public Campo(int t, byte[] val)
        {
            this.tipo = t;
            this.tamanho = val.Length;
            this.valor = val;
        }

        public int Tipo
        {
            get { return tipo; }
            set { tipo = value; }
        }

        public int Tamanho
        {
            get { return tamanho; }
        }

        public byte[] Valor
        {
            get { return valor; }
            // Replacing the value also resets the length, keeping Tamanho consistent for GetDados
            // and GetSizeDados.
            set { valor = value; tamanho = valor.Length; }
        }

        public static Campo Parser(byte[] dados)
        {
            Campo c = null;
            // Only the first field is read; any bytes after its value are ignored.
            byte[] t = new byte[4];
            byte[] tam = new byte[4];
            Buffer.BlockCopy(dados, 0, t, 0, t.Length);
            Buffer.BlockCopy(dados, t.Length, tam, 0, tam.Length);
            // Tag and length arrive most significant byte first; on little-endian machines they
            // are reversed before conversion, so 00 00 00 12 gives tag 18.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(t);
                Array.Reverse(tam);
            }
            int tamanho = BitConverter.ToInt32(tam, 0);
            // The length must fit in what follows the 8 leading bytes: a 10-byte buffer allows at
            // most 2 value bytes, and a negative or larger length throws ArgumentException. A
            // buffer under 8 bytes already fails in the copies above.
            if (tamanho < 0 || tamanho > dados.Length - t.Length - tam.Length)
                throw new ArgumentException("Tamanho de campo inválido.", "dados");
            byte[] dadosAux = new byte[tamanho];
            Buffer.BlockCopy(dados, t.Length + tam.Length, dadosAux, 0, dadosAux.Length);
            c = new Campo(BitConverter.ToInt32(t, 0), dadosAux);
            return c;
        }

        public override string ToString()
        {
            // Shows tag, length and the value as hex pairs, e.g. tag 277 holding "15" prints
            // (277,2,[31-35]).
            return "(" + tipo + "," + tamanho + ",[" + BitConverter.ToString(valor) + "])";
        }
    }
}
