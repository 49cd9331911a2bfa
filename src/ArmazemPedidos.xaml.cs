/*
 * Places orders in warehouse locations: it finds one order from a scanned or typed code, shows
 * where its volumes are stored, and records entries, transfers, exits and drops at a praia/cais.
 * Cascading combos go armazém, altura, localização, and a scanned location code must match the
 * chosen location before an entry or transfer is saved. Two fields hold the chosen order and
 * placement row; the search and the placements grid set them and the movement methods read them.
 * Each movement changes PedidoArmazemLocalizacoes, refreshes the PedidoArmazem summary and appends
 * to PedidoArmazemMovimentos in one transaction, then writes an audit entry and reloads the grid
 * and history.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;

namespace Transportadora_1
{
    public partial class ArmazemPedidos : Window
    {
        /// <summary>
        /// Id of the order the movement buttons act on; 0 means none chosen. PesquisarPedidoArmazem
        /// and the grid's SelectionChanged set it, and LimparPedidoArmazem or a failed search set
        /// it back to 0.
        /// </summary>
        private int pedidoArmazemSelecionadoId = 0;
        /// <summary>
        /// Id of a PedidoArmazemLocalizacoes row, that is one placement of the order, not an
        /// ArmazemLocalizacoes id. Only the grid selection sets it; transfers and exits need it as
        /// their origin, and a new search or a finished movement resets it to 0.
        /// </summary>
        private int pedidoArmazemLocalizacaoSelecionadaId = 0;
        /// <summary>
        /// True while a search started by the search box's TextChanged runs, so text written into
        /// that box during the search (the grid selection rewrites it) does not start another
        /// search.
        /// </summary>
        private bool pesquisaAutomaticaEmCurso = false;

        /// <summary>
        /// Loads the armazém and praia lists and the full placements list, then resets the form,
        /// but only when the user may register movements.
        /// </summary>
        public ArmazemPedidos()
        {
            InitializeComponent();

            if (!PodeRegistarMovimentos())
            {
                // The denial check and Close run from the Loaded event, after the window has
                // loaded, and the return below skips every database load.
                Loaded += delegate
                {
                    Permissao.Verificar(false, "Armazém - movimentos");
                    Close();
                };

                return;
            }

            // Each of these loads opens its own connection and catches its own MySqlException, so
            // one failing does not stop the next.
            CarregarComboArmazensPedidos();
            CarregarComboPraiasPedidos();
            CarregarPedidosArmazem();
            // Runs last so the form starts with quantity 1, nothing selected and manual
            // confirmation off. IsLoaded is still false here, so the scan box and check box
            // handlers it triggers do nothing.
            LimparPedidoArmazem();
        }

        // ============================================================
        // PERMISSÕES
        // ============================================================

        private bool LerPermissaoOpcional(string nomePropriedade, bool valorPadrao)
        {
            // Looks up a public static property of Sessao by name at run time. A property that is
            // missing, or whose type is not exactly bool (a bool? included), yields valorPadrao.
            System.Reflection.PropertyInfo propriedade =
                typeof(Sessao).GetProperty(
                    nomePropriedade,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static);

            if (propriedade != null &&
                propriedade.PropertyType == typeof(bool))
            {
                // The property is static, so the target is null; the second null means no index
                // arguments.
                object valor =
                    propriedade.GetValue(null, null);

                // Only a boxed bool is returned; any other value falls through to the default.
                if (valor is bool)
                    return (bool)valor;
            }

            return valorPadrao;
        }

        private bool EhAdministrador()
        {
            // Ordinal and case-insensitive, so 'administrador' also counts; a null Perfil gives
            // false because the static string.Equals accepts nulls.
            return string.Equals(
                Sessao.Perfil,
                "Administrador",
                StringComparison.OrdinalIgnoreCase);
        }

        private bool PodeRegistarMovimentos()
        {
            // An explicit PermArmazemMovimentos flag on Sessao wins; without it only an
            // administrator profile may move orders. Example: no such property and Perfil
            // 'Operador' gives false.
            return LerPermissaoOpcional(
                "PermArmazemMovimentos",
                EhAdministrador());
        }

        private bool VerificarMovimentos()
        {
            // Evaluated anew for each movement, so the current session values count; the result of
            // Permissao.Verificar decides whether the movement goes on.
            return Permissao.Verificar(
                PodeRegistarMovimentos(),
                "Armazém - movimentos");
        }

        // ============================================================
        // CARREGAMENTOS
        // ============================================================

        private void CarregarComboArmazensPedidos()
        {
            try
            {
                // Only armazéns with Estado 'Ativo' are listed, ordered by code; Descricao joins
                // code and name, e.g. 'A1 - Norte'. Other methods read the selected row's Id and
                // Codigo columns.
                using (MySqlConnection ligacao = Conexao.Abrir())
                using (MySqlCommand comando =
                    new MySqlCommand(@"
                    SELECT Id,
                           Codigo,
                           Nome,
                           CONCAT(Codigo, ' - ', Nome) AS Descricao
                    FROM Armazens
                    WHERE Estado = 'Ativo'
                    ORDER BY Codigo, Nome", ligacao))
                {
                    DataTable tabela = new DataTable();

                    MySqlDataAdapter adaptador =
                        new MySqlDataAdapter(comando);

                    adaptador.Fill(tabela);

                    cmbPedidoArmazemArmazem.ItemsSource =
                        tabela.DefaultView;
                }
            }
            catch (MySqlException ex)
            {
                // On a database error the combo keeps its previous items and only this message
                // appears.
                MessageBox.Show(
                    "Não foi possível carregar os armazéns dos pedidos.\n\n" +
                    ex.Message,
                    "Pedidos no Armazém",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private string ObterCodigoArmazemPedidoSelecionado()
        {
            // Reads Codigo from the selected row, trimmed but not upper-cased; no selection gives
            // an empty string, which CarregarAlturasPedidos treats as nothing to load.
            DataRowView linha = cmbPedidoArmazemArmazem.SelectedItem as DataRowView;

            return linha == null
                ? string.Empty
                : Convert.ToString(linha["Codigo"]).Trim();
        }

        private int ObterIdArmazemPedidoSelecionado()
        {
            // No selection gives 0, which callers use to skip the location sync.
            DataRowView linha = cmbPedidoArmazemArmazem.SelectedItem as DataRowView;

            return linha == null
                ? 0
                : Convert.ToInt32(linha["Id"]);
        }

        private int SincronizarLocalizacoesDoArmazem(int armazemId)
        {
            // Creates the missing ArmazemLocalizacoes rows for the armazém's active corridors,
            // positions and heights and returns how many rows were inserted; a non-positive id
            // inserts nothing. There is no try/catch, so a MySqlException reaches the caller.
            if (armazemId <= 0)
                return 0;

            // The location code is ARMAZÉM-CORREDOR-POSIÇÃO-ALTURA, trimmed and upper-cased, with
            // numbers padded to at least two digits. Example: armazém ' a1', corridor 'c',
            // position 3, height 0 gives 'A1-C-03-00'; position 123 stays '123', because GREATEST
            // keeps the width at the number's own length where LPAD would otherwise cut it.
            using (MySqlConnection ligacao = Conexao.Abrir())
            using (MySqlCommand comando =
                new MySqlCommand(@"
                INSERT INTO ArmazemLocalizacoes
                    (Armazem, Corredor, Posicao, Altura,
                     Codigo, Descricao, Estado)
                SELECT
                    LTRIM(RTRIM(A.Codigo)),
                    LTRIM(RTRIM(C.Codigo)),
                    P.Numero,
                    H.Numero,
                    CONCAT(
                    UPPER(LTRIM(RTRIM(A.Codigo))), '-',
                    UPPER(LTRIM(RTRIM(C.Codigo))), '-',
                    LPAD(P.Numero, GREATEST(CHAR_LENGTH(P.Numero), 2), '0'), '-',
                    LPAD(H.Numero, GREATEST(CHAR_LENGTH(H.Numero), 2), '0')),
                    NULL,
                    'Disponível'
                FROM Armazens A
                INNER JOIN Corredores C ON C.ArmazemId = A.Id
                INNER JOIN Posicoes P ON P.CorredorId = C.Id
                INNER JOIN Alturas H ON H.PosicaoId = P.Id
                WHERE A.Id = @ArmazemId
                  AND UPPER(IFNULL(C.Estado, 'ATIVO')) NOT IN ('INATIVO','INATIVA')
                  AND UPPER(IFNULL(P.Estado, 'ATIVO')) NOT IN ('INATIVO','INATIVA')
                  AND UPPER(IFNULL(H.Estado, 'ATIVO')) NOT IN ('INATIVO','INATIVA')
                  AND NOT EXISTS
                  (
                      SELECT 1
                      FROM ArmazemLocalizacoes L
                      WHERE UPPER(LTRIM(RTRIM(L.Armazem))) =
                            UPPER(LTRIM(RTRIM(A.Codigo)))
                        AND UPPER(LTRIM(RTRIM(L.Corredor))) =
                            UPPER(LTRIM(RTRIM(C.Codigo)))
                        AND L.Posicao = P.Numero
                        AND L.Altura = H.Numero
                  )", ligacao))
            {
                comando.Parameters.Add("@ArmazemId", MySqlDbType.Int32).Value =
                    armazemId;

                // The NOT EXISTS test skips a structure slot once a location with the same armazém
                // and corridor (trimmed, case-insensitive) and the same position and height
                // exists, so running this on every selection only adds new slots. Corridors,
                // positions and heights with a null Estado count as active; 'INATIVO' or 'INATIVA'
                // in any case are skipped.
                return comando.ExecuteNonQuery();
            }
        }

        private void CarregarAlturasPedidos(string codigoArmazem)
        {
            // Both dependent combos are reset first, so a blank armazém or a failed query leaves
            // them empty and disabled rather than showing the previous armazém's data.
            cmbPedidoArmazemAltura.ItemsSource = null;
            cmbPedidoArmazemLocalizacao.ItemsSource = null;
            cmbPedidoArmazemAltura.IsEnabled = false;
            cmbPedidoArmazemLocalizacao.IsEnabled = false;

            if (string.IsNullOrWhiteSpace(codigoArmazem))
                return;

            try
            {
                int armazemId = ObterIdArmazemPedidoSelecionado();

                // A location belongs to the armazém when its Armazem column matches the code, when
                // its Codigo starts with the code and a dash, or when a corridor, position and
                // height of this armazém's structure match its Corredor, Posicao and Altura.
                // Heights come out distinct and sorted, and height 0 is labelled '0 - Nível base'.
                using (MySqlConnection ligacao = Conexao.Abrir())
                using (MySqlCommand comando =
                    new MySqlCommand(@"
                    SELECT DISTINCT
                        L.Altura,
                        CASE
                            WHEN L.Altura = 0 THEN '0 - Nível base'
                            ELSE CAST(L.Altura AS CHAR)
                        END AS Descricao
                    FROM ArmazemLocalizacoes L
                    WHERE
                    (
                        UPPER(LTRIM(RTRIM(L.Armazem))) =
                            UPPER(LTRIM(RTRIM(@CodigoArmazem)))
                        OR UPPER(LTRIM(RTRIM(IFNULL(L.Codigo, '')))) LIKE
                            CONCAT(UPPER(LTRIM(RTRIM(@CodigoArmazem))), '-%')
                        OR EXISTS
                        (
                            SELECT 1
                            FROM Corredores C
                            INNER JOIN Posicoes P ON P.CorredorId = C.Id
                            INNER JOIN Alturas A ON A.PosicaoId = P.Id
                            WHERE C.ArmazemId = @ArmazemId
                              AND UPPER(LTRIM(RTRIM(C.Codigo))) =
                                  UPPER(LTRIM(RTRIM(L.Corredor)))
                              AND P.Numero = L.Posicao
                              AND A.Numero = L.Altura
                        )
                    )
                    AND UPPER(IFNULL(L.Estado, '')) NOT IN ('INATIVA','INATIVO')
                    ORDER BY L.Altura", ligacao))
                {
                    comando.Parameters.Add("@CodigoArmazem", MySqlDbType.VarChar, 20).Value =
                        codigoArmazem;

                    comando.Parameters.Add("@ArmazemId", MySqlDbType.Int32).Value =
                        armazemId;

                    DataTable tabela = new DataTable();

                    MySqlDataAdapter adaptador =
                        new MySqlDataAdapter(comando);

                    adaptador.Fill(tabela);

                    cmbPedidoArmazemAltura.ItemsSource =
                        tabela.DefaultView;

                    // With no heights found the altura combo stays disabled and the structure
                    // label turns orange with a hint instead of green.
                    cmbPedidoArmazemAltura.IsEnabled =
                        tabela.Rows.Count > 0;

                    txtPedidoArmazemEstadoEstrutura.Text =
                        tabela.Rows.Count > 0
                            ? "Estrutura encontrada. Selecione a altura."
                            : "Este armazém ainda não tem localizações configuradas.";

                    txtPedidoArmazemEstadoEstrutura.Foreground =
                        tabela.Rows.Count > 0
                            ? System.Windows.Media.Brushes.DarkGreen
                            : System.Windows.Media.Brushes.DarkOrange;
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar as alturas do armazém.\n\n" +
                    ex.Message,
                    "Pedidos no Armazém",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CarregarComboLocalizacoesPedidos(string codigoArmazem, int altura)
        {
            // The locations are cleared before querying, so on error the combo stays empty and
            // disabled.
            cmbPedidoArmazemLocalizacao.ItemsSource = null;
            cmbPedidoArmazemLocalizacao.IsEnabled = false;

            try
            {
                // Unlike the heights query, locations match the armazém only through the Armazem
                // column (trimmed, case-insensitive), plus the exact height and a non-inactive
                // Estado; a null Estado passes. Example: Codigo 'A1-C-03-00', corridor 'C',
                // position 3, height 0 and no description give 'A1-C-03-00 | Corredor C | Posição
                // 03 | Altura 0'.
                using (MySqlConnection ligacao = Conexao.Abrir())
                using (MySqlCommand comando =
                    new MySqlCommand(@"
                    SELECT
                        Id,
                        Codigo,
                        Corredor,
                        Posicao,
                        Altura,
                        CONCAT(Codigo,
                            ' | Corredor ', IFNULL(Corredor, ''),
                            ' | Posição ',
                            LPAD(Posicao, GREATEST(CHAR_LENGTH(Posicao), 2), '0'),
                            ' | Altura ', Altura,
                            CASE
                                WHEN IFNULL(Descricao, '') = '' THEN ''
                                ELSE CONCAT(' - ', Descricao)
                            END) AS Descricao
                    FROM ArmazemLocalizacoes
                    WHERE UPPER(LTRIM(RTRIM(Armazem))) =
                          UPPER(LTRIM(RTRIM(@CodigoArmazem)))
                      AND Altura = @Altura
                      AND UPPER(IFNULL(Estado, '')) NOT IN ('INATIVA','INATIVO')
                    ORDER BY Corredor, Posicao, Altura, Codigo", ligacao))
                {
                    comando.Parameters.Add("@CodigoArmazem", MySqlDbType.VarChar, 20).Value =
                        codigoArmazem;

                    comando.Parameters.Add("@Altura", MySqlDbType.Int32).Value =
                        altura;

                    DataTable tabela = new DataTable();

                    MySqlDataAdapter adaptador =
                        new MySqlDataAdapter(comando);

                    adaptador.Fill(tabela);

                    cmbPedidoArmazemLocalizacao.ItemsSource =
                        tabela.DefaultView;

                    cmbPedidoArmazemLocalizacao.IsEnabled =
                        tabela.Rows.Count > 0;

                    // Only the label's text is set here; its colour stays as the last validation
                    // left it.
                    txtPedidoArmazemValidacaoLocalizacao.Text =
                        tabela.Rows.Count > 0
                            ? "Selecione a localização e confirme o código."
                            : "Não existem localizações ativas nesta altura.";
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar as localizações.\n\n" +
                    ex.Message,
                    "Pedidos no Armazém",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private string ObterCodigoLocalizacaoPedidoSelecionada()
        {
            // Upper-cased as well as trimmed, so it compares directly with the output of
            // NormalizarCodigoLeitura.
            DataRowView linha = cmbPedidoArmazemLocalizacao.SelectedItem as DataRowView;

            return linha == null
                ? string.Empty
                : Convert.ToString(linha["Codigo"]).Trim().ToUpperInvariant();
        }

        private string NormalizarCodigoLeitura(string valor)
        {
            // Makes a scanned code comparable: null becomes empty, outer whitespace goes, carriage
            // returns and line feeds anywhere are removed, and letters are upper-cased. Example: '
            // a1-c-03-00\r\n' becomes 'A1-C-03-00'.
            return (valor ?? string.Empty)
                .Trim()
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .ToUpperInvariant();
        }

        private bool ValidarTrkLocalizacao(bool mostrarMensagem)
        {
            // Compares the chosen location's code with the scanned text and updates the validation
            // label; mostrarMensagem adds an error box on mismatch. Entry and transfer both need
            // it to return true.
            string localizacao = ObterCodigoLocalizacaoPedidoSelecionada();
            string codigoLido = NormalizarCodigoLeitura(
                txtPedidoArmazemTrkLocalizacao.Text);

            // With no location selected it returns false without touching the label or showing a
            // message.
            if (string.IsNullOrWhiteSpace(localizacao))
                return false;

            // Manual confirmation with an empty box copies the selected code in, so the comparison
            // then succeeds. Once the window is loaded, writing the box raises its TextChanged
            // handler, which calls this method again with the filled code; that nested call writes
            // nothing, so it stops there.
            if (string.IsNullOrWhiteSpace(codigoLido) &&
                chkPedidoArmazemConfirmacaoManual.IsChecked == true)
            {
                codigoLido = localizacao;
                txtPedidoArmazemTrkLocalizacao.Text = localizacao;
            }

            // Only an exact code matches: a scan of 'A1-C-3-00' does not confirm 'A1-C-03-00'.
            bool correto = string.Equals(
                localizacao,
                codigoLido,
                StringComparison.OrdinalIgnoreCase);

            txtPedidoArmazemValidacaoLocalizacao.Text =
                correto
                    ? "Localização confirmada: " + localizacao
                    : "Código lido não corresponde à localização selecionada.";

            txtPedidoArmazemValidacaoLocalizacao.Foreground =
                correto
                    ? System.Windows.Media.Brushes.DarkGreen
                    : System.Windows.Media.Brushes.DarkRed;

            if (!correto && mostrarMensagem)
            {
                MessageBox.Show(
                    "O código lido não corresponde à localização selecionada.",
                    "Localização incorreta",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            return correto;
        }

        private void cmbPedidoArmazemArmazem_SelectionChanged(
            object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Choosing an armazém clears the praia choice; the praia handler returns early on a
            // null selection, so this does not loop back.
            if (cmbPedidoArmazemArmazem.SelectedValue != null)
                cmbPedidoArmazemPraia.SelectedIndex = -1;

            // Re-enables the scan box and manual check box that a praia selection disables, and
            // clears any earlier scan. This handler also runs when the praia handler clears a
            // selected armazém, which is why that handler disables these controls again
            // afterwards.
            txtPedidoArmazemTrkLocalizacao.IsEnabled = true;
            chkPedidoArmazemConfirmacaoManual.IsEnabled = true;
            txtPedidoArmazemTrkLocalizacao.Clear();

            int armazemId = ObterIdArmazemPedidoSelecionado();

            if (armazemId > 0)
            {
                try
                {
                    // Fills in ArmazemLocalizacoes for the armazém before its heights are read, so
                    // newly built structure appears at once.
                    SincronizarLocalizacoesDoArmazem(armazemId);
                }
                catch (MySqlException)
                {
                    // O carregamento das alturas mostrará a mensagem se necessário.
                }
            }

            // An empty code, as when the armazém is cleared, just leaves heights and locations
            // empty and disabled.
            CarregarAlturasPedidos(
                ObterCodigoArmazemPedidoSelecionado()
            );
        }

        private void cmbPedidoArmazemAltura_SelectionChanged(
            object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing the heights list also raises this event with a null value; it then returns
            // without loading locations.
            if (cmbPedidoArmazemAltura.SelectedValue == null)
                return;

            int altura;

            // SelectedValue is parsed as text, so a value that is not a whole number loads
            // nothing.
            if (!int.TryParse(
                    Convert.ToString(cmbPedidoArmazemAltura.SelectedValue),
                    out altura))
                return;

            CarregarComboLocalizacoesPedidos(
                ObterCodigoArmazemPedidoSelecionado(),
                altura);
        }

        private void cmbPedidoArmazemLocalizacao_SelectionChanged(
            object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // With manual confirmation the chosen location's code is copied into the scan box,
            // which makes the match succeed; a cleared selection copies an empty string.
            if (chkPedidoArmazemConfirmacaoManual.IsChecked == true)
            {
                txtPedidoArmazemTrkLocalizacao.Text =
                    ObterCodigoLocalizacaoPedidoSelecionada();
            }

            // Validates only when something was scanned, so picking a location before scanning
            // does not flag a mismatch.
            if (!string.IsNullOrWhiteSpace(
                txtPedidoArmazemTrkLocalizacao.Text))
            {
                ValidarTrkLocalizacao(false);
            }
        }

        private void txtPedidoArmazemTrkLocalizacao_TextChanged(
            object sender,
            System.Windows.Controls.TextChangedEventArgs e)
        {
            // IsLoaded is false while the constructor clears the box, so no validation runs before
            // the window has loaded.
            if (IsLoaded)
                ValidarTrkLocalizacao(false);
        }

        private void txtPedidoArmazemTrkLocalizacao_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            // Only Enter acts; other keys are typed normally.
            if (e.Key != Key.Return)
                return;

            string codigoLido = NormalizarCodigoLeitura(
                txtPedidoArmazemTrkLocalizacao.Text);

            // Looks in the current location list for a code equal to the scanned one, trimmed and
            // ignoring case, and selects the first match, which raises the location
            // SelectionChanged handler. When none matches the previous selection stays and the
            // validation below reports a mismatch.
            foreach (object item in cmbPedidoArmazemLocalizacao.Items)
            {
                DataRowView linha = item as DataRowView;

                if (linha != null &&
                    string.Equals(
                        Convert.ToString(linha["Codigo"]).Trim(),
                        codigoLido,
                        StringComparison.OrdinalIgnoreCase))
                {
                    cmbPedidoArmazemLocalizacao.SelectedItem = item;
                    break;
                }
            }

            // Validates with a message box; Handled then stops any further processing of the Enter
            // key.
            ValidarTrkLocalizacao(true);
            e.Handled = true;
        }

        private void chkPedidoArmazemConfirmacaoManual_Changed(
            object sender,
            RoutedEventArgs e)
        {
            // Ignores changes before the window has loaded, such as the reset made by
            // LimparPedidoArmazem.
            if (!IsLoaded)
                return;

            // Checking copies the selected code into the scan box, which confirms it through
            // TextChanged; unchecking clears the box, so a real scan is needed again.
            if (chkPedidoArmazemConfirmacaoManual.IsChecked == true)
            {
                txtPedidoArmazemTrkLocalizacao.Text =
                    ObterCodigoLocalizacaoPedidoSelecionada();
            }
            else
            {
                txtPedidoArmazemTrkLocalizacao.Clear();
            }
        }

        private void CarregarComboPraiasPedidos()
        {
            // Praia/cais locations are ArmazemLocalizacoes rows whose Armazem is 'PRAIA' or whose
            // Codigo starts with 'PRAIA-', trimmed and case-insensitive. A null Estado counts as
            // available; the shown text is Descricao, or Codigo when Descricao is empty. The combo
            // is disabled when none exist.
            try
            {
                using (MySqlConnection ligacao = Conexao.Abrir())
                using (MySqlCommand comando =
                    new MySqlCommand(@"
                    SELECT Id,
                           Codigo,
                           CASE
                               WHEN IFNULL(Descricao, '') = '' THEN Codigo
                               ELSE Descricao
                           END AS Descricao
                    FROM ArmazemLocalizacoes
                    WHERE
                        (
                            UPPER(LTRIM(RTRIM(IFNULL(Armazem, '')))) = 'PRAIA'
                            OR UPPER(LTRIM(RTRIM(IFNULL(Codigo, '')))) LIKE 'PRAIA-%'
                        )
                        AND UPPER(IFNULL(Estado, 'DISPONÍVEL'))
                            NOT IN ('INATIVA','INATIVO')
                    ORDER BY Codigo", ligacao))
                {
                    DataTable tabela = new DataTable();

                    MySqlDataAdapter adaptador =
                        new MySqlDataAdapter(comando);

                    adaptador.Fill(tabela);

                    cmbPedidoArmazemPraia.ItemsSource =
                        tabela.DefaultView;

                    cmbPedidoArmazemPraia.IsEnabled =
                        tabela.Rows.Count > 0;
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar as praias/cais.\n\n" +
                    ex.Message,
                    "Pedidos no Armazém",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void cmbPedidoArmazemPraia_SelectionChanged(
            object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A null selection, as left by the armazém handler or LimparPedidoArmazem, does
            // nothing, so the two combos can clear each other without a loop.
            if (cmbPedidoArmazemPraia.SelectedValue == null)
                return;

            // Evita a duplicação de stock: quando se entrega um pedido
            // diretamente na praia/cais, limpa-se a localização do armazém
            // que eventualmente estivesse preenchida e bloqueia-se esse campo.
            cmbPedidoArmazemArmazem.SelectedIndex = -1;
            cmbPedidoArmazemAltura.ItemsSource = null;
            cmbPedidoArmazemLocalizacao.ItemsSource = null;
            cmbPedidoArmazemAltura.IsEnabled = false;
            cmbPedidoArmazemLocalizacao.IsEnabled = false;
            // These must come after the armazém is cleared: that clearing raises the armazém
            // handler, which re-enables the scan box and check box, and in the other order they
            // would stay enabled.
            txtPedidoArmazemTrkLocalizacao.IsEnabled = false;
            chkPedidoArmazemConfirmacaoManual.IsEnabled = false;

            // These texts replace what the armazém handler left in the two labels; the praia entry
            // itself is saved by RegistarPedidoNaPraia.
            txtPedidoArmazemEstadoEstrutura.Text =
                "Operação Praia: não necessita da estrutura normal.";

            txtPedidoArmazemValidacaoLocalizacao.Text =
                "Praia/cais selecionado. Indique os volumes.";
        }

        private void CarregarPedidosArmazem(
            string pesquisa = "")
        {
            // Fills the placements grid with one row per PedidoArmazemLocalizacoes row; inner
            // joins drop placements whose order or location row is missing, and Estado is always
            // the literal 'Em armazém'. An empty search lists every placement; otherwise the text
            // matches as a substring of the order id, order TRK, client name, recipient name or
            // location code.
            try
            {
                // TipoLocalizacao is 'Praia' only when the location's Armazem column is 'PRAIA'; a
                // praia found only through a 'PRAIA-' code shows as 'Armazém'. Newest update comes
                // first, so an order's first row is its latest placement.
                using (MySqlConnection ligacao = Conexao.Abrir())
                using (MySqlCommand comando =
                    new MySqlCommand(@"
                    SELECT
                        PAL.Id AS PedidoLocalizacaoId,
                        PAL.PedidoId,
                        IFNULL(P.DestinatarioTRK, '') AS TRK,
                        IFNULL(C.Nome, '') AS Cliente,
                        IFNULL(P.NomeDestinatario, '') AS Destinatario,
                        PAL.LocalizacaoId,
                        IFNULL(L.Codigo, '') AS LocalizacaoCodigo,
                        CASE
                            WHEN UPPER(LTRIM(RTRIM(L.Armazem))) = 'PRAIA'
                                THEN 'Praia'
                            ELSE 'Armazém'
                        END AS TipoLocalizacao,
                        PAL.QuantidadeVolumes,
                        'Em armazém' AS Estado,
                        PAL.DataEntrada,
                        PAL.DataAtualizacao
                    FROM PedidoArmazemLocalizacoes PAL
                    INNER JOIN Pedidos P ON P.Id = PAL.PedidoId
                    LEFT JOIN Clientes C ON C.Id = P.ClienteId
                    INNER JOIN ArmazemLocalizacoes L
                        ON L.Id = PAL.LocalizacaoId
                    WHERE @Pesquisa = ''
                       OR CAST(PAL.PedidoId AS CHAR)
                            LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(P.DestinatarioTRK, '')
                            LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(C.Nome, '')
                            LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(P.NomeDestinatario, '')
                            LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(L.Codigo, '')
                            LIKE CONCAT('%', @Pesquisa, '%')
                    ORDER BY PAL.DataAtualizacao DESC,
                             PAL.PedidoId DESC,
                             L.Codigo", ligacao))
                {
                    // Trimmed here as well, so whitespace alone counts as an empty search and
                    // lists every placement.
                    comando.Parameters.Add("@Pesquisa", MySqlDbType.VarChar, 100).Value =
                        pesquisa.Trim();

                    DataTable tabela = new DataTable();

                    MySqlDataAdapter adaptador =
                        new MySqlDataAdapter(comando);

                    adaptador.Fill(tabela);

                    gridPedidosArmazem.ItemsSource =
                        tabela.DefaultView;
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar os pedidos localizados.\n\n" +
                    ex.Message,
                    "Pedidos no Armazém",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void PesquisarPedidoArmazem()
        {
            // Finds exactly one order for the text in the search box, shows its summary, loads its
            // placements and history, and selects its newest placement in the grid.
            txtPedidoArmazemResumo.Text = "A pesquisar pedido...";

            string pesquisa =
                (txtPedidoArmazemPesquisa.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(pesquisa))
            {
                MessageBox.Show(
                    "Leia o QR/código de barras ou introduza o número da guia, TRK ou número do pedido.",
                    "Pedidos no Armazém",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                txtPedidoArmazemPesquisa.Focus();
                return;
            }

            int idExato;
            // Input that parses as an int is treated only as an order id, because @PorId switches
            // the text comparisons off. Example: '42' finds order 42 and nothing else.
            bool pesquisaPorIdExato = int.TryParse(pesquisa, out idExato);
            int idDaGuiaFormato = 0;
            bool pesquisaGuiaFormato = false;

            // Text of 14 or more characters that is not an int (a 14-digit number is too big for
            // int) also offers its last six characters as an order id. Example: '12345678000042'
            // gives '000042', so order 42 is a candidate, while the text matches are still tried
            // alongside.
            if (!pesquisaPorIdExato && pesquisa.Length >= 14)
            {
                string ultimosSeisCaracteres = pesquisa.Substring(pesquisa.Length - 6);
                pesquisaGuiaFormato = int.TryParse(ultimosSeisCaracteres, out idDaGuiaFormato);
            }

            try
            {
                // When not searching by id, an order matches if its guia number, order TRK or
                // client TRK equals the input or is contained in it, so a whole QR payload that
                // embeds one of them still matches. Blank stored values are left out of the
                // containment tests, and a client name counts only when the input has at least 20
                // characters.
                using (MySqlConnection ligacao = Conexao.Abrir())
                using (MySqlCommand comando =
                    new MySqlCommand(@"
                    SELECT
                        P.Id,
                        P.ClienteId,
                        LTRIM(RTRIM(IFNULL(P.NumeroGuia, ''))) AS NumeroGuia,
                        LTRIM(RTRIM(IFNULL(P.DestinatarioTRK, ''))) AS DestinatarioTRK,
                        LTRIM(RTRIM(IFNULL(C.TRK, ''))) AS ClienteTRK,
                        IFNULL(C.Nome, '') AS Cliente,
                        IFNULL(C.Telefone, '') AS TelefoneCliente,
                        IFNULL(C.Email, '') AS EmailCliente,
                        IFNULL(P.NomeDestinatario, '') AS Destinatario,
                        IFNULL(P.MoradaDestinatario, '') AS MoradaDestinatario,
                        IFNULL(P.CodigoPostalDestinatario, '') AS CodigoPostalDestinatario,
                        IFNULL(P.LocalidadeDestinatario, '') AS LocalidadeDestinatario,
                        IFNULL(P.Estado, '') AS EstadoPedido
                    FROM Pedidos P
                    LEFT JOIN Clientes C
                        ON C.Id = P.ClienteId
                    WHERE
                        (@PorId = 1 AND P.Id = @PedidoId)
                        OR
                        (@NumeroGuiaFormato = 1 AND P.Id = @PedidoIdDaGuia)
                        OR
                        (
                            @PorId = 0
                            AND
                            (
                                UPPER(LTRIM(RTRIM(IFNULL(P.NumeroGuia, '')))) =
                                    UPPER(LTRIM(RTRIM(@Pesquisa)))
                                OR
                                UPPER(LTRIM(RTRIM(IFNULL(P.DestinatarioTRK, '')))) =
                                    UPPER(LTRIM(RTRIM(@Pesquisa)))
                                OR
                                UPPER(LTRIM(RTRIM(IFNULL(C.TRK, '')))) =
                                    UPPER(LTRIM(RTRIM(@Pesquisa)))
                                OR
                                (
                                    LTRIM(RTRIM(IFNULL(P.NumeroGuia, ''))) <> ''
                                    AND LOCATE(
                                        UPPER(LTRIM(RTRIM(P.NumeroGuia))),
                                        UPPER(@Pesquisa)
                                    ) > 0
                                )
                                OR
                                (
                                    LTRIM(RTRIM(IFNULL(P.DestinatarioTRK, ''))) <> ''
                                    AND LOCATE(
                                        UPPER(LTRIM(RTRIM(P.DestinatarioTRK))),
                                        UPPER(@Pesquisa)
                                    ) > 0
                                )
                                OR
                                (
                                    LTRIM(RTRIM(IFNULL(C.TRK, ''))) <> ''
                                    AND LOCATE(
                                        UPPER(LTRIM(RTRIM(C.TRK))),
                                        UPPER(@Pesquisa)
                                    ) > 0
                                )
                                OR
                                (
                                    CHAR_LENGTH(@Pesquisa) >= 20
                                    AND LTRIM(RTRIM(IFNULL(C.Nome, ''))) <> ''
                                    AND LOCATE(
                                        UPPER(LTRIM(RTRIM(C.Nome))),
                                        UPPER(@Pesquisa)
                                    ) > 0
                                )
                            )
                        )
                    ORDER BY
                        CASE
                            WHEN LTRIM(RTRIM(IFNULL(P.NumeroGuia, ''))) <> ''
                                 AND LOCATE(
                                     UPPER(LTRIM(RTRIM(P.NumeroGuia))),
                                     UPPER(@Pesquisa)
                                 ) > 0 THEN 0
                            WHEN LTRIM(RTRIM(IFNULL(P.DestinatarioTRK, ''))) <> ''
                                 AND LOCATE(
                                     UPPER(LTRIM(RTRIM(P.DestinatarioTRK))),
                                     UPPER(@Pesquisa)
                                 ) > 0 THEN 1
                            WHEN LTRIM(RTRIM(IFNULL(C.TRK, ''))) <> ''
                                 AND LOCATE(
                                     UPPER(LTRIM(RTRIM(C.TRK))),
                                     UPPER(@Pesquisa)
                                 ) > 0 THEN 2
                            ELSE 3
                        END,
                        P.Id DESC
                    LIMIT 1", ligacao))
                {
                    // With several candidates the query ranks a guia contained in the input first,
                    // then the order TRK, then the client TRK, then anything else such as the id
                    // from the last six characters, and breaks ties by the highest order id; LIMIT
                    // 1 keeps the best. @PorId and @NumeroGuiaFormato are bools sent as Bit and
                    // compared with 1.
                    comando.Parameters.Add("@PorId", MySqlDbType.Bit).Value =
                        pesquisaPorIdExato;

                    comando.Parameters.Add("@PedidoId", MySqlDbType.Int32).Value =
                        pesquisaPorIdExato ? idExato : 0;

                    comando.Parameters.Add("@NumeroGuiaFormato", MySqlDbType.Bit).Value =
                        pesquisaGuiaFormato;

                    comando.Parameters.Add("@PedidoIdDaGuia", MySqlDbType.Int32).Value =
                        pesquisaGuiaFormato ? idDaGuiaFormato : 0;

                    // The input goes in as typed after trimming; the SQL trims and upper-cases
                    // both sides itself.
                    comando.Parameters.Add("@Pesquisa", MySqlDbType.VarChar, 100).Value =
                        pesquisa;

                    using (MySqlDataReader leitor = comando.ExecuteReader())
                    {
                        // No order: both ids are reset so no movement can act on a previous order,
                        // the grid and history are emptied, and the text is selected so the next
                        // scan replaces it.
                        if (!leitor.Read())
                        {
                            pedidoArmazemSelecionadoId = 0;
                            pedidoArmazemLocalizacaoSelecionadaId = 0;

                            txtPedidoArmazemResumo.Text =
                                "Pedido não encontrado para: " + pesquisa;

                            txtPedidoArmazemLocalAtual.Text =
                                "Localizações atuais: —";

                            gridPedidosArmazem.ItemsSource = null;
                            gridPedidoArmazemHistorico.ItemsSource = null;

                            MessageBox.Show(
                                "Não foi encontrado nenhum pedido ligado ao código indicado.\n\n" +
                                "Pode ler o QR completo ou pesquisar pelo número da guia, TRK do cliente, TRK do pedido ou número do pedido.",
                                "Pedidos no Armazém",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            txtPedidoArmazemPesquisa.Focus();
                            txtPedidoArmazemPesquisa.SelectAll();
                            return;
                        }

                        pedidoArmazemSelecionadoId =
                            Convert.ToInt32(leitor["Id"]);

                        // A newly found order starts with no placement chosen; transfers and exits
                        // then need a grid row, which the selection below may supply.
                        pedidoArmazemLocalizacaoSelecionadaId = 0;

                        string numeroGuia =
                            Convert.ToString(leitor["NumeroGuia"])
                            .Trim();

                        string trkPedido =
                            Convert.ToString(leitor["DestinatarioTRK"])
                            .Trim();

                        string trkCliente =
                            Convert.ToString(leitor["ClienteTRK"])
                            .Trim();

                        string clienteNome =
                            Convert.ToString(leitor["Cliente"])
                            .Trim();

                        string destinatarioNome =
                            Convert.ToString(leitor["Destinatario"])
                            .Trim();

                        string localidadeDestino =
                            Convert.ToString(leitor["LocalidadeDestinatario"])
                            .Trim();

                        // Blank values show as '—'. Example: order 42 with guia 'G1' and nothing
                        // else gives 'Pedido 42 | Guia: G1 | TRK pedido: — | TRK cliente: — |
                        // Cliente: — | Destinatário: — | Localidade: —'.
                        txtPedidoArmazemResumo.Text =
                            "Pedido " + pedidoArmazemSelecionadoId +
                            " | Guia: " +
                            (string.IsNullOrWhiteSpace(numeroGuia)
                                ? "—"
                                : numeroGuia) +
                            " | TRK pedido: " +
                            (string.IsNullOrWhiteSpace(trkPedido)
                                ? "—"
                                : trkPedido) +
                            " | TRK cliente: " +
                            (string.IsNullOrWhiteSpace(trkCliente)
                                ? "—"
                                : trkCliente) +
                            " | Cliente: " +
                            (string.IsNullOrWhiteSpace(clienteNome)
                                ? "—"
                                : clienteNome) +
                            " | Destinatário: " +
                            (string.IsNullOrWhiteSpace(destinatarioNome)
                                ? "—"
                                : destinatarioNome) +
                            " | Localidade: " +
                            (string.IsNullOrWhiteSpace(localidadeDestino)
                                ? "—"
                                : localidadeDestino);
                    }
                }

                // The grid is filtered by the order id as text, so it uses the same substring
                // match as a typed search and can also list other orders (5 also finds 15).
                CarregarPedidosArmazem(pedidoArmazemSelecionadoId.ToString());
                // Runs after the search connection is closed; its database errors land in the
                // MySqlException catch below.
                CarregarHistoricoPedidoArmazem(pedidoArmazemSelecionadoId);

                DataView vistaPedidosArmazem =
                    gridPedidosArmazem.ItemsSource as DataView;

                // The first row of the order that was found: its most recent placement.
                DataRowView linhaPedido = null;

                if (vistaPedidosArmazem != null)
                {
                    foreach (DataRowView linha in vistaPedidosArmazem)
                    {
                        if (Convert.ToInt32(linha["PedidoId"]) == pedidoArmazemSelecionadoId)
                        {
                            linhaPedido = linha;
                            break;
                        }
                    }
                }

                // No row means the order has no placement yet; the placement id stays 0, so only
                // Entrada and Praia can go ahead.
                if (linhaPedido == null)
                {
                    txtPedidoArmazemLocalAtual.Text =
                        "Estado logístico: ainda sem localização no armazém. " +
                        "Selecione Armazém / Altura / Localização e carregue em Entrada.";
                }
                else
                {
                    // Selecting the order's row raises the grid's SelectionChanged event. That sets
                    // the placement id and the volumes field, and it can rewrite the search box.
                    gridPedidosArmazem.SelectedItem = linhaPedido;

                    // Scrolls only when the assignment really selected the row.
                    if (gridPedidosArmazem.SelectedItem != null)
                    {
                        gridPedidosArmazem.ScrollIntoView(
                            gridPedidosArmazem.SelectedItem);
                    }
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível pesquisar o pedido.\n\n" +
                    ex.Message,
                    "Pedidos no Armazém",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CarregarHistoricoPedidoArmazem(int pedidoId)
        {
            // Lists the order's movements newest first, with Id as tie-break; a non-positive id
            // just empties the grid. Left joins keep movements whose origin or destination is NULL
            // (entries have no origin, exits no destination) and show an empty code. There is no
            // try/catch, so database errors go to the caller.
            if (pedidoId <= 0)
            {
                gridPedidoArmazemHistorico.ItemsSource = null;
                return;
            }

            using (MySqlConnection ligacao = Conexao.Abrir())
            using (MySqlCommand comando =
                new MySqlCommand(@"
                SELECT
                    M.DataMovimento,
                    M.TipoMovimento,
                    IFNULL(LO.Codigo, '') AS LocalizacaoOrigem,
                    IFNULL(LD.Codigo, '') AS LocalizacaoDestino,
                    IFNULL(M.Utilizador, '') AS Utilizador,
                    IFNULL(M.Observacoes, '') AS Observacoes
                FROM PedidoArmazemMovimentos M
                LEFT JOIN ArmazemLocalizacoes LO
                    ON LO.Id = M.LocalizacaoOrigemId
                LEFT JOIN ArmazemLocalizacoes LD
                    ON LD.Id = M.LocalizacaoDestinoId
                WHERE M.PedidoId = @PedidoId
                ORDER BY M.DataMovimento DESC, M.Id DESC", ligacao))
            {
                comando.Parameters.Add("@PedidoId", MySqlDbType.Int32).Value = pedidoId;

                DataTable tabela = new DataTable();
                MySqlDataAdapter adaptador = new MySqlDataAdapter(comando);
                adaptador.Fill(tabela);
                gridPedidoArmazemHistorico.ItemsSource = tabela.DefaultView;
            }
        }

        private string ObterUtilizadorAtual()
        {
            // Name written into every placement, summary and movement row; 'Sistema' when the
            // session has no name.
            return string.IsNullOrWhiteSpace(
                Sessao.Nome) ? "Sistema" : Sessao.Nome;
        }

        private bool ValidarPedidoArmazemSelecionado()
        {
            // Both movement paths stop here when no order has been found or selected.
            if (pedidoArmazemSelecionadoId > 0)
                return true;

            MessageBox.Show(
                "Pesquisa ou seleciona primeiro um pedido.",
                "Pedidos no Armazém",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return false;
        }

        private int ObterQuantidadeVolumesPedido()
        {
            int quantidade;

            // Volumes typed by the user, or 0 for anything that is not a positive whole number.
            // Examples: ' 3 ' gives 3, while '0', '-2' and 'abc' give 0; callers treat 0 as
            // invalid.
            return int.TryParse(
                       txtPedidoArmazemQuantidade.Text.Trim(),
                       out quantidade) && quantidade > 0
                ? quantidade
                : 0;
        }

        private void AtualizarResumoPedidoArmazem(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int pedidoId)
        {
            // Upserts the per-order PedidoArmazem summary in the caller's transaction, so it sees
            // the placement change made just before. The derived table U always yields one row:
            // the LocalizacaoId of the order's most recently updated placement (Id breaks ties),
            // or NULL when no placement is left, which sets Estado to 'Fora do armazém'. When the
            // insert hits an existing key, the update keeps the first DataEntrada and refreshes
            // location, state, time and user.
            using (MySqlCommand comando =
                new MySqlCommand(@"
                INSERT INTO PedidoArmazem
                (
                    PedidoId, LocalizacaoId, Estado,
                    DataEntrada, DataAtualizacao,
                    UtilizadorAtualizacao
                )
                SELECT
                    @PedidoId, U.LocalizacaoId,
                    CASE
                        WHEN U.LocalizacaoId IS NULL
                            THEN 'Fora do armazém'
                        ELSE 'Em armazém'
                    END,
                    NOW(), NOW(), @Utilizador
                FROM
                (
                    SELECT
                    (
                        SELECT LocalizacaoId
                        FROM PedidoArmazemLocalizacoes
                        WHERE PedidoId = @PedidoId
                        ORDER BY DataAtualizacao DESC, Id DESC
                        LIMIT 1
                    ) AS LocalizacaoId
                ) U
                ON DUPLICATE KEY UPDATE
                    LocalizacaoId = VALUES(LocalizacaoId),
                    Estado = VALUES(Estado),
                    DataAtualizacao = NOW(),
                    UtilizadorAtualizacao = VALUES(UtilizadorAtualizacao)", conexao, transacao))
            {
                comando.Parameters.Add("@PedidoId", MySqlDbType.Int32).Value =
                    pedidoId;
                comando.Parameters.Add("@Utilizador", MySqlDbType.VarChar, 150).Value =
                    ObterUtilizadorAtual();
                comando.ExecuteNonQuery();
            }
        }

private string ConstruirDescricaoMovimentoPedidoArmazem(
    string tipo,
    int pedidoId,
    int origemId,
    int destinoId,
    int volumes)
{
    // Codes are looked up by id with their own connections, after the commit; 0 stands for no
    // origin or for outside the warehouse.
    string origem = origemId > 0
        ? ObterCodigoLocalizacaoPedidoArmazem(origemId)
        : "(sem origem)";

    string destino = destinoId > 0
        ? ObterCodigoLocalizacaoPedidoArmazem(destinoId)
        : "(fora do armazém)";

    // Example: Transferência of order 42 with 3 volumes from 'A1-C-03-00' to 'A1-C-04-01' gives
    // 'Pedido ID 42 | Transferência | Volumes: 3 | Origem: A1-C-03-00 → Destino: A1-C-04-01'. Any
    // other tipo keeps only these first three parts.
    string descricao =
        "Pedido ID " + pedidoId +
        " | " + tipo +
        " | Volumes: " + volumes;

    // Entrada and Praia name only the destination; Saída names only the origin.
    if (tipo == "Entrada" || tipo == "Praia")
    {
        descricao += " | Destino: " + destino;
    }
    else if (tipo == "Transferência")
    {
        descricao +=
            " | Origem: " + origem +
            " → Destino: " + destino;
    }
    else if (tipo == "Saída")
    {
        descricao +=
            " | Origem: " + origem +
            " → Fora do armazém";
    }

    return descricao;
}

private string ObterCodigoLocalizacaoPedidoArmazem(int localizacaoId)
{
    // Returns the location's trimmed code for the audit text, and an empty string for a
    // non-positive id. A missing row, a blank code or any exception gives 'ID n' instead, e.g. 'ID
    // 17', so building the audit text does not throw from here.
    if (localizacaoId <= 0)
        return string.Empty;

    try
    {
        using (MySqlConnection conexao = Conexao.Abrir())
        using (MySqlCommand comando =
            new MySqlCommand(@"
                SELECT Codigo
                FROM ArmazemLocalizacoes
                WHERE Id = @Id", conexao))
        {
            comando.Parameters.Add(
                "@Id",
                MySqlDbType.Int32).Value = localizacaoId;

            object resultado = comando.ExecuteScalar();

            if (resultado == null ||
                resultado == DBNull.Value)
            {
                return "ID " + localizacaoId;
            }

            string codigo = Convert.ToString(resultado).Trim();

            return string.IsNullOrWhiteSpace(codigo)
                ? "ID " + localizacaoId
                : codigo;
        }
    }
    catch
    {
        return "ID " + localizacaoId;
    }
}

/// <summary>
/// Handles Entrada, Transferência and Saída: the checks below run in a fixed order and each stops
/// with a message, then all changes are written in one transaction. The tipo strings must match
/// exactly, since they pick the branch and are stored as TipoMovimento and in the audit text.
/// </summary>
private void RegistarMovimentoPedidoArmazem(string tipo)
{
    // Permission is checked again here, not only when the window opens.
    if (!VerificarMovimentos())
        return;

    if (!ValidarPedidoArmazemSelecionado())
        return;

    bool entrada = tipo == "Entrada";
    bool transferencia = tipo == "Transferência";

    // The location combo's SelectedValue is taken as the ArmazemLocalizacoes id, 0 when nothing is
    // selected. It is read for every tipo, but a Saída stores no destination.
    int destinoId =
        cmbPedidoArmazemLocalizacao.SelectedValue == null
            ? 0
            : Convert.ToInt32(
                cmbPedidoArmazemLocalizacao.SelectedValue);

    int volumes = ObterQuantidadeVolumesPedido();

    // Only an entry needs a positive volume count; a transfer or exit moves the whole placement
    // row with the volumes stored in it.
    if (entrada && volumes <= 0)
    {
        MessageBox.Show(
            "Indica uma quantidade de volumes superior a zero.",
            "Pedidos no Armazém",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return;
    }

    // Entry and transfer both need a destination location.
    if ((entrada || transferencia) && destinoId <= 0)
    {
        MessageBox.Show(
            "Seleciona a localização de destino.",
            "Pedidos no Armazém",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return;
    }

    // The scanned code must match the chosen destination, with an error box when it does not; this
    // runs after the destination check, so a location is selected.
    if ((entrada || transferencia)
        && !ValidarTrkLocalizacao(true))
    {
        return;
    }

    // The origin is the placement chosen in the grid; an entry never needs one.
    if ((transferencia || tipo == "Saída")
        && pedidoArmazemLocalizacaoSelecionadaId <= 0)
    {
        MessageBox.Show(
            "Selecione na grelha a localização de origem.",
            "Pedidos no Armazém",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return;
    }

    // Declared outside the using blocks so the audit call after the commit can use the origin and
    // volume count read inside the transaction.
    int logOrigemId = 0;
    int logVolumes = 0;

    try
    {
        using (MySqlConnection conexao =
            Conexao.Abrir())
        using (MySqlTransaction transacao =
            conexao.BeginTransaction())
        {
            int origemId = 0;
            int origemVolumes = 0;

            // The source is re-read inside the transaction and restricted to the current order, so
            // a stale grid selection for another order yields no origin. An entry has no origin,
            // whatever placement the grid has selected.
            if (!entrada && pedidoArmazemLocalizacaoSelecionadaId > 0)
            {
                using (MySqlCommand comando =
                    new MySqlCommand(@"
                            SELECT LocalizacaoId, QuantidadeVolumes
                            FROM PedidoArmazemLocalizacoes
                            WHERE Id = @Id
                              AND PedidoId = @PedidoId",
                        conexao, transacao))
                {
                    comando.Parameters.Add(
                        "@Id",
                        MySqlDbType.Int32).Value =
                        pedidoArmazemLocalizacaoSelecionadaId;

                    comando.Parameters.Add(
                        "@PedidoId",
                        MySqlDbType.Int32).Value =
                        pedidoArmazemSelecionadoId;

                    using (MySqlDataReader leitor =
                        comando.ExecuteReader())
                    {
                        if (leitor.Read())
                        {
                            origemId =
                                Convert.ToInt32(
                                    leitor["LocalizacaoId"]);

                            origemVolumes =
                                Convert.ToInt32(
                                    leitor[
                                        "QuantidadeVolumes"]);
                        }
                    }
                }
            }

            logOrigemId = origemId;
            // Example: leaving with a placement that holds 5 volumes logs 5 whatever the quantity
            // box says, while an entry of 3 logs 3.
            logVolumes = entrada
                ? volumes
                : origemVolumes;

            if (entrada)
            {
                // Every entry inserts a new placement row, even at a location where the order
                // already has one, so an order can have several rows in the grid.
                using (MySqlCommand comando =
                    new MySqlCommand(@"
                            INSERT INTO PedidoArmazemLocalizacoes
                            (
                                PedidoId, LocalizacaoId,
                                QuantidadeVolumes,
                                DataEntrada, DataAtualizacao,
                                UtilizadorAtualizacao
                            )
                            VALUES
                            (
                                @PedidoId, @DestinoId,
                                @Quantidade, NOW(),
                                NOW(), @Utilizador
                            )",
                        conexao, transacao))
                {
                    comando.Parameters.Add(
                        "@PedidoId",
                        MySqlDbType.Int32).Value =
                        pedidoArmazemSelecionadoId;

                    comando.Parameters.Add(
                        "@DestinoId",
                        MySqlDbType.Int32).Value =
                        destinoId;

                    comando.Parameters.Add(
                        "@Quantidade",
                        MySqlDbType.Int32).Value =
                        volumes;

                    comando.Parameters.Add(
                        "@Utilizador",
                        MySqlDbType.VarChar,
                        150).Value =
                        ObterUtilizadorAtual();

                    comando.ExecuteNonQuery();
                }
            }
            else if (transferencia)
            {
                // Moving to the placement's own location throws; the catch below shows the
                // message, and the uncommitted transaction is rolled back when disposed.
                if (origemId == destinoId)
                    throw new InvalidOperationException(
                        "A origem e o destino são iguais.");

                // Moves the whole placement row to the destination: QuantidadeVolumes and
                // DataEntrada stay, and the new DataAtualizacao makes it the order's latest
                // placement for the summary.
                using (MySqlCommand comando =
                    new MySqlCommand(@"
                            UPDATE PedidoArmazemLocalizacoes
                            SET LocalizacaoId = @DestinoId,
                                DataAtualizacao = NOW(),
                                UtilizadorAtualizacao = @Utilizador
                            WHERE Id = @Id
                              AND PedidoId = @PedidoId",
                        conexao, transacao))
                {
                    comando.Parameters.Add(
                        "@DestinoId",
                        MySqlDbType.Int32).Value =
                        destinoId;

                    comando.Parameters.Add(
                        "@Utilizador",
                        MySqlDbType.VarChar,
                        150).Value =
                        ObterUtilizadorAtual();

                    comando.Parameters.Add(
                        "@Id",
                        MySqlDbType.Int32).Value =
                        pedidoArmazemLocalizacaoSelecionadaId;

                    // The PedidoId condition limits the change to a placement of the current
                    // order; a placement id of another order changes no row.
                    comando.Parameters.Add(
                        "@PedidoId",
                        MySqlDbType.Int32).Value =
                        pedidoArmazemSelecionadoId;

                    comando.ExecuteNonQuery();
                }
            }
            else
            {
                // Saída removes the placement row; when it was the order's last one, the summary
                // below switches to 'Fora do armazém'.
                using (MySqlCommand comando =
                    new MySqlCommand(@"
                            DELETE FROM PedidoArmazemLocalizacoes
                            WHERE Id = @Id
                              AND PedidoId = @PedidoId",
                        conexao, transacao))
                {
                    comando.Parameters.Add(
                        "@Id",
                        MySqlDbType.Int32).Value =
                        pedidoArmazemLocalizacaoSelecionadaId;

                    // As in the transfer, PedidoId keeps the delete to the current order's
                    // placements.
                    comando.Parameters.Add(
                        "@PedidoId",
                        MySqlDbType.Int32).Value =
                        pedidoArmazemSelecionadoId;

                    comando.ExecuteNonQuery();
                }
            }

            // Runs after the placement change and before the movement row, on the same connection
            // and transaction, so the summary sees the new placements and all three writes commit
            // or roll back together.
            AtualizarResumoPedidoArmazem(
                conexao,
                transacao,
                pedidoArmazemSelecionadoId);

            using (MySqlCommand comando =
                new MySqlCommand(@"
                        INSERT INTO PedidoArmazemMovimentos
                        (
                            PedidoId, TipoMovimento,
                            LocalizacaoOrigemId,
                            LocalizacaoDestinoId,
                            DataMovimento, Utilizador,
                            Observacoes
                        )
                        VALUES
                        (
                            @PedidoId, @Tipo,
                            @OrigemId, @DestinoId,
                            NOW(), @Utilizador,
                            @Observacoes
                        )",
                    conexao, transacao))
            {
                comando.Parameters.Add(
                    "@PedidoId",
                    MySqlDbType.Int32).Value =
                    pedidoArmazemSelecionadoId;

                comando.Parameters.Add(
                    "@Tipo",
                    MySqlDbType.VarChar,
                    30).Value = tipo;

                // No origin, as for an entry or a placement that was not found, is stored as NULL
                // rather than 0.
                comando.Parameters.Add(
                    "@OrigemId",
                    MySqlDbType.Int32).Value =
                    origemId > 0
                        ? (object)origemId
                        : DBNull.Value;

                // Saída has no destination and stores NULL; the other tipos store the combo's
                // location id.
                comando.Parameters.Add(
                    "@DestinoId",
                    MySqlDbType.Int32).Value =
                    tipo == "Saída"
                        ? (object)DBNull.Value
                        : destinoId;

                comando.Parameters.Add(
                    "@Utilizador",
                    MySqlDbType.VarChar,
                    150).Value =
                    ObterUtilizadorAtual();

                // Example: an entry of 3 volumes stores '3 volume(s) adicionados.', and a transfer
                // of a 5-volume placement stores '5 volume(s) movimentados.'.
                comando.Parameters.Add(
                    "@Observacoes",
                    MySqlDbType.VarChar,
                    500).Value =
                    entrada
                        ? volumes +
                          " volume(s) adicionados."
                        : origemVolumes +
                          " volume(s) movimentados.";

                comando.ExecuteNonQuery();
            }

            // Nothing is saved until this commit; an exception before it leaves all three tables
            // unchanged.
            transacao.Commit();
        }

        // Runs after the commit and outside the transaction, with the origin and volumes kept from
        // inside it; a Saída passes destination 0.
        AuditoriaService.Registar(
            "Armazém",
            "MOVIMENTO PEDIDO",
            ConstruirDescricaoMovimentoPedidoArmazem(
                tipo,
                pedidoArmazemSelecionadoId,
                logOrigemId,
                tipo == "Saída"
                    ? 0
                    : destinoId,
                logVolumes));

        // The chosen placement was moved or deleted, so the grid choice is reset and a new one
        // must be picked for the next transfer or exit.
        pedidoArmazemLocalizacaoSelecionadaId = 0;

        // Reloads with the search box text, which the grid selection may have replaced with the
        // order's TRK or id.
        CarregarPedidosArmazem(
            txtPedidoArmazemPesquisa.Text.Trim());

        CarregarHistoricoPedidoArmazem(
            pedidoArmazemSelecionadoId);

        // The message is built from tipo, e.g. 'Saída registada com sucesso.'.
        MessageBox.Show(
            tipo + " registada com sucesso.",
            "Pedidos no Armazém",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
    catch (Exception ex)
    {
        MessageBox.Show(
            "Não foi possível registar o movimento.\n\n" +
            ex.Message,
            "Pedidos no Armazém",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}

        /// <summary>
        /// Records an order dropped straight at a praia/cais: it needs an order, a praia and a
        /// positive volume count, but no armazém structure or scanned code. It inserts a placement
        /// at the praia location, refreshes the summary and logs a 'Praia' movement with no origin,
        /// all in one transaction.
        /// </summary>
        private void RegistarPedidoNaPraia()
        {
            if (!VerificarMovimentos())
                return;

            if (!ValidarPedidoArmazemSelecionado())
                return;

            if (cmbPedidoArmazemPraia.SelectedValue == null)
            {
                MessageBox.Show(
                    "Seleciona a praia/cais.",
                    "Pedidos no Armazém",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The praia combo's SelectedValue is stored as the placement's location id.
            int praiaId = Convert.ToInt32(
                cmbPedidoArmazemPraia.SelectedValue);

            int volumes = ObterQuantidadeVolumesPedido();

            if (volumes <= 0)
            {
                MessageBox.Show(
                    "Indica uma quantidade de volumes superior a zero.",
                    "Pedidos no Armazém",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                using (MySqlConnection conexao =
                    Conexao.Abrir())
                using (MySqlTransaction transacao =
                    conexao.BeginTransaction())
                {
                    // A new placement row, as for an entry; the grid labels it 'Praia' only when
                    // the location's Armazem column is 'PRAIA'.
                    using (MySqlCommand comando =
                        new MySqlCommand(@"
                        INSERT INTO PedidoArmazemLocalizacoes
                        (
                            PedidoId, LocalizacaoId,
                            QuantidadeVolumes,
                            DataEntrada, DataAtualizacao,
                            UtilizadorAtualizacao
                        )
                        VALUES
                        (
                            @PedidoId, @LocalizacaoId,
                            @Quantidade, NOW(),
                            NOW(), @Utilizador
                        )",
                            conexao,
                            transacao))
                    {
                        comando.Parameters.Add(
                            "@PedidoId",
                            MySqlDbType.Int32).Value =
                            pedidoArmazemSelecionadoId;

                        comando.Parameters.Add(
                            "@LocalizacaoId",
                            MySqlDbType.Int32).Value =
                            praiaId;

                        comando.Parameters.Add(
                            "@Quantidade",
                            MySqlDbType.Int32).Value =
                            volumes;

                        comando.Parameters.Add(
                            "@Utilizador",
                            MySqlDbType.VarChar,
                            150).Value =
                            ObterUtilizadorAtual();

                        comando.ExecuteNonQuery();
                    }

                    // Same place in the sequence as for the other movements: after the placement
                    // insert and before the movement row, in the same transaction.
                    AtualizarResumoPedidoArmazem(
                        conexao,
                        transacao,
                        pedidoArmazemSelecionadoId);

                    using (MySqlCommand comando =
                        new MySqlCommand(@"
                        INSERT INTO PedidoArmazemMovimentos
                        (
                            PedidoId, TipoMovimento,
                            LocalizacaoOrigemId,
                            LocalizacaoDestinoId,
                            DataMovimento, Utilizador,
                            Observacoes
                        )
                        VALUES
                        (
                            @PedidoId, 'Praia',
                            NULL, @DestinoId,
                            NOW(), @Utilizador,
                            @Observacoes
                        )",
                            conexao,
                            transacao))
                    {
                        comando.Parameters.Add(
                            "@PedidoId",
                            MySqlDbType.Int32).Value =
                            pedidoArmazemSelecionadoId;

                        comando.Parameters.Add(
                            "@DestinoId",
                            MySqlDbType.Int32).Value =
                            praiaId;

                        comando.Parameters.Add(
                            "@Utilizador",
                            MySqlDbType.VarChar,
                            150).Value =
                            ObterUtilizadorAtual();

                        comando.Parameters.Add(
                            "@Observacoes",
                            MySqlDbType.VarChar,
                            500).Value =
                            volumes +
                            " volume(s) registados na praia/cais.";

                        comando.ExecuteNonQuery();
                    }

                    transacao.Commit();
                }

                // Audit text such as 'Pedido ID 42 | Praia | Volumes: 2 | Destino: PRAIA-01', with
                // no origin.
                AuditoriaService.Registar(
                    "Armazém",
                    "MOVIMENTO PEDIDO",
                    ConstruirDescricaoMovimentoPedidoArmazem(
                        "Praia",
                        pedidoArmazemSelecionadoId,
                        0,
                        praiaId,
                        volumes));

                // Reloads the grid with the current search text and the order's history so the new
                // praia placement shows.
                CarregarPedidosArmazem(
                    txtPedidoArmazemPesquisa.Text.Trim());

                CarregarHistoricoPedidoArmazem(
                    pedidoArmazemSelecionadoId);

                MessageBox.Show(
                    "Praia registada com sucesso.",
                    "Pedidos no Armazém",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível registar o pedido na praia/cais.\n\n" +
                    ex.Message,
                    "Pedidos no Armazém",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        // ============================================================
        // EVENTOS
        // ============================================================

        private void btnPedidoArmazemPesquisar_Click(
            object sender,
            RoutedEventArgs e)
        {
            PesquisarPedidoArmazem();
        }

        /// <summary>
        /// Starts a search by itself when the trimmed box holds exactly 14 digits, such as a full
        /// guia number typed or scanned, with no Enter needed; other text waits for Enter or the
        /// button.
        /// </summary>
        private void txtPedidoArmazemPesquisa_TextChanged(
            object sender,
            System.Windows.Controls.TextChangedEventArgs e)
        {
            // Skips during construction and while a search it started is still running, because
            // that search can write into this box through the grid selection.
            if (!IsLoaded || pesquisaAutomaticaEmCurso)
                return;

            string texto = (txtPedidoArmazemPesquisa.Text ?? string.Empty).Trim();
            bool pareceGuiaCompleta = texto.Length == 14;

            if (pareceGuiaCompleta)
            {
                // Any non-digit cancels it: '1234567800004A' does not trigger a search.
                for (int i = 0; i < texto.Length; i++)
                {
                    if (!char.IsDigit(texto[i]))
                    {
                        pareceGuiaCompleta = false;
                        break;
                    }
                }
            }

            if (!pareceGuiaCompleta)
                return;

            // The finally resets the flag even when the search throws, so later typing can still
            // trigger searches.
            try
            {
                pesquisaAutomaticaEmCurso = true;
                PesquisarPedidoArmazem();
            }
            finally
            {
                pesquisaAutomaticaEmCurso = false;
            }
        }

        private void txtPedidoArmazemPesquisa_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            // Enter runs the search for any text; Handled stops further processing of the key.
            if (e.Key == Key.Return)
            {
                PesquisarPedidoArmazem();
                e.Handled = true;
            }
        }

        private void btnPedidoArmazemEntrada_Click(
            object sender,
            RoutedEventArgs e)
        {
            // The tipo literal selects the entry branch and is stored as TipoMovimento.
            RegistarMovimentoPedidoArmazem("Entrada");
        }

        private void btnPedidoArmazemPraiaSemEstrutura_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Needs only an order, a praia selection and a positive volume count.
            RegistarPedidoNaPraia();
        }

        private void btnPedidoArmazemTransferir_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Needs a placement chosen in the grid as origin and a confirmed destination location.
            RegistarMovimentoPedidoArmazem("Transferência");
        }

        private void btnPedidoArmazemSaida_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Needs only a placement chosen in the grid; the destination combo is not stored.
            RegistarMovimentoPedidoArmazem("Saída");
        }

        private void gridPedidosArmazem_SelectionChanged(
            object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            DataRowView linha =
                gridPedidosArmazem.SelectedItem as DataRowView;

            // A null row, meaning nothing is selected, returns at once and keeps the ids set
            // earlier.
            if (linha == null)
                return;

            // Clicking a row switches the form to that row's order and placement; this is the only
            // place the placement id is set.
            pedidoArmazemSelecionadoId = Convert.ToInt32(linha["PedidoId"]);
            pedidoArmazemLocalizacaoSelecionadaId =
                Convert.ToInt32(linha["PedidoLocalizacaoId"]);

            // Rewrites the search box with the order TRK, or the id when the TRK is blank; a
            // 14-digit value here can start the automatic search unless one is already running.
            txtPedidoArmazemPesquisa.Text =
                string.IsNullOrWhiteSpace(Convert.ToString(linha["TRK"]))
                    ? pedidoArmazemSelecionadoId.ToString()
                    : Convert.ToString(linha["TRK"]);

            txtPedidoArmazemResumo.Text =
                "Pedido " + pedidoArmazemSelecionadoId +
                " | TRK: " + Convert.ToString(linha["TRK"]) +
                " | Cliente: " + Convert.ToString(linha["Cliente"]) +
                " | Destinatário: " +
                Convert.ToString(linha["Destinatario"]);

            txtPedidoArmazemLocalAtual.Text =
                "Localização selecionada: " +
                Convert.ToString(linha["LocalizacaoCodigo"]) +
                " | Volumes: " +
                Convert.ToString(linha["QuantidadeVolumes"]);

            // Prefills volumes with the placement's stored count; an entry uses this box, while
            // transfers and exits use the stored count anyway.
            txtPedidoArmazemQuantidade.Text =
                Convert.ToString(linha["QuantidadeVolumes"]);

            CarregarHistoricoPedidoArmazem(pedidoArmazemSelecionadoId);
        }

        private void LimparPedidoArmazem()
        {
            // Returns the form to no order and no placement; the search box and placements grid
            // stay as they are, and btnLimpar_Click clears them.
            pedidoArmazemSelecionadoId = 0;
            pedidoArmazemLocalizacaoSelecionadaId = 0;

            txtPedidoArmazemResumo.Text =
                "Pesquise um TRK ou número de pedido.";

            txtPedidoArmazemLocalAtual.Text =
                "Localizações atuais: —";

            // Clearing a selected armazém or praia raises its handler; the armazém handler then
            // also empties heights and locations and re-enables the scan controls.
            cmbPedidoArmazemArmazem.SelectedIndex = -1;
            cmbPedidoArmazemAltura.ItemsSource = null;
            cmbPedidoArmazemLocalizacao.ItemsSource = null;
            cmbPedidoArmazemPraia.SelectedIndex = -1;

            // One volume by default, so a single-volume entry needs no typing.
            txtPedidoArmazemQuantidade.Text = "1";
            txtPedidoArmazemTrkLocalizacao.Clear();
            chkPedidoArmazemConfirmacaoManual.IsChecked = false;

            gridPedidoArmazemHistorico.ItemsSource = null;
        }

        private void btnLimpar_Click(
            object sender,
            RoutedEventArgs e)
        {
            // The cleared text is not 14 digits, so no automatic search starts.
            txtPedidoArmazemPesquisa.Clear();
            LimparPedidoArmazem();
            // Reloads every placement, since the grid kept its last filter.
            CarregarPedidosArmazem("");
        }

        private void btnFechar_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
