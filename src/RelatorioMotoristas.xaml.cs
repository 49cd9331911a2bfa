/*
 * A driver report window loads every Motoristas row into a grid when it opens and filters that
 * grid in memory as text is typed. It sends the grid with its title to the PDF, Excel and print
 * helpers.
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
    /// Interaction logic for RelatorioMotoristas.xaml
    /// </summary>
    public partial class RelatorioMotoristas : Window
    {
        public RelatorioMotoristas()
        {
            InitializeComponent();
            // Loading has no catch, so a database error escapes the constructor and the window
            // never opens.
            CarregarMotoristas();
        }

        private void CarregarMotoristas()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                string query = @"SELECT
                                    Id,
                                    Nome,
                                    CPF,
                                    Telefone,
                                    Endereco,
                                    NumeroCNH,
                                    CategoriaCNH,
                                    ValidadeCNH
                               FROM Motoristas";

                MySqlDataAdapter da =
                    new MySqlDataAdapter(query, conn);

                DataTable dt = new DataTable();

                da.Fill(dt);

                // DefaultView is bound so that the search handler can read ItemsSource back as a
                // DataView.
                gridRelatorioMotoristas.ItemsSource =
                    dt.DefaultView;
            }
        }

        private void btnExportarPDF_Click(object sender, RoutedEventArgs e)
        {
            ExportarPDF.Gerar(
                gridRelatorioMotoristas,
                "Relatório de Motoristas");
        }

        private void btnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            ExportarExcel.Gerar(
                gridRelatorioMotoristas,
                "Relatório de Motoristas");
        }

        private void btnImprimir_Click(object sender, RoutedEventArgs e)
        {
            Impressao.Imprimir(
                gridRelatorioMotoristas,
                "Relatório de Motoristas");
        }
        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            DataView view = gridRelatorioMotoristas.ItemsSource as DataView;

            // If no DataView is bound to the grid, the handler returns silently and the rows stay
            // unfiltered.
            if (view == null)
                return;

            // Doubling single quotes keeps the text inside the quoted filter literal, e.g. d'Ouro
            // becomes 'd''Ouro'; [, ], * and % are wrapped in brackets so they match literally.
            string texto = Regex.Replace(txtPesquisar.Text, @"[\[\]\*%]", "[$0]").Replace("'", "''");

            // Six text columns are matched with contains-patterns, and Id and ValidadeCNH are left
            // out. Matching ignores case by default, so typing c keeps a driver with CategoriaCNH
            // 'C' and also anyone whose name contains c or C.
            view.RowFilter =
                $"Nome LIKE '%{texto}%' OR " +
                $"CPF LIKE '%{texto}%' OR " +
                $"Telefone LIKE '%{texto}%' OR " +
                $"Endereco LIKE '%{texto}%' OR " +
                $"NumeroCNH LIKE '%{texto}%' OR " +
                $"CategoriaCNH LIKE '%{texto}%'";
        }
    }
}
