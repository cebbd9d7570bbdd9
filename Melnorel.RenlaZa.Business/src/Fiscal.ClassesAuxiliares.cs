/*
 * Plain property holders with no behaviour beyond construction: a pair of pump meter values, an
 * item paired with a fiscal code, reflection metadata describing how one table's rows are hashed,
 * and per-table lists of added and removed ids. Callers fill and read every property directly.
 */
using Melnorel.RenlaZa.ECF;
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using System.Security.Cryptography;
using System.Reflection;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
    }

    internal class IntervaloEncerrantes
    {
        public double EncerranteInicial { get; set; }
        public double EncerranteFinal { get; set; }

        /// <summary>
        /// The constructor copies both values as given; nothing requires EncerranteFinal to be at
        /// least EncerranteInicial.
        /// </summary>
        public IntervaloEncerrantes(double encerranteInicial, double encerranteFinal)
        {
            EncerranteInicial = encerranteInicial;
            EncerranteFinal = encerranteFinal;
        }
    }

    /// <summary>
    /// Representa um item fiscal (objeto capaz de gerar um <see cref="ECF.ModeloECF.Line"/>) associado ao seu código fiscal equivalente.
    /// É utilizado nos métodos de todo o processamento fiscal envolvido no fechamento de venda.
    /// </summary>
    public class ItemFiscalVendido
    {
        public string CodigoFiscal { get; set; }
        /// <summary>
        /// Typed as object, so the caller must know the concrete item type before using it.
        /// </summary>
        public object Objeto { get; set; }
    }


    /// <summary>
    /// The PropertyInfo members let code read a row's id, date, ECF and stored hash from any
    /// instance of TipoDado through reflection, without knowing its type at compile time.
    /// </summary>
    public class InfoControleAlteracaoDadosTabela
    {
        public Type TipoDado { get; set; }
        public string NomeTabela { get; set; }
        /// <summary>
        /// Names of the properties whose values feed a row's hash; this stays null until assigned,
        /// since no constructor initializes it.
        /// </summary>
        public List<string> NomesPropriedadesUsadasCalculoHashCodeLinhaTabela { get; set; }
        public int IdTabela { get; set; }
        public bool CalcularHashCodeLinhaTabela { get; set; }
        public bool CalcularHashCodeFaixaTabela { get; set; }
        public System.Reflection.PropertyInfo PropriedadeId { get; set; }
        public System.Reflection.PropertyInfo PropriedadeData { get; set; }
        public System.Reflection.PropertyInfo PropriedadeECF { get; set; }
        public System.Reflection.PropertyInfo PropriedadeHashCodeLinha { get; set; }
        public int IdIndicadorInsercao { get; set; }
        public string NomeGeneratorID { get; set; }
        public string NomeObjetoPlural { get; set; }

        /// <summary>
        /// Tabelas controladas; o valor é gravado em IdTabela (TabelaId) e percorrido de 1 em 1 pela atualização gradual dos hash codes.
        /// </summary>
        public enum TipoPrincipalDadosRelacionados
        {
            Produtos = 1,
            Servicos = 2,
            Combustiveis = 3,
            TiposCombustiveis = 4,
            PrecosCombustiveis = 5,
            Vendas = 6,
            ItensVendas = 7,
            Empresas = 8,
            ECFs = 9,
            EstoqueDiarioProdutos = 10,
            EstoqueDiarioCombustiveis = 11,
            ReducoesZ = 12,
            TotalizadoresParciaisReducaoZ = 13,
            NotasFiscaisManuais = 14,
            ItensNotasFiscaisManuais = 15,
            DocumentosEmitidosECF = 16,
            Pagamentos = 17,
            FormasPagamento = 18,
            Pessoas = 19,
            ClientesAvulsos = 20,
            Receitas = 21,
            Quitacoes = 22,
            Abastecimentos = 23,
            Sangrias = 24,
            Suprimentos = 25,
            Despesas = 26,
            EstoqueProdutos = 27,
            BicosAbastecimento = 28,
            ManutencaoBicoBomba = 29,
            ContasClientes = 30,
            ItensContasClientes = 31,
            FichasComandasPreContas = 32,
        }
    }

    public class ControleInclusoesExclusoesTransacao
    {
        public Type TipoDado { get; set; }
        public int IdTabela { get; set; }
        public DateTime Data { get; set; }
        public Melnorel.RenlaZa.Data.ECF ECF { get; set; }
        public List<int> IdsIncluidos { get; set; }
        public List<int> IdsExcluidos { get; set; }
        /// <summary>
        /// Both id lists start empty, so ids can be added right away without null checks.
        /// </summary>
        public ControleInclusoesExclusoesTransacao()
        {
            IdsIncluidos = new List<int>();
            IdsExcluidos = new List<int>();
        }
    }
}
