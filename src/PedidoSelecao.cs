/*
 * Holds one order's data as a selectable row. Only Selecionado raises PropertyChanged, so a bound
 * view sees selection changes but not later edits to the plain auto-properties.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Transportadora_1
{
    public class PedidoSelecao : INotifyPropertyChanged
    {
        private bool selecionado;

        public bool Selecionado
        {
            get => selecionado;
            set
            {
                // Returning early on an unchanged value means that setting the same value twice
                // raises no event.
                if (selecionado == value) return;
                selecionado = value;
                OnPropertyChanged(nameof(Selecionado));
            }
        }

        public int Id { get; set; }
        public string TRK { get; set; }
        public string Cliente { get; set; }
        public string Expedidor { get; set; }
        public string Destinatario { get; set; }
        public string Mercadorias { get; set; }
        public DateTime? DataPedido { get; set; }
        public DateTime? DataExpedicao { get; set; }
        public string JanelaHoraria { get; set; }
        public decimal Peso { get; set; }
        public decimal Volume { get; set; }
        public decimal ValorTotal { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers, the null-conditional call does nothing; CallerMemberName fills the
        /// name only when a caller omits it.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string nomePropriedade = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nomePropriedade));
    }
}
