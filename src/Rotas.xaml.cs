/*
 * Manages delivery routes stored in MySQL in one window that runs in one of two modes, chosen by
 * the constructor. In list mode it shows a searchable grid of routes filled by CarregarRotas. From
 * there it hands creating and editing to a separate RotaFicha dialog, opens ConsultaRotaPedidos on
 * double-click, and builds a printable route sheet with QR and Code 128 images. In form mode the
 * grid is hidden but still holds the current route: selecting a row copies its columns into the
 * editor controls, and Salvar or Editar validate those controls and run an INSERT or UPDATE.
 * Lookup tables for drivers, helpers, vehicles and trailers are bound before the routes load, so
 * the ids copied from a row can resolve in the combos. Each successful insert, update, delete and
 * sheet print is recorded through AuditoriaService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySqlConnector;

namespace Transportadora_1
{
    public partial class Rotas : Window
    {
        /// <summary>
        /// Drivers read by CarregarMotoristas. Its DefaultView feeds cmbMotorista, and a copy of
        /// its rows feeds cmbAjudante.
        /// </summary>
        private DataTable tabelaMotoristas;

        /// <summary>
        /// Vehicles whose trimmed TipoVeiculo is not 'Reboque', with NULL counting as not. This
        /// table is bound to cmbVeiculo.
        /// </summary>
        private DataTable tabelaVeiculos;

        /// <summary>
        /// Vehicles whose trimmed TipoVeiculo equals 'Reboque', bound to cmbReboque. Together with
        /// tabelaVeiculos it splits the Veiculos table in two.
        /// </summary>
        private DataTable tabelaReboques;

        /// <summary>
        /// True when the window acts as the editor form instead of the route list.
        /// ConfigurarModoJanela reads it, and so do the Novo, Editar and Excluir handlers, to
        /// decide between opening a separate form and acting on the controls in place.
        /// </summary>
        private bool modoFichaSeparada = false;

        /// <summary>
        /// Route id the form was opened for, or null for a new route. In form mode it sets the
        /// title and decides whether Salvar or Editar is offered.
        /// </summary>
        private int? rotaInicialFicha = null;

        /// <summary>
        /// The default constructor opens list mode with no preselected route.
        /// </summary>
        public Rotas() : this(false, null)
        {
        }

        public Rotas(bool modoFicha, int? rotaId)
        {
            modoFichaSeparada = modoFicha;
            rotaInicialFicha = rotaId;

            // InitializeComponent has to run first, because every later step touches named
            // controls.
            InitializeComponent();
            // Sets the blank editor defaults before any data arrives.
            PrepararFormulario();
            // The combos are bound before the grid is filled. Selecting a row later sets their
            // SelectedValue, which can only match once ItemsSource is in place.
            CarregarListas();
            // Fills the grid with no search filter. CarregarRotaNaFicha below depends on these
            // rows being present.
            CarregarRotas();
            ConfigurarModoJanela();

            // In form mode with an id, the matching row is selected, and SelectionChanged then
            // copies it into the editor.
            if (modoFichaSeparada && rotaInicialFicha.HasValue)
                CarregarRotaNaFicha(rotaInicialFicha.Value);
        }

        /// <summary>
        /// List mode shows the grid, the search box and the list buttons, and hides the editor and
        /// Salvar. Form mode hides the list controls and shows the editor. Depending on the route
        /// id, form mode offers Salvar for a new route or Editar for an existing one, never both.
        /// </summary>
        private void ConfigurarModoJanela()
        {
            if (!modoFichaSeparada)
            {
                pnlEditorRota.Visibility = Visibility.Collapsed;
                pnlListaRotas.Visibility = Visibility.Visible;
                pnlPesquisa.Visibility = Visibility.Visible;
                btnNovo.Visibility = Visibility.Visible;
                btnSalvar.Visibility = Visibility.Collapsed;
                btnEditar.Visibility = Visibility.Visible;
                btnExcluir.Visibility = Visibility.Visible;
                btnCriarRota.Visibility = Visibility.Visible;
                btnImprimirFolhaRota.Visibility = Visibility.Visible;
                return;
            }

            // The title follows the mode: an id means editing an existing route, and no id means a
            // new one.
            Title = rotaInicialFicha.HasValue
                ? "Editar Rota - LOGISIMPLE"
                : "Nova Rota - LOGISIMPLE";

            pnlEditorRota.Visibility = Visibility.Visible;
            pnlListaRotas.Visibility = Visibility.Collapsed;
            pnlPesquisa.Visibility = Visibility.Collapsed;
            btnCriarRota.Visibility = Visibility.Collapsed;
            btnImprimirFolhaRota.Visibility = Visibility.Collapsed;
            btnNovo.Visibility = Visibility.Collapsed;
            btnExcluir.Visibility = Visibility.Collapsed;

            // Exactly one of Salvar (INSERT) and Editar (UPDATE) is visible in form mode.
            btnSalvar.Visibility = rotaInicialFicha.HasValue ? Visibility.Collapsed : Visibility.Visible;
            btnEditar.Visibility = rotaInicialFicha.HasValue ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The route is found only among rows already loaded in the grid; if it is missing or has a
        /// null Id, the user is warned and the window closes from Loaded, once it is shown.
        /// </summary>
        private void CarregarRotaNaFicha(int rotaId)
        {
            // Items that are not DataRowView, and rows whose Id is NULL, are skipped. The first
            // row whose Id equals rotaId wins.
            foreach (object item in gridRotas.Items)
            {
                DataRowView rowView = item as DataRowView;
                if (rowView == null)
                    continue;

                if (rowView["Id"] == DBNull.Value)
                    continue;

                int idAtual = Convert.ToInt32(rowView["Id"]);
                if (idAtual != rotaId)
                    continue;

                // Setting SelectedItem raises gridRotas_SelectionChanged, which fills the editor
                // controls from this row.
                gridRotas.SelectedItem = rowView;
                return;
            }

            MessageBox.Show("Não foi possível carregar a rota selecionada.", "Rotas", MessageBoxButton.OK, MessageBoxImage.Warning);
            Loaded += (s, e) => Close();
        }

        private void AbrirFichaSeparada(int? rotaId)
        {
            // RotaFicha receives the id, or null for a new route, and is owned by this window so
            // it stays on top of it.
            RotaFicha ficha = new RotaFicha(rotaId);
            ficha.Owner = this;
            // ShowDialog blocks until the form is closed, so the reload below sees whatever it
            // saved.
            ficha.ShowDialog();
            // Reloads with the current search text so the list keeps its filter after the form
            // closes.
            CarregarRotas(txtPesquisar.Text);
        }

        /// <summary>
        /// Puts the editor into its blank state: today's date, the first Estado item if there is
        /// one, and no selection in the four lookup combos.
        /// </summary>
        private void PrepararFormulario()
        {
            dpDataRota.SelectedDate = DateTime.Today;

            if (cmbEstado.Items.Count > 0)
                cmbEstado.SelectedIndex = 0;

            cmbMotorista.SelectedIndex = -1;
            cmbAjudante.SelectedIndex = -1;
            cmbVeiculo.SelectedIndex = -1;
            cmbReboque.SelectedIndex = -1;
        }

        private void CarregarListas()
        {
            // Drivers load before vehicles. Each loader reports its own error, so one failing does
            // not stop the other.
            CarregarMotoristas();
            CarregarVeiculos();
        }

        private void CarregarMotoristas()
        {
            try
            {
                // SELECT * is used so the display column can be picked from whichever columns the
                // table actually has.
                using (MySqlConnection con = Conexao.Abrir())
                using (MySqlDataAdapter da = new MySqlDataAdapter("SELECT * FROM Motoristas ORDER BY Id", con))
                {
                    tabelaMotoristas = new DataTable();
                    da.Fill(tabelaMotoristas);
                }

                // The first of these names present in the result becomes the display column. With
                // none present, the combos show the Id instead.
                string campoNome = ObterPrimeiraColunaExistente(
                    tabelaMotoristas.Columns,
                    "Nome",
                    "NomeCompleto",
                    "Motorista",
                    "Designacao");

                if (string.IsNullOrWhiteSpace(campoNome))
                    campoNome = "Id";

                cmbMotorista.ItemsSource = tabelaMotoristas.DefaultView;
                cmbMotorista.DisplayMemberPath = campoNome;
                cmbMotorista.SelectedValuePath = "Id";

                // Clone copies only the schema, and ImportRow then copies each row. This gives
                // cmbAjudante its own table and view with the same rows instead of sharing
                // tabelaMotoristas.DefaultView with cmbMotorista.
                DataTable tabelaAjudantes = tabelaMotoristas.Clone();
                foreach (DataRow row in tabelaMotoristas.Rows)
                    tabelaAjudantes.ImportRow(row);

                cmbAjudante.ItemsSource = tabelaAjudantes.DefaultView;
                cmbAjudante.DisplayMemberPath = campoNome;
                cmbAjudante.SelectedValuePath = "Id";
            }
            catch (Exception ex)
            {
                // The error is shown and swallowed, so the constructor goes on. The driver and
                // helper combos may then be left unbound, and saving cannot pass validation.
                MessageBox.Show(
                    "Não foi possível carregar os motoristas/ajudantes.\n\n" + ex.Message,
                    "Erro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CarregarVeiculos()
        {
            try
            {
                // Both vehicle queries share this one connection.
                using (MySqlConnection con = Conexao.Abrir())
                {
                    // IFNULL turns a NULL type into '', so vehicles without a type count as main
                    // vehicles. Only rows whose trimmed type is 'Reboque' are excluded.
                    string sqlTracos = @"
                        SELECT *
                        FROM Veiculos
                        WHERE IFNULL(LTRIM(RTRIM(TipoVeiculo)), '') <> 'Reboque'
                        ORDER BY Id;";

                    using (MySqlDataAdapter da = new MySqlDataAdapter(sqlTracos, con))
                    {
                        tabelaVeiculos = new DataTable();
                        da.Fill(tabelaVeiculos);
                    }

                    // This filter is the exact complement of the one above. A NULL or blank type
                    // never equals 'Reboque', so each vehicle lands in one of the two tables and
                    // not both.
                    string sqlReboques = @"
                        SELECT *
                        FROM Veiculos
                        WHERE LTRIM(RTRIM(IFNULL(TipoVeiculo, ''))) = 'Reboque'
                        ORDER BY Id;";

                    using (MySqlDataAdapter da = new MySqlDataAdapter(sqlReboques, con))
                    {
                        tabelaReboques = new DataTable();
                        da.Fill(tabelaReboques);
                    }
                }

                // The first name present in the vehicles result becomes the display column. For
                // example, a table with Matricula and Modelo but no Placa shows Matricula.
                string campoVeiculo = ObterPrimeiraColunaExistente(
                    tabelaVeiculos.Columns,
                    "Placa",
                    "placa",
                    "Matricula",
                    "matricula",
                    "Matrícula",
                    "matrícula",
                    "Veiculo",
                    "Designacao",
                    "Modelo",
                    "modelo");

                // With no known column, the plain Id is shown so the combo still lists something
                // selectable.
                if (string.IsNullOrWhiteSpace(campoVeiculo))
                    campoVeiculo = "Id";

                cmbVeiculo.ItemsSource = tabelaVeiculos.DefaultView;
                cmbVeiculo.DisplayMemberPath = campoVeiculo;
                cmbVeiculo.SelectedValuePath = "Id";

                // The trailer display column is resolved separately, against the trailer table's
                // own columns.
                string campoReboque = ObterPrimeiraColunaExistente(
                    tabelaReboques.Columns,
                    "Placa",
                    "placa",
                    "Matricula",
                    "matricula",
                    "Matrícula",
                    "matrícula",
                    "Veiculo",
                    "Designacao",
                    "Modelo",
                    "modelo");

                if (string.IsNullOrWhiteSpace(campoReboque))
                    campoReboque = "Id";

                // Trailers are optional in validation, so an empty trailer list does not block
                // saving.
                cmbReboque.ItemsSource = tabelaReboques.DefaultView;
                cmbReboque.DisplayMemberPath = campoReboque;
                cmbReboque.SelectedValuePath = "Id";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar os veículos/reboques.\n\n" + ex.Message,
                    "Erro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the candidates in the order given and returns the first name the column
        /// collection contains. It returns an empty string when none match or no candidates are
        /// passed, and callers treat empty as falling back to Id.
        /// </summary>
        private static string ObterPrimeiraColunaExistente(
            DataColumnCollection colunas,
            params string[] possibilidades)
        {
            foreach (string possibilidade in possibilidades)
            {
                if (colunas.Contains(possibilidade))
                    return possibilidade;
            }

            return string.Empty;
        }

        private void btnCriarRota_Click(object sender, RoutedEventArgs e)
        {
            // CriarRota is opened modally without an owner.
            CriarRota janela = new CriarRota();
            janela.ShowDialog();
            // Reloads with no search argument, so the grid lists every route even if the search
            // box still holds text.
            CarregarRotas();
        }

        /// <summary>
        /// Rebuilds the grid from one query. A new DataTable replaces the grid source each time, so
        /// any current selection is lost and SelectionChanged sees a null item.
        /// </summary>
        private void CarregarRotas(string pesquisa = null)
        {
            try
            {
                // TotalIncidencias counts orders in state 'Incidência' whose notes contain the
                // marker for this route followed by a space. For route 12 it matches 'Incidência
                // na rota #12 ' but not '#120', because of that trailing space. TRK lists the
                // distinct, sorted, non-blank client TRK codes of the route's orders, joined by ',
                // ', and gives '' when there are none.
                string sql = @"SELECT
 r.Id,
 r.MotoristaId,
 r.AjudanteId,
 r.VeiculoId,
 r.ReboqueId,
 IFNULL(m.Nome,'') AS Motorista,
 IFNULL(a.Nome,'') AS Ajudante,
 IFNULL(v.Placa,'') AS Veiculo,
 IFNULL(rv.Placa,'') AS Reboque,
 (SELECT COUNT(*) FROM RotaPedidos x WHERE x.RotaId=r.Id) AS TotalEntregas,
 (SELECT COUNT(*) FROM Pedidos x WHERE x.Estado='Incidência'
   AND IFNULL(x.Observacoes,'') LIKE CONCAT('%Incidência na rota #',r.Id,' %')) AS TotalIncidencias,
 IFNULL((SELECT GROUP_CONCAT(DISTINCT c.TRK ORDER BY c.TRK SEPARATOR ', ')
   FROM RotaPedidos rp INNER JOIN Pedidos p ON p.Id=rp.PedidoId
   LEFT JOIN Clientes c ON c.Id=p.ClienteId
   WHERE rp.RotaId=r.Id AND IFNULL(c.TRK,'')<>''),'') AS TRK,
 r.DataRota,r.Estado,r.Valor,r.Observacoes,
 r.Origem,r.Destino,r.Distancia,r.TempoEstimado
FROM Rotas r
LEFT JOIN Motoristas m ON m.Id=r.MotoristaId
LEFT JOIN Motoristas a ON a.Id=r.AjudanteId
LEFT JOIN Veiculos v ON v.Id=r.VeiculoId
LEFT JOIN Veiculos rv ON rv.Id=r.ReboqueId
WHERE @Pesquisa=''
 OR CAST(r.Id AS CHAR) LIKE @Termo
 OR IFNULL(m.Nome,'') LIKE @Termo OR IFNULL(a.Nome,'') LIKE @Termo
 OR IFNULL(v.Placa,'') LIKE @Termo OR IFNULL(rv.Placa,'') LIKE @Termo
 OR IFNULL(r.Estado,'') LIKE @Termo
 OR DATE_FORMAT(r.DataRota,'%d/%m/%Y') LIKE @Termo
 OR CAST(r.Valor AS CHAR) LIKE @Termo
 OR IFNULL(r.Observacoes,'') LIKE @Termo
 OR EXISTS (SELECT 1 FROM RotaPedidos rp
   INNER JOIN Pedidos p ON p.Id=rp.PedidoId
   LEFT JOIN Clientes c ON c.Id=p.ClienteId
   WHERE rp.RotaId=r.Id AND
   (IFNULL(c.TRK,'') LIKE @Termo OR IFNULL(c.Nome,'') LIKE @Termo
    OR IFNULL(p.NumeroGuia,'') LIKE @Termo OR CAST(p.Id AS CHAR) LIKE @Termo))
ORDER BY r.Id DESC;";

                using (MySqlConnection con = Conexao.Abrir())
                using (MySqlDataAdapter da = new MySqlDataAdapter(sql, con))
                {
                    // The search text is trimmed, so a search of only spaces behaves like an empty
                    // one.
                    string termo = (pesquisa ?? string.Empty).Trim();
                    // Compared with '' in the WHERE clause, so an empty term disables filtering
                    // and every route is returned.
                    da.SelectCommand.Parameters.Add("@Pesquisa", MySqlDbType.VarChar, 200).Value = termo;
                    // Wrapped in % for a contains match against id, names, plates, state, the date
                    // as dd/mm/yyyy, value, notes, and the TRK, client name, guide number or id of
                    // any linked order. For example, '12' matches route 112 or a value of 120.00.
                    // Any % or _ the user types also acts as a LIKE wildcard.
                    da.SelectCommand.Parameters.Add("@Termo", MySqlDbType.VarChar, 204).Value = "%" + termo + "%";
                    DataTable tabela = new DataTable();
                    da.Fill(tabela);
                    gridRotas.ItemsSource = tabela.DefaultView;
                }
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whichever source it had before the call.
                MessageBox.Show(
                    "Não foi possível carregar as rotas.\n\n" + ex.Message,
                    "Erro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// In list mode Novo opens a blank separate form. In form mode it clears the editor in
        /// place, and Salvar and Excluir also call it with null arguments to reset the controls.
        /// </summary>
        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            if (!modoFichaSeparada)
            {
                AbrirFichaSeparada(null);
                return;
            }

            // Clearing the selection raises SelectionChanged with no row, which returns early, so
            // the resets below are not overwritten.
            gridRotas.SelectedItem = null;

            cmbMotorista.SelectedIndex = -1;
            cmbAjudante.SelectedIndex = -1;
            cmbVeiculo.SelectedIndex = -1;
            cmbReboque.SelectedIndex = -1;

            dpDataRota.SelectedDate = DateTime.Today;

            if (cmbEstado.Items.Count > 0)
                cmbEstado.SelectedIndex = 0;

            txtValor.Clear();
            txtObservacoes.Clear();
            txtOrigem.Clear();
            txtDestino.Clear();
            txtDistancia.Clear();
            txtTempoEstimado.Clear();

            // Focus goes to the first field that ValidarFormulario checks.
            cmbMotorista.Focus();
        }

        /// <summary>
        /// Checks the fields in a fixed order and stops at the first problem, showing a message and
        /// focusing that control. On success valor holds the parsed value, or 0 when its box is
        /// blank, and distancia holds the parsed distance or null.
        /// </summary>
        private bool ValidarFormulario(out decimal valor, out decimal? distancia)
        {
            valor = 0;
            distancia = null;

            // A driver is required, and the INSERT and UPDATE rely on this check before converting
            // SelectedValue.
            if (cmbMotorista.SelectedValue == null)
            {
                MessageBox.Show("Selecione o motorista.");
                cmbMotorista.Focus();
                return false;
            }

            // The helper is optional, but when chosen its id must differ from the driver's. For
            // example, driver 5 with helper 5 is refused. Both combos list the same Motoristas
            // rows, so their ids are comparable.
            if (cmbAjudante.SelectedValue != null &&
                Convert.ToInt32(cmbMotorista.SelectedValue) == Convert.ToInt32(cmbAjudante.SelectedValue))
            {
                MessageBox.Show(
                    "O motorista e o ajudante não podem ser a mesma pessoa.",
                    "Rotas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                cmbAjudante.Focus();
                return false;
            }

            // A main vehicle is required, and the writes convert its SelectedValue without a null
            // check.
            if (cmbVeiculo.SelectedValue == null)
            {
                MessageBox.Show("Selecione o veículo.");
                cmbVeiculo.Focus();
                return false;
            }

            // The trailer is optional too. When set, it must have a different id from the main
            // vehicle.
            if (cmbReboque.SelectedValue != null &&
                Convert.ToInt32(cmbVeiculo.SelectedValue) == Convert.ToInt32(cmbReboque.SelectedValue))
            {
                MessageBox.Show(
                    "O veículo principal e o reboque não podem ser o mesmo registo.",
                    "Rotas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                cmbReboque.Focus();
                return false;
            }

            // The writes read SelectedDate.Value, so a missing date has to stop here.
            if (dpDataRota.SelectedDate == null)
            {
                MessageBox.Show("Selecione a data da rota.");
                dpDataRota.Focus();
                return false;
            }

            // Parsed in the current culture, so where "." groups digits "1.234,50" gives 1234.50,
            // while "1234.50" is refused rather than read with "." as a group separator.
            if (!string.IsNullOrWhiteSpace(txtValor.Text) &&
                !decimal.TryParse(
                    txtValor.Text.Trim(),
                    FormatoNumero.Estilo(txtValor.Text),
                    CultureInfo.CurrentCulture,
                    out valor))
            {
                MessageBox.Show("Digite um valor válido.");
                txtValor.Focus();
                return false;
            }

            // A blank distance is stored as NULL; otherwise it is read like the value.
            if (!string.IsNullOrWhiteSpace(txtDistancia.Text))
            {
                if (!decimal.TryParse(
                        txtDistancia.Text.Trim(),
                        FormatoNumero.Estilo(txtDistancia.Text),
                        CultureInfo.CurrentCulture,
                        out decimal distanciaLida))
                {
                    MessageBox.Show("Digite uma distância válida.");
                    txtDistancia.Focus();
                    return false;
                }

                // Assigned only after a successful parse, so a blank box leaves distancia null.
                distancia = distanciaLida;
            }

            return true;
        }

        /// <summary>
        /// Returns the Content of a selected ComboBoxItem if there is one. Otherwise it falls back
        /// to the combo's text, which is where SelecionarEstado puts a state that matched no item.
        /// </summary>
        private string ObterEstadoSelecionado()
        {
            ComboBoxItem item = cmbEstado.SelectedItem as ComboBoxItem;

            if (item != null)
                return Convert.ToString(item.Content);

            return cmbEstado.Text.Trim();
        }

        /// <summary>
        /// Origin, destination, distance and estimated time of the route, as RelatorioRotas and
        /// Fretes read them; blank fields are stored as NULL.
        /// </summary>
        private void AdicionarParametrosPercurso(MySqlCommand cmd, decimal? distancia)
        {
            cmd.Parameters.Add("@Origem", MySqlDbType.VarChar, 150).Value =
                string.IsNullOrWhiteSpace(txtOrigem.Text) ? (object)DBNull.Value : txtOrigem.Text.Trim();
            cmd.Parameters.Add("@Destino", MySqlDbType.VarChar, 150).Value =
                string.IsNullOrWhiteSpace(txtDestino.Text) ? (object)DBNull.Value : txtDestino.Text.Trim();
            cmd.Parameters.Add("@Distancia", MySqlDbType.Decimal).Value =
                distancia.HasValue ? (object)distancia.Value : DBNull.Value;
            cmd.Parameters.Add("@TempoEstimado", MySqlDbType.VarChar, 50).Value =
                string.IsNullOrWhiteSpace(txtTempoEstimado.Text) ? (object)DBNull.Value : txtTempoEstimado.Text.Trim();
        }

        /// <summary>
        /// Inserts a new route from the editor. Validation runs before any connection is opened, so
        /// an invalid form never reaches the database.
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            decimal valor;
            decimal? distancia;

            if (!ValidarFormulario(out valor, out distancia))
                return;

            try
            {
                int linhasAfetadas;

                using (MySqlConnection con = Conexao.Abrir())
                using (MySqlCommand cmd = new MySqlCommand(
                    @"
                    INSERT INTO Rotas
                    (
                        MotoristaId,
                        AjudanteId,
                        VeiculoId,
                        ReboqueId,
                        DataRota,
                        Estado,
                        Valor,
                        Observacoes,
                        Origem,
                        Destino,
                        Distancia,
                        TempoEstimado
                    )
                    VALUES
                    (
                        @MotoristaId,
                        @AjudanteId,
                        @VeiculoId,
                        @ReboqueId,
                        @DataRota,
                        @Estado,
                        @Valor,
                        @Observacoes,
                        @Origem,
                        @Destino,
                        @Distancia,
                        @TempoEstimado
                    );",
                    con))
                {
                    // Not null here, because ValidarFormulario refuses a missing driver.
                    cmd.Parameters.Add("@MotoristaId", MySqlDbType.Int32).Value =
                        Convert.ToInt32(cmbMotorista.SelectedValue);

                    // An unselected helper is stored as NULL.
                    cmd.Parameters.Add("@AjudanteId", MySqlDbType.Int32).Value =
                        cmbAjudante.SelectedValue == null
                        ? (object)DBNull.Value
                        : Convert.ToInt32(cmbAjudante.SelectedValue);

                    cmd.Parameters.Add("@VeiculoId", MySqlDbType.Int32).Value =
                        Convert.ToInt32(cmbVeiculo.SelectedValue);

                    // An unselected trailer is stored as NULL.
                    cmd.Parameters.Add("@ReboqueId", MySqlDbType.Int32).Value =
                        cmbReboque.SelectedValue == null
                        ? (object)DBNull.Value
                        : Convert.ToInt32(cmbReboque.SelectedValue);

                    // .Value is guarded by the date check in ValidarFormulario, and .Date drops
                    // any time part.
                    cmd.Parameters.Add("@DataRota", MySqlDbType.Date).Value =
                        dpDataRota.SelectedDate.Value.Date;

                    // The state goes in as text, either the item content or the typed fallback.
                    cmd.Parameters.Add("@Estado", MySqlDbType.VarChar, 30).Value =
                        ObterEstadoSelecionado();

                    // A blank Valor box stores NULL, not the 0 that ValidarFormulario left in
                    // valor.
                    cmd.Parameters.Add("@Valor", MySqlDbType.Decimal).Value =
                        string.IsNullOrWhiteSpace(txtValor.Text)
                        ? (object)DBNull.Value
                        : valor;

                    // Declares the decimal parameter with 18 digits, 2 of them after the point.
                    cmd.Parameters["@Valor"].Precision = 18;
                    cmd.Parameters["@Valor"].Scale = 2;

                    cmd.Parameters.Add("@Observacoes", MySqlDbType.VarChar, 300).Value =
                        string.IsNullOrWhiteSpace(txtObservacoes.Text)
                        ? (object)DBNull.Value
                        : txtObservacoes.Text.Trim();

                    // Adds the four route-path parameters that the INSERT text expects.
                    AdicionarParametrosPercurso(cmd, distancia);

                    // The row count is kept outside the using block, so the follow-up work runs
                    // after the connection is disposed.
                    linhasAfetadas = cmd.ExecuteNonQuery();
                }

                if (linhasAfetadas > 0)
                {
                    // Logged only when the INSERT reports an affected row.
                    AuditoriaService.Registar("Rotas", "INSERIR", "Nova rota operacional criada.");
                    CarregarRotas();
                    // In form mode this clears the editor, so the next route starts blank.
                    btnNovo_Click(null, null);

                    MessageBox.Show(
                        "Rota guardada com sucesso!",
                        "Rotas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível guardar a rota.\n\n" + ex.Message,
                    "Erro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Compares the row as it was loaded with the current controls, field by field. It returns
        /// 'Field: old → new' entries joined by ' | ', or a fixed message when nothing differs. For
        /// example, setting an origin on a route that had none gives 'Origem: (vazio) → Porto'. It
        /// must run before CarregarRotas replaces the row.
        /// </summary>
        private string ConstruirDetalheAlteracoesRota(DataRowView anterior, decimal valor, decimal? distancia)
        {
            List<string> alteracoes = new List<string>();

            // The old side comes from the joined name and plate columns, and the new side from the
            // selected combo row. Both are compared as display text, not as ids.
            AdicionarAlteracaoRota(alteracoes, "Motorista", ObterValorRota(anterior, "Motorista"), ObterTextoComboSelecionado(cmbMotorista));
            AdicionarAlteracaoRota(alteracoes, "Ajudante", ObterValorRota(anterior, "Ajudante"), ObterTextoComboSelecionado(cmbAjudante));
            AdicionarAlteracaoRota(alteracoes, "Veículo", ObterValorRota(anterior, "Veiculo"), ObterTextoComboSelecionado(cmbVeiculo));
            AdicionarAlteracaoRota(alteracoes, "Reboque", ObterValorRota(anterior, "Reboque"), ObterTextoComboSelecionado(cmbReboque));
            // Both dates are reduced to dd/MM/yyyy before comparing.
            AdicionarAlteracaoDataRota(alteracoes, "Data", anterior["DataRota"], dpDataRota.SelectedDate);
            AdicionarAlteracaoRota(alteracoes, "Estado", anterior["Estado"], ObterEstadoSelecionado());
            // A blank Valor box counts as empty, matching a NULL in the row. Otherwise both sides
            // use two decimals, so 100 and 100.00 count as equal.
            AdicionarAlteracaoRota(alteracoes, "Valor", anterior["Valor"], string.IsNullOrWhiteSpace(txtValor.Text) ? string.Empty : valor.ToString("0.00"));
            AdicionarAlteracaoRota(alteracoes, "Observações", anterior["Observacoes"], txtObservacoes.Text);
            AdicionarAlteracaoRota(alteracoes, "Origem", anterior["Origem"], txtOrigem.Text);
            AdicionarAlteracaoRota(alteracoes, "Destino", anterior["Destino"], txtDestino.Text);
            // The distance gets the same two-decimal formatting as Valor, and null counts as
            // empty.
            AdicionarAlteracaoRota(alteracoes, "Distância", anterior["Distancia"], distancia.HasValue ? distancia.Value.ToString("0.00") : string.Empty);
            AdicionarAlteracaoRota(alteracoes, "Tempo estimado", anterior["TempoEstimado"], txtTempoEstimado.Text);

            // Entries keep the order of the calls above.
            return alteracoes.Count == 0
                ? "Guardada sem alterações detetadas."
                : string.Join(" | ", alteracoes);
        }

        /// <summary>
        /// Returns empty text for a null row, a missing column or NULL. Otherwise it returns the
        /// trimmed string form of the value.
        /// </summary>
        private static string ObterValorRota(DataRowView linha, string coluna)
        {
            if (linha == null || linha.DataView == null || linha.DataView.Table == null ||
                !linha.DataView.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
            {
                return string.Empty;
            }

            return Convert.ToString(linha[coluna]).Trim();
        }

        /// <summary>
        /// For a data-bound combo, returns the first of Nome, Placa or Descricao present in the
        /// selected row's table. This can differ from the DisplayMemberPath chosen at load time.
        /// For a static item it returns the item's content, and otherwise the combo's text.
        /// </summary>
        private static string ObterTextoComboSelecionado(ComboBox combo)
        {
            if (combo == null || combo.SelectedItem == null)
                return string.Empty;

            DataRowView linha = combo.SelectedItem as DataRowView;
            if (linha != null)
            {
                // For example, a vehicles table with Placa but no Nome yields the plate.
                string[] colunas = { "Nome", "Placa", "Descricao" };
                foreach (string coluna in colunas)
                {
                    if (linha.DataView != null &&
                        linha.DataView.Table != null &&
                        linha.DataView.Table.Columns.Contains(coluna))
                    {
                        return Convert.ToString(linha[coluna]).Trim();
                    }
                }
            }

            ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
            if (item != null)
                return Convert.ToString(item.Content).Trim();

            return Convert.ToString(combo.Text).Trim();
        }

        /// <summary>
        /// Normalizes both sides and compares them ignoring case, so a change only in letter case
        /// is not recorded. Empty sides are shown as '(vazio)'.
        /// </summary>
        private static void AdicionarAlteracaoRota(List<string> alteracoes, string campo, object valorAnterior, object valorNovo)
        {
            string antesTexto = NormalizarValorAuditoriaRota(valorAnterior);
            string depoisTexto = NormalizarValorAuditoriaRota(valorNovo);

            if (string.Equals(antesTexto, depoisTexto, StringComparison.OrdinalIgnoreCase))
                return;

            alteracoes.Add($"{campo}: {MostrarValorAuditoriaRota(antesTexto)} → {MostrarValorAuditoriaRota(depoisTexto)}");
        }

        /// <summary>
        /// Both sides are reduced to dd/MM/yyyy, so any time part in the stored value is ignored.
        /// The comparison is then exact.
        /// </summary>
        private static void AdicionarAlteracaoDataRota(List<string> alteracoes, string campo, object valorAnterior, DateTime? valorNovo)
        {
            string antesTexto = valorAnterior == null || valorAnterior == DBNull.Value ? string.Empty : Convert.ToDateTime(valorAnterior).ToString("dd/MM/yyyy");
            string depoisTexto = valorNovo.HasValue ? valorNovo.Value.ToString("dd/MM/yyyy") : string.Empty;

            if (string.Equals(antesTexto, depoisTexto, StringComparison.Ordinal))
                return;

            alteracoes.Add($"{campo}: {MostrarValorAuditoriaRota(antesTexto)} → {MostrarValorAuditoriaRota(depoisTexto)}");
        }

        /// <summary>
        /// NULL and DBNull become empty. Decimals get two decimals so they match the text formatted
        /// the same way by the callers, and anything else becomes trimmed text.
        /// </summary>
        private static string NormalizarValorAuditoriaRota(object valor)
        {
            if (valor == null || valor == DBNull.Value)
                return string.Empty;

            if (valor is decimal)
                return ((decimal)valor).ToString("0.00");

            return Convert.ToString(valor).Trim();
        }

        private static string MostrarValorAuditoriaRota(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? "(vazio)" : valor;
        }

        /// <summary>
        /// In list mode Editar only opens the separate form for the selected route. In form mode it
        /// validates the controls, builds the change summary from the still-selected row, and runs
        /// the UPDATE.
        /// </summary>
        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (!modoFichaSeparada)
            {
                DataRowView linhaListagem = gridRotas.SelectedItem as DataRowView;
                if (linhaListagem == null)
                {
                    MessageBox.Show(
                        "Selecione uma rota.",
                        "Rotas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Every row comes from CarregarRotas, whose query always selects r.Id.
                AbrirFichaSeparada(Convert.ToInt32(linhaListagem["Id"]));
                return;
            }

            DataRowView linha = gridRotas.SelectedItem as DataRowView;

            if (linha == null)
            {
                MessageBox.Show("Selecione uma rota.");
                return;
            }

            decimal valor;
            decimal? distancia;

            if (!ValidarFormulario(out valor, out distancia))
                return;

            // The id and the change summary are taken before the UPDATE and the reload, while
            // linha still holds the old values.
            int id = Convert.ToInt32(linha["Id"]);
            string detalheAlteracoesRota = ConstruirDetalheAlteracoesRota(linha, valor, distancia);

            try
            {
                int linhasAfetadas;

                using (MySqlConnection con = Conexao.Abrir())
                using (MySqlCommand cmd = new MySqlCommand(
                    @"
                    UPDATE Rotas
                    SET
                        MotoristaId = @MotoristaId,
                        AjudanteId = @AjudanteId,
                        VeiculoId = @VeiculoId,
                        ReboqueId = @ReboqueId,
                        DataRota = @DataRota,
                        Estado = @Estado,
                        Valor = @Valor,
                        Observacoes = @Observacoes,
                        Origem = @Origem,
                        Destino = @Destino,
                        Distancia = @Distancia,
                        TempoEstimado = @TempoEstimado
                    WHERE Id = @Id;",
                    con))
                {
                    // @Id is the only parameter in the WHERE clause, so only this route is
                    // changed.
                    cmd.Parameters.Add("@Id", MySqlDbType.Int32).Value = id;

                    cmd.Parameters.Add("@MotoristaId", MySqlDbType.Int32).Value =
                        Convert.ToInt32(cmbMotorista.SelectedValue);

                    cmd.Parameters.Add("@AjudanteId", MySqlDbType.Int32).Value =
                        cmbAjudante.SelectedValue == null
                        ? (object)DBNull.Value
                        : Convert.ToInt32(cmbAjudante.SelectedValue);

                    cmd.Parameters.Add("@VeiculoId", MySqlDbType.Int32).Value =
                        Convert.ToInt32(cmbVeiculo.SelectedValue);

                    cmd.Parameters.Add("@ReboqueId", MySqlDbType.Int32).Value =
                        cmbReboque.SelectedValue == null
                        ? (object)DBNull.Value
                        : Convert.ToInt32(cmbReboque.SelectedValue);

                    cmd.Parameters.Add("@DataRota", MySqlDbType.Date).Value =
                        dpDataRota.SelectedDate.Value.Date;

                    cmd.Parameters.Add("@Estado", MySqlDbType.VarChar, 30).Value =
                        ObterEstadoSelecionado();

                    cmd.Parameters.Add("@Valor", MySqlDbType.Decimal).Value =
                        string.IsNullOrWhiteSpace(txtValor.Text)
                        ? (object)DBNull.Value
                        : valor;

                    cmd.Parameters["@Valor"].Precision = 18;
                    cmd.Parameters["@Valor"].Scale = 2;

                    cmd.Parameters.Add("@Observacoes", MySqlDbType.VarChar, 300).Value =
                        string.IsNullOrWhiteSpace(txtObservacoes.Text)
                        ? (object)DBNull.Value
                        : txtObservacoes.Text.Trim();

                    AdicionarParametrosPercurso(cmd, distancia);

                    // The remaining parameters mirror the INSERT in btnSalvar_Click, including
                    // NULL for blank optional fields.
                    linhasAfetadas = cmd.ExecuteNonQuery();
                }

                // Zero affected rows means no row matched @Id. Then nothing is audited, reloaded
                // or shown.
                if (linhasAfetadas > 0)
                {
                    // The audit entry carries the id and the field-by-field summary built before
                    // the write.
                    AuditoriaService.Registar("Rotas", "EDITAR", "Rota ID " + id.ToString() + " alterada | " + detalheAlteracoesRota);
                    // Reloading replaces the grid source and drops the selection, so the route is
                    // selected again for the next Editar; the grid is hidden in this form.
                    CarregarRotas();
                    // Also repopulates the editor from the fresh row through SelectionChanged.
                    CarregarRotaNaFicha(id);

                    MessageBox.Show(
                        "Rota atualizada com sucesso!",
                        "Rotas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível atualizar a rota.\n\n" + ex.Message,
                    "Erro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the selected route after confirmation, but only when no RotaPedidos row
        /// references it. The count and the delete run one after the other on the same connection.
        /// </summary>
        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            DataRowView linha = gridRotas.SelectedItem as DataRowView;

            if (linha == null)
            {
                MessageBox.Show("Selecione uma rota.");
                return;
            }

            // The id is read before the dialog, from the row selected at click time.
            int id = Convert.ToInt32(linha["Id"]);

            MessageBoxResult confirmacao = MessageBox.Show(
                "Deseja realmente excluir esta rota?",
                "Confirmação",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes cancels without touching the database.
            if (confirmacao != MessageBoxResult.Yes)
                return;

            try
            {
                using (MySqlConnection con = Conexao.Abrir())
                {
                    string sqlVerificar = @"
                        SELECT COUNT(*)
                            FROM RotaPedidos
                            WHERE RotaId = @RotaId;";

                    using (MySqlCommand cmdVerificar = new MySqlCommand(sqlVerificar, con))
                    {
                        cmdVerificar.Parameters.Add("@RotaId", MySqlDbType.Int32).Value = id;

                        // COUNT(*) comes back from ExecuteScalar and is converted to int. For
                        // example, 3 linked orders give a warning naming 3, and no delete is run.
                        int totalPedidos = Convert.ToInt32(cmdVerificar.ExecuteScalar());

                        if (totalPedidos > 0)
                        {
                            MessageBox.Show(
                                "A rota não pode ser eliminada porque possui " +
                                string.Format("{0} pedido(s) associado(s).", totalPedidos),
                                "Rota com pedidos",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                            return;
                        }
                    }

                    using (MySqlCommand cmd = new MySqlCommand(
                        "DELETE FROM Rotas WHERE Id = @Id;",
                        con))
                    {
                        cmd.Parameters.Add("@Id", MySqlDbType.Int32).Value = id;

                        // The audit, the reload and the message happen only when a row was
                        // actually deleted.
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            AuditoriaService.Registar("Rotas", "ELIMINAR", string.Format("Rota operacional eliminada. ID: {0}", id));
                            CarregarRotas();
                            // In the list the editor is hidden, and Novo would open a new form.
                            if (modoFichaSeparada)
                                btnNovo_Click(null, null);

                            MessageBox.Show(
                                "Rota excluída com sucesso!",
                                "Rotas",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível eliminar a rota.\n\n" + ex.Message,
                    "Erro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each text change reruns the whole query with the current text.
            CarregarRotas(txtPesquisar.Text);
        }

        /// <summary>
        /// Copies the selected row into the editor. A null selection, after a reload or after Novo,
        /// is ignored, so the controls keep their contents.
        /// </summary>
        private void gridRotas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView linha = gridRotas.SelectedItem as DataRowView;

            if (linha == null)
                return;

            // SelectedValue matches by Id through SelectedValuePath. A null id, or one missing
            // from the lookup, leaves the combo with no selection.
            cmbMotorista.SelectedValue = ObterValorOuNulo(linha, "MotoristaId");
            cmbAjudante.SelectedValue = ObterValorOuNulo(linha, "AjudanteId");
            cmbVeiculo.SelectedValue = ObterValorOuNulo(linha, "VeiculoId");
            cmbReboque.SelectedValue = ObterValorOuNulo(linha, "ReboqueId");

            DateTime dataRota;

            // The date is read back from its text form. When the row has no date or the text does
            // not parse, today is shown instead.
            if (DateTime.TryParse(Convert.ToString(ObterValorOuNulo(linha, "DataRota")), out dataRota))
            {
                dpDataRota.SelectedDate = dataRota;
            }
            else
            {
                dpDataRota.SelectedDate = DateTime.Today;
            }

            // A NULL state arrives as an empty string, which selects the first item.
            SelecionarEstado(Convert.ToString(ObterValorOuNulo(linha, "Estado")));

            object valor = ObterValorOuNulo(linha, "Valor");
            // Formatted with two decimals in the current culture, which is the culture
            // ValidarFormulario parses in.
            txtValor.Text = valor == null ? string.Empty : Convert.ToDecimal(valor).ToString("0.00");

            txtObservacoes.Text = Convert.ToString(ObterValorOuNulo(linha, "Observacoes"));
            txtOrigem.Text = Convert.ToString(ObterValorOuNulo(linha, "Origem"));
            txtDestino.Text = Convert.ToString(ObterValorOuNulo(linha, "Destino"));

            object distancia = ObterValorOuNulo(linha, "Distancia");
            // The distance is shown like the value, or left blank when NULL.
            txtDistancia.Text = distancia == null ? string.Empty : Convert.ToDecimal(distancia).ToString("0.00");

            txtTempoEstimado.Text = Convert.ToString(ObterValorOuNulo(linha, "TempoEstimado"));
        }

        /// <summary>
        /// Turns DBNull into null, and returns null for columns absent from the grid query. Unlike
        /// ObterValorRota, linha must not be null here.
        /// </summary>
        private static object ObterValorOuNulo(DataRowView linha, string coluna)
        {
            if (!linha.DataView.Table.Columns.Contains(coluna))
                return null;

            object valor = linha[coluna];
            return valor == DBNull.Value ? null : valor;
        }

        /// <summary>
        /// A blank state selects the first item. Otherwise the method looks for a ComboBoxItem
        /// whose content equals the state, ignoring case. With no match, the text is assigned
        /// directly as a last resort.
        /// </summary>
        private void SelecionarEstado(string estado)
        {
            if (string.IsNullOrWhiteSpace(estado))
            {
                if (cmbEstado.Items.Count > 0)
                    cmbEstado.SelectedIndex = 0;

                return;
            }

            foreach (object item in cmbEstado.Items)
            {
                ComboBoxItem comboItem = item as ComboBoxItem;

                if (comboItem == null)
                    continue;

                if (string.Equals(
                        Convert.ToString(comboItem.Content),
                        estado,
                        StringComparison.CurrentCultureIgnoreCase))
                {
                    cmbEstado.SelectedItem = comboItem;
                    return;
                }
            }

            // ObterEstadoSelecionado falls back to this text when no item is selected.
            cmbEstado.Text = estado;
        }

        /// <summary>
        /// Opens ConsultaRotaPedidos modally for the selected route. The grid is not reloaded
        /// afterwards.
        /// </summary>
        private void gridRotas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataRowView linha = gridRotas.SelectedItem as DataRowView;

            if (linha == null)
                return;

            int rotaId = Convert.ToInt32(linha["Id"]);
            ConsultaRotaPedidos janela = new ConsultaRotaPedidos(rotaId);
            janela.Owner = this;
            janela.ShowDialog();
        }

        /// <summary>
        /// Reloads the route and its orders from the database by id instead of using the grid row.
        /// It then builds a route code, a QR payload and a barcode, and hands them to
        /// ExportarPDF.GerarRota. Both success and failure are audited.
        /// </summary>
        private void btnImprimirFolhaRota_Click(object sender, RoutedEventArgs e)
        {
            DataRowView linha = gridRotas.SelectedItem as DataRowView;

            if (linha == null)
            {
                MessageBox.Show(
                    "Selecione uma rota para imprimir.",
                    "Folha de Rota",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            int rotaId = Convert.ToInt32(linha["Id"]);

            try
            {
                DataTable dadosRota;
                DataTable pedidosRota;

                CarregarDadosFolhaRota(rotaId, out dadosRota, out pedidosRota);

                // An empty result means no route with this id is found now, although the grid
                // showed it.
                if (dadosRota.Rows.Count == 0)
                {
                    MessageBox.Show(
                        "A rota selecionada não foi encontrada.",
                        "Folha de Rota",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                DataRow rota = dadosRota.Rows[0];

                // D6 pads the id to six digits, so id 42 gives 'ROTA-000042'. Ids with more digits
                // are printed in full.
                string codigoRota = "ROTA-" + rotaId.ToString("D6");
                string motorista = ConverterTexto(rota, "Motorista");
                string ajudante = ConverterTexto(rota, "Ajudante");
                string veiculo = ConverterTexto(rota, "Veiculo");
                string reboque = ConverterTexto(rota, "Reboque");
                // With no trailer only the vehicle plate is printed. A vehicle A with trailer B
                // gives 'A | Reboque: B'.
                string veiculoReboque = string.IsNullOrWhiteSpace(reboque)
                    ? veiculo
                    : veiculo + " | Reboque: " + reboque;
                DateTime? dataRota = ConverterDataNullable(rota, "DataRota");
                string estadoRota = ConverterTexto(rota, "Estado");

                // The lines are separated by \n, and blank names become '-' through
                // ValorOuTracoLocal. PEDIDOS is the number of rows in pedidosRota.
                string qrRota =
                    "LOGISIMPLE" + "\n" +
                    "ROTA: " + codigoRota + "\n" +
                    "DATA: " + (dataRota.HasValue ? dataRota.Value.ToString("dd/MM/yyyy") : "-") + "\n" +
                    "MOTORISTA: " + ValorOuTracoLocal(motorista) + "\n" +
                    "VEICULO: " + ValorOuTracoLocal(veiculo) + "\n" +
                    "REBOQUE: " + ValorOuTracoLocal(reboque) + "\n" +
                    "PEDIDOS: " + pedidosRota.Rows.Count.ToString();

                // The QR encodes the summary text above, while the barcode encodes only the route
                // code.
                System.Windows.Media.Imaging.BitmapSource imagemQrRota = IdentificacaoService.GerarQRCode(qrRota, 300, 300, 1);
                System.Windows.Media.Imaging.BitmapSource imagemBarRota = IdentificacaoService.GerarCode128(codigoRota, 650, 150, 8);

                ExportarPDF.GerarRota(
                    "Folha de Rota " + codigoRota,
                    "Rotas",
                    codigoRota,
                    motorista,
                    ajudante,
                    veiculoReboque,
                    dataRota,
                    estadoRota,
                    ConverterTexto(rota, "Observacoes"),
                    pedidosRota,
                    imagemQrRota,
                    imagemBarRota);

                // Logged only after ExportarPDF.GerarRota returns without throwing.
                AuditoriaService.Registar(
                    "Rotas",
                    "IMPRIMIR FOLHA",
                    "Folha de rota gerada | Rota ID: " + rotaId.ToString() +
                    " | Código: " + codigoRota +
                    " | Pedidos: " + pedidosRota.Rows.Count.ToString() + ".");
            }
            catch (Exception ex)
            {
                // The failure is audited with the exception message before the user sees it.
                AuditoriaService.Registar(
                    "Rotas",
                    "ERRO IMPRIMIR FOLHA",
                    "Erro ao gerar a folha da rota ID " + rotaId.ToString() + ": " + ex.Message);

                MessageBox.Show(
                    "Não foi possível gerar a Folha de Rota.\n\n" + ex.Message,
                    "Folha de Rota",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Static, so it needs no window instance. It fills the route header and the route's
        /// orders, sorted by order id, using one connection. Exceptions are not caught here, and
        /// btnImprimirFolhaRota_Click handles them.
        /// </summary>
        internal static void CarregarDadosFolhaRota(int rotaId, out DataTable dadosRota, out DataTable pedidosRota)
        {
            // Both tables are created first, so callers get empty tables rather than null when a
            // query finds nothing.
            dadosRota = new DataTable();
            pedidosRota = new DataTable();

            using (MySqlConnection con = Conexao.Abrir())
            {
                // Names and plates fall back to '' through IFNULL, so a route without a driver,
                // helper, vehicle or trailer still yields its row.
                const string sqlRota = @"
                    SELECT
                        R.Id,
                        R.DataRota,
                        R.Estado,
                        R.Valor,
                        R.Observacoes,
                        IFNULL(M.Nome, '') AS Motorista,
                        IFNULL(A.Nome, '') AS Ajudante,
                        IFNULL(V.Placa, '') AS Veiculo,
                        IFNULL(RV.Placa, '') AS Reboque
                    FROM Rotas R
                    LEFT JOIN Motoristas M
                        ON M.Id = R.MotoristaId
                    LEFT JOIN Motoristas A
                        ON A.Id = R.AjudanteId
                    LEFT JOIN Veiculos V
                        ON V.Id = R.VeiculoId
                    LEFT JOIN Veiculos RV
                        ON RV.Id = R.ReboqueId
                    WHERE R.Id = @RotaId;";

                using (MySqlDataAdapter daRota = new MySqlDataAdapter(sqlRota, con))
                {
                    daRota.SelectCommand.Parameters.Add("@RotaId", MySqlDbType.Int32).Value = rotaId;
                    daRota.Fill(dadosRota);
                }

                // The INNER JOIN skips RotaPedidos rows whose order is missing. The LEFT JOIN
                // keeps orders without a client, with TRK and Cliente as ''.
                const string sqlPedidos = @"
                    SELECT P.Id AS PedidoId,
                           IFNULL(P.NumeroGuia, '') AS NumeroGuia,
                           IFNULL(C.TRK, '') AS TRK,
                           IFNULL(C.Nome, '') AS Cliente,
                           IFNULL(P.NomeExpedidor, '') AS Expedidor,
                           IFNULL(P.MoradaExpedidor, '') AS MoradaExpedidor,
                           IFNULL(P.NomeDestinatario, '') AS Destinatario,
                           IFNULL(P.MoradaDestinatario, '') AS MoradaDestinatario,
                           P.DataCarga,
                           IFNULL(P.Estado, '') AS EstadoPedido
                    FROM RotaPedidos RP
                    INNER JOIN Pedidos P ON P.Id = RP.PedidoId
                    LEFT JOIN Clientes C ON C.Id = P.ClienteId
                    WHERE RP.RotaId = @RotaId
                    ORDER BY P.Id;";

                using (MySqlDataAdapter daPedidos = new MySqlDataAdapter(sqlPedidos, con))
                {
                    daPedidos.SelectCommand.Parameters.Add("@RotaId", MySqlDbType.Int32).Value = rotaId;
                    daPedidos.Fill(pedidosRota);
                }
            }
        }

        /// <summary>
        /// Returns empty text for a null row, a missing column or NULL. Unlike ObterValorRota, it
        /// does not trim.
        /// </summary>
        private static string ConverterTexto(DataRow linha, string coluna)
        {
            if (linha == null || !linha.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
                return string.Empty;

            return Convert.ToString(linha[coluna]);
        }

        /// <summary>
        /// Returns null instead of throwing when the row, the column or the value is missing.
        /// </summary>
        private static DateTime? ConverterDataNullable(DataRow linha, string coluna)
        {
            if (linha == null || !linha.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
                return null;

            return Convert.ToDateTime(linha[coluna]);
        }

        /// <summary>
        /// Blank or whitespace text becomes '-'. Anything else is trimmed.
        /// </summary>
        private static string ValorOuTracoLocal(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? "-" : valor.Trim();
        }
    }
}
