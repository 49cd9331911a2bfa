/*
 * A route report window loads all Rotas rows into a grid at construction and filters them in
 * memory while the user types. It sends the grid with the title Relatório de Rotas to the PDF,
 * Excel and print helpers.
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
    /// Interaction logic for RelatorioRotas.xaml
    /// </summary>
    public partial class RelatorioRotas : Window
    {
        public RelatorioRotas()
        {
            InitializeComponent();
            // Loading has no catch around it, so a connection or query failure propagates out of
            // new RelatorioRotas().
            CarregarRotas();
        }

        private void CarregarRotas()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                string query = @"SELECT
                                Id,
                                Origem,
                                Destino,
                                Distancia,
                                TempoEstimado,
                                Observacoes
                               FROM Rotas";

                MySqlDataAdapter da =
                    new MySqlDataAdapter(query, conn);

                DataTable dt = new DataTable();

                // Fill runs once with no WHERE clause. The search below only hides rows of this
                // loaded copy and never queries the database again.
                da.Fill(dt);

                gridRelatorioRotas.ItemsSource =
                    dt.DefaultView;
            }
        }
        private void btnExportarPDF_Click(object sender, RoutedEventArgs e)
        {
            ExportarPDF.Gerar(
                gridRelatorioRotas,
                "Relatório de Rotas");
        }

        private void btnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            ExportarExcel.Gerar(
                gridRelatorioRotas,
                "Relatório de Rotas");
        }

        private void btnImprimir_Click(object sender, RoutedEventArgs e)
        {
            Impressao.Imprimir(
                gridRelatorioRotas,
                "Relatório de Rotas");
        }
        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            DataView view = gridRelatorioRotas.ItemsSource as DataView;

            if (view == null)
                return;

            // Doubling single quotes keeps the text inside the quoted filter literal; [, ], * and %
            // are wrapped in brackets so they match literally.
            string texto =
                Regex.Replace(txtPesquisar.Text, @"[\[\]\*%]", "[$0]").Replace("'", "''");

            // Origem, Destino, TempoEstimado and Observacoes are searched, but Id and Distancia
            // are not. Typing a distance value therefore finds a row only if it appears in one of
            // those texts.
            view.RowFilter =
                $"Origem LIKE '%{texto}%' OR " +
                $"Destino LIKE '%{texto}%' OR " +
                $"TempoEstimado LIKE '%{texto}%' OR " +
                $"Observacoes LIKE '%{texto}%'";
        }
    }
}
