/*
 * Maps an ECF printer's brand, model and firmware to a national code made of three zero-padded
 * two-digit parts, and splits such a code back into a table row. ObterCodigoNacionalECF searches
 * the brand's rows in model and firmware order and falls back step by step when there is no exact
 * match. ObterDadosTabelaNacionalECFs parses a code and loads the matching row.
 */
using System;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    public class TabelaNacionalCodigosECF
    {

         /// <summary>
        /// Obtém o identificador nacional do Equipamento a partir do fabricater e modelo do ECF.
        /// </summary>
        /// <param name="idMarca"></param>
        /// <param name="modelo"></param>
        /// <param name="versaoFW"></param>
        public static String ObterCodigoNacionalECF(Int16 idMarca, String modelo, String versaoFW)
        {
            // Loads only the four columns that are needed and places them into table objects by
            // alias.
            ICriteria c = Sistema.Sessao.CreateCriteria<Data.TabelaNacionalCodigosECF>()
                .SetProjection(
                    "ID_Modelo".SetAlias(),
                    "DescricaoModeloReferencia".SetAlias(),
                    "ID_Versao_Firmware".SetAlias(),
                    "VersaoFirmwareReferencia".SetAlias()
                    )
                .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.TabelaNacionalCodigosECF)));

            c.Add(Restrictions.Eq("ID_Marca", idMarca));
            c.AddOrder(Order.Asc("ID_Modelo"));
            c.AddOrder(Order.Asc("ID_Versao_Firmware"));

            System.Collections.Generic.IList<Data.TabelaNacionalCodigosECF> lst = c.List<Data.TabelaNacionalCodigosECF>();
            // For a brand with no rows, model 1 and firmware 1 are assumed: brand 5 gives 050101.
            if (lst == null || lst.Count == 0)
                return String.Format("{0:00}{1:00}{2:00}", idMarca, 1, 1);

            String CodigoNacionalECF = null;
            Int16 lastVersaoFW = 0, lastModelo = 0;

            foreach (Data.TabelaNacionalCodigosECF t in lst)
            {
                // Verifica se é o modelo solicitado
                if (!t.DescricaoModeloReferencia.Equals(modelo))
                    continue;

                // Remembers the last row of the requested model; because of the ordering above,
                // this ends on its highest firmware id.
                lastModelo = t.ID_Modelo;
                lastVersaoFW = t.ID_Versao_Firmware;

                if (t.VersaoFirmwareReferencia.Equals(versaoFW))
                {
                    // Exact model and firmware match: brand 3, model 2, firmware 7 gives 030207.
                    CodigoNacionalECF = String.Format("{0:00}{1:00}{2:00}", idMarca, t.ID_Modelo, t.ID_Versao_Firmware);
                    break;
                }
            }

            if (CodigoNacionalECF != null)
                return CodigoNacionalECF;

            // If the model was found but the firmware was not, that model's last firmware row is
            // used. A firmware id of 0 counts as not found, and the code then falls back to the
            // brand's last row.
            if (lastVersaoFW > 0)
                return String.Format("{0:00}{1:00}{2:00}", idMarca, lastModelo, lastVersaoFW);

            // Retorna o último da lista
            return String.Format("{0:00}{1:00}{2:00}", idMarca, lst[lst.Count - 1].ID_Modelo, lst[lst.Count - 1].ID_Versao_Firmware);
        }

        internal static Data.TabelaNacionalCodigosECF ObterDadosTabelaNacionalECFs(String codigo)
        {
            // Expects at least six characters, read as brand, model and firmware at two digits
            // each, which is the reverse of the format built above; a shorter code makes Substring
            // throw.
            Int16 idMarca = Util.ToInt16(codigo.Substring(0, 2));
            Int16 idModelo = Util.ToInt16(codigo.Substring(2, 2));
            Int16 versao = Util.ToInt16(codigo.Substring(4, 2));

            ICriteria c = Sistema.Sessao.CreateCriteria<Data.TabelaNacionalCodigosECF>()
                .Add(Restrictions.Eq("ID_Marca", idMarca))
                .Add(Restrictions.Eq("ID_Modelo", idModelo))
                .Add(Restrictions.Eq("ID_Versao_Firmware", versao))
                .SetMaxResults(1);

            // SetMaxResults(1) keeps only the first matching row, and null is returned when there
            // is none.
            System.Collections.Generic.IList<Data.TabelaNacionalCodigosECF> lst = c.List<Data.TabelaNacionalCodigosECF>();
            if (Util.IsNullOrEmpty(lst))
                return null;

            return lst[0];
        }
    }
}
