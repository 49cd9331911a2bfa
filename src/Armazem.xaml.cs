/*
 * Serves as the warehouse hub window: each button opens a separate warehouse screen, but only
 * after a permission check. The constructor checks access first; if it is denied, the window
 * closes as soon as it loads. Each permission is read by reflection from an optional static bool
 * property on Sessao. When that property is absent, the rule falls back to whether the session
 * profile is Administrador.
 */
using System;
using System.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;

namespace Transportadora_1
{
    public partial class Armazem : Window
    {
        public Armazem()
        {
            InitializeComponent();

            // Closing is deferred to the Loaded event so that the window is closed after it has
            // been shown rather than while it is still being constructed.
            if (!PodeAcederArmazem())
            {
                Loaded += (sender, e) =>
                {
                    Permissao.Verificar(false, "Armazém");
                    this.Close();
                };
            }
        }

        /// <summary>
        /// Uses reflection so that each permission property on Sessao is optional. Only a public
        /// static property whose type is exactly bool counts, so a bool? property or a field falls
        /// back to valorPadrao. For example, PermArmazemStock = false denies stock even to an
        /// administrator.
        /// </summary>
        private bool LerPermissaoOpcional(string nomePropriedade, bool valorPadrao)
        {
            var propriedade = typeof(Sessao).GetProperty(nomePropriedade, BindingFlags.Static | BindingFlags.Public);
            if (propriedade != null && propriedade.PropertyType == typeof(bool))
            {
                var valor = propriedade.GetValue(null, null);
                if (valor is bool) return (bool)valor;
            }

            return valorPadrao;
        }

        /// <summary>
        /// The comparison ignores case, so "administrador" also matches. A null Perfil gives false.
        /// </summary>
        private bool EhAdministrador()
        {
            return string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every permission check passes administrator status as the default, so without explicit
        /// Sessao properties only administrators get through.
        /// </summary>
        private bool PodeAcederArmazem()
        {
            return LerPermissaoOpcional("PermArmazem", EhAdministrador());
        }

        private bool PodeGerirEstrutura()
        {
            return LerPermissaoOpcional("PermArmazemEstrutura", EhAdministrador());
        }

        private bool PodeGerirStock()
        {
            return LerPermissaoOpcional("PermArmazemStock", EhAdministrador());
        }

        private bool PodeRegistarMovimentos()
        {
            return LerPermissaoOpcional("PermArmazemMovimentos", EhAdministrador());
        }

        private void btnInicio_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnArmazens_Click(object sender, RoutedEventArgs e)
        {
            // The structure permission gates four buttons: armazéns, localizações, alturas,
            // posições and corredores share it with this one.
            if (!Permissao.Verificar(PodeGerirEstrutura(), "Armazém - estrutura")) return;

            ArmazemArmazens janela = new ArmazemArmazens();
            // Setting the owner keeps the child window tied to this hub. Show is non-modal, so
            // several screens can be open at once.
            janela.Owner = this;
            janela.Show();
        }

        private void btnPedidosArmazem_Click(object sender, RoutedEventArgs e)
        {
            // Pedidos is gated by the same movimentos permission as the movements screen.
            if (!Permissao.Verificar(PodeRegistarMovimentos(), "Armazém - movimentos")) return;

            ArmazemPedidos janela = new ArmazemPedidos();
            janela.Owner = this;
            janela.Show();
        }

        private void btnMovimentos_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(PodeRegistarMovimentos(), "Armazém - movimentos")) return;

            ArmazemMovimentos janela = new ArmazemMovimentos();
            janela.Owner = this;
            janela.Show();
        }

        private void btnStock_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(PodeGerirStock(), "Armazém - artigos e stock")) return;

            ArmazemStock janela = new ArmazemStock();
            janela.Owner = this;
            janela.Show();
        }

        private void btnLocalizacoes_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(PodeGerirEstrutura(), "Armazém - estrutura")) return;

            ArmazemLocalizacoes janela = new ArmazemLocalizacoes();
            janela.Owner = this;
            janela.Show();
        }

        private void btnAlturas_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(PodeGerirEstrutura(), "Armazém - estrutura")) return;

            ArmazemAlturas janela = new ArmazemAlturas();
            janela.Owner = this;
            janela.Show();
        }

        private void btnPosicoes_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(PodeGerirEstrutura(), "Armazém - estrutura")) return;

            ArmazemPosicoes janela = new ArmazemPosicoes();
            janela.Owner = this;
            janela.Show();
        }

        private void btnCorredores_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissao.Verificar(PodeGerirEstrutura(), "Armazém - estrutura")) return;

            ArmazemCorredores janela = new ArmazemCorredores();
            janela.Owner = this;
            janela.Show();
        }

        private void ModuloEmMigracao_Click(object sender, RoutedEventArgs e)
        {
            // The shared handler gets the module name from the clicked button's Tag. If the sender
            // is not a Button, it uses generic text instead.
            Button botao = sender as Button;
            string nome = botao == null ? "Este módulo" : Convert.ToString(botao.Tag);
            MessageBox.Show(
                nome + " será o próximo módulo a passar para uma janela separada.",
                "Nova estrutura do Armazém",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
