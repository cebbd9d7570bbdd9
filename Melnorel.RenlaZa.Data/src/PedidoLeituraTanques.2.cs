using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa os Pedidos realizados pelo sistema de web automação para a leitura dos tanques
    /// </summary>
    public class PedidoLeituraTanques
    {
        /// <summary>
        /// Id do pedido
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Resposta do Pedido ao qual é respectivo
        /// </summary>
        public virtual RespostaPedidoLeituraTanques RespostaPedidoLeituraTanques { get; set; }

        /// <summary>
        /// Data/Hora de quando foi solicitada o pedido
        /// </summary>
        public virtual DateTime DataHoraPedido { get; set; }

        /// <summary>
        /// De onde partiu a solicitação para a leitura dos tanques
        /// </summary>
        public virtual SolicitantesLeituraTanques Solicitante { get; set; }

        /// <summary>
        /// Solicitante em número
        /// </summary>
        public virtual short SolicitanteNumerico
        {
            // The enum lives in Solicitante; this short view reads and writes the same value, so
            // both never disagree.
            get { return (short)Solicitante; }
            set { Solicitante = (SolicitantesLeituraTanques)value; }
        }

        /// <summary>
        /// Tanque que deve ser realizado a leitura, se nulo, ou seja, nenhum tanque foi informado todos os tanques devem ser realizados a leitura
        /// </summary>
        public virtual Nullable<int> CodigoTanque { get; set; }

        /// <summary>
        /// Situacao do pedido
        /// </summary>
        public virtual SituacoesLeituraTanques Situacao { get; set; }

        /// <summary>
        /// Situacao em número
        /// </summary>
        public virtual short SituacaoNumerica
        {
            // Situacao itself is an enum and skipped by the equality filter, so the pedido's state
            // only counts through this short property.
            get { return (short)Situacao; }
            set { Situacao = (SituacoesLeituraTanques)value; }
        }

        /// <summary>
        /// Mensagem, normalmente utilizado em caso de erro.
        /// </summary>
        public virtual string Mensagem { get; set; }

        /// <summary>
        /// Id do ponto de venda (PDV) que contém a tela do PAF que solicitou o pedido do controle de estoque.
        /// </summary>
        public virtual int PFWinId { get; set; }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // RespostaPedidoLeituraTanques is a reference type and excluded, so two pedidos
            // differing only in their resposta still compare equal.
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive ||
                                                             new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var p in props)
            {
                var v1 = p.GetValue(this, null);
                var v2 = p.GetValue(obj, null);
                // Null on both sides is accepted; a null Mensagem against text makes the pedidos
                // differ.
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                        return false;
                }
                else if (v1 == null && v2 != null || v1 != null && v2 == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Properties are sorted by name so equal pedidos build the same format string and
            // values in the same order.
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive ||
                                                             new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var str = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var p in props)
            {
                // Each property adds a numbered slot and a bar separator; DataHoraPedido is
                // formatted with the current culture's date text.
                str += "{" + i + "}|";
                values[i++] = p.GetValue(this, null);
            }

            return string.Format(str, values).GetHashCode();
        }
    }
}
