/*
 * Maintains warehouse locations through a combo of active warehouses plus a PRAIA dock entry, a
 * searchable grid of ArmazemLocalizacoes rows and a form that saves one row. The field
 * localizacaoId carries the mode: 0 means the next save inserts, and any other value means it
 * updates that id. Selecting a grid row sets the field, and LimparLocalizacao resets it. Each edit
 * handler first rechecks the structure permission, and each database call opens its own connection
 * through Conexao.Abrir. After a successful save or delete, the change is written to
 * AuditoriaService, the grid is reloaded with the current search text and the form is cleared.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace Transportadora_1
{
    /// <summary>
    /// Manages ArmazemLocalizacoes: the locations of each warehouse (corridor, position and
    /// height) and the docks, whose Armazem is 'PRAIA' and which have no structure.
    /// </summary>
    public partial class ArmazemLocalizacoes : Window
    {
        /// <summary>
        /// Entry added to the warehouse combo for docks. EhPraia compares the selected value to it
        /// ignoring case, and a matching save sends NULL for corridor, position and height.
        /// </summary>
        private const string CodigoPraia = "PRAIA";

        /// <summary>
        /// Id of the row being edited, or 0 in insert mode. btnLocalizacaoGuardar_Click chooses
        /// INSERT or UPDATE from it, and btnLocalizacaoEliminar_Click refuses to run while it is 0.
        /// </summary>
        private int localizacaoId;

        public ArmazemLocalizacoes()
        {
            InitializeComponent();

            // Without rights, the window is closed from Loaded, once it exists, and nothing is
            // loaded from the database.
            if (!PodeGerirEstrutura())
            {
                Loaded += (a, e) =>
                {
                    // Passing false gives Permissao.Verificar the refusal for 'Armazém -
                    // estrutura'. Its return value is ignored because the window closes right
                    // after.
                    Permissao.Verificar(false, "Armazém - estrutura");
                    Close();
                };

                // Returning here skips all loading below, so the window closes with empty
                // controls.
                return;
            }

            // The state combo starts on its first item before any load or clear runs.
            cmbLocalizacaoEstado.SelectedIndex = 0;

            // Warehouses are loaded before the grid so that a later row selection can set the
            // combo's SelectedValue. LimparLocalizacao then starts in insert mode with nothing
            // selected.
            CarregarComboArmazens();
            CarregarLocalizacoes();
            LimparLocalizacao();
        }

        /// <summary>
        /// Reads an optional static bool property of Sessao by name; without it, the default
        /// decides.
        /// </summary>
        private bool LerPermissaoOpcional(string nomePropriedade, bool valorPadrao)
        {
            // Only public static members are found. A property of a type other than bool is
            // treated as missing.
            var prop = typeof(Sessao).GetProperty(nomePropriedade, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            if (prop != null && prop.PropertyType == typeof(bool))
            {
                object valor = prop.GetValue(null, null);
                if (valor is bool) return (bool)valor;
            }

            return valorPadrao;
        }

        private bool EhAdministrador()
        {
            // The comparison ignores case, so 'administrador' also matches.
            return string.Equals(Sessao.Perfil, "Administrador",
                StringComparison.OrdinalIgnoreCase);
        }

        private bool PodeGerirEstrutura()
        {
            // If Sessao has a bool PermArmazemEstrutura, its value alone decides, even for an
            // administrator profile. Without that property, only administrators may manage the
            // structure.
            return LerPermissaoOpcional("PermArmazemEstrutura", EhAdministrador());
        }

        private bool VerificarEdicao()
        {
            // Evaluated on every call, so the current Sessao values apply at each save or delete.
            return Permissao.Verificar(PodeGerirEstrutura(), "Armazém - estrutura");
        }

        /// <summary>
        /// The active warehouses by code, followed by the dock entry 'PRAIA'.
        /// </summary>
        private void CarregarComboArmazens()
        {
            try
            {
                using (MySqlConnection ligacao = Conexao.Abrir())
                {
                    // Only warehouses with Estado 'Ativo' are listed, so a stored location whose
                    // warehouse is not active has no matching entry in the combo.
                    string sql = @"
                    SELECT Codigo,
                           CONCAT(Codigo, ' - ', Nome) AS Descricao
                    FROM Armazens
                    WHERE Estado = 'Ativo'
                    ORDER BY Codigo";

                    using (MySqlCommand comando = new MySqlCommand(sql, ligacao))
                    {
                        DataTable dados = new DataTable();
                        MySqlDataAdapter adaptador = new MySqlDataAdapter(comando);
                        adaptador.Fill(dados);

                        // The dock row is appended after the query, so it sits at the end of the
                        // list regardless of ORDER BY. Its two values fill Codigo and Descricao in
                        // column order.
                        dados.Rows.Add(CodigoPraia, CodigoPraia + " - Praia (cais)");

                        cmbLocalizacaoArmazem.ItemsSource = dados.DefaultView;
                    }
                }
            }
            catch (MySqlException ex)
            {
                // On a database error the combo keeps its previous items, which on the first load
                // is none.
                MessageBox.Show(
                    "Não foi possível carregar a lista de armazéns.\n\n" + ex.Message,
                    "Localizações",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reloads the grid with the rows whose code, warehouse, corridor, description or state
        /// contain the search text. Empty text lists every row.
        /// </summary>
        private void CarregarLocalizacoes(string pesquisa = "")
        {
            try
            {
                using (MySqlConnection ligacao = Conexao.Abrir())
                {
                    // @Pesquisa = '' turns the filter off for an empty search. IFNULL compares a
                    // NULL corridor or description as empty text, as dock rows have no corridor.
                    // MySQL sorts NULL first in ascending order, so rows without a corridor come
                    // first within their warehouse.
                    string sql = @"
                    SELECT
                        Id,
                        Armazem,
                        Corredor,
                        Posicao,
                        Altura,
                        Codigo,
                        Descricao,
                        Estado
                    FROM ArmazemLocalizacoes
                    WHERE @Pesquisa = ''
                       OR Codigo LIKE CONCAT('%', @Pesquisa, '%')
                       OR Armazem LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(Corredor, '') LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(Descricao, '') LIKE CONCAT('%', @Pesquisa, '%')
                       OR Estado LIKE CONCAT('%', @Pesquisa, '%')
                    ORDER BY Armazem, Corredor, Posicao, Altura, Codigo";

                    using (MySqlCommand comando = new MySqlCommand(sql, ligacao))
                    {
                        // Trimmed here so that a search of only spaces counts as empty. For
                        // example, ' A1 ' becomes 'A1' and matches the code 'A1-01'.
                        comando.Parameters.Add("@Pesquisa", MySqlDbType.VarChar, 100)
                               .Value = pesquisa.Trim();

                        DataTable dados = new DataTable();
                        MySqlDataAdapter adaptador = new MySqlDataAdapter(comando);
                        adaptador.Fill(dados);

                        gridLocalizacoes.ItemsSource = dados.DefaultView;
                    }
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar as localizações.\n\n" + ex.Message,
                    "Localizações",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private bool EhPraia()
        {
            // SelectedValue is null when nothing is selected, and Convert.ToString then returns an
            // empty string. That is not PRAIA, so the structure fields stay enabled.
            return string.Equals(Convert.ToString(cmbLocalizacaoArmazem.SelectedValue), CodigoPraia,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A dock has no corridor, position or height, so those fields are emptied and disabled.
        /// </summary>
        private void cmbLocalizacaoArmazem_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool estrutura = !EhPraia();

            if (!estrutura)
            {
                txtLocalizacaoCorredor.Clear();
                txtLocalizacaoPosicao.Clear();
                txtLocalizacaoAltura.Clear();
            }

            // The fields are re-enabled whenever a real warehouse is chosen or the selection is
            // cleared, including when LimparLocalizacao sets SelectedIndex to -1.
            txtLocalizacaoCorredor.IsEnabled = estrutura;
            txtLocalizacaoPosicao.IsEnabled = estrutura;
            txtLocalizacaoAltura.IsEnabled = estrutura;
        }

        private void btnLocalizacaoGuardar_Click(object sender, RoutedEventArgs e)
        {
            // Permission is checked before any validation, so a user without rights sees only the
            // permission outcome.
            if (!VerificarEdicao()) return;

            // SelectedValue is null after LimparLocalizacao, so a new location needs an explicit
            // choice of warehouse or dock.
            if (cmbLocalizacaoArmazem.SelectedValue == null)
            {
                MessageBox.Show("Seleciona o armazém ou a praia.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            string armazem = Convert.ToString(cmbLocalizacaoArmazem.SelectedValue).Trim();
            // Codes are stored in upper case, so 'a1-01' is saved as 'A1-01'.
            string codigo = txtLocalizacaoCodigo.Text.Trim().ToUpperInvariant();
            string descricao = txtLocalizacaoDescricao.Text.Trim();
            // Falls back to 'Disponível' when the state combo has no selected ComboBoxItem.
            string estado = ObterComboItem(cmbLocalizacaoEstado, "Disponível");
            // Read once, so the validation, the parameters and the audit text all follow the same
            // dock decision.
            bool praia = EhPraia();
            string corredor = null;
            // These keep their defaults for a dock, and the parameters below send NULL in their
            // place.
            int posicao = 0;
            int altura = 0;

            if (string.IsNullOrWhiteSpace(codigo))
            {
                MessageBox.Show("Indica o código da localização.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtLocalizacaoCodigo.Focus();
                return;
            }

            if (!praia)
            {
                // Upper-cased like the code, so corridor 'b' is stored as 'B'.
                corredor = txtLocalizacaoCorredor.Text.Trim().ToUpperInvariant();

                // Height 0 is the base level, so zero is a valid position and height.
                if (string.IsNullOrWhiteSpace(corredor)
                    || !int.TryParse(txtLocalizacaoPosicao.Text.Trim(), out posicao) || posicao < 0
                    || !int.TryParse(txtLocalizacaoAltura.Text.Trim(), out altura) || altura < 0)
                {
                    // Reached for an empty corridor, non-numeric text or a negative number. For
                    // example, position '3' with height '-1' fails on the height, while height '0'
                    // passes.
                    MessageBox.Show("Indica o corredor, a posição e a altura (números inteiros) da localização.",
                        "Validação",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            try
            {
                using (MySqlConnection ligacao = Conexao.Abrir())
                {
                    using (MySqlCommand comando = new MySqlCommand())
                    {
                        comando.Connection = ligacao;

                        // 0 means a new row. Otherwise the row chosen in the grid is updated, and
                        // only this branch adds the @Id parameter.
                        if (localizacaoId == 0)
                        {
                            comando.CommandText = @"
                            INSERT INTO ArmazemLocalizacoes
                                (Armazem, Corredor, Posicao, Altura, Codigo, Descricao, Estado)
                            VALUES
                                (@Armazem, @Corredor, @Posicao, @Altura, @Codigo, @Descricao, @Estado)";
                        }
                        else
                        {
                            comando.CommandText = @"
                            UPDATE ArmazemLocalizacoes
                            SET Armazem = @Armazem,
                                Corredor = @Corredor,
                                Posicao = @Posicao,
                                Altura = @Altura,
                                Codigo = @Codigo,
                                Descricao = @Descricao,
                                Estado = @Estado
                            WHERE Id = @Id";

                            comando.Parameters.Add("@Id", MySqlDbType.Int32).Value = localizacaoId;
                        }

                        // Shared by both statements, which use the same seven parameter names.
                        comando.Parameters.Add("@Armazem", MySqlDbType.VarChar, 50).Value = armazem;
                        // The cast to object lets the conditional mix DBNull with a string or int.
                        // For a dock, all three structure columns are written as NULL, including
                        // when an existing row is moved to PRAIA.
                        comando.Parameters.Add("@Corredor", MySqlDbType.VarChar, 20).Value =
                            praia ? (object)DBNull.Value : corredor;
                        comando.Parameters.Add("@Posicao", MySqlDbType.Int32).Value =
                            praia ? (object)DBNull.Value : posicao;
                        comando.Parameters.Add("@Altura", MySqlDbType.Int32).Value =
                            praia ? (object)DBNull.Value : altura;
                        comando.Parameters.Add("@Codigo", MySqlDbType.VarChar, 50).Value = codigo;
                        // A blank description is stored as NULL rather than as an empty string.
                        comando.Parameters.Add("@Descricao", MySqlDbType.VarChar, 150).Value =
                            string.IsNullOrWhiteSpace(descricao) ? (object)DBNull.Value : descricao;
                        comando.Parameters.Add("@Estado", MySqlDbType.VarChar, 20).Value = estado;

                        comando.ExecuteNonQuery();
                    }
                }

                // Logged only after ExecuteNonQuery returns. localizacaoId still holds its value
                // from before the save, so it still tells creation from edit. For example, editing
                // id 7 with code A1-01 logs 'Localização ID 7 alterada | Código: A1-01 | ...'.
                AuditoriaService.Registar(
                    "Armazém",
                    localizacaoId == 0 ? "CRIAR LOCALIZAÇÃO" : "EDITAR LOCALIZAÇÃO",
                    (localizacaoId == 0
                        ? "Localização criada"
                        : "Localização ID " + localizacaoId.ToString() + " alterada") +
                    " | Código: " + codigo +
                    " | Armazém: " + armazem +
                    (praia ? string.Empty : " | Corredor: " + corredor + " | Posição: " + posicao + " | Altura: " + altura) +
                    " | Estado: " + estado);

                // Reloads with the current search text so the user's filter stays applied, then
                // returns the form to insert mode.
                CarregarLocalizacoes(txtLocalizacaoPesquisa.Text);
                LimparLocalizacao();
            }
            catch (MySqlException ex)
            {
                // 1062 is MySQL's duplicate-entry error, reported here as a code already in use.
                // The form keeps its values so the code can be changed and saved again.
                if (ex.Number == 1062)
                {
                    MessageBox.Show(
                        "Já existe uma localização com esse código.",
                        "Localização duplicada",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show(
                    "Não foi possível guardar a localização.\n\n" + ex.Message,
                    "Localizações",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnLocalizacaoEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarEdicao()) return;

            // 0 means no row is selected, including right after a save or after Novo.
            if (localizacaoId == 0)
            {
                MessageBox.Show("Seleciona uma localização para eliminar.",
                    "Localizações",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            MessageBoxResult resposta = MessageBox.Show(
                "Pretende eliminar a localização selecionada?",
                "Confirmar eliminação",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (resposta != MessageBoxResult.Yes)
                return;

            try
            {
                using (MySqlConnection ligacao = Conexao.Abrir())
                {
                    using (MySqlCommand comando = new MySqlCommand(
                        "DELETE FROM ArmazemLocalizacoes WHERE Id = @Id",
                        ligacao))
                    {
                        comando.Parameters.Add("@Id", MySqlDbType.Int32).Value = localizacaoId;
                        comando.ExecuteNonQuery();
                    }
                }

                // The logged code comes from the form's code box, not from the deleted row.
                AuditoriaService.Registar(
                    "Armazém",
                    "ELIMINAR",
                    "Eliminou a localização " + txtLocalizacaoCodigo.Text.Trim() + ".");

                CarregarLocalizacoes(txtLocalizacaoPesquisa.Text);
                LimparLocalizacao();
            }
            catch (MySqlException ex)
            {
                // 1451 is MySQL's error for deleting a row that a foreign key still references.
                // The message names stock or orders as the referencing data.
                if (ex.Number == 1451)
                {
                    MessageBox.Show(
                        "Não é possível eliminar esta localização porque tem stock ou pedidos associados.",
                        "Localizações",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                MessageBox.Show(
                    "Não foi possível eliminar a localização.\n\n" + ex.Message,
                    "Localizações",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnLocalizacaoNovo_Click(object sender, RoutedEventArgs e)
        {
            // Only resets the form; nothing is written until Guardar.
            LimparLocalizacao();
        }

        private void gridLocalizacoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, for example by
            // LimparLocalizacao, and the form is then left as it is.
            DataRowView linha = gridLocalizacoes.SelectedItem as DataRowView;

            if (linha == null)
                return;

            // Selecting a row switches the form to edit mode for that id.
            localizacaoId = Convert.ToInt32(linha["Id"]);
            // Set before the text fields. The combo's SelectionChanged clears corridor, position
            // and height when the value is PRAIA, and the assignments below then refill them from
            // the row. For a dock they are empty, because Convert.ToString turns DBNull into empty
            // text.
            cmbLocalizacaoArmazem.SelectedValue = Convert.ToString(linha["Armazem"]).Trim();
            txtLocalizacaoCodigo.Text = Convert.ToString(linha["Codigo"]);
            txtLocalizacaoCorredor.Text = Convert.ToString(linha["Corredor"]);
            txtLocalizacaoPosicao.Text = Convert.ToString(linha["Posicao"]);
            txtLocalizacaoAltura.Text = Convert.ToString(linha["Altura"]);
            txtLocalizacaoDescricao.Text = Convert.ToString(linha["Descricao"]);

            SelecionarComboItem(cmbLocalizacaoEstado, Convert.ToString(linha["Estado"]));
        }

        private void txtLocalizacaoPesquisa_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire during InitializeComponent, before the grid is loaded.
            if (IsLoaded)
            {
                CarregarLocalizacoes(txtLocalizacaoPesquisa.Text);
            }
        }

        /// <summary>
        /// Resetting localizacaoId to 0 puts the form back in insert mode for the next save.
        /// </summary>
        private void LimparLocalizacao()
        {
            localizacaoId = 0;

            // -1 leaves SelectedValue null, which the save rejects. If a warehouse was selected,
            // this also raises the combo's SelectionChanged, which re-enables the structure
            // fields.
            cmbLocalizacaoArmazem.SelectedIndex = -1;
            txtLocalizacaoCodigo.Clear();
            txtLocalizacaoCorredor.Clear();
            txtLocalizacaoPosicao.Clear();
            txtLocalizacaoAltura.Clear();
            txtLocalizacaoDescricao.Clear();
            cmbLocalizacaoEstado.SelectedIndex = 0;

            // If a row was selected, this fires gridLocalizacoes_SelectionChanged with a null
            // item, which returns without touching the form.
            gridLocalizacoes.SelectedItem = null;
        }

        /// <summary>
        /// Returns the selected ComboBoxItem's content as text. No selection, an item of another
        /// type or empty content returns valorPadrao.
        /// </summary>
        private string ObterComboItem(ComboBox combo, string valorPadrao)
        {
            ComboBoxItem item = combo.SelectedItem as ComboBoxItem;

            if (item == null || item.Content == null)
            {
                return valorPadrao;
            }

            return Convert.ToString(item.Content);
        }

        /// <summary>
        /// Matches the state case-insensitively; an unknown value falls back to the first item.
        /// </summary>
        private void SelecionarComboItem(ComboBox combo, string valor)
        {
            foreach (object itemObj in combo.Items)
            {
                ComboBoxItem item = itemObj as ComboBoxItem;

                if (item == null)
                    continue;

                if (string.Equals(Convert.ToString(item.Content), valor, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            // For example, a stored state that is not in the list selects index 0, so saving the
            // row again writes the first item's text.
            combo.SelectedIndex = 0;
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
