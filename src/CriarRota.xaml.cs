/*
 * Builds a new route in a window. It loads active drivers (the same list also serves as the helper
 * list), main vehicles, trailers, and open orders that are not on an active route, then shows the
 * orders in a grid with checkboxes. Ticking an order raises PropertyChanged, and the running
 * totals are recomputed. The search box filters the shared collection view that the grid displays.
 * Saving validates the form and asks for confirmation. In one transaction it then rechecks each
 * selected order, inserts the route, links the orders in sequence and marks each order "Em
 * transporte". Any failure rolls the whole transaction back.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MySqlConnector;

namespace Transportadora_1
{
    public partial class CriarRota : Window
    {
        /// <summary>
        /// Single source for the grid, the totals, select-all and saving. The loader subscribes
        /// each item's PropertyChanged before adding it, so selection changes reach
        /// AtualizarTotais.
        /// </summary>
        readonly System.Collections.ObjectModel.ObservableCollection<PedidoSelecao> pedidos
            = new System.Collections.ObjectModel.ObservableCollection<PedidoSelecao>();

        /// <summary>
        /// Stays null until CarregarPedidosDisponiveis first succeeds, so the search handler does
        /// nothing before then.
        /// </summary>
        ICollectionView pedidosView;
        /// <summary>
        /// Toggle state behind the select-all button. Every reload of the orders resets it to
        /// false.
        /// </summary>
        bool todosSelecionados;

        public CriarRota()
        {
            InitializeComponent();
            // The route date defaults to today, so the date check in ValidarDados passes unless
            // the user clears it.
            dpDataRota.SelectedDate = DateTime.Today;

            // The loaders run after InitializeComponent because they set named controls. Each one
            // catches its own errors, so a failure in one list still lets the others load.
            CarregarMotoristas();
            CarregarVeiculos();
            CarregarPedidosDisponiveis();
        }

        void CarregarMotoristas()
        {
            try
            {
                DataTable dtMotoristas;

                // Trimming, uppercasing and IFNULL let " ativo " or "Ativo" match, while a NULL
                // state becomes '' and is excluded.
                using (MySqlConnection con = Conexao.Abrir())
                using (MySqlDataAdapter da = new MySqlDataAdapter(@"
                           SELECT *
                           FROM Motoristas
                           WHERE UPPER(LTRIM(RTRIM(IFNULL(Estado, '')))) = 'ATIVO'
                           ORDER BY Id;", con))
                {
                    dtMotoristas = new DataTable();
                    da.Fill(dtMotoristas);
                }

                // Uses the first candidate column that exists. For example, a table with
                // NomeCompleto but no Nome displays NomeCompleto. If none exists, the combo falls
                // back to showing the Id.
                string colunaNome = ObterPrimeiraColunaExistente(
                    dtMotoristas.Columns,
                    "Nome",
                    "NomeCompleto",
                    "Motorista",
                    "Designacao");

                if (string.IsNullOrWhiteSpace(colunaNome))
                    colunaNome = "Id";

                cmbMotorista.ItemsSource = dtMotoristas.DefaultView;
                cmbMotorista.DisplayMemberPath = colunaNome;
                cmbMotorista.SelectedValuePath = "Id";

                // The helper combo gets its own copy of the table and its own DefaultView, so it
                // does not share a view with the driver combo.
                DataTable dtAjudantes = dtMotoristas.Copy();
                cmbAjudante.ItemsSource = dtAjudantes.DefaultView;
                cmbAjudante.DisplayMemberPath = colunaNome;
                cmbAjudante.SelectedValuePath = "Id";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível carregar os motoristas.\n\n" + ex.Message,
                    "Criar Rota",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        void CarregarVeiculos()
        {
            try
            {
                DataTable dtVeiculos;
                DataTable dtReboques;

                // Both queries use the same connection and split Veiculos by trimmed TipoVeiculo.
                // A NULL or blank type counts as a main vehicle, and only an exact 'Reboque' lands
                // in the trailer list.
                using (MySqlConnection con = Conexao.Abrir())
                {
                    using (MySqlDataAdapter da = new MySqlDataAdapter(@"
                               SELECT
                                   Id,
                                   Placa,
                                   Marca,
                                   Modelo,
                                   Ano,
                                   Cor,
                                   Capacidade,
                                   Estado,
                                   TipoVeiculo
                               FROM Veiculos
                               WHERE IFNULL(LTRIM(RTRIM(TipoVeiculo)), '') <> 'Reboque'
                               ORDER BY Placa;", con))
                    {
                        dtVeiculos = new DataTable();
                        da.Fill(dtVeiculos);
                    }

                    using (MySqlDataAdapter da = new MySqlDataAdapter(@"
                               SELECT
                                   Id,
                                   Placa,
                                   Marca,
                                   Modelo,
                                   Ano,
                                   Cor,
                                   Capacidade,
                                   Estado,
                                   TipoVeiculo
                               FROM Veiculos
                               WHERE LTRIM(RTRIM(IFNULL(TipoVeiculo, ''))) = 'Reboque'
                               ORDER BY Placa;", con))
                    {
                        dtReboques = new DataTable();
                        da.Fill(dtReboques);
                    }
                }

                cmbVeiculo.ItemsSource = dtVeiculos.DefaultView;
                cmbVeiculo.DisplayMemberPath = "Placa";
                cmbVeiculo.SelectedValuePath = "Id";
                // No vehicle or trailer is preselected. ValidarDados then forces a vehicle choice,
                // while a trailer left empty is saved as NULL.
                cmbVeiculo.SelectedIndex = -1;

                cmbReboque.ItemsSource = dtReboques.DefaultView;
                cmbReboque.DisplayMemberPath = "Placa";
                cmbReboque.SelectedValuePath = "Id";
                cmbReboque.SelectedIndex = -1;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível carregar os veículos/reboques.\n\n" + ex.Message,
                    "Criar Rota",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the first name from possibilities that exists in colunas, in the order given, or
        /// an empty string when none match.
        /// </summary>
        static string ObterPrimeiraColunaExistente(DataColumnCollection colunas, params string[] possibilidades)
        {
            foreach (string coluna in possibilidades)
            {
                if (colunas.Contains(coluna))
                    return coluna;
            }

            return string.Empty;
        }

        void CarregarPedidosDisponiveis()
        {
            // Clearing the collection and resetting the toggle lets this method also act as a full
            // reload.
            pedidos.Clear();
            todosSelecionados = false;

            // Guarded so that resetting the button caption cannot throw when the button reference
            // is null.
            if (btnSelecionarTodos != null)
                btnSelecionarTodos.Content = "Selecionar todos";

            try
            {
                DataTable dt = new DataTable();

                // For each order, correlated subqueries sum the merchandise weight and volume (0
                // when there are no lines) and join the descriptions in Id order with ", ". The
                // LEFT JOIN keeps orders without a client, whose Cliente becomes ''. The WHERE
                // clause drops delivered or cancelled orders and any order linked to a route whose
                // state is planned or in progress. Newest orders come first.
                using (MySqlConnection con = Conexao.Abrir())
                using (MySqlDataAdapter da = new MySqlDataAdapter(@"
                    SELECT
                        p.*,
                        IFNULL(p.DestinatarioTRK, '') AS TRK,
                        IFNULL(c.Nome, '') AS Cliente,
                        IFNULL(p.NomeDestinatario, '') AS NomeDestinatario,
                        IFNULL((SELECT SUM(pm.Peso) FROM PedidoMercadorias pm
                                WHERE pm.PedidoId = p.Id), 0) AS Peso,
                        IFNULL((SELECT SUM(pm.Volume) FROM PedidoMercadorias pm
                                WHERE pm.PedidoId = p.Id), 0) AS Volume,
                        IFNULL((SELECT GROUP_CONCAT(pm.Descricao ORDER BY pm.Id SEPARATOR ', ')
                                FROM PedidoMercadorias pm
                                WHERE pm.PedidoId = p.Id), '') AS Mercadorias
                    FROM Pedidos p
                    LEFT JOIN Clientes c
                        ON c.Id = p.ClienteId
                    WHERE
                        IFNULL(p.Estado, '') NOT IN
                            ('Entregue', 'Cancelado', 'Cancelada')
                        AND NOT EXISTS
                        (
                            SELECT 1
                            FROM RotaPedidos rp
                            INNER JOIN Rotas r
                                ON r.Id = rp.RotaId
                            WHERE rp.PedidoId = p.Id
                              AND IFNULL(r.Estado, '') IN
                                  ('Planeada', 'Em Curso', 'Em curso')
                        )
                    ORDER BY p.Id DESC;", con))
                {
                    da.Fill(dt);
                }

                // Each row is mapped through helpers that try alternative column names in turn,
                // because p.* brings whatever columns Pedidos has. The aliases TRK, Cliente,
                // NomeDestinatario, Peso, Volume and Mercadorias come first in their lists and are
                // never NULL here.
                foreach (DataRow r in dt.Rows)
                {
                    var p = new PedidoSelecao
                    {
                        Id = ObterInt(r, "Id"),
                        TRK = ObterTexto(r, "TRK"),
                        Cliente = ObterTexto(r, "Cliente", "NomeCliente", "ClienteNome"),
                        Expedidor = ObterTexto(r, "NomeExpedidor", "Expedidor"),
                        Destinatario = ObterTexto(r, "NomeDestinatario", "Destinatario", "Destinatário"),
                        Mercadorias = ObterTexto(r, "Mercadorias", "Mercadoria", "Descricao", "Descrição"),
                        DataPedido = ObterData(r, "DataPedido"),
                        DataExpedicao = ObterData(r, "DataExpedicao", "DataExpedição"),
                        JanelaHoraria = ObterTexto(r, "JanelaHoraria", "Janela"),
                        Peso = ObterDecimal(r, "Peso", "PesoKg", "PesoTotal"),
                        Volume = ObterDecimal(r, "Volume", "M3", "VolumeTotal"),
                        ValorTotal = ObterDecimal(r, "ValorTotal")
                    };

                    // Subscribing before the Add keeps every order in the list tied to the totals.
                    p.PropertyChanged += Pedido_PropertyChanged;
                    pedidos.Add(p);
                }

                // The default view is the one the grid shows and the search filter changes.
                // Setting Filter to null drops any search left over from a previous load.
                pedidosView = CollectionViewSource.GetDefaultView(pedidos);
                pedidosView.Filter = null;

                gridPedidos.ItemsSource = pedidosView;
                gridPedidos.Items.Refresh();

                // After a load nothing is selected, so this shows zero totals and an empty value.
                AtualizarTotais();

                if (pedidos.Count == 0)
                {
                    MessageBox.Show(
                        "Não foram encontrados pedidos disponíveis.\n\n" +
                        "A consulta exclui apenas pedidos entregues, cancelados ou associados a uma rota ativa.",
                        "Criar Rota",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (MySqlException ex)
            {
                // SQL errors are recorded with their own audit text, but the user sees the same
                // message as for other errors.
                AuditoriaService.Registar(
                    "Criar Rota",
                    "ERRO",
                    "Erro SQL ao carregar pedidos disponíveis: " + ex.Message);

                MessageBox.Show(
                    "Não foi possível carregar os pedidos disponíveis.\n\n" + ex.Message,
                    "Criar Rota",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar(
                    "Criar Rota",
                    "ERRO",
                    "Erro ao carregar pedidos disponíveis: " + ex.Message);

                MessageBox.Show(
                    "Não foi possível carregar os pedidos disponíveis.\n\n" + ex.Message,
                    "Criar Rota",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Skips columns that are missing or NULL and parses the value through its string form. A
        /// failed parse moves on to the next name. For example, "12" returns 12, while "12.5" fails
        /// and the method ends with 0 if no other column parses.
        /// </summary>
        static int ObterInt(DataRow linha, params string[] colunas)
        {
            foreach (string coluna in colunas)
            {
                if (!linha.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
                    continue;

                int valor;
                if (int.TryParse(Convert.ToString(linha[coluna]), out valor))
                    return valor;
            }

            return 0;
        }

        /// <summary>
        /// Returns the first column that is present and not NULL, even when its text is empty. An
        /// empty Cliente therefore returns "" without ever trying NomeCliente.
        /// </summary>
        static string ObterTexto(DataRow linha, params string[] colunas)
        {
            foreach (string coluna in colunas)
            {
                if (linha.Table.Columns.Contains(coluna) && linha[coluna] != DBNull.Value)
                    return Convert.ToString(linha[coluna]);
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses the string form of the value with the current culture. Returns null when no named
        /// column yields a date.
        /// </summary>
        static DateTime? ObterData(DataRow linha, params string[] colunas)
        {
            foreach (string coluna in colunas)
            {
                if (!linha.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
                    continue;

                DateTime valor;
                if (DateTime.TryParse(Convert.ToString(linha[coluna]), out valor))
                    return valor;
            }

            return null;
        }

        /// <summary>
        /// Convert.ToString formats with the current culture, so the first attempt normally matches
        /// database numbers. The invariant attempt accepts strings using '.' as the decimal point
        /// that the current culture rejects. Returns 0 when nothing parses.
        /// </summary>
        static decimal ObterDecimal(DataRow linha, params string[] colunas)
        {
            foreach (string coluna in colunas)
            {
                if (!linha.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
                    continue;

                decimal valor;
                if (decimal.TryParse(
                        Convert.ToString(linha[coluna]),
                        NumberStyles.Any,
                        CultureInfo.CurrentCulture,
                        out valor))
                    return valor;

                if (decimal.TryParse(
                        Convert.ToString(linha[coluna]),
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out valor))
                    return valor;
            }

            return 0m;
        }

        /// <summary>
        /// Only changes to Selecionado trigger a recount. Other property changes are ignored.
        /// </summary>
        void Pedido_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PedidoSelecao.Selecionado))
                AtualizarTotais();
        }

        /// <summary>
        /// Sums over the whole collection, not the filtered view, so orders hidden by a search
        /// still count. For example, selected weights of 10.5 and 2.25 show "Peso: 12.75 kg" with
        /// the current culture's separators.
        /// </summary>
        void AtualizarTotais()
        {
            var selecionados = pedidos.Where(p => p.Selecionado).ToList();

            txtTotalPedidos.Text = "Pedidos: " + selecionados.Count;
            txtTotalPeso.Text = "Peso: " + selecionados.Sum(p => p.Peso).ToString("N2") + " kg";
            txtTotalVolume.Text = "Volume: " + selecionados.Sum(p => p.Volume).ToString("N3") + " m³";

            decimal total = selecionados.Sum(p => p.ValorTotal);
            // txtValor is overwritten with the selected total on every selection change, and
            // ValidarDados later parses this text.
            txtValor.Text = total.ToString("N2", CultureInfo.CurrentCulture);
        }

        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (pedidosView == null) return;

            // The trimmed, lowercased text is compared with lowercased fields, which makes the
            // search case-insensitive.
            string texto = (txtPesquisar.Text ?? string.Empty).Trim().ToLowerInvariant();

            // Blank input removes the filter so that every loaded order shows again.
            if (string.IsNullOrWhiteSpace(texto))
            {
                pedidosView.Filter = null;
                pedidosView.Refresh();
                return;
            }

            // Matches a substring in the Id digits or in any text field. For example, "12" matches
            // Id 112 and any TRK containing "12". Dates, weight, volume and value are not
            // searched.
            pedidosView.Filter = item =>
            {
                PedidoSelecao p = item as PedidoSelecao;
                if (p == null) return false;

                return p.Id.ToString().Contains(texto)
                    || (p.TRK ?? string.Empty).ToLowerInvariant().Contains(texto)
                    || (p.Cliente ?? string.Empty).ToLowerInvariant().Contains(texto)
                    || (p.Expedidor ?? string.Empty).ToLowerInvariant().Contains(texto)
                    || (p.Destinatario ?? string.Empty).ToLowerInvariant().Contains(texto)
                    || (p.Mercadorias ?? string.Empty).ToLowerInvariant().Contains(texto)
                    || (p.JanelaHoraria ?? string.Empty).ToLowerInvariant().Contains(texto);
            };

            pedidosView.Refresh();
        }

        private void btnSelecionarTodos_Click(object sender, RoutedEventArgs e)
        {
            // Applies to every loaded order, including ones hidden by the filter. Each assignment
            // raises PropertyChanged, so the totals are recomputed once per order.
            todosSelecionados = !todosSelecionados;

            foreach (var pedido in pedidos)
                pedido.Selecionado = todosSelecionados;

            btnSelecionarTodos.Content = todosSelecionados
                ? "Desmarcar todos"
                : "Selecionar todos";
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnGuardarRota_Click(object sender, RoutedEventArgs e)
        {
            // Commits a pending checkbox edit so that the last ticked row has updated Selecionado
            // before selection is read.
            gridPedidos.CommitEdit(DataGridEditingUnit.Cell, true);
            gridPedidos.CommitEdit(DataGridEditingUnit.Row, true);

            if (!ValidarDados())
                return;

            // This snapshot drives the confirmation count, the route value, the conflict checks
            // and the link inserts.
            var selecionados = pedidos.Where(p => p.Selecionado).ToList();

            MessageBoxResult resultado = MessageBox.Show(
                "Deseja criar a rota com " + selecionados.Count + " pedido(s)?",
                "Confirmar criação da rota",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (resultado != MessageBoxResult.Yes)
                return;

            // The stored route value is the sum of the selected orders' ValorTotal, not the text
            // the user sees. The display is refreshed to match.
            decimal valorRota = selecionados.Sum(p => p.ValorTotal);
            txtValor.Text = valorRota.ToString("N2", CultureInfo.CurrentCulture);

            // Disabled while saving to block a second click. The finally block re-enables it on
            // every path.
            btnGuardarRota.IsEnabled = false;

            try
            {
                int rotaId;

                using (MySqlConnection connection = Conexao.Abrir())
                using (MySqlTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Rechecks each selected order inside the transaction, because another
                        // session may have linked it to an active route after the grid loaded. A
                        // conflict throws InvalidOperationException, which rolls back here and is
                        // shown as a warning outside.
                        foreach (var pedido in selecionados)
                        {
                            using (MySqlCommand command = new MySqlCommand(@"
                                    SELECT COUNT(1)
                                    FROM RotaPedidos rp
                                    INNER JOIN Rotas r
                                        ON r.Id = rp.RotaId
                                    WHERE rp.PedidoId = @PedidoId
                                      AND r.Estado IN
                                          ('Planeada',
                                           'Em Curso',
                                           'Em curso');",
                                connection,
                                transaction))
                            {
                                command.Parameters.Add("@PedidoId", MySqlDbType.Int32)
                                    .Value = pedido.Id;

                                int associado = Convert.ToInt32(command.ExecuteScalar());

                                if (associado > 0)
                                {
                                    throw new InvalidOperationException(
                                        "O pedido ID " + pedido.Id +
                                        " já pertence a outra rota ativa.");
                                }
                            }
                        }

                        // The insert and LAST_INSERT_ID run in one command on the same connection,
                        // so ExecuteScalar returns the new route's Id.
                        using (MySqlCommand command = new MySqlCommand(@"
                                INSERT INTO Rotas
                                (
                                    MotoristaId,
                                    AjudanteId,
                                    VeiculoId,
                                    ReboqueId,
                                    DataRota,
                                    Estado,
                                    Valor,
                                    Observacoes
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
                                    @Observacoes
                                );

                                SELECT LAST_INSERT_ID();",
                            connection,
                            transaction))
                        {
                            // ValidarDados already guaranteed a driver and a vehicle. The helper
                            // and trailer are optional and become NULL when not chosen.
                            command.Parameters.Add("@MotoristaId", MySqlDbType.Int32)
                                .Value = Convert.ToInt32(cmbMotorista.SelectedValue);

                            command.Parameters.Add("@AjudanteId", MySqlDbType.Int32)
                                .Value = cmbAjudante.SelectedValue == null
                                    ? (object)DBNull.Value
                                    : Convert.ToInt32(cmbAjudante.SelectedValue);

                            command.Parameters.Add("@VeiculoId", MySqlDbType.Int32)
                                .Value = Convert.ToInt32(cmbVeiculo.SelectedValue);

                            command.Parameters.Add("@ReboqueId", MySqlDbType.Int32)
                                .Value = cmbReboque.SelectedValue == null
                                    ? (object)DBNull.Value
                                    : Convert.ToInt32(cmbReboque.SelectedValue);

                            // Validation guarantees a date here. Only the date part is stored.
                            command.Parameters.Add("@DataRota", MySqlDbType.Date)
                                .Value = dpDataRota.SelectedDate.Value.Date;

                            command.Parameters.Add("@Estado", MySqlDbType.VarChar, 30)
                                .Value = ObterEstadoSelecionado();

                            // The decimal parameter is declared with precision 18 and scale 2.
                            MySqlParameter valorParametro =
                                command.Parameters.Add("@Valor", MySqlDbType.Decimal);

                            valorParametro.Precision = 18;
                            valorParametro.Scale = 2;
                            valorParametro.Value = valorRota;

                            // Blank observations are stored as NULL. Otherwise the text is
                            // trimmed.
                            command.Parameters.Add("@Observacoes", MySqlDbType.VarChar, 300)
                                .Value = string.IsNullOrWhiteSpace(txtObservacoes.Text)
                                    ? (object)DBNull.Value
                                    : txtObservacoes.Text.Trim();

                            rotaId = Convert.ToInt32(command.ExecuteScalar());
                        }

                        // The stop order follows the selection list, which keeps the grid's
                        // Id-descending order. Three selected orders get 1, 2 and 3.
                        int ordem = 1;

                        foreach (var pedido in selecionados)
                        {
                            using (MySqlCommand command = new MySqlCommand(@"
                                    INSERT INTO RotaPedidos
                                    (
                                        RotaId,
                                        PedidoId,
                                        Ordem
                                    )
                                    VALUES
                                    (
                                        @RotaId,
                                        @PedidoId,
                                        @Ordem
                                    );",
                                connection,
                                transaction))
                            {
                                command.Parameters.Add("@RotaId", MySqlDbType.Int32)
                                    .Value = rotaId;

                                command.Parameters.Add("@PedidoId", MySqlDbType.Int32)
                                    .Value = pedido.Id;

                                command.Parameters.Add("@Ordem", MySqlDbType.Int32)
                                    .Value = ordem++;

                                command.ExecuteNonQuery();
                            }

                            // The order state changes in the same transaction as its link, so a
                            // later failure undoes both.
                            AtualizarEstadoPedido(connection, transaction, pedido.Id);
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        // Rolls back, then rethrows so the outer handlers decide the message and
                        // the audit entry.
                        transaction.Rollback();
                        throw;
                    }
                }

                // The audit entry is written only after commit, and it reads the route state again
                // from the combo.
                AuditoriaService.Registar(
                    "Rotas",
                    "INSERIR",
                    "Rota criada. ID: " + rotaId +
                    " | Estado: " + ObterEstadoSelecionado() +
                    " | ReboqueId: " + (cmbReboque.SelectedValue == null
                        ? "sem reboque"
                        : cmbReboque.SelectedValue.ToString()) +
                    " | Pedidos associados: " + selecionados.Count);

                MessageBox.Show(
                    "Rota criada com sucesso!\n\n" +
                    "ID da rota: " + rotaId + "\n" +
                    "Pedidos associados: " + selecionados.Count,
                    "Criar Rota",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // A true DialogResult tells the caller that the route was saved.
                DialogResult = true;
                Close();
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Não foi possível criar a rota",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (MySqlException ex)
            {
                AuditoriaService.Registar(
                    "Rotas",
                    "ERRO INSERIR",
                    "Erro SQL ao criar rota: " + ex.Message);

                MessageBox.Show(
                    "Ocorreu um erro na base de dados.\n\n" + ex.Message,
                    "Erro ao criar rota",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar(
                    "Rotas",
                    "ERRO INSERIR",
                    "Erro ao criar rota: " + ex.Message);

                MessageBox.Show(
                    "Não foi possível criar a rota.\n\n" + ex.Message,
                    "Erro ao criar rota",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Re-enabled on both success and failure, so the user can retry after an error.
                btnGuardarRota.IsEnabled = true;
            }
        }

        /// <summary>
        /// Prefers the content of the selected ComboBoxItem, then any typed text. With no selection
        /// and blank text it returns "Planeada".
        /// </summary>
        string ObterEstadoSelecionado()
        {
            ComboBoxItem itemEstado = cmbEstado.SelectedItem as ComboBoxItem;

            if (itemEstado != null &&
                itemEstado.Content != null &&
                !string.IsNullOrWhiteSpace(itemEstado.Content.ToString()))
            {
                return itemEstado.Content.ToString();
            }

            if (!string.IsNullOrWhiteSpace(cmbEstado.Text))
                return cmbEstado.Text.Trim();

            return "Planeada";
        }

        /// <summary>
        /// Must run on the caller's connection and transaction so it commits or rolls back with the
        /// route. "Em transporte" is not among the loader's excluded order states, but the order
        /// stays hidden while its route is planned or in progress.
        /// </summary>
        static void AtualizarEstadoPedido(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int pedidoId)
        {
            using (MySqlCommand command = new MySqlCommand(@"
                UPDATE Pedidos
                SET Estado = @Estado
                WHERE Id = @PedidoId;",
                conexao,
                transacao))
            {
                command.Parameters.Add("@Estado", MySqlDbType.VarChar, 30)
                    .Value = "Em transporte";

                command.Parameters.Add("@PedidoId", MySqlDbType.Int32)
                    .Value = pedidoId;

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks run in this order. The first failure shows a message, focuses the offending
        /// control and returns false.
        /// </summary>
        bool ValidarDados()
        {
            if (cmbMotorista.SelectedValue == null)
            {
                MessageBox.Show("Selecione o motorista.");
                cmbMotorista.Focus();
                return false;
            }

            if (cmbVeiculo.SelectedValue == null)
            {
                MessageBox.Show("Selecione o veículo.");
                cmbVeiculo.Focus();
                return false;
            }

            // Compares the two Ids only when a trailer is chosen, so a route without a trailer
            // passes.
            if (cmbReboque.SelectedValue != null &&
                Convert.ToInt32(cmbVeiculo.SelectedValue) ==
                Convert.ToInt32(cmbReboque.SelectedValue))
            {
                MessageBox.Show("O veículo principal e o reboque não podem ser o mesmo registo.");
                cmbReboque.Focus();
                return false;
            }

            if (!dpDataRota.SelectedDate.HasValue)
            {
                MessageBox.Show("Selecione a data da rota.");
                dpDataRota.Focus();
                return false;
            }

            decimal valor;

            // Blank text is accepted. The parsed number is discarded, and the value saved is
            // recomputed from the selected orders.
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

            // Looks at every loaded order, including ones hidden by the current search.
            if (!pedidos.Any(p => p.Selecionado))
            {
                MessageBox.Show("Selecione pelo menos um pedido.");
                gridPedidos.Focus();
                return false;
            }

            return true;
        }
    }
}
