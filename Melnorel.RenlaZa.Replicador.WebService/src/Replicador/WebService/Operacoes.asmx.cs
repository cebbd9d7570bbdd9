/*
 * Exposes ASMX web methods that take byte payloads, reverse them with
 * Compactacao.DescompactarString and Util.Descriptografar, and hand the text to OperacoesWS or its
 * PFWin operations manager. Each data-returning method frames its reply the same way: the marker
 * "o" followed by the packed DataSet on success, or "x" followed by the packed error text when the
 * result is null. ObterDados encrypts its reply only when the request carried the "|C|" prefix.
 * The deadlock and replication methods always decrypt their input and always encrypt their reply.
 * The class keeps no state between calls, and each call creates its own helper objects.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Replicador.Business;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web.Services;

namespace Melnorel.RenlaZa.Replicador.WebService
{
    [System.Web.Services.WebService(Namespace = "http://www.servico.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Operacoes : System.Web.Services.WebService
    {
        [WebMethod]
        public string TestarComunicacao()
        {
            return new OperacoesWS().TestarComunicacao();
        }

        [WebMethod]
        public byte[] ObterDadosCommit(byte[] comando, bool commit)
        {
            // Forwards the same arguments to ObterDados, so both endpoints behave identically.
            return ObterDados(comando, commit);
        }

        [WebMethod]
        public byte[] ObterDados(byte[] comando, bool commit)
        {
            Compactacao comp = new Compactacao();
            string novoComando = comp.DescompactarString(comando);
            bool comandoCriptografado = false;

            // The "|C|" prefix marks an encrypted command and also decides whether the reply gets
            // encrypted. Without it, the unpacked text is used as is.
            if (novoComando.StartsWith("|C|"))
            {
                comandoCriptografado = true;
                // Strips exactly the three prefix characters before decrypting, so "|C|abc" leaves
                // "abc".
                novoComando = novoComando.Substring(3); // "|C|"
                novoComando = Util.Descriptografar(Constantes.ChaveCriptografiaDados, novoComando);
            }

            string erro;
            // Both readCommitted and wait are fixed to true here. A null result means the failure
            // text is in erro.
            var result = obterDados(out erro, novoComando, commit, true, true);

            //Compactar e montar a resposta 
            List<byte> retorno = new List<byte>();
            if (result != null) //Tudo OK
            {
                // The first byte tells the caller how to read the rest. In ASCII-compatible code
                // pages, Encoding.Default encodes "o" and "x" as one byte each.
                retorno.AddRange(Encoding.Default.GetBytes("o"));
                retorno.AddRange(comp.CompactarDataSet(result));
            }
            else //Erro
            {
                retorno.AddRange(Encoding.Default.GetBytes("x"));
                retorno.AddRange(comp.CompactarString(erro));
            }

            byte[] retornoFinal = retorno.ToArray();

            //Criptografar se o comando veio criptografado
            if (comandoCriptografado)
                new Criptografia().Criptografar(Constantes.ChaveCriptografiaDados, retornoFinal, out retornoFinal);

            return retornoFinal;
        }

        [WebMethod]
        public byte[] ObterDadosComTesteDeadLock(byte[] comando, byte[] queriesParaExecucaoComTesteDeadlock)
        {
            Compactacao comp = new Compactacao();
            string novoComando = comp.DescompactarString(comando);
            // There is no prefix check here: the command is always decrypted, so the caller must
            // always send it encrypted.
            novoComando = Util.Descriptografar(Constantes.ChaveCriptografiaDados, novoComando);

            //Obter queries para teste de deadlock
            string queriesTesteDeadlock = comp.DescompactarString(queriesParaExecucaoComTesteDeadlock);
            // The deadlock-test queries go through the same unpack-then-decrypt sequence as the
            // command.
            queriesTesteDeadlock = Util.Descriptografar(Constantes.ChaveCriptografiaDados, queriesTesteDeadlock);

            string erro = null;
            // The first argument is passed as null, and the outcome comes back only through result
            // and erro.
            var result = OperacoesWS.ObterGerenciadorOperacoesPFWin()
                .ObterDadosPFWinComTesteDeadlock(null, out erro, novoComando, queriesTesteDeadlock);

            //Compactar e montar a resposta 
            List<byte> retorno = new List<byte>();
            if(result != null) //Tudo OK
            {
                retorno.AddRange(Encoding.Default.GetBytes("o"));
                retorno.AddRange(comp.CompactarDataSet(result));
            }
            else //Erro 
            {
                retorno.AddRange(Encoding.Default.GetBytes("x"));
                retorno.AddRange(comp.CompactarString(erro));
            }

            //Criptografar
            byte[] retornoCriptografado;
            // The reply is encrypted unconditionally, unlike ObterDados.
            new Criptografia().Criptografar(Constantes.ChaveCriptografiaDados, retorno.ToArray(), out retornoCriptografado);
            return retornoCriptografado;
        }

        [WebMethod]
        public byte[] ObterItensReplicacao(byte[] query, byte[] filtroEmpresa, int qtdMaximaItensReplicacaoProcessamento, 
            int idUltimoItemProcessado, int[] listaIdsTarefasComFalhasAProcessar, 
            int[] listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, 
            int[] listaIdsTarefasComFalhasDeadlockTarefaConhecida,
            out int[] idsItensNovasFalhasDeadlock, out int[] idsItensFalhasDeadlockReferentesTarefasInexistentes,
            out byte[] dadosTarefasDeadlockResolvido)
        {
            Compactacao comp = new Compactacao();
            // The query and the company filter are each unpacked first and then decrypted.
            string novoComandoQuery = Util.Descriptografar(Constantes.ChaveCriptografiaDados, comp.DescompactarString(query));
            string novoComandoFiltroEmpresa = Util.Descriptografar(Constantes.ChaveCriptografiaDados, comp.DescompactarString(filtroEmpresa));
            string erro = null;
            List<int> idNovasFalhasDeadlock = null;
            List<int> falhasDeadlockReferentesTarefasInexistentes = null;
            List<ReplicacaoFalha> falhasDeadlockResolvidas = null;
            // Incoming arrays are turned into lists, and a null array stays null rather than
            // becoming an empty list.
            var result = OperacoesWS.ObterGerenciadorOperacoesPFWin()
                .ObterItensReplicacao(null, out erro, novoComandoQuery, novoComandoFiltroEmpresa, qtdMaximaItensReplicacaoProcessamento, idUltimoItemProcessado,
                listaIdsTarefasComFalhasAProcessar != null ? listaIdsTarefasComFalhasAProcessar.ToList() : null,
                listaIdsTarefasComFalhasDeadlockTarefaDesconhecida != null ? listaIdsTarefasComFalhasDeadlockTarefaDesconhecida.ToList() : null,
                listaIdsTarefasComFalhasDeadlockTarefaConhecida != null ? listaIdsTarefasComFalhasDeadlockTarefaConhecida.ToList() : null,
                out idNovasFalhasDeadlock, out falhasDeadlockReferentesTarefasInexistentes, out falhasDeadlockResolvidas);

            // Every out parameter must be assigned on all paths. Returned lists are copied to
            // arrays with null kept as null, and dadosTarefasDeadlockResolvido defaults to null.
            idsItensNovasFalhasDeadlock = idNovasFalhasDeadlock != null ? idNovasFalhasDeadlock.ToArray() : null;
            idsItensFalhasDeadlockReferentesTarefasInexistentes = falhasDeadlockReferentesTarefasInexistentes != null ? falhasDeadlockReferentesTarefasInexistentes.ToArray() : null;
            dadosTarefasDeadlockResolvido = null;

            if (falhasDeadlockResolvidas != null)
            {
                // Resolved failures are serialised to JSON, encrypted as text and then packed.
                // This is the reverse order of the main reply, which is packed and then encrypted
                // as bytes.
                string jsonTarefasDeadlockResolvido = Util.ToJson(falhasDeadlockResolvidas);
                jsonTarefasDeadlockResolvido = Util.Criptografar(Constantes.ChaveCriptografiaDados, jsonTarefasDeadlockResolvido);
                dadosTarefasDeadlockResolvido = comp.CompactarString(jsonTarefasDeadlockResolvido);
            }

            //Compactar e montar a resposta 
            List<byte> retorno = new List<byte>();
            // The main result uses the same "o"/"x" framing as the other methods, whatever
            // happened with the resolved-failure data.
            if (result != null) //Tudo OK
            {
                retorno.AddRange(Encoding.Default.GetBytes("o"));
                retorno.AddRange(comp.CompactarDataSet(result));
            }
            else //Erro 
            {
                retorno.AddRange(Encoding.Default.GetBytes("x"));
                retorno.AddRange(comp.CompactarString(erro));
            }

            //Criptografar
            byte[] retornoCriptografado;
            new Criptografia().Criptografar(Constantes.ChaveCriptografiaDados, retorno.ToArray(), out retornoCriptografado);
            return retornoCriptografado;
        }

        /// <summary>
        /// This private helper is used only by ObterDados and passes its flags through to
        /// ObterDadosPFWin unchanged.
        /// </summary>
        private DataSet obterDados(out string descricaoErro, string comando, bool commit, bool readCommitted, bool wait)
        {
            return new OperacoesWS().ObterDadosPFWin(out descricaoErro, comando, commit, readCommitted, wait);
        }

        [WebMethod]
        public byte[] ExecutarComando(byte[] comando)
        {
            // The raw bytes go straight to OperacoesWS, and this class applies no unpacking,
            // decryption or response framing of its own.
            return new OperacoesWS().ExecutarComando(comando);
        }

        [WebMethod]
        public byte[] ExecutarComandosComplexos(byte[] comandos)
        {
            // Like ExecutarComando, this delegates the raw payload and returns the OperacoesWS
            // result untouched.
            return new OperacoesWS().ExecutarComandosComplexos(comandos);
        }
    }
}
