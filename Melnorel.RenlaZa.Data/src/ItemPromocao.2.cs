using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa o item de uma promoção.
    /// </summary>
    [Serializable]
    public class ItemPromocao : IEditableObject, INotifyPropertyChanged
    {
        #region Propriedades

        /// <summary>
        /// Obtém ou define o ID do item da promoção.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Obtém ou define a promoção a qual o item de venda pertence.
        /// </summary>
        public virtual Promocao Promocao { get; set; }

        /// <summary>
        /// Obtém ou define o combustível.
        /// </summary>
        public virtual Combustivel Combustivel { get; set; }

        /// <summary>
        /// Obtém ou define a quantidade de referência do item.
        /// </summary>
        public virtual double QtdReferencia { get; set; }

        /// <summary>
        /// Obtém ou define a quantidade máxima usada no banco de dados.
        /// </summary>
        public virtual double? QtdMaximaBD { get; set; }

        /// <summary>
        /// Obtém ou define a quantidade máxima (propriedade não mapeada para o banco de dados).
        /// </summary>
        public virtual double QtdMaxima
        {
            // A null stored maximum reads as 0, and assigning 0 stores 0, not null. Equals and
            // GetHashCode see only this unwrapped value.
            get { return QtdMaximaBD.GetValueOrDefault(); }
            set { QtdMaximaBD = value; }
        }

        /// <summary>
        /// Obtém ou define o fator de cálculo do item que será usado na nota fiscal.
        /// </summary>
        public virtual double FatorCalculo { get; set; }

        /// <summary>
        /// Obtém ou define a sequência do item.
        /// </summary>
        public virtual int Sequencia { get; set; }
        #endregion Propriedades

        #region Métodos

        /// <summary>
        /// Ocorre quando a propriedade de um objeto foi alterada.
        /// </summary>
        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Determina se um objeto é igual a instância atual
        /// </summary>
        /// <param name="obj">O objeto a ser comparado com a instância atual</param>
        /// <returns></returns>
        public override bool Equals(Object obj)
        {
            #region Verifica se a instância, o outro objeto, e seus tipos são idênticos

            if (this == obj)
            {
                return true;
            }
            // Types must match exactly, so an instance of a subclass never equals a base instance.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            #endregion Verifica se a instância, o outro objeto, e seus tipos são idênticos

            #region Verifica se cada propriedade dos objetos é igual (prevalece o valor primitivo, se o objeto não for primitivo utiliza o método Equals do próprio objeto)

            // The compared properties are Id, QtdReferencia, QtdMaxima, FatorCalculo and
            // Sequencia. QtdMaximaBD is nullable and not primitive, so a null maximum and a 0
            // maximum compare equal. Promocao and Combustivel are compared after them.
            foreach (PropertyInfo propInfo in (from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                                               where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                               select p))
            {
                #region Trata os possíveis valores null dos objetos a serem comparados

                object valor1 = propInfo.GetValue(this, null);
                object valor2 = propInfo.GetValue(obj, null);

                if (valor1 != null && valor2 != null)
                {
                    if (!valor1.Equals(valor2))
                        return false;
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null))
                {
                    return false;
                }

                #endregion Trata os possíveis valores null dos objetos a serem comparados
            }

            #endregion Verifica se cada propriedade dos objetos é igual (prevalece o valor primitivo, se o objeto não for primitivo utiliza o método Equals do próprio objeto)

            ItemPromocao outro = (ItemPromocao)obj;
            if ((this.Promocao == null) != (outro.Promocao == null) || (this.Combustivel == null) != (outro.Combustivel == null))
                return false;
            if (this.Promocao != null && !object.Equals(this.Promocao.TipoPromocaoNumerico, outro.Promocao.TipoPromocaoNumerico))
                return false;
            if (this.Combustivel != null && !object.Equals(this.Combustivel.Id, outro.Combustivel.Id))
                return false;

            #region Resultado

            //Se chegou até aqui, são iguais
            return true;

            #endregion Resultado
        }

        /// <summary>
        /// Retorna um código hash para esta instância
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            #region Id

            // A saved item hashes to its Id alone. The hash changes when a positive Id is first
            // assigned, so an item put into a hashed set before it has an Id hashes differently
            // afterwards.
            if (this.Id > 0)
                return this.Id;
            else if ((this.Promocao != null) && (this.Combustivel != null) && (this.Combustivel.Id > 0))
                return string.Format("{0}|{1}|{2}|{3}|{4}|{5}", this.Promocao.TipoPromocaoNumerico, this.Combustivel.Id, this.QtdReferencia, this.QtdMaxima, this.FatorCalculo, this.Sequencia).GetHashCode();

            #endregion Id

            #region Ordena e acessa as propriedades, e gera um código hash

            // Used only for unsaved items that lack a promotion or a saved fuel.
            var propriedades = from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                               where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                               orderby p.Name
                               select p;

            string mascara = string.Empty;

            object[] valores = new object[propriedades.Count()];

            int i = 0;

            foreach (PropertyInfo p in propriedades)
            {
                mascara += "{" + i + "}|";

                valores[i] = p.GetValue(this, null);

                i++;
            }

            return string.Format(mascara, valores).GetHashCode();

            #endregion Ordena e acessa as propriedades, e gera um código hash
        }

        /// <summary>
        /// Inicia modo de edição.
        /// </summary>
        public virtual void BeginEdit() { }

        /// <summary>
        /// Cancela operação de edição.
        /// </summary>
        public virtual void CancelEdit() { }

        /// <summary>
        /// Encerra modo de edição.
        /// </summary>
        public virtual void EndEdit()
        {
            // informa pra atualizar campos na tela
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FatorCalculo"));
            // Nothing is captured in BeginEdit, and CancelEdit does nothing, so values edited
            // before a cancel are kept. PropertyChanged is raised only here, and only for these
            // two fields, so other bound fields update only when they are read again.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("QtdReferencia"));
        }

        #endregion Métodos
    }
}
