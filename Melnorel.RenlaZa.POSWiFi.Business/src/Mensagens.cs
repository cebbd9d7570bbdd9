/*
 * Builds outgoing protocol messages: each static factory in Comandos creates a Mensagem of one
 * type and appends Campo fields in a fixed order, always starting with the transaction id.
 * Mensagem keeps the fields in insertion order and serialises them in GetBytes as a start byte, a
 * 4-byte length, a 10-byte header and the field bodies. The factories only build objects and share
 * no state except the visor width used to pad titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    /// <summary>
    /// Tipos de Mensagem do protocolo Standard
    /// GERAL
    ///     INICIAOP:       Inicia operação com um terminal POS.
    ///     COMANDO:        Solicita execução de função no terminal POS.
    ///     RESPOSTACOMANDO:Resposta ao comando 400.
    /// TRN (TEF) - ações:
    ///     TRANSACAO:      Inicia uma transação SiTef.
    ///     RESPTRANSACAO:  Resposta a uma transação.
    ///     CONFIRMACAO:    Confirma uma transação TEF.
    ///     RESPCONFIRMACAO:Resposta a uma confirmação.
    /// </summary>
    internal class Comandos
    {
        #region Constantes

        /// <summary>
        /// Type codes written into header bytes 2 to 5 by Mensagem.GetHeader; the screen, input and
        /// print factories use COMANDO, TEF uses TRANSACAO and ConfirmaTransacao uses CONFIRMACAO.
        /// </summary>
        public const int INICIAOP = 256;
        public const int RESPOSTACOMANDO = 384;
        public const int COMANDO = 400;
        public const int TRANSACAO = 528;
        public const int RESPTRANSACAO = 512;
        public const int CONFIRMACAO = 560;
        public const int RESPCONFIRMACAO = 544;

        #endregion

        /// <summary>
        /// Used by formatarTitulo as the count of leading spaces and shared by every factory.
        /// </summary>
        static int numeroColunasVisor = 24;

        #region métodos privados

        /// <summary>
        /// Prepends numeroColunasVisor spaces, so with 24 a title "VALOR" becomes 29 characters
        /// with the text starting at position 25; a null title yields only the spaces.
        /// </summary>
        private static string formatarTitulo(string titulo)
        {
            titulo = new string(' ', numeroColunasVisor) + titulo;
            return titulo;
        }

        #endregion

        #region Métodos

        /// <summary>
        /// Exibe display, e espera que o usuario pressione uma tecla.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="idTrn"></param>
        /// <param name="beep"></param>
        /// <param name="timeOutSegundos">Timeout maximo para espera do pressionamento de alguma tecla</param>
        /// <returns></returns>
        public static Mensagem ExibeMsgAguardaTecla(string msg, int idTrn, bool beep, int timeOutSegundos)
        {
            msg = formatarTitulo(msg);

            Mensagem m = new Mensagem(Comandos.COMANDO);

            // idTrn + "" writes the id as decimal text, e.g. 42 becomes the two ASCII bytes "42".
            m.AdicionaDado(new Campo(Campo.NID_TRANSACAO, idTrn + ""));
            m.AdicionaDado(new Campo(Campo.COMANDO, "02"));
            m.AdicionaDado(new Campo(Campo.DADOS_CMD, msg));
            m.AdicionaDado(new Campo(Campo.TIMEOUT_CMD, timeOutSegundos + ""));
            m.AdicionaDado(new Campo(Campo.BEEP, (beep) ? "1" : "0"));

            return m;
        }

        /// <summary>
        ///  Apenas mostra uma mensagem na tela do PINPAD
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="idTrn"></param>
        /// <param name="beep"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static Mensagem ExibeMsg(string msg, int idTrn, Int16 timeout, bool beep)
        {
            msg = formatarTitulo(msg);

            Mensagem m = new Mensagem(Comandos.COMANDO);

            m.AdicionaDado(new Campo(Campo.NID_TRANSACAO, idTrn + ""));
            m.AdicionaDado(new Campo(Campo.COMANDO, "01"));
            m.AdicionaDado(new Campo(Campo.DADOS_CMD, msg));
            m.AdicionaDado(new Campo(Campo.TIMEOUT_CMD, timeout + ""));
            m.AdicionaDado(new Campo(Campo.BEEP, (beep) ? "1" : "0"));

            return m;
        }


        public static Mensagem ColetaCampo(string titulo, int idTrn, string formato, int numMinimoDigitos, int numMaximoDigitos,
                                           bool alfaNumerico, bool mascararCaracteres, string valorInicial, int timeOutSegundos)
        {
            string tipoCampo = string.Empty;
            string mascara = string.Empty;

            titulo = formatarTitulo(titulo);

            // The field type comes from two flags: alphanumeric gives "01", or "02" when masked;
            // numeric gives "05", or "06" when masked.
            if (alfaNumerico)
            {
                tipoCampo = "01"; // €° 1 campo alfanumerico a Direita
                if (mascararCaracteres)
                    tipoCampo = "02";
            }
            else
            {
                tipoCampo = "05"; // €° 5 campo numérico a direita
                if (mascararCaracteres)
                    tipoCampo = "06";
            }
            // Only the unmasked types look at formato, and only when it contains a comma; masked
            // fields always go out with an empty mask.
            if (tipoCampo == "01" || tipoCampo == "05") // € 1 € 5 campo numérico a direita ou alfanumerico à direita
            {
                if (!Util.IsNullOrTrimEmpty(formato) && formato.Contains(','))
                {
                    // For alphanumeric input the whole format string becomes the mask, e.g.
                    // "AAA,999" is sent unchanged.
                    if (tipoCampo == "01")
                        // €° 1 campo alfanumerico a Direita
                        mascara = formato;
                    else
                    {
                        // A numeric format ending in ",@@", such as "999,@@", switches to type
                        // "04" and leaves the mask empty.
                        if (formato.EndsWith(",@@"))
                            // €° 4 campo monetario a direita
                            tipoCampo = "04";
                        else
                        {
                            // €° 7 campo numérico a direita com separador e/ou pontuação
                            tipoCampo = "07";
                            // Otherwise type "07" is used and the mask is the length of the text
                            // after the first comma: "9999,99" gives mask "2", and in "9,99,9" the
                            // last part is ignored.
                            string[] split = formato.Split(',');
                            mascara = (split.Length >= 2 ? split[1].Length : 0).ToString();
                        }
                    }
                }
            }


            Mensagem m = new Mensagem(Comandos.COMANDO);
            m.AdicionaDado(new Campo(Campo.NID_TRANSACAO, idTrn + ""));
            m.AdicionaDado(new Campo(Campo.COMANDO, "06"));
            m.AdicionaDado(new Campo(Campo.TIPO_CAMPO, tipoCampo));
            m.AdicionaDado(new Campo(Campo.MASCARA, mascara));
            // The "00" format pads sizes to at least two digits: 4 becomes "04", while 120 stays
            // "120".
            m.AdicionaDado(new Campo(Campo.TAM_MIN, numMinimoDigitos.ToString("00")));
            m.AdicionaDado(new Campo(Campo.TAM_MAX, numMaximoDigitos.ToString("00")));
            m.AdicionaDado(new Campo(Campo.TIMEOUT_CMD, timeOutSegundos + ""));
            m.AdicionaDado(new Campo(Campo.MODO_EDICAO, "pos"));
            m.AdicionaDado(new Campo(Campo.MODO_CANCELA, "abort"));
            m.AdicionaDado(new Campo(Campo.TITULO_CAMPO, titulo));

            return m;
        }


        public static Mensagem ColetaMenu(string titulo, string[] itens, int idTrn, int timeOutSegundos)
        {
            // Items follow the title with a ';' after each, so "PAGTO" with "DEBITO" and "CREDITO"
            // gives "PAGTO;DEBITO;CREDITO;", and an empty array gives "PAGTO;". The menu title is
            // not padded, and a ';' inside any text becomes a separator.
            string dados = titulo + ";";
            for (int i = 0; i < itens.Length; i++)
            {
                dados += itens[i] + ";";
            }

            Mensagem m = new Mensagem(Comandos.COMANDO);
            m.AdicionaDado(new Campo(Campo.NID_TRANSACAO, idTrn + ""));
            m.AdicionaDado(new Campo(Campo.COMANDO, "04"));
            m.AdicionaDado(new Campo(Campo.DADOS_CMD, dados));
            m.AdicionaDado(new Campo(Campo.MODO_CANCELA, "abort"));
            m.AdicionaDado(new Campo(Campo.TIMEOUT_CMD, timeOutSegundos + ""));

            return m;
        }


        public static Mensagem ColetaSimNao(string titulo, int idTrn, bool beep, int timeOutSegundos)
        {
            titulo = formatarTitulo(titulo);

            Mensagem m = new Mensagem(Comandos.COMANDO);

            m.AdicionaDado(new Campo(Campo.NID_TRANSACAO, idTrn + ""));
            m.AdicionaDado(new Campo(Campo.COMANDO, "05"));
            m.AdicionaDado(new Campo(Campo.DADOS_CMD, titulo));
            m.AdicionaDado(new Campo(Campo.TIMEOUT_CMD, timeOutSegundos + ""));
            m.AdicionaDado(new Campo(Campo.BEEP, (beep) ? "1" : "0"));

            return m;
        }

        public static Mensagem ImprimeCupom(string cupom, int idTrn)
        {
            Mensagem m = new Mensagem(Comandos.COMANDO);

            m.AdicionaDado(new Campo(Campo.NID_TRANSACAO, idTrn + ""));
            m.AdicionaDado(new Campo(Campo.COMANDO, "08"));
            m.AdicionaDado(new Campo(Campo.DADOS_CMD, cupom));

            return m;
        }

        public static Mensagem Fim(int idTrn)
        {
            // Command "09" with an empty DADOS_CMD; the empty value still adds a field of 8 bytes
            // with length 0.
            Mensagem m = new Mensagem(Comandos.COMANDO);

            m.AdicionaDado(new Campo(Campo.NID_TRANSACAO, idTrn + ""));
            m.AdicionaDado(new Campo(Campo.COMANDO, "09"));
            m.AdicionaDado(new Campo(Campo.DADOS_CMD, ""));

            return m;
        }

        public static Mensagem ErroTratamento(int idTrn)
        {
            // Same command "09" as Fim, but with a fixed error text and the beep always on.
            Mensagem m = new Mensagem(Comandos.COMANDO);

            m.AdicionaDado(new Campo(Campo.NID_TRANSACAO, idTrn + ""));
            m.AdicionaDado(new Campo(Campo.COMANDO, "09"));
            m.AdicionaDado(new Campo(Campo.DADOS_CMD, "Erro de tratamento da transacao!!"));
            m.AdicionaDado(new Campo(Campo.BEEP, "1"));

            return m;
        }

        public static Mensagem ImprimeCFe(string cupom, int idTrn)
        {
            Mensagem m = new Mensagem(Comandos.COMANDO);

            m.AdicionaDado(new Campo(Campo.NID_TRANSACAO, idTrn + ""));
            m.AdicionaDado(new Campo(Campo.COMANDO, "10"));
            m.AdicionaDado(new Campo(Campo.DADOS_CMD, cupom));

            return m;
        }

        public static Mensagem TEF(int idTrn, string trnsHab, string valor, string cupomFiscal, string dataFiscal, string horaFiscal)
        {
            // Uses the TRANSACAO type instead of COMANDO, so its header type bytes differ from the
            // screen and print factories.
            Mensagem m = new Mensagem(Comandos.TRANSACAO);

            m.AdicionaDado(new Campo(Campo.NID_TRANSACAO, idTrn + ""));
            m.AdicionaDado(new Campo(Campo.RESULTADOS, @"[136][156][157]"));

            if (!Util.IsNullOrTrimEmpty(trnsHab))
                m.AdicionaDado(new Campo(Campo.TRANS_HAB, trnsHab));
            else //Caso não haja configuração, enviar tudo exceto também 17 (tautocom parcela = 17)
                m.AdicionaDado(new Campo(Campo.TRANS_HAB, "16;26;27;28"));

            m.AdicionaDado(new Campo(Campo.VALOR_TRN, valor));
            // Longer values are not cut: "1234567" stays seven digits, and a null cupomFiscal
            // throws NullReferenceException.
            m.AdicionaDado(new Campo(Campo.CUPOM_FISCAL, cupomFiscal.PadLeft(6, '0'))); //"2".PadLeft(n, '0') gera "000002"
            m.AdicionaDado(new Campo(Campo.DATA_FISCAL, dataFiscal));
            m.AdicionaDado(new Campo(Campo.HORA_FISCAL, horaFiscal));

            return m;
        }

        public static Mensagem ConfirmaTransacao(int idTrn, bool confirmar, string cupomFiscal, string dataFiscal, string horaFiscal)
        {
            Mensagem m = new Mensagem(CONFIRMACAO);

            m.AdicionaDado(new Campo(Campo.NID_TRANSACAO, idTrn + ""));
            m.AdicionaDado(new Campo(Campo.STATUS_CONFIRMACAO, ((confirmar) ? "1" : "0")));
            // Padded exactly as in TEF, so the same cupomFiscal produces identical field bytes in
            // both messages.
            m.AdicionaDado(new Campo(Campo.CUPOM_FISCAL, cupomFiscal.PadLeft(6, '0')));
            m.AdicionaDado(new Campo(Campo.DATA_FISCAL, dataFiscal));
            m.AdicionaDado(new Campo(Campo.HORA_FISCAL, horaFiscal));

            return m;
        }
        #endregion
    }

    /// <summary>
    /// Nothing is cached: fields added after GetBytes change the next result.
    /// </summary>
    internal class Mensagem
    {
        private int tipo;
        private byte SOH = 0x01;
        private int tamMensagem = 0;

        private short versao = 1;

        private List<Campo> dados = null;

        public Mensagem(int tipo)
        {
            SOH = 0x01;
            this.tipo = tipo;
            dados = new List<Campo>();
        }

        public int Tipo
        {
            get { return (tipo); }
        }

        public void AdicionaDado(Campo dado)
        {
            dados.Add(dado);
        }

        /// <summary>
        /// When there are fields the internal list itself is returned, so caller changes alter the
        /// message; with none, a new empty list is returned instead.
        /// </summary>
        public List<Campo> GetCampos()
        {
            if (Util.IsNullOrEmpty(dados))
                return new List<Campo>();

            return dados;
        }

        public byte[] GetBytes()
        {
            // Frame layout: one SOH byte, a 4-byte length, the 10-byte header, then the field
            // bytes.
            byte[] msg_apl = new byte[5];
            byte[] header = GetHeader();
            byte[] bdados = GetDados();
            // The length counts header and fields but not the 5 prefix bytes; one field holding
            // "7" gives 10 + 8 + 1 = 19, making a 24-byte frame.
            tamMensagem = header.Length + bdados.Length;
            msg_apl[0] = SOH;
            Byte[] aux = BitConverter.GetBytes(tamMensagem);
            // BitConverter gives the machine's byte order; reversing makes the length go out most
            // significant byte first on little-endian hardware, so 19 becomes 00 00 00 13.
            Array.Reverse(aux);
            Buffer.BlockCopy(aux, 0, msg_apl, 1, 4);
            byte[] msg = new byte[msg_apl.Length + header.Length + bdados.Length];
            Buffer.BlockCopy(msg_apl, 0, msg, 0, msg_apl.Length);
            Buffer.BlockCopy(header, 0, msg, msg_apl.Length, header.Length);
            Buffer.BlockCopy(bdados, 0, msg, msg_apl.Length + header.Length, bdados.Length);
            return msg;
        }

        private byte[] GetHeader()
        {
            byte[] header = new byte[10];

            Byte[] versaoAux = BitConverter.GetBytes(versao);
            Array.Reverse(versaoAux);
            Byte[] tipoAux = BitConverter.GetBytes(tipo);
            // Version and type are reversed like the length, so version 1 becomes 00 01 and
            // COMANDO (400) becomes 00 00 01 90.
            Array.Reverse(tipoAux);

            Buffer.BlockCopy(versaoAux, 0, header, 0, 2);
            Buffer.BlockCopy(tipoAux, 0, header, 2, 4);
            header[6] = 0x00;
            header[7] = 0x20;
            header[8] = 0x20;
            header[9] = 0x20;
            return header;
        }

        public byte[] GetDados()
        {
            byte[] data = new byte[GetSizeDados()];
            int localStep = 0;
            foreach (Campo e in dados)
            {
                // Each field is laid out as a 4-byte tag, a 4-byte length and the value, with tag
                // and length copied as BitConverter.GetBytes returns them.
                Buffer.BlockCopy(BitConverter.GetBytes(e.Tipo), 0, data, localStep, 4); localStep += 4;
                Buffer.BlockCopy(BitConverter.GetBytes(e.Tamanho), 0, data, localStep, 4); localStep += 4;
                Buffer.BlockCopy(e.Valor, 0, data, localStep, e.Tamanho); localStep += e.Tamanho;
            }
            return data;
        }

        private int GetSizeDados()
        {
            int dadoSize = 0;
            foreach (Campo c in dados)
            {
                // Each field costs 8 bytes for tag and length plus its value, so fields of 2 and 0
                // bytes total 18.
                dadoSize += 0x8;
                dadoSize += c.Tamanho;
            }

            return dadoSize;
        }
    }
}
