/*
 * The constructor loads everything at once through Rotas.CarregarDadosFolhaRota. A load error
 * shows a message and leaves the window open but empty, while a route that is not found closes the
 * window.
 */
using System;
using System.Data;
using System.Windows;

namespace Transportadora_1
{
    /// <summary>
    /// Read-only view of one route: its header (date, state, driver, helper, vehicle, trailer and
    /// value) over the orders linked to it, as the route sheet reads them.
    /// </summary>
    public partial class ConsultaRotaPedidos : Window
    {
        public ConsultaRotaPedidos(int rotaId)
        {
            InitializeComponent();
            Carregar(rotaId);
        }

        private void Carregar(int rotaId)
        {
            DataTable dadosRota;
            DataTable pedidosRota;

            try
            {
                Rotas.CarregarDadosFolhaRota(rotaId, out dadosRota, out pedidosRota);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar a rota.\n\n" + ex.Message,
                    "Rotas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // After an error the window still opens, with empty fields.
                return;
            }

            // Only the first header row is used; an empty result means no route has this id.
            if (dadosRota.Rows.Count == 0)
            {
                // Closed from Loaded, once the window exists, like the other module windows.
                Loaded += (s, e) =>
                {
                    MessageBox.Show(
                        "A rota selecionada não foi encontrada.",
                        "Rotas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    Close();
                };
                return;
            }

            DataRow rota = dadosRota.Rows[0];

            // D6 pads with zeros, so id 42 shows as ROTA-000042.
            txtRota.Text = "ROTA-" + rotaId.ToString("D6");
            // A NULL date or value shows '-'. 'C' formats the value as currency in the current
            // culture.
            txtDataRota.Text = rota["DataRota"] == DBNull.Value ? "-" : Convert.ToDateTime(rota["DataRota"]).ToString("dd/MM/yyyy");
            txtEstado.Text = Convert.ToString(rota["Estado"]);
            txtValor.Text = rota["Valor"] == DBNull.Value ? "-" : Convert.ToDecimal(rota["Valor"]).ToString("C");
            txtMotorista.Text = Convert.ToString(rota["Motorista"]);
            txtAjudante.Text = Convert.ToString(rota["Ajudante"]);
            txtVeiculo.Text = Convert.ToString(rota["Veiculo"]);
            txtReboque.Text = Convert.ToString(rota["Reboque"]);

            gridPedidosRota.ItemsSource = pedidosRota.DefaultView;
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
