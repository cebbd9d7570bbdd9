/*
 * Turns the operator's pick of pending fuel dispensings into items of the current sale or entries
 * of the pump calibration grid. The handler first explains an empty pick. It then narrows the
 * candidates to the attendant who opened the sale and to the sale's identified client, lets the
 * operator choose through a ListagemAbastecimento, and refuses mixed clients or attendants. Each
 * chosen dispensing passes checks gated by one continuarBaixa flag, is priced, and is registered.
 * Refused ones have their reservation released and the panel refreshed. The main shared state is
 * the static current sale in Business.PDV and this window's screen mode.
 */
using Hardcodet.Wpf.TaskbarNotification;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Bico = Melnorel.RenlaZa.Data.Bico;
using Cliente = Melnorel.RenlaZa.Data.Cliente;
using Combustivel = Melnorel.RenlaZa.Data.Combustivel;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    /// <summary>
    /// Lógica interna para PDV.xaml
    /// </summary>
    public partial class PDV : BaseWindow
    {
        /// <summary>
        /// Runs when the pending-dispensing panel raises a selection. The event args carry the
        /// candidate list, the selection mode and the chosen nozzle, pump, attendant or client.
        /// They also receive the final chosen list in AbastecimentosSelecionados, which this
        /// handler rewrites again as later checks drop entries.
        /// </summary>
        private void PainelAbastecimentos_SelecionarAbastecimento(object sender, SelecaoAbastecimento e)
        {
            // A null or empty candidate list only produces an informative message, worded after
            // what the panel filtered by: attendant, client, nozzle, pump, or nothing. No
            // selection is shown and no reservation is touched in that case.
            if (Util.IsNullOrEmpty(e.AbastecimentosPendentes))
            {
                if (e.TipoSelecaoAbastecimento == TiposSelecaoAbastecimento.Funcionario)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Não existem abastecimentos pendentes do funcionário {0}.",
                        e.Funcionario.Nome), TiposMensagem.Information);
                else if (e.TipoSelecaoAbastecimento == TiposSelecaoAbastecimento.Cliente)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Não existem abastecimentos pendentes do {0} {1}.",
                        Business.Pessoa.ObterNomeClassePessoa(Business.Pessoa.ObterClassePessoa(e.ClienteConveniado), true), e.ClienteConveniado.Nome),
                        TiposMensagem.Information);
                else
                {
                    // The nozzle takes precedence over the pump when both controls are set,
                    // because it is tested first.
                    if (e.ControleBico != null)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Não existem abastecimentos pendentes no bico {0}.",
                            e.ControleBico.NumeroBico.ToString()), TiposMensagem.Information);
                    else if (e.ControleBomba != null)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Não existem abastecimentos pendentes na bomba {0}.",
                            e.ControleBomba.NumeroBomba.ToString()), TiposMensagem.Information);
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos pendentes.", TiposMensagem.Information);
                }
            }
            else
            {
                // Attendant who opened the current sale. When it is null, every same-attendant
                // rule below is skipped. It is also reused later as the attendant of items whose
                // dispensing has none.
                Data.Funcionario funcionarioResponsavelVenda = Business.Venda.ObterAtendenteResponsavelAberturaVenda(Business.PDV.VendaAtual, true);

                // Stored in a field rather than a local, so the listing object of the latest pick
                // stays reachable from the rest of the window after this handler returns.
                listagemAbastecimento = new ListagemAbastecimento();

                // These local copies let the filters below replace the candidate list and switch
                // the selection mode without altering the panel's arguments. Only
                // AbastecimentosSelecionados is written back to the event args.
                List<AbastecimentoPendente> abastPendentes = e.AbastecimentosPendentes.ToList();
                Data.Funcionario funcionarioSelecaoPainel = e.Funcionario;
                TiposSelecaoAbastecimento tipoSelAbast = e.TipoSelecaoAbastecimento;

                // Applies only when the panel did not already filter by attendant, the
                // same-attendant profile reads "s", and an opening attendant exists. The pick is
                // then forced into attendant mode for that attendant.
                if (e.TipoSelecaoAbastecimento != TiposSelecaoAbastecimento.Funcionario &&
                    LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LimitarVendaProdutoAbastecimentoAoMesmoFuncionarioIdentificado) == "s" &&
                    funcionarioResponsavelVenda != null)
                {
                    //Se a seleção de abastecimentos foi automática (diferente de quando o usuário selecionou o filtrar
                    //por funcionário), então deve prevalecer a regra de só permitir selecionar abastecimentos
                    //do mesmo funcionário que iniciou a venda (em acréscimo a todas as outras regras)
                    funcionarioSelecaoPainel = funcionarioResponsavelVenda;
                    tipoSelAbast = TiposSelecaoAbastecimento.Funcionario;

                    // Dispensings without an attendant (null or Id <= 0) stay eligible, and only
                    // those recorded for a different attendant are removed. Example: with opening
                    // attendant 7, candidates with attendants 7, none and 9 keep the first two.
                    List<AbastecimentoPendente> lstAbastPendentesValidos = abastPendentes.Where(r => r.Funcionario == null ||
                        r.Funcionario.Id <= 0 || r.Funcionario.Id == funcionarioResponsavelVenda.Id).ToList();

                    // If nothing survives, the handler stops after the message, before any listing
                    // is shown.
                    if (Util.IsNullOrEmpty(lstAbastPendentesValidos))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                            string.Format("{0} - {1}\r\n\r\nNão existem abastecimentos pendentes desse funcionário (ou sem funcionário identificado).",
                                funcionarioResponsavelVenda.Codigo, funcionarioResponsavelVenda.Nome), TiposMensagem.Information);
                        return;
                    }
                    else
                        abastPendentes = lstAbastPendentesValidos;
                }

                // Client used to narrow the pick: the current sale's client, when it has a
                // positive Id and is not the preferential consumer client. Otherwise the handler
                // falls back to the client chosen on the panel.
                Data.Pessoa clienteReferenteAbastecimentosFiltrados = null;
                if (Business.PDV.VendaAtual != null && Business.PDV.VendaAtual.Cliente != null && Business.PDV.VendaAtual.Cliente.Id > 0 &&
                    !(Business.PDV.VendaAtual.Cliente as Cliente).ValidarClientePreferencialConsumidor())
                    clienteReferenteAbastecimentosFiltrados = Business.PDV.VendaAtual.Cliente;

                if (clienteReferenteAbastecimentosFiltrados != null)
                {
                    //Se a seleção de abastecimentos foi automática (diferente de quando o usuário selecionou o filtrar
                    //por cliente), então deve prevalecer a regra de só permitir selecionar abastecimentos do mesmo
                    //cliente identificado na venda (em acréscimo a todas as outras regras)
                    tipoSelAbast = TiposSelecaoAbastecimento.Cliente;

                    // Same pattern as the attendant filter: candidates with no client stay and
                    // those of another client go. Example: sale client 12 with candidates for
                    // clients 12, none and 15 keeps the first two.
                    List<AbastecimentoPendente> lstAbastPendentesValidos = abastPendentes.Where(r => r.ClienteConveniado == null ||
                        r.ClienteConveniado.Id <= 0 || r.ClienteConveniado.Id == clienteReferenteAbastecimentosFiltrados.Id).ToList();

                    if (Util.IsNullOrEmpty(lstAbastPendentesValidos))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                            string.Format("{0} - {1}\r\n\r\nNão existem abastecimentos pendentes desse cliente (ou sem cliente identificado).",
                                clienteReferenteAbastecimentosFiltrados.Codigo, clienteReferenteAbastecimentosFiltrados.Nome), TiposMensagem.Information);
                        return;
                    }
                    else
                        abastPendentes = lstAbastPendentesValidos;
                }
                else
                {
                    // With no qualifying sale client, the panel's ClienteConveniado (possibly
                    // null) is passed on. The selection mode keeps whatever the attendant step
                    // left.
                    clienteReferenteAbastecimentosFiltrados = e.ClienteConveniado;
                }

                // Nozzle and pump numbers are sent as -1 when the panel chose neither. The
                // returned list holds what was confirmed in the listing.
                e.AbastecimentosSelecionados = listagemAbastecimento.Selecionar(abastPendentes,
                    e.ControleBico != null ? e.ControleBico.NumeroBico : -1, e.ControleBomba != null ? e.ControleBomba.NumeroBomba : -1,
                    funcionarioSelecaoPainel, clienteReferenteAbastecimentosFiltrados, tipoSelAbast);

                // When the listing returns null or an empty list, the handler ends with nothing
                // registered.
                if (Util.IsNullOrEmpty(e.AbastecimentosSelecionados))
                    return;

                foreach (AbastecimentoPendente abastPend in e.AbastecimentosSelecionados)
                {
                    // Every chosen dispensing is prepared before the counter check and the loops
                    // below read it.
                    Abastecimento.PrepararAbastecimentoPendenteParaBaixa(abastPend);
                }

                //Verifica se há descontinuidade no encerrante do abastecimento pendente
                if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.EmiteSAT))
                {
                    // Runs only with the EmiteSAT special function active. If any chosen
                    // dispensing's nozzle gets blocked for a break in its counter reading, all
                    // reservations of this terminal are released, the panel is refreshed and the
                    // whole pick is abandoned.
                    bool temBicoBloqueado = Business.Bico.BloquearBicoComDescontinuidadeEncerrante(e.AbastecimentosSelecionados, Sistema.Sessao);
                    if (temBicoBloqueado)
                    {
                        Abastecimento.LiberarReservasAbastecimentosPendentes(Sistema.NumeroTerminal);
                        invocarMetodoAtualizarAbastecimentos();
                        return;
                    }
                    else
                    {
                        //Atualiza o status dos abastecimentos pendentes (situação do bico atualizada)
                        invocarMetodoAtualizarAbastecimentos();
                    }
                }

                // Becomes true once at least one dispensing is registered as a sale item. It
                // decides the final screen mode and whether a client set during this call is
                // undone at the end.
                bool processado = false;

                // These lists collect every Id seen, duplicates included, and a flag is raised the
                // first time an Id differs from all earlier ones. Example: attendant Ids 3, 3, 5
                // set the attendant flag at the third entry. Clients without a positive Id are
                // ignored. A missing attendant counts as Id 0, so mixing identified and
                // unidentified attendants also raises the flag.
                List<int> idClientesDistintos = new List<int>();
                List<int> idFuncionariosDistintos = new List<int>();
                bool haMaisDeUmClienteDistintoNaListaRetornada = false;
                bool haMaisDeUmFuncionarioDistintoNaListaRetornada = false;
                foreach (var abast in e.AbastecimentosSelecionados)
                {
                    if (abast.ClienteConveniado != null && abast.ClienteConveniado.Id > 0)
                    {
                        if (idClientesDistintos.Count > 0 && !idClientesDistintos.Contains(abast.ClienteConveniado.Id))
                            haMaisDeUmClienteDistintoNaListaRetornada = true;

                        idClientesDistintos.Add(abast.ClienteConveniado.Id);
                    }

                    int idFuncionario = abast.Funcionario != null ? abast.Funcionario.Id : 0;
                    if (idFuncionariosDistintos.Count > 0 && !idFuncionariosDistintos.Contains(idFuncionario))
                        haMaisDeUmFuncionarioDistintoNaListaRetornada = true;

                    idFuncionariosDistintos.Add(idFuncionario);
                }

                // Mixed clients are refused whatever the profiles say. The whole pick is dropped,
                // reservations are released and the panel is refreshed.
                if (haMaisDeUmClienteDistintoNaListaRetornada)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido baixar abastecimentos de clientes diferentes na mesma venda",
                        TiposMensagem.Error);

                    Abastecimento.LiberarReservasAbastecimentosPendentes();

                    invocarMetodoAtualizarAbastecimentos();
                }
                else if (haMaisDeUmFuncionarioDistintoNaListaRetornada &&
                    LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LimitarVendaProdutoAbastecimentoAoMesmoFuncionarioIdentificado) == "s")
                {
                    // Mixed attendants are refused only under the same-attendant profile. An Id 0
                    // in the list means at least one dispensing has no attendant, and that case
                    // selects the first wording.
                    if (idFuncionariosDistintos.Contains(0))
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido baixar na mesma venda abastecimentos com a identificação de funcionário e abastecimentos sem a identificação de funcionário",
                            TiposMensagem.Error);
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido baixar abastecimentos de funcionários diferentes na mesma venda",
                            TiposMensagem.Error);

                    Abastecimento.LiberarReservasAbastecimentosPendentes();

                    invocarMetodoAtualizarAbastecimentos();
                }
                else
                {
                    // Runs only outside the PDA application, with fiscal printer data loaded and
                    // before the sale has started. Recording the last Z reduction can fill
                    // lstBicosAferidosZerados, and only then are the chosen dispensings checked
                    // again.
                    if (!CacheDados.ExecutandoAplicativoPDA && 
                        ComunicacaoECF.DadosECFAtual != null &&
                        !Business.PDV.VendaAtual.Iniciada)
                    {
                        List<int> lstBicosAferidosZerados;
                        bool reducaoZGravada;
                        ComunicacaoECF.GravarDadosUltimaReducaoZ(true, true, out reducaoZGravada, out lstBicosAferidosZerados);

                        if (!Util.IsNullOrEmpty(lstBicosAferidosZerados))
                        {
                            List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> lstResultadoSolAcessoExclAbast =
                                Abastecimento.VerificarSituacaoAbastecimentosPendentes(e.AbastecimentosSelecionados.ToList());

                            List<AbastecimentoPendente> lstAbastecimentosCorretosParaContinuar = new List<AbastecimentoPendente>();

                            // Each result either keeps its dispensing or shows a warning built
                            // from the dispensing's description and the denial text. Denied
                            // dispensings are left out of the list written back to the event args.
                            foreach (ResultadoSolicitacaoAcessoExclusivoAbastecimento result in lstResultadoSolAcessoExclAbast)
                            {
                                if (result.VendaPermitida)
                                {
                                    lstAbastecimentosCorretosParaContinuar.Add(result.Abastecimento);
                                }
                                else
                                {
                                    string msg = string.Empty;
                                    if (!Util.IsNullOrTrimEmpty(result.MensagemAcessoNegado))
                                        msg = result.Abastecimento.ObterDescricao() + "\r\n\r\n" + result.MensagemAcessoNegado;

                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msg, TiposMensagem.Warning);
                                }
                            }
                            e.AbastecimentosSelecionados = lstAbastecimentosCorretosParaContinuar;
                        }
                    }

                    #region Ajuste para ordem de baixa dos abastecimentos pendentes

                    //Abastecimentos que tenham alguma venda para cliente identificado devem entrar primeiro na venda.

                    e.AbastecimentosSelecionados = ordenarAbastecimentosParaBaixaDeAcordoComClientesIdentificados(e.AbastecimentosSelecionados);

                    #endregion

                    // Attendants asked for their password during this call, split into approved
                    // and refused. Each attendant is therefore asked at most once per pick, and a
                    // refusal blocks all of that attendant's dispensings.
                    List<int> idsFuncionariosSolicitados = new List<int>();
                    List<int> idsFuncionariosNaoLiberados = new List<int>();

                    // True only when not running the national standard client version and the
                    // profile reads "s". It makes the unit price and total of fuel items be
                    // recomputed from the nozzle's current price further down.
                    bool anulaVendaAbastComSiatIndispon = !Sistema.VersaoClientePadraoNacional &&
                        LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AnularVendaAbastecimentoQDevemUsarSAT) == "s";

                    // Set when this call identified the sale's client from a dispensing. If
                    // nothing ends up registered, that client choice is reverted after the loop.
                    bool clientePreferencialDeFoccoAlterado = false;

                    // Every check in this loop tests continuarBaixa first, so the first failing
                    // check decides the outcome and later checks stay silent. A dispensing that
                    // ends with continuarBaixa false has its own reservation released at the end
                    // of the iteration.
                    foreach (AbastecimentoPendente abastecimentoSelecionado in e.AbastecimentosSelecionados)
                    {
                        bool continuarBaixa = true;

                        // The profile is read on every iteration, and a missing value becomes 0,
                        // which disables the prompt. Any value above 0 asks for the attendant's
                        // password. The value 2 also passes true as the message flag of
                        // SolicitarSenhaFuncionario.
                        int solicitarConfirmacaoFuncionario = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(
                            PerfisLogicos.SolicitarConfirmacaoFuncionarioNaBaixaDeAbastecimentosPendentes) ?? string.Empty);

                        if (solicitarConfirmacaoFuncionario > 0)
                        {
                            if (continuarBaixa)
                            {
                                // Dispensings with no identified attendant skip the password step
                                // entirely.
                                if (abastecimentoSelecionado.Funcionario != null && abastecimentoSelecionado.Funcionario.Id > 0)
                                {
                                    if (!idsFuncionariosSolicitados.Contains(abastecimentoSelecionado.Funcionario.Id) &&
                                        !idsFuncionariosNaoLiberados.Contains(abastecimentoSelecionado.Funcionario.Id))
                                    {
                                        bool solicitarMensagemPWN = (solicitarConfirmacaoFuncionario == 2);

                                        if (Business.Funcionario.SolicitarSenhaFuncionario(abastecimentoSelecionado.Funcionario, solicitarMensagemPWN))
                                            idsFuncionariosSolicitados.Add(abastecimentoSelecionado.Funcionario.Id);
                                        else
                                            idsFuncionariosNaoLiberados.Add(abastecimentoSelecionado.Funcionario.Id);
                                    }

                                    // A refused attendant blocks this dispensing even when the
                                    // refusal happened on an earlier dispensing in this pick.
                                    if (idsFuncionariosNaoLiberados.Contains(abastecimentoSelecionado.Funcionario.Id))
                                        continuarBaixa = false;
                                }
                            }
                        }

                        //Verifica se é aferição de combustível do tipo GNV para acusar erro
                        if (Abastecimento.AbastecimentoPendenteContemCombustivel(abastecimentoSelecionado))
                        {
                            if (continuarBaixa)
                            {
                                // Fuel type Id 4 is refused only while the screen is in
                                // calibration mode; the same fuel passes in normal sales.
                                if (abastecimentoSelecionado.Combustivel.Tipo.Id == 4 && this.TelaPDV.Situacao == SituacoesTelaPDV.Afericao)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("A aferição não é permitida para combustíveis do tipo GNV",
                                        TiposMensagem.Error, "Aferição");

                                    continuarBaixa = false;
                                }
                            }
                        }

                        //Verifica se o abastecimento pendente pertence ao mesmo funcionário que iniciou a venda. Se não, avisar e retornar
                        if (continuarBaixa && abastecimentoSelecionado.Funcionario != null && abastecimentoSelecionado.Funcionario.Id > 0 &&
                            LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LimitarVendaProdutoAbastecimentoAoMesmoFuncionarioIdentificado) == "s")
                        {
                            // Under the same-attendant profile, a dispensing recorded for another
                            // attendant is refused. When no opening attendant exists, this check
                            // passes.
                            if (funcionarioResponsavelVenda != null &&
                                !(funcionarioResponsavelVenda.Id == abastecimentoSelecionado.Funcionario.Id))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(abastecimentoSelecionado.ObterDescricao() + "\r\n" +
                                    abastecimentoSelecionado.Funcionario.Nome +
                                    "\r\n\r\nEsse abastecimento pertence a outro funcionário, portanto não pode ser baixado agora.\r\n" +
                                    "Esta venda pertence ao funcionário " + funcionarioResponsavelVenda.Nome, TiposMensagem.Error);
                                continuarBaixa = false;
                            }
                        }

                        //Verifica se o abastecimento pendente pertence ao mesmo cliente conveniado que haja escolhido seguir com a venda. Se não, avisar e retornar
                        if (continuarBaixa && abastecimentoSelecionado.ClienteConveniado != null && abastecimentoSelecionado.ClienteConveniado.Id > 0)
                        {
                            // A sale already started without a client cannot receive a dispensing
                            // tied to a client. The operator must start a new sale with that
                            // dispensing as its first item.
                            if (Business.PDV.VendaAtual.Iniciada && (Business.PDV.VendaAtual.Cliente == null || !(Business.PDV.VendaAtual.Cliente.Id > 0)))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(abastecimentoSelecionado.ObterDescricao() + "\r\n" +
                                    abastecimentoSelecionado.ClienteConveniado.Nome + "\r\n\r\n" +
                                    "Esse abastecimento possui um cliente identificado e a venda já foi iniciada sem a identificação de nenhum cliente. " +
                                    "Para baixar esse abastecimento, por favor, cancele a venda atual e inicie uma nova venda registrando esse " +
                                    "abastecimento como o primeiro item.", TiposMensagem.Warning);
                                continuarBaixa = false;
                            }

                            // A sale whose client differs from the dispensing's client refuses it.
                            // This check and the previous one are exclusive: one needs no sale
                            // client, the other a different one.
                            if (Business.PDV.VendaAtual.Cliente != null && Business.PDV.VendaAtual.Cliente.Id > 0 &&
                                !(Business.PDV.VendaAtual.Cliente.Id == abastecimentoSelecionado.ClienteConveniado.Id))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(abastecimentoSelecionado.ObterDescricao() + "\r\n" +
                                    abastecimentoSelecionado.ClienteConveniado.Nome + "\r\n\r\n" +
                                    "Esse abastecimento pertence a um cliente diferente do cliente identificado nesta venda, portanto " +
                                    "não pode ser baixado agora", TiposMensagem.Warning);
                                continuarBaixa = false;
                            }

                            // When the sale has no person yet, the dispensing's client is loaded
                            // and made the sale's client. A loaded Conveniado supplies its
                            // Conveniador as the client and itself as the conveniado. Any other
                            // person is cast to Cliente, which yields null for other kinds.
                            if (continuarBaixa && Business.PDV.VendaAtual.ObterPessoaVenda == null)
                            {
                                Data.Pessoa pessoaEncontrada = DAO.RecuperarUnico<Data.Pessoa>(abastecimentoSelecionado.ClienteConveniado.Id);
                                Cliente clienteEncontrado = pessoaEncontrada is Data.Conveniado ? (pessoaEncontrada as Data.Conveniado).Conveniador as Cliente : (pessoaEncontrada as Cliente);
                                Data.Conveniado conveniadoEncontrado = pessoaEncontrada is Data.Conveniado ? (pessoaEncontrada as Data.Conveniado) : null;

                                if (clienteEncontrado != null && clienteEncontrado.Id > 0)
                                    clienteEncontrado.ModoIdentificacaoPessoa = ModosIdentificacaoPessoa.PreferenciaisNoGrid;
                                if (conveniadoEncontrado != null && conveniadoEncontrado.Id > 0)
                                    conveniadoEncontrado.ModoIdentificacaoPessoa = ModosIdentificacaoPessoa.PreferenciaisNoGrid;

                                // When the client's parameter 9 reads "s" and no conveniado is
                                // known yet, the operator must pick one. Cancelling shows an error
                                // and jumps straight to the next dispensing.
                                if (clienteEncontrado != null && clienteEncontrado.Id > 0 && clienteEncontrado.LerParametro(9) == "s" &&
                                    (conveniadoEncontrado == null || !(conveniadoEncontrado.Id > 0)))
                                {
                                    conveniadoEncontrado = Business.Conveniado.SolicitarSelecaoConveniado(clienteEncontrado);

                                    if (conveniadoEncontrado == null)
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(abastecimentoSelecionado.ObterDescricao() + "\r\n" +
                                            string.Format("{0} - {1}", abastecimentoSelecionado.ClienteConveniado.Codigo, 
                                            abastecimentoSelecionado.ClienteConveniado.Nome) + "\r\n\r\n" +
                                            "Não é possível baixar esse abastecimento sem informar o conveniado.", TiposMensagem.Error);
                                        Abastecimento.LiberarReservaAbastecimentoPendente(abastecimentoSelecionado.Id);
                                        invocarMetodoAtualizarAbastecimentos();
                                        continue;
                                    }
                                }

                                // The entity type tells the selection whether the loaded person
                                // was a conveniado or a client. Success records that this call
                                // changed the sale's client; failure blocks the dispensing.
                                if (concluirSelecaoClienteVenda(clienteEncontrado, conveniadoEncontrado, null, 
                                    (pessoaEncontrada is Data.Conveniado) ? TiposEntidadePesquisada.Conveniado : TiposEntidadePesquisada.Cliente, true))
                                    clientePreferencialDeFoccoAlterado = true;
                                else
                                    continuarBaixa = false;
                            }
                        }

                        // Message slot shared by every validation below; each call overwrites it.
                        string msgValidacao = string.Empty;
                        bool resultadoComplementarValidacao;

                        if (continuarBaixa)
                        {
                            //Verifica se o item é válido para a venda
                            if (!Business.PDV.ValidarEntidadeItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimentoSelecionado, ModosIdentificacaoEntidadeItemVenda.ProdutoCombustivelServico,
                                out msgValidacao, out resultadoComplementarValidacao))
                            {
                                // A failed validation with an empty message blocks the dispensing
                                // without showing anything.
                                if (!Util.IsNullOrTrimEmpty(msgValidacao))
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgValidacao);

                                continuarBaixa = false;
                            }
                        }

                        // The total rounded to cents is the base for all pricing below.
                        double totalAbastecido = Math.Round(abastecimentoSelecionado.ValorTotal, 2);
                        double qtde;
                        // The quantity is taken as measured when NFC-e rounding applies or in
                        // calibration mode. Otherwise it is derived from the rounded total and the
                        // unit price by truncation instead of using the pump reading.
                        if ((CacheDados.NFCeAtiva && CacheDados.ParametroArredondarValorItemNFCe) || Sistema.SituacaoTelaPDV == SituacoesTelaPDV.Afericao)
                            qtde = abastecimentoSelecionado.Quantidade;
                        else
                            qtde = Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(totalAbastecido, abastecimentoSelecionado.PrecoUnitario);

                        //Verifica se a quantidade é válida para o item
                        if (continuarBaixa && 
                            !Business.PDV.ValidarQuantidadeItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimentoSelecionado, qtde, false, out msgValidacao))
                        {
                            if (!Util.IsNullOrTrimEmpty(msgValidacao))
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgValidacao, TiposMensagem.Error);

                            continuarBaixa = false;
                        }

                        // The unit price starts as the dispensing's own. Cost, 3-decimal cost and
                        // ICMS percentage stay 0 unless the dispensing carries a fuel with a
                        // current price or a product.
                        double precoUnit = abastecimentoSelecionado.PrecoUnitario, precoCusto = 0, 
                            precoCusto3Casas = 0, percImposto = 0;
                        if (continuarBaixa)
                        {
                            TipoInconsistencia tipoInconsist;

                            if (Abastecimento.AbastecimentoPendenteContemCombustivel(abastecimentoSelecionado))
                            {
                                // Current price of the dispensed fuel. When none exists, the costs
                                // stay 0 and the unit price is not recomputed.
                                Data.PrecoCombustivel precoComb = Business.Combustivel.RecuperarPrecoVigente(abastecimentoSelecionado.Combustivel);

                                if (precoComb != null)
                                {
                                    precoCusto = precoComb.PrecoCusto.GetValueOrDefault();
                                    precoCusto3Casas = precoComb.PrecoCusto3CasasDecimais;
                                    percImposto = precoComb.PercentualICMS.GetValueOrDefault();

                                    if (anulaVendaAbastComSiatIndispon)
                                    {
                                        // Under the recompute rule, the nozzle's price for the
                                        // current fuel price replaces the dispensing's unit price,
                                        // and the total is rebuilt from the quantity and that
                                        // price.
                                        precoUnit = abastecimentoSelecionado.Bico.ObterPrecoUnitario(precoComb);
                                        totalAbastecido = Business.Venda.CalcularValorTotalItem(qtde, precoUnit,
                                            Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.Combustivel, false));
                                    }
                                }
                            }
                            else if (Abastecimento.AbastecimentoPendenteContemProduto(abastecimentoSelecionado))
                            {
                                precoCusto = abastecimentoSelecionado.Produto.PrecoCusto.GetValueOrDefault();
                                precoCusto3Casas = abastecimentoSelecionado.Produto.PrecoCusto3CasasDecimais;
                                percImposto = abastecimentoSelecionado.Produto.PercentualICMS.GetValueOrDefault();
                            }

                            // Preset to Error before the call. An AskForUser result lets the
                            // operator accept the price by answering Yes. Error, an empty message
                            // or No blocks the dispensing.
                            tipoInconsist = TipoInconsistencia.Error;
                            if (!Business.PDV.ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimentoSelecionado,
                                precoUnit, precoCusto, out msgValidacao, out tipoInconsist))
                            {
                                bool continuarAposMensagem = false;
                                if (!Util.IsNullOrTrimEmpty(msgValidacao))
                                {
                                    if (tipoInconsist == TipoInconsistencia.Error)
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgValidacao);
                                    else if(tipoInconsist == TipoInconsistencia.AskForUser)
                                    {
                                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgValidacao, TiposMensagem.Error, false))
                                            continuarAposMensagem = true;
                                        else
                                            continuarAposMensagem = false;
                                    }
                                }

                                if (!continuarAposMensagem)
                                    continuarBaixa = false;
                            }
                        }

                        // Pricing outputs: adjustment type and amount, special price and billing
                        // price. All of them keep their defaults when DescontoApp99 is set, so the
                        // dispensing goes in at its own price.
                        TiposDescontoAcrescimo tipoDescontoAcrescimo = TiposDescontoAcrescimo.NaoIdentificado;
                        double descontoAcrescimo = 0,  precoEspecial = 0, precoFat = 0;
                        bool excecaoPrecoNaoIdentificado = false;
                        if (continuarBaixa)
                        {
                            if (Business.PDV.VendaAtual.DescontoApp99 == null)
                            {
                                // The percentage card adjustment applies only with a positive
                                // percentage, a card number and a sale that is not Provimento.
                                // Example: a total of 100.00 at 5% gives descontoAcrescimo 5.00
                                // and total 95.00. The special unit price is then derived from
                                // 95.00 and the quantity with 3 decimals.
                                if (abastecimentoSelecionado.PercentualDescontoAcrescimo > 0 &&
                                    !Util.IsNullOrTrimEmpty(abastecimentoSelecionado.NumeroCartaoDescontoAcrescimo) &&
                                    Business.PDV.VendaAtual.TipoVenda != TiposVenda.Provimento
                                    )
                                {
                                    tipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                                    descontoAcrescimo = Math.Round(totalAbastecido * (abastecimentoSelecionado.PercentualDescontoAcrescimo / 100), 2);
                                    totalAbastecido = Math.Round(totalAbastecido - descontoAcrescimo, 2);
                                    precoEspecial = Business.PDV.CalcularPrecoUnitarioUsandoTruncamentoValores(totalAbastecido, qtde, 3);
                                }
                                else
                                {
                                    //Antes de verificar se é para preço de faturamento usado na PDV,
                                    //é necessário pegar o preço especial bruto (mas sem aplicar os descontos e acréscimos)
                                    if ((Business.PDV.VendaAtual.Cliente != null && Business.PDV.VendaAtual.Cliente.Id > 0) || (Business.PDV.VendaAtual.ClientePrecoEspecial != null && Business.PDV.VendaAtual.ClientePrecoEspecial.Id > 0))
                                    {
                                        //Se é PROVIMENTO, desconsiderar preco especial cadastrado, usando o preço de custo
                                        if(Business.PDV.VendaAtual.TipoVenda == TiposVenda.Provimento)
                                        {
                                            // In a Provimento sale the 3-decimal cost becomes the
                                            // price. The exception flag stays false, so this price
                                            // moves into precoEspecial below.
                                            precoFat = precoCusto3Casas; 
                                            tipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                                        }
                                        else
                                        {
                                            // Special price lookup for the sale's price client. It
                                            // sets the adjustment type and raises
                                            // excecaoPrecoNaoIdentificado when the returned price
                                            // is to be kept as a billing price instead.
                                            precoFat = Business.PDV.ValidarPrecoEspecial(Business.PDV.ObterClientePrecoEspecial(Business.PDV.VendaAtual, Business.PDV.VendaAtual.Cliente), abastecimentoSelecionado.Produto, null, abastecimentoSelecionado.Combustivel, precoUnit,
                                                out tipoDescontoAcrescimo, false, ref excecaoPrecoNaoIdentificado);
                                        }

                                        // Without the exception, the returned price becomes the
                                        // special price and the billing price is cleared. With it,
                                        // the price stays as the billing price, falling back to
                                        // the unit price when 0, and no special price applies.
                                        if (!excecaoPrecoNaoIdentificado)
                                        {
                                            precoEspecial = precoFat;
                                            precoFat = 0;
                                        }
                                        else
                                            if (precoFat == 0)
                                            precoFat = precoUnit;

                                        // A positive special price reprices the whole item. The
                                        // adjustment is the absolute gap between the charged total
                                        // and the total at the special price, and that total
                                        // replaces the charged one. Example: 120.00 charged and
                                        // 116.00 at the special price give 4.00 and a total of
                                        // 116.00. The adjustment type comes from the lookup.
                                        if (precoEspecial > 0)
                                        {
                                            double valorComVlrCliPrecEspecialAplicado = Business.Venda.CalcularValorTotalItem(qtde, precoEspecial,
                                                Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.Combustivel, false));

                                            descontoAcrescimo = Math.Round(totalAbastecido - valorComVlrCliPrecEspecialAplicado, 2);

                                            totalAbastecido = valorComVlrCliPrecEspecialAplicado;
                                            if (descontoAcrescimo < 0)
                                                descontoAcrescimo = descontoAcrescimo * -1;
                                        }
                                    }

                                    // Fallback while the amount is still 0: the dispensing's own
                                    // signed adjustment is used. A positive value is a surcharge;
                                    // a negative value is a discount stored as its magnitude.
                                    // Example: -2.50 on 100.00 gives Desconto 2.50 and total
                                    // 97.50. The special price is then the 3-decimal cost for loss
                                    // or own-consumption operations, otherwise it is derived from
                                    // the new total.
                                    if (descontoAcrescimo == 0 && abastecimentoSelecionado.ValorDescontoAcrescimo != 0)
                                    {
                                        if (abastecimentoSelecionado.ValorDescontoAcrescimo > 0)
                                        {
                                            tipoDescontoAcrescimo = TiposDescontoAcrescimo.Acrescimo;
                                            descontoAcrescimo = abastecimentoSelecionado.ValorDescontoAcrescimo;
                                        }
                                        else
                                        {
                                            tipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                                            descontoAcrescimo = abastecimentoSelecionado.ValorDescontoAcrescimo * -1;
                                        }
                                        totalAbastecido = Math.Round(totalAbastecido + abastecimentoSelecionado.ValorDescontoAcrescimo, 2);

                                        if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                                            precoEspecial = precoCusto3Casas;
                                        else
                                            precoEspecial = Business.PDV.CalcularPrecoUnitarioUsandoTruncamentoValores(totalAbastecido, qtde, 3);
                                    }
                                }
                            }

                            // The total check runs for every dispensing still going, including
                            // those with an App99 discount or a card adjustment.
                            if (!Business.PDV.ValidarValorTotalItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimentoSelecionado, totalAbastecido,
                                out msgValidacao))
                            {
                                if (!Util.IsNullOrTrimEmpty(msgValidacao))
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgValidacao);

                                continuarBaixa = false;
                            }
                        }

                        if (continuarBaixa)
                        {
                            // A negative integrated payment code only triggers a warning, and only
                            // outside automatic settlement. The dispensing still proceeds, and
                            // payment must be entered by hand.
                            if (abastecimentoSelecionado.CodigoSistemaPagamentoIntegrado < 0 && !Abastecimento.BaixandoAutomaticamenteAbastecimento)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(abastecimentoSelecionado.ObterDescricao() + "\r\n\r\n" +
                                    "ATENÇÃO! Houve uma falha no pagamento automático desse abastecimento. Será necessário informar manualmente " +
                                    "a forma de pagamento.", TiposMensagem.Error);
                        }

                        if (continuarBaixa)
                        {
                            // Outside calibration mode the dispensing becomes a sale item. In
                            // calibration mode it goes to the calibration grid instead and never
                            // marks the pick as processed.
                            if (this.TelaPDV.Situacao != SituacoesTelaPDV.Afericao)
                            {
                                // The dispensing's attendant becomes the next item's attendant
                                // when it differs from the current one. Without one, the opening
                                // attendant is used under the same-attendant profile. Otherwise
                                // the operator is asked only when solicitarAtendente is on and no
                                // attendant is set yet.
                                if (abastecimentoSelecionado.Funcionario != null && abastecimentoSelecionado.Funcionario.Id > 0)
                                {
                                    if (Business.PDV.DadosProximoItemVenda.Atendente == null || (Business.PDV.DadosProximoItemVenda.Atendente.Id != abastecimentoSelecionado.Funcionario.Id))
                                        concluirSelecaoAtendente(abastecimentoSelecionado.Funcionario);
                                }
                                else
                                {
                                    //Se não tem funcionario identificado na venda e o abastecimento também não tem funcionário identificado, joga o funcionário
                                    //do qual iniciou a venda
                                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LimitarVendaProdutoAbastecimentoAoMesmoFuncionarioIdentificado) == "s" &&
                                        funcionarioResponsavelVenda != null)
                                    {
                                        if (Business.PDV.DadosProximoItemVenda.Atendente == null || (Business.PDV.DadosProximoItemVenda.Atendente.Id != funcionarioResponsavelVenda.Id))
                                            concluirSelecaoAtendente(funcionarioResponsavelVenda);
                                    }
                                    else
                                    {
                                        if (solicitarAtendente && Business.PDV.DadosProximoItemVenda.Atendente == null)
                                            solicitarIdentificacaoAtendente();
                                    }
                                }

                                // Result of registering the item. When it stays false, this
                                // dispensing's reservation is released below.
                                bool itemRegistrado = false;

                                //Solicita o cartão fidelidade no início da venda quando o perfil estiver ativo
                                if (continuarBaixa)
                                {
                                    // With both loyalty profiles set ("s" and "1"), the consumer
                                    // is asked for identification before the item. The loyalty
                                    // start step runs for every dispensing regardless.
                                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ProgramaFidelidadeAtivado) == "s" &&
                                        LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ProgramaFidelidade) == "1")
                                        verificarIdentificacaoConsumidorCupom();

                                    Business.Venda.TratarProgramaFidelidadeInicioVenda();

                                    // When the split helper returns parts, each part is registered
                                    // as its own item with its own quantity, sharing the prices
                                    // and adjustment computed above. An empty result registers a
                                    // single item with the quantity qtde.
                                    List<AbastecimentoPendente> lstAbastecPend = Abastecimento.DividirAbastecimentoPendenteEncerranteInicialMaiorQueEncerranteFinal(
                                        abastecimentoSelecionado, true);

                                    AbastecimentoAutomacao abastAutomacao = new AbastecimentoAutomacao();
                                    if (!Util.IsNullOrEmpty(lstAbastecPend))
                                    {
                                        foreach (AbastecimentoPendente abastPend in lstAbastecPend)
                                        {
                                            abastAutomacao = Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(abastPend);

                                            // When the automation record's adjustment differs from
                                            // the pending dispensing's, the pending adjustment,
                                            // percentage, unit price and total overwrite it, so
                                            // the item carries the same four values as the pending
                                            // record.
                                            if (abastAutomacao.ValorDescontoAcrescimo != abastPend.ValorDescontoAcrescimo)
                                            {
                                                abastAutomacao.ValorDescontoAcrescimo = abastPend.ValorDescontoAcrescimo;
                                                abastAutomacao.PercentualDescontoAcrescimo = abastPend.PercentualDescontoAcrescimo;
                                                abastAutomacao.PrecoUnitario = abastPend.PrecoUnitario;
                                                abastAutomacao.ValorTotal = abastPend.ValorTotal;
                                            }

                                            // Combustivel and Produto are passed only when they
                                            // have a positive Id; otherwise they go in as null.
                                            itemRegistrado = this.efetivarVendaItem(new ItemVendaResumido(new ItemVenda
                                            {
                                                AbastecimentoAutomacao = abastAutomacao,
                                                Quantidade = abastPend.Quantidade,
                                                Combustivel = (abastecimentoSelecionado.Combustivel != null && abastecimentoSelecionado.Combustivel.Id > 0) ?
                                                    abastecimentoSelecionado.Combustivel : null,
                                                Produto = (abastecimentoSelecionado.Produto != null && abastecimentoSelecionado.Produto.Id > 0) ?
                                                    abastecimentoSelecionado.Produto : null,
                                                Bico = abastecimentoSelecionado.Bico,
                                                PrecoFaturamento = precoFat,
                                                PrecoUnitario = precoUnit,
                                                ValorDescontoAcrescimo = descontoAcrescimo,
                                                TipoDescontoAcrescimo = tipoDescontoAcrescimo,
                                                PrecoEspecial = precoEspecial,
                                                PercentualImposto = percImposto,
                                                ModoIdentificacaoEntidadeItemVenda = ModosIdentificacaoEntidadeItemVenda.ProdutoCombustivelServico
                                            }));
                                        }
                                    }
                                    else
                                    {
                                        abastAutomacao = Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(abastecimentoSelecionado);

                                        if (abastAutomacao.ValorDescontoAcrescimo != abastecimentoSelecionado.ValorDescontoAcrescimo)
                                        {
                                            abastAutomacao.ValorDescontoAcrescimo = abastecimentoSelecionado.ValorDescontoAcrescimo;
                                            abastAutomacao.PercentualDescontoAcrescimo = abastecimentoSelecionado.PercentualDescontoAcrescimo;
                                            abastAutomacao.PrecoUnitario = abastecimentoSelecionado.PrecoUnitario;
                                            abastAutomacao.ValorTotal = abastecimentoSelecionado.ValorTotal;
                                        }

                                        itemRegistrado = this.efetivarVendaItem(new ItemVendaResumido(new ItemVenda
                                        {
                                            AbastecimentoAutomacao = abastAutomacao,
                                            Quantidade = qtde,
                                            Combustivel = (abastecimentoSelecionado.Combustivel != null && abastecimentoSelecionado.Combustivel.Id > 0) ?
                                                abastecimentoSelecionado.Combustivel : null,
                                            Produto = (abastecimentoSelecionado.Produto != null && abastecimentoSelecionado.Produto.Id > 0) ?
                                                abastecimentoSelecionado.Produto : null,
                                            Bico = abastecimentoSelecionado.Bico,
                                            PrecoFaturamento = precoFat,
                                            PrecoUnitario = precoUnit,
                                            ValorDescontoAcrescimo = descontoAcrescimo,
                                            TipoDescontoAcrescimo = tipoDescontoAcrescimo,
                                            PrecoEspecial = precoEspecial,
                                            PercentualImposto = percImposto,
                                            ModoIdentificacaoEntidadeItemVenda = ModosIdentificacaoEntidadeItemVenda.ProdutoCombustivelServico
                                        }));
                                    }
                                }

                                // Any registered item marks the pick processed. A failed
                                // registration releases only this dispensing's reservation and
                                // refreshes the panel.
                                if (itemRegistrado)
                                    processado = true;
                                else
                                {
                                    Abastecimento.LiberarReservaAbastecimentoPendente(abastecimentoSelecionado.Id);
                                    invocarMetodoAtualizarAbastecimentos();
                                }
                            }
                            else
                            {
                                //Complemta informações do objeto da aferição usado para enviar para o grid
                                efetivarAfericao(new ItemAfericaoGrid(new ItemAfericao
                                {
                                    AbastecimentoAutomacao = Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(abastecimentoSelecionado),
                                    Bico = abastecimentoSelecionado.Bico,
                                    Combustivel = abastecimentoSelecionado.Combustivel,
                                    Produto = abastecimentoSelecionado.Produto,
                                    Quantidade = qtde,
                                    PrecoUnitario = precoUnit,
                                    ValorItem = totalAbastecido
                                }));
                                // The calibration entry uses the quantity chosen above, the final
                                // unit price and the final total. The screen then waits for the
                                // next calibration item.
                                this.TelaPDV.ModoAguardandoItemAfericao();
                            }
                        }
                        else
                        {
                            // Refused dispensings release their own reservation here, one at a
                            // time, so the other chosen dispensings keep theirs.
                            Abastecimento.LiberarReservaAbastecimentoPendente(abastecimentoSelecionado.Id);
                            invocarMetodoAtualizarAbastecimentos();
                        }
                    }

                    if (processado)
                    {
                        // With at least one item registered, the screen returns to waiting for
                        // sale items.
                        this.TelaPDV.ModoAguardandoItemVenda(true);
                    }
                    else
                    {
                        // When nothing was registered but this call identified the sale's client,
                        // that client is cleared and the screen goes back to its initial operation
                        // mode.
                        if (clientePreferencialDeFoccoAlterado)
                        {
                            concluirSelecaoClienteVenda(null, null, null, 0);
                            modoInicioOperacao();
                        }
                    }
                }
            }
        }
    }
}
