using System;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Collections.Concurrent;
using NHibernate.Linq;
using System.Data.SqlClient;
using System.IO.Compression;
using FirebirdSql.Data.FirebirdClient;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Xml.XPath;
using Microsoft.Win32;
using NHibernate;
using NHibernate.Transform;
using System.Security.Principal;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;


namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe responsável por entidades dinâmicas do PDV, como PDV, vendas, pagamentos e operadores.
    /// </summary>
    public static partial class PDV
    {
        #region Métodos Privados

        /// <summary>
        /// Metodo que determina o tipo de venda a ser efetuado, para validar se uma venda de serviço pode ser realizada
        /// </summary>
        /// <param name="vendendoItemServico">Indica se a venda que está sendo iniciado é de serviço</param> 
        /// <param name="tipoVenda">Tipo de venda atual</param>         
        /// <returns></returns>
        private static ResultadoMetodo validarTipoVenda(bool vendendoItemServico, ref TiposVenda tipoVenda)
        {
            #region Regras para verificar se a venda pode ser realizada

            // All rules apply only inside the PDV application; any other host always gets success.
            if (CacheDados.ExecutandoAplicativoPDV)
            {
                if (Sistema.NFSeAtiva)
                {
                    #region NFSe Habilitada

                    // With NFS-e active, a sale holding service items accepts only more services,
                    // and a started sale without services refuses them. A sale not yet started may
                    // take either kind.
                    if ((VendaAtual != null) && Venda.VerificarSeVendaContemItensServico(VendaAtual) && !vendendoItemServico)
                        return new ResultadoMetodo(false,
                            "Uma venda de serviços está em andamento, portanto não é possível incluir produtos ou combustíveis nesta mesma venda.");
                    else if ((VendaAtual != null) && VendaAtual.Iniciada && !Venda.VerificarSeVendaContemItensServico(VendaAtual) && vendendoItemServico)
                        return new ResultadoMetodo(false,
                            "Uma venda de produtos está em andamento, portanto não é possível incluir itens de serviço nesta mesma venda.");

                    #endregion
                }
                else if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NFSE_RPS) == "s")
                {
                    #region Utiliza RPS

                    // Under RPS, a started sale is locked to its type: NFSE sales take only
                    // services, other types take none.
                    if ((VendaAtual != null) && VendaAtual.Iniciada && VendaAtual.TipoVenda == TiposVenda.NFSe && !vendendoItemServico)
                        return new ResultadoMetodo(false,
                            "Uma venda RPS está em andamento, portanto apenas serviços podem ser vendidos.");
                    else if ((VendaAtual != null) && VendaAtual.Iniciada && VendaAtual.TipoVenda != TiposVenda.NFSe && vendendoItemServico)
                        return new ResultadoMetodo(false,
                            "Existe uma venda de produtos em andamento, portanto não é possível realizar uma venda de serviços (RPS) agora.");

                    else if (tipoVenda == TiposVenda.Venda && vendendoItemServico)
                        tipoVenda = TiposVenda.NFSe;
                    #endregion
                }
                else if (vendendoItemServico && (Sistema.NFCeAtiva || (Sistema.SATAtivo && !Sistema.EmitirCFeSATParaVendaServicos)))
                {
                    #region Se NFCe está ativa

                    string codPerfilNFSe = Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.NFSE_RPS);
                    return new ResultadoMetodo(false, string.Format("Para realizar vendas de serviços, é necessário habilitar e configurar corretamente a geração de 'Nota Fiscal de Serviços Eletrônica (NFS-e)', ou o recurso 'Recibo Provisório de Serviços (RPS)' (parâmetro {0})", codPerfilNFSe));

                    #endregion
                }
            }
            #endregion

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Retorna o numero do Terminal que pode ser feita abastecimentos. Caso for uma venda comun, o numero do posto será usado. Caso for uma pré-venda TEF, vai ser acrescido 1000 para fins de reserva. 
        /// Caso for usado o aplicativo PDA, aí será acrescido 2000.
        /// </summary>
        /// <returns></returns>
        public static Int16 ObterNumeroTerminalAbastecimentoReservado(ItemVenda itemVendaOrigemPreConta)
        {
            // Plain sale: the terminal's own number is used. TEF pre-sale: the pre-sale terminal
            // plus 1000, so terminal 5 reserves as 1005. PDA app: own number plus 2000, so 5
            // becomes 2005. Pre-account item with a positive terminal number: that terminal. The
            // checks run in this order, so a TEF pre-sale wins over the other cases.
            Int16 codTerminal = Sistema.NumeroTerminal;

            //Caso for uma venda em pre-venda TEF, o terminal vai ser 1000 + codTerminal
            if (PreVendaTEFAtual != null)
                codTerminal = (Int16)(PreVendaTEFAtual.NumeroTerminal + 1000);
            //Caso for venda do PDA, acresce 2000 no codigo do terminal 
            else if (CacheDados.ExecutandoAplicativoPDA)
                codTerminal += 2000;
            // Caso seja um item agregado em uma pré-conta, atribui o terminal ao qual a venda está associado
            else if (itemVendaOrigemPreConta != null && itemVendaOrigemPreConta.NumeroTerminal > 0)
                codTerminal = itemVendaOrigemPreConta.NumeroTerminal;
                
            // The 1000 and 2000 offsets are added in Int16 arithmetic and cast back, so a base
            // number above 31767 (TEF) or 30767 (PDA) wraps to a negative value.
            return codTerminal;
        }

        #endregion

        public static bool AtribuirItemAfericao(ItemAfericaoGrid itemAfericaoGrid)
         {
            ItemAfericao itemAfericaoNovo;
            
            //Verifica se o abastecimento está autorizado
            if (Sistema.UtilizaAutomacaoBombas && itemAfericaoGrid.ItemAfericao.AbastecimentoAutomacao != null)
            {
                // With pump automation, the pending dispensing must still be open to this terminal
                // before it can be added to the aferição; otherwise the user is told why and
                // nothing is added.
                ResultadoSolicitacaoAcessoExclusivoAbastecimento resultado = Abastecimento.ConsultarSituacaoAbastecimentoPendente(itemAfericaoGrid.ItemAfericao.AbastecimentoAutomacao.IdAbastecimentoPendente, Sistema.NumeroTerminal);

                if (!resultado.VendaPermitida)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Abastecimento.ObterDescricao() + "\r\n\r\n" + resultado.MensagemAcessoNegado, TiposMensagem.Atencao, "Aferição");
                    return false;
                } 
            }

            // The first item starts the aferição and ties it to the last cash register.
            if (!AfericaoAtual.Iniciada)
               AtribuirDadosAfericao();
            
            itemAfericaoNovo = new ItemAfericao();
            // The new instance is replaced at once, so the grid's own ItemAfericao object is what
            // gets numbered, linked to the aferição and stored; edits to either side reach the
            // same object.
            itemAfericaoNovo = itemAfericaoGrid.ItemAfericao;
            // Sequence numbers are 1-based and follow insertion order: with two items already in
            // the list, the new one gets 3. Removing an item elsewhere without renumbering could
            // repeat a number.
            itemAfericaoNovo.SequenciaItem = AfericaoAtual.ItensAfericao.Count + 1;

            AfericaoAtual.ItensAfericao.Add(itemAfericaoNovo);
            itemAfericaoNovo.Afericao = AfericaoAtual;

            ListaAfericaoGrid.Add(itemAfericaoGrid);

            //Calcula o valor Total da Aferição
            AfericaoAtual.ValorTotal += Math.Round(itemAfericaoGrid.ValorTotalBruto, 2);
            AfericaoAtual.ValorTotalQuantidade += itemAfericaoGrid.Quantidade;

            return true;
        }
                      
        public static void AtribuirDadosAfericao()
        {
            AfericaoAtual.Caixa = Sistema.UltimoCaixa;                                
            AfericaoAtual.Iniciada = true;
        }

        /// <summary>
        /// Registra um pagamento do cliente.
        /// </summary>
        /// <param name="formaPgto">Forma de pagamento do cliente.</param>
        /// <param name="condicaoPgto">Condição de pagamento do cliente.</param>
        /// <param name="valorPgto">Valor pago pelo cliente.</param>
        public static bool RealizarPagamento(Data.FormaPagamento formaPgto, Data.CondicaoPagamento condicaoPgto, double valorPgto, bool verificarPermissaoPagamento)
        {
            // Hands on to the overload that takes an integrated-system payment, here with none.
            return RealizarPagamento(formaPgto, condicaoPgto, null, valorPgto, verificarPermissaoPagamento);
        }


        /// <summary>
        /// Define o ID da conta contábil do item rando.
        /// </summary>
        public static Nullable<int> DefinirIdContaContabilItemVenda(ItemVenda itemVenda, Data.Venda venda)
        {
            // Public entry point that hands the work to the private resolver below; it returns
            // null when no account applies.
            return definirIdContaContabilItemVenda(itemVenda, venda);
        }
        
    }

}
