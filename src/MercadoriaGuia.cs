/*
 * Plain data holder for one goods item: quantity, packaging, description, optional measurements
 * and notes, with no validation or logic.
 */
namespace Transportadora_1
{
    public class MercadoriaGuia
    {
        public int Id { get; set; }
        public decimal Quantidade { get; set; }
        public string TipoEmbalagem { get; set; }
        public string Descricao { get; set; }

        /// <summary>
        /// Measurements are nullable so they can stay unset; Volume is stored on its own, not
        /// computed here from the dimensions.
        /// </summary>
        public decimal? Peso { get; set; }
        public decimal? Comprimento { get; set; }
        public decimal? Largura { get; set; }
        public decimal? Altura { get; set; }
        public decimal? Volume { get; set; }

        public string Notas { get; set; }
    }
}
