using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ImpressoraNaoFiscal.FuncoesPNF;
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business.ArquivosFiscais;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF.FuncoesECF;
using NHibernate;
using NHibernate.Criterion;
using System.Threading;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        /// <summary>
        /// Reconciles each pump nozzle that came back online: meter delta minus litres covered by
        /// pending cover invoices and by recorded fuelings gives the leftover balance, which
        /// becomes a sale or a maintenance event. Returns false as soon as a coupon fails to print
        /// or the maintenance screen is cancelled; nozzles already committed keep their committed
        /// state and the rest are retried on a later call.
        /// </summary>
        private static bool tratarSaldoRemanescentePeriodoSemComunicacao(List<VerificacaoBicoOffline> bicosRetornoComunicacao)
        {
            //320704 - Ao perder comunicação depois de ter efetuado um abastecimento que ocorreu apenas dentro do cupom, 
            //             quando retorna a comunicação, o sistema está calculando errado o saldo do encerrante, 
            //             enquanto o encerrante físico do equipamento ainda não atualizou - Analisar cenários alternativos

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando abastecimentos realizados");

            //Aguarda X segundos, para dar tempo de o encerrante físico do equipamento ser atualizado, se houver abastecimento durante o período em que o bico perdeu comunicação.
            System.Threading.Thread.Sleep(10000);

            // The status banner is hidden before any dialog below is shown, so prompts are not
            // covered by it.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            //Verifica se houver abastecimento, lança a venda respectiva, e calcula o saldo remanescente novamente, abatendo desse saldo o total de litros abastecidos.
            List<NotaFiscalAcobertamentoCupomPendente> listaNotasFiscaisAcobertamentoCupomPendente = recuperarNotasFiscaisAcobertamentoCupomPendente();

            // Each nozzle is committed in its own transaction at the end of its iteration, so an
            // early return leaves earlier nozzles done and later ones untouched.
            foreach (VerificacaoBicoOffline bicoRetornoComunicacao in bicosRetornoComunicacao)
            {
                //Se foi recuperar o saldo remanescente, e não houver diferença entre o encerrante do momento em que perdeu comunicação e o encerrante do momento em que retornou, 
                if (!bicoRetornoComunicacao.TratamentoSaldoRemanescenteConcluido &&
                    bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao >= 0 &&
                    bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao >= 0 &&
                    Math.Abs(Math.Round((bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao - bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao), 3)) >= 0.2) //Range de 2 decimais, por causa de eventuais imprecisões que foram verificadas em testes anteriores
                {
                    // Starts from the meter reading at loss and is raised to the highest final
                    // reading already covered by an invoice; it is only passed to the
                    // manual-invoice screen and is never used in the balance formula below.
                    double novoValorEncerranteMomentoPerdaComunicacao = bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao;

                    //Verifica se alguma das notas fiscais de acobertamento de cupom pendente possui abastecimentos feitos com esse bico.
                    if (!listaNotasFiscaisAcobertamentoCupomPendente.IsNullOrEmpty() &&
                        listaNotasFiscaisAcobertamentoCupomPendente.Any(n => n != null && !n.Itens.IsNullOrEmpty() && n.Itens.Any(i => i.Bico != null && i.Bico.Id == bicoRetornoComunicacao.Bico.Id && (i.AbastecimentoAutomacao != null)))
                        )
                    {
                        //Recupera o maior encerrante final à partir das notas fiscais de acobertamento de cupom, para ser usado no cálculo do "novoValorEncerranteMomentoPerdaComunicacao"
                        //Essa soma também serve para situações em que o cliente emitiu NFs manualmente.                        
                        double encerranteNFMaiorQuePerda = listaNotasFiscaisAcobertamentoCupomPendente.Where(n => n != null && n.Itens != null &&
                                                                                                                 n.Itens.Any(i => i.Bico != null && i.Bico.Id == bicoRetornoComunicacao.Bico.Id && (i.AbastecimentoAutomacao != null))
                                                                                                            ).Max(n => n.Itens.Where(i => i.Bico != null && i.Bico.Id == bicoRetornoComunicacao.Bico.Id && (i.AbastecimentoAutomacao != null)).Max(i => i.AbastecimentoAutomacao.EncerranteFinal));

                        // Only raises the value, never lowers it, so an invoice with an older
                        // final reading cannot push the starting point backwards.
                        if (encerranteNFMaiorQuePerda > novoValorEncerranteMomentoPerdaComunicacao)
                        {
                            novoValorEncerranteMomentoPerdaComunicacao = encerranteNFMaiorQuePerda;
                        }
                    }

                    //Mensagem consultando se houve emissão de notas fiscais manualmente durante o período sem comunicação como bico                    
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao($"Durante o período em que o bico {bicoRetornoComunicacao.Bico.Id} ficou sem comunicação, foi emitida alguma nota fiscal manualmente referente a abastecimento feito com esse bico?", TiposMensagem.Interrogacao))
                    {
                        //Laço para permitir o usuário informar quantas NFs ele emitiu manualmente durante o período sem comunicação como bico.
                        bool msgEmitidaNFManualMaisUmaNF = true;
                        // Only changes the wording of the prompt ("primeira" vs "próxima").
                        bool isPrimeiraVezApresentarTelaLancamentoNFManual = true;
                        // Tracks whether at least one invoice was confirmed with OK, so the
                        // pending list is reloaded only when something new may have been saved.
                        bool emitiuAlgumaNFManual = false;
                        // Runs at least once after the user says yes, and repeats while the user
                        // answers that another invoice was issued; cancelling the entry screen
                        // still asks that question.
                        do
                        {
                            //Apresenta mensagem solicitando os dados da NF emitida manualmente
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Informe os dados da {(isPrimeiraVezApresentarTelaLancamentoNFManual ? "primeira" : "próxima")} nota fiscal emitida manualmente, referente a abastecimento feito com o bico {bicoRetornoComunicacao.Bico.Id}", TiposMensagem.Informacao);

                            //Apresenta tela para lançamento da NF emitida manualmente
                            RetornoComunicacaoUsuario retornoNFManual = CacheDados.ComunicacaoUsuario.ApresentarTelaLancamentoNFEmitidaManualmente(true, true, bicoRetornoComunicacao.Bico, novoValorEncerranteMomentoPerdaComunicacao);

                            // A cancelled or failed entry screen does not count as an issued
                            // invoice and leaves the starting value unchanged.
                            if (retornoNFManual.Resultado == TiposRetornoComunicacaoUsuario.OK)
                            {
                                // Set before the content check, so a confirmed invoice with no
                                // items for this nozzle still forces the reload.
                                emitiuAlgumaNFManual = true;
                                NotaFiscalAcobertamentoCupomPendente nfManual = retornoNFManual.Conteudo as NotaFiscalAcobertamentoCupomPendente;

                                //Verifica se a NF emitida manualmente possui abastecimento do bico. Se possui, atualiza o encerrante da perda comunicação.
                                if (nfManual != null && !nfManual.Itens.IsNullOrEmpty() &&
                                    nfManual.Itens.Any(i => i.Bico != null && i.Bico.Id == bicoRetornoComunicacao.Bico.Id && (i.AbastecimentoAutomacao != null))
                                    )
                                {
                                    // Unlike the first adjustment, this assigns directly, so a
                                    // later invoice with a lower final reading replaces a higher
                                    // one from an earlier invoice.
                                    novoValorEncerranteMomentoPerdaComunicacao = nfManual.Itens.Where(i => i.Bico != null && i.Bico.Id == bicoRetornoComunicacao.Bico.Id && (i.AbastecimentoAutomacao != null)).Max(i => i.AbastecimentoAutomacao.EncerranteFinal);
                                }
                            }

                            // Answering no ends the loop; there is no limit on how many invoices
                            // can be entered.
                            msgEmitidaNFManualMaisUmaNF = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao($"Foi emitida mais alguma nota fiscal manualmente referente a abastecimento feito com o bico {bicoRetornoComunicacao.Bico.Id}?", TiposMensagem.Interrogacao);
                            // Cleared after the first pass so every later prompt asks for the next
                            // invoice.
                            isPrimeiraVezApresentarTelaLancamentoNFManual = false;
                        } while (msgEmitidaNFManualMaisUmaNF);

                        //Recupera as notas de acobertamento que possuem itens que esses encerrantes, para atualizar o valor do "novoValorEncerranteMomentoPerdaComunicacao", após o lançamento das NFs.
                        if (emitiuAlgumaNFManual)
                        {
                            // Reloaded so invoices saved through the entry screen take part in the
                            // litre total and the coupon printing below.
                            listaNotasFiscaisAcobertamentoCupomPendente = recuperarNotasFiscaisAcobertamentoCupomPendente();
                        }
                    }

                    //Variável que guardará o somatório dos litros abastecidos partindo das NFs de acobertamento de cupom
                    double totalLitrosAbastecidosPorNFsAcobertamentoCupomPendente = 0;

                    //Filtrar apenas as NFs de acobertamento de cupom com pendência que por ter itens que referenciem o bico
                    List<NotaFiscalAcobertamentoCupomPendente> notasFiscaisAcobertamentoCupomPendentesPorBico = null;

                    //Itens das NFs, que referenciam o bico, que terão a partir desses itens, lançadas vendas automáticas não fiscais
                    //Para evitar cupons duplicados na venda referente ao saldo remanescente do bico, é guardado o ID dos abastecimentos que foram lançados via cupom fiscal, para não serem emitidos novamente.
                    List<int> listIdAbastecimentosPorBicoDentroNotasFiscaisAcobertamentoCupomPendente = new List<int>();

                    // With no pending invoices at all, both the invoice litre total and the
                    // excluded-fueling list stay empty, and the whole meter delta minus recorded
                    // fuelings becomes the balance.
                    if (!listaNotasFiscaisAcobertamentoCupomPendente.IsNullOrEmpty())
                    {
                        // Unlike the earlier filters, items without an automation fueling also
                        // match here, so their litres count toward the invoice total.
                        notasFiscaisAcobertamentoCupomPendentesPorBico = listaNotasFiscaisAcobertamentoCupomPendente.Where(n => !n.Itens.IsNullOrEmpty() &&
                                                                                                                                     n.Itens.Any(i => i.Bico != null && i.Bico.Id == bicoRetornoComunicacao.Bico.Id)
                                                                                                                                ).ToList();

                        // An empty filtered list skips printing, and the deletion step later finds
                        // nothing to delete for this nozzle.
                        if (!notasFiscaisAcobertamentoCupomPendentesPorBico.IsNullOrEmpty())
                        {
                            //Exibir a mensagem por cima da anterior
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Registrando vendas referentes às NFs emitidas manualmente");

                            //Realiza o ciclo através de cada NF para calcular o somatório dos litros abastecidos na NF com esse bico                            
                            foreach (NotaFiscalAcobertamentoCupomPendente notaAcobertamentoCupomPendente in notasFiscaisAcobertamentoCupomPendentesPorBico)
                            {
                                //Itens da venda
                                List<ItemVendaResumido> itensNota = new List<ItemVendaResumido>();

                                //De acordo com cada item da nota, verifica se é por esse bico, e guarda as informações numa outra venda, 
                                foreach (ItemNotaFiscalAcobertamentoCupomPendente itemNota in notaAcobertamentoCupomPendente.Itens)
                                {
                                    // Items for other nozzles on the same invoice are neither
                                    // summed nor printed here.
                                    if (itemNota.Bico != null && itemNota.Bico.Id == bicoRetornoComunicacao.Bico.Id)
                                    {
                                        // Rounded to 3 decimals at every step so repeated double
                                        // additions do not drift; e.g. 10.1 + 20.2 is kept as
                                        // 30.3.
                                        totalLitrosAbastecidosPorNFsAcobertamentoCupomPendente = Math.Round(totalLitrosAbastecidosPorNFsAcobertamentoCupomPendente + itemNota.Quantidade, 3);

                                        //Se o item possui abastecimento, guarda o ID desse abastecimento
                                        if (itemNota.AbastecimentoAutomacao != null && itemNota.AbastecimentoAutomacao.Id > 0)
                                        {
                                            // These IDs are excluded from the recorded-fuelings
                                            // total below, so litres already covered by an invoice
                                            // are not subtracted twice.
                                            listIdAbastecimentosPorBicoDentroNotasFiscaisAcobertamentoCupomPendente.Add(itemNota.AbastecimentoAutomacao.Id);
                                        }

                                        //Se o cupom das NF de acobertamento de cupom ainda não foi impresso, lança as vendas automaticamente nessa hora
                                        if (!notaAcobertamentoCupomPendente.CupomImpresso && itemNota.AbastecimentoAutomacao != null)
                                        {
                                            //Recupera o abastecimento pendente vinculado ao abastecimento referente à nota pendente.
                                            AbastecimentoPendente abastecimentoPendente = Abastecimento.RecuperarPorId(itemNota.AbastecimentoAutomacao.IdAbastecimentoPendente);

                                            //Se localizou o abastecimento pendente referente, e esse abastecimento não possui venda vinculada à ele...    
                                            if (abastecimentoPendente != null && abastecimentoPendente.Id > 0)
                                            {
                                                // Called with a single-element list, so index 0 is
                                                // the situation of this fueling.
                                                List<SituacaoAbastecimentoPendente> situacoesAbastecimentos = Abastecimento.VerificarSituacaoAbastecimentosPendentes(new List<AbastecimentoPendente> { abastecimentoPendente });

                                                //Se a venda do abastecimento pendente não é permitida, o item não é incluído na venda.
                                                if (situacoesAbastecimentos[0].VendaPermitida)
                                                {
                                                    //Itens para cada abastecimento. Precisa ser zerado a cada ciclo.
                                                    ItemVenda abastecimentoPendenteEmCupomFiscal = new ItemVenda();
                                                    // The item is built only from invoice data; no price
                                                    // lookup happens, so the coupon repeats the amounts
                                                    // written on the invoice.
                                                    abastecimentoPendenteEmCupomFiscal.Combustivel = itemNota.Combustivel;
                                                    abastecimentoPendenteEmCupomFiscal.Bico = itemNota.Bico;
                                                    abastecimentoPendenteEmCupomFiscal.AbastecimentoAutomacao = itemNota.AbastecimentoAutomacao;
                                                    abastecimentoPendenteEmCupomFiscal.Quantidade = itemNota.Quantidade;
                                                    abastecimentoPendenteEmCupomFiscal.PrecoUnitario = itemNota.PrecoUnitario;
                                                    abastecimentoPendenteEmCupomFiscal.ValorTotal = itemNota.ValorTotal;

                                                    //Cria um ItemVendaResumido, passando o "itemVenda" como parâmetro do construtor, para ter os dados necessários para emissão do cupom não fiscal à partir da NF de acobertamento de cupom anterior.
                                                    itensNota.Add(new ItemVendaResumido(abastecimentoPendenteEmCupomFiscal));
                                                }
                                            }
                                        }
                                    }
                                }

                                //Se a NF não teve o cupom impresso, emitir o cupom não fiscal respectivo à esses itens de abastecimento e atualizar a NF marcando que o cupom foi impresso
                                if (!notaAcobertamentoCupomPendente.CupomImpresso)
                                {
                                    // Defaults to success so an invoice with no printable items is
                                    // still marked as printed and is not retried every time.
                                    ResultadoMetodo resumo = new ResultadoMetodo(true);

                                    if (!itensNota.IsNullOrEmpty())
                                    {
                                        //Preenchendo dados de vínculo da NF Manual à venda para ser utilizada no cupom
                                        PDV.VinculoNFManual = new VinculoNotaFiscalManual();
                                        // The invoice number and series are read from
                                        // PDV.VinculoNFManual while the coupon prints, linking the
                                        // coupon to the manual invoice.
                                        PDV.VinculoNFManual.Numero = notaAcobertamentoCupomPendente.Numero;
                                        PDV.VinculoNFManual.Serie = notaAcobertamentoCupomPendente.Serie;

                                        // The flag is set only for the duration of the automatic
                                        // print.
                                        CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF = true;

                                        // Prints one non-fiscal coupon per invoice, holding all
                                        // printable items of this nozzle on it.
                                        resumo = Venda.ImprimirCupomAutomatico(itensNota, TiposVenda.AcobertamentoEmitidoManualmente, Sistema.UltimoCaixa);

                                        // This reset is not in a finally block, so an exception
                                        // thrown while printing leaves the flag and the invoice
                                        // link set.
                                        CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF = false;

                                        //Reset das informações NF Manual - A partir de agora, a situação é operacional e precisa ser resetado aqui.
                                        PDV.VinculoNFManual = null;
                                    }

                                    // Marking the invoice printed right after a good print
                                    // prevents a second coupon for it if a later step of this
                                    // method fails.
                                    if (resumo.Sucesso)
                                    {
                                        notaAcobertamentoCupomPendente.CupomImpresso = true;

                                        // Saved alone, outside the end-of-nozzle transaction, so
                                        // the printed state survives an early return.
                                        DAO.Salvar(notaAcobertamentoCupomPendente);
                                    }
                                    else
                                    {
                                        //Liberar reserva dos abastecimentos
                                        foreach (ItemNotaFiscalAcobertamentoCupomPendente itemNota in notaAcobertamentoCupomPendente.Itens)
                                        {
                                            // Every item of the invoice with a fueling is released,
                                            // including items of other nozzles.
                                            if (itemNota.AbastecimentoAutomacao != null) Abastecimento.LiberarReservaAbastecimentoPendente(itemNota.AbastecimentoAutomacao.IdAbastecimentoPendente, Sistema.Sessao);
                                        }

                                        //Mensagem informando que houve problema na impressão das vendas para os abastecimentos pendentes, e deixa a tela aberta para tentar novamente, na próxima leitura automática de encerrantes
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Houve um problema na emissão do cupom{(resumo.Mensagem.IsNullOrTrimEmpty() ? String.Empty : $"\r\n\r\nDetalhes: {resumo.Mensagem}")}", TiposMensagem.Erro);

                                        // Returns before the nozzle's transaction runs, so its
                                        // pending invoices stay and the flag stays unset for the
                                        // next attempt.
                                        return false;
                                    }
                                }
                            }
                        }
                    }

                    // The balance is calculated only after all coupons print successfully, so a
                    // failed print never leaves a partial balance behind.
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando abastecimentos realizados");

                    //Calcula o total de litros abastecidos com esse bico, e guardados em abastecimentos realizados durante o período sem comunicação (os litros preenchidos em NFs manuais não são contabilizados aqui, pois estão salvos em abastecimento pendente)

                    double totalLitrosAbastecidosDuranteFalhaComunicacao = Abastecimento.RecuperarTotalLitrosAbastecimentosRealizadosDuranteFalhaComunicacao(bicoRetornoComunicacao, listIdAbastecimentosPorBicoDentroNotasFiscaisAcobertamentoCupomPendente);

                    //Calcula o saldo remanescente com base nos encerrantes salvos e nos valores de total de litros abastecidos                    
                    double saldoRemanescente = Math.Round((bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao -
                                                            bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao -
                                                            totalLitrosAbastecidosPorNFsAcobertamentoCupomPendente -
                                                            totalLitrosAbastecidosDuranteFalhaComunicacao), 3); //Arredonda para 3 casas após a vírgula

                    // Logs each term of the balance, so a wrong sale or maintenance event can be
                    // traced back to the reading or total that caused it.
                    Util.GerarLog(TiposLog.INFO, $"Cálculo do saldo remanescente do bico {bicoRetornoComunicacao.Bico.Id}, referente ao período sem comunicação (VERIFICACAO_BICO_OFFLINE_ID = {bicoRetornoComunicacao.Id}): Encerrante Retorno: {bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao}, Encerrante Perda: {bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao}, Litros NFs Manuais: {totalLitrosAbastecidosPorNFsAcobertamentoCupomPendente}, Litros Abastecimentos Dentro Intervalo Encerrantes: {totalLitrosAbastecidosDuranteFalhaComunicacao}, SALDO = {saldoRemanescente}");

                    // Set by the branches below, and is the only path to the maintenance screen.
                    bool solicitarManutencao = false;

                    // Outside PAF-ECF, a balance above FatorSegurancaLitros goes straight to
                    // maintenance without offering a sale; a smaller balance falls through to the
                    // checks below.
                    if (!CacheDados.PafEcfGeral && saldoRemanescente > FatorSegurancaLitros)
                    {
                        //Gera consulta e registra a ocorrência                        
                        solicitarManutencao = true; //Atualiza flag para verificação de Manutenção de Bico                        
                    }
                    //Se o bico não está configurado para ignorar uma possível diferença, exibe mensagem, permitindo realizar a venda automática pelo sistema, OU gera consulta e registra a ocorrência
                    else if (saldoRemanescente > 0.2)
                    {
                        //Usuário pode escolher entre ter esse saldo remanescente lançado como venda ou registrar uma ocorrência de descontinuidade do encerrante                        
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao($"Saldo Remanescente - Bico {bicoRetornoComunicacao.Bico.Id}", $@"O bico {bicoRetornoComunicacao.Bico.Id} possui um saldo remanescente de {saldoRemanescente} litros. Essa diferença corresponde a abastecimentos realizados enquanto o bico esteve sem comunicação com o sistema?

Em caso negativo, será exigido o registro da ocorrência que causou a descontinuidade do encerrante."))
                        {
                            //Exibir a mensagem por cima da anterior
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Registrando venda referente ao saldo remanescente do bico");

                            //Criando uma nova venda com o valor de saldo remanescente                             
                            ItemVenda itemVendaSaldoRemanescente = new ItemVenda();
                            // Fuel is taken from the nozzle's tank, because there is no fueling or
                            // invoice to copy from.
                            itemVendaSaldoRemanescente.Combustivel = bicoRetornoComunicacao.Bico.Tanque.Combustivel;
                            itemVendaSaldoRemanescente.Bico = bicoRetornoComunicacao.Bico;
                            itemVendaSaldoRemanescente.Quantidade = saldoRemanescente;
                            // The current price is used, not the price in force while the nozzle
                            // was offline.
                            PrecoCombustivel precoCombustivelAtual = Combustivel.RecuperarPrecoVigente(itemVendaSaldoRemanescente.Combustivel);

                            //Por segurança, verifica se existe preço para o combustível do bico com descontinuidade
                            if (precoCombustivelAtual == null) continue;

                            // The unit price depends on the nozzle as well as the price record.
                            itemVendaSaldoRemanescente.PrecoUnitario = itemVendaSaldoRemanescente.Bico.ObterPrecoUnitario(precoCombustivelAtual);
                            // The total is rounded only if the system rules for this entity type
                            // call for it.
                            itemVendaSaldoRemanescente.ValorTotal = Venda.CalcularValorTotalItem(itemVendaSaldoRemanescente.Quantidade, itemVendaSaldoRemanescente.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVendaSaldoRemanescente.TipoEntidade));

                            //320704 - Cria um abastecimento para guardar ELE_ENCERRANTE_INICIAL e ELE_ENCERRANTE_FINAL, nesse saldo remanescente ocorrido após perda de comunicação de bico, refente ao período sem comunicação
                            if (ER0204PAFECF)
                            {
                                // Meter readings are built backwards from the return reading; e.g.
                                // a return reading of 1050.000 with a balance of 12.345 gives a
                                // start reading of 1037.655.
                                double EncerranteFinal = bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao;
                                double EncerranteInicial = Math.Round((EncerranteFinal - itemVendaSaldoRemanescente.Quantidade), 3);

                                // Creates a fueling record so the balance sale carries start and
                                // end meter readings like a normal fueling.
                                AbastecimentoAutomacao abstecimentoFalsoCriado = Abastecimento.CriarAbastecimentoAutomacao(itemVendaSaldoRemanescente.Bico, itemVendaSaldoRemanescente.Combustivel, itemVendaSaldoRemanescente.Quantidade, itemVendaSaldoRemanescente.PrecoUnitario, itemVendaSaldoRemanescente.ValorTotal, EncerranteInicial, EncerranteFinal);
                                itemVendaSaldoRemanescente.AbastecimentoAutomacao = abstecimentoFalsoCriado;
                            }

                            // Printed as a single-item coupon of sale type SaldoRemanescente.
                            ResultadoMetodo resumo = Venda.ImprimirCupomAutomatico(new List<ItemVendaResumido> { new ItemVendaResumido(itemVendaSaldoRemanescente) }, TiposVenda.SaldoRemanescente, Sistema.UltimoCaixa);

                            // A failed print returns before the commit, so the balance is
                            // recalculated and offered again on the next check.
                            if (!resumo.Sucesso)
                            {
                                // The reservation is released only when the created fueling has a
                                // pending fueling ID above 0.
                                if (itemVendaSaldoRemanescente.AbastecimentoAutomacao != null && itemVendaSaldoRemanescente.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
                                {
                                    Abastecimento.LiberarReservaAbastecimentoPendente(itemVendaSaldoRemanescente.AbastecimentoAutomacao.IdAbastecimentoPendente, Sistema.Sessao);
                                }

                                //Mensagem informando que houve problema na impressão das vendas para os abastecimentos pendentes, e deixa a tela aberta para tentar novamente, na próxima leitura automática de encerrantes
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Houve um problema na emissão do cupom{(resumo.Mensagem.IsNullOrTrimEmpty() ? String.Empty : $"\r\n\r\nDetalhes: {resumo.Mensagem}")}", TiposMensagem.Erro);

                                // The fueling created above is not rolled back here.
                                return false;
                            }
                        }
                        else
                        {
                            //Usuário escolheu não ter a venda automática do saldo remanescente emitida, e fez a gestão de descontinuidade do encerrante. Precisar registrar ocorrência, e exibir a tela de manutenção do bico, para lançar uma sangria, pois o tanque está vazio, e será necessárias adicionar combustível na vareta.
                            solicitarManutencao = true;
                        }
                    }
                    else if (saldoRemanescente < -0.2)
                    {
                        //Usuário escolheu não ter a venda automática do saldo negativo emitida, e fez a gestão de descontinuidade do encerrante. Precisar registrar ocorrência, e exibir a tela de manutenção do bico, para lançar um suprimento, pois o tanque está com combustível a mais.
                        solicitarManutencao = true;
                    }

                    // Reached for a large balance outside PAF-ECF, when the user denies the
                    // balance, and for a negative balance under -0.2.
                    if (solicitarManutencao)
                    {
                        //Recalcula o encerrante anterior, que será passado como parâmetro para o registro de manutenção (ocorrência)
                        double encerranteAntesOcorrencia = Math.Round((bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao - saldoRemanescente), 3);

                        Util.GerarLog(TiposLog.INFO, $"Abrindo tela para registro da ocorrência de descontinuidade do encerrante: Encerrante anterior à ocorrência: {encerranteAntesOcorrencia:0.000} - Encerrante posterior à ocorrência: {bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao:0.000}");

                        // The nozzle is passed with the readings before and after the event;
                        // anything other than OK aborts the whole method.
                        if (CacheDados.ComunicacaoUsuario.ApresentarTelaManutencaoBico(bicoRetornoComunicacao.Bico, 0, 0, encerranteAntesOcorrencia, bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao, true, false).Resultado != TiposRetornoComunicacaoUsuario.OK)
                        {
                            Util.GerarLog(TiposLog.INFO, "O registro da ocorrência de descontinuidade do encerrante foi cancelado pelo usuário");

                            return false;
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.INFO, "O registro da ocorrência de descontinuidade do encerrante foi realizado");
                        }
                    }

                    // Reached when the balance was sold, was within ±0.2, or maintenance was
                    // recorded.
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento($"Finalizando tratamento do retorno de comunicação do bico {bicoRetornoComunicacao.Bico.Id}");

                    // The invoice deletions, the done flag and the last meter reading are
                    // committed together, so a failure leaves the nozzle to be fully handled
                    // again.
                    List<ComandoBD> listComandosBD = new List<ComandoBD>(); //Comando com delete de cada NF de acobertamento de cupom pendente do bico, atualização da flag para indicar que o tratamento de saldo remanescente já foi realizado, e atualização do último encerrante do bico                    

                    //Deleta todas essas notas fiscais de acobertamento de cupom pendente, para que elas apenas fiquem registradas na tabela de autorizações do CO.
                    if (!notasFiscaisAcobertamentoCupomPendentesPorBico.IsNullOrEmpty())
                    {
                        // Only invoices for this nozzle are deleted; whole invoices are removed
                        // even when they hold items of other nozzles.
                        foreach (NotaFiscalAcobertamentoCupomPendente nota in notasFiscaisAcobertamentoCupomPendentesPorBico)
                        {
                            foreach (ItemNotaFiscalAcobertamentoCupomPendente item in nota.Itens)
                            {
                                // Items are queued before their invoice so child rows are deleted
                                // before the parent.
                                listComandosBD.Add(new ComandoBD(item, TipoComandoBD.Excluir));
                            }

                            listComandosBD.Add(new ComandoBD(nota, TipoComandoBD.Excluir));
                        }
                    }

                    // Once this is set, the nozzle fails the first check at the top of the loop
                    // and is never reconciled twice.
                    bicoRetornoComunicacao.TratamentoSaldoRemanescenteConcluido = true;
                    listComandosBD.Add(new ComandoBD(bicoRetornoComunicacao, TipoComandoBD.Atualizar));

                    //Atualiza o último encerrante do bico utilizado no cálculo de encerrantes, pois se não o bico ficará sem nenhum abastecimento até a próxima leitura de encerrante pelo usuário.
                    Bico.PrepararComandoAtualizacaoUltimoEncerranteBico(bicoRetornoComunicacao.Bico, bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao, true, ref listComandosBD);

                    // Only this nozzle's changes are committed; later nozzles are still pending if
                    // a later iteration returns false.
                    DAO.ExecutarComandosTransacionados(listComandosBD);
                }
            }

            // Also returns true when no nozzle needed reconciliation, e.g. an empty list or meter
            // deltas under 0.2.
            return true;
        }

        /// <summary>
        /// Loads every pending cover invoice with its items, nozzles and fuelings through left
        /// joins, so invoices with missing links are still returned.
        /// </summary>
        private static List<NotaFiscalAcobertamentoCupomPendente> recuperarNotasFiscaisAcobertamentoCupomPendente()
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<NotaFiscalAcobertamentoCupomPendente>();
            criteria.CreateAlias($"this.{nameof(NotaFiscalAcobertamentoCupomPendente.Itens)}", $"{nameof(NotaFiscalAcobertamentoCupomPendente.Itens)}", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            criteria.CreateAlias($"this.{nameof(NotaFiscalAcobertamentoCupomPendente.Itens)}.{nameof(ItemNotaFiscalAcobertamentoCupomPendente.Bico)}", $"{nameof(ItemNotaFiscalAcobertamentoCupomPendente.Bico)}", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            criteria.CreateAlias($"this.{nameof(NotaFiscalAcobertamentoCupomPendente.Itens)}.{nameof(ItemNotaFiscalAcobertamentoCupomPendente.AbastecimentoAutomacao)}", $"{nameof(ItemNotaFiscalAcobertamentoCupomPendente.AbastecimentoAutomacao)}", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            // The item join repeats the invoice once per item; this transformer keeps each invoice
            // only once.
            criteria.SetResultTransformer(new NHibernate.Transform.DistinctRootEntityResultTransformer());

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<NotaFiscalAcobertamentoCupomPendente>(Sistema.Sessao, criteria);
        }

        /// <summary>
        /// Records are written in the order they appear in the DF-ATO file; moving a call changes
        /// the file layout.
        /// </summary>
        public static bool GerarArquivoDFAtoCotepe3505(DateTime dataInicial, DateTime dataFinal, string caminhoArquivo)
        {
            RetornoSelecaoPeriodo periodoSelecionado = new RetornoSelecaoPeriodo();
            periodoSelecionado.DataInicial = dataInicial;
            periodoSelecionado.DataFinal = dataFinal;

            /*Realiza as chamadas dos métodos na ordem em que deverão aparecer no arquivo DFAto*/
            ArquivoFiscalAtoCotepe3505 arquivoDFAto = new ArquivoFiscalAtoCotepe3505(caminhoArquivo, periodoSelecionado);

            /* BLOCO 0 */
            arquivoDFAto.GerarRegistro0000();
            // Every block, empty or not, is opened and closed.
            arquivoDFAto.GerarRegistroAberturaBloco("0");
            // Block 0 is written before the others, since 9900 further down summarizes what was
            // written before it.
            arquivoDFAto.GerarRegistro0005();
            arquivoDFAto.GerarRegistro0100();
            arquivoDFAto.GerarRegistro0125();
            arquivoDFAto.GerarRegistro0150();
            arquivoDFAto.GerarRegistro0200();
            arquivoDFAto.GerarRegistro0400();
            arquivoDFAto.GerarRegistroEncerramentoBloco("0");

            /* BLOCO A */
            arquivoDFAto.GerarRegistroAberturaBloco("A");
            arquivoDFAto.GerarRegistroA020();
            arquivoDFAto.GerarRegistroA300();
            arquivoDFAto.GerarRegistroA350();
            arquivoDFAto.GerarRegistroEncerramentoBloco("A");

            /* BLOCO B */
            arquivoDFAto.GerarRegistroAberturaBloco("B");
            arquivoDFAto.GerarRegistroB400();
            arquivoDFAto.GerarRegistroB470();
            arquivoDFAto.GerarRegistroEncerramentoBloco("B");

            /* BLOCO C */
            arquivoDFAto.GerarRegistroAberturaBloco("C");
            arquivoDFAto.GerarRegistroC020();
            arquivoDFAto.GerarRegistroC550();
            arquivoDFAto.GerarRegistroC600();
            arquivoDFAto.GerarRegistroEncerramentoBloco("C");

            /* BLOCO D */
            arquivoDFAto.GerarRegistroAberturaBloco("D");
            // Block D is written with only its opening and closing records.
            arquivoDFAto.GerarRegistroEncerramentoBloco("D");

            /* BLOCO E */
            arquivoDFAto.GerarRegistroAberturaBloco("E");
            arquivoDFAto.GerarRegistroE020();
            arquivoDFAto.GerarRegistroE300();
            arquivoDFAto.GerarRegistroE310();
            arquivoDFAto.GerarRegistroE360();
            arquivoDFAto.GerarRegistroEncerramentoBloco("E");

            /* BLOCO H */
            arquivoDFAto.GerarRegistroAberturaBloco("H");
            arquivoDFAto.GerarRegistroH020();
            arquivoDFAto.GerarRegistroEncerramentoBloco("H");

            /* BLOCO 8 */
            arquivoDFAto.GerarRegistroAberturaBloco("8");
            // Block 8 is written empty too.
            arquivoDFAto.GerarRegistroEncerramentoBloco("8");

            /* BLOCO 9 */
            arquivoDFAto.GerarRegistroAberturaBloco("9");
            // Written after all other blocks, so it is generated from the records already
            // produced.
            arquivoDFAto.GerarRegistro9900();
            arquivoDFAto.GerarRegistroEncerramentoBloco("9");

            /*Registro 9999 + Criar arquivo*/
            arquivoDFAto.GerarRegistro9999();
            // The file is written only here; none of the calls above writes it.
            return arquivoDFAto.GerarArquivo(FormatoArquivoFiscal.Texto);
        }

        /// <summary>
        /// Returns a copy of the latest tax-rate record whose period starts on or before now, or
        /// null when none exists.
        /// </summary>
        public static RegimeTributarioAliquota ObterAliquotasRegimeTributario(CSTPisCofins cstPisCofins)
        {
            RegimeTributarioAliquota aliquotaRetorno = null;

            // The newest period not after now is used, so a rate set up in advance takes effect
            // only when its date arrives.
            RegimeTributarioAliquota aliquotaFiscal = Sistema.Sessao.CreateCriteria<RegimeTributarioAliquota>().Add(Restrictions.Le("Periodo", System.DateTime.Now)).AddOrder(new Order("Periodo", false)).SetMaxResults(1).UniqueResult<RegimeTributarioAliquota>();

            if (aliquotaFiscal != null)
            {
                // Changes go to a new object, so zeroing the rates below never modifies the loaded
                // entity in the session.
                aliquotaRetorno = new RegimeTributarioAliquota();
                aliquotaRetorno.Id = aliquotaFiscal.Id;
                aliquotaRetorno.Periodo = aliquotaFiscal.Periodo;
                aliquotaRetorno.AliquotaCOFINS = aliquotaFiscal.AliquotaCOFINS;
                aliquotaRetorno.AliquotaPIS = aliquotaFiscal.AliquotaPIS;

                // Only CST 01 and 05 keep the PIS/COFINS rates; every other CST returns both rates
                // as 0.
                switch (cstPisCofins)
                {
                    case CSTPisCofins._01:
                    case CSTPisCofins._05:
                        //Não tocar, pois essas alíquotas serão utilizadas no cálculo do DF-ATO
                        break;
                    default:
                        aliquotaRetorno.AliquotaPIS = 0;
                        aliquotaRetorno.AliquotaCOFINS = 0;
                        break;
                }
            }

            return aliquotaRetorno;
        }

        /// <summary>
        /// Returns false when any printer check fails or the system is in query mode; the first
        /// failure stops the remaining checks.
        /// </summary>
        public static bool ExecutarValidacoesAntesAberturaCupomFiscal()
        {
            string mensagem;
            bool resultado;

            // If the user declines query mode, the POS is told to shut down; query mode is turned
            // on either way.
            if (!ValidarAutorizacaoECFConectado(out mensagem))
            {
                bool bResultado = false;

                CacheDados.ComunicacaoUsuario.PerguntarModoConsulta(mensagem, ref bResultado);

                if (!bResultado)
                {
                    PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                }

                Sistema.ModoConsulta = true;

                return false;
            }

            // Same handling as above, for a fiscal printer not on the certified list.
            if (!ValidarECFListadoCertificado(Sistema.NumeroSerieECFUtilizado, out mensagem))
            {
                bool bResultado = false;

                CacheDados.ComunicacaoUsuario.PerguntarModoConsulta(mensagem, ref bResultado);

                if (!bResultado)
                {
                    PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                }

                Sistema.ModoConsulta = true;

                return false;
            }

            resultado = false;

            // This check reports through its out value whether the user chose to continue, not by
            // switching to query mode.
            if (!ValidarDiferencaDataHoraEcfComputador(out resultado))
            {
                if (!resultado)
                {
                    PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                }

                return false;
            }

            // Unlike the checks above, a failure here neither asks about query mode nor asks the
            // POS to shut down.
            if (!ValidarGTECF(true, true))
            {
                return false;
            }

            /// 30/01/2019 - US GEN-228
            /// Após todas as validações realizadas da ECF, o sistema, caso o PAF-ECF esteja habilitado, deve consultar os dados referente a Redução Z 
            /// e guardar esses dados na Consulta pois os mesmos irão popular e atualizar as tabelas de contingência do PAF que caso ocorra alguma falha 
            /// o sistema consiga recuperar a leitura referente a venda e consiga ressarciar o motorista utilizando os dados que serão gravados atraves 
            /// da rotina CRIRSOFTACAO que internamente irá atualizar as tabelas CRI_ACAO e CRI_ACAO_BICO que internamente no CO Web será atualizado a 
            /// NF dentro da CRI_ACAO_BICO para que ao momento de o administrador criar um Crédito baseado na Solicitação de estorno, o sistema irá 
            /// conseguir identificar o cupom da venda via CRI_ACAO e CRI_ACAO_BICO e conseguir travar atraves do AbastecimentoAutomacao as encerrantes 
            /// para futuras resolução de venda. Assim, o sistema irá trazer a informação mais confiável do que a gravada na Contigencia do PAF informada 
            /// pelo operador na oportunidade em que acontecer a falha da venda.
            if (CacheDados.PafEcfGeral)
            {
                // Saved only after every fiscal printer check has passed, so the last Z reduction
                // data is read from a verified printer.
                ComunicacaoECF.GravarDadosUltimaReducaoZ();
            }

            // Catches query mode turned on before this method was called.
            if (Sistema.ModoConsulta)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Lines left for fueling data = promotional line limit − lines taken by the complementary
        /// footer text, plus the tax-transparency message lines when that profile is "s"; never
        /// below 0.
        /// </summary>
        public static int ObterQtdLinhasDisponiveisCupomParaImpressaoDadosAbastecimentos_PAFECF(Venda venda)
        {
            //Quantidade máxima de linhas livres no cupom
            int linhasLivresParaDados = Melnorel.RenlaZa.ECF.ControleECF.NumeroMaximoLinhasMsgsPromocionaisCupom;

            // Line counts depend on the printer's column width, so the same text can take a
            // different number of lines on another printer.
            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            //Obtém a quantidade de linhas usadas pelo texto complementar que é impresso no rodapé do cupom.
            int numeroLinhasTextoComplementarCupom = Util.ObterNumeroLinhasImpressaoUsadasPorTexto(Venda.DefinirTextoComplementarCupom(venda, true), numeroColunasImpressao, true);

            // e.g. a limit of 8 with a 3-line footer leaves 5.
            int numeroLinhasExistentesDeixarLivres = linhasLivresParaDados - numeroLinhasTextoComplementarCupom;

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERGUNTAR_LEI_DE_OLHO_NO_IMPOSTO_SE_MESMO_TEXTO_NA_VENDA_EM_CUPOM) == "s" && !venda.MensagemLeiDeOlhoNoImposto.IsNullOrTrimEmpty())
            {
                // The lines of this message are added back, not subtracted.
                numeroLinhasExistentesDeixarLivres += Util.ObterNumeroLinhasImpressaoUsadasPorTexto(venda.MensagemLeiDeOlhoNoImposto, numeroColunasImpressao, true);
            }

            // A footer longer than the limit would give a negative count, so it is clamped to 0.
            if (numeroLinhasExistentesDeixarLivres < 0)
            {
                numeroLinhasExistentesDeixarLivres = 0;
            }

            //Retorna o número de linhas livres para imprimir os dados dos abastecimentos
            return numeroLinhasExistentesDeixarLivres;
        }


        /// <summary>
        /// Builds one "##B{nozzle}#EI{start}#EF{end}##" tag per valid fuel item, joined with
        /// commas; e.g. "##B3#EI1037#EF1050##".
        /// </summary>
        public static string ObterTextoDadosAbastecimentos_DadosAdicionaisNotasFiscais(Venda venda)
        {
            List<string> txtB_EI_EF = new List<string>();

            foreach (ItemVenda itemVenda in venda.Itens)
            {
                // Cancelled items and non-fuel items are left out of the text.
                if (itemVenda.Situacao == SituacoesItemVenda.Valido && itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
                {
                    if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.Id > 0)
                    {
                        // Meter readings are truncated, not rounded, so 1037.655 prints as 1037.
                        txtB_EI_EF.Add($"##B{itemVenda.Bico.Id}#EI{Math.Truncate(itemVenda.AbastecimentoAutomacao.EncerranteInicial)}#EF{Math.Truncate(itemVenda.AbastecimentoAutomacao.EncerranteFinal)}##");
                    }
                    else //Para vendas geradas manualmente, encerrantes zerados
                    {
                        // Fuel sales without an automation fueling still get a tag, with both
                        // readings as 0.
                        txtB_EI_EF.Add($"##B{itemVenda.Bico.Id}#EI{0}#EF{0}##");
                    }
                }
            }

            // An empty string comes back when the sale has no valid fuel items.
            return string.Join(",", txtB_EI_EF); //Concatena cada texto da lista, separando com vírgula
        }

        /// <summary>
        /// Loads the application info from file, creating the file when none exists, then publishes
        /// it to the cache and to Sistema.
        /// </summary>
        public static void CarregarInformacoesAplicativo()
        {
            // A null result means the file is created below.
            InformacoesAplicativo informacoesAplicativo = InformacoesAplicativo.FromFile();

            if (informacoesAplicativo != null)
            {
                // Only information loaded from an existing file goes through the version check.
                informacoesAplicativo = VerificarVersaoSistemaInformacoesAplicativo(informacoesAplicativo);
            }
            else
            {
                // Creating the file gives a valid object, so the lines below never see null.
                informacoesAplicativo = CriarArquivoInformacoesAplicativo();
            }

            // The PAF-ECF state list is cached from the same object kept in Sistema.
            CacheDados.UFsPAFECF = informacoesAplicativo.UFs_PAFECF;
            Sistema.InformacoesAplicativo = informacoesAplicativo;
        }
    }
}
