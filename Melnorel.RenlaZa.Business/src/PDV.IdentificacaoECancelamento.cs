/*
 * Implements the operator-facing checkout steps as part of the static PDV class, working on shared
 * static state such as VendaAtual, DadosProximoItemVenda and the pending TEF transaction sets.
 * Typed text is classified as a pump nozzle, service, combo or product lookup, and the caller gets
 * back a list of matching entities. Customer and attendant data are copied onto the current sale
 * and its fiscal receipt identification fields, and item cancellation goes through the fiscal
 * printer controller. Payment cancellation first deletes the stored rows in one transaction and
 * recalculates client credit, then undoes pending card transactions for each initialised TEF
 * provider, and finally writes a log line.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe utilizada para realizar a criação dos serviços operador 
    /// </summary>
    public static partial class PDV
    {
        /// <summary>
        /// Tipo de transação do CliSiTef referente ao correspondente bancário
        /// </summary>
        private const int tipoTransacaoCorrespondenteBancarioCliSiTef = 5501;

        /// <summary>
        /// Função para identificar no texto informando pelo operador se este se trata de um produto, combustível, serviço ou combo
        /// </summary>
        /// <param name="info">Texto informando pelo operador para identificar a entidade do item da venda</param>
        /// <param name="tipoEntidade">O tipo da entidade identificada</param>
        /// <param name="modoIdentificacaoItemVenda">Modo em que foi identificado o item da venda</param>
        public static object IdentificarEntidadeItemVenda( string info, out TiposEntidadeItemVenda tipoEntidade, out double quantidade, out ModosIdentificacaoEntidadeItemVenda modoIdentificacaoItemVenda, out bool itemRecuperadoPropriedadesCompletas )
        {
            // Defaults for every branch: full properties assumed, mode 0 meaning not identified,
            // and quantity 0 meaning no quantity was typed. Only the product lookup changes
            // itemRecuperadoPropriedadesCompletas.
            itemRecuperadoPropriedadesCompletas = true;
            modoIdentificacaoItemVenda = 0;
            quantidade = 0;

            // Text is upper-cased here, and the prefix checks below call ToLower, so both "S12"
            // and "s12" reach the service branch.
            info = info.Trim().ToUpper();

            // A "quantity*code" prefix is accepted only when there is exactly one '*' and the left
            // side parses to a number above zero. For example, "3*7891" gives quantity 3 and code
            // "7891". "0*7891" or "a*b*c" keeps the whole text, star included, as the code.
            if( info.Contains( '*' ) )
            {
                string[] split = info.Split( '*' );

                double quantidadeSepara = Util.ToDouble( split[ 0 ], -1 );

                if( split.Length == 2 && quantidadeSepara > 0 )
                {
                    quantidade = quantidadeSepara;
                    info = split[ 1 ];
                }
            }

            // A leading "-" selects a pump nozzle by number. With pump automation the item is a
            // fuelling (Abastecimento); without it, the item is plain fuel.
            if( info.StartsWith( "-" ) )
            {
                if( Sistema.UtilizaAutomacaoBombas )
                    tipoEntidade = TiposEntidadeItemVenda.ABASTECIMENTO;
                else
                    tipoEntidade = TiposEntidadeItemVenda.Combustivel;

                modoIdentificacaoItemVenda = ModosIdentificacaoEntidadeItemVenda.NumeroBico;

                string finalInfo = info.Remove( 0, 1 );

                // A trailing dash, as in "-3-", asks for a keyboard-typed unit price. That only
                // changes the type and mode when pump automation is on; otherwise the dash is just
                // stripped.
                if( finalInfo.EndsWith( "-" ) )
                {
                    if( Sistema.UtilizaAutomacaoBombas )
                    {
                        modoIdentificacaoItemVenda = ModosIdentificacaoEntidadeItemVenda.PrecoUnitarioTecladoInformado;
                        tipoEntidade = TiposEntidadeItemVenda.Combustivel;
                    }

                    finalInfo = finalInfo.Remove( finalInfo.Length - 1, 1 );
                }

                int idBico = -1;

                // The nozzle number must be an integer from 0 to 999. "-abc" and "-1000" return
                // null with tipoEntidade already set by the code above.
                if( !int.TryParse( finalInfo, out idBico ) || idBico < 0 || idBico > 999 )
                    return null;

                // The checks below allow for a null nozzle, and in that case the returned list
                // holds one null entry rather than being null itself.
                Data.Bico bico = Bico.RecuperarPorId( idBico, true );

                // Outside the national standard version, a nozzle flagged BicoFora under pump
                // automation is sold as fuel with a keyed price, even though its number was typed
                // as a plain "-n".
                if( !Sistema.VersaoClientePadraoNacional && Sistema.UtilizaAutomacaoBombas && bico != null && bico.BicoFora )
                {
                    modoIdentificacaoItemVenda = ModosIdentificacaoEntidadeItemVenda.PrecoUnitarioTecladoInformado;
                    tipoEntidade = TiposEntidadeItemVenda.Combustivel;
                }

                return new List< Data.Bico >() { bico };
            }
            else if( info.ToLower().StartsWith( "s" ) && info.Length > 1 && info.Remove( 0, 1 ).ObterApenasNumeros() == info.Remove( 0, 1 ) )
            {
                // Reached only for "S" followed solely by digits, e.g. "S15" for service 15. Text
                // such as "S1A" fails the digits-only check and falls through to the product
                // lookup.
                tipoEntidade = TiposEntidadeItemVenda.Servico;

                int idServico = -1;

                // The digits-only check rules out negative values, but a digit string too long for
                // int fails TryParse and returns null.
                if( !int.TryParse( info.Remove( 0, 1 ), out idServico ) || idServico < 0 )
                    return null;

                return new List< Data.Servico >() { Servico.RecuperarPorId( idServico ) };
            }
            else if( info.ToLower().StartsWith( "c" ) && info.Length > 1 && info.Remove( 0, 1 ).ObterApenasNumeros() == info.Remove( 0, 1 ) )
            {
                // A combo uses "C" followed only by digits, checked the same way as services.
                tipoEntidade = TiposEntidadeItemVenda.ComboMix;

                int idCombo = -1;

                if( !int.TryParse( info.Remove( 0, 1 ), out idCombo ) || idCombo < 0 )
                    return null;

                // Combos are always sold one at a time, so this overrides any quantity taken from
                // a "n*" prefix.
                quantidade = 1;
                return new List< Data.ComboMix >() { ComboMix.RecuperarPorId( idCombo ) };
            }
            else
            {
                // Everything else, including codes with a "*" prefix that was not accepted, is
                // resolved by Produto.Recuperar. That call also sets the identification mode and
                // whether the product came back with full properties.
                tipoEntidade = TiposEntidadeItemVenda.Produto;

                return Produto.Recuperar( info, "Descricao", out modoIdentificacaoItemVenda, out itemRecuperadoPropriedadesCompletas );
            }
        }

        /// <summary>
        /// Sums ValorTotal over the active items of the current sale that match the given entity
        /// type and id. Only product, service and fuel are compared, so any other type returns 0.
        /// For example, active items of product 10 worth 5.00 and 7.50 give 12.50, while a
        /// cancelled item of the same product is skipped.
        /// </summary>
        private static double consultarValorTotalItemVendaAtual( TiposEntidadeItemVenda tipoEntidade, int idEntidade )
        {
            double totItensVendaEntidade = 0;

            foreach( ItemVenda itemVenda in VendaAtual.Itens )
            {
                if( itemVenda.Situacao != SituacoesItemVenda.Ativo )
                    continue;

                if( ( tipoEntidade == TiposEntidadeItemVenda.Produto && itemVenda.Produto != null && itemVenda.Produto.Id == idEntidade ) ||
                    ( tipoEntidade == TiposEntidadeItemVenda.Servico && itemVenda.Servico != null && itemVenda.Servico.Id == idEntidade ) ||
                    ( tipoEntidade == TiposEntidadeItemVenda.Combustivel && itemVenda.Combustivel != null && itemVenda.Combustivel.Id == idEntidade ) )
                {
                    totItensVendaEntidade += itemVenda.ValorTotal;
                }
            }

            return totItensVendaEntidade;
        }

        /// <summary>
        /// When servico is true, reports whether the current sale has an active service item;
        /// otherwise, whether it has an active product or fuel item. The flag is overwritten for
        /// each active item, but the loop stops at the first match, so the result is true if any
        /// item matches. An empty sale gives false.
        /// </summary>
        private static bool procurarTipoItemVenda( bool servico )
        {
            bool encontrou = false;

            foreach( ItemVenda itemVenda in VendaAtual.Itens )
            {
                if( itemVenda.Situacao != SituacoesItemVenda.Ativo )
                    continue;

                if( servico )
                    encontrou = itemVenda.Servico != null;
                else
                    encontrou = itemVenda.Produto != null || itemVenda.Combustivel != null;

                if( encontrou )
                    break;
            }

            return encontrou;
        }

        /// <summary>
        /// Identifica o CPF ou CNPJ do cliente a partir de um CPF/CNPJ informado via teclado ou lido em um cartão
        /// </summary>
        /// <param name="cpf_cnpj">Identificação do consumidor no cupom</param>
        /// <param name="pessoa">Cliente informado, se este for identificado no banco de dados da loja</param>
        /// <param name="clienteCancelou">Indica que o cliente cancelou a identificação digitando ESC</param>
        public static void VerificarIdentificacaoConsumidorCupom( out string cpf_cnpj, out Data.Pessoa pessoa, out bool clienteCancelou )
        {
            // Outputs are cleared first, so every early return leaves an empty CPF/CNPJ, a null
            // pessoa and clienteCancelou false.
            cpf_cnpj = string.Empty;
            pessoa = null;
            clienteCancelou = false;

            // The operator is only asked before the sale has started and while no customer is
            // assigned; otherwise the method returns with the cleared outputs.
            if( !VendaAtual.Iniciada && VendaAtual.Cliente == null )
            {
                bool isCNPJ = false;
                bool isInvalido = false;

                do
                {
                    cpf_cnpj = string.Empty;
                    isInvalido = false;

                    // Numeric entry of up to 14 digits. If the dialog is not confirmed or has no
                    // content, the method returns with the outputs cleared above.
                    RetornoComunicacaoUsuario retorno = ComunicacaoUsuario.SolicitarEntradaDadoNumerico( "Identificação do Cliente", "Informe o CPF ou CNPJ do cliente", false, 0, 0, default( double? ), default( int? ), 14, true, false, null, true );
                    if( retorno.Resultado != TiposRetornoComunicacaoUsuario.Confirmado || retorno.Conteudo == null )
                        return;
                    cpf_cnpj = retorno.Conteudo.ToString();

                    // The value is tried as a CPF first and only then as a CNPJ. When both fail,
                    // an error is shown and the loop asks again, so it ends only with a valid
                    // document or an abandoned prompt.
                    if( !Util.CPFValido( cpf_cnpj ) )
                    {
                        isCNPJ = Util.CNPJValido( cpf_cnpj );

                        if( !isCNPJ )
                        {
                            ComunicacaoUsuario.ApresentarMensagemOK( "O CPF ou CNPJ informado é inválido.", TiposMensagem.Erro );
                            isInvalido = true;
                            cpf_cnpj = string.Empty;
                        }
                    }

                } while( isInvalido );

                if( !Util.IsNullOrTrimEmpty( cpf_cnpj ) )
                {
                    // Numeric entry can drop leading zeros, so a valid CNPJ shorter than 14 digits
                    // is left-padded with zeros; a 13-digit entry gains one leading zero. A valid
                    // CPF is never padded, because isCNPJ stays false for it.
                    if( cpf_cnpj.Length < 14 & isCNPJ ) cpf_cnpj = cpf_cnpj.PadLeft( 14, '0' );

                    // The lookup is limited to people of class Cliente or Conveniado.
                    // clienteCancelou is set only by this lookup, and a person it finds is marked
                    // as identified by CPF/CNPJ.
                    IList< ClassesPessoa > classesPessoa = new List< ClassesPessoa >();
                    classesPessoa.Add( ClassesPessoa.Cliente );
                    classesPessoa.Add( ClassesPessoa.Conveniado );

                    pessoa = Pessoa.RecuperarPorCPF_CNPJ( cpf_cnpj, out clienteCancelou, classesPessoa, false );
                    if( pessoa != null ) pessoa.ModoIdentificacaoPessoa = ModosIdentificacaoPessoa.CPF_CNPJ;
                }
            }
        }

        /// <summary>
        /// Atribui uma pessoa como cliente da venda
        /// </summary>
        /// <param name="cliente">Cliente da venda</param>
        /// <param name="conveniado">Conveniado da venda</param>
        /// <param name="veiculo">Veículo utilizado pelo cliente na venda</param>
        /// <param name="atribuiuClientePrecoEspecial">Indica que o cliente foi atribuído como cliente de preço especial, quando função retornar como true</param>
        public static void AtribuirCliente( Data.Cliente cliente, Data.Conveniado conveniado, Data.Veiculo veiculo, ref bool atribuiuClientePrecoEspecial )
        {
            // The flag arrives by ref and is reset here, so it is true only when this call
            // assigned the special-price customer.
            atribuiuClientePrecoEspecial = false;

            // A client who passes the preferential-consumer check goes only to
            // ClientePrecoEspecial, and only if no such client is set yet. In that branch Cliente,
            // Conveniado and Veiculo are left untouched, nothing is saved, and the receipt is
            // identified with that client's data.
            if( VendaAtual.ClientePrecoEspecial == null && cliente != null && cliente.ValidarClientePreferencialConsumidor() )
            {
                VendaAtual.ClientePrecoEspecial = cliente;

                atribuiuClientePrecoEspecial = true;

                AtribuirIdentificacaoConsumidorCupom( VendaAtual.ClientePrecoEspecial.NumeroCPFCNPJ, VendaAtual.ClientePrecoEspecial.Nome, VendaAtual.ClientePrecoEspecial.EnderecoPrincipal );
            }
            else
            {
                // Cliente, Conveniado and Veiculo are overwritten as given, so passing null clears
                // them. The identification mode is copied only while still 0, so the first mode
                // recorded for the sale is kept.
                VendaAtual.Cliente = cliente;

                if( VendaAtual.ModoIdentificacaoCliente == 0 )
                    VendaAtual.ModoIdentificacaoCliente = cliente?.ModoIdentificacaoPessoa ?? 0;

                VendaAtual.Conveniado = conveniado;
                VendaAtual.Veiculo = veiculo;

                // The receipt is identified with the conveniado when there is one, otherwise with
                // the client. A preferential-consumer client leaves the receipt fields as they
                // are, and so does a call where both are null.
                Data.Pessoa pessoaAtual = conveniado ?? (Data.Pessoa)cliente;

                var ehCliente = pessoaAtual != null && pessoaAtual is Data.Cliente;
                var clientePreferencialConsumidor = ehCliente && ( pessoaAtual as Data.Cliente ).ValidarClientePreferencialConsumidor();

                if( (pessoaAtual != null) && !clientePreferencialConsumidor )
                    AtribuirIdentificacaoConsumidorCupom( pessoaAtual.NumeroCPFCNPJ, pessoaAtual.Nome, pessoaAtual.EnderecoPrincipal );

                // Changes are saved only for a started sale. The save is skipped when a client is
                // given with no conveniado and the client's NaoGerarMovimentacoesPDV parameter
                // reads "s" after trimming and lower-casing.
                if( VendaAtual.Iniciada && ( cliente == null || conveniado != null || cliente.LerParametro( (int)ParametrosPessoa.NaoGerarMovimentacoesPDV ).ToLower().Trim() != "s" ) )
                {
                    // Caso a venda esteja iniciada, atualiza as informações no banco de dados
                    DAO.Salvar( VendaAtual );
                }
            }
        }

        /// <summary>
        /// Atribui os dados do operador como o responsável pela próxima venda
        /// </summary>
        /// <param name="atendente">O consumidor cujo vendedor será atribuído como funcionário responsável pela venda da próxima venda</param>
        public static void AtribuirAtendente( Data.Funcionario atendente )
        {
            // The attendant is stored for the next sale item. Its identification mode is copied
            // only while still 0.
            DadosProximoItemVenda.Atendente = atendente;

            if( DadosProximoItemVenda.ModoIdentificacaoAtendente== 0 )
                DadosProximoItemVenda.ModoIdentificacaoAtendente = atendente?.ModoIdentificacaoPessoa ?? 0;

            // A null attendant clears only the next-item data; the sale keeps the attendant it
            // already had.
            if( atendente != null )
                VendaAtual.FuncionarioAtendente = atendente;
        }

        /// <summary>
        /// Atribui os dados de identificação do consumidor no cupom fiscal
        /// </summary>
        /// <param name="cpf_cnpj">CPF ou CNPJ do cpf: somente números, sem separadores</param>
        /// <param name="nome">Nome do consumidor</param>
        /// <param name="endereco">Dados do endereço do consumidor</param>
        public static void AtribuirIdentificacaoConsumidorCupom( string cpf_cnpj, string nome, Endereco endereco )
        {
            // Null or blank input becomes an empty string. Otherwise dots, dashes and slashes are
            // removed, so a formatted document keeps only its digits and any other characters.
            if( Util.IsNullOrTrimEmpty( cpf_cnpj ) )
                VendaAtual.CPF_CNPJ_Consumidor = string.Empty;
            else
                VendaAtual.CPF_CNPJ_Consumidor = cpf_cnpj.Replace( ".", "" ).Replace( "-", "" ).Replace( "/", "" );

            // A null name is stored as an empty string, so the receipt fields never stay null
            // after this call.
            VendaAtual.NomeConsumidor = nome ?? string.Empty;

            // The address text comes from Pessoa.DefinirDescricaoEndereco, and a non-blank result
            // is then passed through SubstringEx with 80.
            VendaAtual.Endereco_Consumidor = Pessoa.DefinirDescricaoEndereco( endereco, true );
            if( !Util.IsNullOrTrimEmpty( VendaAtual.Endereco_Consumidor ) )
                VendaAtual.Endereco_Consumidor = VendaAtual.Endereco_Consumidor.SubstringEx( 80 );
        }

        /// <summary>
        /// Atribui os dados de identificação do consumidor no cupom fiscal
        /// </summary>
        /// <param name="clienteAvulso">Objeto de Cliente Avulso preenchido <see cref="ClienteAvulso"/></param>
        public static void AtribuirIdentificacaoConsumidorCupom( Data.ClienteAvulso clienteAvulso )
        {
            // A null walk-in client changes nothing on the sale.
            if( clienteAvulso != null )
            {
                VendaAtual.ClienteAvulso = clienteAvulso;

                Endereco enderecoPadrao = null;
                // An Endereco is built only when a street is given; otherwise a null address is
                // passed on and the receipt address comes from DefinirDescricaoEndereco( null,
                // true ).
                if( !Util.IsNullOrTrimEmpty( clienteAvulso.Logradouro ) )
                {
                    enderecoPadrao = new Endereco();
                    enderecoPadrao.Logradouro = clienteAvulso.Logradouro;
                    enderecoPadrao.Numero = clienteAvulso.Numero;
                    enderecoPadrao.Bairro = clienteAvulso.Bairro;
                    enderecoPadrao.Cidade = clienteAvulso.Cidade;
                    enderecoPadrao.Pais = clienteAvulso.Pais;
                    enderecoPadrao.CEP = clienteAvulso.CEP;
                    enderecoPadrao.Complemento = clienteAvulso.Complemento;
                }
                AtribuirIdentificacaoConsumidorCupom( clienteAvulso.NumeroCPFCNPJ, clienteAvulso.Nome, enderecoPadrao );
            }
        }

        /// <summary>
        /// Atribui os dados do integrador à venda, pegando a informação do objeto de pré-conta
        /// </summary>
        /// <param name="ficha">Ficha atual</param>
        public static void AtribuirDadosPreContaIntegradorExterno( Data.FichaPreConta ficha )
        {
            // Integrator data is copied only for fichas reserved for an external integrator. The
            // ficha itself must not be null, because it is read before any check.
            if( ficha.ReservadaParaIntegradorExterno )
            {
                VendaAtual.IntegradorPreConta = ficha.PreConta.IntegradorPreConta;
                VendaAtual.NumeroDocumentoIntegrador = ficha.PreConta.NumeroDocumentoIntegrador;
            }
        }

        /// <summary>
        /// Executa as principais ações do cancelamento da venda atual
        /// </summary>
        /// <param name="vendaACancelar">A venda a ser cancelada</param>
        public static bool CancelarVenda( Data.Venda vendaACancelar )
        {
            // Uses the fuller CancelarVenda overload with these fixed flags.
            return CancelarVenda( vendaACancelar, false, false, true );
        }

        /// <summary>
        /// Cancela um item que está na venda atual
        /// </summary>
        /// <param name="numero">O número do item a ser cancelado</param>
        /// <returns>Devolve true caso o cancelamento tenha ocorrido com êxito</returns>
        public static bool CancelarItem( int numero )
        {
            // For CupomFiscal sales no command is sent to the fiscal printer here, and success is
            // reported straight away.
            if( PDV.VendaAtual.TipoVenda == TiposVenda.CupomFiscal )
                return true;

            CancelamentoItem requisicaoCancelamento = new CancelamentoItem()
            {
                Numero = numero
            };

            // The result is kept in the shared retornoECF. When TratarRetornoECF rejects it, the
            // method returns false before touching ultimoGT.
            retornoECF = ControleECF.Realizar( requisicaoCancelamento );
            if( !ComunicacaoECF.TratarRetornoECF( retornoECF, "Não foi possível cancelar o item da venda.", false ) )
                return false;

            // The grand-total control is refreshed only after the printer has confirmed the
            // cancellation.
            Fiscal.AtualizarControleTotalizadorGeralECF( out ultimoGT );
            return true;
        }

        /// <summary>
        /// Cancela os pagamentos da receita, quitação ou troca de formas de pagamento informada, desfazendo as pendências de TEF
        /// </summary>
        /// <param name="receita">Receita cujos pagamentos serão cancelados</param>
        /// <param name="quitacao">Quitação cujos pagamentos serão cancelados</param>
        /// <param name="trocaFormasPgto">Troca de formas de pagamento cujos pagamentos serão cancelados</param>
        private static void cancelarPagamentos( Receita receita, Data.Quitacao quitacao, TrocaFormasPagamento trocaFormasPgto )
        {
            // Only the first non-null operation is handled, in the order receita, quitação, troca.
            // Each branch snapshots its lists with ToList before clearing the collections, so the
            // delete commands still refer to the removed objects.
            List< ComandoBD > comandos = new List< ComandoBD >();
            List< Data.Pagamento > pagamentos = null;
            string descricaoOperacao = string.Empty;
            int idOperacao = 0;

            if( receita != null )
            {
                pagamentos = receita.Pagamentos.ToList();
                excluirPagamentosEItensTroco( pagamentos, receita.ItensTroco.ToList(), ref comandos );
                ( (ICollection< Data.Pagamento >)receita.Pagamentos ).Clear();
                ( (ICollection< ItemTrocoOperacao >)receita.ItensTroco ).Clear();
                descricaoOperacao = "RECEITA";
                // The receita id is read through its MovimentoCaixa base.
                idOperacao = ( (MovimentoCaixa)receita ).Id;
            }
            else if( quitacao != null )
            {
                pagamentos = quitacao.Pagamentos.ToList();
                excluirPagamentosEItensTroco( pagamentos, quitacao.ItensTroco.ToList(), ref comandos );
                ( (ICollection< Data.Pagamento >)quitacao.Pagamentos ).Clear();
                ( (ICollection< ItemTrocoOperacao >)quitacao.ItensTroco ).Clear();
                descricaoOperacao = "QUITAÇÃO";
                idOperacao = quitacao.Id;
            }
            else if( trocaFormasPgto != null )
            {
                pagamentos = trocaFormasPgto.Pagamentos.ToList();
                excluirPagamentosEItensTroco( pagamentos, trocaFormasPgto.ItensTroco.ToList(), ref comandos );
                ( (ICollection< Data.Pagamento >)trocaFormasPgto.Pagamentos ).Clear();
                ( (ICollection< ItemTrocoOperacao >)trocaFormasPgto.ItensTroco ).Clear();
                descricaoOperacao = "TROCA FORMAS PGTO";
                idOperacao = trocaFormasPgto.Id;
            }

            // The deletes run in one transaction, and client credit is recalculated only when at
            // least one stored row was deleted. When all three arguments are null nothing is
            // deleted, but TEF pendencies are still undone and the log shows an empty description
            // with ID 0.
            if( comandos.Count > 0 )
            {
                DAO.ExecutarComandosTransacionados( comandos );

                if( pagamentos != null )
                    Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados( pagamentos, null );
            }

            // CliSiTef pendencies are undone except in two banking-correspondent cases. One is a
            // pending operation of any correspondent-banking type. The other is no pending
            // operation, but the first transaction is of the correspondent-banking type with a
            // withdrawal (Saque). In both cases ConjuntoTransacoesCliSiTef is left in place.
            if( Sistema.SiTefInicializado )
            {
                bool cancelarPendenciasSiTef = true;

                if( ConjuntoTransacoesCliSiTef != null && ConjuntoTransacoesCliSiTef.Pendencia != null &&
                    ConjuntoTransacoesCliSiTef.Pendencia.TipoOperacaoCorrespondenteBancario != TipoOperacaoCorrespondenteBancario.Nenhuma )
                    cancelarPendenciasSiTef = false;

                if( ConjuntoTransacoesCliSiTef != null && ConjuntoTransacoesCliSiTef.Pendencia == null && !Util.IsNullOrEmpty( ConjuntoTransacoesCliSiTef.Transacoes ) &&
                    (int)ConjuntoTransacoesCliSiTef.Transacoes.First().TipoTransacao == tipoTransacaoCorrespondenteBancarioCliSiTef &&
                    ConjuntoTransacoesCliSiTef.Transacoes.First().TipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.Saque )
                    cancelarPendenciasSiTef = false;

                if( cancelarPendenciasSiTef )
                    CancelarPendenciasCliSiTef();
            }

            if( Sistema.DTEFInicializado )
                CancelarPendenciasDTEF();

            if( Sistema.AuttarInicializado )
                CancelarPendenciasAuttar();

            if( Sistema.TEFDiscadoInicializado )
                TEF.DesfazerTransacoesTEFDiscado( true );

            // Called on every path, with pagamentos null when no operation was given.
            TEF.TratarCancelamentoPagamentosSeicon( pagamentos );

            Util.GerarLog( TiposLog.Geral, string.Format( "Foram cancelados os pagamentos da {0} - ID: {1}", descricaoOperacao, idOperacao ) );
        }

        /// <summary>
        /// Adiciona os comandos de exclusão dos pagamentos e itens de troco já gravados no banco de dados
        /// </summary>
        /// <param name="pagamentos">Pagamentos a serem excluídos</param>
        /// <param name="itensTroco">Itens de troco a serem excluídos</param>
        /// <param name="comandos">Lista de comandos onde serão adicionadas as exclusões</param>
        private static void excluirPagamentosEItensTroco( List< Data.Pagamento > pagamentos, List< ItemTrocoOperacao > itensTroco, ref List< ComandoBD > comandos )
        {
            // Only payments and change items with an Id above zero get a delete command; the rest
            // exist only in memory and disappear when the caller clears the collections.
            foreach( Data.Pagamento pagamento in pagamentos )
            {
                if( pagamento.Id > 0 )
                    comandos.Add( new ComandoBD() { Objeto = pagamento, TipoComando = TipoComandoBD.Excluir } );
            }

            foreach( ItemTrocoOperacao itemTroco in itensTroco )
            {
                if( itemTroco.Id > 0 )
                    comandos.Add( new ComandoBD() { Objeto = itemTroco, TipoComando = TipoComandoBD.Excluir } );
            }
        }

        /// <summary>
        /// Cancela o último pagamento da receita
        /// </summary>
        /// <param name="receita">Receita cujo último pagamento será cancelado</param>
        public static void CancelarUltimoPagamento( Receita receita )
        {
            // The remaining payments are computed from a snapshot before the collection is cleared
            // and refilled, so the receita ends up holding every payment except the last.
            List< Data.Pagamento > pagamentosRestantes = CancelarUltimoPagamento( receita.Pagamentos.ToList() );

            ( (ICollection< Data.Pagamento >)receita.Pagamentos ).Clear();
            receita.Pagamentos.AddAll( (ICollection< Data.Pagamento >)pagamentosRestantes );
        }

        /// <summary>
        /// Cancela o último pagamento da quitação
        /// </summary>
        /// <param name="quitacao">Quitação cujo último pagamento será cancelado</param>
        public static void CancelarUltimoPagamento( Data.Quitacao quitacao )
        {
            // Same clear-and-refill as for a receita, applied to the quitação's payments.
            List< Data.Pagamento > pagamentosRestantes = CancelarUltimoPagamento( quitacao.Pagamentos.ToList() );

            ( (ICollection< Data.Pagamento >)quitacao.Pagamentos ).Clear();
            quitacao.Pagamentos.AddAll( (ICollection< Data.Pagamento >)pagamentosRestantes );
        }

        /// <summary>
        /// Cancela o último pagamento da troca de formas de pagamento
        /// </summary>
        /// <param name="trocaFormasPgto">Troca de formas de pagamento cujo último pagamento será cancelado</param>
        public static void CancelarUltimoPagamento( TrocaFormasPagamento trocaFormasPgto )
        {
            // Same clear-and-refill as for a receita, applied to the payment-form exchange.
            List< Data.Pagamento > pagamentosRestantes = CancelarUltimoPagamento( trocaFormasPgto.Pagamentos.ToList() );

            ( (ICollection< Data.Pagamento >)trocaFormasPgto.Pagamentos ).Clear();
            trocaFormasPgto.Pagamentos.AddAll( (ICollection< Data.Pagamento >)pagamentosRestantes );
        }

        /// <summary>
        /// Cancela o último pagamento da lista, excluindo-o do banco de dados e desfazendo a transação de TEF discado, se houver
        /// </summary>
        /// <param name="pagamentos">Pagamentos da operação</param>
        /// <returns>Os pagamentos restantes, sem o último</returns>
        public static List< Data.Pagamento > CancelarUltimoPagamento( List< Data.Pagamento > pagamentos )
        {
            // The last payment in list order is cancelled. The list must hold at least one
            // payment, because the checks below read the element without a null test.
            Data.Pagamento ultimoPagamento = pagamentos.ElementAtOrDefault( pagamentos.Count - 1 );

            // The dial-up TEF manager is captured only when the card detail, its type, the
            // transaction and the manager are all present. It is kept for undoing the transaction
            // after the delete.
            bool pagamentoTEFDiscado = ultimoPagamento.DetalhePgtoCartao != null && ultimoPagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.TEFDiscado &&
                ultimoPagamento.DetalhePgtoCartao.TransacaoTEFDiscado != null && ultimoPagamento.DetalhePgtoCartao.TransacaoTEFDiscado.Gerenciador != null;

            GerenciadorTEFDiscado gerenciador = null;

            if( pagamentoTEFDiscado )
                gerenciador = ultimoPagamento.DetalhePgtoCartao.TransacaoTEFDiscado.Gerenciador;

            List< Data.Pagamento > pagamentosRestantes = new List< Data.Pagamento >();

            // Copies every payment but the last into a new list; the list passed in is not
            // changed.
            for( int i = 0; i < pagamentos.Count - 1; i++ )
                pagamentosRestantes.Add( pagamentos.ElementAtOrDefault( i ) );

            List< ComandoBD > comandos = new List< ComandoBD >();
            comandos.Add( new ComandoBD() { Objeto = ultimoPagamento, TipoComando = TipoComandoBD.Excluir } );

            // The delete runs before the credit recalculation and the TEF undo, so both act on a
            // payment that is already gone from the database.
            DAO.ExecutarComandosTransacionados( comandos );

            Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados( new List< Data.Pagamento >() { ultimoPagamento }, null );

            if( pagamentoTEFDiscado )
                TEF.DesfazerTransacoesTEFDiscado( gerenciador, false );

            string descricaoOperacao = string.Empty;
            int idOperacao = 0;
            long numeroCupom = 0;

            // The log describes whichever current operation obterDadosBasicosOperacao picks, not
            // necessarily the one whose payments were passed in.
            obterDadosBasicosOperacao( VendaAtual, ReceitaAtual, QuitacaoAtual, TrocaFormasPgtoAtual, out descricaoOperacao, out idOperacao, out numeroCupom );

            // The payment-form text appears only when the form and its description exist. A coupon
            // number above zero is padded to six digits, so 123 is shown as "(cupom 000123)".
            Util.GerarLog( TiposLog.Geral, string.Format( "Foi cancelado um pagamento{0} no valor de {1:c}, na {2}{3} - ID: {4}",
                ultimoPagamento.FormaPagamento != null && ultimoPagamento.FormaPagamento.Descricao != null ? " em " + ultimoPagamento.FormaPagamento.Descricao : string.Empty,
                ultimoPagamento.Valor,
                descricaoOperacao,
                numeroCupom > 0 ? " (cupom " + numeroCupom.ToString( "000000" ) + ")" : string.Empty,
                idOperacao ) );

            return pagamentosRestantes;
        }

        /// <summary>
        /// Finaliza as transações pendentes do CliSiTef, desfazendo-as
        /// </summary>
        public static void CancelarPendenciasCliSiTef()
        {
            // Does nothing when there is no CliSiTef set; otherwise the set is finalised with
            // false and then cleared so it is not undone twice.
            if( ConjuntoTransacoesCliSiTef != null )
            {
                TEF.FinalizarConjuntoTransacoesSiTef( ConjuntoTransacoesCliSiTef, false );
                ConjuntoTransacoesCliSiTef = null;
            }
        }

        /// <summary>
        /// Finaliza as transações pendentes do DTEF, desfazendo-as
        /// </summary>
        public static void CancelarPendenciasDTEF()
        {
            // The DTEF set is finalised only when it has transactions, but it is cleared in every
            // case.
            if( ConjuntoTransacoesDTEF != null && !Util.IsNullOrEmpty( ConjuntoTransacoesDTEF.Transacoes ) )
                TEF.FinalizarConjuntoTransacoesDTEF( ConjuntoTransacoesDTEF, false );

            ConjuntoTransacoesDTEF = null;
        }

        /// <summary>
        /// Finaliza as transações pendentes do QR Beltaro, desfazendo-as
        /// </summary>
        public static void CancelarPendenciasQRBeltaro()
        {
            // The current sale's Guid is passed as text with the QR Beltaro set; an empty set is just
            // discarded.
            if( ConjuntoTransacoesQRBeltaro != null && !Util.IsNullOrEmpty( ConjuntoTransacoesQRBeltaro.Transacoes ) )
                QrBeltaro.FinalizarConjuntoTransacoesQRBeltaro( VendaAtual.Guid.ToString(), ConjuntoTransacoesQRBeltaro, false );

            ConjuntoTransacoesQRBeltaro = null;
        }

        /// <summary>
        /// Finaliza as transações pendentes do Auttar, desfazendo-as
        /// </summary>
        public static void CancelarPendenciasAuttar()
        {
            // Same pattern as DTEF: finalise with false only when there are transactions, then
            // always drop the set.
            if( ConjuntoTransacoesAuttar != null && !Util.IsNullOrEmpty( ConjuntoTransacoesAuttar.Transacoes ) )
                TEF.FinalizarConjuntoTransacoesAuttar( ConjuntoTransacoesAuttar, false );

            ConjuntoTransacoesAuttar = null;
        }
    }
}
