/*
 * Keeps vehicle inspection records in MySQL from a WPF window. A vehicle combo box and a grid are
 * filled from the database, and the form fields feed the insert and update commands. Selecting a
 * grid row copies its values back into the form. Each insert, update or delete runs in one
 * transaction together with the matching Financeiro expense row, which is created or updated when
 * the inspection value is above zero and deleted otherwise, so both tables change together or not
 * at all. The grid's DataView, narrowed by the plate search, is the source for the Excel export
 * through ClosedXML and for the PDF export, which prints through the Windows PDF printer with
 * GDI+.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using MySqlConnector;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace Transportadora_1
{
    public partial class InspecoesVeiculos : Window
    {
        public InspecoesVeiculos()
        {
            InitializeComponent();

            // Vehicles load before inspections, so the combo box already holds its DataView when a
            // grid row is first selected. SelecionarVeiculo returns without selecting anything if
            // that source is missing.
            CarregarVeiculos();
            CarregarInspecoes();
        }
        // =========================
        // CARREGAR COMBOBOX
        // VEÍCULOS
        // =========================
        private void CarregarVeiculos()
        {
            using MySqlConnection conexao =
                Conexao.Abrir();
            // The CONCAT text "Placa - Marca Modelo" is the format SelecionarVeiculo matches by
            // prefix. The save and edit handlers also copy it from cmbVeiculo.Text into the
            // Financeiro description and the audit text, so changing this format affects all
            // three.
            string sql = @"
                    SELECT 
                        Id,
                        CONCAT(Placa, ' - ', Marca, ' ', Modelo) AS Veiculo
                    FROM Veiculos
                    ORDER BY Placa";
            MySqlDataAdapter adapter =
                new MySqlDataAdapter(sql, conexao);
            DataTable dt =
                new DataTable();
            adapter.Fill(dt);
            // The combo box shows the Veiculo text, and SelectedValue yields the row's Id. The
            // save and edit commands pass that Id as @VeiculoId.
            cmbVeiculo.ItemsSource =
                dt.DefaultView;
            cmbVeiculo.DisplayMemberPath =
                "Veiculo";
            cmbVeiculo.SelectedValuePath =
                "Id";
        }

        // =========================
        // GRELHA
        // =========================
        private void CarregarInspecoes()
        {
            using MySqlConnection conexao =
                Conexao.Abrir();
            // The CASE is tested top to bottom. A NULL or zero value gives 'Sem custo' even if a
            // Financeiro row exists. A value of 50 with a Financeiro row pointing at this
            // inspection gives 'Lançado', and 50 with no such row gives 'Pendente'. The LEFT JOIN
            // keeps inspections without a Financeiro row, while the INNER JOIN drops inspections
            // whose VeiculoId matches no vehicle. Rows are ordered by earliest next inspection
            // first, with the newest Id first among equal dates.
            string sql = @"
                    SELECT 
                        I.Id,
                        V.Placa,
                        V.Marca,
                        V.Modelo,
                        I.DataInspecao,
                        I.ProximaInspecao,
                        I.Resultado,
                        I.ValorInspecao,
                        CASE
                            WHEN I.ValorInspecao IS NULL OR I.ValorInspecao <= 0 THEN N'Sem custo'
                            WHEN F.Id IS NOT NULL THEN N'Lançado'
                            ELSE N'Pendente'
                        END AS EstadoFinanceiro,
                        I.Observacoes
                    FROM InspecoesVeiculos I
                    INNER JOIN Veiculos V
                        ON I.VeiculoId = V.Id
                    LEFT JOIN Financeiro F
                        ON F.InspecaoVeiculoId = I.Id
                    ORDER BY I.ProximaInspecao ASC, I.Id DESC";
            MySqlDataAdapter adapter =
                new MySqlDataAdapter(sql, conexao);
            DataTable dt =
                new DataTable();
            adapter.Fill(dt);
            // The search filter, the selection handler and both exports read rows back from this
            // DataView as DataRowView, so ItemsSource has to stay a DataView.
            gridInspecoes.ItemsSource =
                dt.DefaultView;
        }

        // =========================
        // NOVO
        // =========================
        private void btnNovo_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Puts the form into a blank new-record state: no vehicle, today as the inspection
            // date, no next date, no result, and empty value and notes. The save and delete
            // handlers also call it with null arguments, which works because neither parameter is
            // read.
            cmbVeiculo.SelectedIndex = -1;

            dpDataInspecao.SelectedDate =
                DateTime.Today;

            dpProximaInspecao.SelectedDate = null;

            cmbResultado.SelectedIndex = -1;
            txtValorInspecao.Clear();
            txtObservacoes.Clear();

            // Clearing the selection raises SelectionChanged. That handler returns at once on a
            // null item, so the fields just cleared are not refilled.
            gridInspecoes.SelectedItem = null;
            cmbVeiculo.Focus();
        }

        /// <summary>
        /// Returns true with null for a blank box, and true with the number for a value that parses
        /// and is not negative. It returns false, after a warning and moving focus to the box, in
        /// every other case. Zero is accepted and stored, but it creates no Financeiro row, and the
        /// grid shows it as 'Sem custo'.
        /// </summary>
        private bool ObterValorInspecao(out decimal? valorInspecao)
        {
            valorInspecao = null;

            if (string.IsNullOrWhiteSpace(txtValorInspecao.Text))
            {
                return true;
            }

            // TryParse uses the current culture, so the decimal separator follows the Windows
            // regional settings. Under a comma-decimal culture, "12,50" reads as 12.5.
            if (!decimal.TryParse(txtValorInspecao.Text, out decimal valor))
            {
                MessageBox.Show(
                    "Digite um valor de inspeção válido.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtValorInspecao.Focus();
                return false;
            }

            if (valor < 0)
            {
                MessageBox.Show(
                    "O valor da inspeção não pode ser negativo.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtValorInspecao.Focus();
                return false;
            }

            valorInspecao = valor;
            return true;
        }

        // =========================
        // SALVAR
        // =========================
        private void btnSalvar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // The checks run in this order and stop at the first failure. The value is parsed
            // last, so its warning and focus change only appear once the vehicle, dates and result
            // are filled in.
            if (cmbVeiculo.SelectedValue == null)
            {
                MessageBox.Show(
                    "Selecione um veículo.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (
                dpDataInspecao.SelectedDate == null)
            {
                MessageBox.Show(
                    "Informe a data da inspeção.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (
                dpProximaInspecao.SelectedDate == null)
            {
                MessageBox.Show(
                    "Informe a data da próxima inspeção.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (cmbResultado.SelectedItem == null)
            {
                MessageBox.Show(
                    "Selecione o resultado da inspeção.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (!ObterValorInspecao(out decimal? valorInspecao))
            {
                return;
            }

            // The stored Resultado is the ComboBoxItem's Content text. SelecionarResultado later
            // finds the item by this same text, so stored values must equal the item contents
            // exactly.
            string resultadoSelecionado =
                ((ComboBoxItem)cmbResultado.SelectedItem)
                    .Content
                    .ToString();

            // This is the displayed "Placa - Marca Modelo" text, not the Id. It goes into the
            // Financeiro description and the audit entry.
            string veiculoDescricao = cmbVeiculo.Text;

            using MySqlConnection conexao =
                Conexao.Abrir();
            using MySqlTransaction transacao =
                conexao.BeginTransaction();

            // Every step from the insert to the commit shares one transaction. If any step throws,
            // the catch attempts a rollback and discards any error from the rollback itself, so
            // that error cannot replace the original one, which is then rethrown.
            try
            {
                // Both statements run in one command. ExecuteScalar returns the first column of
                // the first row of the first result set. The INSERT produces no result set, so the
                // value returned is LAST_INSERT_ID(): the Id this insert generated on this
                // connection, which links the Financeiro row below.
                string sql = @"
                        INSERT INTO InspecoesVeiculos
                        (
                            VeiculoId,
                            DataInspecao,
                            ProximaInspecao,
                            Resultado,
                            ValorInspecao,
                            Observacoes
                        )
                        VALUES
                        (
                            @VeiculoId,
                            @DataInspecao,
                            @ProximaInspecao,
                            @Resultado,
                            @ValorInspecao,
                            @Observacoes
                        );

                        SELECT LAST_INSERT_ID();";
                MySqlCommand comando =
                    new MySqlCommand(
                        sql,
                        conexao,
                        transacao);
                comando.Parameters.AddWithValue(
                    "@VeiculoId",
                    cmbVeiculo.SelectedValue);

                comando.Parameters.AddWithValue(
                    "@DataInspecao",
                    dpDataInspecao.SelectedDate.Value);

                comando.Parameters.AddWithValue(
                    "@ProximaInspecao",
                    dpProximaInspecao.SelectedDate.Value);

                comando.Parameters.AddWithValue(
                    "@Resultado",
                    resultadoSelecionado);

                // A blank value is stored as NULL rather than zero. The grid's CASE and the
                // exports treat NULL and zero alike for the financial state, but the exports show
                // a NULL value as empty or "-".
                comando.Parameters.AddWithValue(
                    "@ValorInspecao",
                    valorInspecao.HasValue
                        ? valorInspecao.Value
                        : DBNull.Value);

                // Notes that are empty or whitespace-only are stored as NULL. Any other notes are
                // stored trimmed.
                comando.Parameters.AddWithValue(
                    "@Observacoes",
                    string.IsNullOrWhiteSpace(
                        txtObservacoes.Text)
                        ? (object)DBNull.Value
                        : txtObservacoes.Text.Trim());

                int novoId =
                    Convert.ToInt32(comando.ExecuteScalar());

                // Only a positive value creates a Financeiro row. A new inspection cannot have an
                // earlier row, so a zero or blank value needs no delete here, unlike in the edit
                // handler.
                if (valorInspecao.HasValue && valorInspecao.Value > 0)
                {
                    CriarOuAtualizarLancamentoFinanceiro(
                        conexao,
                        transacao,
                        novoId,
                        veiculoDescricao,
                        resultadoSelecionado,
                        valorInspecao.Value,
                        dpDataInspecao.SelectedDate.Value);
                }

                // The commit comes before the audit entry and the grid reload, so the reload sees
                // the new row. After the reload, the form is reset for the next entry.
                transacao.Commit();

                // The value is formatted with "C", the current culture's currency format. "Não
                // informado" marks a blank value, and the Financeiro note mirrors the same
                // greater-than-zero test used above.
                AuditoriaService.Registar(
                    "Inspeções",
                    "INSERIR",
                    "Inspeção registada. " +
                    $"Veículo: {veiculoDescricao}; " +
                    $"Data: {dpDataInspecao.SelectedDate.Value:dd/MM/yyyy}; " +
                    $"Próxima inspeção: {dpProximaInspecao.SelectedDate.Value:dd/MM/yyyy}; " +
                    $"Resultado: {resultadoSelecionado}; " +
                    $"Valor: {(valorInspecao.HasValue ? valorInspecao.Value.ToString("C") : "Não informado")}; " +
                    $"Financeiro: {(valorInspecao.HasValue && valorInspecao.Value > 0 ? "lançado em Veículos" : "sem lançamento")}.");

                CarregarInspecoes();
                btnNovo_Click(null, null);

                MessageBox.Show(
                    "Inspeção registada com sucesso!",
                    "Sucesso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch
            {
                try
                {
                    transacao.Rollback();
                }
                catch
                {
                }

                throw;
            }
        }

        // =========================
        // EDITAR
        // =========================
        private void btnEditar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // The Id comes from the selected grid row, but every other value comes from the form
            // fields. The row is therefore overwritten with whatever the form shows at the moment
            // of the click.
            if (gridInspecoes.SelectedItem == null)
            {
                MessageBox.Show(
                    "Selecione uma inspeção.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (cmbVeiculo.SelectedValue == null)
            {
                MessageBox.Show(
                    "Selecione um veículo.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // Both dates are checked together and share one warning, unlike the save handler,
            // which checks them separately.
            if (
                dpDataInspecao.SelectedDate == null ||
                dpProximaInspecao.SelectedDate == null)
            {
                MessageBox.Show(
                    "Informe as datas da inspeção.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (cmbResultado.SelectedItem == null)
            {
                MessageBox.Show(
                    "Selecione o resultado da inspeção.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The cast holds because the grid is bound to a DataView, whose items are DataRowView.
            DataRowView linha =
                (DataRowView)
                gridInspecoes.SelectedItem;

            int id =
                Convert.ToInt32(linha["Id"]);

            if (!ObterValorInspecao(out decimal? valorInspecao))
            {
                return;
            }

            string resultadoSelecionado =
                ((ComboBoxItem)cmbResultado.SelectedItem)
                    .Content
                    .ToString();

            string veiculoDescricao = cmbVeiculo.Text;

            using MySqlConnection conexao =
                Conexao.Abrir();
            using MySqlTransaction transacao =
                conexao.BeginTransaction();

            try
            {
                // Every column of the row is overwritten by Id, including the vehicle. Blank value
                // and notes become NULL here, just as on insert.
                string sql = @"
                        UPDATE InspecoesVeiculos
                        SET
                            VeiculoId = @VeiculoId,
                            DataInspecao = @DataInspecao,
                            ProximaInspecao = @ProximaInspecao,
                            Resultado = @Resultado,
                            ValorInspecao = @ValorInspecao,
                            Observacoes = @Observacoes
                        WHERE Id = @Id";
                MySqlCommand comando =
                    new MySqlCommand(
                        sql,
                        conexao,
                        transacao);
                comando.Parameters.AddWithValue(
                    "@Id",
                    id);

                comando.Parameters.AddWithValue(
                    "@VeiculoId",
                    cmbVeiculo.SelectedValue);

                comando.Parameters.AddWithValue(
                    "@DataInspecao",
                    dpDataInspecao.SelectedDate.Value);

                comando.Parameters.AddWithValue(
                    "@ProximaInspecao",
                    dpProximaInspecao.SelectedDate.Value);

                comando.Parameters.AddWithValue(
                    "@Resultado",
                    resultadoSelecionado);

                comando.Parameters.AddWithValue(
                    "@ValorInspecao",
                    valorInspecao.HasValue
                        ? valorInspecao.Value
                        : DBNull.Value);

                comando.Parameters.AddWithValue(
                    "@Observacoes",
                    string.IsNullOrWhiteSpace(
                        txtObservacoes.Text)
                        ? (object)DBNull.Value
                        : txtObservacoes.Text.Trim());

                int resultado =
                    comando.ExecuteNonQuery();

                // Financial changes and the commit happen only when the update reported at least
                // one row. Otherwise the explicit rollback below ends the transaction without
                // changing anything.
                if (resultado > 0)
                {
                    // A positive value inserts or refreshes the linked expense. A zero or blank
                    // value deletes it. For example, changing a value of 40 to blank removes the
                    // expense, and the grid then shows 'Sem custo'.
                    if (valorInspecao.HasValue && valorInspecao.Value > 0)
                    {
                        CriarOuAtualizarLancamentoFinanceiro(
                            conexao,
                            transacao,
                            id,
                            veiculoDescricao,
                            resultadoSelecionado,
                            valorInspecao.Value,
                            dpDataInspecao.SelectedDate.Value);
                    }
                    else
                    {
                        EliminarLancamentoFinanceiro(
                            conexao,
                            transacao,
                            id);
                    }

                    transacao.Commit();

                    AuditoriaService.Registar(
                        "Inspeções",
                        "EDITAR",
                        $"Inspeção atualizada. ID: {id}; Veículo: {veiculoDescricao}; " +
                        $"Data: {dpDataInspecao.SelectedDate.Value:dd/MM/yyyy}; " +
                        $"Próxima inspeção: {dpProximaInspecao.SelectedDate.Value:dd/MM/yyyy}; " +
                        $"Resultado: {resultadoSelecionado}; " +
                        $"Valor: {(valorInspecao.HasValue ? valorInspecao.Value.ToString("C") : "Não informado")}; " +
                        $"Financeiro: {(valorInspecao.HasValue && valorInspecao.Value > 0 ? "atualizado em Veículos" : "lançamento removido")}.");

                    CarregarInspecoes();

                    MessageBox.Show(
                        "Inspeção atualizada com sucesso!",
                        "Sucesso",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    transacao.Rollback();

                    MessageBox.Show(
                        "A inspeção não foi encontrada ou não foi alterada.",
                        "Aviso",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch
            {
                // As in the save handler, a rollback error is swallowed so that the original
                // exception is the one rethrown.
                try
                {
                    transacao.Rollback();
                }
                catch
                {
                }

                throw;
            }
        }

        // =========================
        // EXCLUIR
        // =========================
        private void btnExcluir_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (gridInspecoes.SelectedItem == null)
            {
                MessageBox.Show(
                    "Selecione uma inspeção.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The row's details are read before the dialog and the delete. After the delete and
            // reload the row no longer exists, and the audit text needs these values.
            DataRowView linha =
                (DataRowView)
                gridInspecoes.SelectedItem;

            int id =
                Convert.ToInt32(linha["Id"]);

            string veiculoInspecao =
                $"{linha["Placa"]} - {linha["Marca"]} {linha["Modelo"]}";

            string resultadoInspecao =
                linha["Resultado"].ToString();

            DateTime dataInspecaoExcluida =
                Convert.ToDateTime(linha["DataInspecao"]);

            DateTime proximaInspecaoExcluida =
                Convert.ToDateTime(linha["ProximaInspecao"]);

            MessageBoxResult resposta =
                MessageBox.Show(
                    "Deseja realmente excluir esta inspeção?",
                    "Confirmação",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

            // Any answer other than Yes returns before a connection is opened, so nothing is
            // touched.
            if (resposta != MessageBoxResult.Yes)
                return;

            using MySqlConnection conexao =
                Conexao.Abrir();
            using MySqlTransaction transacao =
                conexao.BeginTransaction();

            try
            {
                // The linked Financeiro rows are deleted first, in the same transaction, so no
                // expense is left pointing at a removed inspection Id. If the inspection delete
                // then fails or finds no row, the rollback restores them as well.
                EliminarLancamentoFinanceiro(
                    conexao,
                    transacao,
                    id);

                string sql = @"
                        DELETE FROM InspecoesVeiculos
                        WHERE Id = @Id";
                MySqlCommand comando =
                    new MySqlCommand(
                        sql,
                        conexao,
                        transacao);
                comando.Parameters.AddWithValue(
                    "@Id",
                    id);

                int resultado =
                    comando.ExecuteNonQuery();

                // When no inspection row was deleted, the rollback also undoes the Financeiro
                // delete above.
                if (resultado > 0)
                {
                    transacao.Commit();

                    AuditoriaService.Registar(
                        "Inspeções",
                        "ELIMINAR",
                        $"Inspeção eliminada. ID: {id}; Veículo: {veiculoInspecao}; " +
                        $"Data: {dataInspecaoExcluida:dd/MM/yyyy}; " +
                        $"Próxima inspeção: {proximaInspecaoExcluida:dd/MM/yyyy}; " +
                        $"Resultado: {resultadoInspecao}; lançamento financeiro associado eliminado.");

                    CarregarInspecoes();
                    btnNovo_Click(null, null);

                    MessageBox.Show(
                        "Inspeção excluída com sucesso!",
                        "Sucesso",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    transacao.Rollback();

                    MessageBox.Show(
                        "A inspeção não foi encontrada.",
                        "Aviso",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch
            {
                try
                {
                    transacao.Rollback();
                }
                catch
                {
                }

                throw;
            }
        }

        // =========================
        // FILTRAR GRELHA
        // =========================
        private void txtPesquisar_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            // Until the grid has been loaded there is no DataView, and typing does nothing.
            if (!(gridInspecoes.ItemsSource is DataView vista))
                return;

            // Apostrophes are doubled so the text cannot end the RowFilter string literal early,
            // and [, ], * and % are wrapped in brackets so they match literally. The filter
            // matches the plate anywhere inside it.
            string texto =
                Regex.Replace(txtPesquisar.Text, @"[\[\]\*%]", "[$0]").Replace("'", "''");

            // For example, typing O'5 produces Placa LIKE '%O''5%'. An empty box produces '%%',
            // which matches every row that has a plate.
            vista.RowFilter =
                "Placa LIKE '%" + texto + "%'";
        }

        /// <summary>
        /// Returns null when the grid is not bound to a DataView. Because both exports read this
        /// view, they follow the current search filter and the grid's row order.
        /// </summary>
        private DataView ObterVistaInspecoes()
        {
            return gridInspecoes.ItemsSource as DataView;
        }

        private void btnExportarExcel_Click(
            object sender,
            RoutedEventArgs e)
        {
            DataView vista =
                ObterVistaInspecoes();

            // Count is the number of rows passing the current filter. A search that hides every
            // row therefore blocks the export with this warning.
            if (vista == null || vista.Count == 0)
            {
                MessageBox.Show(
                    "Não existem inspeções para exportar.",
                    "Exportar Excel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The suggested name carries a yyyyMMdd_HHmm timestamp, so two exports get different
            // default names unless they happen in the same minute.
            SaveFileDialog caixa =
                new SaveFileDialog
                {
                    Title =
                        "Exportar inspeções para Excel",
                    Filter =
                        "Ficheiro Excel (*.xlsx)|*.xlsx",
                    FileName =
                        "Inspecoes_Veiculos_" +
                        DateTime.Now.ToString(
                            "yyyyMMdd_HHmm") +
                        ".xlsx"
                };

            // ShowDialog returns a nullable bool. Only an explicit true, meaning a path was
            // chosen, continues.
            if (caixa.ShowDialog() != true)
                return;

            try
            {
                using (XLWorkbook livro =
                       new XLWorkbook())
                {
                    IXLWorksheet folha =
                        livro.Worksheets.Add(
                            "Inspeções");

                    // The header order must match the column numbers 1 to 9 written in the loop
                    // below. Adding or moving a column means changing both.
                    string[] cabecalhos =
                    {
                    "Matrícula",
                    "Marca",
                    "Modelo",
                    "Data inspeção",
                    "Próxima inspeção",
                    "Resultado",
                    "Valor inspeção",
                    "Financeiro",
                    "Observações"
                };

                    for (
                        int indice = 0;
                        indice < cabecalhos.Length;
                        indice++)
                    {
                        folha.Cell(
                            1,
                            indice + 1)
                            .Value =
                            cabecalhos[indice];
                    }

                    int linha = 2;

                    // Enumerating the view yields only the filtered rows, in view order. Data
                    // starts in row 2, under the header.
                    foreach (DataRowView itemCurrent in vista)
                    {
                        folha.Cell(linha, 1).Value =
                            Convert.ToString(itemCurrent["Placa"]);

                        folha.Cell(linha, 2).Value =
                            Convert.ToString(itemCurrent["Marca"]);

                        folha.Cell(linha, 3).Value =
                            Convert.ToString(itemCurrent["Modelo"]);

                        // Cells for NULL dates and values stay empty. Non-null dates and values
                        // are written as typed values rather than text, so Excel can sort them and
                        // apply the column formats set below.
                        if (itemCurrent["DataInspecao"] != DBNull.Value)
                        {
                            folha.Cell(linha, 4).Value =
                                Convert.ToDateTime(itemCurrent["DataInspecao"]);
                        }

                        if (itemCurrent["ProximaInspecao"] != DBNull.Value)
                        {
                            folha.Cell(linha, 5).Value =
                                Convert.ToDateTime(itemCurrent["ProximaInspecao"]);
                        }

                        folha.Cell(linha, 6).Value =
                            Convert.ToString(itemCurrent["Resultado"]);

                        if (itemCurrent["ValorInspecao"] != DBNull.Value)
                        {
                            folha.Cell(linha, 7).Value =
                                Convert.ToDecimal(itemCurrent["ValorInspecao"]);
                        }

                        folha.Cell(linha, 8).Value =
                            Convert.ToString(itemCurrent["EstadoFinanceiro"]);

                        folha.Cell(linha, 9).Value =
                            Convert.ToString(itemCurrent["Observacoes"]);

                        linha++;
                    }

                    // The header range covers row 1, columns 1 to 9, taking its width from the
                    // header array.
                    IXLRange cabecalho =
                        folha.Range(
                            1,
                            1,
                            1,
                            cabecalhos.Length);

                    cabecalho.Style.Font.Bold =
                        true;

                    cabecalho.Style.Fill
                        .BackgroundColor =
                        XLColor.LightGray;

                    // The formats apply to the whole columns, including the header cells. Those
                    // hold text, so the date format does not change how they show.
                    folha.Column(4)
                        .Style.DateFormat
                        .Format =
                        "dd/MM/yyyy";

                    folha.Column(5)
                        .Style.DateFormat
                        .Format =
                        "dd/MM/yyyy";

                    // Widths are computed from the current contents. Column 9 is then capped at
                    // 60, so long observations cannot make a very wide column, while shorter
                    // content keeps its fitted width.
                    folha.Columns()
                        .AdjustToContents();

                    folha.Column(7)
                        .Style.NumberFormat
                        .Format =
                        "#,##0.00 €";

                    if (folha.Column(9).Width >
                        60)
                    {
                        folha.Column(9).Width =
                            60;
                    }

                    // Freezing row 1 keeps the header visible while scrolling. RangeUsed spans the
                    // header and all data rows, so the autofilter gets one dropdown per header
                    // cell.
                    folha.SheetView.FreezeRows(1);

                    folha.RangeUsed()
                        .SetAutoFilter();

                    // Any failure in building or saving the workbook, such as the target file
                    // being open elsewhere, lands in the catch below. The audit entry and the
                    // success message only run after SaveAs returns.
                    livro.SaveAs(
                        caixa.FileName);
                }

                AuditoriaService.Registar(
                    "Inspeções",
                    "EXPORTAR EXCEL",
                    "Lista de inspeções exportada para Excel. " +
                    $"Registos: {vista.Count}.");

                MessageBox.Show(
                    "Ficheiro Excel exportado com sucesso.",
                    "Exportar Excel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception erro)
            {
                MessageBox.Show(
                    "Não foi possível exportar para Excel.\n\n" +
                    erro.Message,
                    "Exportar Excel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnExportarPdf_Click(
            object sender,
            RoutedEventArgs e)
        {
            DataView vista =
                ObterVistaInspecoes();

            if (vista == null || vista.Count == 0)
            {
                MessageBox.Show(
                    "Não existem inspeções para exportar.",
                    "Exportar PDF",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            SaveFileDialog caixa =
                new SaveFileDialog
                {
                    Title =
                        "Exportar inspeções para PDF",
                    Filter =
                        "Documento PDF (*.pdf)|*.pdf",
                    FileName =
                        "Inspecoes_Veiculos_" +
                        DateTime.Now.ToString(
                            "yyyyMMdd_HHmm") +
                        ".pdf"
                };

            if (caixa.ShowDialog() != true)
                return;

            try
            {
                // An empty result means no printer with that name is installed. The user is then
                // warned and nothing is printed.
                string impressoraPdf =
                    EncontrarImpressoraPdf();

                if (string.IsNullOrWhiteSpace(
                    impressoraPdf))
                {
                    MessageBox.Show(
                        "Não foi encontrada a impressora " +
                        "'Microsoft Print to PDF'.\n\n" +
                        "Ative esta funcionalidade do Windows " +
                        "para exportar diretamente para PDF.",
                        "Exportar PDF",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // This counter is declared outside the handler and captured by the lambda. Each
                // PrintPage call passes it by reference, so the next page resumes from the row
                // where the previous page stopped.
                int indiceLinha = 0;

                // ToTable copies the filtered rows, in view order, into a new DataTable. Printing
                // then reads that copy rather than the live view.
                DataTable dados =
                    vista.ToTable();

                using (PrintDocument documento =
                       new PrintDocument())
                {
                    documento.DocumentName =
                        "Inspeções de Veículos";

                    documento.PrinterSettings.PrinterName =
                        impressoraPdf;

                    // With PrintToFile set and PrintFileName pointing at the chosen path, the
                    // output is written to that path.
                    documento.PrinterSettings.PrintToFile =
                        true;

                    documento.PrinterSettings.PrintFileName =
                        caixa.FileName;

                    documento.DefaultPageSettings.Landscape =
                        true;

                    // The Margins arguments are left, right, top and bottom, in hundredths of an
                    // inch: 0.35 inch at the sides and 0.45 inch at the top and bottom. The
                    // MarginBounds each page receives is derived from them.
                    documento.DefaultPageSettings.Margins =
                        new Margins(
                            35,
                            35,
                            45,
                            45);

                    documento.PrintPage +=
                        (origem, args) =>
                        {
                            ImprimirPaginaInspecoes(
                                args,
                                dados,
                                ref indiceLinha);
                        };

                    // Print raises PrintPage once per page until a handler sets HasMorePages to
                    // false, and returns after the last page.
                    documento.Print();
                }

                AuditoriaService.Registar(
                    "Inspeções",
                    "EXPORTAR PDF",
                    "Lista de inspeções exportada para PDF. " +
                    $"Registos: {vista.Count}.");

                MessageBox.Show(
                    "Ficheiro PDF exportado com sucesso.",
                    "Exportar PDF",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception erro)
            {
                MessageBox.Show(
                    "Não foi possível exportar para PDF.\n\n" +
                    erro.Message,
                    "Exportar PDF",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Compares each installed printer name with the PDF printer's name, ignoring case. Returns
        /// the first name that matches, or an empty string when none does.
        /// </summary>
        private static string EncontrarImpressoraPdf()
        {
            foreach (string impressora in
                     PrinterSettings.InstalledPrinters)
            {
                if (string.Equals(
                    impressora,
                    "Microsoft Print to PDF",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return impressora;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Draws one landscape page: title, issue time, a header row, then data rows starting at
        /// indiceLinha. It returns as soon as the next row would cross the bottom limit, setting
        /// HasMorePages so the caller asks for another page. The advanced indiceLinha is how
        /// progress carries over between calls.
        /// </summary>
        private static void ImprimirPaginaInspecoes(
            PrintPageEventArgs e,
            DataTable dados,
            ref int indiceLinha)
        {
            System.Drawing.Graphics graphics = e.Graphics;

            System.Drawing.Rectangle area =
                e.MarginBounds;

            // The fonts and the pen are created for each page and disposed when the page is
            // finished.
            using (System.Drawing.Font tituloFonte =
                   new System.Drawing.Font(
                       "Segoe UI",
                       15,
                       System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font textoFonte =
                   new System.Drawing.Font(
                       "Segoe UI",
                       8,
                       System.Drawing.FontStyle.Regular))
            using (System.Drawing.Font cabecalhoFonte =
                   new System.Drawing.Font(
                       "Segoe UI",
                       8,
                       System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font celulaFonte =
                   new System.Drawing.Font(
                       "Segoe UI",
                       7,
                       System.Drawing.FontStyle.Regular))
            using (System.Drawing.Pen caneta =
                   new System.Drawing.Pen(
                       System.Drawing.Color.LightGray,
                       1f))
            {
                float y = area.Top;

                graphics.DrawString(
                    "CALLETRO - Inspeções de Veículos",
                    tituloFonte,
                    System.Drawing.Brushes.Black,
                    area.Left,
                    y);

                y += 26;

                graphics.DrawString(
                    "Emitido em " +
                    DateTime.Now.ToString(
                        "dd/MM/yyyy HH:mm"),
                    textoFonte,
                    System.Drawing.Brushes.DimGray,
                    area.Left,
                    y);

                y += 25;

                // The PDF has 8 columns and leaves out EstadoFinanceiro, unlike the Excel sheet.
                // texto, larguras and valores are indexed by the same column counter, so they must
                // keep the same length and order.
                string[] texto =
                {
                    "Matrícula",
                    "Marca",
                    "Modelo",
                    "Data",
                    "Próxima",
                    "Resultado",
                    "Valor",
                    "Observações"
                };

                // The widths add up to 762 page units. They are used as given, with no scaling,
                // starting at the left margin.
                int[] larguras =
                {
                    80,
                    80,
                    105,
                    72,
                    72,
                    78,
                    70,
                    205
                };

                float x = area.Left;

                float alturaCabecalho = 24;

                // Each header cell is filled grey, outlined, and then labelled. The label is inset
                // 3 units from the left and 5 from the top.
                for (
                    int coluna = 0;
                    coluna < texto.Length;
                    coluna++)
                {
                    System.Drawing.RectangleF celula =
                        new System.Drawing.RectangleF(
                            x,
                            y,
                            larguras[coluna],
                            alturaCabecalho);

                    graphics.FillRectangle(
                        System.Drawing.Brushes.Gainsboro,
                        celula);

                    graphics.DrawRectangle(
                        caneta,
                        celula.X,
                        celula.Y,
                        celula.Width,
                        celula.Height);

                    graphics.DrawString(
                        texto[coluna],
                        cabecalhoFonte,
                        System.Drawing.Brushes.Black,
                        new System.Drawing.RectangleF(
                            celula.X + 3,
                            celula.Y + 5,
                            celula.Width - 6,
                            celula.Height - 6));

                    x += larguras[coluna];
                }

                y += alturaCabecalho;

                // Every data row has a fixed height of 28. Text longer than its cell wraps inside
                // the layout rectangle and is cut off at the cell height.
                float alturaLinha = 28;

                while (
                    indiceLinha < dados.Rows.Count)
                {
                    // A row is drawn only if its bottom stays at least 20 units above the bottom
                    // margin. For example, with margins from 45 to 782, rows start at 45+26+25+24
                    // = 120 and must end by 762. That fits (762-120)/28, rounded down, which is 22
                    // rows on the page.
                    if (y + alturaLinha >
                        area.Bottom - 20)
                    {
                        // indiceLinha still points at the row that did not fit. The next page
                        // therefore starts with that row, after repeating the title and header.
                        e.HasMorePages = true;
                        return;
                    }

                    DataRow linha =
                        dados.Rows[indiceLinha];

                    string[] valores =
                    {
                        Convert.ToString(linha["Placa"]),
                        Convert.ToString(linha["Marca"]),
                        Convert.ToString(linha["Modelo"]),
                        FormatarDataImpressao(
                            linha["DataInspecao"]),
                        FormatarDataImpressao(
                            linha["ProximaInspecao"]),
                        Convert.ToString(linha["Resultado"]),
                        FormatarValorImpressao(
                            linha["ValorInspecao"]),
                        Convert.ToString(linha["Observacoes"])
                    };

                    x = area.Left;

                    for (
                        int coluna = 0;
                        coluna < valores.Length;
                        coluna++)
                    {
                        System.Drawing.RectangleF celula =
                            new System.Drawing.RectangleF(
                                x,
                                y,
                                larguras[coluna],
                                alturaLinha);

                        graphics.DrawRectangle(
                            caneta,
                            celula.X,
                            celula.Y,
                            celula.Width,
                            celula.Height);

                        // Blank or whitespace values print as "-", so no cell looks accidentally
                        // empty.
                        graphics.DrawString(
                            string.IsNullOrWhiteSpace(
                                valores[coluna])
                                ? "-"
                                : valores[coluna],
                            celulaFonte,
                            System.Drawing.Brushes.Black,
                            new System.Drawing.RectangleF(
                                celula.X + 3,
                                celula.Y + 4,
                                celula.Width - 6,
                                celula.Height - 6));

                        x += larguras[coluna];
                    }

                    y += alturaLinha;

                    // The counter only advances after a row has been fully drawn, so no row is
                    // skipped or printed twice across pages.
                    indiceLinha++;
                }

                // Reaching this line means every row has been drawn, so the print job ends with
                // this page.
                e.HasMorePages = false;
            }
        }

        /// <summary>
        /// Returns "-" for null or DBNull. Otherwise it returns the day in dd/MM/yyyy, with any
        /// time of day dropped.
        /// </summary>
        private static string FormatarDataImpressao(
            object valor)
        {
            if (valor == null ||
                valor == DBNull.Value)
            {
                return "-";
            }

            return Convert.ToDateTime(valor)
                .ToString("dd/MM/yyyy");
        }
        // =========================
        // AO SELECIONAR LINHA
        // =========================
        private void gridInspecoes_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // A null selection, as after the form reset or a grid reload, returns without touching
            // the form. The fields keep whatever they held.
            if (gridInspecoes.SelectedItem == null)
                return;

            DataRowView linha =
                (DataRowView)gridInspecoes.SelectedItem;

            // The value is shown with exactly two decimals, using the current culture's separator,
            // so it parses back in ObterValorInspecao. For example, 45 shows as "45.00" or
            // "45,00", depending on the regional settings.
            txtValorInspecao.Text =
                linha["ValorInspecao"] == DBNull.Value
                    ? string.Empty
                    : Convert.ToDecimal(linha["ValorInspecao"])
                        .ToString("0.00");

            txtObservacoes.Text =
                linha["Observacoes"].ToString();

            // A NULL inspection date leaves the previous date in the picker, whereas a NULL next
            // date clears its picker below.
            if (
                linha["DataInspecao"] !=
                DBNull.Value)
            {
                dpDataInspecao.SelectedDate =
                    Convert.ToDateTime(
                        linha["DataInspecao"]);
            }

            if (
                linha["ProximaInspecao"] !=
                DBNull.Value)
            {
                dpProximaInspecao.SelectedDate =
                    Convert.ToDateTime(
                        linha["ProximaInspecao"]);
            }
            else
            {
                dpProximaInspecao.SelectedDate =
                    null;
            }

            // The grid query has no VeiculoId column. The vehicle is therefore matched by plate,
            // and the result by its text, against the combo box contents.
            SelecionarResultado(
                linha["Resultado"].ToString());
            SelecionarVeiculo(
                linha["Placa"].ToString());
        }
        /// <summary>
        /// Returns "-" for null or DBNull. Any other value is formatted as currency in the current
        /// culture.
        /// </summary>
        private static string FormatarValorImpressao(object valor)
        {
            return valor == null || valor == DBNull.Value
                ? "-"
                : Convert.ToDecimal(valor).ToString("C");
        }

        /// <summary>
        /// Inserts the inspection's expense row, or refreshes it if one exists, in a single
        /// statement. It runs on the caller's connection and transaction, so it commits or rolls
        /// back together with the inspection change. Both save and edit call it only for values
        /// above zero.
        /// </summary>
        private void CriarOuAtualizarLancamentoFinanceiro(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int inspecaoId,
            string veiculo,
            string resultado,
            decimal valor,
            DateTime data)
        {
            // When the insert would duplicate an existing unique or primary key, MySQL updates
            // that row with the listed values instead. InspecaoVeiculoId itself is left unchanged.
            // Repeated calls for the same inspection update one row only if a unique key covers
            // InspecaoVeiculoId. Tipo, Categoria and Origem are fixed texts, and RotaId is always
            // NULL.
            string sql = @"
                INSERT INTO Financeiro
                (
                    Tipo,
                    Descricao,
                    Valor,
                    DataLancamento,
                    Categoria,
                    Origem,
                    RotaId,
                    InspecaoVeiculoId
                )
                VALUES
                (
                    N'Despesa',
                    @Descricao,
                    @Valor,
                    @Data,
                    N'Inspeção de Veículo',
                    N'Veículos',
                    NULL,
                    @InspecaoId
                )
                ON DUPLICATE KEY UPDATE
                    Tipo = N'Despesa',
                    Descricao = @Descricao,
                    Valor = @Valor,
                    DataLancamento = @Data,
                    Categoria = N'Inspeção de Veículo',
                    Origem = N'Veículos',
                    RotaId = NULL";

            using MySqlCommand comando =
                new MySqlCommand(sql, conexao, transacao);

            comando.Parameters.Add(
                "@InspecaoId",
                MySqlConnector.MySqlDbType.Int32).Value = inspecaoId;

            // For example, plate AB-12-CD with Marca Modelo gives "Inspeção - AB-12-CD - Marca
            // Modelo - " followed by the selected result. The parameter is declared as VarChar of
            // size 300.
            comando.Parameters.Add(
                "@Descricao",
                MySqlConnector.MySqlDbType.VarChar,
                300).Value =
                    "Inspeção - " + veiculo + " - " + resultado;

            MySqlConnector.MySqlParameter parametroValor =
                comando.Parameters.Add(
                    "@Valor",
                    MySqlConnector.MySqlDbType.Decimal);

            // Precision 18 with scale 2 sends the value as a two-decimal number.
            parametroValor.Precision = 18;
            parametroValor.Scale = 2;
            parametroValor.Value = valor;

            // data.Date drops the time of day, and the parameter is typed as a date.
            comando.Parameters.Add(
                "@Data",
                MySqlConnector.MySqlDbType.Date).Value = data.Date;

            comando.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes every Financeiro row linked to the inspection. When none exists, the delete
        /// affects no rows and raises no error, so edit and delete can call it without checking
        /// first.
        /// </summary>
        private void EliminarLancamentoFinanceiro(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int inspecaoId)
        {
            string sql = @"
                DELETE FROM Financeiro
                WHERE InspecaoVeiculoId = @InspecaoId;";

            using MySqlCommand comando =
                new MySqlCommand(sql, conexao, transacao);

            comando.Parameters.Add(
                "@InspecaoId",
                MySqlConnector.MySqlDbType.Int32).Value = inspecaoId;

            comando.ExecuteNonQuery();
        }

        /// <summary>
        /// Selects the first item whose Content text equals the stored result exactly, comparing
        /// case-sensitively. If none matches, the selection is cleared.
        /// </summary>
        private void SelecionarResultado(
            string resultado)
        {
            foreach (ComboBoxItem item in
                cmbResultado.Items)
            {
                if (item.Content.ToString() ==
                    resultado)
                {
                    cmbResultado.SelectedItem =
                        item;

                    return;
                }
            }

            cmbResultado.SelectedIndex = -1;
        }
        /// <summary>
        /// Finds the vehicle by the start of its display text. Plate AB12 matches "AB12 - Marca
        /// Modelo", and the added " -" keeps it from matching "AB123 - ...". The first match in
        /// plate order wins.
        /// </summary>
        private void SelecionarVeiculo(
            string placa)
        {
            if (!(cmbVeiculo.ItemsSource
                is DataView vista))
                return;

            foreach (DataRowView linha in vista)
            {
                if (
                    linha["Veiculo"]
                    .ToString()
                    .StartsWith(
                        placa + " -"))
                {
                    cmbVeiculo.SelectedValue =
                        linha["Id"];

                    return;
                }
            }

            // A plate not found in the list loaded when the window opened leaves no vehicle
            // selected. Save and edit then stop at the "Selecione um veículo" warning.
            cmbVeiculo.SelectedIndex = -1;
        }
    }
}
