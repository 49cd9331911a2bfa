/*
 * Shows an administrator-only window that merges the audit log with rows derived from orders and
 * warehouse movements, lets the user filter them, and exports what remains visible. Each load
 * builds a new DataTable from one UNION query, binds its DefaultView to the grid and reapplies the
 * search text, module, operation and date choices as a RowFilter on that view. The counters and
 * the CSV export read that filtered view, and the PDF export receives the grid bound to it. The
 * module and operation combos are rebuilt from distinct database values before the data is loaded,
 * keeping the earlier choice when it still exists. AuditoriaService writes new audit rows,
 * including this window's own denied-access and export events, and only traces its failures to
 * debug output.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using MySqlConnector;

namespace Transportadora_1
{
    public partial class Auditoria : Window
    {
        /// <summary>
        /// Last table that loaded without error; null until the first load, and replaced by a new
        /// table on each reload. Its DefaultView carries the RowFilter, so it is the one source for
        /// what the grid shows, counts and exports.
        /// </summary>
        private DataTable tabelaAuditoria;

        public Auditoria()
        {
            InitializeComponent();

            // The profile check ignores case, so "administrador" also passes; a null profile fails
            // it.
            if (!string.Equals(Sessao.Perfil, "Administrador",
                StringComparison.OrdinalIgnoreCase))
            {
                // Registar swallows its own errors, so a database failure while logging the
                // attempt does not stop the denial.
                AuditoriaService.Registar(
                    "Auditoria",
                    "ACESSO NEGADO",
                    "Tentativa de acesso à janela de Auditoria sem perfil de Administrador.");

                MessageBox.Show(
                    "Apenas administradores podem aceder à auditoria.",
                    "Acesso negado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Closed from Loaded, once the caller has shown it. Returning here skips loading
                // and the Activated subscription, so a window that is closing never queries the
                // database.
                Loaded += (s, e) => Close();
                return;
            }

            // Filters load before the data because CarregarAuditoria ends in AplicarFiltros, which
            // reads the combo selections. Neither call is inside a try, so a database error here
            // leaves the constructor as an exception.
            CarregarFiltros();
            CarregarAuditoria();

            // Sempre que a janela volta a ganhar foco, os registos são recarregados.
            this.Activated += Auditoria_Activated;
        }

        // --------------------
        // ESTATÍSTICAS
        // --------------------
        private void AtualizarEstatisticas()
        {
            // Only reached before any table has loaded; a loaded but empty table takes the
            // counting path and yields zeros anyway.
            if (tabelaAuditoria == null)
            {
                LimparEstatisticas();
                return;
            }

            // DefaultView has the current RowFilter applied, so every counter reflects the
            // filtered rows, not the whole table. Each ContarOperacao call walks the view again.
            DataView view = tabelaAuditoria.DefaultView;

            txtTotalAuditoria.Text = view.Count.ToString();
            txtTotalLogins.Text = ContarOperacao(view, "LOGIN").ToString();
            txtTotalInsercoes.Text = ContarOperacao(view, "INSERIR").ToString();
            txtTotalEdicoes.Text = ContarOperacao(view, "EDITAR").ToString();
            txtTotalEliminacoes.Text = ContarOperacao(view, "ELIMINAR").ToString();
            txtTotalAcessosNegados.Text =
                ContarOperacao(view, "ACESSO NEGADO").ToString();
        }

        /// <summary>
        /// Counts rows whose Operacao equals the given name ignoring case, so "login" counts toward
        /// LOGIN but "LOGIN FALHADO" does not; DBNull becomes the empty string and never matches.
        /// </summary>
        private int ContarOperacao(DataView view, string operacao)
        {
            int total = 0;

            foreach (DataRowView row in view)
            {
                string operacaoLinha = row["Operacao"] == DBNull.Value
                    ? string.Empty
                    : row["Operacao"].ToString();

                if (string.Equals(
                    operacaoLinha,
                    operacao,
                    StringComparison.OrdinalIgnoreCase))
                {
                    total++;
                }
            }

            return total;
        }

        /// <summary>
        /// Called only when no table exists, so the counters show zero instead of values from an
        /// earlier state.
        /// </summary>
        private void LimparEstatisticas()
        {
            txtTotalAuditoria.Text = "0";
            txtTotalLogins.Text = "0";
            txtTotalInsercoes.Text = "0";
            txtTotalEdicoes.Text = "0";
            txtTotalEliminacoes.Text = "0";
            txtTotalAcessosNegados.Text = "0";
        }

        // --------------------
        // DETALHES
        // --------------------
        private void gridAuditoria_MouseDoubleClick(
            object sender,
            MouseButtonEventArgs e)
        {
            // The cast works because the grid is bound to a DataView, whose items are DataRowView;
            // it gives null when no row is selected.
            DataRowView linha = gridAuditoria.SelectedItem as DataRowView;

            if (linha == null)
            {
                MessageBox.Show(
                    "Selecione um registo da auditoria.",
                    "Auditoria",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The row view itself is passed, so the details window reads the same row object the
            // grid shows; Owner ties the dialog to this window and ShowDialog blocks until it
            // closes.
            DetalhesAuditoria janela = new DetalhesAuditoria(linha);
            janela.Owner = this;
            janela.ShowDialog();
        }

        // --------------------
        // EXPORTAÇÃO
        // --------------------

        // Botão "Exportar PDF": gera o relatório PDF a partir da grelha da auditoria.
        private void btnExportarPDF_Click(object sender, RoutedEventArgs e)
        {
            // Count is taken on the filtered view, so a filter that hides every row also blocks
            // the export.
            if (tabelaAuditoria == null || tabelaAuditoria.DefaultView.Count == 0)
            {
                MessageBox.Show(
                    "Não existem registos para exportar.",
                    "Auditoria",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            ExportarPDF.Gerar(
                gridAuditoria,
                "Relatório de Auditoria");
        }

        // --------------------
        // FILTROS
        // --------------------
        private void CarregarFiltros()
        {
            // The current choices are captured as text before Clear wipes the items, so a reload
            // can restore them; with nothing selected yet, as on the first load, the sentinels are
            // used.
            string filtroModuloAtual = cmbModulo.SelectedItem != null
                ? cmbModulo.SelectedItem.ToString()
                : "Todos";

            string filtroOperacaoAtual = cmbOperacao.SelectedItem != null
                ? cmbOperacao.SelectedItem.ToString()
                : "Todas";

            cmbModulo.Items.Clear();
            cmbOperacao.Items.Clear();

            // Sentinels go in first so index 0 means no filter, which btnLimparFiltros_Click and
            // the fallback in SelecionarItemCombo rely on.
            cmbModulo.Items.Add("Todos");
            cmbOperacao.Items.Add("Todas");

            // Both queries share one connection; each reader is disposed by its using before the
            // next command runs, since a MySQL connection allows only one open reader at a time.
            using (MySqlConnection ligacao = Conexao.Abrir())
            {
                string sqlModulos =
                    @"SELECT DISTINCT Modulo
                      FROM Auditoria
                      WHERE Modulo IS NOT NULL
                      ORDER BY Modulo";

                using (MySqlCommand cmd = new MySqlCommand(sqlModulos, ligacao))
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        cmbModulo.Items.Add(reader["Modulo"].ToString());
                    }
                }

                string sqlOperacoes =
                    @"SELECT DISTINCT Operacao
                      FROM Auditoria
                      WHERE Operacao IS NOT NULL
                      ORDER BY Operacao";

                using (MySqlCommand cmd = new MySqlCommand(sqlOperacoes, ligacao))
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        cmbOperacao.Items.Add(
                            reader["Operacao"].ToString());
                    }
                }
            }

            // Restoring happens after both lists are filled, so a choice that still exists in the
            // new data stays selected.
            SelecionarItemCombo(
                cmbModulo,
                filtroModuloAtual,
                "Todos");
            SelecionarItemCombo(
                cmbOperacao,
                filtroOperacaoAtual,
                "Todas");
        }

        /// <summary>
        /// Selects the first item equal to valor ignoring case; e.g. an earlier "Pedidos" module
        /// that is still present is reselected, while one that no longer exists falls back to
        /// valorPadrao.
        /// </summary>
        private void SelecionarItemCombo(
            ComboBox comboBox,
            string valor,
            string valorPadrao)
        {
            foreach (object item in comboBox.Items)
            {
                if (string.Equals(
                    item.ToString(),
                    valor,
                    StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            // Assigning a string selects the equal string item; if valorPadrao is not among the
            // items the selection stays null, which the next check catches by taking the first
            // item.
            comboBox.SelectedItem = valorPadrao;

            if (comboBox.SelectedItem == null
                && comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        // --------------------
        // CARREGAMENTO
        // --------------------
        private void CarregarAuditoria()
        {
            // Three sources are merged into one column layout so grid, filters and exports treat
            // them alike: audit rows keep their positive Id, order rows get -(1000000 + Id) and
            // movement rows get -Id, e.g. order 42 becomes -1000042 and movement 42 becomes -42.
            // Text columns pass through IFNULL or COALESCE, so the table holds empty strings or
            // '-' rather than DBNull.
            using (MySqlConnection ligacao = Conexao.Abrir())
            {
                // Orders use INNER JOIN Clientes, so an order without a matching client is left
                // out, while movements use LEFT JOINs and stay even when order, client or location
                // is missing. An order with no DataPedido takes the query time. The sort puts the
                // newest first and, on equal times, positive audit Ids before the negative derived
                // ones.
                string sql = @"
                    SELECT
                        A.Id,
                        A.DataHora,
                        IFNULL(A.NomeUsuario, '') AS NomeUsuario,
                        IFNULL(A.Perfil, '') AS Perfil,
                        IFNULL(A.Modulo, '') AS Modulo,
                        IFNULL(A.Operacao, '') AS Operacao,
                        IFNULL(A.Descricao, '') AS Descricao,
                        IFNULL(A.Computador, '') AS Computador
                    FROM Auditoria A

                    UNION ALL

                    SELECT
                        -(1000000 + P.Id) AS Id,
                        IFNULL(P.DataPedido, NOW()) AS DataHora,
                        '' AS NomeUsuario,
                        'Pedido' AS Perfil,
                        'Pedidos' AS Modulo,
                        'DADOS DO PEDIDO' AS Operacao,
                        CONCAT(
                            'Pedido ID: ', P.Id,
                            ' | Guia: ', COALESCE(NULLIF(LTRIM(RTRIM(P.NumeroGuia)), ''), '-'),
                            ' | TRK: ', COALESCE(NULLIF(LTRIM(RTRIM(C.TRK)), ''), '-'),
                            ' | Cliente: ', COALESCE(NULLIF(LTRIM(RTRIM(C.Nome)), ''), '-'),
                            ' | Expedidor: ', COALESCE(NULLIF(LTRIM(RTRIM(P.NomeExpedidor)), ''), '-'),
                            ' | Destinatário: ', COALESCE(NULLIF(LTRIM(RTRIM(P.NomeDestinatario)), ''), '-'),
                            ' | Morada expedidor: ', COALESCE(NULLIF(LTRIM(RTRIM(P.MoradaExpedidor)), ''), '-'),
                            ' | Morada destinatário: ', COALESCE(NULLIF(LTRIM(RTRIM(P.MoradaDestinatario)), ''), '-')
                        ) AS Descricao,
                        '' AS Computador
                    FROM Pedidos P
                    INNER JOIN Clientes C
                        ON C.Id = P.ClienteId

                    UNION ALL

                    SELECT
                        -M.Id AS Id,
                        M.DataMovimento AS DataHora,
                        IFNULL(NULLIF(LTRIM(RTRIM(M.Utilizador)), ''), 'Sistema')
                            AS NomeUsuario,
                        'Armazém' AS Perfil,
                        'Armazém - Pedidos' AS Modulo,
                        IFNULL(NULLIF(LTRIM(RTRIM(M.TipoMovimento)), ''), 'MOVIMENTO')
                            AS Operacao,
                        CONCAT(
                            'Pedido ID: ', M.PedidoId,
                            ' | Guia: ', COALESCE(NULLIF(LTRIM(RTRIM(P.NumeroGuia)), ''), '-'),
                            ' | TRK: ', COALESCE(NULLIF(LTRIM(RTRIM(C.TRK)), ''), '-'),
                            ' | Cliente: ', COALESCE(NULLIF(LTRIM(RTRIM(C.Nome)), ''), '-'),
                            ' | Destinatário: ', COALESCE(NULLIF(LTRIM(RTRIM(P.NomeDestinatario)), ''), '-'),
                            ' | Origem: ', COALESCE(NULLIF(LTRIM(RTRIM(LO.Codigo)), ''), '-'),
                            ' | Destino: ', COALESCE(NULLIF(LTRIM(RTRIM(LD.Codigo)), ''), '-'),
                            CASE
                                WHEN NULLIF(LTRIM(RTRIM(M.Observacoes)), '') IS NULL
                                    THEN ''
                                ELSE CONCAT(' | ', M.Observacoes)
                            END
                        ) AS Descricao,
                        '' AS Computador
                    FROM PedidoArmazemMovimentos M
                    LEFT JOIN Pedidos P
                        ON P.Id = M.PedidoId
                    LEFT JOIN Clientes C
                        ON C.Id = P.ClienteId
                    LEFT JOIN ArmazemLocalizacoes LO
                        ON LO.Id = M.LocalizacaoOrigemId
                    LEFT JOIN ArmazemLocalizacoes LD
                        ON LD.Id = M.LocalizacaoDestinoId

                    ORDER BY DataHora DESC, Id DESC";

                MySqlDataAdapter adaptador = new MySqlDataAdapter(sql, ligacao);

                // Filled first and kept only once the query succeeds, so a failed reload leaves
                // the table that the grid still shows.
                DataTable tabela = new DataTable();
                adaptador.Fill(tabela);
                tabelaAuditoria = tabela;
            }

            // ItemsSource is cleared before Items.Clear because WPF refuses direct changes to
            // Items while an ItemsSource is bound.
            gridAuditoria.ItemsSource = null;

            if (gridAuditoria.Items.Count > 0)
                gridAuditoria.Items.Clear();

            gridAuditoria.ItemsSource = tabelaAuditoria.DefaultView;
            // The new DefaultView starts with no RowFilter, so the filters must be reapplied after
            // binding, or the grid would show every row while the controls still show a filter.
            AplicarFiltros();
        }

        private void AplicarFiltros()
        {
            // Guards calls that arrive before CarregarAuditoria has stored a table.
            if (tabelaAuditoria == null) return;

            // "1 = 1" is always true, so each condition below can be appended as " AND ..."
            // without tracking whether one came first; with nothing set, every row shows.
            string filtro = "1 = 1";

            // Single quotes are doubled because the text sits inside a RowFilter string literal,
            // e.g. D'Ávila becomes D''Ávila; this runs before EscaparLike, which leaves quotes
            // untouched.
            string pesquisa = txtPesquisar.Text.Trim().Replace("'", "''");

            if (!string.IsNullOrWhiteSpace(pesquisa))
            {
                string padrao = EscaparLike(pesquisa);

                // The same contains-pattern is tested on six text columns; Id and DataHora are not
                // searched.
                filtro += " AND (" +
                          $"NomeUsuario LIKE '%{padrao}%' OR " +
                          $"Perfil LIKE '%{padrao}%' OR " +
                          $"Modulo LIKE '%{padrao}%' OR " +
                          $"Operacao LIKE '%{padrao}%' OR " +
                          $"Descricao LIKE '%{padrao}%' OR " +
                          $"Computador LIKE '%{padrao}%'" +
                          ")";
            }

            // The sentinel check is an exact, case-sensitive string comparison, and the chosen
            // value is matched with = in the filter expression.
            if (cmbModulo.SelectedItem != null &&
                cmbModulo.SelectedItem.ToString() != "Todos")
            {
                string modulo = cmbModulo.SelectedItem.ToString().Replace("'", "''");
                filtro += $" AND Modulo = '{modulo}'";
            }

            if (cmbOperacao.SelectedItem != null &&
                cmbOperacao.SelectedItem.ToString() != "Todas")
            {
                string operacao = cmbOperacao.SelectedItem.ToString().Replace("'", "''");
                filtro += $" AND Operacao = '{operacao}'";
            }

            if (dpDataInicio.SelectedDate.HasValue)
            {
                DateTime dataInicio = dpDataInicio.SelectedDate.Value.Date;
                // The start is cut to midnight so the whole first day is included; the filter
                // expression reads #...# literals as month/day/year.
                filtro += $" AND DataHora >= #{dataInicio:MM/dd/yyyy}#";
            }

            if (dpDataFim.SelectedDate.HasValue)
            {
                // One day is added and the test is strict, so the chosen end day is kept in full:
                // an end of 15/03 becomes DataHora < 16/03 00:00, keeping 15/03 23:59:59. A start
                // after the end matches nothing.
                DateTime dataFim = dpDataFim.SelectedDate.Value.Date.AddDays(1);
                filtro += $" AND DataHora < #{dataFim:MM/dd/yyyy}#";
            }

            // Setting RowFilter refilters the bound view at once, so the grid updates without
            // rebinding, and the counters are refreshed right after to match.
            tabelaAuditoria.DefaultView.RowFilter = filtro;
            AtualizarEstatisticas();
        }

        // Os carateres especiais do LIKE da DataView são tratados como texto literal.
        private string EscaparLike(string valor)
        {
            StringBuilder sb = new StringBuilder();

            // Each of [, ], * and % is wrapped in brackets, e.g. "50%" becomes "50[%]" and "a*b"
            // becomes "a[*]b", so the % signs added around the pattern stay the only wildcards.
            foreach (char c in valor)
            {
                if (c == '[' || c == ']' || c == '*' || c == '%')
                    sb.Append('[').Append(c).Append(']');
                else
                    sb.Append(c);
            }

            return sb.ToString();
        }

        // --------------------
        // EVENTOS
        // --------------------
        private void txtPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refilters on every keystroke; only the in-memory view is touched, never the
            // database.
            AplicarFiltros();
        }

        /// <summary>
        /// Uses the base EventArgs signature, so one method can serve controls whose events pass
        /// different argument types.
        /// </summary>
        private void Filtro_Changed(object sender, EventArgs e)
        {
            AplicarFiltros();
        }

        private void btnLimparFiltros_Click(object sender, RoutedEventArgs e)
        {
            txtPesquisar.Clear();
            if (cmbModulo.Items.Count > 0) cmbModulo.SelectedIndex = 0;
            if (cmbOperacao.Items.Count > 0) cmbOperacao.SelectedIndex = 0;
            dpDataInicio.SelectedDate = null;
            dpDataFim.SelectedDate = null;
            AplicarFiltros();
        }

        /// <summary>
        /// Recarrega os filtros (módulos e operações) e os registos da auditoria a partir
        /// da base de dados, mantendo as seleções atuais dos combos quando ainda existem.
        /// Feedback com MessageBox em caso de sucesso/erro.
        /// </summary>
        private void btnAtualizar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If CarregarFiltros throws, CarregarAuditoria does not run and the grid keeps the
                // previous table; a failure inside the data load also keeps the previous table.
                CarregarFiltros();
                CarregarAuditoria();

                MessageBox.Show(
                    "Registos atualizados com sucesso.",
                    "Auditoria",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível atualizar os registos da auditoria.\n\n" +
                    ex.Message,
                    "Erro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        // Botão "Exportar Excel": exporta todos os registos visíveis da grelha para CSV
        // (compatível com Excel) através de SaveFileDialog. Gera um ficheiro .csv com
        // cabeçalhos e dados na codificação UTF-8 (com BOM, para que o Excel abra
        // corretamente os acentos) e mostra um MessageBox com total exportado e caminho
        // do ficheiro em caso de sucesso.
        private void btnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            if (tabelaAuditoria == null ||
                tabelaAuditoria.DefaultView.Count == 0)
            {
                MessageBox.Show(
                    "Não existem registos para exportar.",
                    "Auditoria",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Abre uma janela do Windows para o utilizador escolher pasta e nome do ficheiro CSV.
            SaveFileDialog janelaGuardar = new SaveFileDialog
            {
                Title = "Exportar auditoria para Excel",
                Filter = "Ficheiro CSV (*.csv)|*.csv",
                DefaultExt = ".csv",
                AddExtension = true,
                FileName = $"Auditoria_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            // A cancelled dialog returns false or null, so nothing is written or logged.
            if (janelaGuardar.ShowDialog() != true) return;

            try
            {
                // StringBuilder acumula o conteúdo do CSV em memória antes de escrever no
                // disco. Mais eficiente do que concatenar strings linha a linha.
                StringBuilder sb = new StringBuilder();

                // Cabeçalho das colunas (mesma ordem da tabela da auditoria).
                sb.AppendLine("ID;Data/Hora;Utilizador;Perfil;Módulo;Operação;Descrição;Computador");

                // Walks the filtered view, so the file holds exactly the rows visible under the
                // current filters, in the view's current order.
                foreach (DataRowView linha in tabelaAuditoria.DefaultView)
                {
                    // Derived rows have negative Ids such as -1000042; PrepararCampoCsv leaves
                    // them without an apostrophe because they parse as numbers.
                    string id = PrepararCampoCsv(linha["Id"].ToString());

                    // Data/Hora vem da base como DATETIME (ou DBNull). Convertemos
                    // para texto legível em português: dd/MM/yyyy HH:mm:ss.
                    string dataHora = string.Empty;
                    if (linha["DataHora"] != DBNull.Value)
                    {
                        dataHora = Convert.ToDateTime(linha["DataHora"]).ToString("dd/MM/yyyy HH:mm:ss");
                    }

                    string usuario = PrepararCampoCsv(linha["NomeUsuario"].ToString());
                    string perfil = PrepararCampoCsv(linha["Perfil"].ToString());
                    string modulo = PrepararCampoCsv(linha["Modulo"].ToString());
                    string operacao = PrepararCampoCsv(linha["Operacao"].ToString());
                    string descricao = PrepararCampoCsv(linha["Descricao"].ToString());
                    string computador = PrepararCampoCsv(linha["Computador"].ToString());

                    // Ponto e vírgula como separador: padrão do Excel em português (Portugal/
                    // Brasil). Usar vírgula quebraria as colunas se o valor tiver vírgula.
                    sb.AppendLine(
                        id + ";" +
                        PrepararCampoCsv(dataHora) + ";" +
                        usuario + ";" +
                        perfil + ";" +
                        modulo + ";" +
                        operacao + ";" +
                        descricao + ";" +
                        computador);
                }

                // UTF-8 com BOM (UTF8Encoding(true)) faz o Excel reconhecer a codificação
                // automaticamente e mostrar corretamente os acentos (OPERAÇÃO, Guimarães).
                File.WriteAllText(
                    janelaGuardar.FileName,
                    sb.ToString(),
                    new UTF8Encoding(true));

                // Read from the same view after writing, so it equals the number of data lines in
                // the file.
                int totalExportado = tabelaAuditoria.DefaultView.Count;

                // The export is itself audited; Registar swallows its own errors, so a logging
                // failure does not reach the catch below.
                AuditoriaService.Registar(
                    "Auditoria",
                    "EXPORTAR EXCEL",
                    $"Exportou {totalExportado} registo(s) da Auditoria. " +
                    $"Ficheiro: {Path.GetFileName(janelaGuardar.FileName)}.");

                MessageBox.Show(
                    "Exportação concluída com sucesso.\n\n" +
                    $"Registos exportados: {totalExportado}\n" +
                    $"Ficheiro: {janelaGuardar.FileName}",
                    "Exportação concluída",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Reloading makes the new EXPORTAR EXCEL row, and any operation value it adds,
                // appear in the grid and the combos.
                CarregarFiltros();
                CarregarAuditoria();
            }
            catch (Exception ex)
            {
                // Reached for errors such as a file that cannot be written; the failure is logged
                // through the same service as a success.
                AuditoriaService.Registar(
                    "Auditoria",
                    "FALHA NA EXPORTAÇÃO",
                    $"Falha ao exportar a Auditoria. Erro: {ex.Message}");

                MessageBox.Show(
                    "Não foi possível exportar os registos.\n\n" + ex.Message,
                    "Erro de exportação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Every field comes back quoted: null gives "", a=b stays "a=b", and =SOMA(A1) becomes
        /// "'=SOMA(A1)".
        /// </summary>
        private string PrepararCampoCsv(string valor)
        {
            if (valor == null) return "\"\"";

            // Dentro de aspas, os carateres ';' ficam na mesma célula; as quebras de linha
            // são substituídas por espaços. Aspas duplas internas duplicam-se ("") para
            // ficarem literais no Excel. Textos que começam por '=', '+', '-', '@' ou tabulação
            // (e que não são números) levam um apóstrofo inicial para o Excel os mostrar como
            // texto e não como fórmula.
            string textoPreparado = valor
                .Replace("\"", "\"\"")
                .Replace("\r", " ")
                .Replace("\n", " ");

            // The number test keeps signed values like -42 or +3.5 unchanged, so negative Ids are
            // not turned into text; only text that starts with one of the listed characters and is
            // not a number gets the apostrophe.
            if (textoPreparado.Length > 0
                && "=+-@\t".IndexOf(textoPreparado[0]) >= 0
                && !double.TryParse(
                    textoPreparado,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out _))
            {
                textoPreparado = "'" + textoPreparado;
            }

            return "\"" + textoPreparado + "\"";
        }

        /// <summary>
        /// Atualiza silenciosamente os registos da auditoria sempre que a janela ganha foco.
        /// Não mostra MessageBox; os dados novos aparecem logo na grelha.
        /// </summary>
        private void Auditoria_Activated(object sender, EventArgs e)
        {
            // Each activation rebuilds the table and reapplies the filters but does not reload the
            // combos, so new module or operation values appear only after Atualizar or an export.
            // Each reload binds a new view, so the grid's earlier selection does not carry over.
            try
            {
                CarregarAuditoria();
            }
            catch
            {
                // Não incomoda o utilizador aqui: o botão "Atualizar" mostra o erro em detalhe.
            }
        }
    }

    /// <summary>
    /// Writes one audit row per call on its own connection, filling the user fields from Sessao and
    /// the computer field from the machine name.
    /// </summary>
    public static class AuditoriaService
    {
        public static void Registar(
            string modulo,
            string operacao,
            string descricao)
        {
            try
            {
                using (MySqlConnection ligacao = Conexao.Abrir())
                {
                    // The timestamp comes from NOW() on the database server, not the local clock,
                    // and every other value travels as a parameter, so quotes in descriptions need
                    // no escaping.
                    string sql = @"
                        INSERT INTO Auditoria
                        (
                            UsuarioId,
                            NomeUsuario,
                            Perfil,
                            Modulo,
                            Operacao,
                            Descricao,
                            DataHora,
                            Computador
                        )
                        VALUES
                        (
                            @UsuarioId,
                            @NomeUsuario,
                            @Perfil,
                            @Modulo,
                            @Operacao,
                            @Descricao,
                            NOW(),
                            @Computador
                        )";

                    using (MySqlCommand cmd = new MySqlCommand(sql, ligacao))
                    {
                        // A UsuarioId of zero or below is stored as NULL; a null Nome is recorded
                        // as Desconhecido and a null profile or argument as an empty string.
                        cmd.Parameters.AddWithValue(
                            "@UsuarioId",
                            Sessao.UsuarioId > 0 ? Sessao.UsuarioId : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue(
                            "@NomeUsuario",
                            Sessao.Nome ?? "Desconhecido");
                        cmd.Parameters.AddWithValue(
                            "@Perfil",
                            Sessao.Perfil ?? "");
                        cmd.Parameters.AddWithValue(
                            "@Modulo",
                            modulo ?? "");
                        cmd.Parameters.AddWithValue(
                            "@Operacao",
                            operacao ?? "");
                        cmd.Parameters.AddWithValue(
                            "@Descricao",
                            descricao ?? "");
                        cmd.Parameters.AddWithValue(
                            "@Computador",
                            Environment.MachineName);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go only to the debug output and are never rethrown, so callers such as
                // the export and denied-access paths carry on whether or not the row was stored.
                Debug.WriteLine("ERRO AUDITORIA: " + ex.ToString());
            }
        }
    }
}
