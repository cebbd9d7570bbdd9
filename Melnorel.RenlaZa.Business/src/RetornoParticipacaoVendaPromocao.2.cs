/*
 * Plain data holder pairing a result type with two strings; nothing here checks them or links them
 * together.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Business
{
	internal class RetornoParticipacaoVendaPromocao
	{
		public TiposRetornoPromocaoServicoRemoto TipoRetorno { get; set; }
		public String TextoParticipacaoPromocao { get; set; }
		public String MensagemErro { get; set; }
	}
}
