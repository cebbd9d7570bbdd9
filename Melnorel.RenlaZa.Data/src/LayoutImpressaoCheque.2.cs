#region

using System;
using System.Linq;

#endregion

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa o layout de um determinado cheque.
    /// </summary>
    public class LayoutImpressaoCheque
    {
        /// <summary>
        /// Identificador do registro gerenciado pelo banco de dados.
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Banco do cheque, que pode ser identificado juntamento do código de barras.
        /// </summary>
        public virtual Banco Banco { get; set; }
        /// <summary>
        /// Nome do layout associado, para eventuais pesquisas em lookups, etc.
        /// </summary>
        public virtual string Descricao { get; set; }
        /// <summary>
        /// Informa se o formulário de cheques é contínuo, ou seja, não possui desenhos pré-impressos. Utilizado para impressão de cheques em boletim geral.
        /// </summary>
        public virtual bool FormularioContinuo { get; set; }
        /// <summary>
        /// Número de linhas utilizadas para impressão dos dados, esse número auxilia a fazer com que o cheque saia corretamente após a sua impressão.
        /// </summary>
        public virtual short NumeroLinhas { get; set; }
        /// <summary>
        /// Linha do comando ESC-POS, sendo a distância utilizada para especificar a coordenada Y do valor numérico do cheque.
        /// </summary>
        public virtual short ValorY { get; set; }
        /// <summary>
        /// Coluna do Comando ESC-POS, sendo a distância utilizada para especificar a coordenada X do valor numérico do cheque.
        /// </summary>
        public virtual short ValorX { get; set; }
        /// <summary>
        /// Linha do comando ESC-POS, sendo a distância utilizada para especificar a coordenada Y do primeiro trecho (ou trecho único) do valor por extenso do cheque.
        /// </summary>
        public virtual short Extenso1Y { get; set; }
        /// <summary>
        /// Coluna do Comando ESC-POS, sendo a distância utilizada para especificar a coordenada X do primeiro trecho (ou trecho único) do valor por extenso do cheque.
        /// </summary>
        public virtual short Extenso1X { get; set; }
        /// <summary>
        /// Em caracteres, a quantidade máxima do valor por extenso do trecho único (quando o valor por extenso cabe em uma linha) ou do primeiro trecho (em caso de quebra). Um valor aproximado de 44 caracteres geralmente é utilizado para cheques (como modelos Itaú) em que o valor por extenso utiliza toda a largura do cheque.
        /// </summary>
        public virtual short Extenso1Tamanho { get; set; }
        /// <summary>
        /// Linha do comando ESC-POS. Caso o segundo trecho do valor por extenso precise ser impresso, representa a sua coordenada Y.
        /// </summary>
        public virtual short Extenso2Y { get; set; }
        /// <summary>
        /// Coluna do Comando ESC-POS. Caso o segundo trecho do valor por extenso precise ser impresso, representa a sua coordenada X.
        /// </summary>
        public virtual short Extenso2X { get; set; }
        /// <summary>
        /// Em caracteres, a quantidade máxima do valor por extenso do segundo trecho.
        /// </summary>
        public virtual short Extenso2Tamanho { get; set; }
        /// <summary>
        /// Linha do comando ESC-POS, sendo a distância utilizada para especificar a coordenada Y do nominal, ou seja, em vários cheques, onde se escreve o nome do beneficiário do cheque.
        /// </summary>
        public virtual short NominalY { get; set; }
        /// <summary>
        /// Coluna do Comando ESC-POS, sendo a distância utilizada para especificar a coordenada X do nominal, ou seja, em vários cheques, onde se escreve o nome do beneficiário do cheque. Deve ser definido para posicionamento do texto, uma vez que cada cheque possui um campo diferente, mesmo para o mesmo banco, para esse dado.
        /// </summary>
        public virtual short NominalX { get; set; }
        /// <summary>
        /// Linha do comando ESC-POS para impressão da cidade da localidade de emissão do cheque.
        /// </summary>
        public virtual short CidadeY { get; set; }
        /// <summary>
        /// Coluna do comando ESC-POS para impressão da cidade da localidade de emissão do cheque.
        /// </summary>
        public virtual short CidadeX { get; set; }
        /// <summary>
        /// Linha do comando ESC-POS para impressão do dia de emissão do cheque.
        /// </summary>
        public virtual short DiaY { get; set; }
        /// <summary>
        /// Coluna do comando ESC-POS para impressão do dia de emissão do cheque.
        /// </summary>
        public virtual short DiaX { get; set; }
        /// <summary>
        /// Linha do comando ESC-POS para impressão do mês de emissão do cheque.
        /// </summary>
        public virtual short MesY { get; set; }
        /// <summary>
        /// Coluna do comando ESC-POS para impressão do mês de emissão do cheque.
        /// </summary>
        public virtual short MesX { get; set; }
        /// <summary>
        /// Linha do comando ESC-POS para impressão do ano de emissão do cheque.
        /// </summary>
        public virtual short AnoY { get; set; }
        /// <summary>
        /// Coluna do comando ESC-POS para impressão do ano de emissão do cheque.
        /// </summary>
        public virtual short AnoX { get; set; }
        /// <summary>
        /// Linha do comando ESC-POS para impressão da observação do cheque (ou do destino do cheque, destinações gerais do cheque).
        /// </summary>
        public virtual short ObservacaoY { get; set; }
        /// <summary>
        /// Coluna do comando ESC-POS para impressão da observação do cheque.
        /// </summary>
        public virtual short ObservacaoX { get; set; }
        /// <summary>
        /// Data de inclusão do registro no banco de dados.
        /// </summary>
        public virtual DateTime DataInclusao { get; set; }

        #region Reflected Members
        /// <summary>
        /// Value equality over public instance properties of primitive type, string, DateTime or
        /// TimeSpan only. Banco is a reference and is left out, so layouts differing only by bank
        /// compare equal. Id is an int and is included.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match, so an instance of a subclass never equals a
            // base-type instance.
            if (obj == null || obj.GetType() != GetType()) return false;

            // decimal and nullable types are not primitive, so a property of either kind added
            // later would be ignored by both Equals and GetHashCode.
            Func<System.Reflection.PropertyInfo, bool> properties = p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType);

            foreach (var property in GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>().Where(properties))
            {
                var valueSource = property.GetValue(this, null);
                var valueTarget = property.GetValue(obj, null);

                // Two nulls count as equal; one null against a value does not.
                if (valueSource != null && valueTarget != null)
                {
                    if (!valueSource.Equals(valueTarget))
                    {
                        return false;
                    }
                }
                else if ((valueSource == null && valueTarget != null) || (valueSource != null && valueTarget == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds one string from the same property set Equals uses, so instances that compare
        /// equal hash alike. The hash changes whenever any such property changes, so an instance
        /// must not be edited while held in a hash-based collection.
        /// </summary>
        public override int GetHashCode()
        {
            Func<System.Reflection.PropertyInfo, bool> properties = p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType);
            Func<System.Reflection.PropertyInfo, string> acessorType = p => p.Name;

            // Sorted by name so the string does not depend on the order in which reflection
            // returns properties.
            var propertyCollection = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>().Where(properties).OrderBy(acessorType);

            var format = string.Empty;
            var propertyArray = new object[propertyCollection.Count()];
            var controle = 0;

            foreach (var property in propertyCollection)
            {
                // Grows "{0}|", "{0}|{1}|" and so on, one placeholder per property. If Descricao
                // "A" and Id 3 were the only two, the text would be "A|3|". Null values format as
                // empty text.
                format = string.Format("{0}{1}|", format, "{" + controle.ToString() + "}");
                propertyArray[controle] = property.GetValue(this, null);
                controle++;
            }

            return string.Format(format, propertyArray).GetHashCode();
        }
        #endregion
    }
}
