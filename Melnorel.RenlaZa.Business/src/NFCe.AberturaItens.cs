/*
 * Builds and sends an NFC-e through the API_NFCe library and persists the result. abrirNFCe opens
 * the note with the sanitized consumer data and reports whether a UF was sent. incluirItensNFCe
 * then sends each active sale item, first through preencherInformacoesEspecificasCombustivel, and
 * relies on that UF flag for the CFOP. salvarNFCe writes the note, any discarded contingency
 * number and an optional replication task in one transaction, then updates the contingency
 * control. fazerBackupsXML and excluirXMLNFCe share the static caminhoXMLCompleto path, so backups
 * must run before the XML is deleted, or the backup finds no file and does nothing.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Produto = Melnorel.RenlaZa.Data.Produto;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        /// <summary>
        /// Persists the note and, when given, the number discarded by the contingency process, then
        /// refreshes the contingency control rows for both. The discarded number's command is added
        /// before the note's, and all commands run together, so either every row is written or none
        /// is.
        /// </summary>
        private static void salvarNFCe(Melnorel.RenlaZa.Data.NFCe nota, Melnorel.RenlaZa.Data.NFCe nfceNumeroDescartadoPeloProcessoContingencia, Data.Venda venda, bool replicarAtualizacaoSituacaoParaPFWin)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();

            if (nfceNumeroDescartadoPeloProcessoContingencia != null)
            {
                // Stamps the last status query as now before preencherDataHoraProximaConsulta
                // computes the next query time, which it receives by ref and may rely on this
                // stamp.
                nfceNumeroDescartadoPeloProcessoContingencia.DataHoraUltimaConsultaSituacao = DateTime.Now;

                preencherDataHoraProximaConsulta(ref nfceNumeroDescartadoPeloProcessoContingencia);
                comandos.Add(new ComandoBD(nfceNumeroDescartadoPeloProcessoContingencia, TipoComandoBD.InserirOuAtualizar));
            }

            nota.DataHoraUltimaConsultaSituacao = DateTime.Now;
            preencherDataHoraProximaConsulta(ref nota);

            comandos.Add(new ComandoBD(nota, TipoComandoBD.InserirOuAtualizar));

            // When replication is requested, a note that kept its number (TxaPermanecerNumero)
            // queues ATUALIZACAO_DOC_FISCAL keyed by the originating sale id; any other result
            // queues SITUACAO_NUMERO_PULADO_NFCE keyed by the note id.
            if (replicarAtualizacaoSituacaoParaPFWin)
            {
                Data.TarefaReplicacao trAtualizarDocumentoFiscalNoPFWin = null;
                if (nota.ResultadoTratamentoNumero == ResultadosTratamentoNumeroNFCe.TxaPermanecerNumero)
                {
                    Replicacao.AdicionarTarefaFilaReplicacao(nota.IdVendaOrigem.ToString(), "ATUALIZACAO_DOC_FISCAL", false, out trAtualizarDocumentoFiscalNoPFWin);
                }
                else
                {
                    Replicacao.AdicionarTarefaFilaReplicacao(nota.Id.ToString(), "SITUACAO_NUMERO_PULADO_NFCE", false, out trAtualizarDocumentoFiscalNoPFWin);
                }

                // The task is added to the same transaction only when
                // AdicionarTarefaFilaReplicacao returned one through its out parameter; a null
                // task leaves just the note commands.
                if (trAtualizarDocumentoFiscalNoPFWin != null)
                {
                    comandos.Add(new ComandoBD(trAtualizarDocumentoFiscalNoPFWin, TipoComandoBD.Inserir));
                }
            }

            // The contingency control is updated only after this transaction, so a failing
            // transaction stops the method before those rows change.
            DAO.ExecutarComandosTransacionados(comandos);

            //  Atualizar nas linhas de controle de emissões por contingência
            SituacoesVenda? situacaoVendaReferenteNota = null;
            // The sale situation is looked up only for a note with no substitute that was denied
            // or cancelled; every other note passes null. The passed sale is preferred, and the
            // database is queried only when it is null.
            if (nota.IdNotaSubstituta == null && (nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Denegada || nota.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.Cancelada))
            {
                if (venda != null)
                {
                    situacaoVendaReferenteNota = venda.Situacao;
                }
                else
                {
                    situacaoVendaReferenteNota = obterSituacaoVendaReferenteNota(nota.Id);
                }
            }
            AtualizarControleNotasContingencia(nota, situacaoVendaReferenteNota);

            if (nfceNumeroDescartadoPeloProcessoContingencia != null)
            {
                // The discarded number always passes a null sale situation.
                AtualizarControleNotasContingencia(nfceNumeroDescartadoPeloProcessoContingencia, null);
            }
        }

        /// <summary>
        /// Projects only SituacaoNumerica of the sale whose DocumentoFiscal has this id and casts
        /// it to SituacoesVenda; when no such sale exists the query yields null and null is
        /// returned.
        /// </summary>
        private static SituacoesVenda? obterSituacaoVendaReferenteNota(int idNFCe)
        {
            short? situacaoNumericaVenda = Sistema.Sessao.QueryOver<Data.Venda>().Where(v => v.DocumentoFiscal.Id == idNFCe).Select(v => v.SituacaoNumerica).SingleOrDefault<short?>();
            return situacaoNumericaVenda.HasValue ? (SituacoesVenda)situacaoNumericaVenda.GetValueOrDefault() : (Melnorel.RenlaZa.Data.Enum.SituacoesVenda?)null;
        }

        /// <summary>
        /// Does nothing when the XML at caminhoXMLCompleto is absent; otherwise copies it into
        /// every backup root returned for the NFC-e document type, one root at a time.
        /// </summary>
        private static void fazerBackupsXML(Data.Venda venda, Melnorel.RenlaZa.Data.NFCe nfce)
        {
            if (!File.Exists(caminhoXMLCompleto))
            {
                return;
            }

            foreach (string pastaBackup in DocumentoFiscal.ObterDiretoriosParaBackup(TiposDocumentoFiscal.NFCe))
            {
                fazerBackupsXML(venda, nfce, pastaBackup);
            }
        }

        /// <summary>
        /// Copies the XML into pastaRaizBackup\&lt;year/month/day path&gt;\Autorizadas, or
        /// \Rejeitadas for any note not authorized. A blank root is skipped silently. Up to three
        /// attempts are made, each failure being logged with its attempt number, and the user is
        /// alerted only after all three fail.
        /// </summary>
        private static void fazerBackupsXML(Data.Venda venda, Melnorel.RenlaZa.Data.NFCe nfce, string pastaRaizBackup)
        {
            if (Util.IsNullOrTrimEmpty(pastaRaizBackup))
            {
                return;
            }

            int tentativas = 0;
            bool copiouComSucesso;
            do
            {
                tentativas++;
                copiouComSucesso = false;
                // Waits 500 ms before the second and third attempts, never before the first.
                if (tentativas > 1)
                {
                    Thread.Sleep(500);
                }

                try
                {
                    DateTime dataHoraPadraoBackup = nfce.DataHoraAutenticacao;
                    // An authentication date before 2014, such as the DateTime default of year 1,
                    // is treated as missing, and the CPU closing time names the folder and file
                    // instead.
                    if (dataHoraPadraoBackup.Year < 2014)
                    {
                        dataHoraPadraoBackup = nfce.DataHoraCPUEncerramento;
                    }

                    string caminhoPastaBackup = Path.Combine(pastaRaizBackup, Util.ObterCaminhoDiretorioAnoMesDia(dataHoraPadraoBackup));
                    if (nfce.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Autorizada)
                    {
                        caminhoPastaBackup = Path.Combine(caminhoPastaBackup, "Autorizadas");
                    }
                    else
                    {
                        caminhoPastaBackup = Path.Combine(caminhoPastaBackup, "Rejeitadas");
                    }

                    if (!Directory.Exists(caminhoPastaBackup))
                    {
                        Directory.CreateDirectory(caminhoPastaBackup);
                    }

                    // Example: Numero 1234, Serie "1" and a time of 14:05:09 give
                    // NFCe_000001234_Serie_1_140509.xml. The copy overwrites an existing file of
                    // the same name, so a retry or re-backup replaces it.
                    string nomeArquivoXmlNFCe = string.Format("NFCe_{0:000000000}_Serie_{1}_{2:HHmmss}.xml", nfce.Numero, nfce.Serie, dataHoraPadraoBackup);
                    File.Copy(caminhoXMLCompleto, Path.Combine(caminhoPastaBackup, nomeArquivoXmlNFCe), true);

                    copiouComSucesso = true;

                    Util.GerarLog(TiposLog.NFCe, "O backup dos arquivos desta NFC-e foi feito com sucesso na pasta " + pastaRaizBackup);
                }
                catch (Exception ex)
                {
                    string mensagemErro = string.Format("ERRO ao tentar fazer o backup dos arquivos referentes a esta NFC-e (tentativa {4})! (Venda ID={0},NumNF={1},Série={2}): {3}",
                                                        venda.Id, nfce.Numero, nfce.Serie, Util.GetExceptionDetails(ex), tentativas);
                    Util.GerarLog(TiposLog.NFCe, mensagemErro);
                }
            }
            while (!copiouComSucesso && tentativas < 3);

            if (!copiouComSucesso)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Houve um erro ao tentar armazenar o arquivo XML referente a esta NFC-e!\r\n\r\nEntre em contato com o suporte técnico!", TiposMensagem.Alerta);
            }
        }

        /// <summary>
        /// Deletes the XML at caminhoXMLCompleto when present. A failed delete is only logged, so
        /// callers continue and the old file may remain.
        /// </summary>
        private static void excluirXMLNFCe()
        {
            if (File.Exists(caminhoXMLCompleto))
            {
                try
                {
                    File.Delete(caminhoXMLCompleto);
                    Util.GerarLog(TiposLog.NFCe, "Excluiu XML anterior");
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.NFCe, "ERRO ao tentar excluir XML anterior: " + Util.GetExceptionDetails(ex));
                }
            }
            else
            {
                Util.GerarLog(TiposLog.NFCe, "Não existe XML anterior para excluir");
            }
        }

        /// <summary>
        /// Opens a note in the API_NFCe library with consumer data from the sale and returns
        /// whether the library accepted it, with its message in msgErro. informouUFCliente stays
        /// false unless the open call is reached; it is then true when a UF was sent, and
        /// incluirItensNFCe uses it to pick each item's CFOP.
        /// </summary>
        private static bool abrirNFCe(Data.Venda venda, long numeroNota, string serieNota, out bool informouUFCliente, out string msgErro)
        {
            informouUFCliente = false;

            int statusSefaz = API_NFCe.rCFVerificarStatus_NFCe_Daruma();
            Util.GerarLog(TiposLog.NFCe, "Status da NFCe => " + statusSefaz.ToString());
            // For a status from 1 to 4 inclusive, the estadoCFe tag in the GNE_Framework XML is
            // set to empty before opening. If that fails the method returns false with the
            // configuration message and no note is opened.
            if (statusSefaz >= 1 && statusSefaz <= 4)
            {
                if (!configurarTagXML(ConfiguracaoNFCe.ArquivosXML.GNE_Framework, "CONFIGURACAO\\estadoCFe", string.Empty, out msgErro))
                {
                    return false;
                }
            }

            string cpfCnpj = venda.CPF_CNPJ_Consumidor;
            string nomeCliente = string.Empty;
            string logradouroCliente = string.Empty;
            string numeroLogradouroCliente = string.Empty;
            string bairroCliente = string.Empty;
            int codigoIBGECidadeCliente = 0;
            string nomeCidadeCliente = string.Empty;
            string ufCliente = string.Empty;
            int cep = 0;
            // A registered customer takes precedence over a walk-in customer. The address is
            // copied only when every part is usable: street and district longer than one
            // character, a non-blank number, and a city with a positive code, a name and a UF each
            // longer than one character. Otherwise only the name is sent and the address fields
            // stay empty.
            if (venda.Cliente != null && venda.Cliente.Id > 0)
            {
                nomeCliente = venda.Cliente.Nome;

                if (venda.Cliente.EnderecoPrincipal != null && venda.Cliente.EnderecoPrincipal.Id > 0 && venda.Cliente.EnderecoPrincipal.Logradouro != null && venda.Cliente.EnderecoPrincipal.Logradouro.Length > 1 && !Util.IsNullOrTrimEmpty(venda.Cliente.EnderecoPrincipal.Numero) &&
                    venda.Cliente.EnderecoPrincipal.Bairro != null && venda.Cliente.EnderecoPrincipal.Bairro.Length > 1 && venda.Cliente.EnderecoPrincipal.Cidade != null && venda.Cliente.EnderecoPrincipal.Cidade.Codigo > 0 && venda.Cliente.EnderecoPrincipal.Cidade.Nome != null && venda.Cliente.EnderecoPrincipal.Cidade.Nome.Length > 1 &&
                    venda.Cliente.EnderecoPrincipal.Cidade.UF != null && venda.Cliente.EnderecoPrincipal.Cidade.UF.Length > 1)
                {
                    logradouroCliente = venda.Cliente.EnderecoPrincipal.Logradouro;
                    numeroLogradouroCliente = venda.Cliente.EnderecoPrincipal.Numero.ToString();
                    bairroCliente = venda.Cliente.EnderecoPrincipal.Bairro;
                    codigoIBGECidadeCliente = CidadePais.ObterCodigoCidadeUFIBGE(venda.Cliente.EnderecoPrincipal.Cidade);
                    nomeCidadeCliente = venda.Cliente.EnderecoPrincipal.Cidade.Nome;
                    ufCliente = venda.Cliente.EnderecoPrincipal.Cidade.UF;
                    cep = venda.Cliente.EnderecoPrincipal.CEP;
                }
            }
            else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Id > 0)
            {
                nomeCliente = venda.ClienteAvulso.Nome;

                if (venda.ClienteAvulso.Logradouro != null && venda.ClienteAvulso.Logradouro.Length > 1 && !Util.IsNullOrTrimEmpty(venda.ClienteAvulso.Numero) &&
                    venda.ClienteAvulso.Bairro != null && venda.ClienteAvulso.Bairro.Length > 1 && venda.ClienteAvulso.Cidade != null && venda.ClienteAvulso.Cidade.Codigo > 0 && venda.ClienteAvulso.Cidade.Nome != null && venda.ClienteAvulso.Cidade.Nome.Length > 1 &&
                    venda.ClienteAvulso.Cidade.UF != null && venda.ClienteAvulso.Cidade.UF.Length > 1)
                {
                    logradouroCliente = venda.ClienteAvulso.Logradouro;
                    numeroLogradouroCliente = venda.ClienteAvulso.Numero.ToString();
                    bairroCliente = venda.ClienteAvulso.Bairro;
                    codigoIBGECidadeCliente = CidadePais.ObterCodigoCidadeUFIBGE(venda.ClienteAvulso.Cidade);
                    nomeCidadeCliente = venda.ClienteAvulso.Cidade.Nome;
                    ufCliente = venda.ClienteAvulso.Cidade.UF;
                    cep = venda.ClienteAvulso.CEP;
                }
            }

            // A document that fails both the CPF and CNPJ checks is dropped entirely. A valid one
            // is reduced to digits, so "123.456.789-09" becomes "12345678909".
            if (!Util.IsNullOrTrimEmpty(cpfCnpj))
            {
                if (Util.CPFValido(cpfCnpj) || Util.CNPJValido(cpfCnpj))
                {
                    cpfCnpj = Util.ObterApenasNumeros(cpfCnpj);
                }
                else
                {
                    cpfCnpj = string.Empty;
                }
            }
            // Every text is cut to its field length (20 for the document, 60 for names and
            // address, 2 for UF), and accents are removed where the library expects plain text.
            cpfCnpj = Util.SubstringEx(cpfCnpj ?? string.Empty, 20);
            nomeCliente = Util.RemoverAcentos(Util.SubstringEx(nomeCliente ?? string.Empty, 60));
            logradouroCliente = Util.RemoverAcentos(Util.SubstringEx(logradouroCliente ?? string.Empty, 60));
            numeroLogradouroCliente = Util.RemoverAcentos(Util.SubstringEx(numeroLogradouroCliente ?? string.Empty, 60));
            bairroCliente = Util.RemoverAcentos(Util.SubstringEx(bairroCliente ?? string.Empty, 60));
            string codigoIBGECidadeClienteStr = string.Empty;
            // A zero city code or CEP becomes an empty string rather than zeros. Positive values
            // are zero-padded, so code 355030 becomes "0355030" and CEP 1001000 becomes
            // "01001000".
            if (codigoIBGECidadeCliente > 0)
            {
                codigoIBGECidadeClienteStr = codigoIBGECidadeCliente.ToString("0000000");
            }
            nomeCidadeCliente = Util.RemoverAcentos(Util.SubstringEx(nomeCidadeCliente ?? string.Empty, 60));
            ufCliente = Util.SubstringEx(ufCliente ?? string.Empty, 2);
            string cepCliente = string.Empty;
            if (cep > 0)
            {
                cepCliente = cep.ToString("00000000");
            }

            // In homologation the name is replaced only when one exists, so an anonymous consumer
            // stays anonymous.
            if (Sistema.AmbienteNFCe == TiposAmbienteNFCe.Homologacao && !Util.IsNullOrTrimEmpty(nomeCliente))
            {
                nomeCliente = "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
            }

            int ret;
            // A positive number with a non-blank series reopens the note under that number and
            // series (logged as a resend). Otherwise aCFAbrir_NFCe_Daruma is called without number
            // and series.
            if (numeroNota > 0 && !Util.IsNullOrTrimEmpty(serieNota))
            {
                Util.GerarLog(TiposLog.NFCe, string.Format("Abrindo NFCe (reenvio) => NumNota:{9},SerieNota:{10},CPF/CNPJ:{0},Nome:{1},Log:{2},Núm:{3},Bairro:{4},Cód.Mun:{5},Mun:{6},UF:{7},CEP:{8}", cpfCnpj, nomeCliente, logradouroCliente, numeroLogradouroCliente, bairroCliente, codigoIBGECidadeCliente, nomeCidadeCliente, ufCliente, cepCliente, numeroNota, serieNota), TiposLogComunicacao.RequestScope);
                ret = API_NFCe.aCFAbrirNumSerie_NFCe_Daruma(numeroNota.ToString(), serieNota, cpfCnpj, nomeCliente, logradouroCliente, numeroLogradouroCliente, bairroCliente, codigoIBGECidadeClienteStr, nomeCidadeCliente, ufCliente, cepCliente);
            }
            else
            {
                Util.GerarLog(TiposLog.NFCe, string.Format("Abrindo NFCe => CPF/CNPJ:{0},Nome:{1},Log:{2},Núm:{3},Bairro:{4},Cód.Mun:{5},Mun:{6},UF:{7},CEP:{8}", cpfCnpj, nomeCliente, logradouroCliente, numeroLogradouroCliente, bairroCliente, codigoIBGECidadeCliente, nomeCidadeCliente, ufCliente, cepCliente), TiposLogComunicacao.RequestScope);
                ret = API_NFCe.aCFAbrir_NFCe_Daruma(cpfCnpj, nomeCliente, logradouroCliente, numeroLogradouroCliente, bairroCliente, codigoIBGECidadeClienteStr, nomeCidadeCliente, ufCliente, cepCliente);
            }

            bool ok = API_NFCe.TratarRetorno(ret, out msgErro);
            Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", ret, msgErro ?? "Nenhuma"), TiposLogComunicacao.ResponseScope);

            // Computed from the truncated UF, so an incomplete address, which leaves the UF empty,
            // reports false.
            informouUFCliente = !Util.IsNullOrTrimEmpty(ufCliente);
            return ok;
        }

        /// <summary>
        /// Sends each active item of the sale in order and stops at the first failure, returning
        /// false with that step's message in msgErro. A sale with no active items returns true
        /// without calling the library. For each item, the fuel data and tax data are sent before
        /// the item itself.
        /// </summary>
        private static bool incluirItensNFCe(Data.Venda venda, bool informouUFCliente, out string msgErro)
        {
            bool incluirItemComErro = false;

            msgErro = null;
            
            // Cleared only after an item is accepted, so the homologation description goes on the
            // first active item actually sent.
            bool primeiroItem = true;
            foreach (ItemVenda iv in venda.Itens)
            {
                if (iv.Situacao != SituacoesItemVenda.Ativo)
                {
                    continue;
                }

                if (!preencherInformacoesEspecificasCombustivel(iv, out msgErro))
                {
                    Util.GerarLog(TiposLog.NFCe, string.Format("Falha na inclusão das informações específicas do combustível referente ao item {0}: {1}", iv.NumeroItem, msgErro));
                    incluirItemComErro = true;
                    break;
                }

                if (!preencherInformacoesImpostosItemNFCe(iv, out msgErro))
                {
                    Util.GerarLog(TiposLog.NFCe, string.Format("Falha na inclusão das informações dos impostos do item {0}: {1}", iv.NumeroItem, msgErro));
                    incluirItemComErro = true;
                    break;
                }

                string aliq = null;
                // Maps the taxation type to the library's rate code. ICMS table types send "T"
                // plus the percentage rounded to two decimals with the dot removed, so 18 becomes
                // "T1800" and 7.5 becomes "T0750". Substitution for other products with CEST uses
                // the same digits after "S". FCI, exempt and non-taxed types send "II", and fuel
                // substitution sends "FF".
                switch (iv.TipoTributacao)
                {
                    case TiposTributacaoItemVenda.ICMS_TAB_A:
                    case TiposTributacaoItemVenda.ICMS_TAB_A_COM_SUB_TRIB:
                        aliq = "T" + Util.ToString(Math.Round(iv.PercentualImposto, 2), "00.00", '.').Replace(".", "");
                        break;

                    case TiposTributacaoItemVenda.ICMS_TAB_FCI:
                    case TiposTributacaoItemVenda.ICMS_TAB_FCI_COM_SUB_TRIB:
                    case TiposTributacaoItemVenda.ICMS_ISENTO:
                    case TiposTributacaoItemVenda.ICMS_NAO_TRIBUTADO:
                        aliq = "II";
                        break;

                    case TiposTributacaoItemVenda.SubstituicaoTributaria_COMBUSTIVEL:
                    case TiposTributacaoItemVenda.SubstituicaoTributaria_COMBUSTIVEL_COM_SUB_TRIB:
                        aliq = "FF";
                        break;

                    case TiposTributacaoItemVenda.SubstituicaoTributaria_OUTROS_PRODUTOS_COM_CEST:
                        aliq = "S" + Util.ToString(Math.Round(iv.PercentualImposto, 2), "00.00", '.').Replace(".", "");
                        break;
                }

                // A taxation type outside the switch leaves aliq null and ends the loop with an
                // error naming its numeric value.
                if (aliq == null)
                {
                    msgErro = "Tipo de tributação desconhecida: " + iv.TipoTributacaoNumerico;
                    Util.GerarLog(TiposLog.NFCe, string.Format("Falha na inclusão do item {0}: {1}", iv.NumeroItem, msgErro));
                    incluirItemComErro = true;
                    break;
                }

                string codigoProduto = iv.CodigoFiscal;
                string quantidade = Util.ToString(iv.Quantidade, "0.0000", '.');
                // Any item that is not a surcharge is sent as "D$", including items with no
                // adjustment, whose value is then zero.
                string tipoDescAcresItem = iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo ? "A$" : "D$";
                string precoUnitario, valorDescAcres;
                // With no adjustment, or when the highlight option applies, the unit price and the
                // adjustment amount are sent separately. Otherwise the special price is sent as
                // the unit price with a "0.00" adjustment, so the adjustment is not itemized.
                if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Nenhum || PDV.VerificarOpcaoDestaqueDescontoAcrescimo(iv))
                {
                    precoUnitario = Util.ToString(iv.PrecoUnitario, "0.00000", '.');
                    valorDescAcres = Util.ToString(iv.ValorDescontoAcrescimo, "0.00", '.');
                }
                else
                {
                    precoUnitario = Util.ToString(iv.PrecoEspecial, "0.00000", '.');
                    valorDescAcres = "0.00";
                }
                string codigoNCM = string.Empty;
                // NCM comes from the product first and from the fuel only when the product has
                // none, cut to 8 characters. When neither has one it is sent empty.
                if (iv.Produto != null && iv.Produto.Id > 0 && !Util.IsNullOrTrimEmpty(iv.Produto.CodigoNCM))
                {
                    codigoNCM = Util.SubstringEx(iv.Produto.CodigoNCM, 8);
                }
                else if (iv.Combustivel != null && iv.Combustivel.Id > 0 && !Util.IsNullOrTrimEmpty(iv.Combustivel.CodigoNCM))
                {
                    codigoNCM = Util.SubstringEx(iv.Combustivel.CodigoNCM, 8);
                }
                string cfop = Util.SubstringEx(Fiscal.ObterCFOPItemVenda(iv, informouUFCliente, false, false), 4);
                string unidade = Util.RemoverAcentos(Util.SubstringEx(iv.SiglaUnidadeMedida, 6));

                string descricaoItem = Util.RemoverAcentos(Util.SubstringEx(iv.DescricaoItem, 120));
                // The fuel's ANP description, when present, overrides the item description.
                if (iv.Combustivel != null && iv.Combustivel.Id > 0 && !Util.IsNullOrTrimEmpty(iv.Combustivel.DescricaoANP))
                {
                    descricaoItem = Util.RemoverAcentos(Util.SubstringEx(iv.Combustivel.DescricaoANP, 120));
                }  

                string codigoCEST = null;
                // CEST is filled only for SubstituicaoTributaria_COMBUSTIVEL, not for its
                // _COM_SUB_TRIB variant, taken from the product first and then from the fuel.
                if (iv.TipoTributacao == TiposTributacaoItemVenda.SubstituicaoTributaria_COMBUSTIVEL)
                {
                    if (iv.Produto != null && iv.Produto.Id > 0 && !Util.IsNullOrTrimEmpty(iv.Produto.CodigoCEST))
                    {
                        codigoCEST = iv.Produto.CodigoCEST;
                    }
                    else if (iv.Combustivel != null && iv.Combustivel.Id > 0 && !Util.IsNullOrTrimEmpty(iv.Combustivel.CodigoCEST))
                    {
                        codigoCEST = iv.Combustivel.CodigoCEST;
                    }
                }

                string codigoBarraTrib = null;
                if (iv.Produto != null && iv.Produto.Id > 0)
                {
                    // Uses the first barcode flagged PadraoGTIN, trimmed. A product without one
                    // sends no barcode.
                    if (iv.Produto.CodigosBarras.FirstOrDefault(c => c.PadraoGTIN) != null)
                    {
                        codigoBarraTrib = iv.Produto.CodigosBarras.FirstOrDefault(c => c.PadraoGTIN).CodigoBarra.Trim();
                    }
                }

                if (Sistema.AmbienteNFCe == TiposAmbienteNFCe.Homologacao && primeiroItem)
                {
                    descricaoItem = "NOTA FISCAL EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
                }

                // Builds the semicolon-terminated key list sent as the last argument. CEST 0600500
                // with barcode 7891000 gives "CEST=0600500;cEAN=7891000;cEANTrib=7891000;", and
                // the list is empty when neither value exists.
                string nfceUsoFuturoVenda = string.Empty;
                if (!Util.IsNullOrTrimEmpty(codigoCEST))
                {
                    nfceUsoFuturoVenda += string.Format("CEST={0};", codigoCEST);
                }
                if (!Util.IsNullOrTrimEmpty(codigoBarraTrib))
                {
                    nfceUsoFuturoVenda += string.Format("cEAN={0};cEANTrib={0};", codigoBarraTrib);
                }

                Util.GerarLog(TiposLog.NFCe, string.Format("Incluindo item => Alíq:{0},Qtd:{1},Preço:{2},Tipo D/A:{3},Valor D/A:{4},Cód.Item:{5},NCM:{6},CFOP:{7},Unid:{8},Descr:{9},UsoFuturo:{10}", aliq, quantidade, precoUnitario, tipoDescAcresItem, valorDescAcres, codigoProduto, codigoNCM, cfop, unidade, descricaoItem, nfceUsoFuturoVenda), TiposLogComunicacao.RequestScope);
                int itemVendido = API_NFCe.aCFVenderCompleto_NFCe_Daruma(aliq, quantidade, precoUnitario, tipoDescAcresItem, valorDescAcres, codigoProduto, codigoNCM, cfop, unidade, descricaoItem, nfceUsoFuturoVenda);
                // Any rejection ends the loop. Items already accepted by the library are not
                // undone here.
                incluirItemComErro = !API_NFCe.TratarRetorno(itemVendido, out msgErro);
                Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", itemVendido, msgErro ?? "Nenhuma"), TiposLogComunicacao.ResponseScope);
                if (incluirItemComErro)
                {
                    break;
                }

                primeiroItem = false;
            }

            return !incluirItemComErro;
        }

        /// <summary>
        /// Sends fuel or lubricant data for the item through aCFConfCombustivel_NFCe_Daruma and
        /// returns whether the library accepted it. An item with neither a fuel nor a product for
        /// which ehMedicamento holds returns true without any call. The consumption UF is always
        /// the registered state, upper-cased and trimmed.
        /// </summary>
        private static bool preencherInformacoesEspecificasCombustivel(ItemVenda iv, out string msgErro)
        {
            msgErro = null;

            // ehMedicamento is true only for a saved product that passes
            // VerificarSeProdutoEhOleoLubrificanteComSubstituicaoTributaria.
            bool ehMedicamento = iv.Produto != null && iv.Produto.Id > 0 && Fiscal.VerificarSeProdutoEhOleoLubrificanteComSubstituicaoTributaria(iv.Produto);
            if ((iv.Combustivel == null || iv.Combustivel.Id <= 0) && !ehMedicamento)
            {
                return true;
            }

            string ufConsumoNFCe = Sistema.Registro.UF.ToUpper().Trim();
            string codigoANP = string.Empty;
            string codigoBico = string.Empty;
            string codigoBomba = string.Empty;
            string codigoTanque = string.Empty;
            string encInicial = string.Empty;
            string encFinal = string.Empty;

            // For ehMedicamento items only the product's ANP code is sent, and nozzle, pump, tank
            // and meter readings stay empty.
            if (ehMedicamento)
            {
                codigoANP = iv.Produto.CodigoANP ?? string.Empty;
                codigoBico = string.Empty;
                codigoBomba = string.Empty;
                codigoTanque = string.Empty;
                encInicial = string.Empty;
                encFinal = string.Empty;
            }
            else
            {
                codigoANP = iv.Combustivel.CodigoANP ?? string.Empty;

                bool enviarCamposCEST = false;
                // The special feature together with the profile value "s" forces the empty-field
                // variant, so the nozzle and meter readings are never read.
                if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.AlteracaoLeituraERPICMSCaixaLivre) && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizarFuncionalidadeEspecial_ICMSCaixaLivre_ForcarCEST) == "s")
                {
                    enviarCamposCEST = true;
                }

                if (!enviarCamposCEST)
                {
                    codigoBico = iv.Bico.Id.ToString();
                    // The pump id is sent only when the nozzle has a saved pump. The nozzle and
                    // tank ids are read without that check.
                    codigoBomba = iv.Bico.Bomba != null && iv.Bico.Bomba.Id > 0 ? iv.Bico.Bomba.Id.ToString() : string.Empty;
                    codigoTanque = iv.Bico.Tanque.Id.ToString();

                    // Meter readings come from the automation record when one exists. Without it,
                    // a manual closing record is used when the setting or the sale type calls for
                    // one. Otherwise both readings are "0".
                    if (iv.AbastecimentoAutomacao == null || iv.AbastecimentoAutomacao.Id <= 0)
                    {
                        if (Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao() || iv.Venda.TipoVenda == TiposVenda.AbastecimentoSemAutomacao)
                        {
                            if (iv.EncerranteAbastecimentoSemAutomacao == null || iv.EncerranteAbastecimentoSemAutomacao.Id <= 0)
                            {
                                // The manual closing record is loaded from the database only when
                                // the item does not already hold a saved one, and the result is
                                // kept on the item.
                                iv.EncerranteAbastecimentoSemAutomacao = Sistema.Sessao.QueryOver<EncerranteAbastecimentoSemAutomacao>().Where(e => e.ItemVenda.Id == iv.Id).Take(1).SingleOrDefault();
                            }
                            double encFinalTemp = iv.EncerranteAbastecimentoSemAutomacao != null && iv.EncerranteAbastecimentoSemAutomacao.Id > 0 ? iv.EncerranteAbastecimentoSemAutomacao.EncerranteFinal : 0;
                            // The initial reading is derived as final minus quantity, rounded to 3
                            // decimals, so a final of 12345.678 with 40 litres gives 12305.678. A
                            // missing or zero final makes both readings "0".
                            double encInicialTemp = encFinalTemp > 0 ? Math.Round(encFinalTemp - iv.Quantidade, 3) : 0;

                            encInicial = encInicialTemp > 0 ? Util.ToString(encInicialTemp, "0.000", '.') : "0";
                            encFinal = encFinalTemp > 0 ? Util.ToString(encFinalTemp, "0.000", '.') : "0";
                        }
                        else
                        {
                            // In this branch the item has no automation record, so both readings
                            // become "0".
                            encInicial = iv.AbastecimentoAutomacao != null && iv.AbastecimentoAutomacao.Id > 0 ? Util.ToString(iv.AbastecimentoAutomacao.EncerranteInicial, "0.000", '.') : "0";
                            encFinal = iv.AbastecimentoAutomacao != null && iv.AbastecimentoAutomacao.Id > 0 ? Util.ToString(iv.AbastecimentoAutomacao.EncerranteFinal, "0.000", '.') : "0";
                        }
                    }
                    else
                    {
                        encInicial = iv.AbastecimentoAutomacao != null && iv.AbastecimentoAutomacao.Id > 0 ? Util.ToString(iv.AbastecimentoAutomacao.EncerranteInicial, "0.000", '.') : "0";
                        encFinal = iv.AbastecimentoAutomacao != null && iv.AbastecimentoAutomacao.Id > 0 ? Util.ToString(iv.AbastecimentoAutomacao.EncerranteFinal, "0.000", '.') : "0";
                    }

                    //  Verificar se é para enviar os valores de encerrantes como zerado, se a funcionalidade especial de alteração para leitura ERP - ICMS Caixa Livre estiver ativa.
                    if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.AlteracaoLeituraERPICMSCaixaLivre))
                    {
                        // With the feature active, readings both below 0.01 (for example both "0")
                        // switch to the empty-field variant rather than sending zeros.
                        if (Util.ToDouble(encInicial) < 0.01 && Util.ToDouble(encFinal) < 0.01)
                        {
                            enviarCamposCEST = true;
                        }
                    }
                }

                if (enviarCamposCEST)
                {
                    codigoBico = string.Empty;
                    codigoBomba = string.Empty;
                    codigoTanque = string.Empty;
                    encInicial = string.Empty;
                    encFinal = string.Empty;
                }
                else
                {
                    // Real readings go through TratarEncerrantesViradaContador, which receives
                    // encFinal by ref and may rewrite it before sending.
                    Abastecimento.TratarEncerrantesViradaContador(encInicial, ref encFinal);
                }
            }

            Util.GerarLog(TiposLog.NFCe, string.Format("Incluindo dados do combustível (ou lubrificante) => Cod.ANP:{0},UFConsumo:{1},Bico:{2},Bomba:{3},Tanque:{4},EncIni:{5},EncFin:{6}", codigoANP, ufConsumoNFCe, codigoBico, codigoBomba, codigoTanque, encInicial, encFinal), TiposLogComunicacao.RequestScope);
            // Positions left as string.Empty are not filled by this code, so only ANP, UF, nozzle,
            // pump, tank and the two readings carry values.
            int ret = API_NFCe.aCFConfCombustivel_NFCe_Daruma(codigoANP, string.Empty, string.Empty, string.Empty, ufConsumoNFCe, string.Empty, string.Empty, string.Empty,
                                                              codigoBico, codigoBomba, codigoTanque, encInicial, encFinal, string.Empty);
            bool erroIncluirCombustivel = !API_NFCe.TratarRetorno(ret, out msgErro);
            Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", ret, msgErro ?? "Nenhuma"), TiposLogComunicacao.ResponseScope);

            return !erroIncluirCombustivel;
        }
    }
}
