using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// The till's mobile top-up (Menus.RecargaCelular, 014 PDV.ServicosDocumentoFiscal.xaml.cs recargaCelular) against the RV Tecnologia
    /// stand-in (stubs/RecargaRV), its host in cfwin.cfg and its port in the profile PortaRV.
    /// </summary>
    public class RecargaCelularTestes
    {
        /// <summary>
        /// Behind the profiles (feature on, cash allowed, RV login): entering the till loads the catalogue; an online
        /// top-up of a DDD 11 phone is authorised, stored on the revenue entry, paid in cash and confirmed with the RV.
        /// </summary>
        [Fact]
        public void RecargaOnlinePagaEmDinheiroEConfirmadaNaRV() => PostoTeste.NoPrograma(() =>
        {
            string pasta = Path.Combine(Path.GetTempPath(), "t26d_recarga");
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, "lojas.cfg"), "posto01;caixa=senha-rv\n");
            File.WriteAllText(Path.Combine(pasta, "produtos.txt"), "20;VIVO;2025;Vivo R$ 25;ONLINE;25.00;0;30;0;0;0;11,12;\n30;CLARO;3010;Claro R$ 10;ONLINE;10.00;0;30;0;0;0;21;\n");
            var servidor = new RecargaRV.ServidorRecargaRV("http://localhost:8223/", pasta);
            servidor.Iniciar();
            string cfg = Path.Combine(Util.PastaExecutavel, "cfwin.cfg");
            string cfgOriginal = File.Exists(cfg) ? File.ReadAllText(cfg) : string.Empty;
            try
            {
                File.WriteAllText(cfg, cfgOriginal + "\r\nHost WS Recarga Celular RV=http://localhost\r\n");
                PostoTeste posto = VendaTestes.AbrirPostoSAT("t26d_recarga",
                    () => Melnorel.RenlaZa.Business.DAO.Salvar(new TipoReceita { Id = 1, Descricao = "RECARGA CELULAR", Subtipo = SubtipoReceita.RECARGA_CELULAR, PermitirLancamentoNoCaixa = true }),
                    (PerfisLogicos.PermitirFuncionalidadRecargaCelular, "1"), (PerfisLogicos.PermitirRecargaCelularEmDinheiro, "s"),
                    (PerfisLogicos.ModalidadesDisponiveisRecargaCelular, "1"), (PerfisLogicos.LoginRV, "posto01"), (PerfisLogicos.LoginUsuarioRV, "caixa"),
                    (PerfisLogicos.SenhaUsuarioRV, Sistema.CriptografarSenha("senha-rv")), (PerfisLogicos.PortaRV, "8223"));
                Assert.True(Sistema.RecargaCelularAtiva, string.Join("|", posto.Operador.Mensagens));

                // The operator picks VIVO, types the phone twice and takes its product.
                posto.Operador.Metodos["ApresentarGridSelecao"] = a => new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Confirmar,
                    ((IList)a[2]).Cast<object>().First(o => (o as OperadoraTelefonia)?.Nome != "CLARO"));
                posto.Operador.Respostas["número do telefone"] = "11987654321";
                Data.RecargaCelular rc = Melnorel.RenlaZa.Business.RecargaCelular.SolicitarRecargaCelular(null);
                Assert.True(rc != null, string.Join("|", posto.Operador.Mensagens));

                // What recargaCelular does with it: the revenue entry of the top-up, saved with it.
                var receita = new Receita { Caixa = Sistema.UltimoCaixa, EmAndamento = true, TipoReceita = Melnorel.RenlaZa.Business.Caixa.RecuperarTipoReceitaCorrespondente(SubtipoReceita.RECARGA_CELULAR) };
                Melnorel.RenlaZa.Business.PDV.ReceitaAtual = receita;
                receita.RecargasCelular.Add(rc);
                receita.Valor = rc.Valor;
                rc.Receita = receita;
                Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(new List<ComandoBD> { new ComandoBD(receita, TipoComandoBD.SAVEORUPDATE), new ComandoBD(rc, TipoComandoBD.Atualizar) });
                receita.Funcionario = posto.Frentista;

                // Paid in cash; finishing the revenue entry confirms the top-up with the RV.
                Data.FormaPagamento dinheiro = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro);
                Assert.True(Melnorel.RenlaZa.Business.PDV.RealizarPagamento(dinheiro, null, null, 25, true, null, null, 1), string.Join("|", posto.Operador.Mensagens));
                bool encerrar = false, cupomCancelado = false, efetivou = false;
                Assert.True(Melnorel.RenlaZa.Business.PDV.FinalizarOperacao(ref encerrar, ref cupomCancelado, ref efetivou), string.Join("|", posto.Operador.Mensagens));

                Sistema.Sessao.Clear();
                Data.RecargaCelular gravada = Assert.Single(Sistema.Sessao.QueryOver<Data.RecargaCelular>().List());
                Assert.Equal(SituacoesRecargaTelefone.Confirmada, gravada.Situacao);
                Assert.Equal(100001, gravada.IdentificadorHost);
                Assert.Equal("000001", gravada.NSU);
                Assert.Equal((11, 987654321, 25.0), (gravada.DDD, gravada.Telefone, gravada.Valor));
                Assert.Equal("2025", gravada.Produto.Codigo);
                Assert.False(gravada.Receita.EmAndamento);
                Assert.Equal(string.Join(";", gravada.IdentificadorCFWin, "100001;000001;2025;11;987654321;25.00;;C"), File.ReadAllText(Path.Combine(pasta, "recargas.txt")).Trim());

                // Undoing a list whose first top-up the RV no longer holds pending (it answers an error for it)
                // still undoes the next one. The till numbers a top-up by its second and one random digit
                // (RecargaCelular.gerarIdTransacao): a second later the next one has a number of its own.
                System.Threading.Thread.Sleep(1000);
                Data.RecargaCelular outra = Melnorel.RenlaZa.Business.RecargaCelular.SolicitarRecargaCelular(null);
                Assert.True(outra != null, string.Join("|", posto.Operador.Mensagens));
                Assert.False(Melnorel.RenlaZa.Business.RecargaCelular.DesfazerRecargasCelular(new List<Data.RecargaCelular> { gravada, outra }).Sucesso);
                Assert.Equal(SituacoesRecargaTelefone.Cancelada, outra.Situacao);
                Assert.EndsWith(";D", File.ReadAllLines(Path.Combine(pasta, "recargas.txt")).Last().Trim());
            }
            finally
            {
                File.WriteAllText(cfg, cfgOriginal);
                servidor.Parar();
            }
        });
    }
}
