using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;

namespace Melnorel.RenlaZa.Business
{
    public partial class Cliente
    {
        /// <summary>
        /// Faz localização de uma entidade (Cliente(s), conveniado(s) ou veículo(s))
        /// </summary>
        /// <param name="sender">Igual ao parâmetro sender dos eventos de controles do Framework</param>
        /// <param name="e">Argumentos do evento, referente a localização de uma entidade</param>
        /// <param name="acatarCartaoRFIDAtendente">Se verdadeiro, aceita-se um cartão RFID de um funcionário,
        /// e a identificação da pessoa retornada é de um funcionário, caso não seja informado nenhum cliente ou conveniado.
        /// Útil para identificar quem faz um lançamento no caixa gerencial</param>
        public static void LocalizarEntidade(Object sender, LocalizarEntidadeEventArgs e, bool acatarCartaoRFIDAtendente)
        {
            e.Pessoa = null;
            e.Veiculo = null;
            ModosIdentificacaoPessoa modoIdentificacaoPessoa = default(ModosIdentificacaoPessoa);
            List<int> IDsParametrosClientePesquisa = CacheDados.IDsParametrosClientePesquisa;
            bool veiculoNaoEncontradoNoSistemaCrie = false;
            bool naoVerificarIntegridadeClienteGerenciador = false;
            e.CPF_CNPJ_Informado = "";
            bool pessoaEncontradaPorVeiculo = false;
            string tituloSingularEntidade = "cliente";
            if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                tituloSingularEntidade = "conveniado";
            bool mostrarListaOpcoes = false;
            if ((e.Tecla == System.Windows.Input.Key.Enter) | (e.Tecla == Key.Return))
            {
                // Identificação de um veículo diretamente (não existe chamada desse método para um campo no topo da venda de veículo)
                if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo)
                {
                    if (!Util.IsNullOrTrimEmpty(e.Texto))
                    {
                        // Pesquisa de veículo por placa
                        if (!Util.ValidarPlacaVeiculo(e.Texto))
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A placa informada é inválida.");
                            e.TipoRetorno = TiposRetornoLocalizarEntidade.FechouTelaSemSelecao;
                            return;
                        }
                        // The plate is trimmed and upper-cased before the lookup, and this
                        // normalized text is also what the later checks use.
                        e.Texto = e.Texto.Trim().ToUpper();
                        e.Veiculo = Veiculo.RecuperarPorPlaca(e.Texto.Replace("-", ""));

                        if (e.Veiculo == null)
                        {
                            veiculoNaoEncontradoNoSistemaCrie = true;
                            // The plate-only vehicle stores the plate without hyphen, upper-cased.
                            e.Veiculo = new Data.Veiculo { Placa = e.Texto.Replace("-", "").ToUpper() };
                        }
                    }
                    // Reached when no plate was typed or the plate matched no registered vehicle.
                    if ((e.Veiculo == null) | veiculoNaoEncontradoNoSistemaCrie)
                    {
                        // Veículo inexistente no sistema OU operador não informou placa
                        Data.Pessoa pessoa = e.Venda.Cliente;
                        string nomeEntidade = "cliente";
                        // Parameter 3 equal to "s" means this client requires a registered vehicle
                        // plate on its sales. Clients without it pass with no vehicle.
                        if ((pessoa != null) && (pessoa.LerParametro(3) == "s"))
                        {
                            // Itens vendidos mas não informado veículo ou veículo não encontrado
                            // Verifica se o cliente é do sistema especial onde em algumas situaçõe vende-se combustível para encher galões que pode estar sendo vendido no caixa convencional
                            // nesse caso ao invés de exibir uma mensagem de que os clientes devem ser de caixas de loja e que informem o veículo deixamos esse processo ser executado mesmo sendo de caixa de loja
                            if (Util.IsNullOrTrimEmpty(e.Texto) && Util.ToDouble(pessoa.LerParametro(96)) > 0 && !PDV.VendaAtual.AbastecendoMaquinaAgricola)
                            {
                                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(pessoa.Codigo + " - " + pessoa.Nome + "\r\n\r\n" +
                                    "Nas vendas para esse " + nomeEntidade + " deve ser informada a placa de um veículo cadastrado.\r\n\r\n" +
                                    "Porém, se a placa não for informada, será permitido vender " + Util.ToDouble(pessoa.LerParametro(96)).ToString("#,###.###") + " litro(s) de combustível" +
                                    ", para encher galões ou abastecer máquinas.\r\n\r\nDeseja prosseguir sem informar a placa?", TiposMensagem.Pergunta) == true)
                                    PDV.VendaAtual.AbastecendoMaquinaAgricola = true;
                                else
                                {
                                    e.EntidadeInvalida = true;
                                    e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                                    return;
                                }
                            }

                            if (!PDV.VendaAtual.AbastecendoMaquinaAgricola)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo + " - " + pessoa.Nome + "\r\n\r\n" +
                                    "Nas vendas para esse " + nomeEntidade + " deve ser informada a placa de um veículo cadastrado.");
                                e.EntidadeInvalida = true;
                                e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // Aqui é muito importante nunca alterar a sequencia de checagem, está a sequencia ideal considerando performance ao digitar manualmente ou usar leitora

                    bool LC_EntidadeNaoEncontrada = false;
                    // Empty input: the client field falls back to the special-price client of the
                    // sale, or opens the list if there is none. Other fields abort.
                    if (Util.IsNullOrTrimEmpty(e.Texto))
                    {
                        if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                        {
                            // Não foi informado nada, assume o cliente do topo da venda caso esteja preenchido
                            if (e.Venda.ClientePrecoEspecial != null)
                            {
                                e.Pessoa = e.Venda.ClientePrecoEspecial;
                                // This marks the special-price client as found, so every code test
                                // below is skipped.
                                LC_EntidadeNaoEncontrada = true;
                            }
                            else
                            {
                                e.TipoRetorno = TiposRetornoLocalizarEntidade.FazerPesquisaMostrandoListaOpcoes;
                                return;
                            }
                        }
                        else
                        {
                            e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                            return;
                        }
                    }
                    // Pesquisa por códigos
                    e.Texto = e.Texto.Trim();

                    // Records that a valid plate was tried, so an unknown plate can still become a
                    // plate-only vehicle for the client field.
                    bool buscaComVeiculo = false;

                    // Primeiro testa se é código de barras do cartão magnético da pessoa (Cliente, Conveniado, Funcionário, Leitura Única, ...)
                    if (!LC_EntidadeNaoEncontrada && e.Texto.Length == 16)
                    {
                        e.Pessoa = CartaoMagnetico.RecuperarPessoaPorCartaoMagnetico(e.Texto);

                        //No Caixa de Loja no lançamento de movimento gerencial tanto no campo de Cliente como no campo Conveniado é valido ler o cartão RFId do Atendente onde o operador do caixa está logado.
                        if (acatarCartaoRFIDAtendente && e.Pessoa != null && e.Pessoa.Id > 0 && e.Pessoa is Data.Funcionario)
                        {
                            e.TipoRetorno = TiposRetornoLocalizarEntidade.EntidadePesquisadaEhIdentificacaoFuncioncarioECaixaAceitaAtendente;
                            return;
                        }
                        e.Pessoa = ValidarClienteConveniado(e.Pessoa, e.TipoEntidade);
                        // LC_EntidadeNaoEncontrada holds true once a person has been found. Every
                        // later test is skipped while it is true.
                        LC_EntidadeNaoEncontrada = (e.Pessoa != null);

                        modoIdentificacaoPessoa = ModosIdentificacaoPessoa.CartaoMagnetico;
                    }

                    // Testa se  uma placa neste veículo (usa validação para evitar consulta demorada de placas inválidas, ex: código de cliente)
                    // Sem pessoa atrelada, o default é o cliente, exceto para o TAG do conveniado em posto. Aqui não valida restrição de crédito, pois a venda deve ser posterior ao abastecimento
                    // e ao mesmo tempo pode-se liberar um conveniado individual no caixa de loja que excedeu o limite em linha com o posto por meio de uma tela de senha
                    if (!LC_EntidadeNaoEncontrada && Util.ValidarPlacaVeiculo(e.Texto))
                    {
                        buscaComVeiculo = true;
                        // Hyphens are stripped and the text is upper-cased before the lookup, so
                        // "abc-1234" and "ABC1234" search the same plate.
                        e.Veiculo = Veiculo.RecuperarPorPlaca(e.Texto.Replace("-", "").ToUpper());
                        if (e.Veiculo != null)
                        {
                            // Apenas se a identificação da entidade for para uma dessas duas cenários abaixo
                            if (!ValidarPessoaVeiculo(e.Veiculo, (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)))
                            {
                                e.EntidadeInvalida = true;
                                e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                                return;
                            }
                            e.Pessoa = e.Veiculo.Pessoa;
                            // A registered vehicle with no owner leaves the person null but keeps
                            // e.Veiculo set. The later not-found branch then does not fire,
                            // because it requires e.Veiculo to be null.
                            LC_EntidadeNaoEncontrada = (e.Pessoa != null);

                            modoIdentificacaoPessoa = ModosIdentificacaoPessoa.Veiculo;
                            if (LC_EntidadeNaoEncontrada)
                                pessoaEncontradaPorVeiculo = true;
                        }
                        else
                            veiculoNaoEncontradoNoSistemaCrie = true;
                    }

                    //Testa se é código de barras de outro objeto cuja identificação é do tipo código de barras (tipo Veiculo)
                    if (!LC_EntidadeNaoEncontrada && e.Texto.Length > 6)
                    {
                        bool somenteNumeros = true;
                        foreach (char c in e.Texto)
                        {
                            if (!Char.IsNumber(c))
                            {
                                somenteNumeros = false;
                                break;
                            }
                        }
                        if (somenteNumeros)
                        {
                            Object obj = CodigoBarras.RecuperarObjetoPorCodigoBarras(e.Texto);
                            if (obj != null)
                            {
                                // An exact type comparison is used, so a vehicle barcode goes
                                // through owner validation. Any other object goes through the
                                // client/conveniado check for the current field.
                                if (obj.GetType() == typeof(Data.Veiculo))
                                {
                                    // Código de barras de veículo cadatrado pertencente à um cliente normal
                                    e.Veiculo = (Data.Veiculo)obj;
                                    if (!ValidarPessoaVeiculo(e.Veiculo, (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)))
                                    {
                                        e.EntidadeInvalida = true;
                                        e.Pessoa = null;
                                        e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                                        return;
                                    }
                                    e.Pessoa = e.Veiculo.Pessoa;
                                }
                                else
                                    e.Pessoa = ValidarClienteConveniado(obj, e.TipoEntidade);

                                LC_EntidadeNaoEncontrada = (e.Pessoa != null);

                                modoIdentificacaoPessoa = ModosIdentificacaoPessoa.CodigoBarras;
                            }
                        }
                    }



                    // Suporte a CPF
                    if (!LC_EntidadeNaoEncontrada && e.Texto.Length >= 10)
                    {
                        LC_EntidadeNaoEncontrada = localizarEntidadeBuscarClientePorCPF_CNPJ(ref e, ref naoVerificarIntegridadeClienteGerenciador, ref modoIdentificacaoPessoa, e.Texto, true, false);
                    }

                    // Testa se o texto informado é um código de cliente, conveniado ou de parametrização do supervisor (Tabela de parametros pode ser usada como em funcionamento de código em outra tabela)
                    // sem pessoa atrelada o default é o cliente exceto para o TAG do conveniado em posto. Aqui não valida restrição de crédito
                    if (!LC_EntidadeNaoEncontrada)
                    {
                        int codigoEntidade = 0;
                        // TryParse rejects text containing letters or values beyond the int range.
                        // For example, "12345678901" is skipped here and also by the fleet test
                        // below.
                        if (int.TryParse(e.Texto, out codigoEntidade))
                        {
                            if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                            {
                                e.Pessoa = Cliente.RecuperarPorCodigo(codigoEntidade);
                            }
                            else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                            {
                                e.Pessoa = Conveniado.RecuperarPorCodigo(codigoEntidade);
                            }
                            // The entity type only chooses between Cliente and Conveniado. For any
                            // other type, e.Pessoa keeps whatever earlier tests left.
                            LC_EntidadeNaoEncontrada = (e.Pessoa != null);

                            modoIdentificacaoPessoa = ModosIdentificacaoPessoa.CodigoCliente;
                        }
                    }

                    // Testa se é o numero de identificação da frota, o que pode acontecer em qualquer tipo de entidade para o tipo veículo
                    if (!LC_EntidadeNaoEncontrada)
                    {
                        int numFrota = 0;

                        // A fleet number is at most 7 characters. The same numeric text was
                        // already tried as a client or conveniado code, so the fleet number is
                        // consulted only when no person has that code.
                        if (e.Texto.Trim().Length <= 7 && int.TryParse(e.Texto, out numFrota))
                        {
                            e.Veiculo = Veiculo.RecuperarPorNumeroFrota(numFrota);

                            if (e.Veiculo != null)
                            {
                                if (!ValidarPessoaVeiculo(e.Veiculo, (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)))
                                {
                                    e.EntidadeInvalida = true;
                                    e.Pessoa = null;
                                    e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                                    return;
                                }

                                e.Pessoa = e.Veiculo.Pessoa;
                            }

                            // A fleet vehicle without an owner still counts as identified through
                            // e.Veiculo, even though the person stays null.
                            LC_EntidadeNaoEncontrada = (e.Pessoa != null);

                            modoIdentificacaoPessoa = ModosIdentificacaoPessoa.NumeroFrota;
                        }
                    }


                    // Testa se o veículo não foi localizado no sistema mas era pra vender para cliente avulso e foi informada a placa do veículo
                    // Realiza a venda avisando que o veículo não foi encontrado no sistema e será realizada a venda para o cliente avulso por boa vontade da loja em liberar a venda nessa situação
                    if (e.Veiculo == null && buscaComVeiculo && e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                    {
                        // se o veículo não foi localizado no sistema e era pra vender pra cliente avulso diferente do que foi notificado no if abaixo
                        e.Veiculo = new Data.Veiculo { Placa = e.Texto.Replace("-", "").ToUpper() };
                    }

                    // Se identificou um veículo que não é Conveniado ou Veículo da gestão do posto e identificado um cliente avulso
                    // Então a venda ocorre apenas para cliente, caso é pra controlar veículos no caixa de loja, esse procedimento do campo de placa vai ser corrigido no evento PDV_EfetivarFinalizarAdicionar
                    if (!LC_EntidadeNaoEncontrada && e.Veiculo != null && e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                    {
                        e.Veiculo = null;
                    }


                    // Testa se foi localizado um cpf na Localização de Entidade
                    if (!LC_EntidadeNaoEncontrada)
                    {
                        // Não foi localizada nenhuma entidade sem foi informado CPF ou CNPJ
                        // Então a venda é identificado por CPF/CNPJ para evitar que a venda seja feita para o consumidor final
                        if (!Util.IsNullOrTrimEmpty(e.CPF_CNPJ_Informado))
                        {
                            PDV.AtribuirIdentificacaoConsumidorCupom(e.CPF_CNPJ_Informado, null, null);
                            e.TipoRetorno = TiposRetornoLocalizarEntidade.IdentificouVendaApenasCPF;
                            return;
                        }
                    }


                    //Verifica se a identificação digitada é de um produto quando é o campo do produto exibe uma tela com a informação de preço
                    if (e.TipoEntidade == TiposEntidadePesquisada.Cliente && e.Pessoa == null && e.Texto.Length > 6)
                    {

                        Data.Produto produto = Produto.RecuperarPorCodigoBarras(e.Texto);
                        if (produto != null)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n{2}{3}",
                                produto.Id, produto.Descricao,
                                (produto.PrecoVendaVista.GetValueOrDefault() > 0) ? "\r\nÀ vista: " + produto.PrecoVendaVista.GetValueOrDefault().ToString("c") : "",
                                (produto.PrecoVendaPrazo.GetValueOrDefault() > 0) ? "\r\nA prazo: " + produto.PrecoVendaPrazo.GetValueOrDefault().ToString("c") : ""),
                                TiposMensagem.Informacao,
                                "Consulta de produto");
                            e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                            return;
                        }
                    }

