/*
 * Builds a Pedidos always constructed with true and an optional id.
 */
namespace Transportadora_1
{
    public class PedidoFicha : Pedidos
    {
        public PedidoFicha(int? pedidoId = null)
            : base(true, pedidoId)
        {
        }
    }
}
