/*
 * Builds the fiscal files and printed texts that a PAF-ECF point-of-sale installation must
 * produce, all as static members of the shared Fiscal class. The public list generator deletes the
 * working MD5 folder, raises a cache flag and calls the private builder. The builder writes a
 * fixed-width N1/N2/N3/N9 list of authenticated files and hashes it. It checks and rewrites the
 * encrypted record holding that hash, then appends a readable evidence copy to a monthly rotating
 * log. The other members pick the configured ECF manufacturer, print the configuration report,
 * append the mandatory coupon messages (including per-state lines and tax totals) and map tax and
 * invoice-status codes to their output letters and digits.
 */
namespace Melnorel.RenlaZa.Business
{
    using Melnorel.RenlaZa.Business.ArquivosFiscais;
    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.Enum;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public partial class Fiscal
    {
        /// <summary>
        /// Returns the path of the current month's MD5 evidence log, matched by the pattern
        /// LOG_PAFECF_MD5_{MMyy}*.txt in the fiscal folder. With no match it returns the name with
        /// suffix _1. Otherwise it reuses the newest file while that file stays under 1,048,576
        /// bytes, and once it grows past that it starts the next sequence number.
        /// </summary>
        private static string tratarArquivosBackupMD5()
        {
            if (!new DirectoryInfo(Util.PastaArquivosFiscais).GetFiles(string.Format("LOG_PAFECF_MD5_{0:MMyy}*.txt", DateTime.Today)).OrderByDescending<FileInfo, string>(a => a.Name).Any<FileInfo>())
            {
                int primeiraSequencia = 1;
                return $"{Path.Combine(Util.PastaArquivosFiscais, $"LOG_PAFECF_MD5_{DateTime.Today:MMyy}")}_{primeiraSequencia}.txt";
            }
            // Files are sorted by name length and then by name, so "_10" comes after "_9" when
            // sorted descending. The newest file is therefore the one with the largest number.
            FileInfo ultimoArquivo = new DirectoryInfo(Util.PastaArquivosFiscais).GetFiles(string.Format("LOG_PAFECF_MD5_{0:MMyy}*.txt", DateTime.Today)).OrderByDescending<FileInfo, int>(a => a.Name.Length).ThenByDescending<FileInfo, string>(a => a.Name).FirstOrDefault<FileInfo>();
            int sequencia = 1;
            if (ultimoArquivo.Length < 0x100000L)
            {
                return ultimoArquivo.FullName;
            }
            // The month prefix and ".txt" are removed and the remaining digits are parsed. For
            // example, a last file ending in "_3.txt" leaves "_3", which becomes 3, so the new
            // file ends in "_4.txt".
            sequencia = Util.ToInt32(Util.ObterApenasNumeros(ultimoArquivo.Name.Replace($"LOG_PAFECF_MD5_{DateTime.Today:MMyy}", "").Replace(".txt", ""))) + 1;
            return $"{Path.Combine(Util.PastaArquivosFiscais, $"LOG_PAFECF_MD5_{DateTime.Today:MMyy}")}_{sequencia}.txt";
        }

        /// <summary>
        /// Public entry point for the authenticated-files list; the returned flag is the private
        /// builder's result.
        /// </summary>
        public static bool GerarArquivoListaArquivosAutenticadosPAFECF()
        {
            // The folder returned by obterCaminhoPastaArquivosListaMD5 is removed recursively,
            // with all its contents, before each generation.
            if (Directory.Exists(obterCaminhoPastaArquivosListaMD5()))
            {
                Directory.Delete(obterCaminhoPastaArquivosListaMD5(), true);
            }
            // The cache flag is true only while the builder runs, so other code reading CacheDados
            // can tell that a generation is in progress.
            CacheDados.GerandoArquivoListaArquivosAutenticadosPAFECF = true;
            bool sucesso = gerarArquivoListaArquivosAutenticadosPAFECF();
            CacheDados.GerandoArquivoListaArquivosAutenticadosPAFECF = false;
            return sucesso;
        }

        /// <summary>
        /// Builds the list as a series of LinhaArquivoFiscal records: N1 (developer
        /// identification), N2 (certification and version), one N3 per authenticated file and the
        /// N9 trailer. Each CampoArquivoFiscal gives a type and a fixed width, and gerarArquivo
        /// uses these to write the file. Alongside it, textoEvidencias collects a readable copy of
        /// the same hashes. It returns false only when the stored executable hash conflicts with
        /// the current one; in every other path it returns true.
        /// </summary>
        private static bool gerarArquivoListaArquivosAutenticadosPAFECF()
        {
            string textoEvidencias = string.Empty;
            if (!Directory.Exists(Util.PastaArquivosFiscais))
            {
                Directory.CreateDirectory(Util.PastaArquivosFiscais);
            }
            List<LinhaArquivoFiscal> linhas = new List<LinhaArquivoFiscal>();
            LinhaArquivoFiscal linhaN1 = new LinhaArquivoFiscal();
            linhaN1.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "N1"));
            linhaN1.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Sistema.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF));
            linhaN1.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Sistema.InformacoesAplicativo.IE_SoftwareHouse_PAFECF));
            linhaN1.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Sistema.InformacoesAplicativo.IM_SoftwareHouse_PAFECF));
            linhaN1.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, Sistema.InformacoesAplicativo.RazaoSocialSoftwareHouse_PAFECF));
            linhas.Add(linhaN1);
            LinhaArquivoFiscal linhaN2 = new LinhaArquivoFiscal();
            linhaN2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "N2"));
            linhaN2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, Sistema.InformacoesAplicativo.NumeroLaudoCertificacaoPAFECF_PAFECF));
            linhaN2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, Sistema.InformacoesAplicativo.NomeSistemaCertificacaoPAFECF));
            // The version is written with CacheDados.NumeroDigitosVersaoApresentados digits in a
            // 10-character field. The encrypted record further down always uses 4 digits instead.
            linhaN2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados)));
            linhas.Add(linhaN2);
            // The evidence header is 96 characters wide: the application name and version centred
            // between '=' signs, then the registered company name centred between dots.
            textoEvidencias = textoEvidencias + Util.CentralizarTexto($" {Util.ApplicationName} {Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados)} ", 0x60, '=') + "\r\n";
            textoEvidencias = textoEvidencias + Util.CentralizarTexto($" {Sistema.Registro.RazaoSocialOuNomeFantasia} ", 0x60, '.') + "\r\n";
            // The counter starts at zero and goes up once for the main executable and once per
            // dictionary entry. It ends in the N9 trailer, so three extra files give 4.
            int quantidadeArquivos = 0;
            string codigoMD5ExecutavelPrincipal = Sistema.CodigoMD5PrincipalExecutavel;
            Dictionary<string, string> codigosMD5 = Sistema.CodigosMD5DemaisArquivosAutenticados;
            LinhaArquivoFiscal linhaExecutavel = new LinhaArquivoFiscal();
            linhaExecutavel.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "N3"));
            linhaExecutavel.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, Util.NomeArquivoExecutavel));
            linhaExecutavel.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0x20, codigoMD5ExecutavelPrincipal));
            linhas.Add(linhaExecutavel);
            quantidadeArquivos++;
            textoEvidencias = textoEvidencias + Util.NomeArquivoExecutavel.PadRight(60) + "MD5:" + codigoMD5ExecutavelPrincipal + "\r\n";
            // Each entry in the dictionary maps a file name (50-character field) to its MD5
            // (32-character field) and adds both an N3 line and an evidence line.
            foreach (KeyValuePair<string, string> arquivo in codigosMD5)
            {
                LinhaArquivoFiscal linhaArquivo = new LinhaArquivoFiscal();
                linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "N3"));
                linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, arquivo.Key));
                linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0x20, arquivo.Value));
                linhas.Add(linhaArquivo);
                quantidadeArquivos++;
                textoEvidencias = textoEvidencias + arquivo.Key.PadRight(60) + "MD5:" + arquivo.Value + "\r\n";
            }
            textoEvidencias = ((textoEvidencias + "Arquivo " + Path.Combine(Util.PastaArquivosFiscais, NomeArquivoListaArquivosAutenticadosPAF) + " gerado com sucesso em ") + DateTime.Now.ToString("dd/MM/yyyy") + " às ") + DateTime.Now.ToString("HH:mm:ss") + " contendo os códigos listados acima.\r\n";
            LinhaArquivoFiscal linhaN9 = new LinhaArquivoFiscal();
            linhaN9.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "N9"));
            linhaN9.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Sistema.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF));
            linhaN9.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Sistema.InformacoesAplicativo.IE_SoftwareHouse_PAFECF));
            // The file count goes into a 6-digit numeric field of the trailer.
            linhaN9.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, quantidadeArquivos));
            linhas.Add(linhaN9);
            string caminhoCompletoArquivo = Path.Combine(Util.PastaArquivosFiscais, NomeArquivoListaArquivosAutenticadosPAF);
            gerarArquivo(linhas, caminhoCompletoArquivo, true, false, false);
            // Everything after this point, including the hash update and the evidence log, is
            // skipped when gerarArquivo produced no file, and the method still returns true.
            if (File.Exists(caminhoCompletoArquivo))
            {
                string md5ListaArquivos = gerarMD5HashDeArquivo(caminhoCompletoArquivo);
                string conteudoCriptografado = string.Empty;
                // The encrypted record is read as "\n"-separated lines. Lines with the keys
                // "Versao EXE: " and "MD5 EXE: " are parsed into locals, and lines with "MD5 Lista
                // Arquivos: " are dropped. All other lines are kept in order, so the three keyed
                // lines are rebuilt fresh at the end each time.
                string conteudoAtual = lerConteudoArquivoCriptografadoPAF();
                if (!Util.IsNullOrTrimEmpty(conteudoAtual))
                {
                    string versaoExeGravada = string.Empty;
                    string md5ExeGravado = string.Empty;
                    foreach (string linha in conteudoAtual.Split(new string[] { "\n" }, StringSplitOptions.None))
                    {
                        if (linha.StartsWith("Versao EXE: "))
                        {
                            versaoExeGravada = linha.Substring("Versao EXE: ".Length).Trim();
                        }
                        else if (linha.StartsWith("MD5 EXE: "))
                        {
                            md5ExeGravado = linha.Substring("MD5 EXE: ".Length).Trim();
                        }
                        else if (!linha.StartsWith("MD5 Lista Arquivos: "))
                        {
                            if (conteudoCriptografado.Length > 0)
                            {
                                conteudoCriptografado = conteudoCriptografado + "\n";
                            }
                            conteudoCriptografado = conteudoCriptografado + linha;
                        }
                    }
                    // The check blocks only when the stored version equals the running 4-digit
                    // version but the stored executable MD5 differs from the current one. It is
                    // skipped for build or development runs. A different or missing stored version
                    // passes, so a new release can overwrite the record.
                    if ((!CacheDados.ExecutandoAplicativoBuild && !Sistema.ModoDesenvolvimento) && ((!Util.IsNullOrTrimEmpty(versaoExeGravada) && (versaoExeGravada == Sistema.Versao.ToString(4))) && (!Util.IsNullOrTrimEmpty(md5ExeGravado) && (md5ExeGravado != codigoMD5ExecutavelPrincipal))))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("AVISO! Acesso ao PAF-ECF indisponível!\r\n\r\nO MD5 calculado (" + codigoMD5ExecutavelPrincipal + ") do arquivo CFWin.exe, principal executavel do PAF-ECF, está divergente do MD5 gravado no arquivo criptografado (" + md5ExeGravado + ").\r\n\r\nUma das possíveis causas deste fato pode estar relacionada à infecção do CFWin.exe por um vírus.\r\n\r\nEntre em contato urgentemente com a MELNOREL ou um de seus representantes!", TiposMensagem.Warning);
                        // Returning here leaves the encrypted record, the stored list MD5 and the
                        // evidence log unchanged.
                        return false;
                    }
                }
                if (conteudoCriptografado.Length > 0)
                {
                    conteudoCriptografado = conteudoCriptografado + "\n";
                }
                // The three keyed lines are appended after the kept lines, with "\n" separators
                // matching the split above.
                conteudoCriptografado = ((conteudoCriptografado + "MD5 Lista Arquivos: " + md5ListaArquivos) + "\nVersao EXE: " + Sistema.Versao.ToString(4)) + "\nMD5 EXE: " + codigoMD5ExecutavelPrincipal;
                GravarArquivoCriptografadoPAF(conteudoCriptografado);
                // The new list MD5 is stored both in Sistema and in CacheDados.
                // IncluirMensagensObrigatorias reads the Sistema copy when it prints the coupon.
                Sistema.CodigoMD5ListaArquivosAutenticados = md5ListaArquivos;
                CacheDados.CodigoMD5ListaArquivosAutenticados = md5ListaArquivos;
                Sistema.LocalArquivoListaArquivosAutenticadosPAFECF = caminhoCompletoArquivo;
                // A failure while writing the evidence file is only logged. The encrypted record
                // and the in-memory MD5 have already been updated at this point, and the method
                // still returns true.
                try
                {
                    textoEvidencias = textoEvidencias + "MD5 do arquivo gerado: " + Sistema.CodigoMD5ListaArquivosAutenticados + "\r\n";
                    textoEvidencias = textoEvidencias + new string('*', 0x60) + "\r\n\r\n";
                    // The StreamWriter opens in append mode, so each generation adds a block to
                    // the current monthly log chosen by tratarArquivosBackupMD5, ended by a
                    // 96-asterisk line.
                    StreamWriter writer = new StreamWriter(tratarArquivosBackupMD5(), true);
                    writer.Write(textoEvidencias);
                    writer.Flush();
                    writer.Close();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, "ERRO: Não foi possível gerar o arquivo de evidências com os códigos MD5: " + Util.GetExceptionDetails(ex));
                }
            }
            return true;
        }

        /// <summary>
        /// Returns Nenhum for PDA runs, NFC-e, SAT, demo versions and PostoGaragem registrations.
        /// For national-standard clients it reads the manufacturer name from the configuration
        /// file. Otherwise it derives the value from a profile setting. erro is true only when
        /// reading the configuration fails or the name is not recognized.
        /// </summary>
        public static FabricantesECF ObterFabricanteECFConfigurado(out bool erro)
        {
            erro = false;
            if (CacheDados.ExecutandoAplicativoPDA || Sistema.NFCeAtiva || (Sistema.SATAtivo || (Sistema.VersaoDemonstracao || Sistema.Registro.PostoGaragem)))
            {
                return FabricantesECF.Nenhum;
            }
            if (Sistema.VersaoClientePadraoNacional)
            {
                string fabricante;
                // Logs fixed markers at error level ("ECFX" here, "ECFY"/"ECFZ" below) to trace
                // which branch ran.
                Util.GerarLog(TiposLog.Erro, "ECFX");
                if (!LerDadosArquivoConfiguracaoFabricanteECF(out fabricante))
                {
                    Util.GerarLog(TiposLog.Erro, "ERRO: Erro na leitura da configuração do ECF. Verifique os logs para mais detalhes.");
                    erro = true;
                    return FabricantesECF.Nenhum;
                }
                // The compare ignores case and accepts exactly five manufacturer names. Any other
                // text logs an error, sets erro and returns Nenhum.
                string fabricanteMinusculo = fabricante.ToLower();
                if (fabricanteMinusculo != null)
                {
                    if (!(fabricanteMinusculo == "bematech"))
                    {
                        if (fabricanteMinusculo == "daruma")
                        {
                            return FabricantesECF.Daruma;
                        }
                        if (fabricanteMinusculo == "sweda")
                        {
                            return FabricantesECF.Sweda;
                        }
                        if (fabricanteMinusculo == "elgin")
                        {
                            return FabricantesECF.Elgin;
                        }
                        if (fabricanteMinusculo == "epson")
                        {
                            return FabricantesECF.Epson;
                        }
                        Util.GerarLog(TiposLog.Erro, "ERRO: O fabricante de ECF configurado é inválido.");
                        erro = true;
                    }
                    else
                    {
                        return FabricantesECF.Bematech;
                    }
                }
                return FabricantesECF.Nenhum;
            }
            if (Sistema.NFCeAtiva)
            {
                Util.GerarLog(TiposLog.Erro, "NFC-e ativada! ECF desativado!");
                return FabricantesECF.Nenhum;
            }
            // The integer read from the AbortaVendaCreditoProgramaCooperado profile is shifted by
            // one before the cast: a profile value of 0 becomes enum value 1. No range check is
            // applied, so the cast gives whatever enum value matches the number.
            int indicePerfil = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AbortaVendaCreditoProgramaCooperado));
            Util.GerarLog(TiposLog.Erro, "ECFY - " + indicePerfil.ToString());
            FabricantesECF fabricanteECF = (FabricantesECF)(indicePerfil + 1);
            Util.GerarLog(TiposLog.Erro, "ECFZ - " + fabricanteECF.ToString());
            return fabricanteECF;
        }

        /// <summary>
        /// Builds the configuration report as plain text sized to the printer's column count and
        /// prints it as a management report of type
        /// IndiceTipoRelatorioGerencialParametrosConfiguracao.
        /// </summary>
        public static void ImprimirRelatorioGerencialParametrosConfiguracaoPAFECF()
        {
            int colunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(Util.CentralizarTexto("==========================", colunasImpressao));
            builder.AppendLine(Util.CentralizarTexto("Parametros de Configuracao", colunasImpressao));
            builder.AppendLine(Util.CentralizarTexto("==========================", colunasImpressao));
            foreach (string linha in Util.DividirTextoEmLinhas("TODAS AS PARAMETRIZACOES RELACIONADAS NESTE RELATORIO SAO DE CONFIGURACAO INACESSIVEL AO USUARIO DO PAF-ECF. A ATIVACAO OU NAO DESTES PARAMETROS E DETERMINADA PELA UNIDADE FEDERADA E SOMENTE  PODE SER FEITA PELA INTERVENCAO DA EMPRESA DESENVOLVEDORA DO PAF-ECF.", colunasImpressao))
            {
                builder.AppendLine(linha);
            }
            builder.AppendLine(string.Empty);
            builder.AppendLine("Perfis Atendidos: V, W, Y, Z e ND");
            builder.AppendLine("Perfil Configurado: " + obterPerfilPAFECFAtivo(true));
            builder.AppendLine(string.Empty);
            builder.AppendLine("CONFIGURACAO".PadRight(colunasImpressao));
            // Substring(0, colunasImpressao) requires the column count not to exceed the length of
            // the dash literal, or it throws.
            builder.AppendLine("------------------------------------------------------------------------------------------------------------------------------------".Substring(0, colunasImpressao).PadRight(colunasImpressao));
            builder.AppendLine("Funcionalidades".PadRight(colunasImpressao));
            builder.AppendLine("---------------".PadRight(colunasImpressao));
            // Labels are padded to 33 characters and values right-aligned in 15, so each of these
            // rows is 48 characters long.
            builder.AppendLine("Tipo de Desenvolvimento:".PadRight(0x21) + "Comercializavel".PadLeft(15));
            builder.AppendLine("Forma de impressão do item:".PadRight(0x21) + "Concomitante".PadLeft(15));
            builder.AppendLine("Integracao do PAF-ECF:".PadRight(0x21) + "Retaguarda".PadLeft(15));
            builder.AppendLine("Tipo de funcionamento:".PadRight(0x21) + "Stand Alone".PadLeft(15));
            builder.AppendLine("Geracao arquivo Sintegra/Sped:".PadRight(0x21) + "Pelo PAF".PadLeft(15));
            builder.AppendLine(string.Empty);
            builder.AppendLine("Funcoes especiais".PadRight(colunasImpressao));
            builder.AppendLine("-----------------".PadRight(colunasImpressao));
            // The special-function rows pad labels to 45 characters and right-align a 3-character
            // Sim/Nao.
            builder.AppendLine("Emissao e impressao de DAV".PadRight(0x2d) + "Nao".PadLeft(3));
            builder.AppendLine("Registro de Pre-Venda".PadRight(0x2d) + "Nao".PadLeft(3));
            builder.AppendLine(string.Empty);
            builder.AppendLine("Aplicacoes especiais".PadRight(colunasImpressao));
            builder.AppendLine("--------------------".PadRight(colunasImpressao));
            builder.AppendLine("Tab. Indice Tecnico Producao".PadRight(0x2d) + "Sim".PadLeft(3));
            builder.AppendLine("Posto Revendedor de Combustiveis".PadRight(0x2d) + "Sim".PadLeft(3));
            // Only three rows depend on runtime state: registered fichas, pump automation and the
            // two NF special functions. The state rows also depend on the UF and ER0204PAFECF.
            // Every other value is fixed text.
            builder.AppendLine("Bar, Restaurante e Similar - ECF-Comum".PadRight(0x2d) + (Sistema.ExistemFichasCadastradas ? "Sim" : "Nao").PadLeft(3));
            builder.AppendLine("Bar, Restaurante e Similar - ECF-Restaurante".PadRight(0x2d) + "Nao".PadLeft(3));
            builder.AppendLine("Farmacia de Manipulacao".PadRight(0x2d) + "Nao".PadLeft(3));
            builder.AppendLine("Oficina de Conserto".PadRight(0x2d) + "Nao".PadLeft(3));
            builder.AppendLine("Transporte de passageiros".PadRight(0x2d) + "Nao".PadLeft(3));
            builder.AppendLine(string.Empty);
            builder.AppendLine("Sistema interligado com as bombas".PadRight(0x2d) + (Sistema.UtilizaAutomacaoBombas ? "Sim" : "Nao").PadLeft(3));
            builder.AppendLine(string.Empty);
            // When ER0204PAFECF is set, the MG section is left out entirely, while the PB section
            // is always printed.
            if (!ER0204PAFECF)
            {
                builder.AppendLine("** Requisito IX, item 2 - MINAS LEGAL **".PadRight(colunasImpressao));
                builder.AppendLine("Movimento MINAS LEGAL ativado".PadRight(0x2d) + (((Sistema.VersaoClientePadraoNacional && (Sistema.Registro.UF == "MG")) ? "Sim" : "Nao").PadLeft(3)));
                builder.AppendLine(string.Empty);
            }
            builder.AppendLine("** Requisito IX, item 2C - PARAÍBA LEGAL **".PadRight(colunasImpressao));
            builder.AppendLine("Movimento PARAÍBA LEGAL ativado".PadRight(0x2d) + (((Sistema.VersaoClientePadraoNacional && (Sistema.Registro.UF == "PB")) ? "Sim" : "Nao").PadLeft(3)));
            builder.AppendLine(string.Empty);
            builder.AppendLine("** Requisito XXVIII, item 7 - Registro de NF **".PadRight(colunasImpressao));
            builder.AppendLine("emitida manualmente em tela diversa".PadRight(0x2d) + (VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RegistrarNFManualmenteEmTela) ? "Sim" : "Nao"));
            builder.AppendLine(string.Empty);
            builder.AppendLine("** Requisito XXVIII, item 8 - Registro de NF **".PadRight(colunasImpressao));
            builder.AppendLine("emitida manualmente na mesma tela de vendas".PadRight(0x2d) + (VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ReigistrarNFManualmenteNaMesmaTela) ? "Sim" : "Nao"));
            builder.AppendLine(string.Empty);
            ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialParametrosConfiguracao, builder.ToString());
        }

        /// <summary>
        /// Appends the mandatory coupon lines to texto in a fixed order and returns the result:
        /// list MD5, linked manual NF, pre-account reference, then the state-specific messages.
        /// Each block is guarded on its own, so any block can be missing.
        /// </summary>
        internal static string IncluirMensagensObrigatorias(string texto, Venda venda)
        {
            if (Sistema.VersaoClientePadraoNacional && !Util.IsNullOrTrimEmpty(Sistema.CodigoMD5ListaArquivosAutenticados))
            {
                texto = texto + "MD-5: " + Sistema.CodigoMD5ListaArquivosAutenticados;
                // The "NL" marker goes on the same line as the MD5, only when the identifier
                // special function is active and a consumer CPF/CNPJ is present.
                if ((!ER0204PAFECF && VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ImprimirNumeroIdentificador)) && !Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor))
                {
                    texto = texto + "\"NL\"";
                }
                texto = texto + "\r\n";
            }
            if (Sistema.VersaoClientePadraoNacional && ((PDV.VinculoNFManual != null) && (PDV.VinculoNFManual.Numero > 0L)))
            {
                // With ER0204PAFECF set, the NF line is left out for cash pre-sales; without it,
                // the line is always added.
                if (!ER0204PAFECF || (venda.TipoVenda != TiposVenda.PreVendaAVista))
                {
                    texto = texto + $"NF:{PDV.VinculoNFManual.Numero}\r\n";
                }
            }
            if (Sistema.VersaoClientePadraoNacional && ((venda.FichasBaixadasNestaVenda.Count > 0) || (PDV.FichaEmEdicao != null)))
            {
                // The first ficha settled in this sale takes priority over the ficha being edited.
                // pConta.PreConta is read without a null check.
                FichaPreConta pConta = venda.FichasBaixadasNestaVenda.FirstOrDefault<FichaPreConta>();
                if (pConta == null)
                {
                    pConta = PDV.FichaEmEdicao;
                }
                DocumentoECF rconferenciaPreConta = pConta.PreConta.RelatorioConferenciaPreConta;
                if (rconferenciaPreConta != null)
                {
                    // The ECF number is padded to 3 digits and the counters to 6, so ECF 5, CER 12
                    // and COO 345 print as "005", "000012" and "000345".
                    texto = texto + $"ECF: {rconferenciaPreConta.ECF.NumeroECF:000} - Conferência de Conta - CER nº {rconferenciaPreConta.ContadorEspecificoRelatorioGerencial:000000} - COO nº {rconferenciaPreConta.ContadorOrdemOperacao:000000}" + "\r\n";
                }
                else
                {
                    texto = texto + $"Consumo da Conta {pConta.Id} - SEM EMISSÃO DE CONFERÊNCIA DE CONTA" + "\r\n";
                }
            }
            if (Sistema.InformacoesAplicativo.HabilitarMensagemCupomEspecificaUF)
            {
                DateTime dataHoraOperacao;
                long numeroDocumento;
                // A sale with an ECF uses the ECF start time and COO number. Otherwise the CPU
                // start time and fiscal document number are used. These two values feed the MG and
                // PB lines.
                if (venda.ECF != null)
                {
                    dataHoraOperacao = venda.DataHoraInicioOperacaoECF;
                    numeroDocumento = venda.NumeroCOO;
                    int numeroECF = venda.ECF.NumeroECF;
                }
                else
                {
                    dataHoraOperacao = venda.DataHoraInicioOperacaoCPU;
                    numeroDocumento = venda.NumeroDocumentoFiscal;
                    if (venda.Caixa != null)
                    {
                        int numeroPDV = venda.Caixa.NumeroPDV;
                    }
                }
                if (!ER0204PAFECF && (Sistema.Registro.UF == "MG"))
                {
                    // The CNPJ digits are left-padded with zeros to 14, followed by the date as
                    // ddMMyyyy and the net total in cents, so 10.50 prints as 1050.
                    texto = texto + $"MINAS LEGAL: {Util.ObterApenasNumeros(Sistema.CNPJEmpresa).PadLeft(14, '0')} {dataHoraOperacao:ddMMyyyy} {Math.Round(venda.ValorTotalLiquido * 100.0, 0)}" + "\r\n";
                }
                texto = texto + obterEnderecoTelefoneProcon();
                if (Sistema.Registro.UF == "PB")
                {
                    // The company IE falls back to the registration IE when empty. Only letters
                    // and digits are kept, and the document number is padded to 6 digits.
                    string inscricaoEstadual = Sistema.IEEmpresa;
                    if (Util.IsNullOrTrimEmpty(inscricaoEstadual))
                    {
                        inscricaoEstadual = Sistema.Registro.InscricaoEstadual;
                    }
                    texto = texto + "PARAÍBA LEGAL – RECEITA CIDADÃ\r\n";
                    texto = texto + "TORPEDO PREMIADO:\r\n";
                    texto = texto + $"{Util.ObterApenasLetrasENumeros(inscricaoEstadual ?? "")} {dataHoraOperacao:ddMMyyyy} {numeroDocumento:000000} {Math.Round(venda.ValorTotalLiquido * 100.0, 0)}" + "\r\n";
                }
                if (!ER0204PAFECF && VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ImprimirNumeroIdentificador))
                {
                    if (Sistema.EstabelecimentoIncluidoProgramaConcessaoCreditosDF)
                    {
                        texto = texto + "ESTABELECIMENTO INCLUÍDO NO PROGRAMA DE\r\n";
                        texto = texto + "CONCESSÃO DE CRÉDITOS - LEI nº 4.159/08.\r\n";
                    }
                    double icms = 0.0;
                    double iss = 0.0;
                    // The totals start at zero here because obterValorTributosCupom adds to the
                    // ref values instead of replacing them.
                    obterValorTributosCupom(venda, ref icms, ref iss);
                    object[] args = new object[] { icms, iss };
                    texto = texto + string.Format(Util.FormatarTextoImpressao("NOTA LEGAL", FormatacoesTextoImpressao.Negrito) + ": ICMS = {0:0.00} ISS = {1:0.00}\r\n", args);
                }
            }
            return texto;
        }

        /// <summary>
        /// The file lookup runs once per process, guarded by jaVerificouArquivoEnderecoProcon. It
        /// tries EnderecoProcon.cfg in the executable folder, then the same name with ".txt"
        /// appended, and joins the file's lines with CRLF. The text is cached in
        /// enderecoTelefoneProcon.
        /// </summary>
        private static string obterEnderecoTelefoneProcon()
        {
            if (!jaVerificouArquivoEnderecoProcon)
            {
                string path = Path.Combine(Util.PastaExecutavel, "EnderecoProcon.cfg");
                bool existeArquivo = File.Exists(path);
                if (!existeArquivo)
                {
                    path = path + ".txt";
                    existeArquivo = File.Exists(path);
                }
                if (existeArquivo)
                {
                    enderecoTelefoneProcon = string.Join("\r\n", File.ReadLines(path, Encoding.GetEncoding(0x4e4)));
                }
                jaVerificouArquivoEnderecoProcon = true;
            }
            // When no file text exists, fixed lines for RJ or MT are added to the cached field, so
            // later calls find it non-empty and skip this branch.
            if (Util.IsNullOrTrimEmpty(enderecoTelefoneProcon))
            {
                if (Sistema.Registro.UF == "RJ")
                {
                    enderecoTelefoneProcon = enderecoTelefoneProcon + "PROCON-Av.Rio Branco,25 5o andar (21) 21168600\r\n";
                    enderecoTelefoneProcon = enderecoTelefoneProcon + "ALERJ - R 1º de Março s/n - RJ - (21) 25881418\r\n";
                }
                if (Sistema.Registro.UF == "MT")
                {
                    enderecoTelefoneProcon = enderecoTelefoneProcon + "PROCON-MT: Av. Rubens de Mendonça, 917, Araés\r\n";
                    enderecoTelefoneProcon = enderecoTelefoneProcon + "Ed. Executive Center - Cuiabá\r\n";
                    enderecoTelefoneProcon = enderecoTelefoneProcon + "Fone: 151 ou 3613-8500 - LEI 8569/2006\r\n";
                }
            }
            // Trailing CR/LF characters are trimmed and exactly one CRLF is added back, so
            // repeated calls do not pile up blank lines.
            if (!Util.IsNullOrTrimEmpty(enderecoTelefoneProcon))
            {
                enderecoTelefoneProcon = enderecoTelefoneProcon.TrimEnd(new char[] { '\n', '\r' });
                enderecoTelefoneProcon = enderecoTelefoneProcon + "\r\n";
            }
            return enderecoTelefoneProcon;
        }

        /// <summary>
        /// Adds up tax only for items taxed as ICMSFase or ICMSReducaoMonofasica. Items with a
        /// Servico go to iss and all others to icms. Each addition is ValorTotal times
        /// PercentualImposto over 100, and the running total is rounded to 2 decimals after every
        /// item: 10.00 at 18% adds 1.80. A null item list leaves both values unchanged.
        /// </summary>
        private static void obterValorTributosCupom(Venda venda, ref double icms, ref double iss)
        {
            if (venda.Itens != null)
            {
                foreach (ItemVenda item in venda.Itens)
                {
                    if ((item.TipoTributacao == TiposTributacaoItemVenda.ICMSFase) || (item.TipoTributacao == TiposTributacaoItemVenda.ICMSReducaoMonofasica))
                    {
                        if (item.Servico != null)
                        {
                            iss = Math.Round((double) (iss + ((item.ValorTotal * item.PercentualImposto) / 100.0)), 2);
                            continue;
                        }
                        icms = Math.Round((double) (icms + ((item.ValorTotal * item.PercentualImposto) / 100.0)), 2);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a 3-character CST: an origin digit (1 or 2 for the two foreign origins, 0
        /// otherwise) followed by a two-digit code chosen from ct. For example, Estrangeira1 with
        /// Tributado411 gives "160". Any ct not listed gives the "90" suffix.
        /// </summary>
        public static string ObterCSTItemNF(int ct, int cto)
        {
            TiposCodigoTributacaoOrigem origem = (TiposCodigoTributacaoOrigem) cto;
            string codigoOrigem = string.Empty;
            switch (origem)
            {
                case TiposCodigoTributacaoOrigem.Estrangeira1:
                    codigoOrigem = "1";
                    break;

                case TiposCodigoTributacaoOrigem.Estrangeira2:
                    codigoOrigem = "2";
                    break;

                default:
                    codigoOrigem = "0";
                    break;
            }
            TiposCodigoTributacao tributacao = (TiposCodigoTributacao) ct;
            switch (tributacao)
            {
                case TiposCodigoTributacao.Tributado1900:
                    return (codigoOrigem + "00");

                case TiposCodigoTributacao.Tributado411:
                    return (codigoOrigem + "60");

                case TiposCodigoTributacao.Tributado735:
                    return (codigoOrigem + "40");

                case TiposCodigoTributacao.Tributado7325:
                    return (codigoOrigem + "41");

                case TiposCodigoTributacao.Tributado12:
                    return (codigoOrigem + "20");

                case TiposCodigoTributacao.Tributado760:
                    return (codigoOrigem + "10");

                case TiposCodigoTributacao.Isento:
                    return (codigoOrigem + "30");

                case TiposCodigoTributacao.NaoTributado41:
                    return (codigoOrigem + "50");

                case TiposCodigoTributacao.NaoTributado73:
                    return (codigoOrigem + "51");

                case TiposCodigoTributacao.Suspenso:
                    return (codigoOrigem + "70");
            }
            return (codigoOrigem + "90");
        }

        /// <summary>
        /// Maps an invoice status to "N" for emitted or concluded notes and "S" for either kind of
        /// cancelled note. Any other status gives an empty string.
        /// </summary>
        private static string obterSituacaoNotaFiscal(SituacoesNotaFiscal situacaoNotaFiscal)
        {
            switch (situacaoNotaFiscal)
            {
                case SituacoesNotaFiscal.Emitida:
                case SituacoesNotaFiscal.Concluida:
                    return "N";

                case SituacoesNotaFiscal.Cancelada:
                case SituacoesNotaFiscal.CanceladaSemUsoPosterior:
                    return "S";
            }
            return string.Empty;
        }
    }
}
