/*
 * Consulta da trilha de auditoria das APIs (registros ApiTrilhaAuditoria gravados por API) para a
 * tela de visualização: filtra por tipo de API, dia do registro, método HTTP ("Todas" = qualquer um)
 * e referência, e agrupa os registros de cada referência num item.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business.APIs.Base
{
    public static class TrilhaAuditoriaAPI
    {
        public static List<ItemTrilhaAuditoriaAPI<object>> ObterDados(TiposApi tipoApi, DateTime data, string metodoHttp, string referenciaId)
        {
            DateTime inicio = data.Date;
            DateTime fim = inicio.AddDays(1);
            var consulta = Sistema.Sessao.QueryOver<ApiTrilhaAuditoria>()
                .Where(t => t.TipoApiNumerico == (int)tipoApi && t.DataRegistroEnvento >= inicio && t.DataRegistroEnvento < fim);

            if (!Util.IsNullOrTrimEmpty(metodoHttp) && !string.Equals(metodoHttp, "Todas", StringComparison.OrdinalIgnoreCase))
                consulta = consulta.Where(t => t.MetodoHttp == metodoHttp);

            if (!Util.IsNullOrTrimEmpty(referenciaId))
            {
                int idReferencia = Util.ToInt32(referenciaId);
                consulta = consulta.Where(t => t.IdReferencia == idReferencia);
            }

            List<ApiTrilhaAuditoria> trilhas = consulta.OrderBy(t => t.DataRegistroEnvento).Asc.List().ToList();

            return trilhas.GroupBy(t => t.IdReferencia ?? 0)
                .Select(g => new ItemTrilhaAuditoriaAPI<object>()
                {
                    Trilhas = g.ToList(),
                    ValorOrdenacao = g.Key,
                    Descricao = g.Key > 0
                        ? string.Format("Referência {0} ({1} registro(s))", g.Key, g.Count())
                        : string.Format("Sem referência ({0} registro(s))", g.Count())
                })
                .ToList();
        }
    }
}
