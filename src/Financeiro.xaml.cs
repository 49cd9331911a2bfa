/*
 * Backs a WPF window that lists, filters, creates, edits, deletes, prints and exports rows of the
 * Financeiro table through MySqlConnector. On construction it first posts a 'Receita' row for each
 * concluded route that has no linked row through RotaId, then fills the grid. Saving, editing,
 * deleting, filtering and each search keystroke end by re-running the same filtered SELECT, and
 * its DataView becomes the grid's ItemsSource. That view is the shared state: the selection
 * handler copies its rows into the entry form, reports and exports read its selected rows, and
 * list printing reads the whole view. The database stores 'Receita' while the screen shows
 * "Lucro", so the code translates between the two in each direction.
 */
using ClosedXML.Excel;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Transportadora_1
{
    public partial class Financeiro : Window
    {
        /// <summary>
        /// Sets form and filter defaults, then synchronises routes and loads the grid; the order of
        /// these steps matters, as noted below.
        /// </summary>
        public Financeiro()
        {
            InitializeComponent();

            dtDataLancamento.SelectedDate = DateTime.Today;
            cmbFiltroTipo.SelectedIndex = 0;
            cmbFiltroOrigem.SelectedIndex = 0;
            cmbOrigem.SelectedIndex = 0;

            // Synchronisation runs before loading so that the rows it inserts appear in the first
            // grid fill. Both calls share one try: a failure in either is logged under "ERRO" and
            // shown, and the window still opens with whatever the grid holds. If the load never
            // ran, the grid is empty. This constructor is the only caller of
            // SincronizarRotasConcluidas here, so newly concluded routes appear only when the
            // window is opened again.
            try
            {
                SincronizarRotasConcluidas();
                CarregarFinanceiro();
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar("Financeiro", "ERRO", "Erro ao carregar o Financeiro: " + ex.Message);

                MessageBox.Show(
                    "Não foi possível carregar o Financeiro.\n\n" + ex.Message,
                    "Financeiro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Posts one profit row per concluded route in a single INSERT ... SELECT statement;
        /// nothing is read back into C# except the affected row count.
        /// </summary>
        private void SincronizarRotasConcluidas()
        {
            // The connection from Conexao.Abrir is disposed at the end of the using block, as in
            // every database method in this class.
            using (MySqlConnection conexao = Conexao.Abrir())
            {
                // The state test lists four spellings: with and without the accent, and with the
                // -a and -o endings. NOT EXISTS on RotaId makes the statement repeatable: once a
                // Financeiro row carries a route's Id, later runs skip that route, whatever the
                // row was edited to afterwards. Example: route Id 42 with Valor NULL and DataRota
                // NULL becomes Tipo 'Receita', Descricao 'Lucro da rota ROTA-000042', Valor 0,
                // today's date, Categoria 'Rotas', Origem 'Transportes' and RotaId 42.
                string sql = @"
                INSERT INTO Financeiro
                (
                    Tipo,
                    Descricao,
                    Valor,
                    DataLancamento,
                    Categoria,
                    Origem,
                    RotaId
                )
                SELECT
                    'Receita',
                    CONCAT('Lucro da rota ROTA-', LPAD(CAST(r.Id AS CHAR), 6, '0')),
                    IFNULL(r.Valor, 0),
                    IFNULL(r.DataRota, CURDATE()),
                    'Rotas',
                    'Transportes',
                    r.Id
                FROM Rotas r
                WHERE
                    (
                        r.Estado = 'Concluída'
                        OR r.Estado = 'Concluida'
                        OR r.Estado = 'Concluído'
                        OR r.Estado = 'Concluido'
                    )
                    AND NOT EXISTS
                    (
                        SELECT 1
                        FROM Financeiro f
                        WHERE f.RotaId = r.Id
                    );";

                using (MySqlCommand cmd = new MySqlCommand(sql, conexao))
                {
                    // The returned count is the number of routes posted by this run. Zero means
                    // nothing new, and then no audit entry is written.
                    int linhasAfetadas = cmd.ExecuteNonQuery();

                    if (linhasAfetadas > 0)
                    {
                        AuditoriaService.Registar(
                            "Financeiro",
                            "SINCRONIZAR",
                            linhasAfetadas + " lucro(s) de rota(s) concluída(s) adicionado(s).");
                    }
                }
            }
        }

        /// <summary>
        /// This overload is used at start-up and after clearing filters. The search text is empty,
        /// but the filter controls are still read, so any dates, type, category and origin they
        /// hold still apply.
        /// </summary>
        private void CarregarFinanceiro()
        {
            CarregarFinanceiro(string.Empty);
        }

        /// <summary>
        /// Builds one SELECT in which each filter is optional. A string parameter equal to '' or a
        /// date parameter that is NULL makes its condition true for every row, so only filled-in
        /// filters restrict the result. The resulting DataView replaces the grid's ItemsSource, and
        /// that view is what the edit, delete, report, export and print handlers later read.
        /// </summary>
        private void CarregarFinanceiro(string pesquisa)
        {
            // Filters come from the controls at call time, not from arguments. Only the free-text
            // search is passed in, so every caller reloads with the current filter settings.
            string tipoFiltro = ObterTipoFiltro();
            string categoriaFiltro = (txtFiltroCategoria.Text ?? string.Empty).Trim();
            string origemFiltro = ObterOrigemFiltro();

            using (MySqlConnection conexao = Conexao.Abrir())
            {
                // TipoVisivel gives each row its display label (Receita becomes Lucro) in SQL. The
                // free-text search compares against the stored Tipo, so "Lucro" matches only
                // through descriptions such as those written by the route sync. Id and RotaId are
                // cast to text for LIKE, and a NULL RotaId is compared as "0", so searching "0"
                // also matches rows without a route. Rows are sorted newest DataLancamento first,
                // with the higher Id first among rows on the same date.
                string sql = @"
                SELECT
                    Id,
                    Tipo,
                    CASE
                        WHEN Tipo = 'Receita' THEN 'Lucro'
                        ELSE Tipo
                    END AS TipoVisivel,
                    Descricao,
                    Valor,
                    DataLancamento,
                    Categoria,
                    Origem,
                    RotaId
                FROM Financeiro
                WHERE
                    (
                        @Pesquisa = ''
                        OR IFNULL(Tipo, '') LIKE CONCAT('%', @Pesquisa, '%')
                        OR IFNULL(Descricao, '') LIKE CONCAT('%', @Pesquisa, '%')
                        OR IFNULL(Categoria, '') LIKE CONCAT('%', @Pesquisa, '%')
                        OR CAST(Id AS CHAR) LIKE CONCAT('%', @Pesquisa, '%')
                        OR CAST(IFNULL(RotaId, 0) AS CHAR)
                           LIKE CONCAT('%', @Pesquisa, '%')
                    )
                    AND (@DataDe IS NULL OR DataLancamento >= @DataDe)
                    AND (@DataAte IS NULL OR DataLancamento <= @DataAte)
                    AND (@Tipo = '' OR Tipo = @Tipo)
                    AND (@Categoria = ''
                         OR IFNULL(Categoria, '') LIKE CONCAT('%', @Categoria, '%'))
                    AND (@Origem = '' OR IFNULL(Origem, '') = @Origem)
                ORDER BY
                    DataLancamento DESC,
                    Id DESC;";

                using (MySqlCommand cmd = new MySqlCommand(sql, conexao))
                {
                    // Null becomes '' because the SQL tests for '' rather than NULL. A NULL here
                    // would make every branch of the search condition NULL, and no row would be
                    // returned.
                    cmd.Parameters.Add("@Pesquisa", MySqlDbType.VarChar, 150).Value =
                        pesquisa ?? string.Empty;

                    // Dates are sent as DATE with the time dropped. Both bounds are inclusive (>=
                    // and <=), so setting De equal to Ate selects one day. An empty picker sends
                    // DBNull, which the IS NULL test treats as no bound.
                    cmd.Parameters.Add("@DataDe", MySqlDbType.Date).Value =
                        dpFiltroDe.SelectedDate.HasValue
                            ? (object)dpFiltroDe.SelectedDate.Value.Date
                            : DBNull.Value;

                    cmd.Parameters.Add("@DataAte", MySqlDbType.Date).Value =
                        dpFiltroAte.SelectedDate.HasValue
                            ? (object)dpFiltroAte.SelectedDate.Value.Date
                            : DBNull.Value;

                    // Tipo is an exact match against the stored value, for example 'Receita' after
                    // ObterTipoFiltro's mapping. The category below is a substring match instead:
                    // "Rot" finds "Rotas".
                    cmd.Parameters.Add("@Tipo", MySqlDbType.VarChar, 30).Value =
                        tipoFiltro;

                    cmd.Parameters.Add("@Categoria", MySqlDbType.VarChar, 100).Value =
                        categoriaFiltro;

                    // Filtro por origem.
                    // Este parâmetro vem do ComboBox cmbFiltroOrigem.
                    cmd.Parameters.Add("@Origem", MySqlDbType.VarChar, 30).Value =
                        origemFiltro;

                    // The table is filled in memory and stays usable after the connection is
                    // disposed. Assigning its DefaultView is what lets btnImprimirLista_Click cast
                    // ItemsSource back to DataView.
                    using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
                    {
                        DataTable tabela = new DataTable();
                        da.Fill(tabela);

                        gridFinanceiro.ItemsSource = tabela.DefaultView;
                    }
                }
            }
        }

        // Converte o item selecionado no ComboBox Tipo para o valor real guardado na BD.
        // Exemplo: "Todos" -> vazio | "Lucro" -> "Receita" | "Despesa" -> "Despesa".
        private string ObterTipoFiltro()
        {
            // No selection, or an item with null Content, yields '', which the query reads as no
            // type filter; the text comparisons below ignore case.
            ComboBoxItem item = cmbFiltroTipo.SelectedItem as ComboBoxItem;

            if (item == null || item.Content == null)
            {
                return string.Empty;
            }

            string textoEscolhido = Convert.ToString(item.Content);

            if (string.Equals(textoEscolhido, "Todos", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            if (string.Equals(textoEscolhido, "Lucro", StringComparison.OrdinalIgnoreCase))
            {
                return "Receita";
            }

            return textoEscolhido;
        }

        // Converte o item selecionado no ComboBox Origem para o valor real guardado na BD.
        // Exemplo: "Todos" -> vazio | "Transportes" -> "Transportes" | "Armazém" -> "Armazém".
        private string ObterOrigemFiltro()
        {
            // Unlike the type filter, this one does no renaming. The item text must equal the
            // stored Origem exactly, because the query compares with '=' after turning NULL into
            // ''.
            ComboBoxItem item = cmbFiltroOrigem.SelectedItem as ComboBoxItem;

            if (item == null || item.Content == null)
            {
                return string.Empty;
            }

            string textoEscolhido = Convert.ToString(item.Content);

            if (string.Equals(textoEscolhido, "Todos", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return textoEscolhido;
        }

        // Obtém a origem escolhida no ComboBox para registos manuais/importados na janela Financeiro.
        private string ObterOrigem()
        {
            // No selection gives ''. Save and edit call this only after ValidarCampos has rejected
            // a missing origin, so the selected item's text is what gets stored.
            ComboBoxItem itemSelecionado = cmbOrigem.SelectedItem as ComboBoxItem;

            if (itemSelecionado == null || itemSelecionado.Content == null)
            {
                return string.Empty;
            }

            return Convert.ToString(itemSelecionado.Content);
        }

        private void btnAplicarFiltros_Click(object sender, RoutedEventArgs e)
        {
            // The order is checked only when both dates are set, so an open-ended range with one
            // date is allowed, and equal dates pass. On rejection the grid keeps its previous
            // contents.
            if (dpFiltroDe.SelectedDate.HasValue &&
                dpFiltroAte.SelectedDate.HasValue &&
                dpFiltroDe.SelectedDate.Value.Date > dpFiltroAte.SelectedDate.Value.Date)
            {
                MessageBox.Show(
                    "A data inicial não pode ser posterior à data final.",
                    "Filtros financeiros",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The search text is trimmed, as in the TextChanged handler, so leading or trailing
            // spaces don't enter the LIKE pattern.
            CarregarFinanceiro(txtPesquisar.Text.Trim());
        }

        private void btnLimparFiltros_Click(object sender, RoutedEventArgs e)
        {
            // Resets every filter control to its start-up state. The explicit reload at the end
            // runs after all controls are reset, so the query sees every filter cleared at once.
            dpFiltroDe.SelectedDate = null;
            dpFiltroAte.SelectedDate = null;
            cmbFiltroTipo.SelectedIndex = 0;
            cmbFiltroOrigem.SelectedIndex = 0;
            txtFiltroCategoria.Clear();
            txtPesquisar.Clear();

            CarregarFinanceiro();
        }

        private void btnSelecionarTodos_Click(object sender, RoutedEventArgs e)
        {
            // Selects every row currently in the grid, which is the filtered view, so the report
            // and export handlers then work on all filtered rows.
            gridFinanceiro.SelectAll();
        }

        /// <summary>
        /// Reads the entry form's type, not the filter, and maps the display label "Lucro" back to
        /// the stored 'Receita'; other labels are stored as shown. Returns '' when nothing is
        /// selected, which ValidarCampos prevents before any write.
        /// </summary>
        private string ObterTipo()
        {
            ComboBoxItem itemSelecionado = cmbTipo.SelectedItem as ComboBoxItem;

            if (itemSelecionado == null || itemSelecionado.Content == null)
            {
                return string.Empty;
            }

            string tipoEscolhido = itemSelecionado.Content.ToString();

            if (string.Equals(tipoEscolhido, "Lucro", StringComparison.OrdinalIgnoreCase))
            {
                return "Receita";
            }

            return tipoEscolhido;
        }

        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex -1 leaves the type unselected, so ValidarCampos forces a choice for
            // the next entry. Origin goes back to the first item and the date to today, as in the
            // constructor.
            cmbTipo.SelectedIndex = -1;
            txtDescricao.Clear();
            txtValor.Clear();
            dtDataLancamento.SelectedDate = DateTime.Today;
            txtCategoria.Clear();
            cmbOrigem.SelectedIndex = 0;

            // With the selection cleared, gridFinanceiro_SelectionChanged returns at its null
            // check, so the fields just cleared are not refilled. With no selection, the edit and
            // delete handlers ask the user to pick a row.
            gridFinanceiro.SelectedItem = null;
        }

        private bool ValidarCampos(out decimal valor)
        {
            // The out value is set first because every return path must assign it; callers use it
            // only when the result is true. Checks run in the order type, value, origin, date, and
            // the first failure shows a message, focuses the control and stops. Description and
            // category are optional.
            valor = 0;

            if (cmbTipo.SelectedItem == null)
            {
                MessageBox.Show("Selecione o tipo.");
                cmbTipo.Focus();
                return false;
            }

            // The value is parsed with the current culture, so where "." groups digits "1.234,50"
            // reads as 1234.50 and "12.5" is refused. The grid's N2 text reparses the same way.
            // Negative and zero values are accepted.
            if (!decimal.TryParse(txtValor.Text, FormatoNumero.Estilo(txtValor.Text), CultureInfo.CurrentCulture, out valor))
            {
                MessageBox.Show("Introduza um valor válido.");
                txtValor.Focus();
                return false;
            }

            if (cmbOrigem.SelectedItem == null)
            {
                MessageBox.Show("Selecione a origem.");
                cmbOrigem.Focus();
                return false;
            }

            if (!dtDataLancamento.SelectedDate.HasValue)
            {
                MessageBox.Show("Selecione a data.");
                dtDataLancamento.Focus();
                return false;
            }

            return true;
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs before any database work, so an invalid form writes nothing and
            // shows only the validation message.
            decimal valor;
            if (!ValidarCampos(out valor)) return;

            // Values are captured once and reused in both the INSERT and the audit text, so the
            // log shows exactly what was sent, with descricao and categoria already trimmed.
            string tipo = ObterTipo();
            string descricao = txtDescricao.Text.Trim();
            string categoria = txtCategoria.Text.Trim();
            string origem = ObterOrigem();            
            // ValidarCampos returned true, so SelectedDate has a value at this point.
            DateTime dataLancamento = dtDataLancamento.SelectedDate.Value;

            int linhasAfetadas;

            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    // RotaId is written as NULL, which marks the row as manual. The delete handler
                    // then shows the plain confirmation, and the route sync's f.RotaId = r.Id test
                    // never matches it.
                    string sql = @"
                    INSERT INTO Financeiro
                    (
                        Tipo,
                        Descricao,
                        Valor,
                        DataLancamento,
                        Categoria,
                        Origem,
                        RotaId
                    )
                    VALUES
                    (
                        @Tipo,
                        @Descricao,
                        @Valor,
                        @DataLancamento,
                        @Categoria,
                        @Origem,
                        NULL
                    );";

                    using (MySqlCommand cmd = new MySqlCommand(sql, conexao))
                    {
                        cmd.Parameters.Add("@Tipo", MySqlDbType.VarChar, 30).Value = tipo;
                        // Blank or whitespace-only text is stored as NULL rather than ''. The load
                        // query's IFNULL calls turn it back into '' when filtering and searching.
                        cmd.Parameters.Add("@Descricao", MySqlDbType.VarChar, 300).Value =
                            string.IsNullOrWhiteSpace(descricao)
                                ? (object)DBNull.Value
                                : descricao;
                        cmd.Parameters.Add("@Valor", MySqlDbType.Decimal).Precision = 18;
                        cmd.Parameters["@Valor"].Scale = 2;
                        cmd.Parameters["@Valor"].Value = valor;
                        cmd.Parameters.Add("@DataLancamento", MySqlDbType.Date).Value =
                            dataLancamento.Date;
                        cmd.Parameters.Add("@Categoria", MySqlDbType.VarChar, 100).Value =
                            string.IsNullOrWhiteSpace(categoria)
                                ? (object)DBNull.Value
                                : categoria;

                        // Origem is sent as the combo text with no NULL conversion.
                        cmd.Parameters.Add("@Origem", MySqlDbType.VarChar, 30).Value = origem;

                        // This is the only assignment of linhasAfetadas. Because the catch
                        // returns, the compiler sees it as assigned before the check below.
                        linhasAfetadas = cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, from opening the connection to running the INSERT, is shown to the
                // user and ends the handler. No audit entry is written for it, unlike the start-up
                // error.
                MessageBox.Show(
                    "Não foi possível guardar o lançamento.\n\n" + ex.Message,
                    "Financeiro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Audit, reload and form reset happen only when the INSERT reported a row. The reload
            // reuses the current search text and filters, so the new row is not listed if it falls
            // outside them. Valor is logged with N2 (two decimals, current culture separators) and
            // the date as dd/MM/yyyy.
            if (linhasAfetadas > 0)
            {
                AuditoriaService.Registar(
                    "Financeiro",
                    "INSERIR",
                    "Lançamento criado | Tipo: " + tipo +
                    " | Descrição: " + MostrarValorAuditoriaFinanceiro(descricao) +
                    " | Valor: " + valor.ToString("N2") + " € | Data: " + dataLancamento.ToString("dd/MM/yyyy") +
                    " | Categoria: " + MostrarValorAuditoriaFinanceiro(categoria));

                CarregarFinanceiro(txtPesquisar.Text.Trim());
                // btnNovo_Click is called directly with null arguments, which it does not use.
                btnNovo_Click(null, null);

                MessageBox.Show("Lançamento guardado com sucesso!");
            }
        }

        /// <summary>
        /// Reads the stored row by Id on its own connection before the UPDATE runs, so the
        /// comparison sees the values as they were before this edit. Returns null when no row has
        /// that Id, for example if it was deleted after the grid loaded. The returned DataRow stays
        /// readable after this method because it still belongs to the filled table.
        /// </summary>
        private DataRow ObterDadosAnterioresFinanceiro(int id)
        {
            using (MySqlConnection conexao = Conexao.Abrir())
            {
                string sql = @"
                SELECT
                    Tipo,
                    Descricao,
                    Valor,
                    DataLancamento,
                    Categoria,
                    RotaId
                FROM Financeiro
                WHERE Id = @Id;";

                using (MySqlCommand cmd = new MySqlCommand(sql, conexao))
                {
                    cmd.Parameters.Add("@Id", MySqlDbType.Int32).Value = id;

                    using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
                    {
                        DataTable tabela = new DataTable();
                        da.Fill(tabela);
                        return tabela.Rows.Count > 0 ? tabela.Rows[0] : null;
                    }
                }
            }
        }

        /// <summary>
        /// Turns old and new values into one audit line, and each helper appends an entry only for
        /// a changed field. Example: only Valor changed from 100 to 120.5 gives "Valor: 100,00 € →
        /// 120,50 €" in a culture with comma decimals. When nothing changed, the fixed "sem
        /// alterações" text is returned instead.
        /// </summary>
        private string ConstruirDetalheAlteracoesFinanceiro(
            DataRow anterior,
            string tipo,
            string descricao,
            decimal valor,
            DateTime dataLancamento,
            string categoria)
        {
            if (anterior == null)
            {
                return "Não foi possível obter os valores anteriores.";
            }

            List<string> alteracoes = new List<string>();
            // Tipo is compared as stored, and ObterTipo has already turned "Lucro" into 'Receita',
            // so an unchanged profit row compares equal.
            AdicionarAlteracaoFinanceiro(alteracoes, "Tipo", anterior["Tipo"], tipo);
            AdicionarAlteracaoFinanceiro(alteracoes, "Descrição", anterior["Descricao"], descricao);
            AdicionarAlteracaoDecimalFinanceiro(alteracoes, "Valor", anterior["Valor"], valor);
            AdicionarAlteracaoDataFinanceiro(alteracoes, "Data", anterior["DataLancamento"], dataLancamento);
            AdicionarAlteracaoFinanceiro(alteracoes, "Categoria", anterior["Categoria"], categoria);

            return alteracoes.Count == 0
                ? "Guardado sem alterações detetadas."
                : string.Join(" | ", alteracoes);
        }

        /// <summary>
        /// Both sides are normalised first: null, DBNull and whitespace-only text all become '', so
        /// a NULL description replaced by a blank one is not a change. The comparison is ordinal
        /// and case-sensitive, so "rotas" against "Rotas" is logged.
        /// </summary>
        private static void AdicionarAlteracaoFinanceiro(List<string> alteracoes, string campo, object valorAnterior, object valorNovo)
        {
            string anterior = NormalizarValorAuditoriaFinanceiro(valorAnterior);
            string novo = NormalizarValorAuditoriaFinanceiro(valorNovo);
            if (string.Equals(anterior, novo, StringComparison.Ordinal))
            {
                return;
            }

            alteracoes.Add(campo + ": " + MostrarValorAuditoriaFinanceiro(anterior) + " → " + MostrarValorAuditoriaFinanceiro(novo));
        }

        /// <summary>
        /// A NULL stored value counts as 0, so NULL compared with 0 is not logged. Decimal equality
        /// ignores trailing zeros: stored 100.00 and typed 100 are equal and produce no entry.
        /// </summary>
        private static void AdicionarAlteracaoDecimalFinanceiro(List<string> alteracoes, string campo, object valorAnterior, decimal valorNovo)
        {
            decimal anterior = valorAnterior == null || valorAnterior == DBNull.Value ? 0 : Convert.ToDecimal(valorAnterior);
            if (anterior == valorNovo)
            {
                return;
            }

            alteracoes.Add(campo + ": " + anterior.ToString("N2") + " € → " + valorNovo.ToString("N2") + " €");
        }

        /// <summary>
        /// Only the date part is compared. A missing stored date always produces an entry, shown as
        /// "(vazio)" followed by the new date.
        /// </summary>
        private static void AdicionarAlteracaoDataFinanceiro(List<string> alteracoes, string campo, object valorAnterior, DateTime valorNovo)
        {
            DateTime? anterior = valorAnterior == null || valorAnterior == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(valorAnterior).Date;
            DateTime novo = valorNovo.Date;
            if (anterior.HasValue && anterior.Value == novo)
            {
                return;
            }

            alteracoes.Add(campo + ": " + (anterior.HasValue ? anterior.Value.ToString("dd/MM/yyyy") : "(vazio)") + " → " + novo.ToString("dd/MM/yyyy"));
        }

        /// <summary>
        /// Trimming means surrounding spaces in the stored value don't count as a change; the form
        /// values were already trimmed by the callers.
        /// </summary>
        private static string NormalizarValorAuditoriaFinanceiro(object valor)
        {
            if (valor == null || valor == DBNull.Value)
            {
                return string.Empty;
            }

            return Convert.ToString(valor).Trim();
        }

        /// <summary>
        /// Used for display only, after the comparison, so "(vazio)" never takes part in an
        /// equality check.
        /// </summary>
        private static string MostrarValorAuditoriaFinanceiro(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? "(vazio)" : valor;
        }

        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            // The selection check comes before validation, so with no row selected the user is
            // asked to select one even if the form is also invalid.
            if (gridFinanceiro.SelectedItem == null)
            {
                MessageBox.Show("Selecione um lançamento.");
                return;
            }

            decimal valor;
            if (!ValidarCampos(out valor)) return;

            // The cast relies on the grid's items being DataRowView, since ItemsSource is only set
            // to a DataTable's DefaultView in CarregarFinanceiro. Only Id is taken from the row.
            // Every other value comes from the form, which gridFinanceiro_SelectionChanged filled
            // when the row was selected.
            DataRowView linha = (DataRowView)gridFinanceiro.SelectedItem;
            int id = Convert.ToInt32(linha["Id"]);
            string tipo = ObterTipo();
            string descricao = txtDescricao.Text.Trim();
            string categoria = txtCategoria.Text.Trim();
            string origem = ObterOrigem();            
            DateTime dataLancamento = dtDataLancamento.SelectedDate.Value;

            // Nota importante:
            // Aqui preservamos o RotaId original.
            // Mesmo que o registo seja editado manualmente (tipo, descrição, valor, data ou categoria),
            // ele continuará sendo considerado parte daquele lançamento automático de rota.
            // Assim, a sincronização de rotas concluídas não volta a inserir um duplicado.

            string detalheAlteracoes;
            int linhasAfetadas;

            try
            {
                // The old values are read and the change text is built inside the try, so a
                // failure there also stops the update with the same error message. The read and
                // the UPDATE use separate connections.
                DataRow registoAnterior = ObterDadosAnterioresFinanceiro(id);
                detalheAlteracoes = ConstruirDetalheAlteracoesFinanceiro(registoAnterior, tipo, descricao, valor, dataLancamento, categoria);

                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    // Every editable column is overwritten, not just the changed ones, and the
                    // WHERE on Id limits the write to the selected row.
                    string sql = @"
                    UPDATE Financeiro
                    SET
                        Tipo = @Tipo,
                        Descricao = @Descricao,
                        Valor = @Valor,
                        DataLancamento = @DataLancamento,
                        Categoria = @Categoria,
                        Origem = @Origem
                    WHERE Id = @Id;";

                    using (MySqlCommand cmd = new MySqlCommand(sql, conexao))
                    {
                        cmd.Parameters.Add("@Id", MySqlDbType.Int32).Value = id;
                        cmd.Parameters.Add("@Tipo", MySqlDbType.VarChar, 30).Value = tipo;

                        cmd.Parameters.Add("@Descricao", MySqlDbType.VarChar, 300).Value =
                            string.IsNullOrWhiteSpace(descricao)
                                ? (object)DBNull.Value
                                : descricao;

                        cmd.Parameters.Add("@Valor", MySqlDbType.Decimal).Precision = 18;
                        cmd.Parameters["@Valor"].Scale = 2;
                        cmd.Parameters["@Valor"].Value = valor;
                        cmd.Parameters.Add("@DataLancamento", MySqlDbType.Date).Value =
                            dataLancamento.Date;
                        cmd.Parameters.Add("@Categoria", MySqlDbType.VarChar, 100).Value =
                            string.IsNullOrWhiteSpace(categoria)
                                ? (object)DBNull.Value
                                : categoria;

                        cmd.Parameters.Add("@Origem", MySqlDbType.VarChar, 30).Value = origem;

                        linhasAfetadas = cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível atualizar o lançamento.\n\n" + ex.Message,
                    "Financeiro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // With zero affected rows, for example when the Id no longer exists, nothing is logged
            // or reloaded and no message appears. After a reload the old DataRowView is gone from
            // the grid, but the form keeps the edited values.
            if (linhasAfetadas > 0)
            {
                AuditoriaService.Registar("Financeiro", "EDITAR", "Lançamento ID " + id + " alterado | " + detalheAlteracoes);

                CarregarFinanceiro(txtPesquisar.Text.Trim());
                MessageBox.Show("Lançamento atualizado com sucesso!");
            }
        }

        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (gridFinanceiro.SelectedItem == null)
            {
                MessageBox.Show("Selecione um lançamento.");
                return;
            }

            // All values for the audit text are copied from the grid row before the DELETE,
            // because the reload afterwards discards that row. Valor falls back to 0 and the date
            // to none when they are NULL.
            DataRowView linha = (DataRowView)gridFinanceiro.SelectedItem;
            int id = Convert.ToInt32(linha["Id"]);

            string tipoEliminado = Convert.ToString(linha["Tipo"]);
            string descricaoEliminada = Convert.ToString(linha["Descricao"]);
            string categoriaEliminada = Convert.ToString(linha["Categoria"]);
            decimal valorEliminado = linha["Valor"] == DBNull.Value
                ? 0
                : Convert.ToDecimal(linha["Valor"]);
            DateTime? dataEliminada = linha["DataLancamento"] != DBNull.Value
                ? (DateTime?)Convert.ToDateTime(linha["DataLancamento"])
                : null;

            // Antes de eliminar, verifica se o registo foi criado automaticamente por uma rota.
            // Se foi, avisa o utilizador que o sistema pode recriar o lucro na próxima sincronização.
            bool foiCriadoPorRota = linha.Row.Table.Columns.Contains("RotaId")
                                    && linha["RotaId"] != DBNull.Value;

            // Example: a row posted by the route sync for a still-concluded route, then deleted,
            // is inserted again the next time the constructor runs the sync, because NOT EXISTS no
            // longer finds a row with that RotaId.
            string mensagem = foiCriadoPorRota
                ? "Este lançamento foi criado por uma rota concluída.\n\n" +
                  "Se for eliminado, será criado novamente enquanto a rota continuar concluída.\n\n" +
                  "Deseja continuar?"
                : "Deseja realmente eliminar este lançamento?";

            MessageBoxResult resultado = MessageBox.Show(
                mensagem,
                "Confirmação",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes, including closing the box, cancels before the database is
            // touched.
            if (resultado != MessageBoxResult.Yes)
            {
                return;
            }

            int linhasAfetadas;

            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    string sql = "DELETE FROM Financeiro WHERE Id = @Id;";

                    using (MySqlCommand cmd = new MySqlCommand(sql, conexao))
                    {
                        cmd.Parameters.Add("@Id", MySqlDbType.Int32).Value = id;

                        linhasAfetadas = cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível eliminar o lançamento.\n\n" + ex.Message,
                    "Financeiro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // The audit uses the captured values with the stored Tipo ('Receita', not "Lucro").
            // The form is reset because its fields may still show the deleted row.
            if (linhasAfetadas > 0)
            {
                AuditoriaService.Registar(
                    "Financeiro",
                    "ELIMINAR",
                    "Lançamento eliminado | ID: " + id +
                    " | Tipo: " + tipoEliminado +
                    " | Descrição: " + MostrarValorAuditoriaFinanceiro(descricaoEliminada) +
                    " | Valor: " + valorEliminado.ToString("N2") + " € | Data: " +
                    (dataEliminada.HasValue ? dataEliminada.Value.ToString("dd/MM/yyyy") : "(vazio)") +
                    " | Categoria: " + MostrarValorAuditoriaFinanceiro(categoriaEliminada));

                CarregarFinanceiro(txtPesquisar.Text.Trim());
                btnNovo_Click(null, null);

                MessageBox.Show("Lançamento eliminado com sucesso!");
            }
        }
        /// <summary>
        /// Runs the full filtered query on every text change, so each keystroke is one database
        /// round trip. Errors are shown but, unlike the start-up error, not passed to
        /// AuditoriaService.
        /// </summary>
        private void txtPesquisar_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                CarregarFinanceiro(txtPesquisar.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível pesquisar os lançamentos.\n\n" + ex.Message,
                    "Financeiro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the selected row into the entry form so the edit handler can reuse it. With
        /// several rows selected, SelectedItem is the first of the selection, so the form shows
        /// that row. Each lookup below leaves its control unchanged when nothing matches.
        /// </summary>
        private void gridFinanceiro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridFinanceiro.SelectedItem == null)
                return;

            System.Data.DataRowView linha = gridFinanceiro.SelectedItem as System.Data.DataRowView;
            if (linha == null)
                return;

            txtDescricao.Text = Convert.ToString(linha["Descricao"]);
            // A NULL Valor leaves the box empty, which ValidarCampos rejects on edit until a value
            // is typed.
            txtValor.Text = linha["Valor"] == DBNull.Value
                ? string.Empty
                : Convert.ToDecimal(linha["Valor"]).ToString("N2");

            txtCategoria.Text = Convert.ToString(linha["Categoria"]);

            // The column check passes for the grid's own query, which selects Origem, so
            // "Transportes" is only a fallback for a view without that column. A NULL Origem
            // becomes '' and matches no item, so cmbOrigem keeps its previous selection.
            string origem = linha.Row.Table.Columns.Contains("Origem")
                ? Convert.ToString(linha["Origem"])
                : "Transportes";

            foreach (ComboBoxItem item in cmbOrigem.Items)
            {
                if (string.Equals(Convert.ToString(item.Content), origem, StringComparison.OrdinalIgnoreCase))
                {
                    cmbOrigem.SelectedItem = item;
                    break;
                }
            }

            // A NULL date leaves the picker on its previous value rather than clearing it.
            if (linha["DataLancamento"] != DBNull.Value)
            {
                dtDataLancamento.SelectedDate = Convert.ToDateTime(linha["DataLancamento"]);
            }

            // Each item's label is mapped to its stored form before comparing, the reverse of
            // ObterTipo, so the "Lucro" item matches a stored 'Receita'. A Tipo with no matching
            // item leaves cmbTipo as it was.
            string tipoGuardado = Convert.ToString(linha["Tipo"]);

            foreach (ComboBoxItem item in cmbTipo.Items)
            {
                string conteudo = Convert.ToString(item.Content);

                string conteudoBDCorrespondente =
                    string.Equals(conteudo, "Lucro", StringComparison.OrdinalIgnoreCase)
                        ? "Receita"
                        : conteudo;

                if (string.Equals(conteudoBDCorrespondente, tipoGuardado, StringComparison.OrdinalIgnoreCase))
                {
                    cmbTipo.SelectedItem = item;
                    break;
                }
            }
        }

        // -----------------------------------------------------------------------------
        // SELEÇÃO MÚLTIPLA + RELATÓRIO, EXCEL, PDF E IMPRESSÃO
        // 1) Selecionar com Ctrl/Shift e ver relatório do resultado.
        // 2) Exportar apenas os registos selecionados para Excel.
        // 3) Exportar apenas os registos selecionados para PDF.
        // 4) Imprimir o lançamento selecionado.
        // 5) Imprimir a lista filtrada.
        // -----------------------------------------------------------------------------

        /// <summary>
        /// Mostra no campo Tipo a designação comercial correta:
        /// - Receita na BD aparece como Lucro;
        /// - Despesa continua a aparecer como Despesa.
        /// </summary>
        private static string ObterTipoVisivel(System.Data.DataRowView linha)
        {
            // A null row gives ''. The comparison ignores case, so 'receita' also prints as Lucro,
            // and other values pass through unchanged.
            if (linha == null)
            {
                return string.Empty;
            }

            string tipoBaseDados = Convert.ToString(linha["Tipo"]);

            return string.Equals(tipoBaseDados, "Receita", StringComparison.OrdinalIgnoreCase)
                ? "Lucro"
                : tipoBaseDados;
        }

        /// <summary>
        /// Collects the grid's current multi-selection, skipping any item that is not a
        /// DataRowView. The list holds the view's own row objects, not copies.
        /// </summary>
        private List<System.Data.DataRowView> ObterRegistosSelecionados()
        {
            List<System.Data.DataRowView> selecionados = new List<System.Data.DataRowView>();

            foreach (object item in gridFinanceiro.SelectedItems)
            {
                System.Data.DataRowView linha = item as System.Data.DataRowView;
                if (linha != null)
                {
                    selecionados.Add(linha);
                }
            }

            return selecionados;
        }

        /// <summary>
        /// Shows totals for the selected rows and prints them if the user answers Yes. Only Tipo
        /// 'Receita' adds to Lucros and only 'Despesa' to Despesas; rows of any other Tipo count
        /// toward the total of records only. Example: Receita 500, Despesa 120 and Receita 80 give
        /// Lucros 580, Despesas 120 and Saldo 460. Negative amounts are added as they are, so a
        /// Despesa of -50 lowers Despesas.
        /// </summary>
        private void btnRelatorioSelecionados_Click(object sender, RoutedEventArgs e)
        {
            List<System.Data.DataRowView> selecionados = ObterRegistosSelecionados();

            if (selecionados.Count == 0)
            {
                MessageBox.Show(
                    "Selecione pelo menos um registo para criar o relatório.\n\nPode usar Ctrl/Shift ou o botão Selecionar todos.",
                    "Relatório financeiro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            decimal receitas = 0m;
            decimal despesas = 0m;

            foreach (System.Data.DataRowView linha in selecionados)
            {
                decimal valor = linha["Valor"] == DBNull.Value ? 0m : Convert.ToDecimal(linha["Valor"]);
                string tipo = Convert.ToString(linha["Tipo"]);

                if (string.Equals(tipo, "Receita", StringComparison.OrdinalIgnoreCase))
                {
                    receitas += valor;
                }
                else if (string.Equals(tipo, "Despesa", StringComparison.OrdinalIgnoreCase))
                {
                    despesas += valor;
                }
            }

            decimal saldo = receitas - despesas;

            // C2 formats each total with the current culture's currency symbol and two decimals.
            MessageBoxResult resposta = MessageBox.Show(
                "Registos selecionados: " + selecionados.Count +
                "\nLucros: " + receitas.ToString("C2") +
                "\nDespesas: " + despesas.ToString("C2") +
                "\nSaldo: " + saldo.ToString("C2") +
                "\n\nDeseja imprimir este relatório?",
                "Relatório financeiro",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (resposta != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // WPF's PrintDialog only picks the printer. Its PrintQueue name is then handed to
                // a System.Drawing PrintDocument, which does the drawing.
                PrintDialog dialogoImpressao = new PrintDialog();

                if (dialogoImpressao.ShowDialog() != true)
                {
                    return;
                }

                string nomeImpressora = dialogoImpressao.PrintQueue.FullName;
                // indiceAtual is the index of the next row to draw. The lambda captures this local
                // and passes it by ref, so the increments made on one page carry over to the next
                // PrintPage call; without that, every page would restart at row 0.
                int indiceAtual = 0;

                using (System.Drawing.Printing.PrintDocument documento = new System.Drawing.Printing.PrintDocument())
                {
                    documento.DocumentName = "Relatório Financeiro Selecionado";
                    documento.PrinterSettings.PrinterName = nomeImpressora;
                    // Landscape because the seven table columns are 750 units wide in total.
                    documento.DefaultPageSettings.Landscape = true;

                    documento.PrintPage += (origem, args) =>
                        ImprimirRelatorioSelecionados(args, selecionados, receitas, despesas, saldo, ref indiceAtual);

                    // Print raises PrintPage once per page until HasMorePages is false. The audit
                    // and message below run after it returns, and a print error skips both and
                    // goes to the catch.
                    documento.Print();
                }

                AuditoriaService.Registar(
                    "Financeiro",
                    "RELATORIO",
                    "Relatório financeiro personalizado impresso. Registos: " + selecionados.Count +
                    " | Lucros: " + receitas.ToString("C2") + " | Despesas: " + despesas.ToString("C2") +
                    " | Saldo: " + saldo.ToString("C2") + ".");

                MessageBox.Show(
                    "Relatório enviado para a impressora.",
                    "Relatório financeiro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível imprimir o relatório.\n\n" + ex.Message,
                    "Relatório financeiro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Draws one page of the selection report, repeating the title, summary line and header on
        /// each page and continuing from indiceAtual. Example with MarginBounds Top 100 and Bottom
        /// 750: the header ends at y 188, and a row is drawn while y + 26 ≤ 726. Rows therefore
        /// start at 188, 214 and so on up to 682, so 20 rows fit on a page and the 21st sets
        /// HasMorePages.
        /// </summary>
        private static void ImprimirRelatorioSelecionados(
            PrintPageEventArgs e,
            List<System.Data.DataRowView> linhas,
            decimal receitas,
            decimal despesas,
            decimal saldo,
            ref int indiceAtual)
        {
            System.Drawing.Graphics g = e.Graphics;
            System.Drawing.Rectangle area = e.MarginBounds;

            // Fixed column widths in page units, matched by index to the headers and to the values
            // array below. They total 750 and are not scaled to the margin width.
            float[] larguras = new float[] { 55f, 80f, 250f, 90f, 90f, 120f, 65f };
            string[] cabecalhos = new string[] { "ID", "Tipo", "Descrição", "Valor", "Data", "Categoria", "Rota" };

            using (System.Drawing.Font fonteTitulo = new System.Drawing.Font("Segoe UI", 16f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteResumo = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteCabecalho = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteLinha = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Regular))
            using (System.Drawing.Font fonteRodape = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Regular))
            using (System.Drawing.Pen caneta = new System.Drawing.Pen(System.Drawing.Color.LightGray, 1f))
            using (System.Drawing.StringFormat formatoCelula = new System.Drawing.StringFormat())
            {
                // Each cell holds one line: NoWrap plus ellipsis trimming cuts long text, so a
                // long description ends with an ellipsis inside its 250-unit column.
                formatoCelula.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
                formatoCelula.FormatFlags = System.Drawing.StringFormatFlags.NoWrap;

                float y = area.Top;

                g.DrawString("LOGISIMPLE - Relatório Financeiro", fonteTitulo, System.Drawing.Brushes.Black, area.Left, y);
                y += 34f;

                g.DrawString(
                    "Registos: " + linhas.Count +
                    "    Lucros: " + receitas.ToString("C2") +
                    "    Despesas: " + despesas.ToString("C2") +
                    "    Saldo: " + saldo.ToString("C2"),
                    fonteResumo,
                    System.Drawing.Brushes.Black,
                    area.Left,
                    y);
                y += 26f;

                float xCabecalho = area.Left;
                for (int i = 0; i < cabecalhos.Length; i++)
                {
                    System.Drawing.RectangleF caixaCabecalho = new System.Drawing.RectangleF(xCabecalho, y, larguras[i], 28f);
                    g.FillRectangle(System.Drawing.Brushes.Gainsboro, caixaCabecalho);
                    g.DrawRectangle(caneta, caixaCabecalho.X, caixaCabecalho.Y, caixaCabecalho.Width, caixaCabecalho.Height);
                    g.DrawString(cabecalhos[i], fonteCabecalho, System.Drawing.Brushes.Black,
                        new System.Drawing.RectangleF(caixaCabecalho.X + 4f, caixaCabecalho.Y + 6f, caixaCabecalho.Width - 8f, caixaCabecalho.Height - 8f),
                        formatoCelula);
                    xCabecalho += larguras[i];
                }
                y += 28f;

                while (indiceAtual < linhas.Count)
                {
                    // The check keeps 24 units below the last row free for the footer at Bottom -
                    // 18. Returning with HasMorePages true ends this page, so the footer is drawn
                    // only on the final page, after the loop finishes.
                    if (y + 26f > area.Bottom - 24)
                    {
                        e.HasMorePages = true;
                        return;
                    }

                    System.Data.DataRowView linha = linhas[indiceAtual];
                    string[] valores = new string[]
                    {
                ObterTextoImpressao(linha, "Id"),
                ObterTipoVisivel(linha),
                ObterTextoImpressao(linha, "Descricao"),
                ObterMoedaImpressao(linha, "Valor"),
                ObterDataImpressao(linha, "DataLancamento"),
                ObterTextoImpressao(linha, "Categoria"),
                ObterTextoImpressao(linha, "RotaId")
                    };

                    xCabecalho = area.Left;
                    for (int i = 0; i < valores.Length; i++)
                    {
                        System.Drawing.RectangleF caixaCelula = new System.Drawing.RectangleF(xCabecalho, y, larguras[i], 26f);
                        g.DrawRectangle(caneta, caixaCelula.X, caixaCelula.Y, caixaCelula.Width, caixaCelula.Height);
                        g.DrawString(valores[i], fonteLinha, System.Drawing.Brushes.Black,
                            new System.Drawing.RectangleF(caixaCelula.X + 4f, caixaCelula.Y + 6f, caixaCelula.Width - 8f, caixaCelula.Height - 8f),
                            formatoCelula);
                        xCabecalho += larguras[i];
                    }

                    y += 26f;
                    indiceAtual++;
                }

                g.DrawString("Impresso em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), fonteRodape, System.Drawing.Brushes.DimGray,
                    area.Left, area.Bottom - 18);
            }

            // Reached only when every row has been drawn, which ends the print job.
            e.HasMorePages = false;
        }

        /// <summary>
        /// Cria uma tabela temporária apenas com os registos selecionados.
        /// </summary>
        private DataTable ObterTabelaRegistosSelecionadosParaExportacao()
        {
            // Shows the warning itself and returns null when nothing is selected, so callers only
            // need to test for null. Every cell is stored as text: dates as dd/MM/yyyy and missing
            // text as "-". Tipo keeps the stored value, so profits export as 'Receita', unlike the
            // printed reports.
            List<System.Data.DataRowView> selecionados = ObterRegistosSelecionados();

            if (selecionados.Count == 0)
            {
                MessageBox.Show(
                    "Selecione pelo menos um registo para exportar.\n\nPode usar Ctrl/Shift ou o botão Selecionar todos.",
                    "Exportação financeira",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            DataTable tabelaSelecionados = new DataTable();
            // The columns are untyped string columns with display names, in the same order as the
            // printed table.
            tabelaSelecionados.Columns.Add("ID");
            tabelaSelecionados.Columns.Add("Tipo");
            tabelaSelecionados.Columns.Add("Descrição");
            tabelaSelecionados.Columns.Add("Valor (€)");
            tabelaSelecionados.Columns.Add("Data");
            tabelaSelecionados.Columns.Add("Categoria");
            tabelaSelecionados.Columns.Add("Rota");

            foreach (System.Data.DataRowView linha in selecionados)
            {
                System.Data.DataRow nova = tabelaSelecionados.NewRow();
                nova["ID"] = ObterTextoImpressao(linha, "Id");
                nova["Tipo"] = ObterTextoImpressao(linha, "Tipo");
                nova["Descrição"] = ObterTextoImpressao(linha, "Descricao");
                // Valor is N2 text in the current culture, and a NULL Valor becomes an empty cell
                // rather than "-".
                nova["Valor (€)"] = linha["Valor"] == DBNull.Value
                    ? string.Empty
                    : Convert.ToDecimal(linha["Valor"]).ToString("N2", CultureInfo.CurrentCulture);
                nova["Data"] = ObterDataImpressao(linha, "DataLancamento");
                nova["Categoria"] = ObterTextoImpressao(linha, "Categoria");
                nova["Rota"] = ObterTextoImpressao(linha, "RotaId");

                tabelaSelecionados.Rows.Add(nova);
            }

            return tabelaSelecionados;
        }

        private void btnExportarExcelSelecionados_Click(object sender, RoutedEventArgs e)
        {
            DataTable tabela = ObterTabelaRegistosSelecionadosParaExportacao();
            if (tabela == null || tabela.Rows.Count == 0)
            {
                return;
            }

            // The proposed file name carries a timestamp down to the second, so repeated exports
            // don't propose the same name.
            Microsoft.Win32.SaveFileDialog guardar = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Guardar relatório financeiro em Excel",
                Filter = "Ficheiro Excel (*.xlsx)|*.xlsx",
                FileName = "Financeiro_Selecionados_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx"
            };

            if (guardar.ShowDialog() != true)
            {
                return;
            }

            // The button stays disabled while the workbook is built and saved; the finally block
            // re-enables it on both success and failure.
            btnExportarExcelSelecionados.IsEnabled = false;

            try
            {
                using (XLWorkbook workbook = new XLWorkbook())
                {
                    IXLWorksheet sheet = workbook.Worksheets.Add("Financeiro");

                    // Cabeçalhos.
                    for (int col = 0; col < tabela.Columns.Count; col++)
                    {
                        // ClosedXML cells are 1-based. Headers go in row 1 and data from row 2, so
                        // table row 0 lands in sheet row 2 and table column 0 in column 1.
                        sheet.Cell(1, col + 1).Value = tabela.Columns[col].ColumnName;
                        sheet.Cell(1, col + 1).Style.Font.Bold = true;
                    }

                    // Linhas selecionadas.
                    for (int lin = 0; lin < tabela.Rows.Count; lin++)
                    {
                        for (int col = 0; col < tabela.Columns.Count; col++)
                        {
                            // Values are written with ToString, so the sheet holds text, not
                            // numbers, and Valor keeps its culture formatting.
                            sheet.Cell(lin + 2, col + 1).Value = tabela.Rows[lin][col].ToString();
                        }
                    }

                    // Resumo. É calculado só com os registos selecionados.
                    decimal receitas = 0m;
                    decimal despesas = 0m;

                    // Totals are recomputed from the grid's current selection, not from the text
                    // table, using the same Receita/Despesa rule as the printed report.
                    foreach (System.Data.DataRowView linha in ObterRegistosSelecionados())
                    {
                        decimal valor = linha["Valor"] == DBNull.Value ? 0m : Convert.ToDecimal(linha["Valor"]);
                        string tipo = Convert.ToString(linha["Tipo"]);

                        if (string.Equals(tipo, "Receita", StringComparison.OrdinalIgnoreCase))
                        {
                            receitas += valor;
                        }
                        else if (string.Equals(tipo, "Despesa", StringComparison.OrdinalIgnoreCase))
                        {
                            despesas += valor;
                        }
                    }

                    decimal saldo = receitas - despesas;

                    // Example with 5 selected rows: data fills rows 2 to 6, rows 7 and 8 stay
                    // empty, "Resumo" goes in row 9, and Lucros, Despesas and Saldo go in rows 10
                    // to 12 with their amounts in column 2.
                    int linhaResumo = tabela.Rows.Count + 4;
                    sheet.Cell(linhaResumo, 1).Value = "Resumo";
                    sheet.Cell(linhaResumo, 1).Style.Font.Bold = true;

                    sheet.Cell(linhaResumo + 1, 1).Value = "Lucros";
                    // Totals are written as formatted text, like the data cells.
                    sheet.Cell(linhaResumo + 1, 2).Value = receitas.ToString("N2", CultureInfo.CurrentCulture);

                    sheet.Cell(linhaResumo + 2, 1).Value = "Despesas";
                    sheet.Cell(linhaResumo + 2, 2).Value = despesas.ToString("N2", CultureInfo.CurrentCulture);

                    sheet.Cell(linhaResumo + 3, 1).Value = "Saldo";
                    sheet.Cell(linhaResumo + 3, 2).Value = saldo.ToString("N2", CultureInfo.CurrentCulture);

                    IXLRange cabecalho = sheet.Range(1, 1, 1, tabela.Columns.Count);
                    cabecalho.Style.Fill.BackgroundColor = XLColor.LightGray;
                    cabecalho.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    // Freezing row 1 keeps the headers visible while scrolling. Column widths are
                    // fitted last, so they include the summary cells.
                    sheet.SheetView.FreezeRows(1);
                    sheet.Columns().AdjustToContents();

                    // Errors from SaveAs go to the catch. The audit line records only the file
                    // name, not the folder.
                    workbook.SaveAs(guardar.FileName);
                }

                AuditoriaService.Registar(
                    "Financeiro",
                    "EXPORTAR EXCEL",
                    "Exportação financeira personalizada | Registos: " + tabela.Rows.Count +
                    " | Ficheiro: " + System.IO.Path.GetFileName(guardar.FileName));

                MessageBox.Show(
                    "Registos selecionados exportados para Excel com sucesso!",
                    "Exportar Excel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar("Financeiro", "ERRO EXPORTAR EXCEL", "Erro ao exportar registos financeiros: " + ex.Message);

                MessageBox.Show(
                    "Não foi possível exportar para Excel.\n\n" + ex.Message,
                    "Erro na exportação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                btnExportarExcelSelecionados.IsEnabled = true;
            }
        }

        private void btnExportarPDFSelecionados_Click(object sender, RoutedEventArgs e)
        {
            DataTable tabela = ObterTabelaRegistosSelecionadosParaExportacao();
            if (tabela == null || tabela.Rows.Count == 0)
            {
                return;
            }

            try
            {
                // This DataGrid is built in code and never shown. It is set to generate one column
                // per DataTable column, using the names from
                // ObterTabelaRegistosSelecionadosParaExportacao, and is then passed to
                // ExportarPDF.Gerar.
                DataGrid gridTemporario = new DataGrid
                {
                    ItemsSource = tabela.DefaultView,
                    AutoGenerateColumns = true,
                    IsReadOnly = true
                };

                // The audit entry is written only if Gerar returns without throwing.
                ExportarPDF.Gerar(gridTemporario, "Relatório Financeiro - Registos Selecionados", "Financeiro");

                AuditoriaService.Registar(
                    "Financeiro",
                    "EXPORTAR PDF",
                    "Exportação PDF financeira personalizada | Registos: " + tabela.Rows.Count + ".");
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar("Financeiro", "ERRO EXPORTAR PDF", "Erro ao exportar registos financeiros para PDF: " + ex.Message);

                MessageBox.Show(
                    "Não foi possível exportar para PDF.\n\n" + ex.Message,
                    "Erro na exportação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Prints only the grid's SelectedItem, which is the first selected row when several are
        /// selected, on one portrait page.
        /// </summary>
        private void btnImprimirSelecionado_Click(object sender, RoutedEventArgs e)
        {
            System.Data.DataRowView linha = gridFinanceiro.SelectedItem as System.Data.DataRowView;

            if (linha == null)
            {
                MessageBox.Show("Selecione um lançamento para imprimir.", "Imprimir lançamento",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                PrintDialog dialogoImpressao = new PrintDialog();
                if (dialogoImpressao.ShowDialog() != true)
                {
                    return;
                }

                string nomeImpressora = dialogoImpressao.PrintQueue.FullName;

                using (System.Drawing.Printing.PrintDocument documento = new System.Drawing.Printing.PrintDocument())
                {
                    documento.DocumentName = "Lançamento Financeiro";
                    documento.PrinterSettings.PrinterName = nomeImpressora;
                    documento.DefaultPageSettings.Landscape = false;
                    // The lambda captures linha, and ImprimirLancamentoSelecionado always sets
                    // HasMorePages to false, so exactly one page is produced.
                    documento.PrintPage += (origem, args) => ImprimirLancamentoSelecionado(args, linha);
                    documento.Print();
                }

                AuditoriaService.Registar("Financeiro", "IMPRIMIR", "Lançamento financeiro impresso. ID: " + Convert.ToString(linha["Id"]) + ".");

                MessageBox.Show("Lançamento enviado para a impressora.", "Imprimir lançamento",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar("Financeiro", "ERRO IMPRIMIR", "Erro ao imprimir lançamento: " + ex.Message);

                MessageBox.Show(
                    "Não foi possível imprimir o lançamento.\n\n" + ex.Message,
                    "Imprimir lançamento",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Prints every row of the grid's current DataView in its displayed order, after the
        /// filters and the date and Id sort from CarregarFinanceiro, not only the selected rows.
        /// </summary>
        private void btnImprimirLista_Click(object sender, RoutedEventArgs e)
        {
            // ItemsSource está a ser preenchido pelo método CarregarFinanceiro(), que aplica os filtros.
            DataView vista = gridFinanceiro.ItemsSource as DataView;

            if (vista == null || vista.Count == 0)
            {
                MessageBox.Show("Não existem lançamentos para imprimir.", "Imprimir lista",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                PrintDialog dialogoImpressao = new PrintDialog();
                if (dialogoImpressao.ShowDialog() != true)
                {
                    return;
                }

                string nomeImpressora = dialogoImpressao.PrintQueue.FullName;
                // Same paging scheme as the selection report: the captured indiceAtual, passed by
                // ref, carries the next row index across PrintPage calls.
                int indiceAtual = 0;

                using (System.Drawing.Printing.PrintDocument documento = new System.Drawing.Printing.PrintDocument())
                {
                    documento.DocumentName = "Lista Financeira";
                    documento.PrinterSettings.PrinterName = nomeImpressora;
                    documento.DefaultPageSettings.Landscape = true;
                    documento.PrintPage += (origem, args) => ImprimirListaFinanceira(args, vista, ref indiceAtual);
                    documento.Print();
                }

                // vista.Count is read after printing and comes from the same view that was
                // printed.
                AuditoriaService.Registar("Financeiro", "IMPRIMIR LISTA", "Lista financeira impressa. Registos: " + vista.Count + ".");

                MessageBox.Show("Lista enviada para a impressora.", "Imprimir lista",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar("Financeiro", "ERRO IMPRIMIR LISTA", "Erro ao imprimir lista financeira: " + ex.Message);

                MessageBox.Show(
                    "Não foi possível imprimir a lista.\n\n" + ex.Message,
                    "Imprimir lista",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Single-record layout drawn top to bottom: a brand line, the title, a rule, seven label
        /// and value pairs 30 units apart, another rule and the print time. There is no page-end
        /// check; the content has a fixed height of about 340 units plus the last line.
        /// </summary>
        private static void ImprimirLancamentoSelecionado(PrintPageEventArgs e, System.Data.DataRowView linha)
        {
            System.Drawing.Graphics g = e.Graphics;
            System.Drawing.Rectangle area = e.MarginBounds;

            using (System.Drawing.Font fonteTitulo = new System.Drawing.Font("Segoe UI", 18f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteTexto = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Regular))
            using (System.Drawing.Font fonteTextoNegrito = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteValor = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Regular))
            using (System.Drawing.Pen caneta = new System.Drawing.Pen(System.Drawing.Color.LightGray, 1f))
            {
                float y = area.Top;

                g.DrawString("LOGISIMPLE", fonteTexto, System.Drawing.Brushes.DimGray, area.Left, y);
                y += 24f;

                g.DrawString("Lançamento Financeiro", fonteTitulo, System.Drawing.Brushes.Black, area.Left, y);
                y += 42f;

                g.DrawLine(caneta, area.Left, y, area.Right, y);
                y += 28f;

                // Rota prints "-" for manual rows because their RotaId is NULL.
                DesenharCampoImpressao(g, fonteTextoNegrito, fonteValor, "ID", ObterTextoImpressao(linha, "Id"), area.Left, ref y);
                DesenharCampoImpressao(g, fonteTextoNegrito, fonteValor, "Tipo", ObterTipoVisivel(linha), area.Left, ref y);
                DesenharCampoImpressao(g, fonteTextoNegrito, fonteValor, "Descrição", ObterTextoImpressao(linha, "Descricao"), area.Left, ref y);
                DesenharCampoImpressao(g, fonteTextoNegrito, fonteValor, "Valor", ObterMoedaImpressao(linha, "Valor"), area.Left, ref y);
                DesenharCampoImpressao(g, fonteTextoNegrito, fonteValor, "Data", ObterDataImpressao(linha, "DataLancamento"), area.Left, ref y);
                DesenharCampoImpressao(g, fonteTextoNegrito, fonteValor, "Categoria", ObterTextoImpressao(linha, "Categoria"), area.Left, ref y);
                DesenharCampoImpressao(g, fonteTextoNegrito, fonteValor, "Rota", ObterTextoImpressao(linha, "RotaId"), area.Left, ref y);

                y += 24f;
                g.DrawLine(caneta, area.Left, y, area.Right, y);
                y += 12f;

                g.DrawString(
                    "Impresso em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                    fonteTexto,
                    System.Drawing.Brushes.DimGray,
                    area.Left,
                    y);
            }

            e.HasMorePages = false;
        }

        /// <summary>
        /// Draws one page of the filtered list with the same layout and paging rule as
        /// ImprimirRelatorioSelecionados, a wider description column (265) and a count line instead
        /// of totals. With MarginBounds Top 100 and Bottom 750 the header ends at 186 and rows
        /// start at 186 up to 680, so 20 rows fit on a page.
        /// </summary>
        private static void ImprimirListaFinanceira(PrintPageEventArgs e, DataView vista, ref int indiceAtual)
        {
            System.Drawing.Graphics g = e.Graphics;
            System.Drawing.Rectangle area = e.MarginBounds;

            float[] larguras = new float[] { 55f, 80f, 265f, 90f, 90f, 120f, 65f };
            string[] cabecalhos = new string[] { "ID", "Tipo", "Descrição", "Valor", "Data", "Categoria", "Rota" };

            using (System.Drawing.Font fonteTitulo = new System.Drawing.Font("Segoe UI", 16f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteCabecalho = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteLinha = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Regular))
            using (System.Drawing.Font fonteRodape = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Regular))
            using (System.Drawing.Pen caneta = new System.Drawing.Pen(System.Drawing.Color.LightGray, 1f))
            using (System.Drawing.StringFormat formatoCelula = new System.Drawing.StringFormat())
            {
                formatoCelula.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
                formatoCelula.FormatFlags = System.Drawing.StringFormatFlags.NoWrap;

                float y = area.Top;

                g.DrawString("LOGISIMPLE - Lista Financeira", fonteTitulo, System.Drawing.Brushes.Black, area.Left, y);
                y += 34f;

                // vista.Count is the size of the whole view and is printed on every page, not the
                // number of rows on that page.
                g.DrawString("Filtro atual da janela | " + vista.Count + " registo(s)", fonteRodape, System.Drawing.Brushes.DimGray, area.Left, y);
                y += 24f;

                float xCabecalho = area.Left;

                for (int i = 0; i < cabecalhos.Length; i++)
                {
                    System.Drawing.RectangleF caixaCabecalho = new System.Drawing.RectangleF(xCabecalho, y, larguras[i], 28f);

                    g.FillRectangle(System.Drawing.Brushes.Gainsboro, caixaCabecalho);
                    g.DrawRectangle(caneta, caixaCabecalho.X, caixaCabecalho.Y, caixaCabecalho.Width, caixaCabecalho.Height);

                    g.DrawString(cabecalhos[i], fonteCabecalho, System.Drawing.Brushes.Black,
                        new System.Drawing.RectangleF(caixaCabecalho.X + 4f, caixaCabecalho.Y + 6f, caixaCabecalho.Width - 8f, caixaCabecalho.Height - 8f),
                        formatoCelula);

                    xCabecalho += larguras[i];
                }

                y += 28f;

                while (indiceAtual < vista.Count)
                {
                    // Same 24-unit footer reserve as the report. Returning here leaves indiceAtual
                    // on the first row not yet drawn.
                    if (y + 26f > area.Bottom - 24)
                    {
                        e.HasMorePages = true;
                        return;
                    }

                    // DataView indexing follows the view's sort, so pages come out in grid order.
                    System.Data.DataRowView linha = vista[indiceAtual];

                    string[] valores = new string[]
                    {
                        ObterTextoImpressao(linha, "Id"),
                        ObterTipoVisivel(linha),
                        ObterTextoImpressao(linha, "Descricao"),
                        ObterMoedaImpressao(linha, "Valor"),
                        ObterDataImpressao(linha, "DataLancamento"),
                        ObterTextoImpressao(linha, "Categoria"),
                        ObterTextoImpressao(linha, "RotaId")
                    };

                    xCabecalho = area.Left;

                    for (int i = 0; i < valores.Length; i++)
                    {
                        System.Drawing.RectangleF caixaCelula = new System.Drawing.RectangleF(xCabecalho, y, larguras[i], 26f);

                        g.DrawRectangle(caneta, caixaCelula.X, caixaCelula.Y, caixaCelula.Width, caixaCelula.Height);

                        g.DrawString(valores[i], fonteLinha, System.Drawing.Brushes.Black,
                            new System.Drawing.RectangleF(caixaCelula.X + 4f, caixaCelula.Y + 6f, caixaCelula.Width - 8f, caixaCelula.Height - 8f),
                            formatoCelula);

                        xCabecalho += larguras[i];
                    }

                    y += 26f;
                    indiceAtual++;
                }

                g.DrawString(
                    "Impresso em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                    fonteRodape,
                    System.Drawing.Brushes.DimGray,
                    area.Left,
                    area.Bottom - 18);
            }

            e.HasMorePages = false;
        }

        /// <summary>
        /// Draws a label and its value on one line, with the value 115 units right of the label,
        /// then moves the shared y down 30 for the next field. Blank values print as "-", and long
        /// values are neither wrapped nor trimmed.
        /// </summary>
        private static void DesenharCampoImpressao(
            System.Drawing.Graphics g,
            System.Drawing.Font fonteLegenda,
            System.Drawing.Font fonteValor,
            string legenda,
            string valor,
            float x,
            ref float y)
        {
            g.DrawString(legenda + ":", fonteLegenda, System.Drawing.Brushes.Black, x, y);
            g.DrawString(string.IsNullOrWhiteSpace(valor) ? "-" : valor, fonteValor, System.Drawing.Brushes.Black, x + 115f, y);
            y += 30f;
        }

        private static string ObterTextoImpressao(System.Data.DataRowView linha, string coluna)
        {
            // Returns "-" for a null row, a missing column, DBNull or blank text, so cells drawn
            // from it are never empty. Other values go through Convert.ToString, so Id 7 becomes
            // "7".
            if (linha == null || !linha.Row.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
            {
                return "-";
            }

            string valor = Convert.ToString(linha[coluna]);
            return string.IsNullOrWhiteSpace(valor) ? "-" : valor;
        }

        private static string ObterMoedaImpressao(System.Data.DataRowView linha, string coluna)
        {
            // Same "-" fallbacks; otherwise the value is formatted with C2 in the current culture,
            // so the currency symbol and separators follow the machine's settings.
            if (linha == null || !linha.Row.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
            {
                return "-";
            }

            return Convert.ToDecimal(linha[coluna]).ToString("C2", CultureInfo.CurrentCulture);
        }

        private static string ObterDataImpressao(System.Data.DataRowView linha, string coluna)
        {
            // Same fallbacks; the dd/MM/yyyy format drops the time part.
            if (linha == null || !linha.Row.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
            {
                return "-";
            }

            return Convert.ToDateTime(linha[coluna]).ToString("dd/MM/yyyy");
        }
    }
}
