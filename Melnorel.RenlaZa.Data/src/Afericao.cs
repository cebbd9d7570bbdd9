/*
 * A pump calibration (aferição) taken at the till: the Caixa and Usuario it belongs to, the CPU and
 * ECF dates, the COO of the management report printed for it, its total value and quantity, an
 * observation and its ItemAfericao lines. Iniciada is not stored; it tells whether a calibration is
 * under way on the till.
 */
namespace Melnorel.RenlaZa.Data {
    using System;
    using Iesi.Collections.Generic;

    public class Afericao {
        public virtual int Id { get; set; }
        public virtual Caixa Caixa { get; set; }
        public virtual DateTime DataHoraCPU { get; set; }
        public virtual DateTime DataECF { get; set; }
        public virtual int NumeroCOORelatorioGerencial { get; set; }
        public virtual String Observacao { get; set; }
        public virtual Double ValorTotal { get; set; }
        public virtual Double ValorTotalQuantidade { get; set; }
        public virtual Usuario Usuario { get; set; }
        public virtual ISet<ItemAfericao> ItensAfericao { get; set; }

        #region Calculados
        public virtual int COO {
            get { return NumeroCOORelatorioGerencial; }
        }

        public virtual bool Iniciada { get; set; }
        #endregion

        public Afericao() {
            ItensAfericao = new OrderedSet<ItemAfericao>();
        }
    }
}
