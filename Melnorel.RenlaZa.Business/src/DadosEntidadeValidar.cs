/*
 * Carries one sale-item entity through validation: the untyped entity plus its type, id,
 * description, unit, quantity and optional local stock. The main constructor also stores the
 * entity in the one typed property that matches the type, so callers can read Produto, Servico,
 * Bico or AbastecimentoPendente without casting. The other typed properties stay null. The
 * parameterless constructor leaves every value, typed ones included, for the caller to set. The
 * stock constructor chains to the main one and then adds the stock.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Business
{
    public class DadosEntidadeValidar
    {
        public object Entidade { get; set; }
        public TiposEntidadeItemVenda TipoEntidade { get; set; }
        /// <summary>
        /// Computed on every read by lowercasing the enum's description, so it always follows the
        /// current TipoEntidade.
        /// </summary>
        public string NomeTipoEntidade { get => Util.GetDescription(TipoEntidade).ToLower(); }
        public Int32 IdEntidade { get; set; }
        public String Descricao { get; set; }
        public String SiglaUnidadeMedida { get; set; }
        public Double Quantidade { get; set; }
        public EstoqueProdutoLocal EstoqueProdutoLocal { get; set; }

        /// <summary>
        /// These backing fields start null; at most one of them is filled by the main constructor.
        /// </summary>
        private Data.Produto produto = null;
        public Data.Produto Produto { get => produto; set => produto = value; }
        private Data.Servico servico = null;
        public Data.Servico Servico { get => servico; set => servico = value; }
        private Data.Bico bico = null;
        public Data.Bico Bico { get => bico; set => bico = value; }
        private AbastecimentoPendente abastecimentoPendente = null;
        public AbastecimentoPendente AbastecimentoPendente { get => abastecimentoPendente; set => abastecimentoPendente = value; }

        /// <summary>
        /// Contrsutor usado na escrita de atributos manual, separado.
        /// </summary>
        public DadosEntidadeValidar() : base() { }

        /// <summary>
        /// Recomenda-se usar este construtor para a nova implementação de produto e/ou serviço similar nos itens de venda.
        /// </summary>
        /// <param name="entidade">ENTIDAD MODELO DO OBJETO</param>
        /// <param name="tipoEntidade">TIPO DA ENTIDADE</param>
        /// <param name="idEntidade">ID PRINCIPAL DA ENTIDADE</param>
        /// <param name="descricao">DESCRIÇÃO PARA FACILITAR O FLUXO</param>
        /// <param name="siglaUnidadeMedida">SIGLA DA UNIDADE DE MEDIDA</param>
        /// <param name="quantidade">QUANTIDADE DO OBJETO</param>
        public DadosEntidadeValidar(object entidade, TiposEntidadeItemVenda tipoEntidade, Int32 idEntidade, String descricao, String siglaUnidadeMedida, Double quantidade)
        {
            Entidade = entidade;
            TipoEntidade = tipoEntidade;
            IdEntidade = idEntidade;
            Descricao = descricao;
            SiglaUnidadeMedida = siglaUnidadeMedida;
            Quantidade = quantidade;
            // The "as" casts give null instead of throwing on a type mismatch. For example, type
            // Produto with a Bico object leaves every typed property null, and types outside these
            // four also leave all of them null.
            if (tipoEntidade == TiposEntidadeItemVenda.Produto)
                this.Produto = entidade as Data.Produto;
            else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
                this.Servico = entidade as Data.Servico;
            else if (tipoEntidade == TiposEntidadeItemVenda.Bico)
                this.Bico = entidade as Data.Bico;
            else if (tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente)
                this.AbastecimentoPendente = entidade as AbastecimentoPendente;
        }

        /// <summary>
        /// Responsável por preencher os dados de uma venda com os dados do produto
        /// </summary>
        public DadosEntidadeValidar(object entidade, TiposEntidadeItemVenda tipoEntidade, Int32 idEntidade, String descricao, String siglaUnidadeMedida, Double quantidade, EstoqueProdutoLocal estoqueProdutoLocal) : this(entidade, tipoEntidade, idEntidade, descricao, siglaUnidadeMedida, quantidade)
        {
            // This runs after the chained constructor, so the base fields and the typed property
            // are already set; the stock may be null.
            EstoqueProdutoLocal = estoqueProdutoLocal;
        }
    }
}
