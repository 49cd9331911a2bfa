/*
 * Runs a WPF window in one of two modes, chosen in the constructor: a searchable, filterable list
 * of orders, or a form that creates or edits one order with its goods lines and delivery tariff.
 * In list mode, new and existing orders open in a separate modal PedidoFicha window, and the list
 * reloads when that window closes. In form mode, changes are written to the Pedidos and
 * PedidoMercadorias tables inside MySQL transactions, and each action is logged through
 * AuditoriaService. The handlers share the selected order id, the in-memory goods collection, the
 * full order table behind the filtered grid, and boolean flags that stop selection handlers from
 * overwriting the form while code changes a selection. Orders can also be imported from the first
 * sheet of an Excel workbook, expanded into per-unit shipping labels, or have their stored total
 * changed through a small dialog built in code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MySqlConnector;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Win32;
using ClosedXML.Excel;

namespace Transportadora_1
{
    public partial class Pedidos : Window
    {
        /// <summary>
        /// Goods lines of the order shown in the form. The constructor binds this collection to
        /// gridMercadorias, so adding, replacing or removing items updates that grid directly. The
        /// same collection feeds InserirMercadorias, the weight and volume totals, the billable
        /// weight box and the goods count in the audit texts. It must therefore hold exactly the
        /// lines that are to be saved when Salvar or Editar runs.
        /// </summary>
        ObservableCollection<MercadoriaPedido> mercadorias;

        /// <summary>
        /// Id of the order loaded in the form or selected in the list; null means a new order.
        /// Save, edit, delete, print and context-menu handlers all branch on it. ValidarPedido also
        /// relaxes the postal code and locality checks when it has a value. It can keep an id even
        /// when the grid shows no selection, because RestaurarPedidoSelecionado stores the id
        /// although the row is hidden by filters.
        /// </summary>
        int? pedidoSelecionadoId;
        /// <summary>
        /// Every order row read by CarregarPedidos, unfiltered. The grid shows a filtered clone of
        /// this table, so the total counter is taken from here and the visible counter from the
        /// grid's view.
        /// </summary>
        DataTable tabelaPedidos;
        /// <summary>
        /// True only while gridPedidos_SelectionChanged assigns the client combo. It lets
        /// cmbCliente_SelectionChanged leave the stored sender data alone instead of replacing it
        /// with the client's own name and address.
        /// </summary>
        bool aCarregarPedidoSelecionado;
        /// <summary>
        /// Reentrancy guard for AplicarFiltrosPedidos. Replacing the grid source and restoring the
        /// selection inside the filter must not start another filtering pass.
        /// </summary>
        bool aAplicarFiltrosPedidos;
        /// <summary>
        /// Set while RestaurarPedidoSelecionado changes the grid selection in code. This stops
        /// gridPedidos_SelectionChanged from reloading the whole form, its goods and its warehouse
        /// location from the database.
        /// </summary>
        bool aRestaurarSelecaoGrelha;
        /// <summary>
        /// True when this window acts as the single-order form, false when it is the search list.
        /// It is fixed in the constructor, and most button handlers read it to decide whether to
        /// act here or open a separate form.
        /// </summary>
        bool modoFichaSeparada;
        /// <summary>
        /// Order to open in form mode; null starts the form as a new order. It also decides the
        /// window title and which of Salvar and Editar are visible.
        /// </summary>
        int? pedidoInicialFicha;

        /// <summary>
        /// Construtor padrão mantido para compatibilidade.
        /// A criação de novos pedidos passa por PedidoFicha.cs.
        /// </summary>
        public Pedidos()
            : this(false, null)
        {
        }

        /// <summary>
        /// Construtor usado pela Ficha de Pedido em janela própria.
        /// true = editor/ficha separada.
        /// false = janela de pesquisa/lista de pedidos.
        /// </summary>
        public Pedidos(bool modoFicha, int? pedidoId)
        {
            // The mode fields are stored before InitializeComponent and before any loading,
            // because ConfigurarModoJanela and the branch further down read them.
            modoFichaSeparada = modoFicha;
            pedidoInicialFicha = pedidoId;

            InitializeComponent();

            // Every change to length, width or height recalculates the volume box. The dimensions
            // can be typed in any order, and the volume appears as soon as all three are valid and
            // positive.
            txtComprimento.TextChanged += Dimensoes_TextChanged;
            txtLargura.TextChanged += Dimensoes_TextChanged;
            txtAltura.TextChanged += Dimensoes_TextChanged;
            // The tolls box is reformatted as currency when it loses focus; for example "3,5"
            // becomes "3,50 €". No other tariff box gets this handler here.
            txtValorPortagens.LostFocus += CampoMonetario_LostFocus;

            // The collection is created and bound before any loading, because PrepararNovoPedido
            // and gridPedidos_SelectionChanged clear and refill it.
            mercadorias = new ObservableCollection<MercadoriaPedido>();
            gridMercadorias.ItemsSource = mercadorias;

            // Clients and tariffs fill their combos first, so a selected order can set their
            // SelectedValue. The order list must be loaded before CarregarPedidoNaFicha searches
            // the grid rows for the requested id.
            CarregarClientes();
            CarregarTarifas();
            CarregarPedidos();
            // Layout runs after loading. It only hides panels and grid columns, so the list grid
            // still holds rows in form mode and can be searched.
            ConfigurarModoJanela();

            // An existing order is loaded by selecting its row in the hidden list grid, which runs
            // gridPedidos_SelectionChanged to fill the form. Otherwise the form is reset to a
            // blank order dated today.
            if (modoFichaSeparada && pedidoInicialFicha != null)
            {
                CarregarPedidoNaFicha(pedidoInicialFicha.Value);
            }
            else
            {
                PrepararNovoPedido();
            }

            // From now on, each reactivation of the window reloads the tariffs and the warehouse
            // location of the current order; see Pedidos_Activated.
            this.Activated += Pedidos_Activated;
            // Permissions are applied last and only change IsEnabled. The visibility set by
            // ConfigurarModoJanela stays as it is. The handlers check the same session flags again
            // through VerificarPermissao before they act.
            AplicarPermissoes();
        }



        /// <summary>
        /// Switches the three-column content grid between form and list. In form mode the editor
        /// column (0) takes all the width. In list mode the list column (2) does. Column 1 is zero
        /// width in both. The method returns at once if the content grid is not yet available.
        /// </summary>
        private void ConfigurarModoJanela()
        {
            if (gridConteudoPedidos == null)
                return;

            if (modoFichaSeparada)
            {
                // The title depends only on whether an id was passed, not on whether that order is
                // later found.
                this.Title = pedidoInicialFicha != null ? "Editar Pedido - LOGISIMPLE" : "Novo Pedido - LOGISIMPLE";

                pnlFiltrosPedidos.Visibility = System.Windows.Visibility.Collapsed;
                pnlListaPedidos.Visibility = System.Windows.Visibility.Collapsed;
                pnlEditorPedido.Visibility = System.Windows.Visibility.Visible;

                // A star width on one column and zero on the other two gives the visible part the
                // full window width.
                gridConteudoPedidos.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                gridConteudoPedidos.ColumnDefinitions[1].Width = new GridLength(0);
                gridConteudoPedidos.ColumnDefinitions[2].Width = new GridLength(0);

                // Excel import is offered only from the list window.
                btnImportarExcel.Visibility = System.Windows.Visibility.Collapsed;

                // An existing order shows Editar, which updates the order, instead of Salvar,
                // which inserts one. A new order shows Salvar and hides Editar and Excluir, since
                // there is no stored row yet to update or delete.
                if (pedidoInicialFicha != null)
                {
                    btnSalvar.Visibility = System.Windows.Visibility.Collapsed;
                    btnEditar.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    btnSalvar.Visibility = System.Windows.Visibility.Visible;
                    btnEditar.Visibility = System.Windows.Visibility.Collapsed;
                    btnExcluir.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                pnlFiltrosPedidos.Visibility = System.Windows.Visibility.Visible;
                pnlListaPedidos.Visibility = System.Windows.Visibility.Visible;
                pnlEditorPedido.Visibility = System.Windows.Visibility.Collapsed;

                gridConteudoPedidos.ColumnDefinitions[0].Width = new GridLength(0);
                gridConteudoPedidos.ColumnDefinitions[1].Width = new GridLength(0);
                gridConteudoPedidos.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);

                // In list mode, orders are created in the separate form, so Salvar is hidden.
                // Editar and Novo there open that form instead of saving.
                btnSalvar.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Finds the order among the grid's current items by Id and selects it; the selection
        /// handler does the actual loading of fields, goods and location. If no row has this id, a
        /// warning is shown and the window closes.
        /// </summary>
        private void CarregarPedidoNaFicha(int pedidoId)
        {
            foreach (object item in gridPedidos.Items)
            {
                DataRowView linha = item as DataRowView;
                // Rows with a DBNull Id are skipped, so Convert.ToInt32 never receives DBNull.
                if (linha == null || linha["Id"] == DBNull.Value)
                    continue;

                int idLinha = Convert.ToInt32(linha["Id"]);
                if (idLinha == pedidoId)
                {
                    // The row is selected without the restore flag, and that is what makes
                    // gridPedidos_SelectionChanged fill the form from it.
                    gridPedidos.SelectedItem = linha;
                    pedidoSelecionadoId = pedidoId;
                    return;
                }
            }

            // Reached only when no grid row carries the requested id.
            MessageBox.Show(
                "Não foi possível carregar o pedido selecionado.",
                "Pedidos",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            this.Close();
        }

        /// <summary>
        /// Opens the form window modally, with this window as owner; null asks for a new order.
        /// When the form closes, the list is reloaded so new, edited or deleted orders appear. For
        /// an existing order, its row is then selected again.
        /// </summary>
        private void AbrirFichaSeparada(int? pedidoId)
        {
            PedidoFicha janelaFicha = new PedidoFicha(pedidoId);
            janelaFicha.Owner = this;
            janelaFicha.ShowDialog();

            // CarregarPedidos also runs the filters, which try to keep the row that was selected
            // before the form opened.
            CarregarPedidos();

            if (pedidoId != null)
            {
                // The order is restored by id. If the current filters hide it, the grid selection
                // is cleared, but pedidoSelecionadoId keeps the id.
                RestaurarPedidoSelecionado(pedidoId.Value);
            }
        }

        /// <summary>
        /// Maps session permission flags onto button enablement. The create, edit and delete flags
        /// control the three order buttons. One goods flag controls all three goods buttons. The
        /// create flag also controls Excel import.
        /// </summary>
        private void AplicarPermissoes()
        {
            btnSalvar.IsEnabled = Sessao.PermPedidosCriar;
            btnEditar.IsEnabled = Sessao.PermPedidosEditar;
            btnExcluir.IsEnabled = Sessao.PermPedidosEliminar;

            bool permitirMercadoria = Sessao.PermMercadoriasAlterar;
            btnAdicionarMercadoria.IsEnabled = permitirMercadoria;
            btnEditarMercadoria.IsEnabled = permitirMercadoria;
            btnRemoverMercadoria.IsEnabled = permitirMercadoria;

            btnImportarExcel.IsEnabled = Sessao.PermPedidosCriar;
        }

        /// <summary>
        /// Returns true when the action is allowed. Otherwise it shows the given message under an
        /// "Acesso negado" warning and returns false, and callers return at once when they get
        /// false.
        /// </summary>
        private bool VerificarPermissao(bool permitido, string mensagem)
        {
            if (permitido) return true;
            MessageBox.Show(mensagem, "Acesso negado", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Runs every time the window becomes active. It reloads the active tariffs while keeping
        /// the chosen one, then refreshes the warehouse location of the order in the form.
        /// </summary>
        private void Pedidos_Activated(object sender, EventArgs e)
        {
            // Atualiza a combo de tarifas quando o utilizador volta a esta janela.
            int? tarifaSelecionada = null;

            // The current tariff id is captured before the reload, because replacing the combo's
            // ItemsSource drops its selection.
            if (cmbTarifa != null && cmbTarifa.SelectedValue != null)
            {
                int tarifa;
                if (int.TryParse(cmbTarifa.SelectedValue.ToString(), out tarifa))
                {
                    tarifaSelecionada = tarifa;
                }
            }

            // SelectionChanged is detached while the tariff is reselected, so the reload does not
            // overwrite the rates, base value and IVA that the form holds.
            cmbTarifa.SelectionChanged -= cmbTarifa_SelectionChanged;
            // If the reload fails, CarregarTarifas shows its own warning and the combo keeps its
            // previous list.
            CarregarTarifas();

            // A tariff that has become inactive is no longer in the list, so this assignment
            // leaves the combo without a selection while the rate boxes keep their values.
            if (tarifaSelecionada != null)
                cmbTarifa.SelectedValue = tarifaSelecionada.Value;
            cmbTarifa.SelectionChanged += cmbTarifa_SelectionChanged;

            // Null for a new order, so no location query is made.
            if (pedidoSelecionadoId != null)
                CarregarLocalizacaoArmazemPedido(pedidoSelecionadoId.Value);
        }
        /// <summary>
        /// Reads every client, ordered by name, into one table. The form's client combo binds the
        /// table's default view. The filter combo gets its own copy of the table, so the two combos
        /// are bound to separate views. On failure only a message is shown.
        /// </summary>
        void CarregarClientes()
        {
            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    // Carrega também os dados principais do cliente para preencher
                    // automaticamente o Expedidor em Novo Pedido.
                    string sql = @"
                        SELECT
                            Id,
                            TRK,
                            Nome,
                            Documento,
                            Telefone,
                            Email,
                            Endereco,
                            CodigoPostal,
                            Localidade,
                            Pais,
                            PessoaContacto
                        FROM Clientes
                        ORDER BY Nome";

                    // The adapter opens no transaction and only reads, so the whole client list is
                    // held in memory for both combos.
                    MySqlDataAdapter da =
                        new MySqlDataAdapter(sql, conexao);

                    DataTable dt = new DataTable();

                    da.Fill(dt);

                    cmbCliente.ItemsSource =
                        dt.DefaultView;

                    // Combo de filtro por cliente na janela de pesquisa.
                    DataTable dtFiltroClientes = dt.Copy();
                    // The filter copy keeps the same columns, so the filter combo's SelectedValue
                    // is the client Id, as ObterClienteFiltroSelecionado expects.
                    cmbFiltroCliente.ItemsSource = dtFiltroClientes.DefaultView;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar os clientes.\n\n" + ex.Message,
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the sender boxes from the client the user picks. Name, address, postal code and
        /// locality always overwrite what was typed. TRK, contact, phone, e-mail and country are
        /// collected for the notes box.
        /// </summary>
        private void cmbCliente_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // Evita sobrescrever os dados do expedidor quando o pedido é aberto
            // para edição. Aqui o preenchimento é direto e imediato.
            if (aCarregarPedidoSelecionado)
                return;

            // A cleared selection, for example from PrepararNovoPedido, arrives here with no item
            // and changes nothing.
            DataRowView cliente =
                cmbCliente.SelectedItem as DataRowView;

            if (cliente == null)
                return;

            txtNomeExpedidor.Text =
                ObterValorCliente(cliente, "Nome");
            txtMoradaExpedidor.Text =
                ObterValorCliente(cliente, "Endereco");
            txtCodigoPostalExpedidor.Text =
                ObterValorCliente(cliente, "CodigoPostal");
            txtLocalidadeExpedidor.Text =
                ObterValorCliente(cliente, "Localidade");

            // O TRK do cliente deixa de aparecer no formulário,
            // mas o mesmo número continua identificar o cliente na base de dados.
            string trkCliente =
                ObterValorCliente(cliente, "TRK");

            string telefone =
                ObterValorCliente(cliente, "Telefone");

            string email =
                ObterValorCliente(cliente, "Email");

            string contacto =
                ObterValorCliente(cliente, "PessoaContacto");

            string pais =
                ObterValorCliente(cliente, "Pais");

            // Only non-blank values are listed, in a fixed order. A client with only a TRK and a
            // phone yields "Dados do cliente: TRK: … | Telefone: …".
            List<string> detalhesCliente =
                new List<string>();

            if (!string.IsNullOrWhiteSpace(trkCliente))
                detalhesCliente.Add("TRK: " + trkCliente);

            if (!string.IsNullOrWhiteSpace(contacto))
                detalhesCliente.Add("Contacto: " + contacto);

            if (!string.IsNullOrWhiteSpace(telefone))
                detalhesCliente.Add("Telefone: " + telefone);

            if (!string.IsNullOrWhiteSpace(email))
                detalhesCliente.Add("E-mail: " + email);

            if (!string.IsNullOrWhiteSpace(pais))
                detalhesCliente.Add("País: " + pais);

            // Mantém primeiro a observação importante do cliente quando existir.
            // Só acrescenta os dados auxiliares se o campo Observações estiver livre.
            if (detalhesCliente.Count > 0
                && string.IsNullOrWhiteSpace(txtObservacoes.Text))
            {
                // Once the notes hold this text, picking another client does not replace it,
                // because the box is no longer empty.
                txtObservacoes.Text =
                    "Dados do cliente: "
                    + string.Join(" | ", detalhesCliente);
            }
        }

        /// <summary>
        /// Returns the trimmed text of a client column. It returns an empty string when the row,
        /// its view, its table or the column is missing, or the value is DBNull, so callers can
        /// assign the result straight to a TextBox.
        /// </summary>
        private string ObterValorCliente(DataRowView cliente, string coluna)
        {
            if (cliente == null ||
                cliente.DataView == null ||
                cliente.DataView.Table == null ||
                !cliente.DataView.Table.Columns.Contains(coluna) ||
                cliente[coluna] == DBNull.Value)
            {
                return string.Empty;
            }

            return cliente[coluna]
                .ToString()
                .Trim();
        }

        /// <summary>
        /// Reads every order with client and tariff names through LEFT JOINs, so an order whose
        /// client or tariff row is gone still appears. Such an order shows "(cliente removido)" as
        /// client and an empty tariff name. Rows are sorted newest order date first, and by higher
        /// Id within the same date. The result becomes tabelaPedidos, and the grid is then
        /// refiltered.
        /// </summary>
        void CarregarPedidos()
        {
            try
            {
                using (MySqlConnection conexao =
                    Conexao.Abrir())
                {
                    string sql = @"
                        SELECT
                            P.Id,
                            P.ClienteId,
                            IFNULL(P.NumeroGuia, '') AS NumeroGuia,
                            IFNULL(P.DestinatarioTRK, '') AS DestinatarioTRK,
                            IFNULL(C.TRK, '') AS ClienteTRK,
                            P.DataPedido,
                            P.DataExpedicao,
                            P.JanelaHoraria,
                            IFNULL(C.Nome, '(cliente removido)') AS Cliente,
                            P.NomeExpedidor,
                            P.MoradaExpedidor,
                            P.CodigoPostalExpedidor,
                            P.LocalidadeExpedidor,
                            P.NomeDestinatario,
                            P.MoradaDestinatario,
                            P.CodigoPostalDestinatario,
                            P.LocalidadeDestinatario,
                            P.Estado,
                            P.Observacoes,
                            P.TarifaId,
                            IFNULL(T.Nome, '') AS TarifaNome,
                            P.DistanciaKm,
                            P.PesoFaturavel,
                            P.ValorBase,
                            P.ValorKm,
                            P.ValorKg,
                            P.ValorPortagens,
                            P.DescontoPercentual,
                            P.IvaPercentual,
                            P.ValorTotal
                        FROM Pedidos P
                        LEFT JOIN Clientes C
                            ON C.Id = P.ClienteId
                        LEFT JOIN Tarifas T
                            ON T.Id = P.TarifaId
                        ORDER BY
                            P.DataPedido DESC,
                            P.Id DESC";

                    MySqlDataAdapter da =
                        new MySqlDataAdapter(sql, conexao);

                    DataTable dt = new DataTable();

                    da.Fill(dt);

                    tabelaPedidos = dt;
                    // The unfiltered view is assigned first; AplicarFiltrosPedidos replaces it
                    // straight away with a filtered clone and restores the previous selection.
                    gridPedidos.ItemsSource = tabelaPedidos.DefaultView;
                    // The filter also updates both counters, so the totals are current after every
                    // reload.
                    AplicarFiltrosPedidos();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar os pedidos.\n\n" + ex.Message,
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the form to a blank order: no id, no client, today's date, empty addresses and
        /// goods, "—" as location, zero rates, 23 as IVA and the first status item. Every
        /// successful save, edit, delete and import calls it, so the form never keeps a saved order
        /// open for another insert.
        /// </summary>
        void PrepararNovoPedido()
        {
            pedidoSelecionadoId = null;

            // Clearing the client raises cmbCliente_SelectionChanged with no item, which returns
            // without touching the sender boxes.
            cmbCliente.SelectedIndex = -1;

            dtDataPedido.SelectedDate = DateTime.Today;
            dtDataExpedicao.SelectedDate = null;
            cmbJanelaHoraria.SelectedIndex = -1;

            txtDestinatarioTRK.Clear();

            txtNomeExpedidor.Clear();
            txtMoradaExpedidor.Clear();
            txtCodigoPostalExpedidor.Clear();
            txtLocalidadeExpedidor.Clear();

            txtNomeDestinatario.Clear();
            txtMoradaDestinatario.Clear();
            txtCodigoPostalDestinatario.Clear();
            txtLocalidadeDestinatario.Clear();

            txtObservacoes.Clear();
            txtLocalizacaoArmazem.Text = "—";

            // Clearing the tariff runs cmbTarifa_SelectionChanged, which zeroes the three rate
            // boxes; the lines below set them again explicitly in the same formats.
            cmbTarifa.SelectedIndex = -1;
            txtDistanciaKm.Clear();
            txtPesoFaturavel.Text = "0";
            txtValorBase.Text = FormatarMoeda(0m);
            txtValorKm.Text = FormatarMoeda(0m, 4);
            txtValorKg.Text = FormatarMoeda(0m, 4);
            txtValorPortagens.Text = FormatarMoeda(0m);
            txtDescontoPercentual.Text = "0";
            // The default IVA is written as text "23". Choosing a tariff that has its own
            // IvaPercentual replaces it.
            txtIvaPercentual.Text = "23";
            // The total uses the pt-PT currency format, while the rate boxes use FormatarMoeda.
            // Both forms parse back through TentarConverterDecimalFlexivel.
            txtValorTotal.Text = 0m.ToString("C2", CultureInfo.GetCultureInfo("pt-PT"));

            // Index 0 is the first status item of the combo, whatever its text.
            cmbEstado.SelectedIndex = 0;

            // After clearing the goods, AtualizarTotaisMercadorias sets the line count, weight,
            // volume and billable weight to 0. It then recalculates the tariff without showing
            // messages.
            mercadorias.Clear();
            AtualizarTotaisMercadorias();
            LimparCamposMercadoria();
            // Deselecting the row raises gridPedidos_SelectionChanged with no item, which returns
            // at once.
            gridPedidos.SelectedItem = null;

            cmbCliente.Focus();
        }

        /// <summary>
        /// Reads the chosen status text and accepts only the seven known values. Anything else,
        /// including no selection, becomes "Pendente", so the form never sends an unknown status to
        /// the database.
        /// </summary>
        string ObterEstadoSelecionado()
        {
            ComboBoxItem itemEstado =
                cmbEstado.SelectedItem as ComboBoxItem;

            if (itemEstado == null)
                return "Pendente";

            string estado =
                itemEstado.Content.ToString();

            if (estado != "Pendente"
                && estado != "Em preparação"
                && estado != "Em transporte"
                && estado != "Incidência"
                && estado != "A Devolver"
                && estado != "Entregue"
                && estado != "Cancelado")
            {
                return "Pendente";
            }

            return estado;
        }

        /// <summary>
        /// Selects the combo item whose text equals the stored status, ignoring case and
        /// surrounding spaces. A blank status, or one not found among the items, selects the first
        /// item.
        /// </summary>
        void SelecionarEstado(string estado)
        {
            if (string.IsNullOrWhiteSpace(estado))
                estado = "Pendente";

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

            cmbEstado.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the selected delivery window only if it is one of "09-13", "14-18" or "19-22";
        /// otherwise it returns an empty string. The save code turns an empty window into NULL.
        /// </summary>
        string ObterJanelaHorariaSelecionada()
        {
            ComboBoxItem item =
                cmbJanelaHoraria.SelectedItem as ComboBoxItem;

            if (item == null)
                return string.Empty;

            string janela = item.Content?.ToString() ?? string.Empty;

            if (janela != "09-13"
                && janela != "14-18"
                && janela != "19-22")
            {
                return string.Empty;
            }

            return janela;
        }

        void SelecionarJanelaHoraria(string janelaHoraria)
        {
            // The selection is cleared first, so a blank or unknown stored window leaves no window
            // selected instead of the previous order's one.
            cmbJanelaHoraria.SelectedIndex = -1;

            if (string.IsNullOrWhiteSpace(janelaHoraria))
                return;

            foreach (ComboBoxItem item in cmbJanelaHoraria.Items)
            {
                if (string.Equals(
                    item.Content?.ToString(),
                    janelaHoraria.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                {
                    cmbJanelaHoraria.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Checks the form in screen order and stops at the first problem, showing a warning and
        /// focusing the field. A ship date and a window are required only for "Em transporte" and
        /// "Entregue". Postal codes and localities are required only for new orders. At least one
        /// goods line is always required.
        /// </summary>
        bool ValidarPedido()
        {
            if (cmbCliente.SelectedValue == null)
            {
                MessageBox.Show(
                    "Selecione o cliente do pedido.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                cmbCliente.Focus();
                return false;
            }

            if (dtDataPedido.SelectedDate == null)
            {
                MessageBox.Show(
                    "Selecione a data do pedido.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                dtDataPedido.Focus();
                return false;
            }

            // The status is read through ObterEstadoSelecionado, so an unrecognised item counts as
            // "Pendente" and does not require shipping data.
            string estadoPedido = ObterEstadoSelecionado();
            bool pedidoEmTransporteOuEntregue =
                estadoPedido == "Em transporte"
                || estadoPedido == "Entregue";

            if (pedidoEmTransporteOuEntregue
                && dtDataExpedicao.SelectedDate == null)
            {
                MessageBox.Show(
                    "Selecione a data de expedição.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                dtDataExpedicao.Focus();
                return false;
            }

            if (pedidoEmTransporteOuEntregue
                && string.IsNullOrWhiteSpace(ObterJanelaHorariaSelecionada()))
            {
                MessageBox.Show(
                    "Selecione a janela horária.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                cmbJanelaHoraria.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(txtNomeExpedidor.Text))
            {
                MessageBox.Show(
                    "Digite o nome do expedidor.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtNomeExpedidor.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(txtMoradaExpedidor.Text))
            {
                MessageBox.Show(
                    "Digite a morada do expedidor.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtMoradaExpedidor.Focus();
                return false;
            }

            // Na edição da ficha estes campos podem ficar vazios para manter os dados do cliente.
            // No novo pedido continuam obrigatórios.
            if (pedidoSelecionadoId == null &&
                string.IsNullOrWhiteSpace(txtCodigoPostalExpedidor.Text))
            {
                MessageBox.Show(
                    "Digite o código postal do expedidor.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtCodigoPostalExpedidor.Focus();
                return false;
            }

            if (pedidoSelecionadoId == null &&
                string.IsNullOrWhiteSpace(txtLocalidadeExpedidor.Text))
            {
                MessageBox.Show(
                    "Digite a localidade do expedidor.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtLocalidadeExpedidor.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(txtNomeDestinatario.Text))
            {
                MessageBox.Show(
                    "Digite o nome do destinatário.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtNomeDestinatario.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(txtMoradaDestinatario.Text))
            {
                MessageBox.Show(
                    "Digite a morada do destinatário.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtMoradaDestinatario.Focus();
                return false;
            }

            if (pedidoSelecionadoId == null &&
                string.IsNullOrWhiteSpace(txtCodigoPostalDestinatario.Text))
            {
                MessageBox.Show(
                    "Digite o código postal do destinatário.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtCodigoPostalDestinatario.Focus();
                return false;
            }

            if (pedidoSelecionadoId == null &&
                string.IsNullOrWhiteSpace(txtLocalidadeDestinatario.Text))
            {
                MessageBox.Show(
                    "Digite a localidade do destinatário.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtLocalidadeDestinatario.Focus();
                return false;
            }

            // Goods are counted from the in-memory list, not from the input boxes. Values typed
            // but not added with the add button do not count.
            if (mercadorias.Count == 0)
            {
                MessageBox.Show(
                    "Adicione pelo menos uma mercadoria ao pedido.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtDescricaoMercadoria.Focus();
                return false;
            }

            // A new order must always pass the tariff calculation, with messages shown. An edit
            // with no tariff selected skips the calculation, and AdicionarParametrosTarifaEdicao
            // then keeps the stored tariff columns.
            if (pedidoSelecionadoId == null || cmbTarifa.SelectedValue != null)
            {
                decimal valorCalculado;
                if (!CalcularTarifa(out valorCalculado, true))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// In list mode Novo opens the separate form for a new order; in form mode it only resets
        /// this form.
        /// </summary>
        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            if (!modoFichaSeparada)
            {
                AbrirFichaSeparada(null);
                return;
            }

            PrepararNovoPedido();
        }

        /// <summary>
        /// Inserts a new order and its goods in one transaction. Permission is checked before
        /// validation. The client id, dates, window and status are read once, before the database
        /// work, so the insert and the audit line use the same values.
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarPermissao(
                Sessao.PermPedidosCriar,
                "Não tem permissão para criar pedidos."))
            {
                return;
            }

            if (!ValidarPedido())
                return;

            // Safe to convert: ValidarPedido has already ensured a client is selected, and the
            // combo's value is the client Id.
            int clienteId =
                Convert.ToInt32(cmbCliente.SelectedValue);

            DateTime dataPedido =
                dtDataPedido.SelectedDate
                .Value;

            DateTime? dataExpedicao =
                dtDataExpedicao.SelectedDate;

            string janelaHoraria =
                ObterJanelaHorariaSelecionada();

            string estado =
                ObterEstadoSelecionado();

            // Stays 0 until ExecuteScalar returns the new id; the audit text uses it only after a
            // successful commit.
            int novoPedidoId = 0;

            try
            {
                using (MySqlConnection conexao =
                    Conexao.Abrir())
                {
                    // Everything below shares one transaction: the order row, the DTRK update and
                    // the goods rows are committed together or rolled back together.
                    using (MySqlTransaction transacao =
                        conexao.BeginTransaction())
                    {
                        try
                        {
                            string sqlPedido = @"
                                INSERT INTO Pedidos
                                (
                                    ClienteId,
                                    DestinatarioTRK,
                                    DataPedido,
                                    DataExpedicao,
                                    JanelaHoraria,
                                    NomeExpedidor,
                                    MoradaExpedidor,
                                    CodigoPostalExpedidor,
                                    LocalidadeExpedidor,
                                    NomeDestinatario,
                                    MoradaDestinatario,
                                    CodigoPostalDestinatario,
                                    LocalidadeDestinatario,
                                    Estado,
                                    Observacoes,
                                    TarifaId,
                                    DistanciaKm,
                                    PesoFaturavel,
                                    ValorBase,
                                    ValorKm,
                                    ValorKg,
                                    ValorPortagens,
                                    DescontoPercentual,
                                    IvaPercentual,
                                    ValorTotal
                                )
                                VALUES
                                (
                                    @ClienteId,
                                    @DestinatarioTRK,
                                    @DataPedido,
                                    @DataExpedicao,
                                    @JanelaHoraria,
                                    @NomeExpedidor,
                                    @MoradaExpedidor,
                                    @CodigoPostalExpedidor,
                                    @LocalidadeExpedidor,
                                    @NomeDestinatario,
                                    @MoradaDestinatario,
                                    @CodigoPostalDestinatario,
                                    @LocalidadeDestinatario,
                                    @Estado,
                                    @Observacoes,
                                    @TarifaId,
                                    @DistanciaKm,
                                    @PesoFaturavel,
                                    @ValorBase,
                                    @ValorKm,
                                    @ValorKg,
                                    @ValorPortagens,
                                    @DescontoPercentual,
                                    @IvaPercentual,
                                    @ValorTotal
                                );

                                SELECT LAST_INSERT_ID();";
                            // The command holds two statements, the INSERT and SELECT
                            // LAST_INSERT_ID(). ExecuteScalar returns the id produced by the
                            // trailing SELECT on this same connection.
                            using (MySqlCommand cmdPedido =
                                new MySqlCommand(sqlPedido,
                                                conexao,
                                                transacao))
                            {
                                cmdPedido.Parameters.AddWithValue(
                                    "@ClienteId",
                                    clienteId);

                                // No novo pedido ainda não existe ID real.
                                // O Destinatário TRK será gerado e gravado depois do INSERT.
                                cmdPedido.Parameters.AddWithValue(
                                    "@DestinatarioTRK",
                                    DBNull.Value);

                                cmdPedido.Parameters.AddWithValue(
                                    "@DataPedido",
                                    dataPedido);

                                // A missing ship date is sent as DBNull, since a null DateTime?
                                // cannot be passed as a value.
                                cmdPedido.Parameters.AddWithValue(
                                    "@DataExpedicao",
                                    dataExpedicao == null
                                        ? (object)DBNull.Value
                                        : dataExpedicao.Value);

                                cmdPedido.Parameters.AddWithValue(
                                    "@JanelaHoraria",
                                    string.IsNullOrWhiteSpace(janelaHoraria)
                                        ? (object)DBNull.Value
                                        : janelaHoraria);

                                cmdPedido.Parameters.AddWithValue(
                                    "@NomeExpedidor",
                                    txtNomeExpedidor.Text.Trim());

                                cmdPedido.Parameters.AddWithValue(
                                    "@MoradaExpedidor",
                                    txtMoradaExpedidor.Text.Trim());

                                cmdPedido.Parameters.AddWithValue(
                                    "@CodigoPostalExpedidor",
                                    txtCodigoPostalExpedidor.Text.Trim());

                                cmdPedido.Parameters.AddWithValue(
                                    "@LocalidadeExpedidor",
                                    txtLocalidadeExpedidor.Text.Trim());

                                cmdPedido.Parameters.AddWithValue(
                                    "@NomeDestinatario",
                                    txtNomeDestinatario.Text.Trim());

                                cmdPedido.Parameters.AddWithValue(
                                    "@MoradaDestinatario",
                                    txtMoradaDestinatario.Text.Trim());

                                cmdPedido.Parameters.AddWithValue(
                                    "@CodigoPostalDestinatario",
                                    txtCodigoPostalDestinatario.Text.Trim());

                                cmdPedido.Parameters.AddWithValue(
                                    "@LocalidadeDestinatario",
                                    txtLocalidadeDestinatario.Text.Trim());

                                cmdPedido.Parameters.AddWithValue(
                                    "@Estado",
                                    estado);

                                // Blank notes become NULL; other notes are stored trimmed.
                                cmdPedido.Parameters.AddWithValue(
                                    "@Observacoes",
                                    ValorOuDBNull(
                                        txtObservacoes.Text));

                                // Adds the ten tariff parameters after recalculating the tariff
                                // with messages. If the calculation fails it throws, the inner
                                // catch rolls back, and the outer catch reports the error.
                                AdicionarParametrosTarifa(cmdPedido);

                                novoPedidoId =
                                    Convert.ToInt32(
                                        cmdPedido.ExecuteScalar());

                            }

                            // O DestinatarioTRK usa o ID real do registo criado.
                            // Ex.: ID 000001 => DTRK-000001.
                            string destinatarioTRK =
                                GerarDestinatarioTRK(novoPedidoId);

                            // The same connection and transaction are passed, so the DTRK update
                            // is committed or undone together with the insert.
                            AtualizarDestinatarioTRK(
                                conexao,
                                transacao,
                                novoPedidoId,
                                destinatarioTRK);

                            // The goods are inserted from the form collection, with the new id as
                            // PedidoId.
                            InserirMercadorias(
                                novoPedidoId,
                                conexao,
                                transacao);

                            // Commit happens only after all three steps have succeeded.
                            transacao.Commit();
                        }
                        catch
                        {
                            // Any failure in the three steps undoes all of them. The exception is
                            // rethrown to the outer handler, which logs it and shows it.
                            transacao.Rollback();
                            throw;
                        }
                    }
                }

                // Logged before CarregarPedidos and PrepararNovoPedido, because those reset the
                // client combo, the text boxes and the goods list that this summary reads.
                AuditoriaService.Registar(
                    "Pedidos",
                    "INSERIR",
                    "Pedido criado: ID " + novoPedidoId + " | " +
                    "Cliente: " + ObterNomeClienteSelecionado() + " | " +
                    "Expedidor: " + txtNomeExpedidor.Text.Trim() + " | " +
                    "Destinatário: " + txtNomeDestinatario.Text.Trim() + " | " +
                    "Mercadorias: " + mercadorias.Count + " | " +
                    "Janela: " + janelaHoraria + " | " +
                    "Estado: " + estado + " | " +
                    "Tarifa total: " + txtValorTotal.Text + ".");

                // Reload, then reset: the list shows the new row and the form becomes blank for
                // the next order.
                CarregarPedidos();
                PrepararNovoPedido();

                MessageBox.Show(
                    "Pedido guardado com sucesso!",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The error entry records only the exception message, not the form contents.
                AuditoriaService.Registar(
                    "Pedidos",
                    "ERRO INSERIR",
                    "Erro ao criar pedido: " + ex.Message);

                MessageBox.Show(
                    "Não foi possível guardar o pedido.\n\n" + ex.Message,
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Pads the id to at least six digits: 42 gives "DTRK-000042". An id of 1234567 gives
        /// "DTRK-1234567", because D6 sets a minimum width, not a maximum.
        /// </summary>
        private static string GerarDestinatarioTRK(int pedidoId)
        {
            return "DTRK-" + pedidoId.ToString("D6");
        }

        /// <summary>
        /// Writes the generated reference on the given order row. It takes the caller's connection
        /// and transaction, so the update is committed or rolled back together with the insert that
        /// created the row.
        /// </summary>
        private static void AtualizarDestinatarioTRK(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int pedidoId,
            string destinatarioTRK)
        {
            string sql = @"
                UPDATE Pedidos
                SET DestinatarioTRK = @DestinatarioTRK
                WHERE Id = @Id";

            using (MySqlCommand cmd =
                new MySqlCommand(sql, conexao, transacao))
            {
                cmd.Parameters.AddWithValue(
                    "@DestinatarioTRK",
                    destinatarioTRK);

                cmd.Parameters.AddWithValue(
                    "@Id",
                    pedidoId);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the order as it is stored, with client and tariff names and a goods count from a
        /// subquery, for the change log of an edit. Text columns come back as empty strings instead
        /// of NULL. Returns null when no row has the id.
        /// </summary>
        private DataRow ObterDadosAnterioresPedido(
            int pedidoId)
        {
            using (MySqlConnection conexao =
                Conexao.Abrir())
            {
                string sql = @"
                    SELECT
                        P.ClienteId,
                        IFNULL(C.Nome, '') AS Cliente,
                        P.DataPedido,
                        P.DataExpedicao,
                        IFNULL(P.JanelaHoraria, '') AS JanelaHoraria,
                        IFNULL(P.NomeExpedidor, '') AS NomeExpedidor,
                        IFNULL(P.MoradaExpedidor, '') AS MoradaExpedidor,
                        IFNULL(P.CodigoPostalExpedidor, '') AS CodigoPostalExpedidor,
                        IFNULL(P.LocalidadeExpedidor, '') AS LocalidadeExpedidor,
                        IFNULL(P.NomeDestinatario, '') AS NomeDestinatario,
                        IFNULL(P.MoradaDestinatario, '') AS MoradaDestinatario,
                        IFNULL(P.CodigoPostalDestinatario, '') AS CodigoPostalDestinatario,
                        IFNULL(P.LocalidadeDestinatario, '') AS LocalidadeDestinatario,
                        IFNULL(P.Estado, '') AS Estado,
                        IFNULL(P.Observacoes, '') AS Observacoes,
                        P.TarifaId,
                        IFNULL(T.Nome, '') AS TarifaNome,
                        P.DistanciaKm,
                        P.PesoFaturavel,
                        P.ValorBase,
                        P.ValorKm,
                        P.ValorKg,
                        P.ValorPortagens,
                        P.DescontoPercentual,
                        P.IvaPercentual,
                        P.ValorTotal,
                        (
                            SELECT COUNT(*)
                            FROM PedidoMercadorias PM
                            WHERE PM.PedidoId = P.Id
                        ) AS TotalMercadorias
                    FROM Pedidos P
                    LEFT JOIN Clientes C
                        ON C.Id = P.ClienteId
                    LEFT JOIN Tarifas T
                        ON T.Id = P.TarifaId
                    WHERE P.Id = @Id";

                using (MySqlCommand cmd =
                    new MySqlCommand(sql, conexao))
                {
                    cmd.Parameters.AddWithValue(
                        "@Id",
                        pedidoId);

                    MySqlDataAdapter da =
                        new MySqlDataAdapter(cmd);

                    DataTable tabela = new DataTable();
                    da.Fill(tabela);

                    // Only the first row is used; the Id filter allows at most one order.
                    return tabela.Rows.Count > 0
                        ? tabela.Rows[0]
                        : null;
                }
            }
        }

        /// <summary>
        /// Builds the audit text of an edit by comparing the stored row with the values being
        /// saved, field by field, in a fixed order. Each changed field adds "Campo: old → new", and
        /// the pieces are joined with " | ". A null previous row yields a fixed message instead of
        /// a comparison.
        /// </summary>
        private string ConstruirDetalheAlteracoesPedido(
            DataRow anterior,
            int clienteId,
            DateTime dataPedido,
            DateTime? dataExpedicao,
            string janelaHoraria,
            string estado)
        {
            if (anterior == null)
                return "Não foi possível obter os valores anteriores.";

            List<string> alteracoes = new List<string>();

            // The client is compared by name: the name stored through the join against the name of
            // the client item now selected.
            AdicionarAlteracao(
                alteracoes,
                "Cliente",
                anterior["Cliente"],
                ObterNomeClienteSelecionado());

            // Dates go through AdicionarAlteracaoData, which compares day, month and year only.
            AdicionarAlteracaoData(
                alteracoes,
                "Data pedido",
                anterior["DataPedido"],
                dataPedido);

            AdicionarAlteracaoData(
                alteracoes,
                "Data expedição",
                anterior["DataExpedicao"],
                dataExpedicao);

            AdicionarAlteracao(
                alteracoes,
                "Janela",
                anterior["JanelaHoraria"],
                janelaHoraria);

            AdicionarAlteracao(
                alteracoes,
                "Expedidor",
                anterior["NomeExpedidor"],
                txtNomeExpedidor.Text);

            AdicionarAlteracao(
                alteracoes,
                "Morada expedidor",
                anterior["MoradaExpedidor"],
                txtMoradaExpedidor.Text);

            AdicionarAlteracao(
                alteracoes,
                "CP expedidor",
                anterior["CodigoPostalExpedidor"],
                txtCodigoPostalExpedidor.Text);

            AdicionarAlteracao(
                alteracoes,
                "Localidade expedidor",
                anterior["LocalidadeExpedidor"],
                txtLocalidadeExpedidor.Text);

            AdicionarAlteracao(
                alteracoes,
                "Destinatário",
                anterior["NomeDestinatario"],
                txtNomeDestinatario.Text);

            AdicionarAlteracao(
                alteracoes,
                "Morada destinatário",
                anterior["MoradaDestinatario"],
                txtMoradaDestinatario.Text);

            AdicionarAlteracao(
                alteracoes,
                "CP destinatário",
                anterior["CodigoPostalDestinatario"],
                txtCodigoPostalDestinatario.Text);

            AdicionarAlteracao(
                alteracoes,
                "Localidade destinatário",
                anterior["LocalidadeDestinatario"],
                txtLocalidadeDestinatario.Text);

            AdicionarAlteracao(
                alteracoes,
                "Estado",
                anterior["Estado"],
                estado);

            AdicionarAlteracao(
                alteracoes,
                "Observações",
                anterior["Observacoes"],
                txtObservacoes.Text);

            // The current tariff's text comes from the combo item's Nome column, which matches the
            // TarifaNome column of the stored row.
            string tarifaAtual =
                cmbTarifa.SelectedItem == null
                    ? string.Empty
                    : ObterTextoItemCombo(cmbTarifa.SelectedItem);

            AdicionarAlteracao(
                alteracoes,
                "Tarifa",
                anterior["TarifaNome"],
                tarifaAtual);

            // The stored decimals are normalised with the invariant culture ("12.5"), and the
            // box's pt-PT text ("12,5" or "12,50 €") is read as a number first, so an unchanged
            // value is not logged as a change.
            AdicionarAlteracao(
                alteracoes,
                "Distância",
                anterior["DistanciaKm"],
                txtDistanciaKm.Text);

            AdicionarAlteracao(
                alteracoes,
                "Peso faturável",
                anterior["PesoFaturavel"],
                txtPesoFaturavel.Text);

            AdicionarAlteracao(
                alteracoes,
                "Valor base",
                anterior["ValorBase"],
                txtValorBase.Text);

            AdicionarAlteracao(
                alteracoes,
                "Valor km",
                anterior["ValorKm"],
                txtValorKm.Text);

            AdicionarAlteracao(
                alteracoes,
                "Valor kg",
                anterior["ValorKg"],
                txtValorKg.Text);

            AdicionarAlteracao(
                alteracoes,
                "Portagens",
                anterior["ValorPortagens"],
                txtValorPortagens.Text);

            AdicionarAlteracao(
                alteracoes,
                "Desconto %",
                anterior["DescontoPercentual"],
                txtDescontoPercentual.Text);

            AdicionarAlteracao(
                alteracoes,
                "IVA %",
                anterior["IvaPercentual"],
                txtIvaPercentual.Text);

            AdicionarAlteracao(
                alteracoes,
                "Valor total",
                anterior["ValorTotal"],
                txtValorTotal.Text);

            // Only the number of goods lines is compared; 3 stored lines and 4 in the form add
            // "Mercadorias: 3 → 4".
            int totalMercadoriasAnterior =
                anterior["TotalMercadorias"] == DBNull.Value
                    ? 0
                    : Convert.ToInt32(anterior["TotalMercadorias"]);

            if (totalMercadoriasAnterior != mercadorias.Count)
            {
                alteracoes.Add(
                    "Mercadorias: " +
                    totalMercadoriasAnterior +
                    " → " +
                    mercadorias.Count);
            }

            return alteracoes.Count == 0
                ? "Guardado sem alterações detetadas."
                : string.Join(" | ", alteracoes);
        }

        /// <summary>
        /// Compares one field and records it only when the normalised old and new texts differ,
        /// using a case-sensitive ordinal comparison. Decimal values are rounded to four decimals
        /// by NormalizarValorAuditoria before comparing, so differences beyond the fourth decimal
        /// are not listed. Non-decimal stored values, such as the empty strings from IFNULL, are
        /// compared as trimmed text.
        /// </summary>
        private static void AdicionarAlteracao(
            List<string> alteracoes,
            string campo,
            object valorAnterior,
            object valorNovo)
        {
            string anterior =
                NormalizarValorAuditoria(valorAnterior);

            // If the stored value is decimal but the new text does not parse, for example an empty
            // box, the raw text is compared instead. The field is then listed as changed, e.g.
            // "12.5 → (vazio)".
            string novo =
                valorAnterior is decimal && TentarConverterDecimalFlexivel(Convert.ToString(valorNovo), out decimal numeroNovo)
                    ? NormalizarValorAuditoria(numeroNovo)
                    : NormalizarValorAuditoria(valorNovo);

            if (string.Equals(
                    anterior,
                    novo,
                    StringComparison.Ordinal))
            {
                return;
            }

            alteracoes.Add(
                campo + ": " +
                MostrarValorAuditoria(anterior) + " → " +
                MostrarValorAuditoria(novo));
        }

        /// <summary>
        /// Compares dates by their dd/MM/yyyy text only, so a change of time within the same day is
        /// not logged. Null and DBNull become empty and are shown as "(vazio)".
        /// </summary>
        private static void AdicionarAlteracaoData(
            List<string> alteracoes,
            string campo,
            object valorAnterior,
            DateTime? valorNovo)
        {
            string anterior =
                valorAnterior == null || valorAnterior == DBNull.Value
                    ? string.Empty
                    : Convert.ToDateTime(valorAnterior)
                        .ToString("dd/MM/yyyy");

            string novo =
                valorNovo == null
                    ? string.Empty
                    : valorNovo.Value.ToString("dd/MM/yyyy");

            if (anterior == novo)
                return;

            alteracoes.Add(
                campo + ": " +
                MostrarValorAuditoria(anterior) + " → " +
                MostrarValorAuditoria(novo));
        }

        /// <summary>
        /// Turns a value into comparable text. Null and DBNull give "". Decimals give invariant
        /// text with at most four decimals and no trailing zeros, so 12.5000 gives "12.5". Anything
        /// else is converted with the current culture and trimmed.
        /// </summary>
        private static string NormalizarValorAuditoria(object valor)
        {
            if (valor == null || valor == DBNull.Value)
                return string.Empty;

            if (valor is decimal)
            {
                return ((decimal)valor)
                    .ToString("0.####",
                        CultureInfo.InvariantCulture);
            }

            return Convert.ToString(
                    valor,
                    CultureInfo.CurrentCulture)
                .Trim();
        }

        /// <summary>
        /// Blank values appear as "(vazio)" in the log, so the arrow always has a visible side.
        /// </summary>
        private static string MostrarValorAuditoria(string valor)
        {
            return string.IsNullOrWhiteSpace(valor)
                ? "(vazio)"
                : valor;
        }

        /// <summary>
        /// Gets the display text of a combo item. A ComboBoxItem gives its content, a data row with
        /// a Nome column gives that column, and anything else gives ToString.
        /// </summary>
        private static string ObterTextoItemCombo(object item)
        {
            ComboBoxItem comboItem =
                item as ComboBoxItem;

            if (comboItem != null)
            {
                return Convert.ToString(
                    comboItem.Content);
            }

            DataRowView row =
                item as DataRowView;

            if (row != null)
            {
                if (row.Row.Table
                    .Columns.Contains("Nome"))
                {
                    return Convert.ToString(
                        row["Nome"]);
                }
            }

            return Convert.ToString(item);
        }

        /// <summary>
        /// In list mode this only opens the separate form for the selected order. In form mode it
        /// updates the order in a transaction: the order row first, then its goods deleted and
        /// reinserted from the form list, then commit. The change log is built and written after
        /// the commit.
        /// </summary>
        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (!modoFichaSeparada)
            {
                if (pedidoSelecionadoId == null)
                {
                    MessageBox.Show(
                        "Selecione um pedido para editar.",
                        "Pedidos",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                AbrirFichaSeparada(pedidoSelecionadoId.Value);
                return;
            }

            // The edit permission is checked only on the in-place path; the list path just opens
            // the form, where saving checks it again.
            if (!VerificarPermissao(
                Sessao.PermPedidosEditar,
                "Não tem permissão para editar pedidos."))
            {
                return;
            }

            if (pedidoSelecionadoId == null)
            {
                MessageBox.Show(
                    "Selecione um pedido para editar.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (!ValidarPedido())
                return;

            // Values are read once after validation and reused for both the UPDATE and the change
            // log.
            int pedidoId =
                pedidoSelecionadoId.Value;

            int clienteId =
                Convert.ToInt32(cmbCliente.SelectedValue);

            DateTime dataPedido =
                dtDataPedido.SelectedDate.Value;

            DateTime? dataExpedicao =
                dtDataExpedicao.SelectedDate;

            string janelaHoraria =
                ObterJanelaHorariaSelecionada();

            string estado =
                ObterEstadoSelecionado();

            try
            {
                // The previous values are read before the transaction, on a separate connection, so
                // that the change log compares against what was stored before this save. If this
                // read throws, the catch below logs and shows it as an edit error.
                DataRow dadosAnteriores =
                    ObterDadosAnterioresPedido(pedidoId);

                using (MySqlConnection conexao =
                    Conexao.Abrir())
                {
                    using (MySqlTransaction transacao =
                        conexao.BeginTransaction())
                    {
                        try
                        {
                            // Client, dates, addresses, status and notes are always overwritten.
                            // The tariff columns use COALESCE, so NULL parameters keep the stored
                            // values. DestinatarioTRK and NumeroGuia are not in the SET list.
                            string sqlPedido = @"
                                UPDATE Pedidos
                                SET
                                    ClienteId = @ClienteId,
                                    DataPedido = @DataPedido,
                                    DataExpedicao = @DataExpedicao,
                                    JanelaHoraria = @JanelaHoraria,
                                    NomeExpedidor = @NomeExpedidor,
                                    MoradaExpedidor = @MoradaExpedidor,
                                    CodigoPostalExpedidor = @CodigoPostalExpedidor,
                                    LocalidadeExpedidor = @LocalidadeExpedidor,
                                    NomeDestinatario = @NomeDestinatario,
                                    MoradaDestinatario = @MoradaDestinatario,
                                    CodigoPostalDestinatario = @CodigoPostalDestinatario,
                                    LocalidadeDestinatario = @LocalidadeDestinatario,
                                    Estado = @Estado,
                                    Observacoes = @Observacoes,
                                    TarifaId = COALESCE(@TarifaId, TarifaId),
                                    DistanciaKm = COALESCE(@DistanciaKm, DistanciaKm),
                                    PesoFaturavel = COALESCE(@PesoFaturavel, PesoFaturavel),
                                    ValorBase = COALESCE(@ValorBase, ValorBase),
                                    ValorKm = COALESCE(@ValorKm, ValorKm),
                                    ValorKg = COALESCE(@ValorKg, ValorKg),
                                    ValorPortagens = COALESCE(@ValorPortagens, ValorPortagens),
                                    DescontoPercentual = COALESCE(@DescontoPercentual, DescontoPercentual),
                                    IvaPercentual = COALESCE(@IvaPercentual, IvaPercentual),
                                    ValorTotal = COALESCE(@ValorTotal, ValorTotal)
                                WHERE Id = @Id";

                            using (MySqlCommand cmdPedido =
                                new MySqlCommand(sqlPedido, conexao, transacao))
                            {
                                cmdPedido.Parameters.AddWithValue("@Id", pedidoId);
                                cmdPedido.Parameters.AddWithValue("@ClienteId", clienteId);
                                cmdPedido.Parameters.AddWithValue("@DataPedido", dataPedido);
                                cmdPedido.Parameters.AddWithValue("@DataExpedicao", dataExpedicao == null ? (object)DBNull.Value : dataExpedicao.Value);
                                cmdPedido.Parameters.AddWithValue("@JanelaHoraria", string.IsNullOrWhiteSpace(janelaHoraria) ? (object)DBNull.Value : janelaHoraria);
                                cmdPedido.Parameters.AddWithValue("@NomeExpedidor", txtNomeExpedidor.Text.Trim());
                                cmdPedido.Parameters.AddWithValue("@MoradaExpedidor", txtMoradaExpedidor.Text.Trim());
                                cmdPedido.Parameters.AddWithValue("@CodigoPostalExpedidor", txtCodigoPostalExpedidor.Text.Trim());
                                cmdPedido.Parameters.AddWithValue("@LocalidadeExpedidor", txtLocalidadeExpedidor.Text.Trim());
                                cmdPedido.Parameters.AddWithValue("@NomeDestinatario", txtNomeDestinatario.Text.Trim());
                                cmdPedido.Parameters.AddWithValue("@MoradaDestinatario", txtMoradaDestinatario.Text.Trim());
                                cmdPedido.Parameters.AddWithValue("@CodigoPostalDestinatario", txtCodigoPostalDestinatario.Text.Trim());
                                cmdPedido.Parameters.AddWithValue("@LocalidadeDestinatario", txtLocalidadeDestinatario.Text.Trim());
                                cmdPedido.Parameters.AddWithValue("@Estado", estado);
                                cmdPedido.Parameters.AddWithValue("@Observacoes", ValorOuDBNull(txtObservacoes.Text));

                                // Não altera TRK nem NumeroGuia.
                                // Mantém o Destinatário TRK gerado quando o pedido foi criado.
                                AdicionarParametrosTarifaEdicao(cmdPedido);

                                cmdPedido.ExecuteNonQuery();
                            }

                            // The goods are replaced as a whole, not matched line by line, so
                            // every saved line gets a new Id. Label codes include the goods line
                            // Id, so codes printed before an edit differ from those printed after
                            // it.
                            string sqlApagarMercadorias = @"
                                DELETE FROM PedidoMercadorias
                                WHERE PedidoId = @PedidoId";

                            using (MySqlCommand cmdApagarMercadorias =
                                new MySqlCommand(sqlApagarMercadorias, conexao, transacao))
                            {
                                cmdApagarMercadorias.Parameters.AddWithValue(
                                    "@PedidoId",
                                    pedidoId);

                                cmdApagarMercadorias.ExecuteNonQuery();
                            }

                            // Validation has already ensured at least one line, so the order never
                            // ends up with no goods after a successful edit.
                            InserirMercadorias(
                                pedidoId,
                                conexao,
                                transacao);

                            transacao.Commit();
                        }
                        catch
                        {
                            // A failure in the update, the delete or the inserts restores the
                            // previous order row and goods together.
                            transacao.Rollback();
                            throw;
                        }
                    }
                }

                // Built after the commit but before PrepararNovoPedido, because it reads the
                // form's boxes and goods list, which the reset clears.
                string detalheAlteracoes =
                    ConstruirDetalheAlteracoesPedido(
                        dadosAnteriores,
                        clienteId,
                        dataPedido,
                        dataExpedicao,
                        janelaHoraria,
                        estado);

                AuditoriaService.Registar(
                    "Pedidos",
                    "EDITAR",
                    "Pedido ID " +
                    pedidoId +
                    " alterado | " +
                    detalheAlteracoes);

                // Reloading restores the edited row in the grid without reloading the form; the
                // reset then leaves a blank form.
                CarregarPedidos();
                PrepararNovoPedido();

                MessageBox.Show(
                    "Pedido atualizado com sucesso!",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // pedidoId was read before the try, so the error entry can name the order.
                AuditoriaService.Registar(
                    "Pedidos",
                    "ERRO EDITAR",
                    "Erro ao editar o pedido ID " +
                    pedidoId +
                    ": " +
                    ex.Message);

                MessageBox.Show(
                    "Não foi possível atualizar o pedido.\n\n" + ex.Message,
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the order in pedidoSelecionadoId after a Yes/No confirmation, in either window
        /// mode. It is a single statement on a connection without a transaction.
        /// </summary>
        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarPermissao(
                Sessao.PermPedidosEliminar,
                "Não tem permissão para eliminar pedidos."))
            {
                return;
            }

            if (pedidoSelecionadoId == null)
            {
                MessageBox.Show(
                    "Selecione um pedido para excluir.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            int pedidoId =
                pedidoSelecionadoId.Value;

            MessageBoxResult resultado =
                MessageBox.Show(
                    "Deseja realmente excluir este pedido?\n\n" +
                    "As mercadorias associadas também serão eliminadas.",
                    "Confirmação",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

            // Any answer other than Yes, including closing the box, cancels the delete.
            if (resultado != MessageBoxResult.Yes)
                return;

            // Guarda o nome antes de apagar a linha selecionada.
            string nomeClienteEliminado =
                ObterNomeClienteSelecionado();

            try
            {
                using (MySqlConnection conexao =
                    Conexao.Abrir())
                {
                    // The goods rows go with the order: the database cascades the delete to
                    // PedidoMercadorias.
                    string sql = @"
                        DELETE FROM Pedidos
                        WHERE Id = @Id";

                    using (MySqlCommand cmd =
                        new MySqlCommand(sql, conexao))
                    {
                        cmd.Parameters.AddWithValue(
                            "@Id",
                            pedidoId);

                        // The audit entry is written only when a row was actually deleted; the
                        // reload and the success message follow in every case that does not throw.
                        int resultadoSql =
                            cmd.ExecuteNonQuery();

                        if (resultadoSql > 0)
                        {
                            AuditoriaService.Registar(
                                "Pedidos",
                                "ELIMINAR",
                                "Pedido eliminado: ID " +
                                pedidoId +
                                " | " +
                                "Cliente: " +
                                nomeClienteEliminado +
                                ".");
                        }
                    }
                }

                // The reload clears the grid selection of the removed row, and the reset leaves a
                // blank form with no id.
                CarregarPedidos();
                PrepararNovoPedido();

                MessageBox.Show(
                    "Pedido excluído com sucesso!",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar(
                    "Pedidos",
                    "ERRO ELIMINAR",
                    "Erro ao eliminar pedido ID " +
                    pedidoId +
                    ": " +
                    ex.Message);

                MessageBox.Show(
                    "Não foi possível excluir o pedido.\n\n" + ex.Message,
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Inserts one PedidoMercadorias row per item of the form's goods list. It uses the
        /// caller's connection and transaction, so the lines are committed with the order. Null
        /// numeric fields become NULL, and blank packaging types and notes become NULL through
        /// ValorOuDBNull.
        /// </summary>
        void InserirMercadorias(
            int pedidoId,
            MySqlConnection conexao,
            MySqlTransaction transacao)
        {
            string sqlMercadoria = @"
                INSERT INTO PedidoMercadorias
                (
                    PedidoId,
                    Descricao,
                    Quantidade,
                    Peso,
                    Comprimento,
                    Largura,
                    Altura,
                    Volume,
                    TipoEmbalagem,
                    Notas
                )
                VALUES
                (
                    @PedidoId,
                    @Descricao,
                    @Quantidade,
                    @Peso,
                    @Comprimento,
                    @Largura,
                    @Altura,
                    @Volume,
                    @TipoEmbalagem,
                    @Notas
                )";

            foreach (MercadoriaPedido mercadoria in mercadorias)
            {
                // A new command is built for each item; an empty list inserts nothing.
                using (MySqlCommand cmdMercadoria =
                    new MySqlCommand(sqlMercadoria, conexao, transacao))
                {
                    cmdMercadoria.Parameters.AddWithValue(
                        "@PedidoId",
                        pedidoId);

                    cmdMercadoria.Parameters.AddWithValue(
                        "@Descricao",
                        mercadoria.Descricao);

                    cmdMercadoria.Parameters.AddWithValue(
                        "@Quantidade",
                        mercadoria.Quantidade);

                    cmdMercadoria.Parameters.AddWithValue(
                        "@Peso",
                        mercadoria.Peso == null
                            ? (object)DBNull.Value
                            : mercadoria.Peso.Value);

                    cmdMercadoria.Parameters.AddWithValue(
                        "@Comprimento",
                        mercadoria.Comprimento == null
                            ? (object)DBNull.Value
                            : mercadoria.Comprimento.Value);

                    cmdMercadoria.Parameters.AddWithValue(
                        "@Largura",
                        mercadoria.Largura == null
                            ? (object)DBNull.Value
                            : mercadoria.Largura.Value);

                    cmdMercadoria.Parameters.AddWithValue(
                        "@Altura",
                        mercadoria.Altura == null
                            ? (object)DBNull.Value
                            : mercadoria.Altura.Value);

                    cmdMercadoria.Parameters.AddWithValue(
                        "@Volume",
                        mercadoria.Volume == null
                            ? (object)DBNull.Value
                            : mercadoria.Volume.Value);

                    cmdMercadoria.Parameters.AddWithValue(
                        "@TipoEmbalagem",
                        ValorOuDBNull(mercadoria.TipoEmbalagem));

                    cmdMercadoria.Parameters.AddWithValue(
                        "@Notas",
                        ValorOuDBNull(mercadoria.Notas));

                    cmdMercadoria.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Adds a goods line built from the input boxes. Invalid input makes
        /// ObterMercadoriaDosCampos show its own warning and return null. On success the totals,
        /// the billable weight and the tariff are recalculated, and the boxes are cleared.
        /// </summary>
        private void btnAdicionarMercadoria_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (!VerificarPermissao(
                Sessao.PermMercadoriasAlterar,
                "Não tem permissão para alterar mercadorias."))
            {
                return;
            }

            MercadoriaPedido mercadoria =
                ObterMercadoriaDosCampos();

            if (mercadoria == null)
                return;

            // Only the in-memory list changes here; nothing reaches the database until Salvar or
            // Editar.
            mercadorias.Add(mercadoria);
            AtualizarTotaisMercadorias();
            LimparCamposMercadoria();
            gridMercadorias.SelectedItem = null;
        }

        /// <summary>
        /// Replaces the selected line with a new object built from the input boxes, at the same
        /// position, so the list order is kept.
        /// </summary>
        private void btnEditarMercadoria_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (!VerificarPermissao(
                Sessao.PermMercadoriasAlterar,
                "Não tem permissão para alterar mercadorias."))
            {
                return;
            }

            MercadoriaPedido mercadoriaSelecionada =
                gridMercadorias.SelectedItem as MercadoriaPedido;

            if (mercadoriaSelecionada == null)
            {
                MessageBox.Show(
                    "Selecione uma mercadoria para editar.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            MercadoriaPedido dadosEditados =
                ObterMercadoriaDosCampos();

            if (dadosEditados == null)
                return;

            // IndexOf compares by reference. If the line is no longer in the list, it returns -1;
            // nothing is replaced, but the boxes are still cleared.
            int indice =
                mercadorias.IndexOf(mercadoriaSelecionada);

            if (indice >= 0)
            {
                mercadorias[indice] = dadosEditados;
            }

            AtualizarTotaisMercadorias();
            LimparCamposMercadoria();
            gridMercadorias.SelectedItem = null;
        }

        /// <summary>
        /// Removes the selected line after confirmation; only the in-memory list changes until the
        /// order is saved.
        /// </summary>
        private void btnRemoverMercadoria_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (!VerificarPermissao(
                Sessao.PermMercadoriasAlterar,
                "Não tem permissão para alterar mercadorias."))
            {
                return;
            }

            MercadoriaPedido mercadoriaSelecionada =
                gridMercadorias.SelectedItem as MercadoriaPedido;

            if (mercadoriaSelecionada == null)
            {
                MessageBox.Show(
                    "Selecione uma mercadoria para remover.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            MessageBoxResult resultado =
                MessageBox.Show(
                    "Deseja remover a mercadoria selecionada?",
                    "Pedidos",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

            if (resultado != MessageBoxResult.Yes)
                return;

            mercadorias.Remove(mercadoriaSelecionada);
            AtualizarTotaisMercadorias();
            LimparCamposMercadoria();
        }

        /// <summary>
        /// Clears the input boxes and the grid selection without changing the list.
        /// </summary>
        private void btnLimparMercadoria_Click(
            object sender,
            RoutedEventArgs e)
        {
            LimparCamposMercadoria();
            gridMercadorias.SelectedItem = null;
        }

        /// <summary>
        /// Attached in the constructor to the length, width and height boxes.
        /// </summary>
        private void Dimensoes_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            CalcularVolumeAutomaticamente();
        }

        /// <summary>
        /// Writes length × width × height into the volume box when all three parse and are above
        /// zero, and clears the box otherwise. For example, 1,2 × 0,8 × 0,5 gives 0.48, shown as
        /// "0,48". The pt-PT format keeps up to six decimals. The method returns early if any of
        /// the four boxes is not yet available.
        /// </summary>
        private void CalcularVolumeAutomaticamente()
        {
            if (txtComprimento == null ||
                txtLargura == null ||
                txtAltura == null ||
                txtVolume == null)
            {
                return;
            }

            decimal comprimento;
            decimal largura;
            decimal altura;

            bool comprimentoValido =
                TentarConverterDecimalFlexivel(
                    txtComprimento.Text,
                    out comprimento);

            bool larguraValida =
                TentarConverterDecimalFlexivel(
                    txtLargura.Text,
                    out largura);

            bool alturaValida =
                TentarConverterDecimalFlexivel(
                    txtAltura.Text,
                    out altura);

            // Zero or negative dimensions clear the volume instead of writing 0.
            if (comprimentoValido &&
                larguraValida &&
                alturaValida &&
                comprimento > 0 &&
                largura > 0 &&
                altura > 0)
            {
                decimal volume = comprimento * largura * altura;

                txtVolume.Text = volume
                    .ToString(
                        "0.######",
                        CultureInfo.GetCultureInfo("pt-PT"));
            }
            else
            {
                txtVolume.Text = string.Empty;
            }
        }

        /// <summary>
        /// Parses numbers typed with or without currency formatting. It trims the text and removes
        /// "€", non-breaking spaces and ordinary spaces. It then tries pt-PT, with a comma as
        /// decimal separator, and falls back to the invariant culture after turning commas into
        /// dots. For example, "1 234,50 €" becomes "1234,50" and then 1234.50. Blank or unparseable
        /// text returns false with valor 0.
        /// </summary>
        private static bool TentarConverterDecimalFlexivel(
            string texto,
            out decimal valor)
        {
            valor = 0;

            if (string.IsNullOrWhiteSpace(texto))
                return false;

            texto = texto
                .Trim()
                .Replace("€", string.Empty)
                .Replace("\u00A0", string.Empty)
                .Replace(" ", string.Empty);

            if (decimal.TryParse(
                    texto,
                    NumberStyles.Number,
                    CultureInfo.GetCultureInfo("pt-PT"),
                    out valor))
            {
                return true;
            }

            // Every comma is replaced, so text with both separators, such as "1,234.5", becomes
            // "1.234.5" and fails here as well.
            if (decimal.TryParse(
                    texto.Replace(',', '.'),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out valor))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a goods line from the input boxes, or returns null after a warning on the first
        /// invalid field. The description is required and the quantity must be above zero. Weight,
        /// dimensions and volume are optional but must be non-negative numbers when filled.
        /// </summary>
        MercadoriaPedido ObterMercadoriaDosCampos()
        {
            // The volume is recalculated first, so the value saved always matches the current
            // dimensions when all three are valid. Otherwise a volume typed by hand is kept.
            string volumeDigitado = txtVolume.Text;
            CalcularVolumeAutomaticamente();
            // Restoring the typed text only when the recalculation left the box empty keeps a
            // hand-typed volume for lines without full dimensions.
            if (string.IsNullOrWhiteSpace(txtVolume.Text))
                txtVolume.Text = volumeDigitado;

            if (string.IsNullOrWhiteSpace(txtDescricaoMercadoria.Text))
            {
                MessageBox.Show(
                    "Digite a descrição da mercadoria.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtDescricaoMercadoria.Focus();
                return null;
            }

            // The quantity is a decimal, so fractions such as 2,5 are accepted; labels later round
            // each line up to whole units.
            decimal quantidade;

            if (!TentarConverterDecimal(
                    txtQuantidade.Text,
                    out quantidade)
                || quantidade <= 0)
            {
                MessageBox.Show(
                    "Digite uma quantidade válida e superior a zero.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtQuantidade.Focus();
                return null;
            }

            decimal? peso;
            decimal? comprimento;
            decimal? largura;
            decimal? altura;
            decimal? volume;

            // The checks run in this order and stop at the first bad value, with the focus on its
            // box.
            if (!TentarConverterDecimalOpcional(
                    txtPeso.Text,
                    "peso",
                    txtPeso,
                    out peso))
            {
                return null;
            }

            if (!TentarConverterDecimalOpcional(
                    txtComprimento.Text,
                    "comprimento",
                    txtComprimento,
                    out comprimento))
            {
                return null;
            }

            if (!TentarConverterDecimalOpcional(
                    txtLargura.Text,
                    "largura",
                    txtLargura,
                    out largura))
            {
                return null;
            }

            if (!TentarConverterDecimalOpcional(
                    txtAltura.Text,
                    "altura",
                    txtAltura,
                    out altura))
            {
                return null;
            }

            if (!TentarConverterDecimalOpcional(
                    txtVolume.Text,
                    "volume",
                    txtVolume,
                    out volume))
            {
                return null;
            }

            // Text fields are stored trimmed. A blank packaging type or note becomes an empty
            // string here and NULL when saved.
            return new MercadoriaPedido
            {
                Descricao =
                    txtDescricaoMercadoria.Text.Trim(),
                Quantidade = quantidade,
                Peso = peso,
                Comprimento = comprimento,
                Largura = largura,
                Altura = altura,
                Volume = volume,
                TipoEmbalagem =
                    txtTipoEmbalagem.Text.Trim(),
                Notas =
                    txtNotasMercadoria.Text.Trim()
            };
        }

        /// <summary>
        /// Resets the goods input boxes with quantity 1 and focuses the description, ready for the
        /// next line. Clearing the dimension boxes also clears the volume through the TextChanged
        /// handler.
        /// </summary>
        void LimparCamposMercadoria()
        {
            txtDescricaoMercadoria.Clear();
            txtQuantidade.Text = "1";
            txtPeso.Clear();
            txtComprimento.Clear();
            txtLargura.Clear();
            txtAltura.Clear();
            txtVolume.Clear();
            txtTipoEmbalagem.Clear();
            txtNotasMercadoria.Clear();

            txtDescricaoMercadoria.Focus();
        }

        /// <summary>
        /// Copies the selected line into the input boxes for editing. Numbers are written in pt-PT,
        /// so ObterMercadoriaDosCampos reads them back with the same culture. Deselecting a line
        /// does not clear the boxes.
        /// </summary>
        private void gridMercadorias_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            MercadoriaPedido mercadoria =
                gridMercadorias.SelectedItem as MercadoriaPedido;

            if (mercadoria == null)
                return;

            CultureInfo culturaPT =
                CultureInfo.GetCultureInfo("pt-PT");

            txtDescricaoMercadoria.Text =
                mercadoria.Descricao;

            txtQuantidade.Text =
                mercadoria.Quantidade
                    .ToString(culturaPT);

            txtPeso.Text =
                mercadoria.Peso == null
                    ? string.Empty
                    : mercadoria.Peso.Value
                        .ToString(culturaPT);

            txtComprimento.Text =
                mercadoria.Comprimento == null
                    ? string.Empty
                    : mercadoria.Comprimento.Value
                        .ToString(culturaPT);

            txtLargura.Text =
                mercadoria.Largura == null
                    ? string.Empty
                    : mercadoria.Largura.Value
                        .ToString(culturaPT);

            txtAltura.Text =
                mercadoria.Altura == null
                    ? string.Empty
                    : mercadoria.Altura.Value
                        .ToString(culturaPT);

            // The volume is set after the dimensions. Each dimension assignment recalculates the
            // volume, and this final assignment restores the stored value.
            txtVolume.Text =
                mercadoria.Volume == null
                    ? string.Empty
                    : mercadoria.Volume.Value
                        .ToString(culturaPT);

            txtTipoEmbalagem.Text =
                mercadoria.TipoEmbalagem;

            txtNotasMercadoria.Text =
                mercadoria.Notas;
        }

        /// <summary>
        /// Loads the selected order into the form: id, client (without refilling the sender data),
        /// dates, window, addresses, notes, status, tariff and stored amounts. It then loads the
        /// order's goods and warehouse location from the database. The handler does nothing while
        /// code restores the selection, or when the selection is empty.
        /// </summary>
        private void gridPedidos_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (aRestaurarSelecaoGrelha)
                return;

            DataRowView linha =
                gridPedidos.SelectedItem as DataRowView;

            if (linha == null)
                return;

            // The id is taken from the row before any control is changed, so handlers raised by
            // the assignments below already see the new order.
            pedidoSelecionadoId =
                Convert.ToInt32(linha["Id"]);

            // The try/finally guarantees the flag is cleared even if setting the client throws, so
            // later user selections still fill the sender fields.
            aCarregarPedidoSelecionado = true;
            try
            {
                cmbCliente.SelectedValue =
                    Convert.ToInt32(linha["ClienteId"]);
            }
            finally
            {
                aCarregarPedidoSelecionado = false;
            }

            txtDestinatarioTRK.Text =
                ObterValorDataRow(
                    linha,
                    "DestinatarioTRK");

            // A stored null order date is shown as today; a null ship date clears the picker.
            if (linha["DataPedido"] != DBNull.Value)
            {
                dtDataPedido.SelectedDate =
                    Convert.ToDateTime(
                        linha["DataPedido"]);
            }
            else
            {
                dtDataPedido.SelectedDate =
                    DateTime.Today;
            }

            if (linha.DataView.Table.Columns.Contains("DataExpedicao")
                && linha["DataExpedicao"] != DBNull.Value)
            {
                dtDataExpedicao.SelectedDate =
                    Convert.ToDateTime(
                        linha["DataExpedicao"]);
            }
            else
            {
                dtDataExpedicao.SelectedDate =
                    null;
            }

            // Window values other than the three known ones leave the window combo empty.
            SelecionarJanelaHoraria(
                ObterValorDataRow(
                    linha,
                    "JanelaHoraria"));

            txtNomeExpedidor.Text =
                ObterValorDataRow(
                    linha,
                    "NomeExpedidor");

            txtMoradaExpedidor.Text =
                ObterValorDataRow(
                    linha,
                    "MoradaExpedidor");

            txtCodigoPostalExpedidor.Text =
                ObterValorDataRow(
                    linha,
                    "CodigoPostalExpedidor");

            txtLocalidadeExpedidor.Text =
                ObterValorDataRow(
                    linha,
                    "LocalidadeExpedidor");

            txtNomeDestinatario.Text =
                ObterValorDataRow(
                    linha,
                    "NomeDestinatario");

            txtMoradaDestinatario.Text =
                ObterValorDataRow(
                    linha,
                    "MoradaDestinatario");

            txtCodigoPostalDestinatario.Text =
                ObterValorDataRow(
                    linha,
                    "CodigoPostalDestinatario");

            txtLocalidadeDestinatario.Text =
                ObterValorDataRow(
                    linha,
                    "LocalidadeDestinatario");

            txtObservacoes.Text =
                ObterValorDataRow(
                    linha,
                    "Observacoes");

            SelecionarEstado(
                ObterValorDataRow(
                    linha,
                    "Estado"));

            // Selecting the tariff runs cmbTarifa_SelectionChanged, which writes that tariff's
            // current rates and IVA. The lines that follow replace them with the values stored on
            // the order, so the form shows what was charged, not the tariff's present prices.
            if (linha.DataView.Table.Columns.Contains("TarifaId") && linha["TarifaId"] != DBNull.Value)
            {
                cmbTarifa.SelectedValue = Convert.ToInt32(linha["TarifaId"]);
            }
            else
            {
                // An order without a tariff clears the combo, which also zeroes the three rate
                // boxes before the stored values are written.
                cmbTarifa.SelectedIndex = -1;
            }

            txtDistanciaKm.Text = ObterDecimalFormatado(linha, "DistanciaKm");
            txtPesoFaturavel.Text = ObterDecimalFormatado(linha, "PesoFaturavel");
            txtValorBase.Text = FormatarMoeda(ObterDecimalLinha(linha, "ValorBase"));
            txtValorKm.Text = FormatarMoeda(ObterDecimalLinha(linha, "ValorKm"), 4);
            txtValorKg.Text = FormatarMoeda(ObterDecimalLinha(linha, "ValorKg"), 4);
            txtValorPortagens.Text = FormatarMoeda(ObterDecimalLinha(linha, "ValorPortagens"));
            txtDescontoPercentual.Text = ObterDecimalFormatado(linha, "DescontoPercentual");
            txtIvaPercentual.Text = ObterDecimalFormatado(linha, "IvaPercentual");
            // The stored total is shown as currency. The goods load below ends in
            // AtualizarTotaisMercadorias, which overwrites the billable weight with the sum of the
            // goods weights and recalculates the total when the tariff checks pass.
            decimal valorTotalLinha = ObterDecimalLinha(linha, "ValorTotal");
            txtValorTotal.Text = valorTotalLinha.ToString("C2", CultureInfo.GetCultureInfo("pt-PT"));

            // The goods come from the database, not from the grid row, so the list always reflects
            // the stored lines.
            CarregarMercadoriasPedido(
                pedidoSelecionadoId.Value);

            CarregarLocalizacaoArmazemPedido(
                pedidoSelecionadoId.Value);
        }


        /// <summary>
        /// Mostra em que prateleira, corredor, posição ou palete estão as mercadorias do pedido.
        /// Só informação: não movimenta localizações nem liberta espaço.
        /// </summary>
        private void CarregarLocalizacaoArmazemPedido(int pedidoId)
        {
            if (txtLocalizacaoArmazem == null)
                return;

            // The text is reset before querying, so a failed or skipped query never shows the
            // previous order's location.
            txtLocalizacaoArmazem.Text = "—";

            // Ids of zero or below are not queried.
            if (pedidoId <= 0)
                return;

            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                using (MySqlCommand cmd = new MySqlCommand(@"
                    SELECT
                        L.Codigo,
                        L.Armazem,
                        L.Corredor,
                        L.Posicao,
                        L.Altura,
                        PAL.QuantidadeVolumes
                    FROM PedidoArmazemLocalizacoes PAL
                    INNER JOIN ArmazemLocalizacoes L
                        ON L.Id = PAL.LocalizacaoId
                    WHERE PAL.PedidoId = @PedidoId
                    ORDER BY
                        L.Armazem,
                        L.Corredor,
                        L.Posicao,
                        L.Altura,
                        L.Codigo", conexao))
                {
                    // The parameter is typed as Int32 explicitly, unlike the AddWithValue calls
                    // used elsewhere.
                    cmd.Parameters.Add("@PedidoId", MySqlDbType.Int32).Value = pedidoId;

                    List<string> lista = new List<string>();

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            string codigo = dr["Codigo"] == DBNull.Value
                                ? string.Empty
                                : Convert.ToString(dr["Codigo"]);

                            string armazem = dr["Armazem"] == DBNull.Value
                                ? string.Empty
                                : Convert.ToString(dr["Armazem"]);

                            string corredor = dr["Corredor"] == DBNull.Value
                                ? string.Empty
                                : Convert.ToString(dr["Corredor"]);

                            string posicao = dr["Posicao"] == DBNull.Value
                                ? string.Empty
                                : Convert.ToString(dr["Posicao"]);

                            string altura = dr["Altura"] == DBNull.Value
                                ? string.Empty
                                : Convert.ToString(dr["Altura"]);

                            int volumes = dr["QuantidadeVolumes"] == DBNull.Value
                                ? 0
                                : Convert.ToInt32(dr["QuantidadeVolumes"]);

                            string texto;

                            // A slot with a code shows only the code. Otherwise the non-empty
                            // parts are joined: warehouse "A", aisle "3", position "12" and no
                            // height give "A / 3 / 12".
                            if (!string.IsNullOrWhiteSpace(codigo))
                            {
                                texto = codigo;
                            }
                            else
                            {
                                List<string> partes = new List<string>();

                                if (!string.IsNullOrWhiteSpace(armazem))
                                    partes.Add(armazem);

                                if (!string.IsNullOrWhiteSpace(corredor))
                                    partes.Add(corredor);

                                if (!string.IsNullOrWhiteSpace(posicao))
                                    partes.Add(posicao);

                                if (!string.IsNullOrWhiteSpace(altura))
                                    partes.Add(altura);

                                texto = string.Join(" / ", partes);
                            }

                            // A slot with neither a code nor any part gets a fixed placeholder, so
                            // each row still shows an entry.
                            if (string.IsNullOrWhiteSpace(texto))
                                texto = "Localização sem código";

                            // With 2 volumes the entry becomes "A / 3 / 12 (2 volumes)"; 1 uses
                            // the singular, and 0 or NULL adds nothing.
                            if (volumes > 0)
                            {
                                texto +=
                                    " (" +
                                    volumes +
                                    (volumes == 1 ? " volume)" : " volumes)");
                            }

                            lista.Add(texto);
                        }
                    }

                    // No linked rows means the order has no warehouse placement. Several slots are
                    // shown on one line, separated by a wide bar.
                    if (lista.Count == 0)
                    {
                        txtLocalizacaoArmazem.Text =
                            "Fora do armazém / sem localização atribuída";
                    }
                    else
                    {
                        txtLocalizacaoArmazem.Text =
                            string.Join("  |  ", lista);
                    }
                }
            }
            catch (MySqlException)
            {
                // Only MySqlException is caught here; any other exception propagates to the
                // caller.
                txtLocalizacaoArmazem.Text =
                    "Não foi possível consultar a localização no armazém.";
            }
        }

        /// <summary>
        /// Replaces the form's goods list with the order's stored lines, in Id order. The list is
        /// cleared before the query, so a load error leaves it empty. The totals and input boxes
        /// are refreshed in both cases.
        /// </summary>
        private void CarregarMercadoriasPedido(int pedidoId)
        {
            mercadorias.Clear();

            try
            {
                using (MySqlConnection conexao =
                    Conexao.Abrir())
                {
                    string sql = @"
                        SELECT
                            Id,
                            Descricao,
                            Quantidade,
                            Peso,
                            Comprimento,
                            Largura,
                            Altura,
                            Volume,
                            TipoEmbalagem,
                            Notas
                        FROM PedidoMercadorias
                        WHERE PedidoId = @PedidoId
                        ORDER BY Id";

                    using (MySqlCommand cmd =
                        new MySqlCommand(sql, conexao))
                    {
                        cmd.Parameters.AddWithValue(
                            "@PedidoId",
                            pedidoId);

                        using (MySqlDataReader dr =
                            cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // Text NULLs become empty strings and numeric NULLs stay null, the
                                // same blank handling the form and InserirMercadorias use.
                                MercadoriaPedido mercadoria =
                                    new MercadoriaPedido
                                    {
                                        Id =
                                            Convert.ToInt32(
                                                dr["Id"]),
                                        Descricao =
                                            dr["Descricao"]
                                                .ToString(),
                                        Quantidade =
                                            Convert.ToDecimal(
                                                dr["Quantidade"]),
                                        Peso =
                                            dr["Peso"] == DBNull.Value
                                                ? (decimal?)null
                                                : Convert.ToDecimal(
                                                    dr["Peso"]),
                                        Comprimento =
                                            dr["Comprimento"] == DBNull.Value
                                                ? (decimal?)null
                                                : Convert.ToDecimal(
                                                    dr["Comprimento"]),
                                        Largura =
                                            dr["Largura"] == DBNull.Value
                                                ? (decimal?)null
                                                : Convert.ToDecimal(
                                                    dr["Largura"]),
                                        Altura =
                                            dr["Altura"] == DBNull.Value
                                                ? (decimal?)null
                                                : Convert.ToDecimal(
                                                    dr["Altura"]),
                                        Volume =
                                            dr["Volume"] == DBNull.Value
                                                ? (decimal?)null
                                                : Convert.ToDecimal(
                                                    dr["Volume"]),
                                        TipoEmbalagem =
                                            dr["TipoEmbalagem"] == DBNull.Value
                                                ? string.Empty
                                                : dr["TipoEmbalagem"]
                                                    .ToString(),
                                        Notas =
                                            dr["Notas"] == DBNull.Value
                                                ? string.Empty
                                                : dr["Notas"]
                                                    .ToString()
                                    };

                                mercadorias.Add(mercadoria);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar as mercadorias do pedido.\n\n"
                    + ex.Message,
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            // Recalculating here also overwrites the billable weight with the sum of the loaded
            // lines' weights.
            AtualizarTotaisMercadorias();
            LimparCamposMercadoria();
        }

        /// <summary>
        /// Every keystroke refilters the loaded table in memory; no database query is made.
        /// </summary>
        private void txtPesquisar_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            AplicarFiltrosPedidos();
        }

        private void FiltroPedidos_Changed(
            object sender,
            SelectionChangedEventArgs e)
        {
            AplicarFiltrosPedidos();
        }

        private void FiltroPedidos_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            AplicarFiltrosPedidos();
        }

        /// <summary>
        /// Resets every filter control, with the status combo back to its first item and no client,
        /// then filters once more with the cleared values.
        /// </summary>
        private void btnLimparFiltros_Click(
            object sender,
            RoutedEventArgs e)
        {
            txtPesquisar.Clear();
            cmbFiltroEstado.SelectedIndex = 0;
            cmbFiltroCliente.SelectedIndex = -1;

            dtFiltroPedidoDe.SelectedDate = null;
            dtFiltroPedidoAte.SelectedDate = null;
            dtFiltroExpedicaoDe.SelectedDate = null;
            dtFiltroExpedicaoAte.SelectedDate = null;

            txtFiltroLocalidade.Clear();
            txtFiltroCodigoPostal.Clear();

            AplicarFiltrosPedidos();
        }

        /// <summary>
        /// Rebuilds the grid from tabelaPedidos with only the rows that pass every filter. The
        /// filters are free text, status, client, destination locality, destination postal code,
        /// and the order-date and ship-date ranges. The previous selection is kept when its row is
        /// still visible, and the counters are updated.
        /// </summary>
        private void AplicarFiltrosPedidos()
        {
            // Returns at once when a pass is already running, or when the table or grid does not
            // exist yet.
            if (aAplicarFiltrosPedidos
                || tabelaPedidos == null
                || gridPedidos == null)
            {
                return;
            }

            aAplicarFiltrosPedidos = true;

            try
            {
                // Taken before the grid source changes, because replacing ItemsSource loses the
                // selection.
                int? pedidoSelecionadoAntes =
                    ObterPedidoSelecionadoNaGrelha();

                // All filter texts are normalised once here, so the per-row checks compare against
                // the same form.
                string textoPesquisa =
                    NormalizarTextoPesquisa(
                        txtPesquisar == null
                            ? string.Empty
                            : txtPesquisar.Text);

                string estadoFiltro =
                    ObterConteudoComboFiltro(
                        cmbFiltroEstado);

                int? clienteFiltro =
                    ObterClienteFiltroSelecionado();

                string localidadeFiltro =
                    NormalizarTextoPesquisa(
                        txtFiltroLocalidade == null
                            ? string.Empty
                            : txtFiltroLocalidade.Text);

                string codigoPostalFiltro =
                    NormalizarTextoPesquisa(
                        txtFiltroCodigoPostal == null
                            ? string.Empty
                            : txtFiltroCodigoPostal.Text);

                DateTime? dataPedidoDe =
                    dtFiltroPedidoDe == null
                        ? null
                        : dtFiltroPedidoDe.SelectedDate;

                DateTime? dataPedidoAte =
                    dtFiltroPedidoAte == null
                        ? null
                        : dtFiltroPedidoAte.SelectedDate;

                DateTime? dataExpedicaoDe =
                    dtFiltroExpedicaoDe == null
                        ? null
                        : dtFiltroExpedicaoDe.SelectedDate;

                DateTime? dataExpedicaoAte =
                    dtFiltroExpedicaoAte == null
                        ? null
                        : dtFiltroExpedicaoAte.SelectedDate;

                // Clone copies only the columns. Matching rows are imported into it, so the grid
                // is bound to a separate table, not to tabelaPedidos.
                DataTable pedidosFiltrados =
                    tabelaPedidos.Clone();

                foreach (DataRow linha in tabelaPedidos.Rows)
                {
                    // A row is kept only if it passes all seven checks; the first failing check
                    // skips it.
                    if (!CorrespondeAPesquisaPedido(
                            linha,
                            textoPesquisa))
                    {
                        continue;
                    }

                    if (!CorrespondeAoEstadoPedido(
                            linha,
                            estadoFiltro))
                    {
                        continue;
                    }

                    if (!CorrespondeAoClientePedido(
                            linha,
                            clienteFiltro))
                    {
                        continue;
                    }

                    if (!CorrespondeAoTextoPedido(
                            linha,
                            "LocalidadeDestinatario",
                            localidadeFiltro))
                    {
                        continue;
                    }

                    if (!CorrespondeAoTextoPedido(
                            linha,
                            "CodigoPostalDestinatario",
                            codigoPostalFiltro))
                    {
                        continue;
                    }

                    if (!CorrespondeAoIntervaloDataPedido(
                            linha,
                            "DataPedido",
                            dataPedidoDe,
                            dataPedidoAte))
                    {
                        continue;
                    }

                    if (!CorrespondeAoIntervaloDataPedido(
                            linha,
                            "DataExpedicao",
                            dataExpedicaoDe,
                            dataExpedicaoAte))
                    {
                        continue;
                    }

                    pedidosFiltrados.ImportRow(linha);
                }

                gridPedidos.ItemsSource =
                    pedidosFiltrados.DefaultView;

                // A selection that is now filtered out leaves the grid without a selection but
                // keeps the id; see RestaurarPedidoSelecionado.
                RestaurarPedidoSelecionado(
                    pedidoSelecionadoAntes);

                AtualizarContadoresPedidos();
            }
            finally
            {
                // Cleared in finally, so an exception in a filter does not block all later
                // filtering.
                aAplicarFiltrosPedidos = false;
            }
        }

        /// <summary>
        /// Returns the Id of the row selected in the grid. When nothing is selected, or the row has
        /// no Id, it returns pedidoSelecionadoId, so an order whose row was hidden earlier is still
        /// restored.
        /// </summary>
        private int? ObterPedidoSelecionadoNaGrelha()
        {
            DataRowView linha =
                gridPedidos == null
                    ? null
                    : gridPedidos.SelectedItem
                        as DataRowView;

            if (linha == null
                || linha["Id"] == DBNull.Value)
            {
                return pedidoSelecionadoId;
            }

            return Convert.ToInt32(linha["Id"]);
        }

        /// <summary>
        /// Returns the client filter as an int, or null when nothing is chosen or the value is not
        /// numeric.
        /// </summary>
        private int? ObterClienteFiltroSelecionado()
        {
            if (cmbFiltroCliente == null
                || cmbFiltroCliente.SelectedValue == null)
            {
                return null;
            }

            int clienteFiltro;

            if (int.TryParse(
                cmbFiltroCliente.SelectedValue.ToString(),
                out clienteFiltro))
            {
                return clienteFiltro;
            }

            return null;
        }

        /// <summary>
        /// Matches the free-text search, already normalised by the caller, against a fixed list of
        /// columns; an empty search matches every row. A search of 14 characters or more whose last
        /// six are digits also matches the order with that Id.
        /// </summary>
        private bool CorrespondeAPesquisaPedido(
            DataRow linha,
            string pesquisa)
        {
            if (string.IsNullOrWhiteSpace(pesquisa))
                return true;

            // Extração do nº do pedido a partir do TRK/Número de guia:
            // Se houver pelo menos 14 caracteres e os últimos 6 forem número,
            // procura pelo ID do pedido.
            // Exemplo:
            // 26400200000008 -> 000008 -> Id = 8.
            if (pesquisa.Length >= 14)
            {
                // The Id route is extra: if it does not match, the plain text match below still
                // runs on the same search.
                string idPorTrk = pesquisa.Substring(pesquisa.Length - 6);
                int pedidoIdPorTrk;

                if (int.TryParse(idPorTrk, out pedidoIdPorTrk)
                    && linha != null
                    && linha.Table != null
                    && linha.Table.Columns.Contains("Id")
                    && linha["Id"] != DBNull.Value
                    && Convert.ToInt32(linha["Id"]) == pedidoIdPorTrk)
                {
                    return true;
                }
            }

            // Id is included as text, so typing "12" also matches orders 12, 112 and 120, as well
            // as any other column containing "12".
            string[] colunas = new string[]
            {
                "Id",
                "NumeroGuia",
                "Cliente",
                "ClienteTRK",
                "DestinatarioTRK",
                "NomeExpedidor",
                "MoradaExpedidor",
                "CodigoPostalExpedidor",
                "LocalidadeExpedidor",
                "NomeDestinatario",
                "MoradaDestinatario",
                "CodigoPostalDestinatario",
                "LocalidadeDestinatario",
                "JanelaHoraria",
                "Estado",
                "Observacoes"
            };

            foreach (string coluna in colunas)
            {
                if (CorrespondeAoTextoPedido(
                    linha,
                    coluna,
                    pesquisa))
                {
                    return true;
                }
            }

            return false;
        }

        private bool CorrespondeAoEstadoPedido(
            DataRow linha,
            string estado)
        {
            if (string.IsNullOrWhiteSpace(estado)
                || string.Equals(
                    estado,
                    "Todos",
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string estadoLinha =
                ObterTextoLinhaPedido(
                    linha,
                    "Estado");

            return string.Equals(
                estadoLinha,
                estado.Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        private bool CorrespondeAoClientePedido(
            DataRow linha,
            int? clienteId)
        {
            if (clienteId == null)
                return true;

            // With a client filter set, rows without a ClienteId never match.
            if (linha == null
                || linha.Table == null
                || !linha.Table.Columns.Contains("ClienteId")
                || linha["ClienteId"] == DBNull.Value)
            {
                return false;
            }

            return Convert.ToInt32(
                linha["ClienteId"]) == clienteId.Value;
        }

        /// <summary>
        /// Substring match on normalised text, so case and accents are ignored: the search "evora"
        /// becomes "EVORA" and matches a stored "Évora". An empty filter matches every row.
        /// </summary>
        private bool CorrespondeAoTextoPedido(
            DataRow linha,
            string coluna,
            string pesquisaNormalizada)
        {
            if (string.IsNullOrWhiteSpace(pesquisaNormalizada))
                return true;

            string textoLinha =
                NormalizarTextoPesquisa(
                    ObterTextoLinhaPedido(
                        linha,
                        coluna));

            return textoLinha.Contains(
                pesquisaNormalizada);
        }

        /// <summary>
        /// Inclusive range on calendar days. Times are dropped, so with both ends set to 31/03 an
        /// order at 31/03 14:00 matches. Either end may be left open. With any end set, rows with
        /// no date in that column are excluded.
        /// </summary>
        private bool CorrespondeAoIntervaloDataPedido(
            DataRow linha,
            string coluna,
            DateTime? dataDe,
            DateTime? dataAte)
        {
            if (dataDe == null
                && dataAte == null)
            {
                return true;
            }

            if (linha == null
                || linha.Table == null
                || !linha.Table.Columns.Contains(coluna)
                || linha[coluna] == DBNull.Value)
            {
                return false;
            }

            DateTime dataLinha =
                Convert.ToDateTime(
                    linha[coluna])
                    .Date;

            if (dataDe != null
                && dataLinha < dataDe.Value.Date)
            {
                return false;
            }

            if (dataAte != null
                && dataLinha > dataAte.Value.Date)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the column text in the current culture, or an empty string for a missing column
        /// or DBNull.
        /// </summary>
        private string ObterTextoLinhaPedido(
            DataRow linha,
            string coluna)
        {
            if (linha == null
                || linha.Table == null
                || !linha.Table.Columns.Contains(coluna)
                || linha[coluna] == DBNull.Value)
            {
                return string.Empty;
            }

            return Convert.ToString(
                linha[coluna],
                CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Trims and uppercases with the invariant culture, decomposes to FormD and drops the
        /// combining marks, then recomposes. "Ação" becomes "ACAO". It is applied to both the
        /// search text and each cell, so both sides compare in the same form.
        /// </summary>
        private string NormalizarTextoPesquisa(
            string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return string.Empty;

            string textoNormalizado =
                texto
                    .Trim()
                    .ToUpperInvariant()
                    .Normalize(
                        NormalizationForm.FormD);

            StringBuilder resultado =
                new StringBuilder();

            foreach (char caracter in textoNormalizado)
            {
                UnicodeCategory categoria =
                    CharUnicodeInfo.GetUnicodeCategory(
                        caracter);

                if (categoria !=
                    UnicodeCategory.NonSpacingMark)
                {
                    resultado.Append(caracter);
                }
            }

            return resultado
                .ToString()
                .Normalize(
                    NormalizationForm.FormC);
        }

        /// <summary>
        /// Reselects the row with the given id among the grid's current items, with the restore
        /// flag set so the form is not reloaded. A null id, or a grid without a source, clears
        /// pedidoSelecionadoId. If the order is filtered out, the grid selection is cleared but
        /// pedidoSelecionadoId keeps the id, so later actions still target that order.
        /// </summary>
        private void RestaurarPedidoSelecionado(
            int? pedidoId)
        {
            if (pedidoId == null
                || gridPedidos == null
                || gridPedidos.ItemsSource == null)
            {
                pedidoSelecionadoId = null;
                return;
            }

            foreach (object item in gridPedidos.Items)
            {
                DataRowView linha =
                    item as DataRowView;

                if (linha == null
                    || linha["Id"] == DBNull.Value)
                {
                    continue;
                }

                int idPedidoLinha =
                    Convert.ToInt32(
                        linha["Id"]);

                if (idPedidoLinha
                    == pedidoId.Value)
                {
                    aRestaurarSelecaoGrelha = true;
                    try
                    {
                        gridPedidos.SelectedItem =
                            linha;
                    }
                    finally
                    {
                        aRestaurarSelecaoGrelha = false;
                    }

                    pedidoSelecionadoId =
                        pedidoId;

                    return;
                }
            }

            // The flag is set for clearing too, because a change to no selection also raises the
            // selection handler.
            aRestaurarSelecaoGrelha = true;
            try
            {
                gridPedidos.SelectedItem =
                    null;
            }
            finally
            {
                aRestaurarSelecaoGrelha = false;
            }

            pedidoSelecionadoId =
                pedidoId;
        }

        /// <summary>
        /// Returns the text of a filter combo's selection: a ComboBoxItem's content, the Nome
        /// column of a data row, or ToString. Returns an empty string when nothing is selected.
        /// </summary>
        private string ObterConteudoComboFiltro(
            ComboBox combo)
        {
            if (combo == null
                || combo.SelectedItem == null)
            {
                return string.Empty;
            }

            ComboBoxItem item =
                combo.SelectedItem
                    as ComboBoxItem;

            if (item != null)
            {
                return item.Content == null
                    ? string.Empty
                    : item.Content.ToString();
            }

            DataRowView linha =
                combo.SelectedItem
                    as DataRowView;

            if (linha != null
                && linha.DataView.Table.Columns.Contains(
                    "Nome"))
            {
                return linha["Nome"].ToString();
            }

            return combo.SelectedItem.ToString();
        }

        /// <summary>
        /// The total counts every loaded order; the visible count is the number of rows in the
        /// filtered view now in the grid. Each value is written only if its text block exists.
        /// </summary>
        private void AtualizarContadoresPedidos()
        {
            int total =
                tabelaPedidos == null
                    ? 0
                    : tabelaPedidos.Rows.Count;

            int visiveis = 0;

            DataView dataView =
                gridPedidos == null
                    ? null
                    : gridPedidos.ItemsSource
                        as DataView;

            if (dataView != null)
            {
                visiveis = dataView.Count;
            }

            if (txtTotalPedidos != null)
            {
                txtTotalPedidos.Text =
                    total.ToString(
                        CultureInfo.GetCultureInfo(
                            "pt-PT"));
            }

            if (txtPedidosVisiveis != null)
            {
                txtPedidosVisiveis.Text =
                    visiveis.ToString(
                        CultureInfo.GetCultureInfo(
                            "pt-PT"));
            }
        }

        /// <summary>
        /// Asks for one .xlsx or .xlsm file, confirms the import showing the file name, then
        /// imports it. The button is disabled during the import and re-enabled in finally, so a
        /// failed import does not leave it disabled.
        /// </summary>
        private void btnImportarExcel_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (!VerificarPermissao(
                Sessao.PermPedidosCriar,
                "Não tem permissão para importar ou criar pedidos."))
            {
                return;
            }

            OpenFileDialog dialog =
                new OpenFileDialog();

            dialog.Title =
                "Selecionar ficheiro Excel de pedidos";

            dialog.Filter =
                "Ficheiros Excel (*.xlsx;*.xlsm)"
                + "|*.xlsx;*.xlsm";

            dialog.Multiselect = false;
            dialog.CheckFileExists = true;

            if (dialog.ShowDialog() != true)
                return;

            MessageBoxResult resultado =
                MessageBox.Show(
                    "Deseja importar os pedidos do ficheiro selecionado?"
                    + "\n\n"
                    + Path.GetFileName(dialog.FileName),
                    "Importar pedidos",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

            if (resultado != MessageBoxResult.Yes)
                return;

            btnImportarExcel.IsEnabled = false;

            try
            {
                ImportarPedidosExcel(dialog.FileName);
            }
            finally
            {
                btnImportarExcel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reads the first worksheet and groups its rows by order number into orders with goods
        /// lines. It then inserts all valid orders in one transaction. The counts of imported
        /// orders, imported goods lines and rejected entries are logged and shown. Any database
        /// error rolls back the whole file, so nothing from a failed import is committed.
        /// </summary>
        private void ImportarPedidosExcel(
            string caminhoFicheiro)
        {
            int pedidosImportados = 0;
            int mercadoriasImportadas = 0;
            int linhasIgnoradas = 0;

            try
            {
                using (XLWorkbook workbook =
                    new XLWorkbook(caminhoFicheiro))
                {
                    IXLWorksheet worksheet =
                        workbook.Worksheet(1);

                    // The first used row is the header. Data runs from the next row to the last
                    // used row, including any blank rows in between.
                    IXLRow cabecalho =
                        worksheet.FirstRowUsed();

                    IXLRow ultimaLinha =
                        worksheet.LastRowUsed();

                    // An empty sheet returns here without an audit entry. A sheet with only a
                    // header passes this check and ends with zero orders imported.
                    if (cabecalho == null || ultimaLinha == null)
                    {
                        MessageBox.Show(
                            "O ficheiro Excel não contém dados.",
                            "Importar pedidos",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        return;
                    }

                    // O ficheiro deve ter uma linha de cabeçalho.
                    // A leitura identifica as colunas por nome, independentemente da ordem delas.
                    // Aceita variantes de escrita para reduzir erros em ficheiros feitos manualmente.
                    Dictionary<string, int> colunas =
                        ObterColunasImportacao(cabecalho);

                    // Each lookup tries its aliases in order and returns 0 when none is present; a
                    // 0 column reads as an empty string. Aliases are written in normalised form,
                    // lowercase with no accents or separators, to match the normalised headers.
                    int colunaNumeroPedido =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "numeropedido",
                            "pedido",
                            "referencia");

                    int colunaCliente =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "cliente",
                            "nomecliente");

                    int colunaDataPedido =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "datapedido",
                            "data");

                    int colunaDataExpedicao =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "dataexpedicao",
                            "expedicao");

                    int colunaJanela =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "janelahoraria",
                            "janela",
                            "horario");

                    int colunaNomeExpedidor =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "nomeexpedidor",
                            "nomeexpeditor",
                            "expedidor",
                            "expeditor",
                            "nomeremetente",
                            "remetente");

                    int colunaMoradaExpedidor =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "moradaexpedidor",
                            "moradaexpeditor",
                            "enderecoexpedidor",
                            "enderecoexpeditor",
                            "moradaremetente",
                            "enderecoremetente");

                    int colunaCodigoPostalExpedidor =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "codigopostalexpedidor",
                            "cpexpedidor",
                            "codpostalexpedidor");

                    int colunaLocalidadeExpedidor =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "localidadeexpedidor",
                            "cidadeexpedidor");

                    int colunaNomeDestinatario =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "nomedestinatario",
                            "destinatario",
                            "acdestinatario",
                            "nomedestino");

                    int colunaMoradaDestinatario =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "moradadestinatario",
                            "enderecodestinatario",
                            "moradadestino",
                            "enderecodestino");

                    int colunaCodigoPostalDestinatario =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "codigopostaldestinatario",
                            "cpdestinatario",
                            "codpostaldestinatario");

                    int colunaLocalidadeDestinatario =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "localidadedestinatario",
                            "cidadedestinatario");

                    int colunaEstado =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "estado",
                            "status");

                    int colunaObservacoes =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "observacoes",
                            "observacao",
                            "notas");

                    // The aliases are shared carefully: "notas" maps to the order's observations,
                    // while goods notes need a "notasmercadoria" or "notamercadoria" header.
                    int colunaDescricaoMercadoria =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "descricaomercadoria",
                            "mercadoria",
                            "descricao",
                            "produto",
                            "artigo",
                            "conteudo");

                    // "volumes" is read as a quantity, while "volume" and "m3" are the cubic
                    // volume column. Headers must match an alias exactly after normalisation, so
                    // the two do not collide.
                    int colunaQuantidade =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "quantidade",
                            "qtd",
                            "volumes",
                            "numerovolumes",
                            "nrvolumes",
                            "numvolumes");

                    int colunaPeso =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "peso",
                            "pesokg",
                            "pesobruto",
                            "pesototal");

                    int colunaComprimento =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "comprimento",
                            "compr");

                    int colunaLargura =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "largura",
                            "larg");

                    int colunaAltura =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "altura");

                    int colunaVolume =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "volume",
                            "m3",
                            "volumem3",
                            "metroscubicos");

                    int colunaTipoEmbalagem =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "tipoembalagem",
                            "embalagem");

                    int colunaNotasMercadoria =
                        ObterNumeroColunaImportacao(
                            colunas,
                            "notasmercadoria",
                            "notamercadoria");

                    // Only these six columns are mandatory. Dates, window, status, postal codes,
                    // localities and all goods columns may be absent and then fall back to
                    // defaults.
                    if (colunaNumeroPedido == 0
                        || colunaCliente == 0
                        || colunaNomeExpedidor == 0
                        || colunaMoradaExpedidor == 0
                        || colunaNomeDestinatario == 0
                        || colunaMoradaDestinatario == 0)
                    {
                        MessageBox.Show(
                            "Faltam colunas obrigatórias no Excel."
                            + "\n\n"
                            + "Obrigatórias: NumeroPedido, Cliente, "
                            + "Nome/Morada do Expedidor e Nome/Morada do Destinatário."
                            + "\n\n"
                            + "A descrição da mercadoria é opcional; "
                            + "quando não existir será usado o texto 'Mercadoria importada'.",
                            "Estrutura inválida",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        return;
                    }

                    // Order numbers are grouped case-insensitively after trimming, so "A10" and
                    // "a10 " are the same order. The number is used only for grouping within the
                    // file; it is not saved.
                    Dictionary<string, PedidoImportacaoExcel> pedidosPorNumero =
                        new Dictionary<string, PedidoImportacaoExcel>(
                            StringComparer.OrdinalIgnoreCase);

                    for (int numeroLinha =
                            cabecalho.RowNumber() + 1;
                         numeroLinha <= ultimaLinha.RowNumber();
                         numeroLinha++)
                    {
                        IXLRow linha =
                            worksheet.Row(numeroLinha);

                        string numeroPedido =
                            ObterValorCelulaImportacao(
                                linha,
                                colunaNumeroPedido);

                        string cliente =
                            ObterValorCelulaImportacao(
                                linha,
                                colunaCliente);

                        string descricaoMercadoria =
                            ObterValorCelulaImportacao(
                                linha,
                                colunaDescricaoMercadoria);

                        // Rows with neither an order number nor a client are treated as blank and
                        // are not counted. Rows with only one of the two count as ignored.
                        if (string.IsNullOrWhiteSpace(numeroPedido)
                            && string.IsNullOrWhiteSpace(cliente))
                        {
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(numeroPedido)
                            || string.IsNullOrWhiteSpace(cliente))
                        {
                            linhasIgnoradas++;
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(
                            descricaoMercadoria))
                        {
                            descricaoMercadoria =
                                "Mercadoria importada";
                        }

                        PedidoImportacaoExcel pedidoImportacao;

                        // The order's header fields come from the first row of each order number.
                        // Later rows with the same number only add goods lines, and their header
                        // values are not read.
                        if (!pedidosPorNumero.TryGetValue(
                                numeroPedido.Trim(),
                                out pedidoImportacao))
                        {
                            pedidoImportacao =
                                new PedidoImportacaoExcel
                                {
                                    NumeroPedido =
                                        numeroPedido.Trim(),

                                    Cliente =
                                        cliente.Trim(),

                                    DataPedido =
                                        ObterDataImportacao(
                                            linha,
                                            colunaDataPedido),

                                    DataExpedicao =
                                        ObterDataImportacaoOpcional(
                                            linha,
                                            colunaDataExpedicao),

                                    JanelaHoraria =
                                        NormalizarJanelaHorariaImportacao(
                                            ObterValorCelulaImportacao(
                                                linha,
                                                colunaJanela)),

                                    NomeExpedidor =
                                        ObterValorCelulaImportacao(
                                            linha,
                                            colunaNomeExpedidor),

                                    MoradaExpedidor =
                                        ObterValorCelulaImportacao(
                                            linha,
                                            colunaMoradaExpedidor),

                                    CodigoPostalExpedidor =
                                        ObterValorCelulaImportacao(
                                            linha,
                                            colunaCodigoPostalExpedidor),

                                    LocalidadeExpedidor =
                                        ObterValorCelulaImportacao(
                                            linha,
                                            colunaLocalidadeExpedidor),

                                    NomeDestinatario =
                                        ObterValorCelulaImportacao(
                                            linha,
                                            colunaNomeDestinatario),

                                    MoradaDestinatario =
                                        ObterValorCelulaImportacao(
                                            linha,
                                            colunaMoradaDestinatario),

                                    CodigoPostalDestinatario =
                                        ObterValorCelulaImportacao(
                                            linha,
                                            colunaCodigoPostalDestinatario),

                                    LocalidadeDestinatario =
                                        ObterValorCelulaImportacao(
                                            linha,
                                            colunaLocalidadeDestinatario),

                                    Estado =
                                        NormalizarEstadoImportacao(
                                            ObterValorCelulaImportacao(
                                                linha,
                                                colunaEstado)),

                                    Observacoes =
                                        ObterValorCelulaImportacao(
                                            linha,
                                            colunaObservacoes),

                                    Mercadorias =
                                        new List<MercadoriaPedido>()
                                };

                            pedidosPorNumero.Add(
                                numeroPedido.Trim(),
                                pedidoImportacao);
                        }

                        // The quantity defaults to 1 when its column is absent, blank,
                        // unparseable, or not above zero.
                        decimal quantidade = 1;

                        if (colunaQuantidade != 0)
                        {
                            string quantidadeTexto =
                                ObterValorCelulaImportacao(
                                    linha,
                                    colunaQuantidade);

                            decimal qtd;

                            if (!string.IsNullOrWhiteSpace(quantidadeTexto)
                                && TentarConverterDecimal(
                                    quantidadeTexto,
                                    out qtd)
                                && qtd > 0)
                            {
                                quantidade = qtd;
                            }
                        }

                        decimal? peso = null;
                        decimal? comprimento = null;
                        decimal? largura = null;
                        decimal? altura = null;
                        decimal? volume = null;

                        // Weight and dimensions are optional. Absent, unparseable or negative
                        // values become null without rejecting the row, while zero is kept.
                        if (colunaPeso != 0)
                        {
                            string pesoTexto =
                                ObterValorCelulaImportacao(
                                    linha,
                                    colunaPeso);

                            decimal valorPeso;

                            if (!string.IsNullOrWhiteSpace(pesoTexto)
                                && TentarConverterDecimal(
                                    pesoTexto,
                                    out valorPeso)
                                && valorPeso >= 0)
                            {
                                peso = valorPeso;
                            }
                        }

                        if (colunaComprimento != 0)
                        {
                            string comprimentoTexto =
                                ObterValorCelulaImportacao(
                                    linha,
                                    colunaComprimento);

                            decimal valorComprimento;

                            if (!string.IsNullOrWhiteSpace(comprimentoTexto)
                                && TentarConverterDecimal(
                                    comprimentoTexto,
                                    out valorComprimento)
                                && valorComprimento >= 0)
                            {
                                comprimento = valorComprimento;
                            }
                        }

                        if (colunaLargura != 0)
                        {
                            string larguraTexto =
                                ObterValorCelulaImportacao(
                                    linha,
                                    colunaLargura);

                            decimal valorLargura;

                            if (!string.IsNullOrWhiteSpace(larguraTexto)
                                && TentarConverterDecimal(
                                    larguraTexto,
                                    out valorLargura)
                                && valorLargura >= 0)
                            {
                                largura = valorLargura;
                            }
                        }

                        if (colunaAltura != 0)
                        {
                            string alturaTexto =
                                ObterValorCelulaImportacao(
                                    linha,
                                    colunaAltura);

                            decimal valorAltura;

                            if (!string.IsNullOrWhiteSpace(alturaTexto)
                                && TentarConverterDecimal(
                                    alturaTexto,
                                    out valorAltura)
                                && valorAltura >= 0)
                            {
                                altura = valorAltura;
                            }
                        }

                        if (colunaVolume != 0)
                        {
                            string volumeTexto =
                                ObterValorCelulaImportacao(
                                    linha,
                                    colunaVolume);

                            decimal valorVolume;

                            if (!string.IsNullOrWhiteSpace(volumeTexto)
                                && TentarConverterDecimal(
                                    volumeTexto,
                                    out valorVolume)
                                && valorVolume >= 0)
                            {
                                volume = valorVolume;
                            }
                        }

                        // A missing volume is derived from positive dimensions: 2 × 1,5 × 0,4
                        // gives 1.2. A volume given in the file is never replaced.
                        if (volume == null
                            && comprimento != null
                            && comprimento.Value > 0
                            && largura != null
                            && largura.Value > 0
                            && altura != null
                            && altura.Value > 0)
                        {
                            volume =
                                comprimento.Value
                                * largura.Value
                                * altura.Value;
                        }

                        // Each accepted row adds exactly one goods line. A blank packaging type or
                        // note becomes an empty string here and NULL when saved.
                        pedidoImportacao.Mercadorias.Add(
                            new MercadoriaPedido
                            {
                                Descricao =
                                    descricaoMercadoria.Trim(),

                                Quantidade =
                                    quantidade,

                                Peso =
                                    peso,

                                Comprimento =
                                    comprimento,

                                Largura =
                                    largura,

                                Altura =
                                    altura,

                                Volume =
                                    volume,

                                TipoEmbalagem =
                                    ObterValorCelulaImportacao(
                                        linha,
                                        colunaTipoEmbalagem),

                                Notas =
                                    ObterValorCelulaImportacao(
                                        linha,
                                        colunaNotasMercadoria)
                            });
                    }

                    using (MySqlConnection conexao =
                        Conexao.Abrir())
                    {
                        using (MySqlTransaction transacao =
                            conexao.BeginTransaction())
                        {
                            try
                            {
                                foreach (PedidoImportacaoExcel pedidoImportacao
                                    in pedidosPorNumero.Values)
                                {
                                    // The client is looked up by name inside the import
                                    // transaction; an unknown name rejects the whole order.
                                    int? clienteId =
                                        ObterClienteIdPorNome(
                                            pedidoImportacao.Cliente,
                                            conexao,
                                            transacao);

                                    // Each rejected order adds one to the ignored count, however
                                    // many rows it came from. The sender and recipient names and
                                    // addresses must be non-blank.
                                    if (clienteId == null
                                        || string.IsNullOrWhiteSpace(
                                            pedidoImportacao.NomeExpedidor)
                                        || string.IsNullOrWhiteSpace(
                                            pedidoImportacao.MoradaExpedidor)
                                        || string.IsNullOrWhiteSpace(
                                            pedidoImportacao.NomeDestinatario)
                                        || string.IsNullOrWhiteSpace(
                                            pedidoImportacao.MoradaDestinatario)
                                        || pedidoImportacao.Mercadorias.Count == 0)
                                    {
                                        linhasIgnoradas++;
                                        continue;
                                    }

                                    // The tariff, distance and amount columns are not part of this
                                    // INSERT, so imported orders carry no tariff values.
                                    string sqlPedido = @"
                                    INSERT INTO Pedidos
                                    (
                                        ClienteId,
                                        DestinatarioTRK,
                                        DataPedido,
                                        DataExpedicao,
                                        JanelaHoraria,
                                        NomeExpedidor,
                                        MoradaExpedidor,
                                        CodigoPostalExpedidor,
                                        LocalidadeExpedidor,
                                        NomeDestinatario,
                                        MoradaDestinatario,
                                        CodigoPostalDestinatario,
                                        LocalidadeDestinatario,
                                        Estado,
                                        Observacoes
                                    )
                                    VALUES
                                    (
                                        @ClienteId,
                                        @DestinatarioTRK,
                                        @DataPedido,
                                        @DataExpedicao,
                                        @JanelaHoraria,
                                        @NomeExpedidor,
                                        @MoradaExpedidor,
                                        @CodigoPostalExpedidor,
                                        @LocalidadeExpedidor,
                                        @NomeDestinatario,
                                        @MoradaDestinatario,
                                        @CodigoPostalDestinatario,
                                        @LocalidadeDestinatario,
                                        @Estado,
                                        @Observacoes
                                    );

                                    SELECT LAST_INSERT_ID();";

                                    int pedidoId;

                                    using (MySqlCommand cmdPedido =
                                        new MySqlCommand(
                                            sqlPedido,
                                            conexao,
                                            transacao))
                                    {
                                        cmdPedido.Parameters.AddWithValue(
                                            "@ClienteId",
                                            clienteId.Value);

                                        // Não usa o TRK, nem o número de guia do Excel.
                                        cmdPedido.Parameters.AddWithValue(
                                            "@DestinatarioTRK",
                                            DBNull.Value);

                                        cmdPedido.Parameters.AddWithValue(
                                            "@DataPedido",
                                            pedidoImportacao.DataPedido);

                                        cmdPedido.Parameters.AddWithValue(
                                            "@DataExpedicao",
                                            pedidoImportacao.DataExpedicao == null
                                                ? (object)DBNull.Value
                                                : pedidoImportacao.DataExpedicao.Value);

                                        cmdPedido.Parameters.AddWithValue(
                                            "@JanelaHoraria",
                                            ValorOuDBNull(
                                                pedidoImportacao.JanelaHoraria));

                                        cmdPedido.Parameters.AddWithValue(
                                            "@NomeExpedidor",
                                            pedidoImportacao.NomeExpedidor);

                                        cmdPedido.Parameters.AddWithValue(
                                            "@MoradaExpedidor",
                                            pedidoImportacao.MoradaExpedidor);

                                        cmdPedido.Parameters.AddWithValue(
                                            "@CodigoPostalExpedidor",
                                            ValorOuDBNull(
                                                pedidoImportacao.CodigoPostalExpedidor));

                                        cmdPedido.Parameters.AddWithValue(
                                            "@LocalidadeExpedidor",
                                            ValorOuDBNull(
                                                pedidoImportacao.LocalidadeExpedidor));

                                        cmdPedido.Parameters.AddWithValue(
                                            "@NomeDestinatario",
                                            pedidoImportacao.NomeDestinatario);

                                        cmdPedido.Parameters.AddWithValue(
                                            "@MoradaDestinatario",
                                            pedidoImportacao.MoradaDestinatario);

                                        cmdPedido.Parameters.AddWithValue(
                                            "@CodigoPostalDestinatario",
                                            ValorOuDBNull(
                                                pedidoImportacao.CodigoPostalDestinatario));

                                        cmdPedido.Parameters.AddWithValue(
                                            "@LocalidadeDestinatario",
                                            ValorOuDBNull(
                                                pedidoImportacao.LocalidadeDestinatario));

                                        cmdPedido.Parameters.AddWithValue(
                                            "@Estado",
                                            pedidoImportacao.Estado);

                                        cmdPedido.Parameters.AddWithValue(
                                            "@Observacoes",
                                            ValorOuDBNull(
                                                pedidoImportacao.Observacoes));

                                        // The same two-statement pattern as the form insert:
                                        // ExecuteScalar returns the id from SELECT
                                        // LAST_INSERT_ID().
                                        pedidoId =
                                            Convert.ToInt32(
                                                cmdPedido.ExecuteScalar());
                                    }

                                    string destinatarioTRK =
                                        GerarDestinatarioTRK(pedidoId);

                                    AtualizarDestinatarioTRK(
                                        conexao,
                                        transacao,
                                        pedidoId,
                                        destinatarioTRK);

                                    string sqlMercadoria = @"
                                        INSERT INTO PedidoMercadorias
                                        (
                                            PedidoId,
                                            Descricao,
                                            Quantidade,
                                            Peso,
                                            Comprimento,
                                            Largura,
                                            Altura,
                                            Volume,
                                            TipoEmbalagem,
                                            Notas
                                        )
                                        VALUES
                                        (
                                            @PedidoId,
                                            @Descricao,
                                            @Quantidade,
                                            @Peso,
                                            @Comprimento,
                                            @Largura,
                                            @Altura,
                                            @Volume,
                                            @TipoEmbalagem,
                                            @Notas
                                        )";

                                    foreach (MercadoriaPedido mercadoria
                                        in pedidoImportacao.Mercadorias)
                                    {
                                        using (MySqlCommand cmdMercadoria =
                                            new MySqlCommand(
                                                sqlMercadoria,
                                                conexao,
                                                transacao))
                                        {
                                            cmdMercadoria.Parameters.AddWithValue(
                                                "@PedidoId",
                                                pedidoId);

                                            cmdMercadoria.Parameters.AddWithValue(
                                                "@Descricao",
                                                mercadoria.Descricao);

                                            cmdMercadoria.Parameters.AddWithValue(
                                                "@Quantidade",
                                                mercadoria.Quantidade);

                                            cmdMercadoria.Parameters.AddWithValue(
                                                "@Peso",
                                                mercadoria.Peso == null
                                                    ? (object)DBNull.Value
                                                    : mercadoria.Peso.Value);

                                            cmdMercadoria.Parameters.AddWithValue(
                                                "@Comprimento",
                                                mercadoria.Comprimento == null
                                                    ? (object)DBNull.Value
                                                    : mercadoria.Comprimento.Value);

                                            cmdMercadoria.Parameters.AddWithValue(
                                                "@Largura",
                                                mercadoria.Largura == null
                                                    ? (object)DBNull.Value
                                                    : mercadoria.Largura.Value);

                                            cmdMercadoria.Parameters.AddWithValue(
                                                "@Altura",
                                                mercadoria.Altura == null
                                                    ? (object)DBNull.Value
                                                    : mercadoria.Altura.Value);

                                            cmdMercadoria.Parameters.AddWithValue(
                                                "@Volume",
                                                mercadoria.Volume == null
                                                    ? (object)DBNull.Value
                                                    : mercadoria.Volume.Value);

                                            cmdMercadoria.Parameters.AddWithValue(
                                                "@TipoEmbalagem",
                                                ValorOuDBNull(
                                                    mercadoria.TipoEmbalagem));

                                            cmdMercadoria.Parameters.AddWithValue(
                                                "@Notas",
                                                ValorOuDBNull(
                                                    mercadoria.Notas));

                                            cmdMercadoria.ExecuteNonQuery();
                                            // The counters grow as rows are sent. If a later
                                            // statement fails, the transaction is rolled back and
                                            // the catch below reports the error instead of these
                                            // counts.
                                            mercadoriasImportadas++;
                                        }
                                    }

                                    pedidosImportados++;
                                }

                                // A single commit for the whole file, after every valid order and
                                // its lines have been sent.
                                transacao.Commit();
                            }
                            catch
                            {
                                transacao.Rollback();
                                throw;
                            }
                        }
                    }
                }

                // Reload and reset first, then log and show the counts.
                CarregarPedidos();
                PrepararNovoPedido();

                AuditoriaService.Registar(
                    "Pedidos",
                    "IMPORTAR EXCEL",
                    "Ficheiro: " +
                    Path.GetFileName(caminhoFicheiro) +
                    " | " +
                    "Pedidos: " + pedidosImportados + " | " +
                    "Mercadorias: " + mercadoriasImportadas + " | " +
                    "Linhas inválidas: " + linhasIgnoradas);

                MessageBox.Show(
                    "Importação concluída.\n\n" +
                    "Pedidos importados: " + pedidosImportados + "\n" +
                    "Mercadorias importadas: " + mercadoriasImportadas + "\n" +
                    "Linhas inválidas: " + linhasIgnoradas,
                    "Importar pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar(
                    "Pedidos",
                    "ERRO IMPORTAR EXCEL",
                    "Erro ao importar pedidos: " + ex.Message);

                MessageBox.Show(
                    "Ocorreu um erro durante a importação.\n\n"
                    + ex.Message,
                    "Importar pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maps each non-empty normalised header text to its column number. When two headers
        /// normalise to the same text, the later cell overwrites the earlier entry.
        /// </summary>
        private Dictionary<string, int> ObterColunasImportacao(
            IXLRow linhaCabecalho)
        {
            Dictionary<string, int> colunas =
                new Dictionary<string, int>(
                    StringComparer.OrdinalIgnoreCase);

            foreach (IXLCell celula
                     in linhaCabecalho.CellsUsed())
            {
                string nomeColuna =
                    NormalizarCabecalhoImportacao(
                        celula.GetFormattedString());

                if (!string.IsNullOrWhiteSpace(nomeColuna))
                {
                    colunas[nomeColuna] =
                        celula.Address.ColumnNumber;
                }
            }

            return colunas;
        }

        /// <summary>
        /// Returns the column of the first alias found, normalising each alias the same way as the
        /// headers; returns 0 when none matches.
        /// </summary>
        private int ObterNumeroColunaImportacao(
            Dictionary<string, int> colunas,
            params string[] nomes)
        {
            foreach (string nome in nomes)
            {
                string nomeNormalizado =
                    NormalizarCabecalhoImportacao(nome);

                if (colunas.ContainsKey(nomeNormalizado))
                {
                    return colunas[nomeNormalizado];
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the formatted text of a cell, trimmed. A column number of 0 or below returns ""
        /// without touching the sheet.
        /// </summary>
        private string ObterValorCelulaImportacao(
            IXLRow linha,
            int numeroColuna)
        {
            if (numeroColuna <= 0)
                return string.Empty;

            return linha.Cell(numeroColuna)
                .GetFormattedString()
                .Trim();
        }

        /// <summary>
        /// Builds a header key: lowercase, accents removed, and only letters and digits kept.
        /// "Código Postal Expedidor", "codigo_postal_expedidor" and "CODIGO POSTAL EXPEDIDOR" all
        /// become "codigopostalexpedidor". The same function also normalises status values during
        /// import.
        /// </summary>
        private string NormalizarCabecalhoImportacao(
            string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return string.Empty;

            string textoNormalizado =
                texto
                    .Trim()
                    .ToLowerInvariant()
                    .Normalize(NormalizationForm.FormD);

            StringBuilder resultado =
                new StringBuilder();

            foreach (char caracter in textoNormalizado)
            {
                UnicodeCategory categoria =
                    CharUnicodeInfo.GetUnicodeCategory(
                        caracter);

                if (categoria ==
                    UnicodeCategory.NonSpacingMark)
                    continue;

                if (char.IsLetterOrDigit(caracter))
                {
                    resultado.Append(caracter);
                }
            }

            return resultado
                .ToString()
                .Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Reads the order date. When ClosedXML can read the cell as a date, that value is used.
        /// Otherwise the formatted text is parsed as pt-PT, day first. An absent column or an
        /// unreadable value falls back to today, so every imported order has a date.
        /// </summary>
        private DateTime ObterDataImportacao(
            IXLRow linha,
            int numeroColuna)
        {
            if (numeroColuna <= 0)
                return DateTime.Today;

            IXLCell celula = linha.Cell(numeroColuna);

            DateTime dataValor;

            if (celula.TryGetValue(out dataValor))
                return dataValor;

            string textoData =
                celula.GetFormattedString();

            DateTime dataConvertida;

            if (DateTime.TryParse(
                    textoData,
                    CultureInfo.GetCultureInfo("pt-PT"),
                    DateTimeStyles.None,
                    out dataConvertida))
            {
                return dataConvertida;
            }

            return DateTime.Today;
        }

        /// <summary>
        /// Reads like the order date, but an absent, blank or unreadable value gives null, which is
        /// saved as NULL.
        /// </summary>
        private DateTime? ObterDataImportacaoOpcional(
            IXLRow linha,
            int numeroColuna)
        {
            if (numeroColuna <= 0)
                return null;

            IXLCell celula = linha.Cell(numeroColuna);

            DateTime dataValor;

            if (celula.TryGetValue(out dataValor))
                return dataValor;

            string textoData =
                celula.GetFormattedString();

            if (string.IsNullOrWhiteSpace(textoData))
                return null;

            DateTime dataConvertida;

            if (DateTime.TryParse(
                    textoData,
                    CultureInfo.GetCultureInfo("pt-PT"),
                    DateTimeStyles.None,
                    out dataConvertida))
            {
                return dataConvertida;
            }

            return null;
        }

        /// <summary>
        /// Accepts only the three known windows, after removing spaces and turning en and em dashes
        /// into hyphens: "09 – 13" becomes "09-13". "9-13" is not accepted and yields an empty
        /// string, which is saved as NULL.
        /// </summary>
        private string NormalizarJanelaHorariaImportacao(
            string janela)
        {
            if (string.IsNullOrWhiteSpace(janela))
                return string.Empty;

            string jan =
                janela
                    .Trim()
                    .Replace(" ", string.Empty)
                    .Replace("–", "-")
                    .Replace("—", "-");

            if (jan == "09-13"
                || jan == "14-18"
                || jan == "19-22")
            {
                return jan;
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps status text through the header normalisation: "Em Preparação" becomes
        /// "empreparacao" and then "Em preparação". Only four statuses are recognised. A blank
        /// status, or anything else, becomes "Pendente".
        /// </summary>
        private string NormalizarEstadoImportacao(
            string estado)
        {
            if (string.IsNullOrWhiteSpace(estado))
                return "Pendente";

            string estadoNormalizado =
                NormalizarCabecalhoImportacao(estado);

            if (estadoNormalizado == "empreparacao")
                return "Em preparação";

            if (estadoNormalizado == "emtransporte")
                return "Em transporte";

            if (estadoNormalizado == "entregue")
                return "Entregue";

            if (estadoNormalizado == "cancelado")
                return "Cancelado";

            return "Pendente";
        }

        /// <summary>
        /// Finds a client id by name, with surrounding spaces trimmed on both sides, and returns
        /// null when none matches. With several clients of the same name, LIMIT 1 returns one of
        /// them; the query sets no order.
        /// </summary>
        private int? ObterClienteIdPorNome(
            string nomeCliente,
            MySqlConnection conexao,
            MySqlTransaction transacao)
        {
            string sql = @"
                SELECT Id
                FROM Clientes
                WHERE LTRIM(RTRIM(Nome)) =
                      LTRIM(RTRIM(@Nome))
                LIMIT 1";

            using (MySqlCommand cmd =
                new MySqlCommand(sql, conexao, transacao))
            {
                cmd.Parameters.AddWithValue(
                    "@Nome",
                    nomeCliente.Trim());

                object resultado =
                    cmd.ExecuteScalar();

                if (resultado == null
                    || resultado == DBNull.Value)
                {
                    return null;
                }

                return Convert.ToInt32(resultado);
            }
        }

        /// <summary>
        /// Opens the transport guide window modally for the order in pedidoSelecionadoId and
        /// reloads the list after it closes. Errors from opening the guide are logged and shown.
        /// </summary>
        private void btnImprimirFicha_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (pedidoSelecionadoId == null)
            {
                MessageBox.Show(
                    "Selecione um pedido para criar a guia de transporte.",
                    "Guia de Transporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            try
            {
                GuiaTransporte janela =
                    new GuiaTransporte(
                        pedidoSelecionadoId.Value);

                janela.ShowDialog();
                CarregarPedidos();
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar(
                    "Pedidos",
                    "ERRO ABRIR GUIA",
                    "Erro ao abrir a guia do pedido ID " +
                    pedidoSelecionadoId.Value +
                    ": " +
                    ex.Message);

                MessageBox.Show(
                    "Não foi possível abrir a Guia de Transporte.\n\n"
                    + ex.Message,
                    "Guia de Transporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds one label per unit of each goods line and passes them to
        /// ExportarEtiquetasPDF.Gerar. The file name comes from the padded order id: order 42 gives
        /// "Etiquetas_Pedido_000042". The audit text records the label count and the 100 x 150 mm
        /// size.
        /// </summary>
        private void btnImprimirEtiquetas_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (pedidoSelecionadoId == null)
            {
                MessageBox.Show(
                    "Selecione um pedido para imprimir as etiquetas.",
                    "Etiquetas de Mercadoria",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            try
            {
                List<EtiquetaMercadoria> etiquetas =
                    CarregarEtiquetasPedido(
                        pedidoSelecionadoId.Value);

                // The check uses the stored goods lines, not the form list, so unsaved lines in
                // the form produce no labels.
                if (etiquetas.Count == 0)
                {
                    MessageBox.Show(
                        "O pedido selecionado não possui mercadorias.",
                        "Etiquetas de Mercadoria",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                ExportarEtiquetasPDF.Gerar(
                    etiquetas,
                    "Etiquetas_Pedido_" +
                    pedidoSelecionadoId.Value.ToString("D6"));

                AuditoriaService.Registar(
                    "Pedidos",
                    "IMPRIMIR ETIQUETAS",
                    "Gerou " +
                    etiquetas.Count +
                    " etiqueta(s) de 100 x 150 mm para o pedido ID " +
                    pedidoSelecionadoId.Value +
                    ".");
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar(
                    "Pedidos",
                    "ERRO IMPRIMIR ETIQUETAS",
                    "Erro ao gerar etiquetas do pedido ID " +
                    pedidoSelecionadoId.Value +
                    ": " +
                    ex.Message);

                MessageBox.Show(
                    "Não foi possível gerar as etiquetas.\n\n"
                    + ex.Message,
                    "Etiquetas de Mercadoria",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the order header and goods from the database and expands them into labels. Each
        /// line yields ceil(quantity) labels, at least one. Labels are numbered consecutively
        /// across the whole order, and each shows the total. Quantities 2,5 and 1 give 3 + 1 = 4
        /// labels, numbered 1 to 4 of 4. Returns an empty list when the order does not exist.
        /// </summary>
        private List<EtiquetaMercadoria> CarregarEtiquetasPedido(int pedidoId)
        {
            List<EtiquetaMercadoria> etiquetas =
                new List<EtiquetaMercadoria>();

            using (MySqlConnection conexao =
                Conexao.Abrir())
            {
                DataTable dadosPedido =
                    new DataTable();

                using (MySqlDataAdapter da =
                    new MySqlDataAdapter(@"
                    SELECT
                        P.Id AS PedidoId,
                        IFNULL(C.Nome, '') AS Cliente,
                        IFNULL(C.TRK, '') AS TRK,
                        IFNULL(P.NomeExpedidor, '') AS Expedidor,
                        IFNULL(P.MoradaExpedidor, '') AS MoradaExpedidor,
                        IFNULL(P.CodigoPostalExpedidor, '') AS CodigoPostalExpedidor,
                        IFNULL(P.LocalidadeExpedidor, '') AS LocalidadeExpedidor,
                        IFNULL(P.NomeDestinatario, '') AS Destinatario,
                        IFNULL(P.MoradaDestinatario, '') AS MoradaDestinatario,
                        IFNULL(P.CodigoPostalDestinatario, '') AS CodigoPostalDestinatario,
                        IFNULL(P.LocalidadeDestinatario, '') AS LocalidadeDestinatario,
                        P.DataPedido,
                        P.DataExpedicao,
                        IFNULL(P.JanelaHoraria, '') AS JanelaHoraria,
                        IFNULL(P.Observacoes, '') AS Observacoes
                    FROM Pedidos P
                    LEFT JOIN Clientes C
                        ON C.Id = P.ClienteId
                    WHERE P.Id = @PedidoId;",
                        conexao))
                {
                    da.SelectCommand.Parameters
                        .Add("@PedidoId", MySqlDbType.Int32)
                        .Value = pedidoId;

                    da.Fill(dadosPedido);
                }

                if (dadosPedido.Rows.Count == 0)
                    return etiquetas;

                DataTable itens =
                    new DataTable();

                using (MySqlDataAdapter da =
                    new MySqlDataAdapter(@"
                    SELECT
                        Id,
                        IFNULL(Descricao, '') AS Descricao,
                        IFNULL(Quantidade, 1) AS Quantidade,
                        Peso,
                        Comprimento,
                        Largura,
                        Altura,
                        Volume,
                        IFNULL(TipoEmbalagem, '') AS TipoEmbalagem,
                        IFNULL(Notas, '') AS Notas
                    FROM PedidoMercadorias
                    WHERE PedidoId = @PedidoId
                    ORDER BY Id;",
                        conexao))
                {
                    da.SelectCommand.Parameters
                        .Add("@PedidoId", MySqlDbType.Int32)
                        .Value = pedidoId;

                    da.Fill(itens);
                }

                DataRow dados =
                    dadosPedido.Rows[0];

                string trk =
                    ObterTextoEtiqueta(dados, "TRK");

                // The client's TRK is the label prefix; an empty TRK falls back to "PED-" plus the
                // padded order id.
                if (string.IsNullOrWhiteSpace(trk))
                {
                    trk = "PED-" + pedidoId.ToString("D6");
                }

                string destinatario =
                    JuntarMoradaEtiqueta(
                        ObterTextoEtiqueta(dados, "MoradaDestinatario"),
                        ObterTextoEtiqueta(dados, "CodigoPostalDestinatario"),
                        ObterTextoEtiqueta(dados, "LocalidadeDestinatario"));

                string expedidor =
                    JuntarMoradaEtiqueta(
                        ObterTextoEtiqueta(dados, "MoradaExpedidor"),
                        ObterTextoEtiqueta(dados, "CodigoPostalExpedidor"),
                        ObterTextoEtiqueta(dados, "LocalidadeExpedidor"));

                // The total is counted in a first pass, so every label can show its number out of
                // the total.
                int totalVolumes = 0;

                foreach (DataRow itemContagem in itens.Rows)
                {
                    decimal quantidadeContagem =
                        ObterDecimalEtiqueta(itemContagem, "Quantidade");

                    totalVolumes +=
                        Math.Max(1, (int)Math.Ceiling(quantidadeContagem));
                }

                int volumeAtual = 0;

                foreach (DataRow item in itens.Rows)
                {
                    decimal quantidade =
                        ObterDecimalEtiqueta(item, "Quantidade");

                    // Zero or negative quantities still produce one label; a NULL quantity is
                    // already 1 through IFNULL.
                    int numeroEtiquetasItem =
                        Math.Max(1, (int)Math.Ceiling(quantidade));

                    for (int copia = 1; copia <= numeroEtiquetasItem; copia++)
                    {
                        volumeAtual++;

                        int itemId =
                            Convert.ToInt32(item["Id"]);

                        string codigoEtiqueta =
                            trk + "-" +
                            pedidoId.ToString("D6") + "-" +
                            itemId.ToString("D4") + "-" +
                            copia.ToString("D3");

                        etiquetas.Add(
                            new EtiquetaMercadoria
                            {
                                Codigo =
                                    codigoEtiqueta,

                                TRK =
                                    trk,

                                Pedido =
                                    "PED-" + pedidoId.ToString("D6"),

                                Guia =
                                    "GT-" + pedidoId.ToString("D6"),

                                Cliente =
                                    ObterTextoEtiqueta(dados, "Cliente"),

                                Expedidor =
                                    ObterTextoEtiqueta(dados, "Expedidor"),

                                MoradaExpedidor =
                                    expedidor,

                                Destinatario =
                                    ObterTextoEtiqueta(dados, "Destinatario"),

                                MoradaDestinatario =
                                    destinatario,

                                Descricao =
                                    ObterTextoEtiqueta(item, "Descricao"),

                                TipoEmbalagem =
                                    ObterTextoEtiqueta(item, "TipoEmbalagem"),

                                Peso =
                                    ObterDecimalNullableEtiqueta(item, "Peso"),

                                Volume =
                                    ObterDecimalNullableEtiqueta(item, "Volume"),

                                Notas =
                                    ObterTextoEtiqueta(item, "Notas"),

                                NumeroVolume =
                                    volumeAtual,

                                TotalVolumes =
                                    totalVolumes,

                                DataExpedicao =
                                    ObterDataNullableEtiqueta(
                                        dados,
                                        "DataExpedicao"),

                                JanelaHoraria =
                                    ObterTextoEtiqueta(
                                        dados,
                                        "JanelaHoraria")
                            });
                    }
                }
            }

            return etiquetas;
        }

        /// <summary>
        /// Returns the trimmed text of a column, or an empty string for a null row, a missing
        /// column or DBNull.
        /// </summary>
        private static string ObterTextoEtiqueta(
            DataRow linha,
            string coluna)
        {
            if (linha == null
                || !linha.Table.Columns.Contains(coluna)
                || linha[coluna] == DBNull.Value)
            {
                return string.Empty;
            }

            return Convert.ToString(
                    linha[coluna])
                .Trim();
        }

        /// <summary>
        /// Same as the nullable reader, but missing or unreadable values give 0.
        /// </summary>
        private static decimal ObterDecimalEtiqueta(
            DataRow linha,
            string coluna)
        {
            decimal? valor =
                ObterDecimalNullableEtiqueta(
                    linha,
                    coluna);

            return valor.HasValue
                ? valor.Value
                : 0;
        }

        /// <summary>
        /// Converts a column to decimal from the common numeric types, or parses its text with
        /// pt-PT and then the invariant culture. Returns null for a missing column, DBNull, blank
        /// text or unparseable text.
        /// </summary>
        private static decimal? ObterDecimalNullableEtiqueta(
            DataRow linha,
            string coluna)
        {
            if (linha == null
                || !linha.Table.Columns.Contains(coluna)
                || linha[coluna] == DBNull.Value)
            {
                return null;
            }

            object valor = linha[coluna];

            if (valor is decimal)
                return (decimal)valor;

            if (valor is double)
                return Convert.ToDecimal((double)valor);

            if (valor is float)
                return Convert.ToDecimal((float)valor);

            if (valor is int)
                return Convert.ToDecimal((int)valor);

            if (valor is long)
                return Convert.ToDecimal((long)valor);

            string texto =
                Convert.ToString(valor);

            if (string.IsNullOrWhiteSpace(texto))
                return null;

            decimal resultado;

            if (decimal.TryParse(
                texto,
                NumberStyles.Any,
                CultureInfo.GetCultureInfo("pt-PT"),
                out resultado))
            {
                return resultado;
            }

            if (decimal.TryParse(
                texto,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out resultado))
            {
                return resultado;
            }

            return null;
        }

        /// <summary>
        /// Returns the column as a DateTime, or null when the row, the column or the value is
        /// missing.
        /// </summary>
        private static DateTime? ObterDataNullableEtiqueta(
            DataRow linha,
            string coluna)
        {
            if (linha == null
                || !linha.Table.Columns.Contains(coluna)
                || linha[coluna] == DBNull.Value)
            {
                return null;
            }

            return Convert.ToDateTime(
                linha[coluna]);
        }

        /// <summary>
        /// Builds an address of up to two lines: the street, then the postal code and locality on
        /// one line separated by a space. Blank parts are left out, so street "M" with postal code
        /// "C" and no locality gives "M" and "C" on two lines.
        /// </summary>
        private static string JuntarMoradaEtiqueta(
            string morada,
            string codigoPostal,
            string localidade)
        {
            List<string> partes =
                new List<string>();

            if (!string.IsNullOrWhiteSpace(morada))
                partes.Add(morada.Trim());

            string codPostalLocalidade =
                ((codigoPostal ?? string.Empty).Trim() + " " +
                (localidade ?? string.Empty).Trim())
                .Trim();

            if (!string.IsNullOrWhiteSpace(codPostalLocalidade))
            {
                partes.Add(codPostalLocalidade);
            }

            return string.Join(
                "\n",
                partes);
        }

        /// <summary>
        /// Builds a two-column field/value table: one row per order field from the given row, then
        /// one row per line of the current goods list. Blank values show as "-".
        /// </summary>
        private DataTable CriarTabelaFichaPedido(DataRowView pedido)
        {
            DataTable tabela = new DataTable();
            tabela.Columns.Add("Campo");
            tabela.Columns.Add("Informação");

            AdicionarLinhaFicha(tabela, "N.º do Pedido", ObterValorDataRow(pedido, "Id"));
            AdicionarLinhaFicha(tabela, "Cliente", ObterValorDataRow(pedido, "Cliente"));
            AdicionarLinhaFicha(tabela, "Data do Pedido", ObterDataFormatada(pedido, "DataPedido"));
            AdicionarLinhaFicha(tabela, "Data de Expedição", ObterDataFormatada(pedido, "DataExpedicao"));
            AdicionarLinhaFicha(tabela, "Janela Horária", ObterValorDataRow(pedido, "JanelaHoraria"));
            AdicionarLinhaFicha(tabela, "Nome do Expedidor", ObterValorDataRow(pedido, "NomeExpedidor"));
            AdicionarLinhaFicha(tabela, "Morada do Expedidor", ObterValorDataRow(pedido, "MoradaExpedidor"));
            AdicionarLinhaFicha(tabela, "Código Postal do Expedidor", ObterValorDataRow(pedido, "CodigoPostalExpedidor"));
            AdicionarLinhaFicha(tabela, "Localidade do Expedidor", ObterValorDataRow(pedido, "LocalidadeExpedidor"));
            AdicionarLinhaFicha(tabela, "Nome do Destinatário", ObterValorDataRow(pedido, "NomeDestinatario"));
            AdicionarLinhaFicha(tabela, "Morada do Destinatário", ObterValorDataRow(pedido, "MoradaDestinatario"));
            AdicionarLinhaFicha(tabela, "Código Postal do Destinatário", ObterValorDataRow(pedido, "CodigoPostalDestinatario"));
            AdicionarLinhaFicha(tabela, "Localidade do Destinatário", ObterValorDataRow(pedido, "LocalidadeDestinatario"));
            AdicionarLinhaFicha(tabela, "Estado", ObterValorDataRow(pedido, "Estado"));
            AdicionarLinhaFicha(tabela, "Observações", ObterValorDataRow(pedido, "Observacoes"));

            int cont = 1;
            // Each goods line becomes one text row, numbered from 1: description, then quantity,
            // weight, dimensions, volume, packaging and notes, with "-" for missing values.
            foreach (MercadoriaPedido m in mercadorias)
            {
                string dados = m.Descricao +
                    " | Quantidade: " + m.Quantidade.ToString(CultureInfo.GetCultureInfo("pt-PT")) +
                    " | Peso: " + (m.Peso.HasValue ? m.Peso.Value.ToString(CultureInfo.GetCultureInfo("pt-PT")) : "-") +
                    " | Comprimento: " + (m.Comprimento.HasValue ? m.Comprimento.Value.ToString(CultureInfo.GetCultureInfo("pt-PT")) : "-") +
                    " | Largura: " + (m.Largura.HasValue ? m.Largura.Value.ToString(CultureInfo.GetCultureInfo("pt-PT")) : "-") +
                    " | Altura: " + (m.Altura.HasValue ? m.Altura.Value.ToString(CultureInfo.GetCultureInfo("pt-PT")) : "-") +
                    " | Volume: " + (m.Volume.HasValue ? m.Volume.Value.ToString(CultureInfo.GetCultureInfo("pt-PT")) : "-") +
                    " | Embalagem: " + (string.IsNullOrWhiteSpace(m.TipoEmbalagem) ? "-" : m.TipoEmbalagem) +
                    " | Notas: " + (string.IsNullOrWhiteSpace(m.Notas) ? "-" : m.Notas);
                AdicionarLinhaFicha(tabela, "Mercadoria " + cont, dados);
                cont++;
            }

            // An empty goods list gets a single placeholder row, so the table never ends without a
            // goods entry.
            if (mercadorias.Count == 0)
            {
                AdicionarLinhaFicha(tabela, "Mercadorias", "Sem mercadorias associadas.");
            }

            return tabela;
        }

        /// <summary>
        /// Adds one field/value row; blank information becomes "-".
        /// </summary>
        private void AdicionarLinhaFicha(DataTable tabela, string campo, string informacao)
        {
            DataRow linha = tabela.NewRow();
            linha["Campo"] = campo;
            linha["Informação"] = string.IsNullOrWhiteSpace(informacao) ? "-" : informacao;
            tabela.Rows.Add(linha);
        }

        /// <summary>
        /// Reformats a date column to dd/MM/yyyy. The text is parsed with the current culture. If
        /// it does not parse, the raw text is returned unchanged, so an empty value stays empty and
        /// later shows "-".
        /// </summary>
        private string ObterDataFormatada(DataRowView linha, string nomeColuna)
        {
            string valor = ObterValorDataRow(linha, nomeColuna);
            DateTime data;

            if (DateTime.TryParse(valor, out data))
            {
                return data.ToString("dd/MM/yyyy");
            }

            return valor;
        }

        // =====================================================
        // TARIFA DA ENTREGA
        // =====================================================

        private void CarregarTarifas()
        {
            // Loads only active tariffs, sorted by name, with the rates and IVA that fill the form
            // when one is chosen. A stored order whose tariff is inactive finds no matching item,
            // so its tariff combo stays empty.
            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    MySqlDataAdapter da = new MySqlDataAdapter(@"
                        SELECT
                            Id,
                            Nome,
                            ValorBase,
                            ValorKm,
                            ValorKg,
                            IvaPercentual
                        FROM Tarifas
                        WHERE Ativa = 1
                        ORDER BY Nome", conexao);

                    DataTable dt = new DataTable();
                    da.Fill(dt);
                    // The combo's SelectedValue is the tariff Id, which the save code stores in
                    // TarifaId.
                    cmbTarifa.ItemsSource = dt.DefaultView;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar as tarifas.\n\n" +
                    ex.Message + "\n\nExecute primeiro o script SQL incluído no pacote.",
                    "Tarifas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Fills the base, per-km and per-kg rates from the chosen tariff as pt-PT currency text
        /// with 2, 4 and 4 decimals; ValorKm 0.35 gives "0,3500 €". IVA is replaced only when the
        /// tariff defines one. The total is then recalculated without messages. With no tariff
        /// selected, the three rates become zero.
        /// </summary>
        private void cmbTarifa_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView tarifa = cmbTarifa.SelectedItem as DataRowView;

            if (tarifa == null)
            {
                txtValorBase.Text = FormatarMoeda(0m);
                txtValorKm.Text = FormatarMoeda(0m, 4);
                txtValorKg.Text = FormatarMoeda(0m, 4);
                return;
            }

            CultureInfo cultura = CultureInfo.GetCultureInfo("pt-PT");
            txtValorBase.Text = Convert.ToDecimal(tarifa["ValorBase"]).ToString("N2", cultura) + " €";
            txtValorKm.Text = Convert.ToDecimal(tarifa["ValorKm"]).ToString("N4", cultura) + " €";
            txtValorKg.Text = Convert.ToDecimal(tarifa["ValorKg"]).ToString("N4", cultura) + " €";

            if (tarifa["IvaPercentual"] != DBNull.Value)
            {
                txtIvaPercentual.Text = Convert.ToDecimal(tarifa["IvaPercentual"]).ToString("0.##", cultura);
            }

            decimal total;
            CalcularTarifa(out total, false);
        }

        /// <summary>
        /// Recalculates the total silently on each text change of the boxes it is attached to;
        /// invalid text shows no message here.
        /// </summary>
        private void Tarifa_TextChanged(object sender, TextChangedEventArgs e)
        {
            decimal total;
            CalcularTarifa(out total, false);
        }

        /// <summary>
        /// Runs the calculation with validation messages, and shows the total in a message only on
        /// success.
        /// </summary>
        private void btnCalcularTarifa_Click(object sender, RoutedEventArgs e)
        {
            decimal total;
            if (CalcularTarifa(out total, true))
            {
                MessageBox.Show(
                    "Tarifa calculada com sucesso.\n\nTotal: " + total.ToString("C2", CultureInfo.GetCultureInfo("pt-PT")),
                    "Tarifa da entrega",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Computes the delivery total from the eight tariff boxes and writes it to txtValorTotal;
        /// empty boxes count as 0. The subtotal is base + km × per-km rate + weight × per-kg rate +
        /// tolls. The discount is a percentage of the subtotal, and IVA applies to the discounted
        /// amount, which is floored at zero. With mostrarValidacao, each failure shows a message
        /// and focuses the field.
        /// </summary>
        private bool CalcularTarifa(out decimal valorTotal, bool mostrarValidacao)
        {
            valorTotal = 0m;

            if (txtValorTotal == null)
                return false;

            decimal distancia;
            decimal pesoFaturavel;
            decimal valorBase;
            decimal valorKm;
            decimal valorKg;
            decimal portagens;
            decimal desconto;
            decimal iva;

            // The first unreadable or negative box stops the reading. Only this failure resets the
            // shown total to zero; the checks below return false and leave the previous total in
            // place.
            if (!LerDecimalTarifa(txtDistanciaKm, "distância", mostrarValidacao, out distancia) ||
                !LerDecimalTarifa(txtPesoFaturavel, "peso faturável", mostrarValidacao, out pesoFaturavel) ||
                !LerDecimalTarifa(txtValorBase, "valor base", mostrarValidacao, out valorBase) ||
                !LerDecimalTarifa(txtValorKm, "valor por km", mostrarValidacao, out valorKm) ||
                !LerDecimalTarifa(txtValorKg, "valor por kg", mostrarValidacao, out valorKg) ||
                !LerDecimalTarifa(txtValorPortagens, "portagens", mostrarValidacao, out portagens) ||
                !LerDecimalTarifa(txtDescontoPercentual, "desconto", mostrarValidacao, out desconto) ||
                !LerDecimalTarifa(txtIvaPercentual, "IVA", mostrarValidacao, out iva))
            {
                txtValorTotal.Text = 0m.ToString("C2", CultureInfo.GetCultureInfo("pt-PT"));
                return false;
            }

            // A tariff must be selected even when all the rates were typed by hand.
            if (cmbTarifa.SelectedValue == null)
            {
                if (mostrarValidacao)
                {
                    MessageBox.Show("Selecione uma tarifa.", "Tarifa da entrega", MessageBoxButton.OK, MessageBoxImage.Warning);
                    cmbTarifa.Focus();
                }
                return false;
            }

            if (distancia <= 0)
            {
                if (mostrarValidacao)
                {
                    MessageBox.Show("A distância deve ser superior a zero.", "Tarifa da entrega", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtDistanciaKm.Focus();
                }
                return false;
            }

            // Percentages above 100 are rejected. A 100 % discount is allowed and gives a total of
            // 0.
            if (desconto > 100m || iva > 100m)
            {
                if (mostrarValidacao)
                {
                    MessageBox.Show("O desconto e o IVA não podem ser superiores a 100%.", "Tarifa da entrega", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }

            // Base 10, plus 100 km at 0,35 and 20 kg at 0,10, plus 3 of tolls gives 10 + 35 + 2 +
            // 3 = 50. A 10 % discount leaves 45, and 23 % IVA adds 10,35, for a total of 55,35.
            decimal subtotal = valorBase + (distancia * valorKm) + (pesoFaturavel * valorKg) + portagens;
            decimal valorDesconto = subtotal * desconto / 100m;
            decimal baseIva = Math.Max(0m, subtotal - valorDesconto);
            decimal valorIva = baseIva * iva / 100m;

            // Rounding happens only at the end, so the intermediate products keep full decimal
            // precision; 12,345 becomes 12,35.
            valorTotal = Math.Round(baseIva + valorIva, 2, MidpointRounding.AwayFromZero);
            txtValorTotal.Text = valorTotal.ToString("C2", CultureInfo.GetCultureInfo("pt-PT"));
            return true;
        }

        /// <summary>
        /// Reads one tariff box. A null or blank box gives 0 and succeeds. Unparseable or negative
        /// text fails, with an optional message naming the field.
        /// </summary>
        private bool LerDecimalTarifa(TextBox campo, string nome, bool mostrarValidacao, out decimal valor)
        {
            valor = 0m;

            if (campo == null || string.IsNullOrWhiteSpace(campo.Text))
            {
                return true;
            }

            if (!TentarConverterDecimalFlexivel(campo.Text, out valor) || valor < 0)
            {
                if (mostrarValidacao)
                {
                    MessageBox.Show("Digite um valor válido para " + nome + ".", "Tarifa da entrega", MessageBoxButton.OK, MessageBoxImage.Warning);
                    campo.Focus();
                }
                return false;
            }

            return true;
        }

        private void AdicionarParametrosTarifaEdicao(MySqlCommand cmd)
        {
            // Sem tarifa selecionada, a edição mantém os valores atuais do pedido:
            // os parâmetros ficam nulos e o COALESCE do UPDATE preserva as colunas.
            if (cmbTarifa.SelectedValue != null)
            {
                AdicionarParametrosTarifa(cmd);
                return;
            }

            cmd.Parameters.AddWithValue("@TarifaId", DBNull.Value);
            cmd.Parameters.AddWithValue("@DistanciaKm", DBNull.Value);
            cmd.Parameters.AddWithValue("@PesoFaturavel", DBNull.Value);
            cmd.Parameters.AddWithValue("@ValorBase", DBNull.Value);
            cmd.Parameters.AddWithValue("@ValorKm", DBNull.Value);
            cmd.Parameters.AddWithValue("@ValorKg", DBNull.Value);
            cmd.Parameters.AddWithValue("@ValorPortagens", DBNull.Value);
            cmd.Parameters.AddWithValue("@DescontoPercentual", DBNull.Value);
            cmd.Parameters.AddWithValue("@IvaPercentual", DBNull.Value);
            cmd.Parameters.AddWithValue("@ValorTotal", DBNull.Value);
        }

        /// <summary>
        /// Adds the ten tariff parameters used by both the INSERT and the UPDATE. It first
        /// recalculates with messages and throws InvalidOperationException on failure; the callers'
        /// transaction handlers turn that into a rollback. Each box is then parsed again, and a
        /// blank box gives 0, the value TentarConverterDecimalFlexivel leaves on failure.
        /// </summary>
        private void AdicionarParametrosTarifa(MySqlCommand cmd)
        {
            decimal valorTotal;

            if (!CalcularTarifa(out valorTotal, true))
            {
                throw new InvalidOperationException("Não foi possível calcular a tarifa da entrega.");
            }

            decimal distancia;
            TentarConverterDecimalFlexivel(txtDistanciaKm.Text, out distancia);

            decimal pesoFaturavel;
            TentarConverterDecimalFlexivel(txtPesoFaturavel.Text, out pesoFaturavel);

            decimal valorBase;
            TentarConverterDecimalFlexivel(txtValorBase.Text, out valorBase);

            decimal valorKm;
            TentarConverterDecimalFlexivel(txtValorKm.Text, out valorKm);

            decimal valorKg;
            TentarConverterDecimalFlexivel(txtValorKg.Text, out valorKg);

            decimal valorPortagens;
            TentarConverterDecimalFlexivel(txtValorPortagens.Text, out valorPortagens);

            decimal desconto;
            TentarConverterDecimalFlexivel(txtDescontoPercentual.Text, out desconto);

            decimal iva;
            TentarConverterDecimalFlexivel(txtIvaPercentual.Text, out iva);

            // @ValorTotal is the freshly calculated total, not the text shown in the box.
            cmd.Parameters.AddWithValue("@TarifaId", Convert.ToInt32(cmbTarifa.SelectedValue));
            cmd.Parameters.AddWithValue("@DistanciaKm", distancia);
            cmd.Parameters.AddWithValue("@PesoFaturavel", pesoFaturavel);
            cmd.Parameters.AddWithValue("@ValorBase", valorBase);
            cmd.Parameters.AddWithValue("@ValorKm", valorKm);
            cmd.Parameters.AddWithValue("@ValorKg", valorKg);
            cmd.Parameters.AddWithValue("@ValorPortagens", valorPortagens);
            cmd.Parameters.AddWithValue("@DescontoPercentual", desconto);
            cmd.Parameters.AddWithValue("@IvaPercentual", iva);
            cmd.Parameters.AddWithValue("@ValorTotal", valorTotal);
        }

        /// <summary>
        /// Formats a value as pt-PT number text with the given number of decimals and a trailing "
        /// €": 12.5 gives "12,50 €", or "12,5000 €" with 4 decimals. The result parses back through
        /// TentarConverterDecimalFlexivel, which removes the symbol and the spaces.
        /// </summary>
        private static string FormatarMoeda(decimal valor, int casasDecimais = 2)
        {
            string formato = casasDecimais == 2 ? "N2" : "N" + casasDecimais.ToString();
            return valor.ToString(formato, CultureInfo.GetCultureInfo("pt-PT")) + " €";
        }

        /// <summary>
        /// Text that does not parse is left as typed, so CalcularTarifa can still reject it with a
        /// message.
        /// </summary>
        private void CampoMonetario_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox campo = sender as TextBox;
            decimal valor;
            if (campo != null && TentarConverterDecimalFlexivel(campo.Text, out valor))
                campo.Text = FormatarMoeda(valor);
        }

        /// <summary>
        /// Formats a number as pt-PT text with up to four decimals and no trailing zeros: 12.5000
        /// gives "12,5". A missing value gives "0".
        /// </summary>
        private string ObterDecimalFormatado(DataRowView linha, string coluna)
        {
            return ObterDecimalLinha(linha, coluna).ToString("0.####", CultureInfo.GetCultureInfo("pt-PT"));
        }

        /// <summary>
        /// Returns the column as a decimal, or 0 for a missing column or DBNull.
        /// </summary>
        private decimal ObterDecimalLinha(DataRowView linha, string coluna)
        {
            if (linha == null || linha.DataView == null || linha.DataView.Table == null
                || !linha.DataView.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
            {
                return 0m;
            }

            return Convert.ToDecimal(linha[coluna]);
        }

        /// <summary>
        /// Recomputes the goods totals: the number of lines, the summed weight and the summed
        /// volume. Each line is counted once, whatever its quantity, so weights 2,5 and 4 give
        /// "6,5". The summed weight also overwrites the billable weight box, and the tariff total
        /// is recalculated silently.
        /// </summary>
        private void AtualizarTotaisMercadorias()
        {
            decimal pesoTotal = 0;
            decimal volumeTotal = 0;

            foreach (MercadoriaPedido m in mercadorias)
            {
                pesoTotal += m.Peso ?? 0;
                volumeTotal += m.Volume ?? 0;
            }

            CultureInfo culturaPT =
                CultureInfo.GetCultureInfo("pt-PT");

            txtTotalLinhas.Text =
                mercadorias.Count.ToString(
                    culturaPT);

            txtPesoTotal.Text =
                pesoTotal.ToString(
                    "0.##",
                    culturaPT);

            txtVolumeTotal.Text =
                volumeTotal.ToString(
                    "0.##",
                    culturaPT);

            if (txtPesoFaturavel != null)
                txtPesoFaturavel.Text =
                    pesoTotal.ToString("0.##", culturaPT);

            decimal tarifaTotal;
            CalcularTarifa(out tarifaTotal, false);
        }

        /// <summary>
        /// Reads an optional non-negative number. A blank box gives null and succeeds. Invalid or
        /// negative text shows "Digite um … válido." with the field name, focuses the control and
        /// fails.
        /// </summary>
        bool TentarConverterDecimalOpcional(
            string texto,
            string nomeCampo,
            System.Windows.Controls.Control controlo,
            out decimal? valor)
        {
            valor = null;

            if (string.IsNullOrWhiteSpace(texto))
                return true;

            decimal valorConvertido;

            if (!TentarConverterDecimal(
                    texto,
                    out valorConvertido)
                || valorConvertido < 0)
            {
                MessageBox.Show(
                    "Digite um " + nomeCampo + " válido.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                controlo.Focus();
                return false;
            }

            valor = valorConvertido;
            return true;
        }

        /// <summary>
        /// Parses with NumberStyles.Any, first with pt-PT and then with the invariant culture; on
        /// failure valor is 0. Unlike TentarConverterDecimalFlexivel, it does not remove symbols or
        /// spaces itself first.
        /// </summary>
        bool TentarConverterDecimal(
            string texto,
            out decimal valor)
        {
            if (decimal.TryParse(
                texto,
                NumberStyles.Any,
                CultureInfo.GetCultureInfo("pt-PT"),
                out valor))
            {
                return true;
            }

            if (decimal.TryParse(
                texto,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out valor))
            {
                return true;
            }

            valor = 0;
            return false;
        }

        /// <summary>
        /// Returns the column text through ToString, or an empty string for a missing column or
        /// DBNull. Unlike ObterValorCliente, it does not trim.
        /// </summary>
        string ObterValorDataRow(
            DataRowView linha,
            string nomeColuna)
        {
            if (linha == null
                || linha.DataView == null
                || linha.DataView.Table == null
                || !linha.DataView.Table.Columns.Contains(nomeColuna)
                || linha[nomeColuna] == DBNull.Value)
            {
                return string.Empty;
            }

            return linha[nomeColuna].ToString();
        }

        /// <summary>
        /// Devolve o cliente atualmente carregado na ficha do pedido.
        /// </summary>
        private string ObterNomeClienteSelecionado()
        {
            // Name of the selected client row, or an empty string when none is selected; the audit
            // texts use it.
            DataRowView cliente =
                cmbCliente.SelectedItem as DataRowView;

            if (cliente == null)
                return string.Empty;

            return cliente["Nome"].ToString();
        }

        /// <summary>
        /// A right click selects the row under the mouse before the context menu acts, so the menu
        /// actions use that row. The code walks up the visual tree from the clicked element to its
        /// DataGridRow; clicks outside any row change nothing.
        /// </summary>
        private void gridPedidos_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject origem = e.OriginalSource as DependencyObject;
            while (origem != null && !(origem is DataGridRow))
            {
                origem = VisualTreeHelper.GetParent(origem);
            }

            DataGridRow linha = origem as DataGridRow;
            if (linha != null)
            {
                linha.IsSelected = true;
                // Setting the selection raises gridPedidos_SelectionChanged, which loads the row's
                // data and sets pedidoSelecionadoId.
                gridPedidos.SelectedItem = linha.Item;
                gridPedidos.Focus();
            }
        }

        /// <summary>
        /// In list mode, a double-click opens the selected row in the separate form; in form mode
        /// it is ignored.
        /// </summary>
        private void gridPedidos_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (modoFichaSeparada)
            {
                return;
            }

            DataRowView linha = gridPedidos.SelectedItem as DataRowView;
            if (linha == null) return;

            AbrirFichaSeparada(Convert.ToInt32(linha["Id"]));
        }

        // =====================================================
        // MENU CONTEXTUAL: MODIFICAR / IMPRIMIR / GUARDAR
        // =====================================================

        private void MenuModificarPedido_Click(object sender, RoutedEventArgs e)
        {
            // In list mode this opens the form, like Editar. In form mode it only checks the
            // permission and the selection, then puts the focus on the client combo, since the
            // order is already loaded for editing.
            if (!modoFichaSeparada)
            {
                if (pedidoSelecionadoId == null)
                {
                    MessageBox.Show(
                        "Selecione um pedido para modificar.",
                        "Pedidos",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                AbrirFichaSeparada(pedidoSelecionadoId.Value);
                return;
            }

            if (!VerificarPermissao(
                Sessao.PermPedidosEditar,
                "Não tem permissão para modificar pedidos."))
            {
                return;
            }

            if (pedidoSelecionadoId == null)
            {
                MessageBox.Show("Selecione um pedido para modificar.", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            cmbCliente.Focus();
        }

        private void MenuImprimirPedido_Click(object sender, RoutedEventArgs e)
        {
            // Same as the print button: opens the transport guide for the selected order.
            btnImprimirFicha_Click(sender, e);
        }

        private void MenuGuardarPedido_Click(object sender, RoutedEventArgs e)
        {
            // An order with an id goes to the Editar handler, otherwise to Salvar; each handler
            // checks its own permission. In list mode the Editar handler only opens the form.
            if (pedidoSelecionadoId != null)
                btnEditar_Click(sender, e);
            else
                btnSalvar_Click(sender, e);
        }

        private void MenuAlterarValorPedido_Click(object sender, RoutedEventArgs e)
        {
            // Changes only the stored total of the order selected in the grid, after checking the
            // edit permission. Both a grid row and a selected id are required.
            if (!VerificarPermissao(
                Sessao.PermPedidosEditar,
                "Não tem permissão para alterar o valor dos pedidos."))
            {
                return;
            }

            DataRowView linha = gridPedidos.SelectedItem as DataRowView;

            if (linha == null || pedidoSelecionadoId == null)
            {
                MessageBox.Show(
                    "Selecione um pedido para alterar o valor.",
                    "Pedidos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The current total is taken from the grid row, not from the form.
            decimal valorAtual = ObterDecimalLinha(linha, "ValorTotal");
            AbrirJanelaAlterarValor(pedidoSelecionadoId.Value, valorAtual);
        }

        /// <summary>
        /// Builds a small modal dialog in code to enter a new total and a required reason. Guardar
        /// validates both, updates only ValorTotal of the order, and logs the old value, the new
        /// value and the reason. It then closes the dialog, reloads the list and reselects the
        /// order. Cancelar, or Esc through IsCancel, closes without changes.
        /// </summary>
        private void AbrirJanelaAlterarValor(int pedidoId, decimal valorAtual)
        {
            Window janela = new Window
            {
                Title = "Alterar valor do pedido",
                Width = 430,
                Height = 285,
                MinWidth = 400,
                MinHeight = 260,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(243, 244, 246))
            };

            Grid grid = new Grid { Margin = new Thickness(18) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock titulo = new TextBlock
            {
                Text = "Alterar valor do pedido Nº " + pedidoId,
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0,0,0,14)
            };

            TextBlock infoAtual = new TextBlock
            {
                Text = "Valor atual: " + valorAtual.ToString("C2", CultureInfo.GetCultureInfo("pt-PT")),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0,0,0,10)
            };

            TextBlock lblNovoValor = new TextBlock { Text = "Novo valor:", Margin = new Thickness(0,0,0,3) };
            // The box starts with the current value in pt-PT with two decimals, such as "55,35".
            TextBox txtNovoValor = new TextBox
            {
                Text = valorAtual.ToString("0.00", CultureInfo.GetCultureInfo("pt-PT")),
                Height = 32,
                Margin = new Thickness(0,0,0,9)
            };

            TextBlock lblMotivo = new TextBlock { Text = "Motivo da alteração:", Margin = new Thickness(0,0,0,3) };
            TextBox txtMotivo = new TextBox
            {
                Height = 52,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Thickness(5)
            };

            StackPanel botoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0,12,0,0)
            };

            Button btnCancelar = new Button { Content = "Cancelar", Width = 85, IsCancel = true };
            Button btnGuardar = new Button
            {
                Content = "Guardar",
                Width = 90,
                Background = new SolidColorBrush(Color.FromRgb(22,163,74)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold
            };

            btnGuardar.Click += delegate
            {
                decimal novoValor;
                // Accepts the same flexible formats as the tariff boxes, so "55,35 €" also works;
                // negative values are rejected.
                if (!TentarConverterDecimalFlexivel(txtNovoValor.Text, out novoValor) || novoValor < 0)
                {
                    MessageBox.Show("Introduza um valor válido.", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtNovoValor.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(txtMotivo.Text))
                {
                    MessageBox.Show("Indique o motivo da alteração.", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtMotivo.Focus();
                    return;
                }

                try
                {
                    // A single statement without a transaction. The rest of the order, including
                    // the tariff fields, is left as stored, so the saved total can differ from
                    // what the tariff would calculate.
                    using (MySqlConnection conexao = Conexao.Abrir())
                    using (MySqlCommand cmd = new MySqlCommand(
                        "UPDATE Pedidos SET ValorTotal = @ValorTotal WHERE Id = @Id",
                        conexao))
                    {
                        cmd.Parameters.AddWithValue("@ValorTotal", novoValor);
                        cmd.Parameters.AddWithValue("@Id", pedidoId);
                        cmd.ExecuteNonQuery();
                    }

                    AuditoriaService.Registar(
                        "Pedidos",
                        "ALTERAR VALOR",
                        "Pedido ID " + pedidoId +
                        " | Valor anterior: " + valorAtual.ToString("C2", CultureInfo.GetCultureInfo("pt-PT")) +
                        " | Novo valor: " + novoValor.ToString("C2", CultureInfo.GetCultureInfo("pt-PT")) +
                        " | Motivo: " + txtMotivo.Text.Trim());

                    // The list is reloaded after the dialog closes, and RestaurarPedidoSelecionado
                    // keeps the order selected while it is still visible.
                    janela.DialogResult = true;
                    janela.Close();
                    CarregarPedidos();
                    RestaurarPedidoSelecionado(pedidoId);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Não foi possível alterar o valor.\n\n" + ex.Message,
                        "Pedidos", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnGuardar);

            Grid.SetRow(titulo, 0);
            Grid.SetRow(infoAtual, 1);
            Grid.SetRow(lblNovoValor, 2);
            Grid.SetRow(txtNovoValor, 3);
            Grid.SetRow(lblMotivo, 4);
            Grid.SetRow(txtMotivo, 5);

            grid.Children.Add(titulo);
            grid.Children.Add(infoAtual);
            grid.Children.Add(lblNovoValor);
            grid.Children.Add(txtNovoValor);
            grid.Children.Add(lblMotivo);
            grid.Children.Add(txtMotivo);

            // The buttons are docked at the bottom and added before the grid, so the grid, as the
            // DockPanel's last child, fills the remaining space.
            DockPanel painel = new DockPanel();
            DockPanel.SetDock(botoes, Dock.Bottom);
            painel.Children.Add(botoes);
            painel.Children.Add(grid);
            janela.Content = painel;
            janela.ShowDialog();
        }

        /// <summary>
        /// Opens the separate form for the given row; a null row is ignored.
        /// </summary>
        private void AbrirFichaCompletaPedido(DataRowView linha)
        {
            if (linha == null) return;
            AbrirFichaSeparada(Convert.ToInt32(linha["Id"]));
        }

        /// <summary>
        /// Builds a white rounded card with a title and one wrapped line per entry; blank entries
        /// show as "—".
        /// </summary>
        private Border CriarCartaoDetalhe(string titulo, string[] linhas)
        {
            StackPanel painel = new StackPanel();
            painel.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0,0,0,6)
            });

            foreach (string item in linhas)
            {
                painel.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(item) ? "—" : item,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0,1,0,1)
                });
            }

            return new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Margin = new Thickness(0,0,0,9),
                Child = painel
            };
        }

        /// <summary>
        /// Formats a date column as dd/MM/yyyy, or "—" when the column or value is missing.
        /// </summary>
        private string ObterDataDetalhe(DataRowView linha, string coluna)
        {
            if (linha == null || linha.DataView == null || linha.DataView.Table == null
                || !linha.DataView.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
                return "—";

            return Convert.ToDateTime(linha[coluna]).ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Formats a decimal column as pt-PT currency; a missing value shows as zero.
        /// </summary>
        private string ObterMoedaDetalhe(DataRowView linha, string coluna)
        {
            return ObterDecimalLinha(linha, coluna).ToString("C2", CultureInfo.GetCultureInfo("pt-PT"));
        }

        /// <summary>
        /// Turns blank text into DBNull so the database stores NULL, and trims any other text.
        /// </summary>
        private object ValorOuDBNull(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return DBNull.Value;

            return valor.Trim();
        }
    }
}
