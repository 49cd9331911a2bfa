/*
 * Manages the rows of the MySQL Tarifas table from a WPF window. Each load replaces an in-memory
 * DataTable, and a search filter copies the matching rows into the grid. Selecting a grid row
 * fills the form and sets tarifaSelecionadaId, which edit, delete and toggle need, and
 * PrepararNovaTarifa clears both again. Create and edit validate the form first, and after each
 * successful write the code logs through AuditoriaService, reloads the table and resets the form.
 * Printing sends System.Drawing PrintPage callbacks to a printer chosen in the WPF PrintDialog.
 * The list printout spreads the filtered rows over pages through a shared row index.
 */
using MySqlConnector;
using Microsoft.Win32;
using System;
using System.Data;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;

namespace Transportadora_1
{
    public partial class Tarifas : Window
    {
        /// <summary>
        /// Id of the row currently loaded into the form; null means no row is selected. Edit,
        /// delete and toggle refuse to act while it is null. SelectionChanged sets it and
        /// PrepararNovaTarifa clears it.
        /// </summary>
        private int? tarifaSelecionadaId = null;
        /// <summary>
        /// Unfiltered copy of the last load. AplicarPesquisa always filters from this table, so the
        /// search can be widened again without going back to the database. It stays null only if
        /// the very first load fails before the table is created.
        /// </summary>
        private DataTable tabelaTarifas;

        public Tarifas()
        {
            // Must run before the next two calls, which read and write the named controls.
            InitializeComponent();

            // Loading comes before the reset, so the selection that PrepararNovaTarifa clears
            // belongs to the freshly filled grid.
            CarregarTarifas();
            PrepararNovaTarifa();
        }

