using Iesi.Collections.Generic;
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data {
    public class ProdutoNivel1 {
        /// <summary>
        /// ID : Codigo da Categoria dos Produtos
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// DESCR : Descrição da Categoria dos Produtos
        /// </summary>
        public virtual string Descricao { get; set; }

        /// <summary>
        /// LUBRIF : Se esta Categoria é a categoria de Lubrificantes (S / N)
        /// </summary>
        public virtual bool Lubrificante { get; set; }

        /// <summary>
        /// TIPO : Tipo de categoria (Padrão: P ; Pré-Pago: C ; Tickets: T ; Cortesias/Sorteios: B ; Divida: D; Cartão Fidelidade: F; Pontuação Cliente: U;Desconto: PD; Funcionario: FUN)
	    /// </summary>
	    public virtual string Tipo { get; set; }

        /// <summary>
        /// COD_CLIFID : Código do Cliente para Utilizar o Ticket Dedicado
        /// </summary>
        public virtual int? CodigoTicketTefDedicado { get; set; }

        /// <summary>
        /// COD_CLIF_ID1 : Código do Cliente para Utilizar o Ticket Discado
        /// </summary>
        public virtual int? CodigoTicketTefDiscado { get; set; }

        /// <summary>
        /// CODIGO_VALECARD : Código da Categoria que o Cliente pode Utilizar com Vale Card
        /// </summary>
        public virtual int? CodigoValeCard { get; set; }
        
        /// <summary>
        /// Categoria Possui cobertura para a coluna X na tabela Y
        /// </summary>
        public virtual ISet<ProdutoNivel1Cobertura> Coberturas { get; set; }

        /// <summary>
        /// Percentual de pontos da fidelidade que o cliente ganha ao comprar produtos dessa categoria
        /// </summary>
        public virtual double FatorConversaoPontos { get; set; }

        /// <summary>
        /// Código do produto na fidelidade no Caixa Site
        /// </summary>
        public virtual string CodigoFidelidadeDotz { get; set; }

        /// <summary>
        /// Equality is by value over Id, Descricao, Lubrificante, Tipo, FatorConversaoPontos and
        /// CodigoFidelidadeDotz. The nullable codes and the Coberturas set are not compared.
        /// </summary>
        public override bool Equals(object obj) {
            if (this == obj)
                return true;
            // An NHibernate proxy type differs from the entity type, so a proxy never equals a
            // loaded instance of the same row.
            if (obj == null || obj.GetType() != this.GetType()) {
                return false;
            }
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))) {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                if (value1 != null && value2 != null) {
                    if (!value1.Equals(value2)) {
                        return false;
                    }
                } else if((value1 == null && value2 != null) || (value1 != null && value2 == null)) {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode() {
            // The hash comes from the same fields, in name order. Changing one of them, such as
            // Descricao, changes the hash of an instance held in a set.
            var props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            int j = 0;
            object[] obj = new object[props.Count()];
            string str = string.Empty;
            foreach (var prop in props) {
                str = str + "{" + j.ToString() + "}|";
                obj[j] = prop.GetValue(this, null);
                j++;
            }
            return string.Format(str, obj).GetHashCode();
        }
    }
}
