using Melnorel.RenlaZa.Data;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business {
	public class TabelaNacionalCodigosECF {

		/// <summary>
		/// Obtém o código da marca+modelo+versão_fw na tabela nacional de ECFs
		/// </summary>
		/// <param name="idMarca">ID da marca</param>
		/// <param name="modelo">Modelo do ECF</param>
		/// <param name="versaoFW">Versão do Firmware</param>
		/// <returns>Código gerado, com marca+modelo+versão do firmware na tabela oficial. Retorna a marca com o modelo 01 e versão de firmware 01 caso não encontre a marca na tabela.</returns>
		public static string ObterCodigoNacionalECF(short idMarca, string modelo, string versaoFW) {
			// Rows are sorted by model and then by firmware. The fallback choices below depend on
			// this order.
			var criteria = Sistema.Sessao.CreateCriteria<Data.TabelaNacionalCodigosECF>().SetProjection("ID_Modelo".SetAlias(), "DescricaoModeloReferencia".SetAlias(), "ID_Versao_Firmware".SetAlias(), "VersaoFirmwareReferencia".SetAlias()).SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.TabelaNacionalCodigosECF)));
			criteria.Add(Restrictions.Eq("ID_Marca", idMarca));
			criteria.AddOrder(Order.Asc("ID_Modelo"));
			criteria.AddOrder(Order.Asc("ID_Versao_Firmware"));
			var resultado = criteria.List<Data.TabelaNacionalCodigosECF>();

			if (resultado == null || resultado.Count == 0) {
				//Retorna a marca com o modelo 01 e versão de firmware 01
				return string.Format("{0:00}{1:00}{2:00}", idMarca, 1, 1);
			}

			string codigoEncontrado = null;
			short versaoFwMaisProximaEncontrada = 0, modeloEncontrado = 0;
			foreach (var modeloTNECF in resultado) {
				// The comparison is exact and case-sensitive, for both the model here and the
				// firmware version below.
				if (modeloTNECF.DescricaoModeloReferencia.Equals(modelo)) {
					modeloEncontrado = modeloTNECF.ID_Modelo;
					// Overwritten on every row of the matching model, so it ends up holding that
					// model's highest firmware id when no exact firmware match is found.
					versaoFwMaisProximaEncontrada = modeloTNECF.ID_Versao_Firmware;
					if (modeloTNECF.VersaoFirmwareReferencia.Equals(versaoFW)) {
						codigoEncontrado = string.Format("{0:00}{1:00}{2:00}", idMarca, modeloTNECF.ID_Modelo, modeloTNECF.ID_Versao_Firmware);
						break;
					}
				}
			}

			if (codigoEncontrado != null) {
				//Versão exemplo: 100101
				return codigoEncontrado;
			}

			// Example: brand 10 and model 1 are found but firmware "X" is not, and the model's
			// highest firmware id is 3. The result is "100103".
			if (versaoFwMaisProximaEncontrada > 0) {
				//Versão exemplo: 100101 --> 10010X (onde X é a versão de firmware mais próxima disponível encontrada)
				return string.Format("{0:00}{1:00}{2:00}", idMarca, modeloEncontrado, versaoFwMaisProximaEncontrada);
			}

			// Neither the model nor the firmware was found, so the last row is used. Because of
			// the sort order, that row has the highest model id and its highest firmware id.
			return string.Format("{0:00}{1:00}{2:00}", idMarca, resultado[resultado.Count - 1].ID_Modelo, resultado[resultado.Count - 1].ID_Versao_Firmware);
		}

		/// <summary>
		/// Método responsável por ObterDadosTabelaNacionalECFs
		/// </summary>
		internal static Data.TabelaNacionalCodigosECF ObterDadosTabelaNacionalECFs(string codigo) {
			//O código passado é composto pelos 6 primeiros caracteres do ID de carga, esse ID representa a tabela TabelaNacionalCodigosECF
			short idMarca = codigo.Substring(0, 2).ToInt16();
			// The code must be at least 6 characters long, or Substring throws. Each 2-character
			// slice is converted to a number separately.
			short idModelo = codigo.Substring(2, 2).ToInt16();
			short idVersaoFimware = codigo.Substring(4, 2).ToInt16();

			var resultado = Sistema.Sessao.CreateCriteria<Data.TabelaNacionalCodigosECF>().Add(Restrictions.Eq("ID_Marca", idMarca)).Add(Restrictions.Eq("ID_Modelo", idModelo)).Add(Restrictions.Eq("ID_Versao_Firmware", idVersaoFimware)).SetMaxResults(1).List<Data.TabelaNacionalCodigosECF>();

			if (resultado.IsNullOrEmpty()) {
				return null;
			}
			// Returns null when no row matches the three parts.
			return resultado[0];
		}
	}
}
