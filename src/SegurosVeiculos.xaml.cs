/*
 * Manages vehicle insurance policies in a WPF window backed by MySQL. The constructor fills the
 * vehicle combo and the policy grid, and picking a grid row copies it into the form that the new,
 * save, edit and delete buttons act on. Each write runs in one transaction that also handles the
 * matching expense row in Financeiro. A positive annual value creates or updates that row, while
 * editing to no value or deleting the policy removes it. After the commit the action goes to the
 * audit log and the grid is reloaded, which binds a new view and drops any search filter.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;

namespace Transportadora_1
{
    public partial class SegurosVeiculos : Window
    {
        /// <summary>
        /// Vehicles load first, so the combo already has items when a grid row is selected and
        /// SelecionarVeiculo looks up its plate.
        /// </summary>
        public SegurosVeiculos()

        {
            InitializeComponent();
            CarregarVeiculos();
            CarregarSeguros();
        }

        private void CarregarVeiculos()
        {
            // Each loader opens its own connection, fills a DataTable and binds its default view.
            // That view is what the search filter and the vehicle lookup later read back through
            // ItemsSource.
            using (MySqlConnection conexao = Conexao.Abrir())
            {
                // The display text "Placa - Marca Modelo" is what SelecionarVeiculo matches by
                // prefix, and what save and edit record as the vehicle name.
                string sql = @"
                    SELECT
                        Id,
                        CONCAT(Placa, ' - ', Marca, ' ', Modelo) AS Veiculo
                    FROM Veiculos
                    ORDER BY Placa";

                MySqlDataAdapter adaptador = new MySqlDataAdapter(sql, conexao);
                DataTable tabela = new DataTable();

                adaptador.Fill(tabela);

                // With SelectedValuePath set to Id, SelectedValue yields the vehicle Id that save
                // and edit write as VeiculoId.
                cmbVeiculo.ItemsSource = tabela.DefaultView;
                cmbVeiculo.DisplayMemberPath = "Veiculo";
                cmbVeiculo.SelectedValuePath = "Id";
            }
        }

        private void CarregarSeguros()
        {
            using (MySqlConnection conexao = Conexao.Abrir())
            {
                // EstadoFinanceiro is 'Sem custo' for a null or non-positive value, 'Lançado' when
                // a linked Financeiro row exists, and 'Pendente' otherwise. For example, a policy
                // worth 450 with no expense row shows Pendente. The INNER JOIN hides policies
                // whose vehicle row is absent, and rows are sorted by soonest expiry, then newest
                // Id.
                string sql = @"
                    SELECT
                        S.Id,
                        V.Placa,
                        V.Marca,
                        V.Modelo,
                        S.Companhia,
                        S.NumeroApolice,
                        S.DataInicio,
                        S.DataValidade,
                        S.ValorAnual,
                        CASE
                            WHEN S.ValorAnual IS NULL OR S.ValorAnual <= 0 THEN N'Sem custo'
                            WHEN F.Id IS NOT NULL THEN N'Lançado'
                            ELSE N'Pendente'
                        END AS EstadoFinanceiro,
                        S.Observacoes
                    FROM SegurosVeiculos S
                    INNER JOIN Veiculos V
                        ON S.VeiculoId = V.Id
                    LEFT JOIN Financeiro F
                        ON F.SeguroVeiculoId = S.Id
                    ORDER BY S.DataValidade ASC, S.Id DESC";

                MySqlDataAdapter adaptador = new MySqlDataAdapter(sql, conexao);
                DataTable tabela = new DataTable();

                adaptador.Fill(tabela);

                gridSeguros.ItemsSource = tabela.DefaultView;
            }
        }


        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            // Clears the form for a new entry; save and delete also call it with null arguments,
            // which it never reads. Clearing the grid selection fires SelectionChanged, which
            // returns early on null, so the emptied fields stay empty.
            cmbVeiculo.SelectedIndex = -1;
            txtCompanhia.Clear();
            txtNumeroApolice.Clear();
            txtValorAnual.Clear();
            txtObservacoes.Clear();

            dpDataInicio.SelectedDate = DateTime.Today;
            dpDataValidade.SelectedDate = null;

            gridSeguros.SelectedItem = null;

            cmbVeiculo.Focus();
        }


        /// <summary>
        /// Checks the fields in screen order and stops at the first failure with a warning.
        /// valorAnual stays null when the value box is blank, so blank means "no value" rather than
        /// zero. Dates are compared by day, so a validity date equal to the start date passes.
        /// </summary>
        private bool ValidarCampos(out decimal? valorAnual)
        {
            valorAnual = null;

            if (cmbVeiculo.SelectedValue == null)
            {
                MessageBox.Show(
                    "Selecione um veículo.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            if (string.IsNullOrWhiteSpace(txtCompanhia.Text))
            {
                MessageBox.Show(
                    "Informe a companhia de seguros.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtCompanhia.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(txtNumeroApolice.Text))
            {
                MessageBox.Show(
                    "Informe o número da apólice.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtNumeroApolice.Focus();
                return false;
            }

            if (!dpDataInicio.SelectedDate.HasValue)
            {
                MessageBox.Show(
                    "Informe a data de início do seguro.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            if (!dpDataValidade.SelectedDate.HasValue)
            {
                MessageBox.Show(
                    "Informe a data de validade do seguro.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            if (dpDataValidade.SelectedDate.Value.Date <
                dpDataInicio.SelectedDate.Value.Date)
            {
                MessageBox.Show(
                    "A data de validade não pode ser anterior à data de início.",
                    "Datas inválidas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            if (!string.IsNullOrWhiteSpace(txtValorAnual.Text))
            {
                decimal valorConvertido;

                // Parsing uses the current culture's number format, so the decimal separator
                // depends on the machine settings. Zero passes here and later counts as no cost.
                if (!decimal.TryParse(txtValorAnual.Text, out valorConvertido))
                {
                    MessageBox.Show(
                        "Digite um valor anual válido.",
                        "Aviso",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    txtValorAnual.Focus();
                    return false;
                }

                if (valorConvertido < 0)
                {
                    MessageBox.Show(
                        "O valor anual não pode ser negativo.",
                        "Aviso",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return false;
                }

                valorAnual = valorConvertido;
            }

            return true;
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            decimal? valorAnual;

            if (!ValidarCampos(out valorAnual))
                return;

            // cmbVeiculo.Text is the displayed combo text, such as "AB-12-CD - Marca Modelo". It
            // is kept for the audit entry and the expense description.
            string veiculo = cmbVeiculo.Text;
            string companhia = txtCompanhia.Text.Trim();
            string numeroApolice = txtNumeroApolice.Text.Trim();
            DateTime dataInicio = dpDataInicio.SelectedDate.Value;
            DateTime dataValidade = dpDataValidade.SelectedDate.Value;

            // The insert and any expense row share one transaction, so a failed expense write also
            // undoes the new policy.
            using (MySqlConnection conexao = Conexao.Abrir())
            using (MySqlTransaction transacao = conexao.BeginTransaction())
            {
                try
                {
                    // ExecuteScalar returns the first result set, and since the INSERT yields
                    // none, that is the Id from LAST_INSERT_ID().
                    string sql = @"
                    INSERT INTO SegurosVeiculos
                    (
                        VeiculoId,
                        Companhia,
                        NumeroApolice,
                        DataInicio,
                        DataValidade,
                        ValorAnual,
                        Observacoes
                    )
                    VALUES
                    (
                        @VeiculoId,
                        @Companhia,
                        @NumeroApolice,
                        @DataInicio,
                        @DataValidade,
                        @ValorAnual,
                        @Observacoes
                    );

                    SELECT LAST_INSERT_ID();";

                    MySqlCommand comando = new MySqlCommand(sql, conexao, transacao);

                    comando.Parameters.AddWithValue("@VeiculoId", Convert.ToInt32(cmbVeiculo.SelectedValue));
                    comando.Parameters.AddWithValue("@Companhia", companhia);
                    comando.Parameters.AddWithValue("@NumeroApolice", numeroApolice);
                    comando.Parameters.AddWithValue("@DataInicio", dataInicio);
                    comando.Parameters.AddWithValue("@DataValidade", dataValidade);
                    comando.Parameters.AddWithValue("@ValorAnual", valorAnual.HasValue ? (object)valorAnual.Value : DBNull.Value);
                    comando.Parameters.AddWithValue("@Observacoes",
                        string.IsNullOrWhiteSpace(txtObservacoes.Text)
                            ? (object)DBNull.Value
                            : txtObservacoes.Text.Trim());

                    int idSeguro = Convert.ToInt32(comando.ExecuteScalar());

                    // A value of zero is stored but gets no expense row, which matches the 'Sem
                    // custo' state in the grid query.
                    if (valorAnual.HasValue && valorAnual.Value > 0)
                    {
                        CriarOuAtualizarLancamentoFinanceiro(conexao, transacao, idSeguro, veiculo, companhia, numeroApolice, valorAnual.Value, dataInicio);
                    }

                    transacao.Commit();

                    // The audit entry, reload and form reset come only after Commit.
                    if (idSeguro > 0)
                    {
                        AuditoriaService.Registar(
                            "Seguros",
                            "INSERIR",
                            "Seguro registado. " +
                            $"Veículo: {veiculo}; " +
                            $"Companhia: {companhia}; " +
                            $"Apólice: {numeroApolice}; " +
                            $"Início: {dataInicio:dd/MM/yyyy}; " +
                            $"Validade: {dataValidade:dd/MM/yyyy}; " +
                            $"Valor anual: {(valorAnual.HasValue ? valorAnual.Value.ToString("C") : "Não informado")}.");
                        CarregarSeguros();
                        btnNovo_Click(null, null);

                        MessageBox.Show(
                            "Seguro registado com sucesso!",
                            "Sucesso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            "O seguro não foi registado.",
                            "Aviso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                catch
                {
                    // Rollback can fail on its own, for example on a dropped connection, so that
                    // error is swallowed and the original exception is rethrown.
                    try { transacao.Rollback(); } catch { }
                    throw;
                }
            }
        }

        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            // Editing needs a selected row only for its Id; every written value comes from the
            // form.
            if (gridSeguros.SelectedItem == null)
            {
                MessageBox.Show(
                    "Selecione um seguro.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            decimal? valorAnual;

            if (!ValidarCampos(out valorAnual))
                return;

            DataRowView linha = (DataRowView)gridSeguros.SelectedItem;

            int idSeguro = Convert.ToInt32(linha["Id"]);
            string veiculo = cmbVeiculo.Text;
            string companhia = txtCompanhia.Text.Trim();
            string numeroApolice = txtNumeroApolice.Text.Trim();
            DateTime dataInicio = dpDataInicio.SelectedDate.Value;
            DateTime dataValidade = dpDataValidade.SelectedDate.Value;

            using (MySqlConnection conexao = Conexao.Abrir())
            using (MySqlTransaction transacao = conexao.BeginTransaction())
            {
                try
                {
                    string sql = @"
                    UPDATE SegurosVeiculos
                    SET
                        VeiculoId = @VeiculoId,
                        Companhia = @Companhia,
                        NumeroApolice = @NumeroApolice,
                        DataInicio = @DataInicio,
                        DataValidade = @DataValidade,
                        ValorAnual = @ValorAnual,
                        Observacoes = @Observacoes
                    WHERE Id = @Id";

                    MySqlCommand comando = new MySqlCommand(sql, conexao, transacao);

                    comando.Parameters.AddWithValue("@Id", idSeguro);
                    comando.Parameters.AddWithValue("@VeiculoId", Convert.ToInt32(cmbVeiculo.SelectedValue));
                    comando.Parameters.AddWithValue("@Companhia", companhia);
                    comando.Parameters.AddWithValue("@NumeroApolice", numeroApolice);
                    comando.Parameters.AddWithValue("@DataInicio", dataInicio);
                    comando.Parameters.AddWithValue("@DataValidade", dataValidade);
                    comando.Parameters.AddWithValue("@ValorAnual", valorAnual.HasValue ? (object)valorAnual.Value : DBNull.Value);
                    comando.Parameters.AddWithValue("@Observacoes",
                        string.IsNullOrWhiteSpace(txtObservacoes.Text)
                            ? (object)DBNull.Value
                            : txtObservacoes.Text.Trim());

                    // When no row is reported as changed, the warning is shown and Commit is
                    // skipped, so disposing the transaction discards the work.
                    int linhasAfetadas = comando.ExecuteNonQuery();

                    if (linhasAfetadas > 0)
                    {
                        // The upsert keeps the expense in line with the edited value and start
                        // date.
                        if (valorAnual.HasValue && valorAnual.Value > 0)
                        {
                            CriarOuAtualizarLancamentoFinanceiro(conexao, transacao, idSeguro, veiculo, companhia, numeroApolice, valorAnual.Value, dataInicio);
                        }
                        else
                        {
                            // Se o valor deixou de existir, o lançamento correspondente deixa de ficar no financeiro.
                            EliminarLancamentoFinanceiro(conexao, transacao, idSeguro);
                        }

                        transacao.Commit();
                        AuditoriaService.Registar(
                            "Seguros",
                            "EDITAR",
                            "Seguro atualizado. " +
                            $"ID: {idSeguro}; " +
                            $"Veículo: {veiculo}; " +
                            $"Companhia: {companhia}; " +
                            $"Apólice: {numeroApolice}; " +
                            $"Início: {dataInicio:dd/MM/yyyy}; " +
                            $"Validade: {dataValidade:dd/MM/yyyy}; " +
                            $"Valor anual: {(valorAnual.HasValue ? valorAnual.Value.ToString("C") : "Não informado")}.");

                        CarregarSeguros();

                        MessageBox.Show(
                            "Seguro atualizado com sucesso!",
                            "Sucesso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            "O seguro não foi encontrado ou não foi alterado.",
                            "Aviso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                catch
                {
                    try { transacao.Rollback(); } catch { }
                    throw;
                }
            }
        }

        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (gridSeguros.SelectedItem == null)
            {
                MessageBox.Show(
                    "Selecione um seguro.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The audit details are read from the row before confirmation and deletion, so the log
            // describes the policy that was removed.
            DataRowView linha = (DataRowView)gridSeguros.SelectedItem;

            int idSeguro = Convert.ToInt32(linha["Id"]);
            string veiculo = $"{linha["Placa"]} - {linha["Marca"]} {linha["Modelo"]}";
            string companhia = linha["Companhia"].ToString();
            string numeroApolice = linha["NumeroApolice"].ToString();
            DateTime dataInicio = Convert.ToDateTime(linha["DataInicio"]);
            DateTime dataValidade = Convert.ToDateTime(linha["DataValidade"]);

            MessageBoxResult resultado = MessageBox.Show(
                "Deseja realmente excluir este seguro?",
                "Confirmação",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (resultado != MessageBoxResult.Yes)
                return;

            using (MySqlConnection conexao = Conexao.Abrir())
            using (MySqlTransaction transacao = conexao.BeginTransaction())
            {
                try
                {
                    // The expense goes first, in the same transaction, so a policy delete that
                    // affects no row leaves this step uncommitted as well.
                    EliminarLancamentoFinanceiro(conexao, transacao, idSeguro);

                    string sql = @"
                    DELETE FROM SegurosVeiculos
                    WHERE Id = @Id";

                    MySqlCommand comando = new MySqlCommand(sql, conexao, transacao);
                    comando.Parameters.AddWithValue("@Id", idSeguro);

                    int linhasAfetadas = comando.ExecuteNonQuery();

                    if (linhasAfetadas > 0)
                    {
                        transacao.Commit();
                        AuditoriaService.Registar(
                            "Seguros",
                            "ELIMINAR",
                            "Seguro eliminado. " +
                            $"ID: {idSeguro}; " +
                            $"Veículo: {veiculo}; " +
                            $"Companhia: {companhia}; " +
                            $"Apólice: {numeroApolice}; " +
                            $"Início: {dataInicio:dd/MM/yyyy}; " +
                            $"Validade: {dataValidade:dd/MM/yyyy}.");
                        CarregarSeguros();
                        btnNovo_Click(null, null);

                        MessageBox.Show(
                            "Seguro excluído com sucesso!",
                            "Sucesso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            "O seguro não foi encontrado.",
                            "Aviso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                catch
                {
                    try { transacao.Rollback(); } catch { }
                    throw;
                }
            }

        }

        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            DataView visualizacao = gridSeguros.ItemsSource as DataView;

            if (visualizacao == null)
                return;

            // Escapes the typed text for a DataView LIKE filter by wrapping [, ], * and % in
            // brackets and doubling single quotes. For example, "50%" becomes "50[%]" and "d'Ouro"
            // becomes "d''Ouro".
            string texto = string.Concat(txtPesquisar.Text.Select(c => "[]*%".IndexOf(c) >= 0 ? "[" + c + "]" : c.ToString()))
                .Replace("'", "''");

            // A row stays visible when any of the five columns contains the text, and an empty box
            // gives LIKE '%%', which shows all rows. The filter belongs to the current view, so it
            // is lost when CarregarSeguros binds a new one.
            visualizacao.RowFilter =
                "Placa LIKE '%" + texto + "%' OR " +
                "Marca LIKE '%" + texto + "%' OR " +
                "Modelo LIKE '%" + texto + "%' OR " +
                "Companhia LIKE '%" + texto + "%' OR " +
                "NumeroApolice LIKE '%" + texto + "%'";
        }


        /// <summary>
        /// Copies the selected row into the form, with DBNull turning into empty text through
        /// ToString. So a policy with no annual value shows a blank box, and saving it again keeps
        /// the value null. Returns early on null, which happens when the selection is cleared or
        /// the grid reloads.
        /// </summary>
        private void gridSeguros_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridSeguros.SelectedItem == null)
                return;

            DataRowView linha = (DataRowView)gridSeguros.SelectedItem;

            txtCompanhia.Text = linha["Companhia"].ToString();
            txtNumeroApolice.Text = linha["NumeroApolice"].ToString();
            txtValorAnual.Text = linha["ValorAnual"].ToString();
            txtObservacoes.Text = linha["Observacoes"].ToString();

            if (linha["DataInicio"] != DBNull.Value)
            {
                dpDataInicio.SelectedDate = Convert.ToDateTime(linha["DataInicio"]);
            }
            else
            {
                dpDataInicio.SelectedDate = null;
            }

            if (linha["DataValidade"] != DBNull.Value)
            {
                dpDataValidade.SelectedDate = Convert.ToDateTime(linha["DataValidade"]);
            }
            else
            {
                dpDataValidade.SelectedDate = null;
            }

            // The vehicle is found by plate, because the grid query does not return VeiculoId.
            SelecionarVeiculo(linha["Placa"].ToString());
        }

        
        /// <summary>
        /// Inserts the expense linked to seguroId, or updates it when the insert collides with a
        /// unique key in Financeiro; the table decides which columns form that key. The entry is a
        /// 'Despesa' dated on the policy start, with the time dropped, and described as "Seguro -
        /// &lt;veículo&gt; - &lt;companhia&gt; - Apólice &lt;número&gt;".
        /// </summary>
        private void CriarOuAtualizarLancamentoFinanceiro(MySqlConnection conexao, MySqlTransaction transacao, int seguroId, string veiculo, string companhia, string numeroApolice, decimal valor, DateTime data)
        {
            const string sql = @"
                INSERT INTO Financeiro
                (Tipo,Descricao,Valor,DataLancamento,Categoria,Origem,RotaId,SeguroVeiculoId)
                VALUES
                (N'Despesa',@Descricao,@Valor,@Data,N'Seguro de Veículo',N'Veículos',NULL,@SeguroId)
                ON DUPLICATE KEY UPDATE
                    Tipo=N'Despesa',
                    Descricao=@Descricao,
                    Valor=@Valor,
                    DataLancamento=@Data,
                    Categoria=N'Seguro de Veículo',
                    Origem=N'Veículos',
                    RotaId=NULL";

            using (MySqlCommand comando = new MySqlCommand(sql, conexao, transacao))
            {
                comando.Parameters.Add("@SeguroId", MySqlConnector.MySqlDbType.Int32).Value = seguroId;
                comando.Parameters.Add("@Descricao", MySqlConnector.MySqlDbType.VarChar, 300).Value = $"Seguro - {veiculo} - {companhia} - Apólice {numeroApolice}";
                comando.Parameters.Add("@Valor", MySqlConnector.MySqlDbType.Decimal).Precision = 18;
                comando.Parameters["@Valor"].Scale = 2;
                comando.Parameters["@Valor"].Value = valor;
                comando.Parameters.Add("@Data", MySqlConnector.MySqlDbType.Date).Value = data.Date;
                comando.ExecuteNonQuery();
            }
        }

        private void EliminarLancamentoFinanceiro(MySqlConnection conexao, MySqlTransaction transacao, int seguroId)
        {
            // Removes every Financeiro row linked to the policy; finding no matching row is not an
            // error.
            const string sql = @"DELETE FROM Financeiro WHERE SeguroVeiculoId=@SeguroId;";

            using (MySqlCommand comando = new MySqlCommand(sql, conexao, transacao))
            {
                comando.Parameters.Add("@SeguroId", MySqlConnector.MySqlDbType.Int32).Value = seguroId;
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Matches the combo text prefix "placa -" built by the vehicle query's CONCAT. For plate
        /// "AB-12-CD" it picks "AB-12-CD - Marca Modelo" and stops at the first match.
        /// </summary>
        private void SelecionarVeiculo(string placa)
        {
            DataView visualizacao = cmbVeiculo.ItemsSource as DataView;

            if (visualizacao == null)
                return;

            foreach (DataRowView linha in visualizacao)
            {
                if (linha["Veiculo"].ToString().StartsWith(placa + " -"))
                {
                    cmbVeiculo.SelectedValue = linha["Id"];
                    return;
                }
            }

            // When no vehicle matches, the selection is cleared so the form doesn't keep showing
            // the previous row's vehicle.
            cmbVeiculo.SelectedIndex = -1;
        }

    }
}
