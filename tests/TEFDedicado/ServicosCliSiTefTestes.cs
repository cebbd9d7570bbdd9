using System;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Tests.Business;
using Xunit;

namespace Melnorel.RenlaZa.Tests.TEFDedicado
{
    /// <summary>
    /// The till's services run through the CliSiTef client (the stand-in stubs/native/CliSiTef32I),
    /// as the till window's menu reaches them (014 PDV.ProcessamentoMenu.xaml.cs processarMenu).
    /// </summary>
    public class ServicosCliSiTefTestes
    {
        /// <summary>
        /// Menus.CorrespondenteBancario (014 PDV.ServicosDocumentoFiscal.xaml.cs correspondenteBancario): the bill paid in cash
        /// through the SiTef's correspondent, behind the profile that shows the menu.
        /// </summary>
        [Fact]
        public void CorrespondenteBancarioPagaOBoletoEmDinheiroComNSU() => PostoTeste.NoPrograma(() =>
        {
            // The profiles turn on the TEF and set the server and company code for the client; the
            // last one turns on the correspondent menu.
            var posto = new PostoTeste("t26_correspondente", (PerfisLogicos.UtilizarTEFHeHs, "s"), (PerfisLogicos.TEF_DEDICADO_SERVER_CONFIG_PATH, "localhost"),
                (PerfisLogicos.CNPJ_CODIGO_EMPRESA, "00000000"), (PerfisLogicos.CORRESPONDENTE_BANCARIO_TEM_CORRESPONDENTE, "s"));
            var sitef = new GerenciadorTEF { Id = 1, Descricao = "SITEF", TipoComunicacaoTEF = TiposComunicacaoTEF.CliSiTef };
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                Sistema.Sessao.Save(sitef);
                Sistema.Sessao.Save(new Data.Cartao { Id = 1, Descricao = "VISA CREDITO", Ativo = true, GerenciadorTEF = sitef, TipoOperacao = TiposCartao.Credito });
                Sistema.Sessao.Save(new TipoReceita { Id = 1, Descricao = "PAGAMENTO DE CONTAS", Subtipo = SubtipoReceita.CorrespondenteBancario, PermitirLancamentoNoCaixa = true });
                transacao.Commit();
            }
            string[] instalacao = { "CliSiTef32.dll", "CliSiTef32I.dll", "libseppemv.dll", "libemv.dll", "clisitef.ini" };
            foreach (string arquivo in instalacao)
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo), arquivo == "clisitef.ini" ? "[Geral]\r\n" : string.Empty);
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            try
            {
                posto.EntrarNoPDV();
            }
            finally
            {
                // The finally removes the files even if EntrarNoPDV throws, so later tests in the
                // same folder do not find them.
                foreach (string arquivo in instalacao)
                    File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo));
            }
            // The menu shows only with the correspondent switched on as the SiTef client starts.
            Assert.True(Sistema.CorrespondenteBancarioAtivo, string.Join("|", posto.Operador.Mensagens));
            posto.AbrirCaixa("1");

            // This member is not in the proxy's TEF switch, so without this entry it would throw
            // NotSupportedException; it answers with the attendant.
            posto.Operador.Metodos["SolicitarIdentificacaoFuncionario"] = a => new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Confirmar, posto.Frentista);
            // Matched case-insensitively against any part of each menu option's text.
            posto.Operador.OpcoesEscolhidas.Add("Pagamento de contas");
            // A bank slip's typed line: R$ 123,45, due 21/02/2025.
            posto.Operador.Respostas["codigo de barras"] = "34191.75090 00000.000000 00000.000000 7 99990000012345";

            TEF.RealizarTransacaoCorrespondenteBancario();

            // Clearing the session drops cached objects, so the query below reads what was
            // committed.
            Sistema.Sessao.Clear();
            PagamentoConta conta = Assert.Single(Sistema.Sessao.QueryOver<PagamentoConta>().List());
            Assert.Equal(SituacaoPagamentoConta.Concluido, conta.Situacao);
            Assert.Equal(TipoDocumentoPagamentoConta.Boleto, conta.TipoDocumento);
            // The typed line without dots and spaces: 47 digits, e.g. 34191.75090 becomes
            // 3419175090.
            Assert.Equal("34191750900000000000000000000000799990000012345", conta.CodigoBarra);
            Assert.Equal(new DateTime(2025, 2, 21), conta.DataVencimento);
            Assert.Equal(123.45, conta.ValorPago);
            Assert.Matches("^[0-9]{6}$", conta.NSUTransacao);
            Assert.Matches("^[0-9]{6}$", conta.NSUCorrespondenteBancario);
            Assert.Equal(123.45, conta.Receita.Valor);
            Assert.Equal(SubtipoReceita.CorrespondenteBancario, conta.Receita.TipoReceita.Subtipo);
            // The receipt holds exactly one payment, and its form of payment is of the cash class.
            Assert.Equal(ClassesFormaPagamento.Dinheiro, Assert.Single(conta.Receita.Pagamentos).FormaPagamento.Classe);
            // Concluded stands only once the receipts printed; the SiTef payment was then confirmed.
            Assert.Empty(Sistema.Sessao.QueryOver<PendenciaTEF>().List());
        });
    }
}
