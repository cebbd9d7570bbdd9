/*
 * Resolves scanned barcodes to the vehicle or person they belong to. Both lookups reset the
 * session through DAO, join Pessoa and Veiculo with left outer joins, keep only barcodes with no
 * person or an unrestricted one, and unproxy each hit. A covenant member whose holder is
 * restricted is rejected.
 */
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using NHibernate.Criterion;
using NHibernate.SqlCommand;

namespace Melnorel.RenlaZa.Business
{
	public class CodigoBarras
	{
		public static object RecuperarObjetoPorCodigoBarras(string codigoBarras)
		{
			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
  
			var oCriteria = Sistema.Sessao.CreateCriteria<CodigoBarra>();
			// Outer joins keep barcodes attached only to a vehicle, whose Pessoa alias is then
			// null.
			oCriteria.CreateAlias("Pessoa", "Pessoa", JoinType.LeftOuterJoin);
			oCriteria.CreateAlias("Veiculo", "Veiculo", JoinType.LeftOuterJoin);
			oCriteria.Add(Restrictions.Eq("Codigo", codigoBarras));
			// The Or lets those person-less rows through while still excluding people flagged with
			// Restricao.
			oCriteria.Add(Restrictions.Or(Restrictions.IsNull("Pessoa.Id"), Restrictions.Eq("Pessoa.Restricao", false)));
  
			var iListCodBarras = oCriteria.List<CodigoBarra>();
			if (iListCodBarras == null || iListCodBarras.Count == 0) return null;
			// When several records share the code, only the first one returned is used.
			CodigoBarra oObjetoRetornado = DAO.UnproxyTree<CodigoBarra>(iListCodBarras[0]);
			if (oObjetoRetornado != null && oObjetoRetornado.Pessoa is Data.Conveniado)
			{
				var oConveniado = (Data.Conveniado)(oObjetoRetornado.Pessoa);
				if (oConveniado.Conveniador.Restricao) return null;
			}
			// A vehicle takes precedence over the person, and the object cast gives both operands
			// of ?? a common type.
			return oObjetoRetornado.Veiculo ?? (object)oObjetoRetornado.Pessoa;
		}

		public static List<CodigoBarra> RecuperarObjetosPorCodigosBarras(List<string> codigosBarras)
		{
			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
  
			var oCriteria = Sistema.Sessao.CreateCriteria<CodigoBarra>();
			oCriteria.CreateAlias("Pessoa", "Pessoa", JoinType.LeftOuterJoin);
			oCriteria.CreateAlias("Veiculo", "Veiculo", JoinType.LeftOuterJoin);
			oCriteria.Add(Restrictions.In("Codigo", codigosBarras));
			oCriteria.Add(Restrictions.Or(Restrictions.IsNull("Pessoa.Id"), Restrictions.Eq("Pessoa.Restricao", false)));

			var iListCodBarras = oCriteria.List<CodigoBarra>();
			if (iListCodBarras == null || iListCodBarras.Count == 0) return null;
			var listRetorno = new List<CodigoBarra>();
			foreach (var cb in iListCodBarras)
			{
				var objCodBarras = DAO.UnproxyTree<CodigoBarra>(cb);
				if (objCodBarras != null && objCodBarras.Pessoa is Data.Conveniado)
				{
					var oConveniado = (Data.Conveniado)(objCodBarras.Pessoa);
					if (oConveniado.Conveniador.Restricao) continue;
				}
				var objRetorno = objCodBarras.Veiculo ?? (object)objCodBarras.Pessoa;
				// Records linked to neither a vehicle nor a person are left out, and the list
				// holds the barcode records themselves rather than the linked entities.
				if (objRetorno != null) listRetorno.Add(objCodBarras);
			}
			return listRetorno;
		}

		private static NHibernate.ICriteria obterCriteriaPesquisa()
		{
			return Sistema.Sessao.CreateCriteria<CodigoBarra>().SetProjection(Projections.Property("Id").SetAlias("this.Id"), Projections.Property("Codigo").SetAlias("this.Codigo"), Projections.Property("Pessoa").SetAlias("this.Pessoa"), Projections.Property("Pessoa.Restricao").SetAlias("this.Pessoa.Restricao"), Projections.Property("Veiculo").SetAlias("this.Veiculo"));
		}

	}
}
