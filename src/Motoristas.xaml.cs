/*
 * Maintains the drivers table. Carregar reads every row into the tabela field, and the search box
 * filters those rows in memory through the DataTable's DefaultView. The form is filled from the
 * selected grid row, and Parametros sends it back for both INSERT and UPDATE, so the two commands
 * share one parameter set. Every write first needs Sessao.PermMotoristasEditar, is logged through
 * AuditoriaService once it succeeds, and is followed by a full reload.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
namespace Transportadora_1
{
    public partial class Motoristas : Window
    {
        /// <summary>
        /// Holds the rows of the last reload. Filtering never queries the database again, so rows
        /// written elsewhere appear only after the next Carregar.
        /// </summary>
        private DataTable tabela;
        public Motoristas()
        {
            InitializeComponent();
            Carregar();
        }
        private void Carregar()
        {
            using (var con = Conexao.Abrir())
                using (var da = new MySqlDataAdapter(@"
                SELECT Id,Nome,CPF,Telefone,Endereco,NumeroCNH,CategoriaCNH,ValidadeCNH,Estado
                FROM Motoristas
                ORDER BY Nome;", con))
                {
                    // Each reload builds a new table, which discards the old DefaultView and its
                    // filter; AplicarFiltro then reapplies the current search text and rebinds the
                    // grid.
                    tabela = new DataTable();
                    da.Fill(tabela);
                    AplicarFiltro();
                }
        }
        private void AplicarFiltro()
        {
            // Guards any call made before Carregar has filled the table.
            if (tabela == null) return;
            string f = Escapar(txtPesquisar == null ? "" : txtPesquisar.Text);
            // Whitespace-only search text clears the filter. Otherwise the term is matched
            // anywhere in Nome, CPF, Telefone, NumeroCNH or Estado, so typing 12 shows each driver
            // with "12" in any of those columns. Endereco and CategoriaCNH are not searched.
            tabela.DefaultView.RowFilter = string.IsNullOrWhiteSpace(f) ? "" : "Nome LIKE '%" + f + "%' OR CPF LIKE '%" + f + "%' OR Telefone LIKE '%" + f + "%' OR NumeroCNH LIKE '%" + f + "%' OR Estado LIKE '%" + f + "%'";
            gridMotoristas.ItemsSource = tabela.DefaultView;
        }
        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e) { AplicarFiltro(); }
        private void btnNovo_Click(object sender, RoutedEventArgs e) { Limpar(); }
        private void btnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // When Verificar returns false, the handler stops before reading the form or opening a
            // connection.
            if (!Permissao.Verificar(Sessao.PermMotoristasEditar, "Motoristas")) return;
            string nome = (txtNome.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nome)) { MessageBox.Show("Informe o nome do motorista."); return; }
            using (var con = Conexao.Abrir())
                using (var cmd = new MySqlCommand(@"
                INSERT INTO Motoristas
                (Nome,CPF,Telefone,Endereco,NumeroCNH,CategoriaCNH,ValidadeCNH,Estado)
                VALUES
                (@Nome,@CPF,@Telefone,@Endereco,@NumeroCNH,@CategoriaCNH,@ValidadeCNH,@Estado);", con))
                {
                    Parametros(cmd, nome);
                    cmd.ExecuteNonQuery();
                }
            AuditoriaService.Registar("Motoristas", "INSERIR", "Motorista criado | " + nome);
            // Limpar runs after the reload and leaves the form blank for the next new driver;
            // editing, by contrast, keeps the form as it is.
            Carregar(); Limpar();
        }
        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermMotoristasEditar, "Motoristas")) return;
            var row = gridMotoristas.SelectedItem as DataRowView;
            if (row == null) { MessageBox.Show("Selecione um motorista."); return; }
            string nome = (txtNome.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nome)) { MessageBox.Show("Informe o nome do motorista."); return; }
            // Only the Id comes from the selected row; every value written comes from the form
            // fields.
            int id = Convert.ToInt32(row["Id"]);
            using (var con = Conexao.Abrir())
                using (var cmd = new MySqlCommand(@"
                UPDATE Motoristas SET
                    Nome=@Nome,CPF=@CPF,Telefone=@Telefone,Endereco=@Endereco,NumeroCNH=@NumeroCNH,
                    CategoriaCNH=@CategoriaCNH,ValidadeCNH=@ValidadeCNH,Estado=@Estado
                WHERE Id=@Id;", con))
                {
                    cmd.Parameters.AddWithValue("@Id", id);
                    Parametros(cmd, nome);
                    cmd.ExecuteNonQuery();
                }
            AuditoriaService.Registar("Motoristas", "EDITAR", "Motorista editado | ID: " + id + " | " + nome);
            Carregar();
        }
        private void btnEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermMotoristasEditar, "Motoristas")) return;
            var row = gridMotoristas.SelectedItem as DataRowView;
            if (row == null) { MessageBox.Show("Selecione um motorista."); return; }
            int id = Convert.ToInt32(row["Id"]);
            // These are read before the delete because Carregar replaces the table afterwards, and
            // the audit entry still needs them.
            string nome = Convert.ToString(row["Nome"]);
            if (MessageBox.Show("Eliminar o motorista selecionado?", "Motoristas", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                using (var con = Conexao.Abrir())
                    using (var cmd = new MySqlCommand("DELETE FROM Motoristas WHERE Id=@Id;", con))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.ExecuteNonQuery();
                    }
            }
            catch (MySqlException ex)
            {
                // Any MySqlException from the delete is shown and the handler returns, so no audit
                // entry is written and the list is not reloaded. Other exceptions are not caught
                // here.
                MessageBox.Show("Não foi possível eliminar o motorista.\n\n" + ex.Message, "Motoristas", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            AuditoriaService.Registar("Motoristas", "ELIMINAR", "Motorista eliminado | ID: " + id + " | " + nome);
            Carregar(); Limpar();
        }
        private void btnAjudantes_Click(object sender, RoutedEventArgs e)
        {
            Ajudantes janela = new Ajudantes();
            // Owner ties the window to this one, so it stays above it and closes with it. Show
            // keeps both windows usable, and each click opens another instance.
            janela.Owner = this;
            janela.Show();
        }
        private void gridMotoristas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = gridMotoristas.SelectedItem as DataRowView;
            if (row == null) return;
            txtNome.Text = Convert.ToString(row["Nome"]);
            txtCpf.Text = Convert.ToString(row["CPF"]);
            txtTelefone.Text = Convert.ToString(row["Telefone"]);
            txtEndereco.Text = Convert.ToString(row["Endereco"]);
            txtNumeroCnh.Text = Convert.ToString(row["NumeroCNH"]);
            txtCategoriaCnh.Text = Convert.ToString(row["CategoriaCNH"]);
            // A NULL date leaves the picker empty instead of reaching Convert.ToDateTime.
            dpValidadeCnh.SelectedDate = row["ValidadeCNH"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["ValidadeCNH"]);
            // Only an exact, case-sensitive "Inativo" selects the second item; any other value,
            // NULL included, selects the first.
            cmbEstado.SelectedIndex = Convert.ToString(row["Estado"]) == "Inativo" ? 1 : 0;
        }
        private void Parametros(MySqlCommand cmd, string nome)
        {
            cmd.Parameters.AddWithValue("@Nome", nome);
            cmd.Parameters.AddWithValue("@CPF", Db(txtCpf.Text));
            cmd.Parameters.AddWithValue("@Telefone", Db(txtTelefone.Text));
            cmd.Parameters.AddWithValue("@Endereco", Db(txtEndereco.Text));
            cmd.Parameters.AddWithValue("@NumeroCNH", Db(txtNumeroCnh.Text));
            cmd.Parameters.AddWithValue("@CategoriaCNH", Db(txtCategoriaCnh.Text));
            // Date drops any time part, so only the day is stored.
            cmd.Parameters.AddWithValue("@ValidadeCNH", dpValidadeCnh.SelectedDate.HasValue ? (object)dpValidadeCnh.SelectedDate.Value.Date : DBNull.Value);
            // The stored Estado is the Content text of the selected item, so the cast needs an
            // item to be selected.
            cmd.Parameters.AddWithValue("@Estado", ((ComboBoxItem)cmbEstado.SelectedItem).Content.ToString());
        }
        private void Limpar()
        {
            // Dropping the selection first makes Editar and Eliminar ask for a row until one is
            // picked again; the SelectionChanged this raises returns at once on the null row.
            gridMotoristas.SelectedItem = null;
            txtNome.Clear(); txtCpf.Clear(); txtTelefone.Clear(); txtEndereco.Clear();
            txtNumeroCnh.Clear(); txtCategoriaCnh.Clear();
            dpValidadeCnh.SelectedDate = null;
            cmbEstado.SelectedIndex = 0;
            txtNome.Focus();
        }
        /// <summary>
        /// Blank or whitespace-only input is stored as NULL; other values are trimmed.
        /// </summary>
        private static object Db(string s) { return string.IsNullOrWhiteSpace(s) ? (object)DBNull.Value : s.Trim(); }
        /// <summary>
        /// Doubles single quotes and brackets the RowFilter wildcards, so the search text is
        /// matched literally.
        /// </summary>
        private static string Escapar(string s) { return (s ?? "").Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]"); }
        private void btnFechar_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