                    // Se a entidade não foi localizada
                    if (!LC_EntidadeNaoEncontrada && e.Veiculo == null)
                    {
                        // Pode não ter sido identificada nenhuma entidade nos testes anteriores, mas o tipo do campo de entidade é cliente ou conveniado
                        // Então, para exibir apenas uma vez a tela de pesquisa de entidades, nesse casom mostra uma lista de opções de pesquisa diretamente
                        // Caso o tipo do campo seja algo que pesquisa veículo diretamente, assumimos que a pesquisa sempre será na tela de veículos e não mostra a tela de opções
                        if ((e.TipoEntidade == TiposEntidadePesquisada.Cliente) || (e.TipoEntidade == TiposEntidadePesquisada.Conveniado))
                        {
                            mostrarListaOpcoes = true;
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(Util.ToPascalCase(tituloSingularEntidade) + " não encontrado");
                            e.EntidadeInvalida = true;
                            e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                            return;
                        }
                    }

                    // Verificar se está ativa a pessoa
                    if (!mostrarListaOpcoes && e.Pessoa != null && !e.Pessoa.Ativo)
                    {
                        if (e.Veiculo != null)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nO " + tituloSingularEntidade + " vinculado a este veículo está inativo", e.Pessoa.Codigo, e.Pessoa.Nome));
                        else
                        {
                            //Caso tenha informado CPF ou CNPJ e o cliente é inativo ainda assim deve atribuir para impressão
                            if (!Util.IsNullOrEmpty(e.CPF_CNPJ_Informado) && !e.RealizandoTrocaClienteVenda && !e.RealizandoTrocaFormasPagamento)
                            {
                                // CNPJ validity decides the label shown. Any document that is not
                                // a valid CNPJ is called a CPF.
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\n\nO {2} informado pertence a um cliente inativo e será utilizado apenas para impressão no documento fiscal ", e.Pessoa.Codigo, e.Pessoa.Nome, Util.CNPJValido(e.CPF_CNPJ_Informado) ? "CNPJ" : "CPF"));
                                PDV.AtribuirIdentificacaoConsumidorCupom(e.CPF_CNPJ_Informado, null, null);
                                e.TipoRetorno = TiposRetornoLocalizarEntidade.IdentificouVendaApenasCPF;
                                return;
                            }
                            else
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse " + tituloSingularEntidade + " está inativo", e.Pessoa.Codigo, e.Pessoa.Nome));
                        }

                        e.EntidadeInvalida = true;
                        e.Pessoa = null;
                        e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                        return;
                    }
                }
            }
            else
                mostrarListaOpcoes = true;

            // Se deve mostrar a tela de listagem de entidades, usa lazy loading para o cliente por causa da performance
            if (mostrarListaOpcoes)
            {
                // mostra tela de selecao direto (empilhada), sem seleção
                string chaveEstiloGrade = "dataGridRowStyleClientes";
                List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                List<string> sugestoesBuscaRapidaPorTexto = null;
                // The search kind is 1 for names, 0 for vehicles and 2 for trade name (Nome
                // Fantasia). These are the same ids offered in the option list below and returned
                // by the grid when the user switches search.
                int tipoPesquisa = 1;

                // Veículos
                if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo)
                {
                    tipoPesquisa = 0;
                }
                else if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                {
                    sugestoesBuscaRapidaPorTexto = new List<string> { "Veículo", "Nome do Cliente", "Nome Fantasia" };
                }
                else
                {
                    sugestoesBuscaRapidaPorTexto = new List<string> { "Veículo", "Nome do Conveniado" };
                }


                // Varia a opção de pesquisa se trouxe muitos registros na pesquisa por vez
                if (Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes &&
                    e.TipoEntidade == TiposEntidadePesquisada.Cliente &&
                        (e.Tecla != System.Windows.Input.Key.Enter) && (e.Tecla != Key.Return))
                {
                    // Escolhe o termo de pesquisa
                    List<ItemListaOpcoes> itemsTiposPesquisa = new List<ItemListaOpcoes>();
                    itemsTiposPesquisa.Add(new ItemListaOpcoes(1, "Nome do Cliente"));
                    itemsTiposPesquisa.Add(new ItemListaOpcoes(0, "Veículo"));
                    itemsTiposPesquisa.Add(new ItemListaOpcoes(2, "Nome Fantasia"));

                    RetornoComunicacaoUsuario tipoPesquisaGrade = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Pesquisar por...", itemsTiposPesquisa, true, false);

                    if (tipoPesquisaGrade.Resultado != TiposRetornoComunicacaoUsuario.RetornoNormal)
                    {
                        e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                        return;
                    }

                    // The chosen option's Id becomes the search kind. For example, "Veículo" gives
                    // 0.
                    tipoPesquisa = (tipoPesquisaGrade.Conteudo as ItemListaOpcoes).Id;
                }

                RetornoComunicacaoUsuario resultado;
                bool refazerPesquisa = true;
                IList Entidades = null;
                IList Conveniados = null;
                List<Data.Veiculo> Veiculos = null;
                do
                {
                    bool abortarFrente = false;
                    e.Pessoa = null;
                    e.Veiculo = null;

                    Util.GerarLog(TiposLog.Inicializacao, "Começou carregamento da tela de pesquisa de clientes");

                    // With the large-client-base mode on, the lists are dropped on every pass, so
                    // each switch of search kind queries again. Otherwise a list already loaded is
                    // reused across passes of the loop.
                    if (Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes)
                    {
                        Entidades = null;
                        Conveniados = null;
                        Veiculos = null;
                    }

                    // This is cleared before the grid is shown. Only a grid result asking for
                    // another search kind sets it back to true.
                    refazerPesquisa = false;
                    if (tipoPesquisa == 2)
                    {
                        //Busca por Nome Fantasia Juríco
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando " + tituloSingularEntidade + "s");
                        string termoConsulta = string.Empty;

                        if (Conveniados == null)
                        {
                            bool retorno = false;

                            if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                                Conveniados = RecuperarTodosPJ(IDsParametrosClientePesquisa, true, out retorno, out termoConsulta);
                            else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                                Conveniados = Conveniado.RecuperarTodosPJ(e.Venda.Cliente, IDsParametrosClientePesquisa);
                            // A true retorno from the query means the operator cancelled, so the
                            // whole search is aborted.
                            if (retorno)
                            {
                                e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                                return;
                            }
                        }
                        if (Util.IsNullOrEmpty(Conveniados))
                        {
                            abortarFrente = true;
                            Util.GerarLog(TiposLog.Inicializacao, "Não encontrou dados para preencher a tela");
                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado nenhum " + tituloSingularEntidade + " com um Nome Fantasia.");
                            // This break leaves the loop with e.Pessoa and e.Veiculo null, so the
                            // method ends as cancelled.
                            break;
                        }

                        colunas.Clear();
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Codigo", Descricao = "Código", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Inetiro });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Juridica.NomeFantasia", Descricao = ("Nome Fantasia"), LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.String });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.Nome", Descricao = "Cidade", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.String });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.UF", Descricao = "UF", LarguraMinima = 23, TipoCampo = TiposCampoPesquisa.String });
                        if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                        {
                            colunas.Add(new ColunaGridSelecao { Propriedade = "Prazo.Descricao", Descricao = "Prazo", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.String });
                            colunas.Add(new ColunaGridSelecao { Propriedade = "ParametroCartaFrete", Descricao = "Frete", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.CheckBox });
                        }
                        colunas.Add(new ColunaGridSelecao { Propriedade = "ValorMenorLimiteCredito", Descricao = "Limite", LarguraMinima = 70, TipoCampo = TiposCampoPesquisa.Valor });

                        string textoPesquisaRealizada = Util.IsNullOrTrimEmpty(termoConsulta) ? null : Util.ToPascalCase(tituloSingularEntidade) + "s encontrados (consulta pelo termo '" + termoConsulta + "')";
                        bool mostrarCampoPesquisaBuscaRapida = (e.TipoEntidade == TiposEntidadePesquisada.Cliente);
                        resultado = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa(Util.ToPascalCase(tituloSingularEntidade) + "s", colunas, Conveniados, textoPesquisaRealizada, 1, false, sugestoesBuscaRapidaPorTexto, mostrarCampoPesquisaBuscaRapida, chaveEstiloGrade);
                    }
                    else if (tipoPesquisa == 0)
                    {
                        // Busca por veiculos cadastrados (encontrados)
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando veículos");

                        if (Veiculos == null)
                        {
                            // The source of vehicles depends on the field. A client field sees all
                            // vehicles, and a conveniado field sees only the conveniador's
                            // vehicles. The vehicle field narrows by the sale's conveniado, then
                            // its client, and otherwise shows all.
                            if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                                Veiculos = Veiculo.RecuperarTodos();
                            else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                                Veiculos = Veiculo.RecuperarVeiculosDeConveniados(e.Venda.Cliente);
                            else if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo)
                            {
                                if (e.Venda.Conveniado != null)
                                {
                                    Veiculos = Veiculo.RecuperarVeiculosDeConveniadoOuConveniador(e.Venda.Cliente, e.Venda.Conveniado);
                                }
                                else if (e.Venda.Cliente != null)
                                {
                                    Veiculos = Veiculo.RecuperarVeiculosDePessoa(e.Venda.Cliente);
                                }
                                else
                                {
                                    Veiculos = Veiculo.RecuperarTodos();
                                }
                            }
                        }

                        if (Util.IsNullOrEmpty(Veiculos))
                        {
                            abortarFrente = true;
                            Util.GerarLog(TiposLog.Inicializacao, "Não encontrou dados para preencher a tela");
                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                            if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem veículos cadastrados.");
                            else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem veículos cadastrados para conveniados desse conveniador.");
                            else if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo)
                            {
                                if (e.Venda.Conveniado != null)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem veículos cadastrados para esse conveniado.");
                                }
                                else if (e.Venda.Cliente != null)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem veículos cadastrados para esse cliente.");
                                }
                                else
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem veículos cadastrados.");
                                }
                            }

                            break;
                        }
                        string tituloColunaTipoPessoa = Util.ToPascalCase(tituloSingularEntidade);

                        // Se está pesquisando em campo de veiculos e que possa preenche-lo com veículos de Clientes e Conveniados e houver veículos em ambas as listaagens, deve-se escolher o título correto para a coluna e para o campo de texto de pesquisa
                        // Exemplo: Ao digitar a placa e for um veículos de Consignação ou que não está vinculado a nenhuma entidade, o título não pode ser de cliente porque na verdade é de proprietário do veículo
                        if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo)
                            tituloColunaTipoPessoa = obterNomeTituloColunaPessoaPesquisaVeiculos(Veiculos);

                        colunas.Clear();
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Placa", Descricao = "Placa", LarguraMinima = 65, TipoCampo = TiposCampoPesquisa.String });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Marca", Descricao = "Marca", LarguraMinima = 185, TipoCampo = TiposCampoPesquisa.String });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Pessoa.Nome", Descricao = tituloColunaTipoPessoa, LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.String });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "ParametroLimiteCreditoPrazo", Descricao = "Limite", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.Valor });

                        resultado = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa("Veículos", colunas, Veiculos, String.Empty, 0, false, sugestoesBuscaRapidaPorTexto, false, chaveEstiloGrade);
                    }
                    else
                    {
                        // Vai na busca da lista de clientes
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando " + tituloSingularEntidade + "s");
                        string termoConsulta = String.Empty;
                        if (Entidades == null)
                        {
                            bool pesquisouPorNome = false;
                            // Se o operador entrou com alguma coisa e apertou enter, usa a busca apenas por nome
                            if ((e.Tecla == System.Windows.Input.Key.Enter) | (e.Tecla == Key.Return))
                            {
                                if (!(Util.IsNullOrTrimEmpty(e.Texto)))
                                {
                                    // Caso trate o case especial de grande quantidade de clientes, verifica tamanho mínimo para pesquisa de nome
                                    // Evita pesquisa caso tenha informado apenas 1 caracter pois faria select em mais de 50 mil clientes com > no campo do nome da pessoa
                                    if (Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes && e.Texto.Trim().Length < 3)
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente não encontrado.\r\n\r\nPara pesquisar pelo nome do cliente, digite uma parte do nome com pelo menos 3 letras/dígitos", TiposMensagem.Informacao);
                                        e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                                        return;
                                    }

                                    bool retorno = false;
                                    if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                                        Entidades = RecuperarPorNome(e.Texto, IDsParametrosClientePesquisa, false, out retorno, out termoConsulta);
                                    else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                                        Entidades = Conveniado.RecuperarPorNome(e.Venda.Cliente, e.Texto, IDsParametrosClientePesquisa);
                                    if (retorno)
                                    {
                                        e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                                        return;
                                    }
                                    // The typed text replaces whatever term the query returned, so
                                    // the grid header shows what the operator entered.
                                    termoConsulta = e.Texto;
                                    pesquisouPorNome = true;
                                }
                            }

                            // When no name was typed, or the list was opened by another key, the
                            // full list is loaded.
                            if (!pesquisouPorNome)
                            {
                                bool retorno = false;
                                if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                                    Entidades = RecuperarTodos(IDsParametrosClientePesquisa, true, out retorno, out termoConsulta);
                                else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                                    Entidades = Conveniado.RecuperarTodos(e.Venda.Cliente, IDsParametrosClientePesquisa);
                                if (retorno)
                                {
                                    e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                                    return;
                                }
                            }
                        }

                        if (Util.IsNullOrEmpty(Entidades))
                        {
                            abortarFrente = true;
                            Util.GerarLog(TiposLog.Inicializacao, "Não encontrou dados para preencher a tela");
                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                            if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente não encontrado");
                            else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foram encontrados conveniados para esse conveniador");

                            break;
                        }

                        colunas.Clear();
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Codigo", Descricao = "Código", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Inetiro });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Nome", Descricao = "Nome", LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.String });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.Nome", Descricao = "Cidade", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.String });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.UF", Descricao = "UF", LarguraMinima = 23, TipoCampo = TiposCampoPesquisa.String });
                        if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                        {
                            colunas.Add(new ColunaGridSelecao { Propriedade = "Prazo.Descricao", Descricao = "Prazo", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.String });
                        }
                        colunas.Add(new ColunaGridSelecao { Propriedade = "ValorMenorLimiteCredito", Descricao = "Limite", LarguraMinima = 70, TipoCampo = TiposCampoPesquisa.Valor });

                        bool mostrarCampoPesquisaBuscaRapida = (e.TipoEntidade == TiposEntidadePesquisada.Cliente);

                        string textoPesquisaRealizada = Util.IsNullOrTrimEmpty(termoConsulta) ? null : Util.ToPascalCase(tituloSingularEntidade) + "s encontrados (consulta pelo termo '" + termoConsulta + "')";
                        resultado = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa(Util.ToPascalCase(tituloSingularEntidade) + "s", colunas, Entidades, textoPesquisaRealizada, 1, false, sugestoesBuscaRapidaPorTexto, mostrarCampoPesquisaBuscaRapida, chaveEstiloGrade);
                    }

                    // The search kind is reset so the loop ends unless the grid asks for a new
                    // kind below.
                    tipoPesquisa = -1;
                    if (!abortarFrente)
                    {
                        if (resultado.Resultado == TiposRetornoComunicacaoUsuario.RetornoNormal)
                        {
                            if (resultado.Conteudo == null)
                                e.Pessoa = null;
                            else if (resultado.Conteudo.GetType() == typeof(Data.Veiculo))
                            {
                                // A vehicle picked in the grid brings its owner as the person.
                                e.Veiculo = (Data.Veiculo)resultado.Conteudo;
                                e.Pessoa = e.Veiculo.Pessoa;
                                // Only an owner with a stored Id marks the person as found by
                                // vehicle. That flag drives the CPF check further down.
                                if (e.Pessoa != null && e.Pessoa.Id > 0)
                                {
                                    //Pessoa foi para poder analisar como o perfil obrigatoriedade de cpf no cupom fiscal se a pessoa é cliente inativo ou está sem crédito
                                    pessoaEncontradaPorVeiculo = true;
                                }
                            }
                            else if (resultado.Conteudo.GetType() == typeof(Data.Cliente) || resultado.Conteudo.GetType() == typeof(Data.Conveniado) || resultado.Conteudo.GetType() == typeof(Data.Pessoa))
                                e.Pessoa = (Data.Pessoa)resultado.Conteudo;
                        }
                        else
                        {
                            //pesquisa mudou, refaz a pesquisa
                            if (resultado.Conteudo != null && Util.ToInt32(resultado.Conteudo.ToString()) > -1)
                            {
                                tipoPesquisa = Util.ToInt32(resultado.Conteudo.ToString());
                                refazerPesquisa = true;
                            }
                        }
                    }
                } while (refazerPesquisa);

                // This is set even when the loop ended with nothing chosen. In that case e.Pessoa
                // is null, so the mode has no effect.
                modoIdentificacaoPessoa = ModosIdentificacaoPessoa.EscolhaNoGrid;

                //Limpa os objetos da memória antes de terminar a rotina
                if (Entidades != null)
                {
                    // The lists are cleared before returning so large result sets are not kept
                    // alive.
                    Entidades.Clear();
                    Entidades = null;
                }
                if (Conveniados != null)
                {
                    Conveniados.Clear();
                    Conveniados = null;
                }

                if (Veiculos != null)
                {
                    Veiculos.Clear();
                    Veiculos = null;
                }
            }
            // This is cleared here and then rebuilt only from the final e.Pessoa.
            e.Conveniado = null;
            if (e.Pessoa != null)
            {
                // Pega a pessoa novamente caso tenha vindo apenas o nome (desligar se for conveniado)
                bool peloCodigo = (modoIdentificacaoPessoa == ModosIdentificacaoPessoa.FormaPagametnoNoGrid | modoIdentificacaoPessoa == ModosIdentificacaoPessoa.EscolhaNoGrid);
                if ((!(e.TipoEntidade == TiposEntidadePesquisada.Veiculo)) && peloCodigo)
                    e.Pessoa = Pessoa.RecuperarPorId(e.Pessoa.Id);

                // Runs only when the person came through a vehicle, the profile value is "s", and
                // the person has a document and a payment term with Id above zero. A failed CPF
                // lookup then rejects the entity.
                if (pessoaEncontradaPorVeiculo == true && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TratamentoVendaClienteComCPFInformadoEstaCadastradoNoBelvelinVerificarClienteBelvelin) == "s"
                    && !string.IsNullOrEmpty(e.Pessoa.NumeroCPFCNPJ) && e.Pessoa.Prazo != null && e.Pessoa.Prazo.Id > 0)
                {
                    // Valida nesse caso se o cliente dono do veículo está cadastrado no belvelin pela busca de CPF
                    // O cadastro de funcionário não deve ser desconsiderado para validar a busca pois na pesquisa retorna o funcionário se o cpf já for cadastrado como funcionário e o 
                    // compo de CPF busca em funcionário antes de buscar em cliente, então fica maquiado.
                    if (!localizarEntidadeBuscarClientePorCPF_CNPJ(ref e, ref naoVerificarIntegridadeClienteGerenciador, ref modoIdentificacaoPessoa, e.Pessoa.NumeroCPFCNPJ, false, true))
                    {
                        e.EntidadeInvalida = true;
                        e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                        return;
                    }

                    // The mode is set back to Veiculo because the CPF lookup above may have
                    // changed it.
                    modoIdentificacaoPessoa = ModosIdentificacaoPessoa.Veiculo;
                }

                // Se trata-se de um conveniado
                if (e.Pessoa is Data.Conveniado)
                {
                    e.Conveniado = (Data.Conveniado)e.Pessoa;

                    // A conveniado whose conveniador has a restriction is reported as not found
                    // rather than as restricted. In this case EntidadeInvalida is not set.
                    if (e.Conveniado.Conveniador.Restricao)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(Util.ToPascalCase(tituloSingularEntidade) + " não encontrado");
                        e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                        return;
                    }

                    if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                    {
                        // In the client field, the person becomes the conveniador while the
                        // conveniado stays in e.Conveniado. That pair is what yields the
                        // ClienteConveniado validation type below.
                        e.Pessoa = DAO.UnproxyTree<Data.Pessoa>(e.Conveniado.Conveniador);

                        // Pega o cliente conveniado novamente caso tenha vindo apenas o nome
                        if (e.Pessoa != null && Util.IsNullOrEmpty(e.Pessoa.Parametros))
                            e.Pessoa = Pessoa.RecuperarPorId(e.Pessoa.Id);
                    }
                    else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado || e.TipoEntidade == TiposEntidadePesquisada.Veiculo)
                    {
                        // In the conveniado and vehicle fields, the person is the client already
                        // on the sale.
                        e.Pessoa = e.Venda.Cliente;
                    }
                }
            }

            // Retorno do resultado
            if ((e.Pessoa != null) || (e.Conveniado != null) || (e.Veiculo != null))
            {
                if (e.Pessoa != null)
                {
                    // The identification mode is stamped on the person before the vehicle field
                    // replaces it with the sale's client. As a result, that client does not
                    // receive this mode.
                    e.Pessoa.ModoIdentificacaoPessoa = modoIdentificacaoPessoa;
                }

                // A pessoa nesse caso em tela de veículos no Caixa de loja é a do veiculo assumindo que nunca é para identificar o cliente mas sim o veículo
                if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo)
                {
                    e.Pessoa = e.Venda.Cliente;
                    e.Conveniado = e.Venda.Conveniado;
                }

                // Veículo escolhido na grade é recuperado novamente do sistema pela placa
                if (e.Veiculo != null && !veiculoNaoEncontradoNoSistemaCrie && modoIdentificacaoPessoa == ModosIdentificacaoPessoa.EscolhaNoGrid)
                {
                    e.Veiculo = Veiculo.RecuperarPorPlaca(e.Veiculo.Placa.Replace("-", ""));
                }

                // Define o tipo de validação, para viabilizar venda de um mesmo cliente / conveniado com conveniador diferente do atual
                if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo)
                {
                    e.TipoEntidadeValidacao = e.TipoEntidade;
                }
                else if ((e.Conveniado != null) && (e.Pessoa != null) && e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                {
                    e.TipoEntidadeValidacao = TiposEntidadePesquisada.ClienteConveniado;
                }
                else if (e.Conveniado != null)
                {
                    e.TipoEntidadeValidacao = TiposEntidadePesquisada.Conveniado;
                }
                else
                {
                    e.TipoEntidadeValidacao = e.TipoEntidade;
                }

                e.TipoRetorno = TiposRetornoLocalizarEntidade.FinalizadaComSelecao;
                return;
            }
            else
            {
                // Reached when nothing at all was identified, including after an empty grid or a
                // cancelled grid.
                e.TipoRetorno = TiposRetornoLocalizarEntidade.PesquisaCanceladaAbortarFrente;
                return;
            }
        }
    }
}
