/*
 * Cashier-side operations on the current sale and its payment operations, kept in static state
 * shared across this partial class (VendaAtual, DadosProximoItemVenda, the pending TEF sets,
 * retornoECF). Payment cancellation removes the last payment from a receipt, settlement or
 * payment-method swap, deletes it from the database, re-adjusts client credit, undoes a dial-up
 * TEF transaction when there is one, and logs the event. Customer and attendant assignment fill in
 * the sale and the consumer identification printed on the coupon. Typed item codes are parsed into
 * a quantity and a nozzle, fuel, service or product lookup. Item cancellation is sent to the
 * fiscal printer (ECF) unless the sale is an NFC-e.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        #region Métodos

        #region CancelarUltimoPagamento

        /// <summary>
        /// Copies the payments with ToList, lets the list overload drop and cancel the last one,
        /// then clears the collection and refills it with the survivors, so the receipt keeps the
        /// same collection object.
        /// </summary>
        public static void CancelarUltimoPagamento(Receita receita)
        {
            List<Pagamento> pagamentos = CancelarUltimoPagamento(receita.Pagamentos.ToList());

            receita.Pagamentos.Clear();

            receita.Pagamentos.AddAll(pagamentos);
        }

        public static void CancelarUltimoPagamento(Quitacao quitacao)
        {
            List<Pagamento> pagamentos = CancelarUltimoPagamento(quitacao.Pagamentos.ToList());

            quitacao.Pagamentos.Clear();

            quitacao.Pagamentos.AddAll(pagamentos);
        }

        public static void CancelarUltimoPagamento(TrocaFormasPagamento trocaFormasPgto)
        {
            List<Pagamento> pagamentos = CancelarUltimoPagamento(trocaFormasPgto.Pagamentos.ToList());

            trocaFormasPgto.Pagamentos.Clear();

            trocaFormasPgto.Pagamentos.AddAll(pagamentos);
        }

        /// <summary>
        /// Callers must pass a non-empty list, because the last element is dereferenced right away.
        /// The input list itself is left as it is; a new list holding every element except the last
        /// is returned, so the list 5, 7, 9 gives 5, 7. The deletion, the credit recalculation and
        /// the TEF undo all run before returning.
        /// </summary>
        public static List<Pagamento> CancelarUltimoPagamento(List<Pagamento> pagamentos)
        {
            Pagamento pagamentoACancelar = pagamentos.ElementAtOrDefault(pagamentos.Count - 1);

            // A dial-up TEF undo is done only for a card payment of type Discado whose dial-up
            // transaction and its manager both exist; any other card or non-card payment is just
            // deleted.
            bool cancelarTransacaoTefDiscado = pagamentoACancelar.DetalhePgtoCartao != null && pagamentoACancelar.DetalhePgtoCartao.TipoTEF == TiposTEF.Discado && (pagamentoACancelar.DetalhePgtoCartao.TransacaoTEFDiscado != null && pagamentoACancelar.DetalhePgtoCartao.TransacaoTEFDiscado.Gerenciador != null);

            GerenciadorTEFDiscado gerenciadorCancelamento = null;

            if (cancelarTransacaoTefDiscado)
            {
                // The manager is read from the payment up front and handed to the undo call only
                // after the delete and the credit recalculation have run.
                gerenciadorCancelamento = pagamentoACancelar.DetalhePgtoCartao.TransacaoTEFDiscado.Gerenciador;
            }

            List<Pagamento> pagamentosRestantes = new List<Pagamento>();

            for (int i = 0; i < (pagamentos.Count - 1); i++)
            {
                pagamentosRestantes.Add(pagamentos.ElementAtOrDefault(i));
            }

            // The deletion goes through the transactional command runner as a single Excluir
            // command for the cancelled payment.
            DAO.ExecutarComandosTransacionados(new List<ComandoBD>()
            {
                new ComandoBD()
                {
                    Objeto = pagamentoACancelar,
                    TipoComando = TipoComandoBD.Excluir
                }
            });

            // Client credit positions are recalculated as if this one payment had been reversed;
            // null is passed as the second argument.
            Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados(new List<Pagamento>()
                {pagamentoACancelar}, null);

            if (cancelarTransacaoTefDiscado)
            {
                TEF.DesfazerTransacoesTEFDiscado(gerenciadorCancelamento, false);
            }

            string tipoOperacao = string.Empty;
            int id = 0;
            long numero = 0;

            // The operation type, id and coupon number for the log come from whichever current
            // sale, receipt, settlement or swap operation is active, not from the payment.
            obterDadosBasicosOperacao(VendaAtual, ReceitaAtual, QuitacaoAtual, TrocaFormasPgtoAtual, out tipoOperacao, out id, out numero);
            // The coupon number is zero-padded to six digits (42 gives "000042") and left out when
            // it is 0. The " em <method>" part appears only when the payment has a payment method
            // with a description.
            Util.GerarLog(TiposLog.Arquivo, string.Format("Foi cancelado um pagamento{3} no valor de {0:c}, na {1}{2} - ID: {4}", pagamentoACancelar.Valor, tipoOperacao, numero > 0 ? " (cupom " + numero.ToString("000000") + ")" : string.Empty, pagamentoACancelar.FormaPagamento != null && pagamentoACancelar.FormaPagamento.Descricao != null ? " em " + pagamentoACancelar.FormaPagamento.Descricao : string.Empty, id));

            return pagamentosRestantes;
        }

        #endregion CancelarUltimoPagamento

        #region CancelarPendenciasCliSiTef

        /// <summary>
        /// Closes any pending CliSiTef transaction set with false as the second argument and then
        /// drops the reference; without a set it does nothing.
        /// </summary>
        public static void CancelarPendenciasCliSiTef()
        {
            if (ConjuntoTransacoesCliSiTef != null)
            {
                TEF.FinalizarConjuntoTransacoesSiTef(ConjuntoTransacoesCliSiTef, false);

                ConjuntoTransacoesCliSiTef = null;
            }
        }

        #endregion CancelarPendenciasCliSiTef
        
        #region CancelarPendenciasDTEF

        /// <summary>
        /// Closes the pending DTEF set only when it holds at least one transaction, but always
        /// clears the reference, so an empty set is discarded without being finalized.
        /// </summary>
        public static void CancelarPendenciasDTEF()
        {
            if (ConjuntoTransacoesDTEF != null && !Util.IsNullOrEmpty(ConjuntoTransacoesDTEF.Transacoes))
            {
                TEF.FinalizarConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF, false);
            }

            ConjuntoTransacoesDTEF = null;
        }

        #endregion CancelarPendenciasDTEF

        #region AtribuirCliente

        /// <summary>
        /// The special-price branch and the normal branch exclude each other. A preferential
        /// consumer client becomes ClientePrecoEspecial only when none is set yet, and then
        /// Cliente, Conveniado, Veiculo and the save are all skipped. The ref flag is reset first
        /// so callers can tell which branch ran.
        /// </summary>
        public static void AtribuirCliente(Data.Cliente cliente, Conveniado conveniado, Veiculo veiculo, ref bool atribuiuClientePrecoEspecial)
        {
            atribuiuClientePrecoEspecial = false;

            #region adicionar cliente com preço especial

            if (VendaAtual.ClientePrecoEspecial == null && cliente != null && cliente.ValidarClientePreferencialConsumidor())
            {
                VendaAtual.ClientePrecoEspecial = cliente;
                atribuiuClientePrecoEspecial = true;

                AtribuirIdentificacaoConsumidorCupom(VendaAtual.ClientePrecoEspecial.NumeroCPFCNPJ, VendaAtual.ClientePrecoEspecial.Nome, VendaAtual.ClientePrecoEspecial.EnderecoPrincipal);
            }

            #endregion adicionar cliente com preço especial

            else
            {
                VendaAtual.Cliente = cliente;

                // An identification mode that is already set is kept; the client's own mode is
                // copied only while the sale's mode is still Indefinido.
                if (VendaAtual.ModoIdentificacaoCliente == ModosIdentificacaoPessoa.Indefinido)
                {
                    VendaAtual.ModoIdentificacaoCliente = cliente != null ? cliente.ModoIdentificacaoPessoa : ModosIdentificacaoPessoa.Indefinido;
                }

                VendaAtual.Conveniado = conveniado;

                VendaAtual.Veiculo = veiculo;

                // The conveniado takes priority over the client as the person printed on the
                // coupon, and a preferential consumer client is not re-identified here.
                Data.Pessoa pessoa = conveniado ?? (Data.Pessoa)cliente;

                bool clientePreferencialConsumidor = pessoa != null && pessoa is Data.Cliente
                    && (pessoa as Data.Cliente).ValidarClientePreferencialConsumidor();

                if (pessoa != null && !clientePreferencialConsumidor)
                {
                    AtribuirIdentificacaoConsumidorCupom(pessoa.NumeroCPFCNPJ, pessoa.Nome, pessoa.EnderecoPrincipal);
                }

                #region Salvar venda em aberto

                // The open sale is persisted only after it has started. It is not saved here when
                // there is a client without a conveniado whose parameter 9 reads "s", ignoring
                // case and surrounding spaces.
                if (VendaAtual.Iniciada)
                {
                    bool clienteKM = (cliente != null && conveniado == null && cliente.LerParametro(9).ToLower().Trim() == "s");

                    if (!clienteKM)
                    {
                        Util.GerarLog(TiposLog.Arquivo, "LogKM: Salvamento (2) da venda com placa " + (VendaAtual.PlacaVeiculo ?? "NULL") + " e KM " + VendaAtual.Kilometragem);
                        DAO.Salvar(VendaAtual);
                    }
                }

                #endregion Salvar venda em aberto
            }
        }

        #endregion AtribuirCliente

        #region AtribuirAtendente

        /// <summary>
        /// Sets the attendant for the next item added, not for items already in the sale. As in
        /// AtribuirCliente, an identification mode that is already set is not overwritten.
        /// </summary>
        public static void AtribuirAtendente(Funcionario atendente)
        {
            DadosProximoItemVenda.Atendente = atendente;
            if (DadosProximoItemVenda.ModoIdentificacaoAtendente == ModosIdentificacaoPessoa.Indefinido)
            {
                DadosProximoItemVenda.ModoIdentificacaoAtendente = atendente != null ? atendente.ModoIdentificacaoPessoa : ModosIdentificacaoPessoa.Indefinido;
            }
        }

        #endregion AtribuirAtendente

        #region AtribuirIdentificacaoConsumidorCupom

        /// <summary>
        /// A blank document becomes an empty string; otherwise dots, hyphens and slashes are
        /// stripped, so "123.456.789-09" becomes "12345678909". A null name becomes empty. The
        /// address description from Pessoa.DefinirDescricaoEndereco goes through Util.SubstringEx
        /// with 80 only when it is not blank.
        /// </summary>
        public static void AtribuirIdentificacaoConsumidorCupom(string cpf_cnpj, string nome, Endereco endereco)
        {
            if (Util.IsNullOrTrimEmpty(cpf_cnpj))
            {
                VendaAtual.CPF_CNPJ_Consumidor = string.Empty;
            }
            else
            {
                VendaAtual.CPF_CNPJ_Consumidor = cpf_cnpj.Replace(".", string.Empty).Replace("-", string.Empty).Replace("/", string.Empty);
            }

            VendaAtual.NomeConsumidor = nome ?? string.Empty;
            VendaAtual.Endereco_Consumidor = Pessoa.DefinirDescricaoEndereco(endereco, true);

            if (!Util.IsNullOrTrimEmpty(VendaAtual.Endereco_Consumidor))
            {
                VendaAtual.Endereco_Consumidor = Util.SubstringEx(VendaAtual.Endereco_Consumidor, 80);
            }
        }

        /// <summary>
        /// A null walk-in customer changes nothing. Otherwise it is stored on the sale, and an
        /// address is built from its fields only when it has a street (Logradouro); without one a
        /// null address is passed on.
        /// </summary>
        public static void AtribuirIdentificacaoConsumidorCupom(ClienteAvulso clienteAvulso)
        {
            if (clienteAvulso != null)
            {
                VendaAtual.ClienteAvulso = clienteAvulso;

                Endereco endereco = null;

                if (!Util.IsNullOrTrimEmpty(clienteAvulso.Logradouro))
                {
                    endereco = new Endereco();
                    endereco.Logradouro = clienteAvulso.Logradouro;
                    endereco.Numero = clienteAvulso.Numero;
                    endereco.Bairro = clienteAvulso.Bairro;
                    endereco.Cidade = clienteAvulso.Cidade;
                    endereco.Pais = clienteAvulso.Pais;
                    endereco.CEP = clienteAvulso.CEP;
                    endereco.Complemento = clienteAvulso.Complemento;
                }

                AtribuirIdentificacaoConsumidorCupom(clienteAvulso.NumeroCPFCNPJ, clienteAvulso.Nome, endereco);
            }
        }

        #endregion AtribuirIdentificacaoConsumidorCupom

        #region IdentificarEntidadeItemVenda

        /// <summary>
        /// Parses the typed text, trimmed and upper-cased. An optional "quantity*" prefix comes
        /// first. "-&lt;n&gt;" selects nozzle or fuel number n, and "S&lt;digits&gt;" selects a
        /// service. Anything else is searched as a product. Nozzle and service results come back as
        /// one-element lists.
        /// </summary>
        public static object IdentificarEntidadeItemVenda(string info, out TiposEntidadeItemVenda tipoEntidade, out double quantidade, out ModosIdentificacaoEntidadeItemVenda modoIdentificacaoItemVenda, out bool itemRecuperadoPropriedadesCompletas)
        {
            itemRecuperadoPropriedadesCompletas = true;
            modoIdentificacaoItemVenda = ModosIdentificacaoEntidadeItemVenda.Indefinido;

            quantidade = 0;

            info = info.Trim().ToUpper();

            // The prefix is taken only when splitting gives exactly two parts and the first is a
            // number above zero: "3*-12" gives quantity 3 and code "-12". "0*X" or "1*2*3" keep
            // the whole text and quantity 0.
            if (info.Contains('*'))
            {
                string[] infoQuantidade = info.Split(new char[] { '*' });

                double tmpQuantidade = infoQuantidade[0].ToDouble(-1);

                if (infoQuantidade.Length == 2 && tmpQuantidade > 0)
                {
                    quantidade = tmpQuantidade;
                    info = infoQuantidade[1];
                }
            }

            if (info.StartsWith("-"))
            {
                // With pump automation the code names a nozzle, otherwise a fuel. Both use the
                // same parsing path.
                if (Sistema.UtilizaAutomacaoBombas)
                {
                    tipoEntidade = TiposEntidadeItemVenda.Bico;
                }
                else
                {
                    tipoEntidade = TiposEntidadeItemVenda.Combustivel;
                }

                modoIdentificacaoItemVenda = ModosIdentificacaoEntidadeItemVenda.InicialChaveBombaCodigoEANDescricao;

                string codigo = info.Remove(0, 1);

                // A trailing hyphen, as in "-12-", marks an idle nozzle. With automation it
                // switches to the fuel lookup mode; either way the hyphen is stripped before
                // parsing.
                if (codigo.EndsWith("-"))
                {
                    // Bico fora
                    if (Sistema.UtilizaAutomacaoBombas)
                    {
                        // Modifica o modo de identificação para agir corretamente depois
                        modoIdentificacaoItemVenda = ModosIdentificacaoEntidadeItemVenda.InicialChaveBombaCodigoEANDescricaoBicoFora;
                        // Modifica o tipo de entidade para realizar a pesquisa correta depois
                        tipoEntidade = TiposEntidadeItemVenda.Combustivel;
                    }

                    // Remove o sinal de menos do final
                    codigo = codigo.Remove(codigo.Length - 1, 1);
                }

                int id = -1;

                // Only whole numbers from 0 to 999 are accepted; anything else returns null with
                // the entity type already set.
                if (!Int32.TryParse(codigo, out id) || id < 0 || id > 999)
                {
                    return null;
                }

                // The nozzle is loaded even in the fuel case, and the returned list holds null
                // when no nozzle has that id.
                Data.Bico bico = Bico.RecuperarPorId(id, true);

                #region Tratar modo de identificação Bico Fora

                // A nozzle flagged BicoFora switches to the idle-nozzle fuel mode even without the
                // trailing hyphen. This applies only with automation and when not running the
                // national standard client version.
                if (Sistema.VersaoClientePadraoNacional == false
                    && Sistema.UtilizaAutomacaoBombas
                    && bico != null
                    && bico.BicoFora)
                {
                    modoIdentificacaoItemVenda = ModosIdentificacaoEntidadeItemVenda.InicialChaveBombaCodigoEANDescricaoBicoFora;
                    tipoEntidade = TiposEntidadeItemVenda.Combustivel;
                }

                #endregion Tratar modo de identificação Bico Fora

                return new List<Data.Bico>() { bico };
            }
            else if (info.ToLower().StartsWith("s") && info.Length > 1 && Util.ObterApenasNumeros(info.Remove(0, 1)) == info.Remove(0, 1))
            {
                tipoEntidade = TiposEntidadeItemVenda.Servico;

                int id = -1;

                if (!Int32.TryParse(info.Remove(0, 1), out id) || id < 0)
                {
                    return null;
                }

                return new List<Data.Servico>() { Servico.RecuperarPorId(id) };
            }

            tipoEntidade = TiposEntidadeItemVenda.Produto;

            // Caso o produto tenha sido pesquisado por eventual esquecimento do sinal de - na frente do EAN,
            // a chave da bomba também ficará definida
            return Produto.Recuperar(info, "Descricao", out modoIdentificacaoItemVenda, out itemRecuperadoPropriedadesCompletas);
        }

        /// <summary>
        /// Sums ValorTotal of the active items whose product, service or fuel has the given id.
        /// Only those three types are compared, so any other type, such as Bico, always gives 0.
        /// </summary>
        private static double consultarValorTotalItemVendaAtual(TiposEntidadeItemVenda tipoEntidade, int idEntidade)
        {
            double valorTotal = 0;

            foreach (ItemVenda itemVendaAtual in VendaAtual.Itens)
            {
                if (itemVendaAtual.Situacao == SituacoesItemVenda.Ativo)
                {
                    if ((tipoEntidade == TiposEntidadeItemVenda.Produto && itemVendaAtual.Produto != null && itemVendaAtual.Produto.Id == idEntidade) ||
                        (tipoEntidade == TiposEntidadeItemVenda.Servico && itemVendaAtual.Servico != null && itemVendaAtual.Servico.Id == idEntidade) ||
                        (tipoEntidade == TiposEntidadeItemVenda.Combustivel && itemVendaAtual.Combustivel != null && itemVendaAtual.Combustivel.Id == idEntidade))
                    {
                        valorTotal += itemVendaAtual.ValorTotal;
                    }
                }
            }

            return valorTotal;
        }

        /// <summary>
        /// Returns true as soon as an active item of the asked kind is found: a service when the
        /// argument is true, otherwise a product or fuel. It returns false when the sale has no
        /// such active item.
        /// </summary>
        private static bool procurarTipoItemVenda(bool servico)
        {
            bool tipoANaoEstaPresente = false;

            foreach (ItemVenda itemVendaAtual in VendaAtual.Itens)
            {
                if (itemVendaAtual.Situacao == SituacoesItemVenda.Ativo)
                {
                    if (servico)
                    {
                        tipoANaoEstaPresente = itemVendaAtual.Servico != null;
                    }
                    else
                    {
                        tipoANaoEstaPresente = itemVendaAtual.Produto != null || itemVendaAtual.Combustivel != null;
                    }

                    if (tipoANaoEstaPresente)
                    {
                        break;
                    }
                }
            }

            return tipoANaoEstaPresente;
        }

        #endregion IdentificarEntidadeItemVenda

        #region VerificarIdentificacaoConsumidorCupom

        /// <summary>
        /// Verifica, se possível/necessário/pertinente, identifica o consumidor antes do início da venda, ou seja, quando adicionado o primeiro item.
        /// Regras para identificação do consumidor:
        /// 1) Somente perguntar ao usuário se não existir um cliente na venda. Caso o usuário informe algum CPF/CNPJ, buscar o mesmo no BD e utilizar o aquele cliente para finalizar a venda;
        /// 2) Caso não seja encontrado o CPF/CNPJ informado, utilizar o CPF/CNPJ informado pelo usuário na identificação do consumidor no cupom fiscal.
        /// </summary>
        public static void VerificarIdentificacaoConsumidorCupom(out string cpf_cnpj, out Data.Pessoa pessoa, out bool clienteCancelou)
        {
            // All outputs are reset first, so a cancelled prompt or a skipped identification
            // returns an empty document, a null person and clienteCancelou false.
            cpf_cnpj = string.Empty;
            pessoa = null;
            clienteCancelou = false;

            // Runs only before the first item and when no client is set yet.
            if (!VendaAtual.Iniciada && VendaAtual.Cliente == null)  // Identificar o cliente somente caso ele não tenha sido pre-identificado pelo outro painel.
            {
                bool somenteCPFCNPJValido = false;

                bool cpf_cnpj_invalido = false;
               
                // Asks again until the entry is a valid CPF or CNPJ. A cancelled prompt or null
                // content leaves the method at once.
                do
                {
                    cpf_cnpj = string.Empty;
                    cpf_cnpj_invalido = false;

                    RetornoComunicacaoUsuario retorno = ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Identificação do Cliente", "Informe o CPF ou CNPJ do cliente", false, 0, 0, null, null, 14, true, false, null, true);

                    if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Ok || retorno.Conteudo == null)
                    {
                        return;
                    }

                    cpf_cnpj = retorno.Conteudo.ToString();

                    #region CPF/CNPJ Inválido

                    if (!Util.CPFValido(cpf_cnpj))
                    {
                        // The flag is set only when the entry fails as a CPF, so it stays false
                        // for a valid CPF and is true only for a valid CNPJ.
                        somenteCPFCNPJValido = Util.CNPJValido(cpf_cnpj);

                        if (!somenteCPFCNPJValido)
                        {
                            ComunicacaoUsuario.ApresentarMensagemOK("O CPF ou CNPJ informado é inválido.");
                            cpf_cnpj_invalido = true;
                            cpf_cnpj = string.Empty;
                        }
                    }

                    #endregion CPF/CNPJ Inválido

                } while (cpf_cnpj_invalido);

                if (!cpf_cnpj.IsNullOrTrimEmpty())
                {
                    // Only a valid CNPJ shorter than 14 digits is left-padded with zeros to 14; a
                    // CPF is searched as typed.
                    if (cpf_cnpj.Length < 14 && somenteCPFCNPJValido)
                    {
                        cpf_cnpj = cpf_cnpj.PadLeft(14, '0');
                    }

                    IList<ClassesPessoa> classes = new List<ClassesPessoa>();
                    classes.Add(ClassesPessoa.Cliente);
                    classes.Add(ClassesPessoa.PessoaFisica);

                    // The search is limited to the Cliente and PessoaFisica classes. The user's
                    // cancellation from this lookup is passed back through clienteCancelou.
                    pessoa = Pessoa.RecuperarPorCPF_CNPJ(cpf_cnpj, out clienteCancelou, classes, false);

                    if (pessoa != null)
                    {
                        // A person found from a typed document is marked as identified by
                        // keyboard.
                        pessoa.ModoIdentificacaoPessoa = ModosIdentificacaoPessoa.Teclado;
                    }
                }
            }
        }

        #endregion VerificarIdentificacaoConsumidorCupom

        #region CancelarItem

        /// <summary>
        /// NFC-e sales need no printer command, so they report success at once. For other sales the
        /// item number is sent to the ECF, and false is returned when the printer reply is handled
        /// as a failure.
        /// </summary>
        public static bool CancelarItem(int numero)
        {
            if (VendaAtual.TipoVenda == TiposVenda.NFCe)
            {
                return true;
            }

            retornoECF = ControleECF.Realizar(new CancelamentoItem()
            {
                Numero = numero
            });

            if (!ComunicacaoECF.TratarRetornoECF(retornoECF, "Não foi possível cancelar o item da venda.", false))
            {
                return false;
            }

            // The grand-total control is refreshed into the shared ultimoGT field only after a
            // successful cancellation.
            Fiscal.AtualizarControleTotalizadorGeralECF(out ultimoGT);
            return true;
        }

        #endregion CancelarItem

        #region CancelarVenda

        /// <summary>
        /// Passes false, false and true for the three extra options of the full overload.
        /// </summary>
        public static bool CancelarVenda(Venda vendaACancelar)
        {
            return CancelarVenda(vendaACancelar, false, false, true);
        }

        #endregion CancelarVenda

        #endregion Métodos
    }
}
