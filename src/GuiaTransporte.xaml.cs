/*
 * Loads one transport order and its goods lines from MySQL into a WPF window. The user can edit
 * the guide fields and the goods grid, save them back in one transaction, and export a PDF that
 * carries a QR code and a Code 128 barcode. The constructor binds the shared goods collection to
 * the grid and calls CarregarDadosPedido. That method fills the text boxes and private fields,
 * stores a generated guide number when the order has none, loads the goods on the same connection
 * and draws the codes. Saving and PDF export both validate first, commit pending grid edits and
 * then read the same text boxes, fields and collection. Successful loads, saves and exports, and
 * the exceptions caught around them, are recorded through AuditoriaService.
 */
using ClosedXML.Excel;
using MySqlConnector;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Transportadora_1
{
    public partial class GuiaTransporte : Window
    {
        /// <summary>
        /// Key of the order this window edits, used in every query and update. It also forms the
        /// zero-padded tail of a generated guide number.
        /// </summary>
        private readonly int pedidoId;
        /// <summary>
        /// One goods list shared by the grid (as its ItemsSource), validation, the save loop and
        /// both table builders. Because the grid is bound to this same instance, grid edits change
        /// the MercadoriaGuia objects that btnGuardar_Click writes back.
        /// </summary>
        private readonly ObservableCollection<MercadoriaGuia> mercadoriasGuia;

        /// <summary>
        /// Sender and recipient names and addresses, the client name and TRK, and the order notes
        /// are held in fields rather than editable boxes. The save UPDATE never writes them, so
        /// they only feed the on-screen codes, the PDF and the field table.
        /// </summary>
        private string nomeExpedidor;
        private string moradaExpedidor;
        private string nomeDestinatario;
        private string moradaDestinatario;
        private string nomeCliente;
        private string clienteTRK;
        private string observacoesPedido;
        /// <summary>
        /// InitializeComponent runs first so the named controls exist. The grid is bound before
        /// loading so rows appear as they are added. Today's load date stays in place only when
        /// loading fails or returns before the dates are read.
        /// </summary>
        public GuiaTransporte(int pedidoId)
        {
            InitializeComponent();

            this.pedidoId = pedidoId;

            mercadoriasGuia =
                new ObservableCollection<MercadoriaGuia>();

            gridMercadoriasGuia.ItemsSource = mercadoriasGuia;

            dtDataCarga.SelectedDate = DateTime.Today;

            CarregarDadosPedido();
        }

        private void CarregarDadosPedido()
        {
            // Clearing first stops a repeated load from appending a second copy of every goods
            // line.
            mercadoriasGuia.Clear();

            try
            {
                // One connection serves the order query, then the goods query. The automatic
                // guide-number save opens its own connection.
                using (MySqlConnection conexao = Conexao.Abrir())
                {
                    string sql =
                        @"
                        SELECT
                            P.Id,
                            P.NumeroGuia,
                            P.Servico,
                            P.Rota,
                            P.Referencia,
                            P.PortesCobranca,
                            P.NIFExpedidor,
                            P.TelefoneExpedidor,
                            P.NIFDestinatario,
                            P.TelefoneDestinatario,
                            P.DataCarga,
                            P.DataDescarga,
                            P.DataExpedicao,
                            P.NomeExpedidor,
                            P.MoradaExpedidor,
                            P.NomeDestinatario,
                            P.MoradaDestinatario,
                            P.Observacoes,
                            C.Nome AS Cliente,
                            C.TRK AS ClienteTRK,
                            C.Documento AS ClienteNIF,
                            C.Telefone AS ClienteTelefone
                        FROM Pedidos P
                        INNER JOIN Clientes C
                            ON C.Id = P.ClienteId
                        WHERE P.Id = @PedidoId;";

                    using (MySqlCommand cmd =
                        new MySqlCommand(sql, conexao))
                    {
                        // The order id goes in as a typed Int32 parameter, not as text spliced
                        // into the SQL.
                        cmd.Parameters.Add(
                            "@PedidoId",
                            MySqlDbType.Int32).Value = pedidoId;

                        using (MySqlDataReader r =
                            cmd.ExecuteReader())
                        {
                            // When the order is missing, the method returns before the goods load
                            // and before the ABRIR audit, and the window closes from Loaded, once
                            // the caller has shown it.
                            if (!r.Read())
                            {
                                MessageBox.Show(
                                    "O pedido selecionado não foi encontrado.",
                                    "Guia de Transporte",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);

                                Loaded += (s, e) => Close();
                                return;
                            }

                            // When the stored guide number is blank, a number is generated and
                            // persisted at once, so the number shown matches what the database
                            // holds even if the user never presses save.
                            txtNumeroGuia.Text =
                                ObterTexto(r, "NumeroGuia");

                            if (string.IsNullOrWhiteSpace(
                                    txtNumeroGuia.Text))
                            {
                                txtNumeroGuia.Text =
                                    GerarNumeroGuia();

                                GuardarNumeroGuiaAutomaticamente(
                                    txtNumeroGuia.Text);
                            }

                            txtServico.Text =
                                ObterTexto(r, "Servico");

                            txtRota.Text =
                                ObterTexto(r, "Rota");

                            txtReferencia.Text =
                                ObterTexto(r, "Referencia");

                            txtPortesCobranca.Text =
                                ObterTexto(r, "PortesCobranca");

                            // A blank charge field is shown as "N/A". ValorOuDBNull turns only
                            // blank text into NULL, so saving without touching this box stores the
                            // literal "N/A".
                            if (string.IsNullOrWhiteSpace(
                                    txtPortesCobranca.Text))
                            {
                                txtPortesCobranca.Text =
                                    "N/A";
                            }

                            txtNIFExpedidor.Text =
                                ObterTexto(r, "NIFExpedidor");

                            txtTelefoneExpedidor.Text =
                                ObterTexto(r, "TelefoneExpedidor");

                            txtNIFDestinatario.Text =
                                ObterTexto(r, "NIFDestinatario");

                            txtTelefoneDestinatario.Text =
                                ObterTexto(r, "TelefoneDestinatario");

                            // These values come from the order row and stay out of the editable
                            // boxes. Later edits in the window cannot change them.
                            nomeExpedidor =
                                ObterTexto(r, "NomeExpedidor");

                            moradaExpedidor =
                                ObterTexto(r, "MoradaExpedidor");

                            nomeDestinatario =
                                ObterTexto(r, "NomeDestinatario");

                            moradaDestinatario =
                                ObterTexto(r, "MoradaDestinatario");

                            nomeCliente =
                                ObterTexto(r, "Cliente");

                            clienteTRK =
                                ObterTexto(r, "ClienteTRK");

                            // When the order has no NIF or phone of its own, the client's values
                            // are shown instead. Saving writes the text boxes, so after a save
                            // those client values become the order's stored values.
                            if (string.IsNullOrWhiteSpace(
                                    txtNIFExpedidor.Text))
                            {
                                txtNIFExpedidor.Text =
                                    ObterTexto(r, "ClienteNIF");
                            }

                            if (string.IsNullOrWhiteSpace(
                                    txtTelefoneExpedidor.Text))
                            {
                                txtTelefoneExpedidor.Text =
                                    ObterTexto(r, "ClienteTelefone");
                            }

                            observacoesPedido =
                                ObterTexto(r, "Observacoes");

                            // The load date falls back in three steps. Example: DataCarga is NULL
                            // and DataExpedicao is set, so the picker shows DataExpedicao; with
                            // both NULL it shows today.
                            if (!(r["DataCarga"] is DBNull))
                            {
                                dtDataCarga.SelectedDate =
                                    Convert.ToDateTime(
                                        r["DataCarga"]);
                            }
                            else if (!(r["DataExpedicao"] is DBNull))
                            {
                                dtDataCarga.SelectedDate =
                                    Convert.ToDateTime(
                                        r["DataExpedicao"]);
                            }
                            else
                            {
                                dtDataCarga.SelectedDate =
                                    DateTime.Today;
                            }

                            // An unload date is optional here; ValidarDados does not require it
                            // and the save sends NULL when it is empty.
                            if (!(r["DataDescarga"] is DBNull))
                            {
                                dtDataDescarga.SelectedDate =
                                    Convert.ToDateTime(
                                        r["DataDescarga"]);
                            }
                            else
                            {
                                dtDataDescarga.SelectedDate =
                                    null;
                            }
                        }
                    }

                    // This runs only after the first reader's using block has closed, because
                    // MySqlConnector allows one open reader per connection. The codes are redrawn
                    // afterwards so they use the client, number and date just loaded.
                    CarregarMercadoriasGuia(conexao);
                    AtualizarIdentificacaoVisual();
                }

                // The ABRIR record is written only after the connection has closed and every load
                // step has succeeded.
                AuditoriaService.Registar(
                    "Guia Transporte",
                    "ABRIR",
                    "Carregou a Guia de Transporte do pedido ID " +
                    pedidoId + ".");
            }
            catch (Exception ex)
            {
                // Any failure in the queries, number generation, goods loading or code drawing
                // lands here. The window stays open showing whatever was filled before the
                // exception.
                AuditoriaService.Registar(
                    "Guia Transporte",
                    "ERRO CARREGAR",
                    "Erro ao carregar a guia do pedido ID " +
                    pedidoId + ": " + ex.Message);

                MessageBox.Show(
                    "Não foi possível carregar os dados da guia.\n\n" +
                    ex.Message,
                    "Guia de Transporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the goods lines of this order in Id order, so grid order is stable and matches the
        /// "Mercadoria 1..n" numbering in CriarTabelaGuia. Id and Quantidade are converted without
        /// a DBNull check. The five measures go through ObterDecimalNullable and may be null.
        /// </summary>
        private void CarregarMercadoriasGuia(
            MySqlConnection conexao)
        {
            string sql =
                @"
                SELECT
                    Id,
                    Quantidade,
                    TipoEmbalagem,
                    Descricao,
                    Peso,
                    Comprimento,
                    Largura,
                    Altura,
                    Volume,
                    Notas
                FROM PedidoMercadorias
                WHERE PedidoId = @PedidoId
                ORDER BY Id;";

            using (MySqlCommand cmd =
                new MySqlCommand(sql, conexao))
            {
                cmd.Parameters.Add(
                    "@PedidoId",
                    MySqlDbType.Int32).Value = pedidoId;

                using (MySqlDataReader r =
                    cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        MercadoriaGuia item =
                            new MercadoriaGuia
                            {
                                Id =
                                    Convert.ToInt32(r["Id"]),

                                Quantidade =
                                    Convert.ToDecimal(
                                        r["Quantidade"]),

                                TipoEmbalagem =
                                    ObterTexto(
                                        r,
                                        "TipoEmbalagem"),

                                Descricao =
                                    ObterTexto(
                                        r,
                                        "Descricao"),

                                Peso =
                                    ObterDecimalNullable(
                                        r,
                                        "Peso"),

                                Comprimento =
                                    ObterDecimalNullable(
                                        r,
                                        "Comprimento"),

                                Largura =
                                    ObterDecimalNullable(
                                        r,
                                        "Largura"),

                                Altura =
                                    ObterDecimalNullable(
                                        r,
                                        "Altura"),

                                Volume =
                                    ObterDecimalNullable(
                                        r,
                                        "Volume"),

                                Notas =
                                    ObterTexto(
                                        r,
                                        "Notas")
                            };

                        mercadoriasGuia.Add(item);
                    }
                }
            }
        }

        private void btnCancelar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Closes without saving; edits made since the last save are not written.
            Close();
        }

        private void btnGuardar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Validation runs before any grid commit or database work, so a rejected save changes
            // nothing.
            if (!ValidarDados())
                return;

            // Committing the open cell and then the row pushes an edit still in progress into its
            // bound MercadoriaGuia before the save loop reads the collection.
            gridMercadoriasGuia.CommitEdit(
                DataGridEditingUnit.Cell,
                true);

            gridMercadoriasGuia.CommitEdit(
                DataGridEditingUnit.Row,
                true);

            // The button stays disabled while saving so a second click cannot start a parallel
            // save. The finally block re-enables it after success or failure.
            btnGuardar.IsEnabled =
                false;

            try
            {
                // The order update and all goods updates share one transaction, so they are
                // committed together or not at all.
                using (MySqlConnection conexao =
                       Conexao.Abrir())
                using (MySqlTransaction transacao =
                       conexao.BeginTransaction())
                {
                    try
                    {
                        // Only these order columns are updated; names, addresses and notes shown
                        // in the window keep their stored values.
                        string sqlPedido =
                            @"
                            UPDATE Pedidos
                            SET
                                NumeroGuia = @NumeroGuia,
                                Servico = @Servico,
                                Rota = @Rota,
                                Referencia = @Referencia,
                                PortesCobranca = @PortesCobranca,
                                NIFExpedidor = @NIFExpedidor,
                                TelefoneExpedidor = @TelefoneExpedidor,
                                NIFDestinatario = @NIFDestinatario,
                                TelefoneDestinatario = @TelefoneDestinatario,
                                DataCarga = @DataCarga,
                                DataDescarga = @DataDescarga
                            WHERE Id = @PedidoId;";

                        using (MySqlCommand cmd =
                            new MySqlCommand(
                                sqlPedido,
                                conexao,
                                transacao))
                        {
                            cmd.Parameters.Add(
                                "@PedidoId",
                                MySqlDbType.Int32).Value = pedidoId;

                            // The guide number is sent as trimmed text rather than through
                            // ValorOuDBNull. ValidarDados has already rejected a blank number, so
                            // it is never NULL here.
                            cmd.Parameters.Add(
                                "@NumeroGuia",
                                MySqlDbType.VarChar,
                                30).Value =
                                    txtNumeroGuia.Text.Trim();

                            cmd.Parameters.Add(
                                "@Servico",
                                MySqlDbType.VarChar,
                                100).Value =
                                    ValorOuDBNull(txtServico.Text);

                            cmd.Parameters.Add(
                                "@Rota",
                                MySqlDbType.VarChar,
                                150).Value =
                                    ValorOuDBNull(txtRota.Text);

                            cmd.Parameters.Add(
                                "@Referencia",
                                MySqlDbType.VarChar,
                                100).Value =
                                    ValorOuDBNull(txtReferencia.Text);

                            cmd.Parameters.Add(
                                "@PortesCobranca",
                                MySqlDbType.VarChar,
                                100).Value =
                                    ValorOuDBNull(
                                        txtPortesCobranca.Text);

                            cmd.Parameters.Add(
                                "@NIFExpedidor",
                                MySqlDbType.VarChar,
                                20).Value =
                                    ValorOuDBNull(
                                        txtNIFExpedidor.Text);

                            cmd.Parameters.Add(
                                "@TelefoneExpedidor",
                                MySqlDbType.VarChar,
                                30).Value =
                                    ValorOuDBNull(
                                        txtTelefoneExpedidor.Text);

                            cmd.Parameters.Add(
                                "@NIFDestinatario",
                                MySqlDbType.VarChar,
                                20).Value =
                                    ValorOuDBNull(
                                        txtNIFDestinatario.Text);

                            cmd.Parameters.Add(
                                "@TelefoneDestinatario",
                                MySqlDbType.VarChar,
                                30).Value =
                                    ValorOuDBNull(
                                        txtTelefoneDestinatario.Text);

                            // ValidarDados guarantees a load date at this point. The unload date
                            // may still be empty and is then sent as DBNull.
                            cmd.Parameters.Add(
                                "@DataCarga",
                                MySqlDbType.DateTime).Value =
                                    dtDataCarga.SelectedDate
                                        .HasValue
                                            ? dtDataCarga.SelectedDate.Value
                                            : (object)DBNull.Value;

                            cmd.Parameters.Add(
                                "@DataDescarga",
                                MySqlDbType.DateTime).Value =
                                    dtDataDescarga.SelectedDate
                                        .HasValue
                                            ? dtDataDescarga.SelectedDate.Value
                                            : (object)DBNull.Value;

                            cmd.ExecuteNonQuery();
                        }

                        // The loop only updates existing rows; it never inserts or deletes.
                        // Matching on both Id and PedidoId means an item whose Id has no row under
                        // this order changes nothing and raises no error.
                        foreach (MercadoriaGuia item
                                 in mercadoriasGuia)
                        {
                            string sqlMercadoria =
                                @"
                                UPDATE PedidoMercadorias
                                SET
                                    Quantidade = @Quantidade,
                                    TipoEmbalagem = @TipoEmbalagem,
                                    Descricao = @Descricao,
                                    Peso = @Peso,
                                    Comprimento = @Comprimento,
                                    Largura = @Largura,
                                    Altura = @Altura,
                                    Volume = @Volume,
                                    Notas = @Notas
                                WHERE Id = @Id
                                  AND PedidoId = @PedidoId;";

                            using (MySqlCommand cmdMerc =
                                new MySqlCommand(
                                    sqlMercadoria,
                                    conexao,
                                    transacao))
                            {
                                cmdMerc.Parameters.Add(
                                    "@Id",
                                    MySqlDbType.Int32).Value =
                                        item.Id;

                                cmdMerc.Parameters.Add(
                                    "@PedidoId",
                                    MySqlDbType.Int32).Value =
                                        pedidoId;

                                cmdMerc.Parameters.Add(
                                    "@Quantidade",
                                    MySqlDbType.Decimal).Value =
                                        item.Quantidade;

                                // Quantidade is declared with precision 18 and scale 2. The
                                // measures added through AdicionarParametroDecimal use scale 4.
                                cmdMerc.Parameters[
                                    "@Quantidade"]
                                    .Precision = 18;

                                cmdMerc.Parameters[
                                    "@Quantidade"].Scale = 2;

                                cmdMerc.Parameters.Add(
                                    "@TipoEmbalagem",
                                    MySqlDbType.VarChar,
                                    100).Value =
                                        ValorOuDBNull(
                                            item.TipoEmbalagem);

                                cmdMerc.Parameters.Add(
                                    "@Descricao",
                                    MySqlDbType.VarChar,
                                    500).Value =
                                        ValorOuDBNull(
                                            item.Descricao);

                                AdicionarParametroDecimal(
                                    cmdMerc,
                                    "@Peso",
                                    item.Peso);

                                AdicionarParametroDecimal(
                                    cmdMerc,
                                    "@Comprimento",
                                    item.Comprimento);

                                AdicionarParametroDecimal(
                                    cmdMerc,
                                    "@Largura",
                                    item.Largura);

                                AdicionarParametroDecimal(
                                    cmdMerc,
                                    "@Altura",
                                    item.Altura);

                                AdicionarParametroDecimal(
                                    cmdMerc,
                                    "@Volume",
                                    item.Volume);

                                cmdMerc.Parameters.Add(
                                    "@Notas",
                                    MySqlDbType.VarChar,
                                    500).Value =
                                        ValorOuDBNull(
                                            item.Notas);

                                cmdMerc
                                    .ExecuteNonQuery();
                            }
                        }

                        // Commit is reached only after the order update and every goods update ran
                        // without throwing.
                        transacao.Commit();
                    }
                    catch
                    {
                        // Rollback undoes any statements already run, and the rethrow hands the
                        // error to the outer catch for auditing and the message box.
                        transacao.Rollback();
                        throw;
                    }
                }

                // The audit line reports the size of the goods collection, not how many rows the
                // updates actually changed.
                AuditoriaService.Registar(
                    "Guia Transporte",
                    "GUARDAR",
                    "Dados da guia guardados | Pedido ID: " +
                    pedidoId +
                    " | Guia: " +
                    txtNumeroGuia.Text.Trim() +
                    " | Mercadorias: " +
                    mercadoriasGuia.Count + ".");

                MessageBox.Show(
                    "Dados da Guia de Transporte guardados com sucesso!",
                    "Guia de Transporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures from opening the connection, any UPDATE or the rollback end here; the
                // button is re-enabled in finally.
                AuditoriaService.Registar(
                    "Guia Transporte",
                    "ERRO GUARDAR",
                    "Erro ao guardar a guia do pedido ID " +
                    pedidoId + ": " + ex.Message);

                MessageBox.Show(
                    "Não foi possível guardar os dados da guia.\n\n" +
                    ex.Message,
                    "Guia de Transporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                btnGuardar.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds the PDF from the current screen state, including edits not yet saved, and writes
        /// nothing to the database. The codes are redrawn first so the images passed on match the
        /// current guide number and load date.
        /// </summary>
        private void btnGerarPDF_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (!ValidarDados())
                return;

            AtualizarIdentificacaoVisual();

            try
            {
                gridMercadoriasGuia.CommitEdit(
                    DataGridEditingUnit.Cell,
                    true);

                gridMercadoriasGuia.CommitEdit(
                    DataGridEditingUnit.Row,
                    true);

                DataTable tabelaMercadorias =
                    CriarTabelaMercadoriasPDF();

                // The sender and recipient addresses are passed a second time, beside the load and
                // unload dates. The BitmapSource casts give null when an image source is not a
                // BitmapSource.
                ExportarPDF.GerarGuiaModelo(
                    "Guia Transporte N.º " +
                    txtNumeroGuia.Text.Trim(),
                    "Guia Transporte",
                    txtNumeroGuia.Text.Trim(),
                    txtServico.Text.Trim(),
                    txtRota.Text.Trim(),
                    txtReferencia.Text.Trim(),
                    txtPortesCobranca.Text.Trim(),
                    clienteTRK,
                    nomeExpedidor,
                    txtNIFExpedidor.Text.Trim(),
                    moradaExpedidor,
                    txtTelefoneExpedidor.Text.Trim(),
                    nomeDestinatario,
                    txtNIFDestinatario.Text.Trim(),
                    moradaDestinatario,
                    txtTelefoneDestinatario.Text.Trim(),
                    moradaExpedidor,
                    dtDataCarga.SelectedDate,
                    moradaDestinatario,
                    dtDataDescarga.SelectedDate,
                    observacoesPedido,
                    tabelaMercadorias,
                    imgQrGuia.Source
                        as BitmapSource,
                    imgCode128Guia.Source
                        as BitmapSource);

                // The export is recorded only when GerarGuiaModelo returns without throwing.
                AuditoriaService.Registar(
                    "Guia Transporte",
                    "EXPORTAR PDF",
                    "Guia exportada para PDF | Pedido ID: " +
                    pedidoId +
                    " | Guia: " +
                    txtNumeroGuia.Text.Trim() +
                    ".");
            }
            catch (Exception ex)
            {
                AuditoriaService.Registar(
                    "Guia Transporte",
                    "ERRO EXPORTAR PDF",
                    "Erro ao exportar a guia do pedido ID " +
                    pedidoId + ": " + ex.Message);

                MessageBox.Show(
                    "Não foi possível gerar o PDF da guia.\n\n" +
                    ex.Message,
                    "Guia de Transporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a two-column label/value table in a fixed row order: header fields, parties,
        /// dates, one row per goods line, totals, notes and signature captions. Every value passes
        /// through AdicionarLinha, so blanks appear as "-".
        /// </summary>
        private DataTable CriarTabelaGuia()
        {
            DataTable t =
                new DataTable();

            t.Columns.Add("Campo");
            t.Columns.Add("Informação");

            AdicionarLinha(
                t,
                "Guia Transporte N.º",
                txtNumeroGuia.Text.Trim());

            AdicionarLinha(
                t,
                "Serviço",
                txtServico.Text.Trim());

            AdicionarLinha(
                t,
                "Rota",
                txtRota.Text.Trim());

            AdicionarLinha(
                t,
                "Referência",
                txtReferencia.Text.Trim());

            AdicionarLinha(
                t,
                "Portes/Cobrança",
                txtPortesCobranca.Text.Trim());

            AdicionarLinha(
                t,
                "Cliente",
                nomeCliente);

            AdicionarLinha(
                t,
                "TRK Cliente",
                clienteTRK);

            AdicionarLinha(
                t,
                "Código da Guia",
                txtNumeroGuia.Text.Trim());

            AdicionarLinha(
                t,
                "Remetente",
                nomeExpedidor);

            AdicionarLinha(
                t,
                "NIF remetente",
                txtNIFExpedidor.Text.Trim());

            AdicionarLinha(
                t,
                "Morada remetente",
                moradaExpedidor);

            AdicionarLinha(
                t,
                "Telefone remetente",
                txtTelefoneExpedidor.Text.Trim());

            AdicionarLinha(
                t,
                "Destinatário",
                nomeDestinatario);

            AdicionarLinha(
                t,
                "NIF destinatário",
                txtNIFDestinatario.Text.Trim());

            AdicionarLinha(
                t,
                "Morada destinatário",
                moradaDestinatario);

            AdicionarLinha(
                t,
                "Telefone destinatário",
                txtTelefoneDestinatario.Text.Trim());

            // The sender's address doubles as the load location and the recipient's as the unload
            // location.
            AdicionarLinha(
                t,
                "Local de carga",
                moradaExpedidor);

            AdicionarLinha(
                t,
                "Data de carga",
                FormatarData(
                    dtDataCarga.SelectedDate));

            AdicionarLinha(
                t,
                "Local de descarga",
                moradaDestinatario);

            AdicionarLinha(
                t,
                "Data de descarga",
                FormatarData(
                    dtDataDescarga.SelectedDate));

            // Numbering starts at 1, so goods rows are labelled "Mercadoria 1", "Mercadoria 2" and
            // so on, in collection order.
            int numero =
                1;

            decimal totalQuantidade =
                0;

            decimal totalPeso =
                0;

            decimal totalVolume =
                0;

            // Missing weights and volumes count as zero in the totals. Example: items (Qtd 2, Peso
            // 10.5, Volume null) and (Qtd 3, Peso null, Volume 0.2) give totals 5, "10,5" and
            // "0,2".
            foreach (MercadoriaGuia item
                     in mercadoriasGuia)
            {
                totalQuantidade +=
                    item.Quantidade;

                totalPeso +=
                    item.Peso.GetValueOrDefault();

                totalVolume +=
                    item.Volume.GetValueOrDefault();

                // Each goods line becomes one summary string. Blank text becomes "-", and missing
                // measures also become "-", while the totals treat them as 0.
                string resumo =
                    "Qtd.: " +
                    FormatarDecimal(item.Quantidade) +
                    " | Emb.: " +
                    ValorOuTraco(item.TipoEmbalagem) +
                    " | Descrição: " +
                    ValorOuTraco(item.Descricao) +
                    " | Peso: " +
                    FormatarDecimalNullable(item.Peso) +
                    " | Compr.: " +
                    FormatarDecimalNullable(item.Comprimento) +
                    " | Larg.: " +
                    FormatarDecimalNullable(item.Largura) +
                    " | Altura: " +
                    FormatarDecimalNullable(item.Altura) +
                    " | Volume: " +
                    FormatarDecimalNullable(item.Volume) +
                    " | Notas: " +
                    ValorOuTraco(item.Notas);

                AdicionarLinha(
                    t,
                    "Mercadoria " +
                    numero.ToString(),
                    resumo);

                numero++;
            }

            AdicionarLinha(
                t,
                "Volumes Totais",
                FormatarDecimal(
                    totalQuantidade));

            AdicionarLinha(
                t,
                "Peso Total",
                FormatarDecimal(
                    totalPeso));

            AdicionarLinha(
                t,
                "Total volumétrico",
                FormatarDecimal(
                    totalVolume));

            AdicionarLinha(
                t,
                "Observações",
                observacoesPedido);

            // The last three rows carry fixed captions instead of data.
            AdicionarLinha(
                t,
                "Expedidor",
                "Assinatura, Data e Hora de Carga");

            AdicionarLinha(
                t,
                "Transportador",
                "Assinatura Transportador");

            AdicionarLinha(
                t,
                "Destinatário",
                "Assinatura, Data e Hora de Entrega");

            return t;
        }

        /// <summary>
        /// Typed goods table for the PDF. Decimals stay numeric, missing measures become DBNull and
        /// blank text becomes "-", one row per item in collection order.
        /// </summary>
        private DataTable
            CriarTabelaMercadoriasPDF()
        {
            DataTable t =
                new DataTable();

            t.Columns.Add("Quantidade", typeof(Decimal));
            t.Columns.Add("Embalagem", typeof(String));
            t.Columns.Add("Descricao", typeof(String));
            t.Columns.Add("Peso", typeof(Decimal));
            t.Columns.Add("Comprimento", typeof(Decimal));
            t.Columns.Add("Largura", typeof(Decimal));
            t.Columns.Add("Altura", typeof(Decimal));
            t.Columns.Add("Volume", typeof(Decimal));
            t.Columns.Add("Notas", typeof(String));

            foreach (MercadoriaGuia item in mercadoriasGuia)
            {
                DataRow linha = t.NewRow();

                linha["Quantidade"] = item.Quantidade;
                linha["Embalagem"] = ValorOuTraco(item.TipoEmbalagem);
                linha["Descricao"] = ValorOuTraco(item.Descricao);
                // DBNull instead of 0 keeps a missing measure distinct from a real zero in the
                // exported table.
                linha["Peso"] = item.Peso.HasValue ? item.Peso.Value : (object)DBNull.Value;
                linha["Comprimento"] = item.Comprimento.HasValue ? item.Comprimento.Value : (object)DBNull.Value;
                linha["Largura"] = item.Largura.HasValue ? item.Largura.Value : (object)DBNull.Value;
                linha["Altura"] = item.Altura.HasValue ? item.Altura.Value : (object)DBNull.Value;
                linha["Volume"] = item.Volume.HasValue ? item.Volume.Value : (object)DBNull.Value;
                linha["Notas"] = ValorOuTraco(item.Notas);

                t.Rows.Add(linha);
            }

            return t;
        }
        /// <summary>
        /// Refreshes the client and TRK captions, the QR code and the Code 128 image. When the
        /// number box is blank, a generated number is used for the images and caption, but the box
        /// itself stays empty.
        /// </summary>
        private void AtualizarIdentificacaoVisual()
        {
            // When txtClienteGuia is null the method returns before touching any caption or image.
            if (txtClienteGuia == null)
                return;

            txtClienteGuia.Text =
                "Cliente: " +
                ValorOuTraco(nomeCliente);

            txtTRKGuia.Text =
                "TRK: " +
                ValorOuTraco(clienteTRK);

            string numeroGuia =
                string.IsNullOrWhiteSpace(txtNumeroGuia.Text)
                    ? GerarNumeroGuia()
                    : txtNumeroGuia.Text.Trim();

            // The QR content combines guide number, TRK, client name and load date. The Code 128
            // below encodes only the guide number, so a change of load date alters only the QR.
            string conteudoGuia =
                IdentificacaoService
                    .CriarConteudoGuia(
                        numeroGuia,
                        clienteTRK,
                        nomeCliente,
                        dtDataCarga.SelectedDate);

            imgQrGuia.Source =
                IdentificacaoService
                    .GerarQRCode(
                        conteudoGuia,
                        260,
                        260,
                        1);

            imgCode128Guia.Source =
                IdentificacaoService
                    .GerarCode128(
                        numeroGuia,
                        620,
                        150,
                        8);

            txtLegendaCodigoGuia.Text =
                numeroGuia;
        }

        /// <summary>
        /// Checks in order a non-blank guide number, a load date and at least one goods line,
        /// stopping at the first failure. The first two move focus to their control; the goods
        /// check has no single control to focus.
        /// </summary>
        private bool ValidarDados()
        {
            if (string.IsNullOrWhiteSpace(
                    txtNumeroGuia.Text))
            {
                MessageBox.Show(
                    "Indique o número da Guia de Transporte.",
                    "Guia de Transporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtNumeroGuia.Focus();
                return false;
            }

            if (!dtDataCarga.SelectedDate.HasValue)
            {
                MessageBox.Show(
                    "Indique a data de carga.",
                    "Guia de Transporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                dtDataCarga.Focus();
                return false;
            }

            if (mercadoriasGuia.Count == 0)
            {
                MessageBox.Show(
                    "O pedido não possui mercadorias para incluir na guia.",
                    "Guia de Transporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns DBNull into an empty string, so callers can test every loaded value with
        /// IsNullOrWhiteSpace.
        /// </summary>
        private string ObterTexto(
            MySqlDataReader reader,
            string nomeColuna)
        {
            if (reader[nomeColuna] is DBNull)
                return string.Empty;

            return Convert.ToString(
                reader[nomeColuna]);
        }

        /// <summary>
        /// Turns DBNull into null, so a measure missing in the database stays distinct from zero.
        /// </summary>
        private decimal? ObterDecimalNullable(
            MySqlDataReader reader,
            string nomeColuna)
        {
            if (reader[nomeColuna] is DBNull)
                return null;

            return Convert.ToDecimal(
                reader[nomeColuna]);
        }

        /// <summary>
        /// Stores a generated number on its own connection, outside any transaction, so it persists
        /// even if the window is then cancelled. It does nothing for a blank number or a
        /// non-positive order id.
        /// </summary>
        private void GuardarNumeroGuiaAutomaticamente(
            string numeroGuia)
        {
            if (string.IsNullOrWhiteSpace(
                    numeroGuia)
                || pedidoId <= 0)
            {
                return;
            }

            // The WHERE clause writes only when the stored number is still NULL or blank, so a
            // number set meanwhile by another window is kept.
            using (MySqlConnection conexao =
                   Conexao.Abrir())
            using (MySqlCommand cmd =
                     new MySqlCommand(
                        @"
                UPDATE Pedidos
                SET NumeroGuia = @NumeroGuia
                WHERE Id = @PedidoId
                  AND
                  (
                      NumeroGuia IS NULL
                      OR LTRIM(RTRIM(NumeroGuia)) = ''
                  )",
                        conexao))
            {
                cmd.Parameters.Add(
                    "@NumeroGuia",
                    MySqlDbType.VarChar,
                    30).Value =
                        numeroGuia.Trim();

                cmd.Parameters.Add(
                    "@PedidoId",
                    MySqlDbType.Int32).Value =
                        pedidoId;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Date digits followed by the order id padded to at least six digits. Example: order 42
        /// gives eight date digits then "000042". A seven-digit id is not cut, so the result grows
        /// to fifteen characters.
        /// </summary>
        private string GerarNumeroGuia()
        {
            return DateTime.Now.ToString(
                "yyyyMMdd")
                + pedidoId.ToString("D6");
        }

        /// <summary>
        /// Example: "   " becomes DBNull and " Lisboa " becomes "Lisboa", so blank boxes are stored
        /// as NULL rather than as spaces.
        /// </summary>
        private object ValorOuDBNull(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return DBNull.Value;

            return valor.Trim();
        }

        /// <summary>
        /// Adds a decimal parameter with precision 18 and scale 4 and sends DBNull for a missing
        /// value, so an empty measure is stored as NULL rather than 0.
        /// </summary>
        private void AdicionarParametroDecimal(
            MySqlCommand cmd,
            string nome,
            decimal? valor)
        {
            MySqlParameter p =
                cmd.Parameters.Add(
                    nome,
                    MySqlDbType.Decimal);

            p.Precision = 18;
            p.Scale = 4;

            p.Value =
                valor.HasValue
                    ? valor.Value
                    : (object)DBNull.Value;
        }

        /// <summary>
        /// The label is stored as given. The value passes through ValorOuTraco, so a null or blank
        /// value shows as "-".
        /// </summary>
        private void AdicionarLinha(
            DataTable tabela,
            string campo,
            string informacao)
        {
            DataRow linha =
                tabela.NewRow();

            linha["Campo"] =
                campo;

            linha["Informação"] =
                ValorOuTraco(informacao);

            tabela.Rows.Add(linha);
        }

        /// <summary>
        /// A missing date gives "-". The "/" in the format is replaced by the current culture's
        /// date separator, whereas FormatarDecimal fixes pt-PT.
        /// </summary>
        private string FormatarData(
            DateTime? data)
        {
            if (!data.HasValue)
                return "-";

            return data.Value.ToString(
                "dd/MM/yyyy");
        }

        /// <summary>
        /// Uses up to four decimals with a comma separator and no trailing zeros or thousands
        /// grouping. Examples: 10.5 gives "10,5", 3.00 gives "3" and 1.23456 gives "1,2346".
        /// </summary>
        private string FormatarDecimal(
            decimal valor)
        {
            return valor.ToString(
                "0.####",
                CultureInfo.GetCultureInfo(
                    "pt-PT"));
        }

        /// <summary>
        /// A null value gives "-", so summaries show a missing measure differently from a zero,
        /// which prints as "0".
        /// </summary>
        private string FormatarDecimalNullable(
            decimal? valor)
        {
            if (!valor.HasValue)
                return "-";

            return FormatarDecimal(valor.Value);
        }

        /// <summary>
        /// A null or whitespace value gives "-", and any other value is trimmed, so captions and
        /// tables never show an empty cell.
        /// </summary>
        private string ValorOuTraco(string valor)
        {
            return string.IsNullOrWhiteSpace(valor)
                ? "-"
                : valor.Trim();
        }
    }
}
