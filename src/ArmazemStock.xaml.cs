/*
 * Maintains per-location warehouse stock in MySQL. It lists stock rows joined with article and
 * location data, fills an edit form from the selected row, and then creates, updates or deletes
 * rows. Access is decided in the constructor and checked again before each save or delete. The
 * field stockId links the grid and the form: zero means the form describes a new row, and any
 * other value is the id of the row being edited. Saves and deletes run in one transaction that
 * also recalculates the Estado of each location they touch, then write an audit entry and reload
 * the grid, the location list and the form, in that order.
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
    public partial class ArmazemStock : Window
    {
        /// <summary>
        /// Id of the StockLocalizacoes row loaded into the form; 0 means a new record. Only
        /// gridStock_SelectionChanged sets it and only LimparStock resets it, and
        /// btnStockGuardar_Click uses it to choose INSERT or UPDATE and the audit action.
        /// </summary>
        private int stockId = 0;

        /// <summary>
        /// Without permission the constructor returns before any query runs, and the denial message
        /// and Close are deferred to the Loaded event.
        /// </summary>
        public ArmazemStock()
        {
            InitializeComponent();

            if (!PodeGerirStock())
            {
                Loaded += (_, __) =>
                {
                    // Verificar is passed false so the shared permission routine handles the
                    // denial under the same area label that VerificarStock uses.
                    Permissao.Verificar(false,
                        "Armazém - artigos e stock");

                    Close();
                };

                return;
            }

            // The location list is loaded before the grid, so the combo's items already exist when
            // a row is selected and its LocalizacaoId is assigned to SelectedValue.
            CarregarComboLocalizacoesStock();
            CarregarStock("");
            // LimparStock puts the form in new-record mode, with both quantity boxes set to "0".
            LimparStock();
        }

        /// <summary>
        /// Reads a public static bool property of Sessao by name through reflection, so the
        /// permission flag may or may not exist. It returns the default when the property is
        /// missing, is not of type bool, or yields a non-bool value. Example: if Sessao has no
        /// PermArmazemStock, PodeGerirStock falls back to the administrator check.
        /// </summary>
        private bool LerPermissaoOpcional(
            string nomePropriedade,
            bool valorPadrao)
        {
            PropertyInfo propriedade =
                typeof(Sessao).GetProperty(
                    nomePropriedade,
                    BindingFlags.Public | BindingFlags.Static);

            // The type check matters: a property with this name but of another type, such as a
            // string holding "true", is ignored and the default is used.
            if (propriedade != null &&
                propriedade.PropertyType == typeof(bool))
            {
                object valor =
                    propriedade.GetValue(null, null);

                if (valor is bool)
                    return (bool)valor;
            }

            return valorPadrao;
        }

        private bool EhAdministrador()
        {
            // Ordinal, case-insensitive match, so "administrador" and "ADMINISTRADOR" both count;
            // a null Perfil compares unequal and gives false.
            return string.Equals(
                Sessao.Perfil,
                "Administrador",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A PermArmazemStock flag on Sessao, when present, takes precedence over the profile; the
        /// administrator check is only the fallback.
        /// </summary>
        private bool PodeGerirStock()
        {
            return LerPermissaoOpcional(
                "PermArmazemStock",
                EhAdministrador());
        }

        /// <summary>
        /// Called at the start of every save and delete, so the session is read again just before
        /// each write.
        /// </summary>
        private bool VerificarStock()
        {
            return Permissao.Verificar(
                PodeGerirStock(),
                "Armazém - artigos e stock");
        }

        /// <summary>
        /// Fills the location combo from a DataTable view. The save handler later converts the
        /// combo's SelectedValue with Convert.ToInt32, which relies on that value resolving to the
        /// Id column.
        /// </summary>
        private void CarregarComboLocalizacoesStock()
        {
            try
            {
                using (MySqlConnection conn = Conexao.Abrir())
                {
                    // Inactive locations are excluded and results are ordered by code. Descricao
                    // is built as "Codigo - Descricao", or the bare code when the description is
                    // null or empty: code A01 with "Corredor 1" gives "A01 - Corredor 1", and with
                    // no description it gives just "A01".
                    string sql = @"
                    SELECT
                        Id,
                        Codigo,
                        CONCAT(Codigo,
                            CASE
                                WHEN IFNULL(Descricao, '') = '' THEN ''
                                ELSE CONCAT(' - ', Descricao)
                            END) AS Descricao
                    FROM ArmazemLocalizacoes
                    WHERE Estado <> 'Inativa'
                    ORDER BY Codigo";

                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        DataTable dt = new DataTable();

                        MySqlDataAdapter da =
                            new MySqlDataAdapter(cmd);

                        da.Fill(dt);

                        cmbStockLocalizacao.ItemsSource =
                            dt.DefaultView;
                    }
                }
            }
            catch (MySqlException ex)
            {
                // A database failure only produces a message; the combo keeps whatever items it
                // had before.
                MessageBox.Show(
                    "Não foi possível carregar as localizações do stock.\n\n" +
                    ex.Message,
                    "Stock",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CarregarStock(string pesquisa = "")
        {
            try
            {
                using (MySqlConnection conn = Conexao.Abrir())
                {
                    // Situacao is computed in SQL and is 'Stock baixo' whenever quantity is at or
                    // below the minimum. Quantity 0 with minimum 0 is already flagged, and so is 5
                    // against 5; only 6 against 5 is 'Normal'.
                    string sql = @"
                    SELECT
                        S.Id,
                        S.ArtigoId,
                        S.LocalizacaoId,
                        A.Codigo AS ArtigoCodigo,
                        A.Nome AS ArtigoNome,
                        L.Codigo AS LocalizacaoCodigo,
                        S.Quantidade,
                        S.StockMinimo,
                        CASE
                            WHEN S.Quantidade <= S.StockMinimo
                                THEN 'Stock baixo'
                            ELSE 'Normal'
                        END AS Situacao,
                        S.DataAtualizacao
                    FROM StockLocalizacoes S
                    INNER JOIN ArtigosArmazem A
                        ON A.Id = S.ArtigoId
                    INNER JOIN ArmazemLocalizacoes L
                        ON L.Id = S.LocalizacaoId
                    WHERE @Pesquisa = ''
                       OR A.Codigo LIKE CONCAT('%', @Pesquisa, '%')
                       OR A.Nome LIKE CONCAT('%', @Pesquisa, '%')
                       OR L.Codigo LIKE CONCAT('%', @Pesquisa, '%')
                    ORDER BY A.Codigo, L.Codigo";

                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        // The text is wrapped in % on both sides, so % or _ typed in the search
                        // keep their LIKE meaning.
                        cmd.Parameters.Add("@Pesquisa",
                            MySqlDbType.VarChar,
                            100).Value =
                            pesquisa.Trim();

                        DataTable dt = new DataTable();

                        MySqlDataAdapter da =
                            new MySqlDataAdapter(cmd);

                        da.Fill(dt);

                        // The grid binds to this DataView, and gridStock_SelectionChanged reads
                        // its rows as DataRowView by column name, so any alias renamed here must
                        // be matched there.
                        gridStock.ItemsSource = dt.DefaultView;
                    }
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar o stock.\n\n" +
                    ex.Message,
                    "Stock",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Validates a text box as a non-negative decimal, parsed with the current culture and the
        /// NumberStyles that FormatoNumero.Estilo gives for that text. Zero is rejected only when
        /// aceitarZero is false; for example, "-2" parses but fails, and "0" passes only with
        /// aceitarZero true. On failure it warns with the field name, focuses the box and returns
        /// false.
        /// </summary>
        private bool TentarLerDecimal(
            TextBox caixa,
            string nomeCampo,
            bool aceitarZero,
            out decimal valor)
        {
            string texto = caixa.Text.Trim();

            if (!decimal.TryParse(texto, FormatoNumero.Estilo(texto), System.Globalization.CultureInfo.CurrentCulture, out valor) ||
                valor < 0 ||
                (!aceitarZero && valor == 0))
            {
                MessageBox.Show(
                    nomeCampo + " deve conter um valor numérico " +
                    (aceitarZero ?
                        "igual ou superior a zero." :
                        "superior a zero."),
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Focusing the rejected box lets the user correct it straight after dismissing the
                // message.
                caixa.Focus();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the stored state of one stock row, with its article and location codes, to build
        /// the audit diff. It returns the first row, or null when the id no longer exists. It opens
        /// its own connection and is called before the save transaction starts, so it sees the
        /// values as they were before the save.
        /// </summary>
        private DataRow ObterDadosAnterioresStock(int id)
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                string sql = @"
                   SELECT
                       S.Id,
                       A.Codigo AS ArtigoCodigo,
                       A.Nome AS ArtigoNome,
                       S.LocalizacaoId,
                       L.Codigo AS LocalizacaoCodigo,
                       S.Quantidade,
                       S.StockMinimo
                   FROM StockLocalizacoes S
                   INNER JOIN ArtigosArmazem A
                       ON A.Id = S.ArtigoId
                   INNER JOIN ArmazemLocalizacoes L
                       ON L.Id = S.LocalizacaoId
                   WHERE S.Id = @Id";

                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.Add("@Id",
                        MySqlDbType.Int32).Value = id;

                    DataTable dt = new DataTable();

                    MySqlDataAdapter da =
                        new MySqlDataAdapter(cmd);

                    da.Fill(dt);

                    return dt.Rows.Count > 0 ?
                        dt.Rows[0] :
                        null;
                }
            }
        }

        /// <summary>
        /// Builds the audit text for an edit by comparing the stored row with the form values field
        /// by field. Each differing field adds "Campo: old → new", and the entries are joined with
        /// " | "; for example, quantity 5 changed to 7 with the minimum unchanged gives
        /// "Quantidade: 5 → 7". It returns a fixed text when nothing differs, and a different fixed
        /// text when anterior is null.
        /// </summary>
        private string ConstruirDetalheAlteracoesStock(
    DataRow anterior,
    string codigo,
    string nome,
    int localizacaoId,
    decimal quantidade,
    decimal stockMinimo)
        {
            if (anterior == null)
                return "Não foi possível obter os valores anteriores.";

            List<string> alteracoes = new List<string>();

            AdicionarAlteracaoStock(
                alteracoes,
                "Código artigo",
                anterior["ArtigoCodigo"],
                codigo);

            AdicionarAlteracaoStock(
                alteracoes,
                "Nome artigo",
                anterior["ArtigoNome"],
                nome);

            // The new location is known only by id, so its code is looked up to compare like with
            // like against the stored LocalizacaoCodigo.
            AdicionarAlteracaoStock(
                alteracoes,
                "Localização",
                anterior["LocalizacaoCodigo"],
                ObterCodigoLocalizacaoStock(localizacaoId));

            // Quantities go through the decimal comparison, so a stored 5.000 and an entered 5
            // count as equal, which a string comparison would not.
            AdicionarAlteracaoDecimalStock(
                alteracoes,
                "Quantidade",
                anterior["Quantidade"],
                quantidade);

            AdicionarAlteracaoDecimalStock(
                alteracoes,
                "Stock mínimo",
                anterior["StockMinimo"],
                stockMinimo);

            return alteracoes.Count == 0 ?
                "Guardado sem alterações detetadas." :
                string.Join(" | ", alteracoes);
        }

        /// <summary>
        /// Returns the trimmed code of a location, or the id itself as text when no location has
        /// that id or its code is null, so the audit text always shows something. It opens its own
        /// connection on each call.
        /// </summary>
        private string ObterCodigoLocalizacaoStock(int localizacaoId)
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                string sql = @"
                       SELECT Codigo
                       FROM ArmazemLocalizacoes
                       WHERE Id = @Id";

                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.Add("@Id",
                        MySqlDbType.Int32).Value = localizacaoId;

                    object valor = cmd.ExecuteScalar();

                    return valor != null &&
                           valor != DBNull.Value ?
                        Convert.ToString(valor).Trim() :
                        localizacaoId.ToString();
                }
            }
        }

        /// <summary>
        /// Text comparison used for codes and names. Both sides become trimmed strings, with null
        /// and DBNull turned into empty, and case is ignored, so a stored "abc " against "ABC"
        /// records no change. Empty values are written as "(vazio)".
        /// </summary>
        private static void AdicionarAlteracaoStock(
            List<string> alteracoes,
            string campo,
            object valorAnterior,
            object valorNovo)
        {
            string anterior =
                NormalizarValorAuditoriaStock(valorAnterior);

            string novo =
                NormalizarValorAuditoriaStock(valorNovo);

            if (string.Equals(
                anterior,
                novo,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            alteracoes.Add(
                campo + ": " +
                MostrarValorAuditoriaStock(anterior) +
                " → " +
                MostrarValorAuditoriaStock(novo));
        }

        /// <summary>
        /// Decimal comparison used for quantities. A null or DBNull stored value counts as 0, and
        /// both sides are printed with "0.###", so 2.5000 shows as "2.5" and 3.0 as "3".
        /// </summary>
        private static void AdicionarAlteracaoDecimalStock(
            List<string> alteracoes,
            string campo,
            object valorAnterior,
            decimal valorNovo)
        {
            decimal anterior =
                valorAnterior == null ||
                valorAnterior == DBNull.Value ?
                    0 :
                    Convert.ToDecimal(valorAnterior);

            // Decimal equality ignores trailing zeros, so 5.000m == 5m and no entry is added.
            if (anterior == valorNovo)
                return;

            alteracoes.Add(
                campo + ": " +
                anterior.ToString("0.###") +
                " → " +
                valorNovo.ToString("0.###"));
        }

        /// <summary>
        /// Maps null and DBNull to an empty string, so both forms of an absent value compare equal
        /// to each other and to a blank form field.
        /// </summary>
        private static string NormalizarValorAuditoriaStock(object valor)
        {
            if (valor == null || valor == DBNull.Value)
                return string.Empty;

            return Convert.ToString(valor).Trim();
        }

        /// <summary>
        /// Used only for display; the comparison uses the normalised value, so this never decides
        /// whether a change is recorded.
        /// </summary>
        private static string MostrarValorAuditoriaStock(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ?
                "(vazio)" :
                valor;
        }

        /// <summary>
        /// Validates the form, then in one transaction finds or creates the article by code,
        /// inserts or updates the stock row, and refreshes the Estado of the new location and, if
        /// the row moved, of the old one. After the commit it writes the audit entry, reports
        /// success and reloads. Order matters: the audit diff is built before the transaction, and
        /// the previous location is read inside it before the update overwrites it.
        /// </summary>
        private void btnStockGuardar_Click(object sender,
            RoutedEventArgs e)
        {
            if (!VerificarStock())
                return;

            // The code is always sent upper-case, so lowercase input looks up and stores the same
            // upper-case code.
            string codigo = txtStockArtigoCodigo.Text
                .Trim()
                .ToUpperInvariant();

            string nome = txtStockArtigoNome.Text.Trim();

            if (string.IsNullOrWhiteSpace(codigo))
            {
                MessageBox.Show(
                    "Indica o código do artigo.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtStockArtigoCodigo.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(nome))
            {
                MessageBox.Show(
                    "Indica a designação do artigo.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtStockArtigoNome.Focus();
                return;
            }

            // A null SelectedValue means no location is chosen; LimparStock sets SelectedIndex to
            // -1, so a freshly cleared form stops here until one is picked.
            if (cmbStockLocalizacao.SelectedValue == null)
            {
                MessageBox.Show(
                    "Seleciona a localização.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                cmbStockLocalizacao.Focus();
                return;
            }

            decimal quantidade;
            decimal stockMinimo;

            // Both quantity and minimum accept zero; negatives and non-numbers are rejected.
            if (!TentarLerDecimal(
                txtStockQuantidade,
                "A quantidade",
                true,
                out quantidade))
            {
                return;
            }

            if (!TentarLerDecimal(
                txtStockMinimo,
                "O stock mínimo",
                true,
                out stockMinimo))
            {
                return;
            }

            // The stock row stores the location id, so SelectedValue is converted to int here.
            int localizacaoId = Convert.ToInt32(
                cmbStockLocalizacao.SelectedValue);

            try
            {
                // Previous values are fetched only when editing; a new record leaves both empty
                // and uses the create branch of the audit text.
                DataRow anterior = stockId == 0
                    ? null
                    : ObterDadosAnterioresStock(stockId);

                string detalheAlteracoes = stockId == 0
                    ? string.Empty
                    : ConstruirDetalheAlteracoesStock(
                        anterior,
                        codigo,
                        nome,
                        localizacaoId,
                        quantidade,
                        stockMinimo);

                // Every write below goes through this transaction. If any statement throws, the
                // transaction is disposed without Commit, and the article and stock changes are
                // rolled back together.
                using (MySqlConnection conn = Conexao.Abrir())
                using (MySqlTransaction transacao =
                    conn.BeginTransaction())
                {
                    // Stays 0 for a new record, which the check after the save reads as "no
                    // previous location to refresh".
                    int localizacaoAnterior = 0;

                    if (stockId != 0)
                    {
                        string sqlLocalAnterior = @"
                            SELECT LocalizacaoId
                            FROM StockLocalizacoes
                            WHERE Id = @Id";

                        using (MySqlCommand cmdLocal =
                            new MySqlCommand(
                                sqlLocalAnterior,
                                conn,
                                transacao))
                        {
                            cmdLocal.Parameters.Add("@Id",
                                MySqlDbType.Int32).Value = stockId;

                            // Read inside the transaction, before the UPDATE changes
                            // LocalizacaoId, so the location being vacated can be recalculated
                            // afterwards.
                            object valor = cmdLocal.ExecuteScalar();

                            if (valor != null && valor != DBNull.Value)
                            {
                                localizacaoAnterior =
                                    Convert.ToInt32(valor);
                            }
                        }
                    }

                    int artigoId;

                    string sqlArtigo = @"
                        SELECT Id
                        FROM ArtigosArmazem
                        WHERE Codigo = @Codigo";

                    // The stock row needs an ArtigoId, and the form identifies the article by code
                    // and name, so the article is found or created by code in the same
                    // transaction.
                    using (MySqlCommand cmdArtigo =
                        new MySqlCommand(sqlArtigo, conn, transacao))
                    {
                        cmdArtigo.Parameters.Add("@Codigo",
                            MySqlDbType.VarChar,
                            40).Value = codigo;

                        object valor =
                            cmdArtigo.ExecuteScalar();

                        if (valor == null ||
                            valor == DBNull.Value)
                        {
                            // The insert and LAST_INSERT_ID run as one batch on the same
                            // connection, so ExecuteScalar returns the new article's id. New
                            // articles start as 'Ativo'.
                            cmdArtigo.CommandText = @"
                                INSERT INTO ArtigosArmazem
                                    (Codigo, Nome, Estado)
                                VALUES
                                    (@Codigo, @Nome, 'Ativo');
                                SELECT LAST_INSERT_ID();";

                            // The command is reused, so @Codigo from the lookup is still attached
                            // and only @Nome needs adding.
                            cmdArtigo.Parameters.Add("@Nome",
                                MySqlDbType.VarChar,
                                150).Value = nome;

                            artigoId = Convert.ToInt32(
                                cmdArtigo.ExecuteScalar());
                        }
                        else
                        {
                            artigoId = Convert.ToInt32(valor);

                            // An existing article takes the name typed in the form and is set to
                            // 'Ativo'. Because the grid reads names from ArtigosArmazem, the new
                            // name appears on every stock row of that article.
                            cmdArtigo.CommandText = @"
                                UPDATE ArtigosArmazem
                                SET Nome = @Nome,
                                    Estado = 'Ativo'
                                WHERE Id = @Id";

                            cmdArtigo.Parameters.Add("@Nome",
                                MySqlDbType.VarChar,
                                150).Value = nome;

                            cmdArtigo.Parameters.Add("@Id",
                                MySqlDbType.Int32).Value = artigoId;

                            cmdArtigo.ExecuteNonQuery();
                        }
                    }

                    using (MySqlCommand cmdStock =
                        new MySqlCommand())
                    {
                        cmdStock.Connection = conn;
                        cmdStock.Transaction = transacao;

                        // stockId chooses between creating a row and updating the selected one; an
                        // update may also move the row to another article and location.
                        if (stockId == 0)
                        {
                            cmdStock.CommandText = @"
                                INSERT INTO StockLocalizacoes
                                    (ArtigoId, LocalizacaoId,
                                     Quantidade, StockMinimo,
                                     DataAtualizacao)
                                VALUES
                                    (@ArtigoId, @LocalizacaoId,
                                     @Quantidade, @StockMinimo,
                                     NOW())";
                        }
                        else
                        {
                            cmdStock.CommandText = @"
                                UPDATE StockLocalizacoes
                                SET ArtigoId = @ArtigoId,
                                    LocalizacaoId = @LocalizacaoId,
                                    Quantidade = @Quantidade,
                                    StockMinimo = @StockMinimo,
                                    DataAtualizacao = NOW()
                                WHERE Id = @Id";

                            cmdStock.Parameters.Add("@Id",
                                MySqlDbType.Int32).Value = stockId;
                        }

                        // These parameters are added after the statement is chosen because both
                        // statements use the same names; @Id is attached only for the UPDATE.
                        cmdStock.Parameters.Add("@ArtigoId",
                            MySqlDbType.Int32).Value = artigoId;

                        cmdStock.Parameters.Add("@LocalizacaoId",
                            MySqlDbType.Int32).Value = localizacaoId;

                        // Decimal parameters carry precision 18 and scale 3, the same three
                        // decimal places that the form and audit text display with "0.###".
                        MySqlParameter parametroQuantidade =
                            cmdStock.Parameters.Add("@Quantidade",
                                MySqlDbType.Decimal);

                        parametroQuantidade.Precision = 18;
                        parametroQuantidade.Scale = 3;
                        parametroQuantidade.Value = quantidade;

                        MySqlParameter parametroStockMinimo =
                            cmdStock.Parameters.Add("@StockMinimo",
                                MySqlDbType.Decimal);

                        parametroStockMinimo.Precision = 18;
                        parametroStockMinimo.Scale = 3;
                        parametroStockMinimo.Value = stockMinimo;

                        cmdStock.ExecuteNonQuery();
                    }

                    // Runs inside the transaction after the write, so it counts the row just
                    // saved.
                    AtualizarEstadoLocalizacao(
                        conn,
                        transacao,
                        localizacaoId);

                    // When an edit moves the row, the old location may now hold nothing, so it is
                    // recalculated too. This is skipped for a new record or when the location is
                    // unchanged.
                    if (localizacaoAnterior != 0 &&
                        localizacaoAnterior != localizacaoId)
                    {
                        AtualizarEstadoLocalizacao(
                            conn,
                            transacao,
                            localizacaoAnterior);
                    }

                    transacao.Commit();
                }

                // Written only after the commit, so a failed save leaves no entry. A creation
                // looks up the location code again on a fresh connection and gives, for example,
                // "Stock criado | Artigo: AB1 | Nome: Parafuso | Localização: A01 | Quantidade: 10
                // | Stock mínimo: 2". An edit uses the diff built before the transaction.
                AuditoriaService.Registar(
                    "Armazém",
                    stockId == 0 ? "CRIAR STOCK" : "EDITAR STOCK",
                    stockId == 0
                        ? "Stock criado | Artigo: " + codigo +
                          " | Nome: " + nome +
                          " | Localização: " + ObterCodigoLocalizacaoStock(localizacaoId) +
                          " | Quantidade: " + quantidade.ToString("0.###") +
                          " | Stock mínimo: " + stockMinimo.ToString("0.###")
                        : "Stock ID " + stockId +
                          " alterado | " + detalheAlteracoes);

                // stockId still holds the value used for the save, since LimparStock resets it
                // only afterwards, so the message matches the audit action.
                MessageBox.Show(
                    stockId == 0
                        ? "Stock registado com sucesso."
                        : "Stock atualizado com sucesso.",
                    "Stock",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The grid reloads with the current search text, so the filter is kept.
                // LimparStock runs last so the form returns to new-record mode.
                CarregarStock(txtStockPesquisa.Text);
                CarregarComboLocalizacoesStock();
                LimparStock();
            }
            catch (MySqlException ex)
            {
                // 1062 is MySQL's duplicate-entry error. The message reads it as the article
                // already having a row at that location, and the form is left as it was so the
                // user can change the location.
                if (ex.Number == 1062)
                {
                    MessageBox.Show(
                        "Este artigo já possui stock na localização selecionada.",
                        "Registo duplicado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                MessageBox.Show(
                    "Não foi possível guardar o stock.\n\n" +
                    ex.Message,
                    "Stock",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the selected stock row after confirmation. One transaction reads the row's
        /// location, removes the row and then recalculates that location's Estado.
        /// </summary>
        private void btnStockEliminar_Click(object sender,
            RoutedEventArgs e)
        {
            if (!VerificarStock())
                return;

            // stockId 0 means the form is in new-record mode, so no row is selected to delete.
            if (stockId == 0)
            {
                MessageBox.Show(
                    "Seleciona um registo de stock para eliminar.",
                    "Stock",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (MessageBox.Show(
                "Pretende eliminar o stock selecionado desta localização?",
                "Confirmar eliminação",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                using (MySqlConnection conn = Conexao.Abrir())
                using (MySqlTransaction transacao =
                    conn.BeginTransaction())
                {
                    int localizacaoId;

                    string sqlLocal = @"
                        SELECT LocalizacaoId
                        FROM StockLocalizacoes
                        WHERE Id = @Id";

                    using (MySqlCommand cmdLocal =
                        new MySqlCommand(
                            sqlLocal,
                            conn,
                            transacao))
                    {
                        cmdLocal.Parameters.Add("@Id",
                            MySqlDbType.Int32).Value = stockId;

                        object valor = cmdLocal.ExecuteScalar();

                        // The row may have been removed since the grid was loaded. Throwing here
                        // leaves the using blocks, so the uncommitted transaction is disposed and
                        // nothing changes.
                        if (valor == null ||
                            valor == DBNull.Value)
                        {
                            throw new InvalidOperationException(
                                "O registo de stock já não existe.");
                        }

                        localizacaoId = Convert.ToInt32(valor);
                    }

                    string sqlEliminar = @"
                        DELETE FROM StockLocalizacoes
                        WHERE Id = @Id";

                    using (MySqlCommand cmd =
                        new MySqlCommand(
                            sqlEliminar,
                            conn,
                            transacao))
                    {
                        cmd.Parameters.Add("@Id",
                            MySqlDbType.Int32).Value = stockId;

                        cmd.ExecuteNonQuery();
                    }

                    // If no remaining row at the location has a positive quantity, the location
                    // becomes 'Disponível'.
                    AtualizarEstadoLocalizacao(
                        conn,
                        transacao,
                        localizacaoId);

                    transacao.Commit();
                }

                // The article code comes from the form's text box, which the selection filled; the
                // entry is written only after the commit.
                AuditoriaService.Registar(
                    "Armazém",
                    "ELIMINAR",
                    "Eliminou o stock do artigo " +
                    txtStockArtigoCodigo.Text.Trim() +
                    ".");

                CarregarStock(txtStockPesquisa.Text);
                CarregarComboLocalizacoesStock();
                LimparStock();
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível eliminar o stock.\n\n" +
                    ex.Message,
                    "Stock",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (InvalidOperationException ex)
            {
                // Handles the missing-row case thrown above: it shows the warning, then reloads
                // the grid and clears the form so the stale row disappears.
                MessageBox.Show(
                    ex.Message,
                    "Stock",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                CarregarStock(txtStockPesquisa.Text);
                LimparStock();
            }
        }

        /// <summary>
        /// Sets a location's Estado from its stock: 'Ocupada' when at least one stock row there has
        /// quantity above 0, otherwise 'Disponível'. Locations marked 'Inativa' are left unchanged.
        /// For example, a location whose only row has quantity 0 becomes 'Disponível' even though
        /// the row still exists. It runs on the caller's connection and transaction, so it sees
        /// their uncommitted writes.
        /// </summary>
        private void AtualizarEstadoLocalizacao(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int localizacaoId)
        {
            string sql = @"
                UPDATE ArmazemLocalizacoes
                SET Estado =
                    CASE
                        WHEN EXISTS
                        (
                            SELECT 1
                            FROM StockLocalizacoes
                            WHERE LocalizacaoId = @LocalizacaoId
                              AND Quantidade > 0
                        )
                        THEN 'Ocupada'
                        ELSE 'Disponível'
                    END
                WHERE Id = @LocalizacaoId
                  AND Estado <> 'Inativa'";

            using (MySqlCommand cmd =
                new MySqlCommand(sql, conexao, transacao))
            {
                cmd.Parameters.Add("@LocalizacaoId",
                    MySqlDbType.Int32).Value = localizacaoId;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Clearing the form is how the user starts a new record, since it sets stockId back to 0.
        /// </summary>
        private void btnStockNovo_Click(object sender,
            RoutedEventArgs e)
        {
            LimparStock();
        }

        /// <summary>
        /// Copies the selected grid row into the form and stores its id in stockId, switching the
        /// form to edit mode. A null selection, as when LimparStock clears it, returns early and
        /// leaves stockId at 0.
        /// </summary>
        private void gridStock_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            DataRowView linha =
                gridStock.SelectedItem as DataRowView;

            if (linha == null)
                return;

            stockId = Convert.ToInt32(linha["Id"]);

            txtStockArtigoCodigo.Text =
                Convert.ToString(linha["ArtigoCodigo"]);

            txtStockArtigoNome.Text =
                Convert.ToString(linha["ArtigoNome"]);

            // The combo item is matched by its Id among the locations loaded into the combo.
            cmbStockLocalizacao.SelectedValue =
                Convert.ToInt32(linha["LocalizacaoId"]);

            // Formatted with "0.###", so the box shows "12.5" rather than "12.500";
            // TentarLerDecimal reads it back with the current culture.
            txtStockQuantidade.Text =
                Convert.ToDecimal(linha["Quantidade"])
                    .ToString("0.###");

            txtStockMinimo.Text =
                Convert.ToDecimal(linha["StockMinimo"])
                    .ToString("0.###");
        }

        /// <summary>
        /// Filters as the user types. The IsLoaded check skips text changes raised before the
        /// window has loaded, since the constructor already performs the first load.
        /// </summary>
        private void txtStockPesquisa_TextChanged(object sender,
            TextChangedEventArgs e)
        {
            if (IsLoaded)
            {
                CarregarStock(txtStockPesquisa.Text);
            }
        }

        /// <summary>
        /// Resets the form to new-record mode: stockId 0, empty code and name, no location, and "0"
        /// in both numeric boxes so they pass validation. Clearing the grid selection last may
        /// raise SelectionChanged with no item, which returns without touching stockId.
        /// </summary>
        private void LimparStock()
        {
            stockId = 0;

            txtStockArtigoCodigo.Clear();
            txtStockArtigoNome.Clear();
            cmbStockLocalizacao.SelectedIndex = -1;
            txtStockQuantidade.Text = "0";
            txtStockMinimo.Text = "0";

            gridStock.SelectedItem = null;
        }

        /// <summary>
        /// Closes the window without saving, so unsaved form edits are lost.
        /// </summary>
        private void btnFechar_Click(object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
