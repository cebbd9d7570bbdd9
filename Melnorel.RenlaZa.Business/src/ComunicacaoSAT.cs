/*
 * Fachada da comunicação com o SAT (parte 006): monta o XML da venda ou do cancelamento a partir da
 * Venda, entrega a operação à fila SAT (GerenciadorTarefas.CriarTarefaSAT) ou ao equipamento
 * (Melnorel.RenlaZa.SAT.SAT, com um número de sessão e o código de ativação do equipamento), e gera
 * e imprime o extrato do CF-e-SAT a partir do XML devolvido pelo SAT.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Melnorel.RenlaZa.Business
{
    public static partial class ComunicacaoSAT
    {
        static readonly Random geradorSessao = new Random();
        static DateTime dataUltimaAtualizacaoSATSEFAZ = DateTime.MinValue;

        public static bool AtivacaoAtoCotepeCFEv22805 { get; set; }
        /// <summary>
        /// When true and FilaSAT has been saved (Id greater than zero), RealizarOperacaoSAT hands
        /// the task it builds to GerenciadorTarefas.CriarTarefaSAT instead of calling the equipment
        /// itself.
        /// </summary>
        public static bool UsarFilaSAT { get; set; }
        public static FilaSAT FilaSAT { get; set; }
        /// <summary>
        /// Loaded by Inicializar for this terminal, with CodigoAtivacao filled in after decryption;
        /// most operations take the activation code from here, and TratarAtualizacaoSATSEFAZ treats
        /// null as "not yet initialized".
        /// </summary>
        public static Data.SAT DadosEquipamentoSAT { get; set; }
        /// <summary>
        /// Changed only through DefinirFabricanteSAT, which does no validation.
        /// </summary>
        public static FabricanteSAT FabricanteSAT { get; private set; }
        /// <summary>
        /// The fallback model: SelecionarModeloImpressaoExtrato returns it when the selected model
        /// is Nenhum, and RetornarSelecaoModeloImpressaoExtratoParaModeloPadrao copies it into the
        /// selection.
        /// </summary>
        public static ModelosImpressaoExtratoCFeSAT ModeloImpressaoExtratoCFeSATPadrao { get; set; } = ModelosImpressaoExtratoCFeSAT.Completo;
        /// <summary>
        /// Used by ImprimirExtratoCFeSAT when printing straight after an operation;
        /// ReimprimirExtratoCFeSAT ignores it and always uses Completo.
        /// </summary>
        public static ModelosImpressaoExtratoCFeSAT ModeloImpressaoExtratoCFeSATSelecionado { get; set; } = ModelosImpressaoExtratoCFeSAT.Completo;

        /// <summary>Pasta onde os XMLs de CF-e-SAT devolvidos pelo SAT são guardados (nome = chave de acesso).</summary>
        public static string PastaArquivosCFeSAT
        {
            // guardarArquivoCFeSAT writes each file here as the access key plus ".xml", and
            // caminhoArquivoCFeSAT rebuilds the same name to find it again.
            get { return Path.Combine(Util.PastaExecutavel, "CFeSAT"); }
        }

        public static void DefinirFabricanteSAT(FabricanteSAT fabricanteSAT)
        {
            FabricanteSAT = fabricanteSAT;
        }

        public static void RetornarSelecaoModeloImpressaoExtratoParaModeloPadrao()
        {
            ModeloImpressaoExtratoCFeSATSelecionado = ModeloImpressaoExtratoCFeSATPadrao;
        }

        #region Operações

        /// <summary>
        /// parametros: uma TarefaSAT (execução pela fila), o código de ativação (consultas) ou a Venda
        /// seguida, na emissão, do texto complementar (um object[] também é aceito).
        /// </summary>
        public static RetornoSAT RealizarOperacaoSAT(OperacaoSAT operacaoSAT, params object[] parametros)
        {
            // A single argument that is itself an object[] is unpacked, so an array passed boxed
            // as one object behaves as if its elements had been passed separately.
            if (parametros != null && parametros.Length == 1 && parametros[0] is object[] internos)
                parametros = internos;
            // A null activation code arrives as one null element, which matches none of the type
            // tests below; it falls through to the generic task and is sent to the queue whenever
            // the queue is enabled.
            object primeiro = (parametros != null && parametros.Length > 0) ? parametros[0] : null;

            // A task from the queue runs directly on the equipment and returns at once, so the XML
            // is not stored and no sale is registered on this path.
            if (primeiro is TarefaSAT tarefa)
                return executarNoEquipamento(operacaoSAT, tarefa, DadosEquipamentoSAT?.CodigoAtivacao);

            // Consultations with a non-null activation code also go straight to the equipment and
            // are never queued.
            if (primeiro is string codigoAtivacao)
                return executarNoEquipamento(operacaoSAT, new TarefaSAT() { OperacaoSAT = operacaoSAT }, codigoAtivacao);

            TarefaSAT novaTarefa = new TarefaSAT() { OperacaoSAT = operacaoSAT };
            // Anything other than a sale gets a task with only the operation set.
            if (primeiro is Data.Venda venda)
            {
                novaTarefa.VendaId = venda.Id;
                // For a sale that has not been issued yet, cfe is null.
                CFeSAT cfe = venda.DocumentoFiscal as CFeSAT;
                // Uma venda que já tem chave de acesso do CF-e só pode ser cancelada.
                if (operacaoSAT == OperacaoSAT.CancelarUltimaVenda || (cfe != null && !Util.IsNullOrTrimEmpty(cfe.ChaveAcessoVenda)))
                {
                    // An EnviarDadosVenda request for a sale that already has an access key is
                    // turned into a cancellation, not a second issue.
                    novaTarefa.OperacaoSAT = OperacaoSAT.CancelarUltimaVenda;
                    // When cancellation is asked for but the sale has no CFeSAT, the key stays
                    // null, and gerarXmlCancelamento writes an empty chCanc.
                    novaTarefa.ChaveAcessoCFeParaCancelar = cfe?.ChaveAcessoVenda;
                    novaTarefa.XmlCancelamento = gerarXmlCancelamento(novaTarefa.ChaveAcessoCFeParaCancelar);
                }
                else
                {
                    // A second argument that is not a string is treated as no complementary text.
                    string textoComplementar = parametros.Length > 1 ? parametros[1] as string : null;
                    novaTarefa.OperacaoSAT = OperacaoSAT.EnviarDadosVenda;
                    // The subtotal discount is spread across the items first (as the NFC-e does), so
                    // the items add up to the total paid.
                    Venda.RatearDescontoSubtotalEntreItensCFWin(ref venda);
                    // Built from the sale after the discount has been spread across the items, so
                    // the item values in the XML already include each item's share.
                    novaTarefa.XmlVenda = gerarXmlVenda(venda, textoComplementar);
                    // Uses the same filter on cancelled items as gerarXmlVenda, so this total
                    // covers exactly the items that were sent.
                    novaTarefa.ValorTotalVenda = venda.Itens.Where(i => i.Situacao != SituacoesItemVenda.Cancelado).Sum(i => i.ValorTotal);
                }
            }

            // The queue is used only when the flag is set and the queue record exists; otherwise
            // the task runs locally with the equipment's activation code.
            RetornoSAT retorno = (UsarFilaSAT && FilaSAT != null && FilaSAT.Id > 0)
                ? GerenciadorTarefas.CriarTarefaSAT(novaTarefa)
                : executarNoEquipamento(novaTarefa.OperacaoSAT, novaTarefa, DadosEquipamentoSAT?.CodigoAtivacao);

            // Requires both the returned file and the access key to be non-blank. For a
            // cancellation the key is the cancellation's own key, so the sale XML and the
            // cancellation XML end up in separate files.
            if (retorno != null && retorno.SucessoOperacao && !Util.IsNullOrTrimEmpty(retorno.ArquivoCFeSAT) && !Util.IsNullOrTrimEmpty(retorno.ChaveAcessoCFe))
                guardarArquivoCFeSAT(retorno.ChaveAcessoCFe, retorno.ArquivoCFeSAT);
            // Only calls that started from a sale record the fiscal document; the check uses the
            // object passed in as the first argument.
            if (retorno != null && retorno.SucessoOperacao && primeiro is Data.Venda vendaDocumento)
                registrarCFeSAT(vendaDocumento, novaTarefa.OperacaoSAT, retorno);

            return retorno;
        }

        /// <summary>
        /// Saves the sale's CF-e-SAT as the SAT gave it (the sale, saved next by Venda.Finalizar,
        /// refers to it), or its cancellation on the CF-e already saved.
        /// </summary>
        static void registrarCFeSAT(Data.Venda venda, OperacaoSAT operacaoSAT, RetornoSAT retorno)
        {
            // The returned XML is read with unqualified element names, so CFe, infCFe, ide and
            // nCFe must carry no namespace for this lookup to find them.
            if (operacaoSAT == OperacaoSAT.EnviarDadosVenda)
            {
                XElement ide = XDocument.Parse(retorno.ArquivoCFeSAT).Root.Element("infCFe").Element("ide");
                // Replaces whatever DocumentoFiscal the sale held. The equipment is linked only
                // when it is already persisted (Id greater than zero), and the closing time is the
                // local clock, not the SAT's emission time.
                venda.DocumentoFiscal = new CFeSAT
                {
                    NumeroIdentificacaoDocumento = Util.ToInt64((string)ide.Element("nCFe")),
                    DataHoraCPUEncerramento = DateTime.Now,
                    XML = retorno.ArquivoCFeSAT,
                    ChaveAcessoVenda = retorno.ChaveAcessoCFe,
                    CodigoRetornoVenda = Util.ToInt32(retorno.CodigoRetorno),
                    CodigoErroAlertaVenda = Util.ToInt32(retorno.CodigoErroAlerta),
                    DataHoraVenda = retorno.DataHoraEmissao,
                    AssinaturaQRCodeVenda = retorno.AssinaturaQRCode,
                    DadosSAT = DadosEquipamentoSAT != null && DadosEquipamentoSAT.Id > 0 ? DadosEquipamentoSAT : null,
                };
                // Saved on its own here, before the sale itself is saved.
                DAO.Salvar(venda.DocumentoFiscal);
            }
            else if (operacaoSAT == OperacaoSAT.CancelarUltimaVenda && venda.DocumentoFiscal is CFeSAT cfe)
            {
                // The cancellation updates the CF-e already recorded for the sale. If
                // DocumentoFiscal is not a CFeSAT, nothing is recorded.
                cfe.ChaveAcessoCancelamento = retorno.ChaveAcessoCFe;
                cfe.CodigoRetornoCancelamento = Util.ToInt32(retorno.CodigoRetorno);
                cfe.CodigoErroAlertaCancelamento = Util.ToInt32(retorno.CodigoErroAlerta);
                cfe.DataHoraCancelamento = retorno.DataHoraEmissao;
                DAO.Salvar(cfe);
            }
        }

        /// <summary>
        /// Every call gets a fresh session number. The lock is there because Random is not
        /// thread-safe, and the range gives values from 100000 to 999998, since the upper bound is
        /// exclusive.
        /// </summary>
        static RetornoSAT executarNoEquipamento(OperacaoSAT operacaoSAT, TarefaSAT tarefa, string codigoAtivacao)
        {
            int numeroSessao;
            lock (geradorSessao)
                numeroSessao = geradorSessao.Next(100000, 999999);

            // Each operation maps to one equipment call. Emission and the end-to-end test both
            // send XmlVenda. An unsupported operation returns an invalid RetornoSAT carrying a
            // message instead of throwing.
            switch (operacaoSAT)
            {
                case OperacaoSAT.EnviarDadosVenda:
                    return Melnorel.RenlaZa.SAT.SAT.EnviarDadosVenda(numeroSessao, codigoAtivacao, tarefa.XmlVenda);
                case OperacaoSAT.CancelarUltimaVenda:
                    return Melnorel.RenlaZa.SAT.SAT.CancelarUltimaVenda(numeroSessao, codigoAtivacao, tarefa.ChaveAcessoCFeParaCancelar, tarefa.XmlCancelamento);
                case OperacaoSAT.TesteFimAFim:
                    return Melnorel.RenlaZa.SAT.SAT.TesteFimAFim(numeroSessao, codigoAtivacao, tarefa.XmlVenda);
                case OperacaoSAT.ConsultarStatusOperacional:
                    return Melnorel.RenlaZa.SAT.SAT.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);
                case OperacaoSAT.AssociarAssinatura:
                    return Melnorel.RenlaZa.SAT.SAT.AssociarAssinatura(numeroSessao, codigoAtivacao, tarefa.CNPJValue, tarefa.AssinaturaCNPJs);
                case OperacaoSAT.AtualizarSoftwareSAT:
                    return Melnorel.RenlaZa.SAT.SAT.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);
                default:
                    return new RetornoSAT() { IsValido = false, DescricaoRetorno = string.Format("Operação SAT não suportada: {0}", operacaoSAT) };
            }
        }

        /// <summary>
        /// IsValido false, or no reply at all, means no communication. Otherwise the result's
        /// success follows SucessoOperacao, and the RetornoSAT itself is returned as the result.
        /// </summary>
        public static ResultadoMetodo ConsultarIntegradorFiscalMFE()
        {
            RetornoSAT retorno = RealizarOperacaoSAT(OperacaoSAT.ConsultarStatusOperacional, DadosEquipamentoSAT?.CodigoAtivacao);
            if (retorno == null || !retorno.IsValido)
                return new ResultadoMetodo(false, "Não foi possível comunicar com o Integrador Fiscal." + (retorno != null ? "\r\n" + retorno.DescricaoRetorno : string.Empty));
            return new ResultadoMetodo(retorno.SucessoOperacao, retorno.DescricaoRetorno, retorno);
        }

        /// <summary>
        /// O envio do pagamento por cartão ao Integrador Fiscal do MF-e não está disponível nesta
        /// instalação: com o integrador respondendo, o pagamento é recusado com o motivo.
        /// </summary>
        public static ResultadoMetodo EnviarPagamentoMFE(Data.Venda venda, ref double valorPagamento, ClassesFormaPagamento classeFormaPagamento)
        {
            // Checks run in this order: invalid input, then a non-card payment, then the
            // integrator query. The ref value is never changed.
            if (venda == null || valorPagamento <= 0)
                return new ResultadoMetodo(false, "Pagamento inválido para envio ao Integrador Fiscal.");
            if (classeFormaPagamento != ClassesFormaPagamento.CartaoTEF && classeFormaPagamento != ClassesFormaPagamento.CartaoPOS)
                return new ResultadoMetodo(false, "Somente pagamentos com cartão são enviados ao Integrador Fiscal.");

            ResultadoMetodo consulta = ConsultarIntegradorFiscalMFE();
            if (!consulta.Sucesso)
                return consulta;

            // Even with the integrator responding, this method returns failure in every case.
            return new ResultadoMetodo(false, "O envio de pagamentos ao Integrador Fiscal (MF-e) não está disponível nesta instalação.");
        }

        /// <summary>
        /// Pede ao SAT a atualização do software básico (uma vez ao dia, ou sempre quando forçada).
        /// Com o SAT ainda não inicializado (o menu principal antes da tela do PDV), ele é
        /// inicializado antes, como na entrada no PDV.
        /// </summary>
        public static void TratarAtualizacaoSATSEFAZ(bool forcarAtualizacao)
        {
            // This runs at most once per calendar day unless forced. The date is stored only when
            // the reply is valid, so an invalid reply or no reply lets a later call the same day
            // try again.
            if (!forcarAtualizacao && dataUltimaAtualizacaoSATSEFAZ.Date == DateTime.Today)
                return;
            if (DadosEquipamentoSAT == null)
            {
                // Inicializar may fail yet still load DadosEquipamentoSAT, or succeed without it,
                // so both conditions are checked before going on.
                ResultadoMetodo inicializacao = Inicializar();
                if (!inicializacao.Sucesso || DadosEquipamentoSAT == null)
                {
                    Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, "Atualização do SAT junto à SEFAZ: SAT não inicializado. " + inicializacao.Mensagem, TiposLogComunicacao.Saida);
                    return;
                }
            }

            // DadosEquipamentoSAT is non-null here, so the activation code comes from the
            // equipment that was just checked or loaded.
            RetornoSAT retorno = RealizarOperacaoSAT(OperacaoSAT.AtualizarSoftwareSAT, DadosEquipamentoSAT.CodigoAtivacao);
            // A reply counts as done for the day when it is valid, even if the SAT did not report
            // success; VerificarNecessidadeConsultarStatusOperacional requires SucessoOperacao
            // instead.
            if (retorno != null && retorno.IsValido)
                dataUltimaAtualizacaoSATSEFAZ = DateTime.Now;
            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, "Atualização do SAT junto à SEFAZ: " + (retorno?.DescricaoRetorno ?? "sem retorno"), TiposLogComunicacao.Saida);
        }

        /// <summary>
        /// Apresenta o alerta devolvido pelo SAT na emissão ou no cancelamento do CF-e da venda.
        /// </summary>
        public static void ExibirMensagemAlertaVendaCancelamento(Data.Venda venda)
        {
            CFeSAT cfe = venda?.DocumentoFiscal as CFeSAT;
            if (cfe == null)
                return;

            // A cancellation alert takes precedence over the sale's alert, and zero means no
            // alert. For example, a sale alert of 3 with no cancellation alert shows 3.
            int codigoAlerta = cfe.CodigoErroAlertaCancelamento != 0 ? cfe.CodigoErroAlertaCancelamento : cfe.CodigoErroAlertaVenda;
            if (codigoAlerta != 0)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O SAT retornou o alerta {0} para o CF-e-SAT desta venda. Verifique a situação do equipamento junto à SEFAZ.", codigoAlerta), TiposMensagem.Alerta);
        }

        #endregion

        #region XML

        static string gerarXmlVenda(Data.Venda venda, string textoComplementar)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            // The identification and issuer blocks come from the SAT library when it supplies
            // them; the local gerarBlocoIde and gerarBlocoEmit are used only when it returns null.
            XElement infCFe = new XElement("infCFe", new XAttribute("versaoDadosEnt", "0.07"),
                Melnorel.RenlaZa.SAT.SAT.GerarXmlBlocoIdentificacaoCFeSAT(DadosEquipamentoSAT) ?? gerarBlocoIde(),
                Melnorel.RenlaZa.SAT.SAT.GerarXmlBlocoIdentificacaoEmitenteCFeSAT() ?? gerarBlocoEmit(),
                gerarBlocoDest(venda.CPF_CNPJ_Consumidor));

            int nItem = 0;
            // Items are renumbered from 1 over the non-cancelled items in NumeroItem order. For
            // example, items 1, 2 (cancelled) and 3 are sent as nItem 1 and 2.
            foreach (ItemVenda item in venda.Itens.Where(i => i.Situacao != SituacoesItemVenda.Cancelado).OrderBy(i => i.NumeroItem))
            {
                nItem++;
                // A fuel item takes its code, description and NCM from Combustivel and is sent
                // with CFOP 5656 and unit L; any other item is sent with CFOP 5102 and unit UN. An
                // item with no product gets empty code and description elements.
                bool combustivel = item.Combustivel != null;
                string codigo = combustivel ? item.Combustivel.Id.ToString() : item.Produto?.Id.ToString();
                string descricao = combustivel ? item.Combustivel.Descricao : item.Produto?.Descricao;
                string ncm = combustivel ? item.Combustivel.CodigoNCM : item.Produto?.CodigoNCM;
                // The item's discount is kept as a positive value of type Desconto (venderItem), a surcharge as Acrescimo;
                // its share of the subtotal discount is already in it.
                double desconto = item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto ? -item.ValorDescontoAcrescimo : item.ValorDescontoAcrescimo;

                XElement prod = new XElement("prod",
                    new XElement("cProd", codigo),
                    new XElement("xProd", Util.SubstringEx(descricao ?? string.Empty, 120)),
                    new XElement("NCM", Util.ObterApenasNumeros(ncm ?? string.Empty)),
                    new XElement("CFOP", combustivel ? "5656" : "5102"),
                    new XElement("uCom", combustivel ? "L" : "UN"),
                    new XElement("qCom", item.Quantidade.ToString("0.0000", ci)),
                    new XElement("vUnCom", item.PrecoUnitario.ToString("0.000", ci)));
                if (desconto < 0)
                    prod.Add(new XElement("vDesc", (-desconto).ToString("0.00", ci)));
                else if (desconto > 0)
                    prod.Add(new XElement("vOutro", desconto.ToString("0.00", ci)));
                // The rule the till computes the item's total with: A rounded, T truncated (as fuel pumps charge).
                prod.Add(new XElement("indRegra", Sistema.VerificarNecessidadeArredondarValorTotalItem(item.TipoEntidade, item.AditivoReagente) ? "A" : "T"));

                // A blank CST is sent as "00". CSTs 00, 20 and 90 go in ICMS00 with the item's
                // rate; any other CST goes in ICMS40 with no rate. The origin is always "0".
                string cst = Util.IsNullOrTrimEmpty(item.CST) ? "00" : item.CST;
                XElement icms = (cst == "00" || cst == "20" || cst == "90")
                    ? new XElement("ICMS00", new XElement("Orig", "0"), new XElement("CST", cst), new XElement("pICMS", item.PercentualImposto.ToString("0.00", ci)))
                    : new XElement("ICMS40", new XElement("Orig", "0"), new XElement("CST", cst));

                infCFe.Add(new XElement("det", new XAttribute("nItem", nItem), prod, new XElement("imposto", new XElement("ICMS", icms))));
            }

            // Sent empty; this code writes no totals into the entry XML.
            infCFe.Add(new XElement("total"));

            XElement pgto = new XElement("pgto");
            foreach (Data.Pagamento pagamento in venda.Pagamentos)
                pgto.Add(new XElement("MP", new XElement("cMP", ((int)Fiscal.ObterCodigoFormaPagamentoParaDocumentoFiscal(pagamento)).ToString("00")), new XElement("vMP", pagamento.Valor.ToString("0.00", ci))));
            infCFe.Add(pgto);

            if (!Util.IsNullOrTrimEmpty(textoComplementar))
                infCFe.Add(new XElement("infAdic", new XElement("infCpl", Util.SubstringEx(textoComplementar, 5000))));

            // Formatting is disabled, so the string carries no indentation or line breaks.
            return new XElement("CFe", infCFe).ToString(SaveOptions.DisableFormatting);
        }

        static string gerarXmlCancelamento(string chaveAcessoCFe)
        {
            // The key goes in the chCanc attribute, with null written as empty. The emit, dest,
            // total and infAdic elements are present but empty.
            XElement infCFe = new XElement("infCFe", new XAttribute("chCanc", chaveAcessoCFe ?? string.Empty),
                Melnorel.RenlaZa.SAT.SAT.GerarXmlBlocoIdentificacaoCFeSAT(DadosEquipamentoSAT) ?? gerarBlocoIde(),
                new XElement("emit"), new XElement("dest"), new XElement("total"), new XElement("infAdic"));
            return new XElement("CFeCanc", infCFe).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>CPF (11 dígitos) ou CNPJ (14 dígitos) do consumidor identificado na venda.</summary>
        static XElement gerarBlocoDest(string cpfCnpj)
        {
            // Only digits are kept, so a CPF typed with dots and a dash still counts as 11 digits.
            // Any length other than 11 or 14 produces an empty dest.
            string documento = Util.ObterApenasNumeros(cpfCnpj ?? string.Empty);
            if (documento.Length == 11)
                return new XElement("dest", new XElement("CPF", documento));
            if (documento.Length == 14)
                return new XElement("dest", new XElement("CNPJ", documento));
            return new XElement("dest");
        }

        static XElement gerarBlocoIde()
        {
            // ide names the software house (the AC), emit the establishment (as the AC signature joins them).
            return new XElement("ide",
                new XElement("CNPJ", Util.ObterApenasNumeros(Sistema.InformacoesAplicativo?.CNPJ_SoftwareHouse_Melnorel ?? string.Empty)),
                new XElement("signAC", DadosEquipamentoSAT?.CodigoVinculacaoACSAT ?? string.Empty),
                new XElement("numeroCaixa", Sistema.NumeroTerminalPDV.ToString("000")));
        }

        static XElement gerarBlocoEmit()
        {
            // The state registration keeps letters as well as digits, and the ISSQN apportionment
            // flag is always "N".
            return new XElement("emit",
                new XElement("CNPJ", Util.ObterApenasNumeros(Sistema.CNPJEmpresa ?? string.Empty)),
                new XElement("IE", Util.ObterApenasLetrasENumeros(Sistema.Registro?.InscricaoEstadual ?? string.Empty)),
                new XElement("indRatISSQN", "N"));
        }

        static void guardarArquivoCFeSAT(string chaveAcesso, string xml)
        {
            try
            {
                // Any failure here is logged and swallowed, so the operation still succeeds; a
                // later reprint then reports that the file was not found.
                Directory.CreateDirectory(PastaArquivosCFeSAT);
                File.WriteAllText(Path.Combine(PastaArquivosCFeSAT, chaveAcesso + ".xml"), xml, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, "Não foi possível guardar o XML do CF-e-SAT " + chaveAcesso + ": " + ex.Message, TiposLogComunicacao.Saida);
            }
        }

        static string caminhoArquivoCFeSAT(Data.Venda venda, bool cancelamento)
        {
            CFeSAT cfe = venda?.DocumentoFiscal as CFeSAT;
            // Returns null when the sale has no CFeSAT or the chosen key is blank.
            string chave = cfe == null ? null : (cancelamento ? cfe.ChaveAcessoCancelamento : cfe.ChaveAcessoVenda);
            return Util.IsNullOrTrimEmpty(chave) ? null : Path.Combine(PastaArquivosCFeSAT, chave + ".xml");
        }

        #endregion

        #region Extrato

        public static string GerarTextoExtratoCFeSAT(string arquivoCFeSAT, bool cancelamento, Data.Venda venda, ModelosImpressaoExtratoCFeSAT modelo)
        {
            // Uses a width of 48 columns.
            return GerarTextoExtratoCFeSAT(arquivoCFeSAT, cancelamento, venda, modelo, 48);
        }

        /// <summary>
        /// Texto do extrato do CF-e-SAT lido do XML devolvido pelo SAT; o modelo Completo traz os itens.
        /// </summary>
        public static string GerarTextoExtratoCFeSAT(string arquivoCFeSAT, bool cancelamento, Data.Venda venda, ModelosImpressaoExtratoCFeSAT modelo, int larguraColunas)
        {
            // Blank XML gives empty text, and a width of zero or less falls back to 48.
            if (Util.IsNullOrTrimEmpty(arquivoCFeSAT))
                return string.Empty;
            if (larguraColunas <= 0)
                larguraColunas = 48;

            // Read with unqualified names, like registrarCFeSAT. The root must have an infCFe
            // child, or the ide and emit lookups below fail.
            XElement infCFe = XDocument.Parse(arquivoCFeSAT).Root.Element("infCFe");
            XElement ide = infCFe.Element("ide");
            XElement emit = infCFe.Element("emit");
            string linha = new string('-', larguraColunas);
            StringBuilder sb = new StringBuilder();

            if (emit != null)
            {
                // Uses the legal name when present, otherwise the trade name.
                sb.AppendLine((string)emit.Element("xNome") ?? (string)emit.Element("xFant") ?? string.Empty);
                sb.AppendLine("CNPJ: " + (string)emit.Element("CNPJ") + "  IE: " + (string)emit.Element("IE"));
            }
            sb.AppendLine(linha);
            sb.AppendLine(string.Format("Extrato No. {0}", (string)ide?.Element("nCFe")));
            sb.AppendLine(cancelamento ? "CUPOM FISCAL ELETRÔNICO - SAT - CANCELAMENTO" : "CUPOM FISCAL ELETRÔNICO - SAT");
            sb.AppendLine(linha);

            // The item lines appear only in the Completo model and never on a cancellation
            // extract.
            if (modelo == ModelosImpressaoExtratoCFeSAT.Completo && !cancelamento)
            {
                foreach (XElement det in infCFe.Elements("det"))
                {
                    XElement prod = det.Element("prod");
                    sb.AppendLine(string.Format("{0:000} {1} {2}", (int)det.Attribute("nItem"), (string)prod.Element("cProd"), (string)prod.Element("xProd")));
                    // The item value comes from vProd, or from vItem when vProd is missing.
                    sb.AppendLine(string.Format("    {0} {1} x {2} = {3}", (string)prod.Element("qCom"), (string)prod.Element("uCom"), (string)prod.Element("vUnCom"), (string)prod.Element("vProd") ?? (string)prod.Element("vItem")));
                }
                sb.AppendLine(linha);
            }

            XElement total = infCFe.Element("total");
            string valorTotal = (string)total?.Element("vCFe");
            // The total line is written only when vCFe is present.
            if (valorTotal != null)
                sb.AppendLine("TOTAL R$ " + valorTotal);
            // When there is no pgto element, no payment lines are written.
            foreach (XElement mp in infCFe.Element("pgto")?.Elements("MP") ?? Enumerable.Empty<XElement>())
                sb.AppendLine(string.Format("  Meio pgto {0}: {1}", (string)mp.Element("cMP"), (string)mp.Element("vMP")));
            XElement infCpl = infCFe.Element("infAdic")?.Element("infCpl");
            if (infCpl != null && !Util.IsNullOrTrimEmpty(infCpl.Value))
            {
                sb.AppendLine(linha);
                sb.AppendLine(infCpl.Value);
            }
            sb.AppendLine(linha);
            sb.AppendLine(string.Format("SAT No. {0}", (string)ide?.Element("nserieSAT")));
            sb.AppendLine(string.Format("{0} {1}", (string)ide?.Element("dEmi"), (string)ide?.Element("hEmi")));
            // The last line is the infCFe Id attribute, printed as it stands, including any
            // prefix.
            sb.AppendLine((string)infCFe.Attribute("Id"));
            return sb.ToString();
        }

        public static ResultadoMetodo GerarTextoExtratoCFeSAT(Data.Venda venda, ModelosImpressaoExtratoCFeSAT modelo, out string caminhoArquivoXML)
        {
            // This always looks for the sale's file, never the cancellation's, and fails with a
            // message when the file is missing.
            caminhoArquivoXML = caminhoArquivoCFeSAT(venda, false);
            if (caminhoArquivoXML == null || !File.Exists(caminhoArquivoXML))
                return new ResultadoMetodo(false, "O arquivo XML do CF-e-SAT desta venda não foi encontrado.");

            string xml = File.ReadAllText(caminhoArquivoXML, Encoding.UTF8);
            // On success the generated text is the Resultado, using the default width of 48.
            return new ResultadoMetodo(true, null, GerarTextoExtratoCFeSAT(xml, false, venda, modelo));
        }

        public static bool ImprimirExtratoCFeSAT(string arquivoCFeSAT, bool cancelamento, Data.Venda venda)
        {
            string texto;
            return ImprimirExtratoCFeSAT(arquivoCFeSAT, cancelamento, venda, out texto);
        }

        public static bool ImprimirExtratoCFeSAT(string arquivoCFeSAT, bool cancelamento, Data.Venda venda, out string textoExtrato)
        {
            // Uses the currently selected model. The generated text is returned through the out
            // parameter even when printing fails.
            textoExtrato = GerarTextoExtratoCFeSAT(arquivoCFeSAT, cancelamento, venda, ModeloImpressaoExtratoCFeSATSelecionado);
            string msgErro;
            bool impresso = ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial("EXTRATO CF-e-SAT", textoExtrato, out msgErro);
            if (!impresso && !Util.IsNullOrTrimEmpty(msgErro))
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgErro, TiposMensagem.Alerta);
            return impresso;
        }

        public static ResultadoMetodo ReimprimirExtratoCFeSAT(Data.Venda venda)
        {
            string caminhoArquivoXML;
            // A reprint always uses the Completo model, whatever is selected.
            ResultadoMetodo resultado = GerarTextoExtratoCFeSAT(venda, ModelosImpressaoExtratoCFeSAT.Completo, out caminhoArquivoXML);
            if (!resultado.Sucesso)
                return resultado;

            string msgErro;
            bool impresso = ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial("EXTRATO CF-e-SAT", resultado.Resultado as string, out msgErro);
            // Unlike ImprimirExtratoCFeSAT, this shows no alert to the user; the printer's error
            // message goes back in the result along with the text.
            return new ResultadoMetodo(impresso, msgErro, resultado.Resultado);
        }

        #endregion
    }
}
