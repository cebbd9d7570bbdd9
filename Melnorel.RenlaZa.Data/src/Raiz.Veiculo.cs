/*
 * Models a vehicle with its owner, fuel types and parameter values, plus credit data filled in for
 * the mobile flow. Two computed flags come from LerParametro. It looks a parameter up in
 * Parametros, falls back to the default from CacheDados, and always returns trimmed lowercase
 * text. HistoricoVendasVeiculo is a plain sales-history row holding a date, a mileage and a
 * document id. Equality and hashing reflect over primitive, String, DateTime and TimeSpan
 * properties, as in the other entities.
 */
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class HistoricoVendasVeiculo
    {
        public DateTime DataMovimentoCaixa { get; set; }

        public Int32 UltimaKilometragem { get; set; }

        public Int32 IdDocumento { get; set; }
    }

    public class Veiculo
    {
        public virtual String Placa { get; set; }

        public virtual String UF { get; set; }

        public virtual String Marca { get; set; }

        public virtual Int32? Ano { get; set; }

        public virtual String NumeroFrota { get; set; }

        public virtual Int32? UltimaKilometragem { get; set; }

        public virtual String MensagemOperador { get; set; }

        public virtual DateTime? DataIncluido { get; set; }

        public virtual DateTime? DataAlterado { get; set; }

        public virtual Pessoa Pessoa { get; set; }

        public virtual Iesi.Collections.Generic.ISet<VeiculoTipoCombustivel> TiposCombustiveis { get; set; }

        public virtual Iesi.Collections.Generic.ISet<ValorParametroVeiculo> Parametros { get; set; }

        public virtual Boolean SituacaoCreditoAutorizado
        {
            // True only when parameter 63 resolves to exactly "1". A missing parameter with no
            // default gives empty text and therefore false.
            get { return this.LerParametro(63).Trim() == "1" ; }
            // Assigned values are dropped, so the flag always reflects the parameters.
            set { }
        }

        public virtual Double? ParametroLimiteCreditoPrazo
        {
            get {
                Double byveiculo = 0;
                // A failed parse leaves 0, so an unparsable, zero or negative parameter 64 yields
                // null, while "500" yields 500.
                Double.TryParse(this.LerParametro(64), out byveiculo);
                if (byveiculo <= 0)
                    return null;
                else
                    return byveiculo;
            }
            // Assignments are discarded, so the value is always computed from parameter 64.
            set  { }
        }

        public virtual string LerParametro(Int32 idParametro)
        {
            String valor = String.Empty;
            bool existiaNestaLista = false;
            // A null or empty parameter set goes straight to the default lookup.
            if (this.Parametros != null && !this.Parametros.IsEmpty)
            {
                foreach (ValorParametroVeiculo item in this.Parametros )
                {
                    // The first entry whose logical attribute Id matches wins, and later
                    // duplicates are ignored.
                    if (item.ParametroAtributoLogico.Id == idParametro) //AGENDA 340 - Histórico 389 - 03/07/2014
                    {
                        valor = item.Valor;
                        existiaNestaLista = true;
                        break;
                    }
                }
            }

            // The default is consulted only when no entry matched. A matched entry whose Valor is
            // null becomes empty text instead of the default.
            if (existiaNestaLista == false)
                valor = CacheDados.ObterValorPadraoParametro(idParametro); //AGENDA 340 - Histórico 389 - 03/07/2014

            if (valor == null)
                valor = String.Empty;

            // Normalizes the result for comparison, so " SIM " becomes "sim" and callers must
            // compare against lowercase text.
            return valor.Trim().ToLower();
        }

        /// <summary>
        /// Credito Prazo MobileDispositivo
        /// </summary>
        public virtual Double SaldoCreditoPrazo { get; set; }

        /// <summary>
        /// Credito Prazo MobileDispositivo
        /// Lista de Historico de Vendas do veiculo
        /// </summary>
        public virtual List<HistoricoVendasVeiculo> HistoricoVendas { get; set; }

        public Veiculo()
        {
            // Starts with an empty list so history can be added without a null check.
            // TiposCombustiveis and Parametros stay null until set.
            this.HistoricoVendas = new List<HistoricoVendasVeiculo>();
        }

        /// <summary>
        /// Credito Prazo MobileDispositivo
        /// Define se o veiculo consulta o historico de vendas nos últimos x dias
        /// default = false
        /// </summary>
        public virtual bool HistoricoVendasConsultado { get; set; }

        /// <summary>
        /// Campo utilizado apenas para realizar a consulta no comando
        /// </summary>
        public virtual Int32? PenultimaKilometragem { get; set; }

        #region Conformidade para o NHibernate
        /// <summary>
        /// Justificativa de que não é necessário sobrescrever o Equals e o Hash Code neste objeto:
        /// 
        /// Como este objeto esta dentro de uma coleção, e as coleções (Collections) no NHibernate dependem dos métodos do hash code e equals, nesta situação a sobrescrita ajudaria a identificar este objeto na coleção e também facilitaria na hora de adicionar este objeto na coleção de uma outra instância, particularmente a sobrescrita é necessária quando queremos obter uma instância paralela do objeto a partir dos mesmos dados que estão na coleção, vinda do BD ou remota (num serviço WCF, na sessão, ou no cache de uma aplicação), Como não é o caso, a instância de veiculo será única nesta camada para uma consulta na base de dados. portanto, para este cenário, o comportamento do NHibernate depende do código de identificação ou do próprio equals padrão do objeto. A sobrescrita não adianta nada.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        /// 
        public override Boolean Equals(Object obj)
        {
            if (this == obj)
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;
            System.Reflection.PropertyInfo[] properties = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // Compared here are Placa, UF, Marca, NumeroFrota, MensagemOperador,
            // SaldoCreditoPrazo, HistoricoVendasConsultado and SituacaoCreditoAutorizado. Nullable
            // fields such as Ano, UltimaKilometragem and the dates are skipped. Reading
            // SituacaoCreditoAutorizado runs LerParametro, so every comparison walks Parametros
            // and may consult the default cache.
            foreach (var p in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var val1 = p.GetValue(this, null);
                var val2 = p.GetValue(obj, null);
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if (val1 == null && val2 != null || val1 != null && val2 == null)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Uses the same filter as Equals, ordered by name, so equal vehicles format to equal
            // strings. The hash also reads parameter 63 and changes whenever the parameters or any
            // compared field change.
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                        .Cast<System.Reflection.PropertyInfo>()
                        .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                        .OrderBy(p => p.Name);

            String full = String.Empty;
            Object[] values = new Object[properties.Count()];
            int i = 0;
            foreach (var item in properties)
            {
                full += "{" + i + "}|";
                values[i] = item.GetValue(this, null);
                i++;
            }
            var hashCode = String.Format(full, values).GetHashCode();
            return hashCode;
        }
        #endregion
    }
}
