using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Persisted background task with its type, status, error-handling mode, content and result.
    /// </summary>
    public class Tarefa
    {

        public virtual int Id { get; set; }
        /// <summary>
        /// Enum properties are not primitive, so TipoTarefa itself is skipped by Equals and
        /// GetHashCode. Its value still takes part through the short TipoTarefaNumerica.
        /// </summary>
        public virtual Data.Enum.TiposTarefa TipoTarefa { get; set; }

        /// <summary>
        /// Esta propriedade foi criada pelo Nhibernate BaseEnumConverter. Ele gerencia automaticamente a tradução do atributo DescricaoEnum na hora da gravação do registro. Mas a gravação é turbinada,
        /// pois pega o nome da propriedade e aacresenta Numerico ao final do nome. A partir disto, ele grava na base de dados este valor numérico.
        /// Logo, é necessário criar esta propriedade, caso contrário, ele tentará gravar o número na propriedade TipoTarefa (pois verifica se está tem a 
        /// propriedade Numerico), e dá ruim!
        /// </summary>
        public virtual short TipoTarefaNumerica
        {
            // The cast assumes every TiposTarefa value fits in a short. Setting a number that has
            // no enum member stores it as is.
            get { return (short)TipoTarefa; }
            set { TipoTarefa = (Data.Enum.TiposTarefa)(value); }
        }


        public virtual int IdentificadorFila { get; set; }
        public virtual System.DateTime DataHora { get; set; }
        public virtual string Conteudo { get; set; }
        /// <summary>
        /// As with TipoTarefa, Situacao counts toward equality only through SituacaoNumerica, so a
        /// change of status changes the hash.
        /// </summary>
        public virtual Data.Enum.SituacoesTarefa Situacao { get; set; }
        
        /// <summary>
        /// Esta propriedade foi criada pelo Nhibernate BaseEnumConverter. Ele gerencia automaticamente a tradução do atributo DescricaoEnum na hora da gravação do registro. Mas a gravação é turbinada,
        /// pois pega o nome da propriedade e aacresenta Numerico ao final do nome. A partir disto, ele grava na base de dados este valor numérico.
        /// Logo, é necessário criar esta propriedade, caso contrário, ele tentará gravar o número na propriedade Situacao (pois verifica se está tem a 
        /// propriedade Numerico), e dá ruim!
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get { return (short)Situacao; }
            set { Situacao = (Data.Enum.SituacoesTarefa)(value); }    
        }


        /// <summary>
        /// Compared and hashed only through TipoTratamentoErroExecucaoTarefaNumerico.
        /// </summary>
        public virtual Data.Enum.TiposTratamentoErroExecucaoTarefa TipoTratamentoErroExecucaoTarefa { get; set; }

    

        /// <summary>
        /// Esta propriedade foi criada pelo Nhibernate BaseEnumConverter. Ele gerencia automaticamente a tradução do atributo DescricaoEnum na hora da gravação do registro. Mas a gravação é turbinada,
        /// pois pega o nome da propriedade e aacresenta Numerico ao final do nome. A partir disto, ele grava na base de dados este valor numérico.
        /// Logo, é necessário criar esta propriedade, caso contrário, ele tentará gravar o número na propriedade Situacao (pois verifica se está tem a 
        /// propriedade Numerico), e dá ruim!
        /// </summary>
        public virtual short TipoTratamentoErroExecucaoTarefaNumerico
        {
            get { return (short)TipoTratamentoErroExecucaoTarefa; }
            set { TipoTratamentoErroExecucaoTarefa = (Data.Enum.TiposTratamentoErroExecucaoTarefa)(value); }
        }


        public virtual bool AguardarDecisaoAposOcorrenciaErro { get; set; }

        public virtual bool ErroExecucao { get; set; }
        public virtual string MensagemResultadoExecucao { get; set; }

        /// <summary>
        /// Propriedade para guardar uma resposta da tarefa
        /// </summary>
        public virtual string Resposta { get; set; }

        /// <summary>
        /// Compares Id, the three numeric enum mirrors, IdentificadorFila, DataHora, the strings
        /// and the bools. A task whose Situacao or Resposta changes is no longer equal to a copy
        /// taken earlier.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // The exact runtime type must match, so a proxy of this class does not equal a plain
            // instance.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            foreach (PropertyInfo propriedadeDoObjetoAtual in GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valorPropriedadeObjetoAtual = propriedadeDoObjetoAtual.GetValue(this, null);
                object valorPropriedadeObjetoComparado = propriedadeDoObjetoAtual.GetValue(obj, null);

                //verifica se nao eh nulo, se eh nulo, tem que ser tambem no objeto comparado
                if (valorPropriedadeObjetoAtual != null && valorPropriedadeObjetoComparado != null)
                {
                    if (!valorPropriedadeObjetoAtual.Equals(valorPropriedadeObjetoComparado))
                    {
                        return false;
                    }
                }
                else if (valorPropriedadeObjetoAtual == null && valorPropriedadeObjetoComparado != null)
                {
                    return false;
                }
                else if (valorPropriedadeObjetoAtual != null && valorPropriedadeObjetoComparado == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The hash includes Situacao through SituacaoNumerica and MensagemResultadoExecucao, so
        /// updating a task's progress changes its hash. Remove it from hashed collections before
        /// updating and add it back afterwards.
        /// </summary>
        public override int GetHashCode()
        {

            IOrderedEnumerable<PropertyInfo> propertiesToHash = GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string mascaraFormatacao = string.Empty;
            object[] propriedadesFormatacao = new object[propertiesToHash.Count()];
            int i = 0;
            foreach (PropertyInfo propriedade in propertiesToHash)
            {
                mascaraFormatacao += "{" + i + "}|";
                propriedadesFormatacao[i] = propriedade.GetValue(this, null);
                i++;
            }

            // DataHora is formatted with the current culture, so the hash of the same task can
            // differ between processes with different cultures, though it stays stable within one
            // process.
            return String.Format(mascaraFormatacao, propriedadesFormatacao).GetHashCode();

        }

    }
}
