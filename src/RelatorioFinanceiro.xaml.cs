/*
 * A financial report window reads all Financeiro rows into a grid on construction and narrows them
 * in memory while the user types. It passes the grid to the PDF and Excel exporters and has no
 * print handler.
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
    /// Interaction logic for RelatorioFinanceiro.xaml
    /// </summary>
    public partial class RelatorioFinanceiro : Window
    {
        public RelatorioFinanceiro()
        {
            InitializeComponent();
            CarregarFinanceiro();
        }

        private void CarregarFinanceiro()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                string query = @"SELECT Id, Tipo, Descricao, Valor, DataLancamento, Categoria FROM Financeiro";

                MySqlDataAdapter da = new MySqlDataAdapter(query, conn);

                DataTable dt = new DataTable();

                // Fill reads every row with no WHERE clause, so the grid holds the full table and
                // the search below works only on these loaded rows.
                da.Fill(dt);

                gridRelatorioFinanceiro.ItemsSource = dt.DefaultView;
            }
        }

        private void btnExportarPDF_Click(object sender, RoutedEventArgs e)
        {
            ExportarPDF.Gerar(
                gridRelatorioFinanceiro,
                "Relatório Financeiro");
        }

        private void btnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            ExportarExcel.Gerar(
                gridRelatorioFinanceiro,
                "Relatório Financeiro");
        }

        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            DataView view = gridRelatorioFinanceiro.ItemsSource as DataView;

            if (view == null)
                return;

            // Doubling single quotes keeps the text inside the quoted filter literal, e.g. a'b
            // becomes 'a''b'; [, ], * and % are wrapped in brackets so they match literally.
            string texto =
                Regex.Replace(txtPesquisar.Text, @"[\[\]\*%]", "[$0]").Replace("'", "''");

            // Only the text columns Tipo, Descricao and Categoria are searched, so an amount or a
            // date matches a row only if it appears in one of those texts.
            view.RowFilter =
                $"Tipo LIKE '%{texto}%' OR " +
                $"Descricao LIKE '%{texto}%' OR " +
                $"Categoria LIKE '%{texto}%'";
        }
    }
}