        private void CarregarTarifas()
        {
            try
            {
                using (MySqlConnection conn = Conexao.Abrir())
                {
                    // Active rates sort first (Ativa DESC), then by name. AplicarPesquisa copies
                    // rows in table order, so the grid keeps this order under any filter.
                    MySqlDataAdapter da = new MySqlDataAdapter(@"
                        SELECT
                            Id,
                            Nome,
                            Descricao,
                            ValorBase,
                            ValorKm,
                            ValorKg,
                            IvaPercentual,
                            Ativa,
                            DataCriacao
                        FROM Tarifas
                        ORDER BY Ativa DESC, Nome", conn);

                    // A new table replaces the previous one before Fill runs, so rows deleted
                    // elsewhere vanish from the grid on every reload.
                    tabelaTarifas = new DataTable();
                    da.Fill(tabelaTarifas);

                    // Reapplies whatever is in the search box, so a reload after save, edit or
                    // delete keeps the user's current filter.
                    AplicarPesquisa();
                }
            }
            catch (Exception ex)
            {
                // Load failures are only shown. They do not go through MostrarErro, so no ERRO
                // audit entry is written for them.
                MessageBox.Show(
                    "Não foi possível carregar as tarifas.\n\n" + ex.Message,
                    "Tarifas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void PrepararNovaTarifa()
        {
            // With the id cleared, edit, delete and toggle report that nothing is selected.
            // Guardar inserts a new row whether or not an id is set.
            tarifaSelecionadaId = null;

            txtNome.Text = string.Empty;
            txtDescricao.Text = string.Empty;
            // The numeric defaults of 0 pass ValidarCampos, and the IVA default of 23 lies inside
            // the accepted 0–100 range, so a name alone is enough to save.
            txtValorBase.Text = "0";
            txtValorKm.Text = "0";
            txtValorKg.Text = "0";
            txtIva.Text = "23";
            chkAtiva.IsChecked = true;

            // Clearing the selection raises SelectionChanged, but that handler returns early when
            // SelectedItem is not a DataRowView, so the fields just reset are not refilled.
            gridTarifas.SelectedItem = null;
            txtNome.Focus();
        }

        /// <summary>
        /// Checks the fields in screen order and stops at the first failure, showing a warning and
        /// focusing that field. The out values are meaningful only when it returns true. For
        /// example, a base value of "-1" fails at the second check, while "12,5" yields 12.5.
        /// </summary>
        private bool ValidarCampos(out decimal valorBase, out decimal valorKm, out decimal valorKg, out decimal iva)
        {
            // Every out parameter must be assigned on every path, including the early returns
            // below.
            valorBase = 0;
            valorKm = 0;
            valorKg = 0;
            iva = 0;

            if (string.IsNullOrWhiteSpace(txtNome.Text))
            {
                MessageBox.Show("Digite o nome da tarifa.", "Tarifas", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNome.Focus();
                return false;
            }

            // Zero is allowed and negatives are rejected. The same parse-then-range pattern
            // repeats for the per-km and per-kg values.
            if (!TentarConverterDecimal(txtValorBase.Text, out valorBase) || valorBase < 0)
            {
                MostrarErroNumero("valor base", txtValorBase);
                return false;
            }

            if (!TentarConverterDecimal(txtValorKm.Text, out valorKm) || valorKm < 0)
            {
                MostrarErroNumero("valor por km", txtValorKm);
                return false;
            }

            if (!TentarConverterDecimal(txtValorKg.Text, out valorKg) || valorKg < 0)
            {
                MostrarErroNumero("valor por kg", txtValorKg);
                return false;
            }

            // Both limits are inclusive: "0" and "100" are accepted, while "100,01" or "-1" show
            // the IVA warning.
            if (!TentarConverterDecimal(txtIva.Text, out iva) || iva < 0 || iva > 100)
            {
                MessageBox.Show("Digite um IVA válido entre 0 e 100.", "Tarifas", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtIva.Focus();
                return false;
            }

            return true;
        }

        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            PrepararNovaTarifa();
        }

        /// <summary>
        /// Always inserts a new row. A selected row is ignored, so pressing this after selecting a
        /// rate creates a copy rather than updating it.
        /// </summary>
        private void btnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarCampos(out decimal valorBase, out decimal valorKm, out decimal valorKg, out decimal iva))
                return;

            try
            {
                // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same connection.
                // The scalar read therefore comes from the SELECT and gives the id MySQL assigned
                // to this connection's insert.
                using (MySqlConnection conn = Conexao.Abrir())
                using (MySqlCommand cmd = new MySqlCommand(@"
                        INSERT INTO Tarifas
                        (
                            Nome,
                            Descricao,
                            ValorBase,
                            ValorKm,
                            ValorKg,
                            IvaPercentual,
                            Ativa
                        )
                        VALUES
                        (
                            @Nome,
                            @Descricao,
                            @ValorBase,
                            @ValorKm,
                            @ValorKg,
                            @Iva,
                            @Ativa
                        );

                        SELECT LAST_INSERT_ID();", conn))
                {
                    // The parameter names match the @ names in the INSERT text.
                    AdicionarParametros(cmd, valorBase, valorKm, valorKg, iva);

                    // Convert.ToInt32 turns the integer value MySQL returns for LAST_INSERT_ID()
                    // into the int used in the audit text.
                    int idTarifa = Convert.ToInt32(cmd.ExecuteScalar());

                    // The name is trimmed the same way AdicionarParametros trims it, so the log
                    // shows the stored value. This call sits inside the using block, so the
                    // connection is still open while the entry is written.
                    AuditoriaService.Registar(
                        "Tarifas",
                        "INSERIR",
                        "Tarifa criada: ID " + idTarifa + " | " + txtNome.Text.Trim() + ".");
                }

                // Reload before reset, so the new row appears and the form is then blanked for
                // another entry.
                CarregarTarifas();
                PrepararNovaTarifa();

                MessageBox.Show("Tarifa guardada com sucesso.", "Tarifas", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (MySqlException ex)
            {
                // Duplicate-key errors become a "name already exists" warning. Other MySQL errors
                // are logged and shown.
                MostrarErroSql(ex, "guardar");
            }
            catch (Exception ex)
            {
                MostrarErro(ex, "guardar");
            }
        }
        /// <summary>
        /// Reads the stored values on its own connection, for the before/after audit text. It
        /// returns null when no row has that id, and ConstruirDetalheAlteracoesTarifa turns that
        /// into a fixed message.
        /// </summary>
        private DataRow ObterDadosAnterioresTarifa(int id)
        {
            using (MySqlConnection conn = Conexao.Abrir())
            using (MySqlCommand cmd = new MySqlCommand(@"
                   SELECT
                       Nome,
                       Descricao,
                       ValorBase,
                       ValorKm,
                       ValorKg,
                       IvaPercentual,
                       Ativa
                   FROM Tarifas
                   WHERE Id = @Id", conn))
            {
                // A bound parameter keeps the id out of the SQL text.
                cmd.Parameters.AddWithValue("@Id", id);

                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                DataTable tabela = new DataTable();

                da.Fill(tabela);

                // Only the first row is used. The returned DataRow still refers to its table after
                // the connection is closed.
                return tabela.Rows.Count > 0
                    ? tabela.Rows[0]
                    : null;
            }
        }

        /// <summary>
        /// Builds the audit detail by comparing the stored row with the form. Text fields are
        /// compared as trimmed strings, numbers as decimals and the state as labels, and one entry
        /// is added per changed field, joined with " | ". For example, if only the base value goes
        /// from 10 to 12.5, the result is "Valor base: 10.00 € → 12.50 €", using the current
        /// culture's decimal separator.
        /// </summary>
        private string ConstruirDetalheAlteracoesTarifa(
            DataRow anterior,
            decimal valorBase,
            decimal valorKm,
            decimal valorKg,
            decimal iva)
        {
            // The UPDATE still runs after this. If the row is really gone, it matches nothing and
            // the caller reports that instead.
            if (anterior == null)
                return "Não foi possível obter os valores anteriores.";

            List<string> alteracoes
                = new List<string>();

            // The raw textbox text is passed, but it is trimmed during normalisation, so added
            // leading or trailing spaces alone do not count as a change.
            AdicionarAlteracaoTarifa(
                alteracoes,
                "Nome",
                anterior["Nome"],
                txtNome.Text);

            // A NULL stored description and an empty box both normalise to an empty string, so
            // clearing an already-empty description is not reported.
            AdicionarAlteracaoTarifa(
                alteracoes,
                "Descrição",
                anterior["Descricao"],
                txtDescricao.Text);

            AdicionarAlteracaoDecimalTarifa(
                alteracoes,
                "Valor base",
                anterior["ValorBase"],
                valorBase,
                2,
                " €");

            // Four decimals, matching how SelectionChanged shows the per-km and per-kg values in
            // the form.
            AdicionarAlteracaoDecimalTarifa(
                alteracoes,
                "Valor/km",
                anterior["ValorKm"],
                valorKm,
                4,
                " €");

            AdicionarAlteracaoDecimalTarifa(
                alteracoes,
                "Valor/kg",
                anterior["ValorKg"],
                valorKg,
                4,
                " €");

            AdicionarAlteracaoDecimalTarifa(
                alteracoes,
                "IVA",
                anterior["IvaPercentual"],
                iva,
                2,
                "%");

            // The state is compared as "Ativa"/"Inativa" labels, so the log reads as words rather
            // than booleans.
            AdicionarAlteracaoTarifa(
                alteracoes,
                "Estado",
                Convert.ToBoolean(anterior["Ativa"])
                    ? "Ativa"
                    : "Inativa",
                chkAtiva.IsChecked == true
                    ? "Ativa"
                    : "Inativa");

            // With nothing changed, the edit is still logged, with this fixed text.
            return alteracoes.Count == 0
                ? "Guardada sem alterações detetadas."
                : string.Join(" | ", alteracoes);
        }

        /// <summary>
        /// Adds "field: old → new" only when the normalised strings differ. The ordinal comparison
        /// means a change of letter case alone counts as a change. Empty values are shown as
        /// "(vazio)".
        /// </summary>
        private static void AdicionarAlteracaoTarifa(
            List<string> alteracoes,
            string campo,
            object valorAnterior,
            object valorNovo)
        {
            string anterior =
                NormalizarValorAuditoriaTarifa(valorAnterior);

            string novo =
                NormalizarValorAuditoriaTarifa(valorNovo);

            if (string.Equals(anterior, novo, StringComparison.Ordinal))
                return;

            alteracoes.Add(
                campo + ": " +
                MostrarValorAuditoriaTarifa(anterior) + " → " +
                MostrarValorAuditoriaTarifa(novo));
        }

        /// <summary>
        /// A missing stored value counts as 0. Decimal equality ignores scale, so a stored 10.00
        /// and a typed 10 are treated as unchanged and nothing is added.
        /// </summary>
        private static void AdicionarAlteracaoDecimalTarifa(
            List<string> alteracoes,
            string campo,
            object valorAnterior,
            decimal valorNovo,
            int casasDecimais,
            string sufixo)
        {
            decimal anterior =
                valorAnterior == null ||
                valorAnterior == DBNull.Value
                    ? 0
                    : Convert.ToDecimal(valorAnterior);

            if (anterior == valorNovo)
                return;

            // Builds a fixed-decimals format: 2 gives "0.00" and 4 gives "0.0000". ToString
            // applies it with the current culture's decimal separator.
            string formato = "0." + new string('0', casasDecimais);

            alteracoes.Add(
                campo + ": " +
                anterior.ToString(formato) + sufixo + " → " +
                valorNovo.ToString(formato) + sufixo);
        }

        /// <summary>
        /// Turns null and DBNull into an empty string and trims everything else, so both sides of a
        /// comparison are shaped alike.
        /// </summary>
        private static string NormalizarValorAuditoriaTarifa(object valor)
        {
            if (valor == null || valor == DBNull.Value)
            {
                return string.Empty;
            }

            // Convert.ToString applies the current culture to non-string values. Here only text
            // columns and label strings reach this method.
            return Convert.ToString(valor).Trim();
        }

        private static string MostrarValorAuditoriaTarifa(
            string valor)
        {
            // Marks empty values visibly in the audit text instead of leaving a blank on one side
            // of the arrow.
            return string.IsNullOrWhiteSpace(valor)
                ? "(vazio)"
                : valor;
        }

        /// <summary>
        /// The old values are read before the UPDATE runs; reading them afterwards would make every
        /// field look unchanged. That read, and building the detail text, happen inside the try,
        /// so a database error at that stage is shown by MostrarErroSql.
        /// </summary>
        private void btnEditar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Editing needs a row loaded through the grid. Without one, nothing is validated or
            // read.
            if (!tarifaSelecionadaId.HasValue)
            {
                MessageBox.Show(
                    "Selecione uma tarifa para editar.",
                    "Tarifas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (!ValidarCampos(
                    out decimal valorBase,
                    out decimal valorKm,
                    out decimal valorKg,
                    out decimal iva))
            {
                return;
            }

            // The id is copied once, so the pre-read, the UPDATE and the audit entry all refer to
            // the same row.
            int idTarifa = tarifaSelecionadaId.Value;

            try
            {
                DataRow anterior =
                    ObterDadosAnterioresTarifa(idTarifa);

                // The detail text is built from the form before the UPDATE. The form is not
                // touched in between, so it matches what is written.
                string detalhes =
                    ConstruirDetalheAlteracoesTarifa(
                        anterior,
                        valorBase,
                        valorKm,
                        valorKg,
                        iva);

                using (MySqlConnection conn = Conexao.Abrir())
                using (MySqlCommand cmd = new MySqlCommand(@"
                        UPDATE Tarifas
                        SET
                            Nome = @Nome,
                            Descricao = @Descricao,
                            ValorBase = @ValorBase,
                            ValorKm = @ValorKm,
                            ValorKg = @ValorKg,
                            IvaPercentual = @Iva,
                            Ativa = @Ativa
                        WHERE Id = @Id", conn))
                {
                    // The parameters are named, so adding @Id before the others has no effect on
                    // binding.
                    cmd.Parameters.AddWithValue("@Id", idTarifa);

                    AdicionarParametros(
                        cmd,
                        valorBase,
                        valorKm,
                        valorKg,
                        iva);

                    // A rate deleted meanwhile matches no row: nothing is logged or reported as
                    // saved.
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        MessageBox.Show(
                            "A tarifa selecionada já não existe.",
                            "Tarifas",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        return;
                    }
                }

                // This is reached only when the UPDATE matched a row, so an edit of a missing rate
                // is never logged as EDITAR.
                AuditoriaService.Registar(
                    "Tarifas",
                    "EDITAR",
                    "Tarifa ID " + idTarifa + " alterada | " +
                    detalhes);

                // Reload then reset, as after an insert. The edited row reappears in its sorted
                // position and the selection is cleared.
                CarregarTarifas();
                PrepararNovaTarifa();

                MessageBox.Show(
                    "Tarifa atualizada com sucesso.",
                    "Tarifas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (MySqlException ex)
            {
                MostrarErroSql(ex, "editar");
            }
            catch (Exception ex)
            {
                MostrarErro(ex, "editar");
            }
        }



        /// <summary>
        /// Asks for confirmation before deleting. A foreign-key refusal from the database becomes
        /// advice to deactivate instead of an error.
        /// </summary>
        private void btnEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (!tarifaSelecionadaId.HasValue)
            {
                MessageBox.Show("Selecione uma tarifa para eliminar.", "Tarifas", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int idTarifa = tarifaSelecionadaId.Value;
            // The name for the audit entry is taken from the Nome box as it reads at click time,
            // because the form is reset after deletion.
            string nomeTarifa = txtNome.Text.Trim();

            MessageBoxResult resultado = MessageBox.Show(
                "Deseja eliminar a tarifa selecionada?\n\nQuando já estiver associada a pedidos, deverá apenas desativá-la.",
                "Tarifas",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes, including closing the dialog, cancels without touching
            // the database.
            if (resultado != MessageBoxResult.Yes)
                return;

            try
            {
                using (MySqlConnection conn = Conexao.Abrir())
                using (MySqlCommand cmd = new MySqlCommand(@"
                        DELETE FROM Tarifas
                        WHERE Id = @Id", conn))
                {
                    cmd.Parameters.AddWithValue("@Id", idTarifa);
                    cmd.ExecuteNonQuery();
                }

                // Logged only when ExecuteNonQuery did not throw, so a refused delete never
                // produces an ELIMINAR entry.
                AuditoriaService.Registar(
                    "Tarifas",
                    "ELIMINAR",
                    "Tarifa eliminada: ID " + idTarifa + " | " + nomeTarifa + ".");

                CarregarTarifas();
                PrepararNovaTarifa();
            }
            catch (MySqlException ex)
            {
                // The code treats error numbers 547 and 1451 as the rate being referenced by
                // orders. The return skips MostrarErroSql, so this case shows the warning without
                // an ERRO audit entry.
                if (ex.Number == 547 || ex.Number == 1451)
                {
                    MessageBox.Show(
                        "Esta tarifa já está associada a pedidos e não pode ser eliminada.\n\nUse o botão Ativar / Desativar.",
                        "Tarifas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                MostrarErroSql(ex, "eliminar");
            }
            catch (Exception ex)
            {
                MostrarErro(ex, "eliminar");
            }
        }

        /// <summary>
        /// Flips the stored Ativa value in SQL instead of using the checkbox. An unsaved checkbox
        /// change is ignored and then discarded by the reload and reset.
        /// </summary>
        private void btnAlternarEstado_Click(object sender, RoutedEventArgs e)
        {
            if (!tarifaSelecionadaId.HasValue)
            {
                MessageBox.Show("Selecione uma tarifa.", "Tarifas", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int idTarifa = tarifaSelecionadaId.Value;

            try
            {
                // The CASE maps 1 to 0 and anything else, including 0 or NULL, to 1. So a stored 0
                // becomes active and a stored 1 becomes inactive.
                using (MySqlConnection conn = Conexao.Abrir())
                using (MySqlCommand cmd = new MySqlCommand(@"
                        UPDATE Tarifas
                        SET Ativa =
                            CASE
                                WHEN Ativa = 1 THEN 0
                                ELSE 1
                            END
                        WHERE Id = @Id", conn))
                {
                    cmd.Parameters.AddWithValue("@Id", idTarifa);
                    cmd.ExecuteNonQuery();
                }

                // The audit text records only the id, not the new state.
                AuditoriaService.Registar(
                    "Tarifas",
                    "ALTERAR ESTADO",
                    "Estado alterado na tarifa ID " + idTarifa + ".");

                CarregarTarifas();
                PrepararNovaTarifa();
            }
            catch (Exception ex)
            {
                MostrarErro(ex, "alterar o estado");
            }
        }

        /// <summary>
        /// Copies the selected row into the form and remembers its id. Any selection that is not a
        /// DataRowView, such as null after a reset or a new ItemsSource, is ignored by the early
        /// return.
        /// </summary>
        private void gridTarifas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(gridTarifas.SelectedItem is DataRowView linha))
                return;

            tarifaSelecionadaId = Convert.ToInt32(linha["Id"]);

            // The values are formatted in pt-PT, with a comma decimal separator, which
            // TentarConverterDecimal tries first when the form is saved again.
            CultureInfo cultura = CultureInfo.GetCultureInfo("pt-PT");

            // DBNull.ToString() gives an empty string, so a missing name shows as a blank box.
            txtNome.Text = linha["Nome"].ToString();
            txtDescricao.Text = linha["Descricao"] == DBNull.Value ? string.Empty : linha["Descricao"].ToString();
            // A base value of 12.5 appears as "12,50". Per-km and per-kg use four decimals, so
            // 0.125 appears as "0,1250".
            txtValorBase.Text = Convert.ToDecimal(linha["ValorBase"]).ToString("0.00", cultura);
            txtValorKm.Text = Convert.ToDecimal(linha["ValorKm"]).ToString("0.0000", cultura);
            txtValorKg.Text = Convert.ToDecimal(linha["ValorKg"]).ToString("0.0000", cultura);
            // "0.##" drops trailing zeros: 23.00 shows as "23" and 6.5 as "6,5".
            txtIva.Text = Convert.ToDecimal(linha["IvaPercentual"]).ToString("0.##", cultura);
            chkAtiva.IsChecked = Convert.ToBoolean(linha["Ativa"]);
        }

        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refilters on every keystroke from the in-memory table, with no database access.
            AplicarPesquisa();
        }

        /// <summary>
        /// Rebuilds the grid from tabelaTarifas, keeping rows whose normalised name or description
        /// contains the normalised search text. Case and accents are ignored, so "gas" matches
        /// "Gás". An empty or whitespace-only search keeps every row.
        /// </summary>
        private void AplicarPesquisa()
        {
            // Guards calls made before any table exists, such as a text change before the first
            // successful load.
            if (tabelaTarifas == null)
                return;

            string pesquisa = NormalizarTexto(txtPesquisar == null ? string.Empty : txtPesquisar.Text);
            // Clone copies the columns but no rows. ImportRow then copies matching rows, so the
            // grid shows copies and tabelaTarifas stays untouched.
            DataTable filtrada = tabelaTarifas.Clone();

            foreach (DataRow linha in tabelaTarifas.Rows)
            {
                string nome = NormalizarTexto(linha["Nome"].ToString());
                // NULL descriptions become empty strings, which contain nothing but can still be
                // matched by an empty search.
                string descricao = linha["Descricao"] == DBNull.Value ? string.Empty : NormalizarTexto(linha["Descricao"].ToString());

                // string.Contains is an ordinal match, which works because both sides went through
                // the same uppercase, accent-stripping normalisation.
                bool corresponde = string.IsNullOrWhiteSpace(pesquisa) ||
                                   nome.Contains(pesquisa) ||
                                   descricao.Contains(pesquisa);

                if (corresponde)
                {
                    filtrada.ImportRow(linha);
                }
            }

            // Setting a new view clears the grid's selection. SelectionChanged then sees no
            // DataRowView and leaves the form alone.
            gridTarifas.ItemsSource = filtrada.DefaultView;
        }

        /// <summary>
        /// Shared by the INSERT and the UPDATE, so both write exactly the same columns from the
        /// form. The name is trimmed, a blank description is stored as NULL, and Ativa is a bool
        /// that is false unless the box is checked.
        /// </summary>
        private void AdicionarParametros(MySqlCommand cmd, decimal valorBase, decimal valorKm, decimal valorKg, decimal iva)
        {
            cmd.Parameters.AddWithValue("@Nome", txtNome.Text.Trim());
            cmd.Parameters.AddWithValue("@Descricao", string.IsNullOrWhiteSpace(txtDescricao.Text) ? (object)DBNull.Value : txtDescricao.Text.Trim());
            cmd.Parameters.AddWithValue("@ValorBase", valorBase);
            cmd.Parameters.AddWithValue("@ValorKm", valorKm);
            cmd.Parameters.AddWithValue("@ValorKg", valorKg);
            cmd.Parameters.AddWithValue("@Iva", iva);
            cmd.Parameters.AddWithValue("@Ativa", chkAtiva.IsChecked == true);
        }

        /// <summary>
        /// Parses user input tolerantly. Empty or whitespace input fails at once. Ordinary spaces
        /// are removed, then pt-PT rules are tried. If those fail, commas are turned into dots and
        /// invariant rules are tried. NumberStyles.Number allows a sign, so negatives parse here
        /// and are rejected by the callers.
        /// </summary>
        private bool TentarConverterDecimal(string texto, out decimal valor)
        {
            valor = 0;

            if (string.IsNullOrWhiteSpace(texto))
                return false;

            // Only the ordinary space character is removed; other whitespace inside the text is
            // left as typed.
            texto = texto.Trim().Replace(" ", string.Empty);

            CultureInfo cultura = CultureInfo.GetCultureInfo("pt-PT");

            if (decimal.TryParse(texto, NumberStyles.Number, cultura, out valor))
                return true;

            // Only the second attempt's result is returned. On failure, TryParse leaves valor at
            // 0.
            return decimal.TryParse(texto.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
        }

        /// <summary>
        /// Shared warning for the three money fields. It names the field and puts the cursor back
        /// in it.
        /// </summary>
        private void MostrarErroNumero(string nome, TextBox campo)
        {
            MessageBox.Show(
                "Digite um valor válido e não negativo para " + nome + ".",
                "Tarifas",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            campo.Focus();
        }

        /// <summary>
        /// Error numbers 2601, 2627 and 1062 are treated as a duplicate name and shown as a warning
        /// without an audit entry. Any other number goes to MostrarErro, which logs and shows the
        /// message.
        /// </summary>
        private void MostrarErroSql(MySqlException ex, string operacao)
        {
            if (ex.Number == 2601 || ex.Number == 2627 || ex.Number == 1062)
            {
                MessageBox.Show("Já existe uma tarifa com este nome.", "Tarifas", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MostrarErro(ex, operacao);
            }
        }

        /// <summary>
        /// Writes an ERRO audit entry and then shows the message. operacao is inserted as a verb
        /// phrase into both texts, so "guardar" gives "Não foi possível guardar a tarifa."
        /// </summary>
        private void MostrarErro(Exception ex, string operacao)
        {
            AuditoriaService.Registar(
                "Tarifas",
                "ERRO",
                "Erro ao " + operacao + " tarifa: " + ex.Message);

            MessageBox.Show(
                "Não foi possível " + operacao + " a tarifa.\n\n" + ex.Message,
                "Tarifas",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        /// <summary>
        /// Builds the comparison key for the search. The text is trimmed and uppercased, FormD
        /// splits accented letters into a base letter plus combining marks, those marks are
        /// dropped, and the rest is recomposed. For example, " ção " becomes "CAO". Blank input
        /// returns an empty string.
        /// </summary>
        private string NormalizarTexto(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return string.Empty;

            string normalizado = texto.Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder semAcentos = new StringBuilder();

            foreach (char c in normalizado)
            {
                // NonSpacingMark is the category of the combining accents produced by FormD.
                // Dropping them leaves the base letters.
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    semAcentos.Append(c);
                }
            }

            return semAcentos.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// SelectionChanged has already filled the form, so a double-click only moves the cursor to
        /// the name, with the whole text selected for quick replacement.
        /// </summary>
        private void gridTarifas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (gridTarifas.SelectedItem == null)
                return;

            txtNome.Focus();
            txtNome.SelectAll();
        }




        // ============================================================
        // IMPRESSÃO
        // ============================================================
        private void btnImprimirSelecionada_Click(
            object sender,
            RoutedEventArgs e)
        {
            // The row is taken from the grid's current view, so it is the filtered copy shown on
            // screen, not a fresh database read.
            DataRowView linha =
                gridTarifas.SelectedItem as DataRowView;

            if (linha == null)
            {
                MessageBox.Show(
                    "Selecione uma tarifa para imprimir.",
                    "Imprimir tarifa",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            try
            {
                PrintDialog dialog =
                    new PrintDialog();

                // Cancelling the dialog returns without printing, without an audit entry and
                // without a message.
                if (dialog.ShowDialog() != true)
                    return;

                // The WPF dialog is used only to choose a printer. Its queue name is handed to a
                // System.Drawing PrintDocument, which does the actual drawing.
                using (PrintDocument documento =
                        new PrintDocument())
                {
                    documento.DocumentName =
                        "Tarifa " +
                        Convert.ToString(linha["Nome"]);

                    documento.PrinterSettings.PrinterName =
                        dialog.PrintQueue.FullName;

                    documento.DefaultPageSettings.Landscape =
                        false;

                    // The lambda captures the selected row. The handler always draws a single page
                    // and then sets HasMorePages to false.
                    documento.PrintPage += (origem, args) =>
                    {
                        ImprimirTarifaSelecionada(
                            args,
                            linha);
                    };

                    // Print raises the PrintPage handlers before returning, so the audit entry and
                    // confirmation below come after the pages have been produced.
                    documento.Print();
                }

                // The id and name are read from the printed row, so the log matches the page.
                AuditoriaService.Registar(
                    "Tarifas",
                    "IMPRIMIR",
                    "Tarifa impressa: ID " +
                    Convert.ToString(linha["Id"]) +
                    " | " +
                    Convert.ToString(linha["Nome"]) +
                    ".");

                MessageBox.Show(
                    "Tarifa enviada para a impressora.",
                    "Imprimir tarifa",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MostrarErro(ex, "imprimir");
            }
        }

        private void btnImprimirLista_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Prints the grid's current view, so only rows that pass the search filter are
            // included, in grid order.
            DataView vista =
                gridTarifas.ItemsSource
                    as DataView;

            if (vista == null ||
                vista.Count == 0)
            {
                MessageBox.Show(
                    "Não existem tarifas para imprimir.",
                    "Imprimir lista",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            try
            {
                PrintDialog dialog =
                    new PrintDialog();

                if (dialog.ShowDialog() != true)
                    return;

                // Local counter captured by the lambda and passed by ref. Each PrintPage call
                // resumes from the first row not yet printed. It starts at 0 for every print job.
                int indiceAtual = 0;

                using (PrintDocument documento =
                        new PrintDocument())
                {
                    documento.DocumentName =
                        "Lista de Tarifas";

                    documento.PrinterSettings.PrinterName =
                        dialog.PrintQueue.FullName;

                    // The eight columns add up to 815 units in width, so the list is printed in
                    // landscape to make room for the table.
                    documento.DefaultPageSettings.Landscape =
                        true;

                    // PrintPage is raised once per page for as long as ImprimirListaTarifas sets
                    // HasMorePages to true.
                    documento.PrintPage += (origem, args) =>
                    {
                        ImprimirListaTarifas(
                            args,
                            vista,
                            ref indiceAtual);
                    };

                    documento.Print();
                }

                // vista.Count is the number of filtered rows, which is the number of rows printed.
                AuditoriaService.Registar(
                    "Tarifas",
                    "IMPRIMIR LISTA",
                    "Lista de tarifas impressa. Registos: " +
                    vista.Count + ".");

                MessageBox.Show(
                    "Lista enviada para a impressora.",
                    "Imprimir lista",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MostrarErro(
                    ex,
                    "imprimir a lista de");
            }
        }

        /// <summary>
        /// Draws the one-page record sheet. y moves down by fixed steps from the top margin: the
        /// heading at Top, the title at Top+24, a rule at Top+66 and the first field at Top+94.
        /// Eight fields at 30 each end at Top+334, then a rule follows at Top+356 and the timestamp
        /// at Top+368.
        /// </summary>
        private static void ImprimirTarifaSelecionada(
            PrintPageEventArgs e,
            DataRowView linha)
        {
            System.Drawing.Graphics g =
                e.Graphics;

            System.Drawing.Rectangle area =
                e.MarginBounds;

            // The fonts and the pen are disposed at the end of this block, after all drawing for
            // the page is done.
            using (var tituloFont =
                new System.Drawing.Font(
                    "Segoe UI",
                    18,
                    System.Drawing.FontStyle.Bold))
            using (var subtituloFont =
                new System.Drawing.Font(
                    "Segoe UI",
                    10,
                    System.Drawing.FontStyle.Regular))
            using (var labelFont =
                new System.Drawing.Font(
                    "Segoe UI",
                    10,
                    System.Drawing.FontStyle.Bold))
            using (var linhaPen =
                new System.Drawing.Pen(
                    System.Drawing.Color.LightGray,
                    1))
            {
                float y = area.Top;

                g.DrawString(
                    "LOGISIMPLE",
                    subtituloFont,
                    System.Drawing.Brushes.DimGray,
                    area.Left,
                    y);

                y += 24f;

                g.DrawString(
                    "Ficha de Tarifa",
                    tituloFont,
                    System.Drawing.Brushes.Black,
                    area.Left,
                    y);

                y += 42f;
                g.DrawLine(
                    linhaPen,
                    area.Left,
                    y,
                    area.Right,
                    y);

                y += 28f;

                // Each call draws one label/value pair and advances y by ref, so the fields stack
                // without computing positions here.
                DesenharCampoTarifa(
                    g,
                    labelFont,
                    subtituloFont,
                    "ID",
                    ObterTextoTarifa(linha, "Id"),
                    area.Left,
                    ref y);

                DesenharCampoTarifa(
                    g,
                    labelFont,
                    subtituloFont,
                    "Nome",
                    ObterTextoTarifa(linha, "Nome"),
                    area.Left,
                    ref y);

                DesenharCampoTarifa(
                    g,
                    labelFont,
                    subtituloFont,
                    "Valor base",
                    ObterMoedaTarifa(linha, "ValorBase"),
                    area.Left,
                    ref y);

                DesenharCampoTarifa(
                    g,
                    labelFont,
                    subtituloFont,
                    "Valor por km",
                    ObterMoedaTarifa(linha, "ValorKm"),
                    area.Left,
                    ref y);

                DesenharCampoTarifa(
                    g,
                    labelFont,
                    subtituloFont,
                    "Valor por kg",
                    ObterMoedaTarifa(linha, "ValorKg"),
                    area.Left,
                    ref y);

                // The IVA uses pt-PT number formatting with two decimals plus a literal percent
                // sign, so 23 prints as "23,00%".
                DesenharCampoTarifa(
                    g,
                    labelFont,
                    subtituloFont,
                    "IVA",
                    ObterNumeroTarifa(linha, "IvaPercentual", 2) + "%",
                    area.Left,
                    ref y);

                DesenharCampoTarifa(
                    g,
                    labelFont,
                    subtituloFont,
                    "Estado",
                    ObterEstadoTarifa(linha),
                    area.Left,
                    ref y);

                DesenharCampoTarifa(
                    g,
                    labelFont,
                    subtituloFont,
                    "Descrição",
                    ObterTextoTarifa(linha, "Descricao"),
                    area.Left,
                    ref y);

                y += 22f;
                g.DrawLine(
                    linhaPen,
                    area.Left,
                    y,
                    area.Right,
                    y);

                y += 12f;
                // Uses the local clock when the page is drawn.
                g.DrawString(
                    "Impresso em " +
                    DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                    subtituloFont,
                    System.Drawing.Brushes.DimGray,
                    area.Left,
                    y);
            }

            // The sheet never continues onto a second page.
            e.HasMorePages = false;
        }

        /// <summary>
        /// Draws one page of the list. Every page repeats the title, the filtered count and the
        /// column headers, then draws rows from indiceAtual until the next row would not fit. In
        /// that case it sets HasMorePages and returns with the index at the first unprinted row. If
        /// MarginBounds is 650 tall, rows start at Top+86 and 20 fit on a page.
        /// </summary>
        private static void ImprimirListaTarifas(
            PrintPageEventArgs e,
            DataView vista,
            ref int indiceAtual)
        {
            System.Drawing.Graphics g =
                e.Graphics;

            System.Drawing.Rectangle area =
                e.MarginBounds;

            // These widths line up by index with cabecalhos and with the valores array built per
            // row, so all three must keep eight entries in the same order.
            float[] larguras =
                { 50, 180, 95, 85, 85, 70, 60, 190 };

            string[] cabecalhos =
            {
                "ID",
                "Nome",
                "Valor base",
                "Valor/km",
                "Valor/kg",
                "IVA",
                "Ativa",
                "Descrição"
            };

            using (var tituloFont =
                new System.Drawing.Font(
                    "Segoe UI",
                    16,
                    System.Drawing.FontStyle.Bold))
            using (var cabecalhoFont =
                new System.Drawing.Font(
                    "Segoe UI",
                    8,
                    System.Drawing.FontStyle.Bold))
            using (var linhaFont =
                new System.Drawing.Font(
                    "Segoe UI",
                    8,
                    System.Drawing.FontStyle.Regular))
            using (var borderPen =
                new System.Drawing.Pen(
                    System.Drawing.Color.LightGray,
                    1))
            using (var formato =
                new System.Drawing.StringFormat())
            {
                // Ellipsis trimming with NoWrap keeps each cell on one line and cuts long names or
                // descriptions with "…" inside the cell's rectangle.
                formato.Trimming =
                    System.Drawing.StringTrimming
                        .EllipsisCharacter;

                formato.FormatFlags =
                    System.Drawing.StringFormatFlags
                        .NoWrap;

                float y = area.Top;

                g.DrawString(
                    "LOGISIMPLE - Lista de Tarifas",
                    tituloFont,
                    System.Drawing.Brushes.Black,
                    area.Left,
                    y);

                y += 34f;

                // The count is the whole filtered view, so every page shows the same total, not
                // that page's rows.
                g.DrawString(
                    "Filtro atual | " +
                    vista.Count + " registo(s)",
                    linhaFont,
                    System.Drawing.Brushes.DimGray,
                    area.Left,
                    y);

                y += 24f;

                float x = area.Left;

                for (int i = 0;
                    i < cabecalhos.Length;
                    i++)
                {
                    // Header cells are 28 tall. The text is inset 4 from the sides and 6 from the
                    // top.
                    var rect =
                        new System.Drawing.RectangleF(
                            x,
                            y,
                            larguras[i],
                            28);

                    g.FillRectangle(
                        System.Drawing.Brushes.Gainsboro,
                        rect);

                    g.DrawRectangle(
                        borderPen,
                        rect.X,
                        rect.Y,
                        rect.Width,
                        rect.Height);

                    g.DrawString(
                        cabecalhos[i],
                        cabecalhoFont,
                        System.Drawing.Brushes.Black,
                        new System.Drawing.RectangleF(
                            rect.X + 4,
                            rect.Y + 6,
                            rect.Width - 8,
                            rect.Height - 8),
                        formato);

                    x += larguras[i];
                }

                // Moves below the header row to where the first data row starts.
                y += 28f;

                while (indiceAtual < vista.Count)
                {
                    // The fit check runs before drawing and keeps a 24-unit strip above the bottom
                    // margin, so a row is never split across pages.
                    if (y + 26 >
                        area.Bottom - 24)
                    {
                        // indiceAtual is left unchanged here, so the next call starts with this
                        // same row at the top of the next page.
                        e.HasMorePages = true;
                        return;
                    }

                    DataRowView linha =
                        vista[indiceAtual];

                    // These values are built in the same column order as cabecalhos and larguras.
                    string[] valores =
                    {
                        ObterTextoTarifa(
                            linha,
                            "Id"),

                        ObterTextoTarifa(
                            linha,
                            "Nome"),

                        ObterMoedaTarifa(
                            linha,
                            "ValorBase"),

                        ObterMoedaTarifa(
                            linha,
                            "ValorKm"),

                        ObterMoedaTarifa(
                            linha,
                            "ValorKg"),

                        ObterNumeroTarifa(
                            linha,
                            "IvaPercentual",
                            2) + "%",

                        ObterEstadoTarifa(
                            linha),

                        ObterTextoTarifa(
                            linha,
                            "Descricao")
                    };

                    x = area.Left;

                    for (int i = 0;
                        i < valores.Length;
                        i++)
                    {
                        // Data cells are 26 tall, which matches the y step and the fit check
                        // above.
                        var rect =
                            new System.Drawing.RectangleF(
                                x,
                                y,
                                larguras[i],
                                26);

                        g.DrawRectangle(
                            borderPen,
                            rect.X,
                            rect.Y,
                            rect.Width,
                            rect.Height);

                        g.DrawString(
                            valores[i],
                            linhaFont,
                            System.Drawing.Brushes.Black,
                            new System.Drawing.RectangleF(
                                rect.X + 4,
                                rect.Y + 6,
                                rect.Width - 8,
                                rect.Height - 8),
                            formato);

                        x += larguras[i];
                    }

                    y += 26f;
                    // The index only advances after the row is drawn, which is what makes resuming
                    // on the next page exact.
                    indiceAtual++;
                }
            }

            // This is reached only when every row in the view has been printed, which ends the
            // print job.
            e.HasMorePages = false;
        }

        /// <summary>
        /// Draws a bold label with its value 125 units to the right on the same line, then moves y
        /// down 30 through the ref parameter for the next field. A blank value is printed as "-".
        /// </summary>
        private static void DesenharCampoTarifa(
            System.Drawing.Graphics g,
            System.Drawing.Font fonteLegenda,
            System.Drawing.Font fonteValor,
            string legenda,
            string valor,
            float x,
            ref float y)
        {
            g.DrawString(
                legenda + ":",
                fonteLegenda,
                System.Drawing.Brushes.Black,
                x,
                y);

            g.DrawString(
                string.IsNullOrWhiteSpace(valor)
                    ? "-"
                    : valor,
                fonteValor,
                System.Drawing.Brushes.Black,
                x + 125,
                y);

            y += 30f;
        }

        /// <summary>
        /// Returns "-" for a null row, a missing column, a DBNull or a blank value, so the
        /// printouts never show empty cells. Non-string values are converted with the current
        /// culture.
        /// </summary>
        private static string ObterTextoTarifa(
            DataRowView linha,
            string coluna)
        {
            if (linha == null ||
                !linha.Row.Table.Columns.Contains(
                    coluna) ||
                linha[coluna] == DBNull.Value)
            {
                return "-";
            }

            string valor =
                Convert.ToString(linha[coluna]);

            return string.IsNullOrWhiteSpace(valor)
                ? "-"
                : valor;
        }

        /// <summary>
        /// Formats money as pt-PT currency with two decimals. Per-km and per-kg values kept with
        /// four decimals are rounded here, so 0.1234 prints as about 0,12 with the euro symbol.
        /// </summary>
        private static string ObterMoedaTarifa(
            DataRowView linha,
            string coluna)
        {
            if (linha == null ||
                !linha.Row.Table.Columns.Contains(
                    coluna) ||
                linha[coluna] == DBNull.Value)
            {
                return "-";
            }

            return Convert.ToDecimal(
                    linha[coluna])
                .ToString(
                    "C2",
                    CultureInfo.GetCultureInfo(
                        "pt-PT"));
        }

        /// <summary>
        /// The "N" format with casas decimals adds pt-PT group separators. With 2, a value of 6.5
        /// becomes "6,50".
        /// </summary>
        private static string ObterNumeroTarifa(
            DataRowView linha,
            string coluna,
            int casas)
        {
            if (linha == null ||
                !linha.Row.Table.Columns.Contains(
                    coluna) ||
                linha[coluna] == DBNull.Value)
            {
                return "-";
            }

            return Convert.ToDecimal(
                    linha[coluna])
                .ToString(
                    "N" + casas,
                    CultureInfo.GetCultureInfo(
                        "pt-PT"));
        }

        /// <summary>
        /// Maps the Ativa column to "Ativa" or "Inativa", the same labels the edit audit uses. A
        /// missing or NULL value gives "-".
        /// </summary>
        private static string ObterEstadoTarifa(
            DataRowView linha)
        {
            if (linha == null ||
                !linha.Row.Table.Columns.Contains(
                    "Ativa") ||
                linha["Ativa"] == DBNull.Value)
            {
                return "-";
            }

            return Convert.ToBoolean(
                    linha["Ativa"])
                ? "Ativa"
                : "Inativa";
        }
    }
}
