/*
 * Records one cash deposit into a safe: who made it, the receipt and envelope numbers, amount,
 * safe serial, time, shift and transaction, linked to a Sangria and to an exclusion record. Equals
 * and GetHashCode walk the public properties by reflection and keep the int, double, string and
 * DateTime ones. The Sangria and ExclusaoDeposito references therefore never affect the result.
 * Two deposits are equal only when all of those scalar values match.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa um <see cref="DepositoCofre"/> em um posto de combustível,
    /// ou seja, uma realização em dinheiro depositada em um cofre, enfim, uma sua de caixa.
    /// </summary>
    public class DepositoCofre
    {
        /// <summary>Representa o Id no banco de dados.</summary>
        public virtual int Id { get; set; }

        /// <summary>Nome do funcionário que realizou o depósito.</summary>
        public virtual string NomeFuncionario { get; set; }

        /// <summary>Número do recibo associado ao depósito.</summary>
        public virtual int NumeroRecibo { get; set; }

        /// <summary>Valor do depósito em dinheiro realizado pelo funcionário/operador.</summary>
        public virtual double Valor { get; set; }

        /// <summary>
        /// Número serial do cofre onde foi realizado o depósito.
        /// </summary>
        public virtual string NumeroSerialCofre { get; set; }

        /// <summary>Data e hora do depósito efetuado.</summary>
        public virtual DateTime DataHoraDeposito { get; set; }

        /// <summary>Número do turno em que o depósito foi efetuado.</summary>
        public virtual int Turno { get; set; }

        /// <summary>
        /// Identificador da RenlaZaLeitora onde foi registrado o depósito.
        /// </summary>
        public virtual int IdDepositoLeitora { get; set; }

        /// <summary>
        /// Identificador do envelope físico que registra o depósito.
        /// </summary>
        public virtual int IdDepositoEnvelope { get; set; }

        /// <summary>
        /// Identificador da transação atual.
        /// </summary>
        public virtual string IdTransacao { get; set; }

        /// <summary>
        /// Sangria na qual esse depósito se refere.
        /// </summary>
        public virtual Sangria Sangria { get; set; }

        /// <summary>
        /// Tipo do depósito.
        /// </summary>
        public virtual string TipoDeposito { get; set; }

        /// <summary>
        /// Motivo de exclusão do depósito.
        /// </summary>
        public virtual ExclusaoDepositoCofre ExclusaoDeposito { get; set; }
    
        #region Implementação da comparação por propriedades da classe.

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if ((obj == null) || (obj.GetType() != GetType()))
            {
                return false;
            }
            // Eleven properties qualify: Id, NomeFuncionario, NumeroRecibo, Valor,
            // NumeroSerialCofre, DataHoraDeposito, Turno, IdDepositoLeitora, IdDepositoEnvelope,
            // IdTransacao and TipoDeposito.
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) ||
                                                                                                            (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));
            foreach (var propriedade in propriedades)
            {
                var valorThis = propriedade.GetValue(this, null);
                var valorOutro = propriedade.GetValue(obj, null);

                // Valor compares with double.Equals, which is exact, so a stored 0.3 and a value
                // computed as 0.1 + 0.2 make the deposits unequal. DataHoraDeposito compares by
                // ticks.
                if (valorThis != null && valorOutro != null)
                {
                    // Confere por igualdade.
                    if (!(valorThis.Equals(valorOutro)))
                    {
                        return false;
                    }
                }
                else if ((valorThis == null && valorOutro != null) || (valorThis != null && valorOutro == null))
                {
                    // Confere valores nulos.
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name, the slots run DataHoraDeposito, Id, IdDepositoEnvelope,
            // IdDepositoLeitora, IdTransacao, NomeFuncionario, NumeroRecibo, NumeroSerialCofre,
            // TipoDeposito, Turno, Valor.
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                                                           new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string resultado = string.Empty;
            object[] valoresPropriedades = new object[propriedades.Count()];
            int indice = 0;
            foreach (var propriedade in propriedades)
            {
                resultado += "{" + indice.ToString() + "}|";
                valoresPropriedades[indice] = propriedade.GetValue(this, null);
                indice++;
            }

            // Valor and DataHoraDeposito are formatted with the current culture, so under pt-BR
            // 150.5 appears as "150,5" and the time keeps whole seconds only. The text, and with
            // it the hash, can differ between processes running under different cultures.
            return string.Format(resultado, valoresPropriedades).GetHashCode();
        }

        #endregion
    }
}
