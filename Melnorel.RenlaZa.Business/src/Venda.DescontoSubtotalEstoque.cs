#region using's

using ACBrFramework;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using Guid = System.Guid;
using System.Web;
using System.Runtime.Serialization.Json;
using Melnorel.RenlaZa.ComunicacaoPFSOA;
using Task = System.Threading.Tasks.Task;
using System.Timers;
using System.Windows.Threading;
using System.Windows;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using System.Diagnostics;
using Microsoft.VisualBasic;
using System.Net.Http;
using Newtonsoft.Json;
using AMS.Profile;
using Microsoft.Win32;
using NHibernate.Util;
using System.ServiceModel;
#endregion
namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Informa o valor do desconto do subtotal e realiza o consequente cálculo do valor líquido da venda e o status de liberado da venda
        /// </summary>
        /// <param name="venda">Venda atual para a qual será informado o desconto</param>
        public static bool InformarDescontoSubtotal(Data.Venda venda)
        {
            // Only the printer model string is checked here. A null DadosECF or null Modelo lets
            // the discount go ahead, while any model containing TM-T900 or TM-T800 is refused
            // before any other check runs.
            if (ControleECF.DadosECF != null && ControleECF.DadosECF.Modelo != null && (ControleECF.DadosECF.Modelo.Contains("TM-T900") || ControleECF.DadosECF.Modelo.Contains("TM-T800")))
            {
                // O comando Abre_uma_Gaveta do modelo TM-T800 no SweEcf (os_mp2100fiscaltker.dll v1.10.0.3) está puxando pelo driver ECF errado, dessa forma a impressão do desconto sobre o desconto insere textos que mudam a formatacao da impressao do cupom e a quantidade de papel fazendo com que o cupom nao seja fechado corretamente
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Desconto sobre o subtotal desativado para esse modelo de ECF.", TiposMensagem.Alerta);
                return false;
            }

            // Permitir concessão de desconto subtotal se só existirem pagamentos ou retiradas de caixa sem valor (todos os valores deverão ser cancelados antes da concessão do desconto)
            if (!Util.IsNullOrEmpty(venda.Pagamentos)) //Se existir pagamentos associados a venda
            {
                // Any payment already on the sale blocks the discount, whatever its amount, so
                // payments must be cancelled first and the net total is only cut while nothing has
                // been paid against it.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O desconto sobre o subtotal deve ser concedido antes de qualquer forma de pagamento", TiposMensagem.Alerta);
                return false; // Existe pagamento ou retirada de uma venda com valor, não podendo ser cancelada
            }

            // Only fiscal items with a fuel whose Id is positive count here. Cancelled or
            // non-fiscal fuel items do not block the subtotal discount.
            bool itensCombustivel = false;
            foreach (ItemVenda item in venda.Itens) //Percorre os itens da venda
            {
                if (item.Situacao == SituacoesItemVenda.Fiscal && item.Combustivel != null && item.Combustivel.Id > 0) //Se o item for fiscal e referente a combustível
                {
                    itensCombustivel = true;
                    break;
                }
            }

            if (itensCombustivel) // Se tiver itens de combustível, não permitir a aplicação do desconto
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido conceder desconto sobre o subtotal em vendas que contém combustível", TiposMensagem.Alerta);
                return false;
            }

            // A cancelled dialog or an empty value returns false and leaves the sale unchanged.
            // Conteudo is cast straight to double, so the dialog must hand back a boxed double.
            var resultado = CacheDados.ComunicacaoUsuario.SolicitarDadosDescontoAcrescimo(venda);
            if (resultado.Resultado != TiposRetornoComunicacaoUsuario.OK ||
                resultado.Conteudo == null) return false;
            double valorDesconto = (double)resultado.Conteudo;
            // Called with no confirmation and not as finalization, so the employee identification
            // check in the overload is skipped on this path.
            ConcederDescontoSubtotal(venda, valorDesconto, false);
            return true;
        }



        public static void ConcederDescontoSubtotal(Data.Venda venda, double valorDesconto, bool pedirConfirmacaoUsuario)
        {
            ConcederDescontoSubtotal(venda, valorDesconto, pedirConfirmacaoUsuario, false);
        }

        /// <summary>
        /// Informar o valor do desconto do subtotal e realiza o consequente cálculo do valor líquido da venda e o status de liberado da venda
        /// </summary>
        /// <param name="venda">Venda atual para a qual será informado o desconto</param>
        /// <param name="valorDesconto">Valor do desconto no subtotal já validado e preparado para ser concedido no cupom</param>
        public static void ConcederDescontoSubtotal(Data.Venda venda, double valorDesconto, bool pedirConfirmacaoUsuario, bool finalizandoVenda)
        {
            // SAT sales return silently with no message and no change to the totals. Callers that
            // pass through here still see the call succeed.
            if (venda.TipoVenda == TiposVenda.VendaSAT) return;

            if (pedirConfirmacaoUsuario)
            {
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Deseja finalizar a venda concedendo um desconto de {0:c}?", valorDesconto), TiposMensagem.Aviso, true))
                    return;
            }

            // The responsible-employee identification is asked for only on non-fiscal sales being
            // finalized. A failed identification leaves the totals untouched.
            if (venda.TipoVenda == TiposVenda.VendaNFiscal && finalizandoVenda)
                if (!Funcionario.ValidarIdentificacaoFuncionarioResponsavelFinalizacaoVenda()) return;


            // The discount is added to any discount already on the sale, not put in its place.
            // Both totals are rounded to 2 places, e.g. an existing 10.00 plus 5.50 gives 15.50,
            // and a net of 100.00 drops to 94.50. No lower bound is checked, so the net can go
            // negative.
            venda.ValorDescontoSubtotal = Math.Round(venda.ValorDescontoSubtotal + valorDesconto, 2);
            venda.ValorTotalLiquido = Math.Round(venda.ValorTotalLiquido - valorDesconto, 2);
        }

        /// <summary>
        /// Remove o desconto do subtotal caso exista na venda atual e realiza o consequente cálculo do valor líquido da venda e o status de liberado da venda
        /// </summary>
        /// <param name="fazerPergunta">Indica se o usuário deve confirmar o cancelamento do desconto</param>
        public static bool CancelarDescontoSubtotal(bool fazerPergunta)
        {
            //Esta informado desconto sobre subtotal?
            if (PDV.VendaAtual.ValorDescontoSubtotal <= 0) return false; //Se não for,: retorna false

            //Permitir cancelar desconto subtotal se só existirem pagamentos ou retiradas de caixa sem valor (todos os valores deverão ser cancelados antes da concessão do desconto)
            if (!Util.IsNullOrEmpty(PDV.VendaAtual.Pagamentos)) //Se existir pagamentos associados a venda
            {
                // Same rule as when granting: payments must be cancelled before the discount can
                // be removed.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Para cancelar o desconto sobre o subtotal é necessário cancelar antes os pagamentos já realizados", TiposMensagem.Alerta);
                return false; // Existe pagamento ou retirada de uma venda com valor, não podendo ser cancelada
            }

            if (fazerPergunta)
            {
                // Perguntar se o usuário deseja cancelar o desconto subtotal
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar o desconto sobre o subtotal?", TiposMensagem.Aviso))
                    return false; //Caso usuário não deseje cancelar retorna false
            }
            // Cancelar o desconto sobre o subtotal da venda
            PDV.VendaAtual.ValorTotalLiquido = Math.Round(PDV.VendaAtual.ValorTotalLiquido + PDV.VendaAtual.ValorDescontoSubtotal, 2); //incrementa o valor do desconto ao valor total
            // The discount must be added back to the net total before it is zeroed. Swapping these
            // two lines would add back zero and lose the discount amount.
            PDV.VendaAtual.ValorDescontoSubtotal = 0; //Zera o valor do desconto da venda

            return true;
        }


        /// <summary>
        /// Obtem os itens da venda filtrado pelo o tipo de tributado e pela aliquta de ICMS a mesma deverá estar ordenada descrescente
        /// </summary>
        /// <param name="venda">Venda da qual deverão ser extraídos os itens</param>
        /// <param name="tipoTributo">O tipo de tributo</param>
        /// <param name="percentualAliquota">Percentual da aliquota de ICMS desejada</param>
        /// <returns>Itens no arquivo tipo de tributo informada ordenados por valor decrescente</returns>
        private static List<ItemVenda> obterItensVendaPorTipoTributoEAliquotaOrdenadosPorValorDecrescente(Data.Venda venda, TiposTotalizadorParcialReducaoZ tipoTributo, double percentualAliquota)
        {
            //Filtra pelo tipo e aliquota de ICMS, e ordena do maior valor para o menor
            return venda.Itens.Where(i => i.Situacao == SituacoesItemVenda.Fiscal && i.TipoTributacao == converterTipoTributo(tipoTributo)
            && (converterTipoTributo(tipoTributo) != TiposTributacaoItemVenda.ICMS
            || i.PercentualImposto == percentualAliquota)).OrderByDescending(i => i.ValorTotal).ToList();
        }

        /// <summary>
        /// Realiza a soma dos valores totais de acordo com os itens da venda informados
        /// </summary>
        /// <param name="itens">Itens da venda</param>
        /// <returns>Soma do valores totais dos itens informados</returns>
        private static double obterSomaValorItens(List<ItemVenda> itens)
        {
            // The sum is rounded to 2 places, so the cent total can differ slightly from the sum
            // of the unrounded item values.
            return Math.Round(itens.Sum(i => i.ValorTotal), 2);
        }

        /// <summary>
        /// Converter a tributação do ECF para a tributação da venda
        /// </summary>
        /// <param name="tipoTotalizadorECF"></param>
        /// <returns></returns>
        private static TiposTributacaoItemVenda converterTipoTributo(TiposTotalizadorParcialReducaoZ tipoTotalizadorECF)
        {
            // Any totalizer not listed in the switch, including the taxed ones, maps to ICMS.
            TiposTributacaoItemVenda retorno = TiposTributacaoItemVenda.ICMS;
            switch (tipoTotalizadorECF)
            {
                case TiposTotalizadorParcialReducaoZ.I:
                    retorno = TiposTributacaoItemVenda.Isento;
                    break;
                case TiposTotalizadorParcialReducaoZ.N:
                    retorno = TiposTributacaoItemVenda.Naoincidente;
                    break;
                case TiposTotalizadorParcialReducaoZ.S:
                    retorno = TiposTributacaoItemVenda.ISS;
                    break;
                case TiposTotalizadorParcialReducaoZ.F:
                    retorno = TiposTributacaoItemVenda.SubstituicaoTributaria;
                    break;
                case TiposTotalizadorParcialReducaoZ.II:
                    retorno = TiposTributacaoItemVenda.Semtributacao;
                    break;
                case TiposTotalizadorParcialReducaoZ.RR:
                    retorno = TiposTributacaoItemVenda.RR;
                    break;
                case TiposTotalizadorParcialReducaoZ.NP:
                    retorno = TiposTributacaoItemVenda.NP;
                    break;
                case TiposTotalizadorParcialReducaoZ.DF:
                    retorno = TiposTributacaoItemVenda.DF;
                    break;
                default:
                    break;
            }
            return retorno;
        }

        /// <summary>
        /// Metodo responsável validar se a quantidade solicitada de uma entidade (produto, serviço ou combustível) está disponível em estoque
        /// </summary>
        /// <param name="tipoEntidade">Tipo da entidade cujo saldo de estoque será verificado: Produto, Combustível ou Serviço</param>
        /// <param name="entidade">Entidade cujo saldo de estoque será verificado</param>
        /// <param name="quantidadeSolicitada">Quantidade solicitada</param>
        /// <param name="venda">Venda através da qual será verificado o estoque</param>
        /// <param name="bico">Bico para consulta de disponibilidade de estoque para combustíveis</param>
        /// <param name="saldoEstoque">Saldo disponível em estoque da entidade informada</param>
        /// <returns>Verdadeiro se a entidade tiver disponibilidade de estoque para atender a quantidade solicitada. Caso contrário, retorna  falso</returns>
        internal static bool ValidarDisponibilidadeEstoque(
            TiposEntidadeItemVenda tipoEntidade,
            object entidade,
            int idEntidade,
            double quantidadeSolicitada,
            Data.Venda venda,
            Data.Bico bico,
            AbastecimentoPendente abastecimentoPendente,
            bool itemEstoqueJaReservado,
            Data.EstoqueProdutoLocal estoqueProdutoLocal,
            out double saldoEstoque)
        {
            saldoEstoque = 0;
            bool retorno = true;

            String tipoEntidadeDescricao;
            switch (tipoEntidade)
            {
                case TiposEntidadeItemVenda.Servico: tipoEntidadeDescricao = "serviço"; break;
                case TiposEntidadeItemVenda.Produto: tipoEntidadeDescricao = "produto"; break;
                default: tipoEntidadeDescricao = "combustível"; break;
            }

            if (tipoEntidade == TiposEntidadeItemVenda.Produto)
            {
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizarDadosEstoqueLocalProdutoLE) == "s" &&
                    LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirCriarMovimentoLE) == "s" &&
                    estoqueProdutoLocal != null)
                {
                    // When the stock for this item is already reserved, the whole local quantity
                    // is used. Otherwise only the quantity really available is used, so the
                    // reservation is not counted twice.
                    if (itemEstoqueJaReservado)
                    {
                        saldoEstoque = Math.Round(estoqueProdutoLocal.Quantidade, 3);
                    }
                    else
                    {
                        saldoEstoque = Math.Round(estoqueProdutoLocal.QuantidadeRealDisponivel, 3);
                    }
                }
                else
                {
                    // The second argument is true only when the item is not yet reserved,
                    // mirroring the local-stock branch above.
                    saldoEstoque = Produto.ConsultarEstoqueAtual(idEntidade, !itemEstoqueJaReservado);
                }
                // The balance is compared unrounded against the requested quantity, so an equal
                // amount is accepted.
                retorno = saldoEstoque >= quantidadeSolicitada;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.Combustivel || tipoEntidade == TiposEntidadeItemVenda.CombustivelComprado)
            {
                saldoEstoque = EstoqueTanqueCombustivel.ConsultarEstoqueAtualCombustivel(bico);
                //CC: Adicionando uma condição que chama o metodo ObterQuantidadeTotalAbastecimentosPendentesCombustivel. Esse metodo faz a consulta da quantidade pendente de abastecimento para um determinado combustivel
                //recebendo o idCombustivel e o Abastecimento pendente que esta sendo validado. Esse método traz o total de qlts dos outros abastecimentos pendentes desse abastecimento.
                if (abastecimentoPendente != null && abastecimentoPendente.Id > 0)
                {
                    // For a pending fueling the requested quantity is not compared at all. A
                    // balance of zero or more always passes.
                    if (saldoEstoque >= 0)
                    {
                        retorno = true;
                    }
                    else
                    {
                        double qdadTotalOutrosAbastecimentosPendentes = 0.0;
                        qdadTotalOutrosAbastecimentosPendentes = Abastecimento.ObterQuantidadeTotalAbastecimentosPendentesCombustivel(
                            bico.Tanque.Combustivel.Id, abastecimentoPendente);
                        Util.GerarLog(TiposLog.Debug, "Qtd total de litros dos outros abastecimentos pendentes deste combustível: " + qdadTotalOutrosAbastecimentosPendentes.ToString("0.000"));
                        // A negative tank balance is accepted only if the other pending fuelings
                        // cover the deficit, e.g. a balance of -20 passes with 25 litres pending
                        // elsewhere and fails with 15. This path reads bico.Tanque.Combustivel, so
                        // bico must be set.
                        retorno = qdadTotalOutrosAbastecimentosPendentes >= (saldoEstoque * -1);
                    }

                }
                else
                {
                    // Services fall through both branches and always return true with a balance of
                    // 0.
                    retorno = saldoEstoque >= quantidadeSolicitada;
                }
            }

            Util.GerarLog(TiposLog.Debug, "Concluiu consulta do saldo disponível em estoque do " + tipoEntidadeDescricao + " com ID = " + idEntidade.ToString() + " - Saldo = " + saldoEstoque.ToString() +
                (estoqueProdutoLocal != null ? " (local de estoque: " + ((estoqueProdutoLocal.LocalEstoque != null && estoqueProdutoLocal.LocalEstoque.Descricao != null) ? estoqueProdutoLocal.LocalEstoque.Descricao : "NULL") + ")" : string.Empty));
            return retorno;
        }

        /// <summary>
        /// Método o qual gera o relatório de movimetação de vendas dos produtos de acordo com o turno da venda
        /// </summary>
        /// <param name="itensVendas">Lista dos itens de venda</param>
        /// <param name="dataVenda">Data dos itens de vendas</param>
        /// <param name="turnos">Lista dos turnos selecionados</param>
        /// <returns>Retorna o relatório e é cumulativo a quantidade de turnos selecionada, exemplo:
        /// Com valores inferiores a 10:00 hrs e 0 a 12:00 hrs e 2 casas decimais
        /// ==========================================
        /// Emitido em 23/11/2020 as 09:59
        /// ==========================================
        /// DATA MOV: 23/11/2020  TURNO: 1
        /// -----------------------------------------
        /// Descrição 2|T1    
        /// ---------+----
        /// Teste     | 5,00
        ///           |     
        /// -----------------------------------------
        ///      
        /// Exemplo com valores superios a 12:00 hrs e 0 a 22:00 hrs e zero casas decimais
        /// ==========================================
        /// Emitido em 23/11/2020 as 14:34
        /// ==========================================
        /// DATA MOV: 23/11/2020                    
        /// TURNOS: 1,2                             
        /// -----------------------------------------
        /// Descrição 1  | T1   | T2  |  Tot.        
        /// -------------+------+-----+-----
        /// Soda         |     5|    2|     7
        /// -------------+------+-----+-----
        /// *vendas turnos 3 incluidas no total
        /// </returns>
        public static string GerarRelatorioVendasProdutosDia(List<ItemVenda> itensVendas, DateTime dataVenda, List<int> turnos, bool exibirQtdeFracionada)
        {
            // Lines are grouped by the level-1 product or service. Items with neither a product
            // nor a service share the key (0,0) and form one group. The sort order follows first
            // appearance in itensVendas.
            var itensAgrupados = itensVendas.GroupBy(i => new { Serv = (i.Produto != null ? i.Produto.ProdutoNivel1.Id : 0), Prod = (i.Servico != null ? i.Servico.ServicoNivel1.Id : 0) })
                .Select(itenVendaAgrupadasGroupBy => itenVendaAgrupadasGroupBy.ToList()).ToList();

            StringBuilder relatorio = new StringBuilder();
            // 48 columns is the width used when neither a fiscal nor a non-fiscal printer is
            // configured.
            int numeroColunasImp = 48;
            if (ComunicacaoECF.DadosECFAtual != null || ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
            {
                numeroColunasImp = ComunicacaoECF.ObterNumeroColunasImpressao();
            }
            string turnosDisplay = string.Join(",", turnos.Select(t => t.ToString()));

            relatorio.AppendLine("".PadLeft(numeroColunasImp, '='));
            relatorio.AppendLine(string.Format("Emitido em {0:dd/MM/yyyy} as {0:HH:mm} ", DateTime.Now).PadLeft(numeroColunasImp));
            relatorio.AppendLine("".PadLeft(numeroColunasImp, '='));
            var dataMovimentoDisplay = string.Format("DATA MOV: {0:dd/MM/yyyy}", dataVenda);
            var turnoDisplay = string.Format("TURNO{0}: {1}", turnosDisplay.Contains(',') ? "S" : string.Empty, turnosDisplay);
            var dataHeadDisplay = dataMovimentoDisplay + "  " + turnoDisplay;
            // When the date and the shift list do not fit on one line, they are split across two
            // lines instead of being cut off.
            if (dataHeadDisplay.Length > numeroColunasImp)
            {
                dataHeadDisplay = dataMovimentoDisplay + "\r\n" + turnoDisplay;
            }
            relatorio.AppendLine(dataHeadDisplay);

            // turnos must hold at least one shift, or this line throws. Zero means "no column" for
            // the second and third shifts, so a shift numbered 0 in those positions is never
            // shown.
            int turnoPrincipal1 = turnos[0];
            int turnoPrincipal2 = turnos.Count >= 2 ? turnos[1] : 0;
            int turnoPrincipal3 = turnos.Count >= 3 ? turnos[2] : 0;
            bool possuiMaisDoQue3turnos = turnos.Count > 3;

            // Without fractional display, quantities are rounded to whole numbers. With it, they
            // are rounded to 3 places.
            int numeroCarecteresColunaTurno = exibirQtdeFracionada ? 3 : 0; //Número de casas decimais das quantidades
            int colunaTurnoTamanho = exibirQtdeFracionada ? 9 : 5;
            int colunaTurnoTamanhoCorrecao = colunaTurnoTamanho - 1;
            int indexUltimaColuna = 1;
            if (turnos.Count > 1 && turnos.Count <= 3)
            {
                // One column per shift plus a total column, capped at 4 columns, which means 3
                // shifts plus the total. For example, 2 shifts without fractions on 48 columns
                // gives 5*3=15 turn characters and 33 for the description, with each cell 4
                // characters wide after its '|' separator.
                colunaTurnoTamanho *= (turnos.Count + 1);
                indexUltimaColuna = turnos.Count + 1;
            }
            else if (turnos.Count > 3)
            {
                // With more than 3 shifts, the extra shifts get no column of their own. They are
                // counted only in the total.
                colunaTurnoTamanho *= 4;
                indexUltimaColuna = 4;
            }


            int colunaDescTamanho = numeroColunasImp - colunaTurnoTamanho;
            bool vendasQuebradas1TurnoSomado = false;
            foreach (var iva in itensAgrupados)
            {
                relatorio.AppendLine(new string('-', numeroColunasImp));
                string valorDescricao = string.Empty;
                // The first item decides the group's heading. A product with Id 0 falls back to
                // the service, and a line with neither is left with an empty description.
                if (iva.FirstOrDefault().Produto != null && iva.FirstOrDefault().Produto.Id > 0)
                {
                    valorDescricao = iva.FirstOrDefault().Produto.ProdutoNivel1.Descricao;
                }
                else if (iva.FirstOrDefault().Servico != null && iva.FirstOrDefault().Servico.Id > 0)
                {
                    valorDescricao = iva.FirstOrDefault().Servico.ServicoNivel1.Descricao;
                }

                relatorio.AppendLine(string.Format("{0}|{1}{2}{3}{4}",
                          Util.SubstringEx(valorDescricao, colunaDescTamanho).PadRight(colunaDescTamanho),
                          Util.CentralizarTexto("T" + turnoPrincipal1, colunaTurnoTamanhoCorrecao),
                          turnoPrincipal2 > 0 ? "|" + Util.CentralizarTexto("T" + turnoPrincipal2, colunaTurnoTamanhoCorrecao) : "",
                          turnoPrincipal3 > 0 ? "|" + (possuiMaisDoQue3turnos ? ("T" + turnoPrincipal3 + "*").PadRight(colunaTurnoTamanhoCorrecao) : Util.CentralizarTexto("T" + turnoPrincipal3, colunaTurnoTamanhoCorrecao)) : "",
                          turnos.Count > 1 ? "|Tot." : ""));
                StringBuilder sb = new StringBuilder();
                // One "+----" segment is drawn per turn or total column, matching the '|' cells in
                // the heading above.
                for (int c = 0; c < indexUltimaColuna; c++)
                {
                    sb.Append("+" + new string('-', colunaTurnoTamanhoCorrecao));
                }

                relatorio.AppendLine(string.Format("{0}{1}",
                        new string('-', colunaDescTamanho),
                        sb.ToString()));

                //O loop a seguir é para os itens que podem ser iguais ou ter código diferente que no final resultará na mesma descrição / linha, exemplo:
                //Uma estação de trabalho que tenha a configuração em que gere um item diferente para estações de trabalho com um mesmo produto
                foreach (var iv in iva.GroupBy(i => new { Serv = (i.Produto != null ? i.Produto.Id : 0), Prod = (i.Servico != null ? i.Servico.Id : 0) })
                .Select(itenVendaAgrupadasGroupBy => itenVendaAgrupadasGroupBy.ToList()).ToList())
                {
                    // Items with different product or service Ids but the same level-1 entry are
                    // listed as separate lines under one heading.
                    var item = iv.FirstOrDefault();
                    double quantidadeTurno1 = 0;
                    double quantidadeTurno2 = 0;
                    double quantidadeTurno3 = 0;

                    // Once a rounded fractional quantity has been detected, the later sums are
                    // only rounded and are not checked again.
                    if (exibirQtdeFracionada || vendasQuebradas1TurnoSomado == true)
                    {
                        quantidadeTurno1 = Math.Round(iv.Where(i => i.Venda.Caixa.Turno == turnoPrincipal1).Sum(i => i.Quantidade), numeroCarecteresColunaTurno);
                    }
                    else
                    {
                        quantidadeTurno1 = iv.Where(i => i.Venda.Caixa.Turno == turnoPrincipal1).Sum(i => i.Quantidade);
                        // Only without fractional display can rounding to 0 places change the
                        // value, e.g. 2.5 becomes 2. The flag then triggers the rounding footnote
                        // at the end of the report.
                        vendasQuebradas1TurnoSomado = (Math.Round(quantidadeTurno1, 3) != Math.Round(quantidadeTurno1, numeroCarecteresColunaTurno));
                        quantidadeTurno1 = Math.Round(quantidadeTurno1, numeroCarecteresColunaTurno);
                    }

                    if (turnoPrincipal2 > 0)
                    {
                        if (exibirQtdeFracionada || vendasQuebradas1TurnoSomado == true)
                        {
                            quantidadeTurno2 = Math.Round(iv.Where(i => i.Venda.Caixa.Turno == turnoPrincipal2).Sum(i => i.Quantidade), numeroCarecteresColunaTurno);
                        }
                        else
                        {
                            quantidadeTurno2 = iv.Where(i => i.Venda.Caixa.Turno == turnoPrincipal2).Sum(i => i.Quantidade);
                            vendasQuebradas1TurnoSomado = (quantidadeTurno2 != Math.Round(quantidadeTurno2, numeroCarecteresColunaTurno));
                            quantidadeTurno2 = Math.Round(quantidadeTurno2, numeroCarecteresColunaTurno);
                        }
                    }
                    if (turnoPrincipal3 > 0)
                    {
                        if (exibirQtdeFracionada || vendasQuebradas1TurnoSomado == true)
                        {
                            quantidadeTurno3 = Math.Round(iv.Where(i => i.Venda.Caixa.Turno == turnoPrincipal3).Sum(i => i.Quantidade), numeroCarecteresColunaTurno);
                        }
                        else
                        {
                            quantidadeTurno3 = iv.Where(i => i.Venda.Caixa.Turno == turnoPrincipal3).Sum(i => i.Quantidade);
                            vendasQuebradas1TurnoSomado = (quantidadeTurno3 != Math.Round(quantidadeTurno3, numeroCarecteresColunaTurno));
                            quantidadeTurno3 = Math.Round(quantidadeTurno3, numeroCarecteresColunaTurno);
                        }
                    }

                    // The total sums every item in the line, including shifts beyond the third and
                    // any shift not in turnos that is present in itensVendas.
                    double quantidadeTotal = Math.Round(iv.Sum(i => i.Quantidade), numeroCarecteresColunaTurno);
                    // Descriptions longer than the column are cut to fit and never wrap.
                    string descricaoLinha = Util.SubstringEx(item.CodigoFiscal + " " + item.DescricaoItem, colunaDescTamanho).PadRight(colunaDescTamanho);
                    relatorio.AppendLine(string.Format("{0}|{1}{2}{3}{4}",
                        descricaoLinha,
                        Util.SubstringEx(quantidadeTurno1.ToString(), colunaTurnoTamanhoCorrecao).PadLeft(colunaTurnoTamanhoCorrecao),
                        turnoPrincipal2 > 0 ? "|" + Util.SubstringEx(quantidadeTurno2.ToString(), colunaTurnoTamanhoCorrecao).PadLeft(colunaTurnoTamanhoCorrecao) : "",
                        turnoPrincipal3 > 0 ? "|" + Util.SubstringEx(quantidadeTurno3.ToString(), colunaTurnoTamanhoCorrecao).PadLeft(colunaTurnoTamanhoCorrecao) : "",
                        turnos.Count > 1 ? "|" + Util.SubstringEx(quantidadeTotal.ToString(), colunaTurnoTamanhoCorrecao).PadLeft(colunaTurnoTamanhoCorrecao) : ""));
                }
            }

            relatorio.AppendLine("".PadLeft(numeroColunasImp, '-'));
            if (possuiMaisDoQue3turnos) //Caso maior que 3 turnos será exibir turnos que não constam nas duas linhas iniciais e somados na última coluna de total
            {
                var turnosComentario = new List<int>();
                // Shifts from the fourth position onward are those marked with '*' on the third
                // column, and they are listed in the footnote.
                for (var nt = 3; nt < turnos.Count; nt++)
                {
                    turnosComentario.Add(turnos[nt]);
                }
                relatorio.AppendLine(string.Format("*vendas turno{0} {1} incluidas no total", (turnosComentario.Count > 1 ? "s" : ""), string.Join(",", turnosComentario)).PadLeft(numeroColunasImp, ' '));
            }
            // The footnote depends on the flag as it stands after the last line processed.
            if (!exibirQtdeFracionada && vendasQuebradas1TurnoSomado == true)
            {
                relatorio.AppendLine("**Quantidade fracionada foi arredondada".PadLeft(numeroColunasImp, ' '));
            }

            return relatorio.ToString();
        }

        /// <summary>
        /// Imprime o cupom automaticamente quando a configuração da impressão for abrir e fechar o cupom vinculado ao cadastro de preferência de usuário
        /// </summary>
        public static ResultadoMetodo ImprimirCupomAutomatico(List<ItemVendaResumido> itensVenda, TiposVenda tipoVenda, Data.Caixa caixa)
        {
            return ImprimirCupomAutomatico(itensVenda, tipoVenda, caixa, null, false);
        }

        /// <summary>
        /// Imprime o cupom automaticamente quando a configuração da impressão for abrir e fechar o cupom vinculado ao cadastro de preferência de usuário
        /// </summary>
        public static ResultadoMetodo ImprimirCupomAutomatico(List<ItemVendaResumido> itensVenda, TiposVenda tipoVenda, Data.Caixa caixa, DetalhePagamentoCartao detalhePgtoCartao, bool executarDoEvents)
        {
            return ImprimirCupomAutomatico(itensVenda, tipoVenda, caixa, detalhePgtoCartao, executarDoEvents, false, false);
        }

        /// <summary>
        /// Imprime o cupom automaticamente quando a configuração da impressão for abrir e fechar o cupom vinculado ao cadastro de preferência de usuário
        /// </summary>
        public static ResultadoMetodo ImprimirCupomAutomatico(List<ItemVendaResumido> itensVenda, TiposVenda tipoVenda, Data.Caixa caixa, DetalhePagamentoCartao detalhePgtoCartao, bool executarDoEvents, bool retornarVendaCompleta, bool usarDadosVendaPreviamenteInformados)
        {
            // Sales printed through this overload are always recorded with origin PDV, and the
            // last flag is passed as true.
            return ImprimirCupomAutomatico(itensVenda, tipoVenda, TiposOrigemVenda.PDV, caixa, detalhePgtoCartao, executarDoEvents, retornarVendaCompleta, usarDadosVendaPreviamenteInformados, null, true);
        }

    }
}
