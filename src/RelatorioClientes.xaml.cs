/*
 * A report window loads the whole Clientes table into a grid when it is constructed, then filters
 * the grid in memory as the user types. The export and print buttons hand the same grid and title
 * to the shared helpers. The database is queried once, so later changes appear only in a new
 * window.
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
    /// Interaction logic for RelatorioClientes.xaml
    /// </summary>
    public partial class RelatorioClientes : Window
    {
        public RelatorioClientes()
        {
            InitializeComponent();
            // Loading runs inside the constructor with no catch, so a connection or query error
            // propagates to whoever creates the window.
            CarregarClientes();
        }

        private void CarregarClientes()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                string query = @"SELECT Id,
                                      Nome,
                                      Documento,
                                      Telefone,
                                      Email,
                                      Endereco
                               FROM Clientes";

                MySqlDataAdapter da = new MySqlDataAdapter(query, conn);

                DataTable dt = new DataTable();

                da.Fill(dt);

                // Binding DefaultView rather than the table is what lets the search handler cast
                // ItemsSource back to a DataView and set RowFilter.
                gridRelatorioClientes.ItemsSource = dt.DefaultView;
            }
        }

        private void btnExportarPDF_Click(object sender, RoutedEventArgs e)
        {
            ExportarPDF.Gerar(gridRelatorioClientes,
                              "Relatório de Clientes");
        }

        private void btnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            ExportarExcel.Gerar(gridRelatorioClientes,
                                "Relatório de Clientes");
        }

        private void btnImprimir_Click(object sender, RoutedEventArgs e)
        {
            Impressao.Imprimir(gridRelatorioClientes,
                               "Relatório de Clientes");
        }

        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            DataView view = gridRelatorioClientes.ItemsSource as DataView;

            if (view == null)
                return;

            // Doubling single quotes keeps the typed text inside the quoted literal, e.g. d'Ouro
            // becomes 'd''Ouro'; [, ], * and % are wrapped in brackets so they match literally.
            string texto = Regex.Replace(txtPesquisar.Text, @"[\[\]\*%]", "[$0]").Replace("'", "''");

            // A row stays if any of the five columns contains the text, and DataTable comparisons
            // ignore case by default. Empty text yields LIKE '%%', which matches every non-null
            // value.
            view.RowFilter =
                $"Nome LIKE '%{texto}%' OR " +
                $"Documento LIKE '%{texto}%' OR " +
                $"Telefone LIKE '%{texto}%' OR " +
                $"Email LIKE '%{texto}%' OR " +
                $"Endereco LIKE '%{texto}%'";
        }
    }
}
