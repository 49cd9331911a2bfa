/*
 * Maintains clients by loading the whole Clientes table into the field tabela and filtering that
 * DataTable in memory through DefaultView.RowFilter, without querying again. The form fields feed
 * both INSERT and UPDATE through Parametros. Edit and delete target the grid's selected row, and
 * selecting a row copies it into the form. Each write checks the matching Sessao permission first,
 * is logged through AuditoriaService afterwards and reloads the table. The selected row's TRK,
 * name and document can be saved as a QR code in a PNG file.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MySqlConnector;
namespace Transportadora_1
{
    public partial class Clientes : Window
    {
        /// <summary>
        /// Holds every client row. It is null until the first Carregar, and AplicarFiltro returns
        /// early while it is null.
        /// </summary>
        private DataTable tabela;
        public Clientes()
        {
            InitializeComponent();
            Carregar();
        }
        /// <summary>
        /// Replaces tabela and reapplies the current search, so a reload after a save keeps the
        /// user's filter.
        /// </summary>
        private void Carregar()
        {
            using (var con = Conexao.Abrir())
                using (var da = new MySqlDataAdapter(@"
                SELECT Id,TRK,Nome,Documento,Telefone,Email,Endereco,CodigoPostal,Localidade,Pais,PessoaContacto
                FROM Clientes
                ORDER BY Nome;", con))
                {
                    tabela = new DataTable();
                    da.Fill(tabela);
                    AplicarFiltro();
                }
        }
        private void AplicarFiltro()
        {
            if (tabela == null) return;
            // The null check covers a call made before txtPesquisar exists.
            string f = Escapar(txtPesquisar == null ? "" : txtPesquisar.Text);
            // For example, searching O'Neil gives Nome LIKE '%O''Neil%' OR TRK LIKE ..., matching
            // across name, TRK, document, phone, email and locality. Blank text clears the filter
            // and shows all rows.
            tabela.DefaultView.RowFilter = string.IsNullOrWhiteSpace(f) ? "" : "Nome LIKE '%" + f + "%' OR TRK LIKE '%" + f + "%' OR Documento LIKE '%" + f + "%' OR Telefone LIKE '%" + f + "%' OR Email LIKE '%" + f + "%' OR Localidade LIKE '%" + f + "%'";
            gridClientes.ItemsSource = tabela.DefaultView;
        }
        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e) { AplicarFiltro(); }
        private void btnNovo_Click(object sender, RoutedEventArgs e) { Limpar(); }
        private void btnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermClientesEditar, "Clientes")) return;
            // Only the name is required; every other field may be blank.
            string nome = (txtNome.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nome)) { MessageBox.Show("Informe o nome do cliente."); return; }
            using (var con = Conexao.Abrir())
                using (var cmd = new MySqlCommand(@"
                INSERT INTO Clientes
                (TRK,Nome,Documento,Telefone,Email,Endereco,CodigoPostal,Localidade,Pais,PessoaContacto)
                VALUES
                (@TRK,@Nome,@Documento,@Telefone,@Email,@Endereco,@CodigoPostal,@Localidade,@Pais,@PessoaContacto);", con))
                {
                    // Parametros reads the other nine fields from the form, storing blank ones as
                    // NULL.
                    Parametros(cmd, nome);
                    cmd.ExecuteNonQuery();
                }
            AuditoriaService.Registar("Clientes", "INSERIR", "Cliente criado | " + nome);
            Carregar(); Limpar();
        }
        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermClientesEditar, "Clientes")) return;
            // The update applies whatever the form holds to the selected row's Id, so a row must
            // be selected before it is edited.
            var row = gridClientes.SelectedItem as DataRowView;
            if (row == null) { MessageBox.Show("Selecione um cliente."); return; }
            string nome = (txtNome.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nome)) { MessageBox.Show("Informe o nome do cliente."); return; }
            int id = Convert.ToInt32(row["Id"]);
            using (var con = Conexao.Abrir())
                using (var cmd = new MySqlCommand(@"
                UPDATE Clientes SET
                    TRK=@TRK,Nome=@Nome,Documento=@Documento,Telefone=@Telefone,Email=@Email,Endereco=@Endereco,
                    CodigoPostal=@CodigoPostal,Localidade=@Localidade,Pais=@Pais,PessoaContacto=@PessoaContacto
                WHERE Id=@Id;", con))
                {
                    cmd.Parameters.AddWithValue("@Id", id);
                    Parametros(cmd, nome);
                    cmd.ExecuteNonQuery();
                }
            AuditoriaService.Registar("Clientes", "EDITAR", "Cliente editado | ID: " + id + " | " + nome);
            // The form is not cleared after an edit, so the edited values stay on screen.
            Carregar();
        }
        private void btnEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermClientesEliminar, "Clientes")) return;
            var row = gridClientes.SelectedItem as DataRowView;
            if (row == null) { MessageBox.Show("Selecione um cliente."); return; }
            int id = Convert.ToInt32(row["Id"]);
            // Id and name are read before the confirmation because the audit entry needs them
            // after the row is gone.
            string nome = Convert.ToString(row["Nome"]);
            if (MessageBox.Show("Eliminar o cliente selecionado?", "Clientes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Only the delete is wrapped. A MySqlException shows the server message and skips the
            // audit and the reload.
            try
            {
                using (var con = Conexao.Abrir())
                    using (var cmd = new MySqlCommand("DELETE FROM Clientes WHERE Id=@Id;", con))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.ExecuteNonQuery();
                    }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show("Não foi possível eliminar o cliente.\n\n" + ex.Message, "Clientes", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            AuditoriaService.Registar("Clientes", "ELIMINAR", "Cliente eliminado | ID: " + id + " | " + nome);
            Carregar(); Limpar();
        }
        /// <summary>
        /// Saves the selected client's QR code (TRK, name and document) to a PNG file that the user
        /// picks.
        /// </summary>
        private void btnQrCode_Click(object sender, RoutedEventArgs e)
        {
            var row = gridClientes.SelectedItem as DataRowView;
            if (row == null) { MessageBox.Show("Selecione um cliente."); return; }
            string conteudo = IdentificacaoService.CriarConteudoCliente(
                Convert.ToString(row["TRK"]), Convert.ToString(row["Nome"]), Convert.ToString(row["Documento"]));
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "Imagem PNG (*.png)|*.png",
                FileName = "QR_" + Convert.ToString(row["Nome"]).Trim().Replace(" ", "_") + ".png"
            };
            // ShowDialog returns bool?, so any result other than true stops here without writing a
            // file.
            if (dialog.ShowDialog() != true) return;
            // Any exception from building or writing the PNG is shown to the user rather than
            // rethrown.
            try
            {
                IdentificacaoService.GuardarPng(IdentificacaoService.GerarQRCode(conteudo), dialog.FileName);
                MessageBox.Show("QR Code guardado com sucesso.", "Clientes", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível guardar o QR Code.\n\n" + ex.Message, "Clientes", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void gridClientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = gridClientes.SelectedItem as DataRowView;
            if (row == null) return;
            // NULL columns become empty text through Convert.ToString.
            txtTrk.Text = Convert.ToString(row["TRK"]);
            txtNome.Text = Convert.ToString(row["Nome"]);
            txtDocumento.Text = Convert.ToString(row["Documento"]);
            txtTelefone.Text = Convert.ToString(row["Telefone"]);
            txtEmail.Text = Convert.ToString(row["Email"]);
            txtEndereco.Text = Convert.ToString(row["Endereco"]);
            txtCodigoPostal.Text = Convert.ToString(row["CodigoPostal"]);
            txtLocalidade.Text = Convert.ToString(row["Localidade"]);
            txtPais.Text = Convert.ToString(row["Pais"]);
            txtPessoaContacto.Text = Convert.ToString(row["PessoaContacto"]);
        }
        private void Parametros(MySqlCommand cmd, string nome)
        {
            // Each optional field goes through Db. The name arrives already trimmed and checked.
            cmd.Parameters.AddWithValue("@TRK", Db(txtTrk.Text));
            cmd.Parameters.AddWithValue("@Nome", nome);
            cmd.Parameters.AddWithValue("@Documento", Db(txtDocumento.Text));
            cmd.Parameters.AddWithValue("@Telefone", Db(txtTelefone.Text));
            cmd.Parameters.AddWithValue("@Email", Db(txtEmail.Text));
            cmd.Parameters.AddWithValue("@Endereco", Db(txtEndereco.Text));
            cmd.Parameters.AddWithValue("@CodigoPostal", Db(txtCodigoPostal.Text));
            cmd.Parameters.AddWithValue("@Localidade", Db(txtLocalidade.Text));
            cmd.Parameters.AddWithValue("@Pais", Db(txtPais.Text));
            cmd.Parameters.AddWithValue("@PessoaContacto", Db(txtPessoaContacto.Text));
        }
        private void Limpar()
        {
            // If a row was selected, this fires gridClientes_SelectionChanged with a null row,
            // which returns without touching the fields cleared here.
            gridClientes.SelectedItem = null;
            txtTrk.Clear(); txtNome.Clear(); txtDocumento.Clear(); txtTelefone.Clear(); txtEmail.Clear();
            txtEndereco.Clear(); txtCodigoPostal.Clear(); txtLocalidade.Clear(); txtPais.Clear(); txtPessoaContacto.Clear();
            // Focus returns to the name, the one required field.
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
