/*
 * Holds fiscal rules for the point-of-sale client as static members of the partial Fiscal class,
 * all reading shared settings from Sistema and CacheDados and talking to the user through
 * CacheDados.ComunicacaoUsuario. Start-up checks refuse to run in a virtual machine and require a
 * credential number once an upload URL is configured, and the copy routine places sign_bema.dll
 * where the native import can load it. Sale helpers build the printed notice for products made at
 * non-relevant scale and the ICMS exemption text. The monthly export queries sales with
 * NHibernate, builds Z1–Z9 fixed-width records and writes them with gerarArquivo. Signing appends
 * or writes an EAD signature, either through a managed RSA object or through the native
 * generateEAD entry point, chosen by UsarDadosBeltaroParaPAFECF.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using System.Runtime.InteropServices;
using Melnorel.RenlaZa.Business.ArquivosFiscais;
using System.Security.Cryptography;
using System.Data;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        private static Dictionary<Type, IEnumerable<PropertyInfo>> listaPropriedadesUsadasHashCodePorTipoDado;
        private static Dictionary<Type, InfoControleAlteracaoDadosTabela> informacoesControleAlteracaoDadosTabela;
        /// <summary>
		/// Indica se o sistema deve aparecer a mensagem para ativar o direito autoral do PAF-ECF.
		/// </summary>
		public static bool ER0204PAFECF
		{
			get
			{
				// Both this flag and ER0206PAFECF return the same Sistema setting, so they are
				// always on or off together.
				return Sistema.VersaoClientePadraoNacional;
			}
		}
		/// <summary>
		/// Indica se o sistema deve imprimir o link da página de consulta da NFC-e no DANFE CF-e.
		/// </summary>
		public static bool ER0206PAFECF
		{
			get
			{
				return Sistema.VersaoClientePadraoNacional;
			}
		}

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém as informações sobre os ECF's que foram autorizadas a serem utilizadas.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialIdentificacaoPAFECF { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações dos meios de pagamento que poderão ser utilizados pelo sistema.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialMeiosPagamento { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações das trocas de bicos realizadas.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialControleEncerrantes { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações de abastecimentos que foram realizados, mas não concluídos.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialAbastecimentosPendentes { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações de todos os parâmetros do sistema.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialParametrosConfiguracao { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações dos cupons fiscais emitidos pelo TEF.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialTEF { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações dos cupons fiscais emitidos nas operações de programa de fidelidade.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialFidelidade { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações dos cupons fornecidos em forma de impressão não fiscal para o cliente guardar.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialRPS { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações sobre o cupom fornecido ao cliente em uma venda a prazo.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialVendaPrazo { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações da composição do troco realizado na venda.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialDetalheTroco { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações do caixa atual.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialCaixa { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações dos recebimentos de clientes.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialRecebimentoCliente { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações do controle de estoque.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialEstoque { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações das aferições de bicos realizadas.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialAfericao { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações da descontinuidade das trocas de bicos realizadas.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialDescontinuidadeEncerrantes { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações da comunicação da impressora com os bicos.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialComunicacaoBicos { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações da geração de arquivos da venda.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialConferenciaConta { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações da impressão detalhada das contas ainda não baixadas do mesmo cliente.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialContasAbertas { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações da transferência de itens de uma venda para a outra.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialTransferenciaItensEntreContas { get; set; }

		/// <summary>
		/// Índice do relatório gerencial do PAF-ECF que contém informações das recargas de celular realizadas.
		/// </summary>
		public static int IndiceTipoRelatorioGerencialRecargaCelular { get; set; }
        /// <summary>
        /// Returns false only when every condition holds: the PDV application is running,
        /// development mode is off, a virtual machine is detected, and an upload URL for the
        /// PAF-ECF XML files is configured. In every other case entry is allowed, so a VM install
        /// with no URL configured still starts.
        /// </summary>
        internal static bool PermitirEntradaSistema()
        {
            if (CacheDados.ExecutandoAplicativoPDV && !CacheDados.ModoDesenvolvimento && Util.VerificarSistemaRodandoEmMaquinaVirtual())
            {
                // The VM block only applies when a URL is configured, so installs that send no
                // files to the tax office may run virtualized.
                if (!Util.IsNullOrTrimEmpty(definirURLEnvioXMLsPAFECF()))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido executar o sistema em máquinas virtuais.", TiposMensagem.Erro);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies each required DLL from the Config folder into the application's base directory
        /// and then into the Windows system directory. The import of generateEAD looks up
        /// sign_bema.dll by name, so it has to be in one of the folders the loader searches. It
        /// returns a failed ResultadoMetodo on the first file that cannot be found or copied, and
        /// success once every file is in place.
        /// </summary>
        public static ResultadoMetodo CopiarArquivosNecessariosParaAssinaturaEADPelaDLLBematech()
        {
            // A relative path, so it resolves against the process's current directory, not against
            // the executable's folder.
            string caminhoDLLs = @"..\Config";
            string caminhoImpressoraECF = AppDomain.CurrentDomain.BaseDirectory;
            string pastaWindows = Environment.SystemDirectory;
            string msgErro = "Não foi possível copiar alguns arquivos necessários para o funcionamento do sistema." +
                "\r\nO sistema não poderá ser executado!" +
                "\r\n\r\nPor favor, entre em contato com o suporte técnico.";
            List<string> arquivosNecessarios = new List<string>();

            arquivosNecessarios.Add("sign_bema.dll");
            // The list holds only sign_bema.dll at present, but each name goes through the same
            // checks and copies.
            foreach (string item in arquivosNecessarios)
            {
                // A missing-file result comes back only when the file is in neither the Config
                // folder nor the base directory.
                if (!File.Exists(Path.Combine(caminhoDLLs, item)))
                {
                    if (!File.Exists(Path.Combine(caminhoImpressoraECF, item)))
                        return new ResultadoMetodo(false, "O arquivo '" + item.ToUpper() + "', necessário para o funcionamento correto do ECF, não foi encontrado");
                    continue;
                }
                try
                {
                    string arq = Path.Combine(caminhoImpressoraECF, item);
                    // Resetting the attributes clears a read-only flag on an older copy, which
                    // would otherwise make the overwriting File.Copy throw.
                    if (File.Exists(arq))
                        File.SetAttributes(arq, FileAttributes.Archive | FileAttributes.Normal);
                    File.Copy(Path.Combine(caminhoDLLs, item), arq, true);
                }
                catch
                {
                    // Any copy error, such as a locked DLL that is already loaded, ends the whole
                    // routine with the generic message and skips the system-folder copy.
                    return new ResultadoMetodo(false, msgErro);
                }

                try
                {
                    // Writing to the system directory usually needs administrator rights; without
                    // them this copy throws and the method reports failure even though the first
                    // copy worked.
                    string arq = Path.Combine(pastaWindows, item);
                    if (File.Exists(arq))
                        File.SetAttributes(arq, FileAttributes.Archive | FileAttributes.Normal);
                    File.Copy(Path.Combine(caminhoDLLs, item), arq, true);
                }
                catch
                {
                    return new ResultadoMetodo(false, msgErro);
                }
            }
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Returns true right away when no upload URL is configured, since nothing will be sent.
        /// With a URL set, a blank credential number shows an error and returns false so the caller
        /// can stop the system.
        /// </summary>
        internal static bool ValidarConfiguracaoEnvioArquivoBlocoX()
        {
            if (Util.IsNullOrTrimEmpty(Fiscal.definirURLEnvioXMLsPAFECF()))
                return true;

            if (Util.IsNullOrTrimEmpty(obterNumeroCredenciamentoPAFECF()))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi configurado o número de credenciamento do PAF-ECF, necessário para o envio de arquivos ao Fisco." +
                    "\r\n\r\nNão é permitido usar o sistema sem essa configuração.", TiposMensagem.Erro);
                return false;
            }

            return true;
        }
        /// <summary>
        /// The native EAD signer. cEAD is marshalled as a VB-style by-ref string, so the caller
        /// must pass a buffer already sized for the result (256 null characters below). iSign is
        /// passed as 1 when the file itself is to be signed and 0 when only the signature text is
        /// wanted; the caller treats a return of 1 as success.
        /// </summary>
        [DllImport("sign_bema.dll")]
        private extern static int generateEAD(string cNomeArquivo, string cChavePublica, string cChavePrivada, [MarshalAs(UnmanagedType.VBByRefStr)] ref string cEAD, int iSign);

        /// <summary>
        /// Returns the MD5 of the file's bytes as lowercase hex, 32 characters for the 16-byte
        /// hash. If the file cannot be opened for reading, for example because another process
        /// holds it, a copy named with "_2" appended (a.txt becomes a.txt_2) is hashed instead and
        /// deleted afterwards. Any other failure is logged and the text "Erro calculando o MD5" is
        /// returned in place of a hash, so callers cannot tell an error from a hash by type.
        /// </summary>
        private static string gerarMD5HashDeArquivo(string fileName)
        {
            FileStream file = null;
            // Kept so log messages name the caller's file even after fileName is switched to the
            // temporary copy.
            string fileNameOrig = fileName;
            try
            {
                bool arquivoTemporario = false;
                string nomeArquivoTemporario = fileName + "_2";
                bool copiar = false;

                #region Tentar abrir o arquivo
                try
                {
                    file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, "Erro gerando o MD5: " + Util.GetExceptionDetails(ex) + "\r\nVai fazer uma cópia do arquivo " + fileName + " para poder gerar o MD5");
                    copiar = true;
                }
                #endregion

                #region Se o sistema não puder abrir o arquivo de origem, vai fazer uma cópia para ele poder mandar o MD5 corretamente!
                if (copiar)
                {
                    // A leftover file with the "_2" name is overwritten.
                    File.Copy(fileName, nomeArquivoTemporario, true);
                    Util.GerarLog(TiposLog.Erro, "Terminou cópia");
                    arquivoTemporario = true;
                    fileName = nomeArquivoTemporario;
                    file = new FileStream(fileName, FileMode.Open);
                }
                #endregion

                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Close();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // "x2" gives two lowercase hex digits per byte with a leading zero, e.g. 10
                    // becomes "0a", so the result always has a fixed length.
                    sb.Append(retVal[i].ToString("x2"));
                }

                if (arquivoTemporario)
                {
                    // A failed delete is only logged, so the hash is still returned and the
                    // temporary copy stays on disk.
                    try
                    {
                        File.Delete(nomeArquivoTemporario);
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.Erro, "ERRO excluindo cópia do arquivo " + fileNameOrig + " : " + Util.GetExceptionDetails(ex));
                    }
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                if (file != null) file.Close();
                Util.GerarLog(TiposLog.Erro, "ERRO calculando o MD5 do arquivo " + fileNameOrig + " : " + Util.GetExceptionDetails(ex));
                return "Erro calculando o MD5";
            }
        }

        /// <summary>
        /// Builds the printed text that names each product made at non-relevant industrial scale,
        /// together with its maker's name and CNPJ, wrapped to the printer's column count. NFC-e
        /// sales get an empty string. Each fiscal code appears at most once even when the sale has
        /// several lines for it, and cancelled items are ignored.
        /// </summary>
        internal static string ObterTextoProdutosEscalaNaoRelevante(Data.Venda venda)
        {
            if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                return String.Empty;

            StringBuilder retorno = new StringBuilder();

            int numColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();
            string info;
            IList<string> listaLinhas = new List<string>();
            IList<string> codigosProdutosImpressosJaImpressos = new List<string>();
            foreach (var item in venda.Itens)
            {
                info = String.Empty;
                //Os itens cancelados não são considerados no cálculo
                if (item.Situacao == SituacoesItemVenda.Cancelado)
                    continue;

                // The duplicate check comes before the scale check, but codes are added to the
                // list only when a notice is printed, so only printed codes block later lines.
                if (codigosProdutosImpressosJaImpressos.Contains(item.CodigoFiscal))
                    continue;

                // Only products saved in the database (Id above zero) with the flag set qualify.
                // Fabricante is read without a null check, so a flagged product must have a maker
                // with a name.
                if (item.Produto != null && item.Produto.Id > 0 && item.Produto.EscalaNaoRelevante)
                {
                    codigosProdutosImpressosJaImpressos.Add(item.CodigoFiscal);
                    info = String.Format("Bem/Mercadoria do Cód./Produto {0}-{1} fabricado em escala industrial não relevante pelo contribuinte {2}, CNPJ {3}",
                        item.CodigoFiscal, item.DescricaoItem, item.Produto.Fabricante.Nome.Trim(), Util.FormatarCNPJ(item.Produto.Fabricante.NumeroCPFCNPJ));

                    // Each notice is split on its own, so every product starts on a fresh line of
                    // the printout.
                    listaLinhas = Util.DividirTextoEmLinhas(info, numColunasImpressao);

                    foreach (var linha in listaLinhas)
                        retorno.AppendLine(linha);
                }
            }
            return retorno.ToString();
        }
        /// <summary>
        /// Método para gerar um arquivo com todas as vendas que foram identificadas pelo CPF/CNPJ do cliente.
        /// Esse arquivo será utilizado pela SEFAZ-AM para comparar com as NFC-e e NF-e.
        /// </summary>
        public static void GerarArquivoVendasIdentificadasCPFCNPJ()
        {
            // Clears the database session before the export so the query reads current rows and
            // not objects cached earlier in the session.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo 'Vendas Identificadas pelo CPF/CNPJ'");
            DAO.ForcarLimpezaSessaoAcessoBancoDados();

            // Lazy loading is forced only for the duration of the export and turned off again
            // right after.
            CacheDados.ForcarLazyLoad = true;
            string retorno;
            try
            {
                retorno = gerarArquivoVendasIdentificadasCPFCNPJ();
            }
            finally
            {
                CacheDados.ForcarLazyLoad = false;

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            // The inner method returns null on cancel and on success, so a message box appears
            // only for validation errors or an empty result.
            if (!Util.IsNullOrTrimEmpty(retorno))
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retorno);
        }

        /// <summary>
        /// Asks for a month and an optional CPF/CNPJ, loads the matching sales, and writes
        /// VendasIdentificadasCPFCNPJ.txt in the fiscal files folder. Records come in this order:
        /// Z1 (the company), Z2 (the software house), Z3 (the program and version), one Z4 per
        /// consumer ID with the month's net total, and Z9 with the Z4 count. Returns null when the
        /// user cancels or the file was written, and otherwise the text of the problem.
        /// </summary>
        private static string gerarArquivoVendasIdentificadasCPFCNPJ()
        {
            var retornoComunicacao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Vendas Identificadas pelo CPF/CNPJ", "Informe o mês no formato MM/AAAA", 7, 7, true, false, null, 1, false, false, null, true, false);
            if (retornoComunicacao.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                return null;

            DateTime dataInicioMes;
            // The month is typed as MM/AAAA, and "01/" is added in front so it parses as the first
            // day of that month at midnight; any other shape, or a month outside 01–12, is
            // rejected.
            if (!DateTime.TryParseExact("01/" + retornoComunicacao.Conteudo, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out dataInicioMes))
                return "O mês informado é inválido";

            retornoComunicacao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Vendas Identificadas pelo CPF/CNPJ", "CPF/CNPJ (deixe em branco para trazer todos)", null, 14, true, false, null, 1, false);
            if (retornoComunicacao.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                return null;

            string cpfCnpj = null;
            if (!Util.IsNullOrTrimEmpty(retornoComunicacao.Conteudo as string))
            {
                cpfCnpj = retornoComunicacao.Conteudo as string;
                // The value is accepted if it passes either the CPF rule or the CNPJ rule, so one
                // field serves both kinds of ID.
                if (!Util.CPFValido(cpfCnpj) && !Util.CNPJValido(cpfCnpj))
                    return "O CPF/CNPJ informado é inválido";
            }

            // Gives the last millisecond of the month, so the inclusive range below covers every
            // time on the last day. For a 30-day month it ends on day 30 at 23:59:59.999.
            DateTime dataFimMes = dataInicioMes.AddMonths(1).AddMilliseconds(-1);

            List<Data.Venda> vendas;
            // With an ID, only that consumer's sales are fetched. Without one, every sale with a
            // non-empty consumer ID is taken. In both cases SituacaoNumerica must be 1.
            if (cpfCnpj != null)
                vendas = Sistema.Sessao.QueryOver<Data.Venda>().Where(v => v.DataMovimentoECF >= dataInicioMes && v.DataMovimentoECF <= dataFimMes && v.CPF_CNPJ_Consumidor == cpfCnpj && v.SituacaoNumerica == 1).List().ToList();
            else
                vendas = Sistema.Sessao.QueryOver<Data.Venda>().Where(v => v.DataMovimentoECF >= dataInicioMes && v.DataMovimentoECF <= dataFimMes && v.CPF_CNPJ_Consumidor != null && v.CPF_CNPJ_Consumidor != String.Empty && v.SituacaoNumerica == 1).List().ToList();

            if (Util.IsNullOrEmpty(vendas))
                return "Não há vendas identificadas pelo CPF/CNPJ no mês escolhido";

            if (!Directory.Exists(Util.PastaArquivosFiscais))
                Directory.CreateDirectory(Util.PastaArquivosFiscais);

            // Sistema.Registro.IdEmpresa is cast to int, so it must hold a value or the cast
            // throws.
            Data.Empresa empresa = DAO.RecuperarUnico<Data.Empresa>(Sistema.Sessao, (int)Sistema.Registro.IdEmpresa);
            DateTime dataHoraAtual = DateTime.Now;
            int totalVendasEnviadas = 0;

            #region Z1 - Registro tipo 1: dados emitente
            List<LinhaArquivoFiscal> listaLinhas = new List<LinhaArquivoFiscal>();

            LinhaArquivoFiscal linha = new LinhaArquivoFiscal();
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "Z1"));
            // Null company fields become empty strings so the clean-up helpers never see null.
            // Fixed widths (2, 14, 14, 14, 50) set each field's position in the line.
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Util.RemoverAcentos(Util.ObterApenasNumeros(empresa.CNPJ ?? String.Empty).ToUpper())));
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Util.RemoverAcentos(Util.ObterApenasLetrasENumeros(empresa.InscricaoEstadual ?? String.Empty).ToUpper())));
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Util.RemoverAcentos(Util.ObterApenasLetrasENumeros(empresa.InscricaoMunicipal ?? String.Empty).ToUpper())));
            // The company name falls back to the trade name when it is blank.
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, Util.RemoverAcentos(((Util.IsNullOrTrimEmpty(empresa.Nome) ? empresa.Fantasia : empresa.Nome) ?? String.Empty).ToUpper())));
            listaLinhas.Add(linha);
            #endregion

            #region Z2 - Registro tipo 2: dados da empresa desenvolvedora do PAF-ECF
            linha = new LinhaArquivoFiscal();
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "Z2"));
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Util.ObterApenasNumeros(Sistema.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF)));
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Util.RemoverAcentos(Util.ObterApenasLetrasENumeros(Sistema.InformacoesAplicativo.IE_SoftwareHouse_PAFECF ?? String.Empty).ToUpper())));
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Util.RemoverAcentos(Util.ObterApenasLetrasENumeros(Sistema.InformacoesAplicativo.IM_SoftwareHouse_PAFECF ?? String.Empty).ToUpper())));
            // Unlike the IE and IM fields, the corporate name is used without a null fallback, so
            // it must be configured.
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, Util.RemoverAcentos(Sistema.InformacoesAplicativo.RazaoSocialSoftwareHouse_PAFECF.ToUpper())));
            listaLinhas.Add(linha);
            #endregion

            #region Z3 - Registro tipo 3: dados do PAF-ECF
            linha = new LinhaArquivoFiscal();
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "Z3"));
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, Sistema.InformacoesAplicativo.NumeroLaudoCertificacaoPAFECF_PAFECF));
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, Util.RemoverAcentos(Sistema.InformacoesAplicativo.NomeSistemaCertificacaoPAFECF.ToUpper())));
            linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados)));
            listaLinhas.Add(linha);
            #endregion

            #region Z4 - Registro tipo 4: dados da venda
            // Sales are grouped by consumer ID, so a consumer with several sales in the month gets
            // one Z4 line carrying their total.
            IEnumerable<IGrouping<string, Data.Venda>> gruposCPFCNPJ = vendas.GroupBy(v => v.CPF_CNPJ_Consumidor);
            foreach (var grupoCPFCNPJ in gruposCPFCNPJ)
            {
                linha = new LinhaArquivoFiscal();
                linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "Z4"));
                linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, grupoCPFCNPJ.Key));
                // The net total is multiplied by 100 to write it in cents with no decimal
                // separator, e.g. 12.34 becomes 1234.
                linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, grupoCPFCNPJ.Sum(g => g.ValorTotalLiquido) * 100));
                linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, dataInicioMes.Date));
                linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, dataFimMes.Date));
                // The generation date and time come from a single DateTime.Now read, so every Z4
                // line carries the same stamp.
                linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, dataHoraAtual));
                linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, dataHoraAtual));
                listaLinhas.Add(linha);
                // Counts Z4 lines, meaning distinct consumer IDs and not sales; Z9 reports this
                // number.
                totalVendasEnviadas++;
            }
            #endregion            

            #region Z9 - Registro tipo 9: encerramento do bloco Z
            LinhaArquivoFiscal linhaZ9 = new LinhaArquivoFiscal();
            linhaZ9.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "Z9"));
            linhaZ9.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Util.ObterApenasNumeros(Sistema.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF)));
            linhaZ9.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Util.RemoverAcentos(Util.ObterApenasLetrasENumeros(Sistema.InformacoesAplicativo.IE_SoftwareHouse_PAFECF ?? String.Empty).ToUpper())));
            linhaZ9.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, totalVendasEnviadas));
            listaLinhas.Add(linhaZ9);
            #endregion

            string caminhoArquivo = Path.Combine(Util.PastaArquivosFiscais, "VendasIdentificadasCPFCNPJ.txt");
            // The output name is fixed, so each run targets the same file in the fiscal folder.
            Fiscal.gerarArquivo(listaLinhas, caminhoArquivo, true, false, true);
            return null;
        }

        internal static void IncluirAssinaturaDigitalEAD(string caminhoArquivo)
        {
            // Signs by appending to the file itself and leaves any earlier signature in place.
            IncluirAssinaturaDigitalEAD(caminhoArquivo, false);
        }

        /// <summary>
        /// Signs the file, optionally removing an old signature first. A signature is taken to
        /// start at the last "EAD" that opens a line. The cut text has its trailing CR/LF removed
        /// and is written back before the two-argument overload signs again. A file with no old
        /// signature is signed as it is.
        /// </summary>
        internal static void IncluirAssinaturaDigitalEAD(string caminhoArquivo, bool assinarEmOutroArquivo, bool substituirAssinatura)
        {
            if (Sistema.InformacoesAplicativo.UsarDadosBeltaroParaPAFECF)
            {
                bool arquivoPossuiConteudo = true;

                if (substituirAssinatura)
                {
                    arquivoPossuiConteudo = false;
                    string assinaturaOriginal = File.ReadAllText(caminhoArquivo);
                    string textoSemAssinatura = null;

                    #region Procura uma assinatura antiga e substitui por uma nova retirando os \n a mais.
                    // First cuts at the last "\r\nEAD". If a blank line plus "EAD" is found
                    // anywhere, the cut moves to the last such spot instead, and the text is then
                    // trimmed of trailing line breaks.
                    string search = "\r\nEAD";
                    if (assinaturaOriginal.LastIndexOf(search) > -1)
                    {
                        textoSemAssinatura = assinaturaOriginal.Substring(0, assinaturaOriginal.LastIndexOf(search));
                        search = "\r\n\r\nEAD";
                        if (assinaturaOriginal.LastIndexOf(search) > -1)
                            textoSemAssinatura = assinaturaOriginal.Substring(0, assinaturaOriginal.LastIndexOf(search));

                        if (textoSemAssinatura != null)
                        {
                            textoSemAssinatura = textoSemAssinatura.TrimEnd(new char[] { '\r', '\n' });
                            File.WriteAllText(caminhoArquivo, textoSemAssinatura);
                            arquivoPossuiConteudo = true;
                        }
                    }
                    else
                    {
                        arquivoPossuiConteudo = true;
                    }
                    #endregion
                }
                if (arquivoPossuiConteudo)
                {
                    IncluirAssinaturaDigitalEAD(caminhoArquivo, assinarEmOutroArquivo);
                }
            }
            else
            {
                bool arquivoPossuiConteudo = true;

                if (substituirAssinatura)
                {
                    arquivoPossuiConteudo = false;
                    string assinaturaOriginal = File.ReadAllText(caminhoArquivo);

                    #region Procura uma assinatura antiga e substitui por uma nova retirando os \n a mais.
                    // This path uses index > 0, so a match at the very start of the file counts as
                    // not found. The cut is made at the last blank line plus "EAD" when there is
                    // one, and otherwise at the last "\r\nEAD".
                    if (assinaturaOriginal.LastIndexOf("\r\nEAD") > 0)
                    {
                        int posicaoAssinatura = assinaturaOriginal.LastIndexOf("\r\n\r\nEAD");
                        if (posicaoAssinatura <= 0)
                            posicaoAssinatura = assinaturaOriginal.LastIndexOf("\r\nEAD");
                        assinaturaOriginal = assinaturaOriginal.Substring(0, posicaoAssinatura);
                        assinaturaOriginal = assinaturaOriginal.TrimEnd(new char[] { '\r', '\n' });
                        File.WriteAllText(caminhoArquivo, assinaturaOriginal);
                        arquivoPossuiConteudo = true;
                    }
                    else
                    {
                        arquivoPossuiConteudo = true;
                    }
                    #endregion
                }

                if (arquivoPossuiConteudo)
                {
                    IncluirAssinaturaDigitalEAD(caminhoArquivo, assinarEmOutroArquivo);
                }
            }
        }

        public static string ObterMensagemICMSDesoneradoItem(double valorICMSDesoneradoItem, MotivoDesoneracaoICMS motivoDesoneracaoICMS)
        {
            // The value uses the current culture's decimal separator with exactly two decimals,
            // e.g. 12.5 shows as "12,50" under pt-BR. The reason is shown by its Id.
            return string.Format("Valor ICMS Desonerado R$ {0}, Motivo Desoneração ICMS: {1}", valorICMSDesoneradoItem.ToString("0.00"), motivoDesoneracaoICMS.Id);
        }

        /// <summary>
        /// Adds an EAD signature to the file, either appended to it or written to a sibling file.
        /// Files that do not exist are skipped without error. UsarDadosBeltaroParaPAFECF chooses the
        /// signer: a managed RSA object that signs an MD5 hash of the UTF-8 text, or the native
        /// generateEAD with the Bematech key pair.
        /// </summary>
        internal static void IncluirAssinaturaDigitalEAD(string caminhoArquivo, bool assinarEmOutroArquivo)
        {
            if (Sistema.InformacoesAplicativo.UsarDadosBeltaroParaPAFECF)
            {
                if (!File.Exists(caminhoArquivo))
                    return;
                if (!assinarEmOutroArquivo)
                {
                    string s = File.ReadAllText(caminhoArquivo);
                    // When signing in place, the file must end in exactly one CRLF so "EAD" starts
                    // its own line. A file with no trailing line break gets one, and other
                    // trailing CR/LF runs are collapsed to one; a file that already ends in "\r\n"
                    // is left as it is.
                    if (!s.EndsWith("\r\n"))
                    {
                        s = s.TrimEnd(new char[] { '\r', '\n' });
                        s += "\r\n";
                        File.WriteAllText(caminhoArquivo, s);
                    }
                }

                // The text is read again after the line-ending fix, so the signature covers
                // exactly the bytes the file holds before "EAD" is appended.
                string texto = File.ReadAllText(caminhoArquivo);
                byte[] dadosParaAssinatura = Encoding.UTF8.GetBytes(texto);
                // The signer is stored in the shared static rsa field, so every call replaces the
                // object a previous call left there.
                rsa = obterObjetoAssinaturaEAD();

                byte[] dadosAssinados = rsa.SignData(dadosParaAssinatura, System.Security.Cryptography.MD5.Create());
                string assinatura = byteArrayToString(dadosAssinados);

                if (assinarEmOutroArquivo)
                {
                    // A signature that is empty or only nulls and spaces writes no side file.
                    if (assinatura.Trim(new char[] { '\x0000', ' ' }).Length > 0)
                    {
                        FileInfo fi = new FileInfo(caminhoArquivo);
                        string extensaoArquivo = "txt";
                        // The side file takes ".ead" when the source is ".txt" and ".txt" for any
                        // other extension, e.g. vendas.txt → vendas.ead, dados.xml → dados.txt. A
                        // file with no extension just gets ".txt" added.
                        if (fi.Extension.ToLower() == ".txt")
                            extensaoArquivo = "ead";

                        string arquivoEAD = caminhoArquivo.Substring(0, caminhoArquivo.Length - fi.Extension.Length) + "." + extensaoArquivo;
                        if (File.Exists(arquivoEAD))
                        {
                            try
                            {
                                // A failed delete is ignored because WriteAllText below overwrites
                                // the file anyway.
                                File.Delete(arquivoEAD);
                            }
                            catch
                            {
                            }
                        }
                        File.WriteAllText(arquivoEAD, "EAD" + assinatura);
                    }
                }
                //se não quisermos assinar em outro arquivo assinaremos no próprio arquivo que está sendo passado como parâmetro
                else
                {
                    //Incluir a assinatura no arquivo

                    string arq = File.ReadAllText(caminhoArquivo);
                    // The signature line ends with CRLF, matching the line ending enforced above.
                    arq = arq + "EAD" + assinatura + "\r\n";
                    File.WriteAllText(caminhoArquivo, arq);
                }
            }
            else
            {
                if (!File.Exists(caminhoArquivo))
                    return;

                if (!assinarEmOutroArquivo)
                {
                    string s = File.ReadAllText(caminhoArquivo);
                    if (!s.EndsWith("\r\n"))
                    {
                        s = s.TrimEnd(new char[] { '\r', '\n' });
                        s += "\r\n";
                        File.WriteAllText(caminhoArquivo, s);
                    }
                }

                // Preallocated buffer of 256 null characters that the native call fills in place
                // through the by-ref string.
                string ass = new string('\x0000', 256);
                // Passes 1 for in-place signing, so in that case the native library changes the
                // file and nothing more is written here. With 0 it only returns the signature text
                // in ass.
                int ok = generateEAD(caminhoArquivo, Fiscal.chavePublicaPAF_DLLBematech, chavePrivadaPAF_DLLBematech, ref ass, assinarEmOutroArquivo ? 0 : 1);

                // The side file is written only when the native call returned 1 and produced
                // non-blank text. A failed call writes nothing and raises no error.
                if (assinarEmOutroArquivo && ok == 1 && ass.Trim(new char[] { '\x0000', ' ' }).Length > 0)
                {
                    FileInfo fi = new FileInfo(caminhoArquivo);
                    string extensaoArquivo = "txt";
                    if (fi.Extension.ToLower() == ".txt")
                        extensaoArquivo = "ead";

                    string arquivoEAD = caminhoArquivo.Substring(0, caminhoArquivo.Length - fi.Extension.Length) + "." + extensaoArquivo;
                    if (File.Exists(arquivoEAD))
                    {
                        try
                        {
                            File.Delete(arquivoEAD);
                        }
                        catch
                        {
                        }
                    }
                    // Unused null characters after the signature text are dropped before writing.
                    File.WriteAllText(arquivoEAD, "EAD" + ass.TrimEnd('\x0000'));
                }
            }

        }
    }
}
