/*
 * Pairs a menu control with its usage count and availability flag.
 */
using System;

namespace Melnorel.RenlaZa.UI
{
    public class BotaoMaisUsado
    {
        public ControleMenu Controle { get; set; }
        public int QtdUsadas { get; set; }
        public Boolean Disponivel { get; set; }
    }
}
