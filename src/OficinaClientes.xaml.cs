/*
 * Lists the workshop clients from the OficinaClientes table, filters them locally as the user
 * types, and lets the user create, edit or delete a client through form fields bound to the
 * selected grid row. Each database change opens its own connection with Conexao.Abrir. Only after
 * the change succeeds does it write an audit entry and reload the whole table with Carregar. The
 * grid shows the DataTable's DefaultView, so the search filter runs in memory and does not query
 * the database again.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
namespace Transportadora_1
{
    public partial class OficinaClientes : Window
    {
        /// <summary>
        /// Holds the last full load. It is replaced on every Carregar and filtered only through its
        /// DefaultView.
        /// </summary>
        private DataTable tabela;
        public OficinaClientes()
        {
            InitializeComponent();
            Carregar();
        }
        private void Carregar()
        {
            using (var con = Conexao.Abrir())
                using (var da = new MySqlDataAdapter(@"
                SELECT Id,Nome,NIF,Telefone,Email,Morada,CodigoPostal,Localidade,Observacoes,Ativo
                FROM OficinaClientes
                ORDER BY Nome;", con))
                {
                    // A new table on each load drops rows deleted elsewhere. The filter must then
                    // be reapplied to the new view.
                    tabela = new DataTable();
                    da.Fill(tabela);
                    AplicarFiltro();
                }
        }
        private void AplicarFiltro()
        {
            // Typing can raise TextChanged before the first load, so there is nothing to filter
            // yet.
            if (tabela == null) return;
            string f = Escapar(txtPesquisar == null ? "" : txtPesquisar.Text);
            // An empty filter shows every row. For example, typing "Silva" keeps rows whose name,
            // NIF, phone or email contains "Silva".
            tabela.DefaultView.RowFilter = string.IsNullOrWhiteSpace(f) ? "" : "Nome LIKE '%" + f + "%' OR NIF LIKE '%" + f + "%' OR Telefone LIKE '%" + f + "%' OR Email LIKE '%" + f + "%'";
            gridClientes.ItemsSource = tabela.DefaultView;
        }
        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e) { AplicarFiltro(); }
        private void btnNovo_Click(object sender, RoutedEventArgs e) { Limpar(); }
        private void btnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // An empty or blank name stops the save before any connection is opened.
            string nome = (txtNome.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nome)) { MessageBox.Show("Informe o nome do cliente."); return; }
            try
            {
                using (var con = Conexao.Abrir())
                    using (var cmd = new MySqlCommand(@"
                    INSERT INTO OficinaClientes
                    (Nome,NIF,Telefone,Email,Morada,CodigoPostal,Localidade,Observacoes,Ativo)
                    VALUES
                    (@Nome,@NIF,@Telefone,@Email,@Morada,@CodigoPostal,@Localidade,@Observacoes,@Ativo);", con))
                    {
                        Parametros(cmd, nome);
                        cmd.ExecuteNonQuery();
                    }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show("Não foi possível guardar o cliente.\n\n" + ex.Message);
                // Returning here skips the audit entry and the reload, so a failed insert leaves
                // the typed form data in place.
                return;
            }
            AuditoriaService.Registar("Oficina", "CRIAR CLIENTE", "Cliente oficina criado | " + nome);
            // The reload comes before Limpar, so the grid shows the new row and the form is left
            // ready for another client.
            Carregar(); Limpar();
        }
        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            var row = gridClientes.SelectedItem as DataRowView;
            if (row == null) { MessageBox.Show("Selecione um cliente."); return; }
            string nome = (txtNome.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nome)) { MessageBox.Show("Informe o nome do cliente."); return; }
            // The Id comes from the grid row while the values come from the form fields. Selecting
            // a row first fills those fields through SelectionChanged.
            int id = Convert.ToInt32(row["Id"]);
            try
            {
                using (var con = Conexao.Abrir())
                    using (var cmd = new MySqlCommand(@"
                    UPDATE OficinaClientes SET
                        Nome=@Nome,NIF=@NIF,Telefone=@Telefone,Email=@Email,Morada=@Morada,
                        CodigoPostal=@CodigoPostal,Localidade=@Localidade,Observacoes=@Observacoes,Ativo=@Ativo
                    WHERE Id=@Id;", con))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        // Parameters are matched by name, so adding @Id before the others is
                        // harmless.
                        Parametros(cmd, nome);
                        cmd.ExecuteNonQuery();
                    }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show("Não foi possível atualizar o cliente.\n\n" + ex.Message);
                return;
            }
            AuditoriaService.Registar("Oficina", "EDITAR CLIENTE", "Cliente oficina editado | ID: " + id + " | " + nome);
            // Limpar is not called, so the edited values stay in the form after the reload.
            Carregar();
        }
        private void btnEliminar_Click(object sender, RoutedEventArgs e)
        {
            var row = gridClientes.SelectedItem as DataRowView;
            if (row == null) { MessageBox.Show("Selecione um cliente."); return; }
            int id = Convert.ToInt32(row["Id"]);
            // The name is read before the delete and reload, because the row view no longer
            // belongs to the loaded table after Carregar.
            string nome = Convert.ToString(row["Nome"]);
            if (MessageBox.Show("Eliminar o cliente selecionado?", "Oficina", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                using (var con = Conexao.Abrir())
                    using (var cmd = new MySqlCommand("DELETE FROM OficinaClientes WHERE Id=@Id;", con))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.ExecuteNonQuery();
                    }
            }
            catch (MySqlException ex)
            {
                // 1451 is the refused delete of a row still referenced; any other error is shown
                // as it is.
                MessageBox.Show(ex.Number == 1451
                    ? "Não é possível eliminar este cliente porque está associado a uma viatura ou orçamento. Pode desativá-lo."
                    : "Não foi possível eliminar o cliente.\n\n" + ex.Message);
                return;
            }
            AuditoriaService.Registar("Oficina", "ELIMINAR CLIENTE", "Cliente oficina eliminado | " + nome);
            Carregar(); Limpar();
        }
        private void gridClientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = gridClientes.SelectedItem as DataRowView;
            // A cleared selection, as set by Limpar or by a reload, leaves the form fields as they
            // are.
            if (row == null) return;
            txtNome.Text = Convert.ToString(row["Nome"]);
            txtNif.Text = Convert.ToString(row["NIF"]);
            txtTelefone.Text = Convert.ToString(row["Telefone"]);
            txtEmail.Text = Convert.ToString(row["Email"]);
            txtMorada.Text = Convert.ToString(row["Morada"]);
            txtCodigoPostal.Text = Convert.ToString(row["CodigoPostal"]);
            txtLocalidade.Text = Convert.ToString(row["Localidade"]);
            // Convert.ToString turns DBNull columns into empty text, so optional fields show
            // blank.
            txtObservacoes.Text = Convert.ToString(row["Observacoes"]);
            chkAtivo.IsChecked = Convert.ToBoolean(row["Ativo"]);
        }
        /// <summary>
        /// Shared by insert and update so both write the same column set. Every optional text goes
        /// through Db.
        /// </summary>
        private void Parametros(MySqlCommand cmd, string nome)
        {
            cmd.Parameters.AddWithValue("@Nome", nome);
            cmd.Parameters.AddWithValue("@NIF", Db(txtNif.Text));
            cmd.Parameters.AddWithValue("@Telefone", Db(txtTelefone.Text));
            cmd.Parameters.AddWithValue("@Email", Db(txtEmail.Text));
            cmd.Parameters.AddWithValue("@Morada", Db(txtMorada.Text));
            cmd.Parameters.AddWithValue("@CodigoPostal", Db(txtCodigoPostal.Text));
            cmd.Parameters.AddWithValue("@Localidade", Db(txtLocalidade.Text));
            cmd.Parameters.AddWithValue("@Observacoes", Db(txtObservacoes.Text));
            // An indeterminate checkbox (null) is stored as inactive.
            cmd.Parameters.AddWithValue("@Ativo", chkAtivo.IsChecked == true);
        }
        private void Limpar()
        {
            gridClientes.SelectedItem = null;
            txtNome.Clear(); txtNif.Clear(); txtTelefone.Clear(); txtEmail.Clear();
            txtMorada.Clear(); txtCodigoPostal.Clear(); txtLocalidade.Clear(); txtObservacoes.Clear();
            // New clients default to active.
            chkAtivo.IsChecked = true;
            txtNome.Focus();
        }
        /// <summary>
        /// Blank text is stored as NULL rather than an empty string. Other text is trimmed, so "
        /// 123 " becomes "123".
        /// </summary>
        private static object Db(string s) { return string.IsNullOrWhiteSpace(s) ? (object)DBNull.Value : s.Trim(); }
        /// <summary>
        /// Escapes the search text for a DataView LIKE filter. Quotes are doubled, and the
        /// wildcards % and * are wrapped in brackets so they match literally. "[" is replaced
        /// first; otherwise the brackets added for % and * would be escaped again. For example,
        /// "50%" becomes "50[%]".
        /// </summary>
        private static string Escapar(string s) { return (s ?? "").Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]"); }
        private void btnFechar_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
