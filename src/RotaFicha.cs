/*
 * RotaFicha is a Rotas subclass whose constructor always passes modoFicha: true and forwards an
 * optional route id.
 */
namespace Transportadora_1
{
    public class RotaFicha : Rotas
    {
        public RotaFicha(int? rotaId = null)
            : base(
                  modoFicha: true,
                  rotaId: rotaId)
        {
        }
    }
}
