/*
 * Keeps an encrypted control file holding the fiscal printer's grand total (GT), manufacturer and
 * authorised serial numbers in step with the printer, and builds the fiscal reports and hash lists
 * that rely on them. Writers read the GT from the printer or take it from the caller, then rewrite
 * the keyed lines of the decrypted control file with up to three attempts. ValidarGTECF and the
 * reports read the same file back through LerDadosArquivoControleECF, so both sides depend on the
 * "GT:", "Fabricante:" and "Numeros Serie:" line prefixes. Any unrecoverable failure shows a
 * message and asks the PDV to shut down instead of throwing. The remaining methods hash the
 * authenticated program files, print the identification report, write the signed production-index
 * file and forward fuelling-reference text requests with default arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.DAO;
using System.Threading;
using Melnorel.RenlaZa.ECF;
using System.Transactions;
using System.IO;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        /// <summary>
        /// Reads the GT straight from the printer; the trailing 0 is ignored on that path because
        /// lerGTdoECF is true.
        /// </summary>
        internal static void AtualizarControleTotalizadorGeralECF(out double novoGT)
        {
            AtualizarControleTotalizadorGeralECF(true, out novoGT,0);
        }

        /// <summary>
        /// Stores a GT the caller has already read, so the printer is not queried again.
        /// </summary>
        internal static void AtualizarControleTotalizadorGeralECF(double gtLidoDoECF)
        {
            // Receives the same value back; the caller has no use for it.
            double novoGT;
            AtualizarControleTotalizadorGeralECF(false, out novoGT, gtLidoDoECF);
        }
        

        /// <summary>
        /// Atualiza o arquivo criptografado de controle do Totalizador Geral do ECF, disparando o evento de encerramento do PDV em caso de erro.
        /// </summary>
        public static void AtualizarControleTotalizadorGeralECF(bool lerGTdoECF, out double novoGT, double gtLidoDoECF)
        {
            // Passing empty manufacturer and serial strings leaves those lines of the control file
            // as they are, so only the GT line changes.
            AtualizarConfiguracoesECF(lerGTdoECF, out novoGT, gtLidoDoECF, string.Empty, string.Empty);
        }


        /// <summary>
        /// Sets novoGT first, either from the printer or from gtLidoDoECF, so the out value is set
        /// even when the file update is skipped. It then rewrites the control file in place. Blank
        /// Fabricante or NumeroSerie arguments keep the stored values. Failures never throw to the
        /// caller; they end in a user message plus a shutdown request.
        /// </summary>
        public static void AtualizarConfiguracoesECF(bool lerGTdoECF, out double novoGT, double gtLidoDoECF, string Fabricante, string NumeroSerie)
        {
            #region ler GT
            if (lerGTdoECF)
            {
                // ObterGT assigns novoGT through its out parameter even when it fails, which keeps
                // the early return legal.
                if (!ComunicacaoECF.ObterGT(out novoGT))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível ler o Totalizador Geral do ECF. O PDV será encerrado.", TiposMensagem.Alerta);
                    // Only asks for shutdown and returns. The caller continues and must not assume
                    // the file was updated.
                    PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                    return;
                }
            }
            else
            {
                novoGT = gtLidoDoECF;
            }
            #endregion

            #region se o controle de GT não existir, tratar a ausência do arquivo
            // In console mode, or when the client is not the national-standard version, the
            // control file is not maintained at all. novoGT is still returned.
            if (ControleECF.Console)
                return;

            if (!Sistema.VersaoClientePadraoNacional)
                return;
            
            // tratarAusenciaArquivoControleTotalizadorECF always returns false, so a missing
            // control file always ends in the shutdown branch.
            if (!verificarExistenciaArquivoCriptografadoPAF())
            {
                if(!tratarAusenciaArquivoControleTotalizadorECF())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O controle do Totalizador Geral do ECF não foi encontrado. O PDV será encerrado.", TiposMensagem.Alerta);
                    PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                    return;
                }
            }

            #endregion

            // Retry loop state: i counts attempts and detalhesErro keeps only the last failure for
            // the final message.
            int i = 0;
            bool salvouArquivo = false;
            string detalhesErro = null;
            do
            {
                // Waits 250 ms before the second and third attempts only, so success on the first
                // try adds no delay.
                if (i > 0)
                    Thread.Sleep(250);

                i++;
                detalhesErro = null;
                try
                {
                    #region atualizar arquivo
                    // Every attempt decrypts the current file again, so a partial failure never
                    // mixes old and new lines.
                    string conteudoArquivoDescriptografado = lerConteudoArquivoCriptografadoPAF();
                    string[] linhasArquivoDescriptografado = conteudoArquivoDescriptografado.Split('\n');

                    List<string> linhasNovoConteudo = new List<string>();

                    // Lines are copied in their original order and only keyed lines are replaced.
                    // A key missing from the file is not added. For example, novoGT 1234.5 becomes
                    // the line "GT: 1234.50" because of the "0.00" format.
                    foreach (string linha in linhasArquivoDescriptografado)
                    {
                        if (linha.StartsWith("GT:"))
                            linhasNovoConteudo.Add("GT: " + novoGT.ToString("0.00"));
                        else if (!(Util.IsNullOrTrimEmpty(Fabricante)) && linha.StartsWith("Fabricante:"))
                            linhasNovoConteudo.Add("Fabricante: " + Fabricante);
                        else if (!(Util.IsNullOrTrimEmpty(NumeroSerie)) && linha.StartsWith("Numeros Serie:"))
                            linhasNovoConteudo.Add("Numeros Serie: " + NumeroSerie);
                        else
                            linhasNovoConteudo.Add(linha);
                    }

                    // Joins with the same '\n' used for splitting, so the line count and order
                    // stay unchanged.
                    string novoConteudoArquivo = String.Join("\n", linhasNovoConteudo);

                    GravarArquivoCriptografadoPAF(novoConteudoArquivo);
                    
                    // Set only after the write returns, which ends the loop.
                    salvouArquivo = true;
                    #endregion
                }
                catch(Exception ex)
                {
                    // Any exception from decrypting, splitting or writing is caught, logged with
                    // the attempt number and retried.
                    detalhesErro = Util.GetExceptionDetails(ex);
                    Util.GerarLog(TiposLog.Erro, "ERRO NA ATUALIZAÇÃO DO CONTROLE DE GT DO ECF: " + detalhesErro + " (tentativa " + i + ")");
                }
            }
            while (!salvouArquivo && i < 3);// 3 tentativas

            // Reached after three failed attempts. The last error detail is shown, with "NULL"
            // when none was captured.
            if (!salvouArquivo)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve um erro na atualização do controle do Totalizador Geral do ECF. O PDV será encerrado.\r\n\r\nDetalhes: " + (detalhesErro ?? "NULL"), TiposMensagem.Alerta);
                PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
            }
        }

        
        /// <summary>
        /// Always returns false. Every caller treats that as "the missing control file could not be
        /// recovered".
        /// </summary>
        private static bool tratarAusenciaArquivoControleTotalizadorECF()
        {
            return false;
        }

        /// <summary>
        /// Realiza a comparação do arquivo de controle do Totalizador Geral do ECF, disparando o evento de encerramento do PDV em caso de erro.
        /// </summary>
        internal static bool ValidarGTECF(bool permitirModoConsultaEmCasoDivergencia, bool dispararEventoEncerramentoPDV)
        {

            // Console mode, non-national-standard clients and a session already in query mode skip
            // the check entirely and count as valid.
            if (Melnorel.RenlaZa.ECF.ControleECF.Console)
                return true;

            if ((bool)!Sistema.VersaoClientePadraoNacional)
                return true;

            if (Sistema.ModoConsulta)
                return true;

            // Passed by ref to PerguntarModoConsulta. Its value on return decides between shutting
            // out the cash-register entry and staying in query mode.
            bool abortarEntradaCaixa = false;

            #region se o controle de GT não existir, tratar a ausência do arquivo
            if (!verificarExistenciaArquivoCriptografadoPAF())
            {
                if (!tratarAusenciaArquivoControleTotalizadorECF())
                {
                    if (permitirModoConsultaEmCasoDivergencia)
                    {
                        // Query mode is switched on before asking, so it stays on even when the
                        // user's answer leads to the shutdown path.
                        Sistema.ModoConsulta = true;

                        CacheDados.ComunicacaoUsuario.PerguntarModoConsulta("O controle do Totalizador Geral do ECF não foi encontrado.", ref abortarEntradaCaixa);

                        // When the answer leaves the flag false, the register entry is aborted and
                        // shutdown may be requested. Otherwise execution falls through to the
                        // shared return false below with query mode still on.
                        if (!(abortarEntradaCaixa))
                        {
                            Sistema.AbortarEntradaCaixa = true;
                            
                            if (dispararEventoEncerramentoPDV)
                                PDV.DispararEventoSolicitacaoEncerramentoPDV(false);

                            return false;
                        }
                    }
                    else
                    {
                        // Without the query-mode option the user only gets an alert. The entry is
                        // always aborted, and shutdown depends on dispararEventoEncerramentoPDV.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O controle do Totalizador Geral do ECF não foi encontrado. O PDV será encerrado.", TiposMensagem.Alerta);
                        Sistema.AbortarEntradaCaixa = true;
                        
                        if (dispararEventoEncerramentoPDV)
                            PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                    }

                    return false;
                }
            }
            #endregion

            #region ler GT
            double gtLido;
            // Same three-way handling as the missing-file case, applied to a failed read from the
            // printer.
            if (!ComunicacaoECF.ObterGT(out gtLido))
            {
                if (permitirModoConsultaEmCasoDivergencia)
                {
                    Sistema.ModoConsulta = true;

                    CacheDados.ComunicacaoUsuario.PerguntarModoConsulta("Não foi possível ler o Totalizador Geral do ECF.", ref abortarEntradaCaixa);

                    if (!(abortarEntradaCaixa))
                    {
                        Sistema.AbortarEntradaCaixa = true;

                        if (dispararEventoEncerramentoPDV)
                            PDV.DispararEventoSolicitacaoEncerramentoPDV(false);

                        return false;
                    }
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível ler o Totalizador Geral do ECF. O PDV será encerrado.", TiposMensagem.Alerta);
                    Sistema.AbortarEntradaCaixa = true;

                    if (dispararEventoEncerramentoPDV)
                        PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                }

                return false;
            }
            #endregion

            #region comparar os GTs
            string fabricante;
            List<string> numerosSerie;
            double gtArquivo;
            // The boolean result is not checked here. The out values start at empty or 0 inside
            // the reader before any parsing.
            LerDadosArquivoControleECF(out fabricante, out numerosSerie, out gtArquivo);

            // Uses exact equality, so any stored value that differs from the printer's goes on to
            // the tolerance check.
            if (gtArquivo != gtLido)// há divergência; resolver tipo caso de GT de um ECF usado no meio de uma operação
            {
                // The difference is rounded to cents before the absolute value is taken. For
                // example, file 1000.00 and printer 1025.50 give 25.50.
                double diff = Math.Abs(Math.Round(gtLido - gtArquivo, 2));

                //obtém o valor de alguma operação que não foi concluída no PDV
                double _valorIncompleto = Math.Abs(Util.ToDouble(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ValorImpactoGT_ECF)));

                // Accepts the mismatch when it equals, within one cent, the value saved for an
                // operation left incomplete. With a pending value of 25.50 the gap is 0 and the
                // check passes. With 25.00 the gap is 0.50, which is a real divergence.
                if (Math.Abs(diff - _valorIncompleto) < 0.01)
                {
                    //então a diferença do GT apurado com o GT aferido na última operação é equivalente ao valor da operação incompleta;
                    //simplesmente ignorar a divergência
                    Util.GerarLog(TiposLog.Erro, string.Format("Recuperando sistema após queda durante operação que impacta o GT do ECF => Arq: {0:0.00} / ECF: {1:0.00} / Valor operação incompleta: {2:0.00}", gtArquivo, gtLido, _valorIncompleto));
                    // Returns true without rewriting the file. The stored GT stays behind the
                    // printer until a later update writes the new value.
                    return true;
                }
                else
                {
                    // The message shows the printer value first and the file value second, the
                    // reverse of the recovery log line above.
                    string msgErro = string.Format("Há uma divergência entre o GT do ECF conectado ({0:0.00}) e o GT armazenado no controle criptografado ({1:0.00}).", gtLido, gtArquivo);

                    Util.GerarLog(TiposLog.Erro, "ERRO: " + msgErro);

                    if (permitirModoConsultaEmCasoDivergencia)
                    {
                        // Same query-mode versus alert handling as the earlier failure cases, now
                        // for a real divergence.
                        Sistema.ModoConsulta = true;

                        CacheDados.ComunicacaoUsuario.PerguntarModoConsulta(msgErro, ref abortarEntradaCaixa);

                        if (!(abortarEntradaCaixa))
                        {
                            Sistema.AbortarEntradaCaixa = true;

                            if (dispararEventoEncerramentoPDV)
                                PDV.DispararEventoSolicitacaoEncerramentoPDV(false);

                            return false;
                        }
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgErro, TiposMensagem.Alerta);
                        Sistema.AbortarEntradaCaixa = true;

                        if (dispararEventoEncerramentoPDV)
                            PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                    }

                    return false;
                }
            }
            #endregion

            return true;
        }

        #region leitura arquivos de controle ECF
        /// <summary>
        /// Reads only the first line of a separate encrypted file in the executable folder and
        /// returns false when the file is missing or cannot be decrypted after three attempts.
        /// fabricante is empty on failure.
        /// </summary>
        public static bool LerDadosArquivoConfiguracaoFabricanteECF(out string fabricante)
        {
            fabricante = string.Empty;

            // The path is built from Util.PastaExecutavel, not from the current directory.
            string arqPath = System.IO.Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoConfiguracaoFabricanteECFPAF);

            // 1) verifica existência do arquivo
            if (!System.IO.File.Exists(arqPath))
            {
                Util.GerarLog(TiposLog.Erro, "ERRO: Não foi encontrado o arquivo " + arqPath);
                return false;
            }

            int i = 0;
            bool lidoCorretamente = false;
            string detalhesErro = null;
            do
            {
                if (i > 0)
                    System.Threading.Thread.Sleep(250);

                i++;
                detalhesErro = null;
                try
                {
                    string arqCrt = System.IO.File.ReadAllText(arqPath);

                    // Decrypts with Constantes.ChaveCriptografiaDados. Any decryption exception
                    // goes to the retry handler.
                    string[] linhas = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, arqCrt).Split('\n');


                    // Split always returns at least one element, so fabricante takes the first
                    // line even when that line is empty.
                    if (linhas.Length > 0)
                        fabricante = linhas[0];

                    lidoCorretamente = true;
                }
                catch (Exception ex)
                {
                    detalhesErro = Util.GetExceptionDetails(ex);
                    Util.GerarLog(TiposLog.Erro, "ERRO NA LEITURA DO ARQUIVO DE CONFIGURAÇÃO DO FABRICANTE DO ECF: " + detalhesErro);
                }
            }
            while (!lidoCorretamente && i < 3);// 3 tentativas

            return lidoCorretamente;
        }

        /// <summary>
        /// Parses the control file into its three values. The outputs are reset first, so callers
        /// see empty, an empty list and 0 when the file is missing or unreadable. Returns true only
        /// when a decrypt-and-parse attempt finishes within three tries.
        /// </summary>
        public static bool LerDadosArquivoControleECF(out string fabricante, out List<string> numerosSerie, out double gt)
        {
            fabricante = string.Empty;
            numerosSerie = new List<string>();
            gt = 0;

            #region se o controle de GT não existir, tratar a ausência do arquivo
            // 1) verifica existência do arquivo
            if (!verificarExistenciaArquivoCriptografadoPAF())
            {
                Util.GerarLog(TiposLog.Erro, "ERRO: Não foi encontrado o arquivo criptografado do PAF");

                // The missing-file handler always returns false, so a missing file always returns
                // the default outputs.
                if (!tratarAusenciaArquivoControleTotalizadorECF())
                    return false;
            }
            #endregion

            int i = 0;
            bool lidoCorretamente = false;
            string detalhesErro = null;
            do
            {
                if (i > 0)
                    System.Threading.Thread.Sleep(250);

                i++;
                detalhesErro = null;
                try
                {
                    string conteudoArquivoDescriptografado = lerConteudoArquivoCriptografadoPAF();

                    string[] linhasArquivoDescriptografado = conteudoArquivoDescriptografado.Split('\n');

                    // Each key is matched by prefix and a later duplicate line overwrites an
                    // earlier one. Lines without a known prefix are ignored.
                    foreach (string linha in linhasArquivoDescriptografado)
                    {
                        // Only the prefix is removed. The space the writer puts after the colon
                        // stays in fabricante.
                        if (linha.StartsWith("Fabricante:"))
                            fabricante = linha.Substring("Fabricante:".Length);
                        else if (linha.StartsWith("Numeros Serie:"))
                            numerosSerie = linha.Substring("Numeros Serie:".Length).Trim().Split(new string[] { "|#|" }, StringSplitOptions.None).ToList();
                        else if (linha.StartsWith("GT:"))
                            gt = Util.ToDouble(linha.Substring("GT:".Length));
                    }
                    lidoCorretamente = true;
                }
                catch (Exception ex)
                {
                    detalhesErro = Util.GetExceptionDetails(ex);
                    Util.GerarLog(TiposLog.Erro, "ERRO NA LEITURA DO ARQUIVO DE CONTROLE DE ECF: " + detalhesErro);
                }
            }
            while (!lidoCorretamente && i < 3);// 3 tentativas

            return lidoCorretamente;
        }
        #endregion

        /// <summary>
        /// When the state does not adopt PAF-ECF, the same list instance is returned untouched.
        /// Otherwise a new list with the same objects in the same order is returned, and the
        /// objects are changed in place, so the caller's items change too.
        /// </summary>
        public static List<AbastecimentoPendente> AcertarHashCodeAbastecimentos(List<AbastecimentoPendente> abastecimentosPendentes)
        {
            if ((bool)!CacheDados.UFAdotaPAFECF)
                return abastecimentosPendentes;
            else
            {
                List<AbastecimentoPendente> _abastecimentosRetorno = new List<AbastecimentoPendente>();
                foreach (AbastecimentoPendente _abastecimentoPendente in abastecimentosPendentes)
                {
                    // Only entries with no automation record, or one with Id 0, are completed.
                    // Entries already linked to a saved record pass through as they are.
                    if (_abastecimentoPendente.AbastecimentoAutomacao == null || _abastecimentoPendente.AbastecimentoAutomacao.Id == 0)
                    {
                        // Looks up the matching automation record from the pending entry's own
                        // data.
                        AbastecimentoAutomacao _abastecimentoAutomacao = Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(_abastecimentoPendente);
                        _abastecimentoPendente.AbastecimentoAutomacao = _abastecimentoAutomacao;

                        // References with Id 0 are cleared to null, so only saved client and
                        // employee records stay attached.
                        if (_abastecimentoPendente.ClienteConveniado != null && _abastecimentoPendente.ClienteConveniado.Id == 0)
                            _abastecimentoPendente.ClienteConveniado = null;

                        if (_abastecimentoPendente.Funcionario != null && _abastecimentoPendente.Funcionario.Id == 0)
                            _abastecimentoPendente.Funcionario = null;
                    }
                    _abastecimentosRetorno.Add(_abastecimentoPendente);
                }
                return _abastecimentosRetorno;
            }
        }

        /// <summary>
        /// Builds the identification report as plain text and prints it as a management report at
        /// index IndiceTipoRelatorioGerencialIdentificacaoPAFECF. The status message is shown
        /// before the work starts and hidden after printing.
        /// </summary>
        public static void ImprimirRelatorioGerencialIdentificacaoPAFECF()
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório 'Identificação do PAF-ECF'");

            StringBuilder _identificacaoPAFECF = new StringBuilder();

            _identificacaoPAFECF.AppendLine("");
            _identificacaoPAFECF.AppendLine("Número do Laudo: " + Sistema.InformacoesAplicativo.NumeroLaudoCertificacaoPAFECF_PAFECF);
            _identificacaoPAFECF.AppendLine("");
            // Section titles are centred on 48 columns, the width used for this report.
            _identificacaoPAFECF.AppendLine(Util.CentralizarTexto("*** Identificação da empresa desenvolvedora ***", 48));
            _identificacaoPAFECF.AppendLine("CNPJ: " + Util.FormatarCNPJ(Sistema.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF));
            _identificacaoPAFECF.AppendLine(Sistema.InformacoesAplicativo.RazaoSocialSoftwareHouse_PAFECF);
            _identificacaoPAFECF.AppendLine(Sistema.InformacoesAplicativo.EnderecoSoftwareHouse_PAFECF);
            _identificacaoPAFECF.AppendLine(Sistema.InformacoesAplicativo.BairroSoftwareHouse_PAFECF + " - " + Sistema.InformacoesAplicativo.CidadeSoftwareHouse_PAFECF + "/" + Sistema.InformacoesAplicativo.UFSoftwareHouse_PAFECF);
            _identificacaoPAFECF.AppendLine(Sistema.InformacoesAplicativo.TelefoneSoftwareHouse_PAFECF);
            _identificacaoPAFECF.AppendLine("Contato: " + Sistema.InformacoesAplicativo.NomeContatoSoftwareHouse_PAFECF);
            _identificacaoPAFECF.AppendLine("");
            _identificacaoPAFECF.AppendLine(Util.CentralizarTexto("*** Identificação do PAF-ECF ***", 48));
            _identificacaoPAFECF.AppendLine("Nome: " + Sistema.InformacoesAplicativo.NomeSistemaCertificacaoPAFECF);
            _identificacaoPAFECF.AppendLine("Versão: " + Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados));
            _identificacaoPAFECF.AppendLine("");
            _identificacaoPAFECF.AppendLine("** Principal arquivo executável:");
            _identificacaoPAFECF.AppendLine(Util.NomeArquivoExecutavel);
            // Each authenticated file prints as two lines: the name, then its hash.
            _identificacaoPAFECF.AppendLine(Sistema.CodigoMD5PrincipalExecutavel);
            _identificacaoPAFECF.AppendLine("");
            _identificacaoPAFECF.AppendLine("** Demais arquivos autenticados: ");

            // Dictionary order follows insertion, which follows the sorted name list built in
            // ObterCodigosMD5DemaisArquivosAutenticadosPAFECF.
            Dictionary<string, string> codigosMD5DemaisArquivos = Sistema.CodigosMD5DemaisArquivosAutenticados;
            foreach (KeyValuePair<string, string> arqMD5 in codigosMD5DemaisArquivos)
            {
                _identificacaoPAFECF.AppendLine(arqMD5.Key);
                _identificacaoPAFECF.AppendLine(arqMD5.Value);
            }

            _identificacaoPAFECF.AppendLine("");
            _identificacaoPAFECF.AppendLine("** Lista de arquivos autenticados:");
            _identificacaoPAFECF.AppendLine(NomeArquivoListaArquivosAutenticadosPAF);
            _identificacaoPAFECF.AppendLine(Sistema.CodigoMD5ListaArquivosAutenticados);
            _identificacaoPAFECF.AppendLine("");
            _identificacaoPAFECF.AppendLine("Versão da ER PAF-ECF: " + CacheDados.VersaoEspecificacaoRequisitosPAFECF);
            _identificacaoPAFECF.AppendLine("Data de emissão do laudo: " + Sistema.InformacoesAplicativo.DataEmissaoLaudoCertificacaoPAFECF_PAFECF.ToString("dd/MM/yyyy"));

            string fabricante;
            List<string> numerosSerie;
            double gt;
            // The read result is ignored. On failure numerosSerie is the empty list set by the
            // reader, so the serial section prints only its title.
            LerDadosArquivoControleECF(out fabricante, out numerosSerie, out gt);

            _identificacaoPAFECF.AppendLine("");
            _identificacaoPAFECF.AppendLine("Numeros de série dos ECFs autorizados: ");
            foreach (string nSerie in numerosSerie)
                _identificacaoPAFECF.AppendLine(nSerie);

            ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialIdentificacaoPAFECF, _identificacaoPAFECF.ToString());

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Hashes a fixed executable name resolved against the current working directory. When an
        /// authenticated-files list is being generated and the required configuration file exists,
        /// a copy is first placed in the ArquivosListaMD5 folder.
        /// </summary>
        public static string ObterCodigosMD5PrincipalExecutavel()
        {
            string nomeArquivoExecutavel = "CFWin.exe";

            if (CacheDados.GerandoArquivoListaArquivosAutenticadosPAFECF && CacheDados.ExisteArquivoSemprePAFCFG)
            {
                System.IO.Directory.CreateDirectory(obterCaminhoPastaArquivosListaMD5());
                // Overwrites any earlier copy. CreateDirectory does nothing when the folder
                // already exists.
                System.IO.File.Copy(nomeArquivoExecutavel, System.IO.Path.Combine(obterCaminhoPastaArquivosListaMD5(), System.IO.Path.GetFileName(nomeArquivoExecutavel)), true);
            }

            return gerarMD5HashDeArquivo(nomeArquivoExecutavel);
        }

        /// <summary>
        /// ArquivosListaMD5 inside the fiscal files folder. It collects copies of every hashed file
        /// while the authenticated list is generated.
        /// </summary>
        private static string obterCaminhoPastaArquivosListaMD5()
        {
            return System.IO.Path.Combine(Util.PastaArquivosFiscais, "ArquivosListaMD5");
        }

        /// <summary>
        /// Returns a map from file name to hash for every authenticated file that can be found. The
        /// flag UsarDadosBeltaroParaPAFECF picks which fixed name list is used. Files found nowhere
        /// are left out instead of causing an error.
        /// </summary>
        public static Dictionary<string, string> ObterCodigosMD5DemaisArquivosAutenticadosPAFECF()
        {
            List<string> arquivosAutenticados = new List<string>();

            if (Sistema.InformacoesAplicativo.UsarDadosBeltaroParaPAFECF)
            {
                arquivosAutenticados.Add("Melnorel.RenlaZa.Business.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.ComunicacaoPFSOA.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.DAO.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.Data.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.ECF.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.Gaveta.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.ImpressoraCheques.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.ImpressoraNaoFiscal.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.Replicador.Business.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.Reports.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.SAT.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.TEFDedicado.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.TEFDiscado.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.UI.Controls.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.UI.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.UI.Resources.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.Util.dll");
                arquivosAutenticados.Add("ReplicadorCF.exe");
                arquivosAutenticados.Add("ConfigCFWin.exe");
                arquivosAutenticados.Add("UpdateCFWin.exe");
                arquivosAutenticados.Add("PDADesktop.exe");
                arquivosAutenticados.Add("BemaFI32.dll");
                arquivosAutenticados.Add("BemaMFD.dll");
                arquivosAutenticados.Add("BemaMFD2.dll");
                arquivosAutenticados.Add("BemaMFD3.dll");
                arquivosAutenticados.Add("AX6R32.dll");
                arquivosAutenticados.Add("libeay32.dll");
                arquivosAutenticados.Add("msvcr100.dll");
                arquivosAutenticados.Add("DarumaFrameWork.dll");
                arquivosAutenticados.Add("hwinterface.sys");
                arquivosAutenticados.Add("lebin.dll");
                arquivosAutenticados.Add("LeituraMFDBin.dll");
                arquivosAutenticados.Add("QrCode_DarumaFramework.dll");
                arquivosAutenticados.Add("InterfaceEpson.dll");
                arquivosAutenticados.Add("CONVECF.dll");
                arquivosAutenticados.Add("Swmfd.dll ");
            }
            else
            {
                arquivosAutenticados.Add("Melnorel.RenlaZa.Business.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.ComunicacaoPFSOA.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.Data.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.ECF.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.Gaveta.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.ImpressoraCheques.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.Replicador.Business.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.Reports.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.TEFDedicado.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.TEFDiscado.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.UI.Controls.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.UI.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.UI.Resources.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.Util.dll");

                
                arquivosAutenticados.Add("Melnorel.RenlaZa.DAO.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.ImpressoraNaoFiscal.dll");
                arquivosAutenticados.Add("Melnorel.RenlaZa.SAT.dll");

                arquivosAutenticados.Add("ReplicadorCF.exe");
                arquivosAutenticados.Add("ConfigCFWin.exe");
                arquivosAutenticados.Add("UpdateCFWin.exe");
                arquivosAutenticados.Add("PDADesktop.exe");
                arquivosAutenticados.Add("BemaFI32.dll");
                arquivosAutenticados.Add("BemaMFD.dll");
                arquivosAutenticados.Add("BemaMFD2.dll");
                arquivosAutenticados.Add("BEMADP32.dll");
                arquivosAutenticados.Add("sign_bema.dll");
                arquivosAutenticados.Add("AX6R32.dll");
                arquivosAutenticados.Add("libeay32.dll");
                arquivosAutenticados.Add("msvcr100.dll");
                arquivosAutenticados.Add("DarumaFrameWork.dll");
                arquivosAutenticados.Add("hwinterface.sys");
                arquivosAutenticados.Add("lebin.dll");
                arquivosAutenticados.Add("LeituraMFDBin.dll");
                arquivosAutenticados.Add("QrCode_DarumaFramework.dll");
                arquivosAutenticados.Add("InterfaceEpson.dll");
                arquivosAutenticados.Add("CONVECF.dll");
                arquivosAutenticados.Add("Swmfd.dll ");


            }

            // List<string>.Sort uses the current culture's default comparer. That order fixes the
            // dictionary order and therefore the report order.
            arquivosAutenticados.Sort();

            Dictionary<string, string> codigosMD5 = new Dictionary<string, string>();

            string arqCompletoPath = "";
            bool OK = false;

            // Names must stay unique in each list, because Dictionary.Add throws on a repeated
            // key.
            foreach (string arq in arquivosAutenticados)
            {
                OK = false;

                arqCompletoPath = arq;

                #region se o arquivo existir na pasta Config, copiá-lo para a pasta Bin
                // A copy in the Config folder replaces the one in the executable folder before
                // hashing. A failed copy is only logged and the existing file is hashed.
                if (System.IO.File.Exists(System.IO.Path.Combine(Util.PastaConfig, arq)))
                {
                    try
                    {
                        System.IO.File.Copy(System.IO.Path.Combine(Util.PastaConfig, arq), System.IO.Path.Combine(Util.PastaExecutavel, arq), true);
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.Erro, string.Format("ERRO ao tentar copiar o arquivo {0} da pasta Config para a Bin: {1}", arq, Util.GetExceptionDetails(ex)));
                    }
                }
                #endregion

                // The existence check resolves the bare name against the current working
                // directory, not Util.PastaExecutavel.
                if (System.IO.File.Exists(arq))
                    OK = true;
                else
                {
                    if (arq.ToLower() == "pfsoa.exe")
                    {
                        if (System.IO.File.Exists(@"\PFSOA\Bin\PFSOA.EXE"))
                        {
                            arqCompletoPath = System.IO.Path.GetFullPath(@"\PFSOA\Bin\PFSOA.EXE");
                            OK = true;
                        }
                    }

                    if (arq.ToLower() == "pfcbi.exe")
                    {
                        if (System.IO.File.Exists(@"\PFCBI\Bin\PFCBI.EXE"))
                        {
                            arqCompletoPath = System.IO.Path.GetFullPath(@"\PFCBI\Bin\PFCBI.EXE");
                            OK = true;
                        }
                    }

                    if (!OK)
                    {
                        // Last fallback is the Util folder beside the working directory. The full
                        // path is kept for hashing, but the dictionary key stays the bare name.
                        if (System.IO.File.Exists("..\\Util\\" + arq))
                        {
                            arqCompletoPath = System.IO.Path.GetFullPath("..\\Util\\" + arq);
                            OK = true;
                        }
                    }
                }

                if (!OK)
                {
                    //arquivos que estão faltando na lista não bloqueiam a abertura do caixa
                }
                else
                {
                    // The hash comes from gerarMD5HashDeArquivo on the resolved path.
                    string md5 = gerarMD5HashDeArquivo(arqCompletoPath);
                    codigosMD5.Add(arq, md5);

                    // Same copy-to-list-folder rule as for the main executable, using the file
                    // name of the resolved path.
                    if (CacheDados.GerandoArquivoListaArquivosAutenticadosPAFECF && CacheDados.ExisteArquivoSemprePAFCFG)
                    {
                        System.IO.Directory.CreateDirectory(obterCaminhoPastaArquivosListaMD5());
                        System.IO.File.Copy(arqCompletoPath, System.IO.Path.Combine(obterCaminhoPastaArquivosListaMD5(), System.IO.Path.GetFileName(arqCompletoPath)), true);
                    }
                }
            }

            return codigosMD5;
        }

        /// <summary>
        /// Lets the user pick products that have components and writes an 80-column text table of
        /// each product with its components and current stock. The file is then signed. Ends
        /// quietly when there are no such products or the selection is not confirmed.
        /// </summary>
        public static void GerarArquivoIndiceTecnicoProducao()
        {
            List<Data.Produto> _produtosComComponentes = Produto.RecuperarProdutosComComponentes();

            // An empty or missing list only informs the user. No file is written.
            if (Util.IsNullOrEmpty(_produtosComComponentes))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem mercadorias com índices técnicos de produção cadastrados, ou seja, não existem mercadorias de produção própria.", TiposMensagem.Informacao);
                return;
            }

            List<ColunaGridSelecao> _colunasGrid = new List<ColunaGridSelecao>();
            _colunasGrid.Add(new ColunaGridSelecao() { Descricao = "Código", Propriedade = "Id", TipoCampo = TiposCampoPesquisa.Numerico });
            _colunasGrid.Add(new ColunaGridSelecao() { Descricao = "Descrição", Propriedade = "Descricao", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 200 });

            RetornoComunicacaoUsuario _retornoSelecao = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Índice Téc. Produção", _colunasGrid, _produtosComComponentes, "Selecione os produtos para a geração do arquivo", true);
            // Any result other than OK, such as a cancelled selection, returns before anything is
            // written.
            if (_retornoSelecao.Resultado != TiposRetornoComunicacaoUsuario.OK)
                return;

            int _tamanhoLinha = 80;
            StringBuilder _arquivoIndiceTecnicoProducao = new StringBuilder();
            _arquivoIndiceTecnicoProducao.AppendLine("".PadRight(_tamanhoLinha, '='));
            // The title line combines the system name, version and current date and time, centred
            // on the 80-column width.
            _arquivoIndiceTecnicoProducao.AppendLine(Util.CentralizarTexto(Sistema.InformacoesAplicativo.NomeSistemaCertificacaoPAFECF + " " + Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados) + "    TABELA DE INDICE TECNICO DE PRODUCAO    " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), _tamanhoLinha));
            _arquivoIndiceTecnicoProducao.AppendLine("".PadRight(_tamanhoLinha, '='));
            _arquivoIndiceTecnicoProducao.AppendLine(string.Empty);

            // Relies on Conteudo being a List<object> of Produto. With any other type, "as" yields
            // null and Cast throws.
            List<Data.Produto> _produtosSelecionados = (_retornoSelecao.Conteudo as List<object>).Cast<Data.Produto>().ToList();

            foreach (Data.Produto _produto in _produtosSelecionados)
            {
                double _qtdEstoque = Produto.ConsultarEstoqueAtual(_produto.Id);

                // Descriptions are cut and padded to 40 characters and stock is shown with three
                // decimals right-aligned in 9 characters, so 12.5 becomes "   12.500".
                _arquivoIndiceTecnicoProducao.AppendLine(string.Format("PRODUTO: {0}-{1}    QTD. ESTOQUE: {2}", Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, _produto), Util.SubstringEx(_produto.Descricao, 40).PadRight(40), _qtdEstoque.ToString("0.000").PadLeft(9)));
                _arquivoIndiceTecnicoProducao.AppendLine("".PadRight(_tamanhoLinha, '-'));
                _arquivoIndiceTecnicoProducao.AppendLine("CODIGO INSUMO                                   UN  QTD.ITP* QTD. ESTOQUE");
                _arquivoIndiceTecnicoProducao.AppendLine("".PadRight(_tamanhoLinha, '-'));

                List<Componente> _componentesProduto = Produto.RecuperarComponentes(_produto);

                foreach (Componente _componente in _componentesProduto)
                {
                    // _qtdEstoque is reused for each component's stock, so after the inner loop it
                    // no longer holds the product's stock.
                    _qtdEstoque = Produto.ConsultarEstoqueAtual(_componente.ProdutoComponente.Id);

                    // Component row: Id right-aligned in 6 (42 becomes "    42"), a 40-character
                    // description, the unit acronym, then quantity and stock in 9 characters each
                    // with three decimals.
                    _arquivoIndiceTecnicoProducao.AppendLine(string.Format("{0} {1} {2} {3} {4}", _componente.ProdutoComponente.Id.ToString().PadLeft(6), Util.SubstringEx(_componente.ProdutoComponente.Descricao, 40).PadRight(40), _componente.ProdutoComponente.SiglaUnidadeMedida, _componente.Quantidade.ToString("0.000").PadLeft(9), _qtdEstoque.ToString("0.000").PadLeft(9)));
                }

                _arquivoIndiceTecnicoProducao.AppendLine(string.Empty);
                _arquivoIndiceTecnicoProducao.AppendLine(string.Empty);
            }

            _arquivoIndiceTecnicoProducao.AppendLine("* QTD.ITP = Quantidade do Indice Tecnico de producao");
            _arquivoIndiceTecnicoProducao.AppendLine(string.Empty);

            // Always the same file name in the fiscal files folder, and WriteAllText overwrites
            // any previous file.
            string NomeArquivo = Path.Combine(Util.PastaArquivosFiscais, "IndiceTecnicoProducao.txt");
            File.WriteAllText(NomeArquivo, _arquivoIndiceTecnicoProducao.ToString());
            // Signing receives the finished file path, so all content must be written before this
            // call.
            IncluirAssinaturaDigitalEAD(NomeArquivo);

            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O arquivo foi gerado em:\r\n" + NomeArquivo, TiposMensagem.Informacao);
        }

        /// <summary>
        /// Takes the nozzle and the start and end meter readings from the automation record. The
        /// quantity comes from the argument, not from the record.
        /// </summary>
        public static string ObterTextoReferenciaAbastecimento(AbastecimentoAutomacao abastecimentoAutomacao, double qtdVendida, TiposVenda? tipoCupom, FinalidadesAbastecimento? finalidadeAbastecimento)
        {
            return ObterTextoReferenciaAbastecimento(abastecimentoAutomacao.Bico, qtdVendida, abastecimentoAutomacao.EncerranteInicial, abastecimentoAutomacao.EncerranteFinal, tipoCupom, finalidadeAbastecimento);
        }

        /// <summary>
        /// Uses the pending entry's own quantity, no coupon type and no purpose.
        /// </summary>
        public static string ObterTextoReferenciaAbastecimento(AbastecimentoPendente abastecimentoPendente)
        {
            return ObterTextoReferenciaAbastecimento(abastecimentoPendente.Bico, abastecimentoPendente.Quantidade, abastecimentoPendente.EncerranteInicial, abastecimentoPendente.EncerranteFinal, null);
        }

        /// <summary>
        /// Forwards with utilizarNumeroBicoReferenteABomba set to false.
        /// </summary>
        public static string ObterTextoReferenciaAbastecimento(Data.Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, TiposVenda? tipoCupom)
        {
            return ObterTextoReferenciaAbastecimento(bico, quantidade, encerranteInicial, encerranteFinal, false, tipoCupom);
        }

        /// <summary>
        /// Same as the previous overload but keeps the fuelling purpose, with the pump-nozzle
        /// numbering flag set to false.
        /// </summary>
        public static string ObterTextoReferenciaAbastecimento(Data.Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, TiposVenda? tipoCupom, FinalidadesAbastecimento? finalidadeAbastecimento)
        {
            return ObterTextoReferenciaAbastecimento(bico, quantidade, encerranteInicial, encerranteFinal, false, tipoCupom, finalidadeAbastecimento);
        }

        public static string ObterTextoReferenciaAbastecimento(Data.Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, bool utilizarNumeroBicoReferenteABomba, TiposVenda? tipoCupom)
        {
            // Passes an extra false to the wider overload that takes one more boolean.
            return ObterTextoReferenciaAbastecimento(bico, quantidade, encerranteInicial, encerranteFinal, utilizarNumeroBicoReferenteABomba, tipoCupom, false);
        }
    }
}
