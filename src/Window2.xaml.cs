/*
 * Runs the main window shown after login. It greets the user, keeps a clock running, and shows or
 * hides module buttons and financial sections from the session's permissions. It fills dashboard
 * counters, a receipts-versus-expenses chart, alerts, an agenda and recent audit activity, using
 * one connection that CarregarDashboard opens and hands to each loader in turn. Module buttons
 * check access, write an audit entry and open windows through a registry keyed by window type,
 * which reuses a live window and reloads the dashboard when a tracked window closes. Dashboard
 * cards and agenda rows open pre-filtered windows, and closing or logging out closes every other
 * window except the login window.
 */
using LiveCharts;
using LiveCharts.Wpf;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Transportadora_1
{
    public partial class Window2 : Window
    {
        /// <summary>
        /// Registry of module windows opened through AbrirOuAtivarJanela, keyed by window class, so
        /// each class has at most one tracked instance; entries are removed when the window closes
        /// or when FecharJanelasSecundarias clears everything.
        /// </summary>
        private readonly Dictionary<Type, Window> janelasAbertas;
        /// <summary>
        /// Clock timer; a DispatcherTimer raises Tick on the UI thread, so the handler can write to
        /// txtDataHora directly.
        /// </summary>
        private readonly DispatcherTimer relogio;
        private string perfilUsuario;

        /// <summary>
        /// The role text passed in is stored, but every permission decision below reads the static
        /// Sessao values.
        /// </summary>
        public Window2(string perfil)
        {
            // Must run first so the named controls used by AplicarPermissoes and CarregarDashboard
            // exist.
            InitializeComponent();

            perfilUsuario = perfil;
            janelasAbertas = new Dictionary<Type, Window>();

            // Visibility is set before the data load; CarregarDashboard has no catch of its own,
            // so a database failure here leaves the constructor with an exception.
            AplicarPermissoes();
            CarregarDashboard();

            // One-second interval so the seconds shown in txtDataHora advance with the real clock.
            relogio = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            relogio.Tick += Relogio_Tick;
            relogio.Start();

            // Fills the clock at once; otherwise the text stays empty until the first tick, one
            // second later.
            AtualizarDataHora();

            // Hooked last, after the timer exists, because the Closing handler stops it.
            Closing += Window2_Closing;
        }

        /// <summary>
        /// Runs on every close path, including the Close() at the end of btnSair_Click, so the
        /// timer is stopped and module windows go away with the dashboard.
        /// </summary>
        private void Window2_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            relogio.Stop();
            // The login window is excluded from this sweep, so a MainWindow created just before
            // closing survives.
            FecharJanelasSecundarias();
        }

        private void Relogio_Tick(object sender, EventArgs e)
        {
            AtualizarDataHora();
        }

        /// <summary>
        /// Called from the constructor and from every timer tick.
        /// </summary>
        private void AtualizarDataHora()
        {
            // Day-first date and 24-hour time; in a custom format the '/' and ':' are replaced by
            // the current culture's date and time separators.
            txtDataHora.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
        }

        /// <summary>
        /// Looks up a public static bool property named PermPedidos on Sessao by reflection; if it
        /// exists and holds a bool, its value decides access. If it is absent or of another type,
        /// access falls back to the profile being "Administrador", compared without regard to case.
        /// </summary>
        private bool PodeAcederPedidos()
        {
            // Static property, so GetValue below is called with a null target.
            var propriedade = typeof(Sessao).GetProperty("PermPedidos", BindingFlags.Public | BindingFlags.Static);
            if (propriedade != null && propriedade.PropertyType == typeof(bool))
            {
                var valor = propriedade.GetValue(null, null);
                if (valor is bool) return (bool)valor;
            }

            // Fallback example: Perfil "administrador" returns true; "Operador" returns false.
            return string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same reflection-then-fallback rule as PodeAcederPedidos, reading a property named
        /// PermArmazem.
        /// </summary>
        private bool PodeAcederArmazem()
        {
            var propriedade = typeof(Sessao).GetProperty("PermArmazem", BindingFlags.Public | BindingFlags.Static);
            if (propriedade != null && propriedade.PropertyType == typeof(bool))
            {
                var valor = propriedade.GetValue(null, null);
                if (valor is bool) return (bool)valor;
            }

            return string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fills the greeting and user line and sets each menu button and financial section to
        /// Visible or Collapsed; Collapsed also frees the layout space.
        /// </summary>
        private void AplicarPermissoes()
        {
            string saudacao;

            // Greeting ranges: hours 0 to 11 give "Bom dia", 12 to 18 "Boa tarde", 19 to 23 "Boa
            // noite"; for example 18:59 has hour 18 and gives "Boa tarde".
            int hora = DateTime.Now.Hour;

            if (hora < 12)
                saudacao = "Bom dia";
            else if (hora < 19)
                saudacao = "Boa tarde";
            else
                saudacao = "Boa noite";

            txtBemVindo.Text =
                saudacao + ", " + Sessao.Nome + "!";

            txtUtilizador.Text =
                Sessao.Nome + " (" + Sessao.Perfil + ")";

            // Hiding a button only affects the menu; each click handler checks access again before
            // opening its module.
            btnClientes.Visibility =
                Sessao.PermClientes ? Visibility.Visible : Visibility.Collapsed;

            // Pedidos fica visível para todos os utilizadores.
            btnPedidos.Visibility = Visibility.Visible;

            btnMotoristas.Visibility =
                Sessao.PermMotoristas ? Visibility.Visible : Visibility.Collapsed;

            btnVeiculos.Visibility =
                Sessao.PermVeiculos ? Visibility.Visible : Visibility.Collapsed;

            btnOficina.Visibility =
                Sessao.PermOficina ? Visibility.Visible : Visibility.Collapsed;

            // Uses the reflection-based check, so a PermArmazem property on Sessao can grant the
            // button to non-administrators.
            btnArmazem.Visibility =
                PodeAcederArmazem() ? Visibility.Visible : Visibility.Collapsed;

            btnRotas.Visibility =
                Sessao.PermRotas ? Visibility.Visible : Visibility.Collapsed;

            btnFretes.Visibility =
                Sessao.PermFretes ? Visibility.Visible : Visibility.Collapsed;

            btnFinanceiro.Visibility =
                Sessao.PermFinanceiro ? Visibility.Visible : Visibility.Collapsed;

            // Tarifas shows for administrators or for anyone with financial permission.
            btnTarifas.Visibility =
                (string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase) || Sessao.PermFinanceiro)
                ? Visibility.Visible : Visibility.Collapsed;

            btnRelatorios.Visibility =
                Sessao.PermRelatorios ? Visibility.Visible : Visibility.Collapsed;

            btnBackup.Visibility =
                Sessao.PermBackup ? Visibility.Visible : Visibility.Collapsed;

            btnUsuarios.Visibility =
                Sessao.PermUsuarios ? Visibility.Visible : Visibility.Collapsed;

            // Auditoria depends only on the administrator profile, not on a Perm flag.
            btnAuditoria.Visibility =
                string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Receipts, expenses, profit, the chart and the latest entries are shown only to
            // administrators; PermFinanceiro alone does not show them.
            bool podeVerFinanceiroDashboard = string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase);
            cardReceitas.Visibility = podeVerFinanceiroDashboard ? Visibility.Visible : Visibility.Collapsed;
            cardDespesas.Visibility = podeVerFinanceiroDashboard ? Visibility.Visible : Visibility.Collapsed;
            cardLucro.Visibility = podeVerFinanceiroDashboard ? Visibility.Visible : Visibility.Collapsed;
            secaoGraficoFinanceiro.Visibility = podeVerFinanceiroDashboard ? Visibility.Visible : Visibility.Collapsed;
            secaoUltimosLancamentos.Visibility = podeVerFinanceiroDashboard ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Não permite duas janelas do mesmo módulo abertas em simultâneo.
        /// Exemplo: ao clicar novamente em Veículos, traz a janela já aberta
        /// para a frente em vez de criar uma segunda janela.
        /// </summary>
        private void AbrirOuAtivarJanela<T>(Func<T> criarJanela, bool atualizarDashboardAoFechar = true) where T : Window
        {
            // The generic type, not the created instance, is the registry key, so every call for
            // one window class shares a single slot.
            Type tipoJanela = typeof(T);

            // An entry found here may belong to a window that has since been closed.
            if (janelasAbertas.TryGetValue(tipoJanela, out Window janelaExistente))
            {
                // A window only counts as reusable while IsLoaded is true; a closed window has
                // left the visual tree and falls through to removal below.
                if (janelaExistente != null && janelaExistente.IsLoaded)
                {
                    if (janelaExistente.WindowState == WindowState.Minimized)
                    {
                        janelaExistente.WindowState = WindowState.Normal;
                    }

                    // Show, Activate and Focus bring the existing window forward instead of
                    // creating a second one; the caller's audit entry is still written before
                    // this.
                    janelaExistente.Show();
                    janelaExistente.Activate();
                    janelaExistente.Focus();
                    return;
                }

                // Drops the stale entry so a fresh window can take the slot.
                janelasAbertas.Remove(tipoJanela);
            }

            // The factory runs only when no live window exists, so a reused window is never built
            // twice.
            T novaJanela = criarJanela();
            janelasAbertas[tipoJanela] = novaJanela;

            // The lambda captures tipoJanela and novaJanela, so each handler knows which instance
            // it belongs to.
            novaJanela.Closed += (s, e) =>
            {
                // Removes the entry only if it still points to this instance, so a later window of
                // the same type registered in the meantime is not dropped.
                if (janelasAbertas.TryGetValue(tipoJanela, out Window janelaRegistada)
                    && janelaRegistada == novaJanela)
                {
                    janelasAbertas.Remove(tipoJanela);
                }

                // Skips the reload when the module asked for none, or when the dashboard itself is
                // no longer loaded.
                if (atualizarDashboardAoFechar && IsLoaded)
                {
                    try
                    {
                        // A failed reload is reported as a warning here instead of escaping the
                        // Closed event.
                        CarregarDashboard();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            "O módulo foi fechado, mas não foi possível atualizar o Dashboard.\n\n" + ex.Message,
                            "Dashboard",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            };

            // Show is non-modal, so the dashboard stays usable while the module is open.
            novaJanela.Show();
            novaJanela.Activate();
        }

        /// <summary>
        /// Module button pattern: check access, write an ABRIR audit entry, then open or reuse
        /// through the registry; the dashboard reloads when the module closes.
        /// </summary>
        private void btnClientes_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermClientes, "Clientes"))
                return;

            AuditoriaService.Registar("Clientes", "ABRIR", "Abriu o módulo de Clientes.");
            AbrirOuAtivarJanela(() => new Clientes());
        }

        /// <summary>
        /// The button is always visible, so this check is the only gate for Pedidos.
        /// </summary>
        private void btnPedidos_Click(object sender, RoutedEventArgs e)
        {
            // Uses the PermPedidos property when it exists, otherwise the administrator profile.
            if (!Permissao.Verificar(PodeAcederPedidos(), "Pedidos"))
                return;

            AuditoriaService.Registar("Pedidos", "ABRIR", "Abriu o módulo de Pedidos.");
            AbrirOuAtivarJanela(() => new Pedidos());
        }

        /// <summary>
        /// Checks the profile directly and shows its own denial message instead of calling
        /// Permissao.Verificar.
        /// </summary>
        private void btnAuditoria_Click(object sender, RoutedEventArgs e)
        {
            if (!string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Apenas administradores podem aceder à auditoria.",
                    "Acesso negado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            AuditoriaService.Registar("Auditoria", "ABRIR", "Abriu o módulo de Auditoria.");
            // No dashboard reload on close, as with Armazém, Tarifas, Backup and Relatórios.
            AbrirOuAtivarJanela(() => new Auditoria(), atualizarDashboardAoFechar: false);
        }

        private void btnMotoristas_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermMotoristas, "Motoristas"))
                return;

            AuditoriaService.Registar("Motoristas", "ABRIR", "Abriu o módulo de Motoristas.");
            AbrirOuAtivarJanela(() => new Motoristas());
        }

        private void btnVeiculos_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermVeiculos, "Veículos"))
                return;

            AuditoriaService.Registar("Veículos", "ABRIR", "Abriu o módulo de Veículos.");
            AbrirOuAtivarJanela(() => new Veiculos());
        }

        private void btnOficina_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermOficina, "Oficina"))
                return;

            AuditoriaService.Registar("Oficina", "ABRIR", "Abriu o módulo de Oficina.");
            AbrirOuAtivarJanela(() => new Oficina());
        }

        /// <summary>
        /// Same reflection-based rule as the menu button, so visibility and access agree.
        /// </summary>
        private void btnArmazem_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(PodeAcederArmazem(), "Armazém"))
                return;

            AuditoriaService.Registar("Armazém", "ABRIR", "Abriu o módulo de Armazém.");
            // Closing Armazém does not reload the dashboard, so the warehouse counter keeps its
            // old value until another reload.
            AbrirOuAtivarJanela(() => new Armazem(), atualizarDashboardAoFechar: false);
        }

        private void btnRotas_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermRotas, "Rotas"))
                return;

            AuditoriaService.Registar("Rotas", "ABRIR", "Abriu o módulo de Rotas.");
            AbrirOuAtivarJanela(() => new Rotas());
        }

        private void btnFretes_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermFretes, "Fretes"))
                return;

            AuditoriaService.Registar("Fretes", "ABRIR", "Abriu o módulo de Fretes.");
            AbrirOuAtivarJanela(() => new Fretes());
        }

        private void btnFinanceiro_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermFinanceiro, "Financeiro"))
                return;

            AuditoriaService.Registar("Financeiro", "ABRIR", "Abriu o módulo Financeiro.");
            AbrirOuAtivarJanela(() => new Financeiro());
        }

        /// <summary>
        /// Repeats the menu visibility rule: administrator or financial permission.
        /// </summary>
        private void btnTarifas_Click(object sender, RoutedEventArgs e)
        {
            bool acessoTarifas =
                string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase)
                || Sessao.PermFinanceiro;

            if (!Permissao.Verificar(acessoTarifas, "Tarifas"))
                return;

            AuditoriaService.Registar("Tarifas", "ABRIR", "Abriu o módulo de Tarifas.");
            AbrirOuAtivarJanela(() => new Tarifas(), atualizarDashboardAoFechar: false);
        }

        private void btnUsuarios_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermUsuarios, "Utilizadores"))
                return;

            AuditoriaService.Registar("Utilizadores", "ABRIR", "Abriu o módulo de Utilizadores.");
            AbrirOuAtivarJanela(() => new Usuarios());
        }

        private void btnBackup_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermBackup, "Backup"))
                return;

            AuditoriaService.Registar("Backup", "ABRIR", "Abriu o módulo de Backup.");
            AbrirOuAtivarJanela(() => new Backup(), atualizarDashboardAoFechar: false);
        }

        private void btnRelatorios_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermRelatorios, "Relatórios"))
                return;

            AuditoriaService.Registar("Relatórios", "ABRIR", "Abriu o módulo de Relatórios.");
            AbrirOuAtivarJanela(() => new Relatorios(), atualizarDashboardAoFechar: false);
        }

        /// <summary>
        /// Closes every open window of the application except this dashboard and any login window,
        /// then empties the registry. This includes windows opened outside the registry, such as
        /// filtered Pedidos or Rotas windows.
        /// </summary>
        private void FecharJanelasSecundarias()
        {
            // The list is copied with ToArray before closing, because closing a window changes
            // Application.Windows during the loop.
            Window[] janelas = System.Windows.Application.Current.Windows
                .Cast<Window>()
                .Where(janela => janela != this && !(janela is MainWindow))
                .ToArray();

            foreach (Window janela in janelas)
            {
                try
                {
                    // Closing a tracked module raises its Closed handler, which may remove its
                    // registry entry and reload the dashboard while this loop runs.
                    janela.Close();
                }
                catch
                {
                    // Ignora janelas que estejam em processo de fecho.
                }
            }

            // Clears any entries that remain after the loop.
            janelasAbertas.Clear();
        }

        /// <summary>
        /// Logs the logout first, while the session values used by the audit entry are still in
        /// place.
        /// </summary>
        private void btnSair_Click(object sender, RoutedEventArgs e)
        {
            AuditoriaService.Registar("Autenticação", "LOGOUT", "Sessão terminada pelo utilizador.");

            relogio.Stop();
            // The login window is created after this sweep, and the sweep skips MainWindow anyway.
            FecharJanelasSecundarias();

            // The new login window is opened before this one closes.
            MainWindow login = new MainWindow();
            login.Show();

            // Raises Closing, which runs Window2_Closing and repeats the stop and sweep; the
            // registry is already empty and the login window is skipped.
            Close();
        }

        /// <summary>
        /// Reads every dashboard figure over one connection opened by Conexao.Abrir and disposed
        /// when the using block ends. Loaders run one after another because each reader must be
        /// closed before the next command runs on the same connection.
        /// </summary>
        private void CarregarDashboard()
        {
            // Only CarregarAtividadeRecente catches its own errors; any other failure aborts the
            // rest of the load and reaches the caller.
            using (MySqlConnection conexao = Conexao.Abrir())
            {
                txtTotalClientes.Text = Contar(conexao, "Clientes").ToString();
                txtTotalMotoristas.Text = Contar(conexao, "Motoristas").ToString();
                txtTotalVeiculos.Text = Contar(conexao, "Veiculos").ToString();

                txtPedidosPendentes.Text = ContarPedidosPorEstado(conexao, "Pendente").ToString();
                txtPedidosArmazem.Text = ContarPedidosArmazem(conexao).ToString();
                txtPedidosTransporte.Text = ContarPedidosPorEstado(conexao, "Em transporte").ToString();
                txtPedidosEntregues.Text = ContarPedidosPorEstado(conexao, "Entregue").ToString();
                txtRotasHoje.Text = ContarRotasHoje(conexao).ToString();
                txtIncidencias.Text = ContarPedidosPorEstado(conexao, "Incidência").ToString();

                // Sums of the Financeiro table by Tipo; with no rows of a type the result is 0.
                decimal receitas = Somar(conexao, "Receita");
                decimal despesas = Somar(conexao, "Despesa");

                // The "C" format uses the current culture's currency symbol and decimals.
                txtTotalReceitas.Text = receitas.ToString("C");
                txtTotalDespesas.Text = despesas.ToString("C");
                // Profit can be negative; for example receipts of 1500 and expenses of 2000 give
                // -500, shown in the culture's negative currency format.
                txtLucro.Text = (receitas - despesas).ToString("C");

                // A new collection replaces the series on every reload instead of adding to it;
                // the two values share one column series, receipts at index 0 and expenses at
                // index 1.
                graficoFinanceiro.Series = new SeriesCollection
                {
                    new ColumnSeries
                    {
                        Title = "Valores",
                        Values = new ChartValues<double>
                        {
                            Convert.ToDouble(receitas),
                            Convert.ToDouble(despesas)
                        }
                    }
                };

                // Axes are cleared before adding, so repeated reloads do not stack extra axes;
                // label 0 matches receipts and label 1 matches expenses.
                graficoFinanceiro.AxisX.Clear();
                graficoFinanceiro.AxisX.Add(new LiveCharts.Wpf.Axis
                {
                    Labels = new[] { "Receitas", "Despesas" }
                });

                // Same clear-then-add step for the value axis.
                graficoFinanceiro.AxisY.Clear();
                graficoFinanceiro.AxisY.Add(new LiveCharts.Wpf.Axis
                {
                    Title = "Valor"
                });

                // These loaders reuse the open connection; CarregarUltimosLancamentos checks the
                // profile itself, since its section may be hidden.
                CarregarUltimosLancamentos(conexao);
                CarregarTopClientes(conexao);
                CarregarTopMotoristas(conexao);
                CarregarAlertas(conexao);
                CarregarAgenda(conexao);
                CarregarAtividadeRecente(conexao);
            }
        }

        /// <summary>
        /// Loads the twelve most recent audit entries into gridAtividadeRecente; failures are
        /// caught so the rest of the dashboard still loads.
        /// </summary>
        private void CarregarAtividadeRecente(MySqlConnection conexao)
        {
            try
            {
                // Dashboard entries are excluded, which also keeps this loader's own error entries
                // out of the list; IFNULL turns missing text into empty strings, and Id DESC
                // orders entries with the same timestamp.
                string sql = @"
                    SELECT
                        DataHora,
                        IFNULL(NomeUsuario, '') AS NomeUsuario,
                        IFNULL(Modulo, '') AS Modulo,
                        IFNULL(Operacao, '') AS Operacao,
                        IFNULL(Descricao, '') AS Descricao
                    FROM Auditoria
                    WHERE IFNULL(Modulo, '') <> 'Dashboard'
                    ORDER BY DataHora DESC, Id DESC
                    LIMIT 12;";

                // Fill opens and closes the connection only if it was closed, so it leaves the
                // shared connection open for the next loader.
                MySqlDataAdapter adapter = new MySqlDataAdapter(sql, conexao);
                DataTable tabela = new DataTable();
                adapter.Fill(tabela);
                gridAtividadeRecente.ItemsSource = tabela.DefaultView;
            }
            catch (Exception ex)
            {
                // On failure the grid is emptied rather than left with older rows.
                gridAtividadeRecente.ItemsSource = null;
                // Logged under the Dashboard module, which the query above filters out.
                AuditoriaService.Registar("Dashboard", "ERRO ATIVIDADE RECENTE", "Não foi possível carregar a atividade recente: " + ex.Message);
            }
        }

        /// <summary>
        /// Non-administrators get an information message; administrators go through the same path
        /// as the Auditoria menu button.
        /// </summary>
        private void btnVerAuditoriaDashboard_Click(object sender, RoutedEventArgs e)
        {
            if (!string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("A consulta completa da Auditoria está disponível apenas para administradores.", "Auditoria", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The admin check and audit entry in btnAuditoria_Click run again; the synthetic
            // RoutedEventArgs is not used there.
            btnAuditoria_Click(btnAuditoria, new RoutedEventArgs());
        }

        /// <summary>
        /// Fills the last five financial entries for administrators only; for anyone else the grid
        /// is cleared and no query runs, matching the section hidden in AplicarPermissoes.
        /// </summary>
        private void CarregarUltimosLancamentos(MySqlConnection conexao)
        {
            if (!string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase))
            {
                gridUltimosLancamentos.ItemsSource = null;
                return;
            }

            // Newest date first, with Id DESC ordering entries on the same date; columns are
            // renamed only where the grid needs Data.
            string sql = @"
                SELECT
                    DataLancamento AS Data,
                    Tipo,
                    Descricao,
                    Valor,
                    Categoria
                FROM Financeiro
                ORDER BY
                    DataLancamento DESC,
                    Id DESC
                LIMIT 5";

            MySqlDataAdapter adapter = new MySqlDataAdapter(sql, conexao);
            DataTable tabela = new DataTable();
            adapter.Fill(tabela);
            gridUltimosLancamentos.ItemsSource = tabela.DefaultView;
        }

        /// <summary>
        /// Ranks at most five clients by the number of their orders that appear in RotaPedidos.
        /// </summary>
        private void CarregarTopClientes(MySqlConnection conexao)
        {
            // COUNT(DISTINCT) counts an order placed on two routes once; orders never assigned to
            // a route and clients without such orders are left out by the inner joins; ties are
            // ordered by name.
            string sql = @"
                SELECT
                    C.Nome AS Cliente,
                    COUNT(DISTINCT RP.PedidoId) AS Pedidos
                FROM RotaPedidos RP
                INNER JOIN Pedidos P
                    ON P.Id = RP.PedidoId
                INNER JOIN Clientes C
                    ON C.Id = P.ClienteId
                GROUP BY
                    C.Id,
                    C.Nome
                ORDER BY
                    COUNT(DISTINCT RP.PedidoId) DESC,
                    C.Nome ASC
                LIMIT 5";

            MySqlDataAdapter adapter = new MySqlDataAdapter(sql, conexao);
            DataTable tabela = new DataTable();
            adapter.Fill(tabela);
            gridTopClientes.ItemsSource = tabela.DefaultView;
        }

        /// <summary>
        /// Ranks at most five drivers by the number of routes assigned to them.
        /// </summary>
        private void CarregarTopMotoristas(MySqlConnection conexao)
        {
            // Routes whose MotoristaId matches no driver drop out of the inner join; equal counts
            // are ordered by name.
            string sql = @"
                SELECT
                    M.Nome AS Motorista,
                    COUNT(R.Id) AS Rotas
                FROM Rotas R
                INNER JOIN Motoristas M
                    ON M.Id = R.MotoristaId
                GROUP BY
                    M.Id,
                    M.Nome
                ORDER BY
                    COUNT(R.Id) DESC,
                    M.Nome ASC
                LIMIT 5";

            MySqlDataAdapter adapter = new MySqlDataAdapter(sql, conexao);
            DataTable tabela = new DataTable();
            adapter.Fill(tabela);
            gridTopMotoristas.ItemsSource = tabela.DefaultView;
        }

        /// <summary>
        /// Builds three texts: critical alerts (already expired), warnings (due within 30 days) and
        /// a financial summary shown only to administrators.
        /// </summary>
        private void CarregarAlertas(MySqlConnection conexao)
        {
            // Queries the same sums again here rather than receiving them from CarregarDashboard.
            decimal receitas = Somar(conexao, "Receita");
            decimal despesas = Somar(conexao, "Despesa");
            decimal lucro = receitas - despesas;

            // No lower bound, so licences already expired are counted together with those expiring
            // within 30 days.
            MySqlCommand cmdCnh = new MySqlCommand(@"
                        SELECT COUNT(*)
                        FROM Motoristas
                        WHERE ValidadeCNH IS NOT NULL
                          AND ValidadeCNH <= DATE_ADD(CURDATE(), INTERVAL 30 DAY)", conexao);
            int cnh = Convert.ToInt32(cmdCnh.ExecuteScalar());

            // One row with two conditional sums: dates before today are expired, dates from today
            // through today plus 30 days are about to expire.
            MySqlCommand cmdSeguros = new MySqlCommand(@"
                        SELECT
                            SUM(CASE
                                    WHEN DataValidade < CURDATE()
                                    THEN 1 ELSE 0
                                END) AS Expirados,
                            SUM(CASE
                                    WHEN DataValidade >= CURDATE()
                                     AND DataValidade <= DATE_ADD(CURDATE(), INTERVAL 30 DAY)
                                    THEN 1 ELSE 0
                                END) AS AExpirar
                        FROM SegurosVeiculos
                        WHERE DataValidade IS NOT NULL", conexao);

            // Zero defaults cover the case where the reader returns no row.
            int segurosExpirados = 0;
            int segurosAExpirar = 0;
            // Each reader is disposed before the next command runs, since one connection can have
            // only one open reader at a time.
            using (MySqlDataReader leitor = cmdSeguros.ExecuteReader())
            {
                if (leitor.Read())
                {
                    // SUM over zero matching rows returns NULL, so an empty table gives DBNull
                    // here and the count becomes 0.
                    segurosExpirados = leitor["Expirados"] == DBNull.Value ? 0 : Convert.ToInt32(leitor["Expirados"]);
                    segurosAExpirar = leitor["AExpirar"] == DBNull.Value ? 0 : Convert.ToInt32(leitor["AExpirar"]);
                }
            }

            MySqlCommand cmdInspecoes = new MySqlCommand(@"
                        SELECT
                            SUM(CASE
                                    WHEN ProximaInspecao < CURDATE()
                                    THEN 1 ELSE 0
                                END) AS Expiradas,
                            SUM(CASE
                                    WHEN ProximaInspecao >= CURDATE()
                                     AND ProximaInspecao <= DATE_ADD(CURDATE(), INTERVAL 30 DAY)
                                    THEN 1 ELSE 0
                                END) AS AExpirar
                        FROM InspecoesVeiculos
                        WHERE ProximaInspecao IS NOT NULL", conexao);

            int inspecoesExpiradas = 0;
            int inspecoesAExpirar = 0;
            using (MySqlDataReader leitor = cmdInspecoes.ExecuteReader())
            {
                if (leitor.Read())
                {
                    inspecoesExpiradas = leitor["Expiradas"] == DBNull.Value ? 0 : Convert.ToInt32(leitor["Expiradas"]);
                    inspecoesAExpirar = leitor["AExpirar"] == DBNull.Value ? 0 : Convert.ToInt32(leitor["AExpirar"]);
                }
            }

            // Only vehicles of type 'Pesado' are checked for tachograph calibration dates.
            MySqlCommand cmdTacografo = new MySqlCommand(@"
                        SELECT
                            SUM(CASE
                                    WHEN DataAfericaoTacografo < CURDATE()
                                    THEN 1 ELSE 0
                                END) AS Expirados,
                            SUM(CASE
                                    WHEN DataAfericaoTacografo >= CURDATE()
                                     AND DataAfericaoTacografo <= DATE_ADD(CURDATE(), INTERVAL 30 DAY)
                                    THEN 1 ELSE 0
                                END) AS AExpirar
                        FROM Veiculos
                        WHERE TipoVeiculo = 'Pesado'
                          AND DataAfericaoTacografo IS NOT NULL", conexao);

            int tacografoExpirado = 0;
            int tacografoAExpirar = 0;
            using (MySqlDataReader leitor = cmdTacografo.ExecuteReader())
            {
                if (leitor.Read())
                {
                    tacografoExpirado = leitor["Expirados"] == DBNull.Value ? 0 : Convert.ToInt32(leitor["Expirados"]);
                    tacografoAExpirar = leitor["AExpirar"] == DBNull.Value ? 0 : Convert.ToInt32(leitor["AExpirar"]);
                }
            }

            // Like the licence count, overdue maintenance is included together with maintenance
            // due within 30 days.
            MySqlCommand cmdManut = new MySqlCommand(@"
                        SELECT COUNT(*)
                        FROM ManutencoesVeiculos
                        WHERE ProximaManutencao IS NOT NULL
                          AND ProximaManutencao <= DATE_ADD(CURDATE(), INTERVAL 30 DAY)", conexao);
            int manut = Convert.ToInt32(cmdManut.ExecuteScalar());

            // Critical list: only items whose date is already before today.
            txtAlertasCriticos.Text =
                $"Seguros expirados: {segurosExpirados}\n" +
                $"Inspeções expiradas: {inspecoesExpiradas}\n" +
                $"Tacógrafos fora de aferição: {tacografoExpirado}";

            txtAlertasAvisos.Text =
                $"Seguros a expirar (30 dias): {segurosAExpirar}\n" +
                $"Inspeções a expirar (30 dias): {inspecoesAExpirar}\n" +
                $"Aferições de tacógrafo (30 dias): {tacografoAExpirar}\n" +
                $"Licenças de condução a expirar: {cnh}\n" +
                $"Manutenções previstas: {manut}";

            // Non-administrators see a fixed operational message instead of financial values.
            bool mostrarInfoFinanceira = string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase);
            txtAlertasInfo.Text = mostrarInfoFinanceira
                ? $"Receitas: {receitas:C}\nDespesas: {despesas:C}\nLucro: {lucro:C}"
                : "Informação operacional disponível na agenda e nos avisos.";
        }

        private void cardPedidosPendentes_Click(object sender, MouseButtonEventArgs e)
        {
            AbrirPedidosComEstado("Pendente");
        }


        /// <summary>
        /// Opens ArmazemPedidos directly, outside janelasAbertas, so every click creates a new
        /// window and its closing does not reload the dashboard.
        /// </summary>
        private void cardPedidosArmazem_Click(object sender, MouseButtonEventArgs e)
        {
            if (!Permissao.Verificar(PodeAcederArmazem(), "Armazém"))
                return;

            AuditoriaService.Registar("Armazém", "ABRIR", "Abriu Pedidos em Armazém pelo Dashboard.");

            // The sweep in FecharJanelasSecundarias still closes it, because it enumerates all
            // application windows.
            ArmazemPedidos janela = new ArmazemPedidos();
            janela.Show();
        }

        private void cardPedidosTransporte_Click(object sender, MouseButtonEventArgs e)
        {
            AbrirPedidosComEstado("Em transporte");
        }

        private void cardPedidosEntregues_Click(object sender, MouseButtonEventArgs e)
        {
            AbrirPedidosComEstado("Entregue");
        }

        private void cardIncidencias_Click(object sender, MouseButtonEventArgs e)
        {
            AbrirPedidosComEstado("Incidência");
        }

        /// <summary>
        /// Opens a new Rotas window and, once loaded, filters its grid to routes dated today.
        /// </summary>
        private void cardRotasHoje_Click(object sender, MouseButtonEventArgs e)
        {
            if (!Permissao.Verificar(Sessao.PermRotas, "Rotas"))
                return;

            AuditoriaService.Registar("Rotas", "ABRIR FILTRO", "Abriu pelo Dashboard as rotas de hoje.");

            // A new instance each time, not taken from the registry.
            Rotas janela = new Rotas();

            // The filter is applied on Loaded, so it only takes effect if Rotas has already set a
            // DataView as the grid's ItemsSource by then.
            janela.Loaded += (s, args) =>
            {
                try
                {
                    // Reads the non-public gridRotas field by reflection; if the field or a
                    // DataView source is missing, nothing is filtered.
                    var campoGrid = typeof(Rotas).GetField("gridRotas", BindingFlags.NonPublic | BindingFlags.Instance);
                    System.Windows.Controls.DataGrid grade = campoGrid == null ? null : campoGrid.GetValue(janela) as System.Windows.Controls.DataGrid;
                    DataView view = grade == null ? null : grade.ItemsSource as DataView;

                    if (view != null)
                    {
                        DateTime inicio = DateTime.Today;
                        DateTime fim = inicio.AddDays(1);
                        // DataView filter expressions take date literals between '#' in
                        // month/day/year order, hence the invariant culture; the range runs from
                        // midnight today up to, but not including, midnight tomorrow.
                        view.RowFilter = "DataRota >= #" + inicio.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) +
                                         "# AND DataRota < #" + fim.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + "#";
                    }
                }
                catch
                {
                    // Se o filtro falhar, o módulo abre normalmente sem bloquear o utilizador.
                }
            };

            janela.Show();
        }

        /// <summary>
        /// Shared by the Pedidos cards: checks access, logs the filter with the state name, and
        /// opens a new Pedidos window preselected to that state.
        /// </summary>
        private void AbrirPedidosComEstado(string estado)
        {
            if (!Permissao.Verificar(PodeAcederPedidos(), "Pedidos"))
                return;

            AuditoriaService.Registar("Pedidos", "ABRIR FILTRO", "Abriu pelo Dashboard pedidos com estado: " + estado + ".");

            // Always a new window, so a Pedidos window already open through the menu is left
            // unchanged.
            Pedidos janelaPedidos = new Pedidos();

            // Waits for Loaded so the combo box has its items before the filter is applied.
            janelaPedidos.Loaded += (s, args) => AplicarFiltroEstadoPedidos(janelaPedidos, estado);

            janelaPedidos.Show();
        }

        /// <summary>
        /// Selects the entry of the non-public cmbFiltroEstado combo box whose text equals the
        /// state, then calls the window's non-public AplicarFiltrosPedidos by reflection.
        /// </summary>
        private void AplicarFiltroEstadoPedidos(Pedidos janela, string estado)
        {
            try
            {
                // Without the field, or if it is not a ComboBox, the method returns silently and
                // nothing is filtered.
                var campoFiltro = typeof(Pedidos).GetField("cmbFiltroEstado", BindingFlags.NonPublic | BindingFlags.Instance);
                System.Windows.Controls.ComboBox combo = campoFiltro == null
                    ? null
                    : campoFiltro.GetValue(janela) as System.Windows.Controls.ComboBox;

                if (combo == null)
                    return;

                // The first matching item wins; if none matches, the selection stays as it was but
                // the filter method is still called.
                foreach (object item in combo.Items)
                {
                    System.Windows.Controls.ComboBoxItem comboItem = item as System.Windows.Controls.ComboBoxItem;
                    // Items can be ComboBoxItem controls or plain values; for a control the
                    // displayed Content is compared, otherwise the value's string form.
                    string texto = comboItem != null ? Convert.ToString(comboItem.Content) : Convert.ToString(item);

                    // Case is ignored, so "entregue" matches "Entregue".
                    if (string.Equals(texto, estado, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedItem = item;
                        break;
                    }
                }

                // Força o recarregamento na janela de Pedidos, usando o método privado que já existe.
                MethodInfo metodoFiltrar = typeof(Pedidos).GetMethod("AplicarFiltrosPedidos", BindingFlags.NonPublic | BindingFlags.Instance);
                // If the method does not exist, the selected item is left as the only change.
                if (metodoFiltrar != null)
                {
                    metodoFiltrar.Invoke(janela, null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "O módulo foi aberto, mas não foi possível aplicar automaticamente o filtro '" + estado + "'.\n\n" + ex.Message,
                    "Dashboard",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Opens the record behind an agenda row: Pedido and Incidência rows open the order file,
        /// Rota rows open the route's orders; other row types have neither id and do nothing.
        /// </summary>
        private void gridAgenda_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Nothing happens if no row is selected.
                DataRowView linha = gridAgenda.SelectedItem as DataRowView;
                if (linha == null) return;

                // Tipo holds one of the literal labels written by CarregarAgenda.
                string tipo = Convert.ToString(linha["Tipo"]);

                if (string.Equals(tipo, "Pedido", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tipo, "Incidência", StringComparison.OrdinalIgnoreCase))
                {
                    // Checked before access, so a row without an id never shows a permission
                    // message.
                    if (linha["PedidoId"] == DBNull.Value)
                        return;

                    // Access is checked per click, the same way as for the Pedidos button.
                    if (!Permissao.Verificar(PodeAcederPedidos(), "Pedidos"))
                        return;

                    int pedidoId = Convert.ToInt32(linha["PedidoId"]);
                    AuditoriaService.Registar("Pedidos", "ABRIR FICHA", "Abriu pela Agenda Inteligente a ficha do pedido ID " + pedidoId + ".");

                    PedidoFicha ficha = new PedidoFicha(pedidoId);
                    ficha.Show();
                    return;
                }

                // Rota rows carry RotaId and a null PedidoId.
                if (string.Equals(tipo, "Rota", StringComparison.OrdinalIgnoreCase))
                {
                    if (linha["RotaId"] == DBNull.Value)
                        return;

                    if (!Permissao.Verificar(Sessao.PermRotas, "Rotas"))
                        return;

                    int rotaId = Convert.ToInt32(linha["RotaId"]);
                    AuditoriaService.Registar("Rotas", "ABRIR FICHA", "Abriu pela Agenda Inteligente a rota ID " + rotaId + ".");

                    ConsultaRotaPedidos janela = new ConsultaRotaPedidos(rotaId);
                    janela.Show();
                    janela.Activate();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível abrir o registo da agenda.\n\n" + ex.Message,
                    "Agenda Inteligente",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds the agenda in memory from six queries into one table: due orders, open routes,
        /// open incidents, insurance, inspections and tachograph calibrations. Only order and
        /// incident rows carry PedidoId and only route rows carry RotaId; those ids are what the
        /// double-click handler uses.
        /// </summary>
        private void CarregarAgenda(MySqlConnection conexao)
        {
            // Typed columns let DBNull stand in for whichever id a row lacks, and let rows be
            // sorted by Data.
            DataTable tabela = new DataTable();
            tabela.Columns.Add("PedidoId", typeof(int));
            tabela.Columns.Add("RotaId", typeof(int));
            tabela.Columns.Add("Data", typeof(DateTime));
            tabela.Columns.Add("Tipo", typeof(string));
            tabela.Columns.Add("Descricao", typeof(string));
            tabela.Columns.Add("Prioridade", typeof(string));

            // Orders and routes use this client-side window of seven days, while the vehicle
            // queries use the server's CURDATE() plus 30 days.
            DateTime hoje = DateTime.Today;
            // No lower bound is applied, so overdue orders and routes stay in the agenda until
            // their state changes.
            DateTime limite = hoje.AddDays(7);

            // Pedidos com expedição vencida ou prevista nos próximos 7 dias.
            using (MySqlCommand cmd = new MySqlCommand(@"
                SELECT
                    Id,
                    NumeroGuia,
                    NomeDestinatario,
                    DataExpedicao,
                    Estado
                FROM Pedidos
                WHERE DataExpedicao IS NOT NULL
                  AND CAST(DataExpedicao AS date) <= @Limite
                  AND IFNULL(Estado, '') NOT IN ('Entregue', 'Cancelado')
                ORDER BY DataExpedicao, Id
                LIMIT 50", conexao))
            {
                // The limit is sent as a DATE, so only the day is compared against CAST(... AS
                // date).
                cmd.Parameters.Add("@Limite", MySqlDbType.Date).Value = limite;

                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        DateTime dataPedido = Convert.ToDateTime(r["DataExpedicao"]);
                        string guia = r["NumeroGuia"] == DBNull.Value ? string.Empty : Convert.ToString(r["NumeroGuia"]);
                        string destinatario = r["NomeDestinatario"] == DBNull.Value ? string.Empty : Convert.ToString(r["NomeDestinatario"]);

                                                // A non-blank NumeroGuia is preferred for the label;
                                                // otherwise the row shows "Pedido #" with its Id.
                                                string identificacao = string.IsNullOrWhiteSpace(guia)
                            ? "Pedido #" + Convert.ToString(r["Id"])
                            : "Guia " + guia;

                        string descricao = identificacao + " - expedição" +
                                           (string.IsNullOrWhiteSpace(destinatario) ? string.Empty : " para " + destinatario);

                        // Priority: a dispatch date before today or today gives "Alta", a later
                        // date gives "Normal". An order in state Incidência with such a date also
                        // appears again below as an Incidência row.
                        tabela.Rows.Add(
                            Convert.ToInt32(r["Id"]),
                            DBNull.Value,
                            dataPedido,
                            "Pedido",
                            descricao,
                            dataPedido.Date < hoje ? "Alta" : dataPedido.Date == hoje ? "Alta" : "Normal");
                    }
                }
            }

            // Rotas de hoje ou pendentes.
            using (MySqlCommand cmd = new MySqlCommand(@"
                SELECT
                    Id,
                    DataRota,
                    Estado
                FROM Rotas
                WHERE DataRota IS NOT NULL
                  AND CAST(DataRota AS date) <= @Limite
                  AND IFNULL(Estado, '') NOT IN ('Concluída', 'Cancelada')
                ORDER BY DataRota, Id
                LIMIT 50", conexao))
            {
                // Same seven-day limit as the order query.
                cmd.Parameters.Add("@Limite", MySqlDbType.Date).Value = limite;

                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        DateTime dataRota = Convert.ToDateTime(r["DataRota"]);
                        string estado = r["Estado"] == DBNull.Value ? string.Empty : Convert.ToString(r["Estado"]);

                        // The description adds the route state after a dash only when one is set.
                        tabela.Rows.Add(
                            DBNull.Value,
                            Convert.ToInt32(r["Id"]),
                            dataRota,
                            "Rota",
                            "Rota #" + Convert.ToString(r["Id"]) + (string.IsNullOrWhiteSpace(estado) ? string.Empty : " - " + estado),
                            dataRota.Date < hoje ? "Alta" : dataRota.Date == hoje ? "Alta" : "Normal");
                    }
                }
            }

            // Incidências abertas.
            using (MySqlCommand cmd = new MySqlCommand(@"
                SELECT
                    Id,
                    NumeroGuia,
                    NomeDestinatario,
                    DataPedido
                FROM Pedidos
                WHERE Estado = 'Incidência'
                ORDER BY DataPedido DESC, Id DESC
                LIMIT 50", conexao))
            {
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // A missing order date is shown as today, so the row still sorts among
                        // today's items.
                        DateTime data = r["DataPedido"] == DBNull.Value ? hoje : Convert.ToDateTime(r["DataPedido"]);
                        string guia = r["NumeroGuia"] == DBNull.Value ? string.Empty : Convert.ToString(r["NumeroGuia"]);
                        string identificacao = string.IsNullOrWhiteSpace(guia)
                            ? "Pedido #" + Convert.ToString(r["Id"])
                            : "Guia " + guia;

                        // Every open incident is given "Alta", whatever its date.
                        tabela.Rows.Add(
                            Convert.ToInt32(r["Id"]),
                            DBNull.Value,
                            data,
                            "Incidência",
                            identificacao + " requer acompanhamento",
                            "Alta");
                    }
                }
            }



                        // Seguros a expirar ou expirados.
            using (MySqlCommand cmd = new MySqlCommand(@"
                SELECT
                    S.DataValidade,
                    V.Placa
                FROM SegurosVeiculos S
                INNER JOIN Veiculos V
                    ON V.Id = S.VeiculoId
                WHERE S.DataValidade IS NOT NULL
                  AND CAST(S.DataValidade AS date) <= DATE_ADD(CURDATE(), INTERVAL 30 DAY)
                ORDER BY S.DataValidade, V.Placa
                LIMIT 50", conexao))
            {
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        DateTime validade = Convert.ToDateTime(r["DataValidade"]);
                        string placa = Convert.ToString(r["Placa"]);

                        // A date before today reads "expirado"; a date equal to today still reads
                        // "a expirar" but is already "Alta". For example, today gives "a expirar"
                        // and Alta, ten days ahead gives "a expirar" and Normal.
                        tabela.Rows.Add(
                            DBNull.Value,
                            DBNull.Value,
                            validade,
                            "Seguro",
                            "Seguro da viatura " + placa + (validade.Date < hoje ? " expirado" : " a expirar"),
                            validade.Date <= hoje ? "Alta" : "Normal");
                    }
                }
            }

            // Inspeções a expirar ou expiradas.
            using (MySqlCommand cmd = new MySqlCommand(@"
                SELECT
                    I.ProximaInspecao,
                    V.Placa
                FROM InspecoesVeiculos I
                INNER JOIN Veiculos V
                    ON V.Id = I.VeiculoId
                WHERE I.ProximaInspecao IS NOT NULL
                  AND CAST(I.ProximaInspecao AS date) <= DATE_ADD(CURDATE(), INTERVAL 30 DAY)
                ORDER BY I.ProximaInspecao, V.Placa
                LIMIT 50", conexao))
            {
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        DateTime data = Convert.ToDateTime(r["ProximaInspecao"]);
                        string placa = Convert.ToString(r["Placa"]);

                        // Same wording and priority rule as insurance: before today "vencida",
                        // today "a vencer" with Alta.
                        tabela.Rows.Add(
                            DBNull.Value,
                            DBNull.Value,
                            data,
                            "Inspeção",
                            "Inspeção da viatura " + placa + (data.Date < hoje ? " vencida" : " a vencer"),
                            data.Date <= hoje ? "Alta" : "Normal");
                    }
                }
            }

                        // Aferições de tacógrafo pesado a expirar ou expiradas.
            using (MySqlCommand cmd = new MySqlCommand(@"
                SELECT
                    DataAfericaoTacografo,
                    Placa
                FROM Veiculos
                WHERE TipoVeiculo = 'Pesado'
                  AND DataAfericaoTacografo IS NOT NULL
                  AND CAST(DataAfericaoTacografo AS date) <= DATE_ADD(CURDATE(), INTERVAL 30 DAY)
                ORDER BY DataAfericaoTacografo, Placa
                LIMIT 50", conexao))
            {
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        DateTime data = Convert.ToDateTime(r["DataAfericaoTacografo"]);
                        string placa = Convert.ToString(r["Placa"]);

                        // Only heavy vehicles appear; wording and priority follow the inspection
                        // rule.
                        tabela.Rows.Add(
                            DBNull.Value,
                            DBNull.Value,
                            data,
                            "Tacógrafo",
                            "Aferição do tacógrafo da viatura " + placa + (data.Date < hoje ? " vencida" : " a vencer"),
                            data.Date <= hoje ? "Alta" : "Normal");
                    }
                }
            }
            DataView view = tabela.DefaultView;
            view.Sort = "Prioridade ASC, Data ASC";
            // Clone copies the columns but no rows, giving an empty table with the same schema.
            DataTable ordenada = tabela.Clone();

            // First pass copies the "Alta" rows in ascending date order; the second pass appends
            // every other row, also by date. For example, Normal in two days, Alta three days
            // overdue and Alta today come out as overdue, today, then the Normal row.
            foreach (DataRow linha in tabela.Select("", "Data ASC"))
            {
                if (Convert.ToString(linha["Prioridade"]) == "Alta")
                {
                    ordenada.ImportRow(linha);
                }
            }

            // Any priority other than "Alta" falls into this second group.
            foreach (DataRow linha in tabela.Select("", "Data ASC"))
            {
                if (Convert.ToString(linha["Prioridade"]) != "Alta")
                {
                    ordenada.ImportRow(linha);
                }
            }

            // The grid shows the ordered copy, so double-click reads PedidoId and RotaId from
            // these imported rows.
            gridAgenda.ItemsSource = ordenada.DefaultView;
        }
        /// <summary>
        /// Counts orders whose Estado equals the given text exactly as the database compares it;
        /// used for the Pendente, Em transporte, Entregue and Incidência counters.
        /// </summary>
        private int ContarPedidosPorEstado(MySqlConnection conexao, string estado)
        {
            string sql = "SELECT COUNT(*) FROM Pedidos WHERE Estado = @Estado";

            using (MySqlCommand cmd = new MySqlCommand(sql, conexao))
            {
                // Sent as a parameter with a 50-character VarChar size rather than placed in the
                // SQL text.
                cmd.Parameters.Add("@Estado", MySqlDbType.VarChar, 50).Value = estado;
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Counts distinct orders with at least one warehouse location holding more than zero
        /// volumes; an order in three locations counts once.
        /// </summary>
        private int ContarPedidosArmazem(MySqlConnection conexao)
        {
            string sql = @"
                SELECT COUNT(DISTINCT PedidoId)
                FROM PedidoArmazemLocalizacoes
                WHERE QuantidadeVolumes > 0";

            using (MySqlCommand cmd = new MySqlCommand(sql, conexao))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// DATE() drops the time part and CURDATE() is the database server's date, so the count
        /// follows the server's day.
        /// </summary>
        private int ContarRotasHoje(MySqlConnection conexao)
        {
            string sql = @"
                SELECT COUNT(*)
                FROM Rotas
                WHERE DATE(DataRota) = CURDATE()";

            using (MySqlCommand cmd = new MySqlCommand(sql, conexao))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Counts all rows of the named table.
        /// </summary>
        private int Contar(MySqlConnection conexao, string tabela)
        {
            // The table name is placed into the SQL text, since parameters carry values only;
            // every caller in this file passes a fixed literal.
            MySqlCommand cmd = new MySqlCommand($"SELECT COUNT(*) FROM {tabela}", conexao);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Sums Valor for one Tipo in Financeiro; called with "Receita" and "Despesa".
        /// </summary>
        private decimal Somar(MySqlConnection conexao, string tipo)
        {
            // IFNULL turns the NULL from SUM over no rows into 0, so the conversion below gets a
            // number.
            MySqlCommand cmd = new MySqlCommand(
                "SELECT IFNULL(SUM(Valor), 0) " +
                "FROM Financeiro " +
                "WHERE Tipo = @Tipo",
                conexao);

            cmd.Parameters.AddWithValue("@Tipo", tipo);

            // The decimal result keeps the currency values exact for the profit subtraction; the
            // chart converts it to double only for display.
            return Convert.ToDecimal(cmd.ExecuteScalar());
        }
    }
}
