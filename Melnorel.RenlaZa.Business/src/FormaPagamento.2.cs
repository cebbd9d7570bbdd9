using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.SqlCommand;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public static class FormaPagamento
    {
        #region Métodos

        /// <summary>
        /// Makes sure the built-in payment methods exist and are up to date in the database, then
        /// rebuilds the cache that maps each class to the method whose Id equals that class's enum
        /// value. Rows whose Id matches no class are not cached.
        /// </summary>
        public static void DefinirFormasPagamentoPadrao()
        {
            List<Data.FormaPagamento> lstFormasPagamento = DAO.RecuperarLista<Data.FormaPagamento>("Ordem", null);

            // Se atualizou as formas de pagamento, recupera novamente a lista para obter essas
            // alterações no cache.
            if (atualizarFormasPagamento(lstFormasPagamento))
                lstFormasPagamento = DAO.RecuperarLista<Data.FormaPagamento>("Ordem", null);

            // The cache is replaced, not appended to, so calling this again does not create
            // duplicate entries.
            CacheDados.FormasPagamentoPadrao = new List<Data.FormaPagamentoPadrao>();

            Array arrClassesFormaPagamento = Enum.GetValues(typeof(ClassesFormaPagamento));

            foreach (Data.FormaPagamento formaPgto in lstFormasPagamento)
                foreach (ClassesFormaPagamento classeFormaPgto in arrClassesFormaPagamento)
                    if (formaPgto.Id == (int)classeFormaPgto)
                    {
                        CacheDados.FormasPagamentoPadrao.Add(new Data.FormaPagamentoPadrao { Classe = classeFormaPgto, FormaPagamento = formaPgto });
                        
                        // Atribui a descrição ECF do Cartão em cache
                        if (formaPgto.Classe == ClassesFormaPagamento.Cartao)
                            if (!formaPgto.DescricaoECF.IsNullOrTrimEmpty())
                                CacheDados.DescricaoFormaPgtoCartaoECF = formaPgto.DescricaoECF;
                            else
                                CacheDados.DescricaoFormaPgtoCartaoECF = "CARTAO";
                    }
        }

        /// <summary>
        /// Atualiza as formas de pagamento que não contiverem os nomes ideais definidos pelo sistema
        /// </summary>
        /// <param name="formasPgto">Lista de formas de pagamento já cadastradas na base</param>
        /// <returns>True caso identifique que faltava atualizar alguma forma de pagamento, False caso não verifique necessidade de atualização</returns>
        private static bool atualizarFormasPagamento(List<Data.FormaPagamento> formasPgto)
        {
            if (formasPgto == null)
                formasPgto = new List<Data.FormaPagamento>();

            List<ComandoBD> comandosBD = new List<ComandoBD>();

            Data.FormaPagamento fp = null;

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.Dinheiro;
            fp.Classe = ClassesFormaPagamento.Dinheiro;
            fp.Descricao = "Dinheiro";
            fp.DescricaoECF = "Dinheiro";
            fp.DescricaoFiscal = "Dinheiro";
            fp.Ordem = 1;

            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.Cheque;
            fp.Classe = ClassesFormaPagamento.Cheque;
            fp.Descricao = "Cheque";
            fp.DescricaoECF = "CHEQUE";
            fp.DescricaoFiscal = "Cheque";
            fp.Ordem = 2;

            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.Cartao;
            fp.Classe = ClassesFormaPagamento.Cartao;
            fp.Descricao = "Cartão TEF";
            fp.DescricaoECF = "CARTAO";
            fp.DescricaoFiscal = "Cartão de Crédito";
            fp.Ordem = 3;

            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.CartaoPOS;
            fp.Classe = ClassesFormaPagamento.CartaoPOS;
            fp.Descricao = "Cartão POS";
            fp.DescricaoECF = "CARTAO";
            fp.DescricaoFiscal = "Cartão de Crédito";
            fp.Ordem = 4;

            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.NotaPrazo;
            fp.Classe = ClassesFormaPagamento.NotaPrazo;
            fp.Descricao = "Nota Prazo";
            fp.DescricaoECF = "PRAZO";
            fp.DescricaoFiscal = "Crédito Loja";
            fp.Ordem = 5;

            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.CartaFrete;
            fp.Classe = ClassesFormaPagamento.CartaFrete;
            fp.Descricao = "Carta Frete";
            fp.DescricaoECF = "FRETE";
            fp.DescricaoFiscal = "Crédito Loja";
            fp.Ordem = 6;

            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.Crediario;
            fp.Classe = ClassesFormaPagamento.Crediario;
            fp.Descricao = "Crediário";
            fp.DescricaoECF = "PRAZO";
            fp.DescricaoFiscal = "Crédito Loja";
            fp.Ordem = 7;

            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            if (comandosBD.Count > 0)
            {
                DAO.ExecutarComandosTransacionados(comandosBD);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds an update when an existing row differs from the expected one, or an insert when no
        /// row has that Id. A row that already matches adds nothing.
        /// </summary>
        private static void prepararComandoAtualizacaoFormaPgto(List<Data.FormaPagamento> formasPgto, Data.FormaPagamento fp, ref List<ComandoBD> comandosBD)
        {
            Data.FormaPagamento fpDisco = formasPgto.FirstOrDefault(f => f.Id == fp.Id);

            if (fpDisco != null) // Verifica se a forma de pagamento já existe na base
            {
                // Caso a forma de pagamento já existe, verifica se ela possui as propriedades atualizadas
                if (fpDisco.Descricao != fp.Descricao || fpDisco.Classe != fp.Classe || fpDisco.DescricaoFiscal != fp.DescricaoFiscal || fpDisco.Ordem != fp.Ordem)
                {
                    // Atualiza a forma de pagamento
                    fpDisco.Descricao = fp.Descricao;
                    fpDisco.Classe = fp.Classe;
                    fpDisco.DescricaoFiscal = fp.DescricaoFiscal;
                    fpDisco.Ordem = fp.Ordem;

                    comandosBD.Add(new ComandoBD(fpDisco, TipoComandoBD.Atualizar));
                }
            }
            else
            {
                comandosBD.Add(new ComandoBD(fp, TipoComandoBD.Inserir));
            }
        }

        /// <summary>
        /// Loads the cache on first use. Throws when no cached method has the given class, for
        /// example when no database row has that class's Id.
        /// </summary>
        public static Data.FormaPagamento ObterFormaPagamentoPadrao(ClassesFormaPagamento classe)
        {
            Data.FormaPagamento formaPagamento = null;

            if (CacheDados.FormasPagamentoPadrao == null)
                DefinirFormasPagamentoPadrao();

            foreach (Data.FormaPagamentoPadrao fp in CacheDados.FormasPagamentoPadrao)
                if (fp.Classe == classe)
                {
                    formaPagamento = fp.FormaPagamento;
                    break;
                }

            if (formaPagamento == null)
                throw new Exception("Não foi encontrada uma forma de pagamento padrão do sistema");

            return formaPagamento;
        }

        /// <summary>
        /// Separa os pagamentos efetuados por forma de pagamento e soma todos os valores pagos por cada forma
        /// </summary>
        public static List<Data.Pagamento> SumarizarPagamentosPorForma(List<Data.Pagamento> pagamentos)
        {
            Dictionary<string, Data.Pagamento> dicionarioPagamentos = new Dictionary<string, Data.Pagamento>();
                        
            foreach (Data.Pagamento pagamento in pagamentos)
            {
                string strKeyDicionario = pagamento.FormaPagamento.Descricao;

                if (Pagamento.VerificarSePagamentoEfetuadoEmSistemaIntegrado(pagamento))
                {
                    // Pagamentos efetuados em sistema integrado são agrupados pelo nome do sistema
                    strKeyDicionario = Pagamento.ObterNomeSistemaIntegrado((pagamento.DetalhePgtoCartao.Cartao != null) ? (pagamento.DetalhePgtoCartao.Cartao.GerenciadorTEF.Id) : (pagamento.DetalhePgtoCartao.GerenciadorId));
                }

                // caso o DicionarioPagamentos já tenha o MeioPagamento (CHQ/DIN/VLP)
                if (dicionarioPagamentos.ContainsKey(strKeyDicionario))
                    // atualiza o valor do DicionarioPagamentos
                    dicionarioPagamentos[strKeyDicionario].Valor =
                        Math.Round(dicionarioPagamentos[strKeyDicionario].Valor + pagamento.Valor, 2);
                else
                {
                    // caso não tenha o MeioPagamento no DicionarioPagamentos, adiciona e atualiza o Valor
                    Data.Pagamento pag = new Data.Pagamento
                    {
                        Venda = pagamento.Venda,
                        Receita = pagamento.Receita,
                        Quitacao = pagamento.Quitacao,
                        TrocaFormasPagamento = pagamento.TrocaFormasPagamento,
                        Valor = pagamento.Valor,
                    };

                    // A new FormaPagamento is built so that setting the display text does not
                    // change the entity shared by the original payments.
                    pag.FormaPagamento = new Data.FormaPagamento();
                    pag.FormaPagamento.DescricaoApresentacaoTela = strKeyDicionario;
                    pag.FormaPagamento.Classe = pagamento.FormaPagamento.Classe;
                    pag.FormaPagamento.Descricao = pagamento.FormaPagamento.Descricao;

                    dicionarioPagamentos.Add(strKeyDicionario, pag);
                }
            }

            return dicionarioPagamentos.Values.ToList();
        }

        /// <summary>
        /// Verifica se é permitido realizar um troco na venda com a forma de pagamento utilizada
        /// e o valor informado
        /// </summary>
        /// <param name="classeUltimaFormaPagamento">Forma de pagamento que acabou gerando o troco</param>
        /// <param name="valorUltimoPgto">Valor pago com a forma de pagamento correspondente</param>
        /// <param name="pagamentos">Demais pagamentos informados para a venda</param>
        /// <param name="valorTotalLiquidoOperacao">Valor total da venda/pagamento pendente/despesa</param>
        /// <param name="idOperacao">Código da venda/pagamento pendente/despesa</param>
        /// <param name="trocoParaCartaoAcimaLimiteAutorizadoAtravesSenha">Retorna se o troco para cartão acima do limite foi autorizado através da senha</param>
        /// <param name="trocoParaChequeAcimaLimiteAutorizadoAtravesSenha">Retorna se o troco para cheque acima do limite foi autorizado através da senha</param>
        /// <returns>True caso seja permitido o troco com as informações fornecidas, False caso contrário</returns>
        public static bool VerificarPermissaoTrocoVenda(ClassesFormaPagamento classeUltimaFormaPagamento, double valorUltimoPgto, List<Data.Pagamento> pagamentos, double valorTotalLiquidoOperacao, int idOperacao, out bool trocoParaCartaoAcimaLimiteAutorizadoAtravesSenha, out bool trocoParaChequeAcimaLimiteAutorizadoAtravesSenha)
        {
            double totalPgtoEmDinheiro = 0;
            double totalPgtoEmCartao = 0;
            double totalPgtoEmCheque = 0;
            double totalPgtoEmFrete = 0;
            double totalPgtoEfetuado = 0;
            double valorTroco = 0;

            trocoParaCartaoAcimaLimiteAutorizadoAtravesSenha = false;
            trocoParaChequeAcimaLimiteAutorizadoAtravesSenha = false;

            // Caso seja pagamento em Nota Prazo ou Crediário, não há troco.
            if (classeUltimaFormaPagamento == ClassesFormaPagamento.NotaPrazo || classeUltimaFormaPagamento == ClassesFormaPagamento.Crediario)
            {
                // For store credit, only the last payment is compared with the total, and the
                // earlier payments are ignored. Any surplus is refused.
                valorTroco = Math.Round(valorUltimoPgto - valorTotalLiquidoOperacao, 2);

                if (valorTroco > 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Não é permitido devolver troco para {0}", Util.GetDescription(classeUltimaFormaPagamento)), TiposMensagem.Atencao);
                    
                    return false;
                }
                else
                    return true;
            }

            // Recupera o valor total todas as formas de pagamento
            if (pagamentos != null)
                foreach (Data.Pagamento p in pagamentos)
                {
                    switch (p.FormaPagamento.Classe)
                    {
                        case ClassesFormaPagamento.Dinheiro:
                            totalPgtoEmDinheiro = Math.Round((totalPgtoEmDinheiro + p.Valor), 2);
                            break;

                        case ClassesFormaPagamento.Cartao:
                        case ClassesFormaPagamento.CartaoPOS:
                            totalPgtoEmCartao = Math.Round((totalPgtoEmCartao + p.Valor), 2);
                            break;

                        case ClassesFormaPagamento.Cheque:
                            totalPgtoEmCheque = Math.Round((totalPgtoEmCheque + p.Valor), 2);
                            break;

                        case ClassesFormaPagamento.CartaFrete:
                            totalPgtoEmFrete = Math.Round((totalPgtoEmFrete + p.Valor), 2);
                            break;
                    }

                    totalPgtoEfetuado = Math.Round(totalPgtoEfetuado + p.Valor, 2);
                }

            // Soma o último meio de pagamento utilizado
            switch (classeUltimaFormaPagamento)
            {
                case ClassesFormaPagamento.Dinheiro:
                    totalPgtoEmDinheiro = Math.Round(totalPgtoEmDinheiro + valorUltimoPgto, 2);
                    break;

                case ClassesFormaPagamento.Cartao:
                case ClassesFormaPagamento.CartaoPOS:
                    totalPgtoEmCartao = Math.Round(totalPgtoEmCartao + valorUltimoPgto, 2);
                    break;

                case ClassesFormaPagamento.Cheque:
                    totalPgtoEmCheque = Math.Round(totalPgtoEmCheque + valorUltimoPgto, 2);
                    break;

                case ClassesFormaPagamento.CartaFrete:
                    totalPgtoEmFrete = Math.Round(totalPgtoEmFrete + valorUltimoPgto, 2);
                    break;
            }

            totalPgtoEfetuado = Math.Round(totalPgtoEfetuado + valorUltimoPgto, 2);

            valorTroco = Math.Round(totalPgtoEfetuado - valorTotalLiquidoOperacao, 2);

            // No surplus means no change is needed, so the limits do not matter.
            if (valorTroco <= 0)
                return true;

            bool trocoNaoPermitidoDinheiro = false;
            bool ultrapassouLimiteTrocoDinheiro = false;
            double limiteMaximoTrocoDinheiro = 0;

            // Recupera o valor liberado para dar de troco em dinheiro
            double totalTrocoMaximoEmDinheiro = verificarLimiteTrocoPagamento(ClassesFormaPagamento.Dinheiro, totalPgtoEmDinheiro, ref ultrapassouLimiteTrocoDinheiro, ref trocoNaoPermitidoDinheiro, ref limiteMaximoTrocoDinheiro);

            bool trocoNaoPermitidoCartao = false;
            bool ultrapassouLimiteTrocoCartao = false;
            double limiteMaximoTrocoCartao = 0;

            // Recupera o valor liberado para dar de troco em cartão
            double totalTrocoMaximoEmCartao = verificarLimiteTrocoPagamento(ClassesFormaPagamento.Cartao, totalPgtoEmCartao, ref ultrapassouLimiteTrocoCartao, ref trocoNaoPermitidoCartao, ref limiteMaximoTrocoCartao);

            bool trocoNaoPermitidoCheque = false;
            bool ultrapassouLimiteTrocoCheque = false;
            double limiteMaximoTrocoCheque = 0;

            // Recupera o valor liberado para dar de troco em cheque
            double totalTrocoMaximoEmCheque = verificarLimiteTrocoPagamento(ClassesFormaPagamento.Cheque, totalPgtoEmCheque, ref ultrapassouLimiteTrocoCheque, ref trocoNaoPermitidoCheque, ref limiteMaximoTrocoCheque);

            // Carta frete não tem limite para ser dada de troco
            double totalTrocoMaximoEmCartaFrete = totalPgtoEmFrete;

            // Guarda em memória os valores autorizados para troco por forma de pagamento
            if (PDV.ControleValoresAutorizadosParaTroco == null)
                PDV.ControleValoresAutorizadosParaTroco = new ControleValoresAutorizadosParaTroco();

            // The allowances are stored before any override so that
            // AtribuirTrocoPorFormasPagamento can read them. Each override below replaces the
            // stored value for its class.
            PDV.ControleValoresAutorizadosParaTroco.ValorTrocoDinheiroAutorizado = totalTrocoMaximoEmDinheiro;
            PDV.ControleValoresAutorizadosParaTroco.ValorTrocoCartaoAutorizado = totalTrocoMaximoEmCartao;
            PDV.ControleValoresAutorizadosParaTroco.ValorTrocoChequeAutorizado = totalTrocoMaximoEmCheque;

            // Verifica se a soma entre todos os troco permitidos cobre o troco que será lançado
            double totalTrocoMaximoPermitido = Math.Round(totalTrocoMaximoEmDinheiro + totalTrocoMaximoEmCheque + totalTrocoMaximoEmCartao + totalTrocoMaximoEmCartaFrete, 2);

            // If the allowed change across all classes already covers the change, no prompt is
            // shown and the out flags stay false.
            if (valorTroco <= totalTrocoMaximoPermitido)
                return true;

            // When cash change is barred or capped, the excess cash is taken out of the total
            // paid. If the rest still cannot cover the change, only the cash message is shown. For
            // example, 100.00 paid with 80.00 in cash, a 50.00 cash limit and 40.00 of change
            // gives 100 - (80 - 50) = 70.00, which covers the change.
            if (trocoNaoPermitidoDinheiro || ultrapassouLimiteTrocoDinheiro)
            {
                double excedenteTrocoDinheiro = 0;

                // When cash change is barred, the whole cash amount is excluded. When it is
                // capped, only the part above the limit is excluded.
                if (trocoNaoPermitidoDinheiro) // Caso não seja permitido dar troco em dinheiro, seta excedente do dinheiro como 0 para recalcular a diferença de valor de pagamento
                    excedenteTrocoDinheiro = 0; 
                else // Caso dê para dar troco em dinheiro até o limite estipulado, recalcula a diferença de valor de pagamento sem considerar o valor limite
                    excedenteTrocoDinheiro = limiteMaximoTrocoDinheiro;

                double valorMaximoEmDinheiroAuxiliar = Math.Round(totalPgtoEmDinheiro - excedenteTrocoDinheiro, 2);
                double diferencaMaximaVendaAuxiliar = Math.Round(totalPgtoEfetuado - valorMaximoEmDinheiroAuxiliar, 2);

                if (diferencaMaximaVendaAuxiliar < valorTroco)
                {
                    if (trocoNaoPermitidoDinheiro)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido devolver troco para dinheiro", TiposMensagem.Atencao);
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor do troco em dinheiro não pode ultrapassar " + limiteMaximoTrocoDinheiro.ToString("c"), TiposMensagem.Atencao);

                    return false;
                }
            }

            // Verifica se o troco em cartões e em cheques é permitido, porém ultrapassou o limite
            bool naoTrocoCartoesUltrapassouLimite = !trocoNaoPermitidoCartao && ultrapassouLimiteTrocoCartao;
            bool naoTrocoChequesUltrapassouLimite = !trocoNaoPermitidoCheque && ultrapassouLimiteTrocoCheque;

            // When both cards and cheques are over their limits, the larger group is asked about
            // first. The other group is asked only if its amount above the limit could still cover
            // what is missing; otherwise false is returned without asking.
            if (naoTrocoCartoesUltrapassouLimite && naoTrocoChequesUltrapassouLimite)
            {
                // Verifica primeiro a forma de pagamento com o maior valor
                if (totalPgtoEmCartao >= totalPgtoEmCheque)
                {
                    // Verifica a autorização de troco para acima do limite de cartão através da senha
                    totalTrocoMaximoEmCartao = verificarAutorizacaoTrocoCartaoAcimaLimite(valorTroco, totalPgtoEmCartao, limiteMaximoTrocoCartao, idOperacao, out trocoParaCartaoAcimaLimiteAutorizadoAtravesSenha);

                    PDV.ControleValoresAutorizadosParaTroco.ValorTrocoCartaoAutorizado = totalTrocoMaximoEmCartao;

                    totalTrocoMaximoPermitido = Math.Round(totalTrocoMaximoEmDinheiro + totalTrocoMaximoEmCheque + totalTrocoMaximoEmCartao + totalTrocoMaximoEmCartaFrete, 2);

                    if (valorTroco <= totalTrocoMaximoPermitido)
                        return true;

                    // This is the cheque amount above the limit, the most a supervisor override
                    // could add to the change.
                    double valorMaximoEmChequeAuxiliar = Math.Round(totalPgtoEmCheque - limiteMaximoTrocoCheque, 2);
                    double diferencaMaximaVendaAuxiliar = Math.Round(valorTroco - totalTrocoMaximoPermitido, 2);

                    // Caso ainda não tenha cobertura o valor de troco permitido, calcula a diferença com o cheque em cima do
                    // seu limite de troco
                    if (diferencaMaximaVendaAuxiliar <= valorMaximoEmChequeAuxiliar)
                    {
                        // Verifica a autorização de troco para acima do limite de cheque através da senha
                        totalTrocoMaximoEmCheque = verificarAutorizacaoTrocoChequeAcimaLimite(valorTroco, totalPgtoEmCheque, limiteMaximoTrocoCheque, idOperacao, out trocoParaChequeAcimaLimiteAutorizadoAtravesSenha);

                        PDV.ControleValoresAutorizadosParaTroco.ValorTrocoChequeAutorizado = totalTrocoMaximoEmCheque;
                    }
                    else
                        return false;
                }
                else
                {                    
                    // Verifica a autorização de troco para acima do limite de cheque através da senha
                    totalTrocoMaximoEmCheque = verificarAutorizacaoTrocoChequeAcimaLimite(valorTroco, totalPgtoEmCheque, limiteMaximoTrocoCheque, idOperacao, out trocoParaChequeAcimaLimiteAutorizadoAtravesSenha);

                    PDV.ControleValoresAutorizadosParaTroco.ValorTrocoChequeAutorizado = totalTrocoMaximoEmCheque;

                    totalTrocoMaximoPermitido = Math.Round(totalTrocoMaximoEmDinheiro + totalTrocoMaximoEmCheque + totalTrocoMaximoEmCartao + totalTrocoMaximoEmCartaFrete, 2);

                    if (valorTroco <= totalTrocoMaximoPermitido)
                        return true;

                    // This is the card amount above the limit, the most a supervisor override
                    // could add to the change.
                    double valorMaximoEmCartaoAuxiliar = Math.Round(totalPgtoEmCartao - limiteMaximoTrocoCartao, 2);
                    double diferencaMaximaVendaAuxiliar = Math.Round(valorTroco - totalTrocoMaximoPermitido, 2);

                    // Caso ainda não tenha cobertura o valor de troco permitido, calcula a diferença com o cartão em cima do
                    // seu limite de troco
                    if (diferencaMaximaVendaAuxiliar <= valorMaximoEmCartaoAuxiliar)
                    {
                        // Verifica a autorização de troco para acima do limite de cartão através da senha
                        totalTrocoMaximoEmCartao = verificarAutorizacaoTrocoCartaoAcimaLimite(valorTroco, totalPgtoEmCartao, limiteMaximoTrocoCartao, idOperacao, out trocoParaCartaoAcimaLimiteAutorizadoAtravesSenha);

                        PDV.ControleValoresAutorizadosParaTroco.ValorTrocoCartaoAutorizado = totalTrocoMaximoEmCartao;
                    }
                    else
                        return false;
                }
            }
            else
            {
                // Permite o troco do valor do cartão acima do limite
                if (naoTrocoCartoesUltrapassouLimite)
                {
                    // Verifica a autorização de troco para acima do limite de cartão através da senha
                    totalTrocoMaximoEmCartao = verificarAutorizacaoTrocoCartaoAcimaLimite(valorTroco, totalPgtoEmCartao, limiteMaximoTrocoCartao, idOperacao, out trocoParaCartaoAcimaLimiteAutorizadoAtravesSenha);

                    PDV.ControleValoresAutorizadosParaTroco.ValorTrocoCartaoAutorizado = totalTrocoMaximoEmCartao;
                }

                // Permite o troco do valor do cheque acima do limite
                if (naoTrocoChequesUltrapassouLimite)
                {
                    // Verifica a autorização de troco para acima do limite de cheque através da senha
                    totalTrocoMaximoEmCheque = verificarAutorizacaoTrocoChequeAcimaLimite(valorTroco, totalPgtoEmCheque, limiteMaximoTrocoCheque, idOperacao, out trocoParaChequeAcimaLimiteAutorizadoAtravesSenha);

                    PDV.ControleValoresAutorizadosParaTroco.ValorTrocoChequeAutorizado = totalTrocoMaximoEmCheque;
                }
            }

            totalTrocoMaximoPermitido = Math.Round(totalTrocoMaximoEmDinheiro + totalTrocoMaximoEmCheque + totalTrocoMaximoEmCartao + totalTrocoMaximoEmCartaFrete, 2);

            if (valorTroco <= totalTrocoMaximoPermitido)
                return true;

            // Caso não dê para cobrir o troco, apresenta msg informando o tipo de troco não permitido
            if (trocoNaoPermitidoCartao && (classeUltimaFormaPagamento == ClassesFormaPagamento.CartaoPOS || classeUltimaFormaPagamento == ClassesFormaPagamento.Cartao))
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido devolver troco para cartão", TiposMensagem.Atencao);
            else if (trocoNaoPermitidoCheque)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido devolver troco para cheque", TiposMensagem.Atencao);

            return false;
        }

        /// <summary>
        /// Verifica se o troco ultrapassa o limite do valor a ser dado de troco caso necessite e solicita autorização de usuário
        /// </summary>
        /// <param name="valorTrocoNecessario">Valor total de troco necessário</param>
        /// <param name="totalPgtosCartao">Total em cartões informado</param>
        /// <param name="limiteMaximoTrocoCartao">Limite máximo de troco permitido para cartão</param>
        /// <param name="idOperacao">Operação de venda/pagamento pendente/despesa</param>
        /// <param name="autorizouTrocoAcimaLimiteAtravesSenha">Retorna se o troco foi autorizado acima do limite através da senha</param>
        /// <returns>Valor do troco máximo permitido a ser dado</returns>
        private static double verificarAutorizacaoTrocoCartaoAcimaLimite(double valorTrocoNecessario, double totalPgtosCartao, double limiteMaximoTrocoCartao, int idOperacao, out bool autorizouTrocoAcimaLimiteAtravesSenha)
        {
            autorizouTrocoAcimaLimiteAtravesSenha = false;

            // The amount shown to the user is the change needed, capped at the card total, because
            // no more than that can come back on cards.
            double valorTrocoCalculado = (valorTrocoNecessario > totalPgtosCartao ? totalPgtosCartao : valorTrocoNecessario);
            
            // Caso não haja autorização para troco de valor acima do limite no perfil
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TrocoPagtoCartaoAcimaLimitePermitido) == "n")
            {
                if (limiteMaximoTrocoCartao > 0)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor do troco (" + valorTrocoCalculado.ToString("c") + ") ultrapassa o valor máximo permitido de troco para cartão (" + limiteMaximoTrocoCartao.ToString("c") + ")", TiposMensagem.Atencao);
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido devolver troco para cartão", TiposMensagem.Atencao);

                return limiteMaximoTrocoCartao;
            }
            else
            {
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("O valor do troco (" + valorTrocoCalculado.ToString("c") + ") ultrapassa o valor máximo permitido de troco para cartão (" + limiteMaximoTrocoCartao.ToString("c") + ")" + "\r\n\r\n" + "Deseja obter a liberação desse troco através da senha de um usuário autorizado?", TiposMensagem.Confirmacao))
                {
                    Data.Usuario usuarioLiberacaoTroco = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Autorização de devolução de troco para cartão acima do valor máximo permitido", PapeisUsuario.Supervisor);

                    // If the password prompt returns no user, the code falls through to the end
                    // and the limit stays in place.
                    if (usuarioLiberacaoTroco != null)
                    {
                        Auditoria.Registrar("Autorizada a devolução de troco para cartão acima do valor máximo permitido", usuarioLiberacaoTroco.Id, OperacoesTrilhaAuditoria.Venda, idOperacao);

                        autorizouTrocoAcimaLimiteAtravesSenha = true;

                        // After supervisor approval the whole card total becomes available as
                        // change, not just the amount needed. The approval is recorded for audit
                        // under the operation id.
                        return totalPgtosCartao;
                    }
                }
                else
                    return limiteMaximoTrocoCartao;
            }

            return limiteMaximoTrocoCartao;
        }

        /// <summary>
        /// Verifica se o troco ultrapassa o limite do valor a ser dado de troco caso necessite e solicita autorização de usuário
        /// </summary>
        /// <param name="valorTrocoNecessario">Valor total de troco necessário</param>
        /// <param name="totalPgtosCheque">Total em cheques informado</param>
        /// <param name="limiteMaximoTrocoCheque">Limite máximo de troco permitido para cheque</param>
        /// <param name="idOperacao">Operação de venda/pagamento pendente/despesa</param>
        /// <param name="autorizouTrocoAcimaLimiteAtravesSenha">Retorna se o troco foi autorizado acima do limite através da senha</param>
        /// <returns>Valor do troco máximo permitido a ser dado</returns>
        private static double verificarAutorizacaoTrocoChequeAcimaLimite(double valorTrocoNecessario, double totalPgtosCheque, double limiteMaximoTrocoCheque, int idOperacao, out bool autorizouTrocoAcimaLimiteAtravesSenha)
        {
            autorizouTrocoAcimaLimiteAtravesSenha = false;

            // The amount shown to the user is the change needed, capped at the cheque total.
            double valorTrocoCalculado = (valorTrocoNecessario > totalPgtosCheque ? totalPgtosCheque : valorTrocoNecessario);
            
            // Caso não haja autorização para troco de valor acima do limite no perfil
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TrocoPagtoChequeAcimaLimitePermitido) == "n")
            {
                if (limiteMaximoTrocoCheque > 0)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor do troco (" + valorTrocoCalculado.ToString("c") + ") ultrapassa o valor máximo permitido de troco para cheques (" + limiteMaximoTrocoCheque.ToString("c") + ")", TiposMensagem.Atencao);
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido devolver troco para cheques", TiposMensagem.Atencao);

                return limiteMaximoTrocoCheque;
            }
            else
            {
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("O valor do troco (" + valorTrocoCalculado.ToString("c") + ") ultrapassa o valor máximo permitido de troco para cheques (" + limiteMaximoTrocoCheque.ToString("c") + ")" + "\r\n\r\n" + "Deseja obter a liberação desse troco através da senha de um usuário autorizado?", TiposMensagem.Confirmacao))
                {
                    Data.Usuario usuarioLiberacaoTroco = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Autorização de devolução de troco para cheque acima do valor máximo permitido", PapeisUsuario.Supervisor);

                    if (usuarioLiberacaoTroco != null)
                    {
                        Auditoria.Registrar("Autorizada a devolução de troco para cheque acima do valor máximo permitido", usuarioLiberacaoTroco.Id, OperacoesTrilhaAuditoria.Venda, idOperacao);

                        autorizouTrocoAcimaLimiteAtravesSenha = true;

                        // After approval the whole cheque total becomes available as change. The
                        // approval is recorded for audit.
                        return totalPgtosCheque;
                    }
                }
                else
                    return limiteMaximoTrocoCheque;
            }

            return limiteMaximoTrocoCheque;
        }

        /// <summary>
        /// Assigns change for a normal sale, not for an exchange of payment methods.
        /// </summary>
        public static void AtribuirTrocoPorFormasPagamento(List<Data.Pagamento> pagamentos, double valorTotalLiquidoOperacao)
        {
            AtribuirTrocoPorFormasPagamento(pagamentos, valorTotalLiquidoOperacao, false);
        }

        /// <summary>
        /// Verifica o troco necessário e distribui para as formas de pagamento
        /// </summary>
        /// <param name="pagamentos">Formas de pagamento</param>
        /// <param name="valorTotalLiquidoOperacao">Valor total líquido da operação</param>
        public static void AtribuirTrocoPorFormasPagamento(List<Data.Pagamento> pagamentos, double valorTotalLiquidoOperacao, bool operacaoTrocaFormasPgto)
        {
            // Obtém a somatória de todos os pagamentos
            double valorTotalPgtos = 0;

            foreach (Data.Pagamento p in pagamentos)
                valorTotalPgtos = Math.Round(valorTotalPgtos + p.Valor, 2);

            double troco;

            // In an exchange of payment methods, the whole amount paid is treated as change, and
            // the operation total is ignored.
            if (operacaoTrocaFormasPgto == true)
                troco = valorTotalPgtos;
            else
                // Obtém valor do troco
                troco = Math.Round(valorTotalPgtos - valorTotalLiquidoOperacao, 2);

            // Zero or negative change means the payments do not exceed the total, so no payment
            // gets a ValorTroco.
            if (troco <= 0)
                return;

            // The order matters. Cash takes change first, then freight letters, then whichever of
            // cards and cheques has the larger total, so change falls on the most flexible
            // payments before the capped ones.
            List<Data.Pagamento> lstPagamentos = ordenarPgtosPrioridadeTroco(pagamentos.ToList());

            // These allowances are the ones stored by VerificarPermissaoTrocoVenda, so that check
            // must have run for the same payments first. Otherwise the controller may be null or
            // hold values from an earlier operation.
            double totalTrocoEmDinheiro = PDV.ControleValoresAutorizadosParaTroco.ValorTrocoDinheiroAutorizado;
            double totalTrocoEmCartao = PDV.ControleValoresAutorizadosParaTroco.ValorTrocoCartaoAutorizado;
            double totalTrocoEmCheque = PDV.ControleValoresAutorizadosParaTroco.ValorTrocoChequeAutorizado;
            double totalTrocoAtribuido = troco;

            foreach (Data.Pagamento pg in lstPagamentos)
            {
                double valorTrocoPgto = totalTrocoAtribuido;

                // Change handed to one payment never exceeds that payment's own value. For
                // example, 30.00 of change against a 20.00 cash payment puts 20.00 on it and
                // carries 10.00 to the next payment.
                if (valorTrocoPgto > pg.Valor)
                    valorTrocoPgto = pg.Valor;

                double limiteMaximoTrocoClassePgto = 0;

                switch (pg.FormaPagamento.Classe)
                {
                    case ClassesFormaPagamento.Dinheiro:
                        limiteMaximoTrocoClassePgto = totalTrocoEmDinheiro;
                        break;

                    case ClassesFormaPagamento.Cheque:
                        limiteMaximoTrocoClassePgto = totalTrocoEmCheque;
                        break;

                    // Caso seja Cartão ou Cartão / POS e o saque não seja efetuado, fica disponível o limite liberado de troco para cartão
                    case ClassesFormaPagamento.CartaoPOS:
                    case ClassesFormaPagamento.Cartao:
                        limiteMaximoTrocoClassePgto = totalTrocoEmCartao;
                        break;

                    default:
                        break;
                }

                // Não repassa de troco o valor maior que o limite da forma de pagamento, se a forma de pagamento não for Carta Frete
                // (Carta frete não tem limite de troco, por isso que foi adicionada essa condição).
                if (pg.DetalhePgtoCartao == null || pg.DetalhePgtoCartao.ValorSaque <= 0)
                    if (pg.FormaPagamento.Classe != ClassesFormaPagamento.CartaFrete)
                        if (!Pagamento.VerificarSePagamentoEfetuadoEmSistemaIntegrado(pg))
                            if (valorTrocoPgto > limiteMaximoTrocoClassePgto)
                                valorTrocoPgto = limiteMaximoTrocoClassePgto;

                pg.ValorTroco = valorTrocoPgto;

                totalTrocoAtribuido = Math.Round(totalTrocoAtribuido - pg.ValorTroco, 2);

                // The loop stops as soon as the change is fully given, so later payments keep
                // whatever ValorTroco they already had. The remaining class allowance is only
                // reduced when more change is still to be given.
                if (totalTrocoAtribuido <= 0)
                    break;

                switch (pg.FormaPagamento.Classe)
                {
                    case ClassesFormaPagamento.Dinheiro:
                        totalTrocoEmDinheiro = Math.Round(totalTrocoEmDinheiro - pg.ValorTroco, 2);
                        break;

                    case ClassesFormaPagamento.Cheque:
                        totalTrocoEmCheque = Math.Round(totalTrocoEmCheque - pg.ValorTroco, 2);
                        break;

                    // Caso seja Cartão ou Cartão / POS e o saque não seja efetuado, subtrai o limite de forma que não gere inconsistência
                    case ClassesFormaPagamento.CartaoPOS:
                    case ClassesFormaPagamento.Cartao:
                        totalTrocoEmCartao = Math.Round(totalTrocoEmCartao - pg.ValorTroco, 2);
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Verifica se o valor do pagamento ultrapassa o limite permitido de troco para o tipo de classe de pagamento
        /// </summary>
        /// <param name="classeFormaPgto">Classe do tipo de pagamento</param>
        /// <param name="valorPgto">Valor do pagamento</param>
        private static double verificarLimiteTrocoPagamento(ClassesFormaPagamento classeFormaPgto, double valorPgto)
        {
            bool auxBool = false;
            // For callers that only need the allowed amount and not the output flags or the limit.
            double auxDouble = 0;

            return verificarLimiteTrocoPagamento(classeFormaPgto, valorPgto, ref auxBool, ref auxBool, ref auxDouble);
        }

        /// <summary>
        /// Verifica se o valor do pagamento ultrapassa o limite permitido de troco para o tipo de classe de pagamento
        /// </summary>
        /// <param name="classeFormaPgto">Classe do tipo de pagamento</param>
        /// <param name="valorPgto">Valor do pagamento</param>
        /// <param name="ultrapassouLimite">Retorna se ultrapassou o limite de troco para o tipo de pagamento</param>
        /// <param name="trocoNaoPermitido">Retorna se não é permitido realizar o troco para o tipo de pagamento</param>
        /// <param name="limiteMaximoTrocoClassePgto">Retorna qual é o limite máximo de troco para o tipo de pagamento</param>
        /// <returns>Valor do troco máximo permitido para o tipo de pagamento</returns>
        private static double verificarLimiteTrocoPagamento(ClassesFormaPagamento classeFormaPgto, double valorPgto, ref bool ultrapassouLimite, ref bool trocoNaoPermitido, ref double limiteMaximoTrocoClassePgto)
        {
            ultrapassouLimite = false;
            trocoNaoPermitido = false;
            limiteMaximoTrocoClassePgto = 0;

            if (classeFormaPgto == ClassesFormaPagamento.Dinheiro)
            {
                limiteMaximoTrocoClassePgto = Sistema.ValorLimiteTrocoDinheiro;

                if (valorPgto > limiteMaximoTrocoClassePgto)
                {
                    ultrapassouLimite = true;

                    return limiteMaximoTrocoClassePgto;
                }
                else
                    return valorPgto;
            }
            else
            {
                if (classeFormaPgto == ClassesFormaPagamento.Cheque)
                {
                    // In general PAF-ECF mode, cheques and cards never take change, whatever the
                    // profile limit is.
                    if (CacheDados.PafEcfGeral)
                    {
                        trocoNaoPermitido = true;

                        return 0;
                    }

                    // The cheque and card limits come from the profile text, while the cash limit
                    // comes from system settings.
                    limiteMaximoTrocoClassePgto = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorLimiteTrocoCheque));
                }

                if (classeFormaPgto == ClassesFormaPagamento.CartaoPOS || classeFormaPgto == ClassesFormaPagamento.Cartao)
                {
                    if (CacheDados.PafEcfGeral)
                    {
                        trocoNaoPermitido = true;

                        return 0;
                    }

                    limiteMaximoTrocoClassePgto = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorLimiteTrocoCartao));
                }

                // Returns the lower of the amount paid and the limit. For example, 120.00 paid
                // with an 80.00 limit returns 80.00 and marks the limit as exceeded. A class other
                // than cash, cheque or card keeps a limit of 0, so its result is 0 with the flag
                // set when anything was paid.
                if (valorPgto > limiteMaximoTrocoClassePgto)
                {
                    ultrapassouLimite = true;

                    return limiteMaximoTrocoClassePgto;
                }
                else
                    return valorPgto;
            }
        }

        /// <summary>
        /// Ordena os pagamentos de acordo com a prioridade para retornar o troco
        /// </summary>
        /// <param name="pgtos">Lista de pagamentos</param>
        private static List<Data.Pagamento> ordenarPgtosPrioridadeTroco(List<Data.Pagamento> pgtos)
        {
            List<Data.Pagamento> lstPgtoPrioridade = new List<Data.Pagamento>();

            // Prioridade dos pagamentos
            lstPgtoPrioridade.AddRange(pgtos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.Dinheiro).OrderByDescending(p => p.Valor));

            lstPgtoPrioridade.AddRange(pgtos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.CartaFrete).OrderByDescending(p => p.Valor));

            // Entre cartões e cheques, é priorizado o grupo com o maior valor pago
            List<Data.Pagamento> lstPgtosCartoes = pgtos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.CartaoPOS || p.FormaPagamento.Classe == ClassesFormaPagamento.Cartao).OrderByDescending(p => p.Valor).ToList();
            List<Data.Pagamento> lstPgtosCheques = pgtos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.Cheque).OrderByDescending(p => p.Valor).ToList();

            double totalCartoes = lstPgtosCartoes.Sum(p => p.Valor);
            double totalCheques = lstPgtosCheques.Sum(p => p.Valor);

            // On a tie, cheques come before cards. Groups with a total of zero are left out.
            if (totalCartoes > totalCheques)
            {
                lstPgtoPrioridade.AddRange(lstPgtosCartoes);

                if (totalCheques > 0.00)
                    lstPgtoPrioridade.AddRange(lstPgtosCheques);
            }
            else
            {
                if (totalCheques > 0.00)
                    lstPgtoPrioridade.AddRange(lstPgtosCheques);

                if (totalCartoes > 0.00)
                    lstPgtoPrioridade.AddRange(lstPgtosCartoes);
            }

            return lstPgtoPrioridade;
        }

        /// <summary>
        /// Prints a management report through the ECF listing the freight letters, cheques and
        /// cards in the exchange, each followed by a total line when that total is above zero.
        /// </summary>
        public static void ImprimirRelatorioTrocaFormasPagamento(Data.TrocaFormasPagamento troca)
        {
            int numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            StringBuilder sb = new StringBuilder();

            sb.AppendLine(Util.CentralizarTexto("==============================", numeroColunas));
            sb.AppendLine(Util.CentralizarTexto(" TROCA DE FORMAS DE PAGAMENTO ", numeroColunas));
            sb.AppendLine(Util.CentralizarTexto("==============================", numeroColunas));
            sb.AppendLine();

            sb.AppendLine(Util.SubstringEx(string.Format("DATA MOV: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", troca.Caixa.DataMovimento, troca.Caixa.Turno, troca.Caixa.NumeroPDV), numeroColunas).PadRight(numeroColunas));

            sb.AppendLine();

            List<Data.CartaFrete> cartasFrete = new List<Data.CartaFrete>();
            List<Data.DetalhePagamentoCartao> cartoes = new List<Data.DetalhePagamentoCartao>();
            List<Data.Cheque> cheques = new List<Data.Cheque>();

            foreach (Data.Pagamento p in troca.Pagamentos)
            {
                // A payment can add both freight letters and cheques. It adds its card detail only
                // when it has no cheque list.
                if (p.DetalhePgtoCartasFrete != null && p.DetalhePgtoCartasFrete.CartasFrete != null)
                    cartasFrete.AddRange(p.DetalhePgtoCartasFrete.CartasFrete);

                if (p.DetalhePgtoCheques != null && p.DetalhePgtoCheques.Cheques != null)
                    cheques.AddRange(p.DetalhePgtoCheques.Cheques);
                else if (p.DetalhePgtoCartao != null)
                    cartoes.Add(p.DetalhePgtoCartao);
            }

            double totalFrete = 0;
            double totalCheque = 0;
            double totalCartao = 0;

            if (cartasFrete.Count > 0)
            {
                sb.AppendLine();

                sb.AppendLine(Util.CentralizarTexto("RELACAO DE CARTAS FRETE TROCADAS", numeroColunas));
                sb.AppendLine(Util.CentralizarTexto("================================", numeroColunas));
                sb.AppendLine("Cliente Pes.Cheg S/A N.Frete Valor (R$)");

                foreach (Data.CartaFrete cf in cartasFrete)
                {
                    sb.AppendLine(String.Format("{0} {1} {2} {3} {4}",
                        cf.Cliente.Codigo.ToString().PadLeft(7), 
                        cf.PesoChegada.ToString().PadLeft(8),
                        cf.TipoTexto.PadLeft(2),
                        (cf.NumeroDocumento.Trim())
                        .PadLeft(8),
                        cf.Valor.ToString("0.00").PadLeft(10)));

                    totalFrete = Math.Round(totalFrete + cf.Valor, 2);
                }
            }

            if (cheques.Count > 0)
            {
                sb.AppendLine();

                sb.AppendLine(Util.CentralizarTexto("RELACAO DE CHEQUES TROCADOS", numeroColunas));
                sb.AppendLine(Util.CentralizarTexto("===========================", numeroColunas));
                sb.AppendLine("Cliente CNPJ/CPF    N.Cheque Valor (R$)");

                foreach (Data.Cheque c in cheques)
                {
                    sb.AppendLine(String.Format("{0} {1} {2} {3}",
                        (c.PessoaTitular != null && c.PessoaTitular.Codigo > 0 ? c.PessoaTitular.Codigo.ToString() : String.Empty).PadLeft(7),
                        c.CPF_CNPJ_Titular.PadRight(14), c.NumeroCheque.PadLeft(6), c.Valor.ToString("0.00").PadLeft(10)));

                    totalCheque = Math.Round(totalCheque + c.Valor, 2);
                }
            }

            if (cartoes.Count > 0)
            {
                sb.AppendLine();

                sb.AppendLine(Util.CentralizarTexto("RELACAO DE CARTOES TROCADOS", numeroColunas));
                sb.AppendLine(Util.CentralizarTexto("===========================", numeroColunas));
                sb.AppendLine("Cartao        Data Deposito  Valor (R$)");

                foreach (Data.DetalhePagamentoCartao dpc in cartoes)
                {
                    sb.AppendLine(String.Format("{0} {1} {2}",
                        Util.SubstringEx(dpc.DescricaoCartao, 13).PadRight(13), "", ""));

                    totalCartao = Math.Round(totalCartao + 0, 2);
                }
            }

            sb.AppendLine();

            if (totalFrete > 0)
                sb.AppendLine("           Frete Recebido R$ " + totalFrete.ToString("0.00").PadLeft(10) + "(+)");

            if (totalCheque > 0)
                sb.AppendLine("          Cheque Recebido R$ " + totalCheque.ToString("0.00").PadLeft(10) + "(+)");

            if (totalCartao > 0)
                sb.AppendLine("          Cartao Recebido R$ " + totalCartao.ToString("0.00").PadLeft(10) + "(+)");

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de troca de formas de pagamento");
            ComunicacaoECF.ImprimirRelatorioGerencial(sb.ToString());
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Recupera a lista de todos os subtipos de prazo.
        /// </summary>
        /// <returns>Lista de Subtipos de prazo.</returns>
        internal static List<Data.SubtipoPrazo> RecuperarListaSubtiposPrazos()
        {
            // Every prazo subtype except the one with Id 1.
            return Sistema.Sessao.CreateCriteria<Data.SubtipoPrazo>().Add(Restrictions.Not(Restrictions.Eq("Id", 1))).List<Data.SubtipoPrazo>().ToList();
        }
        #endregion
    }
}
