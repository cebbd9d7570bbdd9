/*
 * Builds the whole terminal configuration in one constructor call, as three JSON arrays that
 * Newtonsoft.Json writes under the keys api, fluxo and recurso. Every entry is made the same way:
 * a fresh object is created, then one filler method sets its fields to literal strings, and that
 * filler often creates nested parameter objects through their own fillers. No entry holds an
 * object reference to another; they are joined only by matching strings. A state names its server
 * call through idAPI, its possible next states through the fluxo key of its mappings, and its
 * images and styles through recurso ids. Values travel between states through named fields: one
 * state writes campoSaida or campo, and later states read it as a $-prefixed name or compare it in
 * a mapping, while two flags read from ControladorPOSDTEF decide whether the cash and voucher
 * options and their images are included.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.POSWiFi.Business {
    /// <summary>
    /// Root of the serialized configuration. Only the parameterless constructor fills the three
    /// lists, and it reads the ControladorPOSDTEF flags each time it runs, so every new instance
    /// reflects the flags at that moment; no member of this class changes the lists afterwards.
    /// </summary>
    public class Dados {
      /// <summary>
      /// Server call definitions, one per id. A state with operacao acessoServidor names one of
      /// them by putting the same string in idAPI, so an id here and every idAPI that uses it must
      /// change together.
      /// </summary>
      [JsonProperty("api")]
            public List<Api> ApiDados { get; set; }

      /// <summary>
      /// Flow states, serialized in the order added. Nothing in this code links states by position:
      /// each decision state names its possible next states by id in its mapping list, so renaming
      /// a state means updating every mapping whose fluxo holds the old id.
      /// </summary>
      [JsonProperty("fluxo")]
            public List<Fluxo> FluxoDados { get; set; }
      
      /// <summary>
      /// Images and the two styles. A state refers to one by id through imagemCabecalho,
      /// imagemCorpo, estilo or an image key of parametrosTipo; the cash and voucher images are
      /// added only when their flags are on.
      /// </summary>
      [JsonProperty("recurso")]
            public List<Recurso> RecursoDados { get; set; }

        /// <summary>
        /// Builds every entry the same way: create the object, call exactly one filler method on
        /// it, then add it to its list in a separate block further down. Each filler sets only the
        /// fields it names, so a second filler call on the same object would overwrite the shared
        /// fields and keep the rest. An object that is created but never added is left out of the
        /// JSON, which is how the voucher and cash images are dropped.
        /// </summary>
        public Dados() {
           /************ API ************/

           bool verificar_producao = ControladorPOSDTEF.HabilitarPagamentoVoucher;

            //APILISTAABASTECIMENTOS
            Api ApiListaAbastecimentos = new Api();
            // Each Api filler sets both the id and the parameter object, so nothing else is needed
            // before the object is added to ApiDados.
            ApiListaAbastecimentos.ApiListaAbastecimentos();

            //APIREGISTRAPAGAMENTO
            Api ApiRegistraPagamento = new Api();
            // Shared by two payment paths: fluxoDesviaRegistraPagamento sends cash code "0" to
            // fluxoRegistraPagamento, and fluxoDecisaoTransacaoTEF sends a card result with
            // codigoResposta "00" there; that state names this call.
            ApiRegistraPagamento.ApiRegistraPagamento();

            //APIREIMPRIMEDOCFISCAL
            Api ApiReImprimeDocFiscal = new Api();
            // Used by fluxoReImprimeDocFiscal, which both the services menu (cpMenuServico "1")
            // and a sim answer to the wait-for-tax-document question lead to.
            ApiReImprimeDocFiscal.ApiReImprimeDocFiscal();

            //APICANCELAOPERACAO
            Api ApiCancelaOperacao = new Api();
            // Used by fluxoCancelaOperacao, reached on a nao answer to the wait-for-tax-document
            // question; any non-empty cpResposta left afterwards is routed again through
            // fluxoDecisaoRespostaPagamento.
            ApiCancelaOperacao.ApiCancelaOperacao();

            //APICONSULTADOCFISCAL
            Api ApiConsultaDocFiscal = new Api();
            // Its filler gives it the id apiConsultaDanfe, and that is the exact string
            // fluxoConsultaDanfe uses in idAPI.
            ApiConsultaDocFiscal.ApiConsultaDocFiscal();
            
            //LISTAGEM
            ApiDados = new List<Api>();
            // The add order here differs from the creation order above; only the id strings tie
            // these entries to the states that use them, so the order only changes the JSON
            // layout.
            ApiDados.Add(ApiListaAbastecimentos);
            ApiDados.Add(ApiRegistraPagamento);
            ApiDados.Add(ApiConsultaDocFiscal);
            ApiDados.Add(ApiReImprimeDocFiscal);
            ApiDados.Add(ApiCancelaOperacao);


            /************ FLUXO ************/

            // ESTADO 0'
            Fluxo fluxoDefineFormasPagamento = new Fluxo();
            // This first state stores the payment options in cpListaFormasPagamento, and
            // fluxoSelecaoFormaPagamento reads that same field as its source, so the definition
            // has to run before the selection screen.
            fluxoDefineFormasPagamento.FluxoDefineFormasPagamento();

            // ESTADO 1'
            Fluxo fluxoSelecaoFormaPagamento = new Fluxo();
            fluxoSelecaoFormaPagamento.FluxoSelecaoFormaPagamento();

            // ESTADO 2'
            Fluxo fluxoDecisaoFormaPagamento = new Fluxo();
            // Branch point after the payment choice: code "99" opens the services menu, every
            // other code goes on to customer CPF/CNPJ entry. For example, choosing debit writes
            // "2" to cpFormaPagamento and takes the second route.
            fluxoDecisaoFormaPagamento.FluxoDecisaoFormaPagamento();

            // ESTADO 2.1'
            Fluxo fluxoDefineMenuServicos = new Fluxo();
            // Services menu branch. It repeats the define, select, decide pattern of the payment
            // choice, with cpListaMenuServicos and cpMenuServico in place of the payment fields.
            fluxoDefineMenuServicos.FluxoDefineMenuServicos();

            // ESTADO 2.2'
            Fluxo fluxoSelecaoMenuServicos = new Fluxo();
            fluxoSelecaoMenuServicos.FluxoSelecaoMenuServicos();

            // ESTADO 2.3'
            Fluxo fluxoDecisaoMenuServicos = new Fluxo();
            fluxoDecisaoMenuServicos.FluxoDecisaoMenuServicos();

            // ESTADO 2.4
            Fluxo fluxoReImprimeDocFiscal = new Fluxo();
            // Reprint call. Besides the menu, a sim answer to the question about waiting for a tax
            // document that has not yet been generated also leads here, so one state serves both
            // entries.
            fluxoReImprimeDocFiscal.FluxoReImprimeDocFiscal();

            // ESTADO 4.4
            Fluxo fluxoDesviaRespostaPagamento = new Fluxo();
            // After the reprint call, cpMenuServico "1" or an empty cpMenuServico both continue to
            // the payment-response dispatch; the two entries together act as an either-or on the
            // same field.
            fluxoDesviaRespostaPagamento.FluxoDesviaRespostaPagamento();

            //ESTADO 3'
            Fluxo fluxoInformaCpfCnpjCliente = new Fluxo();
            fluxoInformaCpfCnpjCliente.FluxoInformaCpfCnpjCliente();

            // ESTADO 5'
            Fluxo fluxoInformaNumeroBico = new Fluxo();
            // Nozzle and fuelling block: nozzle entry, server lookup, a three-way decision on
            // cpResposta, and an error branch that returns to nozzle entry through
            // fluxoVoltaNumeroBico.
            fluxoInformaNumeroBico.FluxoInformaNumeroBico();

            // ESTADO 5.1'
            Fluxo fluxoBuscaListaAbastecimentos = new Fluxo();
            fluxoBuscaListaAbastecimentos.FluxoBuscaListaAbastecimentos();

            // ESTADO 5.2'
            Fluxo fluxoDecisaoListaAbastecimentos = new Fluxo();
            fluxoDecisaoListaAbastecimentos.FluxoDecisaoListaAbastecimentos();

            // ESTADO 6'
            Fluxo fluxoErroListaAbastecimentos = new Fluxo();
            fluxoErroListaAbastecimentos.FluxoErroListaAbastecimentos();

            // ESTADO 6.1'
            Fluxo fluxoErroListaAbastecimentosEsperaInteracao = new Fluxo();
            fluxoErroListaAbastecimentosEsperaInteracao.FluxoErroListaAbastecimentosEsperaInteracao();

            // ESTADO 7'
            Fluxo fluxoVoltaNumeroBico = new Fluxo();
            fluxoVoltaNumeroBico.FluxoVoltaNumeroBico();

            // ESTADO 8'
            Fluxo fluxoSelecaoAbastecimento = new Fluxo();
            fluxoSelecaoAbastecimento.FluxoSelecaoAbastecimento();

            // ESTADO 9'
            Fluxo fluxoDecisaoCodigoFrentista = new Fluxo();
            // Attendant and loyalty block: two SIM/NAO checks on cpSolicitaFrentista and
            // cpSolicitaSenhaFrentista, then a check on cpCpfFidelidade that either asks for the
            // CPF or shows the fuelling details.
            fluxoDecisaoCodigoFrentista.FluxoDecisaoCodigoFrentista();

            // ESTADO 9.1'
            Fluxo fluxoInformaCodigoFrentista = new Fluxo();
            fluxoInformaCodigoFrentista.FluxoInformaCodigoFrentista();

            // ESTADO 9.2'
            Fluxo fluxoDecisaoSenhaFrentista = new Fluxo();
            fluxoDecisaoSenhaFrentista.FluxoDecisaoSenhaFrentista();

            // ESTADO 9.3'
            Fluxo fluxoInformaSenhaFrentista = new Fluxo();
            fluxoInformaSenhaFrentista.FluxoInformaSenhaFrentista();

            // ESTADO 9.4'
            Fluxo fluxoDecisaoCpfFidelidade = new Fluxo();
            fluxoDecisaoCpfFidelidade.FluxoDecisaoCpfFidelidade();

            // ESTADO 9.5'
            Fluxo fluxoInformaCpfFidelidade = new Fluxo();
            fluxoInformaCpfFidelidade.FluxoInformaCpfFidelidade();

            // ESTADO 9.6'
            Fluxo fluxoExibeDetalheAbastecimento = new Fluxo();
            fluxoExibeDetalheAbastecimento.FluxoExibeDetalheAbastecimento();

            // ESTADO 9.7'
            Fluxo fluxoExibeDetalheAbastecimentoEsperaInteracao = new Fluxo();
            fluxoExibeDetalheAbastecimentoEsperaInteracao.FluxoExibeDetalheAbastecimentoEsperaInteracao();

            // ESTADO 10'
            Fluxo fluxoDecisaoPagamentoDinheiro = new Fluxo();
            // Payment execution block: cash code "0" goes to value entry and then to payment
            // registration, while any other code runs a card transaction first and reaches
            // registration only when codigoResposta is "00".
            fluxoDecisaoPagamentoDinheiro.FluxoDecisaoPagamentoDinheiro();

            // ESTADO 10.1'
            Fluxo fluxoInformaValorPago = new Fluxo();
            fluxoInformaValorPago.FluxoInformaValorPago();

            // ESTADO 10.2'
            Fluxo fluxoDesviaRegistraPagamento = new Fluxo();
            fluxoDesviaRegistraPagamento.FluxoDesviaRegistraPagamento();

            // ESTADO 10.3'
            Fluxo fluxoExecutaTransacaoTEF = new Fluxo();
            fluxoExecutaTransacaoTEF.FluxoExecutaTransacaoTEF();

            // ESTADO 10.4'
            Fluxo fluxoDecisaoTransacaoTEF = new Fluxo();
            fluxoDecisaoTransacaoTEF.FluxoDecisaoTransacaoTEF();

            // ESTADO 11'
            Fluxo fluxoRegistraPagamento = new Fluxo();
            // Registration and response block. fluxoDecisaoRespostaPagamento is the hub: it is
            // entered from the reprint path and again after cancellation, and it branches on
            // cpResposta to undo, confirm, receipts, change, tax document, waiting or error.
            fluxoRegistraPagamento.FluxoRegistraPagamento();

            // ESTADO 11.1'
            Fluxo fluxoDecisaoRespostaPagamento = new Fluxo();
            fluxoDecisaoRespostaPagamento.FluxoDecisaoRespostaPagamento();

            // ESTADO 11.2'
            Fluxo fluxoDecisaoAguardaDocFiscal = new Fluxo();
            fluxoDecisaoAguardaDocFiscal.FluxoDecisaoAguardaDocFiscal();

            // ESTADO 11.3
            Fluxo fluxoDecisaoRespostaAguardaDocFiscal = new Fluxo();
            fluxoDecisaoRespostaAguardaDocFiscal.FluxoDecisaoRespostaAguardaDocFiscal();

            // ESTADO 11.4
            Fluxo fluxoCancelaOperacao = new Fluxo();
            fluxoCancelaOperacao.FluxoCancelaOperacao();

            // ESTADO 11.5
            Fluxo fluxoDecisaoCancelaOperacao = new Fluxo();
            fluxoDecisaoCancelaOperacao.FluxoDecisaoCancelaOperacao();

            // ESTADO 12'
            Fluxo fluxoDesfazTransacaoTEF = new Fluxo();
            // Card finish block: undo (acao "0") or confirm (acao "1") the transaction, both
            // identified by the nsu and data the transaction state wrote to cpDadosTransacaoTEF.
            fluxoDesfazTransacaoTEF.FluxoDesfazTransacaoTEF();

            // ESTADO 12.1'
            Fluxo fluxoDesviaMensagemErro = new Fluxo();
            fluxoDesviaMensagemErro.FluxoDesviaMensagemErro();

            // ESTADO 13'
            Fluxo fluxoConfirmaTransacaoTEF = new Fluxo();
            fluxoConfirmaTransacaoTEF.FluxoConfirmaTransacaoTEF();

            // ESTADO 14'
            Fluxo fluxoImprime1Via = new Fluxo();
            // Receipt printing block: first copy, a yes/no question for the second copy, and the
            // second copy; answering nao goes straight to the tax document question.
            fluxoImprime1Via.FluxoImprime1Via();

            // ESTADO 15'
            Fluxo fluxoConfirma2Via = new Fluxo();
            fluxoConfirma2Via.FluxoConfirma2Via();

            // ESTADO 15.1'
            Fluxo fluxoDecisao2Via = new Fluxo();
            fluxoDecisao2Via.FluxoDecisao2Via();

            // ESTADO 15.2'
            Fluxo fluxoImprime2Via = new Fluxo();
            fluxoImprime2Via.FluxoImprime2Via();

            // ESTADO 18.1'
            Fluxo fluxoDesviaConfirmaDanfe = new Fluxo();
            fluxoDesviaConfirmaDanfe.FluxoDesviaConfirmaDanfe();

            // ESTADO 16'
            Fluxo fluxoImprimeCNFDinheiro = new Fluxo();
            // Cash finish block: prints the cash receipt, shows change only when cpValorTroco is
            // non-empty, and otherwise goes on to the tax document question.
            fluxoImprimeCNFDinheiro.FluxoImprimeCNFDinheiro();

            // ESTADO 16.1'
            Fluxo fluxoDecisaoValorTroco = new Fluxo();
            fluxoDecisaoValorTroco.FluxoDecisaoValorTroco();

            // ESTADO 16.3'
            Fluxo fluxoExibeValorTroco = new Fluxo();
            fluxoExibeValorTroco.FluxoExibeValorTroco();

            // ESTADO 16.4'
            Fluxo fluxoExibeValorTrocoEsperaInteracao = new Fluxo();
            fluxoExibeValorTrocoEsperaInteracao.FluxoExibeValorTrocoEsperaInteracao();

            // ESTADO 17'
            Fluxo fluxoConfirmaDanfe = new Fluxo();
            // Tax document block: ask, and on sim print the document already in cpDocumentoFiscal
            // or fetch it first through apiConsultaDanfe; a failed fetch shows the error and asks
            // again.
            fluxoConfirmaDanfe.FluxoConfirmaDanfe();

            // ESTADO 17.1'
            Fluxo fluxoDecisaoDanfe = new Fluxo();
            fluxoDecisaoDanfe.FluxoDecisaoDanfe();

            // ESTADO 17.2'
            Fluxo fluxoDecisaoSolicitaDanfe = new Fluxo();
            fluxoDecisaoSolicitaDanfe.FluxoDecisaoSolicitaDanfe();

            // ESTADO 17.3'
            Fluxo fluxoConsultaDanfe = new Fluxo();
            fluxoConsultaDanfe.FluxoConsultaDanfe();

            // ESTADO 17.4'
            Fluxo fluxoDecisaoRespostaConsultaDanfe = new Fluxo();
            fluxoDecisaoRespostaConsultaDanfe.FluxoDecisaoRespostaConsultaDanfe();

            // ESTADO 17.5'
            Fluxo fluxoFalhaConsultaDanfe = new Fluxo();
            fluxoFalhaConsultaDanfe.FluxoFalhaConsultaDanfe();

            // ESTADO 17.6'
            Fluxo fluxoFalhaConsultaDanfeEsperaInteracao = new Fluxo();
            fluxoFalhaConsultaDanfeEsperaInteracao.FluxoFalhaConsultaDanfeEsperaInteracao();

            // ESTADO 17.7'
            Fluxo fluxoFalhaVoltaConfirmaDanfe = new Fluxo();
            fluxoFalhaVoltaConfirmaDanfe.FluxoFalhaVoltaConfirmaDanfe();

            // ESTADO 18'
            Fluxo fluxoImprimeDanfe = new Fluxo();
            // Document printing block: main text, two Code 128 barcodes, a QR code and additional
            // information, each a separate impressaoDocumento state with its own source field.
            fluxoImprimeDanfe.FluxoImprimeDanfe();

            // ESTADO 19'
            Fluxo fluxoImprimeBarCode1 = new Fluxo();
            fluxoImprimeBarCode1.FluxoImprimeBarCode1();

            // ESTADO 20'
            Fluxo fluxoImprimeBarCode2 = new Fluxo();
            fluxoImprimeBarCode2.FluxoImprimeBarCode2();

            // ESTADO 21'
            Fluxo fluxoImprimeQRCode = new Fluxo();
            fluxoImprimeQRCode.FluxoImprimeQRCode();

            // ESTADO 22'
            Fluxo fluxoImprimeDanfeInfoAdic = new Fluxo();
            fluxoImprimeDanfeInfoAdic.FluxoImprimeDanfeInfoAdic();

            // ESTADO 23'
            Fluxo fluxoDecisaoContingencia = new Fluxo();
            // Contingency block: prints cpContingencia together with the QR code only when
            // cpContingencia is non-empty; an empty value leads to the beep state instead.
            fluxoDecisaoContingencia.FluxoDecisaoContingencia();

            // ESTADO 24'
            Fluxo fluxoImprimeContingencia = new Fluxo();
            fluxoImprimeContingencia.FluxoImprimeContingencia();

            // ESTADO 25'
            Fluxo fluxoImprimeContingenciaInfoAdic = new Fluxo();
            fluxoImprimeContingenciaInfoAdic.FluxoImprimeContingenciaInfoAdic();

            // ESTADO 26'
            Fluxo fluxoDecisaoMensagemErro = new Fluxo();
            // Error and beep block: a non-empty cpMensagemErro is shown and an empty one leads to
            // the beep; fluxoAvisoSonoro is the target of five different mapping entries across
            // the flow.
            fluxoDecisaoMensagemErro.FluxoDecisaoMensagemErro();

            // ESTADO 26.1'
            Fluxo fluxoExibeMensagemErro = new Fluxo();
            fluxoExibeMensagemErro.FluxoExibeMensagemErro();

            // ESTADO 26.2'
            Fluxo fluxoExibeMensagemErroEsperaInteracao = new Fluxo();
            fluxoExibeMensagemErroEsperaInteracao.FluxoExibeMensagemErroEsperaInteracao();

            // ESTADO 26.3'
            Fluxo fluxoAvisoSonoro = new Fluxo();
            fluxoAvisoSonoro.FluxoAvisoSonoro();

            // LISTAGEM
            FluxoDados = new List<Fluxo>();
            // Every state created above is added here exactly once. A state left out of this list
            // would still be named by any mapping that points at it, so removing one also means
            // clearing those mappings.
            FluxoDados.Add(fluxoDefineFormasPagamento);
            FluxoDados.Add(fluxoSelecaoFormaPagamento);
            FluxoDados.Add(fluxoDecisaoFormaPagamento);
            FluxoDados.Add(fluxoDefineMenuServicos);
            FluxoDados.Add(fluxoSelecaoMenuServicos);
            FluxoDados.Add(fluxoDecisaoMenuServicos);
            FluxoDados.Add(fluxoReImprimeDocFiscal);
            FluxoDados.Add(fluxoDesviaRespostaPagamento);
            FluxoDados.Add(fluxoInformaCpfCnpjCliente);
            FluxoDados.Add(fluxoInformaNumeroBico);
            FluxoDados.Add(fluxoBuscaListaAbastecimentos);
            FluxoDados.Add(fluxoDecisaoListaAbastecimentos);
            FluxoDados.Add(fluxoErroListaAbastecimentos);
            FluxoDados.Add(fluxoErroListaAbastecimentosEsperaInteracao);
            FluxoDados.Add(fluxoVoltaNumeroBico);
            FluxoDados.Add(fluxoSelecaoAbastecimento);
            FluxoDados.Add(fluxoDecisaoCodigoFrentista);
            FluxoDados.Add(fluxoInformaCodigoFrentista);
            FluxoDados.Add(fluxoDecisaoSenhaFrentista);
            FluxoDados.Add(fluxoInformaSenhaFrentista);
            FluxoDados.Add(fluxoDecisaoCpfFidelidade);
            FluxoDados.Add(fluxoInformaCpfFidelidade);
            FluxoDados.Add(fluxoExibeDetalheAbastecimento);
            FluxoDados.Add(fluxoExibeDetalheAbastecimentoEsperaInteracao);
            FluxoDados.Add(fluxoDecisaoPagamentoDinheiro);
            FluxoDados.Add(fluxoInformaValorPago);
            FluxoDados.Add(fluxoDesviaRegistraPagamento);
            FluxoDados.Add(fluxoExecutaTransacaoTEF);
            FluxoDados.Add(fluxoDecisaoTransacaoTEF);
            FluxoDados.Add(fluxoRegistraPagamento);
            FluxoDados.Add(fluxoDecisaoRespostaPagamento);
            FluxoDados.Add(fluxoDecisaoAguardaDocFiscal);
            FluxoDados.Add(fluxoDecisaoRespostaAguardaDocFiscal);
            FluxoDados.Add(fluxoCancelaOperacao);
            FluxoDados.Add(fluxoDecisaoCancelaOperacao);
            FluxoDados.Add(fluxoDesfazTransacaoTEF);
            FluxoDados.Add(fluxoDesviaMensagemErro);
            FluxoDados.Add(fluxoConfirmaTransacaoTEF);
            FluxoDados.Add(fluxoImprime1Via);
            FluxoDados.Add(fluxoConfirma2Via);
            FluxoDados.Add(fluxoDecisao2Via);
            FluxoDados.Add(fluxoImprime2Via);
            FluxoDados.Add(fluxoDesviaConfirmaDanfe);
            FluxoDados.Add(fluxoImprimeCNFDinheiro);
            FluxoDados.Add(fluxoDecisaoValorTroco);
            FluxoDados.Add(fluxoExibeValorTroco);
            FluxoDados.Add(fluxoExibeValorTrocoEsperaInteracao);
            FluxoDados.Add(fluxoConfirmaDanfe);
            FluxoDados.Add(fluxoDecisaoDanfe);
            FluxoDados.Add(fluxoDecisaoSolicitaDanfe);
            FluxoDados.Add(fluxoConsultaDanfe);
            FluxoDados.Add(fluxoDecisaoRespostaConsultaDanfe);
            FluxoDados.Add(fluxoFalhaConsultaDanfe);
            FluxoDados.Add(fluxoFalhaConsultaDanfeEsperaInteracao);
            FluxoDados.Add(fluxoFalhaVoltaConfirmaDanfe);
            FluxoDados.Add(fluxoImprimeDanfe);
            FluxoDados.Add(fluxoImprimeBarCode1);
            FluxoDados.Add(fluxoImprimeBarCode2);
            FluxoDados.Add(fluxoImprimeQRCode);
            FluxoDados.Add(fluxoImprimeDanfeInfoAdic);
            FluxoDados.Add(fluxoDecisaoContingencia);
            FluxoDados.Add(fluxoImprimeContingencia);
            FluxoDados.Add(fluxoImprimeContingenciaInfoAdic);
            FluxoDados.Add(fluxoDecisaoMensagemErro);
            FluxoDados.Add(fluxoExibeMensagemErro);
            FluxoDados.Add(fluxoExibeMensagemErroEsperaInteracao);
            FluxoDados.Add(fluxoAvisoSonoro);
            
            /************ RECURSO  ************/

            //RECURSOIMAGEMBICO
            Recurso recursoImagemBico = new Recurso();
            // Resource block. Each Recurso filler sets id, tipo and its nested parametrosTipo;
            // tipo is arquivo for every image and estilo for the last two entries.
            recursoImagemBico.RecursoImagemBico();

            //RECURSOIMAGEMBOTAOSIM
            Recurso recursoImagemBotaoSim = new Recurso();
            recursoImagemBotaoSim.RecursoImagemBotaoSim();

            //RECURSOMAGEMBOTAONAO
            Recurso recursoImagemBotaoNao = new Recurso();
            recursoImagemBotaoNao.RecursoImagemBotaoNao();

            //RECURSOIMAGEMDEBITO
            Recurso recursoImagemDebito = new Recurso();
            recursoImagemDebito.RecursoImagemDebito();

            //RECURSOIMAGEMCREDITO
            Recurso recursoImagemCredito = new Recurso();
            recursoImagemCredito.RecursoImagemCredito();
            
            //RECURSOIMAGEMVOUCHER -- RESSALVA
            Recurso recursoImagemVoucher = new Recurso();
            // Created unconditionally like the others, but added to RecursoDados only when
            // verificar_producao is true.
            recursoImagemVoucher.RecursoImagemVoucher();

            //RECURSOIMAGEMSERVICOS
            Recurso recursoImagemServicos = new Recurso();
            recursoImagemServicos.RecursoImagemServicos();

            //RECURSOIMAGEMDINHEIRO
            Recurso recursoImagemDinheiro = new Recurso();
            recursoImagemDinheiro.RecursoImagemDinheiro();

            //RECURSOIMAGEMBOTAOAVANCO
            Recurso recursoImagemBotaoAvanco = new Recurso();
            recursoImagemBotaoAvanco.RecursoImagemBotaoAvanco();

            //RECURSOIMAGEMCOMUNICACAO
            Recurso recursoImagemComunicacao = new Recurso();
            recursoImagemComunicacao.RecursoImagemComunicacao();

            //RECURSOBOTAOOPCAOMENU
            Recurso recursoBotaoOpcaoMenu = new Recurso();
            recursoBotaoOpcaoMenu.RecursoBotaoOpcaoMenu();

            //RECURSOIMAGEMOPERACOES
            Recurso recursoImagemOperacoes = new Recurso();
            recursoImagemOperacoes.RecursoImagemOperacoes();

            //RECURSOIMAGEMVALORPAGO
            Recurso recursoImagemValorPago = new Recurso();
            recursoImagemValorPago.RecursoImagemValorPago();

            //RECURSOIMAGEMBOTAOCANCELAR
            Recurso recursoImagemBotaoCancelar = new Recurso();
            recursoImagemBotaoCancelar.RecursoImagemBotaoCancelar();

            //RECURSOIMAGEMVALORTROCO
            Recurso recursoImagemValorTroco = new Recurso();
            recursoImagemValorTroco.RecursoImagemValorTroco();

            //RECURSOIMAGEMCARTAOAPROVADO
            Recurso recursoImagemCartaoAprovado = new Recurso();
            recursoImagemCartaoAprovado.RecursoImagemCartaoAprovado();

            //RECURSOIMAGEMENTRADADADOS
            Recurso recursoImagemEntradaDados = new Recurso();
            recursoImagemEntradaDados.RecursoImagemEntradaDados();

            //RECURSOIMAGEMIMPRIMIR2VIA
            Recurso recursoImagemImprimir2Via = new Recurso();
            recursoImagemImprimir2Via.RecursoImagemImprimir2Via();

            //RECURSOIMAGEMBOTAORETROCESSO
            Recurso recursoImagemBotaoRetrocesso = new Recurso();
            recursoImagemBotaoRetrocesso.RecursoImagemBotaoRetrocesso();

            //RECURSOIMAGEMBOTAOCONFIRMACAO
            Recurso recursoImagemBotaoConfirmacao = new Recurso();
            recursoImagemBotaoConfirmacao.RecursoImagemBotaoConfirmacao();

            //RECURSOIMAGEMABASTECIMENTO
            Recurso recursoImagemAbastecimento = new Recurso();
            recursoImagemAbastecimento.RecursoImagemAbastecimento();

            //RECURSOIMAGEMCARTAOINSIRAPASSE
            Recurso recursoImagemCartaoInsiraPasse = new Recurso();
            recursoImagemCartaoInsiraPasse.RecursoImagemCartaoInsiraPasse();

            //RECURSOIMAGEMCOMUNICACAOTEF
            Recurso recursoImagemComunicacaoTEF = new Recurso();
            recursoImagemComunicacaoTEF.RecursoImagemComunicacaoTEF();

            //RECURSOPOSTEFBOTAOCONFIGURACOES
            Recurso recursoPOSTEFBotaoConfiguracoes = new Recurso();
            recursoPOSTEFBotaoConfiguracoes.RecursoPOSTEFBotaoConfiguracoes();

            // RECURSOIMAGEMPERGUNTAIMPRIMIR2VIA
            Recurso recursoImagemPerguntaImprimir2Via = new Recurso();
            recursoImagemPerguntaImprimir2Via.RecursoImagemPerguntaImprimir2Via();

            // RECURSOIMAGEMIMPRIMIRDOCFISCAL
            Recurso recursoImagemImprimirDocFiscal = new Recurso();
            recursoImagemImprimirDocFiscal.RecursoImagemImprimirDocFiscal();

            // RECURSOIMAGEMINSIRAPASSECARTAO
            Recurso recursoImagemInsiraPasseCartao = new Recurso();
            recursoImagemInsiraPasseCartao.RecursoImagemInsiraPasseCartao();
            
            // RECURSOIMAGEMTRANSACAOAPROVADA
            Recurso recursoImagemTransacaoAprovada = new Recurso();
            recursoImagemTransacaoAprovada.RecursoImagemTransacaoAprovada();

            // RECURSOIMAGEMIDENTIFICACAOCLIENTE
            Recurso recursoImagemIdentificacaoCliente = new Recurso();
            recursoImagemIdentificacaoCliente.RecursoImagemIdentificacaoCliente();

            // RECURSOIMAGEMPERGUNTAIMPRIMIRDOCFISCAL
            Recurso recursoImagemPerguntaImprimirDocFiscal = new Recurso();
            recursoImagemPerguntaImprimirDocFiscal.RecursoImagemPerguntaImprimirDocFiscal();

            // RECURSOIMAGEMCARTAOAPROXIMEINSIRAPASSE
            Recurso recursoImagemCartaoAproximeInsiraPasse = new Recurso();
            recursoImagemCartaoAproximeInsiraPasse.RecursoImagemCartaoAproximeInsiraPasse();

            // RECURSOIMAGEMIDENTIFICACAOFIDELIDADE
            Recurso recursoImagemIdentificacaoFidelidade = new Recurso();
            recursoImagemIdentificacaoFidelidade.RecursoImagemIdentificacaoFidelidade();

            // RECURSOIMAGEMIDENTIFICACAOFUNCIONARIO
            Recurso recursoImagemIdentificacaoFuncionario = new Recurso();
            recursoImagemIdentificacaoFuncionario.RecursoImagemIdentificacaoFuncionario();

            // RECURSOIMAGEMABASTECIMENTOSELECIONADO
            Recurso recursoImagemAbastecimentoSelecionado = new Recurso();
            recursoImagemAbastecimentoSelecionado.RecursoImagemAbastecimentoSelecionado();

            // RECURSOPOSTEFSINALWIFI0
            Recurso recursoPOSTEFSinalWifi0 = new Recurso();
            // Numbered series follow: Wi-Fi signal 0 to 5 plus an inactive state, battery 0 to 10,
            // hourglass 0 to 11 and cellular signal 0 to 5. No state in this configuration names
            // them by id.
            recursoPOSTEFSinalWifi0.RecursoPOSTEFSinalWifi0();

            // RECURSOPOSTEFSINALWIFI1
            Recurso recursoPOSTEFSinalWifi1 = new Recurso();
            recursoPOSTEFSinalWifi1.RecursoPOSTEFSinalWifi1();

            // RECURSOPOSTEFSINALWIFI2
            Recurso recursoPOSTEFSinalWifi2 = new Recurso();
            recursoPOSTEFSinalWifi2.RecursoPOSTEFSinalWifi2();

            // RECURSOPOSTEFSINALWIFI3
            Recurso recursoPOSTEFSinalWifi3 = new Recurso();
            recursoPOSTEFSinalWifi3.RecursoPOSTEFSinalWifi3();

            // RECURSOPOSTEFSINALWIFI4
            Recurso recursoPOSTEFSinalWifi4 = new Recurso();
            recursoPOSTEFSinalWifi4.RecursoPOSTEFSinalWifi4();

            // RECURSOPOSTEFSINALWIFI5
            Recurso recursoPOSTEFSinalWifi5 = new Recurso();
            recursoPOSTEFSinalWifi5.RecursoPOSTEFSinalWifi5();

            // RECURSOPOSTEFWIFIINATIVO
            Recurso recursoPOSTEFWifiInativo = new Recurso();
            recursoPOSTEFWifiInativo.RecursoPOSTEFWifiInativo();

            // RECURSOPOSTEFBATERIA0
            Recurso recursoPOSTEFBateria0 = new Recurso();
            recursoPOSTEFBateria0.RecursoPOSTEFBateria0();

            // RECURSOPOSTEFBATERIA1
            Recurso recursoPOSTEFBateria1 = new Recurso();
            recursoPOSTEFBateria1.RecursoPOSTEFBateria1();

            // RECURSOPOSTEFBATERIA2
            Recurso recursoPOSTEFBateria2 = new Recurso();
            recursoPOSTEFBateria2.RecursoPOSTEFBateria2();

            // RECURSOPOSTEFBATERIA3
            Recurso recursoPOSTEFBateria3 = new Recurso();
            recursoPOSTEFBateria3.RecursoPOSTEFBateria3();

            // RECURSOPOSTEFBATERIA4
            Recurso recursoPOSTEFBateria4 = new Recurso();
            recursoPOSTEFBateria4.RecursoPOSTEFBateria4();

            // RECURSOPOSTEFBATERIA5
            Recurso recursoPOSTEFBateria5 = new Recurso();
            recursoPOSTEFBateria5.RecursoPOSTEFBateria5();

            // RECURSOPOSTEFBATERIA6
            Recurso recursoPOSTEFBateria6 = new Recurso();
            recursoPOSTEFBateria6.RecursoPOSTEFBateria6();

            // RECURSOPOSTEFBATERIA7
            Recurso recursoPOSTEFBateria7 = new Recurso();
            recursoPOSTEFBateria7.RecursoPOSTEFBateria7();

            // RECURSOPOSTEFBATERIA8
            Recurso recursoPOSTEFBateria8 = new Recurso();
            recursoPOSTEFBateria8.RecursoPOSTEFBateria8();

            // RECURSOPOSTEFBATERIA9
            Recurso recursoPOSTEFBateria9 = new Recurso();
            recursoPOSTEFBateria9.RecursoPOSTEFBateria9();

            // RECURSOPOSTEFBATERIA10
            Recurso recursoPOSTEFBateria10 = new Recurso();
            recursoPOSTEFBateria10.RecursoPOSTEFBateria10();

            // RECURSOPOSTEFAMPULHETA0
            Recurso recursoPOSTEFAmpulheta0 = new Recurso();
            recursoPOSTEFAmpulheta0.RecursoPOSTEFAmpulheta0();

            // RECURSOPOSTEFAMPULHETA1
            Recurso recursoPOSTEFAmpulheta1 = new Recurso();
            recursoPOSTEFAmpulheta1.RecursoPOSTEFAmpulheta1();

            // RECURSOPOSTEFAMPULHETA2
            Recurso recursoPOSTEFAmpulheta2 = new Recurso();
            recursoPOSTEFAmpulheta2.RecursoPOSTEFAmpulheta2();

            // RECURSOPOSTEFAMPULHETA3
            Recurso recursoPOSTEFAmpulheta3 = new Recurso();
            recursoPOSTEFAmpulheta3.RecursoPOSTEFAmpulheta3();

            // RECURSOPOSTEFAMPULHETA4
            Recurso recursoPOSTEFAmpulheta4 = new Recurso();
            recursoPOSTEFAmpulheta4.RecursoPOSTEFAmpulheta4();

            // RECURSOPOSTEFAMPULHETA5
            Recurso recursoPOSTEFAmpulheta5 = new Recurso();
            recursoPOSTEFAmpulheta5.RecursoPOSTEFAmpulheta5();

            // RECURSOPOSTEFAMPULHETA6
            Recurso recursoPOSTEFAmpulheta6 = new Recurso();
            recursoPOSTEFAmpulheta6.RecursoPOSTEFAmpulheta6();

            // RECURSOPOSTEFAMPULHETA7
            Recurso recursoPOSTEFAmpulheta7 = new Recurso();
            recursoPOSTEFAmpulheta7.RecursoPOSTEFAmpulheta7();

            // RECURSOPOSTEFAMPULHETA8
            Recurso recursoPOSTEFAmpulheta8 = new Recurso();
            recursoPOSTEFAmpulheta8.RecursoPOSTEFAmpulheta8();

            // RECURSOPOSTEFAMPULHETA9
            Recurso recursoPOSTEFAmpulheta9 = new Recurso();
            recursoPOSTEFAmpulheta9.RecursoPOSTEFAmpulheta9();

            // RECURSOPOSTEFAMPULHETA10
            Recurso recursoPOSTEFAmpulheta10 = new Recurso();
            recursoPOSTEFAmpulheta10.RecursoPOSTEFAmpulheta10();

            // RECURSOPOSTEFAMPULHETA11
            Recurso recursoPOSTEFAmpulheta11 = new Recurso();
            recursoPOSTEFAmpulheta11.RecursoPOSTEFAmpulheta11();

            // RECURSOPOSTEFSINALCELULAR0
            Recurso recursoPOSTEFSinalCelular0 = new Recurso();
            recursoPOSTEFSinalCelular0.RecursoPOSTEFSinalCelular0();

            // RECURSOPOSTEFSINALCELULAR1
            Recurso recursoPOSTEFSinalCelular1 = new Recurso();
            recursoPOSTEFSinalCelular1.RecursoPOSTEFSinalCelular1();

            // RECURSOPOSTEFSINALCELULAR2
            Recurso recursoPOSTEFSinalCelular2 = new Recurso();
            recursoPOSTEFSinalCelular2.RecursoPOSTEFSinalCelular2();

            // RECURSOPOSTEFSINALCELULAR3
            Recurso recursoPOSTEFSinalCelular3 = new Recurso();
            recursoPOSTEFSinalCelular3.RecursoPOSTEFSinalCelular3();

            // RECURSOPOSTEFSINALCELULAR4
            Recurso recursoPOSTEFSinalCelular4 = new Recurso();
            recursoPOSTEFSinalCelular4.RecursoPOSTEFSinalCelular4();

            // RECURSOPOSTEFSINALCELULAR5
            Recurso recursoPOSTEFSinalCelular5 = new Recurso();
            recursoPOSTEFSinalCelular5.RecursoPOSTEFSinalCelular5();

            // RECURSOESTILOPRIMARIO
            Recurso recursoEstiloPrimario = new Recurso();
            // The two style resources. Every state that sets estilo uses recursoEstiloPrimario,
            // except the card transaction, undo and confirm states, which use
            // recursoEstiloSecundario.
            recursoEstiloPrimario.RecursoEstiloPrimario();

            // RECURSOESTILOSECUNDARIO
            Recurso recursoEstiloSecundario = new Recurso();
            recursoEstiloSecundario.RecursoEstiloSecundario();

            // LISTAGEM
            RecursoDados = new List<Recurso>();
            // Order here is the JSON order. Cash and voucher are conditioned on the same flags
            // that govern their rows in cpListaFormasPagamento, so an option and its image are
            // present together or absent together.
            RecursoDados.Add(recursoImagemBico);
            RecursoDados.Add(recursoImagemBotaoSim);
            RecursoDados.Add(recursoImagemBotaoNao);
            RecursoDados.Add(recursoImagemDebito);
            RecursoDados.Add(recursoImagemCredito);
            // With the voucher flag false this image is skipped, and the payment grid lacks the
            // voucher row too, so no row names the absent id.
            if (verificar_producao) RecursoDados.Add(recursoImagemVoucher);
            RecursoDados.Add(recursoImagemServicos);
            // Same rule for cash, reading the flag directly instead of through a local copy.
            if (ControladorPOSDTEF.HabilitarPagamentoDinheiro) RecursoDados.Add(recursoImagemDinheiro);
            RecursoDados.Add(recursoImagemBotaoAvanco);
            RecursoDados.Add(recursoImagemComunicacao);
            RecursoDados.Add(recursoBotaoOpcaoMenu);
            RecursoDados.Add(recursoImagemOperacoes);
            RecursoDados.Add(recursoImagemValorPago);
            RecursoDados.Add(recursoImagemBotaoCancelar);
            RecursoDados.Add(recursoImagemValorTroco);
            RecursoDados.Add(recursoImagemCartaoAprovado);
            RecursoDados.Add(recursoImagemEntradaDados);
            RecursoDados.Add(recursoImagemImprimir2Via);
            RecursoDados.Add(recursoImagemBotaoRetrocesso);
            RecursoDados.Add(recursoImagemBotaoConfirmacao);
            RecursoDados.Add(recursoImagemAbastecimento);
            RecursoDados.Add(recursoImagemCartaoInsiraPasse);
            RecursoDados.Add(recursoImagemComunicacaoTEF);
            RecursoDados.Add(recursoPOSTEFBotaoConfiguracoes);
            RecursoDados.Add(recursoImagemPerguntaImprimir2Via);
            RecursoDados.Add(recursoImagemImprimirDocFiscal);
            RecursoDados.Add(recursoImagemInsiraPasseCartao);
            RecursoDados.Add(recursoImagemTransacaoAprovada);
            RecursoDados.Add(recursoImagemIdentificacaoCliente);
            RecursoDados.Add(recursoImagemPerguntaImprimirDocFiscal);
            RecursoDados.Add(recursoImagemCartaoAproximeInsiraPasse);
            RecursoDados.Add(recursoImagemIdentificacaoFidelidade);
            RecursoDados.Add(recursoImagemIdentificacaoFuncionario);
            RecursoDados.Add(recursoImagemAbastecimentoSelecionado);
            RecursoDados.Add(recursoPOSTEFSinalWifi0);
            RecursoDados.Add(recursoPOSTEFSinalWifi1);
            RecursoDados.Add(recursoPOSTEFSinalWifi2);
            RecursoDados.Add(recursoPOSTEFSinalWifi3);
            RecursoDados.Add(recursoPOSTEFSinalWifi4);
            RecursoDados.Add(recursoPOSTEFSinalWifi5);
            RecursoDados.Add(recursoPOSTEFWifiInativo);
            RecursoDados.Add(recursoPOSTEFBateria0);
            RecursoDados.Add(recursoPOSTEFBateria1);
            RecursoDados.Add(recursoPOSTEFBateria2);
            RecursoDados.Add(recursoPOSTEFBateria3);
            RecursoDados.Add(recursoPOSTEFBateria4);
            RecursoDados.Add(recursoPOSTEFBateria5);
            RecursoDados.Add(recursoPOSTEFBateria6);
            RecursoDados.Add(recursoPOSTEFBateria7);
            RecursoDados.Add(recursoPOSTEFBateria8);
            RecursoDados.Add(recursoPOSTEFBateria9);
            RecursoDados.Add(recursoPOSTEFBateria10);
            RecursoDados.Add(recursoPOSTEFAmpulheta0);
            RecursoDados.Add(recursoPOSTEFAmpulheta1);
            RecursoDados.Add(recursoPOSTEFAmpulheta2);
            RecursoDados.Add(recursoPOSTEFAmpulheta3);
            RecursoDados.Add(recursoPOSTEFAmpulheta4);
            RecursoDados.Add(recursoPOSTEFAmpulheta5);
            RecursoDados.Add(recursoPOSTEFAmpulheta6);
            RecursoDados.Add(recursoPOSTEFAmpulheta7);
            RecursoDados.Add(recursoPOSTEFAmpulheta8);
            RecursoDados.Add(recursoPOSTEFAmpulheta9);
            RecursoDados.Add(recursoPOSTEFAmpulheta10);
            RecursoDados.Add(recursoPOSTEFAmpulheta11);
            RecursoDados.Add(recursoPOSTEFSinalCelular0);
            RecursoDados.Add(recursoPOSTEFSinalCelular1);
            RecursoDados.Add(recursoPOSTEFSinalCelular2);
            RecursoDados.Add(recursoPOSTEFSinalCelular3);
            RecursoDados.Add(recursoPOSTEFSinalCelular4);
            RecursoDados.Add(recursoPOSTEFSinalCelular5);
            RecursoDados.Add(recursoEstiloPrimario);
            RecursoDados.Add(recursoEstiloSecundario);

        }

        /// <summary>
        /// Classe para API
        /// </summary>
        public class Api {
            /// <summary>
            /// One server call entry. The class has no constructor logic; a filler must be called
            /// to set parametros and id, otherwise both would be written as null because neither
            /// property ignores nulls.
            /// </summary>
            [JsonProperty("parametros")]
            public ParametrosApi Parametros { get; set; }
            /// <summary>
            /// Key by which flow states refer to this call through idAPI.
            /// </summary>
            [JsonProperty("id")]
            public string Id { get; set; }

            /// <summary>
            /// Definição da APIListaAbastecimentos
            /// </summary>
            public void ApiListaAbastecimentos() {
                // Parameters come from the matching ParametrosApi filler. The id is the one
                // fluxoBuscaListaAbastecimentos names, and the decision after that state compares
                // cpResposta with LISTA, OK and ERRO.
                Parametros = new ParametrosApi();
                Parametros.ParametrosAPIListaAbastecimento();
                Id = "apiListaAbastecimentos";
            }

            /// <summary>
            /// Definição da APIRegistraPagamento
            /// </summary>
            public void ApiRegistraPagamento() {
                // Same pattern: ParametrosApi filler first, then the id that
                // fluxoRegistraPagamento puts in idAPI.
                Parametros = new ParametrosApi();
                Parametros.ParametrosAPIRegistraPagamento();
                Id = "apiRegistraPagamento";
            }

            /// <summary>
            /// Definição da APIReImprimeDocFiscal
            /// </summary>
            public void ApiReImprimeDocFiscal() {
                // The id set here is the string fluxoReImprimeDocFiscal names through idAPI.
                Parametros = new ParametrosApi();
                Parametros.ParametrosAPIreImprimeDocFiscal();
                Id = "apiReImprimeDocFiscal";
            }

            /// <summary>
            /// Definição da APICancelaOperacao
            /// </summary>
            public void ApiCancelaOperacao() {
                // The id set here is the string fluxoCancelaOperacao names through idAPI.
                Parametros = new ParametrosApi();
                Parametros.ParametrosAPICancelaOperacao();
                Id = "apiCancelaOperacao";
            }

            /// <summary>
            /// Definição da APIConsultaDocFiscal
            /// </summary>
            public void ApiConsultaDocFiscal() {
                // The method and its filler say ConsultaDocFiscal but the id is apiConsultaDanfe;
                // fluxoConsultaDanfe depends on that exact string, so renaming one requires
                // renaming the other.
                Parametros = new ParametrosApi();
                Parametros.ParametrosAPIConsultaDocFiscal();
                Id = "apiConsultaDanfe";
            }

        }

        /// <summary>
        /// Classe para Fluxos
        /// </summary>
        public class Fluxo {
            /// <summary>
            /// Kind of step: definicaoDado, interfaceGrafica, controleFluxo, acessoServidor,
            /// transacaoTEF or impressaoDocumento in this configuration. The matching
            /// parametrosOperacao filler sets only the keys that kind uses.
            /// </summary>
            [JsonProperty("operacao")]
            public string Operacao { get; set; }
            /// <summary>
            /// Always set by the fillers below to a fresh parametrosOperacao; its null keys are
            /// dropped from the JSON, so each state carries only what its filler set.
            /// </summary>
            [JsonProperty("parametrosOperacao")]
            public parametrosOperacao ParametrosOperacao { get; set; }
            /// <summary>
            /// Id that other states use in a mapping's fluxo key. Every filler sets it to its own
            /// method name with a lowercase first letter.
            /// </summary>
            [JsonProperty("id")]
            public string Id { get; set; }

            // ESTADO 0

            /// <summary>
            /// Definição do FluxoDefineFormasPagamento
            /// </summary>
            public void FluxoDefineFormasPagamento() {
                // definicaoDado state: stores a literal list in a field without showing anything.
                // The Id is set first here and last in the other fillers; the order of these
                // assignments has no effect on the result.
                Id = "fluxoDefineFormasPagamento";
                Operacao = "definicaoDado";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaofluxoDefineFormasPagamento();
            }

            // ESTADO 1

            /// <summary>
            /// Definição do FluxoSelecaoFormaPagamento
            /// </summary>
            public void FluxoSelecaoFormaPagamento() {
                // interfaceGrafica with a selecaoLista screen. Its output cpFormaPagamento has
                // four later uses: the services branch, the cash branch, the registration branch
                // and the card transaction code.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoSelecaoFormaPagamento();
                Id = "fluxoSelecaoFormaPagamento";
            }

            // ESTADO 2

            /// <summary>
            /// Definição do FluxoDecisaoFormaPagamento
            /// </summary>
            public void FluxoDecisaoFormaPagamento() {
                // controleFluxo state: it has no screen, only a mapping list whose entries each
                // compare a field with a value and name the next state.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoFormaPagamento();
                Id = "fluxoDecisaoFormaPagamento";
            }

            //ESTADO 2.2

            /// <summary>
            /// Definição do FluxoDefineMenuServicos
            /// </summary>
            public void FluxoDefineMenuServicos() {
                // Reached when cpFormaPagamento is "99". Stores the services menu rows in
                // cpListaMenuServicos.
                Operacao = "definicaoDado";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaofluxoDefineMenuServicos();
                Id = "fluxoDefineMenuServicos";
            }

            //ESTADO 2.3

            /// <summary>
            /// Definição do FluxoSelecaoMenuServicos
            /// </summary>
            public void FluxoSelecaoMenuServicos() {
                // List screen over cpListaMenuServicos; the chosen codigo lands in cpMenuServico.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoSelecaoMenuServicos();
                Id = "fluxoSelecaoMenuServicos";
            }

            //ESTADO 2.4

            /// <summary>
            /// Definição do FluxoDecisaoMenuServicos
            /// </summary>
            public void FluxoDecisaoMenuServicos() {
                // Decision on cpMenuServico with a single entry, "1" to the reprint call.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoMenuServicos();
                Id = "fluxoDecisaoMenuServicos";
            }

            //ESTADO 2.4.1

            /// <summary>
            /// Definição do FluxoReImprimeDocFiscal
            /// </summary>
            public void FluxoReImprimeDocFiscal() {
                // acessoServidor state bound to apiReImprimeDocFiscal. Entered from
                // fluxoDecisaoMenuServicos on "1" and from fluxoDecisaoRespostaAguardaDocFiscal on
                // "sim".
                Operacao = "acessoServidor";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaofluxoReImprimeDocFiscal();
                Id = "fluxoReImprimeDocFiscal";
            }

            //ESTADO 4.4

            /// <summary>
            /// Definição do FluxoDesviaRespostaPagamento
            /// </summary>
            public void FluxoDesviaRespostaPagamento() {
                // Decision that merges the menu reprint path (cpMenuServico "1") and the path with
                // no menu choice (cpMenuServico "") into fluxoDecisaoRespostaPagamento.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaofluxoDesviaRespostaPagamento();
                Id = "fluxoDesviaRespostaPagamento";
            }

            // ESTADO 3

            /// <summary>
            /// Definição do FluxoInformaCpfCnpjCliente
            /// </summary>
            public void FluxoInformaCpfCnpjCliente() {
                // Reached from fluxoDecisaoFormaPagamento for every payment code other than "99";
                // a numeric screen writing cpCpfCnpjCliente.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoInformaCpfCnpjCliente();
                Id = "fluxoInformaCpfCnpjCliente";
            }

            // ESTADO 5

            /// <summary>
            /// Definição do FluxoInformaNumeroBico
            /// </summary>
            public void FluxoInformaNumeroBico() {
                // Numeric screen for the nozzle. fluxoVoltaNumeroBico routes an ERRO lookup back
                // here, so this state is the restart point of the nozzle loop.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoInformaNumeroBico();
                Id = "fluxoInformaNumeroBico";
            }

            // ESTADO 5.1

            /// <summary>
            /// Definição do FluxoBuscaListaAbastecimentos
            /// </summary>
            public void FluxoBuscaListaAbastecimentos() {
                // acessoServidor bound to apiListaAbastecimentos.
                Operacao = "acessoServidor";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoBuscaListaAbastecimentos();
                Id = "fluxoBuscaListaAbastecimentos";
            }

            // ESTADO 5.2
        
            /// <summary>
            /// Definição do FluxoDecisaoListaAbastecimentos
            /// </summary>
            public void FluxoDecisaoListaAbastecimentos() {
                // Three-way decision on cpResposta after the lookup: LISTA, OK or ERRO.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoListaAbastecimentos();
                Id = "fluxoDecisaoListaAbastecimentos";
            }

            // Estado 6

            /// <summary>
            /// Definição do FluxoErroListaAbastecimentos
            /// </summary>
            public void FluxoErroListaAbastecimentos() {
                // Reached on ERRO from the lookup; a displayTerminal screen showing
                // cpMensagemErro.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoErroListaAbastecimentos();
                Id = "fluxoErroListaAbastecimentos";
            }

            // ESTADO 6.1

            /// <summary>
            /// Definição do FluxoErroListaAbastecimentosEsperaInteracao
            /// </summary>
            public void FluxoErroListaAbastecimentosEsperaInteracao() {
                // Second half of the error display: operacao interfaceGrafica with tipo
                // esperaInteracao.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoErroListaAbastecimentosEsperaInteracao();
                Id = "fluxoErroListaAbastecimentosEsperaInteracao";
            }

            // ESTADO 7

            /// <summary>
            /// Definição do FluxoVoltaNumeroBico
            /// </summary>
            public void FluxoVoltaNumeroBico() {
                // Decision with one entry, ERRO back to fluxoInformaNumeroBico.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoVoltaNumeroBico();
                Id = "fluxoVoltaNumeroBico";
            }

            // ESTADO 8

            /// <summary>
            /// Definição do FluxoSelecaoAbastecimento
            /// </summary>
            public void FluxoSelecaoAbastecimento() {
                // Reached on LISTA; list screen over cpListaAbastecimentos.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoSelecaoAbastecimento();
                Id = "fluxoSelecaoAbastecimento";
            }

            // ESTADO 9

            /// <summary>
            /// Definição do FluxoDecisaoCodigoFrentista
            /// </summary>
            public void FluxoDecisaoCodigoFrentista() {
                // Reached on OK from the lookup, skipping fuelling selection. It tests
                // cpSolicitaFrentista, which no state built here writes as its output.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoCodigoFrentista();
                Id = "fluxoDecisaoCodigoFrentista";
            }

            // ESTADO 9.1

            /// <summary>
            /// Definição do FluxoInformaCodigoFrentista
            /// </summary>
            public void FluxoInformaCodigoFrentista() {
                // Reached on SIM; numeric screen writing cpCodigoFrentista.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoInformaCodigoFrentista();
                Id = "fluxoInformaCodigoFrentista";
            }

            // ESTADO 9.2

            /// <summary>
            /// Definição do FluxoDecisaoSenhaFrentista
            /// </summary>
            public void FluxoDecisaoSenhaFrentista() {
                // Reached on NAO from the attendant-code decision; tests cpSolicitaSenhaFrentista,
                // which no state built here writes as its output.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoSenhaFrentista();
                Id = "fluxoDecisaoSenhaFrentista";
            }

            // ESTADO 9.3

            /// <summary>
            /// Definição do FluxoInformaSenhaFrentista
            /// </summary>
            public void FluxoInformaSenhaFrentista() {
                // Reached on SIM; masked numeric screen writing cpSenhaFrentista.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoInformaSenhaFrentista();
                Id = "fluxoInformaSenhaFrentista";
            }

            // ESTADO 9.4

            /// <summary>
            /// Definição do FluxoDecisaoCpfFidelidade
            /// </summary>
            public void FluxoDecisaoCpfFidelidade() {
                // Reached on NAO from the password decision; tests whether cpCpfFidelidade is
                // empty.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoCpfFidelidade();
                Id = "fluxoDecisaoCpfFidelidade";
            }

            // ESTADO 9.5

            /// <summary>
            /// Definição do FluxoInformaCpfFidelidade
            /// </summary>
            public void FluxoInformaCpfFidelidade() {
                // Reached when cpCpfFidelidade is empty; a numeric screen writing that same field.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoInformaCpfFidelidade();
                Id = "fluxoInformaCpfFidelidade";
            }

            // ESTADO 9.6

            /// <summary>
            /// Definição do FluxoExibeDetalheAbastecimento
            /// </summary>
            public void FluxoExibeDetalheAbastecimento() {
                // Reached when cpCpfFidelidade is non-empty; display screen for the selected
                // fuelling.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoExibeDetalheAbastecimento();
                Id = "fluxoExibeDetalheAbastecimento";
            }

            // ESTADO 9.7

            /// <summary>
            /// Definição do FluxoExibeDetalheAbastecimentoEsperaInteracao
            /// </summary>
            public void FluxoExibeDetalheAbastecimentoEsperaInteracao() {
                // Wait step paired with the fuelling detail display.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoExibeDetalheAbastecimentoEsperaInteracao();
                Id = "fluxoExibeDetalheAbastecimentoEsperaInteracao";
            }

            // ESTADO 10

            /// <summary>
            /// Definição do FluxoDecisaoPagamentoDinheiro
            /// </summary>
            public void FluxoDecisaoPagamentoDinheiro() {
                // Cash versus card decision on cpFormaPagamento.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoPagamentoDinheiro();
                Id = "fluxoDecisaoPagamentoDinheiro";
            }

            // ESTADO 10.1 

            /// <summary>
            /// Definição do FluxoInformaValorPago
            /// </summary>
            public void FluxoInformaValorPago() {
                // Reached on cash code "0"; a value entry screen (tipo entradaValor rather than
                // entradaNumero) writing cpValorPago.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoInformaValorPago();
                Id = "fluxoInformaValorPago";
            }

            // ESTADO 10.2

            /// <summary>
            /// Definição do FluxoDesviaRegistraPagamento
            /// </summary>
            public void FluxoDesviaRegistraPagamento() {
                // Decision with one entry, sending cash code "0" to registration.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDesviaRegistraPagamento();
                Id = "fluxoDesviaRegistraPagamento";
            }

            // ESTADO 10.3

            /// <summary>
            /// Definição do FluxoExecutaTransacaoTEF
            /// </summary>
            public void FluxoExecutaTransacaoTEF() {
                // transacaoTEF state with tipo solicitacaoTransacao; reached for every code other
                // than "0".
                Operacao = "transacaoTEF";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoExecutaTransacaoTEF();
                Id = "fluxoExecutaTransacaoTEF";
            }

            // ESTADO 10.4

            /// <summary>
            /// Definição do FluxoDecisaoTransacaoTEF
            /// </summary>
            public void FluxoDecisaoTransacaoTEF() {
                // Decision on cpDadosTransacaoTEF.codigoResposta, the result the transaction state
                // wrote.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoTransacaoTEF();
                Id = "fluxoDecisaoTransacaoTEF";
            }

            // ESTADO 11

            /// <summary>
            /// Definição do FluxoRegistraPagamento
            /// </summary>
            public void FluxoRegistraPagamento() {
                // acessoServidor bound to apiRegistraPagamento; reached from the cash path on "0"
                // and from the card path on "00".
                Operacao = "acessoServidor";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoRegistraPagamento();
                Id = "fluxoRegistraPagamento";
            }

            // ESTADO 11.1

            /// <summary>
            /// Definição do FluxoDecisaoRespostaPagamento
            /// </summary>
            public void FluxoDecisaoRespostaPagamento() {
                // Response dispatch, entered from fluxoDesviaRespostaPagamento and from
                // fluxoDecisaoCancelaOperacao. It holds the largest mapping list, eight entries on
                // cpResposta.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoRespostaPagamento();
                Id = "fluxoDecisaoRespostaPagamento";
            }

            // ESTADO 11.2

            /// <summary>
            /// Definição do FluxoDecisaoAguardaDocFiscal
            /// </summary>
            public void FluxoDecisaoAguardaDocFiscal() {
                // Reached on AGUARDADOCFISCAL. Although named as a decision, it is an
                // interfaceGrafica yes/no screen whose answer goes to cpAguardaDocFiscal.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoAguardaDocFiscal();
                Id = "fluxoDecisaoAguardaDocFiscal";
            }

            // ESTADO 11.3

            /// <summary>
            /// Definição do FluxoDecisaoRespostaAguardaDocFiscal
            /// </summary>
            public void FluxoDecisaoRespostaAguardaDocFiscal() {
                // Decision on cpAguardaDocFiscal: sim to the reprint call, nao to cancellation.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoRespostaAguardaDocFiscal();
                Id = "fluxoDecisaoRespostaAguardaDocFiscal";
            }

            // ESTADO 11.4

            /// <summary>
            /// Definição do FluxoCancelaOperacao
            /// </summary>
            public void FluxoCancelaOperacao() {
                // acessoServidor bound to apiCancelaOperacao; reached on nao.
                Operacao = "acessoServidor";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoCancelaOperacao();
                Id = "fluxoCancelaOperacao";
            }

            // ESTADO 11.5

            /// <summary>
            /// Definição do FluxoDecisaoCancelaOperacao
            /// </summary>
            public void FluxoDecisaoCancelaOperacao() {
                // Decision that sends any non-empty cpResposta back to the dispatch, so the
                // cancellation outcome is handled like any payment response.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoCancelaOperacao();
                Id = "fluxoDecisaoCancelaOperacao";
            }

            // ESTADO 12

            /// <summary>
            /// Definição do FluxoDesfazTransacaoTEF
            /// </summary>
            public void FluxoDesfazTransacaoTEF() {
                // transacaoTEF with tipo confirmacaoDesfazimento and acao "0"; reached on DESFAZ.
                Operacao = "transacaoTEF";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDesfazTransacaoTEF();
                Id = "fluxoDesfazTransacaoTEF";
            }

            // ESTADO 12.1

            /// <summary>
            /// Definição do FluxoDesviaMensagemErro
            /// </summary>
            public void FluxoDesviaMensagemErro() {
                // Decision after an undo: DESFAZ in cpResposta shows the error message, and
                // cpAguardaDocFiscal "nao" leads to the beep.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDesviaMensagemErro();
                Id = "fluxoDesviaMensagemErro";
            }

            // ESTADO 13

            /// <summary>
            /// Definição do FluxoConfirmaTransacaoTEF
            /// </summary>
            public void FluxoConfirmaTransacaoTEF() {
                // Same tipo as the undo state but with acao "1"; reached on CONFIRMA.
                Operacao = "transacaoTEF";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoConfirmaTransacaoTEF();
                Id = "fluxoConfirmaTransacaoTEF";
            }

            // ESTADO 14

            /// <summary>
            /// Definição do FluxoImprime1Via
            /// </summary>
            public void FluxoImprime1Via() {
                // impressaoDocumento printing the text in cpComprovante1Via.
                Operacao = "impressaoDocumento";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoImprime1Via();
                Id = "fluxoImprime1Via";
            }

            // ESTADO 15

            /// <summary>
            /// Definição do FluxoConfirma2Via
            /// </summary>
            public void FluxoConfirma2Via() {
                // Yes/no screen with header and body images; the answer goes to cpConfirma2Via.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoConfirma2Via();
                Id = "fluxoConfirma2Via";
            }

            // ESTADO 15.1

            /// <summary>
            /// Definição do FluxoDecisao2Via
            /// </summary>
            public void FluxoDecisao2Via() {
                // Decision on cpConfirma2Via: sim prints the second copy, nao goes to the tax
                // document question.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisao2Via();
                Id = "fluxoDecisao2Via";
            }

            // ESTADO 15.2

            /// <summary>
            /// Definição do FluxoImprime2Via
            /// </summary>
            public void FluxoImprime2Via() {
                // Reached on sim; prints cpComprovante2Via.
                Operacao = "impressaoDocumento";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoImprime2Via();
                Id = "fluxoImprime2Via";
            }

            // ESTADO 18.1

            /// <summary>
            /// Definição do FluxoDesviaConfirmaDanfe
            /// </summary>
            public void FluxoDesviaConfirmaDanfe() {
                // Decision with one entry: cpResposta CONFIRMA to the tax document question.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDesviaConfirmaDanfe();
                Id = "fluxoDesviaConfirmaDanfe";
            }

            // ESTADO 16

            /// <summary>
            /// Definição do FluxoImprimeCNFDinheiro
            /// </summary>
            public void FluxoImprimeCNFDinheiro() {
                // Reached on COMPROVANTE from the dispatch; prints cpComprovanteDinheiro.
                Operacao = "impressaoDocumento";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoImprimeCNFDinheiro();
                Id = "fluxoImprimeCNFDinheiro";
            }

            // ESTADO 16.1

            /// <summary>
            /// Definição do FluxoDecisaoValorTroco
            /// </summary>
            public void FluxoDecisaoValorTroco() {
                // Decision on cpValorTroco: empty skips to the tax document question, non-empty
                // shows the change.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoValorTroco();
                Id = "fluxoDecisaoValorTroco";
            }

            // ESTADO 16.3

            /// <summary>
            /// Definição do FluxoExibeValorTroco
            /// </summary>
            public void FluxoExibeValorTroco() {
                // Reached on TROCO from the dispatch or on a non-empty cpValorTroco; a display
                // screen.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoExibeValorTroco();
                Id = "fluxoExibeValorTroco";
            }

            // ESTADO 16.4

            /// <summary>
            /// Definição do FluxoExibeValorTrocoEsperaInteracao
            /// </summary>
            public void FluxoExibeValorTrocoEsperaInteracao() {
                // Wait step paired with the change display.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoExibeValorTrocoEsperaInteracao();
                Id = "fluxoExibeValorTrocoEsperaInteracao";
            }

            // ESTADO 17

            /// <summary>
            /// Definição do FluxoConfirmaDanfe
            /// </summary>
            public void FluxoConfirmaDanfe() {
                // The most shared target: reached on DANFE from the dispatch, on nao for the
                // second copy, on CONFIRMA from fluxoDesviaConfirmaDanfe, on an empty
                // cpValorTroco, and on ERRO after a failed document fetch.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoConfirmaDanfe();
                Id = "fluxoConfirmaDanfe";
            }

            // ESTADO 17.1

            /// <summary>
            /// Definição do FluxoDecisaoDanfe
            /// </summary>
            public void FluxoDecisaoDanfe() {
                // Decision on cpConfirmaDanfe: sim continues to the printing decision, nao leads
                // to the beep.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoDanfe();
                Id = "fluxoDecisaoDanfe";
            }

            // ESTADO 17.2

            /// <summary>
            /// Definição do FluxoDecisaoSolicitaDanfe
            /// </summary>
            public void FluxoDecisaoSolicitaDanfe() {
                // Reached on sim; chooses between printing and fetching by whether
                // cpDocumentoFiscal is empty.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoSolicitaDanfe();
                Id = "fluxoDecisaoSolicitaDanfe";
            }

            // ESTADO 17.3

            /// <summary>
            /// Definição do FluxoConsultaDanfe
            /// </summary>
            public void FluxoConsultaDanfe() {
                // acessoServidor bound to apiConsultaDanfe; reached when cpDocumentoFiscal is
                // empty.
                Operacao = "acessoServidor";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaofluxoConsultaDanfe();
                Id = "fluxoConsultaDanfe";
            }

            // ESTADO 17.4

            /// <summary>
            /// Definição do FluxoDecisaoRespostaConsultaDanfe
            /// </summary>
            public void FluxoDecisaoRespostaConsultaDanfe() {
                // Decision on the fetch result in cpResposta: OK prints, ERRO shows the failure.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoRespostaConsultaDanfe();
                Id = "fluxoDecisaoRespostaConsultaDanfe";
            }

            // ESTADO 17.5

            /// <summary>
            /// Definição do FluxoFalhaConsultaDanfe
            /// </summary>
            public void FluxoFalhaConsultaDanfe() {
                // Reached on ERRO; a display screen with cpMensagemErro.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoFalhaConsultaDanfe();
                Id = "fluxoFalhaConsultaDanfe";
            }

            // ESTADO 17.6

            /// <summary>
            /// Definição do FluxoFalhaConsultaDanfeEsperaInteracao
            /// </summary>
            public void FluxoFalhaConsultaDanfeEsperaInteracao() {
                // Wait step paired with the failure display.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoFalhaConsultaDanfeEsperaInteracao();
                Id = "fluxoFalhaConsultaDanfeEsperaInteracao";
            }

            // ESTADO 17.7

            /// <summary>
            /// Definição do FluxoFalhaVoltaConfirmaDanfe
            /// </summary>
            public void FluxoFalhaVoltaConfirmaDanfe() {
                // Decision with one entry, ERRO back to fluxoConfirmaDanfe, which closes the ask,
                // fetch, fail, ask loop.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoFalhaVoltaConfirmaDanfe();
                Id = "fluxoFalhaVoltaConfirmaDanfe";
            }

            // ESTADO 18

            /// <summary>
            /// Definição do FluxoImprimeDanfe
            /// </summary>
            public void FluxoImprimeDanfe() {
                // Reached when cpDocumentoFiscal is non-empty or the fetch answered OK; prints
                // cpDocumentoFiscal.
                Operacao = "impressaoDocumento";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoImprimeDanfe();
                Id = "fluxoImprimeDanfe";
            }

            // ESTADO 19

            /// <summary>
            /// Definição do FluxoImprimeBarCode1
            /// </summary>
            public void FluxoImprimeBarCode1() {
                // Prints cpBarCode1 as a Code 128 barcode.
                Operacao = "impressaoDocumento";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoImprimeBarCode1();
                Id = "fluxoImprimeBarCode1";
            }

            // ESTADO 20

            /// <summary>
            /// Definição do FluxoImprimeBarCode2
            /// </summary>
            public void FluxoImprimeBarCode2() {
                // Same as the first barcode state, but for cpBarCode2.
                Operacao = "impressaoDocumento";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoImprimeBarCode2();
                Id = "fluxoImprimeBarCode2";
            }

            // ESTADO 21

            /// <summary>
            /// Definição do FluxoImprimeQRCode
            /// </summary>
            public void FluxoImprimeQRCode() {
                // Prints cpQRCode as a QR code.
                Operacao = "impressaoDocumento";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOPeracaoFluxoImprimeQRCode();
                Id = "fluxoImprimeQRCode";
            }

            // ESTADO 22

            /// <summary>
            /// Definição do FluxoImprimeDanfeInfoAdic
            /// </summary>
            public void FluxoImprimeDanfeInfoAdic() {
                // Prints cpDocumentoInfoAdic.
                Operacao = "impressaoDocumento";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoImprimeDanfeInfoAdic();
                Id = "fluxoImprimeDanfeInfoAdic";
            }

            // ESTADO 23

            /// <summary>
            /// Definição do FluxoDecisaoContingencia
            /// </summary>
            public void FluxoDecisaoContingencia() {
                // Decision on cpContingencia: empty leads to the beep, non-empty to contingency
                // printing.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoContingencia();
                Id = "fluxoDecisaoContingencia";
            }

            // ESTADO 24

            /// <summary>
            /// Definição do FluxoImprimeContingencia
            /// </summary>
            public void FluxoImprimeContingencia() {
                // Reached when cpContingencia is non-empty; its tipo texto_qrcode prints the text
                // and the QR code in one step.
                Operacao = "impressaoDocumento";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoImprimeContingencia();
                Id = "fluxoImprimeContingencia";
            }

            // ESTADO 25

            /// <summary>
            /// Definição do FluxoImprimeContingenciaInfoAdic
            /// </summary>
            public void FluxoImprimeContingenciaInfoAdic() {
                // Prints cpDocumentoInfoAdic, the same field fluxoImprimeDanfeInfoAdic prints.
                Operacao = "impressaoDocumento";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoImprimeContingenciaInfoAdic();
                Id = "fluxoImprimeContingenciaInfoAdic";
            }

            // ESTADO 26

            /// <summary>
            /// Definição do FluxoDecisaoMensagemErro
            /// </summary>
            public void FluxoDecisaoMensagemErro() {
                // Decision on cpMensagemErro: empty leads to the beep, non-empty shows the
                // message.
                Operacao = "controleFluxo";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoDecisaoMensagemErro();
                Id = "fluxoDecisaoMensagemErro";
            }

            // ESTADO 26.1

            /// <summary>
            /// Definição do FluxoExibeMensagemErro
            /// </summary>
            public void FluxoExibeMensagemErro() {
                // Shared error display: reached on CANCELA and ERRO from the dispatch, on DESFAZ
                // after an undo, and on a non-empty cpMensagemErro.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoExibeMensagemErro();
                Id = "fluxoExibeMensagemErro";
            }

            // ESTADO 26.2

            /// <summary>
            /// Definição do FluxoExibeMensagemErroEsperaInteracao
            /// </summary>
            public void FluxoExibeMensagemErroEsperaInteracao() {
                // Wait step paired with the error display.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoExibeMensagemErroEsperaInteracao();
                Id = "fluxoExibeMensagemErroEsperaInteracao";
            }

            // ESTADO 26.3

            /// <summary>
            /// Definição do FluxoAvisoSonoro
            /// </summary>
            public void FluxoAvisoSonoro() {
                // interfaceGrafica with tipo beep and no image or style. Five decisions lead here:
                // a card code other than "00", cpAguardaDocFiscal "nao", cpConfirmaDanfe "nao", an
                // empty cpContingencia and an empty cpMensagemErro.
                Operacao = "interfaceGrafica";
                ParametrosOperacao = new parametrosOperacao();
                ParametrosOperacao.ParametrosOperacaoFluxoAvisoSonoro();
                Id = "fluxoAvisoSonoro";
            }
        }

        /// <summary>
        /// Classe para Parametros da Operação
        /// </summary>
        public class parametrosOperacao {
            /// <summary>
            /// Literal rows for definicaoDado states. Since nulls are ignored, the key appears only
            /// where a filler built the list: the payment options and the services menu.
            /// </summary>
            [JsonProperty("dadosOffline", NullValueHandling = NullValueHandling.Ignore)]
            public List<DadosOfflineFormaPagamento> dadosOffline { get; set; }

            /// <summary>
            /// Sub-kind of the step within its operacao, for example selecaoLista, entradaNumero,
            /// displayTerminal, texto or beep.
            /// </summary>
            [JsonProperty("tipo", NullValueHandling = NullValueHandling.Ignore)]
            public string Tipo { get; set; }

            /// <summary>
            /// Field that a definicaoDado state fills with dadosOffline; a selection screen reads
            /// it back through campoOrigemDados.
            /// </summary>
            [JsonProperty("campo", NullValueHandling = NullValueHandling.Ignore)]
            public string Campo { get; set; }

            /// <summary>
            /// Nested screen or transaction options. A bare new ParametrosTipo with no filler, as
            /// in the wait steps, is written as an empty object because every one of its keys
            /// ignores nulls.
            /// </summary>
            [JsonProperty("parametrosTipo", NullValueHandling = NullValueHandling.Ignore)]
            public ParametrosTipo ParametrosTipo { get; set; }

            /// <summary>
            /// Recurso id of the header image.
            /// </summary>
            [JsonProperty("imagemCabecalho", NullValueHandling = NullValueHandling.Ignore)]
            public string ImagemCabecalho { get; set; }

            /// <summary>
            /// An empty string is not null, so titulo: "" is still written; only states whose
            /// filler never touches Titulo leave the key out.
            /// </summary>
            [JsonProperty("titulo", NullValueHandling = NullValueHandling.Ignore)]
            public string Titulo { get; set; }

            /// <summary>
            /// Field where a screen stores its result for later states to read by name.
            /// Display-only steps set it to "", which keeps the key in the JSON with an empty
            /// value.
            /// </summary>
            [JsonProperty("campoSaida", NullValueHandling = NullValueHandling.Ignore)]
            public string CampoSaida { get; set; }

            /// <summary>
            /// Id of one of the two style resources.
            /// </summary>
            [JsonProperty("estilo", NullValueHandling = NullValueHandling.Ignore)]
            public string Estilo { get; set; }

            /// <summary>
            /// Routing rules of a controleFluxo state, written in the order added.
            /// </summary>
            [JsonProperty("mapeamentoCampoFluxo", NullValueHandling = NullValueHandling.Ignore)]
            public List<MapeamentoCampoFluxo> MapeamentoCampoFluxo { get; set; }

            /// <summary>
            /// Id of an Api entry in ApiDados.
            /// </summary>
            [JsonProperty("idAPI", NullValueHandling = NullValueHandling.Ignore)]
            public string IdAPI { get; set; }

            /// <summary>
            /// Print source for impressaoDocumento states: a field name with a leading $.
            /// </summary>
            [JsonProperty("texto", NullValueHandling = NullValueHandling.Ignore)]
            public string Texto { get; set; }

            /// <summary>
            /// Recurso id of the body image on yes/no screens.
            /// </summary>
            [JsonProperty("imagemCorpo", NullValueHandling = NullValueHandling.Ignore)]
            public string ImagemCorpo { get; set; }

            /// <summary>
            /// Field name, with $, whose value is printed as a Code 128 barcode.
            /// </summary>
            [JsonProperty("code128", NullValueHandling = NullValueHandling.Ignore)]
            public string Code128 { get; set; }

            /// <summary>
            /// Field name, with $, whose value is printed as a QR code; the contingency state sets
            /// it together with texto.
            /// </summary>
            [JsonProperty("qrcode", NullValueHandling = NullValueHandling.Ignore)]
            public string QrCode { get; set; }

            /// <summary>
            /// Definição para os parametros da Operação do fluxoDefineFormasPagamento
            /// </summary>
            public void ParametrosOperacaofluxoDefineFormasPagamento() {
                // Builds the payment grid rows in display order: credit "1", debit "2", then cash
                // "0" and voucher "4" when their flags are on, and services "99" last. With both
                // flags off the list has three rows (1, 2, 99); with both on it has five (1, 2, 0,
                // 4, 99).
                dadosOffline = new List<DadosOfflineFormaPagamento>();
                DadosOfflineFormaPagamento Credito = new DadosOfflineFormaPagamento();
                Credito.RecursoImagemCredito();
                dadosOffline.Add(Credito);
                DadosOfflineFormaPagamento Debito = new DadosOfflineFormaPagamento();
                Debito.RecursoImagemDebito();
                dadosOffline.Add(Debito);

                // The cash row depends on HabilitarPagamentoDinheiro, the same flag that decides
                // whether the cash image is in RecursoDados.
                if (ControladorPOSDTEF.HabilitarPagamentoDinheiro){
                    DadosOfflineFormaPagamento Dinheiro = new DadosOfflineFormaPagamento();
                    Dinheiro.RecursoImagemDinheiro();
                    dadosOffline.Add(Dinheiro);}

                // The voucher row depends on HabilitarPagamentoVoucher; the constructor's
                // verificar_producao copy of this flag gates the voucher image.
                if (ControladorPOSDTEF.HabilitarPagamentoVoucher){
                    DadosOfflineFormaPagamento Voucher = new DadosOfflineFormaPagamento();
                    Voucher.RecursoImagemVoucher();
                    dadosOffline.Add(Voucher);}

                // The services row is always added, so code "99" and the services branch in
                // fluxoDecisaoFormaPagamento are always offered by the grid.
                DadosOfflineFormaPagamento Servicos = new DadosOfflineFormaPagamento();
                Servicos.RecursoImagemServicos();
                dadosOffline.Add(Servicos);

                // tipo offline together with campo means the rows above are stored in
                // cpListaFormasPagamento, which is the campoOrigemDados of the next screen.
                Tipo = "offline";
                Campo = "cpListaFormasPagamento";

            }

            /// <summary>
            /// Definição para os parametros da Operação do fluxoSelecaoFormaPagamento
            /// </summary>
            public void ParametrosOperacaoFluxoSelecaoFormaPagamento() {
                // Grid selection over cpListaFormasPagamento with recursoImagemOperacoes as
                // header; the codigo of the chosen row is stored in cpFormaPagamento.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoSelecaoFormaPagamento();
                Tipo = "selecaoLista";
                ImagemCabecalho = "recursoImagemOperacoes";
                Titulo = "";
                CampoSaida = "cpFormaPagamento";
                Estilo = "recursoEstiloPrimario";
            }

            /// <summary>
            /// Definição para os parametros da Operação do fluxoDecisaoFormaPagamento
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoFormaPagamento() {
                // Two complementary entries on cpFormaPagamento, equal to "99" and different from
                // "99", so exactly one matches any value: "99" goes to fluxoDefineMenuServicos,
                // while "1" or "4" goes to fluxoInformaCpfCnpjCliente.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoDefineMenuServicos = new MapeamentoCampoFluxo();
                MapeamentoFluxoDefineMenuServicos.MapeamentoCampoFluxoDefineMenuServicos();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoDefineMenuServicos);
                MapeamentoCampoFluxo MapeamentoFluxoInformaCpfCnpjCliente = new MapeamentoCampoFluxo();
                MapeamentoFluxoInformaCpfCnpjCliente.MapeamentoCampoFluxoInformaCpfCnpjCliente();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoInformaCpfCnpjCliente);
            }


            /// <summary>
            /// Definição para os parametros da Operação do fluxoDefineMenuServicos
            /// </summary>
            public void ParametrosOperacaofluxoDefineMenuServicos() {
                // Menu rows; Reimpressao is the only row: code "1" with a text description and an
                // empty image. Menu codes live in cpMenuServico, apart from the payment codes, so
                // this "1" does not clash with the credit "1".
                dadosOffline = new List<DadosOfflineFormaPagamento>();
                DadosOfflineFormaPagamento Reimpressao = new DadosOfflineFormaPagamento();
                Reimpressao.Reimpressao();
                dadosOffline.Add(Reimpressao);
                Tipo = "offline";
                Campo = "cpListaMenuServicos";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoSelecaoMenuServicos
            /// </summary>
            public void ParametrosOperacaoFluxoSelecaoMenuServicos() {
                // List presentation (not grid) over cpListaMenuServicos, with
                // recursoBotaoOpcaoMenu as the row button; the result goes to cpMenuServico.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoSelecaoMenuServicos();
                Tipo = "selecaoLista";
                ImagemCabecalho = "recursoImagemOperacoes";
                Titulo = "";
                CampoSaida = "cpMenuServico";
                Estilo = "recursoEstiloPrimario";}

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoMenuServicos
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoMenuServicos() {
                // One rule only: cpMenuServico equal to "1" goes to fluxoReImprimeDocFiscal.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoDecisaoMenuServicos = new MapeamentoCampoFluxo();
                MapeamentoFluxoDecisaoMenuServicos.MapeamentoCampoFluxoDecisaoMenuServicos();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoDecisaoMenuServicos);}


            /// <summary>
            /// Definição para os parametros da Operação do fluxoReImprimeDocFiscal
            /// </summary>
            public void ParametrosOperacaofluxoReImprimeDocFiscal() {
                // The only key of this state's parameters: the reprint call's id.
                IdAPI = "apiReImprimeDocFiscal";}

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaofluxoDesviaRespostaPagamento
            /// </summary>
            public void ParametrosOperacaofluxoDesviaRespostaPagamento() {
                // Two rules with the same target, cpMenuServico "1" and cpMenuServico "", which
                // together form an either-or. A value such as "2" matches neither.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoDesviaRespostaPagamento = new MapeamentoCampoFluxo();
                MapeamentoFluxoDesviaRespostaPagamento.MapeamentoCampofluxoDesviaRespostaPagamento();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoDesviaRespostaPagamento);
                MapeamentoCampoFluxo MapeamentoFluxoDesviaRespostaPagamento2 = new MapeamentoCampoFluxo();
                MapeamentoFluxoDesviaRespostaPagamento2.MapeamentoCampofluxoDesviaRespostaPagamento2();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoDesviaRespostaPagamento2);}

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoInformaCpfCnpjCliente
            /// </summary>
            public void ParametrosOperacaoFluxoInformaCpfCnpjCliente() {
                // Numeric entry of at most 14 digits with a minimum of 0; the result goes to
                // cpCpfCnpjCliente.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoInformaCpfCnpjCliente();
                Tipo = "entradaNumero";
                ImagemCabecalho = "recursoImagemIdentificacaoCliente";
                Titulo = "DIGITE O CPF/CNPJ";
                CampoSaida = "cpCpfCnpjCliente";
                Estilo = "recursoEstiloPrimario"; }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoInformaNumeroBico
            /// </summary>
            public void ParametrosOperacaoFluxoInformaNumeroBico() {
                // Numeric entry of up to two digits, bounded 0 to 99; the result goes to
                // cpNumeroBico.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoInformaNumeroBico();
                Tipo = "entradaNumero";
                ImagemCabecalho = "recursoImagemBico";
                Titulo = "DIGITE O BICO";
                CampoSaida = "cpNumeroBico";
                Estilo = "recursoEstiloPrimario";
            }

            /// <summary>
            /// Definição para os parametros da Operação do fluxoBuscaListaAbastecimentos
            /// </summary>
            public void ParametrosOperacaoFluxoBuscaListaAbastecimentos() {
                // Binds the state to the fuelling list call by its id.
                IdAPI = "apiListaAbastecimentos";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoListaAbastecimentos
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoListaAbastecimentos() {
                // Three rules on cpResposta from the lookup; a value other than LISTA, OK or ERRO
                // matches none of them.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoSelecaoAbastecimento = new MapeamentoCampoFluxo();
                MapeamentoFluxoSelecaoAbastecimento.MapeamentoCampoFluxoSelecaoAbastecimento();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoSelecaoAbastecimento);
                MapeamentoCampoFluxo MapeamentoFluxoDecisaoCodigoFrentista = new MapeamentoCampoFluxo();
                MapeamentoFluxoDecisaoCodigoFrentista.MapeamentoCampoFluxoDecisaoCodigoFrentista();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoDecisaoCodigoFrentista);
                MapeamentoCampoFluxo MapeamentoFluxoErroListaAbastecimentos = new MapeamentoCampoFluxo();
                MapeamentoFluxoErroListaAbastecimentos.MapeamentoCampoFluxoErroListaAbastecimentos();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoErroListaAbastecimentos);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoErroListaAbastecimentos
            /// </summary>
            public void ParametrosOperacaoFluxoErroListaAbastecimentos() {
                // displayTerminal with a body-aligned message from cpMensagemErro and no header
                // image.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoErroListaAbastecimentos();
                Titulo = "";
                Estilo = "recursoEstiloPrimario";
                CampoSaida = "";
                Tipo = "displayTerminal";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoErroListaAbastecimentosEsperaInteracao
            /// </summary>
            public void ParametrosOperacaoFluxoErroListaAbastecimentosEsperaInteracao() {
                // Wait step: an empty ParametrosTipo written as {}, empty titulo and campoSaida,
                // and no estilo key because Estilo is never set here.
                ParametrosTipo = new ParametrosTipo();
                Titulo = "";
                CampoSaida = "";
                Tipo = "esperaInteracao";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoVoltaNumeroBico
            /// </summary>
            public void ParametrosOperacaoFluxoVoltaNumeroBico() {
                // Single rule: cpResposta ERRO back to nozzle entry.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoVoltaNumeroBico = new MapeamentoCampoFluxo();
                MapeamentoFluxoVoltaNumeroBico.MapeamentoCampoFluxoVoltaNumeroBico();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoVoltaNumeroBico);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoSelecaoAbastecimento
            /// </summary>
            public void ParametrosOperacaoFluxoSelecaoAbastecimento() {
                // List of fuellings from cpListaAbastecimentos. Besides the chosen code in
                // cpCodigoAbastecimento, the nested options copy the row's dadosAdicionais to
                // cpDadosAdicionais.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoSelecaoAbastecimento();
                Tipo = "selecaoLista";
                ImagemCabecalho = "recursoImagemAbastecimento";
                Titulo = "";
                Estilo = "recursoEstiloPrimario";
                CampoSaida = "cpCodigoAbastecimento";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoCodigoFrentista
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoCodigoFrentista() {
                // cpSolicitaFrentista SIM asks for the attendant code, NAO moves on to the
                // password decision; other values match neither.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoInformaCodigoFrentistaSim = new MapeamentoCampoFluxo();
                MapeamentoFluxoInformaCodigoFrentistaSim.MapeamentoCampoFluxoInformaCodigoFrentistaSim();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoInformaCodigoFrentistaSim);
                MapeamentoCampoFluxo MapeamentoFluxoInformaCodigoFrentistaNao = new MapeamentoCampoFluxo();
                MapeamentoFluxoInformaCodigoFrentistaNao.MapeamentoCampoFluxoInformaCodigoFrentistaNao();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoInformaCodigoFrentistaNao);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoInformaCodigoFrentista
            /// </summary>
            public void ParametrosOperacaoFluxoInformaCodigoFrentista() {
                // Numeric entry of up to 12 digits; the result goes to cpCodigoFrentista.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoInformaCodigoFrentista();
                Tipo = "entradaNumero";
                ImagemCabecalho = "recursoImagemIdentificacaoFuncionario";
                Titulo = "DIGITE O CODIGO";
                CampoSaida = "cpCodigoFrentista";
                Estilo = "recursoEstiloPrimario";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoSenhaFrentista
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoSenhaFrentista() {
                // cpSolicitaSenhaFrentista SIM asks for the password, NAO moves on to the loyalty
                // CPF decision.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoCampoFluxoInformaSenhaFrentistaSim = new MapeamentoCampoFluxo();
                MapeamentoCampoFluxoInformaSenhaFrentistaSim.MapeamentoCampoFluxoInformaSenhaFrentistaSim();
                MapeamentoCampoFluxo.Add(MapeamentoCampoFluxoInformaSenhaFrentistaSim);
                MapeamentoCampoFluxo MapeamentoCampoFluxoInformaSenhaFrentistaNao = new MapeamentoCampoFluxo();
                MapeamentoCampoFluxoInformaSenhaFrentistaNao.MapeamentoCampoFluxoInformaSenhaFrentistaNao();
                MapeamentoCampoFluxo.Add(MapeamentoCampoFluxoInformaSenhaFrentistaNao);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoInformaSenhaFrentista
            /// </summary>
            public void ParametrosOperacaoFluxoInformaSenhaFrentista() {
                // Numeric entry of up to 8 digits, shown as *; the result goes to
                // cpSenhaFrentista.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoInformaSenhaFrentista();
                Tipo = "entradaNumero";
                ImagemCabecalho = "recursoImagemIdentificacaoFuncionario";
                Titulo = "DIGITE A SENHA";
                CampoSaida = "cpSenhaFrentista";
                Estilo = "recursoEstiloPrimario";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoCpfFidelidade
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoCpfFidelidade() {
                // Complementary pair on cpCpfFidelidade with value "": an empty field asks for the
                // CPF, anything else shows the fuelling details.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoCampoFluxoInformaCpfFidelidade = new MapeamentoCampoFluxo(); MapeamentoCampoFluxoInformaCpfFidelidade.MapeamentoCampoFluxoInformaCpfFidelidade();
                MapeamentoCampoFluxo.Add(MapeamentoCampoFluxoInformaCpfFidelidade);
                MapeamentoCampoFluxo MapeamentoCampoFluxoExibeDetalheAbastecimento = new MapeamentoCampoFluxo();
                MapeamentoCampoFluxoExibeDetalheAbastecimento.MapeamentoCampoFluxoExibeDetalheAbastecimento();
                MapeamentoCampoFluxo.Add(MapeamentoCampoFluxoExibeDetalheAbastecimento);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoInformaCpfFidelidade
            /// </summary>
            public void ParametrosOperacaoFluxoInformaCpfFidelidade() {
                // Numeric entry of up to 11 digits, the length of a CPF; the result goes to
                // cpCpfFidelidade.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoInformaCpfFidelidade();
                Tipo = "entradaNumero";
                ImagemCabecalho = "recursoImagemIdentificacaoFidelidade";
                Titulo = "DIGITE O CPF";
                CampoSaida = "cpCpfFidelidade";
                Estilo = "recursoEstiloPrimario";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoExibeDetalheAbastecimento
            /// </summary>
            public void ParametrosOperacaoFluxoExibeDetalheAbastecimento() {
                // Display of the selected fuelling's details, with its own header image; the
                // message is taken from cpDadosAdicionais.detalheAbastecimento.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoExibeDetalheAbastecimento();
                Tipo = "displayTerminal";
                ImagemCabecalho = "recursoImagemAbastecimentoSelecionado";
                Titulo = "";
                CampoSaida = "";
                Estilo = "recursoEstiloPrimario";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoExibeDetalheAbastecimentoEsperaInteracao
            /// </summary>
            public void ParametrosOperacaoFluxoExibeDetalheAbastecimentoEsperaInteracao() {
                // Wait step with the same shape as the other esperaInteracao steps: {}
                // parametrosTipo and empty titulo and campoSaida.
                Titulo = "";
                ParametrosTipo = new ParametrosTipo();
                CampoSaida = "";
                Tipo = "esperaInteracao";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoPagamentoDinheiro
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoPagamentoDinheiro() {
                // Complementary pair on cpFormaPagamento with value "0": "0" goes to value entry,
                // and any other code, such as "2", goes to the card transaction.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoInformaValorPago = new MapeamentoCampoFluxo();
                MapeamentoFluxoInformaValorPago.MapeamentoCampoFluxoInformaValorPago();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoInformaValorPago);
                MapeamentoCampoFluxo MapeamentoFluxoExecutaTransacaoTEF = new MapeamentoCampoFluxo();
                MapeamentoFluxoExecutaTransacaoTEF.MapeamentoCampoFluxoExecutaTransacaoTEF();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoExecutaTransacaoTEF);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoInformaValorPago
            /// </summary>
            public void ParametrosOperacaoFluxoInformaValorPago() {
                // Value entry bounded by the strings "1" and "1000000"; the result goes to
                // cpValorPago.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoInformaValorPago();
                Tipo = "entradaValor";
                ImagemCabecalho = "recursoImagemValorPago";
                Titulo = "DIGITE O VALOR PAGO";
                CampoSaida = "cpValorPago";
                Estilo = "recursoEstiloPrimario";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDesviaRegistraPagamento
            /// </summary>
            public void ParametrosOperacaoFluxoDesviaRegistraPagamento() {
                // Single rule: cpFormaPagamento "0" goes to registration. Card codes reach
                // registration only through fluxoDecisaoTransacaoTEF.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoDesviaRegistraPagamento = new MapeamentoCampoFluxo();
                MapeamentoFluxoDesviaRegistraPagamento.MapeamentoCampoFluxoDesviaRegistraPagamento();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoDesviaRegistraPagamento);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoExecutaTransacaoTEF
            /// </summary>
            public void ParametrosOperacaoFluxoExecutaTransacaoTEF() {
                // Card transaction options live in the nested ParametrosTipo. The result is stored
                // in cpDadosTransacaoTEF, whose codigoResposta, nsu and data later states read.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoExecutaTransacaoTEF();
               CampoSaida="cpDadosTransacaoTEF";
                Estilo = "recursoEstiloSecundario";
                Tipo = "solicitacaoTransacao";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoTransacaoTEF
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoTransacaoTEF() {
                // Complementary pair on cpDadosTransacaoTEF.codigoResposta with value "00": "00"
                // registers the payment, and any other code, such as "51", beeps.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoRegistraPagamento = new MapeamentoCampoFluxo();
                MapeamentoFluxoRegistraPagamento.MapeamentoCampoFluxoRegistraPagamento();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoRegistraPagamento);
                MapeamentoCampoFluxo MapeamentoAvisoSonoroDiferente = new MapeamentoCampoFluxo();
                MapeamentoAvisoSonoroDiferente.MapeamentoCampoFluxoAvisoSonoroDiferente();
                MapeamentoCampoFluxo.Add(MapeamentoAvisoSonoroDiferente);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoRegistraPagamento
            /// </summary>
            public void ParametrosOperacaoFluxoRegistraPagamento() {
                // Binds registration to apiRegistraPagamento.
                IdAPI = "apiRegistraPagamento";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoRespostaPagamento
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoRespostaPagamento() {
                // Eight rules on cpResposta, each with its own value: DESFAZ, CONFIRMA,
                // COMPROVANTE, TROCO, DANFE, AGUARDADOCFISCAL, CANCELA and ERRO. CANCELA and ERRO
                // share the error display as their target, and a value outside these eight matches
                // none.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoDesfazTransacaoTEF = new MapeamentoCampoFluxo();
                MapeamentoFluxoDesfazTransacaoTEF.MapeamentoCampoFluxoDesfazTransacaoTEF();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoDesfazTransacaoTEF);
                MapeamentoCampoFluxo MapeamentowFluxoConfirmaTransacaoTEF = new MapeamentoCampoFluxo();
                MapeamentowFluxoConfirmaTransacaoTEF.MapeamentoCampoFluxoConfirmaTransacaoTEF();
                MapeamentoCampoFluxo.Add(MapeamentowFluxoConfirmaTransacaoTEF);
                MapeamentoCampoFluxo MapeamentoFluxoImprimeCNFDinheiro = new MapeamentoCampoFluxo();
                MapeamentoFluxoImprimeCNFDinheiro.MapeamentoCampoFluxoImprimeCNFDinheiro();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoImprimeCNFDinheiro);
                MapeamentoCampoFluxo MapeamentoFluxoExibeValorTrocoIgual = new MapeamentoCampoFluxo();
                MapeamentoFluxoExibeValorTrocoIgual.MapeamentoCampoFluxoExibeValorTrocoIgual();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoExibeValorTrocoIgual);
                MapeamentoCampoFluxo MapeamentoFluxoConfirmaDanfe = new MapeamentoCampoFluxo();
                MapeamentoFluxoConfirmaDanfe.MapeamentoCampoFluxoConfirmaDanfe();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoConfirmaDanfe);
                MapeamentoCampoFluxo MapeamentoFluxoDecisaoAguardaDocFiscal = new MapeamentoCampoFluxo();
                MapeamentoFluxoDecisaoAguardaDocFiscal.MapeamentoCampoFluxoDecisaoAguardaDocFiscal();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoDecisaoAguardaDocFiscal);
                MapeamentoCampoFluxo MapeamentoFluxoExibeMensagemErroValorCancela = new MapeamentoCampoFluxo();
                MapeamentoFluxoExibeMensagemErroValorCancela.MapeamentoCampoFluxoExibeMensagemErroValorCancela();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoExibeMensagemErroValorCancela);
                MapeamentoCampoFluxo MapeamentoFluxoExibeMensagemErroValorErro = new MapeamentoCampoFluxo();
                MapeamentoFluxoExibeMensagemErroValorErro.MapeamentoCampoFluxoExibeMensagemErroValorErro();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoExibeMensagemErroValorErro);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoAguardaDocFiscal
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoAguardaDocFiscal() {
                // Yes/no screen with no header or body image; the answer is stored in
                // cpAguardaDocFiscal, which both fluxoDecisaoRespostaAguardaDocFiscal and
                // fluxoDesviaMensagemErro test.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoDecisaoAguardaDocFiscal();
                Tipo = "solicitacaoConfirmacao";
                // The runs of spaces and the leading period are part of the string and are written
                // to the JSON verbatim.
                Titulo = ".Doc. Fiscal ainda    não foi gerado.                        Aguardar emissão?";
                CampoSaida = "cpAguardaDocFiscal";
                Estilo = "recursoEstiloPrimario";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoRespostaAguardaDocFiscal
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoRespostaAguardaDocFiscal() {
                // cpAguardaDocFiscal "sim" goes to the reprint call, "nao" goes to cancellation.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoReImprimeDocFiscal = new MapeamentoCampoFluxo();
                MapeamentoFluxoReImprimeDocFiscal.MapeamentoCampoFluxoReImprimeDocFiscal();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoReImprimeDocFiscal);
                MapeamentoCampoFluxo MapeamentoFluxoCancelaOperacao = new MapeamentoCampoFluxo();
                MapeamentoFluxoCancelaOperacao.MapeamentoCampoFluxoCancelaOperacao();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoCancelaOperacao);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoCancelaOperacao
            /// </summary>
            public void ParametrosOperacaoFluxoCancelaOperacao() {
                // Binds cancellation to apiCancelaOperacao.
                IdAPI = "apiCancelaOperacao";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoCancelaOperacao
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoCancelaOperacao() {
                // Single rule with value "" and regra diferente: any non-empty cpResposta, for
                // example ERRO, returns to the dispatch; an empty one matches nothing.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoDecisaoRespostaPagamento = new MapeamentoCampoFluxo();
                MapeamentoFluxoDecisaoRespostaPagamento.MapeamentoCampoFluxoDecisaoRespostaPagamento();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoDecisaoRespostaPagamento);
            }

            /// <summary>
            /// Definição para os parametros da Operação do fluxoDesfazTransacaoTEF
            /// </summary>
            public void ParametrosOperacaoFluxoDesfazTransacaoTEF() {
                // Undo request with the secondary style and campoSaida "", so no output field is
                // named.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoDesfazTransacaoTEF();
                Estilo = "recursoEstiloSecundario";
                CampoSaida = "";
                Tipo = "confirmacaoDesfazimento";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDesviaMensagemErro
            /// </summary>
            public void ParametrosOperacaoFluxoDesviaMensagemErro() {
                // DESFAZ in cpResposta shows the error display, and cpAguardaDocFiscal "nao"
                // beeps. The two rules test different fields, so both can hold at once.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoExibeMensagemErroIgualResposta = new MapeamentoCampoFluxo();
                MapeamentoFluxoExibeMensagemErroIgualResposta.MapeamentoCampoFluxoExibeMensagemErroIgualResposta();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoExibeMensagemErroIgualResposta);
                MapeamentoCampoFluxo MapeamentoAvisoSonoroIgual = new MapeamentoCampoFluxo();
                MapeamentoAvisoSonoroIgual.MapeamentoCampoFluxoAvisoSonoroIgual();
                MapeamentoCampoFluxo.Add(MapeamentoAvisoSonoroIgual);
            }

            /// <summary>
            /// Definição para os parametros da Operação do fluxoConfirmaTransacaoTEF
            /// </summary>
            public void ParametrosOperacaoFluxoConfirmaTransacaoTEF() {
                // Confirm request with the same shape as the undo; only the nested acao differs.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoConfirmaTransacaoTEF();
                Estilo = "recursoEstiloSecundario";
                CampoSaida = "";
                Tipo = "confirmacaoDesfazimento";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoImprime1Via
            /// </summary>
            public void ParametrosOperacaoFluxoImprime1Via() {
                // Prints the text in cpComprovante1Via; texto and tipo are the only keys written.
                Texto = "$cpComprovante1Via";
                Tipo = "texto";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoConfirma2Via
            /// </summary>
            public void ParametrosOperacaoFluxoConfirma2Via() {
                // Yes/no screen with header recursoImagemImprimir2Via and body
                // recursoImagemPerguntaImprimir2Via; the answer goes to cpConfirma2Via.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoConfirma2Via();
                ImagemCorpo = "recursoImagemPerguntaImprimir2Via";
                Tipo = "solicitacaoConfirmacao";
                ImagemCabecalho = "recursoImagemImprimir2Via";
                Titulo = "";
                CampoSaida = "cpConfirma2Via";
                Estilo = "recursoEstiloPrimario";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisao2Via
            /// </summary>
            public void ParametrosOperacaoFluxoDecisao2Via() {
                // cpConfirma2Via "sim" prints the second copy, "nao" goes to the tax document
                // question.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoImprime2Via = new MapeamentoCampoFluxo();
                MapeamentoFluxoImprime2Via.MapeamentoCampoFluxoImprime2Via();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoImprime2Via);
                MapeamentoCampoFluxo MapeamentoFluxoConfirmaDanfe2 = new MapeamentoCampoFluxo();
                MapeamentoFluxoConfirmaDanfe2.MapeamentoCampoFluxoConfirmaDanfe2();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoConfirmaDanfe2);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoImprime2Via
            /// </summary>
            public void ParametrosOperacaoFluxoImprime2Via() {
                // Prints cpComprovante2Via.
                Texto = "$cpComprovante2Via";
                Tipo = "texto";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDesviaConfirmaDanfe
            /// </summary>
            public void ParametrosOperacaoFluxoDesviaConfirmaDanfe() {
                // Single rule: cpResposta CONFIRMA goes to the tax document question.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoDesviaConfirmaDanfe = new MapeamentoCampoFluxo();
                MapeamentoFluxoDesviaConfirmaDanfe.MapeamentoCampoFluxoDesviaConfirmaDanfe();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoDesviaConfirmaDanfe);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoImprimeCNFDinheiro
            /// </summary>
            public void ParametrosOperacaoFluxoImprimeCNFDinheiro() {
                // Prints cpComprovanteDinheiro.
                Texto = "$cpComprovanteDinheiro";
                Tipo = "texto";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoValorTroco
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoValorTroco() {
                // Complementary pair on cpValorTroco with value "": no change value skips to the
                // tax document question, while any change value is shown first.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoFluxoConfirmaDanfe = new MapeamentoCampoFluxo();
                MapeamentoFluxoFluxoConfirmaDanfe.MapeamentoCampoFluxoFluxoConfirmaDanfe();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoFluxoConfirmaDanfe);
                MapeamentoCampoFluxo MapeamentoFluxoExibeValorTrocoDiferente = new MapeamentoCampoFluxo();
                MapeamentoFluxoExibeValorTrocoDiferente.MapeamentoCampoFluxoExibeValorTrocoDiferente();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoExibeValorTrocoDiferente);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoExibeValorTroco
            /// </summary>
            public void ParametrosOperacaoFluxoExibeValorTroco() {
                // Display of the change with header recursoImagemValorTroco; the message is
                // cpValorTroco.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoExibeValorTroco();
                Tipo = "displayTerminal";
                ImagemCabecalho = "recursoImagemValorTroco";
                Titulo = "";
                CampoSaida = "";
                Estilo = "recursoEstiloPrimario";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoExibeValorTrocoEsperaInteracao
            /// </summary>
            public void ParametrosOperacaoFluxoExibeValorTrocoEsperaInteracao() {
                // Wait step after the change display.
                Titulo = "";
                ParametrosTipo = new ParametrosTipo();
                CampoSaida = "";
                Tipo = "esperaInteracao";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoConfirmaDanfe
            /// </summary>
            public void ParametrosOperacaoFluxoConfirmaDanfe() {
                // Yes/no screen about the tax document, with its own header and body images; the
                // answer goes to cpConfirmaDanfe.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoConfirmaDanfe();
                ImagemCorpo = "recursoImagemPerguntaImprimirDocFiscal";
                Tipo = "solicitacaoConfirmacao";
                ImagemCabecalho = "recursoImagemImprimirDocFiscal";
                Titulo = "";
                CampoSaida = "cpConfirmaDanfe";
                Estilo = "recursoEstiloPrimario";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoDanfe
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoDanfe() {
                // cpConfirmaDanfe "sim" continues to the printing decision, "nao" beeps.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoDecisaoSolicitaDanfe = new MapeamentoCampoFluxo();
                MapeamentoFluxoDecisaoSolicitaDanfe.MapeamentoCampoFluxoDecisaoSolicitaDanfe();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoDecisaoSolicitaDanfe);
                MapeamentoCampoFluxo MapeamentoAvisoSonoroIgual2 = new MapeamentoCampoFluxo();
                MapeamentoAvisoSonoroIgual2.MapeamentoCampoFluxoAvisoSonoroIgual2();
                MapeamentoCampoFluxo.Add(MapeamentoAvisoSonoroIgual2);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoSolicitaDanfe
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoSolicitaDanfe() {
                // Complementary pair on cpDocumentoFiscal with value "": a document already
                // present is printed at once, an empty one is fetched first.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoImprimeDanfe = new MapeamentoCampoFluxo();
                MapeamentoFluxoImprimeDanfe.MapeamentoCampoFluxoImprimeDanfe();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoImprimeDanfe);
                MapeamentoCampoFluxo MapeamentoFluxoConsultaDanfe = new MapeamentoCampoFluxo();
                MapeamentoFluxoConsultaDanfe.MapeamentoCampoFluxoConsultaDanfe();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoConsultaDanfe);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaofluxoConsultaDanfe
            /// </summary>
            public void ParametrosOperacaofluxoConsultaDanfe() {
                // Binds the fetch to apiConsultaDanfe, the id set in Api.ApiConsultaDocFiscal.
                IdAPI = "apiConsultaDanfe";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoRespostaConsultaDanfe
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoRespostaConsultaDanfe() {
                // OK prints the document, ERRO shows the failure. The first entry comes from
                // MapeamentoCampoFluxoImprimeDanfe2, not from the filler without the 2 that the
                // previous decision uses.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoImprimeDanfe = new MapeamentoCampoFluxo();
                MapeamentoFluxoImprimeDanfe.MapeamentoCampoFluxoImprimeDanfe2();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoImprimeDanfe);
                MapeamentoCampoFluxo MapeamentoFluxoFalhaConsultaDanfe = new MapeamentoCampoFluxo();
                MapeamentoFluxoFalhaConsultaDanfe.MapeamentoCampoFluxoFalhaConsultaDanfe();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoFalhaConsultaDanfe);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoFalhaConsultaDanfe
            /// </summary>
            public void ParametrosOperacaoFluxoFalhaConsultaDanfe() {
                // Failure display with a body-aligned cpMensagemErro.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoFalhaConsultaDanfe();
                Titulo = "";
                Estilo = "recursoEstiloPrimario";
                CampoSaida = "";
                Tipo = "displayTerminal";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoFalhaConsultaDanfeEsperaInteracao
            /// </summary>
            public void ParametrosOperacaoFluxoFalhaConsultaDanfeEsperaInteracao() {
                // Wait step after the failure display.
                Titulo = "";
                ParametrosTipo = new ParametrosTipo();
                CampoSaida = "";
                Tipo = "esperaInteracao";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoFalhaVoltaConfirmaDanfe
            /// </summary>
            public void ParametrosOperacaoFluxoFalhaVoltaConfirmaDanfe() {
                // Single rule: cpResposta ERRO back to the tax document question.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoFluxoVoltaConfirmaDanfe = new MapeamentoCampoFluxo();
                MapeamentoFluxoVoltaConfirmaDanfe.MapeamentoCampoFluxoVoltaConfirmaDanfe();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoVoltaConfirmaDanfe);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoImprimeDanfe
            /// </summary>
            public void ParametrosOperacaoFluxoImprimeDanfe() {
                // Prints cpDocumentoFiscal.
                Texto = "$cpDocumentoFiscal";
                Tipo = "texto";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoImprimeBarCode1
            /// </summary>
            public void ParametrosOperacaoFluxoImprimeBarCode1() {
                // tipo code128 with the code128 key; texto stays null and is left out.
                Code128 = "$cpBarCode1";
                Tipo = "code128";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoImprimeBarCode2
            /// </summary>
            public void ParametrosOperacaoFluxoImprimeBarCode2() {
                // Second barcode, taken from cpBarCode2.
                Code128 = "$cpBarCode2";
                Tipo = "code128";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOPeracaoFluxoImprimeQRCode
            /// </summary>
            public void ParametrosOPeracaoFluxoImprimeQRCode() {
                // tipo qrcode with only the qrcode key.
                QrCode = "$cpQRCode";
                Tipo = "qrcode";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoImprimeDanfeInfoAdic
            /// </summary>
            public void ParametrosOperacaoFluxoImprimeDanfeInfoAdic() {
                // Prints cpDocumentoInfoAdic.
                Texto = "$cpDocumentoInfoAdic";
                Tipo = "texto";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoContingencia
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoContingencia() {
                // Complementary pair on cpContingencia with value ""; the beep entry comes first
                // in the list.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoAvisoSonoroIgual3 = new MapeamentoCampoFluxo();
                MapeamentoAvisoSonoroIgual3.MapeamentoCampoFluxoAvisoSonoroIgual3();
                MapeamentoCampoFluxo.Add(MapeamentoAvisoSonoroIgual3);
                MapeamentoCampoFluxo MapeamentoFluxoImprimeContingencia = new MapeamentoCampoFluxo();
                MapeamentoFluxoImprimeContingencia.MapeamentoCampoFluxoImprimeContingencia();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoImprimeContingencia);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoImprimeContingencia
            /// </summary>
            public void ParametrosOperacaoFluxoImprimeContingencia() {
                // The only filler that sets both qrcode and texto; tipo texto_qrcode names the
                // combination.
                QrCode = "$cpQRCode";
                Texto = "$cpContingencia";
                Tipo = "texto_qrcode";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoImprimeContingenciaInfoAdic
            /// </summary>
            public void ParametrosOperacaoFluxoImprimeContingenciaInfoAdic() {
                // Same source field as the tax document's additional information,
                // cpDocumentoInfoAdic.
                Texto = "$cpDocumentoInfoAdic";
                Tipo = "texto";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoDecisaoMensagemErro
            /// </summary>
            public void ParametrosOperacaoFluxoDecisaoMensagemErro() {
                // Complementary pair on cpMensagemErro with value "": empty beeps, any message
                // text is shown.
                MapeamentoCampoFluxo = new List<MapeamentoCampoFluxo>();
                MapeamentoCampoFluxo MapeamentoAvisoSonoroIgual4 = new MapeamentoCampoFluxo();
                MapeamentoAvisoSonoroIgual4.MapeamentoCampoFluxoAvisoSonoroIgual4();
                MapeamentoCampoFluxo.Add(MapeamentoAvisoSonoroIgual4);
                MapeamentoCampoFluxo MapeamentoFluxoExibeMensagemErroDiferenteMensagemErro = new MapeamentoCampoFluxo();
                MapeamentoFluxoExibeMensagemErroDiferenteMensagemErro.MapeamentoCampoFluxoExibeMensagemErroDiferenteMensagemErro();
                MapeamentoCampoFluxo.Add(MapeamentoFluxoExibeMensagemErroDiferenteMensagemErro);
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoExibeMensagemErro
            /// </summary>
            public void ParametrosOperacaoFluxoExibeMensagemErro() {
                // Shared error display with a body-aligned cpMensagemErro.
                ParametrosTipo = new ParametrosTipo();
                ParametrosTipo.ParametrosTipoFluxoExibeMensagemErro();
                Titulo = "";
                Estilo = "recursoEstiloPrimario";
                CampoSaida = "";
                Tipo = "displayTerminal";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoExibeMensagemErroEsperaInteracao
            /// </summary>
            public void ParametrosOperacaoFluxoExibeMensagemErroEsperaInteracao() {
                // Wait step after the error display.
                Titulo = "";
                ParametrosTipo = new ParametrosTipo();
                CampoSaida = "";
                Tipo = "esperaInteracao";
            }

            /// <summary>
            /// Definição para os parametros da Operação do ParametrosOperacaoFluxoAvisoSonoro
            /// </summary>
            public void ParametrosOperacaoFluxoAvisoSonoro() {
                // tipo beep with empty titulo and campoSaida. ParametrosTipo stays null here and
                // is left out, unlike the wait steps, which carry {}.
                Titulo = "";
                CampoSaida = "";
                Tipo = "beep";
            }
        }

        /// <summary>
        /// Classe para DadosOffline da forma de pagamento
        /// </summary>
        public class DadosOfflineFormaPagamento {
            /// <summary>
            /// Row code. The selection screen takes it as its result through stringCodigo "codigo",
            /// and the decisions compare it as a string, e.g. "0" for cash.
            /// </summary>
            [JsonProperty("codigo")]
            public string Codigo { get; set; }

            /// <summary>
            /// Recurso id of the row image, found through stringImagem "imagem".
            /// </summary>
            [JsonProperty("imagem")]
            public string Imagem { get; set; }
            /// <summary>
            /// Row text, found through stringDescricao "descricao". The three JSON keys of this
            /// class must match those string values in ParametrosTipo.
            /// </summary>
            [JsonProperty("descricao")]
            public string Descricao { get; set; }

            /// <summary>
            /// Definição para os parametros do DadosOfflineFormaPagamento do RecursoImagemCredito
            /// </summary>
            public void RecursoImagemCredito() {
                // Credit row, code "1".
                Codigo = "1";
                Imagem = "recursoImagemCredito";
                Descricao = "";
            }

            /// <summary>
            /// Definição para os parametros do DadosOfflineFormaPagamento do RecursoImagemDebito
            /// </summary>
            public void RecursoImagemDebito() {
                // Debit row, code "2".
                Codigo = "2";
                Imagem = "recursoImagemDebito";
                Descricao = "";
            }

            /// <summary>
            /// Definição para os parametros do DadosOfflineFormaPagamento do RecursoImagemDinheiro
            /// </summary>
            public void RecursoImagemDinheiro() {
                // Cash row, code "0", the value that fluxoDecisaoPagamentoDinheiro and
                // fluxoDesviaRegistraPagamento test for.
                Codigo = "0";
                Imagem = "recursoImagemDinheiro";
                Descricao = "";
            }

            /// <summary>
            /// Definição para os parametros do DadosOfflineFormaPagamento do RecursoImagemVoucher
            /// </summary>
            public void RecursoImagemVoucher() {
                // Voucher row, code "4". No rule compares "4" directly, so it follows the same
                // routes as credit and debit.
                Codigo = "4";
                Imagem = "recursoImagemVoucher";
                Descricao = "";
            }

            /// <summary>
            /// Definição para os parametros do DadosOfflineFormaPagamento do RecursoImagemServicos
            /// </summary>
            public void RecursoImagemServicos() {
                // Services row, code "99", the value that opens the services menu.
                Codigo = "99";
                Imagem = "recursoImagemServicos";
                Descricao = "";
            }

            /// <summary>
            /// Definição para os parametros do DadosOfflineFormaPagamento do Reimpressao
            /// </summary>
            public void Reimpressao() {
                // Menu row with code "1" in cpMenuServico; it has a description instead of an
                // image, which suits the list presentation of that screen.
                Codigo = "1";
                Imagem = "";
                Descricao = "1 REIMPRESSAO";
            }
        }

        /// <summary>
        /// Classe para dados dos parametrosTipo
        /// </summary>
        public class ParametrosTipo {
            /// <summary>
            /// Field that holds the rows of a selection screen.
            /// </summary>
            [JsonProperty("campoOrigemDados", NullValueHandling = NullValueHandling.Ignore)]
            public string CampoOrigemDados { get; set; }
            /// <summary>
            /// Key of the row text inside each row object; "descricao" matches
            /// DadosOfflineFormaPagamento.
            /// </summary>
            [JsonProperty("stringDescricao", NullValueHandling = NullValueHandling.Ignore)]
            public string StringDescricao { get; set; }
            [JsonProperty("imagemBotaoRetrocesso", NullValueHandling = NullValueHandling.Ignore)]
            public string ImagemBotaoRetrocesso { get; set; }
            /// <summary>
            /// Key of the row code that becomes the screen's result.
            /// </summary>
            [JsonProperty("stringCodigo", NullValueHandling = NullValueHandling.Ignore)]
            public string StringCodigo { get; set; }
            [JsonProperty("imagemBotaoAvanco", NullValueHandling = NullValueHandling.Ignore)]
            public string ImagemBotaoAvanco { get; set; }
            /// <summary>
            /// Layout of the selection: grade for the payment choice, lista for the menu and
            /// fuellings.
            /// </summary>
            [JsonProperty("apresentacao", NullValueHandling = NullValueHandling.Ignore)]
            public string Apresentacao { get; set; }
            /// <summary>
            /// Key of the row image.
            /// </summary>
            [JsonProperty("stringImagem", NullValueHandling = NullValueHandling.Ignore)]
            public string StringImagem { get; set; }
            [JsonProperty("imagemBotaoOpcaoMenu", NullValueHandling = NullValueHandling.Ignore)]
            public string ImagemBotaoOpcaoMenu { get; set; }
            /// <summary>
            /// Digit limits for numeric entry, held as strings and written as JSON strings, e.g.
            /// "14" and not 14.
            /// </summary>
            [JsonProperty("maximoDigitos", NullValueHandling = NullValueHandling.Ignore)]
            public string MaximoDigitos { get; set; }
            [JsonProperty("minimoDigitos", NullValueHandling = NullValueHandling.Ignore)]
            public string MinimoDigitos { get; set; }
            /// <summary>
            /// Value bounds, used only by nozzle entry.
            /// </summary>
            [JsonProperty("numeroMaximo", NullValueHandling = NullValueHandling.Ignore)]
            public string NumeroMaximo { get; set; }
            [JsonProperty("numeroMinimo", NullValueHandling = NullValueHandling.Ignore)]
            public string NumeroMinimo { get; set; }
            /// <summary>
            /// Where display text is placed, and the field it comes from.
            /// </summary>
            [JsonProperty("alinhamentoVertical", NullValueHandling = NullValueHandling.Ignore)]
            public string AlinhamentoVertical { get; set; }
            [JsonProperty("mensagem", NullValueHandling = NullValueHandling.Ignore)]
            public string Mensagem { get; set; }
            /// <summary>
            /// Key of a row's extra data, and the field it is copied to when the row is chosen.
            /// </summary>
            [JsonProperty("stringDadosAdicionais", NullValueHandling = NullValueHandling.Ignore)]
            public string StringDadosAdicionais { get; set; }
            [JsonProperty("campoSaidaDadosAdicionais", NullValueHandling = NullValueHandling.Ignore)]
            public string CampoSaidaDadosAdicionais { get; set; }
            /// <summary>
            /// Mask character for password entry.
            /// </summary>
            [JsonProperty("caracterSenha", NullValueHandling = NullValueHandling.Ignore)]
            public string CaracterSenha { get; set; }
            /// <summary>
            /// Bounds for entradaValor screens.
            /// </summary>
            [JsonProperty("valorMinimo", NullValueHandling = NullValueHandling.Ignore)]
            public string ValorMinimo { get; set; }
            [JsonProperty("valorMaximo", NullValueHandling = NullValueHandling.Ignore)]
            public string ValorMaximo { get; set; }
            /// <summary>
            /// Images used during a card transaction.
            /// </summary>
            [JsonProperty("imagemTransacaoAprovada", NullValueHandling = NullValueHandling.Ignore)]
            public string ImagemTransacaoAprovada { get; set; }
            [JsonProperty("imagemAproximeInsiraPasseCartao", NullValueHandling = NullValueHandling.Ignore)]
            public string ImagemAproximeInsiraPasseCartao { get; set; }
            [JsonProperty("imagemBotaoNao", NullValueHandling = NullValueHandling.Ignore)]
            public string ImagemBotaoNao { get; set; }
            [JsonProperty("imagemComunicacao", NullValueHandling = NullValueHandling.Ignore)]
            public string ImagemComunicacao { get; set; }
            /// <summary>
            /// Transaction inputs: codigoTransacao and valorTransacao name fields with $, while the
            /// others hold fixed strings.
            /// </summary>
            [JsonProperty("codigoTransacao", NullValueHandling = NullValueHandling.Ignore)]
            public string CodigoTransacao { get; set; }
            [JsonProperty("numeroCupom", NullValueHandling = NullValueHandling.Ignore)]
            public string NumeroCupom { get; set; }
            [JsonProperty("confirmarAutomaticamente", NullValueHandling = NullValueHandling.Ignore)]
            public string ConfirmarAutomaticamente { get; set; }
            [JsonProperty("imprimirAutomaticamente", NullValueHandling = NullValueHandling.Ignore)]
            public string ImprimirAutomaticamente { get; set; }
            [JsonProperty("valorTransacao", NullValueHandling = NullValueHandling.Ignore)]
            public string ValorTransacao { get; set; }
            [JsonProperty("imagemInsiraPasseCartao", NullValueHandling = NullValueHandling.Ignore)]
            public string ImagemInsiraPasseCartao { get; set; }
            [JsonProperty("imagemBotaoSim", NullValueHandling = NullValueHandling.Ignore)]
            public string ImagemBotaoSim { get; set; }
            /// <summary>
            /// Labels of yes/no screens.
            /// </summary>
            [JsonProperty("nao", NullValueHandling = NullValueHandling.Ignore)]
            public string Nao { get; set; }
            [JsonProperty("sim", NullValueHandling = NullValueHandling.Ignore)]
            public string Sim { get; set; }
            /// <summary>
            /// Undo and confirm inputs: acao tells the two apart, and data and nsu identify the
            /// transaction.
            /// </summary>
            [JsonProperty("acao", NullValueHandling = NullValueHandling.Ignore)]
            public string Acao { get; set; }
            [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
            public string Data { get; set; }
            [JsonProperty("nsu", NullValueHandling = NullValueHandling.Ignore)]
            public string Nsu { get; set; }

            /// <summary>
            /// Definição do ParametrosTipoFluxoSelecaoFormaPagamento
            /// </summary>
            public void ParametrosTipoFluxoSelecaoFormaPagamento() {
                // Keys for reading the payment rows. Each string must equal a JsonProperty name of
                // DadosOfflineFormaPagamento, or the screen would look up a key the rows do not
                // have.
                CampoOrigemDados = "cpListaFormasPagamento";
                StringDescricao = "descricao";
                ImagemBotaoRetrocesso = "recursoImagemBotaoRetrocesso";
                StringCodigo = "codigo";
                ImagemBotaoAvanco = "recursoImagemBotaoAvanco";
                Apresentacao = "grade";
                StringImagem = "imagem";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoSelecaoMenuServicos
            /// </summary>
            public void ParametrosTipoFluxoSelecaoMenuServicos() {
                // Like the payment grid, but presented as a list with recursoBotaoOpcaoMenu on
                // each row.
                CampoOrigemDados = "cpListaMenuServicos";
                StringDescricao = "descricao";
                ImagemBotaoRetrocesso = "recursoImagemBotaoRetrocesso";
                ImagemBotaoAvanco = "recursoImagemBotaoAvanco";
                StringCodigo = "codigo";
                ImagemBotaoOpcaoMenu = "recursoBotaoOpcaoMenu";
                Apresentacao = "lista";
                StringImagem = "imagem";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoInformaCpfCnpjCliente
            /// </summary>
            public void ParametrosTipoFluxoInformaCpfCnpjCliente() {
                // Up to 14 digits, minimum 0.
                MaximoDigitos = "14";
                MinimoDigitos = "0";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoInformaNumeroBico
            /// </summary>
            public void ParametrosTipoFluxoInformaNumeroBico() {
                // Range 0 to 99 and up to 2 digits; the two limits agree, since 99 is the largest
                // two-digit number.
                NumeroMaximo = "99";
                NumeroMinimo = "0";
                MaximoDigitos = "2";
                MinimoDigitos = "0";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoErroListaAbastecimentos
            /// </summary>
            public void ParametrosTipoFluxoErroListaAbastecimentos() {
                // Message from cpMensagemErro, placed in the body area.
                AlinhamentoVertical = "corpo";
                Mensagem = "$cpMensagemErro";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoSelecaoAbastecimento
            /// </summary>
            public void ParametrosTipoFluxoSelecaoAbastecimento() {
                // Rows come from cpListaAbastecimentos. Each row's dadosAdicionais is copied to
                // cpDadosAdicionais, which later supplies the detail message and the transaction
                // amount.
                CampoOrigemDados = "cpListaAbastecimentos";
                StringCodigo = "codigo";
                StringDescricao = "descricao";
                StringDadosAdicionais = "dadosAdicionais";
                CampoSaidaDadosAdicionais = "cpDadosAdicionais";
                ImagemBotaoRetrocesso = "recursoImagemBotaoRetrocesso";
                ImagemBotaoAvanco = "recursoImagemBotaoAvanco";
                ImagemBotaoOpcaoMenu = "recursoBotaoOpcaoMenu";
                Apresentacao = "lista";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoInformaCodigoFrentista
            /// </summary>
            public void ParametrosTipoFluxoInformaCodigoFrentista() {
                // Up to 12 digits.
                MaximoDigitos = "12";
                MinimoDigitos = "0";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoInformaSenhaFrentista
            /// </summary>
            public void ParametrosTipoFluxoInformaSenhaFrentista() {
                // Masked with * and limited to 8 digits.
                CaracterSenha = "*";
                MaximoDigitos = "8";
                MinimoDigitos = "0";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoInformaCpfFidelidade
            /// </summary>
            public void ParametrosTipoFluxoInformaCpfFidelidade() {
                // Up to 11 digits, a CPF's length.
                MaximoDigitos = "11";
                MinimoDigitos = "0";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoExibeDetalheAbastecimento
            /// </summary>
            public void ParametrosTipoFluxoExibeDetalheAbastecimento() {
                // Message from the detalheAbastecimento member of cpDadosAdicionais, the object
                // saved when the fuelling was chosen.
                AlinhamentoVertical = "corpo";
                Mensagem = "$cpDadosAdicionais.detalheAbastecimento";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoInformaValorPago
            /// </summary>
            public void ParametrosTipoFluxoInformaValorPago() {
                // Bounds "1" and "1000000", held as strings.
                ValorMinimo = "1";
                ValorMaximo = "1000000";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoExecutaTransacaoTEF
            /// </summary>
            public void ParametrosTipoFluxoExecutaTransacaoTEF() {
                // codigoTransacao is $cpFormaPagamento, so the grid code, e.g. "2", is handed to
                // the transaction, and valorTransacao comes from cpDadosAdicionais.valorTransacao
                // of the chosen fuelling. numeroCupom, confirmarAutomaticamente and
                // imprimirAutomaticamente are the fixed string "0"; confirm and undo have their
                // own states, which read cpDadosTransacaoTEF.
                ImagemTransacaoAprovada = "recursoImagemTransacaoAprovada";
                ImagemAproximeInsiraPasseCartao = "recursoImagemInsiraPasseCartao";
                ImagemBotaoNao = "recursoImagemBotaoNao";
                ImagemBotaoRetrocesso = "recursoImagemBotaoRetrocesso";
                ImagemComunicacao = "recursoImagemComunicacaoTEF";
                CodigoTransacao = "$cpFormaPagamento";
                NumeroCupom = "0";
                ConfirmarAutomaticamente = "0";
                ImprimirAutomaticamente = "0";
                ValorTransacao = "$cpDadosAdicionais.valorTransacao";
                ImagemInsiraPasseCartao = "recursoImagemInsiraPasseCartao";
                ImagemBotaoAvanco = "recursoImagemBotaoAvanco";
                ImagemBotaoSim = "recursoImagemBotaoSim";
            }


            /// <summary>
            /// Definição do ParametrosTipoFluxoDecisaoAguardaDocFiscal
            /// </summary>
            public void ParametrosTipoFluxoDecisaoAguardaDocFiscal() {
                // SIM and NAO labels with their button images.
                ImagemBotaoSim = "recursoImagemBotaoSim";
                Nao = "NAO";
                Sim = "SIM";
                ImagemBotaoNao = "recursoImagemBotaoNao";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoDesfazTransacaoTEF
            /// </summary>
            public void ParametrosTipoFluxoDesfazTransacaoTEF() {
                // acao "0", with data and nsu taken from cpDadosTransacaoTEF.
                Acao = "0";
                Data = "$cpDadosTransacaoTEF.data";
                Nsu = "$cpDadosTransacaoTEF.nsu";
                ImagemComunicacao = "recursoImagemComunicacaoTEF";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoConfirmaTransacaoTEF
            /// </summary>
            public void ParametrosTipoFluxoConfirmaTransacaoTEF() {
                // acao "1"; otherwise the same as the undo options.
                Acao = "1";
                Data = "$cpDadosTransacaoTEF.data";
                Nsu = "$cpDadosTransacaoTEF.nsu";
                ImagemComunicacao = "recursoImagemComunicacaoTEF";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoConfirma2Via
            /// </summary>
            public void ParametrosTipoFluxoConfirma2Via() {
                // Same labels and images as the other yes/no screens.
                ImagemBotaoSim = "recursoImagemBotaoSim";
                Nao = "NAO";
                Sim = "SIM";
                ImagemBotaoNao = "recursoImagemBotaoNao";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoExibeValorTroco
            /// </summary>
            public void ParametrosTipoFluxoExibeValorTroco() {
                // Message from cpValorTroco.
                AlinhamentoVertical = "corpo";
                Mensagem = "$cpValorTroco";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoConfirmaDanfe
            /// </summary>
            public void ParametrosTipoFluxoConfirmaDanfe() {
                // Same yes/no labels and images.
                ImagemBotaoSim = "recursoImagemBotaoSim";
                Nao = "NAO";
                Sim = "SIM";
                ImagemBotaoNao = "recursoImagemBotaoNao";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoFalhaConsultaDanfe
            /// </summary>
            public void ParametrosTipoFluxoFalhaConsultaDanfe() {
                // Message from cpMensagemErro, as in the other error displays.
                AlinhamentoVertical = "corpo";
                Mensagem = "$cpMensagemErro";
            }

            /// <summary>
            /// Definição do ParametrosTipoFluxoExibeMensagemErro
            /// </summary>
            public void ParametrosTipoFluxoExibeMensagemErro() {
                // Same message source as the other error displays.
                AlinhamentoVertical = "corpo";
                Mensagem = "$cpMensagemErro";
            }
        }

        /// <summary>
        /// Classe para MapeamentoCampoFluxo
        /// </summary>
        public class MapeamentoCampoFluxo {
            /// <summary>
            /// Value the field is compared with; "" is used with both rules to test for empty or
            /// non-empty.
            /// </summary>
            [JsonProperty("valor")]
            public string Valor { get; set; }
            /// <summary>
            /// Either igual or diferente in this configuration.
            /// </summary>
            [JsonProperty("regra")]
            public string Regra { get; set; }
            /// <summary>
            /// Id of the state to go to when the rule holds.
            /// </summary>
            [JsonProperty("fluxo")]
            public string Fluxo { get; set; }
            /// <summary>
            /// Field to compare. A dotted name such as cpDadosTransacaoTEF.codigoResposta reaches a
            /// member of a stored object.
            /// </summary>
            [JsonProperty("campo")]
            public string Campo { get; set; }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoDefineMenuServicos
            /// </summary>
            public void MapeamentoCampoFluxoDefineMenuServicos() {
                // cpFormaPagamento "99" goes to the services menu, e.g. after the services row is
                // chosen.
                Valor = "99";
                Regra = "igual";
                Fluxo = "fluxoDefineMenuServicos";
                Campo = "cpFormaPagamento";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoInformaCpfCnpjCliente
            /// </summary>
            public void MapeamentoCampoFluxoInformaCpfCnpjCliente() {
                // Counterpart of the "99" rule: any other code, e.g. "1", goes to CPF/CNPJ entry.
                Valor = "99";
                Regra = "diferente";
                Fluxo = "fluxoInformaCpfCnpjCliente";
                Campo = "cpFormaPagamento";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoDecisaoMenuServicos
            /// </summary>
            public void MapeamentoCampoFluxoDecisaoMenuServicos() {
                // cpMenuServico "1" goes to the reprint call.
                Valor = "1";
                Regra = "igual";
                Fluxo = "fluxoReImprimeDocFiscal";
                Campo = "cpMenuServico";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampofluxoDesviaRespostaPagamento
            /// </summary>
            public void MapeamentoCampofluxoDesviaRespostaPagamento() {
                // cpMenuServico "1" goes to the dispatch.
                Valor = "1";
                Regra = "igual";
                Fluxo = "fluxoDecisaoRespostaPagamento";
                Campo = "cpMenuServico";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampofluxoDesviaRespostaPagamento2
            /// </summary>
            public void MapeamentoCampofluxoDesviaRespostaPagamento2() {
                // Same target, for an empty cpMenuServico.
                Valor = "";
                Regra = "igual";
                Fluxo = "fluxoDecisaoRespostaPagamento";
                Campo = "cpMenuServico";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoSelecaoAbastecimento
            /// </summary>
            public void MapeamentoCampoFluxoSelecaoAbastecimento() {
                // cpResposta LISTA goes to fuelling selection.
                Valor = "LISTA";
                Regra = "igual";
                Fluxo = "fluxoSelecaoAbastecimento";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoDecisaoCodigoFrentista
            /// </summary>
            public void MapeamentoCampoFluxoDecisaoCodigoFrentista() {
                // cpResposta OK skips selection and goes directly to the attendant-code decision.
                Valor = "OK";
                Regra = "igual";
                Fluxo = "fluxoDecisaoCodigoFrentista";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoErroListaAbastecimentos
            /// </summary>
            public void MapeamentoCampoFluxoErroListaAbastecimentos() {
                // cpResposta ERRO goes to the lookup error display.
                Valor = "ERRO";
                Regra = "igual";
                Fluxo = "fluxoErroListaAbastecimentos";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoVoltaNumeroBico
            /// </summary>
            public void MapeamentoCampoFluxoVoltaNumeroBico() {
                // Same value and field as the previous rule, but targeting nozzle entry; used by
                // fluxoVoltaNumeroBico.
                Valor = "ERRO";
                Regra = "igual";
                Fluxo = "fluxoInformaNumeroBico";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoInformaCodigoFrentistaSim
            /// </summary>
            public void MapeamentoCampoFluxoInformaCodigoFrentistaSim() {
                // cpSolicitaFrentista SIM goes to attendant code entry.
                Valor = "SIM";
                Regra = "igual";
                Fluxo = "fluxoInformaCodigoFrentista";
                Campo = "cpSolicitaFrentista";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoInformaCodigoFrentistaNao
            /// </summary>
            public void MapeamentoCampoFluxoInformaCodigoFrentistaNao() {
                // cpSolicitaFrentista NAO skips code entry and goes to the password decision.
                Valor = "NAO";
                Regra = "igual";
                Fluxo = "fluxoDecisaoSenhaFrentista";
                Campo = "cpSolicitaFrentista";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoInformaSenhaFrentistaSim
            /// </summary>
            public void MapeamentoCampoFluxoInformaSenhaFrentistaSim() {
                // cpSolicitaSenhaFrentista SIM goes to password entry.
                Valor = "SIM";
                Regra = "igual";
                Fluxo = "fluxoInformaSenhaFrentista";
                Campo = "cpSolicitaSenhaFrentista";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoInformaSenhaFrentistaNao
            /// </summary>
            public void MapeamentoCampoFluxoInformaSenhaFrentistaNao() {
                // cpSolicitaSenhaFrentista NAO skips the password and goes to the loyalty CPF
                // decision.
                Valor = "NAO";
                Regra = "igual";
                Fluxo = "fluxoDecisaoCpfFidelidade";
                Campo = "cpSolicitaSenhaFrentista";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoInformaCpfFidelidade
            /// </summary>
            public void MapeamentoCampoFluxoInformaCpfFidelidade() {
                // An empty cpCpfFidelidade asks for the CPF.
                Valor = "";
                Regra = "igual";
                Fluxo = "fluxoInformaCpfFidelidade";
                Campo = "cpCpfFidelidade";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoExibeDetalheAbastecimento
            /// </summary>
            public void MapeamentoCampoFluxoExibeDetalheAbastecimento() {
                // A non-empty cpCpfFidelidade, e.g. eleven typed digits, goes to the fuelling
                // details.
                Valor = "";
                Regra = "diferente";
                Fluxo = "fluxoExibeDetalheAbastecimento";
                Campo = "cpCpfFidelidade";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoInformaValorPago
            /// </summary>
            public void MapeamentoCampoFluxoInformaValorPago() {
                // Cash code "0" goes to value entry.
                Valor = "0";
                Regra = "igual";
                Fluxo = "fluxoInformaValorPago";
                Campo = "cpFormaPagamento";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoExecutaTransacaoTEF
            /// </summary>
            public void MapeamentoCampoFluxoExecutaTransacaoTEF() {
               // Any code but "0" goes to the card transaction; the filler has no branch for "99"
               // because that code already left at fluxoDecisaoFormaPagamento.
               Valor = "0";
               Regra = "diferente";
               Fluxo = "fluxoExecutaTransacaoTEF";
               Campo = "cpFormaPagamento";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoDesviaRegistraPagamento
            /// </summary>
            public void MapeamentoCampoFluxoDesviaRegistraPagamento() {
                // Cash code "0" goes to registration; the same value and field as the value-entry
                // rule, but a different target.
                Valor = "0";
                Regra = "igual";
                Fluxo = "fluxoRegistraPagamento";
                Campo = "cpFormaPagamento";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoRegistraPagamento
            /// </summary>
            public void MapeamentoCampoFluxoRegistraPagamento() {
                // codigoResposta "00" goes to registration. The value has two characters, so "0"
                // does not match.
                Valor = "00";
                Regra = "igual";
                Fluxo = "fluxoRegistraPagamento";
                Campo = "cpDadosTransacaoTEF.codigoResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoAvisoSonoroDiferente
            /// </summary>
            public void MapeamentoCampoFluxoAvisoSonoroDiferente() {
                // Any codigoResposta other than "00", including "0", goes to the beep.
                Valor = "00";
                Regra = "diferente";
                Fluxo = "fluxoAvisoSonoro";
                Campo = "cpDadosTransacaoTEF.codigoResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoDesfazTransacaoTEF
            /// </summary>
            public void MapeamentoCampoFluxoDesfazTransacaoTEF() {
                // cpResposta DESFAZ goes to the undo request.
                Valor = "DESFAZ";
                Regra = "igual";
                Fluxo = "fluxoDesfazTransacaoTEF";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoConfirmaTransacaoTEF
            /// </summary>
            public void MapeamentoCampoFluxoConfirmaTransacaoTEF() {
                // cpResposta CONFIRMA goes to the confirm request.
                Valor = "CONFIRMA";
                Regra = "igual";
                Fluxo = "fluxoConfirmaTransacaoTEF";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoImprimeCNFDinheiro
            /// </summary>
            public void MapeamentoCampoFluxoImprimeCNFDinheiro() {
                // cpResposta COMPROVANTE goes to the cash receipt print.
                Valor = "COMPROVANTE";
                Regra = "igual";
                Fluxo = "fluxoImprimeCNFDinheiro";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoExibeValorTrocoIgual
            /// </summary>
            public void MapeamentoCampoFluxoExibeValorTrocoIgual() {
                // cpResposta TROCO goes to the change display.
                Valor = "TROCO";
                Regra = "igual";
                Fluxo = "fluxoExibeValorTroco";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoConfirmaDanfe
            /// </summary>
            public void MapeamentoCampoFluxoConfirmaDanfe() {
                // cpResposta DANFE goes to the tax document question.
                Valor = "DANFE";
                Regra = "igual";
                Fluxo = "fluxoConfirmaDanfe";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoDecisaoAguardaDocFiscal
            /// </summary>
            public void MapeamentoCampoFluxoDecisaoAguardaDocFiscal() {
                // cpResposta AGUARDADOCFISCAL goes to the wait question.
                Valor = "AGUARDADOCFISCAL";
                Regra = "igual";
                Fluxo = "fluxoDecisaoAguardaDocFiscal";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoExibeMensagemErroValorCancela
            /// </summary>
            public void MapeamentoCampoFluxoExibeMensagemErroValorCancela() {
                // cpResposta CANCELA goes to the error display.
                Valor = "CANCELA";
                Regra = "igual";
                Fluxo = "fluxoExibeMensagemErro";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoExibeMensagemErroValorErro
            /// </summary>
            public void MapeamentoCampoFluxoExibeMensagemErroValorErro() {
                // cpResposta ERRO goes to the same error display as CANCELA.
                Valor = "ERRO";
                Regra = "igual";
                Fluxo = "fluxoExibeMensagemErro";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoReImprimeDocFiscal
            /// </summary>
            public void MapeamentoCampoFluxoReImprimeDocFiscal() {
                // cpAguardaDocFiscal "sim" goes to the reprint call.
                Valor = "sim";
                Regra = "igual";
                Fluxo = "fluxoReImprimeDocFiscal";
                Campo = "cpAguardaDocFiscal";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoCancelaOperacao
            /// </summary>
            public void MapeamentoCampoFluxoCancelaOperacao() {
                // cpAguardaDocFiscal "nao" goes to cancellation.
                Valor = "nao";
                Regra = "igual";
                Fluxo = "fluxoCancelaOperacao";
                Campo = "cpAguardaDocFiscal";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoDecisaoRespostaPagamento
            /// </summary>
            public void MapeamentoCampoFluxoDecisaoRespostaPagamento() {
                // Any non-empty cpResposta goes back to the dispatch, e.g. CANCELA then reaches
                // the error display.
                Valor = "";
                Regra = "diferente";
                Fluxo = "fluxoDecisaoRespostaPagamento";
                Campo = "cpResposta";
            } 


            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoExibeMensagemErroIgualResposta
            /// </summary>
            public void MapeamentoCampoFluxoExibeMensagemErroIgualResposta() {
                // cpResposta DESFAZ goes to the error display; used after an undo.
                Valor = "DESFAZ";
                Regra = "igual";
                Fluxo = "fluxoExibeMensagemErro";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoAvisoSonoroIgual
            /// </summary>
            public void MapeamentoCampoFluxoAvisoSonoroIgual() {
                // cpAguardaDocFiscal "nao" goes to the beep; the same test as the cancellation
                // rule, but used after an undo.
                Valor = "nao";
                Regra = "igual";
                Fluxo = "fluxoAvisoSonoro";
                Campo = "cpAguardaDocFiscal";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoImprime2Via
            /// </summary>
            public void MapeamentoCampoFluxoImprime2Via() {
                // cpConfirma2Via "sim" goes to the second copy print.
                Valor = "sim";
                Regra = "igual";
                Fluxo = "fluxoImprime2Via";
                Campo = "cpConfirma2Via";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoConfirmaDanfe2
            /// </summary>
            public void MapeamentoCampoFluxoConfirmaDanfe2() {
                // cpConfirma2Via "nao" goes to the tax document question.
                Valor = "nao";
                Regra = "igual";
                Fluxo = "fluxoConfirmaDanfe";
                Campo = "cpConfirma2Via";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoDesviaConfirmaDanfe
            /// </summary>
            public void MapeamentoCampoFluxoDesviaConfirmaDanfe() {
                // cpResposta CONFIRMA goes to the tax document question.
                Valor = "CONFIRMA";
                Regra = "igual";
                Fluxo = "fluxoConfirmaDanfe";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoFluxoConfirmaDanfe
            /// </summary>
            public void MapeamentoCampoFluxoFluxoConfirmaDanfe() {
                // An empty cpValorTroco goes straight to the tax document question.
                Valor = "";
                Regra = "igual";
                Fluxo = "fluxoConfirmaDanfe";
                Campo = "cpValorTroco";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoExibeValorTrocoDiferente
            /// </summary>
            public void MapeamentoCampoFluxoExibeValorTrocoDiferente() {
                // A non-empty cpValorTroco goes to the change display.
                Valor = "";
                Regra = "diferente";
                Fluxo = "fluxoExibeValorTroco";
                Campo = "cpValorTroco";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoDecisaoSolicitaDanfe
            /// </summary>
            public void MapeamentoCampoFluxoDecisaoSolicitaDanfe() {
                // cpConfirmaDanfe "sim" goes to the print-or-fetch decision.
                Valor = "sim";
                Regra = "igual";
                Fluxo = "fluxoDecisaoSolicitaDanfe";
                Campo = "cpConfirmaDanfe";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoImprimeDanfe
            /// </summary>
            public void MapeamentoCampoFluxoImprimeDanfe() {
                // A non-empty cpDocumentoFiscal is printed directly.
                Valor = "";
                Regra = "diferente";
                Fluxo = "fluxoImprimeDanfe";
                Campo = "cpDocumentoFiscal";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoImprimeDanfe2
            /// </summary>
            public void MapeamentoCampoFluxoImprimeDanfe2() {
                // cpResposta OK after a fetch goes to the print.
                Valor = "OK";
                Regra = "igual";
                Fluxo = "fluxoImprimeDanfe";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoConsultaDanfe
            /// </summary>
            public void MapeamentoCampoFluxoConsultaDanfe() {
                // An empty cpDocumentoFiscal goes to the fetch.
                Valor = "";
                Regra = "igual";
                Fluxo = "fluxoConsultaDanfe";
                Campo = "cpDocumentoFiscal";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoFalhaConsultaDanfe
            /// </summary>
            public void MapeamentoCampoFluxoFalhaConsultaDanfe() {
                // cpResposta ERRO after a fetch goes to the failure display.
                Valor = "ERRO";
                Regra = "igual";
                Fluxo = "fluxoFalhaConsultaDanfe";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoVoltaConfirmaDanfe
            /// </summary>
            public void MapeamentoCampoFluxoVoltaConfirmaDanfe() {
                // cpResposta ERRO goes back to the tax document question.
                Valor = "ERRO";
                Regra = "igual";
                Fluxo = "fluxoConfirmaDanfe";
                Campo = "cpResposta";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoAvisoSonoroIgual2
            /// </summary>
            public void MapeamentoCampoFluxoAvisoSonoroIgual2() {
                // cpConfirmaDanfe "nao" goes to the beep.
                Valor = "nao";
                Regra = "igual";
                Fluxo = "fluxoAvisoSonoro";
                Campo = "cpConfirmaDanfe";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoAvisoSonoroIgual3
            /// </summary>
            public void MapeamentoCampoFluxoAvisoSonoroIgual3() {
                // An empty cpContingencia goes to the beep.
                Valor = "";
                Regra = "igual";
                Fluxo = "fluxoAvisoSonoro";
                Campo = "cpContingencia";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoImprimeContingencia
            /// </summary>
            public void MapeamentoCampoFluxoImprimeContingencia() {
                // A non-empty cpContingencia goes to contingency printing.
                Valor = "";
                Regra = "diferente";
                Fluxo = "fluxoImprimeContingencia";
                Campo = "cpContingencia";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoAvisoSonoroIgual4
            /// </summary>
            public void MapeamentoCampoFluxoAvisoSonoroIgual4() {
                // An empty cpMensagemErro goes to the beep.
                Valor = "";
                Regra = "igual";
                Fluxo = "fluxoAvisoSonoro";
                Campo = "cpMensagemErro";
            }

            /// <summary>
            /// Definição do MapeamentoCampoFluxo do MapeamentoCampoFluxoExibeMensagemErroDiferenteMensagemErro
            /// </summary>
            public void MapeamentoCampoFluxoExibeMensagemErroDiferenteMensagemErro() {
                // A non-empty cpMensagemErro goes to the error display.
                Valor = "";
                Regra = "diferente";
                Fluxo = "fluxoExibeMensagemErro";
                Campo = "cpMensagemErro";
            }
        }
        
        /// <summary>
        /// Classe para Recurso
        /// </summary>
        public class Recurso {
            /// <summary>
            /// Public fields rather than properties; Json.NET writes all three, nulls included,
            /// since none sets NullValueHandling. Every filler below sets all three.
            /// </summary>
            [JsonProperty("parametrosTipo")]
            public ParametrosTipoRecurso ParametrosTipo;
            /// <summary>
            /// Id that state parameters refer to.
            /// </summary>
            [JsonProperty("id")]
            public string Id;
            /// <summary>
            /// arquivo for images, estilo for styles.
            /// </summary>
            [JsonProperty("tipo")]
            public string Tipo;

            /// <summary>
            /// Definição do Recurso do RecursoImagemBico
            /// </summary>
            public void RecursoImagemBico() {
                // Header image of nozzle entry.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemBico();
                Id = "recursoImagemBico";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemBotaoSim
            /// </summary>
            public void RecursoImagemBotaoSim() {
                // Yes button of the three yes/no screens and of the card transaction.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemBotaoSim();
                Id = "recursoImagemBotaoSim";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemBotaoNao
            /// </summary>
            public void RecursoImagemBotaoNao() {
                // No button of the same screens and of the card transaction.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemBotaoNao();
                Id = "recursoImagemBotaoNao";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemDebito
            /// </summary>
            public void RecursoImagemDebito() {
                // Image of the debit row in the payment grid.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemDebito();
                Id = "recursoImagemDebito";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemCredito
            /// </summary>
            public void RecursoImagemCredito() {
                // Image of the credit row in the payment grid.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemCredito();
                Id = "recursoImagemCredito";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemVoucher
            /// </summary>
            public void RecursoImagemVoucher() {
                // Image of the voucher row; kept in RecursoDados only while the voucher flag is
                // on.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemVoucher();
                Id = "recursoImagemVoucher";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemServicos
            /// </summary>
            public void RecursoImagemServicos() {
                // Image of the services row, always present.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemServicos();
                Id = "recursoImagemServicos";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemDinheiro
            /// </summary>
            public void RecursoImagemDinheiro() {
                // Image of the cash row; kept only while the cash flag is on.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemDinheiro();
                Id = "recursoImagemDinheiro";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemBotaoAvanco
            /// </summary>
            public void RecursoImagemBotaoAvanco() {
                // Forward button of the payment grid, the two lists and the card transaction.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemBotaoAvanco();
                Id = "recursoImagemBotaoAvanco";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemComunicacao
            /// </summary>
            public void RecursoImagemComunicacao() {
                // The card states use recursoImagemComunicacaoTEF instead of this id.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemComunicacao();
                Id = "recursoImagemComunicacao";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoBotaoOpcaoMenu
            /// </summary>
            public void RecursoBotaoOpcaoMenu() {
                // Row button of the menu and fuelling lists.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoBotaoOpcaoMenu();
                Id = "recursoBotaoOpcaoMenu";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemOperacoes
            /// </summary>
            public void RecursoImagemOperacoes() {
                // Header of the payment grid and the services menu.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemOperacoes();
                Id = "recursoImagemOperacoes";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemValorPago
            /// </summary>
            public void RecursoImagemValorPago() {
                // Header of cash value entry.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemValorPago();
                Id = "recursoImagemValorPago";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemBotaoCancelar
            /// </summary>
            public void RecursoImagemBotaoCancelar() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemBotaoCancelar();
                Id = "recursoImagemBotaoCancelar";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemValorTroco
            /// </summary>
            public void RecursoImagemValorTroco() {
                // Header of the change display.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemValorTroco();
                Id = "recursoImagemValorTroco";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemCartaoAprovado
            /// </summary>
            public void RecursoImagemCartaoAprovado() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemCartaoAprovado();
                Id = "recursoImagemCartaoAprovado";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemEntradaDados
            /// </summary>
            public void RecursoImagemEntradaDados() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemEntradaDados();
                Id = "recursoImagemEntradaDados";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemImprimir2Via
            /// </summary>
            public void RecursoImagemImprimir2Via() {
                // Header of the second copy question.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemImprimir2Via();
                Id = "recursoImagemImprimir2Via";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemBotaoRetrocesso
            /// </summary>
            public void RecursoImagemBotaoRetrocesso() {
                // Back button of the payment grid, the two lists and the card transaction.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemBotaoRetrocesso();
                Id = "recursoImagemBotaoRetrocesso";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemBotaoConfirmacao
            /// </summary>
            public void RecursoImagemBotaoConfirmacao() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemBotaoConfirmacao();
                Id = "recursoImagemBotaoConfirmacao";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemAbastecimento
            /// </summary>
            public void RecursoImagemAbastecimento() {
                // Header of the fuelling list.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemAbastecimento();
                Id = "recursoImagemAbastecimento";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemCartaoInsiraPasse
            /// </summary>
            public void RecursoImagemCartaoInsiraPasse() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemCartaoInsiraPasse();
                Id = "recursoImagemCartaoInsiraPasse";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemComunicacaoTEF
            /// </summary>
            public void RecursoImagemComunicacaoTEF() {
                // Communication image of the card transaction, undo and confirm states.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemComunicacaoTEF();
                Id = "recursoImagemComunicacaoTEF";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBotaoConfiguracoes
            /// </summary>
            public void RecursoPOSTEFBotaoConfiguracoes() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFBotaoConfiguracoes();
                Id = "recursoPOSTEFBotaoConfiguracoes";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemPerguntaImprimir2Via
            /// </summary>
            public void RecursoImagemPerguntaImprimir2Via() {
                // Body image of the second copy question.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParamtrosTipoRecursoImagemPerguntaImprimir2Via();
                Id = "recursoImagemPerguntaImprimir2Via";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemImprimirDocFiscal
            /// </summary>
            public void RecursoImagemImprimirDocFiscal() {
                // Header of the tax document question.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemImprimirDocFiscal();
                Id = "recursoImagemImprimirDocFiscal";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemInsiraPasseCartao
            /// </summary>
            public void RecursoImagemInsiraPasseCartao() {
                // Named by the card transaction under both imagemInsiraPasseCartao and
                // imagemAproximeInsiraPasseCartao.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemInsiraPasseCartao();
                Id = "recursoImagemInsiraPasseCartao";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemTransacaoAprovada
            /// </summary>
            public void RecursoImagemTransacaoAprovada() {
                // Approval image of the card transaction.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemTransacaoAprovada();
                Id = "recursoImagemTransacaoAprovada";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemIdentificacaoCliente
            /// </summary>
            public void RecursoImagemIdentificacaoCliente() {
                // Header of CPF/CNPJ entry.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemIdentificacaoCliente();
                Id = "recursoImagemIdentificacaoCliente";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemPerguntaImprimirDocFiscal
            /// </summary>
            public void RecursoImagemPerguntaImprimirDocFiscal() {
                // Body image of the tax document question.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemPerguntaImprimirDocFiscal();
                Id = "recursoImagemPerguntaImprimirDocFiscal";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemCartaoAproximeInsiraPasse
            /// </summary>
            public void RecursoImagemCartaoAproximeInsiraPasse() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemCartaoAproximeInsiraPasse();
                Id = "recursoImagemCartaoAproximeInsiraPasse";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemIdentificacaoFidelidade
            /// </summary>
            public void RecursoImagemIdentificacaoFidelidade() {
                // Header of loyalty CPF entry.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemIdentificacaoFidelidade();
                Id = "recursoImagemIdentificacaoFidelidade";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemIdentificacaoFuncionario
            /// </summary>
            public void RecursoImagemIdentificacaoFuncionario() {
                // Header of both attendant code entry and password entry.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemIdentificacaoFuncionario();
                Id = "recursoImagemIdentificacaoFuncionario";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoImagemAbastecimentoSelecionado
            /// </summary>
            public void RecursoImagemAbastecimentoSelecionado() {
                // Header of the fuelling detail display.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoImagemAbastecimentoSelecionado();
                Id = "recursoImagemAbastecimentoSelecionado";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalWifi0
            /// </summary>
            public void RecursoPOSTEFSinalWifi0() {
                // First of six Wi-Fi signal levels, 0 to 5.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalWifi0();
                Id = "recursoPOSTEFSinalWifi0";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalWifi1
            /// </summary>
            public void RecursoPOSTEFSinalWifi1() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalWifi1();
                Id = "recursoPOSTEFSinalWifi1";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalWifi2
            /// </summary>
            public void RecursoPOSTEFSinalWifi2() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalWifi2();
                Id = "recursoPOSTEFSinalWifi2";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalWifi3
            /// </summary>
            public void RecursoPOSTEFSinalWifi3() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalWifi3();
                Id = "recursoPOSTEFSinalWifi3";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalWifi4
            /// </summary>
            public void RecursoPOSTEFSinalWifi4() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalWifi4();
                Id = "recursoPOSTEFSinalWifi4";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalWifi5
            /// </summary>
            public void RecursoPOSTEFSinalWifi5() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalWifi5();
                Id = "recursoPOSTEFSinalWifi5";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFWifiInativo
            /// </summary> 
            public void RecursoPOSTEFWifiInativo() {
                // Wi-Fi inactive image, added after the six signal levels.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFWifiInativo();
                Id = "recursoPOSTEFWifiInativo";
                Tipo = "arquivo";
             }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBateria0
            /// </summary>
            public void RecursoPOSTEFBateria0() {
                // First of eleven battery levels, 0 to 10.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTiporecursoPOSTEFBateria0();
                Id = "recursoPOSTEFBateria0";
                Tipo = "arquivo"; }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBateria1
            /// </summary>
            public void RecursoPOSTEFBateria1() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTiporecursoPOSTEFBateria1();
                Id = "recursoPOSTEFBateria1";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBateria2
            /// </summary>
            public void RecursoPOSTEFBateria2() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFBateria2();
                Id = "recursoPOSTEFBateria2";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBateria3
            /// </summary>
            public void RecursoPOSTEFBateria3() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFBateria3();
                Id = "recursoPOSTEFBateria3";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBateria4
            /// </summary>
            public void RecursoPOSTEFBateria4() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFBateria4();
                Id = "recursoPOSTEFBateria4";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBateria5
            /// </summary>
            public void RecursoPOSTEFBateria5() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFBateria5();
                Id = "recursoPOSTEFBateria5";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBateria6
            /// </summary>
            public void RecursoPOSTEFBateria6() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFBateria6();
                Id = "recursoPOSTEFBateria6";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBateria7
            /// </summary>
            public void RecursoPOSTEFBateria7() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFBateria7();
                Id = "recursoPOSTEFBateria7";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBateria8
            /// </summary>
            public void RecursoPOSTEFBateria8() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFBateria8();
                Id = "recursoPOSTEFBateria8";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBateria9
            /// </summary>
            public void RecursoPOSTEFBateria9() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFBateria9();
                Id = "recursoPOSTEFBateria9";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFBateria10
            /// </summary>
            public void RecursoPOSTEFBateria10() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFBateria10();
                Id = "recursoPOSTEFBateria10";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta0
            /// </summary>
            public void RecursoPOSTEFAmpulheta0() {
                // First of twelve hourglass images, 0 to 11.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta0();
                Id = "recursoPOSTEFAmpulheta0";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta1
            /// </summary>
            public void RecursoPOSTEFAmpulheta1() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta1();
                Id = "recursoPOSTEFAmpulheta1";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta2
            /// </summary>
            public void RecursoPOSTEFAmpulheta2() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta2();
                Id = "recursoPOSTEFAmpulheta2";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta3
            /// </summary>
            public void RecursoPOSTEFAmpulheta3() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta3();
                Id = "recursoPOSTEFAmpulheta3";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta4
            /// </summary>
            public void RecursoPOSTEFAmpulheta4() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta4();
                Id = "recursoPOSTEFAmpulheta4";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta5
            /// </summary>
            public void RecursoPOSTEFAmpulheta5() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta5();
                Id = "recursoPOSTEFAmpulheta5";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta6
            /// </summary>
            public void RecursoPOSTEFAmpulheta6() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta6();
                Id = "recursoPOSTEFAmpulheta6";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta7
            /// </summary>
            public void RecursoPOSTEFAmpulheta7() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta7();
                Id = "recursoPOSTEFAmpulheta7";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta8
            /// </summary>
            public void RecursoPOSTEFAmpulheta8() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta8();
                Id = "recursoPOSTEFAmpulheta8";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta9
            /// </summary>
            public void RecursoPOSTEFAmpulheta9() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta9();
                Id = "recursoPOSTEFAmpulheta9";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta10
            /// </summary>
            public void RecursoPOSTEFAmpulheta10() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta10();
                Id = "recursoPOSTEFAmpulheta10";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFAmpulheta11
            /// </summary>
            public void RecursoPOSTEFAmpulheta11() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFAmpulheta11();
                Id = "recursoPOSTEFAmpulheta11";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalCelular0
            /// </summary>
            public void RecursoPOSTEFSinalCelular0() {
                // First of six cellular signal levels, 0 to 5.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalCelular0();
                Id = "recursoPOSTEFSinalCelular0";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalCelular1
            /// </summary>
            public void RecursoPOSTEFSinalCelular1() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalCelular1();
                Id = "recursoPOSTEFSinalCelular1";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalCelular2
            /// </summary>
            public void RecursoPOSTEFSinalCelular2() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalCelular2();
                Id = "recursoPOSTEFSinalCelular2";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalCelular3
            /// </summary>
            public void RecursoPOSTEFSinalCelular3() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalCelular3();
                Id = "recursoPOSTEFSinalCelular3";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalCelular4
            /// </summary>
            public void RecursoPOSTEFSinalCelular4() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalCelular4();
                Id = "recursoPOSTEFSinalCelular4";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoPOSTEFSinalCelular5
            /// </summary>
            public void RecursoPOSTEFSinalCelular5() {
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoPOSTEFSinalCelular5();
                Id = "recursoPOSTEFSinalCelular5";
                Tipo = "arquivo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoEstiloPrimario
            /// </summary>
            public void RecursoEstiloPrimario() {
                // Primary style; tipo is estilo instead of arquivo.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoEstiloPrimario();
                Id = "recursoEstiloPrimario";
                Tipo = "estilo";
            }

            /// <summary>
            /// Definição do Recurso do RecursoEstiloSecundario
            /// </summary>
            public void RecursoEstiloSecundario() {
                // Secondary style, used by the card transaction, undo and confirm states.
                ParametrosTipo = new ParametrosTipoRecurso();
                ParametrosTipo.ParametrosTipoRecursoEstiloSecundario();
                Id = "recursoEstiloSecundario";
                Tipo = "estilo";
            }

        }
    }
}
