/*
 * Runs a WPF window for registering freight jobs stored in the MySQL table Fretes: four combo
 * boxes pick the client, driver, vehicle and route by Id, and a grid lists every job joined to
 * their display names. Picking a grid row copies its values into the form through
 * gridFretes_SelectionChanged. The save, edit and delete buttons check the form, run a
 * parameterised command on a connection from Conexao.Abrir, and write an audit entry only when a
 * row was affected. After each change the grid is reloaded from the database. The search box
 * narrows the grid with a DataView row filter, without querying again.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;

using MySqlConnector;

namespace Transportadora_1
{
    public partial class Fretes : Window
    {
        public Fretes()
        {
            InitializeComponent();
            // Combos are filled before the grid, so they already hold their rows when a grid
            // selection later sets their SelectedValue to the row's Ids.
            CarregarCombos();
            CarregarFretes();
        }

        private void CarregarCombos()
        {
            // One connection serves all four lookups and is disposed when the block ends.
            using (MySqlConnection conexao = Conexao.Abrir())
            {
                CarregarCombo(
                    cmbCliente,
                    "SELECT Id, Nome FROM Clientes",
                    "Nome",
                    "Id",
                    conexao
                );

                CarregarCombo(
                    cmbMotorista,
                    "SELECT Id, Nome FROM Motoristas",
                    "Nome",
                    "Id",
                    conexao
                );

                CarregarCombo(
                    cmbVeiculo,
                    "SELECT Id, Placa FROM Veiculos",
                    "Placa",
                    "Id",
                    conexao
                );

                // MySQL's CONCAT yields NULL when Origem or Destino is NULL, so such a route shows
                // an empty entry.
                CarregarCombo(
                    cmbRota,
                    "SELECT Id, CONCAT(Origem, ' -> ', Destino) AS Rota FROM Rotas",
                    "Rota",
                    "Id",
                    conexao
                );
            }
        }

        private void CarregarCombo(
            ComboBox combo,
            string sql,
            string display,
            string value,
            MySqlConnection conexao)
        {
            // Binding to a DataView makes each combo item a DataRowView. ObterTextoCombo depends
            // on this to read the display column back out.
            MySqlDataAdapter adapter = new MySqlDataAdapter(
                sql,
                conexao
            );

            DataTable tabela = new DataTable();

            adapter.Fill(tabela);

            combo.ItemsSource =
                tabela.DefaultView;

            // The display and value names must match the column aliases in the query passed in.
            // With "Id" as the value path, SelectedValue holds the database key used in the INSERT
            // and UPDATE parameters.
            combo.DisplayMemberPath =
                display;

            combo.SelectedValuePath =
                value;
        }

        private void CarregarFretes()
        {
            using (MySqlConnection conexao = Conexao.Abrir())
            {
                // INNER JOINs drop any job whose client, driver, vehicle or route row is missing.
                // The raw Id columns are selected so gridFretes_SelectionChanged can put them back
                // into the combos.
                string sql = @"SELECT F.Id,
                                      C.Nome AS Cliente,
                                      M.Nome AS Motorista,
                                      V.Placa AS Veiculo,
                                      CONCAT(R.Origem, ' -> ', R.Destino) AS Rota,
                                      F.DataFrete,
                                      F.Valor,
                                      F.Status,
                                      F.ClienteId,
                                      F.MotoristaId,
                                      F.VeiculoId,
                                      F.RotaId
                               FROM Fretes F
                               INNER JOIN Clientes C ON F.ClienteId = C.Id
                               INNER JOIN Motoristas M ON F.MotoristaId = M.Id
                               INNER JOIN Veiculos V ON F.VeiculoId = V.Id
                               INNER JOIN Rotas R ON F.RotaId = R.Id";

                MySqlDataAdapter adapter =
                    new MySqlDataAdapter(sql, conexao);

                DataTable tabela = new DataTable();

                adapter.Fill(tabela);

                // Each call assigns a fresh DataView. Any RowFilter set by the search box is not
                // carried over until the search text changes again.
                gridFretes.ItemsSource =
                    tabela.DefaultView;
            }
        }

        private void txtPesquisar_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            DataView view =
                gridFretes.ItemsSource
                as DataView;

            // The grid has no DataView until CarregarFretes has run, so text changes before then
            // are ignored.
            if (view == null)
                return;

            // For example, typing 50% becomes 50[%], and O'Neil becomes O''Neil before it is
            // placed in the filter.
            string pesquisa =
                Regex.Replace(txtPesquisar.Text, @"[\[\]\*%]", "[$0]")
                .Replace("'", "''");

            // DataView.RowFilter uses its own expression syntax, not SQL, so doubling the single
            // quote is what keeps a typed apostrophe from ending the string literal. The LIKE
            // wildcards '*' and '%' and brackets typed by the user are wrapped in brackets, so
            // they are found literally.
            view.RowFilter =
                "Cliente LIKE '%" + pesquisa + "%' OR " +
                "Motorista LIKE '%" + pesquisa + "%' OR " +
                "Veiculo LIKE '%" + pesquisa + "%' OR " +
                "Rota LIKE '%" + pesquisa + "%' OR " +
                "Status LIKE '%" + pesquisa + "%'";
        }

        /// <summary>
        /// Also called as btnNovo_Click(null, null) after a save or delete, so it must not touch
        /// sender or e.
        /// </summary>
        private void btnNovo_Click(
            object sender,
            RoutedEventArgs e)
        {
            cmbCliente.SelectedIndex = -1;
            cmbMotorista.SelectedIndex = -1;
            cmbVeiculo.SelectedIndex = -1;
            cmbRota.SelectedIndex = -1;

            dtDataFrete.SelectedDate = null;

            txtValor.Clear();

            cmbStatus.SelectedIndex = -1;

            // Clearing the grid selection raises SelectionChanged, which returns at once on a null
            // item and leaves the just-cleared form alone.
            gridFretes.SelectedItem = null;
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, showing only that message. valor
        /// stays 0 unless the parse succeeds.
        /// </summary>
        private bool ValidarCampos(out decimal valor)
        {
            valor = 0m;

            // SelectedValue is null when nothing is picked, including after btnNovo_Click sets
            // SelectedIndex to -1.
            if (cmbCliente.SelectedValue == null ||
                cmbMotorista.SelectedValue == null ||
                cmbVeiculo.SelectedValue == null ||
                cmbRota.SelectedValue == null)
            {
                MessageBox.Show(
                    "Selecione cliente, motorista, veículo e rota."
                );

                return false;
            }

            // decimal.TryParse uses the current culture, so with a comma decimal separator
            // "1500,50" parses as 1500.50 while "1500.50" fails. Negative values and zero are
            // accepted.
            if (!decimal.TryParse(
                txtValor.Text,
                FormatoNumero.Estilo(txtValor.Text),
                System.Globalization.CultureInfo.CurrentCulture,
                out valor))
            {
                MessageBox.Show(
                    "Digite um valor válido."
                );

                return false;
            }

            if (dtDataFrete.SelectedDate == null)
            {
                MessageBox.Show(
                    "Selecione a data da entrega."
                );

                return false;
            }

            // The check is on SelectedItem because ObterStatus reads the ComboBoxItem's Content,
            // not a value path.
            if (cmbStatus.SelectedItem == null)
            {
                MessageBox.Show(
                    "Selecione o status."
                );

                return false;
            }

            return true;
        }

        private string ObterStatus()
        {
            // The cast requires every cmbStatus item to be a ComboBoxItem. It is only called after
            // ValidarCampos has confirmed an item is selected.
            ComboBoxItem item =
                (ComboBoxItem)cmbStatus.SelectedItem;

            return item.Content.ToString();
        }

        /// <summary>
        /// Returns the display text of the selected combo row, for audit messages only. It gives an
        /// empty string when nothing is selected or the column is NULL. The column names passed
        /// must match the aliases used in CarregarCombos.
        /// </summary>
        private string ObterTextoCombo(
            ComboBox combo,
            string coluna)
        {
            DataRowView item =
                combo.SelectedItem
                as DataRowView;

            if (item == null || item[coluna] == DBNull.Value)
                return string.Empty;

            return item[coluna].ToString();
        }

        private void btnSalvar_Click(
            object sender,
            RoutedEventArgs e)
        {
            decimal valor;

            if (!ValidarCampos(out valor))
                return;

            // The display texts are captured before the insert, so the audit entry records names
            // rather than Ids.
            string cliente =
                ObterTextoCombo(
                    cmbCliente,
                    "Nome"
                );

            string motorista =
                ObterTextoCombo(
                    cmbMotorista,
                    "Nome"
                );

            string veiculo =
                ObterTextoCombo(
                    cmbVeiculo,
                    "Placa"
                );

            string rota =
                ObterTextoCombo(
                    cmbRota,
                    "Rota"
                );

            string status =
                ObterStatus();

            // Value is safe to read here because ValidarCampos has already rejected a null
            // SelectedDate.
            DateTime dataFrete =
                dtDataFrete.SelectedDate.Value;

            int resultado;

            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    string sql = @"INSERT INTO Fretes
                                   (ClienteId, MotoristaId, VeiculoId, RotaId, DataFrete, Valor, Status)
                                   VALUES
                                   (@ClienteId, @MotoristaId, @VeiculoId, @RotaId, @DataFrete, @Valor, @Status)";

                    MySqlCommand comando =
                        new MySqlCommand(sql, conexao);

                    // The combo's SelectedValue is the row's Id column object from CarregarCombo
                    // and is passed through unchanged.
                    comando.Parameters.AddWithValue(
                        "@ClienteId",
                        cmbCliente.SelectedValue
                    );

                    comando.Parameters.AddWithValue(
                        "@MotoristaId",
                        cmbMotorista.SelectedValue
                    );

                    comando.Parameters.AddWithValue(
                        "@VeiculoId",
                        cmbVeiculo.SelectedValue
                    );

                    comando.Parameters.AddWithValue(
                        "@RotaId",
                        cmbRota.SelectedValue
                    );

                    comando.Parameters.AddWithValue(
                        "@DataFrete",
                        dataFrete
                    );

                    comando.Parameters.AddWithValue(
                        "@Valor",
                        valor
                    );

                    comando.Parameters.AddWithValue(
                        "@Status",
                        status
                    );

                    resultado = comando.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível guardar a entrega.\n\n" + ex.Message);
                return;
            }

            // The audit entry, grid reload and form reset happen only when the insert reports an
            // affected row. {5:N2} uses the current culture, so 1500.5 appears as 1,500.50 or
            // 1.500,50 depending on its separators.
            if (resultado > 0)
            {
                AuditoriaService.Registar(
                    "Fretes",
                    "INSERIR",
                    string.Format(
                        "Frete criado | Cliente: {0} | Motorista: {1} | Veículo: {2} | Rota: {3} | Data: {4:dd/MM/yyyy} | Valor: {5:N2} | Estado: {6}.",
                        cliente,
                        motorista,
                        veiculo,
                        rota,
                        dataFrete,
                        valor,
                        status
                    )
                );

                CarregarFretes();
                btnNovo_Click(null, null);

                MessageBox.Show("Entrega salva com sucesso!");
            }
        }

        private void btnEditar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Selection is checked before validation, so an empty selection shows this message
            // first, even if the form is also incomplete.
            if (gridFretes.SelectedItem == null)
            {
                MessageBox.Show(
                    "Selecione uma entrega."
                );

                return;
            }

            decimal valor;

            if (!ValidarCampos(out valor))
                return;

            DataRowView linha =
                (DataRowView)gridFretes.SelectedItem;

            // The Id comes from the selected grid row, while every other column comes from the
            // form. Whatever the combos show overwrites that row.
            int id =
                Convert.ToInt32(
                    linha["Id"]
                );

            string cliente =
                ObterTextoCombo(
                    cmbCliente,
                    "Nome"
                );

            string motorista =
                ObterTextoCombo(
                    cmbMotorista,
                    "Nome"
                );

            string veiculo =
                ObterTextoCombo(
                    cmbVeiculo,
                    "Placa"
                );

            string rota =
                ObterTextoCombo(
                    cmbRota,
                    "Rota"
                );

            string status =
                ObterStatus();

            DateTime dataFrete =
                dtDataFrete.SelectedDate.Value;

            int resultado;

            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    string sql = @"UPDATE Fretes
                                   SET ClienteId=@ClienteId,
                                       MotoristaId=@MotoristaId,
                                       VeiculoId=@VeiculoId,
                                       RotaId=@RotaId,
                                       DataFrete=@DataFrete,
                                       Valor=@Valor,
                                       Status=@Status
                                   WHERE Id=@Id";

                    MySqlCommand comando =
                        new MySqlCommand(sql, conexao);

                    comando.Parameters.AddWithValue(
                        "@Id",
                        id
                    );

                    comando.Parameters.AddWithValue(
                        "@ClienteId",
                        cmbCliente.SelectedValue
                    );

                    comando.Parameters.AddWithValue(
                        "@MotoristaId",
                        cmbMotorista.SelectedValue
                    );

                    comando.Parameters.AddWithValue(
                        "@VeiculoId",
                        cmbVeiculo.SelectedValue
                    );

                    comando.Parameters.AddWithValue(
                        "@RotaId",
                        cmbRota.SelectedValue
                    );

                    comando.Parameters.AddWithValue(
                        "@DataFrete",
                        dataFrete
                    );

                    comando.Parameters.AddWithValue(
                        "@Valor",
                        valor
                    );

                    comando.Parameters.AddWithValue(
                        "@Status",
                        status
                    );

                    resultado = comando.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível atualizar a entrega.\n\n" + ex.Message);
                return;
            }

            // When the UPDATE matches no row, resultado is 0 and neither the audit entry nor the
            // success message is produced.
            if (resultado > 0)
            {
                AuditoriaService.Registar(
                    "Fretes",
                    "EDITAR",
                    string.Format(
                        "Frete alterado | ID: {0} | Cliente: {1} | Motorista: {2} | Veículo: {3} | Rota: {4} | Data: {5:dd/MM/yyyy} | Valor: {6:N2} | Estado: {7}.",
                        id,
                        cliente,
                        motorista,
                        veiculo,
                        rota,
                        dataFrete,
                        valor,
                        status
                    )
                );

                // Reloading replaces the grid's items, so the selection is lost. Unlike insert and
                // delete, the form is not cleared and still shows the edited values.
                CarregarFretes();

                MessageBox.Show("Entrega atualizada com sucesso!");
            }
        }

        private void btnExcluir_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (gridFretes.SelectedItem == null)
            {
                MessageBox.Show(
                    "Selecione uma entrega."
                );

                return;
            }

            DataRowView linha =
                (DataRowView)gridFretes.SelectedItem;

            int id =
                Convert.ToInt32(
                    linha["Id"]
                );

            // For a delete, the audit text comes from the grid row's joined names, not the form,
            // since the form may have been changed after the row was selected.
            string cliente =
                linha["Cliente"].ToString();

            string motorista =
                linha["Motorista"].ToString();

            string veiculo =
                linha["Veiculo"].ToString();

            string rota =
                linha["Rota"].ToString();

            string status =
                linha["Status"].ToString();

            MessageBoxResult resposta =
                MessageBox.Show(
                    "Deseja realmente excluir esta entrega?",
                    "Confirmação",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

            // Any answer other than Yes, including closing the dialog, cancels before a connection
            // is opened.
            if (resposta
                != MessageBoxResult.Yes)
                return;

            int resultado;

            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    string sql = "DELETE FROM Fretes WHERE Id=@Id";

                    MySqlCommand comando =
                        new MySqlCommand(sql, conexao);

                    comando.Parameters.AddWithValue(
                        "@Id",
                        id
                    );

                    resultado = comando.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível excluir a entrega.\n\n" + ex.Message);
                return;
            }

            if (resultado > 0)
            {
                AuditoriaService.Registar(
                    "Fretes",
                    "ELIMINAR",
                    string.Format(
                        "Frete eliminado | ID: {0} | Cliente: {1} | Motorista: {2} | Veículo: {3} | Rota: {4} | Estado: {5}.",
                        id,
                        cliente,
                        motorista,
                        veiculo,
                        rota,
                        status
                    )
                );

                CarregarFretes();
                btnNovo_Click(null, null);

                MessageBox.Show("Entrega excluída com sucesso!");
            }
        }

        private void gridFretes_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // A null selection occurs when btnNovo_Click clears it or when CarregarFretes replaces
            // the items. Returning keeps the form as it is.
            if (gridFretes.SelectedItem == null)
                return;

            DataRowView linha =
                (DataRowView)gridFretes.SelectedItem;

            // WPF selects the combo item whose Id equals this value. If no item matches, the combo
            // is left with no selection.
            cmbCliente.SelectedValue =
                linha["ClienteId"];

            cmbMotorista.SelectedValue =
                linha["MotoristaId"];

            cmbVeiculo.SelectedValue =
                linha["VeiculoId"];

            cmbRota.SelectedValue =
                linha["RotaId"];

            // A NULL date leaves the date picker showing whatever date it held before.
            if (linha["DataFrete"] != DBNull.Value)
            {
                dtDataFrete.SelectedDate =
                    Convert.ToDateTime(
                        linha["DataFrete"]
                    );
            }

            // Valor is turned into text with the current culture, which is the same culture
            // ValidarCampos parses with, so an unchanged value passes validation again.
            txtValor.Text =
                linha["Valor"].ToString();

            string status =
                linha["Status"].ToString();

            // The stored status text is compared with each item's Content. If none matches,
            // cmbStatus keeps its previous selection.
            foreach (ComboBoxItem item
                     in cmbStatus.Items)
            {
                if (item.Content.ToString()
                    == status)
                {
                    cmbStatus.SelectedItem =
                        item;

                    break;
                }
            }
        }
    }
}
