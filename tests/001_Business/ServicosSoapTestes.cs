/*
 * The till's functions that call a SOAP or TCP service (Seicon, NFS-e, cheque check, safes,
 * promotions, PAF file sending), run as the till runs them against the service's stand-in in
 * stubs/, behind the licence check (which stays in force: no key is made).
 */
using System;
using System.IO;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    public class ServicosSoapTestes
    {
        /// <summary>
        /// A stand-in's data folder with the files given (name, content).
        /// </summary>
        static string PastaDados(string nome, params (string Arquivo, string Conteudo)[] arquivos)
        {
            string pasta = Path.Combine(Path.GetTempPath(), "t26b_" + nome);
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            foreach (var arquivo in arquivos)
                File.WriteAllText(Path.Combine(pasta, arquivo.Arquivo), arquivo.Conteudo);
            return pasta;
        }

        /// <summary>
        /// Seicon card: a payment of 15.50 (PDV.RealizarPagamento's Seicon branch, TEF.RealizarTransacaoSeicon)
        /// with the card's password asked after the manager's first reply, then the menu's balance query
        /// (PDV "Opções - Seicon", Consulta de saldo) shows what is left on the card.
        /// </summary>
        [Fact]
        public void PagamentoECartaoSeiconComSenhaESaldo() => PostoTeste.NoPrograma(() =>
        {
            string pasta = PastaDados("seicon", ("cartoes.cfg", "6062825000000001=4567;100.00\n"));
            var servidor = new Seicon.ServidorSeicon(8216, pasta);
            servidor.Iniciar();
            try
            {
                var posto = new PostoTeste("t26b_seicon", (PerfisLogicos.SEICON_IP, "127.0.0.1"), (PerfisLogicos.SEICON_PORTA, "8216"));
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                posto.EntrarNoPDV();
                posto.AbrirCaixa("1");
                Assert.True(TEF.InicializarTEFSeicon());
                posto.Operador.Respostas["número do cartão"] = "6062825000000001";
                posto.Operador.Respostas["senha"] = "4567";

                TransacaoSeicon pagamento = TEF.RealizarTransacaoSeicon(TiposTransacaoSeicon.Venda, 15.50, 123, posto.Frentista);

                Assert.True(pagamento.TransacaoAprovada, pagamento.Status);
                Assert.Contains("Informe a senha do cartão", posto.Operador.Perguntas);
                Assert.Equal("1", pagamento.AutorizacaoOperacao);
                Assert.Equal(84.50, pagamento.Saldo);
                TransacaoSeicon saldo = TEF.RealizarTransacaoSeicon(TiposTransacaoSeicon.ConsultaSaldo, 0, 0, null);
                Assert.True(saldo.TransacaoAprovada, saldo.Status);
                Assert.Equal(84.50, saldo.Saldo);
                Assert.Contains("1=6062825000000001;15.50;S", File.ReadAllText(Path.Combine(pasta, "transacoes.cfg")));
            }
            finally
            {
                servidor.Parar();
            }
        });
    }
}
