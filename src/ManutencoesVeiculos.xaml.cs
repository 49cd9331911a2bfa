/*
 * Manages vehicle maintenance records in MySQL from a WPF window and keeps an expense entry in the
 * Financeiro table tied to each maintenance id whose cost is above zero. The constructor loads the
 * vehicle combo and the grid. Picking a grid row copies its values into the form. The save, edit
 * and delete handlers each open their own connection and run the maintenance statement and the
 * matching ledger helper in one transaction, commit it, write an audit entry and then reload the
 * grid. The search box only filters the rows already loaded, without querying the database.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;

namespace Transportadora_1
{
    public partial class ManutencoesVeiculos : Window
    {
        public ManutencoesVeiculos()
        {
            // The controls must exist before either loader assigns their ItemsSource.
            InitializeComponent();
            CarregarVeiculos();
            CarregarManutencoes();
        }

        /// <summary>
        /// Binds the combo to a DataView of all vehicles: each item shows "Placa - Marca Modelo"
        /// and its SelectedValue is the vehicle Id. SelecionarVeiculo depends on this display
        /// format starting with the plate followed by " -".
        /// </summary>
        private void CarregarVeiculos()
        {
            using (MySqlConnection con = Conexao.Abrir())
            {
                string sql = @"SELECT Id, CONCAT(Placa, ' - ', Marca, ' ', Modelo) AS Veiculo FROM Veiculos ORDER BY Placa";

                MySqlDataAdapter da = new MySqlDataAdapter(sql, con);

                DataTable dt = new DataTable();

                da.Fill(dt);

                // Sorting by Placa in the query fixes the item order, so when SelecionarVeiculo
                // looks for a match, the first plate that matches in this order is the one it
                // picks.
                cmbVeiculo.ItemsSource = dt.DefaultView;

                cmbVeiculo.DisplayMemberPath = "Veiculo";

                cmbVeiculo.SelectedValuePath = "Id";
            }
        }

        /// <summary>
        /// Reloads every maintenance record into a new DataTable and rebinds the grid. The grid's
        /// DataView and its column names (Id, Placa, Marca, Modelo, Tipo and the rest) are what the
        /// selection, edit, delete and search handlers read.
        /// </summary>
        private void CarregarManutencoes()
        {
            using (MySqlConnection con = Conexao.Abrir())
            {
                // The WHEN branches are checked in order, so a cost that is NULL, zero or negative
                // shows "Sem custo" even if a ledger row exists. A cost of 150 with a matching
                // Financeiro row shows "Lançado", and without one it shows "Pendente". The LEFT
                // JOIN keeps maintenances that have no ledger row. Newest dates come first, and Id
                // DESC orders rows that share a date.
                string sql = @"
                    SELECT 
                        MV.Id,
                        V.Placa,
                        V.Marca,
                        V.Modelo,
                        MV.DataManutencao,
                        MV.Tipo,
                        MV.Quilometragem,
                        MV.Custo,
                        CASE
                            WHEN MV.Custo IS NULL OR MV.Custo <= 0 THEN N'Sem custo'
                            WHEN F.Id IS NOT NULL THEN N'Lançado'
                            ELSE N'Pendente'
                        END AS EstadoFinanceiro,
                        MV.ProximaManutencao,
                        MV.Observacoes
                    FROM ManutencoesVeiculos MV
                    INNER JOIN Veiculos V ON MV.VeiculoId = V.Id
                    LEFT JOIN Financeiro F ON F.ManutencaoVeiculoId = MV.Id
                    ORDER BY MV.DataManutencao DESC, MV.Id DESC";

                MySqlDataAdapter da = new MySqlDataAdapter(sql, con);

                DataTable dt = new DataTable();

                da.Fill(dt);

                // A fresh view starts with no RowFilter, so after any reload the grid is
                // unfiltered even if the search box still holds text.
                gridManutencoes.ItemsSource = dt.DefaultView;
            }
        }

        /// <summary>
        /// Resets the form for a new entry, with today's date as the default. Save and delete also
        /// call it with null arguments to clear the form after they succeed. Clearing the grid
        /// selection raises SelectionChanged, which returns early on a null item, so the form stays
        /// empty.
        /// </summary>
        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            cmbVeiculo.SelectedIndex = -1;
            dpDataManutencao.SelectedDate = DateTime.Today;
            txtTipo.Clear();
            txtQuilometragem.Clear();
            txtCusto.Clear();
            dpProximaManutencao.SelectedDate = null;
            txtObservacoes.Clear();
            gridManutencoes.SelectedItem = null;
            cmbVeiculo.Focus();
        }

        /// <summary>
        /// Inserts a new maintenance from the form. Only the vehicle, the date and a non-blank type
        /// are required. A blank mileage or cost is stored as NULL, while text that does not parse
        /// stops the save with a message.
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (cmbVeiculo.SelectedValue == null)
            {
                MessageBox.Show("Selecione um veículo.");
                return;
            }

            if (dpDataManutencao.SelectedDate == null)
            {
                MessageBox.Show("Informe a data da manutenção.");
                return;
            }

            if (string.IsNullOrWhiteSpace(txtTipo.Text))
            {
                MessageBox.Show("Informe o tipo de manutenção.");
                return;
            }

            int? quilometragem = null;

            if (!string.IsNullOrWhiteSpace(txtQuilometragem.Text))
            {
                if (!int.TryParse(txtQuilometragem.Text, out int km))
                {
                    MessageBox.Show("Digite uma quilometragem válida.");
                    return;
                }

                quilometragem = km;
            }

            decimal? custoManutencao = null;

            if (!string.IsNullOrWhiteSpace(txtCusto.Text))
            {
                // Parsing uses the current culture, so the decimal separator accepted depends on
                // the machine's regional settings.
                if (!decimal.TryParse(txtCusto.Text, FormatoNumero.Estilo(txtCusto.Text), System.Globalization.CultureInfo.CurrentCulture, out decimal custo))
                {
                    MessageBox.Show("Digite um custo válido.");
                    return;
                }

                custoManutencao = custo;
            }

            try
            {
                using (MySqlConnection con = Conexao.Abrir())
                using (MySqlTransaction transacao = con.BeginTransaction())
                {
                    try
                    {
                        // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same
                        // connection, so ExecuteScalar returns the id generated by this insert.
                        // That id becomes the ledger key.
                        string sql = @"
                            INSERT INTO ManutencoesVeiculos
                            (VeiculoId, DataManutencao, Tipo, Quilometragem, Custo, ProximaManutencao, Observacoes)
                            VALUES
                            (@VeiculoId, @DataManutencao, @Tipo, @Quilometragem, @Custo, @ProximaManutencao, @Observacoes);
                            SELECT LAST_INSERT_ID();";

                        MySqlCommand cmd = new MySqlCommand(sql, con, transacao);

                        cmd.Parameters.AddWithValue("@VeiculoId", cmbVeiculo.SelectedValue);
                        cmd.Parameters.AddWithValue("@DataManutencao", dpDataManutencao.SelectedDate.Value);
                        cmd.Parameters.AddWithValue("@Tipo", txtTipo.Text);
                        cmd.Parameters.AddWithValue("@Quilometragem", (object)quilometragem ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Custo", (object)custoManutencao ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ProximaManutencao", (object)dpProximaManutencao.SelectedDate ?? DBNull.Value);
                        // Observations made only of whitespace are stored as NULL instead of as
                        // blank text.
                        cmd.Parameters.AddWithValue("@Observacoes", string.IsNullOrWhiteSpace(txtObservacoes.Text) ? (object)DBNull.Value : txtObservacoes.Text);

                        int manutencaoId = Convert.ToInt32(cmd.ExecuteScalar());

                        // A ledger entry is written only for a positive cost. A cost of 0 or below
                        // still stores the maintenance, and the grid then shows it as "Sem custo".
                        if (custoManutencao.HasValue && custoManutencao.Value > 0)
                        {
                            // The description uses cmbVeiculo.Text, the combo's display text, not
                            // the vehicle Id.
                            CriarOuAtualizarLancamentoFinanceiro(
                                con,
                                transacao,
                                manutencaoId,
                                cmbVeiculo.Text,
                                txtTipo.Text.Trim(),
                                custoManutencao.Value,
                                dpDataManutencao.SelectedDate.Value
                            );
                        }

                        // The audit call runs only after Commit and sits outside the transaction,
                        // so it logs only changes that were stored.
                        transacao.Commit();

                        AuditoriaService.Registar(
                            "Manutenções",
                            "INSERIR",
                            "Manutenção registada. Veículo: " + cmbVeiculo.Text + "; " +
                            $"Data: {dpDataManutencao.SelectedDate.Value:dd/MM/yyyy}; " +
                            "Tipo: " + txtTipo.Text.Trim() + "; " +
                            "Quilometragem: " + (quilometragem.HasValue ? quilometragem.Value.ToString() : "Não informada") + "; " +
                            "Custo: " + (custoManutencao.HasValue ? custoManutencao.Value.ToString("C") : "Não informado") + "; " +
                            "Financeiro: " + ((custoManutencao.HasValue && custoManutencao.Value > 0) ? "lançado em Veículos" : "sem lançamento") + "."
                        );
                    }
                    catch
                    {
                        // Any failure inside the transaction is rolled back here. An exception
                        // thrown by Rollback itself is swallowed, so the original exception is the
                        // one rethrown to the outer handler.
                        try { transacao.Rollback(); } catch { }
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // This handler also catches a failure to open the connection. Returning here skips
                // the reload and the form reset, so the user's input stays on screen for another
                // try.
                MessageBox.Show("Não foi possível registar a manutenção.\n\n" + ex.Message);
                return;
            }

            // The grid is reloaded before the form is cleared.
            CarregarManutencoes();
            btnNovo_Click(null, null);

            MessageBox.Show("Manutenção registada com sucesso!");
        }

        /// <summary>
        /// Updates the selected maintenance. The row Id comes from the grid selection, and every
        /// other value comes from the form, which SelectionChanged filled. The checks here cover
        /// the selection, the vehicle and the date, and the mileage and cost are parsed the same
        /// way as in the save handler.
        /// </summary>
        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (gridManutencoes.SelectedItem == null)
            {
                MessageBox.Show("Selecione uma manutenção.");
                return;
            }

            // The cast holds because the grid is always bound to a DataView, whose items are
            // DataRowView.
            DataRowView row =
                (DataRowView)gridManutencoes.SelectedItem;

            int id =
                Convert.ToInt32(row["Id"]);

            if (cmbVeiculo.SelectedValue == null)
            {
                MessageBox.Show("Selecione um veículo.");
                return;
            }

            if (dpDataManutencao.SelectedDate == null)
            {
                MessageBox.Show("Informe a data da manutenção.");
                return;
            }

            int? quilometragem = null;

            if (!string.IsNullOrWhiteSpace(txtQuilometragem.Text))
            {
                if (!int.TryParse(txtQuilometragem.Text, out int km))
                {
                    MessageBox.Show("Digite uma quilometragem válida.");
                    return;
                }

                quilometragem = km;
            }

            decimal? custoManutencao = null;

            if (!string.IsNullOrWhiteSpace(txtCusto.Text))
            {
                if (!decimal.TryParse(txtCusto.Text, FormatoNumero.Estilo(txtCusto.Text), System.Globalization.CultureInfo.CurrentCulture, out decimal custo))
                {
                    MessageBox.Show("Digite um custo válido.");
                    return;
                }

                custoManutencao = custo;
            }

            try
            {
                using (MySqlConnection con = Conexao.Abrir())
                using (MySqlTransaction transacao = con.BeginTransaction())
                {
                    try
                    {
                        string sql = @"
                            UPDATE ManutencoesVeiculos
                            SET VeiculoId=@VeiculoId,
                                DataManutencao=@DataManutencao,
                                Tipo=@Tipo,
                                Quilometragem=@Quilometragem,
                                Custo=@Custo,
                                ProximaManutencao=@ProximaManutencao,
                                Observacoes=@Observacoes
                            WHERE Id=@Id";

                        MySqlCommand cmd = new MySqlCommand(sql, con, transacao);

                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@VeiculoId", cmbVeiculo.SelectedValue);
                        cmd.Parameters.AddWithValue("@DataManutencao", dpDataManutencao.SelectedDate.Value);
                        cmd.Parameters.AddWithValue("@Tipo", txtTipo.Text);
                        cmd.Parameters.AddWithValue("@Quilometragem", (object)quilometragem ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Custo", (object)custoManutencao ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ProximaManutencao", (object)dpProximaManutencao.SelectedDate ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Observacoes", string.IsNullOrWhiteSpace(txtObservacoes.Text) ? (object)DBNull.Value : txtObservacoes.Text);

                        int linhas = cmd.ExecuteNonQuery();

                        // Zero affected rows means the id no longer exists. In that case nothing is
                        // committed, no ledger change is made and the user is told so.
                        if (linhas > 0)
                        {
                            // The ledger follows the new cost. A positive cost inserts or updates
                            // the expense, and a blank, zero or negative cost deletes it. For
                            // example, editing a cost from 200 to 0 removes the expense entry.
                            if (custoManutencao.HasValue && custoManutencao.Value > 0)
                            {
                                CriarOuAtualizarLancamentoFinanceiro(
                                    con,
                                    transacao,
                                    id,
                                    cmbVeiculo.Text,
                                    txtTipo.Text.Trim(),
                                    custoManutencao.Value,
                                    dpDataManutencao.SelectedDate.Value
                                );
                            }
                            else
                            {
                                EliminarLancamentoFinanceiro(con, transacao, id);
                            }

                            transacao.Commit();

                            AuditoriaService.Registar(
                                "Manutenções",
                                "EDITAR",
                                $"Manutenção atualizada. ID: {id}; Veículo: {cmbVeiculo.Text}; " +
                                $"Data: {dpDataManutencao.SelectedDate.Value:dd/MM/yyyy}; " +
                                "Tipo: " + txtTipo.Text.Trim() + "; " +
                                "Quilometragem: " + (quilometragem.HasValue ? quilometragem.Value.ToString() : "Não informada") + "; " +
                                "Custo: " + (custoManutencao.HasValue ? custoManutencao.Value.ToString("C") : "Não informado") + "; " +
                                "Financeiro: " + ((custoManutencao.HasValue && custoManutencao.Value > 0) ? "atualizado em Veículos" : "lançamento removido") + "."
                            );
                        }
                        else
                        {
                            transacao.Rollback();
                            MessageBox.Show("A manutenção selecionada já não existe.");
                            // This return skips the reload, so the grid keeps showing the missing
                            // row until the next reload.
                            return;
                        }
                    }
                    catch
                    {
                        try { transacao.Rollback(); } catch { }
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível atualizar a manutenção.\n\n" + ex.Message);
                return;
            }

            // After an edit the form keeps its values, unlike after a save, which clears it.
            CarregarManutencoes();

            MessageBox.Show("Manutenção atualizada com sucesso!");
        }

        /// <summary>
        /// Deletes the selected maintenance and its ledger entry in one transaction, after asking
        /// the user to confirm.
        /// </summary>
        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (gridManutencoes.SelectedItem == null)
            {
                MessageBox.Show("Selecione uma manutenção.");
                return;
            }

            DataRowView row =
                (DataRowView)gridManutencoes.SelectedItem;

            int id =
                Convert.ToInt32(row["Id"]);

            // The vehicle, type and date are read from the grid row before the delete, because the
            // audit text needs them once the row is gone.
            string veiculo =
                $"{row["Placa"]} - {row["Marca"]} {row["Modelo"]}";

            string tipoManutencao =
                row["Tipo"].ToString();

            DateTime dataManutencao =
                Convert.ToDateTime(row["DataManutencao"]);

            MessageBoxResult resultado =
                MessageBox.Show(
                    "Deseja realmente excluir esta manutenção?",
                    "Confirmação",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

            // Only "No" cancels the delete. Any other result goes on to delete.
            if (resultado == MessageBoxResult.No)
                return;

            try
            {
                using (MySqlConnection con =
                    Conexao.Abrir())
                using (MySqlTransaction transacao =
                    con.BeginTransaction())
                {
                    try
                    {
                        // The ledger entry is removed first, inside the same transaction, so no
                        // Financeiro row is left pointing at the deleted maintenance id. It is
                        // also restored if the maintenance delete then fails.
                        EliminarLancamentoFinanceiro(
                            con,
                            transacao,
                            id
                        );

                        string sql =
                            @"DELETE FROM ManutencoesVeiculos
                              WHERE Id=@Id";

                        MySqlCommand cmd =
                            new MySqlCommand(sql, con, transacao);

                        cmd.Parameters.AddWithValue(
                            "@Id",
                            id
                        );

                        int linhasAfetadas =
                            cmd.ExecuteNonQuery();

                        // If no maintenance row was deleted, the ledger deletion is rolled back as
                        // well and the user is told so.
                        if (linhasAfetadas > 0)
                        {
                            transacao.Commit();

                            // The audit text says a linked ledger entry was deleted whether or not
                            // one existed.
                            AuditoriaService.Registar(
                                "Manutenções",
                                "ELIMINAR",
                                $"Manutenção eliminada. ID: {id}; Veículo: {veiculo}; " +
                                $"Data: {dataManutencao:dd/MM/yyyy}; Tipo: {tipoManutencao}; " +
                                "Lançamento financeiro associado eliminado."
                            );
                        }
                        else
                        {
                            transacao.Rollback();
                            MessageBox.Show("A manutenção selecionada já não existe.");
                            return;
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
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível excluir a manutenção.\n\n" + ex.Message);
                return;
            }

            CarregarManutencoes();

            btnNovo_Click(null, null);

            MessageBox.Show(
                "Manutenção excluída com sucesso!"
            );
        }
        /// <summary>
        /// Filters the loaded rows in memory with a DataView RowFilter, matching the text as a
        /// substring of the plate, make, model or type. Wrapping [, ], * and % in brackets makes
        /// the LIKE expression treat them as literal characters, and doubling a single quote keeps
        /// it inside the string literal. For example, "50%" becomes "50[%]", and "O'Neil" becomes
        /// "O''Neil". An empty box gives '%%', which matches the rows.
        /// </summary>
        private void txtPesquisar_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            DataView dv =
                gridManutencoes.ItemsSource
                as DataView;

            // Until the grid has been loaded there is no view to filter, so the handler does
            // nothing.
            if (dv == null)
                return;

            string texto =
                Regex.Replace(txtPesquisar.Text, @"[\[\]\*%]", "[$0]")
                    .Replace("'", "''");

            dv.RowFilter =
                $@"
                   Placa LIKE '%{texto}%'
                OR Marca LIKE '%{texto}%'
                OR Modelo LIKE '%{texto}%'
                OR Tipo LIKE '%{texto}%'
                ";
        }

        /// <summary>
        /// Copies the selected row into the form so the edit handler can read it. A null selection,
        /// as after a reset or reload, returns without clearing the form.
        /// </summary>
        private void gridManutencoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridManutencoes.SelectedItem == null)
                return;

            DataRowView row =
                (DataRowView)gridManutencoes.SelectedItem;

            // A NULL maintenance date leaves the date picker as it was. A NULL next-maintenance
            // date, by contrast, clears its picker.
            if (!(row["DataManutencao"] == DBNull.Value))
                dpDataManutencao.SelectedDate =
                    Convert.ToDateTime(
                        row["DataManutencao"]
                    );

            txtTipo.Text =
                row["Tipo"].ToString();

            // DBNull.ToString() gives an empty string, so a NULL mileage or cost shows as blank
            // and is saved back as "not informed".
            txtQuilometragem.Text =
                row["Quilometragem"].ToString();

            // The cost text comes from the current culture's default decimal formatting, which the
            // save and edit handlers can parse back with the same culture.
            txtCusto.Text =
                row["Custo"].ToString();

            if (!(row["ProximaManutencao"]==DBNull.Value))
                dpProximaManutencao.SelectedDate =
                    Convert.ToDateTime(
                        row["ProximaManutencao"]
                    );
            else
                dpProximaManutencao.SelectedDate =
                    null;

            txtObservacoes.Text =
                row["Observacoes"].ToString();
            // The vehicle is found by its plate, because the grid row has no VeiculoId column.
            SelecionarVeiculo(row["Placa"].ToString());
        }

        /// <summary>
        /// Writes the expense for a maintenance using the caller's connection and transaction, so
        /// it commits or rolls back together with the maintenance statement. When the INSERT hits
        /// an existing primary or unique key, MySQL updates that row instead. Its type,
        /// description, value, date, category and origin are then rewritten, and RotaId is set to
        /// NULL.
        /// </summary>
        private void CriarOuAtualizarLancamentoFinanceiro(MySqlConnection conexao, MySqlTransaction transacao, int manutencaoId, string veiculo, string tipoManutencao, decimal custo, DateTime data)
        {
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
                    ManutencaoVeiculoId
                )
                VALUES
                (
                    N'Despesa',
                    @Descricao,
                    @Valor,
                    @Data,
                    N'Manutenção de Veículo',
                    N'Veículos',
                    NULL,
                    @ManutencaoId
                )
                ON DUPLICATE KEY UPDATE
                    Tipo = N'Despesa',
                    Descricao = @Descricao,
                    Valor = @Valor,
                    DataLancamento = @Data,
                    Categoria = N'Manutenção de Veículo',
                    Origem = N'Veículos',
                    RotaId = NULL";

            using (MySqlCommand cmd = new MySqlCommand(sql, conexao, transacao))
            {
                // Each named parameter appears in both the VALUES list and the UPDATE clause, and
                // the same value is used in both places.
                cmd.Parameters.Add("@ManutencaoId", MySqlConnector.MySqlDbType.Int32).Value = manutencaoId;

                // The description is built as "Manutenção - " followed by the combo's display text
                // and the type. For example, with the type "Troca de óleo" and the vehicle text
                // "ABC1234 - Ford Transit", it becomes "Manutenção - ABC1234 - Ford Transit -
                // Troca de óleo".
                cmd.Parameters.Add("@Descricao", MySqlConnector.MySqlDbType.VarChar, 300).Value =
                    "Manutenção - " + veiculo + " - " + tipoManutencao;

                var parametroValor =
                    cmd.Parameters.Add("@Valor", MySqlConnector.MySqlDbType.Decimal);

                // The value is sent as a decimal with precision 18 and scale 2, which means two
                // decimal places.
                parametroValor.Precision = 18;
                parametroValor.Scale = 2;
                parametroValor.Value = custo;

                // Only the date part is sent, so the time of day is dropped.
                cmd.Parameters.Add("@Data", MySqlConnector.MySqlDbType.Date).Value =
                    data.Date;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes every Financeiro row linked to the maintenance id within the caller's
        /// transaction. It does not check how many rows were deleted, so a maintenance with no
        /// ledger row is not an error.
        /// </summary>
        private void EliminarLancamentoFinanceiro(MySqlConnection conexao, MySqlTransaction transacao, int manutencaoId)
        {
            string sql = @"
                DELETE FROM Financeiro
                WHERE ManutencaoVeiculoId = @ManutencaoId;";

            using (MySqlCommand cmd = new MySqlCommand(sql, conexao, transacao))
            {
                cmd.Parameters.Add("@ManutencaoId", MySqlConnector.MySqlDbType.Int32).Value = manutencaoId;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Selects the combo item for the given plate. If no item matches, or the combo is not yet
        /// bound, the previous selection stays.
        /// </summary>
        private void SelecionarVeiculo(string placa)
        {
            DataView lista =
                cmbVeiculo.ItemsSource as DataView;

            if (lista == null)
                return;

            foreach (DataRowView item in lista)
            {
                // The " -" suffix keeps a plate from matching a longer one that starts the same
                // way. For example, "ABC12" matches "ABC12 - Ford Transit" but not "ABC123 - Fiat
                // Ducato".
                if (item["Veiculo"].ToString().StartsWith(placa + " -"))
                {
                    cmbVeiculo.SelectedValue = item["Id"];
                    return;
                }
            }
        }
    }
}
