/*
 * Connects the IECF fiscal-printer contract to the native calls wrapped by API_ELGIN. Each public
 * method turns its arguments into the fixed-width strings or codes the native call expects. Reads
 * pass fixed-size, space-filled buffers by ref, and the method then parses what comes back. Most
 * command results go through AnalisarRetornoECF into the shared ControleECF.UltimoRetornoECF,
 * which callers check afterwards, because most methods neither throw nor return a failure flag.
 * Two list fields cache the non-fiscal totalizers and the management-report types, and the
 * Programar methods reuse and extend them. Inicializar prepares the environment by copying the
 * native libraries and aligning Elgin.ini with the configured folder and port.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using API_BEMATECH = Melnorel.RenlaZa.ECF.API.BEMATECH;
using API_ELGIN = Melnorel.RenlaZa.ECF.API.ELGIN;

namespace Melnorel.RenlaZa.ECF
{
    public class Elgin : IECF
    {
        /// <summary>
        /// Cache of the non-fiscal totalizers. It stays null until ObterTotalizadoresNaoFiscais
        /// reads them successfully, and ProgramarTotalizadorNaoFiscal only appends to it once it
        /// exists. A failed read leaves it null, so the next call asks the printer again.
        /// </summary>
        private List<TotalizadorNaoFiscal> totalizadoresNaoFiscais;
        /// <summary>
        /// Cache of the management-report types. ObterTiposRelatoriosGerenciais fills it, and
        /// ProgramarTipoRelatorioGerencial appends to it, creating it first when it is still null.
        /// </summary>
        private List<TipoRelatorioGerencial> tiposRelatoriosGerenciais;

        public bool NecessitaCadastroFormasPagamento
        {
            get { return false; }
        }

        /// <summary>
        /// Upper bound that ProgramarTotalizadorNaoFiscal checks before naming a new totalizer.
        /// LerTotalizadoresNaoFiscais places Sangria and Suprimento at 29 and 30, inside this
        /// range.
        /// </summary>
        public int LimiteQuantidadeTotalizadoresNaoFiscais
        {
            get { return 30; }
        }

        /// <summary>
        /// Upper bound that ProgramarTipoRelatorioGerencial checks. It is also the range
        /// AbrirRelatorioGerencial accepts before falling back to index 1.
        /// </summary>
        public int LimiteQuantidadeTiposRelatoriosGerenciais
        {
            get { return 30; }
        }

        /// <summary>
        /// The dados argument is not read. The status is stored exactly as returned, without going
        /// through AnalisarRetornoECF like the other commands.
        /// </summary>
        public void VerificarEstadoImpressora(VerificacaoEstadoImpressora dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.VerificarEstadoImpressora();
        }

        /// <summary>
        /// Returns the open document type, Nenhum when nothing is open, or null when the
        /// extended-status read fails. The fiscal coupon is checked first. If that status call
        /// fails or shows no coupon, the method goes on to the non-fiscal flags.
        /// </summary>
        public TipoDocumentoECF? VerificarDocumentoAberto()
        {
            //Verifica se tem cupom fiscal aberto
            int total = 0;
            int statusCupom = 0;
            int informeVenda = 0;
            int operacaoProhibida = 0;
            if (API_ELGIN.Elgin_VerificaEstadoImpressoraMFD(ref total, ref statusCupom, ref informeVenda, ref operacaoProhibida) == 1)
            {
                if (statusCupom >= 2)
                {
                    // Strips bits 128 down to 4 from statusCupom, one per pass, leaving only the
                    // two lowest bits (0 to 3). A remainder of 2 or 3 means bit 2 was set. For
                    // example, 6 (4 + 2) loses 4, leaves 2 and reports CupomFiscal, while 5 (4 +
                    // 1) leaves 1 and falls through to the non-fiscal check.
                    int bit = 128;
                    do
                    {
                        if (statusCupom >= bit)
                        {
                            statusCupom = statusCupom - bit;
                        }
                        bit = bit / 2;
                    } while (bit > 2);
                    if (statusCupom >= 2)
                    {
                        return TipoDocumentoECF.CupomFiscal;
                    }
                }
            }

            //Verifica se tem documento não fiscal aberto
            int doctoAberto = 0;
            // A failed extended-status read returns null, so callers can tell an unknown state
            // apart from Nenhum.
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_StatusEstendidoMFD(ref doctoAberto));
            if (ControleECF.UltimoRetornoECF.SucessoComando == false)
            {
                return null;
            }

            //Se não encontrar documento não fiscal aberto, retorna NENHUM
            if (doctoAberto <= 0)
            {
                return TipoDocumentoECF.Nenhum;
            }

            //Verifica se tem documento não fiscal aberto
            TipoDocumentoECF? tipoDocumento = TipoDocumentoECF.Nenhum;
            // Each check removes the highest remaining bit, so the order from 128 down to 1
            // matters. Only bits 4, 2 and 1 set a type, and a lower bit overrides a higher one. So
            // 5 (4 + 1) gives ComprovanteOperacaoNaoFiscal, 6 (4 + 2) gives
            // ComprovanteCreditoDebito, and 8 or 16 alone leave Nenhum.
            if (doctoAberto >= 128)
            {
                //CCD - Comprovante de crédito ou débito aberto
                doctoAberto = doctoAberto - 128;
            }
            if (doctoAberto >= 64)
            {
                //Item vendido na Aliquota Tipo U ou C
                doctoAberto = doctoAberto - 64;
            }
            if (doctoAberto >= 32)
            {
                //Item vendido na Aliquota Tipo S ou M
                doctoAberto = doctoAberto - 32;
            }
            if (doctoAberto >= 16)
            {
                //RG - Relatório gerencial emitido parcialmente no ECF
                doctoAberto = doctoAberto - 16;
            }
            if (doctoAberto >= 8)
            {
                //RG ou CCD estão abertos
                doctoAberto = doctoAberto - 8;
            }
            if (doctoAberto >= 4)
            {
                //RG - Relatório gerencial aberto
                doctoAberto = doctoAberto - 4;
                tipoDocumento = TipoDocumentoECF.RelatorioGerencial;
            }
            if (doctoAberto >= 2)
            {
                //CCD - Comprovante de crédito ou débito aberto
                doctoAberto = doctoAberto - 2;
                tipoDocumento = TipoDocumentoECF.ComprovanteCreditoDebito;
            }
            if (doctoAberto >= 1)
            {
                //CNF - Documento não fiscal aberto
                doctoAberto = doctoAberto - 1;
                tipoDocumento = TipoDocumentoECF.ComprovanteOperacaoNaoFiscal;
            }
            return tipoDocumento;
        }

        /// <summary>
        /// Always returns null, because this class does not read the last Z reduction's data.
        /// </summary>
        public ReducaoZ LerDadosUltimaReducaoZ()
        {
            return null;
        }

        /// <summary>
        /// Returns null when the read fails. Otherwise the comma-separated names are numbered from
        /// 1 in order. Empty names and any named sangria or suprimento, in any letter case, are
        /// skipped, and those two are then always appended at 29 and 30. For example,
        /// "Conta,,SANGRIA,Taxa" gives Conta 1, Taxa 2, Sangria 29 and Suprimento 30.
        /// </summary>
        public List<TotalizadorNFReducaoZ> LerTotalizadoresNaoFiscais()
        {
            // The native call writes its reply by ref into this 599-character, space-filled
            // buffer.
            string s = new string(' ', 599);

            //Comando
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_VerificaTotalizadoresNaoFiscaisMFD(ref s));

            if (ControleECF.UltimoRetornoECF.SucessoComando == false)
            {
                return null;
            }

            // Null characters from the native buffer become spaces, so Trim also removes the
            // unused tail.
            s = s.Replace('\0', ' ').Trim();
            List<TotalizadorNFReducaoZ> lst = new List<TotalizadorNFReducaoZ>();
            TotalizadorNFReducaoZ item;

            int i = 0;
            foreach (string descricao in s.Split(','))
            {
                string desctot = descricao.Trim();

                if (desctot.Length == 0 || desctot.ToLower() == "sangria" || desctot.ToLower() == "suprimento")
                {
                    continue;
                }
                i++;
                item = new TotalizadorNFReducaoZ();
                item.IndiceECF = i;
                item.Descricao = desctot;
                lst.Add(item);
            }
            item = new TotalizadorNFReducaoZ();
            item.IndiceECF = 29;
            item.Descricao = "Sangria";
            lst.Add(item);

            item = new TotalizadorNFReducaoZ();
            item.IndiceECF = 30;
            item.Descricao = "Suprimento";
            lst.Add(item);

            return lst;
        }

        /// <summary>
        /// Exceptions from the native call are rethrown as ECFException&lt;CancelamentoCupom&gt;.
        /// The command's return code is reported only through UltimoRetornoECF.
        /// </summary>
        public void CancelarCupom(CancelamentoCupom dados)
        {
            try
            {
                //Comando
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_CancelaCupom());
            }
            catch (Exception ex)
            {
                throw new ECFException<CancelamentoCupom>(ex.Message, ex);
            }
        }

        /// <summary>
        /// When Data is DateTime.MinValue, both date and time are sent as empty strings. Otherwise
        /// the date goes as the eight digits of ddMMyyyy and the time as the six digits of HHmmss.
        /// </summary>
        public void EmitirReducaoZ(EmissaoReducaoZ dados)
        {
            string datarz = String.Empty;
            string horarz = String.Empty;
            if (dados.Data != DateTime.MinValue)
            {
                datarz = dados.Data.ToString("ddMMyyyy");
                horarz = dados.Data.ToString("HHmmss");
            }

            //Comando
            ControleECF.UltimoRetornoECF =
                API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_ReducaoZ(datarz, horarz));
        }

        public void FecharComprovanteCreditoDebito(FechamentoComprovanteCreditoDebito dados)
        {
            //Comando
            ControleECF.UltimoRetornoECF =
                API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_FechaComprovanteNaoFiscalVinculado());
        }

        public void FecharRelatorioGerencial(FechamentoRelatorioGerencial dados)
        {
            //Comando
            ControleECF.UltimoRetornoECF =
                API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_FechaRelatorioGerencial());
        }

        /// <summary>
        /// Always returns an empty list. LerTotalizadoresParciaisTributados takes its rates from
        /// ControleECF.Aliquotas instead.
        /// </summary>
        public List<AliquotaECF> ObterAliquotas()
        {
            try
            {
                return new List<AliquotaECF>();
            }
            catch (Exception ex)
            {
                throw new ECFException<LeituraAliquotas>(ex.Message, ex);
            }
        }

        /// <summary>
        /// The two six-character buffers are joined, and the result must match ddMMyyHHmmss
        /// exactly. A malformed reply makes ParseExact throw, and the error is rethrown as
        /// ECFException&lt;TerminoFechamento&gt;. Two-digit years follow the current culture's
        /// calendar.
        /// </summary>
        public DateTime ObterDataHora()
        {
            try
            {
                //Formalatando variáveis no tamanho adequado para leitura
                string date = new string(' ', 6);
                string time = new string(' ', 6);

                //Comando
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_DataHoraImpressora(ref time, ref date));

                return DateTime.ParseExact(time + date, "ddMMyyHHmmss", null);
            }
            catch (Exception ex)
            {
                throw new ECFException<TerminoFechamento>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Overload for callers that don't need the restart flag, which this class always sets to
        /// false.
        /// </summary>
        public ResultadoMetodo Inicializar()
        {
            bool requerReinicializacaoSistema;
            return Inicializar(out requerReinicializacaoSistema);
        }

        /// <summary>
        /// Copies the native libraries first and edits Elgin.ini only if that step succeeded, so
        /// the first failure is the one returned.
        /// </summary>
        public ResultadoMetodo Inicializar(out bool requerReinicializacaoSistema)
        {
            requerReinicializacaoSistema = false;
            var resultado = copiarArquivosNecessarios();
            if (resultado.Sucesso)
            {
                resultado = editarConfiguracoes();
            }
            return resultado;
        }

        /// <summary>
        /// Compares the Path= and Porta= entries of Elgin.ini in the application folder with the
        /// fiscal-file folder and the port profile, and rewrites only the lines that differ. It
        /// fails only when the file is missing. The final copy to Environment.SystemDirectory is
        /// attempted every time.
        /// </summary>
        private ResultadoMetodo editarConfiguracoes()
        {
            string dirsistema = AppDomain.CurrentDomain.BaseDirectory;
            if (!File.Exists(dirsistema + "\\Elgin.ini"))
            {
                return new ResultadoMetodo(false, "O arquivo Elgin.ini não foi encontrado");
            }

            bool substitui_Path = false;
            bool substitui_impressora = false;
            bool substitui_limhasdet_ignoradas = false;
            bool substitui_porta = false;

            string texto = Util.PastaArquivosFiscais;

            var strarquivo = File.ReadAllText(dirsistema + "\\Elgin.ini");
            // The Path value runs from just after "Path=" (5 characters) to the next carriage
            // return. It is compared case-insensitively after trimming. A missing key also marks
            // the path for rewriting.
            var i = strarquivo.IndexOf("Path=");
            if (i < 0)
                substitui_Path = true;
            else
            {
                var le = strarquivo.IndexOf("\r", i);
                if (!strarquivo.Substring(i + 5, le - (i + 5)).Trim().ToLower().Equals(texto.ToLower()))
                    substitui_Path = true;
            }

            // The port is checked against the profile. Type 0 (serial) needs "COM" followed by the
            // configured port value, e.g. "COM3" when the profile holds 3, and type 1 (USB) needs
            // "USB". Any other profile value leaves the port as it is.
            i = strarquivo.IndexOf("Porta=");
            if (i < 0)
                substitui_porta = true;
            else
            {
                var le = strarquivo.IndexOf("\r", i);
                string __porta = (strarquivo.Substring(i + 6, le - (i + 6))).Trim();

                if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoPortaSerialUSB)) == 0) //Serial
                {
                    if (__porta.StartsWith("COM") == false)
                    {
                        substitui_porta = true;
                    }
                    else if ((__porta.Substring(3).Equals(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PortaCOMECFElgin))) == false)
                    {
                        substitui_porta = true;
                    }
                }
                else if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoPortaSerialUSB)) == 1) //USB
                {
                    if ((__porta.Equals("USB")) == false)
                    {
                        substitui_porta = true;
                    }
                }
            }

            // The rewrite copies Elgin.ini to Elgin.bkp, reads from that backup, writes Elgin.new,
            // then copies Elgin.new over Elgin.ini and deletes it. Elgin.ini is therefore replaced
            // only after the new text is complete, and the previous contents remain in Elgin.bkp.
            if (substitui_Path || substitui_impressora || substitui_limhasdet_ignoradas || substitui_porta)
            {
                File.Copy(dirsistema + "\\Elgin.ini", dirsistema + "\\Elgin.bkp", true);

                //Leitura do arquivo           
                System.IO.StreamReader arqelgin_Ini;
                System.IO.StreamWriter arqelgin_Ini_new;
                arqelgin_Ini = new System.IO.StreamReader(dirsistema + "\\Elgin.bkp");
                arqelgin_Ini_new = new System.IO.StreamWriter(dirsistema + "\\Elgin.new", false);

                string txt = arqelgin_Ini.ReadLine();
                while (txt != null)
                {
                    // Lines are matched by their starting key and replaced whole. Every other line
                    // is copied unchanged.
                    if (substitui_Path && txt.StartsWith("Path="))
                    {
                        arqelgin_Ini_new.WriteLine("Path=" + texto);
                    }
                    else if (substitui_impressora && txt.StartsWith("Impressora="))
                    {
                        arqelgin_Ini_new.WriteLine("Impressora=1");
                    }
                    else if (substitui_porta && txt.StartsWith("Porta="))
                    {
                        if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoPortaSerialUSB)) == 1) //USB
                        {
                            arqelgin_Ini_new.WriteLine("Porta=USB");
                        }
                        else //Serial
                        {
                            arqelgin_Ini_new.WriteLine("Porta=COM" + LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PortaCOMECFElgin));
                        }
                    }
                    else
                    {
                        arqelgin_Ini_new.WriteLine(txt);
                    }
                    txt = arqelgin_Ini.ReadLine();
                }

                // The writer is flushed and both streams closed before the copy, so all text is in
                // Elgin.new when it replaces Elgin.ini.
                arqelgin_Ini.Close();
                arqelgin_Ini_new.Flush();
                arqelgin_Ini_new.Close();

                File.Copy(dirsistema + "\\Elgin.new", dirsistema + "\\Elgin.ini", true);
                File.Delete(dirsistema + "\\Elgin.new");
            }

            try
            {
                // Any error from copying into the system directory is swallowed, and Inicializar
                // still reports success.
                File.Copy(dirsistema + "\\Elgin.ini", Environment.SystemDirectory + "\\Elgin.ini", true);
            }
            catch
            {
                // ignored
            }

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Each required library must exist in ..\Config (resolved against the current directory)
        /// or in the application folder, or the method fails. If the Config copy exists, it
        /// overwrites the application copy after the target's attributes are reset, which clears
        /// read-only. Copy errors are ignored, including the one raised when a library exists only
        /// in the application folder.
        /// </summary>
        private ResultadoMetodo copiarArquivosNecessarios()
        {
            string dirlocal = @"..\Config";
            string dirsistema = AppDomain.CurrentDomain.BaseDirectory;

            List<string> arquivos = new List<string>();
            arquivos.Add("Elgin.dll");
            arquivos.Add("Leitura.dll");

            foreach (var arquivo in arquivos)
            {
                if (!File.Exists(dirlocal + "\\" + arquivo) && !File.Exists(dirsistema + "\\" + arquivo))
                {
                    return new ResultadoMetodo(false, "O arquivo '" + arquivo.ToUpper() + "', necessário para o funcionamento correto do ECF, não foi encontrado");
                }

                try
                {
                    string destino = dirsistema + "\\" + arquivo;
                    if (File.Exists(destino))
                    {
                        File.SetAttributes(destino, FileAttributes.Archive | FileAttributes.Normal);
                    }
                    File.Copy(dirlocal + "\\" + arquivo, destino, true);
                }
                catch
                {
                }
            }

            return new ResultadoMetodo(true);
        }

        public void DefinirMensagemAplicativo(DefinicaoMensagemAplicativo dados)
        {
            string msg = dados.MensagemAplicativo1;
            // Pads the first message so that "Aplicativo:", the message and the padding fill 48
            // columns, the print width. For example, a 20-character message gets 48 − 11 − 20 = 17
            // spaces. A message longer than 37 characters gets no padding.
            msg = msg + (new String(' ', Math.Max(0, 48 - "Aplicativo:".Length - msg.Length)));
            // The second message follows the padding directly, with no separator.
            msg = msg + dados.MensagemAplicativo2;

            //Comando
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_ProgramaIdAplicativoMFD(msg));
        }

        /// <summary>
        /// Null client fields are replaced with empty strings on the caller's own object before the
        /// SubstringEx calls with 29, 30 and 80. Any exception is rethrown as
        /// ECFException&lt;CancelamentoRecebimentoNaoFiscal&gt;.
        /// </summary>
        public void CancelarRecebimentoNaoFiscal(CancelamentoRecebimentoNaoFiscal dados)
        {
            try
            {
                if (dados.CpfCliente == null)
                    dados.CpfCliente = "";

                if (dados.NomeCliente == null)
                    dados.NomeCliente = "";

                if (dados.EnderecoCliente == null)
                    dados.EnderecoCliente = "";

                //Comando
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_CancelaRecebimentoNaoFiscalMFD(dados.CpfCliente.SubstringEx(29), dados.NomeCliente.SubstringEx(30), dados.EnderecoCliente.SubstringEx(80)));
            }
            catch (Exception ex)
            {
                throw new ECFException<CancelamentoRecebimentoNaoFiscal>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls Elgin_LeMemoriasBinario with the Memoria.tdm path and the serial number, then
        /// converts that file into ArquivoMF.TXT in the fiscal folder as type "MF". The first
        /// call's return code is not analysed, so UltimoRetornoECF reflects only the conversion,
        /// read through API_BEMATECH.AnalisarRetornoECF. Only the first character of TipoDownload
        /// is sent, so an empty value throws.
        /// </summary>
        public void GerarEspelhoMFD(String CaminhoArquivo, object DadoInicial, object DadoFinal, String TipoDownload, String Usuario, String ChavePublica, String ChavePrivada)
        { 
            string dadoInicial, dadoFinal, tdm;
            prepararParametrosGerarMFDeMF(DadoInicial, DadoFinal, TipoDownload, out dadoInicial, out dadoFinal, out tdm);

            string ArquivoMFD = System.IO.Path.Combine(Util.PastaArquivosFiscais, "ArquivoMF.TXT");
           
            API_ELGIN.Elgin_LeMemoriasBinario(tdm, this.ObterNumeroSerie(), true);

            //Comando
            ControleECF.UltimoRetornoECF = API_BEMATECH.AnalisarRetornoECF
                (API_ELGIN.Elgin_GeraArquivoATO17Binario(tdm, ArquivoMFD, dadoInicial, dadoFinal, TipoDownload[0], Usuario, "MF"));
        }

        /// <summary>
        /// Same sequence as GerarEspelhoMFD, but it writes ArquivoMFD.TXT with file type "MFD".
        /// </summary>
        public void GerarArquivoMFD(
            String NomeArquivo, object
            DadoInicial, object 
            DadoFinal, String TipoDownload, 
            String Usuario, 
            String ChavePublica, 
            String ChavePrivada, 
            bool UnicoArquivo)
        {
            string dadoInicial, dadoFinal, tdm;
            prepararParametrosGerarMFDeMF(DadoInicial, DadoFinal, TipoDownload, out dadoInicial, out dadoFinal, out tdm);

            string ArquivoMFD = System.IO.Path.Combine(Util.PastaArquivosFiscais, "ArquivoMFD.TXT");

            API_ELGIN.Elgin_LeMemoriasBinario(tdm, this.ObterNumeroSerie(), true);

            //Comando
            ControleECF.UltimoRetornoECF = API_BEMATECH.AnalisarRetornoECF
                (API_ELGIN.Elgin_GeraArquivoATO17Binario(tdm, ArquivoMFD,dadoInicial, dadoFinal, TipoDownload[0], Usuario, "MFD"));
        }

        /// <summary>
        /// With TipoDownload "C", both limits pass through ToString, so COO limits 1 and 250 stay
        /// "1" and "250". Any other type formats them as yyyyMMdd dates, and an argument that is
        /// not a DateTime becomes default(DateTime), giving "00010101". A null limit with type "C"
        /// throws.
        /// </summary>
        private static void prepararParametrosGerarMFDeMF(object DadoInicial, object DadoFinal, string TipoDownload, out string dadoInicialStr, out string dadoFinalStr, out string tdm)
        {
            dadoInicialStr = TipoDownload == "C" ? DadoInicial.ToString() : (DadoInicial as DateTime?).GetValueOrDefault().ToString("yyyyMMdd");
            dadoFinalStr = TipoDownload == "C" ? DadoFinal.ToString() : (DadoFinal as DateTime?).GetValueOrDefault().ToString("yyyyMMdd");
            tdm = System.IO.Path.Combine(Util.PastaArquivosFiscais, "Memoria.tdm");
        }

        /// <summary>
        /// With no usable index (null, or 0 or less), it looks the name up among the cached
        /// totalizers and returns its index if found. Otherwise it takes one past the highest index
        /// seen, skipping 29 and 30; totals at 1, 2 and 5 give 6. An explicit index is used as
        /// given. Returns 0 when the list can't be read. Above the limit it still returns the
        /// index, with an error in UltimoRetornoECF, so callers must check SucessoComando.
        /// </summary>
        public int ProgramarTotalizadorNaoFiscal(int? indice, string nome)
        {
            int idTot = 0;
            if (indice == null || indice <= 0)
            {
                List<TotalizadorNaoFiscal> totais = ObterTotalizadoresNaoFiscais();
                if (ControleECF.UltimoRetornoECF.SucessoComando == false)
                {
                    return idTot;
                }

                int idTotCadastrado = 0;
                foreach (TotalizadorNaoFiscal tot in totais)
                {
                    if ((tot.Indice == 29) || (tot.Indice == 30))
                    {
                        continue; //Sangria e Suprimento são totalizadores não fiscais pré-validados na impressora
                    }

                    // Names match case-insensitively after both sides are trimmed.
                    if (tot.Descricao.ToLower().Trim() == nome.ToLower().Trim())
                    {
                        idTotCadastrado = tot.Indice;
                        break;
                    }

                    if (tot.Indice > idTot)
                    {
                        idTot = tot.Indice; //Armazena o último índice cadastrado
                    }
                }

                if (idTotCadastrado > 0)
                {
                    return idTotCadastrado; //Retorna o índice caso já esteja cadastrado na impressora
                }
                idTot++; //Acrescenta 1 a partir do último  índice para cadastrar novo totalizador
            }
            else
            {
                idTot = (int)indice;
            }

            // The error is written into the fields of the last return object, and no command goes
            // to the printer.
            if (idTot > LimiteQuantidadeTotalizadoresNaoFiscais)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = false;
                ControleECF.UltimoRetornoECF.Mensagem = "O número máximo de totalizadores não fiscais foi atingido no ECF";
                ControleECF.UltimoRetornoECF.TipoMensagem = TiposMensagemRetornoECF.Erro;
            }
            else
            {
                // The description goes through SubstringEx with 19, and the cache stores that same
                // form.
                string desc = nome.SubstringEx(19);

                //Comando
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_NomeiaTotalizadorNaoSujeitoIcms(idTot, desc));

                if (ControleECF.UltimoRetornoECF.SucessoComando)
                {
                    // A cache already read is updated in place, so later lookups see the new total
                    // without reading the printer again.
                    if (totalizadoresNaoFiscais != null)
                        totalizadoresNaoFiscais.Add(new TotalizadorNaoFiscal() { Indice = idTot, Descricao = desc });
                }
            }

            return idTot;
        }

        /// <summary>
        /// When cached, it returns the list and marks the last return as successful, so callers
        /// that check SucessoComando go on. Otherwise it reads a 1019-character comma-separated
        /// reply. Every field takes an index, even when blank, so positions match the printer's;
        /// fields "Conta", blank, "Taxa" give Conta 1 and Taxa 3. Each field must have at least 19
        /// characters for Substring(0, 19). On failure it returns a new empty list and leaves the
        /// cache null.
        /// </summary>
        public List<TotalizadorNaoFiscal> ObterTotalizadoresNaoFiscais()
        {
            if (totalizadoresNaoFiscais != null)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                return totalizadoresNaoFiscais;
            }

            //Parâmetros
            //Formalatando variáveis no tamanho adequado para leitura
            string s = new string(' ', 1019);

            //Comando
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_VerificaRecebimentoNaoFiscalMFD(ref s));

            if (ControleECF.UltimoRetornoECF.SucessoComando == false)
            {
                return new List<TotalizadorNaoFiscal>();
            }

            totalizadoresNaoFiscais = new List<TotalizadorNaoFiscal>(); //Cria uma nova lista
            TotalizadorNaoFiscal item;

            int indice = 0;
            foreach (string tot in s.Split(','))
            {
                indice++;
                string desc = tot.Substring(0, 19).Trim();
                if (Util.IsNullOrTrimEmpty(desc))
                {
                    continue;
                }

                item = new TotalizadorNaoFiscal();
                item.Indice = indice;
                item.Descricao = desc;
                totalizadoresNaoFiscais.Add(item);
            }

            return totalizadoresNaoFiscais;
        }

        /// <summary>
        /// Same scheme as ProgramarTotalizadorNaoFiscal, but an index of 1 or less counts as
        /// absent. Index 1 is therefore reached only automatically, when no type is registered, and
        /// types at 1 and 2 give 3. There is no 29/30 exclusion, and names go through SubstringEx
        /// with 17.
        /// </summary>
        public int ProgramarTipoRelatorioGerencial(int? indice, string nome)
        {
            int idRGeren = 0;
            if (indice == null || indice <= 1)
            {
                List<TipoRelatorioGerencial> categorias = ObterTiposRelatoriosGerenciais(false);
                if (ControleECF.UltimoRetornoECF.SucessoComando == false)
                {
                    return idRGeren;
                }

                int idCatCadastrada = 0;
                foreach (TipoRelatorioGerencial cat in categorias)
                {
                    if (cat.Descricao.ToLower().Trim() == nome.ToLower().Trim())
                    {
                        idCatCadastrada = cat.Indice;
                        break;
                    }

                    if (cat.Indice > idRGeren)
                    {
                        idRGeren = cat.Indice; //Armazena o último índice cadastrado
                    }
                }

                if (idCatCadastrada > 0)
                {
                    return idCatCadastrada; //Retorna o índice caso já esteja cadastrado na impressora
                }
                idRGeren++; //Acrescenta 1 a partir do último  índice para cadastrar novo totalizador
            }
            else
            {
                idRGeren = (int)indice;
            }

            if (idRGeren > LimiteQuantidadeTiposRelatoriosGerenciais)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = false;
                ControleECF.UltimoRetornoECF.Mensagem = "O número máximo de tipos de Relatórios Gerenciais foi atingido no ECF";
                ControleECF.UltimoRetornoECF.TipoMensagem = TiposMensagemRetornoECF.Erro;
            }
            else
            {
                string desc = nome.SubstringEx(17);

                //Comando
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_NomeiaRelatorioGerencialMFD(idRGeren.ToString(), desc));

                if (ControleECF.UltimoRetornoECF.SucessoComando)
                {
                    // Unlike the totalizer cache, a missing list is created here before the new
                    // entry is appended.
                    if (tiposRelatoriosGerenciais == null)
                    {
                        tiposRelatoriosGerenciais = new List<TipoRelatorioGerencial>();
                    }
                    tiposRelatoriosGerenciais.Add(new TipoRelatorioGerencial() { Indice = idRGeren, Descricao = desc });
                }
            }

            return idRGeren;
        }

        /// <summary>
        /// Passing true for atualizarCER forces a new read even when a cache exists. Each field of
        /// the 659-character reply holds a 4-character count followed by a 17-character
        /// description, so it needs at least 21 characters. Fields for which Util.IsNullOrEmpty is
        /// true are skipped without taking an index. Fields with a blank description still use one,
        /// so a blank second field makes the third field index 3.
        /// </summary>
        public List<TipoRelatorioGerencial> ObterTiposRelatoriosGerenciais(bool atualizarCER)
        {
            if (tiposRelatoriosGerenciais != null && !atualizarCER)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                return tiposRelatoriosGerenciais;
            }

            //Parâmetros
            //Formalatando variáveis no tamanho adequado para leitura
            string s = new string(' ', 659);

            //Comando
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_VerificaRelatorioGerencialMFD(ref s));

            if (ControleECF.UltimoRetornoECF.SucessoComando == false)
            {
                return new List<TipoRelatorioGerencial>();
            }

            tiposRelatoriosGerenciais = new List<TipoRelatorioGerencial>(); //Cria uma nova lista
            TipoRelatorioGerencial item;

            int indice = 0;
            foreach (string rel in s.Split(','))
            {
                if (Util.IsNullOrEmpty(rel))
                {
                    continue;
                }

                indice++;
                string desc = rel.Substring(4, 17).Trim();
                if (Util.IsNullOrTrimEmpty(desc))
                {
                    continue;
                }

                item = new TipoRelatorioGerencial();
                item.QuantidadeRelatoriosEmitidos = Util.ToInt32(rel.Substring(0, 4));
                item.Indice = indice;
                item.Descricao = desc;
                tiposRelatoriosGerenciais.Add(item);
            }

            return tiposRelatoriosGerenciais;
        }

        /// <summary>
        /// Reads the movement date and the printer clock, and throws if either command fails. A
        /// readable movement date is compared with the clock. Otherwise the last reduction's date
        /// decides, and OperacoesRealizadas means a reduction already ran on the printer's current
        /// day. Every other case reports MovimentoAberto. For example, yesterday's movement read at
        /// 01:30 sets MovimentoAbertoDiaAnterior but still reports MovimentoAberto.
        /// </summary>
        public DetalhesSituacaoReducaoZ VerificarSituacaoReducaoZ()
        {
            DetalhesSituacaoReducaoZ detalhes = new DetalhesSituacaoReducaoZ();
            detalhes.MovimentoAbertoDiaAnterior = false;

            //Obtendo a data do movimento
            string dataMovStr = new string(' ', 6); //Formalatando string no tamanho adequado para leitura            
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_DataMovimento(ref dataMovStr));
            string excMsg = "Erro na verificação da situação da Redução Z";
            if (ControleECF.UltimoRetornoECF.SucessoComando == false)
            {
                throw new Exception(excMsg);
            }

            //Obtendo a data/hora atual da impressora
            string dataAtual = new string(' ', 6); //Formalatando string no tamanho adequado para leitura
            string horaAtual = new string(' ', 6); //Formalatando string no tamanho adequado para leitura

            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_DataHoraImpressora(ref dataAtual, ref horaAtual));
            if (ControleECF.UltimoRetornoECF.SucessoComando == false)
            {
                throw new Exception(excMsg);
            }

            DateTime dataMovimento = DateTime.MinValue;
            // An unreadable movement date is not an error. It leaves MinValue, which sends the
            // check to the last-reduction branch. Two-digit years follow the current culture's
            // calendar.
            if (!DateTime.TryParseExact(dataMovStr, "ddMMyy", null, DateTimeStyles.NoCurrentDateDefault, out dataMovimento))
            {
                dataMovimento = DateTime.MinValue;
            }

            DateTime dataHoraImpressora = DateTime.MinValue;
            // The printer clock must parse, because every branch compares against it.
            if (!DateTime.TryParseExact(dataAtual + horaAtual, "ddMMyyHHmmss", null, DateTimeStyles.NoCurrentDateDefault, out dataHoraImpressora))
            {
                throw new Exception("Não foi possível ler a data/hora do ECF. Retorno: " + dataAtual + horaAtual);
            }

            detalhes.DataHoraRelogioECF = dataHoraImpressora;

            if (dataMovimento != DateTime.MinValue)
            {
                detalhes.DiaMovimentoAberto = dataMovimento;
                // A day count above 0 means the movement began on an earlier day. For example, a
                // movement on the 10th read on the 12th gives 2 and reports the reduction as
                // overdue. A movement from the previous day is also reported as overdue from
                // 2:00 onwards.
                int diasValidar = (dataHoraImpressora.Date).Subtract(dataMovimento.Date).Days;

                if (diasValidar > 0)
                {
                    detalhes.MovimentoAbertoDiaAnterior = true;
                }

                if ((diasValidar > 1) || ((diasValidar == 1) && (dataHoraImpressora.Hour >= 2))) //verificar após 2:00 do dia subsequente
                {
                    detalhes.Situacao = SituacoesReducaoZ.ReducaoAtrasadaOuAberta;
                    return detalhes;
                }
            }
            else
            {
                /*
                  Caso a impressora analisada seja 'A" significa que a impressora não conta com a leitura de data do último movimento.
                  Nesse caso, o aplicativo deverá comparar a data da última Redução Z que aparece na leitura X com a data da impressora.
                  Caso sejam iguais, uma Redução Z já foi efetuada no dia.
                  Caso contrário, significa que há itens vendidos no dia e que a Redução Z ainda não foi realizada.
                */

                string dados = new string(' ', 1279);
                ControleECF.UltimoRetornoECF = API_BEMATECH.AnalisarRetornoECF(API_ELGIN.Elgin_DadosUltimaReducaoMFD(ref dados));
                if (ControleECF.UltimoRetornoECF.SucessoComando == false)
                {
                    throw new Exception(excMsg);
                }
                // The date of the last reduction is read from the last 6 characters of the
                // 1279-character buffer, starting at offset 1273.
                string dtStr1 = dados.Substring(1273, 6);
                DateTime data1 = DateTime.MinValue;
                if (!DateTime.TryParseExact(dtStr1, "ddMMyy", null, DateTimeStyles.NoCurrentDateDefault, out data1))
                {
                    data1 = DateTime.MinValue;
                }

                // A readable last-reduction date on another day falls through to MovimentoAberto.
                // Only an unreadable one leads to the separate reduction date/time read.
                if (data1 != DateTime.MinValue)
                {
                    //VERIFICA SE A REDUÇÃO JÁ FOI FEITA
                    if (data1.Date == dataHoraImpressora.Date)
                    {
                        detalhes.Situacao = SituacoesReducaoZ.OperacoesRealizadas;
                        return detalhes;
                    }
                }
                else
                {
                    string dataRz = new string(' ', 6);
                    string horaRz = new string(' ', 6);
                    ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_DataHoraReducao(ref dataRz, ref horaRz));
                    if (ControleECF.UltimoRetornoECF.SucessoComando == false)
                    {
                        throw new Exception(excMsg);
                    }

                    //Convertendo datas numa DATA válida
                    DateTime dataHoraRzDT = DateTime.MinValue;
                    // Here an unreadable date and time throws, unlike the earlier parses that fall
                    // back to MinValue.
                    if (!DateTime.TryParseExact((dataRz + horaRz), "ddMMyyHHmmss", null, DateTimeStyles.NoCurrentDateDefault, out dataHoraRzDT))
                    {
                        dataHoraRzDT = DateTime.MinValue;
                    }

                    //VERIFICA SE A REDUÇÃO JÁ FOI FEITA
                    if (dataHoraRzDT != DateTime.MinValue)
                    {
                        if (dataHoraRzDT.Date == dataHoraImpressora.Date)
                        {
                            detalhes.Situacao = SituacoesReducaoZ.OperacoesRealizadas;
                            return detalhes;
                        }
                    }
                    else
                    {
                        throw new Exception(excMsg);
                    }
                }
            }

            detalhes.Situacao = SituacoesReducaoZ.MovimentoAberto;
            return detalhes;
        }

        /// <summary>
        /// The text is taken from the buffer whatever the command result, so callers should check
        /// UltimoRetornoECF. The file-generation methods pass this serial number to
        /// Elgin_LeMemoriasBinario.
        /// </summary>
        public string ObterNumeroSerie()
        {
            try
            {
                string numSerie = new string(' ', 20);

                //Comando
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_NumeroSerie(ref numSerie));

                return numSerie.Replace('\0', ' ').Trim();
            }
            catch (Exception ex)
            {
                throw new ECFException<LeituraNumeroSerie>(ex.Message, ex);
            }
        }

        /// <summary>
        /// The 4-character buffer is converted with Util.ToInt32 and cast to short. The value is
        /// returned whatever the command result.
        /// </summary>
        public short ObterNumeroCaixa()
        {
            try
            {
                string dado = new string(' ', 4);

                //Comando
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_NumeroCaixa(ref dado));

                return (short)Util.ToInt32(dado);
            }
            catch (Exception ex)
            {
                throw new ECFException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the 20-character buffer with null characters turned into spaces and trimmed.
        /// </summary>
        public string ObterModeloImpressora()
        {
            try
            {
                string dado = new string(' ', 20);

                //Comando
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_ModeloImpressora(ref dado));

                return string.Format(dado).Replace('\0', ' ').Trim();
            }
            catch (Exception ex)
            {
                throw new ECFException(ex.Message, ex);
            }
        }

        public string ObterNomeFabricanteImpressoraTabelaNacionalECF()
        {
            return "Elgin";
        }

        public short ObterIdFabricanteImpressoraTabelaNacionalECF()
        {
            return 14;
        }

        public short ObterNumeroLoja()
        {
            try
            {
                string dado = new string(' ', 6);

                //Comando
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_NumeroLoja(ref dado));

                return Util.ToInt16(dado);
            }
            catch (Exception ex)
            {
                throw new ECFException(ex.Message, ex);
            }
        }

        /// <summary>
        /// The COO, CCF, CRG, CCD, CONF, CRZ and CRO reads share one pattern. A space-filled buffer
        /// of the field's width (6 or 4 characters) goes by ref to the native call, and Util
        /// converts it. The number is returned whatever UltimoRetornoECF reports.
        /// </summary>
        public int ObterCOO()
        {
            //Parâmetros
            string dado = new string(' ', 6);

            //Comando
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_NumeroCupom(ref dado));

            return Util.ToInt32(dado);
        }

        public int ObterCCF()
        {
            //Parâmetros
            string dado = new string(' ', 6);

            //Comando
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_ContadorCupomFiscalMFD(ref dado));

            return Util.ToInt32(dado);
        }

        public int ObterCRG()
        {
            //Parâmetros
            string dado = new string(' ', 6);

            //Comando
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_ContadorRelatoriosGerenciaisMFD(ref dado));

            return Util.ToInt32(dado);
        }

        public int ObterContadorCCD()
        {
            //Parâmetros
            string dado = new string(' ', 4);

            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_ContadorComprovantesCreditoMFD(ref dado));

            return Util.ToInt32(dado);
        }

        public int ObterCONF()
        {
            //Parâmetros
            string dado = new string(' ', 6);

            //Comando
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_NumeroOperacoesNaoFiscais(ref dado));

            return Util.ToInt32(dado);
        }

        public short ObterCRZ()
        {
            //Parâmetros
            string dado = new string(' ', 4);

            //Comando
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_NumeroReducoes(ref dado));

            return Util.ToInt16(dado);
        }

        public short ObterCRO()
        {
            //Parâmetros
            string dado = new string(' ', 4);

            //Comando
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_NumeroIntervencoes(ref dado));

            return Util.ToInt16(dado);
        }

        public string ObterVersaoFirmware()
        {
            try
            {
                string dados = new string(' ', 8);

                //Comando
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_VersaoFirmware(ref dados));

                return dados.Trim();
            }
            catch (Exception ex)
            {
                throw new ECFException(ex.Message, ex);
            }
        }

        public string ObterVersaoDLL()
        {
            return "1.0.0.24";
        }

        /// <summary>
        /// Unlike the other counter reads, this one passes -1 as a second argument to Util.ToInt16.
        /// </summary>
        public short ObterNumeroReducoesRestantes()
        {
            //Parâmetros
            string dados = new string(' ', 4);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_ReducoesRestantesMFD(ref dados));

            return Util.ToInt16(dados, -1);
        }

        /// <summary>
        /// This class reads neither recording date and returns MinValue for both.
        /// </summary>
        public DateTime ObterDataHoraGravacaoUsuario()
        {
            return DateTime.MinValue;
        }

        public DateTime ObterDataHoraGravacaoFirmware()
        {
            return DateTime.MinValue;
        }

        public string ObterIndicadorMFAdicional()
        {
            return " ";
        }

        public short ObterNumeroUsuario()
        {
            //Parâmetros
            string dados = new string(' ', 4);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_NumeroSubstituicoesProprietario(ref dados));

            return Util.ToInt16(dados);
        }

        /// <summary>
        /// Returns a two-element list: the day's first COO, then its last, each read from a
        /// 6-character buffer.
        /// </summary>
        public List<int> ObterCOOsInicialFinalDia()
        {
            try
            {
                string bufcooi = new string(' ', 6);
                string bufcoof = new string(' ', 6);

                //Comando
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_InicioFimCOOsMFD(ref bufcooi, ref bufcoof));

                return new List<int> { Util.ToInt32(bufcooi), Util.ToInt32(bufcoof) };
            }
            catch (Exception ex)
            {
                throw new ECFException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Nothing is released here, and the result is always success.
        /// </summary>
        public ResultadoMetodo Finalizar()
        {
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Matches the 48-column width used to pad the application message in
        /// DefinirMensagemAplicativo.
        /// </summary>
        public int ObterNumeroColunasImpressao()
        {
            return 48;
        }

        #region Cupom fiscal

        /// <summary>
        /// Null client fields are sent as empty strings through SubstringEx with 29, 30 and 79.
        /// Exceptions are rethrown as ECFException&lt;AberturaCupom&gt;.
        /// </summary>
        public void AbrirCupom(AberturaCupom dados)
        {
            try
            {
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_AbreCupomMFD((dados.CPFCliente ?? "").SubstringEx(29), (dados.NomeCliente ?? "").SubstringEx(30), (dados.EnderecoCliente ?? "").SubstringEx(79)));
            }
            catch (Exception ex)
            {
                throw new ECFException<AberturaCupom>(ex.Message, ex);
            }
        }

        /// <summary>
        /// The rate code depends on tax type and treatment. Exempt, non-incident and substitution
        /// items use fixed two-letter codes, with an S-prefixed form for ISS. Otherwise a positive
        /// IndiceAliquotaECF is sent as two digits (3 gives "03"). Failing that, the percentage
        /// times 100 is sent as four digits (7.5 gives "0750", 18 gives "1800").
        /// </summary>
        public void VenderItem(VendaItem dados)
        {
            try
            {
                bool icms = dados.TipoImposto != TipoImpostoECF.ISS;
                string aliquota;
                switch (dados.TipoTributacao)
                {
                    case TipoTributacaoECF.Isento: aliquota = icms ? "II" : "SI"; break;
                    case TipoTributacaoECF.NaoIncidente: aliquota = icms ? "NN" : "SN"; break;
                    case TipoTributacaoECF.SubstituicaoTributaria: aliquota = icms ? "FF" : "SF"; break;
                    default: aliquota = dados.IndiceAliquotaECF > 0 ? dados.IndiceAliquotaECF.ToString("00") : (dados.PercentualAliquota * 100).ToString("0000"); break;
                }
                // The adjustment value fills either the surcharge slot or the discount slot,
                // depending on TipoDescontoAcrescimo, and the other slot gets "0,00". ToString
                // uses the current culture, so its decimal separator is what the printer receives.
                string valor = dados.DescontoAcrescimo.ToString("0.00");

                // Unit value and quantity are sent with three decimals. The department is always
                // "01", and the unit goes through SubstringEx with 2.
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_VendeItemDepartamento(dados.Codigo, dados.Descricao, aliquota,
                    dados.ValorUnitario.ToString("0.000"), dados.Quantidade.ToString("0.000"),
                    dados.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo ? valor : "0,00",
                    dados.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto ? valor : "0,00", "01", (dados.UnidadeMedida ?? "").SubstringEx(2)));
            }
            catch (Exception ex)
            {
                throw new ECFException<VendaItem>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Item numbers are sent as three digits, so 7 becomes "007".
        /// </summary>
        public void CancelarItem(CancelamentoItem dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_CancelaItemGenerico(dados.Numero.ToString("000")));
        }

        /// <summary>
        /// Desconto maps to "D" and anything else to "A". Percentual maps to "%" and anything else
        /// to "$".
        /// </summary>
        public void IniciarFechamento(InicioFechamento dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_IniciaFechamentoCupom(dados.TipoOperacao == TipoOperacao.Desconto ? "D" : "A",
                dados.TipoAcrescimoDesconto == TipoAcrescimoDesconto.Percentual ? "%" : "$", dados.ValorAcresDesc.ToString("0.00")));
        }

        /// <summary>
        /// The payment name goes through SubstringEx with 16, and a null InformacaoAdicional is
        /// sent as an empty string.
        /// </summary>
        public void InformarPagamento(InformacaoPagamento dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_EfetuaFormaPagamentoMFD((dados.IdentificacaoFormaPagamento ?? "").SubstringEx(16),
                dados.Valor.ToString("0.00"), "1", dados.InformacaoAdicional ?? string.Empty));
        }

        /// <summary>
        /// Non-fiscal payments use the same native call as fiscal ones.
        /// </summary>
        public void InformarPagamentoNaoFiscal(InformacaoPagamento dados)
        {
            InformarPagamento(dados);
        }

        /// <summary>
        /// The footer text is prepared by Sweda.tratarTextoComplementarCupom, and a null result is
        /// sent as an empty string.
        /// </summary>
        public void TerminarFechamento(TerminoFechamento dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_TerminaFechamentoCupom(Sweda.tratarTextoComplementarCupom(dados.TextoComplementarCupom) ?? string.Empty));
        }

        /// <summary>
        /// Bit 1 of the fiscal flags adds "|ABERTO|" and bit 2 adds "|SUBTOTALIZADO|", so both
        /// together give "|ABERTO||SUBTOTALIZADO|". A failed read returns an empty string.
        /// </summary>
        public string VerificarSituacaoCupomFiscal()
        {
            short flag = 0;
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_FlagsFiscais(ref flag));
            string retorno = string.Empty;
            if (ControleECF.UltimoRetornoECF.SucessoComando)
            {
                if ((flag & 1) == 1) retorno += "|ABERTO|";
                if ((flag & 2) == 2) retorno += "|SUBTOTALIZADO|";
            }
            return retorno;
        }

        public double ObterSubtotalCupomAberto()
        {
            string dado = new string(' ', 14);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_SubTotal(ref dado));
            return Util.ToDouble(dado.Replace('\0', ' ').Trim()) / 100;
        }

        /// <summary>
        /// Same conversion as the subtotal, with an 18-character buffer.
        /// </summary>
        public double ObterGT()
        {
            string dado = new string(' ', 18);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_GrandeTotal(ref dado));
            return Util.ToDouble(dado.Replace('\0', ' ').Trim()) / 100;
        }

        #endregion

        #region Relatórios, leituras e comprovantes

        public void EmitirLeituraX()
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_LeituraX());
        }

        /// <summary>
        /// A leitura pela serial grava Retorno.txt na pasta dos arquivos fiscais (Path do Elgin.ini).
        /// </summary>
        private string executarLeituraSerial(Func<int> comando)
        {
            // Any earlier Retorno.txt is deleted first, so a file found afterwards comes from this
            // command. A failed delete is ignored.
            string caminhoArq = Path.Combine(Util.PastaArquivosFiscais, "Retorno.txt");
            if (File.Exists(caminhoArq))
                try { File.Delete(caminhoArq); }
                catch { }

            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(comando());
            // Returns the path only when the command succeeded and the file exists; otherwise it
            // returns an empty string.
            return ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(caminhoArq) ? caminhoArq : string.Empty;
        }

        public string EmitirLeituraXSerial()
        {
            return executarLeituraSerial(() => API_ELGIN.Elgin_LeituraXSerial());
        }

        /// <summary>
        /// Dates are sent as dd/MM/yy, where "/" is the current culture's date separator. "c"
        /// requests a complete reading and "s" any other.
        /// </summary>
        public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorData dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_LeituraMemoriaFiscalData(dados.Inicio.ToString("dd/MM/yy"), dados.Fim.ToString("dd/MM/yy"), dados.Completa ? "c" : "s"));
        }

        /// <summary>
        /// Reduction numbers are sent as four digits, so 12 becomes "0012".
        /// </summary>
        public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorReducaoZ dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_LeituraMemoriaFiscalReducao(dados.Inicio.ToString("0000"), dados.Fim.ToString("0000"), dados.Completa ? "c" : "s"));
        }

        public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorData dados)
        {
            return executarLeituraSerial(() => API_ELGIN.Elgin_LeituraMemoriaFiscalSerialData(dados.Inicio.ToString("dd/MM/yy"), dados.Fim.ToString("dd/MM/yy"), dados.Completa ? "c" : "s"));
        }

        public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorReducaoZ dados)
        {
            return executarLeituraSerial(() => API_ELGIN.Elgin_LeituraMemoriaFiscalSerialReducao(dados.Inicio.ToString("0000"), dados.Fim.ToString("0000"), dados.Completa ? "c" : "s"));
        }

        public double ObterTotalVendaBrutaReducaoZ(short crz, int coo)
        {
            string arquivoRetorno = EmitirLeituraMemoriaFiscal(new EmissaoLeituraMemoriaFiscalSerialPorReducaoZ(crz, crz, true, false));
            if (Util.IsNullOrEmpty(arquivoRetorno)) return -1;

            bool proxLinha = false;
            foreach (var linha in File.ReadAllLines(arquivoRetorno))
            {
                if (proxLinha)
                    return Util.ToDouble(linha.Replace("R$", "").Trim().Replace(".", ""));
                if (linha.IndexOf(crz.ToString("0000")) > -1 && linha.IndexOf(coo.ToString("000000")) > -1)
                    proxLinha = true;
            }
            return 0;
        }

        public void EmitirSuprimento(EmissaoSuprimento dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_Suprimento(dados.Valor.ToString("0.00"), dados.FormaPagamento));
        }

        public void EmitirSangria(EmissaoSangria dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_Sangria(dados.Valor.ToString("0.00")));
        }

        /// <summary>
        /// An index outside 1 to the limit falls back to type 1. The index is sent as two digits,
        /// so 5 becomes "05".
        /// </summary>
        public void AbrirRelatorioGerencial(AberturaRelatorioGerencial dados)
        {
            int indice = dados.IndiceTipoRelatorioGerencial;
            if (indice < 1 || indice > LimiteQuantidadeTiposRelatoriosGerenciais) indice = 1;
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_AbreRelatorioGerencialMFD(indice.ToString("00")));
        }

        /// <summary>
        /// O texto vai em blocos de até 618 caracteres; para no primeiro bloco recusado.
        /// </summary>
        private void imprimirEmBlocos(string texto, Func<string, int> comando)
        {
            // UltimoRetornoECF ends up holding the last block's result. If no block is produced,
            // it keeps its earlier value.
            foreach (string bloco in Util.DividirTextoEmBlocosParaImpressaoEmECF(texto, 618))
            {
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(comando(bloco));
                if (!ControleECF.UltimoRetornoECF.SucessoComando) break;
            }
        }

        public void ImprimirEmRelatorioGerencial(ImpressaoEmRelatorioGerencial dados)
        {
            imprimirEmBlocos(dados.Texto, t => API_ELGIN.Elgin_UsaRelatorioGerencialMFD(t));
        }

        public void AbrirComprovanteCreditoDebito(AberturaComprovanteCreditoDebito dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_AbreComprovanteNaoFiscalVinculado(dados.DescricaoFormaPagamento, dados.Valor.ToString("0.00"), dados.Coo.ToString("000000")));
        }

        public void ImprimirEmComprovanteCreditoDebito(ImpressaoComprovanteCreditoDebito dados)
        {
            imprimirEmBlocos(dados.Texto, t => API_ELGIN.Elgin_UsaComprovanteNaoFiscalVinculado(t));
        }

        /// <summary>
        /// After a successful reversal, the receipt is closed at once.
        /// FecharComprovanteCreditoDebito does not read its argument, so null is passed.
        /// </summary>
        public void EstornarUltimoComprovanteCreditoDebito(EstornoUltimoComprovanteCreditoDebito dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_EstornoNaoFiscalVinculadoMFD(string.Empty, string.Empty, string.Empty));
            if (ControleECF.UltimoRetornoECF.SucessoComando) FecharComprovanteCreditoDebito(null);
        }

        /// <summary>
        /// The chosen receipt is not passed on, so this always reverses the last one.
        /// </summary>
        public void EstornarComprovanteCreditoDebitoEspecifico(EstornoComprovanteCreditoDebitoEspecifico dados)
        {
            EstornarUltimoComprovanteCreditoDebito(null);
        }

        #endregion

        #region Recebimento não fiscal

        /// <summary>
        /// Null client fields are sent as empty strings through SubstringEx with 29, 30 and 80.
        /// </summary>
        public void AbrirRecebimentoNaoFiscal(AberturaRecebimentoNaoFiscal dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_AbreRecebimentoNaoFiscalMFD((dados.CPFCliente ?? "").SubstringEx(29), (dados.NomeCliente ?? "").SubstringEx(30), (dados.EnderecoCliente ?? "").SubstringEx(80)));
        }

        public void RegistrarRecebimentoNaoFiscal(RegistroItemRecebimentoNaoFiscal dados)
        {
            // The totalizer index is sent as two digits, so 3 becomes "03".
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_EfetuaRecebimentoNaoFiscalMFD(dados.IndiceTotalizador.ToString("00"), dados.Valor.ToString("0.00")));
        }

        public void IniciarFechamentoRecebimentoNaoFiscal(InicioFechamentoRecebimentoNaoFiscal dados)
        {
            string operacao = dados.TipoOperacao == TipoOperacao.Desconto ? "D" : "A";
            string valor = dados.ValorAcresDesc.ToString("0.00");
            // The value fills the surcharge slot for "A" and the discount slot for "D", and the
            // other slot gets "0,00".
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_IniciaFechamentoRecebimentoNaoFiscalMFD(operacao,
                dados.TipoAcrescimoDesconto == TipoAcrescimoDesconto.Percentual ? "%" : "$", operacao == "A" ? valor : "0,00", operacao == "D" ? valor : "0,00"));
        }

        /// <summary>
        /// Sem acréscimo nem desconto: inicia o fechamento do recebimento, que o subtotaliza.
        /// </summary>
        public void SubtotalizarRecebimentoNaoFiscal()
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_IniciaFechamentoRecebimentoNaoFiscalMFD("A", "$", "0,00", "0,00"));
        }

        public void TotalizarRecebimentoNaoFiscal()
        {
            // O Elgin totaliza o recebimento ao iniciar o fechamento (SubtotalizarRecebimentoNaoFiscal); não há comando próprio.
        }

        public void TerminarFechamentoRecebimentoNaoFiscal(TerminoFechamentoRecebimentoNaoFiscal dados)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_FechaRecebimentoNaoFiscalMFD(Sweda.tratarTextoComplementarCupom(dados.TextoComplementarCupom) ?? string.Empty));
        }

        #endregion

        #region Dados do ECF

        /// <summary>
        /// Only the first comma-separated field of the reply is used, cut into 14-character slots.
        /// Slot j becomes index j + 1, and a trailing part shorter than 14 is ignored, so a
        /// 30-character field yields indexes 1 and 2. Slots whose value divided by 100 is 0 or less
        /// are skipped. The percentage comes from the ControleECF.Aliquotas entry with the same
        /// index, the last match winning. Returns null on failure.
        /// </summary>
        public List<TotalizadorParcialReducaoZ> LerTotalizadoresParciaisTributados()
        {
            string retorno = new string(' ', 889);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_VerificaTotalizadoresParciaisMFD(ref retorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return null;

            var lista = new List<TotalizadorParcialReducaoZ>();
            string bases = retorno.Replace('\0', ' ').Trim().Split(',')[0];
            for (int j = 0; (j + 1) * 14 <= bases.Length; j++)
            {
                double baseCalculo = Util.ToDouble(bases.Substring(j * 14, 14)) / 100;
                if (baseCalculo <= 0) continue;
                var totalizador = new TotalizadorParcialReducaoZ() { IndiceECF = (short)(j + 1), BaseCalculo = baseCalculo, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TributadoICMS };
                foreach (var aliquota in ControleECF.Aliquotas ?? new List<AliquotaECF>())
                    if (aliquota.IndiceECF == totalizador.IndiceECF) totalizador.Percentual = aliquota.Percentual;
                lista.Add(totalizador);
            }
            return lista;
        }

        /// <summary>
        /// Each comma-separated name goes through SubstringEx with 16 and is trimmed. Empty names
        /// are dropped and the rest are numbered from 1 in order, so keys are always unique. A
        /// failed read gives an empty dictionary.
        /// </summary>
        public Dictionary<int, string> ObterFormasPagamento()
        {
            string retorno = new string(' ', 3016);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_VerificaFormasPagamentoMFD(ref retorno));
            var formas = new Dictionary<int, string>();
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return formas;

            int i = 0;
            foreach (var linha in retorno.Replace('\0', ' ').Trim().Split(','))
            {
                string forma = linha.SubstringEx(16).Trim();
                if (forma.Length > 0) formas.Add(++i, forma);
            }
            return formas;
        }

        /// <summary>
        /// Names already on the printer, compared in their trimmed 16-character form, are skipped.
        /// The loop stops as soon as the last return failed, including a failure of the initial
        /// read, so nothing more is programmed after an error.
        /// </summary>
        public void CadastrarFormasPagamento(List<string> nomesFormasPagamento)
        {
            var formas = ObterFormasPagamento();
            foreach (string forma in nomesFormasPagamento)
            {
                if (!ControleECF.UltimoRetornoECF.SucessoComando) return;
                if (!formas.ContainsValue(forma.SubstringEx(16).Trim()))
                    ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_ProgramaFormaPagamentoMFD(forma.SubstringEx(16), "1"));
            }
        }

        public string ObterCNPJ()
        {
            string dado = new string(' ', 20);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_CNPJMFD(ref dado));
            return dado.Replace('\0', ' ').Trim();
        }

        public string ObterInscricaoEstadual()
        {
            string dado = new string(' ', 18);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_InscricaoEstadualMFD(ref dado));
            return dado.Replace('\0', ' ').Trim();
        }

        public string ObterInscricaoMunicipal()
        {
            string dado = new string(' ', 18);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_InscricaoMunicipalMFD(ref dado));
            return dado.Replace('\0', ' ').Trim();
        }

        /// <summary>
        /// A reply that does not parse, including after a failed read, yields DateTime.Now, so
        /// callers get the current time rather than an error value.
        /// </summary>
        public DateTime VerificarDataUltimoMovimento()
        {
            string dado = new string(' ', 6);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_DataMovimento(ref dado));
            DateTime dt;
            if (!DateTime.TryParseExact(dado.Trim(), "ddMMyy", null, DateTimeStyles.None, out dt))
                dt = DateTime.Now;
            return dt;
        }

        /// <summary>
        /// Same fallback to DateTime.Now for the 12-character ddMMyyHHmmss reply. The dados
        /// argument is not read.
        /// </summary>
        public DateTime VerificarDataHoraUltimoDocumentoMFD(LeituraDataHoraUltimoDocumentoMFD dados)
        {
            string dado = new string(' ', 12);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_DataHoraUltimoDocumentoMFD(ref dado));
            DateTime dt;
            if (!DateTime.TryParseExact(dado.Trim(), "ddMMyyHHmmss", null, DateTimeStyles.None, out dt))
                dt = DateTime.Now;
            return dt;
        }

        public bool VerificarHorarioVerao()
        {
            short flag = 0;
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_FlagsFiscais(ref flag));
            // Daylight saving is bit 4 of the fiscal flags. A flag left at 0 gives false.
            return (flag & 4) == 4;
        }

        public void AjustarHorarioVerao(AjusteHorarioVerao dados)
        {
            // The program command is sent only when the flag read succeeded and the printer's
            // state differs from the requested one.
            if (VerificarHorarioVerao() != dados.HorarioVerao && ControleECF.UltimoRetornoECF.SucessoComando)
                ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_ProgramaHorarioVerao());
        }

        #endregion

        #region Gaveta, guilhotina e formatação

        /// <summary>
        /// 0 = aberta, 1 = fechada.
        /// </summary>
        public TiposStatusGaveta VerificarEstadoGaveta()
        {
            short estado = -1;
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_VerificaEstadoGaveta(ref estado));
            // Any value other than 0 or 1, including the initial -1, maps to Indeterminado.
            return estado == 0 ? TiposStatusGaveta.Aberta : estado == 1 ? TiposStatusGaveta.Fechada : TiposStatusGaveta.Indeterminado;
        }

        public void AcionarGaveta()
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_AcionaGaveta());
        }

        public void AcionarGuilhotina(bool total)
        {
            // A total cut sends 1; otherwise 0 is sent.
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_AcionaGuilhotinaMFD(total ? 1 : 0));
        }

        public List<int> CodigosCaracteresEspeciaisUsadosFormatacaoTexto
        {
            // These are the character codes the tag conversion below emits: ESC (27), '4' (52),
            // '5' (53), 'E' (69), 'F' (70), 'W' (87), 1 and '0' (48).
            get { return new List<int> { 27, 52, 53, 69, 70, 87, 1, 48 }; }
        }

        /// <summary>
        /// Negrito ESC E/F, itálico ESC 4/5, expandido ESC W 1/0.
        /// </summary>
        public string ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(string texto)
        {
            // Null passes through as null. Each tag is replaced everywhere in turn, and the
            // line-break tag becomes a newline character.
            if (texto == null) return null;
            return texto.Replace(Util.TagAtivarFormatacaoNegrito, "\u001bE").Replace(Util.TagDesativarFormatacaoNegrito, "\u001bF")
                .Replace(Util.TagAtivarFormatacaoItalico, "\u001b4").Replace(Util.TagDesativarFormatacaoItalico, "\u001b5")
                .Replace(Util.TagAtivarFormatacaoExpandido, "\u001bW\u0001").Replace(Util.TagDesativarFormatacaoExpandido, "\u001bW0")
                .Replace(Util.TagQuebraLinha, "\n");
        }

        #endregion

        #region Arquivos fiscais (MF / MFD)

        /// <summary>
        /// Same steps as GerarEspelhoMFD, but the text file goes to NomeArquivo and the conversion
        /// result is read through API_ELGIN.AnalisarRetornoECF.
        /// </summary>
        public void GerarArquivoMF(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, bool UnicoArquivo)
        {
            string dadoInicial, dadoFinal, tdm;
            prepararParametrosGerarMFDeMF(DadoInicial, DadoFinal, TipoDownload, out dadoInicial, out dadoFinal, out tdm);
            API_ELGIN.Elgin_LeMemoriasBinario(tdm, this.ObterNumeroSerie(), true);
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_GeraArquivoATO17Binario(tdm, NomeArquivo, dadoInicial, dadoFinal, TipoDownload[0], Usuario, "MF"));
        }

        public void GerarArquivoAtoCotepe1704(string arquivoOrigem, string arquivoDestino, string dadoInicial, string dadoFinal, string tipoDownload, string usuario, TipoArquivoFiscal tipoArquivo, string chavePublica, string chavePrivada, bool unicoArquivo)
        {
            // Converts an existing binary file. TipoArquivoFiscal.MF sends "MF", any other value
            // sends "MFD", and only the first character of tipoDownload is sent.
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_GeraArquivoATO17Binario(arquivoOrigem, arquivoDestino, dadoInicial, dadoFinal, tipoDownload[0], usuario, tipoArquivo == TipoArquivoFiscal.MF ? "MF" : "MFD"));
        }

        public void GerarArquivoMFBinario(GeracaoArquivoMFBinario geracaoArquivoMFBinario)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_LeMemoriasBinario(geracaoArquivoMFBinario.ArquivoDestino, this.ObterNumeroSerie(), true));
        }

        public void GerarArquivoMFTexto(GeracaoArquivoMFTexto geracaoArquivoMFTexto)
        {
            // The text file is written beside the binary, with a .txt extension. Dates go as
            // yyyyMMdd, with download type "D" and user "1".
            GerarArquivoAtoCotepe1704(geracaoArquivoMFTexto.ArquivoBinarioOrigem, Path.ChangeExtension(geracaoArquivoMFTexto.ArquivoBinarioOrigem, ".txt"),
                geracaoArquivoMFTexto.DataInicial.ToString("yyyyMMdd"), geracaoArquivoMFTexto.DataFinal.ToString("yyyyMMdd"), "D", "1", TipoArquivoFiscal.MF, null, null, true);
        }

        public void GerarArquivoMFDBinario(GeracaoArquivoMFDBinario geracaoArquivoMFDBinario)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_LeMemoriasBinario(geracaoArquivoMFDBinario.ArquivoDestino, this.ObterNumeroSerie(), true));
        }

        public void GerarArquivoMFDTexto(GeracaoArquivoMFDTexto geracaoArquivoMFDTexto)
        {
            // Same as GerarArquivoMFTexto, but with type MFD and the user number taken from the
            // request.
            GerarArquivoAtoCotepe1704(geracaoArquivoMFDTexto.ArquivoBinarioOrigem, Path.ChangeExtension(geracaoArquivoMFDTexto.ArquivoBinarioOrigem, ".txt"),
                geracaoArquivoMFDTexto.DataInicial.ToString("yyyyMMdd"), geracaoArquivoMFDTexto.DataFinal.ToString("yyyyMMdd"), "D", geracaoArquivoMFDTexto.NumeroUsuarioECF.ToString(), TipoArquivoFiscal.MFD, null, null, true);
        }

        public void RealizarDownloadMFD(string Arquivo, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_DownloadMFD(Arquivo, TipoDownload, DadoInicial, DadoFinal, Usuario));
        }

        public void EfetuarDownloadMFD(DownloadMFDData dados)
        {
            // A download by date sends type "1" with dd/MM/yyyy limits, where "/" is the current
            // culture's date separator.
            RealizarDownloadMFD(dados.Path, "1", dados.Inicial.ToString("dd/MM/yyyy"), dados.Final.ToString("dd/MM/yyyy"), dados.Usuario.ToString());
        }

        public void EfetuarDownloadMFD(DownloadMFDCOO dados)
        {
            // A download by COO sends type "2" with six-digit limits, so 42 becomes "000042".
            RealizarDownloadMFD(dados.Path, "2", dados.Inicial.ToString("000000"), dados.Final.ToString("000000"), dados.Usuario.ToString());
        }

        public void FormatarDadosMFD(string ArquivoOrigem, string ArquivoDestino, string FormatoDados, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
        {
            ControleECF.UltimoRetornoECF = API_ELGIN.AnalisarRetornoECF(API_ELGIN.Elgin_FormatoDadosMFD(ArquivoOrigem, ArquivoDestino, FormatoDados, TipoDownload, DadoInicial, DadoFinal, Usuario));
        }

        #endregion
    }
}
