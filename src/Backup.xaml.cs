/*
 * Exports the whole MySQL database to a .sql file and imports such a file back, from two button
 * handlers in a WPF window. Each handler picks a path with a file dialog and disables both
 * buttons. It then runs MySqlBackup over a fresh connection from Conexao.Abrir(), records the
 * outcome through AuditoriaService.Registar and reports it in a message box. The buttons are
 * turned back on in finally. Restoring also needs an explicit Yes before anything touches the
 * database.
 */
using Microsoft.Win32;
using MySqlConnector;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Transportadora_1
{
    public partial class Backup : Window
    {
        /// <summary>
        /// Opening the window is itself audited: every construction writes an ABRIR entry once the
        /// XAML components are loaded.
        /// </summary>
        public Backup()
        {
            InitializeComponent();

            AuditoriaService.Registar(
                "Backup",
                "ABRIR",
                "Abriu o módulo de Backup.");
        }

        /// <summary>
        /// Cancelling the save dialog leaves without any audit entry, while every path past it ends
        /// in either a CRIAR BACKUP or a FALHA entry.
        /// </summary>
        private void btnCriarBackup_Click(object sender, RoutedEventArgs e)
        {
            // The suggested name carries the current local time, so a backup started at 14:05:09
            // gets a name ending in _140509.sql.
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Title = "Guardar cópia de segurança",
                Filter = "Backup SQL (*.sql)|*.sql",
                DefaultExt = ".sql",
                AddExtension = true,
                FileName = $"TransportadoraDB_{DateTime.Now:yyyyMMdd_HHmmss}.sql"
            };

            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            if (saveFileDialog.ShowDialog() != true)
                return;

            string caminhoBackup = saveFileDialog.FileName;

            try
            {
                // Both actions are blocked together so neither can be started again until the
                // finally block turns them back on.
                btnCriarBackup.IsEnabled = false;
                btnRestaurarBackup.IsEnabled = false;

                // The whole database that Conexao.Abrir() opens is written to the chosen file as
                // SQL statements.
                using (MySqlConnection conexao = Conexao.Abrir())
                using (MySqlCommand comando = conexao.CreateCommand())
                using (MySqlBackup mySqlBackup = new MySqlBackup(comando))
                {
                    // Zero removes the command timeout, so a long export of a large database is
                    // not cut off partway.
                    comando.CommandTimeout = 0;
                    mySqlBackup.ExportToFile(caminhoBackup);
                }

                AuditoriaService.Registar(
                    "Backup",
                    "CRIAR BACKUP",
                    $"Backup criado com sucesso. Ficheiro: {Path.GetFileName(caminhoBackup)}; Pasta: {Path.GetDirectoryName(caminhoBackup)}.");

                MessageBox.Show(
                    "Backup criado com sucesso!",
                    "Backup concluído",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure, from opening the connection to writing the file, lands here, and
                // the exception message goes both into the audit entry and to the user.
                AuditoriaService.Registar(
                    "Backup",
                    "FALHA",
                    $"Falha ao criar backup. Ficheiro: {Path.GetFileName(caminhoBackup)}; Erro: {ex.Message}");

                MessageBox.Show(
                    "Não foi possível criar o backup.\n\nConfirme se tem permissão para escrever na pasta selecionada.\n\nDetalhes técnicos:\n" + ex.Message,
                    "Erro ao criar backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                btnCriarBackup.IsEnabled = true;
                btnRestaurarBackup.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unlike creation, a declined confirmation is audited, but a cancelled file dialog is not.
        /// </summary>
        private void btnRestaurarBackup_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = "Selecionar cópia de segurança",
                Filter = "Backup SQL (*.sql)|*.sql",
                DefaultExt = ".sql",
                CheckFileExists = true,
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() != true)
                return;

            string caminhoBackup = openFileDialog.FileName;

            MessageBoxResult confirmacao = MessageBox.Show(
                "A restauração irá substituir os dados atuais.\n\nDeseja continuar?",
                "Confirmar restauração",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the box, is treated as a refusal and
            // stops before a connection is opened.
            if (confirmacao != MessageBoxResult.Yes)
            {
                AuditoriaService.Registar(
                    "Backup",
                    "RESTAURAÇÃO CANCELADA",
                    $"Cancelou a restauração do ficheiro {Path.GetFileName(caminhoBackup)}.");

                return;
            }

            try
            {
                btnCriarBackup.IsEnabled = false;
                btnRestaurarBackup.IsEnabled = false;

                // The file's statements run against the database that Conexao.Abrir() opens, and
                // replace the tables that it holds.
                using (MySqlConnection conexao = Conexao.Abrir())
                using (MySqlCommand comando = conexao.CreateCommand())
                using (MySqlBackup mySqlBackup = new MySqlBackup(comando))
                {
                    // This uses the same unlimited timeout as the export, since a restore replays
                    // every statement in the file.
                    comando.CommandTimeout = 0;
                    mySqlBackup.ImportFromFile(caminhoBackup);

                    // A statement that fails stops the import without throwing; its error is kept.
                    if (mySqlBackup.LastError != null)
                        throw mySqlBackup.LastError;
                }

                AuditoriaService.Registar(
                    "Backup",
                    "RESTAURAR BACKUP",
                    $"Base de dados restaurada com sucesso. Ficheiro: {Path.GetFileName(caminhoBackup)}; Pasta: {Path.GetDirectoryName(caminhoBackup)}.");

                MessageBox.Show(
                    "Base de dados restaurada com sucesso!\n\nRecomenda-se terminar a sessão e abrir novamente a aplicação.",
                    "Restauração concluída",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                // Errors from the connection, from reading the file and the rethrown import error
                // all reach this entry and message.
                AuditoriaService.Registar(
                    "Backup",
                    "FALHA",
                    $"Falha ao restaurar backup. Ficheiro: {Path.GetFileName(caminhoBackup)}; Erro: {ex.Message}");

                MessageBox.Show(
                    "Não foi possível restaurar a base de dados.\n\nConfirme se o ficheiro é um backup válido da base de dados.\n\nDetalhes técnicos:\n" + ex.Message,
                    "Erro ao restaurar backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                btnCriarBackup.IsEnabled = true;
                btnRestaurarBackup.IsEnabled = true;
            }
        }
    }
}
