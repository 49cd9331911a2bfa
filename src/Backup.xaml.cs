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
        private const string NomeBaseDados = "TransportadoraDB";
        private const string StringConexaoMaster = "Server=servidor.example\\SQLEXPRESS;\n              Database=master;\n              Trusted_Connection=True;\n              TrustServerCertificate=True";

        public Backup()
        {
            InitializeComponent();

            AuditoriaService.Registar(
                "Backup",
                "ABRIR",
                "Abriu o módulo de Backup.");
        }

        /// <summary>
        /// Connects to the master database, since BACKUP, RESTORE and ALTER DATABASE on
        /// TransportadoraDB cannot run while connected to it. The caller owns and disposes the
        /// connection.
        /// </summary>
        private MySqlConnection AbrirConexaoMaster()
        {
            MySqlConnection conexao = new MySqlConnection(StringConexaoMaster);
            conexao.Open();
            return conexao;
        }

        private void btnCriarBackup_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Title = "Guardar cópia de segurança",
                Filter = "Backup SQL Server (*.bak)|*.bak",
                DefaultExt = ".bak",
                AddExtension = true,
                FileName = $"TransportadoraDB_{DateTime.Now:yyyyMMdd_HHmmss}.bak"
            };

            if (saveFileDialog.ShowDialog() != true)
                return;

            string caminhoBackup = saveFileDialog.FileName;

            try
            {
                // Both buttons are disabled so a second backup or restore cannot start while this
                // one runs; finally re-enables them on every path.
                btnCriarBackup.IsEnabled = false;
                btnRestaurarBackup.IsEnabled = false;

                // Single quotes are doubled because the path is embedded inside an N'...' literal
                // in the SQL text.
                string caminhoSeguro = caminhoBackup.Replace("'", "''");

                using (MySqlConnection conexao = AbrirConexaoMaster())
                {
                    // INIT overwrites any backup sets already in the chosen file; CHECKSUM makes
                    // the server verify page checksums while writing. The path is resolved by the
                    // database server, so it must be writable from the server's side.
                    string sql = $@"
                        BACKUP DATABASE [TransportadoraDB]
                        TO DISK = N'{caminhoSeguro}'
                        WITH
                            INIT,
                            CHECKSUM,
                            STATS = 10";

                    using (MySqlCommand comando = new MySqlCommand(sql, conexao))
                    {
                        // Zero means no timeout; backup and restore of a large database can run
                        // for a long time.
                        comando.CommandTimeout = 0;
                        comando.ExecuteNonQuery();
                    }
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
                AuditoriaService.Registar(
                    "Backup",
                    "FALHA",
                    $"Falha ao criar backup. Ficheiro: {Path.GetFileName(caminhoBackup)}; Erro: {ex.Message}");

                MessageBox.Show(
                    "Não foi possível criar o backup.\n\nConfirme se o SQL Server possui permissão para escrever na pasta selecionada.\n\nDetalhes técnicos:\n" + ex.Message,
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

        private void btnRestaurarBackup_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = "Selecionar cópia de segurança",
                Filter = "Backup SQL Server (*.bak)|*.bak",
                DefaultExt = ".bak",
                CheckFileExists = true,
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() != true)
                return;

            string caminhoBackup = openFileDialog.FileName;

            MessageBoxResult confirmacao = MessageBox.Show(
                "A restauração irá substituir os dados atuais.\n\nTodos os utilizadores ligados à base de dados serão desconectados.\n\nDeseja continuar?",
                "Confirmar restauração",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the box, cancels and is audited.
            if (confirmacao != MessageBoxResult.Yes)
            {
                AuditoriaService.Registar(
                    "Backup",
                    "RESTAURAÇÃO CANCELADA",
                    $"Cancelou a restauração do ficheiro {Path.GetFileName(caminhoBackup)}.");

                return;
            }

            bool modoUtilizadorUnicoAtivado = false;

            try
            {
                btnCriarBackup.IsEnabled = false;
                btnRestaurarBackup.IsEnabled = false;

                string caminhoSeguro = caminhoBackup.Replace("'", "''");

                using (MySqlConnection conexao = AbrirConexaoMaster())
                {
                    // ROLLBACK IMMEDIATE disconnects other sessions and rolls back their open
                    // transactions so RESTORE can get exclusive access; without it the ALTER waits
                    // for them.
                    string sqlUtilizadorUnico = @"
                        ALTER DATABASE [TransportadoraDB]
                        SET SINGLE_USER
                        WITH ROLLBACK IMMEDIATE";

                    using (MySqlCommand comando = new MySqlCommand(sqlUtilizadorUnico, conexao))
                    {
                        comando.CommandTimeout = 0;
                        comando.ExecuteNonQuery();
                    }

                    modoUtilizadorUnicoAtivado = true;

                    // REPLACE overwrites the existing database even if the file came from a
                    // different one; RECOVERY leaves it online rather than awaiting further
                    // restores.
                    string sqlRestaurar = $@"
                        RESTORE DATABASE [TransportadoraDB]
                        FROM DISK = N'{caminhoSeguro}'
                        WITH
                            REPLACE,
                            RECOVERY,
                            STATS = 10";

                    using (MySqlCommand comando = new MySqlCommand(sqlRestaurar, conexao))
                    {
                        comando.CommandTimeout = 0;
                        comando.ExecuteNonQuery();
                    }

                    // Runs on the same connection that holds the single-user slot; if RESTORE
                    // throws, this step is skipped and the catch path handles it.
                    string sqlMultiUtilizador = @"
                        ALTER DATABASE [TransportadoraDB]
                        SET MULTI_USER";

                    using (MySqlCommand comando = new MySqlCommand(sqlMultiUtilizador, conexao))
                    {
                        comando.CommandTimeout = 0;
                        comando.ExecuteNonQuery();
                    }

                    modoUtilizadorUnicoAtivado = false;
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
                // Called before logging and the message box so the database is reopened to other
                // users as soon as possible.
                TentarReporModoMultiUtilizador(modoUtilizadorUnicoAtivado);

                AuditoriaService.Registar(
                    "Backup",
                    "FALHA",
                    $"Falha ao restaurar backup. Ficheiro: {Path.GetFileName(caminhoBackup)}; Erro: {ex.Message}");

                MessageBox.Show(
                    "Não foi possível restaurar a base de dados.\n\nConfirme se o ficheiro é um backup válido da base TransportadoraDB e se o SQL Server possui acesso ao ficheiro.\n\nDetalhes técnicos:\n" + ex.Message,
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

        /// <summary>
        /// Best-effort return to MULTI_USER after a failed restore. Does nothing unless single-user
        /// mode was set. Any error here is swallowed so the original failure is still logged and
        /// shown.
        /// </summary>
        private void TentarReporModoMultiUtilizador(bool modoUtilizadorUnicoAtivado)
        {
            if (!modoUtilizadorUnicoAtivado)
                return;

            try
            {
                // A fresh connection is used because the one from the failed restore has already
                // been disposed.
                using (MySqlConnection conexao = AbrirConexaoMaster())
                {
                    string sql = @"
                        ALTER DATABASE [TransportadoraDB]
                        SET MULTI_USER
                        WITH ROLLBACK IMMEDIATE";

                    using (MySqlCommand comando = new MySqlCommand(sql, conexao))
                    {
                        comando.CommandTimeout = 0;
                        comando.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
