/*
 * Shows a window for maintaining the heights (alturas) stacked on warehouse positions, each tied
 * to a position inside a corridor inside a warehouse. Three cascading combo boxes narrow the
 * choice from warehouse to corridor to position, and a searchable grid lists every height with its
 * full location. The field alturaId is the shared state: zero means the form describes a new row,
 * and any other value is the row picked in the grid. Saving and deleting write to the Alturas
 * table and then record an audit entry. Edits are audited as a field-by-field diff built from the
 * row as it was read before the update.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Transportadora_1
{
    public partial class ArmazemAlturas : Window
    {
        /// <summary>
        /// Zero means the form holds a new, unsaved height; otherwise it is the Id of the row
        /// picked in the grid. It is set by gridAlturas_SelectionChanged and reset by LimparAltura,
        /// and it decides between INSERT and UPDATE on save and whether delete is allowed.
        /// </summary>
        private int alturaId = 0;

        public ArmazemAlturas()
        {
            InitializeComponent();

            // Without the structure permission the window loads no data and closes itself.
            if (!PodeGerirEstrutura())
            {
                // The denial message and Close are deferred to Loaded, so they run on the shown
                // window rather than inside the constructor; the return skips all data loading.
                Loaded += (_, __) =>
                {
                    Permissao.Verificar(false, "Armazém - estrutura");
                    Close();
                };
                return;
            }

            // The state combo is set before LimparAltura runs, and LimparAltura sets it to index 0
            // again.
            cmbAlturaEstado.SelectedIndex = 0;

            CarregarComboArmazensAlturas();
            CarregarAlturas();
            LimparAltura();
        }
        /// <summary>
        /// Reads a public static bool property of Sessao by name through reflection. If the
        /// property does not exist, is not bool, or yields no bool value, valorPadrao is returned.
        /// For example, with no PermArmazemEstrutura property on Sessao, the result falls back to
        /// the administrator check.
        /// </summary>
        private bool LerPermissaoOpcional(string nomePropriedade, bool valorPadrao)
        {
            PropertyInfo propriedade = typeof(Sessao).GetProperty(
                nomePropriedade,
                BindingFlags.Static | BindingFlags.Public);

            if (propriedade != null && propriedade.PropertyType == typeof(bool))
            {
                object valor = propriedade.GetValue(null, null);
                if (valor is bool) return (bool)valor;
            }

            return valorPadrao;
        }

        /// <summary>
        /// The profile name is compared case-insensitively, so "administrador" also counts.
        /// </summary>
        private bool EhAdministrador()
        {
            return string.Equals(
                Sessao.Perfil,
                "Administrador",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An explicit PermArmazemEstrutura flag wins when present; otherwise only the
        /// Administrador profile may manage structure.
        /// </summary>
        private bool PodeGerirEstrutura()
        {
            return LerPermissaoOpcional(
                "PermArmazemEstrutura",
                EhAdministrador());
        }

        /// <summary>
        /// Re-checks permission at the moment of each write and lets Permissao.Verificar report a
        /// denial; callers abort when it returns false.
        /// </summary>
        private bool VerificarEdicao()
        {
            return Permissao.Verificar(PodeGerirEstrutura(), "Armazém - estrutura");
        }
        
        /// <summary>
        /// Fills the warehouse combo with active warehouses only, ordered by code, with a "Codigo -
        /// Nome" text column. On a database error the combo keeps its previous source and the user
        /// gets a message.
        /// </summary>
        private void CarregarComboArmazensAlturas()
        {
            try
            {
                using (MySqlConnection con = Conexao.Abrir())
                {
                    string sql = @"
                    SELECT Id,
                           Codigo,
                           Nome,
                           CONCAT(Codigo, ' - ', Nome) AS Descricao
                    FROM Armazens
                    WHERE Estado = 'Ativo'
                    ORDER BY Codigo, Nome";

                    using (MySqlCommand cmd = new MySqlCommand(sql, con))
                    {
                        DataTable dt = new DataTable();
                        new MySqlDataAdapter(cmd).Fill(dt);

                        cmbAlturaArmazem.ItemsSource = dt.DefaultView;
                    }
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar os armazéns das alturas.\n\n" + ex.Message,
                    "Alturas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the active corridors of one warehouse into the corridor combo. The display text is
        /// the code alone when the description is null or empty, otherwise "code - description",
        /// for example "C1 - Norte" or just "C1".
        /// </summary>
        private void CarregarCorredoresAltura(int armazemSelecionadoId)
        {
            try
            {
                using (MySqlConnection con = Conexao.Abrir())
                {
                    string sql = @"
    SELECT Id,
           Codigo,
           CONCAT(
               Codigo,
               CASE
                   WHEN IFNULL(Descricao, '') = '' THEN ''
                   ELSE CONCAT(' - ', Descricao)
               END
           ) AS Descricao
    FROM Corredores
    WHERE ArmazemId = @ArmazemId
      AND Estado = 'Ativo'
    ORDER BY Codigo";

                    using (MySqlCommand cmd = new MySqlCommand(sql, con))
                    {
                        cmd.Parameters.Add("@ArmazemId", MySqlDbType.Int32).Value =
                            armazemSelecionadoId;

                        DataTable dt = new DataTable();
                        new MySqlDataAdapter(cmd).Fill(dt);

                        cmbAlturaCorredor.ItemsSource = dt.DefaultView;
                    }
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar os corredores das alturas.\n\n" + ex.Message,
                    "Alturas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the active positions of one corridor. The number is left-padded with zeros to at
        /// least two characters, so 5 shows as "05" and 123 stays "123", and the description is
        /// appended the same way as for corridors.
        /// </summary>
        private void CarregarPosicoesAltura(int corredorSelecionadoId)
        {
            try
            {
                using (MySqlConnection con = Conexao.Abrir())
                {
                    string sql = @"
                  SELECT Id,
       Numero,
       CONCAT(
           LPAD(Numero, GREATEST(CHAR_LENGTH(Numero), 2), '0'),
           CASE
               WHEN IFNULL(Descricao, '') = '' THEN ''
               ELSE CONCAT(' - ', Descricao)
           END
       ) AS Descricao
FROM Posicoes
WHERE CorredorId = @CorredorId
  AND Estado = 'Ativo'
ORDER BY Numero";

                    using (MySqlCommand cmd = new MySqlCommand(sql, con))
                    {
                        cmd.Parameters.Add("@CorredorId", MySqlDbType.Int32).Value =
                            corredorSelecionadoId;

                        DataTable dt = new DataTable();
                        new MySqlDataAdapter(cmd).Fill(dt);

                        cmbAlturaPosicao.ItemsSource = dt.DefaultView;
                    }
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar as posições das alturas.\n\n" + ex.Message,
                    "Alturas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the grid with every height joined to its position, corridor and warehouse, ordered
        /// by warehouse, corridor, position and height. An empty search string matches all rows;
        /// otherwise the term is matched as a substring of any listed column. ArmazemId, CorredorId
        /// and PosicaoId are selected so the grid selection handler can restore the cascading
        /// combos.
        /// </summary>
        private void CarregarAlturas(string pesquisa = "")
        {
            try
            {
                using (MySqlConnection con = Conexao.Abrir())
                {
                    // Inner joins drop heights whose position, corridor or warehouse row is
                    // missing, so such heights never appear in the grid.
                    string sql = @"
                    SELECT
                        H.Id,
                        H.PosicaoId,
                        P.CorredorId,
                        C.ArmazemId,
                        A.Codigo AS ArmazemCodigo,
                        C.Codigo AS CorredorCodigo,
                        LPAD(P.Numero, GREATEST(CHAR_LENGTH(P.Numero), 2), '0')
                            AS PosicaoCodigo,
                        H.Numero,
                        LPAD(H.Numero, GREATEST(CHAR_LENGTH(H.Numero), 2), '0')
                            AS Codigo,
                        H.Descricao,
                        H.Estado,
                        H.DataCriacao
                    FROM Alturas H
                    INNER JOIN Posicoes P
                        ON P.Id = H.PosicaoId
                    INNER JOIN Corredores C
                        ON C.Id = P.CorredorId
                    INNER JOIN Armazens A
                        ON A.Id = C.ArmazemId
                    WHERE @Pesquisa = ''
                       OR A.Codigo LIKE CONCAT('%', @Pesquisa, '%')
                       OR A.Nome LIKE CONCAT('%', @Pesquisa, '%')
                       OR C.Codigo LIKE CONCAT('%', @Pesquisa, '%')
                       OR CAST(P.Numero AS CHAR) LIKE CONCAT('%', @Pesquisa, '%')
                       OR CAST(H.Numero AS CHAR) LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(H.Descricao, '') LIKE CONCAT('%', @Pesquisa, '%')
                       OR H.Estado LIKE CONCAT('%', @Pesquisa, '%')
                    ORDER BY A.Codigo, C.Codigo, P.Numero, H.Numero";

                    using (MySqlCommand cmd = new MySqlCommand(sql, con))
                    {
                        // The search text is trimmed, so a term of only spaces behaves like an
                        // empty one and lists everything.
                        cmd.Parameters.Add(
                            "@Pesquisa",
                            MySqlDbType.VarChar,
                            100).Value = pesquisa.Trim();

                        DataTable dt = new DataTable();
                        new MySqlDataAdapter(cmd).Fill(dt);

                        gridAlturas.ItemsSource = dt.DefaultView;
                    }
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar as alturas.\n\n" + ex.Message,
                    "Alturas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Changing the warehouse always empties the corridor and position lists first, so a stale
        /// corridor or position from another warehouse cannot stay selected. When the selection is
        /// cleared, for example by LimparAltura, nothing is reloaded.
        /// </summary>
        private void cmbAlturaArmazem_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            cmbAlturaCorredor.ItemsSource = null;
            cmbAlturaPosicao.ItemsSource = null;

            if (cmbAlturaArmazem.SelectedValue == null)
                return;

            int armazemSelecionadoId;

            // SelectedValue is converted through a string so a value that does not parse as an int
            // just leaves the corridor list empty.
            if (int.TryParse(
                Convert.ToString(cmbAlturaArmazem.SelectedValue),
                out armazemSelecionadoId))
            {
                CarregarCorredoresAltura(armazemSelecionadoId);
            }
        }

        /// <summary>
        /// Same cascade one level down: a new corridor clears the positions and reloads them only
        /// for a valid corridor id.
        /// </summary>
        private void cmbAlturaCorredor_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            cmbAlturaPosicao.ItemsSource = null;

            if (cmbAlturaCorredor.SelectedValue == null)
                return;

            int corredorSelecionadoId;

            if (int.TryParse(
                Convert.ToString(cmbAlturaCorredor.SelectedValue),
                out corredorSelecionadoId))
            {
                CarregarPosicoesAltura(corredorSelecionadoId);
            }
        }


        /// <summary>
        /// Reads the stored values of one height before it is overwritten, for the audit diff. Left
        /// joins keep the row even if its position or corridor is gone. It returns null when the Id
        /// no longer exists. Database errors are not caught here and reach the caller's handler.
        /// </summary>
        private DataRow ObterDadosAnterioresAltura(int id)
        {
            using (MySqlConnection con = Conexao.Abrir())
            {
                string sql = @"
                SELECT
                    H.PosicaoId,
                    CONCAT(IFNULL(C.Codigo, ''), '-', LPAD(P.Numero, GREATEST(CHAR_LENGTH(P.Numero), 2), '0'))
                        AS PosicaoDescricao,
                    H.Numero,
                    H.Descricao,
                    H.Estado
                FROM Alturas H
                LEFT JOIN Posicoes P
                    ON P.Id = H.PosicaoId
                LEFT JOIN Corredores C
                    ON C.Id = P.CorredorId
                WHERE H.Id = @Id";

                using (MySqlCommand cmd = new MySqlCommand(sql, con))
                {
                    cmd.Parameters.Add("@Id", MySqlDbType.Int32).Value = id;

                    DataTable dt = new DataTable();
                    new MySqlDataAdapter(cmd).Fill(dt);

                    return dt.Rows.Count > 0
                        ? dt.Rows[0]
                        : null;
                }
            }
        }
        /// <summary>
        /// Produces the audit text for an edit by comparing each stored field with the value about
        /// to be saved. Only changed fields are listed, joined by " | ". A null row yields a fixed
        /// notice instead.
        /// </summary>
        private string ConstruirDetalheAlteracoesAltura(
            DataRow anterior,
            int posicaoIdNovo,
            int numero,
            string descricao,
            string estado)
        {
            if (anterior == null)
                return "Não foi possível obter os valores anteriores.";

            System.Collections.Generic.List<string> alteracoes =
                new System.Collections.Generic.List<string>();

            // The old position is compared as display text, so the new position id is turned into
            // that text too. This costs one extra query.
            AdicionarAlteracaoCadastroArmazem(
                alteracoes,
                "Posição",
                anterior["PosicaoDescricao"],
                ObterDescricaoPosicaoAuditoria(posicaoIdNovo));

            // The int is compared through its string form, so a stored 5 and a new 5 both read "5"
            // and are not reported.
            AdicionarAlteracaoCadastroArmazem(
                alteracoes,
                "Número",
                anterior["Numero"],
                numero);

            AdicionarAlteracaoCadastroArmazem(
                alteracoes,
                "Descrição",
                anterior["Descricao"],
                descricao);

            AdicionarAlteracaoCadastroArmazem(
                alteracoes,
                "Estado",
                anterior["Estado"],
                estado);

            // An edit that changes nothing still gets audited, with a note that no difference was
            // found.
            return alteracoes.Count == 0
                ? "Guardado sem alterações detetadas."
                : string.Join(" | ", alteracoes);
        }
        /// <summary>
        /// Returns a readable "corridor-position" label for a position id, or "ID " plus the id
        /// (for example "ID 7") when the query finds no row or yields NULL.
        /// </summary>
        private string ObterDescricaoPosicaoAuditoria(int posicaoId)
        {
            using (MySqlConnection con = Conexao.Abrir())
            {
                string sql = @"
                SELECT
                    CONCAT(IFNULL(C.Codigo, ''), '-',
                    LPAD(P.Numero, GREATEST(CHAR_LENGTH(P.Numero), 2), '0'))
                FROM Posicoes P
                LEFT JOIN Corredores C
                    ON C.Id = P.CorredorId
                WHERE P.Id = @Id";

                using (MySqlCommand cmd = new MySqlCommand(sql, con))
                {
                    cmd.Parameters.Add("@Id", MySqlDbType.Int32).Value = posicaoId;

                    object resultado = cmd.ExecuteScalar();

                    return resultado == null || resultado == DBNull.Value
                        ? "ID " + posicaoId.ToString()
                        : Convert.ToString(resultado).Trim();
                }
            }
        }

        /// <summary>
        /// Empty or whitespace values are shown as "(vazio)" in audit texts, so a cleared field is
        /// still visible in the log.
        /// </summary>
        private static string MostrarValorCadastroArmazem(string valor)
        {
            return string.IsNullOrWhiteSpace(valor)
                ? "(vazio)"
                : valor;
        }

        /// <summary>
        /// Adds one "Campo: old → new" entry to alteracoes when the two values differ. Null and
        /// DBNull both count as an empty string and values are trimmed before an ordinal,
        /// case-sensitive comparison. For example, a description "A" changed to "" adds "Descrição:
        /// A → (vazio)", while "a" to "A" is reported as a change.
        /// </summary>
        private static void AdicionarAlteracaoCadastroArmazem(
            System.Collections.Generic.List<string> alteracoes,
            string campo,
            object anterior,
            object novo)
        {
            string valorAnterior = anterior == null || anterior == DBNull.Value
                ? string.Empty
                : Convert.ToString(anterior).Trim();

            string valorNovo = novo == null || novo == DBNull.Value
                ? string.Empty
                : Convert.ToString(novo).Trim();

            if (string.Equals(valorAnterior, valorNovo, StringComparison.Ordinal))
                return;

            alteracoes.Add(
                campo + ": " +
                MostrarValorCadastroArmazem(valorAnterior) +
                " → " +
                MostrarValorCadastroArmazem(valorNovo));
        }

        /// <summary>
        /// Validates the form, saves the height as an insert or an update depending on alturaId,
        /// audits it, then refreshes the grid and clears the form. Database errors are shown to the
        /// user, and a duplicate gets its own message.
        /// </summary>
        private void btnAlturaGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarEdicao())
                return;
            // Checks run in combo order (warehouse, corridor, position) and focus the first
            // missing one. Only the position id is actually saved.
            if (cmbAlturaArmazem.SelectedValue == null)
            {
                MessageBox.Show(
                    "Seleciona o armazém.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                cmbAlturaArmazem.Focus();
                return;
            }

            if (cmbAlturaCorredor.SelectedValue == null)
            {
                MessageBox.Show(
                    "Seleciona o corredor.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                cmbAlturaCorredor.Focus();
                return;
            }

            if (cmbAlturaPosicao.SelectedValue == null)
            {
                MessageBox.Show(
                    "Seleciona a posição.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                cmbAlturaPosicao.Focus();
                return;
            }

            int numeroAltura;

            // Zero is accepted as a height; negative or non-numeric text is rejected before any
            // database access.
            if (!int.TryParse(txtAlturaNumero.Text.Trim(), out numeroAltura) ||
                numeroAltura < 0)
            {
                MessageBox.Show(
                    "A altura deve ser zero ou um número superior.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtAlturaNumero.Focus();
                return;
            }

            int posicaoSelecionadaId = Convert.ToInt32(
                cmbAlturaPosicao.SelectedValue);

            string descricao = txtAlturaDescricao.Text.Trim();
            // Falls back to "Ativo" if no state item is selected.
            string estado = ObterComboItem(cmbAlturaEstado, "Ativo");

            try
            {
                // The old values are read before the UPDATE runs, because afterwards the row
                // already holds the new values and the diff would be empty.
                DataRow anterior = alturaId == 0
                    ? null
                    : ObterDadosAnterioresAltura(alturaId);

                string detalheAuditoria = alturaId == 0
                    ? string.Empty
                    : ConstruirDetalheAlteracoesAltura(
                        anterior,
                        posicaoSelecionadaId,
                        numeroAltura,
                        descricao,
                        estado);

                using (MySqlConnection con = Conexao.Abrir())
                {
                    using (MySqlCommand cmd = new MySqlCommand())
                    {
                        cmd.Connection = con;

                        if (alturaId == 0)
                        {
                            cmd.CommandText = @"
                            INSERT INTO Alturas
                                (PosicaoId, Numero, Descricao, Estado)
                            VALUES
                                (@PosicaoId, @Numero, @Descricao, @Estado)";
                        }
                        else
                        {
                            cmd.CommandText = @"
                            UPDATE Alturas
                            SET PosicaoId = @PosicaoId,
                                Numero = @Numero,
                                Descricao = @Descricao,
                                Estado = @Estado
                            WHERE Id = @Id";

                            cmd.Parameters.Add(
                                "@Id",
                                MySqlDbType.Int32).Value = alturaId;
                        }

                        cmd.Parameters.Add(
                            "@PosicaoId",
                            MySqlDbType.Int32).Value = posicaoSelecionadaId;

                        cmd.Parameters.Add(
                            "@Numero",
                            MySqlDbType.Int32).Value = numeroAltura;

                        // An empty description is stored as NULL rather than an empty string,
                        // which matches how the diff and the grid treat NULL as empty.
                        cmd.Parameters.Add(
                            "@Descricao",
                            MySqlDbType.VarChar,
                            100).Value =
                            string.IsNullOrWhiteSpace(descricao)
                                ? (object)DBNull.Value
                                : descricao;

                        cmd.Parameters.Add(
                            "@Estado",
                            MySqlDbType.VarChar,
                            20).Value = estado;

                        cmd.ExecuteNonQuery();
                    }
                }

                // The audit entry is written only after the command succeeded, and it still uses
                // alturaId, which is reset only later by LimparAltura. A creation logs every
                // field, with the number padded to two digits (7 becomes "07"); an edit logs the
                // diff built earlier.
                AuditoriaService.Registar(
                    "Armazém",
                    alturaId == 0
                        ? "CRIAR ALTURA"
                        : "EDITAR ALTURA",
                    alturaId == 0
                        ? "Altura criada | Posição: " +
                          ObterDescricaoPosicaoAuditoria(
                              posicaoSelecionadaId) +
                          " | Número: " +
                          numeroAltura.ToString("00") +
                          " | Descrição: " +
                          MostrarValorCadastroArmazem(descricao) +
                          " | Estado: " + estado
                        : "Altura ID " +
                          alturaId.ToString() +
                          " alterada | " + detalheAuditoria);

                MessageBox.Show(
                    alturaId == 0
                        ? "Altura criada com sucesso."
                        : "Altura atualizada com sucesso.",
                    "Alturas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Reloads with the current search text so the grid keeps its filter.
                CarregarAlturas(txtAlturaPesquisa.Text);
                LimparAltura();
            }
            catch (MySqlException ex)
            {
                // These error numbers are treated as a duplicate height on the chosen position,
                // and the form is left as it was so the user can correct it.
                if (ex.Number == 1062 || ex.Number == 2601 || ex.Number == 2627)
                {
                    MessageBox.Show(
                        "Já existe essa altura na posição selecionada.",
                        "Altura duplicada",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                MessageBox.Show(
                    "Não foi possível guardar a altura.\n\n" + ex.Message,
                    "Alturas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the selected height after a yes/no confirmation. A user without permission, or
        /// with no row selected, never reaches the confirmation.
        /// </summary>
        private void btnAlturaEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarEdicao())
                return;
            if (alturaId == 0)
            {
                MessageBox.Show(
                    "Seleciona uma altura para eliminar.",
                    "Alturas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (MessageBox.Show(
                    "Pretende eliminar a altura selecionada?",
                    "Confirmar eliminação",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                using (MySqlConnection con = Conexao.Abrir())
                {
                    using (MySqlCommand cmd = new MySqlCommand(
                        "DELETE FROM Alturas WHERE Id = @Id",
                        con))
                    {
                        cmd.Parameters.Add(
                            "@Id",
                            MySqlDbType.Int32).Value = alturaId;

                        cmd.ExecuteNonQuery();
                    }
                }

                // The audit text uses the number currently in the text box, not a value read back
                // from the deleted row.
                AuditoriaService.Registar(
                    "Armazém",
                    "ELIMINAR",
                    "Eliminou a altura " +
                    txtAlturaNumero.Text.Trim() + ".");

                CarregarAlturas(txtAlturaPesquisa.Text);
                LimparAltura();
            }
            catch (MySqlException ex)
            {
                // These error numbers are treated as the height still being referenced by other
                // records, so it is kept.
                if (ex.Number == 1451 || ex.Number == 547)
                {
                    MessageBox.Show(
                        "Não é possível eliminar esta altura porque tem registos associados.",
                        "Alturas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    return;
                }

                MessageBox.Show(
                    "Não foi possível eliminar a altura.\n\n" + ex.Message,
                    "Alturas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnAlturaNovo_Click(object sender, RoutedEventArgs e)
        {
            LimparAltura();
        }

        /// <summary>
        /// Copies the selected grid row into the form and sets alturaId, which switches save to
        /// UPDATE. A null row, as when LimparAltura clears the selection, changes nothing.
        /// </summary>
        private void gridAlturas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView row = gridAlturas.SelectedItem as DataRowView;

            if (row == null)
                return;

            alturaId = Convert.ToInt32(row["Id"]);

            int armazemSelecionadoId = Convert.ToInt32(row["ArmazemId"]);
            int corredorSelecionadoId = Convert.ToInt32(row["CorredorId"]);

            // Setting the warehouse may fire its SelectionChanged handler, which clears and
            // reloads the corridors. The explicit reload makes sure the corridor list is filled
            // before its SelectedValue is set, and the same holds for positions. Reversing these
            // steps would leave the dependent combos without a selection.
            cmbAlturaArmazem.SelectedValue = armazemSelecionadoId;

            CarregarCorredoresAltura(armazemSelecionadoId);
            cmbAlturaCorredor.SelectedValue = corredorSelecionadoId;

            CarregarPosicoesAltura(corredorSelecionadoId);
            cmbAlturaPosicao.SelectedValue = Convert.ToInt32(row["PosicaoId"]);

            txtAlturaNumero.Text = Convert.ToString(row["Numero"]);

            // A NULL description is shown as an empty box, matching how save turns an empty box
            // back into NULL.
            txtAlturaDescricao.Text =
                row["Descricao"] == DBNull.Value
                    ? string.Empty
                    : Convert.ToString(row["Descricao"]);

            SelecionarComboItem(cmbAlturaEstado, Convert.ToString(row["Estado"]));
        }

        /// <summary>
        /// TextChanged can fire while the window is still initialising, so querying is skipped
        /// until the window has loaded; the constructor already fills the grid.
        /// </summary>
        private void txtAlturaPesquisa_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded)
            {
                CarregarAlturas(txtAlturaPesquisa.Text);
            }
        }

        /// <summary>
        /// Resets the form to "new height" state. Clearing the warehouse selection triggers its
        /// handler, which finds no value and returns; the lists are also emptied here directly.
        /// Clearing the grid selection triggers a handler that ignores null rows, so alturaId stays
        /// zero.
        /// </summary>
        private void LimparAltura()
        {
            alturaId = 0;

            cmbAlturaArmazem.SelectedIndex = -1;

            cmbAlturaCorredor.ItemsSource = null;
            cmbAlturaPosicao.ItemsSource = null;

            // The number box starts at "0", the lowest value save accepts.
            txtAlturaNumero.Text = "0";
            txtAlturaDescricao.Clear();

            cmbAlturaEstado.SelectedIndex = 0;

            gridAlturas.SelectedItem = null;
        }

        /// <summary>
        /// Reads the text of the selected ComboBoxItem, or returns valorPadrao when nothing is
        /// selected or the item has no content. It only works for combos whose items are
        /// ComboBoxItem.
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
        /// Selects the first ComboBoxItem whose content matches valor case-insensitively. Items
        /// that are not ComboBoxItem are skipped, and with no match the first item is selected, so
        /// an unknown stored state shows as the combo's first entry.
        /// </summary>
        private void SelecionarComboItem(ComboBox combo, string valor)
        {
            foreach (var item in combo.Items)
            {
                ComboBoxItem comboItem = item as ComboBoxItem;

                if (comboItem == null)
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

            combo.SelectedIndex = 0;
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
