/*
 * Lets the user create, edit, delete, search and export workshop quotes, each tied to a
 * maintenance record whose vehicle supplies the customer details and whose total becomes the
 * subtotal. The constructor loads two DataTables: maintenances for the combo box and quotes for
 * the grid, which AplicarFiltro filters in memory. Picking a grid row copies it into the form and
 * stores its Id in orcamentoSelecionadoId, which edit and delete require and the reset clears.
 * Insert and update both bind parameters through Preencher, write an audit entry only after the
 * command succeeds, then reload the grid from the database.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
using Microsoft.Win32;

namespace Transportadora_1
{
    public partial class OficinaOrcamentos : Window
    {
        /// <summary>
        /// Quote rows including the computed Numero and Total columns; stays null until Carregar
        /// runs, which is why AplicarFiltro checks it.
        /// </summary>
        private DataTable tabela;
        /// <summary>
        /// Maintenance rows bound to cmbManutencao; each row also carries the vehicle owner's
        /// contact fields and client id that Preencher copies into a quote.
        /// </summary>
        private DataTable manutencoes;
        /// <summary>
        /// Id of the quote loaded from the grid; null means no quote is selected, so edit and
        /// delete refuse to run.
        /// </summary>
        private int? orcamentoSelecionadoId;

        public OficinaOrcamentos()
        {
            InitializeComponent();
            dpData.SelectedDate = DateTime.Today;
            // Default validity is fifteen days after today.
            dpValidade.SelectedDate = DateTime.Today.AddDays(15);
            cmbEstado.SelectedIndex = 0;
            // Maintenances are loaded first so the combo box already has items when a grid
            // selection sets its SelectedValue.
            CarregarManutencoes();
            Carregar();
            // With empty subtotal and discount fields Ler returns zero for both, so the total
            // starts at zero.
            AtualizarValores();
        }

        private void CarregarManutencoes()
        {
            // The inner join leaves out maintenances with no matching vehicle; the display column
            // joins plate, entry date as day/month/year and type, using empty text when Tipo is
            // NULL, newest entries first.
            using (MySqlConnection c = Conexao.Abrir())
            using (MySqlDataAdapter a = new MySqlDataAdapter(@"
                SELECT M.Id, M.ValorTotal, V.Matricula, V.Proprietario, V.NIF, V.Telefone, V.Email,
                       V.OficinaClienteId,
                       CONCAT(V.Matricula, ' | ', DATE_FORMAT(M.DataEntrada, '%d/%m/%Y'), ' | ', IFNULL(M.Tipo, '')) AS DescricaoExibicao
                FROM OficinaManutencoes M
                INNER JOIN OficinaViaturas V ON V.Id=M.OficinaViaturaId
                ORDER BY M.DataEntrada DESC, M.Id DESC;", c))
            {
                manutencoes = new DataTable();
                a.Fill(manutencoes);
                // Binding the DefaultView makes SelectedItem a DataRowView, which the handlers and
                // save methods cast to.
                cmbManutencao.ItemsSource = manutencoes.DefaultView;
            }
        }

        private void Carregar()
        {
            // Numero pads the Id to six digits, so Id 42 becomes ORC-000042, and Total is subtotal
            // minus discount computed by the query; quotes whose maintenance or vehicle row is
            // missing are not listed.
            using (MySqlConnection c = Conexao.Abrir())
            using (MySqlDataAdapter a = new MySqlDataAdapter(@"
                SELECT O.Id,
                       CONCAT('ORC-', LPAD(O.Id, 6, '0')) AS Numero,
                       O.OficinaManutencaoId,O.OficinaClienteId,O.NomeCliente,O.NIF,O.Telefone,O.Email,
                       O.DataOrcamento,O.Validade,O.Estado,O.Subtotal,O.Desconto,
(O.Subtotal - O.Desconto) AS Total,O.Observacoes,
                       V.Matricula
                FROM OficinaOrcamentos O
                INNER JOIN OficinaManutencoes M ON M.Id=O.OficinaManutencaoId
                INNER JOIN OficinaViaturas V ON V.Id=M.OficinaViaturaId
                ORDER BY O.Id DESC;", c))
            {
                tabela = new DataTable();
                a.Fill(tabela);
                // Reapplies the current search text to the freshly loaded table and rebinds the
                // grid.
                AplicarFiltro();
            }
        }

        private void cmbManutencao_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView r = cmbManutencao.SelectedItem as DataRowView;
            // Null when the selection is cleared, as the form reset does, so nothing is copied
            // then.
            if (r == null) return;

            txtCliente.Text = Convert.ToString(r["Proprietario"]);
            // The text box only displays the maintenance total; saving reads ValorTotal from the
            // row again.
            txtSubtotal.Text = Convert.ToDecimal(r["ValorTotal"]).ToString("N2");

            AtualizarValores();
        }
private void txtDesconto_TextChanged(object sender, TextChangedEventArgs e) => AtualizarValores();

        private void AtualizarValores()
        {
            // TextChanged can fire while InitializeComponent is still creating controls, so
            // txtTotal may not exist yet.
            if (txtTotal == null) return;

            decimal subtotal = Ler(txtSubtotal == null ? "" : txtSubtotal.Text);
            decimal desconto = Ler(txtDesconto == null ? "" : txtDesconto.Text);
            // A negative discount counts as zero and the total is clamped at zero: subtotal 100
            // with discount 15.5 shows 84.50, with discount 120 shows 0.00.
            if (desconto < 0) desconto = 0;

            txtTotal.Text = Math.Max(0, subtotal - desconto).ToString("N2") + " €";
        }
private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the Id makes a following edit refuse until another grid row is chosen.
            orcamentoSelecionadoId = null;
            gridOrcamentos.SelectedItem = null;
            // Fires cmbManutencao_SelectionChanged, which returns early because nothing is
            // selected.
            cmbManutencao.SelectedItem = null;
            txtCliente.Clear();
            txtSubtotal.Clear();
            txtDesconto.Text = "0";
            txtObservacoes.Clear();
            dpData.SelectedDate = DateTime.Today;
            dpValidade.SelectedDate = DateTime.Today.AddDays(15);
            cmbEstado.SelectedIndex = 0;
            AtualizarValores();
        }

        /// <summary>
        /// Always inserts a new quote, even while an existing one is selected in the grid.
        /// </summary>
        private void btnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (cmbManutencao.SelectedValue == null) { MessageBox.Show("Selecione a manutenção."); return; }
            if (!dpData.SelectedDate.HasValue) { MessageBox.Show("Informe a data do orçamento."); return; }
            DataRowView r = cmbManutencao.SelectedItem as DataRowView;
            // The subtotal comes from the maintenance row, not from the text box.
            decimal subtotal = Convert.ToDecimal(r["ValorTotal"]);
            decimal desconto = Ler(txtDesconto.Text);
            // The discount must lie between zero and the subtotal inclusive: with subtotal 200, a
            // discount of 200 is accepted (total 0) and 200.01 is rejected.
            if (desconto < 0 || desconto > subtotal) { MessageBox.Show("O desconto deve estar entre 0 e o subtotal."); return; }

            try
            {
                using (MySqlConnection c = Conexao.Abrir())
                using (MySqlCommand cmd = new MySqlCommand(@"
                    INSERT INTO OficinaOrcamentos
                    (OficinaManutencaoId,OficinaClienteId,NomeCliente,NIF,Telefone,Email,DataOrcamento,Validade,Estado,Subtotal,Desconto,Observacoes)
                    VALUES
                    (@M,@C,@Nome,@NIF,@Telefone,@Email,@Data,@Validade,@Estado,@Subtotal,@Desconto,@Obs);", c))
                {
                    Preencher(cmd, r, subtotal, desconto);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (MySqlException ex)
            {
                // Returning here skips the audit entry and the reload, so nothing is logged for a
                // failed insert.
                MessageBox.Show("Não foi possível guardar o orçamento.\n\n" + ex.Message);
                return;
            }
            // The new quote's Id is not read back, so the audit entry names the maintenance Id and
            // owner instead.
            AuditoriaService.Registar("Oficina", "CRIAR ORÇAMENTO", "Orçamento criado | Manutenção ID: " + r["Id"] + " | Cliente: " + r["Proprietario"]);
            Carregar();
        }

        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (!orcamentoSelecionadoId.HasValue) { MessageBox.Show("Selecione um orçamento."); return; }
            // Without a selected maintenance the edit stops with no message.
            if (cmbManutencao.SelectedValue == null) return;
            if (!dpData.SelectedDate.HasValue) { MessageBox.Show("Informe a data do orçamento."); return; }
            DataRowView r = cmbManutencao.SelectedItem as DataRowView;
            decimal subtotal = Convert.ToDecimal(r["ValorTotal"]);
            decimal desconto = Ler(txtDesconto.Text);
            if (desconto < 0 || desconto > subtotal) { MessageBox.Show("O desconto deve estar entre 0 e o subtotal."); return; }

            try
            {
                using (MySqlConnection c = Conexao.Abrir())
                using (MySqlCommand cmd = new MySqlCommand(@"
                    UPDATE OficinaOrcamentos SET
                        OficinaManutencaoId=@M,OficinaClienteId=@C,NomeCliente=@Nome,NIF=@NIF,Telefone=@Telefone,Email=@Email,
                        DataOrcamento=@Data,Validade=@Validade,Estado=@Estado,Subtotal=@Subtotal,Desconto=@Desconto,Observacoes=@Obs
                    WHERE Id=@Id;", c))
                {
                    // Parameters are bound by name, so adding @Id before the shared ones does not
                    // affect the statement.
                    cmd.Parameters.AddWithValue("@Id", orcamentoSelecionadoId.Value);
                    Preencher(cmd, r, subtotal, desconto);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show("Não foi possível atualizar o orçamento.\n\n" + ex.Message);
                return;
            }
            AuditoriaService.Registar("Oficina", "EDITAR ORÇAMENTO", "Orçamento editado | ID: " + orcamentoSelecionadoId.Value);
            Carregar();
        }

        /// <summary>
        /// Binds every parameter shared by insert and update; customer name, NIF, phone and email
        /// come from the maintenance's vehicle row, not from txtCliente.
        /// </summary>
        private void Preencher(MySqlCommand cmd, DataRowView m, decimal subtotal, decimal desconto)
        {
            cmd.Parameters.AddWithValue("@M", Convert.ToInt32(m["Id"]));
            // The vehicle's client id may be NULL; it is passed as DBNull instead of being
            // converted.
            cmd.Parameters.AddWithValue("@C", m["OficinaClienteId"] == DBNull.Value ? DBNull.Value : (object)Convert.ToInt32(m["OficinaClienteId"]));
            // Db stores blank values as NULL and trims the rest.
            cmd.Parameters.AddWithValue("@Nome", Db(Convert.ToString(m["Proprietario"])));
            cmd.Parameters.AddWithValue("@NIF", Db(Convert.ToString(m["NIF"])));
            cmd.Parameters.AddWithValue("@Telefone", Db(Convert.ToString(m["Telefone"])));
            cmd.Parameters.AddWithValue("@Email", Db(Convert.ToString(m["Email"])));
            // Callers have already checked that a date is selected; the time part is dropped.
            cmd.Parameters.AddWithValue("@Data", dpData.SelectedDate.Value.Date);
            cmd.Parameters.AddWithValue("@Validade", dpValidade.SelectedDate.HasValue ? (object)dpValidade.SelectedDate.Value.Date : DBNull.Value);
            // The state is stored as the text of the selected ComboBoxItem, which the constructor
            // and the form reset ensure is set by selecting index 0.
            cmd.Parameters.AddWithValue("@Estado", ((ComboBoxItem)cmbEstado.SelectedItem).Content.ToString());
            cmd.Parameters.AddWithValue("@Subtotal", subtotal);
            cmd.Parameters.AddWithValue("@Desconto", desconto);
            cmd.Parameters.AddWithValue("@Obs", Db(txtObservacoes.Text));
        }

        private void btnEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (!orcamentoSelecionadoId.HasValue) { MessageBox.Show("Selecione um orçamento."); return; }
            // Only an explicit Yes continues to the delete.
            if (MessageBox.Show("Eliminar o orçamento selecionado?", "Oficina", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                using (MySqlConnection c = Conexao.Abrir())
                using (MySqlCommand cmd = new MySqlCommand("DELETE FROM OficinaOrcamentos WHERE Id=@Id;", c))
                {
                    cmd.Parameters.AddWithValue("@Id", orcamentoSelecionadoId.Value);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show("Não foi possível eliminar o orçamento.\n\n" + ex.Message);
                return;
            }
            AuditoriaService.Registar("Oficina", "ELIMINAR ORÇAMENTO", "Orçamento eliminado | ID: " + orcamentoSelecionadoId.Value);
            // Resets the form, passing nulls since the handler uses neither argument; this clears
            // orcamentoSelecionadoId only after the audit entry has used it.
            btnNovo_Click(null, null);
            Carregar();
        }

        private void gridOrcamentos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView r = gridOrcamentos.SelectedItem as DataRowView;
            if (r == null) return;

            orcamentoSelecionadoId = Convert.ToInt32(r["Id"]);
            // Changing SelectedValue can fire cmbManutencao_SelectionChanged, which overwrites
            // client and subtotal from the maintenance, so the next lines must run afterwards to
            // restore the quote's stored values.
            cmbManutencao.SelectedValue = Convert.ToInt32(r["OficinaManutencaoId"]);
            txtCliente.Text = Convert.ToString(r["NomeCliente"]);
            txtSubtotal.Text = Convert.ToDecimal(r["Subtotal"]).ToString("N2");
            // Shown with two decimals; Ler parses this text back when saving.
            txtDesconto.Text = Convert.ToDecimal(r["Desconto"]).ToString("N2");
            dpData.SelectedDate = Convert.ToDateTime(r["DataOrcamento"]);
            dpValidade.SelectedDate = r["Validade"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["Validade"]);
            txtObservacoes.Text = Convert.ToString(r["Observacoes"]);
            string estado = Convert.ToString(r["Estado"]);
            // Matches the stored state case-insensitively; if no item matches, the previous state
            // selection stays.
            foreach (ComboBoxItem item in cmbEstado.Items)
                if (string.Equals(Convert.ToString(item.Content), estado, StringComparison.OrdinalIgnoreCase)) { cmbEstado.SelectedItem = item; break; }
            AtualizarValores();
        }

        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e) => AplicarFiltro();

        private void AplicarFiltro()
        {
            if (tabela == null) return;
            // Escapar quotes the text so it can sit inside the RowFilter LIKE literals.
            string s = Escapar(txtPesquisar == null ? "" : txtPesquisar.Text);
            // An empty filter shows every row; otherwise the text may appear anywhere in number,
            // plate, client or state, so 000042 matches ORC-000042.
            tabela.DefaultView.RowFilter = string.IsNullOrWhiteSpace(s) ? ""
                : "Numero LIKE '%" + s + "%' OR Matricula LIKE '%" + s + "%' OR NomeCliente LIKE '%" + s + "%' OR Estado LIKE '%" + s + "%'";
            gridOrcamentos.ItemsSource = tabela.DefaultView;
        }

        private void btnPdf_Click(object sender, RoutedEventArgs e)
        {
            // Exports the grid row, that is the last saved values, not unsaved edits in the form.
            DataRowView r = gridOrcamentos.SelectedItem as DataRowView;
            if (r == null) { MessageBox.Show("Selecione um orçamento."); return; }

            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "Documento PDF (*.pdf)|*.pdf",
                FileName = Convert.ToString(r["Numero"]) + "_" + Convert.ToString(r["Matricula"]).Replace("-", "_") + ".pdf"
            };
            if (dialog.ShowDialog() != true) return;

            string printerName = "";
            // Looks for the platform's PDF printer by name, ignoring case.
            foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                if (string.Equals(p, "Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase)) { printerName = p; break; }
            if (printerName == "") { MessageBox.Show("Não foi encontrada a impressora 'Microsoft Print to PDF'."); return; }

            using (System.Drawing.Printing.PrintDocument doc = new System.Drawing.Printing.PrintDocument())
            {
                doc.PrinterSettings.PrinterName = printerName;
                // Printing to a file sends the output to the path chosen in the dialog.
                doc.PrinterSettings.PrintToFile = true;
                doc.PrinterSettings.PrintFileName = dialog.FileName;
                doc.PrintPage += (s, a) =>
                {
                    using (System.Drawing.Font title = new System.Drawing.Font("Segoe UI", 17, System.Drawing.FontStyle.Bold))
                    using (System.Drawing.Font bold = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold))
                    using (System.Drawing.Font normal = new System.Drawing.Font("Segoe UI", 10))
                    {
                        // Lines start at the top-left margin and y advances by fixed amounts after
                        // each one.
                        float x = a.MarginBounds.Left, y = a.MarginBounds.Top;
                        a.Graphics.DrawString("CALLETRO - ORÇAMENTO OFICINA", title, System.Drawing.Brushes.Black, x, y);
                        y += 42;
                        a.Graphics.DrawString("Orçamento: " + r["Numero"], bold, System.Drawing.Brushes.Black, x, y);
                        y += 25;
                        a.Graphics.DrawString("Data: " + Convert.ToDateTime(r["DataOrcamento"]).ToString("dd/MM/yyyy") +
                            "   Validade: " + (r["Validade"] == DBNull.Value ? "-" : Convert.ToDateTime(r["Validade"]).ToString("dd/MM/yyyy")), normal, System.Drawing.Brushes.Black, x, y);
                        y += 24;
                        a.Graphics.DrawString("Cliente: " + r["NomeCliente"], normal, System.Drawing.Brushes.Black, x, y);
                        y += 22;
                        a.Graphics.DrawString("NIF: " + r["NIF"] + "   Telefone: " + r["Telefone"] + "   Email: " + r["Email"], normal, System.Drawing.Brushes.Black, x, y);
                        y += 22;
                        a.Graphics.DrawString("Viatura: " + r["Matricula"], normal, System.Drawing.Brushes.Black, x, y);
                        y += 35;
                        a.Graphics.DrawString("Subtotal: " + Convert.ToDecimal(r["Subtotal"]).ToString("N2") + " €", bold, System.Drawing.Brushes.Black, x, y);
                        y += 24;
                        a.Graphics.DrawString("Desconto: " + Convert.ToDecimal(r["Desconto"]).ToString("N2") + " €", normal, System.Drawing.Brushes.Black, x, y);
                        y += 24;
                        a.Graphics.DrawString("TOTAL: " + Convert.ToDecimal(r["Total"]).ToString("N2") + " €", title, System.Drawing.Brushes.Black, x, y);
                        y += 40;
                        a.Graphics.DrawString("Estado: " + r["Estado"], normal, System.Drawing.Brushes.Black, x, y);
                        y += 26;
                        // Observations are drawn into a rectangle as wide as the margins and 120
                        // units tall, so long text wraps and anything beyond that height is cut
                        // off.
                        a.Graphics.DrawString("Observações: " + Convert.ToString(r["Observacoes"]), normal, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(x, y, a.MarginBounds.Width, 120));
                        // The whole quote fits on a single page.
                        a.HasMorePages = false;
                    }
                };
                // Print raises PrintPage, which draws the page using the fonts created inside the
                // handler.
                doc.Print();
            }
            AuditoriaService.Registar("Oficina", "ORÇAMENTO PDF", "Orçamento exportado | " + r["Numero"]);
            MessageBox.Show("Orçamento exportado com sucesso.");
        }

        /// <summary>
        /// Parses a displayed amount after removing the euro suffix: first with the current culture
        /// and the style from FormatoNumero.Estilo, then invariantly with commas turned into dots,
        /// so 12,50 falls back to 12.50; text that fails both parses becomes zero.
        /// </summary>
        private static decimal Ler(string s)
        {
            decimal n;
            string texto = (s ?? "").Replace(" €", "").Trim();
            if (decimal.TryParse(texto, FormatoNumero.Estilo(texto), System.Globalization.CultureInfo.CurrentCulture, out n)) return n;
            if (decimal.TryParse((s ?? "").Replace(" €", "").Replace(",", ".").Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out n)) return n;
            return 0;
        }

        private static object Db(string s) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : (object)s.Trim();
        /// <summary>
        /// Doubles single quotes for the filter's string literal and wraps brackets, percent and
        /// asterisk in brackets so LIKE matches them literally.
        /// </summary>
        private static string Escapar(string s) => (s ?? "").Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
        private void btnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
