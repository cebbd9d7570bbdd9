/*
 * Keeps an encrypted control file in step with the Grand Total (GT) counter of the fiscal printer
 * (ECF), and provides PAF-ECF identification and audit output for a Fiscal partial class. The
 * write path reads the GT, rewrites the GT, manufacturer and serial-number lines of the decrypted
 * control file, and saves it. The validation path compares the printer's GT with the GT parsed
 * from that file and stops the point of sale (PDV) or enters query mode on a mismatch. The other
 * members compute MD5 codes of the authenticated binaries, print the identification report, write
 * the production technical index file, and forward fuel-dispense reference text overloads. The
 * file-reading and file-writing steps retry up to three times, 250 ms apart.
 */
#region Includes

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Calculadora;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

#endregion

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        #region Constantes e métodos

        /// <summary>
        /// Name of the encrypted manufacturer configuration file, resolved against
        /// Util.PastaExecutavel by LerDadosArquivoConfiguracaoFabricanteECF.
        /// </summary>
        public static readonly String NomeArquivoCriptografadoConfiguracaoFabricanteECFPAF = "BetaMelnorel.conf";

        /// <summary>
        /// Name of the list of authenticated files; the identification report prints it next to
        /// Sistema.CodigoMD5ListaArquivosAutenticados.
        /// </summary>
        public static readonly String NomeArquivoListaArquivosAutenticadosPAF = "ListaArquivosExecMD5.cfsol";

        /// <summary>
        /// Management-report index passed to ComunicacaoECF.ImprimirRelatorioGerencial when the
        /// identification report is printed; it must be set before that report is requested.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialIdentificacaoPAFECF { get; set; }

        /// <summary>
        /// Reads the GT from the printer itself and stores it; the value actually read comes back
        /// in novoGT.
        /// </summary>
        internal static void AtualizarControleTotalizadorGeralECF(out double novoGT)
        {
            AtualizarControleTotalizadorGeralECF(true, out novoGT, 0);
        }

        /// <summary>
        /// Stores a GT the caller has already read, so the printer is not queried again; the
        /// forwarded out value equals gtLidoDoECF and is discarded.
        /// </summary>
        internal static void AtualizarControleTotalizadorGeralECF(double gtLidoDoECF)
        {
            double novoGT;
            AtualizarControleTotalizadorGeralECF(false, out novoGT, gtLidoDoECF);
        }

        /// <summary>
        /// Passes empty manufacturer and serial strings, so only the GT line of the control file is
        /// rewritten.
        /// </summary>
        public static void AtualizarControleTotalizadorGeralECF(bool lerGTdoECF, out double novoGT, double gtLidoDoECF)
        {
            AtualizarConfiguracoesECF(lerGTdoECF, out novoGT, gtLidoDoECF, String.Empty, String.Empty);
        }

        /// <summary>
        /// Gets the new GT, then, only for the national-standard client outside console mode,
        /// rewrites the control file. Every failure is reported to the user and raises the PDV
        /// shutdown event instead of throwing.
        /// </summary>
        public static void AtualizarConfiguracoesECF(bool lerGTdoECF, out double novoGT, double gtLidoDoECF, String Fabricante, String NumeroSerie)
        {
            if (lerGTdoECF)
            {
                // On a read failure, novoGT keeps whatever ObterGT put in it, and the method
                // returns before the file is touched.
                if (!ComunicacaoECF.ObterGT(out novoGT))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível ler o Totalizador Geral do ECF. O PDV será encerrado.", TiposMensagem.Erro);
                    PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                    return;
                }
            }
            else
            {
                novoGT = gtLidoDoECF;
            }

            // In console mode or in a non-national-standard client, the GT is still read and
            // returned, but no control file is kept.
            if (Melnorel.RenlaZa.ECF.ControleECF.Console || !Sistema.VersaoClientePadraoNacional)
            {
                return;
            }

            // A missing file is only accepted if tratarAusenciaArquivoControleTotalizadorECF
            // returns true; here it returns false, so a missing control file always ends in the
            // shutdown message.
            if (!verificarExistenciaArquivoCriptografadoPAF() && !tratarAusenciaArquivoControleTotalizadorECF())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O controle do Totalizador Geral do ECF não foi encontrado. O PDV será encerrado.", TiposMensagem.Erro);
                PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                return;
            }

            // Retry loop: attempt 1 runs at once, attempts 2 and 3 each wait 250 ms first, so a
            // persistent error costs about 500 ms before giving up.
            int iTentativa = 0;
            bool erroOcorrido = false;
            String excecao = null;
            do
            {
                if (iTentativa > 0)
                    System.Threading.Thread.Sleep(250);
                iTentativa++;
                // Cleared each attempt so the message shown after the loop holds only the last
                // attempt's error.
                excecao = null;
                try
                {
                    String textoArquivoCriptografado = lerConteudoArquivoCriptografadoPAF();
                    // The decrypted text is handled line by line; lines that match none of the
                    // prefixes are copied unchanged, which keeps the order and the unknown content
                    // of the file.
                    String[] linhasArquivoDescripto = textoArquivoCriptografado.Split('\n');
                    List<String> linhasNovoArquivo = new List<String>();
                    foreach (String linha in linhasArquivoDescripto)
                    {
                        // The GT line is always replaced, written with "0.00" in the current
                        // culture; for example 1234.5 becomes "GT: 1234.50" (or "GT: 1234,50"
                        // under a comma-decimal culture).
                        if (linha.StartsWith("GT:"))
                            linhasNovoArquivo.Add("GT: " + novoGT.ToString("0.00"));
                        else if (!Melnorel.RenlaZa.Data.Util.IsNullOrTrimEmpty(Fabricante) && linha.StartsWith("Fabricante:"))
                            linhasNovoArquivo.Add("Fabricante: " + Fabricante);
                        else if (!Melnorel.RenlaZa.Data.Util.IsNullOrTrimEmpty(NumeroSerie) && linha.StartsWith("Numeros Serie:"))
                            linhasNovoArquivo.Add("Numeros Serie: " + NumeroSerie);
                        else
                            linhasNovoArquivo.Add(linha);
                    }

                    // Re-joined with "\n" to match the Split above, then encrypted and saved by
                    // GravarArquivoCriptografadoPAF.
                    GravarArquivoCriptografadoPAF(String.Join("\n", linhasNovoArquivo));

                    erroOcorrido = false;
                }
                catch (Exception e)
                {
                    erroOcorrido = true;
                    excecao = Util.GetExceptionDetails(e);
                    Util.GerarLog(TiposLog.Erro, "ERRO NA ATUALIZAÇÃO DO CONTROLE DE GT DO ECF: " + excecao + " (tentativa " + iTentativa + ")");
                }

            } while (erroOcorrido && iTentativa < 3);

            // Reached only after three failed attempts; excecao then holds the details of the
            // third one.
            if (erroOcorrido)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve um erro na atualização do controle do Totalizador Geral do ECF. O PDV será encerrado." + 
                    "\r\n\r\nDetalhes: " + (excecao ?? "NULL"), 
                    TiposMensagem.Erro
                );
                PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                return;
            }
        }

        private static bool tratarAusenciaArquivoControleTotalizadorECF()
        {
            return false;
        }

        /// <summary>
        /// Returns true when the printer GT matches the control file or the mismatch is explained
        /// by an interrupted operation. Each failure either switches to query mode and asks the
        /// user (permitirModoConsultaEmCasoDivergencia) or shows an error; in both cases it returns
        /// false and may raise the shutdown event.
        /// </summary>
        internal static bool ValidarGTECF(bool permitirModoConsultaEmCasoDivergencia, bool dispararEventoEncerramentoPDV)
        {
            // Same bypass as the write path: without a kept control file there is nothing to
            // compare.
            if (Melnorel.RenlaZa.ECF.ControleECF.Console || !Sistema.VersaoClientePadraoNacional)
                return true;
            // Once query mode is on, every later call returns true at once; the failure branches
            // below set it, so a second validation after a divergence does not ask again.
            if (Sistema.ModoConsulta)
                return true;           
            
            bool retorno = false;

            if (!verificarExistenciaArquivoCriptografadoPAF() && !tratarAusenciaArquivoControleTotalizadorECF())
            {
                if (permitirModoConsultaEmCasoDivergencia)
                {
                    // Query mode is switched on before the question is asked;
                    // PerguntarModoConsulta reports the user's choice through retorno.
                    Sistema.ModoConsulta = true;
                    Data.CacheDados.ComunicacaoUsuario.PerguntarModoConsulta("O controle do Totalizador Geral do ECF não foi encontrado.", ref retorno);
                    if (!retorno)
                    {
                        // The user declined query mode: cash-register entry is aborted, and the
                        // PDV is shut down only if the caller asked for it.
                        Sistema.AbortarEntradaCaixa = true;
                        if (dispararEventoEncerramentoPDV)
                            PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                        return false;
                    }
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O controle do Totalizador Geral do ECF não foi encontrado. O PDV será encerrado.", TiposMensagem.Erro);
                    Sistema.AbortarEntradaCaixa = true;
                    if (dispararEventoEncerramentoPDV)
                        PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                }
                // Also reached when the user accepted query mode, so the caller still sees false
                // while Sistema.ModoConsulta stays true.
                return false;
            }

            double gtECF;
            // Second check, after the file check: the GT is read live from the printer, with the
            // same choice between query mode and shutdown on failure.
            if (!ComunicacaoECF.ObterGT(out gtECF))
            {
                if (permitirModoConsultaEmCasoDivergencia)
                {
                    Sistema.ModoConsulta = true;
                    Data.CacheDados.ComunicacaoUsuario.PerguntarModoConsulta("Não foi possível ler o Totalizador Geral do ECF.", ref retorno);
                    if (!retorno)
                    {
                        Sistema.AbortarEntradaCaixa = true;
                        if (dispararEventoEncerramentoPDV)
                            PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                        return false;
                    }
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível ler o Totalizador Geral do ECF. O PDV será encerrado.", TiposMensagem.Erro);
                    Sistema.AbortarEntradaCaixa = true;
                    if (dispararEventoEncerramentoPDV)
                        PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                }
                return false;
            }

            String fabricante;
            List<String> numerosSerie;
            double gtArquivo;
            // The success flag is not checked; if the file cannot be read, gtArquivo stays 0 and
            // is compared as such.
            LerDadosArquivoControleECF(out fabricante, out numerosSerie, out gtArquivo);

            if (gtArquivo != gtECF)
            {
                //No caso de haver queda de energia elétrica ou de sistema durante a geração de um CF que impacte o GT, muitas vezes 
                //o PDV não chega a gravar os arquivos fiscais do CF, ficando apenas com o arquivo fiscal do último CF, para 
                //impedir o uso do PDV dizendo que o GT do arquivo difere do ECF, verificamos então se a diferença do GT do Arquivo
                //pro GT do ECF é igual ao valor da operaçao que falta ser gravado (se o sistema estiver recuperando uma operação que caiu), e atualizamos o arquivo fiscal
                Double diffValorArqControle = Math.Abs(Math.Round(gtECF - gtArquivo, 2));
                // The pending value comes from the general system information ValorImpactoGT_ECF;
                // its absolute value is taken, so a stored sign does not matter.
                Double valOperacaoEmAndamento = Math.Abs(Util.ToDouble(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ValorImpactoGT_ECF)));

                if (Math.Abs(diffValorArqControle - valOperacaoEmAndamento) < .01)
                {
                    Util.GerarLog(TiposLog.Erro, String.Format(
                        "Recuperando sistema após queda durante operação que impacta o GT do ECF => Arq: {0:0.00} / ECF: {1:0.00} / Valor operação incompleta: {2:0.00}",
                        gtArquivo, gtECF, valOperacaoEmAndamento
                    ));
                    return true;
                }

                // Real divergence: the message carries both GTs, and the log also records the
                // selected printer's serial number, its manufacturer and the full decrypted
                // control file for diagnosis.
                String msg = String.Format("Há uma divergência entre o GT do ECF conectado ({0:0.00}) e o GT armazenado no controle criptografado ({1:0.00}).", gtECF, gtArquivo);
                Util.GerarLog(TiposLog.Erro, "ERRO: " + msg);
                Util.GerarLog(TiposLog.Erro, "Número de série do ECF selecionado: " + ControleECF.ComunicacaoECF.ObterNumeroSerieECF());
                Util.GerarLog(TiposLog.Erro, "Fabricante do ECF selecionado: " + ControleECF.ComunicacaoECF.ObterFabricanteECF());
                Util.GerarLog(TiposLog.Erro, "Conteúdo do arquivo criptografado: " + Environment.NewLine + lerConteudoArquivoCriptografadoPAF());
                if (permitirModoConsultaEmCasoDivergencia)
                {
                    Sistema.ModoConsulta = true;
                    Data.CacheDados.ComunicacaoUsuario.PerguntarModoConsulta(msg, ref retorno);                
                    if (!retorno)
                    {
                        Sistema.AbortarEntradaCaixa = true;
                        if (dispararEventoEncerramentoPDV)
                            PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                        return false;
                    }
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Erro);
                    Sistema.AbortarEntradaCaixa = true;
                    if (dispararEventoEncerramentoPDV)
                        PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first line of the decrypted manufacturer configuration file; fabricante
        /// stays empty and false is returned if the file is missing or all three read attempts
        /// fail.
        /// </summary>
        public static bool LerDadosArquivoConfiguracaoFabricanteECF(out String fabricante)
        {
            fabricante = String.Empty;

            String arquivoConfiguracao = Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoConfiguracaoFabricanteECFPAF);

            if (!File.Exists(arquivoConfiguracao))
            {
                Util.GerarLog(TiposLog.Erro, "ERRO: Não foi encontrado o arquivo " + arquivoConfiguracao);
                return false;
            }

            int iTentativa = 0;
            bool erroOcorrido = false;
            String excecao = null;
            do
            {
                if (iTentativa > 0)
                    System.Threading.Thread.Sleep(250);
                iTentativa++;
                excecao = null;
                try
                {
                    String textoCriptografado = File.ReadAllText(arquivoConfiguracao);
                    // Decrypted with Constantes.ChaveCriptografiaDados; a wrong key or corrupt
                    // content surfaces as an exception and triggers another attempt.
                    String textoDescriptografado = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, textoCriptografado);
                    String[] linhasArquivoDescripto = textoDescriptografado.Split('\n');
                    if (linhasArquivoDescripto.Length > 0)
                        fabricante = linhasArquivoDescripto[0];

                    erroOcorrido = false;
                }
                catch (Exception e)
                {
                    erroOcorrido = true;
                    excecao = Util.GetExceptionDetails(e);
                    Util.GerarLog(TiposLog.Erro, "ERRO NA LEITURA DO ARQUIVO DE CONFIGURAÇÃO DO FABRICANTE DO ECF: " + excecao);
                }

            } while (erroOcorrido && iTentativa < 3);

            return !erroOcorrido;
        }

        /// <summary>
        /// Parses the decrypted control file into manufacturer, serial-number list and GT. The out
        /// values are set to defaults first, so callers get an empty string, an empty list and 0
        /// when the file is missing or unreadable.
        /// </summary>
        public static bool LerDadosArquivoControleECF(out String fabricante, out List<String> numerosSerie, out double gt)
        {
            fabricante = String.Empty;
            numerosSerie = new List<String>();
            gt = 0;

            if (!verificarExistenciaArquivoCriptografadoPAF())
            {
                Util.GerarLog(TiposLog.Erro, "ERRO: Não foi encontrado o arquivo criptografado do PAF");
                // With the fallback returning false, a missing file returns false right after the
                // log entry.
                if (!tratarAusenciaArquivoControleTotalizadorECF())
                    return false;
            }

            int iTentativa = 0;
            bool erroOcorrido = false;
            String excecao = null;
            do
            {
                if (iTentativa > 0)
                    System.Threading.Thread.Sleep(250);
                iTentativa++;                
                excecao = null;
                try
                {
                    String textoArquivoCriptografado = lerConteudoArquivoCriptografadoPAF();                    
                    String[] linhasArquivoDescripto = textoArquivoCriptografado.Split('\n');
                    foreach (String linha in linhasArquivoDescripto)
                    {
                        // The text after the prefix is kept as is, so the space written by the
                        // update path ("Fabricante: X") stays at the start of fabricante.
                        if (linha.StartsWith("Fabricante:"))
                            fabricante = linha.Substring("Fabricante:".Length);
                        else if (linha.StartsWith("Numeros Serie:"))
                            numerosSerie = linha.Substring("Numeros Serie:".Length).Trim().Split(new [] { "|#|" }, StringSplitOptions.None).ToList();
                        else if (linha.StartsWith("GT:"))
                            gt = Util.ToDouble(linha.Substring("GT:".Length));
                    }

                    erroOcorrido = false;
                }
                catch (Exception e)
                {
                    erroOcorrido = true;
                    excecao = Util.GetExceptionDetails(e);
                    Util.GerarLog(TiposLog.Erro, "ERRO NA LEITURA DO ARQUIVO DE CONTROLE DE ECF: " + excecao);                                        
                }

            } while (erroOcorrido && iTentativa < 3);

            return !erroOcorrido;
        }

        /// <summary>
        /// Deve ser utilizado apenas em ambiente PAF-ECF
        /// </summary>
        public static List<AbastecimentoPendente> AcertarHashCodeAbastecimentos(List<AbastecimentoPendente> abastecimentosPendentes)
        {
            if (!CacheDados.UFAdotaPAFECF)
                return abastecimentosPendentes;

            List<AbastecimentoPendente> abastecimentosPendentesRetorno = new List<AbastecimentoPendente>();

            foreach (AbastecimentoPendente ap in abastecimentosPendentes)
            {
                // Only entries without a linked automation record (null or Id 0) are completed;
                // entries that already have one pass through untouched.
                if (ap.AbastecimentoAutomacao == null || ap.AbastecimentoAutomacao.Id == 0)
                {
                    AbastecimentoAutomacao abastecimentoAutomacao = Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(ap);
                    ap.AbastecimentoAutomacao = abastecimentoAutomacao;
                    // Customer and employee objects with Id 0 are dropped to null so only
                    // persisted references remain on the completed entry.
                    if (ap.ClienteConveniado != null && ap.ClienteConveniado.Id == 0)
                        ap.ClienteConveniado = null;
                    if (ap.Funcionario != null && ap.Funcionario.Id == 0)
                        ap.Funcionario = null;
                }

                abastecimentosPendentesRetorno.Add(ap);
            }

            return abastecimentosPendentesRetorno;
        }

        /// <summary>
        /// Builds the 'Identificação do PAF-ECF' text (report number, developer data, executable
        /// and other MD5 codes, list-file MD5, authorized serial numbers) and prints it as a
        /// management report on the printer.
        /// </summary>
        public static void ImprimirRelatorioGerencialIdentificacaoPAFECF()
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório 'Identificação do PAF-ECF'");

            StringBuilder textoRelatorio = new StringBuilder();
            textoRelatorio.AppendLine("");
            textoRelatorio.AppendLine("Número do Laudo: " + Sistema.InformacoesAplicativo.NumeroLaudoCertificacaoPAFECF_PAFECF);
            textoRelatorio.AppendLine("");
            // Headings are centered to 48 columns, the line width this report is laid out for.
            textoRelatorio.AppendLine(Util.CentralizarTexto("*** Identificação da empresa desenvolvedora ***", 48));
            textoRelatorio.AppendLine("CNPJ: " + Util.FormatarCNPJ(Sistema.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF));
            textoRelatorio.AppendLine(Sistema.InformacoesAplicativo.RazaoSocialSoftwareHouse_PAFECF);
            textoRelatorio.AppendLine(Sistema.InformacoesAplicativo.EnderecoSoftwareHouse_PAFECF);
            textoRelatorio.AppendLine(Sistema.InformacoesAplicativo.BairroSoftwareHouse_PAFECF + " - " + Sistema.InformacoesAplicativo.CidadeSoftwareHouse_PAFECF + "/" + Sistema.InformacoesAplicativo.UFSoftwareHouse_PAFECF);
            textoRelatorio.AppendLine(Sistema.InformacoesAplicativo.TelefoneSoftwareHouse_PAFECF);
            textoRelatorio.AppendLine("Contato: " + Sistema.InformacoesAplicativo.NomeContatoSoftwareHouse_PAFECF);
            textoRelatorio.AppendLine("");
            textoRelatorio.AppendLine(Util.CentralizarTexto("*** Identificação do PAF-ECF ***", 48));
            textoRelatorio.AppendLine("Nome: " + Sistema.InformacoesAplicativo.NomeSistemaCertificacaoPAFECF);
            textoRelatorio.AppendLine("Versão: " + Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados));
            textoRelatorio.AppendLine("");
            textoRelatorio.AppendLine("** Principal arquivo executável:");
            textoRelatorio.AppendLine(Util.NomeArquivoExecutavel);
            textoRelatorio.AppendLine(Sistema.CodigoMD5PrincipalExecutavel);
            textoRelatorio.AppendLine("");

            textoRelatorio.AppendLine("** Demais arquivos autenticados: ");
            // One name line and one MD5 line per authenticated file, in the order the Sistema
            // dictionary enumerates them.
            foreach (KeyValuePair<String, String> kvp in Sistema.CodigosMD5DemaisArquivosAutenticados)
            {
                textoRelatorio.AppendLine(kvp.Key);
                textoRelatorio.AppendLine(kvp.Value);
            }
            textoRelatorio.AppendLine("");

            textoRelatorio.AppendLine("** Lista de arquivos autenticados:");
            textoRelatorio.AppendLine(NomeArquivoListaArquivosAutenticadosPAF);
            textoRelatorio.AppendLine(Sistema.CodigoMD5ListaArquivosAutenticados);
            textoRelatorio.AppendLine("");

            textoRelatorio.AppendLine("Versão da ER PAF-ECF: " + CacheDados.VersaoEspecificacaoRequisitosPAFECF);
            textoRelatorio.AppendLine("Data de emissão do laudo: " + Sistema.InformacoesAplicativo.DataEmissaoLaudoCertificacaoPAFECF_PAFECF.ToString("dd/MM/yyyy"));
            String fabricanteArquivoEcfPAF;
            List<String> numerosSerie;
            double gt;
            // Only the serial numbers are used here; if the control file cannot be read the list
            // is empty and the section prints just its heading.
            LerDadosArquivoControleECF(out fabricanteArquivoEcfPAF, out numerosSerie, out gt);
            textoRelatorio.AppendLine("");
            textoRelatorio.AppendLine("Numeros de série dos ECFs autorizados: ");
            foreach (String numeroSerie in numerosSerie)
                textoRelatorio.AppendLine(numeroSerie);

            // The status message is hidden only after the printer call returns.
            Melnorel.RenlaZa.ECF.ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialIdentificacaoPAFECF, textoRelatorio.ToString());

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Returns the MD5 of the main executable, opened by a relative name, so it is resolved
        /// against the current working directory.
        /// </summary>
        public static String ObterCodigosMD5PrincipalExecutavel()
        {
            String nomeArquivo = "CFWin.exe";

            //Início das operações do modo "Geração de Arquivo Fiscal"
            if (CacheDados.GerandoArquivoListaArquivosAutenticadosPAFECF && CacheDados.ExisteArquivoSemprePAFCFG)
            {
                Directory.CreateDirectory(obterCaminhoPastaArquivosListaMD5());
                File.Copy(nomeArquivo, Path.Combine(obterCaminhoPastaArquivosListaMD5(), Path.GetFileName(nomeArquivo)), true);
            }
            //Fim de "Geração de Arquivo Fiscal"

            return gerarMD5HashDeArquivo(nomeArquivo);
        }

        /// <summary>
        /// Folder inside the fiscal-files folder that gathers copies of every hashed file during
        /// list generation.
        /// </summary>
        private static String obterCaminhoPastaArquivosListaMD5()
        {
            return Path.Combine(Util.PastaArquivosFiscais, "ArquivosListaMD5");
        }

        /// <summary>
        /// Maps each authenticated file name to its MD5 code. The flag UsarDadosBeltaroParaPAFECF
        /// picks one of two fixed name lists; files not found anywhere are left out of the result.
        /// </summary>
        public static Dictionary<String, String> ObterCodigosMD5DemaisArquivosAutenticadosPAFECF()
        {
            List<String> nomeArquivos = new List<string>();
            if (Sistema.InformacoesAplicativo.UsarDadosBeltaroParaPAFECF)
            {
                nomeArquivos.Add("Melnorel.RenlaZa.Business.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.ComunicacaoPFSOA.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.DAO.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.Data.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.ECF.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.Gaveta.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.ImpressoraCheques.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.ImpressoraNaoFiscal.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.Replicador.Business.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.Reports.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.SAT.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.TEFDedicado.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.TEFDiscado.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.UI.Controls.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.UI.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.UI.Resources.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.Util.dll");
                nomeArquivos.Add("ReplicadorCF.exe");
                nomeArquivos.Add("ConfigCFWin.exe");
                nomeArquivos.Add("UpdateCFWin.exe");
                nomeArquivos.Add("PDADesktop.exe");
                nomeArquivos.Add("BemaFI32.dll");
                nomeArquivos.Add("BemaMFD.dll");
                nomeArquivos.Add("BemaMFD2.dll");
                nomeArquivos.Add("BemaMFD3.dll");
                nomeArquivos.Add("AX6R32.dll");
                nomeArquivos.Add("libeay32.dll");
                nomeArquivos.Add("msvcr100.dll");
                nomeArquivos.Add("DarumaFrameWork.dll");
                nomeArquivos.Add("hwinterface.sys");
                nomeArquivos.Add("lebin.dll");
                nomeArquivos.Add("LeituraMFDBin.dll");
                nomeArquivos.Add("QrCode_DarumaFramework.dll");
                nomeArquivos.Add("InterfaceEpson.dll");
                nomeArquivos.Add("CONVECF.dll");
                nomeArquivos.Add("Swmfd.dll ");
            }
            else
            {
                nomeArquivos.Add("Melnorel.RenlaZa.Business.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.ComunicacaoPFSOA.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.Data.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.ECF.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.Gaveta.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.ImpressoraCheques.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.Replicador.Business.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.Reports.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.TEFDedicado.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.TEFDiscado.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.UI.Controls.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.UI.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.UI.Resources.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.Util.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.DAO.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.ImpressoraNaoFiscal.dll");
                nomeArquivos.Add("Melnorel.RenlaZa.SAT.dll");
                nomeArquivos.Add("ReplicadorCF.exe");
                nomeArquivos.Add("ConfigCFWin.exe");
                nomeArquivos.Add("UpdateCFWin.exe");
                nomeArquivos.Add("PDADesktop.exe");
                nomeArquivos.Add("BemaFI32.dll");
                nomeArquivos.Add("BemaMFD.dll");
                nomeArquivos.Add("BemaMFD2.dll");
                nomeArquivos.Add("BEMADP32.dll");
                nomeArquivos.Add("sign_bema.dll");
                nomeArquivos.Add("AX6R32.dll");
                nomeArquivos.Add("libeay32.dll");
                nomeArquivos.Add("msvcr100.dll");
                nomeArquivos.Add("DarumaFrameWork.dll");
                nomeArquivos.Add("hwinterface.sys");
                nomeArquivos.Add("lebin.dll");
                nomeArquivos.Add("LeituraMFDBin.dll");
                nomeArquivos.Add("QrCode_DarumaFramework.dll");
                nomeArquivos.Add("InterfaceEpson.dll");
                nomeArquivos.Add("CONVECF.dll");
                nomeArquivos.Add("Swmfd.dll ");
            }

            // Sorting gives a fixed processing order regardless of how the list above was built.
            nomeArquivos.Sort();

            Dictionary<String, String> result = new Dictionary<string, string>();

            String caminhoCompletoArquivo = String.Empty;
            bool arquivoEncontrado = false;
            foreach (String nomeArquivo in nomeArquivos)
            {
                arquivoEncontrado = false;
                caminhoCompletoArquivo = nomeArquivo;

                // A copy in the Config folder takes precedence: it overwrites the one in the
                // executable folder before hashing; a failed copy is only logged, and the existing
                // file is hashed.
                if (File.Exists(Path.Combine(Util.PastaConfig, nomeArquivo)))
                {
                    try
                    {
                        File.Copy(Path.Combine(Util.PastaConfig, nomeArquivo), Path.Combine(Util.PastaExecutavel, nomeArquivo), true);
                    }
                    catch (Exception e)
                    {
                        Util.GerarLog(TiposLog.Erro, String.Format("ERRO ao tentar copiar o arquivo {0} da pasta Config para a Bin: {1}", nomeArquivo, Util.GetExceptionDetails(e)));
                    }
                }                

                // Lookup order: the bare name in the working directory, then the two special
                // absolute paths, then ..\Util\ relative to the working directory.
                if (File.Exists(nomeArquivo))
                    arquivoEncontrado = true;
                else
                {
                    if (nomeArquivo.ToLower() == "pfsoa.exe" && File.Exists("\\PFSOA\\Bin\\PFSOA.EXE"))
                    {
                        caminhoCompletoArquivo = Path.GetFullPath("\\PFSOA\\Bin\\PFSOA.EXE");
                        arquivoEncontrado = true;
                    }
                    if (nomeArquivo.ToLower() == "pfcbi.exe" && File.Exists("\\PFCBI\\Bin\\PFCBI.EXE"))
                    {
                        caminhoCompletoArquivo = Path.GetFullPath("\\PFCBI\\Bin\\PFCBI.EXE");
                        arquivoEncontrado = true;
                    }
                    
                    // Checked only when no earlier location matched, so a found path is not
                    // replaced.
                    if (!arquivoEncontrado && File.Exists(@"..\Util\" + nomeArquivo))
                    {
                        caminhoCompletoArquivo = Path.GetFullPath(@"..\Util\" + nomeArquivo);
                        arquivoEncontrado = true;
                    }
                }
                                    
                if (arquivoEncontrado)
                {
                    // The dictionary key stays the bare name even when the file was found under
                    // another path; only caminhoCompletoArquivo carries the location.
                    String codigoMD5 = gerarMD5HashDeArquivo(caminhoCompletoArquivo);
                    result.Add(nomeArquivo, codigoMD5);

                    //Início das operações do modo "Geração de Arquivo Fiscal"                    
                    if (CacheDados.GerandoArquivoListaArquivosAutenticadosPAFECF && CacheDados.ExisteArquivoSemprePAFCFG)
                    {
                        Directory.CreateDirectory(obterCaminhoPastaArquivosListaMD5());
                        File.Copy(caminhoCompletoArquivo, Path.Combine(obterCaminhoPastaArquivosListaMD5(), Path.GetFileName(caminhoCompletoArquivo)), true);
                    }
                    //Fim de "Geração de Arquivo Fiscal"
                }
            }              

            return result;
        }

        /// <summary>
        /// Lists products with production components, lets the user pick some, and writes an
        /// 80-column text table of each product and its components with current stock into
        /// IndiceTecnicoProducao.txt in the fiscal-files folder.
        /// </summary>
        public static void GerarArquivoIndiceTecnicoProducao()
        {
            List<Produto> produtos = Produto.RecuperarProdutosComComponentes();

            // No products with components means nothing to select, so the user is warned and no
            // file is written.
            if (Melnorel.RenlaZa.Data.Util.IsNullOrEmpty(produtos))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem mercadorias com índices técnicos de produção cadastrados, ou seja, " + 
                    "não existem mercadorias de produção própria.", Data.Enum.TiposMensagem.Aviso
                );
                return;
            }

            List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
            colunas.Add(new ColunaGridSelecao() { Descricao = "Código", Propriedade = "Id", TipoCampo = TiposCampoPesquisa.Numerico });
            colunas.Add(new ColunaGridSelecao()
            {
                Descricao = "Descrição",
                Propriedade = "Descricao",
                TipoCampo = TiposCampoPesquisa.Texto,                
                LarguraMinima = 200
            });

            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Índice Téc. Produção",
                colunas, produtos, "Selecione os produtos para a geração do arquivo", true
            );

            // Any result other than OK (for example a cancelled grid) ends the method without
            // writing a file.
            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                return;

            // Ruler lines and the centered title use this width; the column headings below are
            // laid out to it by hand.
            int larguraLinha = 80;
            StringBuilder arquivo = new StringBuilder();
            arquivo.AppendLine(new string('=', larguraLinha));
            arquivo.AppendLine(Util.CentralizarTexto(
                String.Format("{0} {1}    TABELA DE INDICE TECNICO DE PRODUCAO    {2:dd/MM/yyyy HH:mm}", 
                    Sistema.InformacoesAplicativo.NomeSistemaCertificacaoPAFECF, Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados), DateTime.Now), 
                larguraLinha)
            );
            arquivo.AppendLine(new string('=', larguraLinha));
            arquivo.AppendLine(string.Empty);
            // The grid returns the selected objects as a List<object>; each entry is used as a
            // Produto.
            foreach (Produto produto in retorno.Conteudo as List<object>)
            {
                Double estoque = Produto.ConsultarEstoqueAtual(produto.Id);

                // The fiscal code comes from Venda.ObterCodigoFiscalItem; description is cut by
                // SubstringEx and padded to 40, stock formatted with three decimals and
                // left-padded to 9, for example 12.5 becomes "   12.500".
                arquivo.AppendLine(String.Format("PRODUTO: {0}-{1}    QTD. ESTOQUE: {2}",
                    Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, produto),                    
                    Util.SubstringEx(produto.Descricao, 40).PadRight(40),
                    estoque.ToString("0.000").PadLeft(9)
                ));
                arquivo.AppendLine(new string('-', larguraLinha));
                arquivo.AppendLine("CODIGO INSUMO                                   UN  QTD.ITP* QTD. ESTOQUE");
                arquivo.AppendLine(new string('-', larguraLinha));

                List<Componente> nucleoProducao = Produto.RecuperarComponentes(produto);

                foreach (Componente componente in nucleoProducao)
                {
                    estoque = Produto.ConsultarEstoqueAtual(componente.ProdutoComponente.Id);
                    
                    // Component rows: Id right-aligned in 6, description padded to 40, unit, ITP
                    // quantity and current stock each formatted like the product line.
                    arquivo.AppendLine(String.Format("{0} {1} {2} {3} {4}",
                        componente.ProdutoComponente.Id.ToString().PadLeft(6),
                        Util.SubstringEx(componente.ProdutoComponente.Descricao, 40).PadRight(40),
                        componente.ProdutoComponente.SiglaUnidadeMedida,
                        componente.Quantidade.ToString("0.000").PadLeft(9),
                        estoque.ToString("0.000").PadLeft(9)
                    ));
                }
                arquivo.AppendLine(string.Empty);
                arquivo.AppendLine(string.Empty);
            }

            arquivo.AppendLine("* QTD.ITP = Quantidade do Indice Tecnico de producao");
            arquivo.AppendLine(string.Empty);

            String pastaINDTECProd = Path.Combine(Util.PastaArquivosFiscais, "IndiceTecnicoProducao.txt");
            // The file is written in full, replacing any earlier one, before
            // IncluirAssinaturaDigitalEAD is given its path, so that call works on the final
            // content.
            File.WriteAllText(pastaINDTECProd, arquivo.ToString());

            IncluirAssinaturaDigitalEAD(pastaINDTECProd);

            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O arquivo foi gerado em:\r\n" + pastaINDTECProd, Data.Enum.TiposMensagem.Aviso);
        }

        /// <summary>
        /// Unpacks nozzle and opening and closing meter readings from the automation record and
        /// forwards them with the quantity actually sold, not the dispensed one.
        /// </summary>
        public static String ObterTextoReferenciaAbastecimento(AbastecimentoAutomacao abastecimentoAutomacao, double qtdVendida, TiposVenda? tipoCupom, FinalidadesAbastecimento? finalidadeAbastecimento)
        {
            return ObterTextoReferenciaAbastecimento(abastecimentoAutomacao.Bico, qtdVendida, abastecimentoAutomacao.EncerranteInicial, abastecimentoAutomacao.EncerranteFinal, tipoCupom, finalidadeAbastecimento);
        }

        /// <summary>
        /// Uses the pending entry's own quantity and readings, with no coupon type or purpose.
        /// </summary>
        public static String ObterTextoReferenciaAbastecimento(AbastecimentoPendente abastecimentoPendente)
        {
            return ObterTextoReferenciaAbastecimento(abastecimentoPendente.Bico, abastecimentoPendente.Quantidade, abastecimentoPendente.EncerranteInicial, abastecimentoPendente.EncerranteFinal, null);
        }

        /// <summary>
        /// The chain below fills missing arguments with defaults: false for
        /// utilizarNumeroBicoReferenteABomba and, further down, false or the given purpose.
        /// </summary>
        public static String ObterTextoReferenciaAbastecimento(Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, TiposVenda? tipoCupom)
        {
            return ObterTextoReferenciaAbastecimento(bico, quantidade, encerranteInicial, encerranteFinal, false, tipoCupom);
        }

        public static String ObterTextoReferenciaAbastecimento(Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, TiposVenda? tipoCupom, FinalidadesAbastecimento? finalidadeAbastecimento)
        {
            return ObterTextoReferenciaAbastecimento(bico, quantidade, encerranteInicial, encerranteFinal, false, tipoCupom, finalidadeAbastecimento);
        }

        public static String ObterTextoReferenciaAbastecimento(Bico bico, double quantidade, double encerranteInicial, double encerranteFinal, bool utilizarNumeroBicoReferenteABomba, TiposVenda? tipoCupom)
        {
            return ObterTextoReferenciaAbastecimento(bico, quantidade, encerranteInicial, encerranteFinal, utilizarNumeroBicoReferenteABomba, tipoCupom, false);
        }

        #endregion
    }
}
