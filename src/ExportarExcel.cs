/*
 * Exports the DataView behind a WPF DataGrid to an .xlsx file the user picks. The sheet gets a
 * title row, a date row, column headers from the underlying table in row 4 and one row per view
 * row from row 5, and is then saved with ClosedXML and opened. Any exception inside the method,
 * including a failed save, is caught and shown as a message.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using System;
using System.Data;
using System.Diagnostics;
using System.Windows.Controls;

namespace Transportadora_1
{
    public class ExportarExcel
    {
        public static void Gerar(DataGrid grid, string titulo)
        {
            try
            {
                if (grid.ItemsSource == null)
                {
                    System.Windows.MessageBox.Show("Não existem dados para exportar.");
                    return;
                }

                // Only a DataView source is exported; any other collection type shows a message
                // and stops.
                DataView tabela = grid.ItemsSource as DataView;

                if (tabela == null)
                {
                    System.Windows.MessageBox.Show("Não foi possível obter os dados.");
                    return;
                }

                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Filter = "Ficheiro Excel (*.xlsx)|*.xlsx";
                // The suggested name joins the title with a timestamp to the second. Cancelling
                // the dialog returns without writing anything.
                sfd.FileName = titulo + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx";

                if (sfd.ShowDialog() != true)
                    return;

                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Relatório");

                    // Título
                    ws.Cell(1, 1).Value = titulo;
                    ws.Cell(2, 1).Value = "Data:";
                    // The cell receives a DateTime value rather than text.
                    ws.Cell(2, 2).Value = DateTime.Now;

                    ws.Cell(1, 1).Style.Font.Bold = true;
                    ws.Cell(1, 1).Style.Font.FontSize = 18;

                    // Cabeçalho
                    int linha = 4;

                    // Headers start at row 4, which leaves row 3 empty. They come from the
                    // underlying table's columns, not from the grid's columns.
                    for (int c = 0; c < tabela.Table.Columns.Count; c++)
                    {
                        ws.Cell(linha, c + 1).Value = tabela.Table.Columns[c].ColumnName;
                        ws.Cell(linha, c + 1).Style.Font.Bold = true;
                        ws.Cell(linha, c + 1).Style.Fill.BackgroundColor = XLColor.LightGray;
                    }

                    linha++;

                    // Dados: the rows of the view, so the grid's filter and sort carry over.
                    foreach (DataRowView row in tabela)
                    {
                        for (int c = 0; c < tabela.Table.Columns.Count; c++)
                        {
                            // Values are written through ToString. DBNull.ToString() gives an
                            // empty string, and the ?. only guards against a null reference.
                            ws.Cell(linha, c + 1).Value = row[c]?.ToString();
                        }

                        linha++;
                    }

                    // Column widths are sized after every row is written, so each column fits its
                    // widest content.
                    ws.Columns().AdjustToContents();

                    wb.SaveAs(sfd.FileName);
                }

                System.Windows.MessageBox.Show("Excel exportado com sucesso!");

                // Opens the file with its default associated program once it is saved; without
                // one, the file stays saved and the user is told so.
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = sfd.FileName,
                        UseShellExecute = true
                    });
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    System.Windows.MessageBox.Show("O ficheiro foi guardado em:\n" + sfd.FileName + "\n\nNão existe um programa para o abrir.");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
    }
}
