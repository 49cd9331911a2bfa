/*
 * Logs a user in. It checks that both fields are filled and asks Autenticacao.Entrar to validate
 * them. On success it records the login in the audit log, then opens Window2 with the session's
 * profile and closes itself. Any failure shows a message and leaves this window open for another
 * try.
 */
using System;
using System.Windows;

namespace Transportadora_1
{
    /// <summary>
    /// The login window: on a valid active user it fills Sessao, opens the dashboard and closes.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            txtUtilizador.Focus();
        }

        private void btnEntrar_Click(object sender, RoutedEventArgs e)
        {
            // The user name is trimmed, but the password is passed exactly as typed, so leading or
            // trailing spaces in a password count.
            string utilizador = (txtUtilizador.Text ?? "").Trim();

            if (string.IsNullOrWhiteSpace(utilizador) || string.IsNullOrEmpty(txtSenha.Password))
            {
                MessageBox.Show("Introduza o utilizador e a palavra-passe.", "Autenticação", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool autenticado;

            try
            {
                autenticado = Autenticacao.Entrar(utilizador, txtSenha.Password);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível validar o utilizador.\n\n" + ex.Message, "Autenticação", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!autenticado)
            {
                MessageBox.Show("Utilizador ou palavra-passe inválidos, ou utilizador inativo.", "Autenticação", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtSenha.Clear();
                txtSenha.Focus();
                return;
            }

            // The audit entry is written before the dashboard is built, so a login is logged even
            // when Window2 then fails to open.
            AuditoriaService.Registar("Autenticação", "LOGIN", "Sessão iniciada pelo utilizador " + utilizador + ".");

            Window2 dashboard;

            try
            {
                dashboard = new Window2(Sessao.Perfil);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível abrir o Dashboard.\n\n" + ex.Message, "Dashboard", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Show comes before Close, so a window stays open throughout the hand-over.
            dashboard.Show();
            Close();
        }
    }
}
