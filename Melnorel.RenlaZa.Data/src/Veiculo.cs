/*
 * Models a user's vehicle and reads its configurable parameters. LerParametro looks up a value by
 * logical attribute id in Parametros, falls back to the CacheDados default when no entry matches,
 * and returns the result trimmed and lowercased. SituacaoCreditoAutorizado and
 * ParametroLimiteCreditoPrazo are computed from parameters 63 and 64 through it. Equals and
 * GetHashCode compare by reflection over properties whose type is primitive, string, DateTime or
 * TimeSpan, so nullable members such as Ano and the kilometrage fields are not compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa o Veiculo do usuário 
    /// </summary>
    public class Veiculo
    {
        public virtual string Placa { get; set; }
        public virtual string UF { get; set; }        
        public virtual string Marca { get; set; }
        public virtual int? Ano { get; set; }
        public virtual string NumeroFrota { get; set; }
        public virtual int? UltimaKilometragem { get; set; }
        public virtual string MensagemOperador { get; set; }        
        public virtual DateTime? DataIncluido { get; set; }
        public virtual DateTime? DataAlterado { get; set; }

        /// <summary>
        /// Relacionamento com a pessoa a qual o Veiculo está vinculado
        /// </summary>
        public virtual Pessoa Pessoa { get; set; }
        public virtual Iesi.Collections.Generic.ISet<VeiculoTipoCombustivel> TiposCombustiveis { get; set; }

        public virtual Iesi.Collections.Generic.ISet<ValorParametroVeiculo> Parametros { get; set; }
        
        public virtual double SaldoCreditoPrazo { get; set; }

        /// <summary>
        /// Histórico de vendas armazenadas no cache
        /// </summary>
        public virtual List<HistoricoVendasVeiculo> HistoricoVendas { get; set; }

        /// <summary>
        /// Flag indicando se no cache já foi consultado o histórico de vendas
        /// </summary>
        public virtual bool HistoricoVendasConsultado { get; set; }

        public virtual int? PenultimaKilometragem { get; set; }

        public Veiculo()
            : base()
        {            
            // Only the sales history list is created here; TiposCombustiveis and Parametros start
            // null, which LerParametro tolerates.
            HistoricoVendas = new List<HistoricoVendasVeiculo>();
        }

        public virtual bool SituacaoCreditoAutorizado
        {
            get
            {                
                // True only when the normalized value is exactly "1"; a missing parameter with no
                // default yields an empty string and so false.
                return this.LerParametro(63).Trim() == "1"; 
            }

            // Assignments are discarded; every read recomputes the value from parameter 63.
            set {}
        }

        public virtual double? ParametroLimiteCreditoPrazo
        {
            get
            {
                double toReturn = 0;

                // On a failed parse TryParse sets toReturn to 0, so "abc", "0" and "-5" all give
                // null; only a positive number is returned.
                Double.TryParse(this.LerParametro(64), out toReturn);

                return toReturn > 0 ? toReturn : (double?)null;
            }

            set {}
        }

        /// <summary>
        /// Método para ler Atributo
        /// </summary>
        /// <param name="idParametro">Id do atributo a ser lido</param>
        /// <returns></returns>
        public virtual string LerParametro(int idParametro)
        {
            string valorAtributo = string.Empty;

            //Lê valores dos parâmetros do veículo
            //(NÃO está otimizado, mas tudo bem pois não é um campo muito performatico usado frequentemente)
            bool valorLido = false;

            // A null or empty set goes straight to the cached default; otherwise the first entry
            // whose logical attribute id matches wins.
            if ((Parametros != null) && !Parametros.IsEmpty)
            {
                foreach (ValorParametroVeiculo valor in Parametros)
                {
                    if (valor.ParametroAtributoLogico.Id == idParametro)
                    {
                        valorAtributo = valor.Valor;
                        valorLido = true;
                        break;
                    }
                }
            }

            //Se este parâmetro não foi informado, então ler default            
            if (!valorLido)
            {
                // Reached when no entry matched; a null from the cache is turned into an empty
                // string below.
                valorAtributo = CacheDados.ObterValorPadraoParametro(idParametro);
            }

            if (valorAtributo == null)
                valorAtributo = string.Empty;

            // Callers therefore compare against lowercase trimmed text, e.g. " ABC " becomes
            // "abc".
            return valorAtributo.Trim().ToLower();
        }

        #region [ Implementação do Equals ]

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            // Runtime types must match exactly, so an instance of a derived type never equals a
            // base-type instance.
            if (obj == null || obj.GetType() != GetType())
                return false;

            Type type = GetType();

            foreach (var propertyInfo in type.GetProperties())
            {
              // Nullable types such as int? and DateTime? are neither primitive nor in this list,
              // so they are skipped; what gets compared is the string properties,
              // SaldoCreditoPrazo, HistoricoVendasConsultado and the computed
              // SituacaoCreditoAutorizado.
              if (propertyInfo.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(propertyInfo.PropertyType))
                {
                    object propValueThis = propertyInfo.GetValue(this, null);

                    object propValueOther = propertyInfo.GetValue(obj, null);

                    // Both non-null values are compared with Equals; when both are null, neither
                    // branch fires and the property counts as a match.
                    if (propValueThis != null && propValueOther != null)
                    {
                        if (!propValueThis.Equals(propValueOther))
                        {
                            return false;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else if (propValueThis == null && propValueOther != null || propValueThis != null && propValueOther == null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }        

        /// <summary>
        /// Hashes the same properties as Equals, sorted by name so the order is stable, by joining
        /// them into one string; because SituacaoCreditoAutorizado is included, the hash also
        /// depends on Parametros and the cached defaults.
        /// </summary>
        public override int GetHashCode()
        {                        
            //Linha abaixo é responsável por obter todas as propriedades na classe que sejam primitivas
            //dados primitivos
            var primitives = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
              .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))              
              .OrderBy(p => p.Name);

            string format = string.Empty;

            object[] values = new object[primitives.Count()];

            int i = 0;
            foreach (var item in primitives)
            {
              // Builds "{0}|{1}|..." with one slot per property; String.Format renders null as
              // empty, e.g. values "ABC" and null give "ABC||".
              format += "{" + i.ToString() + "}|";
              values[i] = item.GetValue(this, null);
              i++;
            }

            // Equal objects produce the same joined text and hence the same hash; changing a
            // compared property while the object sits in a hash-based set changes its hash.
            return (String.Format(format, values)).GetHashCode();
        }
        #endregion
    }
}
