/*
 * Declares data-only helper types that sit beside an empty partial Fiscal class; none of them
 * holds logic beyond property storage and list setup. One pairs a start and end reading, one pairs
 * a fiscal code with an untyped object, one bundles reflection metadata about a table's type, and
 * one records inserted and removed ids for a type, table, date and ECF.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.CustomHQLs;
using System.Reflection;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.ComunicacaoPFSOA;
using Melnorel.RenlaZa.ComunicacaoPFSOA.JSONObjetos;
using Melnorel.RenlaZa.Reports;
namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
    }

    #region GerarArquivoMestreFiscal

    #region Classes Auxiliares
    /// <summary>
    /// The constructor copies both readings as given and does not check that the final value is at
    /// least the initial one.
    /// </summary>
    internal class IntervaloEncerrantes
    {
        public Double EncerranteInicial { get; set; }
        public Double EncerranteFinal { get; set; }

        public IntervaloEncerrantes(Double encerranteInicial, Double encerranteFinal)
        {
            this.EncerranteInicial = encerranteInicial;
            this.EncerranteFinal = encerranteFinal;
        }
    }
    public class ItemFiscalVendido
    {
        public string CodigoFiscal { get; set; }
        /// <summary>
        /// Typed as object, so readers must cast it to the concrete type themselves.
        /// </summary>
        public object Objeto { get; set; }
    }

    //Dados que serão usados para que as funções de controle de alterações possam funcionar
    public class InfoControleAlteracaoDadosTabela
    {
        public Type TipoDado { get; set; }
        public string NomeTabela { get; set; }
        public List<string> NomesPropriedadesUsadasCalculoHashCodeLinhaTabela { get; set; }
        public int IdTabela { get; set; }
        public bool CalcularHashCodeLinhaTabela { get; set; }
        public bool CalcularHashCodeFaixaTabela { get; set; }
        /// <summary>
        /// These PropertyInfo values let callers read an instance of TipoDado by reflection without
        /// knowing its static type.
        /// </summary>
        public PropertyInfo PropriedadeId { get; set; }
        public PropertyInfo PropriedadeData { get; set; }
        public PropertyInfo PropriedadeECF { get; set; }
        public PropertyInfo PropriedadeHashCodeLinha { get; set; }
        public int IdIndicadorInsercao { get; set; }
        public string NomeGeneratorID { get; set; }
        public string NomeObjetoPlural { get; set; }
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
        /// Creating both lists here means a new instance can take Add calls at once, though the
        /// public setters can still replace them with null later.
        /// </summary>
        public ControleInclusoesExclusoesTransacao()
        {
            this.IdsIncluidos = new List<int>();
            this.IdsExcluidos = new List<int>();
        }
    }
    #endregion
    #endregion
}
