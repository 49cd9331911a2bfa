/*
 * In this report menu, opening the window logs an ABRIR audit entry. Each button logs a VISUALIZAR
 * entry naming its report type and then shows that report window modally. ShowDialog blocks until
 * the report is closed, so only one report opened from here is active at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Transportadora_1
{
    /// <summary>
    /// Interaction logic for Relatorios.xaml
    /// </summary>
    public partial class Relatorios : Window
    {
        public Relatorios()
        {
            InitializeComponent();
            // The entry is logged in the constructor, so it is written even if the menu is never
            // shown.
            AuditoriaService.Registar("Relatórios", "ABRIR", "Módulo de Relatórios aberto.");
        }

        private void btnClientes_Click(object sender, RoutedEventArgs e)
        {
            AbrirRelatorio("Clientes", () =>
            {
                RelatorioClientes janela = new RelatorioClientes();
                janela.ShowDialog();
            });
        }

        private void btnMotoristas_Click(object sender, RoutedEventArgs e)
        {
            AbrirRelatorio("Motoristas", () =>
            {
                RelatorioMotoristas janela =
                    new RelatorioMotoristas();

                janela.ShowDialog();
            });
        }

        private void btnVeiculos_Click(object sender, RoutedEventArgs e)
        {
            AbrirRelatorio("Veículos", () =>
            {
                RelatorioVeiculos janela =
                    new RelatorioVeiculos();

                janela.ShowDialog();
            });
        }

        private void btnRotas_Click(object sender, RoutedEventArgs e)
        {
            AbrirRelatorio("Rotas", () =>
            {
                RelatorioRotas janela =  new RelatorioRotas();
                janela.ShowDialog();
            });
        }

        private void btnFretes_Click(object sender, RoutedEventArgs e)
        {
            AbrirRelatorio("Fretes", () =>
            {
                RelatorioFretes janela = new RelatorioFretes();
                janela.ShowDialog();
            });
        }

        private void btnFinanceiro_Click(object sender, RoutedEventArgs e)
        {
            AbrirRelatorio("Financeiro", () =>
            {
                RelatorioFinanceiro janela = new RelatorioFinanceiro();

                janela.ShowDialog();
            });
        }

        /// <summary>
        /// The window is created inside the passed action, after the audit call. A report that
        /// fails while loading its data in its constructor therefore still leaves a VISUALIZAR
        /// entry. For example, Fretes logs 'Relatório aberto | Tipo: Fretes' before RelatorioFretes
        /// runs its query.
        /// </summary>
        private void AbrirRelatorio(string tipoRelatorio, Action abrirJanela)
        {
            AuditoriaService.Registar("Relatórios", "VISUALIZAR",  "Relatório aberto | Tipo: " + tipoRelatorio);
            abrirJanela();
        }
    }
}
