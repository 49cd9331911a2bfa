/*
 * Shows one audit record read-only. The constructor takes a DataRowView and fills eight text boxes
 * from named columns through two helpers. When the row is null, it leaves the window empty and
 * closes it. Both helpers return an empty string for a missing column or a DBNull value, so a view
 * that lacks some of these columns still opens.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Transportadora_1
{
    public partial class DetalhesAuditoria : Window
    {
        public DetalhesAuditoria(System.Data.DataRowView registo)
        {
            InitializeComponent();

            // A null row skips loading, so the field helpers never receive null, and closes the
            // window from Loaded, once the caller has shown it.
            if (registo == null)
            {
                MessageBox.Show(
                    "O registo da auditoria não foi encontrado.",
                    "Auditoria",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                Loaded += (s, e) => Close();
                return;
            }

            CarregarDetalhes(registo);
        }

        private void CarregarDetalhes(System.Data.DataRowView registo)
        {
            txtId.Text = ObterTexto(registo, "Id");
            txtDataHora.Text = ObterDataHora(registo, "DataHora");
            txtUtilizador.Text = ObterTexto(registo, "NomeUsuario");
            txtPerfil.Text = ObterTexto(registo, "Perfil");
            txtModulo.Text = ObterTexto(registo, "Modulo");
            txtOperacao.Text = ObterTexto(registo, "Operacao");
            txtComputador.Text = ObterTexto(registo, "Computador");
            txtDescricao.Text = ObterTexto(registo, "Descricao");
        }

        /// <summary>
        /// Returns the column's value through ToString, or an empty string when the table has no
        /// such column or the cell is DBNull. Contains is checked first because indexing a
        /// DataRowView by a missing column name throws.
        /// </summary>
        private string ObterTexto(System.Data.DataRowView registo, string coluna)
        {
            if (registo.Row.Table.Columns.Contains(coluna) && registo[coluna] != DBNull.Value)
            {
                return registo[coluna].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses the value's string form with the current culture and reformats it as
        /// day/month/year with 24-hour time. Text that does not parse as a date is shown unchanged,
        /// just as stored.
        /// </summary>
        private string ObterDataHora(System.Data.DataRowView registo, string coluna)
        {
            if (!registo.Row.Table.Columns.Contains(coluna) || registo[coluna] == DBNull.Value)
            {
                return string.Empty;
            }

            DateTime dataHora;

            if (DateTime.TryParse(registo[coluna].ToString(), out dataHora))
            {
                return dataHora.ToString("dd/MM/yyyy HH:mm:ss");
            }

            return registo[coluna].ToString();
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
