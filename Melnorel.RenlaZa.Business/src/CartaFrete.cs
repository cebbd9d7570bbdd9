using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Windows.Controls;
using System.Windows;
using log4net;

namespace Melnorel.RenlaZa.Business
{
    public class CartaFrete
    {
        /// <summary>
        /// Recupera uma Carta Frete 
        /// </summary>
        /// <param name="cliente"></param>
        /// <param name="numeroDocumento"></param>
        /// <param name="tipoCartaFrete"></param>
        /// <returns></returns>
        public static Data.CartaFrete RecuperarCartaFrete(Data.Cliente cliente, string numeroDocumento, string tipoCartaFrete)
        {
            return (from c in DAO.Query<Data.CartaFrete>(Sistema.Sessao)
                    where c.Cliente != null && c.Cliente.Id == cliente.Id && c.NumeroDocumento == numeroDocumento && c.TipoTexto == tipoCartaFrete
                    select c).FirstOrDefault();
        }

        /// <summary>
        /// Valida as cartas fretes identificando se alguma das mesmas foi usada indevidamente em outra venda. 
        /// Irá pesquisar as Cartas no histórico e retornará aquelas que já foram utilizadas e não estão canceladas.
        /// Obs: Se o Cliente, N.Frete e Tipo são iguais a pesquisa retorna ela como carta já utilizada
        /// </summary>
        /// <param name="cartasFretes"></param>
        /// <returns></returns>
        public static List<Data.CartaFrete> VerificarDuplicidadeHistoricoCartasFretes(List<Data.CartaFrete> cartasFretes)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.CartaFrete));
            Disjunction restricaoPorCarta = new NHibernate.Criterion.Disjunction();

            foreach (Data.CartaFrete cartaFrete in cartasFretes)
            {
                // Letters without a client or with an empty or non-positive number add no
                // condition, so they are never reported as reused.
                if (cartaFrete.Cliente != null && cartaFrete.Cliente.Id > 0 && !Util.IsNullOrTrimEmpty(cartaFrete.NumeroDocumento) && Util.ToInt32(cartaFrete.NumeroDocumento) > 0)
                {
                    Conjunction conjuncaoRestricoes = new Conjunction();
                    conjuncaoRestricoes.Add(Restrictions.Eq("Cliente.Id", cartaFrete.Cliente.Id));
                    // The number is compared after trimming and lower-casing. A stored number kept
                    // with other casing or spaces will not match.
                    conjuncaoRestricoes.Add(Restrictions.Eq("NumeroDocumento", cartaFrete.NumeroDocumento.Trim().ToLower()));
                    conjuncaoRestricoes.Add(Restrictions.Eq("TipoTexto", cartaFrete.TipoTexto));
                    //adiciona a restrição de que elas devem ser diferentes de cancelada
                    conjuncaoRestricoes.Add(Restrictions.Not(Restrictions.Eq("SituacaoNumerica", (short)SituacoesNotaPrazo.Cancelada)));
                    restricaoPorCarta.Add(conjuncaoRestricoes);
                }
            }

            // Each accepted letter adds one OR branch: same client, number and type, and not
            // cancelled. If no letter qualifies the disjunction is empty, so what the query
            // returns then depends on how NHibernate renders an empty disjunction.
            criteria.Add(restricaoPorCarta);

            return criteria.List<Data.CartaFrete>().ToList();
        }

        /// <summary>
        /// Inclui no StringBuilder os dados da lista de cartas fretes recebida. 
        /// MétodoApenas para incluir textos de relatório gerencial.
        /// </summary>
        /// <param name="cartasFretes"></param>
        /// <param name="sb"></param>
        public static void IncluirTextoListaCartasFreteParaRelatorioGerencial(List<Data.CartaFrete> cartasFretes, ref StringBuilder sb)
        {
            int numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();
            // Header and rows share one width, the printer's column count. The padding takes out
            // the fixed header text, separators and the 9-character "Valor(R$)" label, so the
            // label ends at the last column. With 48 columns: 48 - 40 = 8 spaces before the label.
            sb.AppendLine("Cliente" + "  " + "Pes.Cheg" + "  " + "S/A" + "  " + "N.Frete" + "".PadRight(numeroColunas - (7 + 2 + 8 + 2 + 3 + 2 + 7 + 9), ' ') + "Valor(R$)");
            sb.AppendLine("".PadRight(numeroColunas, '-'));

            // Width of the value field in each row, so values right-align under "Valor(R$)". With
            // 48 columns: 48 - 32 = 16 characters for the value. Fewer columns than 32 gives a
            // negative width, and PadLeft then throws.
            int colunas = (numeroColunas - (7 + 2 + 7 + 2 + 3 + 2 + 8 + 1));

            foreach (Data.CartaFrete cartaFrete in cartasFretes)
            {
                // Row layout is code(7), two spaces, weight(7), two spaces, type(3), two spaces,
                // number(8), one space, then the value field. PadLeft only pads and never cuts, so
                // longer texts push later columns to the right.
                sb.AppendLine(string.Format("{0}  {1}  {2}  {3} {4}", cartaFrete.Cliente.Codigo.ToString().PadLeft(7, ' '), cartaFrete.PesoChegada.ToString().PadLeft(7, ' '), cartaFrete.TipoTexto.PadLeft(3, ' '), cartaFrete.NumeroDocumento.Trim().PadLeft(8, ' '), cartaFrete.Valor.ToString("0.00").PadLeft(colunas, ' ')));
            }
        }

        /// <summary>
        /// Valida as cartas fretes informadas no windows. 
        /// </summary>
        /// <param name="listaCartasFretes"></param>
        /// <param name="linhaCampoInvalido"></param>
        /// <param name="campoErro"></param>
        /// <param name="cartasFretesConsideradas"></param>
        /// <returns></returns>
        public static bool ValidarCartasFretesInformadas(ListaCartasFretes listaCartasFretes, out int linhaCampoInvalido, out CamposCartaFrete campoErro, out ListaCartasFretes cartasFretesConsideradas)
        {
            // Defaults returned on success: no invalid line, and Cliente as a placeholder field.
            linhaCampoInvalido = -1;
            campoErro = CamposCartaFrete.Cliente;
            cartasFretesConsideradas = new ListaCartasFretes();

            double valorMaximoPermitido = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirCriacaoCreditoComCartaFreteValorMaximo));

            Dictionary<Data.Pessoa, double> dictClienteComValorCartas = new Dictionary<Data.Pessoa, double>();

            int linha = 0;

            foreach (Data.CartaFrete cartaFrete in listaCartasFretes)
            {
                // Rows with no value, no client and zero arrival weight are treated as blank grid
                // lines and skipped. They are neither validated nor counted in the line index.
                if (cartaFrete.Valor != 0 || cartaFrete.Cliente != null || cartaFrete.PesoChegada != 0)
                {
                    #region Validações de preenchimento dos campos

                    //se: nenhum cliente informado
                    if (cartaFrete.Cliente == null || cartaFrete.Cliente.Id <= 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido informar uma Carta Frete sem um cliente identificado.\r\nPor favor, revise os dados informados.", TiposMensagem.Erro);
                        linhaCampoInvalido = linha;
                        campoErro = CamposCartaFrete.Cliente;
                        return false;
                    }

                    //se: cliente não permite carta frete
                    if (!cartaFrete.Cliente.ParametroCartaFrete)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse cliente não está configurado para utilizar Cartas Fretes.\r\nPor favor, revise os dados informados.", cartaFrete.Cliente.Codigo, cartaFrete.Cliente.Nome), TiposMensagem.Erro);
                        linhaCampoInvalido = linha;
                        campoErro = CamposCartaFrete.Cliente;
                        return false;
                    }                    

                    //se: cliente sem prazo
                    if(cartaFrete.Cliente.Prazo == null || cartaFrete.Cliente.Prazo.Id <= 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse cliente não possui um prazo, portanto não pode utilizar Cartas Fretes.\r\nPor favor, revise os dados informados.", cartaFrete.Cliente.Codigo, cartaFrete.Cliente.Nome), TiposMensagem.Erro);
                        linhaCampoInvalido = linha;
                        campoErro = CamposCartaFrete.Cliente;
                        return false;
                    }

                    //se: nenhum n° carta frete informado
                    if (Util.IsNullOrTrimEmpty(cartaFrete.NumeroDocumento))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido informar uma Carta Frete sem número.\r\nPor favor, revise os dados informados.", TiposMensagem.Erro);
                        linhaCampoInvalido = linha;
                        campoErro = CamposCartaFrete.NumeroCartaFrete;
                        return false;
                    }

                    // Arrival weight is limited to 60,000 kg per letter.
                    if (cartaFrete.PesoChegada > 60000)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O peso de chegada de cada Carta Frete não pode ser superior a 60.000 Kg.\r\nPor favor, revise os dados informados.", TiposMensagem.Erro);
                        linhaCampoInvalido = linha;
                        campoErro = CamposCartaFrete.PesoChegada;
                        return false;
                    }

                    if (cartaFrete.Valor <= 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhuma Carta Frete pode ter o valor zerado.\r\nPor favor, revise os dados informados.", TiposMensagem.Erro);
                        linhaCampoInvalido = linha;
                        campoErro = CamposCartaFrete.Valor;
                        return false;
                    }

                    //se: valor carta maior do que o máximo por carta
                    if (cartaFrete.Valor > valorMaximoPermitido)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor máximo permitido para cada Carta Frete é " + valorMaximoPermitido.ToString("c") + "\r\nPor favor, revise os dados informados.", TiposMensagem.Erro);
                        linhaCampoInvalido = linha;
                        campoErro = CamposCartaFrete.Valor;
                        return false;
                    }

                    // Values are summed per client so the credit check below runs once on each
                    // client's total, not once per letter. Keys rely on Pessoa equality, so two
                    // separately loaded instances of the same client only merge if Pessoa defines
                    // equality by identity.
                    if (!dictClienteComValorCartas.ContainsKey(cartaFrete.Cliente))
                    {
                        dictClienteComValorCartas.Add(cartaFrete.Cliente, 0);
                    }

                    // Rounded to 2 decimals on each addition, so float error does not build up.
                    // Example: 0.1 + 0.2 is kept as 0.30.
                    dictClienteComValorCartas[cartaFrete.Cliente] = Math.Round(dictClienteComValorCartas[cartaFrete.Cliente] + cartaFrete.Valor, 2);

                    cartasFretesConsideradas.Add(cartaFrete);

                    // Counts only the rows that were kept, so linhaCampoInvalido indexes the
                    // considered rows, not the raw grid rows.
                    linha++;

                    #endregion
                }
            }

            // With no started sale, the credit check gets null for the sale.
            Data.Venda venda = null;
            //se o caixa está em venda, pega a venda atual
            if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)            
                venda = PDV.VendaAtual;
            
            //verifica, por cliente, a autorização de utilização de crédito com o valor total das cartas
            foreach (KeyValuePair<Data.Pessoa, double> item in dictClienteComValorCartas)
            {
                // The credit check returns no row, so the error is reported on the first line.
                if (!Cliente.VerificarAutorizacaoUtilizacaoCreditoComCartaFrete(item.Value, item.Key, venda))
                {
                    // Client-level failures point to line 0 because the total is not tied to one
                    // row.
                    linhaCampoInvalido = 0;
                    campoErro = CamposCartaFrete.Valor;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Verifica as formas de troco da operação e preenche os itens recebidos conforme as formas utilizadas.
        /// Também solicita a seleção de cheques de terceiros e cria o haver do cliente
        /// conforme as formas que foram utilizadas na operação.
        /// </summary>
        /// <param name="formasTrocoOperacao"></param>
        /// <param name="repetirSolicitacaoInformeTroco"></param>
        /// <param name="chequesTerceirosTroco"></param>
        /// <param name="chequesProprioTroco"></param>
        /// <param name="haverTroco"></param>
        /// <param name="itensTrocoPorForma"></param>
        public static void TratarFormasTrocoOperacao(List<ValorFormaTroco> formasTrocoOperacao, ref bool repetirSolicitacaoInformeTroco,
            ref List<DocumentoQuitacaoPostoFacil> chequesTerceirosTroco, ref List<DocumentoQuitacaoPostoFacil> chequesProprioTroco, ref Data.HaverAdiantamento haverTroco,
            ref Dictionary<FormasTroco, ItemTrocoOperacao> itensTrocoPorForma, string nomeOperacao, int idOperacao)
        {
            //preenche os itens de formas de troco que serão usadas.
            foreach (var item in formasTrocoOperacao)
            {
                // Several entries with the same change form are merged into one item. The
                // dictionary comes from the caller and may already hold values, which are added
                // to, not replaced.
                if (!itensTrocoPorForma.ContainsKey(item.Forma))
                {
                    itensTrocoPorForma.Add(item.Forma,
                         new ItemTrocoOperacao()
                         {
                             FormaTroco = item.Forma,
                         });
                }
                // Rounded to cents on each addition, as for the letter totals.
                itensTrocoPorForma[item.Forma].Valor = Math.Round(itensTrocoPorForma[item.Forma].Valor + item.Valor, 2);
            }

            //verifica se é preciso solicitar a seleção de algum cheque de terceiros.
            if (itensTrocoPorForma.ContainsKey(FormasTroco.ChequeTerceiro))
            {
                if (itensTrocoPorForma[FormasTroco.ChequeTerceiro].Valor > 0)
                {
                    bool cancelado = false;
                    // The dialog is asked for cheques that cover the whole third-party cheque
                    // change.
                    chequesTerceirosTroco = Cheque.SolicitarSelecaoChequesTerceirosParaQuitacao(itensTrocoPorForma[FormasTroco.ChequeTerceiro].Valor, "Selecione os cheques para serem quitados (usados como troco)", out cancelado);

                    //se cancelado ou nenhum cheque retornado, refazer o processo.
                    if (cancelado || Util.IsNullOrEmpty(chequesTerceirosTroco))
                    {
                        repetirSolicitacaoInformeTroco = true;
                    }
                    else if (chequesTerceirosTroco.Count == 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque foi selecionado para ser usado como troco.", TiposMensagem.Erro);
                        repetirSolicitacaoInformeTroco = true;
                    }
                }
            }

            //verifica se existem valores para trocar em haver/adiantamento.
            if (itensTrocoPorForma.ContainsKey(FormasTroco.HaverCliente))
            {
                if (itensTrocoPorForma[FormasTroco.HaverCliente].Valor > 0)
                {
                    //cria haver
                    haverTroco = new Data.HaverAdiantamento();
                    haverTroco.EmpresaId = Sistema.IdEmpresa;
                    haverTroco.Tipo = TiposHaverAdiantamento.Adiantamento;
                    // The current sale gives the customer and the sale only when it is the
                    // operation giving the change.
                    if (nomeOperacao == "VENDA" && PDV.VendaAtual != null && PDV.VendaAtual.Id == idOperacao)
                    {
                        haverTroco.Cliente = PDV.VendaAtual.Cliente;
                        haverTroco.VendaTroco = PDV.VendaAtual;
                    }
                    haverTroco.Valor = itensTrocoPorForma[FormasTroco.HaverCliente].Valor;
                    haverTroco.TipoDocumento = TiposDocumentoHaver.DevolucaoMercadoria;
                    haverTroco.Caixa = Sistema.UltimoCaixa;
                    // Marked for replication and opened with the local machine time.
                    haverTroco.ColocarNaFilaReplicacao = true;
                    haverTroco.DataHoraCPU = DateTime.Now;
                    haverTroco.Situacao = SituacoesNotaPrazo.Aberta;
                }
            }
        }
    }
}
