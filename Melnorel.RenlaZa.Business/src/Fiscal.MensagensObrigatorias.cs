/*
 * Builds the fiscal evidence list of certified program files, guards the main executable against a
 * changed hash, reports the fiscal printer setup and composes the state-mandated receipt text. The
 * list generator writes N1, N2, one N3 per file and an N9 trailer through gerarArquivo, hashes the
 * written file and merges that hash with the 4-digit version and executable hash into the
 * encrypted content handled by lerConteudoArquivoCriptografadoPAF and
 * GravarArquivoCriptografadoPAF. The list hash it caches in Sistema and CacheDados is what
 * IncluirMensagensObrigatorias later prints as the "MD-5:" receipt line, so the list must be
 * generated before that line can appear. The remaining helpers map maker names, tax situations and
 * CST codes to the short codes the fiscal layouts expect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Melnorel.RenlaZa.Business.ArquivosFiscais;
using static Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.Data;
using System.Windows;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        /// <summary>
        /// Gera o arquivo de texto com a lista de arquivos autenticados
        /// </summary>
        /// <returns></returns>
        private static bool gerarArquivoListaArquivosAutenticadosPAFECF()
        {
            // linha collects a human-readable evidence log in parallel with the fiscal records: a
            // 96-column banner, one line per hashed file and a closing summary, appended to a file
            // only after the encrypted content is rewritten.
            string linha = string.Empty;
            if (!Directory.Exists(Util.PastaArquivosFiscais))
                Directory.CreateDirectory(Util.PastaArquivosFiscais);

            // Records are written in the order they are added, so the layout is fixed: N1
            // software-house header, N2 certification and version, the executable's N3, the other
            // files' N3s and the N9 trailer with the count.
            List<LinhaArquivoFiscal> linhasArquivoFiscal = new List<LinhaArquivoFiscal>();

            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "N1"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Sistema.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Sistema.InformacoesAplicativo.IE_SoftwareHouse_PAFECF));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Sistema.InformacoesAplicativo.IM_SoftwareHouse_PAFECF));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, Sistema.InformacoesAplicativo.RazaoSocialSoftwareHouse_PAFECF));

            linhasArquivoFiscal.Add(linhaArquivoFiscal);

            linhaArquivoFiscal = new LinhaArquivoFiscal();
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "N2"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, Sistema.InformacoesAplicativo.NumeroLaudoCertificacaoPAFECF_PAFECF));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, Sistema.InformacoesAplicativo.NomeSistemaCertificacaoPAFECF));
            // The version shown here uses NumeroDigitosVersaoApresentados digits, while the
            // encrypted content always stores and compares a 4-digit version, so the two forms can
            // differ.
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados)));

            linhasArquivoFiscal.Add(linhaArquivoFiscal);

            linha += (Util.CentralizarTexto(string.Format(" {0} {1} ", Util.ApplicationName, Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados)), 96, '=') + "\r\n");
            linha += (Util.CentralizarTexto(string.Format(" {0} ", Sistema.Registro.RazaoSocialOuNomeFantasia), 96, '.') + "\r\n");

            // Counts every N3 record for the N9 trailer; the executable plus three other files
            // gives 4, written as a 6-digit numeric field.
            int quantidadeArquivosNaLista = 0;
            // The executable hash is read once so the N3 record, the evidence log, the comparison
            // with the stored hash and the newly stored value all use the same string.
            string codigoMD5Exe = Sistema.CodigoMD5PrincipalExecutavel;
            Dictionary<string, string> codigosMD5DemaisArquivosAutenticados = Sistema.CodigosMD5DemaisArquivosAutenticados;

            linhaArquivoFiscal = new LinhaArquivoFiscal();
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "N3"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, Util.NomeArquivoExecutavel));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 32, codigoMD5Exe));

            linhasArquivoFiscal.Add(linhaArquivoFiscal);
            quantidadeArquivosNaLista++;

            // Each log line pads the file name to 60 characters before "MD5:" so the hashes line
            // up in one column.
            linha += (Util.NomeArquivoExecutavel.PadRight(60) + "MD5:" + codigoMD5Exe + "\r\n");
            // Keys are file names and values their hashes; the N3 records and log lines follow the
            // dictionary's enumeration order.
            foreach (KeyValuePair<string, string> kvp in codigosMD5DemaisArquivosAutenticados)
            {

                linhaArquivoFiscal = new LinhaArquivoFiscal();
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "N3"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, kvp.Key));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 32, kvp.Value));

                linhasArquivoFiscal.Add(linhaArquivoFiscal);
                quantidadeArquivosNaLista++;

                linha += (kvp.Key.PadRight(60) + "MD5:" + kvp.Value + "\r\n");
            }

            linha += ("Arquivo " + Path.Combine(Util.PastaArquivosFiscais, Fiscal.NomeArquivoListaArquivosAutenticadosPAF) + " gerado com sucesso em " + DateTime.Now.ToString("dd/MM/yyyy") + " às " + DateTime.Now.ToString("HH:mm:ss") + " contendo os códigos listados acima.\r\n");

            linhaArquivoFiscal = new LinhaArquivoFiscal();
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "N9"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Sistema.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Sistema.InformacoesAplicativo.IE_SoftwareHouse_PAFECF));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, quantidadeArquivosNaLista));

            linhasArquivoFiscal.Add(linhaArquivoFiscal);

            // The same path is used for writing, hashing and the location stored in Sistema, so
            // these never disagree.
            string caminhoArquivo = Path.Combine(Util.PastaArquivosFiscais, Fiscal.NomeArquivoListaArquivosAutenticadosPAF);
            gerarArquivo(linhasArquivoFiscal, caminhoArquivo, true, false, false);
            // If the list file was not written, no hash is taken, the encrypted content stays as
            // it was and the method still returns true.
            if (File.Exists(caminhoArquivo))
            {
                string codigoMD5 = gerarMD5HashDeArquivo(caminhoArquivo);
                string conteudoNovo = string.Empty;
                // The existing encrypted content is split on "\n" only; the three known keys are
                // pulled out or dropped and every other line is kept in order, so the rewrite
                // keeps whatever else that content holds.
                string conteudoExistente = lerConteudoArquivoCriptografadoPAF();
                if (!Util.IsNullOrTrimEmpty(conteudoExistente))
                {
                    string versaoExePAF = string.Empty;
                    string md5ExePAF = string.Empty;

                    string[] linhasConteudoExistente = conteudoExistente.Split(new string[] { "\n" }, StringSplitOptions.None);
                    foreach (string l in linhasConteudoExistente)
                    {
                        // The "MD5 Lista Arquivos: " line is neither read nor kept, because it is
                        // appended again below with the hash of the list just written.
                        if (l.StartsWith("Versao EXE: "))
                            versaoExePAF = l.Substring("Versao EXE: ".Length).Trim();
                        else if (l.StartsWith("MD5 EXE: "))
                            md5ExePAF = l.Substring("MD5 EXE: ".Length).Trim();
                        else if (!l.StartsWith("MD5 Lista Arquivos: "))
                        {
                            if (conteudoNovo.Length > 0)
                                conteudoNovo += "\n";
                            conteudoNovo += l;
                        }
                    }

                    if (!CacheDados.ExecutandoAplicativoBuild && !Sistema.ModoDesenvolvimento && !Util.IsNullOrTrimEmpty(versaoExePAF) && versaoExePAF == Sistema.Versao.ToString(4) && !Util.IsNullOrTrimEmpty(md5ExePAF) && md5ExePAF != codigoMD5Exe)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"AVISO! Acesso ao PAF-ECF indisponível!\r\n\r\n" +
                                                                           $"O MD5 calculado ({codigoMD5Exe}) do arquivo CFWin.exe, principal executavel do PAF-ECF, está divergente do MD5 gravado no arquivo criptografado ({md5ExePAF}).\r\n\r\n" +
                                                                           $"Uma das possíveis causas deste fato pode estar relacionada à infecção do CFWin.exe por um vírus.\r\n\r\n" +
                                                                           $"Entre em contato urgentemente com a Beltaro ou um de seus representantes!", TiposMensagem.Informacao);
                        // Returning before GravarArquivoCriptografadoPAF keeps the old stored
                        // hash, so the same check fails again on every run until the executable's
                        // hash matches it.
                        return false;
                    }
                }

                // Preserved lines come first, then the three keys in a fixed order, which is the
                // shape the parsing loop above reads back on the next run.
                if (conteudoNovo.Length > 0)
                    conteudoNovo += "\n";
                conteudoNovo += $"MD5 Lista Arquivos: {codigoMD5}";
                conteudoNovo += $"\nVersao EXE: {Sistema.Versao.ToString(4)}";
                conteudoNovo += $"\nMD5 EXE: {codigoMD5Exe}";

                GravarArquivoCriptografadoPAF(conteudoNovo);

                // Both caches get the new list hash; IncluirMensagensObrigatorias reads the
                // Sistema copy when printing receipts.
                Sistema.CodigoMD5ListaArquivosAutenticados = codigoMD5;
                CacheDados.CodigoMD5ListaArquivosAutenticados = codigoMD5;

                Sistema.LocalArquivoListaArquivosAutenticadosPAFECF = caminhoArquivo;

                // Writing the evidence log is best effort: any failure is only logged and the
                // method still returns true.
                try
                {
                    linha += "MD5 do arquivo gerado: " + Sistema.CodigoMD5ListaArquivosAutenticados + "\r\n";
                    linha += new string('*', 96) + "\r\n\r\n";
                    // tratarArquivosBackupMD5 supplies the log path, and the writer opens it in
                    // append mode so each generation adds a block after the earlier ones.
                    string caminhoArquivoLog = tratarArquivosBackupMD5();
                    StreamWriter sw = new StreamWriter(caminhoArquivoLog, true);
                    sw.Write(linha);
                    sw.Flush();
                    sw.Close();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Informacao, "ERRO: Não foi possível gerar o arquivo de evidências com os códigos MD5: " + Util.GetExceptionDetails(ex));
                }
            }
            return true;
        }

        #region Implementação dos Requisitos (ER-02ADE)
        /// <summary>
        /// Fabricante do ECF configurado
        /// </summary>
        /// <param name="erro"></param>
        /// <returns></returns>
        public static FabricantesECF ObterFabricanteECFConfigurado(out bool erro)
        {
            // erro is cleared first so every path leaves it defined; it becomes true only when the
            // configuration file cannot be read or names an unknown maker.
            erro = false;
            // Any of PDA, POS Wi-Fi, NFC-e, SAT, demonstration or PostoGaragem mode means no ECF
            // is used, so Nenhum is returned with erro still false.
            if (!ExecutandoAplicativoPDA && !ExecutandoAplicativoPOSWiFi && !Sistema.NFCeAtiva && !Sistema.SATAtivo && !Sistema.VersaoDemonstracao && !Sistema.Registro.PostoGaragem)
            {
                if (Sistema.VersaoClientePadraoNacional)
                {
                    Util.GerarLog(TiposLog.Informacao, "ECFX");
                    string fabricante;
                    // In the national standard version the maker comes from the configuration file
                    // read by LerDadosArquivoConfiguracaoFabricanteECF; a failed read yields
                    // Nenhum with erro set.
                    if (!LerDadosArquivoConfiguracaoFabricanteECF(out fabricante))
                    {
                        string msg = "Erro na leitura da configuração do ECF. Verifique os logs para mais detalhes.";
                        Util.GerarLog(TiposLog.Informacao, "ERRO: " + msg);
                        erro = true;
                        return FabricantesECF.Nenhum;
                    }

                    // The name is compared in lower case, so "EPSON" and "Epson" both select
                    // Epson; any other name is logged and reported through erro.
                    switch (fabricante.ToLower())
                    {
                        case "bematech":
                            return FabricantesECF.Bematech;
                        case "daruma":
                            return FabricantesECF.Daruma;
                        case "sweda":
                            return FabricantesECF.Sweda;
                        case "elgin":
                            return FabricantesECF.Elgin;
                        case "epson":
                            return FabricantesECF.Epson;
                        default:
                            string msgErroConfigECF = "O fabricante de ECF configurado é inválido.";
                            Util.GerarLog(TiposLog.Informacao, "ERRO: " + msgErroConfigECF);
                            erro = true;
                            return FabricantesECF.Nenhum;
                    }
                }
                else if (Sistema.NFCeAtiva)
                {
                    Util.GerarLog(TiposLog.Informacao, "NFC-e ativada! ECF desativado!");
                    return FabricantesECF.Nenhum;
                }
                else
                {
                    // The profile stores a zero-based index that is shifted by one onto
                    // FabricantesECF, so a stored 0 becomes (FabricantesECF)1 and a stored 2
                    // becomes (FabricantesECF)3.
                    int ContadorFabricanteECF = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CF_NFE_FabricanteECF));
                    Util.GerarLog(TiposLog.Informacao, "ECFY - " + ContadorFabricanteECF);
                    FabricantesECF fabricante = (FabricantesECF)(ContadorFabricanteECF + 1);
                    Util.GerarLog(TiposLog.Informacao, "ECFZ - " + fabricante);
                    return fabricante;
                }
            }
            return FabricantesECF.Nenhum;
        }

        /// <summary>
        /// Imprime o relatório gerencial de parâmetros de configuração
        /// </summary>
        public static void ImprimirRelatorioGerencialParametrosConfiguracaoPAFECF()
        {
            // Every centred, padded or cut line in the report is sized to the printer's column
            // count obtained here.
            int numColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Util.CentralizarTexto("==========================", numColunas));
            sb.AppendLine(Util.CentralizarTexto("Parametros de Configuracao", numColunas));
            sb.AppendLine(Util.CentralizarTexto("==========================", numColunas));

            // The notice is one long string wrapped to the printer width by DividirTextoEmLinhas
            // rather than broken by hand.
            string aviso = "TODAS AS PARAMETRIZACOES RELACIONADAS NESTE RELATORIO SAO DE CONFIGURACAO INACESSIVEL AO USUARIO DO PAF-ECF. A ATIVACAO OU NAO DESTES PARAMETROS E DETERMINADA PELA UNIDADE FEDERADA E SOMENTE "
                + " PODE SER FEITA PELA INTERVENCAO DA EMPRESA DESENVOLVEDORA DO PAF-ECF.";

            foreach (string l in Util.DividirTextoEmLinhas(aviso, numColunas))
                sb.AppendLine(l);

            sb.AppendLine(string.Empty);
            sb.AppendLine("Perfis Atendidos: V, W, Y, Z e ND");

            // obterPerfilPAFECFAtivo(true) supplies the active profile text that follows the fixed
            // list of supported profiles.
            sb.AppendLine("Perfil Configurado: " + obterPerfilPAFECFAtivo(true));

            sb.AppendLine(string.Empty);
            sb.AppendLine("CONFIGURACAO".PadRight(numColunas));
            // The dash rule is cut to the printer width, so the divider always matches the column
            // count.
            sb.AppendLine("------------------------------------------------------------------------------------------------------------------------------------".Substring(0, numColunas).PadRight(numColunas));

            sb.AppendLine("Funcionalidades".PadRight(numColunas));
            sb.AppendLine("---------------".PadRight(numColunas));
            sb.AppendLine("Tipo de Desenvolvimento:".PadRight(33) + "Comercializavel".PadLeft(15));
            sb.AppendLine("Forma de impressão do item:".PadRight(33) + "Concomitante".PadLeft(15));
            sb.AppendLine("Integracao do PAF-ECF:".PadRight(33) + "Retaguarda".PadLeft(15));
            sb.AppendLine("Tipo de funcionamento:".PadRight(33) + "Stand Alone".PadLeft(15));
            sb.AppendLine("Geracao arquivo Sintegra/Sped:".PadRight(33) + "Pelo PAF".PadLeft(15));
            sb.AppendLine(string.Empty);

            sb.AppendLine("Funcoes especiais".PadRight(numColunas));
            sb.AppendLine("-----------------".PadRight(numColunas));
            // Feature lines use a 45-character label and a 3-character answer, also 48 characters
            // in total.
            sb.AppendLine("Emissao e impressao de DAV".PadRight(45) + "Nao".PadLeft(3));
            sb.AppendLine("Registro de Pre-Venda".PadRight(45) + "Nao".PadLeft(3));
            sb.AppendLine(string.Empty);

            sb.AppendLine("Aplicacoes especiais".PadRight(numColunas));
            sb.AppendLine("--------------------".PadRight(numColunas));
            sb.AppendLine("Tab. Indice Tecnico Producao".PadRight(45) + "Sim".PadLeft(3));
            sb.AppendLine("Posto Revendedor de Combustiveis".PadRight(45) + "Sim".PadLeft(3));
            // Only a few answers depend on runtime state: registered fichas, pump automation, the
            // MG and PB programmes and the two special features below; the rest are fixed text.
            sb.AppendLine("Bar, Restaurante e Similar - ECF-Comum".PadRight(45) + (Sistema.ExistemFichasCadastradas ? "Sim" : "Nao").PadLeft(3));
            sb.AppendLine("Bar, Restaurante e Similar - ECF-Restaurante".PadRight(45) + "Nao".PadLeft(3));
            sb.AppendLine("Farmacia de Manipulacao".PadRight(45) + "Nao".PadLeft(3));
            sb.AppendLine("Oficina de Conserto".PadRight(45) + "Nao".PadLeft(3));
            sb.AppendLine("Transporte de passageiros".PadRight(45) + "Nao".PadLeft(3));
            sb.AppendLine(string.Empty);
            sb.AppendLine("Sistema interligado com as bombas".PadRight(45) + (Sistema.UtilizaAutomacaoBombas ? "Sim" : "Nao").PadLeft(3));
            sb.AppendLine(string.Empty);

            // The MINAS LEGAL block is printed only while ER0204PAFECF is false, whereas the
            // PARAÍBA LEGAL block is always printed.
            if (!Fiscal.ER0204PAFECF)
            {
                sb.AppendLine("** Requisito IX, item 2 - MINAS LEGAL **".PadRight(numColunas));
                sb.AppendLine("Movimento MINAS LEGAL ativado".PadRight(45) + ((Sistema.VersaoClientePadraoNacional && Sistema.Registro.UF == "MG") ? "Sim" : "Nao").PadLeft(3));
                sb.AppendLine(string.Empty);
            }

            sb.AppendLine("** Requisito IX, item 2C - PARAÍBA LEGAL **".PadRight(numColunas));
            sb.AppendLine("Movimento PARAÍBA LEGAL ativado".PadRight(45) + ((Sistema.VersaoClientePadraoNacional && Sistema.Registro.UF == "PB") ? "Sim" : "Nao").PadLeft(3));
            sb.AppendLine(string.Empty);
            
            sb.AppendLine("** Requisito XXVIII, item 7 - Registro de NF **".PadRight(numColunas));
            // These two answers are appended without PadLeft; "Sim" and "Nao" are three
            // characters, so the layout matches the lines above.
            sb.AppendLine("emitida manualmente em tela diversa".PadRight(45) + (VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RegistrarNotaFiscalEmitidaManualmenteTelaDiversaMensagemRG) ? "Sim" : "Nao"));
            sb.AppendLine(string.Empty);
            
            sb.AppendLine("** Requisito XXVIII, item 8 - Registro de NF **".PadRight(numColunas));
            sb.AppendLine("emitida manualmente na mesma tela de vendas".PadRight(45) + (VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RegistrarNotaFiscalEmitidaManualmenteMesmaTelaMensagemEspecifica) ? "Sim" : "Nao"));
            sb.AppendLine(string.Empty);

            // The finished text goes to the printer as a managerial report of the type
            // IndiceTipoRelatorioGerencialParametrosConfiguracao.
            ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialParametrosConfiguracao, sb.ToString());
        }
        #endregion

        /// <summary>
        /// Inclui as mensagens obrigatórias nos cupons conforme o Requisito IX
        /// </summary>
        /// <param name="venda"></param>
        internal static string IncluirMensagensObrigatorias(string texto, Melnorel.RenlaZa.Data.Venda venda)
        {
            // The "MD-5:" line appears only in the national standard version and only once a list
            // hash has been stored by the list generator.
            if (Sistema.VersaoClientePadraoNacional && !Util.IsNullOrTrimEmpty(Sistema.CodigoMD5ListaArquivosAutenticados))
            {
                texto += "MD-5: " + Sistema.CodigoMD5ListaArquivosAutenticados;
                // When CPF requests are active, ER0204PAFECF is false and the sale carries a CPF
                // or CNPJ, the literal text "NL", quotes included, follows the hash on the same
                // line.
                if (!Fiscal.ER0204PAFECF && VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.SolicitarCpfConsumidorCupomFiscalEletronico) && !Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor))
                {
                    texto += "\"NL\"";
                }
                texto += "\r\n";
            }

            // A manually issued invoice linked in PDV adds its number; under ER0204PAFECF this
            // happens only for sales that are not VendaCupom.
            if (Sistema.VersaoClientePadraoNacional && PDV.VinculoNFManual != null && PDV.VinculoNFManual.Numero > 0)
            {
                if (!Fiscal.ER0204PAFECF || venda.TipoVenda != TiposVenda.VendaCupom)
                    texto += $"NF:{PDV.VinculoNFManual.Numero}\r\n";
            }

            if (Sistema.VersaoClientePadraoNacional && (venda.FichasBaixadasNestaVenda.Count > 0 || PDV.FichaEmEdicao != null))
            {
                // A ficha settled in this sale is preferred; the one being edited is used only
                // when none was settled, and the enclosing condition ensures one of the two
                // exists.
                Data.FichaPreConta fichaPreConta = venda.FichasBaixadasNestaVenda.FirstOrDefault();
                if (fichaPreConta == null)
                    fichaPreConta = PDV.FichaEmEdicao;

                DocumentoECF doc = fichaPreConta.PreConta.RelatorioConferenciaPreConta;
                if (doc != null)
                {
                    // Example: ECF 3, report counter 45 and COO 1234 give "ECF: 003 - Conferência
                    // de Conta - CER nº 000045 - COO nº 001234".
                    texto += string.Format("ECF: {0:000} - Conferência de Conta - CER nº {1:000000} - COO nº {2:000000}", doc.ECF.NumeroECF, doc.ContadorEspecificoRelatorioGerencial, doc.ContadorOrdemOperacao) + "\r\n";
                }
                else
                {
                    texto += string.Format("Consumo da Conta {0} - SEM EMISSÃO DE CONFERÊNCIA DE CONTA", fichaPreConta.Id) + "\r\n";
                }
            }

            // Every UF-specific message sits behind HabilitarMensagemCupomEspecificaUF, which
            // turns them all off together.
            if (Sistema.InformacoesAplicativo.HabilitarMensagemCupomEspecificaUF)
            {
                DateTime dataHora;
                long numeroCOO;
                short numeroECF = 0;

                // Sales with an ECF use its start time, COO and number; other sales use the CPU
                // start time, the fiscal document number and the cash register's PDV number, with
                // number 0 when there is no Caixa.
                if (venda.ECF != null)
                {
                    dataHora = venda.DataHoraInicioOperacaoECF;
                    numeroCOO = venda.NumeroCOO;
                    numeroECF = venda.ECF.NumeroECF;
                }
                else
                {
                    dataHora = venda.DataHoraInicioOperacaoCPU;
                    numeroCOO = venda.NumeroDocumentoFiscal;
                    if (venda.Caixa != null)
                        numeroECF = venda.Caixa.NumeroPDV;
                }

                // Example: CNPJ digits 12345678000190, a sale dated 5 March 2024 and a net total
                // of 12.34 give "MINAS LEGAL: 12345678000190 05032024 1234", the total written in
                // cents.
                if (!Fiscal.ER0204PAFECF && Sistema.Registro.UF == "MG")
                    texto += string.Format("MINAS LEGAL: {0} {1:ddMMyyyy} {2}", Util.ObterApenasNumeros(Sistema.CNPJEmpresa).PadLeft(14, '0'), dataHora, Math.Round(venda.ValorTotalLiquido * 100d, 0)) + "\r\n";

                // The Procon block is added for every state, empty when neither the file nor the
                // RJ and MT fallbacks supply text.
                texto += obterEnderecoTelefoneProcon();

                if (Sistema.Registro.UF == "PB")
                {
                    // The company IE is preferred and the registration IE is used when it is
                    // blank; only letters and digits are printed, and null becomes an empty
                    // string.
                    string ie = Sistema.IEEmpresa;
                    if (Util.IsNullOrTrimEmpty(ie))
                        ie = Sistema.Registro.InscricaoEstadual;

                    texto += $"PARAÍBA LEGAL – RECEITA CIDADÃ\r\n";
                    texto += $"TORPEDO PREMIADO:\r\n";
                    // Example: IE 161234567, a sale on 5 March 2024, COO 42 and a total of 9.90
                    // give "161234567 05032024 000042 990".
                    texto += string.Format("{0} {1:ddMMyyyy} {2:000000} {3}", Util.ObterApenasLetrasENumeros(ie ?? ""), dataHora, numeroCOO, Math.Round(venda.ValorTotalLiquido * 100d, 0)) + "\r\n";
                }

                if (!Fiscal.ER0204PAFECF && VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.SolicitarCpfConsumidorCupomFiscalEletronico))
                {
                    if (Sistema.EstabelecimentoIncluidoProgramaConcessaoCreditosDF)
                    {
                        texto += $"ESTABELECIMENTO INCLUÍDO NO PROGRAMA DE\r\n";
                        texto += $"CONCESSÃO DE CRÉDITOS - LEI nº 4.159/08.\r\n";
                    }

                    double icms = 0d;
                    double iss = 0d;
                    // Both totals start at zero here because obterValorTributosCupom adds to the
                    // values it receives.
                    obterValorTributosCupom(venda, ref icms, ref iss);

                    texto += $"{Util.FormatarTextoImpressao("NOTA LEGAL", FormatacoesTextoImpressao.Sublinhado)}: " + string.Format("ICMS = {0:0.00} ISS = {1:0.00}\r\n", icms, iss);
                }
            }
            return texto;
        }

        private static string obterEnderecoTelefoneProcon()
        {
            // The file lookup runs once per process; after it the static field
            // enderecoTelefoneProcon serves as the cache for every later receipt.
            if (!jaVerificouArquivoEnderecoProcon)
            {
                bool arquivoExiste = false;
                // EnderecoProcon.cfg in the executable folder is tried first, then the same name
                // with ".txt" appended.
                string caminhoArquivo = Path.Combine(Util.PastaExecutavel, "EnderecoProcon.cfg");
                arquivoExiste = File.Exists(caminhoArquivo);

                if (!arquivoExiste)
                {
                    caminhoArquivo += ".txt";
                    arquivoExiste = File.Exists(caminhoArquivo);
                }

                if (arquivoExiste)
                    enderecoTelefoneProcon = String.Join("\r\n", File.ReadLines(caminhoArquivo, System.Text.Encoding.GetEncoding(1252)));

                jaVerificouArquivoEnderecoProcon = true;
            }

            // When no file text exists, the RJ and MT fallback lines are appended into the cache
            // field, so later calls find it filled and skip this branch.
            if (Util.IsNullOrTrimEmpty(enderecoTelefoneProcon))
            {
                if (Sistema.Registro.UF == "RJ")
                {
                    enderecoTelefoneProcon += "PROCON Tel:151 Av Rio Branco,25 5o andar, Centro\r\n";
                    enderecoTelefoneProcon += "CODECON 0800 282 7060 R da Alfândega, 8, Centro\r\n";
                }
                if (Sistema.Registro.UF == "MT")
                {
                    enderecoTelefoneProcon += "PROCON-MT: Av. Rubens de Mendonça, 917, Araés\r\n";
                    enderecoTelefoneProcon += "Ed. Executive Center - Cuiabá\r\n";
                    enderecoTelefoneProcon += "Fone: 151 ou 3613-8500 - LEI 8569/2006\r\n";
                }
            }

            if (!Util.IsNullOrTrimEmpty(enderecoTelefoneProcon))
            {
                // Trailing CR and LF characters are trimmed and exactly one CRLF is added, so the
                // block always ends in a single line break.
                enderecoTelefoneProcon = enderecoTelefoneProcon.TrimEnd(new char[] { '\n', '\r' });
                enderecoTelefoneProcon += "\r\n";
            }

            return enderecoTelefoneProcon;
        }

        /// <summary>
        /// Sums the tax for Normal and LancamentoManual items only: items with a Servico add to
        /// ISS, the others to ICMS, each running total rounded to 2 decimals. An item of 10.00 at
        /// 18 percent adds 1.80 to ICMS, and the results add to the values passed in.
        /// </summary>
        private static void obterValorTributosCupom(Data.Venda venda, ref double icms, ref double iss)
        {
            if (venda.Itens != null)
            {
                foreach (ItemVenda item in venda.Itens)
                {
                    if (item.TipoTributacao == TiposTributacaoItemVenda.Normal || item.TipoTributacao == TiposTributacaoItemVenda.LancamentoManual)
                    {
                        if (item.Servico != null)
                        {
                            iss = Math.Round(iss + item.ValorTotal * item.PercentualImposto / 100d, 2);
                        }
                        else
                        {
                            icms = Math.Round(icms + item.ValorTotal * item.PercentualImposto / 100d, 2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a three-digit CST from an origin digit and a two-digit tax code: Nacional with ST
        /// gives "160", and an unknown origin with an unknown tax code gives "090".
        /// </summary>
        public static string ObterCSTItemNF(int ct, int cto)
        {
            string cst = string.Empty;
            switch ((TiposCodigoTributacaoOrigem)cto)
            {
                case TiposCodigoTributacaoOrigem.Nacional: cst = "1"; break;
                case TiposCodigoTributacaoOrigem.Estrangeira: cst = "2"; break;
                default: cst = "0"; break;
            }

            switch ((TiposCodigoTributacao)ct)
            {
                case TiposCodigoTributacao.Normal: cst += "00"; break;
                case TiposCodigoTributacao.ST: cst += "60"; break;
                case TiposCodigoTributacao.STAntecipado: cst += "61"; break;
                case TiposCodigoTributacao.Isento: cst += "40"; break;
                case TiposCodigoTributacao.NaoTributado: cst += "41"; break;
                case TiposCodigoTributacao.Cancelado: cst += "20"; break;
                case TiposCodigoTributacao.Substituicao: cst += "10"; break;
                case TiposCodigoTributacao.DiferimentoParcial: cst += "30"; break;
                case TiposCodigoTributacao.Suspenso: cst += "50"; break;
                case TiposCodigoTributacao.DiferimentoTotal: cst += "51"; break;
                case TiposCodigoTributacao.CreditoPresumido: cst += "70"; break;
                default: cst += "90"; break;
            }

            return cst;
        }

        /// <summary>
        /// Inutilizada and Cancelada map to "S", Regular and Denegada to "N", and any other
        /// situation to an empty string.
        /// </summary>
        private static string obterSituacaoNotaFiscal(SituacoesNotaFiscal situacaoNotaFiscal)
        {
            switch (situacaoNotaFiscal)
            {
                case SituacoesNotaFiscal.Regular: return "N";
                case SituacoesNotaFiscal.Denegada: return "N";
                case SituacoesNotaFiscal.Inutilizada: return "S";
                case SituacoesNotaFiscal.Cancelada: return "S";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Normal items return the rate times 100 rounded to an integer, so 0.25 gives "25" and
        /// 1.65 gives "165"; the ISS family returns "ISS", and types without a case return an
        /// empty string.
        /// </summary>
        private static string obterSituacaoTributariaItemVenda(TiposTributacaoItemVenda tipoTributacaoItemVenda, double aliquota)
        {
            if (tipoTributacaoItemVenda == TiposTributacaoItemVenda.Normal) return Math.Round(aliquota * 100d).ToString(System.Globalization.CultureInfo.InvariantCulture);
            switch (tipoTributacaoItemVenda)
            {
                case TiposTributacaoItemVenda.SubstituicaoTributaria: return "F";
                case TiposTributacaoItemVenda.Isento: return "I";
                case TiposTributacaoItemVenda.NaoTributado: return "N";
                case TiposTributacaoItemVenda.LancamentoManual:
                case TiposTributacaoItemVenda.TributadoISS:
                case TiposTributacaoItemVenda.IndexadorSLM: return "ISS";
            }
            return string.Empty;
        }
    }
}
