/*
 * A vehicle report window fills a grid with every Veiculos row on construction and narrows it in
 * memory as the user types. It passes the grid with the title Relatório de Veículos to the export
 * and print helpers.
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
    /// Interaction logic for RelatorioVeiculos.xaml
    /// </summary>
    public partial class RelatorioVeiculos : Window
    {
        public RelatorioVeiculos()
        {
            InitializeComponent();
            // Loading sits in the constructor without a catch, so a database error escapes before
            // the window is shown.
            CarregarVeiculos();
        }

        private void CarregarVeiculos()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                string query = @"SELECT
                                Id,
                                Placa,
                                Marca,
                                Modelo,
                                Ano,
                                Cor,
                                Capacidade
                               FROM Veiculos";

                MySqlDataAdapter da = new MySqlDataAdapter(query, conn);

                DataTable dt = new DataTable();

                da.Fill(dt);

                // Binding DefaultView lets the search handler recover it as a DataView and set
                // RowFilter.
                gridRelatorioVeiculos.ItemsSource = dt.DefaultView;
            }
        }

        private void btnExportarPDF_Click(object sender, RoutedEventArgs e)
        {
            ExportarPDF.Gerar(
                gridRelatorioVeiculos,
                "Relatório de Veículos");
        }

        private void btnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            ExportarExcel.Gerar(
                gridRelatorioVeiculos,
                "Relatório de Veículos");
        }

        private void btnImprimir_Click(object sender, RoutedEventArgs e)
        {
            Impressao.Imprimir(
                gridRelatorioVeiculos,
                "Relatório de Veículos");
        }

        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            DataView view =  gridRelatorioVeiculos.ItemsSource as DataView;

            if (view == null)
                return;

            // Doubling single quotes keeps the text inside the quoted filter literal, e.g. a'b
            // becomes 'a''b'; [, ], * and % are wrapped in brackets so they match literally.
            string texto = Regex.Replace(txtPesquisar.Text, @"[\[\]\*%]", "[$0]").Replace("'", "''");

            // Placa, Marca, Modelo and Cor are searched, while Ano and Capacidade are not. Typing
            // 50% becomes 50[%], so the pattern '%50[%]%' keeps only values that contain the
            // literal text 50%.
            view.RowFilter =
                $"Placa LIKE '%{texto}%' OR " +
                $"Marca LIKE '%{texto}%' OR " +
                $"Modelo LIKE '%{texto}%' OR " +
                $"Cor LIKE '%{texto}%'";
        }
    }
}
