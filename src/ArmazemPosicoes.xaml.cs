/*
 * Runs a window for managing warehouse positions: it lists positions with their warehouse and
 * corridor, and lets the user create, edit and delete one from a form. The field posicaoId holds
 * the row being edited, with 0 meaning a new one. Picking a grid row fills the form and sets
 * posicaoId. LimparPosicao resets it to 0. Saving inserts or updates depending on that field. Each
 * write is recorded through AuditoriaService, and an edit's record lists only the fields whose
 * trimmed text changed. Every query opens its own connection through Conexao.Abrir. Only
 * MySqlException is caught and shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;

namespace Transportadora_1
{
    public partial class ArmazemPosicoes : Window
    {
        /// <summary>
        /// Id of the position loaded in the form, or 0 when the form holds a new position. Save,
        /// delete and the audit text all branch on this value.
        /// </summary>
        private int posicaoId = 0;

        /// <summary>
        /// Without structure permission, no data is queried. The denial check and Close are
        /// deferred to the Loaded event, so they happen once the window is showing.
        /// </summary>
        public ArmazemPosicoes()
        {
            InitializeComponent();

            if (!PodeGerirEstrutura())
            {
                Loaded += (_, e) =>
                {
                    Permissao.Verificar(false, "Armazém - estrutura");
                    Close();
                };
                return;
            }

            // Warehouses load first so the grid and form have their lookup ready. LimparPosicao
            // then leaves the form in new-position mode with the first state item chosen.
            cmbPosicaoEstado.SelectedIndex = 0;

            CarregarComboArmazensPosicoes();
            CarregarPosicoes();
            LimparPosicao();
        }

        /// <summary>
        /// Reads a public static bool property of Sessao by name through reflection. A missing
        /// property, or one of another type, yields valorPadrao, so the window works whether or not
        /// the session defines that permission.
        /// </summary>
        private bool LerPermissaoOpcional(string nomePropriedade, bool valorPadrao)
        {
            PropertyInfo propriedade = typeof(Sessao).GetProperty(
                nomePropriedade,
                BindingFlags.Public | BindingFlags.Static);

            // A property whose type is not exactly bool is treated as absent rather than
            // converted.
            if (propriedade == null || propriedade.PropertyType != typeof(bool))
                return valorPadrao;

            object? valor = propriedade.GetValue(null, null);
            // The pattern match also covers a null result from GetValue, falling back to the
            // default.
            return valor is bool permitido ? permitido : valorPadrao;
        }

        /// <summary>
        /// The profile comparison ignores case, so "administrador" and "ADMINISTRADOR" both pass.
        /// </summary>
        private bool EhAdministrador()
        {
            return string.Equals(
                Sessao.Perfil,
                "Administrador",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The explicit PermArmazemEstrutura flag decides when Sessao has it. Otherwise only the
        /// Administrador profile may manage the structure.
        /// </summary>
        private bool PodeGerirEstrutura()
        {
            return LerPermissaoOpcional(
                "PermArmazemEstrutura",
                EhAdministrador());
        }

        /// <summary>
        /// Used as the guard at the start of save and delete. Its bool result decides whether those
        /// handlers go on.
        /// </summary>
        private bool VerificarEdicao()
        {
            return Permissao.Verificar(
                PodeGerirEstrutura(),
                "Armazém - estrutura");
        }

        // ============================
        // CARREGAR COMBOS
        // ============================

        private void CarregarComboArmazensPosicoes()
        {
            try
            {
                using MySqlConnection conn = Conexao.Abrir();

                // Only active warehouses are offered. Descricao joins code and name, for example
                // "A1 - Central", for display in the combo.
                const string sql = @"
                    SELECT Id,
                           Codigo,
                           Nome,
                           CONCAT(Codigo, ' - ', Nome) AS Descricao
                    FROM Armazens
                    WHERE Estado = 'Ativo'
                    ORDER BY Codigo, Nome";

                using MySqlCommand cmd = new MySqlCommand(sql, conn);

                DataTable dt = new DataTable();

                using MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                da.Fill(dt);

                // The combo binds to the DataTable's default view, so each item is a DataRowView
                // of this query.
                cmbPosicaoArmazem.ItemsSource = dt.DefaultView;
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar os armazéns das posições.\n\n" +
                    ex.Message,
                    "Posições",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Fills the corridor combo with the active corridors of one warehouse. It is called when
        /// the warehouse selection changes and when a grid row is loaded into the form.
        /// </summary>
        private void CarregarCorredoresPosicao(int armazemSelecionadoId)
        {
            try
            {
                using MySqlConnection conn = Conexao.Abrir();

                // Nome is never NULL, and Descricao adds " - text" only when a description exists.
                // So corridor "C2" with no description shows "C2", and with description "Frio"
                // shows "C2 - Frio".
                const string sql = @"
                    SELECT Id,
                           Codigo,
                           IFNULL(Descricao, '') AS Nome,
                           CONCAT(Codigo,
                               CASE
                                   WHEN IFNULL(Descricao, '') = '' THEN ''
                                   ELSE CONCAT(' - ', Descricao)
                               END) AS Descricao
                    FROM Corredores
                    WHERE ArmazemId = @ArmazemId
                      AND Estado = 'Ativo'
                    ORDER BY Codigo";

                using MySqlCommand cmd = new MySqlCommand(sql, conn);

                // The warehouse id is bound as a typed parameter rather than written into the SQL
                // text.
                cmd.Parameters.Add(
                    "@ArmazemId",
                    MySqlDbType.Int32
                ).Value = armazemSelecionadoId;

                DataTable dt = new DataTable();

                using MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                da.Fill(dt);

                cmbPosicaoCorredor.ItemsSource = dt.DefaultView;
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar os corredores das posições.\n\n" +
                    ex.Message,
                    "Posições",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Loads the grid, optionally filtered by a search term matched as a substring across
        /// warehouse code and name, corridor code, number, description and state.
        /// </summary>
        private void CarregarPosicoes(string pesquisa = "")
        {
            try
            {
                using MySqlConnection conn = Conexao.Abrir();

                // An empty @Pesquisa short-circuits the WHERE and returns every position. Codigo
                // left-pads the number to at least two digits, so 5 becomes "05" while 123 stays
                // "123". Numero is cast to text so a search like "12" also matches 112 or 120.
                const string sql = @"
                    SELECT
                        P.Id,
                        P.CorredorId,
                        C.ArmazemId,
                        A.Codigo AS ArmazemCodigo,
                        C.Codigo AS CorredorCodigo,
                        P.Numero,
                        LPAD(P.Numero, GREATEST(CHAR_LENGTH(P.Numero), 2), '0') AS Codigo,
                        P.Descricao,
                        P.Estado,
                        P.DataCriacao
                    FROM Posicoes P
                    INNER JOIN Corredores C
                        ON C.Id = P.CorredorId
                    INNER JOIN Armazens A
                        ON A.Id = C.ArmazemId
                    WHERE @Pesquisa = ''
                       OR A.Codigo LIKE CONCAT('%', @Pesquisa, '%')
OR A.Nome LIKE CONCAT('%', @Pesquisa, '%')
OR C.Codigo LIKE CONCAT('%', @Pesquisa, '%')
OR CAST(P.Numero AS CHAR) LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(P.Descricao, '') LIKE CONCAT('%', @Pesquisa, '%')
                       OR P.Estado LIKE CONCAT('%', @Pesquisa, '%')
                    ORDER BY A.Codigo, C.Codigo, P.Numero";

                using MySqlCommand cmd = new MySqlCommand(sql, conn);

                // The term is trimmed first, so a search of only spaces becomes '' and lists
                // everything.
                cmd.Parameters.Add(
                    "@Pesquisa",
                    MySqlDbType.VarChar,
                    100
                ).Value = pesquisa.Trim();

                DataTable dt = new DataTable();

                using MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                da.Fill(dt);

                gridPosicoes.ItemsSource = dt.DefaultView;
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar as posições.\n\n" +
                    ex.Message,
                    "Posições",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        // =====================================================
        // EVENTOS DE POSIÇÕES
        // =====================================================

        private void cmbPosicaoArmazem_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // Clearing the corridor list first means a warehouse change, or a cleared selection,
            // never leaves corridors of the previous warehouse selectable.
            cmbPosicaoCorredor.ItemsSource = null;

            if (cmbPosicaoArmazem.SelectedValue == null)
                return;

            // SelectedValue is parsed from its text form, so a value that is not an integer loads
            // no corridors.
            if (int.TryParse(
                Convert.ToString(cmbPosicaoArmazem.SelectedValue),
                out int armazemId))
            {
                CarregarCorredoresPosicao(armazemId);
            }
        }

        /// <summary>
        /// Reads the stored values of one position before an update, for the audit diff. It returns
        /// null when the id no longer exists.
        /// </summary>
        private DataRow? ObterDadosAnterioresPosicao(int id)
        {
            using MySqlConnection conn = Conexao.Abrir();

            const string sql = @"
                SELECT
                    P.CorredorId,
                    IFNULL(C.Codigo, '') AS CorredorCodigo,
                    P.Numero,
                    P.Descricao,
                    P.Estado
                FROM Posicoes P
                LEFT JOIN Corredores C
                    ON C.Id = P.CorredorId
                WHERE P.Id = @Id";

            using MySqlCommand cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.Add("@Id", MySqlDbType.Int32).Value = id;

            DataTable dt = new DataTable();

            using MySqlDataAdapter da = new MySqlDataAdapter(cmd);
            da.Fill(dt);

            // A missing row gives null, which ConstruirDetalheAlteracoesPosicao reports as values
            // it could not obtain.
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// Builds the "Campo: old → new" text for an edited position, comparing each stored field
        /// with the value about to be saved. Unchanged fields are left out.
        /// </summary>
        private string ConstruirDetalheAlteracoesPosicao(
            DataRow? anterior,
            int corredorIdNovo,
            int numero,
            string descricao,
            string estado)
        {
            // Without the previous row, no comparison is possible and the audit gets a fixed
            // explanatory sentence instead.
            if (anterior == null)
                return "Não foi possível obter os valores anteriores.";

            List<string> alteracoes = new List<string>();

            // Corridors are compared by code, not id, so the new id is looked up to its code.
            // Moving from corridor "C1" to "C3" gives "Corredor: C1 → C3".
            AdicionarAlteracaoCadastroArmazem(
                alteracoes,
                "Corredor",
                anterior["CorredorCodigo"],
                ObterCodigoCorredorAuditoria(corredorIdNovo)
            );

            AdicionarAlteracaoCadastroArmazem(
                alteracoes,
                "Número",
                anterior["Numero"],
                numero
            );

            AdicionarAlteracaoCadastroArmazem(
                alteracoes,
                "Descrição",
                anterior["Descricao"],
                descricao
            );

            AdicionarAlteracaoCadastroArmazem(
                alteracoes,
                "Estado",
                anterior["Estado"],
                estado
            );

            // With changes, the parts are joined by " | ", for example "Número: 3 → 4 | Estado:
            // Ativo → Inativo". Saving an unchanged form still produces an audit line, with the
            // no-changes text.
            return alteracoes.Count == 0
                ? "Guardado sem alterações detetadas."
                : string.Join(" | ", alteracoes);
        }

        /// <summary>
        /// Returns the trimmed code of a corridor for audit text. When the corridor is missing or
        /// its code is NULL, it returns "ID " plus the id, for example "ID 7".
        /// </summary>
        private string ObterCodigoCorredorAuditoria(int corredorId)
        {
            using MySqlConnection conn = Conexao.Abrir();

            const string sql = @"
                SELECT Codigo
                FROM Corredores
                WHERE Id = @Id";

            using MySqlCommand cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.Add("@Id", MySqlDbType.Int32).Value = corredorId;

            object? valor = cmd.ExecuteScalar();

            // ExecuteScalar gives null when no row matches and DBNull when the column is NULL.
            // Both fall back to the id text.
            return valor == null || valor == DBNull.Value
                ? "ID " + corredorId
                : Convert.ToString(valor)!.Trim();
        }

        /// <summary>
        /// Blank or whitespace-only values are shown as "(vazio)" so an emptied field is visible in
        /// the audit text.
        /// </summary>
        private static string MostrarValorCadastroArmazem(string? valor)
        {
            return string.IsNullOrWhiteSpace(valor)
                ? "(vazio)"
                : valor!;
        }

        /// <summary>
        /// Adds a change entry only when the trimmed text of the old and new values differs. NULL
        /// and DBNull count as empty, so a NULL description and a blank new one are equal.
        /// </summary>
        private static void AdicionarAlteracaoCadastroArmazem(
            List<string> alteracoes,
            string campo,
            object? anterior,
            object? novo)
        {
            // Values are compared as strings, so a database int 3 and a new int 3 both become "3"
            // and match.
            string valorAnterior = anterior == null || anterior == DBNull.Value
                ? string.Empty
                : Convert.ToString(anterior)!.Trim();

            string valorNovo = novo == null || novo == DBNull.Value
                ? string.Empty
                : Convert.ToString(novo)!.Trim();

            // The ordinal comparison makes a change of letter case count as a change, for example
            // "ativo" to "Ativo".
            if (string.Equals(valorAnterior, valorNovo, StringComparison.Ordinal))
                return;

            alteracoes.Add(
                campo + ": " +
                MostrarValorCadastroArmazem(valorAnterior) +
                " → " +
                MostrarValorCadastroArmazem(valorNovo)
            );
        }

        /// <summary>
        /// Validates the form, then inserts when posicaoId is 0 or updates that row otherwise. It
        /// audits the write, reports success, reloads the grid with the current search and clears
        /// the form.
        /// </summary>
        private void btnPosicaoGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarEdicao())
                return;

            if (cmbPosicaoArmazem.SelectedValue == null)
            {
                MessageBox.Show(
                    "Seleciona o armazém.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );

                cmbPosicaoArmazem.Focus();
                return;
            }

            if (cmbPosicaoCorredor.SelectedValue == null)
            {
                MessageBox.Show(
                    "Seleciona o corredor.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );

                cmbPosicaoCorredor.Focus();
                return;
            }

            // Accepts only whole numbers above zero after trimming. "0", "-2" and "abc" all stop
            // here with focus on the number box.
            if (!int.TryParse(
                txtPosicaoNumero.Text.Trim(),
                out int numero)
                || numero <= 0)
            {
                MessageBox.Show(
                    "A posição deve ser um número superior a zero.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );

                txtPosicaoNumero.Focus();
                return;
            }

            // The corridor id comes from the combo's selected value, which the null check above
            // guarantees is set.
            int corredorId =
                Convert.ToInt32(cmbPosicaoCorredor.SelectedValue);

            string descricao =
                txtPosicaoDescricao.Text.Trim();

            // When no state item is selected, "Ativo" is saved.
            string estado =
                ObterComboItem(cmbPosicaoEstado, "Ativo");

            try
            {
                // Previous values are read, and the diff built, before the UPDATE runs. Otherwise
                // the comparison would see the already-saved values and report no changes.
                DataRow? dadosAnteriores =
                    posicaoId == 0
                        ? null
                        : ObterDadosAnterioresPosicao(posicaoId);

                string detalheAlteracoes =
                    posicaoId == 0
                        ? string.Empty
                        : ConstruirDetalheAlteracoesPosicao(
                            dadosAnteriores,
                            corredorId,
                            numero,
                            descricao,
                            estado
                        );

                using MySqlConnection conn =
                    Conexao.Abrir();

                using MySqlCommand cmd =
                    new MySqlCommand();

                cmd.Connection = conn;

                // Parameters shared by both statements are added after this branch. Only @Id is
                // specific to the update.
                if (posicaoId == 0)
                {
                    cmd.CommandText = @"
                            INSERT INTO Posicoes
                                (CorredorId, Numero, Descricao, Estado)
                            VALUES
                                (@CorredorId, @Numero, @Descricao, @Estado)";
                }
                else
                {
                    cmd.CommandText = @"
                            UPDATE Posicoes
                            SET CorredorId = @CorredorId,
                                Numero = @Numero,
                                Descricao = @Descricao,
                                Estado = @Estado
                            WHERE Id = @Id";

                    cmd.Parameters.Add(
                        "@Id",
                        MySqlDbType.Int32
                    ).Value = posicaoId;
                }

                cmd.Parameters.Add(
                    "@CorredorId",
                    MySqlDbType.Int32
                ).Value = corredorId;

                cmd.Parameters.Add(
                    "@Numero",
                    MySqlDbType.Int32
                ).Value = numero;

                // A blank description is stored as NULL rather than an empty string. This matches
                // how the grid and the audit treat NULL as empty.
                cmd.Parameters.Add(
                    "@Descricao",
                    MySqlDbType.VarChar,
                    100
                ).Value =
                    string.IsNullOrWhiteSpace(descricao)
                        ? (object)DBNull.Value
                        : descricao;

                cmd.Parameters.Add(
                    "@Estado",
                    MySqlDbType.VarChar,
                    20
                ).Value = estado;

                // An edit that matches no row, because the position was deleted meanwhile, shows
                // no success message and is not logged.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    MessageBox.Show(
                        "A posição selecionada já não existe.",
                        "Posições",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                // A creation is logged with all saved values, with the number formatted "00" to
                // match the grid's Codigo, for example 5 as "05". An edit is logged with the
                // position id and the diff built before the update.
                AuditoriaService.Registar(
                    "Armazém",
                    posicaoId == 0
                        ? "CRIAR POSIÇÃO"
                        : "EDITAR POSIÇÃO",
                    posicaoId == 0
                        ? "Posição criada | Corredor: " +
                          ObterCodigoCorredorAuditoria(corredorId) +
                          " | Número: " + numero.ToString("00") +
                          " | Descrição: " +
                          MostrarValorCadastroArmazem(descricao) +
                          " | Estado: " + estado
                        : "Posição ID " + posicaoId +
                          " alterada | " +
                          detalheAlteracoes
                );

                MessageBox.Show(
                    posicaoId == 0
                        ? "Posição criada com sucesso."
                        : "Posição atualizada com sucesso.",
                    "Posições",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                // The grid reloads with the current search text so the user's filter survives the
                // save.
                CarregarPosicoes(txtPosicaoPesquisa.Text);
                LimparPosicao();
            }
            catch (MySqlException ex)
            {
                // The error numbers listed here are the ones shown to the user as the position
                // already existing in that corridor. Any other database error falls through to the
                // generic message with its text.
                if (ex.Number == 1062
                    || ex.Number == 2601
                    || ex.Number == 2627)
                {
                    MessageBox.Show(
                        "Já existe essa posição no corredor selecionado.",
                        "Posição duplicada",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );

                    return;
                }

                MessageBox.Show(
                    "Não foi possível guardar a posição.\n\n" +
                    ex.Message,
                    "Posições",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Deletes the position in posicaoId after a Yes/No confirmation, then audits, reloads the
        /// grid and clears the form.
        /// </summary>
        private void btnPosicaoEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarEdicao())
                return;

            if (posicaoId == 0)
            {
                MessageBox.Show(
                    "Seleciona uma posição para eliminar.",
                    "Posições",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            MessageBoxResult resultado = MessageBox.Show(
                "Pretende eliminar a posição selecionada?",
                "Confirmar eliminação",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            if (resultado != MessageBoxResult.Yes)
                return;

            try
            {
                using MySqlConnection conn = Conexao.Abrir();

                using MySqlCommand cmd = new MySqlCommand(
                    "DELETE FROM Posicoes WHERE Id = @Id",
                    conn
                );

                cmd.Parameters.Add("@Id", MySqlDbType.Int32).Value = posicaoId;

                // The number of affected rows is not checked, so the audit and reload happen even
                // if the row was already gone.
                cmd.ExecuteNonQuery();

                // The audit text uses the number box's current content rather than a value read
                // from the database.
                AuditoriaService.Registar(
                    "Armazém",
                    "ELIMINAR",
                    "Eliminou a posição " + txtPosicaoNumero.Text.Trim() + "."
                );

                CarregarPosicoes(txtPosicaoPesquisa.Text);
                LimparPosicao();
            }
            catch (MySqlException ex)
            {
                // These two error numbers are reported as the position still having heights
                // (alturas) attached. Every other error shows the database message.
                bool temDependencia = ex.Number == 547 || ex.Number == 1451;

                MessageBox.Show(
                    temDependencia
                        ? "Não é possível eliminar esta posição porque tem alturas associadas."
                        : "Não foi possível eliminar a posição.\n\n" + ex.Message,
                    "Posições",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void btnPosicaoNovo_Click(object sender, RoutedEventArgs e)
        {
            LimparPosicao();
        }

        /// <summary>
        /// Loads the selected grid row into the form. Clearing the selection, as LimparPosicao
        /// does, returns early because SelectedItem is then not a DataRowView.
        /// </summary>
        private void gridPosicoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridPosicoes.SelectedItem is not DataRowView selecionado)
                return;

            // Setting posicaoId here switches the next save from insert to update.
            posicaoId = Convert.ToInt32(selecionado["Id"]);
            int armazemId = Convert.ToInt32(selecionado["ArmazemId"]);
            cmbPosicaoArmazem.SelectedValue = armazemId;
            // Corridors are loaded explicitly before their value is set. The warehouse combo's
            // handler runs only when its selection actually changes, so reselecting a row from the
            // same warehouse would otherwise find no corridor list.
            CarregarCorredoresPosicao(armazemId);
            cmbPosicaoCorredor.SelectedValue = Convert.ToInt32(selecionado["CorredorId"]);

            txtPosicaoNumero.Text =
                Convert.ToString(selecionado["Numero"]);

            // A NULL description shows as an empty box, which saves back as NULL.
            txtPosicaoDescricao.Text =
                selecionado["Descricao"] == DBNull.Value
                    ? ""
                    : Convert.ToString(selecionado["Descricao"]);

            // The stored state is matched to a combo item ignoring case. An unknown state falls
            // back to the first item.
            SelecionarComboItem(
                cmbPosicaoEstado,
                Convert.ToString(selecionado["Estado"])
            );
        }

        /// <summary>
        /// IsLoaded skips text changes raised before the window has loaded. The constructor already
        /// performs the first load.
        /// </summary>
        private void txtPosicaoPesquisa_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded)
            {
                CarregarPosicoes(txtPosicaoPesquisa.Text);
            }
        }

        // ============================
        // AUXILIARES
        // ============================

        private void LimparPosicao()
        {
            // Resetting the id to 0 makes the next save an insert.
            posicaoId = 0;

            // Clearing the warehouse also fires its selection handler, which empties the corridors
            // and returns on the null value. The explicit null below clears them regardless.
            cmbPosicaoArmazem.SelectedIndex = -1;
            cmbPosicaoCorredor.ItemsSource = null;

            txtPosicaoNumero.Clear();
            txtPosicaoDescricao.Clear();
            cmbPosicaoEstado.SelectedIndex = 0;

            // Deselecting the grid raises its selection handler, which ignores the null item and
            // so leaves the cleared form intact.
            gridPosicoes.SelectedItem = null;
        }

        /// <summary>
        /// Returns the text of the selected ComboBoxItem. It falls back to valorPadrao when nothing
        /// is selected, the item is another type, or its Content is null.
        /// </summary>
        private string ObterComboItem(ComboBox combo, string valorPadrao)
        {
            if (combo.SelectedItem is not ComboBoxItem item || item.Content == null)
                return valorPadrao;

            return Convert.ToString(item.Content)!;
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose content text equals valor, ignoring case. For
        /// example, "inativo" selects "Inativo". Items that are not ComboBoxItem are skipped.
        /// </summary>
        private void SelecionarComboItem(ComboBox combo, string? valor)
        {
            foreach (var item in combo.Items)
            {
                if (item is not ComboBoxItem comboItem)
                    continue;

                if (string.Equals(
                    Convert.ToString(comboItem.Content),
                    valor,
                    StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = comboItem;
                    return;
                }
            }

            // With no match, including a null valor, the first item is selected, so the state
            // combo is never left empty.
            combo.SelectedIndex = 0;
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
