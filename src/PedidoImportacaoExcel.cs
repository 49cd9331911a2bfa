/*
 * Plain data holders for an imported order: PedidoImportacaoExcel carries the order header, the
 * shipper and recipient details and a list of MercadoriaPedido goods lines, and no logic or
 * validation runs here.
 */
using System;
using System.Collections.Generic;

namespace Transportadora_1
{
    public class MercadoriaPedido
    {
        public int Id { get; set; }

        public string Descricao { get; set; }

        /// <summary>
        /// Quantidade is non-nullable, so an unset line reads as 0, whereas weight and the
        /// dimensions below are decimal? and stay null when absent.
        /// </summary>
        public decimal Quantidade { get; set; }

        public decimal? Peso { get; set; }

        public decimal? Comprimento { get; set; }

        public decimal? Largura { get; set; }

        public decimal? Altura { get; set; }

        public decimal? Volume { get; set; }

        public string TipoEmbalagem { get; set; }

        public string Notas { get; set; }
    }

    public class PedidoImportacaoExcel
    {
        public string NumeroPedido { get; set; }
        public string Cliente { get; set; }
        public DateTime DataPedido { get; set; }
        public DateTime? DataExpedicao { get; set; }
        public string JanelaHoraria { get; set; }

        public string NomeExpedidor { get; set; }
        public string MoradaExpedidor { get; set; }
        public string CodigoPostalExpedidor { get; set; }
        public string LocalidadeExpedidor { get; set; }

        public string NomeDestinatario { get; set; }
        public string MoradaDestinatario { get; set; }
        public string CodigoPostalDestinatario { get; set; }
        public string LocalidadeDestinatario { get; set; }
        public string Estado {  get; set; }

        public string Observacoes { get; set; }
        /// <summary>
        /// There is no initializer, so this stays null until a list is assigned.
        /// </summary>
        public List<MercadoriaPedido> Mercadorias { get; set; }
    }
}
