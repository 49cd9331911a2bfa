/*
 * A freight report window runs one joined query that builds readable rows with client, driver,
 * plate and route text, and shows them in a grid. Typing filters the rows in memory, and the
 * export and print buttons reuse the grid under the title Relatório de Entregas.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace Transportadora_1
{
    /// <summary>
    /// Interaction logic for RelatorioFretes.xaml
    /// </summary>
    public partial class RelatorioFretes : Window
    {
        public RelatorioFretes()
        {
            InitializeComponent();
            // The query runs during construction with no catch, so a failed join or connection
            // surfaces as an exception from new RelatorioFretes().
            CarregarFretes();
        }

        private void CarregarFretes()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                // INNER JOIN drops any freight whose client, driver, vehicle or route id has no
                // matching row, so the report can list fewer rows than Fretes holds. CONCAT turns
                // Origem 'Lisboa' and Destino 'Porto' into 'Lisboa -> Porto', so typing Porto in
                // the search matches through Rota.
                string query = @"SELECT
                                    F.Id,
                                    C.Nome AS Cliente,
                                    M.Nome AS Motorista,
                                    V.Placa AS Veiculo,
                                    CONCAT(R.Origem, ' -> ', R.Destino) AS Rota,
                                    F.DataFrete,
                                    F.Valor,
                                    F.Status
                               FROM Fretes F
                               INNER JOIN Clientes C ON F.ClienteId = C.Id
                               INNER JOIN Motoristas M ON F.MotoristaId = M.Id
                               INNER JOIN Veiculos V ON F.VeiculoId = V.Id
                               INNER JOIN Rotas R ON F.RotaId = R.Id";

                MySqlDataAdapter da = new MySqlDataAdapter(query, conn);

                DataTable dt = new DataTable();

                da.Fill(dt);

                gridRelatorioFretes.ItemsSource = dt.DefaultView;
            }
        }

        private void btnExportarPDF_Click(object sender, RoutedEventArgs e)
        {
            ExportarPDF.Gerar(gridRelatorioFretes,
                              "Relatório de Entregas");
        }

        private void btnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            ExportarExcel.Gerar(gridRelatorioFretes,
                                "Relatório de Entregas");
        }

        private void btnImprimir_Click(object sender, RoutedEventArgs e)
        {
            Impressao.Imprimir(gridRelatorioFretes,
                               "Relatório de Entregas");
        }
        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            DataView view = gridRelatorioFretes.ItemsSource as DataView;

            if (view == null)
                return;

            // Doubling single quotes keeps the text inside the quoted filter literal; [, ], * and %
            // are wrapped in brackets so they match literally.
            string texto = Regex.Replace(txtPesquisar.Text, @"[\[\]\*%]", "[$0]").Replace("'", "''");

            // The filter uses the AS aliases because they become the DataTable column names. Id,
            // DataFrete and Valor are not searched.
            view.RowFilter =
                $"Cliente LIKE '%{texto}%' OR " +
                $"Motorista LIKE '%{texto}%' OR " +
                $"Veiculo LIKE '%{texto}%' OR " +
                $"Rota LIKE '%{texto}%' OR " +
                $"Status LIKE '%{texto}%'";
        }
    }
}
