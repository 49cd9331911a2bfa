using System;
using System.Windows.Controls; // WPF DataGrid

namespace Transportadora_1
{
    public static class Impressao
    {
        /// <summary>
        /// Gera PDF a partir de um DataGrid e do título informado.
        /// </summary>
        public static void Imprimir(DataGrid grid, string titulo)
        {
            // A null grid fails here, before any export work starts.
            if (grid == null) throw new ArgumentNullException(nameof(grid));

            // A null, empty or whitespace-only title falls back to "Relatorio", so the PDF always
            // gets a title.
            ExportarPDF.Gerar(grid, string.IsNullOrWhiteSpace(titulo) ? "Relatorio" : titulo);
        }
    }
}
