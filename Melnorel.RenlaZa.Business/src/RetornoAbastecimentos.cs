/*
 * Splits pending dispensings into those available to this PDV and those not. The constructor
 * creates both lists empty, so neither is null on a new instance.
 */
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    public class RetornoAbastecimentos
    {
        public List<AbastecimentoPendente> AbastPendDisponivesPDV { get; set; }
        public List<AbastecimentoPendente> AbstPendNaoDisponiveisPDV { get; set; }

        public RetornoAbastecimentos()
        {
            AbastPendDisponivesPDV = new List<AbastecimentoPendente>();
            AbstPendNaoDisponiveisPDV = new List<AbastecimentoPendente>();
        }
    }
}
