/*
 * Pairs a nozzle number with its SituacoesBico value in a plain data holder.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using log4net.Appender;

namespace Melnorel.RenlaZa.Business
{
    public class BicoSituacao
    {
        public int NumeroBico { get; set; }

        public SituacoesBico Situacao { get; set; }
    }
}
