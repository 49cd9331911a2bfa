/*
 * Runs a workshop window over three linked database tables: vehicles, maintenance jobs on those
 * vehicles, and the parts or materials used on each job. Each table is loaded into an in-memory
 * DataTable whose DefaultView feeds a grid, narrowed by row filters built from search boxes and
 * combo selections. Two combos are rebuilt from those same tables. Saves, edits and deletes write
 * straight to the database, add an audit entry, then reload what they affect, and part changes
 * also recompute the job's parts value. A job can be booked as revenue in one transaction or
 * printed page by page to a PDF file.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MySqlConnector;

namespace Transportadora_1
{
    public partial class Oficina : Window
    {
        /// <summary>
        /// These hold the rows from the last load of each table. Every load creates a new table, so
        /// a view or filter set on the old instance is lost and must be set again, which the load
        /// methods do. They stay null until the constructor's first loads, which is why several
        /// handlers return early on null.
        /// </summary>
        private DataTable tabelaViaturas;
        private DataTable tabelaManutencoes;
        private DataTable tabelaPecas;

        /// <summary>
        /// Controls must exist before anything else, so InitializeComponent runs first. Vehicles
        /// load before jobs and parts because the vehicle combo is built from tabelaViaturas. The
        /// two total boxes are then computed from their starting text, and the vehicle panel is
        /// shown first.
        /// </summary>
        public Oficina()
        {
            InitializeComponent();

            // These are the defaults for a new job: today's entry date and the first status in the
            // combo.
            dpDataEntrada.SelectedDate = DateTime.Today;
            cmbEstadoManutencao.SelectedIndex = 0;

            CarregarViaturas();
            CarregarManutencoes();
            CarregarPecas();
            AtualizarTotalManutencao();
            AtualizarTotalLinhaPeca();
            MostrarViaturas();
        }

        /// <summary>
        /// This shows only the vehicle panel. Unlike the other two panel switches it reloads
        /// nothing, so vehicle data is as fresh as the last vehicle load.
        /// </summary>
        private void MostrarViaturas()
        {
            painelViaturas.Visibility = Visibility.Visible;
            painelManutencoes.Visibility = Visibility.Collapsed;
            painelPecas.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// This reloads what the job panel depends on each time it opens, so changes made in other
        /// panels show up. That covers the active-vehicle combo, the job table with its recomputed
        /// parts values, and the job list that the parts panel uses.
        /// </summary>
        private void MostrarManutencoes()
        {
            painelViaturas.Visibility = Visibility.Collapsed;
            painelManutencoes.Visibility = Visibility.Visible;
            painelPecas.Visibility = Visibility.Collapsed;

            CarregarComboViaturas();
            CarregarManutencoes();
            CarregarComboManutencoes();
        }


        private void btnViaturas_Click(object sender, RoutedEventArgs e)
        {
            MostrarViaturas();
        }

        private void btnManutencoes_Click(object sender, RoutedEventArgs e)
        {
            MostrarManutencoes();
        }

        /// <summary>
        /// The parts panel opens with fresh jobs and parts.
        /// </summary>
        private void btnPecas_Click(object sender, RoutedEventArgs e)
        {
            MostrarPecas();
        }

        /// <summary>
        /// Jobs are reloaded first because the parts panel's job combo is built from
        /// tabelaManutencoes. The parts themselves are reloaded last.
        /// </summary>
        private void MostrarPecas()
        {
            painelViaturas.Visibility = Visibility.Collapsed;
            painelManutencoes.Visibility = Visibility.Collapsed;
            painelPecas.Visibility = Visibility.Visible;

            CarregarManutencoes();
            CarregarComboManutencoes();
            CarregarPecas();
        }

        /// <summary>
        /// The client window opens without blocking this one. Setting Owner keeps it above this
        /// window and closes it when this window closes.
        /// </summary>
        private void btnClientesOficina_Click(object sender, RoutedEventArgs e)
        {
            OficinaClientes janela = new OficinaClientes();
            janela.Owner = this;
            janela.Show();
        }

        /// <summary>
        /// The quotes window opens the same way: non-modal and owned by this window.
        /// </summary>
        private void btnOrcamentos_Click(object sender, RoutedEventArgs e)
        {
            OficinaOrcamentos janela =
                new OficinaOrcamentos();

            janela.Owner = this;
            janela.Show();
        }
        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #region Viaturas

        /// <summary>
        /// This reads every workshop vehicle, inactive ones included, sorted by plate.
        /// AplicarFiltroViaturas binds the new table to the grid and reapplies the current search
        /// text. The job combo is then rebuilt because it is derived from the same table.
        /// </summary>
        private void CarregarViaturas()
        {
            using (MySqlConnection connection = Conexao.Abrir())
            {
                string sql = @"
                SELECT
                    Id,
                    Matricula,
                    Marca,
                    Modelo,
                    Ano,
                    Proprietario,
                    NIF,
                    Telefone,
                    Email,
                    Quilometragem,
                    Observacoes,
                    Ativo
                FROM OficinaViaturas
                ORDER BY Matricula;";

                using (MySqlDataAdapter adapter =
                    new MySqlDataAdapter(sql, connection))
                {
                    tabelaViaturas = new DataTable();
                    adapter.Fill(tabelaViaturas);
                    AplicarFiltroViaturas();
                }
            }

            CarregarComboViaturas();
        }

        /// <summary>
        /// A separate DataView is used so that limiting the combo to active vehicles leaves
        /// DefaultView alone, since the vehicle grid and its search use DefaultView. The combo
        /// shows the plate, and its SelectedValue is the vehicle Id.
        /// </summary>
        private void CarregarComboViaturas()
        {
            if (tabelaViaturas == null)
                return;

            DataView dv = new DataView(tabelaViaturas);
            // Only active vehicles can be picked for a job. An inactive vehicle still appears in
            // the grid but not here.
            dv.RowFilter = "Ativo = true";
            dv.Sort = "Matricula ASC";

            cmbViaturaManutencao.ItemsSource = dv;
            cmbViaturaManutencao.DisplayMemberPath = "Matricula";
            cmbViaturaManutencao.SelectedValuePath = "Id";
        }

        /// <summary>
        /// Each job is joined to its vehicle so the grid and the search can use plate, make and
        /// model. The newest entry date comes first, and jobs on the same date are ordered by
        /// descending Id. The current job search and vehicle filter are reapplied to the fresh
        /// table.
        /// </summary>
        private void CarregarManutencoes()
        {
            using (MySqlConnection connection = Conexao.Abrir())
            {
                string sql = @"
                SELECT
                    M.Id,
                    M.OficinaViaturaId,
                    V.Matricula,
                    V.Marca,
                    V.Modelo,
                    M.DataEntrada,
                    M.DataSaida,
                    M.Quilometragem,
                    M.Tipo,
                    M.Descricao,
                    M.Estado,
                    M.ValorPecas,
                    M.ValorMaoObra,
                    M.ValorOutros,
                    M.ValorTotal,
                    M.Faturada,
                    M.DataFaturacao,
                    M.Observacoes
                FROM OficinaManutencoes M
                INNER JOIN OficinaViaturas V
                    ON V.Id = M.OficinaViaturaId
                ORDER BY M.DataEntrada DESC, M.Id DESC;";

                using (MySqlDataAdapter adapter =
                    new MySqlDataAdapter(sql, connection))
                {
                    tabelaManutencoes = new DataTable();
                    adapter.Fill(tabelaManutencoes);
                    AplicarFiltroManutencoes();
                }
            }
        }

        /// <summary>
        /// This builds a two-column table from the loaded jobs for the parts panel's job combo,
        /// giving each job a readable label. It returns early while jobs are not loaded yet, or
        /// while the combo does not exist yet during window construction.
        /// </summary>
        private void CarregarComboManutencoes()
        {
            if (tabelaManutencoes == null || cmbManutencaoPeca == null)
                return;

            DataTable dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("DescricaoExibicao", typeof(string));

            foreach (DataRow row in tabelaManutencoes.Rows)
            {
                string matricula =
                    Convert.ToString(row["Matricula"]);

                string tipo =
                    Convert.ToString(row["Tipo"]);

                // A job with no entry date gets an empty middle field, so its label shows the
                // plate, then an empty date, then the type, separated by ' | '.
                string data =
                    row["DataEntrada"] == DBNull.Value
                        ? string.Empty
                        : Convert.ToDateTime(
                            row["DataEntrada"]).ToString("dd/MM/yyyy");

                // The label has the form plate | dd/MM/yyyy | type. The Id is kept beside it, so
                // the combo's SelectedValue is the job Id used by the part filter and by the part
                // saves.
                dt.Rows.Add(
                    Convert.ToInt32(row["Id"]),
                    matricula + " | " + data + " | " + tipo);
            }

            cmbManutencaoPeca.ItemsSource = dt.DefaultView;
        }

        /// <summary>
        /// This loads every part with its job's plate, entry date and type. The query computes
        /// TotalLinha as quantity times unit price, for example 2 × 15.50 = 31.00. Rows are ordered
        /// by the job's entry date, newest first, then by newest part, and the current part filter
        /// is reapplied.
        /// </summary>
        private void CarregarPecas()
        {
            using (MySqlConnection connection = Conexao.Abrir())
            {
                string sql = @"
                SELECT
                    P.Id,
                    P.OficinaManutencaoId,
                    V.Matricula,
                    M.DataEntrada,
                    M.Tipo,
                    P.Referencia,
                    P.Descricao,
                    P.Quantidade,
                    P.PrecoUnitario,
                    (P.Quantidade * P.PrecoUnitario) AS TotalLinha,
                    P.Observacoes
                FROM OficinaManutencaoPecas P
                INNER JOIN OficinaManutencoes M
                    ON M.Id = P.OficinaManutencaoId
                INNER JOIN OficinaViaturas V
                    ON V.Id = M.OficinaViaturaId
                ORDER BY
                    M.DataEntrada DESC,
                    P.Id DESC;";

                using (MySqlDataAdapter adapter =
                    new MySqlDataAdapter(sql, connection))
                {
                    tabelaPecas = new DataTable();
                    adapter.Fill(tabelaPecas);
                    AplicarFiltroPecas();
                }
            }
        }

        #endregion

        #region Peças / Materiais

        /// <summary>
        /// Choosing a job narrows the parts grid to that job, combined with any search text.
        /// </summary>
        private void cmbManutencaoPeca_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            AplicarFiltroPecas();
        }

        /// <summary>
        /// Both the quantity and the price box update the line total while the user types.
        /// </summary>
        private void ValoresPeca_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            AtualizarTotalLinhaPeca();
        }

        /// <summary>
        /// This is the live line total under the form. Blank or invalid input counts as zero
        /// instead of raising a message, so typing is never interrupted. Example: quantity 3 and
        /// price 12,50 give 37.50, shown in the current culture's N2 format plus a euro sign. The
        /// null checks cover calls made while the window is still being built.
        /// </summary>
        private void AtualizarTotalLinhaPeca()
        {
            if (txtTotalLinhaPeca == null)
                return;

            decimal quantidade =
                LerDecimalSilencioso(
                    txtQuantidadePeca == null
                        ? null
                        : txtQuantidadePeca.Text);

            decimal preco =
                LerDecimalSilencioso(
                    txtPrecoUnitarioPeca == null
                        ? null
                        : txtPrecoUnitarioPeca.Text);

            txtTotalLinhaPeca.Text =
                (quantidade * preco).ToString("N2") + " €";
        }

        /// <summary>
        /// A new part line is entered by clearing the form; saving then inserts it.
        /// </summary>
        private void btnNovaPeca_Click(
            object sender,
            RoutedEventArgs e)
        {
            LimparPeca();
        }

        /// <summary>
        /// This resets the part form to quantity 1 and price 0, so a new line starts with a zero
        /// total. The grid selection is cleared first so the selection handler does not refill the
        /// form from a selected row.
        /// </summary>
        private void LimparPeca()
        {
            gridPecas.SelectedItem = null;

            txtReferenciaPeca.Clear();
            txtDescricaoPeca.Clear();
            txtQuantidadePeca.Text = "1";
            txtPrecoUnitarioPeca.Text = "0";
            txtObservacoesPeca.Clear();

            AtualizarTotalLinhaPeca();
        }

        /// <summary>
        /// Validation runs in order: a job must be chosen, the description must not be blank, both
        /// numbers must parse and not be negative, and the quantity must be above zero. A price of
        /// zero is allowed. LerDecimal shows its own message, so a null result returns silently.
        /// </summary>
        private void btnGuardarPeca_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (cmbManutencaoPeca.SelectedValue == null)
            {
                MessageBox.Show(
                    "Selecione a manutenção.");
                return;
            }

            string descricao =
                (txtDescricaoPeca.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(descricao))
            {
                MessageBox.Show(
                    "Informe a descrição da peça ou material.");
                return;
            }

            decimal? quantidade =
                LerDecimal(
                    txtQuantidadePeca.Text,
                    "Quantidade");

            decimal? preco =
                LerDecimal(
                    txtPrecoUnitarioPeca.Text,
                    "Preço unitário");

            if (!quantidade.HasValue ||
                !preco.HasValue)
            {
                return;
            }

            if (quantidade.Value <= 0)
            {
                MessageBox.Show(
                    "A quantidade deve ser superior a zero.");
                return;
            }

            // This is read only after validation. The combo's SelectedValue is the job Id set up
            // by CarregarComboManutencoes.
            int manutencaoId =
                Convert.ToInt32(
                    cmbManutencaoPeca.SelectedValue);

            // Only the insert is inside the try. If it fails, a message is shown and nothing after
            // it runs, so the job total is not recomputed and no audit entry is written.
            try
            {
                using (MySqlConnection connection =
                    Conexao.Abrir())
                {
                    string sql = @"
                    INSERT INTO OficinaManutencaoPecas
                    (
                        OficinaManutencaoId,
                        Referencia,
                        Descricao,
                        Quantidade,
                        PrecoUnitario,
                        Observacoes
                    )
                    VALUES
                    (
                        @OficinaManutencaoId,
                        @Referencia,
                        @Descricao,
                        @Quantidade,
                        @PrecoUnitario,
                        @Observacoes
                    );";

                    using (MySqlCommand command =
                        new MySqlCommand(sql, connection))
                    {
                        PreencherParametrosPeca(
                            command,
                            manutencaoId,
                            descricao,
                            quantidade.Value,
                            preco.Value);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível guardar a peça.\n\n" + ex.Message,
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // The job's parts value is recomputed from all its lines now that the new line exists.
            // This runs on its own connection, after the insert has completed.
            SincronizarValorPecasManutencao(
                manutencaoId);

            // The audit text repeats the line total computed here in memory; for example, 3 ×
            // 12.50 gives 37.50.
            AuditoriaService.Registar(
                "Oficina",
                "CRIAR PEÇA",
                "Peça/material adicionado" +
                " | Manutenção ID: " +
                manutencaoId.ToString() +
                " | Descrição: " + descricao +
                " | Quantidade: " +
                quantidade.Value.ToString("N2") +
                " | Total: " +
                (quantidade.Value * preco.Value)
                    .ToString("N2") + " €");

            // Jobs are reloaded as well because their parts value changed. The job combo follows
            // because it is built from the job table.
            CarregarPecas();
            CarregarManutencoes();
            CarregarComboManutencoes();
            LimparPeca();

            MessageBox.Show(
                "Peça/material registado com sucesso.");
        }

        /// <summary>
        /// This uses the same checks as saving a new line, plus a selected row. The update can move
        /// the line to a different job chosen in the combo.
        /// </summary>
        private void btnEditarPeca_Click(
            object sender,
            RoutedEventArgs e)
        {
            DataRowView selecionada =
                gridPecas.SelectedItem as DataRowView;

            if (selecionada == null)
            {
                MessageBox.Show(
                    "Selecione uma peça/material.");

                return;
            }

            if (cmbManutencaoPeca.SelectedValue == null)
            {
                MessageBox.Show(
                    "Selecione a manutenção.");

                return;
            }

            string descricao =
                (txtDescricaoPeca.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(descricao))
            {
                MessageBox.Show(
                    "Informe a descrição.");

                return;
            }

            decimal? quantidade =
                LerDecimal(
                    txtQuantidadePeca.Text,
                    "Quantidade");

            decimal? preco =
                LerDecimal(
                    txtPrecoUnitarioPeca.Text,
                    "Preço unitário");

            if (!quantidade.HasValue ||
                !preco.HasValue)
            {
                return;
            }

            if (quantidade.Value <= 0)
            {
                MessageBox.Show(
                    "A quantidade deve ser superior a zero.");

                return;
            }

            int pecaId =
                Convert.ToInt32(
                    selecionada["Id"]);

            // The line's current job is read from the grid row before the update, because
            // afterwards the line may belong to a different job.
            int manutencaoAntigaId =
                Convert.ToInt32(
                    selecionada["OficinaManutencaoId"]);

            int manutencaoNovaId =
                Convert.ToInt32(
                    cmbManutencaoPeca.SelectedValue);

            try
            {
                using (MySqlConnection connection =
                    Conexao.Abrir())
                {
                    string sql = @"
                    UPDATE OficinaManutencaoPecas
                    SET
                        OficinaManutencaoId = @OficinaManutencaoId,
                        Referencia = @Referencia,
                        Descricao = @Descricao,
                        Quantidade = @Quantidade,
                        PrecoUnitario = @PrecoUnitario,
                        Observacoes = @Observacoes
                    WHERE Id = @Id;";

                    using (MySqlCommand command =
                        new MySqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue(
                            "@Id",
                            pecaId);

                        PreencherParametrosPeca(
                            command,
                            manutencaoNovaId,
                            descricao,
                            quantidade.Value,
                            preco.Value);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível atualizar a peça.\n\n" + ex.Message,
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // The old job always gets its parts value recomputed, and the new job is recomputed
            // only when the line moved. Example: moving a 40.00 line from job 5 to job 8 lowers
            // job 5's value by 40.00 and raises job 8's value by 40.00.
            SincronizarValorPecasManutencao(
                manutencaoAntigaId);

            if (manutencaoAntigaId != manutencaoNovaId)
            {
                SincronizarValorPecasManutencao(
                    manutencaoNovaId);
            }

            AuditoriaService.Registar(
                "Oficina",
                "EDITAR PEÇA",
                "Peça/material editado | ID: " +
                pecaId.ToString() +
                " | Manutenção ID: " +
                manutencaoNovaId.ToString());

            // Unlike saving a new line, editing does not clear the form, so the edited values stay
            // in place.
            CarregarPecas();
            CarregarManutencoes();
            CarregarComboManutencoes();

            MessageBox.Show(
                "Peça/material atualizado com sucesso.");
        }

        /// <summary>
        /// This deletes the selected line after confirmation. The Id, job Id and description are
        /// read from the row first, because the row is gone after the reload and they are still
        /// needed for the recompute and the audit text.
        /// </summary>
        private void btnEliminarPeca_Click(
            object sender,
            RoutedEventArgs e)
        {
            DataRowView selecionada =
                gridPecas.SelectedItem as DataRowView;

            if (selecionada == null)
            {
                MessageBox.Show(
                    "Selecione uma peça/material.");

                return;
            }

            int pecaId =
                Convert.ToInt32(
                    selecionada["Id"]);

            int manutencaoId =
                Convert.ToInt32(
                    selecionada["OficinaManutencaoId"]);

            string descricao =
                Convert.ToString(
                    selecionada["Descricao"]);

            MessageBoxResult resultado =
                MessageBox.Show(
                    "Eliminar a peça/material selecionado?",
                    "Oficina",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

            if (resultado != MessageBoxResult.Yes)
                return;

            try
            {
                using (MySqlConnection connection =
                    Conexao.Abrir())
                {
                    using (MySqlCommand command =
                        new MySqlCommand(
                            "DELETE FROM OficinaManutencaoPecas WHERE Id = @Id;",
                            connection))
                    {
                        command.Parameters.AddWithValue(
                            "@Id",
                            pecaId);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível eliminar a peça.\n\n" + ex.Message,
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // With the line gone, the job's parts value becomes the sum of the remaining lines, or
            // 0 when none remain, through the IFNULL in the recompute.
            SincronizarValorPecasManutencao(
                manutencaoId);

            AuditoriaService.Registar(
                "Oficina",
                "ELIMINAR PEÇA",
                "Peça/material eliminado | " +
                descricao +
                " | Manutenção ID: " +
                manutencaoId.ToString());

            CarregarPecas();
            CarregarManutencoes();
            CarregarComboManutencoes();
            LimparPeca();
        }

        /// <summary>
        /// This copies the selected line into the form. Setting the job combo raises its selection
        /// event, which filters the grid to that job; the selected line belongs to that job, so it
        /// stays visible.
        /// </summary>
        private void gridPecas_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            DataRowView selecionada =
                gridPecas.SelectedItem as DataRowView;

            if (selecionada == null)
                return;

            cmbManutencaoPeca.SelectedValue =
                Convert.ToInt32(
                    selecionada["OficinaManutencaoId"]);

            txtReferenciaPeca.Text =
                Convert.ToString(
                    selecionada["Referencia"]);

            txtDescricaoPeca.Text =
                Convert.ToString(
                    selecionada["Descricao"]);

            // The quantity drops trailing zeros, so 2.50 shows as 2.5 and 3.00 as 3. The price
            // always shows two decimals, so 7 becomes 7.00, using the current culture's separator.
            txtQuantidadePeca.Text =
                Convert.ToDecimal(
                    selecionada["Quantidade"])
                    .ToString("0.##");

            txtPrecoUnitarioPeca.Text =
                Convert.ToDecimal(
                    selecionada["PrecoUnitario"])
                    .ToString("0.00");

            txtObservacoesPeca.Text =
                Convert.ToString(
                    selecionada["Observacoes"]);

            AtualizarTotalLinhaPeca();
        }

        /// <summary>
        /// The search text is applied to the parts grid on every keystroke.
        /// </summary>
        private void txtPesquisarPeca_TextChanged(
    object sender,
    TextChangedEventArgs e)
        {
            AplicarFiltroPecas();
        }

        /// <summary>
        /// This rebuilds the parts filter from the search text and the selected job, then binds the
        /// grid to the filtered view again. It returns early until both the table and the grid
        /// exist.
        /// </summary>
        private void AplicarFiltroPecas()
        {
            if (tabelaPecas == null || gridPecas == null)
                return;

            string texto =
                EscaparFiltro(
                    txtPesquisarPeca == null
                        ? string.Empty
                        : txtPesquisarPeca.Text);

            // The search part is wrapped in parentheses so its three ORs stay grouped when joined
            // to the job condition, giving for example: OficinaManutencaoId = 7 AND (Referencia
            // LIKE '%oleo%' OR Descricao LIKE '%oleo%' OR Matricula LIKE '%oleo%').
            string filtro = string.IsNullOrWhiteSpace(texto)
                ? string.Empty
                : "(Referencia LIKE '%" + texto + "%' OR " +
                  "Descricao LIKE '%" + texto + "%' OR " +
                  "Matricula LIKE '%" + texto + "%')";

            if (cmbManutencaoPeca != null &&
                cmbManutencaoPeca.SelectedValue != null)
            {
                // Converting to int before concatenating keeps this part of the filter a plain
                // numeric comparison.
                string filtroManutencao =
                    "OficinaManutencaoId = " +
                    Convert.ToInt32(
                        cmbManutencaoPeca.SelectedValue)
                            .ToString();

                filtro = string.IsNullOrWhiteSpace(filtro)
                    ? filtroManutencao
                    : filtroManutencao + " AND " + filtro;
            }

            // An empty filter string shows every loaded part.
            tabelaPecas.DefaultView.RowFilter = filtro;
            gridPecas.ItemsSource = tabelaPecas.DefaultView;
        }

        private void PreencherParametrosPeca(
            MySqlCommand cmd,
            int manutencaoId,
            string descricao,
            decimal quantidade,
            decimal precoUnitario)
        {
            cmd.Parameters.AddWithValue(
                "@OficinaManutencaoId",
                manutencaoId);

            cmd.Parameters.AddWithValue(
                "@Referencia",
                ValorOuDBNull(
                    txtReferenciaPeca.Text));

            cmd.Parameters.AddWithValue(
                "@Descricao",
                descricao);

            cmd.Parameters.AddWithValue(
                "@Quantidade",
                quantidade);

            cmd.Parameters.AddWithValue(
                "@PrecoUnitario",
                precoUnitario);

            cmd.Parameters.AddWithValue(
                "@Observacoes",
                ValorOuDBNull(
                    txtObservacoesPeca.Text));
        }

        /// <summary>
        /// This stores in the job's ValorPecas the sum of quantity × unit price over all its lines.
        /// IFNULL turns the NULL that SUM returns for a job with no lines into 0. Example: lines of
        /// 2 × 15.00 and 1 × 40.00 store 70.00. The part handlers call it after each insert, update
        /// or delete.
        /// </summary>
        private void SincronizarValorPecasManutencao(
            int manutencaoId)
        {
            using (MySqlConnection connection =
                Conexao.Abrir())
            {
                string sql = @"
                UPDATE OficinaManutencoes
                SET ValorPecas =
                    IFNULL(
                        (
                            SELECT SUM(Quantidade * PrecoUnitario)
                            FROM OficinaManutencaoPecas
                            WHERE OficinaManutencaoId =
                                  @ManutencaoId
                        ),
                        0
                    )
                WHERE Id = @ManutencaoId;";

                using (MySqlCommand command =
                    new MySqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue(
                        "@ManutencaoId",
                        manutencaoId);

                    command.ExecuteNonQuery();
                }
            }
        }

        #endregion

        /// <summary>
        /// Starting a new vehicle just clears the form; saving then inserts it.
        /// </summary>
        private void btnNovoViatura_Click(object sender, RoutedEventArgs e)
        {
            LimparViatura();
        }

        /// <summary>
        /// This clears every vehicle field and puts the cursor in the plate box. The grid selection
        /// is cleared first so the selection handler does not refill the form.
        /// </summary>
        private void LimparViatura()
        {
            gridViaturas.SelectedItem = null;

            txtMatricula.Clear();
            txtMarca.Clear();
            txtModelo.Clear();
            txtAno.Clear();
            txtProprietario.Clear();
            txtNif.Clear();
            txtTelefone.Clear();
            txtEmail.Clear();
            txtQuilometragem.Clear();
            txtObservacoesViatura.Clear();

            txtMatricula.Focus();
        }

        /// <summary>
        /// The plate is trimmed and upper-cased, so ' ab-12-cd ' is stored as 'AB-12-CD'.
        /// </summary>
        private void btnGuardarViatura_Click(object sender, RoutedEventArgs e)
        {
            string matricula = (txtMatricula.Text ?? string.Empty).Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(matricula))
            {
                MessageBox.Show("Informe a matrícula da viatura.");
                return;
            }

            // LerInteiroOpcional returns null for blank input, which is stored as NULL. It returns
            // int.MinValue after it has already shown an error; that value can never be a real
            // result because negative numbers are rejected.
            int? ano = LerInteiroOpcional(txtAno.Text, "Ano");
            if (ano == int.MinValue) return;

            int? km = LerInteiroOpcional(txtQuilometragem.Text, "Quilometragem");
            if (km == int.MinValue) return;

            // The audit entry, the reload and the clearing are inside the try, so they run only
            // after a successful insert. Only MySqlException is caught here.
            try
            {
                using (MySqlConnection connection = Conexao.Abrir())
                {
                    string sql = @"
                    INSERT INTO OficinaViaturas
                    (
                        Matricula,
                        Marca,
                        Modelo,
                        Ano,
                        Proprietario,
                        NIF,
                        Telefone,
                        Email,
                        Quilometragem,
                        Observacoes
                    )
                    VALUES
                    (
                        @Matricula,
                        @Marca,
                        @Modelo,
                        @Ano,
                        @Proprietario,
                        @NIF,
                        @Telefone,
                        @Email,
                        @Quilometragem,
                        @Observacoes
                    );";

                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                    {
                        PreencherParametrosViatura(command, matricula, ano, km);
                        command.ExecuteNonQuery();
                    }
                }

                AuditoriaService.Registar(
                    "Oficina",
                    "CRIAR VIATURA",
                    "Viatura externa criada | Matrícula: " + matricula);

                CarregarViaturas();
                LimparViatura();

                MessageBox.Show("Viatura registada com sucesso.");
            }
            catch (MySqlException ex)
            {
                // These three error numbers pick the duplicate-plate message; any other database
                // error shows its own text.
                MessageBox.Show(
                    ex.Number == 1062 || ex.Number == 2601 || ex.Number == 2627
                        ? "Já existe uma viatura de oficina com essa matrícula."
                        : "Erro ao registar viatura.\n\n" + ex.Message,
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// This updates the selected vehicle with the form values. The form stays filled after
        /// success.
        /// </summary>
        private void btnEditarViatura_Click(object sender, RoutedEventArgs e)
        {
            DataRowView row = gridViaturas.SelectedItem as DataRowView;

            if (row == null)
            {
                MessageBox.Show("Selecione uma viatura.");
                return;
            }

            string matricula = (txtMatricula.Text ?? string.Empty).Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(matricula))
            {
                MessageBox.Show("Informe a matrícula.");
                return;
            }

            int? ano = LerInteiroOpcional(txtAno.Text, "Ano");
            if (ano == int.MinValue) return;

            int? km = LerInteiroOpcional(txtQuilometragem.Text, "Quilometragem");
            if (km == int.MinValue) return;

            // The Id comes from the selected grid row, not from the form, so changing the plate in
            // the form updates that same vehicle.
            int id = Convert.ToInt32(row["Id"]);

            try
            {
                using (MySqlConnection connection = Conexao.Abrir())
                {
                    string sql = @"
                    UPDATE OficinaViaturas
                    SET
                        Matricula = @Matricula,
                        Marca = @Marca,
                        Modelo = @Modelo,
                        Ano = @Ano,
                        Proprietario = @Proprietario,
                        NIF = @NIF,
                        Telefone = @Telefone,
                        Email = @Email,
                        Quilometragem = @Quilometragem,
                        Observacoes = @Observacoes
                    WHERE Id = @Id;";

                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@Id", id);
                        PreencherParametrosViatura(command, matricula, ano, km);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (MySqlException ex)
            {
                // The same duplicate-key numbers as when registering: the plate already belongs to
                // another workshop vehicle.
                MessageBox.Show(
                    ex.Number == 1062 || ex.Number == 2601 || ex.Number == 2627
                        ? "Já existe uma viatura de oficina com essa matrícula."
                        : "Erro ao atualizar viatura.\n\n" + ex.Message,
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            AuditoriaService.Registar(
                "Oficina",
                "EDITAR VIATURA",
                "Viatura externa editada | ID: " + id + " | Matrícula: " + matricula);

            CarregarViaturas();

            MessageBox.Show("Viatura atualizada com sucesso.");
        }

        /// <summary>
        /// These are the parameters shared by the vehicle insert and update. Blank text fields
        /// become NULL through ValorOuDBNull, and the year and mileage become NULL when the parsed
        /// value is null. Ativo is not set here.
        /// </summary>
        private void PreencherParametrosViatura(
            MySqlCommand cmd,
            string matricula,
            int? ano,
            int? km)
        {
            cmd.Parameters.AddWithValue("@Matricula", matricula);
            cmd.Parameters.AddWithValue("@Marca", ValorOuDBNull(txtMarca.Text));
            cmd.Parameters.AddWithValue("@Modelo", ValorOuDBNull(txtModelo.Text));
            cmd.Parameters.AddWithValue("@Ano", ano.HasValue ? (object)ano.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@Proprietario", ValorOuDBNull(txtProprietario.Text));
            cmd.Parameters.AddWithValue("@NIF", ValorOuDBNull(txtNif.Text));
            cmd.Parameters.AddWithValue("@Telefone", ValorOuDBNull(txtTelefone.Text));
            cmd.Parameters.AddWithValue("@Email", ValorOuDBNull(txtEmail.Text));
            cmd.Parameters.AddWithValue("@Quilometragem", km.HasValue ? (object)km.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@Observacoes", ValorOuDBNull(txtObservacoesViatura.Text));
        }

        /// <summary>
        /// This deletes the vehicle after confirmation. The confirmation text warns that deletion
        /// only works when no jobs reference the vehicle, and any database error is reported with
        /// the same hint.
        /// </summary>
        private void btnEliminarViatura_Click(object sender, RoutedEventArgs e)
        {
            DataRowView row = gridViaturas.SelectedItem as DataRowView;

            if (row == null)
            {
                MessageBox.Show("Selecione uma viatura.");
                return;
            }

            int id = Convert.ToInt32(row["Id"]);
            string matricula = Convert.ToString(row["Matricula"]);

            MessageBoxResult confirmacao = MessageBox.Show(
                "Eliminar a viatura " + matricula + "?\n\n" +
                "Só será possível se não existirem manutenções associadas.",
                "Oficina",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmacao != MessageBoxResult.Yes)
                return;

            try
            {
                using (MySqlConnection connection = Conexao.Abrir())
                {
                    using (MySqlCommand command = new MySqlCommand(
                        "DELETE FROM OficinaViaturas WHERE Id = @Id;",
                        connection))
                    {
                        command.Parameters.AddWithValue("@Id", id);
                        command.ExecuteNonQuery();
                    }
                }

                AuditoriaService.Registar(
                    "Oficina",
                    "ELIMINAR VIATURA",
                    "Viatura externa eliminada | Matrícula: " + matricula);

                CarregarViaturas();
                LimparViatura();
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível eliminar esta viatura.\n\n" +
                    "Confirme se existem manutenções associadas.\n\n" +
                    ex.Message,
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// This copies the selected vehicle into the form. The year and mileage go through
        /// ConverterTexto so that NULL shows as an empty box.
        /// </summary>
        private void gridViaturas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView row = gridViaturas.SelectedItem as DataRowView;

            if (row == null)
                return;

            txtMatricula.Text = Convert.ToString(row["Matricula"]);
            txtMarca.Text = Convert.ToString(row["Marca"]);
            txtModelo.Text = Convert.ToString(row["Modelo"]);
            txtAno.Text = ConverterTexto(row["Ano"]);
            txtProprietario.Text = Convert.ToString(row["Proprietario"]);
            txtNif.Text = Convert.ToString(row["NIF"]);
            txtTelefone.Text = Convert.ToString(row["Telefone"]);
            txtEmail.Text = Convert.ToString(row["Email"]);
            txtQuilometragem.Text = ConverterTexto(row["Quilometragem"]);
            txtObservacoesViatura.Text = Convert.ToString(row["Observacoes"]);
        }

        /// <summary>
        /// The vehicle grid is filtered again on every keystroke in its search box.
        /// </summary>
        private void txtPesquisarViatura_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltroViaturas();
        }

        /// <summary>
        /// This searches plate, make, model and owner with LIKE '%text%' on DefaultView and binds
        /// the grid again. No parentheses are needed because the clauses are only joined by OR.
        /// EscaparFiltro keeps quotes and wildcards in the search from changing the filter
        /// expression.
        /// </summary>
        private void AplicarFiltroViaturas()
        {
            if (tabelaViaturas == null || gridViaturas == null) return;

            string texto = EscaparFiltro(txtPesquisarViatura == null
                ? string.Empty : txtPesquisarViatura.Text);

            tabelaViaturas.DefaultView.RowFilter = string.IsNullOrWhiteSpace(texto)
                ? string.Empty
                : "Matricula LIKE '%" + texto + "%' OR " +
                  "Marca LIKE '%" + texto + "%' OR " +
                  "Modelo LIKE '%" + texto + "%' OR " +
                  "Proprietario LIKE '%" + texto + "%'";

            gridViaturas.ItemsSource = tabelaViaturas.DefaultView;
        }

        #region Manutenções

        /// <summary>
        /// Any change to the three value boxes refreshes the displayed total.
        /// </summary>
        private void ValoresManutencao_TextChanged(object sender, TextChangedEventArgs e)
        {
            AtualizarTotalManutencao();
        }

        /// <summary>
        /// This adds parts, labour and other values as typed, reading invalid input as zero.
        /// Example: 70 + 45,5 + 0 shows 115.50 in the current culture's N2 format followed by a
        /// euro sign. The total is for display only, and the job saves never read this box.
        /// </summary>
        private void AtualizarTotalManutencao()
        {
            if (txtTotalManutencao == null)
                return;

            decimal pecas = LerDecimalSilencioso(txtValorPecas == null ? null : txtValorPecas.Text);
            decimal maoObra = LerDecimalSilencioso(txtValorMaoObra == null ? null : txtValorMaoObra.Text);
            decimal outros = LerDecimalSilencioso(txtValorOutros == null ? null : txtValorOutros.Text);

            txtTotalManutencao.Text = (pecas + maoObra + outros).ToString("N2") + " €";
        }

        /// <summary>
        /// This parses without showing messages, for the live totals; blank or unparsable text
        /// gives 0. It first tries the current culture with the style that FormatoNumero.Estilo
        /// returns for the text. It then retries with commas turned into dots under the invariant
        /// culture, so '12,5' becomes '12.5', which is 12.5.
        /// </summary>
        private static decimal LerDecimalSilencioso(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return 0m;

            if (decimal.TryParse(
                texto.Trim(),
                FormatoNumero.Estilo(texto),
                CultureInfo.CurrentCulture,
                out decimal resultado))
            {
                return resultado;
            }

            string textoPonto = texto.Trim().Replace(",", ".");

            if (decimal.TryParse(
                textoPonto,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out resultado))
            {
                return resultado;
            }

            return 0m;
        }

        /// <summary>
        /// Picking a vehicle for a job also shows that vehicle's job history.
        /// </summary>
        private void cmbViaturaManutencao_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarHistoricoViaturaSelecionada();
        }

        /// <summary>
        /// This shows a summary for the vehicle in the job combo and narrows the job grid to that
        /// vehicle. With no vehicle selected it shows a prompt and a zero total instead. The null
        /// checks cover calls made while the window is still being built.
        /// </summary>
        private void AtualizarHistoricoViaturaSelecionada()
        {
            if (txtResumoHistorico == null || txtTotalHistorico == null)
                return;

            if (cmbViaturaManutencao == null || cmbViaturaManutencao.SelectedValue == null)
            {
                txtResumoHistorico.Text = "Selecione uma viatura para ver o histórico.";
                txtTotalHistorico.Text = "0,00 €";
                return;
            }

            int viaturaId = Convert.ToInt32(cmbViaturaManutencao.SelectedValue);

            int totalIntervencoes = 0;
            int abertas = 0;
            decimal totalValor = 0m;

            using (MySqlConnection connection = Conexao.Abrir())
            {
                // The query returns one aggregate row over the vehicle's jobs: the job count, how
                // many have status 'Aberta' or 'Em curso', and the sum of ValorTotal, which IFNULL
                // turns into 0 when there are no jobs.
                string sqlResumo = @"
                SELECT
                    COUNT(*) AS TotalIntervencoes,
                    SUM(CASE
                            WHEN Estado IN (N'Aberta', N'Em curso')
                            THEN 1 ELSE 0
                        END) AS Abertas,
                    IFNULL(SUM(ValorTotal), 0) AS TotalValor
                FROM OficinaManutencoes
                WHERE OficinaViaturaId = @ViaturaId;";

                using (MySqlCommand command = new MySqlCommand(sqlResumo, connection))
                {
                    command.Parameters.AddWithValue("@ViaturaId", viaturaId);

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            totalIntervencoes = Convert.ToInt32(reader["TotalIntervencoes"]);
                            // Over zero jobs COUNT gives 0 but SUM gives NULL, so Abertas needs
                            // the DBNull check. TotalValor is already covered by IFNULL.
                            abertas = reader["Abertas"] == DBNull.Value
                                ? 0 : Convert.ToInt32(reader["Abertas"]);
                            totalValor = Convert.ToDecimal(reader["TotalValor"]);
                        }
                    }
                }
            }

            txtResumoHistorico.Text = "Intervenções: " + totalIntervencoes +
                " | Em aberto: " + abertas;

            txtTotalHistorico.Text = totalValor.ToString("N2") + " €";

            // This replaces the job grid's filter with the vehicle condition alone, dropping any
            // search text until the search box changes again.
            if (tabelaManutencoes != null)
            {
                tabelaManutencoes.DefaultView.RowFilter =
                    "OficinaViaturaId = " + viaturaId;

                gridManutencoes.ItemsSource = tabelaManutencoes.DefaultView;
            }
        }

        private void MostrarTodasManutencoes()
        {
            if (tabelaManutencoes == null)
                return;

            AplicarFiltroManutencoes();
        }

        /// <summary>
        /// A new job starts from a cleared form; saving then inserts it.
        /// </summary>
        private void btnNovaManutencao_Click(object sender, RoutedEventArgs e)
        {
            LimparManutencao();
        }

        /// <summary>
        /// This resets the job form. Clearing the vehicle combo makes the history show its prompt.
        /// The entry date goes back to today, the exit date is emptied, and the three values reset
        /// to 0, so the total reads 0.00.
        /// </summary>
        private void LimparManutencao()
        {
            gridManutencoes.SelectedItem = null;

            cmbViaturaManutencao.SelectedIndex = -1;
            dpDataEntrada.SelectedDate = DateTime.Today;
            dpDataSaida.SelectedDate = null;
            txtTipoManutencao.Clear();
            cmbEstadoManutencao.SelectedIndex = 0;
            txtKmManutencao.Clear();
            txtValorPecas.Text = "0";
            txtValorMaoObra.Text = "0";
            txtValorOutros.Text = "0";
            txtDescricaoManutencao.Clear();
            txtObservacoesManutencao.Clear();

            AtualizarTotalManutencao();
            AtualizarHistoricoViaturaSelecionada();
        }

        /// <summary>
        /// This checks the vehicle, the entry date, the type, the optional mileage and the three
        /// non-negative values, and any failure stops with a message. Blank value boxes count as 0
        /// through LerDecimal. The status is the text of the selected combo item, or empty if none
        /// is selected.
        /// </summary>
        private void btnGuardarManutencao_Click(object sender, RoutedEventArgs e)
        {
            if (cmbViaturaManutencao.SelectedValue == null)
            {
                MessageBox.Show("Selecione a viatura.");
                return;
            }

            if (dpDataEntrada.SelectedDate == null)
            {
                MessageBox.Show("Informe a data de entrada.");
                return;
            }

            string tipo = (txtTipoManutencao.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(tipo))
            {
                MessageBox.Show("Informe o tipo de manutenção.");
                return;
            }

            int? km = LerInteiroOpcional(txtKmManutencao.Text, "Quilometragem");
            if (km == int.MinValue) return;

            decimal? pecas = LerDecimal(txtValorPecas.Text, "Valor de peças");
            decimal? maoObra = LerDecimal(txtValorMaoObra.Text, "Valor de mão de obra");
            decimal? outros = LerDecimal(txtValorOutros.Text, "Outros valores");

            if (!pecas.HasValue || !maoObra.HasValue || !outros.HasValue)
                return;

            string estado = ObterComboTexto(cmbEstadoManutencao);

            try
            {
                using (MySqlConnection connection = Conexao.Abrir())
                {
                    string sql = @"
                    INSERT INTO OficinaManutencoes
                    (
                        OficinaViaturaId,
                        DataEntrada,
                        DataSaida,
                        Quilometragem,
                        Tipo,
                        Descricao,
                        Estado,
                        ValorPecas,
                        ValorMaoObra,
                        ValorOutros,
                        Observacoes
                    )
                    VALUES
                    (
                        @OficinaViaturaId,
                        @DataEntrada,
                        @DataSaida,
                        @Quilometragem,
                        @Tipo,
                        @Descricao,
                        @Estado,
                        @ValorPecas,
                        @ValorMaoObra,
                        @ValorOutros,
                        @Observacoes
                    );";

                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                    {
                        PreencherParametrosManutencao(command,
                            Convert.ToInt32(cmbViaturaManutencao.SelectedValue),
                            tipo, estado, km, pecas.Value, maoObra.Value, outros.Value);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível guardar a manutenção.\n\n" + ex.Message,
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // This is computed here only for the audit text; for example, 70 + 45.50 + 0 = 115.50.
            decimal total = pecas.Value + maoObra.Value + outros.Value;

            AuditoriaService.Registar(
                "Oficina",
                "CRIAR MANUTENÇÃO",
                "Manutenção criada | Viatura: " + cmbViaturaManutencao.Text +
                " | Tipo: " + tipo +
                " | Total: " + total.ToString("N2") + " €");

            // Jobs and the parts panel's job combo are reloaded so the new job appears in both,
            // and then the form is cleared.
            CarregarManutencoes();
            CarregarComboManutencoes();
            LimparManutencao();
            AtualizarTotalManutencao();

            AtualizarTotalManutencao();
            MessageBox.Show("Manutenção registada com sucesso.");
        }

        /// <summary>
        /// This uses the same checks as creating a job, applied to the job selected in the grid,
        /// and the vehicle can be changed. The form stays filled after success, and the history is
        /// refreshed for the vehicle in the combo.
        /// </summary>
        private void btnEditarManutencao_Click(object sender, RoutedEventArgs e)
        {
            DataRowView row = gridManutencoes.SelectedItem as DataRowView;

            if (row == null)
            {
                MessageBox.Show("Selecione uma manutenção.");
                return;
            }

            if (cmbViaturaManutencao.SelectedValue == null ||
                dpDataEntrada.SelectedDate == null)
            {
                MessageBox.Show("Preencha a viatura e a data de entrada.");
                return;
            }

            string tipo = (txtTipoManutencao.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(tipo))
            {
                MessageBox.Show("Informe o tipo de manutenção.");
                return;
            }

            int? km = LerInteiroOpcional(txtKmManutencao.Text, "Quilometragem");
            if (km == int.MinValue) return;

            decimal? pecas = LerDecimal(txtValorPecas.Text, "Valor de peças");
            decimal? maoObra = LerDecimal(txtValorMaoObra.Text, "Valor de mão de obra");
            decimal? outros = LerDecimal(txtValorOutros.Text, "Outros valores");

            if (!pecas.HasValue || !maoObra.HasValue || !outros.HasValue)
                return;

            // The Id comes from the grid row read at the start of the handler, not from the form.
            int id = Convert.ToInt32(row["Id"]);
            string estado = ObterComboTexto(cmbEstadoManutencao);

            try
            {
                using (MySqlConnection connection = Conexao.Abrir())
                {
                    string sql = @"
                    UPDATE OficinaManutencoes
                    SET
                        OficinaViaturaId = @OficinaViaturaId,
                        DataEntrada = @DataEntrada,
                        DataSaida = @DataSaida,
                        Quilometragem = @Quilometragem,
                        Tipo = @Tipo,
                        Descricao = @Descricao,
                        Estado = @Estado,
                        ValorPecas = @ValorPecas,
                        ValorMaoObra = @ValorMaoObra,
                        ValorOutros = @ValorOutros,
                        Observacoes = @Observacoes
                    WHERE Id = @Id;";

                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@Id", id);

                        PreencherParametrosManutencao(command,
                            Convert.ToInt32(cmbViaturaManutencao.SelectedValue),
                            tipo, estado, km, pecas.Value, maoObra.Value, outros.Value);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível atualizar a manutenção.\n\n" + ex.Message,
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            AuditoriaService.Registar(
                "Oficina",
                "EDITAR MANUTENÇÃO",
                "Manutenção editada | ID: " + id + " | Viatura: " + cmbViaturaManutencao.Text);

            CarregarManutencoes();
            CarregarComboManutencoes();
            AtualizarHistoricoViaturaSelecionada();
            AtualizarTotalManutencao();

            MessageBox.Show("Manutenção atualizada com sucesso.");
        }



        /// <summary>
        /// This books a job as revenue. The job must be selected, must not already be flagged
        /// Faturada, and must have ValorTotal above zero, and the user must confirm. The database
        /// work is one transaction, so the Financeiro row and the Faturada flag are written
        /// together or not at all.
        /// </summary>
        private void btnFaturarManutencao_Click(
    object sender,
    RoutedEventArgs e)
        {
            DataRowView rowSelecionada =
                gridManutencoes.SelectedItem as DataRowView;

            if (rowSelecionada == null)
            {
                MessageBox.Show(
                    "Selecione a manutenção que pretende faturar.",
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            int manutencaoId =
                Convert.ToInt32(rowSelecionada["Id"]);

            // A missing column or a NULL flag counts as not yet billed. The count inside the
            // transaction still refuses a second booking.
            bool jaFaturada =
                rowSelecionada.Row.Table.Columns.Contains("Faturada") &&
                rowSelecionada["Faturada"] != DBNull.Value &&
                Convert.ToBoolean(rowSelecionada["Faturada"]);

            if (jaFaturada)
            {
                MessageBox.Show(
                    "Esta manutenção já foi enviada para o Financeiro.",
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // A NULL total counts as 0 and is then refused by the check below.
            decimal valorTotal =
                rowSelecionada["ValorTotal"] == DBNull.Value
                    ? 0m
                    : Convert.ToDecimal(
                        rowSelecionada["ValorTotal"]);

            if (valorTotal <= 0)
            {
                MessageBox.Show(
                    "A manutenção tem de ter um valor total superior a zero.",
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            string matricula =
                Convert.ToString(rowSelecionada["Matricula"]);

            string tipo =
                Convert.ToString(rowSelecionada["Tipo"]);

            MessageBoxResult confirmacao =
                MessageBox.Show(
                    "Enviar esta manutenção para o Financeiro?\n\n" +
                    "Matrícula: " + matricula + "\n" +
                    "Valor: " + valorTotal.ToString("N2") + " €\n" +
                    "Origem: Oficina",
                    "Faturar manutenção",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

            if (confirmacao != MessageBoxResult.Yes)
                return;

            try
            {
                using (MySqlConnection connection =
                    Conexao.Abrir())
                {
                    using (MySqlTransaction transaction =
                        connection.BeginTransaction())
                    {
                        try
                        {
                            // Inside the transaction, this counts the Financeiro rows already
                            // linked to this job. Any match means the job was booked before, even
                            // if the loaded row still shows it as unbilled.
                            string sqlVerificar = @"
                            SELECT COUNT(*)
                            FROM Financeiro
                            WHERE OficinaManutencaoId = @ManutencaoId;";

                            using (MySqlCommand commandVerificar =
                                new MySqlCommand(
                                    sqlVerificar,
                                    connection,
                                    transaction))
                            {
                                commandVerificar
                                    .Parameters.Add("@ManutencaoId", MySqlDbType.Int32)
                                    .Value = manutencaoId;

                                int jaExiste =
                                    Convert.ToInt32(
                                        commandVerificar.ExecuteScalar());

                                // The rollback ends the transaction before returning. This early
                                // return skips both the audit entry and the reload.
                                if (jaExiste > 0)
                                {
                                    transaction.Rollback();

                                    MessageBox.Show(
                                        "Já existe um lançamento financeiro para esta manutenção.",
                                        "Oficina",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Information);

                                    return;
                                }
                            }

                            // The inserted row is a Receita dated today by the server, with a
                            // fixed category and origin, no route, and the job Id that links it
                            // back, which is what the count above looks for.
                            string sqlInserir = @"
                            INSERT INTO Financeiro
                            (
                                Tipo,
                                Descricao,
                                Valor,
                                DataLancamento,
                                Categoria,
                                Origem,
                                RotaId,
                                OficinaManutencaoId
                            )
                            VALUES
                            (
                                N'Receita',
                                @Descricao,
                                @Valor,
                                CURDATE(),
                                N'Manutenção/Reparação',
                                N'Oficina',
                                NULL,
                                @ManutencaoId
                            );";

                            using (MySqlCommand commandInserir =
                                new MySqlCommand(
                                    sqlInserir,
                                    connection,
                                    transaction))
                            {
                                // The description is 'Oficina - ' + plate + ' - ' + type, with
                                // 'Manutenção' used when the type is blank.
                                commandInserir
                                    .Parameters.Add(
                                        "@Descricao",
                                        MySqlDbType.VarChar,
                                        300)
                                    .Value =
                                        "Oficina - " +
                                        matricula +
                                        " - " +
                                        (string.IsNullOrWhiteSpace(tipo)
                                            ? "Manutenção"
                                            : tipo);

                                MySqlParameter parametroValor =
                                    commandInserir
                                        .Parameters.Add(
                                            "@Valor",
                                            MySqlDbType.Decimal);

                                // The amount is declared as a decimal with 18 digits, 2 of them
                                // after the point.
                                parametroValor.Precision = 18;
                                parametroValor.Scale = 2;
                                parametroValor.Value = valorTotal;

                                commandInserir
                                    .Parameters.Add("@ManutencaoId", MySqlDbType.Int32)
                                    .Value = manutencaoId;

                                commandInserir.ExecuteNonQuery();
                            }

                            // The job is marked billed with the server's current date and time, in
                            // the same transaction as the insert.
                            string sqlAtualizar = @"
                            UPDATE OficinaManutencoes
                            SET
                                Faturada = 1,
                                DataFaturacao = NOW()
                            WHERE Id = @Id;";

                            using (MySqlCommand commandAtualizar =
                                new MySqlCommand(
                                    sqlAtualizar,
                                    connection,
                                    transaction))
                            {
                                commandAtualizar
                                    .Parameters.Add("@Id", MySqlDbType.Int32)
                                    .Value = manutencaoId;

                                commandAtualizar.ExecuteNonQuery();
                            }

                            transaction.Commit();
                        }
                        catch
                        {
                            // The rollback is wrapped in its own try so that a failure while
                            // rolling back cannot hide the original exception. That original
                            // exception is rethrown to the catch below, which shows it.
                            try
                            {
                                transaction.Rollback();
                            }
                            catch
                            {
                            }

                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível faturar a manutenção.\n\n" + ex.Message,
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            // The audit entry and the reload run only after a successful commit. The reload
            // refreshes the Faturada flag shown for the job.
            AuditoriaService.Registar(
                "Oficina",
                "FATURAR",
                "Manutenção enviada para Financeiro | ID: " +
                manutencaoId +
                " | Matrícula: " + matricula +
                " | Valor: " +
                valorTotal.ToString("N2") +
                " € | Origem: Oficina");

            CarregarManutencoes();
            CarregarComboManutencoes();

            MessageBox.Show(
                "Manutenção enviada para o Financeiro com sucesso.",
                "Oficina",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// This exports the selected job's sheet to PDF by printing to the PDF printer with
        /// print-to-file enabled. The file is chosen first, then the printer is looked up, and the
        /// header and part rows are fetched before printing. Example: plate 'AB-12-CD' and Id 15
        /// give 'Folha_Obra_AB_12_CD_15.pdf'.
        /// </summary>
        private void btnFolhaObraPdf_Click(object sender, RoutedEventArgs e)
        {
            DataRowView linha = gridManutencoes.SelectedItem as DataRowView;

            if (linha == null)
            {
                MessageBox.Show("Selecione a manutenção para gerar a folha de obra.");
                return;
            }

            int id = Convert.ToInt32(linha["Id"]);

            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.Title = "Guardar folha de obra";
            saveDialog.Filter = "Documento PDF (*.pdf)|*.pdf";
            saveDialog.FileName = "Folha_Obra_" +
                Convert.ToString(linha["Matricula"]).Replace("-", "_") + "_" + id + ".pdf";

            if (saveDialog.ShowDialog() != true) return;

            string printer = EncontrarMicrosoftPrintToPdf();
            if (string.IsNullOrWhiteSpace(printer))
            {
                MessageBox.Show("Não foi encontrada a impressora 'Microsoft Print to PDF'.");
                return;
            }

            try
            {
                // A job deleted since the grid was loaded has no header row, and the handler then
                // returns without a message.
                DataTable cab = ObterCabecalhoFolhaObra(id);
                DataTable pecas = ObterPecasFolhaObra(id);
                if (cab.Rows.Count == 0) return;
                DataRow r = cab.Rows[0];
                // These live outside the PrintPage handler so they persist across pages. indice is
                // the next part row to draw, and primeira says whether the vehicle block still has
                // to be printed. Passing them by ref lets each page continue where the previous
                // one stopped.
                int indice = 0;
                bool primeira = true;
                using (PrintDocument doc = new PrintDocument())
                {
                    doc.DocumentName = "Folha de Obra - CALLETRO";
                    doc.PrinterSettings.PrinterName = printer;
                    doc.PrinterSettings.PrintToFile = true;
                    doc.PrinterSettings.PrintFileName = saveDialog.FileName;
                    // Margins are in hundredths of an inch, so 45 means 0.45 inch on each side.
                    // MarginBounds in the page handler is the page minus these margins.
                    doc.DefaultPageSettings.Margins = new Margins(45, 45, 45, 45);
                    doc.PrintPage += (s, a) => ImprimirFolhaObra(a, r, pecas, ref indice, ref primeira);
                    // Print keeps raising PrintPage for as long as the handler sets HasMorePages
                    // to true.
                    doc.Print();
                }
                AuditoriaService.Registar("Oficina", "FOLHA DE OBRA PDF", "Folha de obra exportada | Manutenção ID: " + id + " | Matrícula: " + Convert.ToString(r["Matricula"]) + " | Total: " + Convert.ToDecimal(r["ValorTotal"]).ToString("N2") + " €");
                MessageBox.Show("Folha de obra exportada com sucesso.");
            }
            catch (Exception ex) { MessageBox.Show("Não foi possível gerar a folha de obra.\n\n" + ex.Message); }
        }

        /// <summary>
        /// This returns the installed printer whose name matches the PDF printer name ignoring
        /// case, or an empty string, which the caller treats as not found.
        /// </summary>
        private static string EncontrarMicrosoftPrintToPdf()
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
                if (string.Equals(printer, "Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase)) return printer;
            return string.Empty;
        }

        /// <summary>
        /// This fetches one row holding the job and its vehicle's owner and contact data for the
        /// sheet's header and totals. It is empty if the Id no longer exists.
        /// </summary>
        private DataTable ObterCabecalhoFolhaObra(int id)
        {
            using (MySqlConnection c = Conexao.Abrir())
            using (MySqlDataAdapter a = new MySqlDataAdapter(@"
                SELECT M.Id,V.Matricula,V.Marca,V.Modelo,V.Ano,V.Proprietario,V.NIF,V.Telefone,V.Email,
                       M.DataEntrada,M.DataSaida,M.Quilometragem,M.Tipo,M.Descricao,M.Estado,
                       M.ValorPecas,M.ValorMaoObra,M.ValorOutros,M.ValorTotal,M.Observacoes
                FROM OficinaManutencoes M
                INNER JOIN OficinaViaturas V ON V.Id=M.OficinaViaturaId
                WHERE M.Id=@Id;", c))
            {
                a.SelectCommand.Parameters.AddWithValue("@Id", id);
                DataTable dt = new DataTable(); a.Fill(dt); return dt;
            }
        }

        /// <summary>
        /// This fetches the job's lines in Id order, with TotalLinha computed by the query.
        /// </summary>
        private DataTable ObterPecasFolhaObra(int id)
        {
            using (MySqlConnection c = Conexao.Abrir())
            using (MySqlDataAdapter a = new MySqlDataAdapter(@"
                SELECT Referencia,Descricao,Quantidade,PrecoUnitario,(Quantidade * PrecoUnitario) AS TotalLinha
                FROM OficinaManutencaoPecas
                WHERE OficinaManutencaoId=@Id ORDER BY Id;", c))
            {
                a.SelectCommand.Parameters.AddWithValue("@Id", id);
                DataTable dt = new DataTable(); a.Fill(dt); return dt;
            }
        }

        /// <summary>
        /// This draws one page. The title and job number appear on every page; the vehicle data,
        /// dates, description box and parts heading appear only on the first, and later pages get a
        /// continuation heading instead. Table rows are drawn from indice onward. When the next row
        /// would enter the reserved bottom area, it sets HasMorePages, clears primeira and returns.
        /// Totals, notes and the issue time are drawn only on the page where the rows run out.
        /// </summary>
        private static void ImprimirFolhaObra(System.Drawing.Printing.PrintPageEventArgs e, DataRow m, DataTable pecas, ref int indice, ref bool primeira) {
            Graphics g = e.Graphics; Rectangle area = e.MarginBounds;
            using (Font titulo = new Font("Segoe UI", 17, System.Drawing.FontStyle.Bold), secao = new Font("Segoe UI", 11, System.Drawing.FontStyle.Bold), normal = new Font("Segoe UI", 9), pequeno = new Font("Segoe UI", 8), bold = new Font("Segoe UI", 9, System.Drawing.FontStyle.Bold))
            using (Pen pen = new Pen(System.Drawing.Color.LightGray)) {
                float y = area.Top;
                g.DrawString("CALLETRO - FOLHA DE OBRA", titulo, System.Drawing.Brushes.Black, area.Left, y);
                // The job number starts 90 units left of the right margin so it sits near the
                // right edge.
                g.DrawString("N.º " + m["Id"]?.ToString(), bold, System.Drawing.Brushes.Black, area.Right - 90, y + 5); y+=38;
                if (primeira) {
                    LinhaFolha(g, bold, normal, area.Left, ref y, "Viatura:", TextoFolha(m["Matricula"]) + " | " + TextoFolha(m["Marca"]) + " " + TextoFolha(m["Modelo"]));
                    LinhaFolha(g, bold, normal, area.Left, ref y, "Proprietário:", TextoFolha(m["Proprietario"]));
                    LinhaFolha(g, bold, normal, area.Left, ref y, "Contacto:", TextoFolha(m["Telefone"]) + " | " + TextoFolha(m["Email"]));
                    LinhaFolha(g, bold, normal, area.Left, ref y, "Entrada / Saída:", DataFolha(m["DataEntrada"]) + " / " + DataFolha(m["DataSaida"]));
                    LinhaFolha(g, bold, normal, area.Left, ref y, "Quilómetros:", TextoFolha(m["Quilometragem"]));
                    LinhaFolha(g, bold, normal, area.Left, ref y, "Tipo / Estado:", TextoFolha(m["Tipo"]) + " / " + TextoFolha(m["Estado"]));
                    y+=8; g.DrawString("Trabalhos realizados", secao, System.Drawing.Brushes.Black, area.Left, y); y+=22;
                    // The description gets a fixed box 55 units high and is laid out inside it
                    // with 6 units of padding.
                    RectangleF caixa = new RectangleF(area.Left, y, area.Width, 55); g.DrawRectangle(pen, caixa.X, caixa.Y, caixa.Width, caixa.Height);
                    g.DrawString(TextoFolha(m["Descricao"]), normal, System.Drawing.Brushes.Black, new RectangleF(caixa.X + 6, caixa.Y + 6, caixa.Width - 12, caixa.Height - 12));
                    // y moves down 70, past the 55-unit box, leaving a 15-unit gap before the
                    // parts heading.
                    y+=70; g.DrawString("Peças / Material", secao, System.Drawing.Brushes.Black, area.Left, y); y+=22;
                } else { g.DrawString("Peças / Material - continuação", secao, System.Drawing.Brushes.Black, area.Left, y); y+=22; }
                // The column widths add up to 85 + 250 + 60 + 85 + 90 = 570 units from the left
                // margin. The 24-unit header row is drawn again on every page.
                float[] l = {85,250,60,85,90}; string[] cab = {"Referência","Descrição","Qtd.","Preço","Total"}; float x=area.Left;
                for(int i=0;i<cab.Length;i++){RectangleF c=new RectangleF(x,y,l[i],24); g.FillRectangle(System.Drawing.Brushes.Gainsboro,c); g.DrawRectangle(pen,c.X,c.Y,c.Width,c.Height); g.DrawString(cab[i],bold,System.Drawing.Brushes.Black,c.X+3,c.Y+4); x+=l[i];} y+=24;
                while(indice < pecas.Rows.Count){
                    // A row is 26 units high, and the bottom 145 units of the margin area are kept
                    // free for the totals. Example: with area.Bottom at 1000, a row starting at y
                    // = 829 fits (829 + 26 = 855), but a row starting at y = 830 does not and
                    // moves to the next page.
                    if(y+26>area.Bottom-145){e.HasMorePages=true;primeira=false;return;}
                    DataRow row = pecas.Rows[indice];
                    // Quantity and prices use N2, so a quantity of 2 prints as 2.00. Text cells
                    // print '-' when blank.
                    string[] valores= {TextoFolha(row["Referencia"]),TextoFolha(row["Descricao"]),Convert.ToDecimal(row["Quantidade"]).ToString("N2"),Convert.ToDecimal(row["PrecoUnitario"]).ToString("N2") + " €",Convert.ToDecimal(row["TotalLinha"]).ToString("N2") + " €"};
                    x=area.Left;for(int i=0;i<valores.Length;i++){RectangleF c=new RectangleF(x,y,l[i],26);g.DrawRectangle(pen,c.X,c.Y,c.Width,c.Height);g.DrawString(valores[i],pequeno,System.Drawing.Brushes.Black,new RectangleF(c.X+3,c.Y+5,c.Width-6,c.Height-6));x+=l[i];} y+=26; indice++;
                }
                // The totals block starts 250 units left of the right margin, with labels there
                // and amounts 130 units further right.
                y+=18; float direita=area.Right-250;
                ValorFolha(g,normal,bold,direita,ref y,"Peças / Material:",Convert.ToDecimal(m["ValorPecas"]));
                ValorFolha(g,normal,bold,direita,ref y,"Mão de obra:",Convert.ToDecimal(m["ValorMaoObra"]));
                ValorFolha(g,normal,bold,direita,ref y,"Outros:",Convert.ToDecimal(m["ValorOutros"]));
                y+=3; ValorFolha(g,secao,secao,direita,ref y,"TOTAL:",Convert.ToDecimal(m["ValorTotal"]));
                y+=15; g.DrawString("Observações: " + TextoFolha(m["Observacoes"]),pequeno,System.Drawing.Brushes.DimGray,new RectangleF(area.Left,y,area.Width,40));
                // The issue time is the moment the page is drawn, printed 15 units above the
                // bottom margin.
                g.DrawString("Emitido em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"),pequeno,System.Drawing.Brushes.DimGray,area.Left,area.Bottom-15);
                // This is reached only after every row has been drawn, so printing ends here.
                e.HasMorePages=false;
            }
        }
        /// <summary>
        /// This draws a label, then its value 115 units to the right, then moves y down one 21-unit
        /// line.
        /// </summary>
        private static void LinhaFolha(Graphics g,Font f1,Font f2,float x,ref float y,string titulo,string texto){g.DrawString(titulo,f1,System.Drawing.Brushes.Black,x,y);g.DrawString(texto,f2,System.Drawing.Brushes.Black,x+115,y);y+=21;}
        /// <summary>
        /// Amounts use the same layout, with the value 130 units to the right in N2 plus a euro
        /// sign.
        /// </summary>
        private static void ValorFolha(Graphics g,Font f1,Font f2,float x,ref float y,string titulo,decimal valor){g.DrawString(titulo,f1,System.Drawing.Brushes.Black,x,y);g.DrawString(valor.ToString("N2") + " €",f2,System.Drawing.Brushes.Black,x+130,y);y+=21;}
        /// <summary>
        /// A missing date prints as '-'; otherwise the date prints as day/month/year.
        /// </summary>
        private static string DataFolha(object v)=>v==null||v==DBNull.Value?"-":Convert.ToDateTime(v).ToString("dd/MM/yyyy");
        /// <summary>
        /// NULL, null or whitespace prints as '-' so that empty fields are visible on the sheet.
        /// </summary>
        private static string TextoFolha(object v){if(v==null||v==DBNull.Value)return "-";string t=Convert.ToString(v);return string.IsNullOrWhiteSpace(t)?"-":t;}

        /// <summary>
        /// These are the parameters shared by the job insert and update. The precondition is that
        /// dpDataEntrada has a date, which both callers check, because .Value would throw
        /// otherwise. Dates are cut to midnight, and blank mileage, description and notes become
        /// NULL.
        /// </summary>
        private void PreencherParametrosManutencao(
            MySqlCommand cmd,
            int viaturaId,
            string tipo,
            string estado,
            int? km,
            decimal pecas,
            decimal maoObra,
            decimal outros)
        {
            cmd.Parameters.AddWithValue("@OficinaViaturaId", viaturaId);
            cmd.Parameters.AddWithValue("@DataEntrada", dpDataEntrada.SelectedDate.Value.Date);
            cmd.Parameters.AddWithValue("@DataSaida",
                dpDataSaida.SelectedDate.HasValue
                    ? (object)dpDataSaida.SelectedDate.Value.Date : DBNull.Value);
            cmd.Parameters.AddWithValue("@Quilometragem",
                km.HasValue ? (object)km.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@Tipo", tipo);
            cmd.Parameters.AddWithValue("@Descricao", ValorOuDBNull(txtDescricaoManutencao.Text));
            cmd.Parameters.AddWithValue("@Estado", estado);
            cmd.Parameters.AddWithValue("@ValorPecas", pecas);
            cmd.Parameters.AddWithValue("@ValorMaoObra", maoObra);
            cmd.Parameters.AddWithValue("@ValorOutros", outros);
            cmd.Parameters.AddWithValue("@Observacoes", ValorOuDBNull(txtObservacoesManutencao.Text));
        }

        /// <summary>
        /// This deletes the selected job after confirmation, and a database refusal is shown with
        /// its message. Afterwards the jobs and the parts job combo are reloaded and the form is
        /// cleared.
        /// </summary>
        private void btnEliminarManutencao_Click(object sender, RoutedEventArgs e)
        {
            DataRowView row = gridManutencoes.SelectedItem as DataRowView;

            if (row == null)
            {
                MessageBox.Show("Selecione uma manutenção.");
                return;
            }

            int id = Convert.ToInt32(row["Id"]);

            MessageBoxResult confirmacao = MessageBox.Show(
                "Eliminar a manutenção selecionada?",
                "Oficina",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmacao != MessageBoxResult.Yes)
                return;

            try
            {
                using (MySqlConnection connection = Conexao.Abrir())
                {
                    using (MySqlCommand command = new MySqlCommand(
                        "DELETE FROM OficinaManutencoes WHERE Id = @Id;",
                        connection))
                    {
                        command.Parameters.AddWithValue("@Id", id);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível eliminar a manutenção.\n\n" + ex.Message,
                    "Oficina",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            AuditoriaService.Registar(
                "Oficina",
                "ELIMINAR MANUTENÇÃO",
                "Manutenção eliminada | ID: " + id);

            CarregarManutencoes();
            CarregarComboManutencoes();
            LimparManutencao();
        }

        /// <summary>
        /// This fills the job form from the grid row. When setting the vehicle combo changes the
        /// vehicle, its selection event refreshes the history and filters the grid to that vehicle.
        /// The status is matched by text, and the amounts show two decimals, so 45.5 becomes 45.50.
        /// </summary>
        private void gridManutencoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView row = gridManutencoes.SelectedItem as DataRowView;

            if (row == null)
                return;

            cmbViaturaManutencao.SelectedValue =
                Convert.ToInt32(row["OficinaViaturaId"]);

            dpDataEntrada.SelectedDate =
                row["DataEntrada"] == DBNull.Value
                    ? (DateTime?)null
                    : Convert.ToDateTime(row["DataEntrada"]);

            dpDataSaida.SelectedDate =
                row["DataSaida"] == DBNull.Value
                    ? (DateTime?)null
                    : Convert.ToDateTime(row["DataSaida"]);

            txtKmManutencao.Text =
                ConverterTexto(row["Quilometragem"]);

            txtTipoManutencao.Text =
                Convert.ToString(row["Tipo"]);

            SelecionarComboTexto(
                cmbEstadoManutencao,
                Convert.ToString(row["Estado"]));

            txtValorPecas.Text =
                Convert.ToDecimal(row["ValorPecas"]).ToString("0.00");

            txtValorMaoObra.Text =
                Convert.ToDecimal(row["ValorMaoObra"]).ToString("0.00");

            txtValorOutros.Text =
                Convert.ToDecimal(row["ValorOutros"]).ToString("0.00");

            txtDescricaoManutencao.Text =
                Convert.ToString(row["Descricao"]);

            txtObservacoesManutencao.Text =
                Convert.ToString(row["Observacoes"]);
        }

        /// <summary>
        /// The job grid is filtered again on every keystroke in its search box.
        /// </summary>
        private void txtPesquisarManutencao_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltroManutencoes();
        }

        /// <summary>
        /// This combines the vehicle selected in the job combo with the search over plate, type,
        /// status and description. When both are present they are joined by AND; otherwise
        /// whichever is present is used, or no filter at all. The search is parenthesised so its
        /// ORs stay together after the AND.
        /// </summary>
        private void AplicarFiltroManutencoes()
        {
            if (tabelaManutencoes == null || gridManutencoes == null)
                return;

            string texto = EscaparFiltro(txtPesquisarManutencao == null
                ? string.Empty : txtPesquisarManutencao.Text);

            string textoPesquisa = string.IsNullOrWhiteSpace(texto)
                ? string.Empty
                : "(Matricula LIKE '%" + texto + "%' OR " +
                  "Tipo LIKE '%" + texto + "%' OR " +
                  "Estado LIKE '%" + texto + "%' OR " +
                  "Descricao LIKE '%" + texto + "%')";

            string filtroViatura = string.Empty;

            if (cmbViaturaManutencao != null &&
                cmbViaturaManutencao.SelectedValue != null)
            {
                filtroViatura =
                    "OficinaViaturaId = " +
                    Convert.ToInt32(cmbViaturaManutencao.SelectedValue);
            }

            if (!string.IsNullOrWhiteSpace(textoPesquisa) &&
                !string.IsNullOrWhiteSpace(filtroViatura))
            {
                tabelaManutencoes.DefaultView.RowFilter =
                    filtroViatura + " AND " + textoPesquisa;
            }
            else if (!string.IsNullOrWhiteSpace(filtroViatura))
            {
                tabelaManutencoes.DefaultView.RowFilter = filtroViatura;
            }
            else
            {
                tabelaManutencoes.DefaultView.RowFilter = textoPesquisa;
            }

            gridManutencoes.ItemsSource = tabelaManutencoes.DefaultView;
        }
        #endregion

        /// <summary>
        /// Blank or whitespace text becomes DBNull, so the column stores NULL. Other text is stored
        /// trimmed, so '  912 ' is stored as '912'.
        /// </summary>
        private static object ValorOuDBNull(string texto)
        {
            return string.IsNullOrWhiteSpace(texto)
                ? (object)DBNull.Value
                : texto.Trim();
        }

        /// <summary>
        /// This returns an empty string for null or DBNull, and otherwise the value's string form.
        /// </summary>
        private static string ConverterTexto(object valor)
        {
            return valor == null || valor == DBNull.Value
                ? string.Empty
                : Convert.ToString(valor);
        }

        /// <summary>
        /// This escapes text for a DataView LIKE filter. A quote is doubled, and '[', '%' and '*'
        /// are wrapped in brackets so they match literally. '[' is replaced first; otherwise the
        /// brackets added around '%' and '*' would be escaped again. Example: 50% d'água becomes
        /// 50[%] d''água.
        /// </summary>
        private static string EscaparFiltro(string texto)
        {
            return (texto ?? string.Empty)
                .Trim()
                .Replace("'", "''")
                .Replace("[", "[[]")
                .Replace("%", "[%]")
                .Replace("*", "[*]");
        }

        /// <summary>
        /// This reads an optional non-negative integer. Blank input gives null, a valid value is
        /// returned as is, and invalid or negative text shows a message and returns int.MinValue, a
        /// marker the callers test for. Example: '120000' gives 120000, while '-5' and '12a' give
        /// the marker.
        /// </summary>
        private int? LerInteiroOpcional(string texto, string campo)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return null;

            if (!int.TryParse(texto.Trim(), out int resultado) ||
                resultado < 0)
            {
                MessageBox.Show(campo + " inválido.");
                return int.MinValue;
            }

            return resultado;
        }

        /// <summary>
        /// This reads a required non-negative amount, with blank input counting as 0. Parsing makes
        /// the same two attempts as LerDecimalSilencioso. On a parse failure or a negative value it
        /// shows a message naming the field and returns null; for example, '-3' returns null with
        /// the 'não pode ser negativo' message.
        /// </summary>
        private decimal? LerDecimal(string texto, string campo)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return 0m;

            if (!decimal.TryParse(
                texto.Trim(),
                FormatoNumero.Estilo(texto),
                CultureInfo.CurrentCulture,
                out decimal resultado))
            {
                string textoPonto = texto.Trim().Replace(",", ".");

                if (!decimal.TryParse(
                    textoPonto,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out resultado))
                {
                    MessageBox.Show(campo + " inválido.");
                    return null;
                }
            }

            if (resultado < 0)
            {
                MessageBox.Show(campo + " não pode ser negativo.");
                return null;
            }

            return resultado;
        }

        /// <summary>
        /// The status values are ComboBoxItem contents. This returns empty when nothing is selected
        /// or the selection is not a ComboBoxItem.
        /// </summary>
        private static string ObterComboTexto(ComboBox combo)
        {
            ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
            return item == null ? string.Empty : Convert.ToString(item.Content);
        }

        /// <summary>
        /// This selects the item whose content matches the text, ignoring case. When nothing
        /// matches, the selection is cleared instead of being left on the previous job's status.
        /// </summary>
        private static void SelecionarComboTexto(ComboBox combo, string texto)
        {
            foreach (object obj in combo.Items)
            {
                ComboBoxItem item = obj as ComboBoxItem;

                if (item != null &&
                    string.Equals(
                        Convert.ToString(item.Content),
                        texto,
                        StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            combo.SelectedIndex = -1;
        }
    }
}
