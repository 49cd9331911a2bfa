/*
 * Maintains application users and their permission flags. Carregar loads the whole Usuarios table,
 * drops the password hash column and filters the rows in memory; the form is filled from the
 * selected row. Permissions are handled by reflection over Autenticacao.Permissoes: each property
 * name is a row column, an "@"-prefixed SQL parameter and a CheckBox named "chk" plus that name.
 * SelectionChanged, Executar and Limpar therefore stay in step with the SQL only while those names
 * match. Both INSERT and UPDATE go through Executar, which turns a duplicate login into a warning.
 */
using System;
using System.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
namespace Transportadora_1
{
    public partial class Usuarios : Window
    {
        /// <summary>
        /// Rows of the last reload, without SenhaHash; the search filters these rows, not the
        /// database.
        /// </summary>
        private DataTable tabela;
        public Usuarios()
        {
            InitializeComponent();
            Carregar();
        }
        private void Carregar()
        {
            using (var con = Conexao.Abrir())
                using (var da = new MySqlDataAdapter("SELECT * FROM Usuarios ORDER BY Nome;", con))
                {
                    tabela = new DataTable();
                    da.Fill(tabela);
                    // The password hash never reaches the grid.
                    tabela.Columns.Remove("SenhaHash");
                    AplicarFiltro();
                }
        }
        private void AplicarFiltro()
        {
            if (tabela == null) return;
            string f = Escapar(txtPesquisar == null ? "" : txtPesquisar.Text);
            // Whitespace-only search text clears the filter. Otherwise the term is matched
            // anywhere in Nome, Utilizador or Perfil, using the table's default case-insensitive
            // comparison, so "admin" finds users whose profile is Administrador.
            tabela.DefaultView.RowFilter = string.IsNullOrWhiteSpace(f) ? "" : "Nome LIKE '%" + f + "%' OR Utilizador LIKE '%" + f + "%' OR Perfil LIKE '%" + f + "%'";
            gridUsuarios.ItemsSource = tabela.DefaultView;
        }
        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e) { AplicarFiltro(); }
        private void btnNovo_Click(object sender, RoutedEventArgs e) { Limpar(); }
        private void btnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // Validar shows its own message for a blank name or login, so returning here needs no
            // further text.
            if (!Validar(out string nome, out string utilizador)) return;
            // A new user always needs a password; only editing may leave it blank.
            if (string.IsNullOrEmpty(txtSenha.Password)) { MessageBox.Show("Indique a palavra-passe do novo utilizador."); return; }
            // Passing null as the id tells Executar not to add @Id, since the INSERT has no
            // placeholder for it.
            if (!Executar(@"
                INSERT INTO Usuarios
                (Nome,Utilizador,SenhaHash,Perfil,Ativo,
                PermClientes,PermPedidos,PermMotoristas,PermVeiculos,PermOficina,PermRotas,
                PermFretes,PermFinanceiro,PermRelatorios,PermBackup,PermUsuarios,
                PermClientesEditar,PermClientesEliminar,PermPedidosCriar,PermPedidosEditar,
                PermPedidosEliminar,PermMercadoriasAlterar,PermTarifasEditar,PermRotasCriar,
                PermRotasEditar,PermMotoristasEditar,PermVeiculosEditar,PermArmazem,
                PermArmazemEstrutura,PermArmazemStock,PermArmazemMovimentos,
                PermArmazemInventario,PermArmazemRelatorios)
                VALUES
                (@Nome,@Utilizador,@SenhaHash,@Perfil,@Ativo,
                @PermClientes,@PermPedidos,@PermMotoristas,@PermVeiculos,@PermOficina,
                @PermRotas,@PermFretes,@PermFinanceiro,@PermRelatorios,@PermBackup,
                @PermUsuarios,@PermClientesEditar,@PermClientesEliminar,@PermPedidosCriar,
                @PermPedidosEditar,@PermPedidosEliminar,@PermMercadoriasAlterar,
                @PermTarifasEditar,@PermRotasCriar,@PermRotasEditar,@PermMotoristasEditar,
                @PermVeiculosEditar,@PermArmazem,@PermArmazemEstrutura,@PermArmazemStock,
                @PermArmazemMovimentos,@PermArmazemInventario,@PermArmazemRelatorios);", null, nome, utilizador)) return;
            AuditoriaService.Registar("Utilizadores", "INSERIR", "Utilizador criado | " + utilizador + " | " + nome);
            Carregar(); Limpar();
        }
        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            var row = gridUsuarios.SelectedItem as DataRowView;
            if (row == null) { MessageBox.Show("Selecione um utilizador."); return; }
            if (!Validar(out string nome, out string utilizador)) return;
            // Only the Id is taken from the row; name, login, profile, active flag and permissions
            // are all written from the form.
            int id = Convert.ToInt32(row["Id"]);
            // A blank password is sent as NULL, so the stored hash stays as it is.
            if (!Executar(@"
                UPDATE Usuarios SET
                Nome=@Nome,Utilizador=@Utilizador,SenhaHash=IFNULL(@SenhaHash,SenhaHash),Perfil=@Perfil,Ativo=@Ativo,
                PermClientes=@PermClientes,PermPedidos=@PermPedidos,
                PermMotoristas=@PermMotoristas,PermVeiculos=@PermVeiculos,
                PermOficina=@PermOficina,PermRotas=@PermRotas,PermFretes=@PermFretes,
                PermFinanceiro=@PermFinanceiro,PermRelatorios=@PermRelatorios,
                PermBackup=@PermBackup,PermUsuarios=@PermUsuarios,
                PermClientesEditar=@PermClientesEditar,PermClientesEliminar=@PermClientesEliminar,
                PermPedidosCriar=@PermPedidosCriar,PermPedidosEditar=@PermPedidosEditar,
                PermPedidosEliminar=@PermPedidosEliminar,
                PermMercadoriasAlterar=@PermMercadoriasAlterar,
                PermTarifasEditar=@PermTarifasEditar,PermRotasCriar=@PermRotasCriar,
                PermRotasEditar=@PermRotasEditar,PermMotoristasEditar=@PermMotoristasEditar,
                PermVeiculosEditar=@PermVeiculosEditar,PermArmazem=@PermArmazem,
                PermArmazemEstrutura=@PermArmazemEstrutura,PermArmazemStock=@PermArmazemStock,
                PermArmazemMovimentos=@PermArmazemMovimentos,
                PermArmazemInventario=@PermArmazemInventario,
                PermArmazemRelatorios=@PermArmazemRelatorios
                WHERE Id=@Id;", id, nome, utilizador)) return;
            AuditoriaService.Registar("Utilizadores", "EDITAR", "Utilizador editado | ID: " + id + " | " + utilizador + " | " + nome);
            Carregar();
        }
        private void btnEliminar_Click(object sender, RoutedEventArgs e)
        {
            var row = gridUsuarios.SelectedItem as DataRowView;
            if (row == null) { MessageBox.Show("Selecione um utilizador."); return; }
            int id = Convert.ToInt32(row["Id"]);
            string utilizador = Convert.ToString(row["Utilizador"]);
            if (MessageBox.Show("Eliminar o utilizador selecionado?", "Utilizadores", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            using (var con = Conexao.Abrir())
                using (var cmd = new MySqlCommand("DELETE FROM Usuarios WHERE Id=@Id;", con))
                {
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.ExecuteNonQuery();
                }
            AuditoriaService.Registar("Utilizadores", "ELIMINAR", "Utilizador eliminado | ID: " + id + " | " + utilizador);
            Carregar(); Limpar();
        }
        private void gridUsuarios_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = gridUsuarios.SelectedItem as DataRowView;
            if (row == null) return;
            txtNome.Text = Convert.ToString(row["Nome"]);
            txtUtilizador.Text = Convert.ToString(row["Utilizador"]);
            // Clearing the password box on each selection keeps a password typed for one user from
            // being saved onto another through Editar.
            txtSenha.Clear();
            // Any profile other than "Administrador", compared without regard to case, selects the
            // second item, the same one Limpar picks for a new user.
            cmbPerfil.SelectedIndex = string.Equals(Convert.ToString(row["Perfil"]), "Administrador", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
            // Convert.ToBoolean accepts both a bool column and a numeric one, in which any
            // non-zero value reads as true.
            chkAtivo.IsChecked = Convert.ToBoolean(row["Ativo"]);
            // Each permission checkbox is set from the column of the same name. A property with no
            // matching column or checkbox makes this throw.
            foreach (PropertyInfo permissao in Autenticacao.Permissoes)
                CaixaPermissao(permissao).IsChecked = Convert.ToBoolean(row[permissao.Name]);
        }
        private bool Validar(out string nome, out string utilizador)
        {
            // Both values are trimmed before being checked and returned, so " ana " is saved as
            // "ana".
            nome = (txtNome.Text ?? "").Trim();
            utilizador = (txtUtilizador.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nome)) { MessageBox.Show("Informe o nome do utilizador."); return false; }
            if (string.IsNullOrWhiteSpace(utilizador)) { MessageBox.Show("Informe o nome de utilizador para a autenticação."); return false; }
            return true;
        }
        /// <summary>
        /// Runs the INSERT (id null) or UPDATE with the form's values; a login name already in use
        /// is shown as a warning and gives false.
        /// </summary>
        private bool Executar(string sql, int? id, string nome, string utilizador)
        {
            try
            {
                using (var con = Conexao.Abrir())
                    using (var cmd = new MySqlCommand(sql, con))
                    {
                        if (id.HasValue) cmd.Parameters.AddWithValue("@Id", id.Value);
                        cmd.Parameters.AddWithValue("@Nome", nome);
                        cmd.Parameters.AddWithValue("@Utilizador", utilizador);
                        // An empty password becomes NULL. The INSERT never gets one, and in the
                        // UPDATE, IFNULL keeps the old hash. A typed password is hashed by
                        // Autenticacao.CalcularHash as it stands, untrimmed.
                        cmd.Parameters.AddWithValue("@SenhaHash", string.IsNullOrEmpty(txtSenha.Password) ? (object)DBNull.Value : Autenticacao.CalcularHash(txtSenha.Password));
                        cmd.Parameters.AddWithValue("@Perfil", ((ComboBoxItem)cmbPerfil.SelectedItem).Content.ToString());
                        // Unchecked and indeterminate both save as false, since only true compares
                        // equal.
                        cmd.Parameters.AddWithValue("@Ativo", chkAtivo.IsChecked == true);
                        // Parameter names come from the property names, so every @Perm placeholder
                        // in the SQL needs a property of exactly that name.
                        foreach (PropertyInfo permissao in Autenticacao.Permissoes)
                            cmd.Parameters.AddWithValue("@" + permissao.Name, CaixaPermissao(permissao).IsChecked == true);
                        cmd.ExecuteNonQuery();
                    }
                return true;
            }
            catch (MySqlException ex) when (ex.Number == 1062)
            {
                // MySQL error 1062 is a duplicate-key violation. It is reported as a login already
                // in use, and the false result makes the caller skip its audit entry and reload.
                // Other database errors are not caught and reach the caller.
                MessageBox.Show("Já existe um utilizador com esse nome de utilizador.", "Utilizadores", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
        /// <summary>
        /// FindName looks up the checkbox by its XAML name, "chk" plus the property name, and gives
        /// null when no element has that name.
        /// </summary>
        private CheckBox CaixaPermissao(PropertyInfo permissao) { return (CheckBox)FindName("chk" + permissao.Name); }
        private void Limpar()
        {
            gridUsuarios.SelectedItem = null;
            txtNome.Clear(); txtUtilizador.Clear(); txtSenha.Clear();
            // New users start with the second profile item, marked active, and with every
            // permission unchecked.
            cmbPerfil.SelectedIndex = 1;
            chkAtivo.IsChecked = true;
            foreach (PropertyInfo permissao in Autenticacao.Permissoes)
                CaixaPermissao(permissao).IsChecked = false;
            txtNome.Focus();
        }
        /// <summary>
        /// Doubles single quotes and brackets the RowFilter wildcards, so the search text is
        /// matched literally.
        /// </summary>
        private static string Escapar(string s) { return (s ?? "").Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]"); }
        private void btnFechar_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
