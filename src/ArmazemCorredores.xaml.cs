/*
 * Manages the corridors of each warehouse in one window: it lists them with a text filter, and it
 * creates, edits and deletes them in the Corredores table through MySqlConnector. Each edit and
 * delete first passes a structure permission check, which is read from Sessao with a fallback to
 * the administrator profile. Choosing a grid row fills the form and sets corredorId, and that id
 * decides whether saving inserts or updates. Before an update, the stored values are read again
 * and compared with the form, so the audit entry lists only the fields that changed. After every
 * save or delete, the grid reloads with the current search text and the form is cleared.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace Transportadora_1
{
    public partial class ArmazemCorredores : Window
    {
        /// <summary>
        /// Id of the corridor shown in the form; 0 means a new corridor. It is set by grid
        /// selection and reset to 0 by LimparCorredor.
        /// </summary>
        private int corredorId;

        public ArmazemCorredores()
        {
            InitializeComponent();

            // Without permission the window skips all data loading. The refusal check and Close
            // run in the Loaded handler, so they happen only after the window has loaded.
            if (!PodeGerirEstrutura())
            {
                Loaded += (a, e) =>
                {
                    Permissao.Verificar(false, "Armazém - estrutura");
                    Close();
                };

                return;
            }

            // Puts the state combo on its first item before LimparCorredor, which also resets it.
            cmbCorredorEstado.SelectedIndex = 0;

            CarregarComboArmazens();
            CarregarCorredores();
            LimparCorredor();
        }


        private bool LerPermissaoOpcional(string nomePropriedade, bool valorPadrao)
        {
            // Looks up a public static property on Sessao by name through reflection. If it is
            // missing or is not a bool, the caller's default is used, so the permission is
            // optional.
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
            // Case-insensitive, so a profile of "administrador" also counts.
            return string.Equals(Sessao.Perfil, "Administrador",
                StringComparison.OrdinalIgnoreCase);
        }

        private bool PodeGerirEstrutura()
        {
            // The default comes from the profile. If Sessao has no PermArmazemEstrutura property,
            // the result is simply whether the profile is Administrador.
            return LerPermissaoOpcional("PermArmazemEstrutura", EhAdministrador());
        }

        private bool VerificarEdicao()
        {
            // Re-checks at action time and returns the result of Permissao.Verificar, so every
            // edit or delete handler is gated, not just the opening of the window.
            return Permissao.Verificar(PodeGerirEstrutura(), "Armazém - estrutura");
        }

        private void CarregarComboArmazens()
        {
            try
            {
                using (MySqlConnection ligacao = Conexao.Abrir())
                {
                    // Only warehouses in the Ativo state are offered. Descricao joins code and
                    // name, for example "A01 - Central".
                    string sql = @"
                    SELECT Id,
                           Codigo,
                           Nome,
                           CONCAT(Codigo, ' - ', Nome) AS Descricao
                    FROM Armazens
                    WHERE Estado = 'Ativo'
                    ORDER BY Codigo, Nome";

                    using (MySqlCommand comando = new MySqlCommand(sql, ligacao))
                    {
                        DataTable dados = new DataTable();
                        MySqlDataAdapter adaptador = new MySqlDataAdapter(comando);
                        adaptador.Fill(dados);

                        // The combo binds to the DataView. Its display and value members come from
                        // the XAML.
                        cmbCorredorArmazem.ItemsSource = dados.DefaultView;
                    }
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar a lista de armazéns.\n\n" + ex.Message,
                    "Corredores",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CarregarCorredores(string pesquisa = "")
        {
            try
            {
                using (MySqlConnection ligacao = Conexao.Abrir())
                {
                    // When @Pesquisa is empty, the first condition is true and all rows are
                    // returned. Otherwise a substring match on any listed column is enough. For
                    // example, "01" matches warehouse code A01, corridor C01, or a description
                    // containing 01. IFNULL makes a NULL description compare as an empty string.
                    string sql = @"
                    SELECT
                        C.Id,
                        C.ArmazemId,
                        A.Codigo AS ArmazemCodigo,
                        C.Codigo,
                        C.Descricao,
                        C.Estado,
                        C.DataCriacao
                    FROM Corredores C
                    INNER JOIN Armazens A
                        ON A.Id = C.ArmazemId
                    WHERE @Pesquisa = ''
                       OR A.Codigo LIKE CONCAT('%', @Pesquisa, '%')
                       OR A.Nome LIKE CONCAT('%', @Pesquisa, '%')
                       OR C.Codigo LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(C.Descricao, '') LIKE CONCAT('%', @Pesquisa, '%')
                       OR C.Estado LIKE CONCAT('%', @Pesquisa, '%')
                    ORDER BY A.Codigo, C.Codigo";

                    using (MySqlCommand comando = new MySqlCommand(sql, ligacao))
                    {
                        // The search is trimmed, so whitespace-only text acts as an empty filter
                        // and lists everything.
                        comando.Parameters.Add("@Pesquisa", MySqlDbType.VarChar, 100)
                               .Value = pesquisa.Trim();

                        DataTable dados = new DataTable();
                        MySqlDataAdapter adaptador = new MySqlDataAdapter(comando);
                        adaptador.Fill(dados);

                        gridCorredores.ItemsSource = dados.DefaultView;
                    }
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar os corredores.\n\n" + ex.Message,
                    "Corredores",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the stored values of one corridor before an update, for the change detail. Returns
        /// null when the id no longer exists.
        /// </summary>
        private DataRow ObterDadosAnterioresCorredor(int id)
        {
            using (MySqlConnection ligacao = Conexao.Abrir())
            {
                // LEFT JOIN keeps the row even if its warehouse is gone; ArmazemCodigo then
                // becomes ''.
                string sql = @"
                SELECT
                    C.ArmazemId,
                    IFNULL(A.Codigo, '') AS ArmazemCodigo,
                    C.Codigo,
                    C.Descricao,
                    C.Estado
                FROM Corredores C
                LEFT JOIN Armazens A
                    ON A.Id = C.ArmazemId
                WHERE C.Id = @Id";

                using (MySqlCommand comando = new MySqlCommand(sql, ligacao))
                {
                    comando.Parameters.Add("@Id", MySqlDbType.Int32).Value = id;

                    DataTable dados = new DataTable();
                    MySqlDataAdapter adaptador = new MySqlDataAdapter(comando);
                    adaptador.Fill(dados);

                    return dados.Rows.Count > 0 ? dados.Rows[0] : null;
                }
            }
        }

        /// <summary>
        /// Builds the audit text for an edit as "Campo: antigo → novo" pairs joined by " | ".
        /// Fields whose old and new values match are left out.
        /// </summary>
        private string ConstruirDetalheAlteracoesCorredor(DataRow anterior,
            int armazemIdNovo,
            string codigo,
            string descricao,
            string estado)
        {
            if (anterior == null)
                return "Não foi possível obter os valores anteriores.";

            System.Collections.Generic.List<string> alteracoes =
                new System.Collections.Generic.List<string>();

            // The warehouse is compared by code, not id. The new code is fetched with a separate
            // query, so a warehouse that cannot be found appears as "ID n".
            AdicionarAlteracaoCadastroArmazem(alteracoes, "Armazém",
                anterior["ArmazemCodigo"],
                ObterCodigoArmazemAuditoria(armazemIdNovo));
            AdicionarAlteracaoCadastroArmazem(alteracoes, "Código",
                anterior["Codigo"], codigo);
            AdicionarAlteracaoCadastroArmazem(alteracoes, "Descrição",
                anterior["Descricao"], descricao);
            AdicionarAlteracaoCadastroArmazem(alteracoes, "Estado",
                anterior["Estado"], estado);

            // For example, if only the code went from C1 to C2, the result is "Código: C1 → C2".
            return alteracoes.Count == 0
                ? "Guardado sem alterações detetadas."
                : string.Join(" | ", alteracoes);
        }

        /// <summary>
        /// Opens its own connection for each call. Returns the trimmed warehouse code, or "ID 7"
        /// for id 7 when no row or a NULL code comes back.
        /// </summary>
        private string ObterCodigoArmazemAuditoria(int armazemId)
        {
            using (MySqlConnection ligacao = Conexao.Abrir())
            {
                string sql = "SELECT Codigo FROM Armazens WHERE Id = @Id";

                using (MySqlCommand comando = new MySqlCommand(sql, ligacao))
                {
                    comando.Parameters.Add("@Id", MySqlDbType.Int32).Value = armazemId;

                    object valor = comando.ExecuteScalar();

                    return valor == null || valor == DBNull.Value
                        ? "ID " + armazemId.ToString()
                        : Convert.ToString(valor).Trim();
                }
            }
        }

        private static string MostrarValorCadastroArmazem(string valor)
        {
            // Blank values are shown as "(vazio)" in audit text.
            return string.IsNullOrWhiteSpace(valor)
                ? "(vazio)"
                : valor;
        }

        private static void AdicionarAlteracaoCadastroArmazem(
            System.Collections.Generic.List<string> alteracoes,
            string campo,
            object anterior,
            object novo)
        {
            // Null and DBNull both count as empty, and values are trimmed. A NULL description in
            // the database and an empty text box therefore compare equal and record no change.
            string valorAnterior = anterior == null || anterior == DBNull.Value
                ? string.Empty
                : Convert.ToString(anterior).Trim();

            string valorNovo = novo == null || novo == DBNull.Value
                ? string.Empty
                : Convert.ToString(novo).Trim();

            // The comparison is ordinal, so a change in letter case alone is recorded as a change.
            if (string.Equals(valorAnterior, valorNovo, StringComparison.Ordinal))
                return;

            alteracoes.Add(
                campo + ": " +
                MostrarValorCadastroArmazem(valorAnterior) +
                " → " +
                MostrarValorCadastroArmazem(valorNovo));
        }

        private void btnCorredorGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarEdicao()) return;

            if (cmbCorredorArmazem.SelectedValue == null)
            {
                MessageBox.Show("Seleciona o armazém.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // SelectedValue is the warehouse id chosen through the combo's value binding.
            int armazemId = Convert.ToInt32(cmbCorredorArmazem.SelectedValue);

            // Corridor codes are stored upper-cased, so "c1" is saved as "C1".
            string codigo = txtCorredorCodigo.Text.Trim().ToUpperInvariant();
            string descricao = txtCorredorDescricao.Text.Trim();
            // Falls back to "Ativo" if no state item is selected.
            string estado = ObterComboItem(cmbCorredorEstado, "Ativo");

            if (string.IsNullOrWhiteSpace(codigo))
            {
                MessageBox.Show("Indica o código do corredor.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtCorredorCodigo.Focus();
                return;
            }

            try
            {
                // The old values must be read before the UPDATE runs. Read afterwards, they would
                // already equal the new ones and the detail would report no changes.
                DataRow anterior = corredorId == 0
                    ? null
                    : ObterDadosAnterioresCorredor(corredorId);
                string detalheAlteracoes = corredorId == 0
                    ? string.Empty
                    : ConstruirDetalheAlteracoesCorredor(anterior,
                        armazemId,
                        codigo,
                        descricao,
                        estado);

                using (MySqlConnection ligacao = Conexao.Abrir())
                {
                    using (MySqlCommand comando = new MySqlCommand())
                    {
                        comando.Connection = ligacao;

                        if (corredorId == 0)
                        {
                            comando.CommandText = @"
                            INSERT INTO Corredores
                                (ArmazemId, Codigo, Descricao, Estado)
                            VALUES
                                (@ArmazemId, @Codigo, @Descricao, @Estado)";
                        }
                        else
                        {
                            comando.CommandText = @"
                            UPDATE Corredores
                            SET ArmazemId = @ArmazemId,
                                Codigo = @Codigo,
                                Descricao = @Descricao,
                                Estado = @Estado
                            WHERE Id = @Id";

                            // @Id is added only for the UPDATE; the INSERT text has no @Id
                            // placeholder.
                            comando.Parameters.Add("@Id", MySqlDbType.Int32).Value = corredorId;
                        }

                        comando.Parameters.Add("@ArmazemId", MySqlDbType.Int32).Value = armazemId;
                        comando.Parameters.Add("@Codigo", MySqlDbType.VarChar, 20).Value = codigo;
                        // An empty description is stored as NULL rather than as an empty string.
                        comando.Parameters.Add("@Descricao", MySqlDbType.VarChar, 100).Value =
                            string.IsNullOrWhiteSpace(descricao) ? (object)DBNull.Value : descricao;
                        comando.Parameters.Add("@Estado", MySqlDbType.VarChar, 20).Value = estado;

                        comando.ExecuteNonQuery();
                    }
                }

                // Runs only after the write succeeded. A creation records all fields; an edit
                // records the change detail built earlier.
                AuditoriaService.Registar(
                    "Armazém",
                    corredorId == 0 ? "CRIAR CORREDOR" : "EDITAR CORREDOR",
                    corredorId == 0
                        ? "Corredor criado | Armazém: " +
                          ObterCodigoArmazemAuditoria(armazemId) + " | Código: " + codigo +
                          " | Descrição: " + MostrarValorCadastroArmazem(descricao) +
                          " | Estado: " + estado
                        : "Corredor ID " + corredorId.ToString() +
                          " alterado | " + detalheAlteracoes);

                // Reloads with the current filter so the search stays applied, then clears the
                // form, which resets corredorId to 0.
                CarregarCorredores(txtCorredorPesquisa.Text);
                LimparCorredor();
            }
            catch (MySqlException ex)
            {
                // These numbers, which include MySQL's duplicate-entry code 1062, are shown as a
                // duplicate corridor in the chosen warehouse instead of a raw error.
                if (ex.Number == 2601 || ex.Number == 2627 || ex.Number == 1062)
                {
                    MessageBox.Show(
                        "Já existe esse corredor no armazém selecionado.",
                        "Corredor duplicado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show(
                    "Não foi possível guardar o corredor.\n\n" + ex.Message,
                    "Corredores",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnCorredorEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarEdicao()) return;

            // Deleting needs a row selected from the grid; corredorId 0 means none is selected.
            if (corredorId == 0)
            {
                MessageBox.Show("Seleciona um corredor para eliminar.",
                    "Corredores",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            MessageBoxResult resposta = MessageBox.Show(
                "Pretende eliminar o corredor selecionado?",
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
                        "DELETE FROM Corredores WHERE Id = @Id",
                        ligacao))
                    {
                        comando.Parameters.Add("@Id", MySqlDbType.Int32).Value = corredorId;
                        comando.ExecuteNonQuery();
                    }
                }

                // The audit text takes the code from the text box, which was filled from the grid
                // selection.
                AuditoriaService.Registar(
                    "Armazém",
                    "ELIMINAR",
                    "Eliminou o corredor " + txtCorredorCodigo.Text.Trim() + ".");

                CarregarCorredores(txtCorredorPesquisa.Text);
                LimparCorredor();
            }
            catch (MySqlException ex)
            {
                // These numbers, which include MySQL's foreign-key refusal 1451, mean that other
                // records still reference the corridor.
                if (ex.Number == 547 || ex.Number == 1451)
                {
                    MessageBox.Show(
                        "Não é possível eliminar este corredor porque tem registos associados.",
                        "Corredores",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                MessageBox.Show(
                    "Não foi possível eliminar o corredor.\n\n" + ex.Message,
                    "Corredores",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnCorredorNovo_Click(object sender, RoutedEventArgs e)
        {
            LimparCorredor();
        }

        private void gridCorredores_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, for example by LimparCorredor.
            // The form is then left as it is.
            DataRowView linha = gridCorredores.SelectedItem as DataRowView;

            if (linha == null)
                return;

            corredorId = Convert.ToInt32(linha["Id"]);
            // Selects the warehouse in the combo by its id.
            cmbCorredorArmazem.SelectedValue = Convert.ToInt32(linha["ArmazemId"]);
            txtCorredorCodigo.Text = Convert.ToString(linha["Codigo"]);
            // A NULL description shows as an empty box, matching how the save stores blanks as
            // NULL.
            txtCorredorDescricao.Text = linha["Descricao"] == DBNull.Value ? "" : Convert.ToString(linha["Descricao"]);

            SelecionarComboItem(cmbCorredorEstado, Convert.ToString(linha["Estado"]));
        }

        private void txtCorredorPesquisa_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips queries for text changes raised before the window has loaded. After that, each
            // keystroke reruns the filtered query.
            if (IsLoaded)
            {
                CarregarCorredores(txtCorredorPesquisa.Text);
            }
        }

        private void LimparCorredor()
        {
            // Resetting the id makes the next save an INSERT.
            corredorId = 0;

            cmbCorredorArmazem.SelectedIndex = -1;
            txtCorredorCodigo.Clear();
            txtCorredorDescricao.Clear();
            cmbCorredorEstado.SelectedIndex = 0;

            // Clearing the grid selection raises SelectionChanged with no item, which the handler
            // ignores.
            gridCorredores.SelectedItem = null;
        }

        private string ObterComboItem(ComboBox combo, string valorPadrao)
        {
            // Only ComboBoxItem entries are read. Their Content text is the value saved, for
            // example "Ativo".
            ComboBoxItem item = combo.SelectedItem as ComboBoxItem;

            if (item == null || item.Content == null)
            {
                return valorPadrao;
            }

            return Convert.ToString(item.Content);
        }

        private void SelecionarComboItem(ComboBox combo, string valor)
        {
            foreach (object itemObj in combo.Items)
            {
                ComboBoxItem item = itemObj as ComboBoxItem;

                if (item == null)
                    continue;

                // Matches Content text ignoring case, so a stored "ativo" still selects "Ativo".
                if (string.Equals(Convert.ToString(item.Content), valor, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            // An unknown state falls back to the first item, so the combo never stays without a
            // selection.
            combo.SelectedIndex = 0;
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
