/*
 * Checks that a sale's receipt is queued as an e-mail task and that one pass of the queue makes
 * exactly one delivery attempt on it. The test sets static Sistema and Util flags, builds an
 * unsaved sale, queues its receipt, runs the queue, then reads the task back from a cleared
 * session. Dispose resets those flags.
 */
using System;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Tests.ECF;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    public class EnvioEmailVendaTests : IDisposable
    {
        /// <summary>
        /// xUnit calls this after the test; the flags it resets are static and would otherwise
        /// carry over into later tests in the same process.
        /// </summary>
        public void Dispose()
        {
            Sistema.EnvioEmailConfigurado = false;
            Util.ExecutandoAplicativoPDV = false;
            Sistema.Empresa = null;
        }

        [Fact]
        public void ComprovanteDaVendaDoCaixaEntraNaFilaQueOPDVEnvia()
        {
            var banco = BancoTeste.CriarBanco("e7_email_venda");
            Sistema.ConfigurarSessao(new ConexaoBancoDados { Apelido = banco.Apelido, DadosConexao = banco.DadosConexao, Senha = banco.Senha });
            CacheDados.ComunicacaoUsuario = new RespostasUsuario().Comunicacao;
            Util.ExecutandoAplicativoPDV = true;
            Sistema.NumeroTerminal = 1;
            Sistema.EnvioEmailConfigurado = true;
            Sistema.Empresa = new Data.Empresa { Nome = "Posto Teste", Fantasia = "Posto Teste" };

            // A sale as the till opens it (PDV.VenderItem), with a CF-e SAT and a customer whose
            // address takes the receipts.
            var cliente = new Data.Cliente();
            cliente.Emails.Add(new Email { EnderecoEmail = "cliente@exemplo.com.br", EmailUsadoParaEnvioCupomFiscal = true });
            var venda = new Data.Venda { TipoVenda = TiposVenda.Venda, Cliente = cliente, DocumentoFiscal = new Data.CFeSAT { NumeroIdentificacaoDocumento = 123 }, DataHoraInicioOperacaoCPU = DateTime.Now };

            Data.EnvioEmail tarefa = Melnorel.RenlaZa.Business.Venda.EnviarEmailComprovanteVenda(venda, "EXTRATO DO CUPOM", true, false, null);
            Assert.NotNull(tarefa);

            Melnorel.RenlaZa.Business.EnvioEmail.EnviarProximosEmailsFila();

            // Clearing the session makes the Get read the task from the database rather than
            // return the tracked instance, so the count checked is the stored one.
            Sistema.Sessao.Clear();
            // A count of 1 shows that the single queue pass picked this task up once.
            Assert.Equal(1, Sistema.Sessao.Get<Data.EnvioEmail>(tarefa.Id).QtdTentativasEnvio);
        }
    }
}
