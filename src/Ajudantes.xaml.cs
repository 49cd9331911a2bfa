/*
 * Manages the helper records in the Ajudantes table through a WPF window. It loads every row into
 * an in-memory DataTable, shows a filtered copy in the grid, and copies the selected grid row into
 * the form fields. Insert, update and delete each open a new connection, check for a clashing
 * trimmed NIF when one is given, write the change, add an audit entry and reload the table. The
 * field ajudanteSelecionadoId ties the grid selection to the Edit and Delete buttons and is null
 * while the form holds a new record. Excel import locates columns by normalized header names and
 * inserts all accepted rows in one transaction, while the Excel and PDF exports each use a one-row
 * table built from the selected grid row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.Win32;
using MySqlConnector;

namespace Transportadora_1
{
    public partial class Ajudantes : Window
    {
        /// <summary>
        /// Holds every row loaded by CarregarAjudantes, unfiltered. The grid never binds to it
        /// directly; AplicarFiltroAjudantes copies matching rows into a fresh table each time. It
        /// stays null until the first successful load, and the filter code treats null as "nothing
        /// to show yet".
        /// </summary>
        private DataTable tabelaAjudantes;
        /// <summary>
        /// Id of the grid row whose data is in the form, or null when the form describes a new
        /// record. It is set only by the grid selection handler and cleared by btnNovo_Click. Edit
        /// and Delete refuse to run while it is null.
        /// </summary>
        private int? ajudanteSelecionadoId = null;

        public Ajudantes()
        {
            InitializeComponent();

            // Starts the state selector on its first item, which is also what SelecionarEstado
            // falls back to when a stored state has no matching item.
            cmbEstado.SelectedIndex = 0;

            dtDataAdmissao.SelectedDate = DateTime.Today;

            // The filter list is filled before any data is loaded. If its SelectionChanged handler
            // runs when SelectedIndex is set, AplicarFiltroAjudantes returns at once because
            // tabelaAjudantes is still null.
            PrepararFiltroEstado();

            // First load. It fills tabelaAjudantes and then applies the current search text and
            // state filter to the grid.
            CarregarAjudantes();
        }

        /// <summary>
        /// Fills the state filter with plain strings rather than ComboBoxItem objects, so
        /// AplicarFiltroAjudantes can read the chosen value with SelectedItem.ToString(). Clearing
        /// first means a repeated call does not add duplicate entries.
        /// </summary>
        private void PrepararFiltroEstado()
        {
            cmbFiltroEstado.Items.Clear();

            cmbFiltroEstado.Items.Add("Todos");
            cmbFiltroEstado.Items.Add("Ativo");
            cmbFiltroEstado.Items.Add("Férias");
            cmbFiltroEstado.Items.Add("Baixa");
            cmbFiltroEstado.Items.Add("Inativo");

            cmbFiltroEstado.SelectedIndex = 0;
        }

        /// <summary>
        /// Reloads every helper ordered by name, replaces tabelaAjudantes with the result and
        /// redraws the grid through the filter. On any failure it shows the error and leaves the
        /// previous table and grid contents in place, because the field is only reassigned after
        /// the adapter is built.
        /// </summary>
        private void CarregarAjudantes()
        {
            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    string sql = @"
                        SELECT
                            Id,
                            Nome,
                            NIF,
                            Telefone,
                            Email,
                            Morada,
                            DataAdmissao,
                            Estado,
                            Observacoes
                        FROM Ajudantes
                        ORDER BY Nome";

                    // The adapter fills the table over the connection that is already open. The
                    // connection is disposed when the using block ends.
                    MySqlDataAdapter adaptador = new MySqlDataAdapter(sql, conexao);
                    tabelaAjudantes = new DataTable();
                    adaptador.Fill(tabelaAjudantes);
                    // The grid shows the filtered copy at once, so the current search text and
                    // state filter survive every reload after a save, edit, delete or import.
                    AplicarFiltroAjudantes();
                }
            }
            catch (Exception erro)
            {
                MessageBox.Show(
                    "Não foi possível carregar os ajudantes.\n\n" + erro.Message,
                    "Ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Puts the form into new-record mode. The save, delete and import paths also call it with
        /// null arguments after a success, which works because the handler never reads sender or e.
        /// </summary>
        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the id first means Edit and Delete are refused until another grid row is
            // picked.
            ajudanteSelecionadoId = null;
            txtNome.Clear();
            txtNIF.Clear();
            txtTelefone.Clear();
            txtEmail.Clear();
            txtMorada.Clear();
            txtObservacoes.Clear();

            dtDataAdmissao.SelectedDate = DateTime.Today;
            cmbEstado.SelectedIndex = 0;

            // Clearing the grid selection fires the grid's SelectionChanged handler with a null
            // item. That handler returns early on null, so it does not refill the fields cleared
            // above.
            gridAjudantes.SelectedItem = null;
            txtNome.Focus();
        }

        /// <summary>
        /// Only the name is required. Every other field may be blank and is then stored as NULL
        /// through ValorOuDBNull.
        /// </summary>
        private bool ValidarAjudante()
        {
            if (string.IsNullOrWhiteSpace(txtNome.Text))
            {
                MessageBox.Show(
                    "Digite o nome do ajudante.",
                    "Ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );

                txtNome.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps the state selector to one of four accepted values. Both a missing selection and any
        /// item text outside the list give "Ativo", so the database never receives some other
        /// string from this form.
        /// </summary>
        private string ObterEstadoSelecionado()
        {
            // A safe cast: if the selected item is not a ComboBoxItem the result is null and the
            // default below applies.
            ComboBoxItem itemSelecionado = cmbEstado.SelectedItem as ComboBoxItem;

            if (itemSelecionado == null)
                return "Ativo";

            string estado = itemSelecionado.Content.ToString();

            if (estado != "Ativo" &&
                estado != "Férias" &&
                estado != "Baixa" &&
                estado != "Inativo")
            {
                return "Ativo";
            }

            return estado;
        }

        /// <summary>
        /// Selects the state item whose text matches a stored value, trimming it and ignoring case.
        /// For example " ferias " fails because the accent differs, while " férias " selects
        /// "Férias". When nothing matches, or the value is blank, the first item stays selected
        /// from the reset below.
        /// </summary>
        private void SelecionarEstado(string estado)
        {
            // Reset first, so a row with an unknown or empty state does not keep the previous
            // row's selection.
            cmbEstado.SelectedIndex = 0;

            if (string.IsNullOrWhiteSpace(estado))
                return;

            // The foreach casts every item to ComboBoxItem, so this assumes the selector's items
            // are ComboBoxItem objects, as ObterEstadoSelecionado also does.
            foreach (ComboBoxItem item in cmbEstado.Items)
            {
                if (string.Equals(
                    item.Content.ToString(),
                    estado.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                {
                    cmbEstado.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Inserts a new helper from the form fields. It does not look at ajudanteSelecionadoId, so
        /// pressing Save while an existing row is selected creates another row rather than changing
        /// it.
        /// </summary>
        private void btnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarAjudante())
                return;

            // The state is resolved before the try so the same value goes into the insert and into
            // the audit text.
            string estadoSelecionado = ObterEstadoSelecionado();

            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    // Mantém NIF único.
                    // Também elimina duplicados com pequenas diferenças
                    // de espaços no início ou fim do NIF.
                    if (!string.IsNullOrWhiteSpace(txtNIF.Text))
                    {
                        // Trimming both sides lets a stored " 123 " clash with a typed "123". The
                        // check is skipped when the NIF box is blank, so any number of helpers may
                        // have no NIF.
                        string sqlVerificarNIF = @"
                            SELECT COUNT(*)
                            FROM Ajudantes
                            WHERE LTRIM(RTRIM(NIF)) =
                                  LTRIM(RTRIM(@NIF))";

                        using (MySqlCommand verificarNif = new MySqlCommand(
                            sqlVerificarNIF,
                            conexao))
                        {
                            verificarNif.Parameters.AddWithValue(
                                "@NIF",
                                txtNIF.Text.Trim()
                            );

                            // COUNT(*) comes back as a numeric object. Convert.ToInt32 turns it
                            // into an int whatever integer type the driver returns.
                            int ocorrenciasNif = Convert.ToInt32(
                                verificarNif.ExecuteScalar()
                            );

                            if (ocorrenciasNif > 0)
                            {
                                MessageBox.Show(
                                    "Já existe um ajudante registado com este NIF.",
                                    "NIF duplicado",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning
                                );

                                // Leaving here ends the using block, so the connection is
                                // disposed. The reload, the form clear and the success message are
                                // skipped, which keeps the typed data so the user can correct the
                                // NIF.
                                return;
                            }
                        }
                    }

                    // Id is not in the column list, so the database must supply it.
                    string sql = @"
                        INSERT INTO Ajudantes
                        (
                            Nome,
                            NIF,
                            Telefone,
                            Email,
                            Morada,
                            DataAdmissao,
                            Estado,
                            Observacoes
                        )
                        VALUES
                        (
                            @Nome,
                            @NIF,
                            @Telefone,
                            @Email,
                            @Morada,
                            @DataAdmissao,
                            @Estado,
                            @Observacoes
                        )";

                    using (MySqlCommand comando = new MySqlCommand(
                        sql,
                        conexao))
                    {
                        comando.Parameters.AddWithValue(
                            "@Nome",
                            txtNome.Text.Trim()
                        );

                        // A blank NIF becomes NULL rather than an empty string, which keeps blank
                        // NIFs from matching one another in later duplicate checks.
                        comando.Parameters.AddWithValue(
                            "@NIF",
                            ValorOuDBNull(txtNIF.Text)
                        );

                        comando.Parameters.AddWithValue(
                            "@Telefone",
                            ValorOuDBNull(txtTelefone.Text)
                        );

                        comando.Parameters.AddWithValue(
                            "@Email",
                            ValorOuDBNull(txtEmail.Text)
                        );

                        comando.Parameters.AddWithValue(
                            "@Morada",
                            ValorOuDBNull(txtMorada.Text)
                        );

                        // A cleared date picker gives NULL. The value is passed as a DateTime
                        // object, so no text date formatting is involved.
                        comando.Parameters.AddWithValue(
                            "@DataAdmissao",
                            dtDataAdmissao.SelectedDate.HasValue
                                ? (object)dtDataAdmissao.SelectedDate.Value
                                : DBNull.Value
                        );

                        comando.Parameters.AddWithValue(
                            "@Estado",
                            estadoSelecionado
                        );

                        comando.Parameters.AddWithValue(
                            "@Observacoes",
                            ValorOuDBNull(txtObservacoes.Text)
                        );

                        // The audit entry is written only when the insert reports at least one
                        // affected row.
                        int linhasAfetadas = comando.ExecuteNonQuery();

                        if (linhasAfetadas > 0)
                        {
                            AuditoriaService.Registar(
                                "Ajudantes",
                                "INSERIR",
                                "Ajudante criado: " +
                                txtNome.Text.Trim() +
                                " | NIF: " +
                                txtNIF.Text.Trim() +
                                " | Estado: " +
                                estadoSelecionado +
                                "."
                            );
                        }
                    }
                }

                // The reload happens after the connection block has closed. A reload failure is
                // caught and shown inside CarregarAjudantes, so it cannot trigger the insert error
                // path below.
                CarregarAjudantes();
                // Clears the form only after a successful save. On error the typed values stay in
                // place for a retry.
                btnNovo_Click(null, null);

                MessageBox.Show(
                    "Ajudante guardado com sucesso!",
                    "Ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception erro)
            {
                // Every exception from the connection, the NIF check or the insert is logged with
                // its message and then shown to the user. Nothing is rethrown.
                AuditoriaService.Registar(
                    "Ajudantes",
                    "ERRO INSERIR",
                    "Erro ao criar ajudante: " +
                    erro.Message
                );

                MessageBox.Show(
                    "Não foi possível guardar o ajudante.\n\n" + erro.Message,
                    "Ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Updates the row whose id was captured when it was selected in the grid. The form keeps
        /// its values afterwards, unlike Save and Delete.
        /// </summary>
        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (!ajudanteSelecionadoId.HasValue)
            {
                MessageBox.Show(
                    "Selecione um ajudante para editar.",
                    "Ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            if (!ValidarAjudante())
                return;

            // The id is copied to a local so the update, the audit text and the error message all
            // use the same value even if the selection changes meanwhile.
            int ajudanteId = ajudanteSelecionadoId.Value;
            string estadoSelecionado = ObterEstadoSelecionado();

            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    // Permite manter o próprio NIF ao editar o registo,
                    // mas impede alterar para um NIF já usado por outro ajudante.
                    if (!string.IsNullOrWhiteSpace(txtNIF.Text))
                    {
                        // Same trimmed comparison as on insert, but "Id <> @Id" leaves the edited
                        // row out. Keeping your own NIF therefore counts zero, while using another
                        // helper's NIF counts one or more and blocks the update.
                        string sqlVerificarNIF = @"
                            SELECT COUNT(*)
                            FROM Ajudantes
                            WHERE Id <> @Id
                              AND LTRIM(RTRIM(NIF)) =
                                  LTRIM(RTRIM(@NIF))";

                        using (MySqlCommand verificarNif = new MySqlCommand(
                            sqlVerificarNIF,
                            conexao))
                        {
                            verificarNif.Parameters.AddWithValue(
                                "@Id",
                                ajudanteId
                            );

                            verificarNif.Parameters.AddWithValue(
                                "@NIF",
                                txtNIF.Text.Trim()
                            );

                            int ocorrenciasNif = Convert.ToInt32(
                                verificarNif.ExecuteScalar()
                            );

                            if (ocorrenciasNif > 0)
                            {
                                MessageBox.Show(
                                    "Já existe outro ajudante registado com este NIF.",
                                    "NIF duplicado",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning
                                );

                                return;
                            }
                        }
                    }

                    // All columns are overwritten from the form, so a field left blank here sets
                    // the stored value to NULL.
                    string sql = @"
                        UPDATE Ajudantes
                        SET
                            Nome = @Nome,
                            NIF = @NIF,
                            Telefone = @Telefone,
                            Email = @Email,
                            Morada = @Morada,
                            DataAdmissao = @DataAdmissao,
                            Estado = @Estado,
                            Observacoes = @Observacoes
                        WHERE Id = @Id";

                    using (MySqlCommand comando = new MySqlCommand(
                        sql,
                        conexao))
                    {
                        comando.Parameters.AddWithValue(
                            "@Id",
                            ajudanteId
                        );

                        comando.Parameters.AddWithValue(
                            "@Nome",
                            txtNome.Text.Trim()
                        );

                        comando.Parameters.AddWithValue(
                            "@NIF",
                            ValorOuDBNull(txtNIF.Text)
                        );

                        comando.Parameters.AddWithValue(
                            "@Telefone",
                            ValorOuDBNull(txtTelefone.Text)
                        );

                        comando.Parameters.AddWithValue(
                            "@Email",
                            ValorOuDBNull(txtEmail.Text)
                        );

                        comando.Parameters.AddWithValue(
                            "@Morada",
                            ValorOuDBNull(txtMorada.Text)
                        );

                        comando.Parameters.AddWithValue(
                            "@DataAdmissao",
                            dtDataAdmissao.SelectedDate.HasValue
                                ? (object)dtDataAdmissao.SelectedDate.Value
                                : DBNull.Value
                        );

                        comando.Parameters.AddWithValue(
                            "@Estado",
                            estadoSelecionado
                        );

                        comando.Parameters.AddWithValue(
                            "@Observacoes",
                            ValorOuDBNull(txtObservacoes.Text)
                        );

                        // Zero affected rows, for example when the row was deleted elsewhere,
                        // gives no audit entry but still shows the success message below.
                        int linhasAfetadas = comando.ExecuteNonQuery();

                        if (linhasAfetadas > 0)
                        {
                            AuditoriaService.Registar(
                                "Ajudantes",
                                "EDITAR",
                                "Ajudante alterado: ID " +
                                ajudanteId +
                                " | " +
                                txtNome.Text.Trim() +
                                " | NIF: " +
                                txtNIF.Text.Trim() +
                                " | Estado: " +
                                estadoSelecionado +
                                "."
                            );
                        }
                    }
                }

                // The reload replaces the grid's ItemsSource, which can clear its selection. The
                // selection handler ignores a null item, so ajudanteSelecionadoId and the form
                // fields keep the edited record.
                CarregarAjudantes();

                MessageBox.Show(
                    "Ajudante atualizado com sucesso!",
                    "Ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception erro)
            {
                // The id is included in the error entry so a failed edit can be traced to its row.
                AuditoriaService.Registar(
                    "Ajudantes",
                    "ERRO EDITAR",
                    "Erro ao editar ajudante ID " +
                    ajudanteId +
                    ": " +
                    erro.Message
                );

                MessageBox.Show(
                    "Não foi possível atualizar o ajudante.\n\n" + erro.Message,
                    "Ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Deletes the selected helper after a Yes/No confirmation. The delete runs alone in a
        /// single statement with no transaction.
        /// </summary>
        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (!ajudanteSelecionadoId.HasValue)
            {
                MessageBox.Show(
                    "Selecione um ajudante para excluir.",
                    "Ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            // Name and NIF are read from the form now because btnNovo_Click clears those boxes
            // after a successful delete. They reflect the text boxes at the moment of the click,
            // which can differ from the stored row if the user edited without saving.
            int ajudanteId = ajudanteSelecionadoId.Value;
            string nomeAjudante = txtNome.Text.Trim();
            string nifAjudante = txtNIF.Text.Trim();

            MessageBoxResult resposta = MessageBox.Show(
                "Deseja realmente excluir este ajudante?",
                "Confirmação",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            // Any answer other than Yes, including closing the dialog, cancels without touching
            // the database.
            if (resposta != MessageBoxResult.Yes)
                return;

            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    string sql = @"
                        DELETE FROM Ajudantes
                        WHERE Id = @Id";

                    using (MySqlCommand comando = new MySqlCommand(
                        sql,
                        conexao))
                    {
                        comando.Parameters.AddWithValue(
                            "@Id",
                            ajudanteId
                        );

                        // The audit entry is written only if a row was actually removed.
                        int linhasAfetadas = comando.ExecuteNonQuery();

                        if (linhasAfetadas > 0)
                        {
                            AuditoriaService.Registar(
                                "Ajudantes",
                                "ELIMINAR",
                                "Ajudante eliminado: ID " +
                                ajudanteId +
                                " | " +
                                nomeAjudante +
                                " | NIF: " +
                                nifAjudante +
                                "."
                            );
                        }
                    }
                }

                CarregarAjudantes();
                // Clears the form and the selected id, so Edit and Delete cannot act on the row
                // that no longer exists.
                btnNovo_Click(null, null);

                MessageBox.Show(
                    "Ajudante excluído com sucesso!",
                    "Ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception erro)
            {
                AuditoriaService.Registar(
                    "Ajudantes",
                    "ERRO ELIMINAR",
                    "Erro ao eliminar ajudante ID " +
                    ajudanteId +
                    ": " +
                    erro.Message
                );

                MessageBox.Show(
                    "Não foi possível excluir o ajudante.\n\n" + erro.Message,
                    "Ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Each keystroke rebuilds the filtered table from tabelaAjudantes in memory. No database
        /// query runs here.
        /// </summary>
        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltroAjudantes();
        }

        private void cmbFiltroEstado_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AplicarFiltroAjudantes();
        }

        /// <summary>
        /// Rebuilds the grid contents from tabelaAjudantes. A row is kept only if it passes the
        /// state filter and then the search, so the grid shows the intersection of both.
        /// </summary>
        private void AplicarFiltroAjudantes()
        {
            // O evento TextChanged pode disparar enquanto a janela está
            // a iniciar, antes de todos os controlos estarem criados.
            if (gridAjudantes == null || tabelaAjudantes == null)
                return;

            // The search text gets the same upper-casing and accent stripping as the cell values,
            // so "ferias" typed in the box matches a stored "Férias".
            string pesquisa = NormalizarTextoPesquisa(
                txtPesquisar == null
                    ? string.Empty
                    : txtPesquisar.Text
            );

            // Defaults to no state filter while the filter list is missing or has no selection.
            string filtroEstado = "Todos";

            if (cmbFiltroEstado != null &&
                cmbFiltroEstado.SelectedItem != null)
            {
                // The filter items are plain strings, so ToString() returns the visible text
                // itself.
                filtroEstado = cmbFiltroEstado.SelectedItem.ToString();
            }

            // Clone copies only the schema. The rows are imported one by one below, so the full
            // table is never changed by filtering.
            DataTable tabelaFiltrada = tabelaAjudantes.Clone();

            foreach (DataRow linha in tabelaAjudantes.Rows)
            {
                if (!CorrespondeAoEstado(linha, filtroEstado))
                    continue;

                if (!CorrespondeAPesquisa(linha, pesquisa))
                    continue;

                // ImportRow copies the values, and with them the Id, so grid selection still finds
                // the database id on the filtered copy.
                tabelaFiltrada.ImportRow(linha);
            }

            // Binds a new view each time. Any selection made before the filter change is lost with
            // the old view.
            gridAjudantes.ItemsSource = tabelaFiltrada.DefaultView;
        }

        private bool CorrespondeAoEstado(
            DataRow linha,
            string filtroEstado)
        {
            if (string.Equals(
                filtroEstado,
                "Todos",
                StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string estadoAtual = ObterValorLinha(
                linha,
                "Estado"
            );

            return string.Equals(
                estadoAtual,
                filtroEstado,
                StringComparison.OrdinalIgnoreCase
            );
        }

        /// <summary>
        /// A blank search keeps every row. Otherwise the row matches if any of the eight listed
        /// columns contains the search text. Id is not searched.
        /// </summary>
        private bool CorrespondeAPesquisa(
            DataRow linha,
            string pesquisa)
        {
            if (string.IsNullOrWhiteSpace(pesquisa))
                return true;

            // The || chain stops at the first column that matches, so later columns are not
            // normalized for that row.
            return
                CampoContemPesquisa(
                    linha,
                    "Nome",
                    pesquisa
                ) ||
                CampoContemPesquisa(
                    linha,
                    "NIF",
                    pesquisa
                ) ||
                CampoContemPesquisa(
                    linha,
                    "Telefone",
                    pesquisa
                ) ||
                CampoContemPesquisa(
                    linha,
                    "Email",
                    pesquisa
                ) ||
                CampoContemPesquisa(
                    linha,
                    "Morada",
                    pesquisa
                ) ||
                CampoContemPesquisa(
                    linha,
                    "DataAdmissao",
                    pesquisa
                ) ||
                CampoContemPesquisa(
                    linha,
                    "Estado",
                    pesquisa
                ) ||
                CampoContemPesquisa(
                    linha,
                    "Observacoes",
                    pesquisa
                );
        }

        /// <summary>
        /// Gets a column's display text, normalizes it the same way as the search text, and does a
        /// substring test. For example "Rua Açores" becomes "RUA ACORES", so a search of "acor"
        /// (normalized "ACOR") matches.
        /// </summary>
        private bool CampoContemPesquisa(
            DataRow linha,
            string nomeColuna,
            string pesquisa)
        {
            string valorNormalizado =
                NormalizarTextoPesquisa(
                    ObterValorLinha(
                        linha,
                        nomeColuna
                    )
                );

            // string.Contains with a string argument is an ordinal, case-sensitive comparison.
            // Both sides are already upper-cased, so in effect case is ignored.
            return valorNormalizado.Contains(pesquisa);
        }

        /// <summary>
        /// Returns a column's value as text for searching, or an empty string when the row, its
        /// table or the column is missing, or the value is DBNull.
        /// </summary>
        private string ObterValorLinha(
            DataRow linha,
            string nomeColuna)
        {
            if (linha == null ||
                linha.Table == null ||
                !linha.Table.Columns.Contains(nomeColuna) ||
                linha[nomeColuna] == DBNull.Value)
            {
                return string.Empty;
            }

            // Admission dates are turned into a fixed day, month, four-digit-year pattern, so the
            // search matches what is typed in that order regardless of how the current culture
            // would print the full date and time.
            if (nomeColuna == "DataAdmissao")
            {
                DateTime dataAdmissao;

                // The value is printed and parsed back with the current culture. If that round
                // trip fails, the plain text below is used instead.
                if (DateTime.TryParse(
                    Convert.ToString(
                        linha[nomeColuna],
                        CultureInfo.CurrentCulture
                    ),
                    out dataAdmissao))
                {
                    return dataAdmissao.ToString("dd/MM/yyyy");
                }
            }

            // Any other column, or a date that could not be parsed, is printed with the current
            // culture.
            return Convert.ToString(
                linha[nomeColuna],
                CultureInfo.CurrentCulture
            );
        }

        /// <summary>
        /// Builds the comparison key for searching: it trims, upper-cases with invariant rules, and
        /// decomposes into FormD so that accents become separate marks. Blank input gives an empty
        /// string, which CorrespondeAPesquisa treats as "match all".
        /// </summary>
        private string NormalizarTextoPesquisa(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return string.Empty;

            string textoNormalizado = texto
                .Trim()
                .ToUpperInvariant()
                .Normalize(NormalizationForm.FormD);

            StringBuilder resultado = new StringBuilder();

            foreach (char caracter in textoNormalizado)
            {
                UnicodeCategory categoria =
                    CharUnicodeInfo.GetUnicodeCategory(caracter);

                // In FormD an accented letter such as "É" splits into "E" plus a combining mark of
                // category NonSpacingMark. Dropping those marks leaves "E". Spaces and punctuation
                // are kept, unlike in NormalizarTexto.
                if (categoria != UnicodeCategory.NonSpacingMark)
                {
                    resultado.Append(caracter);
                }
            }

            // Recomposing to FormC puts any remaining sequences back into their composed form, so
            // both sides of the Contains test use the same form.
            return resultado
                .ToString()
                .Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Copies the selected row into the form and records its id for Edit and Delete. A null
        /// item, which comes from clearing the selection or rebinding the grid, is ignored, so the
        /// form and id stay as they were.
        /// </summary>
        private void gridAjudantes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView linhaSelecionada = gridAjudantes.SelectedItem as DataRowView;

            if (linhaSelecionada == null)
                return;

            // The Id column comes from the SELECT in CarregarAjudantes and is carried over by
            // ImportRow, so it is present on every grid row.
            ajudanteSelecionadoId = Convert.ToInt32(linhaSelecionada["Id"]);

            txtNome.Text = ObterValorDataRow(linhaSelecionada, "Nome");
            txtNIF.Text = ObterValorDataRow(linhaSelecionada, "NIF");
            txtTelefone.Text = ObterValorDataRow(linhaSelecionada, "Telefone");
            txtEmail.Text = ObterValorDataRow(linhaSelecionada, "Email");
            txtMorada.Text = ObterValorDataRow(linhaSelecionada, "Morada");
            txtObservacoes.Text = ObterValorDataRow(linhaSelecionada, "Observacoes");

            // A NULL admission date clears the picker rather than leaving the previous row's date
            // in it.
            if (linhaSelecionada["DataAdmissao"] != DBNull.Value)
            {
                dtDataAdmissao.SelectedDate =
                    Convert.ToDateTime(linhaSelecionada["DataAdmissao"]);
            }
            else
            {
                dtDataAdmissao.SelectedDate = null;
            }

            // The state goes through SelecionarEstado, so an unrecognized stored value shows as
            // the first item, and saving the edit would then write whatever ObterEstadoSelecionado
            // returns for that item.
            SelecionarEstado(
                ObterValorDataRow(linhaSelecionada, "Estado")
            );
        }

        /// <summary>
        /// Asks for a workbook, confirms the file name, and runs the import with the button
        /// disabled.
        /// </summary>
        private void btnImportarExcel_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialogoExcel = new OpenFileDialog
            {
                Title = "Selecionar ficheiro Excel de ajudantes",
                Filter =
                    "Ficheiros Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm",
                Multiselect = false,
                CheckFileExists = true
            };

            // ShowDialog returns a nullable bool, so cancelling, closing the dialog and a null
            // result all count as "not true" and stop here.
            if (dialogoExcel.ShowDialog() != true)
                return;

            MessageBoxResult confirmacao = MessageBox.Show(
                "Deseja importar os ajudantes do ficheiro selecionado?\n\n" +
                Path.GetFileName(dialogoExcel.FileName),
                "Importar ajudantes",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            if (confirmacao != MessageBoxResult.Yes)
                return;

            // Disabled for the whole import. The finally block turns it back on even if the import
            // throws, although ImportarAjudantesExcel already catches its own errors.
            btnImportarExcel.IsEnabled = false;

            try
            {
                ImportarAjudantesExcel(dialogoExcel.FileName);
            }
            finally
            {
                btnImportarExcel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reads the first worksheet and inserts one helper per data row inside one transaction.
        /// The first used row is the header, and every later used row up to the last one is data.
        /// Rows blank in both name and NIF are skipped silently. Rows with no name are counted in
        /// nifsInvalidos. Rows whose NIF already exists are counted in nifsDuplicados. Any
        /// exception rolls back every insert from this file, reports the error and shows no counts.
        /// </summary>
        private void ImportarAjudantesExcel(string caminhoFicheiro)
        {
            // The three counters are reported in the audit entry and the summary dialog only after
            // a successful commit.
            int ajudantesImportados = 0;
            int nifsDuplicados = 0;
            int nifsInvalidos = 0;

            try
            {
                using (XLWorkbook workbook = new XLWorkbook(
                    caminhoFicheiro))
                {
                    // Only the first worksheet is read. Index 1 follows ClosedXML's 1-based
                    // numbering.
                    IXLWorksheet folha = workbook.Worksheet(1);

                    // FirstRowUsed and LastRowUsed return null on an empty sheet, which the check
                    // below reports as "no data".
                    IXLRow primeiraLinha = folha.FirstRowUsed();
                    IXLRow ultimaLinha = folha.LastRowUsed();

                    if (primeiraLinha == null ||
                        ultimaLinha == null)
                    {
                        MessageBox.Show(
                            "O ficheiro Excel não contém dados.",
                            "Importar ajudantes",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                        return;
                    }

                    // Builds a map from normalized header text to column number. For example a
                    // header cell "Data Admissão" becomes the key "dataadmissao".
                    Dictionary<string, int> colunas =
                        ObterColunasExcel(primeiraLinha);

                    // Each lookup tries its aliases in order and gives 0 when none is found. A 0
                    // column makes ObterValorCelula return empty text and ObterDataOpcional return
                    // null, so every column except Nome is optional.
                    int colunaNome = ObterNumeroColuna(
                        colunas,
                        "nome"
                    );

                    // A header called "Documento" is also read as the NIF column.
                    int colunaNif = ObterNumeroColuna(
                        colunas,
                        "nif",
                        "documento"
                    );

                    int colunaTelefone = ObterNumeroColuna(
                        colunas,
                        "telefone",
                        "telemovel",
                        "telemóvel"
                    );

                    int colunaEmail = ObterNumeroColuna(
                        colunas,
                        "email",
                        "e-mail"
                    );

                    int colunaMorada = ObterNumeroColuna(
                        colunas,
                        "morada",
                        "endereco",
                        "endereço"
                    );

                    // Accented and unaccented aliases reduce to the same key after
                    // NormalizarTexto, so either spelling in the sheet finds the column.
                    int colunaDataAdmissao = ObterNumeroColuna(
                        colunas,
                        "dataadmissao",
                        "dataadmissão",
                        "admissao",
                        "admissão"
                    );

                    int colunaEstado = ObterNumeroColuna(
                        colunas,
                        "estado",
                        "status"
                    );

                    int colunaObservacoes = ObterNumeroColuna(
                        colunas,
                        "observacoes",
                        "observações",
                        "notas"
                    );

                    // Nome is the only required header. Without it nothing is opened or written.
                    if (colunaNome == 0)
                    {
                        MessageBox.Show(
                            "Não foi encontrada a coluna obrigatória 'Nome'.",
                            "Estrutura inválida",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                        return;
                    }

                    // All inserts and NIF checks share this connection and transaction. A failure
                    // in any row rolls back the rows already inserted from the same file.
                    using (MySqlConnection conexao = Conexao.Abrir())
                    using (MySqlTransaction transacao =
                        conexao.BeginTransaction())
                    {
                        try
                        {
                            // Starts one row below the header and walks every row number up to the
                            // last used row, including rows in between that are fully empty.
                            for (int numeroLinha =
                                     primeiraLinha.RowNumber() + 1;
                                 numeroLinha <=
                                     ultimaLinha.RowNumber();
                                 numeroLinha++)
                            {
                                IXLRow linha =
                                    folha.Row(numeroLinha);

                                string nome = ObterValorCelula(
                                    linha,
                                    colunaNome
                                );

                                string nif = ObterValorCelula(
                                    linha,
                                    colunaNif
                                );

                                // A row with neither name nor NIF is treated as empty and counted
                                // nowhere.
                                bool linhaVazia =
                                    string.IsNullOrWhiteSpace(
                                        nome
                                    ) &&
                                    string.IsNullOrWhiteSpace(
                                        nif
                                    );

                                if (linhaVazia)
                                    continue;

                                // Getting here means the row has a NIF but no name. It is counted
                                // as invalid and not inserted.
                                if (string.IsNullOrWhiteSpace(
                                    nome))
                                {
                                    nifsInvalidos++;
                                    continue;
                                }

                                // NifExiste runs inside the open transaction, so rows inserted
                                // earlier from this same file are counted. A NIF that appears
                                // twice in the sheet is therefore inserted once and then counted
                                // as a duplicate. A blank NIF is never checked and is stored as
                                // NULL.
                                if (!string.IsNullOrWhiteSpace(
                                    nif) &&
                                    NifExiste(
                                        nif,
                                        conexao,
                                        transacao))
                                {
                                    nifsDuplicados++;
                                    continue;
                                }

                                // An unreadable or empty date cell gives null, which is stored as
                                // NULL. It does not reject the row.
                                DateTime? dataAdmissao =
                                    ObterDataOpcional(
                                        linha,
                                        colunaDataAdmissao
                                    );

                                // A missing Estado column gives empty text, which
                                // NormalizarEstadoImportacao maps to "Ativo".
                                string estado =
                                    NormalizarEstadoImportacao(
                                        ObterValorCelula(
                                            linha,
                                            colunaEstado
                                        )
                                    );

                                string sql = @"
                                    INSERT INTO Ajudantes
                                    (
                                        Nome,
                                        NIF,
                                        Telefone,
                                        Email,
                                        Morada,
                                        DataAdmissao,
                                        Estado,
                                        Observacoes
                                    )
                                    VALUES
                                    (
                                        @Nome,
                                        @NIF,
                                        @Telefone,
                                        @Email,
                                        @Morada,
                                        @DataAdmissao,
                                        @Estado,
                                        @Observacoes
                                    )";

                                // The transaction has to be passed to each command that uses the
                                // connection while it is open.
                                using (MySqlCommand comando =
                                    new MySqlCommand(
                                        sql,
                                        conexao,
                                        transacao))
                                {
                                    comando.Parameters.AddWithValue(
                                        "@Nome",
                                        nome.Trim()
                                    );

                                    comando.Parameters.AddWithValue(
                                        "@NIF",
                                        ValorOuDBNull(nif)
                                    );

                                    comando.Parameters.AddWithValue(
                                        "@Telefone",
                                        ValorOuDBNull(
                                            ObterValorCelula(
                                                linha,
                                                colunaTelefone
                                            )
                                        )
                                    );

                                    comando.Parameters.AddWithValue(
                                        "@Email",
                                        ValorOuDBNull(
                                            ObterValorCelula(
                                                linha,
                                                colunaEmail
                                            )
                                        )
                                    );

                                    comando.Parameters.AddWithValue(
                                        "@Morada",
                                        ValorOuDBNull(
                                            ObterValorCelula(
                                                linha,
                                                colunaMorada
                                            )
                                        )
                                    );

                                    comando.Parameters.AddWithValue(
                                        "@DataAdmissao",
                                        dataAdmissao.HasValue
                                            ? (object)dataAdmissao.Value
                                            : DBNull.Value
                                    );

                                    comando.Parameters.AddWithValue(
                                        "@Estado",
                                        estado
                                    );

                                    comando.Parameters.AddWithValue(
                                        "@Observacoes",
                                        ValorOuDBNull(
                                            ObterValorCelula(
                                                linha,
                                                colunaObservacoes
                                            )
                                        )
                                    );

                                    // The affected-row count is not checked here. Every insert
                                    // that does not throw is counted as imported.
                                    comando.ExecuteNonQuery();

                                    ajudantesImportados++;
                                }
                            }

                            // Committed only after every row has been processed, so the import is
                            // all or nothing.
                            transacao.Commit();
                        }
                        catch
                        {
                            // Rolls back every insert from this file and rethrows, so the outer
                            // catch logs the error and shows it. The counters gathered so far are
                            // not reported.
                            transacao.Rollback();
                            throw;
                        }
                    }
                }

                // The reload and form clear run only after the workbook and connection have been
                // closed and the transaction committed.
                CarregarAjudantes();
                btnNovo_Click(null, null);

                // The audit entry records only the file name, not its full path, together with the
                // three counts.
                AuditoriaService.Registar(
                    "Ajudantes",
                    "IMPORTAR EXCEL",
                    "Ficheiro: " +
                    Path.GetFileName(
                        caminhoFicheiro
                    ) +
                    " | " +
                    "Importados: " +
                    ajudantesImportados +
                    " | " +
                    "Duplicados: " +
                    nifsDuplicados +
                    " | " +
                    "Inválidos: " +
                    nifsInvalidos +
                    "."
                );

                MessageBox.Show(
                    "Importação concluída.\n\n" +
                    "Ajudantes importados: " +
                    ajudantesImportados +
                    "\n" +
                    "Duplicados ignorados: " +
                    nifsDuplicados +
                    "\n" +
                    "Linhas inválidas: " +
                    nifsInvalidos,
                    "Importar ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception erro)
            {
                // Errors from opening the workbook, from the database, or rethrown after the
                // rollback all end up here.
                AuditoriaService.Registar(
                    "Ajudantes",
                    "ERRO IMPORTAR EXCEL",
                    "Erro ao importar ajudantes: " +
                    erro.Message
                );

                MessageBox.Show(
                    "Ocorreu um erro durante a importação.\n\n" +
                    erro.Message,
                    "Importar ajudantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Saves the selected helper to a new .xlsx file as a one-row table. Without a selection,
        /// ObterAjudanteSelecionadoParaExportacao shows a warning and returns null, and nothing
        /// else happens.
        /// </summary>
        private void btnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            DataTable tabelaExportacao =
                ObterAjudanteSelecionadoParaExportacao();

            if (tabelaExportacao == null)
                return;

            // The suggested file name carries a timestamp down to the second, so repeated exports
            // do not propose the same name. The user may still change it.
            SaveFileDialog dialogoExcel = new SaveFileDialog
            {
                Title = "Guardar ficheiro Excel",
                Filter = "Ficheiro Excel (*.xlsx)|*.xlsx",
                FileName =
                    "Ajudante_" +
                    DateTime.Now.ToString("yyyyMMdd_HHmmss") +
                    ".xlsx"
            };

            if (dialogoExcel.ShowDialog() != true)
                return;

            try
            {
                using (XLWorkbook workbook = new XLWorkbook())
                {
                    IXLWorksheet folha = workbook.Worksheets.Add(
                        "Ajudante"
                    );

                    // InsertTable writes the DataTable's column names as the header in row 1 and
                    // the single data row in row 2, as an Excel table.
                    folha.Cell(1, 1).InsertTable(
                        tabelaExportacao
                    );

                    // Only the header row is bolded. AdjustToContents then sizes every column to
                    // fit its text.
                    folha.Row(1).Style.Font.Bold = true;
                    folha.Columns().AdjustToContents();

                    workbook.SaveAs(
                        dialogoExcel.FileName
                    );
                }

                // The export table always has exactly one row, built by
                // ObterAjudanteSelecionadoParaExportacao, so index 0 exists.
                DataRow linha = tabelaExportacao.Rows[0];

                AuditoriaService.Registar(
                    "Ajudantes",
                    "EXPORTAR EXCEL",
                    "Ajudante exportado: " +
                    linha["Nome"] +
                    " | " +
                    "NIF: " +
                    linha["NIF"] +
                    " | " +
                    "Ficheiro: " +
                    Path.GetFileName(
                        dialogoExcel.FileName
                    ) +
                    "."
                );

                MessageBox.Show(
                    "Ajudante exportado para Excel com sucesso!",
                    "Exportar Excel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception erro)
            {
                AuditoriaService.Registar(
                    "Ajudantes",
                    "ERRO EXPORTAR EXCEL",
                    "Erro ao exportar ajudante: " +
                    erro.Message
                );

                MessageBox.Show(
                    "Não foi possível exportar para Excel.\n\n" +
                    erro.Message,
                    "Exportar Excel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Sends the selected helper to ExportarPDF.Gerar as a one-row table, together with a title
        /// and a section name.
        /// </summary>
        private void btnExportarPDF_Click(object sender, RoutedEventArgs e)
        {
            DataTable tabelaExportacao =
                ObterAjudanteSelecionadoParaExportacao();

            if (tabelaExportacao == null)
                return;

            // A DataGrid made in code and never added to the window. It only carries the one-row
            // view for ExportarPDF.Gerar.
            DataGrid gridTemporario = new DataGrid
            {
                ItemsSource = tabelaExportacao.DefaultView
            };

            ExportarPDF.Gerar(
                gridTemporario,
                "Ajudante Selecionado",
                "Ajudantes"
            );
        }

        /// <summary>
        /// Turns the selected grid row into a new table of eight text columns, leaving out Id, with
        /// a fixed-pattern date. Both export buttons use it. When nothing is selected it warns and
        /// returns null, and each caller stops on null.
        /// </summary>
        private DataTable ObterAjudanteSelecionadoParaExportacao()
        {
            DataRowView linhaSelecionada =
                gridAjudantes.SelectedItem as DataRowView;

            if (linhaSelecionada == null)
            {
                MessageBox.Show(
                    "Selecione um ajudante para exportar.",
                    "Exportação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );

                return null;
            }

            // Columns added with only a name are typed as string, so every cell holds text,
            // including the date.
            DataTable tabela = new DataTable();

            tabela.Columns.Add("Nome");
            tabela.Columns.Add("NIF");
            tabela.Columns.Add("Telefone");
            tabela.Columns.Add("Email");
            tabela.Columns.Add("Morada");
            tabela.Columns.Add("DataAdmissao");
            tabela.Columns.Add("Estado");
            tabela.Columns.Add("Observacoes");

            DataRow linha = tabela.NewRow();

            linha["Nome"] = ObterValorDataRow(
                linhaSelecionada,
                "Nome"
            );

            linha["NIF"] = ObterValorDataRow(
                linhaSelecionada,
                "NIF"
            );

            linha["Telefone"] = ObterValorDataRow(
                linhaSelecionada,
                "Telefone"
            );

            linha["Email"] = ObterValorDataRow(
                linhaSelecionada,
                "Email"
            );

            linha["Morada"] = ObterValorDataRow(
                linhaSelecionada,
                "Morada"
            );

            // Formatted as day, month and year in that order. A NULL date becomes an empty string
            // rather than DBNull.
            linha["DataAdmissao"] = linhaSelecionada["DataAdmissao"] == DBNull.Value
                ? string.Empty
                : Convert.ToDateTime(
                    linhaSelecionada["DataAdmissao"]
                ).ToString("dd/MM/yyyy");

            linha["Estado"] = ObterValorDataRow(
                linhaSelecionada,
                "Estado"
            );

            linha["Observacoes"] = ObterValorDataRow(
                linhaSelecionada,
                "Observacoes"
            );

            tabela.Rows.Add(linha);

            return tabela;
        }

        /// <summary>
        /// Maps each non-empty header cell to its 1-based column number, keyed by NormalizarTexto.
        /// When two headers normalize to the same key, the later column wins because the indexer
        /// overwrites. The case-insensitive comparer has little to do, since the keys are already
        /// lower-cased.
        /// </summary>
        private Dictionary<string, int> ObterColunasExcel(
            IXLRow linhaCabecalho)
        {
            Dictionary<string, int> colunas =
                new Dictionary<string, int>(
                    StringComparer.OrdinalIgnoreCase
                );

            foreach (IXLCell celula in
                linhaCabecalho.CellsUsed())
            {
                string nomeColuna = NormalizarTexto(
                    celula.GetFormattedString()
                );

                if (!string.IsNullOrWhiteSpace(
                    nomeColuna))
                {
                    // Column numbers start at 1, which is why callers can use 0 to mean "not
                    // found".
                    colunas[nomeColuna] =
                        celula.Address.ColumnNumber;
                }
            }

            return colunas;
        }

        /// <summary>
        /// Returns the column of the first alias in the list found in the header map, or 0 when
        /// none is present. Aliases are normalized the same way as the headers, so "e-mail" and
        /// "email" both look up "email".
        /// </summary>
        private int ObterNumeroColuna(
            Dictionary<string, int> colunas,
            params string[] nomes)
        {
            foreach (string nome in nomes)
            {
                string nomeNormalizado =
                    NormalizarTexto(nome);

                if (colunas.ContainsKey(
                    nomeNormalizado))
                {
                    return colunas[
                        nomeNormalizado
                    ];
                }
            }

            return 0;
        }

        /// <summary>
        /// Reads a cell as the text Excel would display, trimmed. Column numbers of 0 or below,
        /// meaning absent, give an empty string.
        /// </summary>
        private string ObterValorCelula(
            IXLRow linha,
            int numeroColuna)
        {
            if (numeroColuna <= 0)
                return string.Empty;

            // GetFormattedString applies the cell's number format, so a number formatted with
            // leading zeros, such as a NIF, keeps them as shown.
            return linha
                .Cell(numeroColuna)
                .GetFormattedString()
                .Trim();
        }

        /// <summary>
        /// Reads an optional date. A cell already holding a date or date-like value is used
        /// directly. Otherwise its displayed text is parsed with Portuguese (pt-PT) rules, where
        /// day comes before month. Blank or unparseable text gives null.
        /// </summary>
        private DateTime? ObterDataOpcional(
            IXLRow linha,
            int numeroColuna)
        {
            if (numeroColuna <= 0)
                return null;

            IXLCell celula =
                linha.Cell(numeroColuna);

            DateTime dataEncontrada;

            // First tries ClosedXML's own conversion of the cell value to DateTime, which handles
            // real date cells whatever their display format.
            if (celula.TryGetValue(
                out dataEncontrada))
            {
                return dataEncontrada;
            }

            string valorTexto =
                celula.GetFormattedString();

            if (string.IsNullOrWhiteSpace(
                valorTexto))
            {
                return null;
            }

            // Fallback for dates typed as text. Parsing with pt-PT reads a value like "05/04/…"
            // with 05 as the day, not the month.
            if (DateTime.TryParse(
                valorTexto,
                CultureInfo.GetCultureInfo(
                    "pt-PT"
                ),
                DateTimeStyles.None,
                out dataEncontrada))
            {
                return dataEncontrada;
            }

            return null;
        }

        /// <summary>
        /// Counts rows whose trimmed NIF equals the trimmed argument, using the caller's connection
        /// and transaction, and returns true when there is at least one. The caller must pass a
        /// non-null NIF because Trim is called on it.
        /// </summary>
        private bool NifExiste(
            string nif,
            MySqlConnection conexao,
            MySqlTransaction transacao)
        {
            string sql = @"
                SELECT COUNT(*)
                FROM Ajudantes
                WHERE LTRIM(RTRIM(NIF)) =
                      LTRIM(RTRIM(@NIF))";

            using (MySqlCommand comando =
                new MySqlCommand(
                    sql,
                    conexao,
                    transacao))
            {
                comando.Parameters.AddWithValue(
                    "@NIF",
                    nif.Trim()
                );

                return Convert.ToInt32(
                    comando.ExecuteScalar()
                ) > 0;
            }
        }

        /// <summary>
        /// Maps free-text state values from the import to the four stored spellings. Matching uses
        /// NormalizarTexto, so "FÉRIAS", "ferias" and "Férias" all become "Férias", and "Inactiva"
        /// becomes "Inativo".
        /// </summary>
        private string NormalizarEstadoImportacao(
            string estado)
        {
            string estadoNormalizado =
                NormalizarTexto(estado);

            if (estadoNormalizado == "ferias")
                return "Férias";

            if (estadoNormalizado == "baixa")
                return "Baixa";

            if (estadoNormalizado == "inativo" ||
                estadoNormalizado == "inactiva" ||
                estadoNormalizado == "inactivo")
            {
                return "Inativo";
            }

            // Empty text, "ativo" and any unrecognized value all become "Ativo".
            return "Ativo";
        }

        /// <summary>
        /// Builds lookup keys for headers and states. It lower-cases with invariant rules, removes
        /// accents through FormD decomposition, and then keeps only letters and digits. For example
        /// " Observações " becomes "observacoes" and "E-mail" becomes "email". Blank input gives an
        /// empty string.
        /// </summary>
        private string NormalizarTexto(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return string.Empty;

            string textoNormalizado = texto
                .Trim()
                .ToLowerInvariant()
                .Normalize(
                    NormalizationForm.FormD
                );

            StringBuilder resultado =
                new StringBuilder();

            foreach (char caracter in textoNormalizado)
            {
                UnicodeCategory categoria =
                    CharUnicodeInfo.GetUnicodeCategory(
                        caracter
                    );

                if (categoria ==
                    UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                // Spaces, hyphens and other punctuation are dropped here, which is why "Data
                // Admissão" and "DataAdmissao" give the same key.
                if (char.IsLetterOrDigit(
                    caracter))
                {
                    resultado.Append(caracter);
                }
            }

            return resultado
                .ToString()
                .Normalize(
                    NormalizationForm.FormC
                );
        }

        /// <summary>
        /// Reads a column from a grid row as text, or gives an empty string when the row, its view,
        /// its table or the column is missing, or the value is DBNull.
        /// </summary>
        private string ObterValorDataRow(
            DataRowView linha,
            string nomeColuna)
        {
            if (linha != null &&
                linha.DataView != null &&
                linha.DataView.Table != null &&
                linha.DataView.Table.Columns.Contains(nomeColuna) &&
                linha[nomeColuna] != DBNull.Value)
            {
                // ToString uses the current culture for non-string values such as dates and
                // numbers.
                return linha[nomeColuna].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Gives DBNull for null, empty or whitespace-only text, so blank fields are stored as
        /// NULL. Any other value is returned trimmed.
        /// </summary>
        private object ValorOuDBNull(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return DBNull.Value;
            }

            return valor.Trim();
        }
    }
}
