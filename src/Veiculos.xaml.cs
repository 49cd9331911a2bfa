/*
 * Maintains the vehicle table. Carregar loads every vehicle, ordered by plate, into tabela, and
 * the search box filters those rows in memory. Validar reads the plate and converts the optional
 * year and capacity; Parametros binds those results and the remaining form fields for both INSERT
 * and UPDATE. Each write needs Sessao.PermVeiculosEditar, is logged through AuditoriaService once
 * it succeeds, and is followed by a reload. Three buttons open related windows owned by this one.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
namespace Transportadora_1
{
    public partial class Veiculos : Window
    {
        /// <summary>
        /// Rows of the last reload; searching never goes back to the database.
        /// </summary>
        private DataTable tabela;
        public Veiculos()
        {
            InitializeComponent();
            Carregar();
        }
        private void Carregar()
        {
            using (var con = Conexao.Abrir())
                using (var da = new MySqlDataAdapter(@"
                SELECT Id,Placa,TipoVeiculo,Marca,Modelo,Ano,Cor,Capacidade,Estado,DataAfericaoTacografo
                FROM Veiculos
                ORDER BY Placa;", con))
                {
                    // Each reload builds a fresh table; AplicarFiltro then reapplies the current
                    // search text and rebinds the grid.
                    tabela = new DataTable();
                    da.Fill(tabela);
                    AplicarFiltro();
                }
        }
        private void AplicarFiltro()
        {
            if (tabela == null) return;
            string f = Escapar(txtPesquisar == null ? "" : txtPesquisar.Text);
            // Whitespace-only search text clears the filter. Otherwise the term is matched
            // anywhere in Placa, TipoVeiculo, Marca, Modelo or Estado, so "Pes" shows every
            // vehicle whose type is Pesado.
            tabela.DefaultView.RowFilter = string.IsNullOrWhiteSpace(f) ? "" : "Placa LIKE '%" + f + "%' OR TipoVeiculo LIKE '%" + f + "%' OR Marca LIKE '%" + f + "%' OR Modelo LIKE '%" + f + "%' OR Estado LIKE '%" + f + "%'";
            gridVeiculos.ItemsSource = tabela.DefaultView;
        }
        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e) { AplicarFiltro(); }
        private void btnNovo_Click(object sender, RoutedEventArgs e) { Limpar(); }
        private void btnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // When Verificar returns false, nothing is validated or written.
            if (!Permissao.Verificar(Sessao.PermVeiculosEditar, "Veículos")) return;
            // Validar shows its own message on failure. Its outputs are already trimmed or
            // converted and go straight to Parametros.
            if (!Validar(out string placa, out int? ano, out decimal? capacidade)) return;
            using (var con = Conexao.Abrir())
                using (var cmd = new MySqlCommand(@"
                INSERT INTO Veiculos
                (Placa,Marca,Modelo,Ano,Cor,Capacidade,Estado,TipoVeiculo,DataAfericaoTacografo)
                VALUES
                (@Placa,@Marca,@Modelo,@Ano,@Cor,@Capacidade,@Estado,@TipoVeiculo,@DataAfericaoTacografo);", con))
                {
                    Parametros(cmd, placa, ano, capacidade);
                    cmd.ExecuteNonQuery();
                }
            AuditoriaService.Registar("Veículos", "INSERIR", "Veículo criado | " + placa);
            Carregar(); Limpar();
        }
        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermVeiculosEditar, "Veículos")) return;
            var row = gridVeiculos.SelectedItem as DataRowView;
            if (row == null) { MessageBox.Show("Selecione um veículo."); return; }
            if (!Validar(out string placa, out int? ano, out decimal? capacidade)) return;
            // Only the Id comes from the selected row; every value written comes from the form.
            int id = Convert.ToInt32(row["Id"]);
            using (var con = Conexao.Abrir())
                using (var cmd = new MySqlCommand(@"
                UPDATE Veiculos SET
                    Placa=@Placa,Marca=@Marca,Modelo=@Modelo,Ano=@Ano,Cor=@Cor,Capacidade=@Capacidade,
                    Estado=@Estado,TipoVeiculo=@TipoVeiculo,DataAfericaoTacografo=@DataAfericaoTacografo
                WHERE Id=@Id;", con))
                {
                    cmd.Parameters.AddWithValue("@Id", id);
                    Parametros(cmd, placa, ano, capacidade);
                    cmd.ExecuteNonQuery();
                }
            AuditoriaService.Registar("Veículos", "EDITAR", "Veículo editado | ID: " + id + " | " + placa);
            Carregar();
        }
        private void btnEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermVeiculosEditar, "Veículos")) return;
            var row = gridVeiculos.SelectedItem as DataRowView;
            if (row == null) { MessageBox.Show("Selecione um veículo."); return; }
            int id = Convert.ToInt32(row["Id"]);
            // Read before the delete because Carregar replaces the table afterwards, and the audit
            // entry still needs the plate.
            string placa = Convert.ToString(row["Placa"]);
            if (MessageBox.Show("Eliminar o veículo selecionado?", "Veículos", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                using (var con = Conexao.Abrir())
                    using (var cmd = new MySqlCommand("DELETE FROM Veiculos WHERE Id=@Id;", con))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.ExecuteNonQuery();
                    }
            }
            catch (MySqlException ex)
            {
                // Any MySqlException from the delete is shown and the handler returns without an
                // audit entry or reload. Other exceptions are not caught here.
                MessageBox.Show("Não foi possível eliminar o veículo.\n\n" + ex.Message, "Veículos", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            AuditoriaService.Registar("Veículos", "ELIMINAR", "Veículo eliminado | ID: " + id + " | " + placa);
            Carregar(); Limpar();
        }
        private void btnInspecoes_Click(object sender, RoutedEventArgs e)
        {
            // An owned, modeless window: it stays above this one, closes with it, and each click
            // opens a new instance. The maintenance and insurance buttons work the same way.
            InspecoesVeiculos janela = new InspecoesVeiculos();
            janela.Owner = this;
            janela.Show();
        }
        private void btnManutencoes_Click(object sender, RoutedEventArgs e)
        {
            ManutencoesVeiculos janela = new ManutencoesVeiculos();
            janela.Owner = this;
            janela.Show();
        }
        private void btnSeguros_Click(object sender, RoutedEventArgs e)
        {
            SegurosVeiculos janela = new SegurosVeiculos();
            janela.Owner = this;
            janela.Show();
        }
        private void gridVeiculos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = gridVeiculos.SelectedItem as DataRowView;
            if (row == null) return;
            txtPlaca.Text = Convert.ToString(row["Placa"]);
            txtMarca.Text = Convert.ToString(row["Marca"]);
            txtModelo.Text = Convert.ToString(row["Modelo"]);
            // Convert.ToString gives "" for a NULL year or capacity, so those boxes show empty and
            // Validar reads them back as NULL.
            txtAno.Text = Convert.ToString(row["Ano"]);
            txtCor.Text = Convert.ToString(row["Cor"]);
            // The decimal is formatted in the current culture, which is the culture Validar tries
            // first, so an unchanged value reads back the same.
            txtCapacidade.Text = Convert.ToString(row["Capacidade"]);
            dpDataAfericaoTacografo.SelectedDate = row["DataAfericaoTacografo"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["DataAfericaoTacografo"]);
            // Only an exact "Inativo" selects the second item; any other value selects the first.
            cmbEstado.SelectedIndex = Convert.ToString(row["Estado"]) == "Inativo" ? 1 : 0;
            string tipo = Convert.ToString(row["TipoVeiculo"]);
            // "Pesado" selects item 1 and "Reboque" selects item 2; any other type, NULL included,
            // falls back to item 0.
            cmbTipoVeiculo.SelectedIndex = tipo == "Pesado" ? 1 : tipo == "Reboque" ? 2 : 0;
        }
        /// <summary>
        /// The plate is required; Ano and Capacidade may be blank (NULL), and otherwise must be a
        /// non-negative whole year and a non-negative number.
        /// </summary>
        private bool Validar(out string placa, out int? ano, out decimal? capacidade)
        {
            placa = (txtPlaca.Text ?? "").Trim();
            ano = null;
            capacidade = null;
            // The plate is trimmed, so a plate made only of spaces counts as missing.
            if (string.IsNullOrWhiteSpace(placa)) { MessageBox.Show("Informe a matrícula do veículo."); return false; }
            if (!string.IsNullOrWhiteSpace(txtAno.Text))
            {
                // int.TryParse accepts only a whole number, so "2015" passes while "2015.5" or
                // "abc" fails. A negative year parses but is rejected.
                if (!int.TryParse(txtAno.Text.Trim(), out int valorAno) || valorAno < 0) { MessageBox.Show("Ano inválido."); return false; }
                ano = valorAno;
            }
            if (!string.IsNullOrWhiteSpace(txtCapacidade.Text))
            {
                string texto = txtCapacidade.Text.Trim();
                // The fallback runs only when the current culture rejects the text. Commas then
                // become dots and the invariant culture reads the result, so a "12,5" that failed
                // the first parse becomes "12.5" and then 12.5. Negative values parse in either
                // attempt and are refused by the last test.
                if ((!decimal.TryParse(texto, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal valor)
                     && !decimal.TryParse(texto.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out valor))
                    || valor < 0)
                {
                    MessageBox.Show("Capacidade inválida."); return false;
                }
                capacidade = valor;
            }
            return true;
        }
        private void Parametros(MySqlCommand cmd, string placa, int? ano, decimal? capacidade)
        {
            cmd.Parameters.AddWithValue("@Placa", placa);
            // Marca and Modelo are stored trimmed but never as NULL: a blank box stores an empty
            // string, unlike Cor, which Db turns into NULL.
            cmd.Parameters.AddWithValue("@Marca", (txtMarca.Text ?? "").Trim());
            cmd.Parameters.AddWithValue("@Modelo", (txtModelo.Text ?? "").Trim());
            // A null year or capacity from Validar becomes DBNull.Value, so a blank box stores
            // NULL.
            cmd.Parameters.AddWithValue("@Ano", ano.HasValue ? (object)ano.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@Cor", Db(txtCor.Text));
            cmd.Parameters.AddWithValue("@Capacidade", capacidade.HasValue ? (object)capacidade.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@Estado", ((ComboBoxItem)cmbEstado.SelectedItem).Content.ToString());
            cmd.Parameters.AddWithValue("@TipoVeiculo", ((ComboBoxItem)cmbTipoVeiculo.SelectedItem).Content.ToString());
            // Date drops the time part, so only the day is stored.
            cmd.Parameters.AddWithValue("@DataAfericaoTacografo", dpDataAfericaoTacografo.SelectedDate.HasValue ? (object)dpDataAfericaoTacografo.SelectedDate.Value.Date : DBNull.Value);
        }
        private void Limpar()
        {
            // Clearing the selection first makes Editar and Eliminar ask for a row again; the
            // SelectionChanged this raises returns at once on the null row.
            gridVeiculos.SelectedItem = null;
            txtPlaca.Clear(); txtMarca.Clear(); txtModelo.Clear(); txtAno.Clear(); txtCor.Clear(); txtCapacidade.Clear();
            dpDataAfericaoTacografo.SelectedDate = null;
            cmbEstado.SelectedIndex = 0;
            // Both combos reset to their first item, which is also the item the row mapping picks
            // for any unrecognised state or type.
            cmbTipoVeiculo.SelectedIndex = 0;
            txtPlaca.Focus();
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
