/*
 * Runs a WPF window that lists, searches, creates, edits and deletes rows of the Armazens table
 * through MySQL, writing an audit entry after each successful change. The armazemId field holds
 * the state for every action. A grid selection sets it, LimparArmazem resets it to 0, and Guardar
 * picks INSERT or UPDATE from it. Before an UPDATE, the stored row is read so the audit text can
 * list which fields changed. After any save or delete, the grid is reloaded with the current
 * search text and the form is cleared.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace Transportadora_1
{
    public partial class ArmazemArmazens : Window
    {
        /// <summary>
        /// Id of the warehouse shown in the form. 0 means no row is selected, so Guardar inserts
        /// instead of updating.
        /// </summary>
        private int armazemId = 0;

        public ArmazemArmazens()
        {
            InitializeComponent();

            // When the user may not manage the structure, the window only calls
            // Permissao.Verificar with false and closes from its Loaded handler. The return skips
            // the initial data load, so the grid stays empty.
            if (!PodeGerirEstrutura())
            {
                Loaded += (origem, argumentos) =>
                {
                    Permissao.Verificar(false, "Armazém - estrutura");
                    Close();
                };
                return;
            }

            // The combo gets its default first, then the grid is filled with an empty search (all
            // rows), then the form is reset to the new-record state.
            cmbArmazemEstado.SelectedIndex = 0;
            CarregarArmazens();
            LimparArmazem();
        }

        private bool LerPermissaoOpcional(string nomePropriedade, bool valorPadrao)
        {
            // Looks up a public static property of Sessao by name at run time. If it is missing or
            // not a bool, valorPadrao is returned. For example, without PermArmazemEstrutura the
            // answer falls back to whether the profile is Administrador.
            System.Reflection.PropertyInfo propriedade = typeof(Sessao).GetProperty(nomePropriedade, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (propriedade != null && propriedade.PropertyType == typeof(bool))
            {
                object valor = propriedade.GetValue(null);
                if (valor is bool resultado)
                    return resultado;
            }
            return valorPadrao;
        }

        private bool EhAdministrador()
        {
            // Case-insensitive, so a profile stored as "administrador" also counts.
            return string.Equals(Sessao.Perfil, "Administrador", StringComparison.OrdinalIgnoreCase);
        }

        private bool PodeGerirEstrutura()
        {
            return LerPermissaoOpcional("PermArmazemEstrutura", EhAdministrador());
        }

        private bool VerificarEdicao()
        {
            // Callers stop when this returns false, so each editing action checks the permission
            // again at click time.
            return Permissao.Verificar(PodeGerirEstrutura(), "Armazém - estrutura");
        }

        private void CarregarArmazens(string pesquisa = "")
        {
            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                using (MySqlCommand comando = new MySqlCommand(@"
                    SELECT Id,
                           Codigo,
                           Nome,
                           Estado,
                           DataCriacao
                    FROM Armazens
                    WHERE @Pesquisa = ''
                       OR Codigo LIKE CONCAT('%', @Pesquisa, '%')
                       OR Nome LIKE CONCAT('%', @Pesquisa, '%')
                       OR Estado LIKE CONCAT('%', @Pesquisa, '%')
                    ORDER BY Codigo, Nome", conexao))
                {
                    // An empty parameter makes "@Pesquisa = ''" true, which returns every row.
                    // Trimming means a search of only spaces also lists everything. Otherwise a
                    // row matches when the text is a substring of Codigo, Nome or Estado.
                    comando.Parameters.Add("@Pesquisa", MySqlDbType.VarChar, 100).Value = pesquisa.Trim();

                    DataTable dados = new DataTable();
                    MySqlDataAdapter adaptador = new MySqlDataAdapter(comando);
                    adaptador.Fill(dados);

                    // Binding to DefaultView makes each grid item a DataRowView, which
                    // gridArmazens_SelectionChanged depends on.
                    gridArmazens.ItemsSource = dados.DefaultView;
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show("Não foi possível carregar os armazéns.\n\n" + ex.Message, "Armazéns", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the stored Codigo, Nome and Estado for the id, or null when no row has that id.
        /// Database exceptions are not caught here; they reach the caller's catch.
        /// </summary>
        private DataRow ObterDadosAnterioresArmazem(int id)
        {
            using (MySqlConnection conexao = Conexao.Abrir())
            using (MySqlCommand comando = new MySqlCommand(@"
                SELECT Codigo, Nome, Estado
                FROM Armazens
                WHERE Id = @Id", conexao))
            {
                comando.Parameters.Add("@Id", MySqlDbType.Int32).Value = id;
                DataTable tabela = new DataTable();
                MySqlDataAdapter adaptador = new MySqlDataAdapter(comando);
                adaptador.Fill(tabela);
                return tabela.Rows.Count > 0 ? tabela.Rows[0] : null;
            }
        }

        private string ConstruirDetalheAlteracoesArmazem(DataRow anterior, string codigo, string nome, string estado)
        {
            // With no previous row, the audit detail says the old values could not be read instead
            // of listing changes.
            if (anterior == null)
                return "Não foi possível obter os valores anteriores.";

            System.Collections.Generic.List<string> alteracoes = new System.Collections.Generic.List<string>();
            AdicionarAlteracaoCadastroArmazem(alteracoes, "Código", anterior["Codigo"], codigo);
            AdicionarAlteracaoCadastroArmazem(alteracoes, "Nome", anterior["Nome"], nome);
            AdicionarAlteracaoCadastroArmazem(alteracoes, "Estado", anterior["Estado"], estado);

            // Changes are joined with " | ". If no field differs, a fixed "saved without changes"
            // text is returned.
            return alteracoes.Count == 0 ? "Guardado sem alterações detetadas." : string.Join(" | ", alteracoes);
        }

        private static void AdicionarAlteracaoCadastroArmazem(System.Collections.Generic.List<string> alteracoes, string campo, object anterior, object novo)
        {
            // Null and DBNull both become an empty string, and both sides are trimmed before the
            // ordinal comparison. A change of case alone therefore counts: Nome "Norte" to "norte"
            // adds "Nome: Norte → norte". Blank values print as "(vazio)".
            string valorAnterior = anterior == null || anterior == DBNull.Value ? string.Empty : Convert.ToString(anterior).Trim();
            string valorNovo = novo == null || novo == DBNull.Value ? string.Empty : Convert.ToString(novo).Trim();
            if (string.Equals(valorAnterior, valorNovo, StringComparison.Ordinal))
                return;

            alteracoes.Add($"{campo}: {(string.IsNullOrWhiteSpace(valorAnterior) ? "(vazio)" : valorAnterior)} → {(string.IsNullOrWhiteSpace(valorNovo) ? "(vazio)" : valorNovo)}");
        }

        private void btnArmazemGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarEdicao())
                return;

            // The code is trimmed and upper-cased, so " ab1 " is stored as "AB1". Uniqueness is
            // left to the database, which the catch below handles.
            string codigo = txtArmazemCodigo.Text.Trim().ToUpperInvariant();
            string nome = txtArmazemNome.Text.Trim();
            // Falls back to "Ativo" when no ComboBoxItem with content is selected.
            string estado = ObterComboItem(cmbArmazemEstado, "Ativo");

            if (string.IsNullOrWhiteSpace(codigo))
            {
                MessageBox.Show("Indica o código do armazém.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtArmazemCodigo.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(nome))
            {
                MessageBox.Show("Indica o nome do armazém.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtArmazemNome.Focus();
                return;
            }

            try
            {
                // The old values must be read before the UPDATE runs, because afterwards they
                // would equal the new ones. New records skip this and get an empty detail.
                DataRow dadosAnteriores = armazemId == 0 ? null : ObterDadosAnterioresArmazem(armazemId);
                string detalheAlteracoes = armazemId == 0 ? string.Empty : ConstruirDetalheAlteracoesArmazem(dadosAnteriores, codigo, nome, estado);

                using (MySqlConnection conexao = Conexao.Abrir())
                using (MySqlCommand comando = new MySqlCommand())
                {
                    comando.Connection = conexao;

                    if (armazemId == 0)
                    {
                        comando.CommandText = @"
                            INSERT INTO Armazens
                                (Codigo, Nome, Estado)
                            VALUES
                                (@Codigo, @Nome, @Estado)";
                    }
                    else
                    {
                        comando.CommandText = @"
                            UPDATE Armazens
                            SET Codigo = @Codigo,
                                Nome = @Nome,
                                Estado = @Estado
                            WHERE Id = @Id";
                        // @Id is added only for UPDATE. The INSERT lets the database assign the
                        // id.
                        comando.Parameters.Add("@Id", MySqlDbType.Int32).Value = armazemId;
                    }

                    // Parameter sizes are 20 for code and state and 100 for name.
                    comando.Parameters.Add("@Codigo", MySqlDbType.VarChar, 20).Value = codigo;
                    comando.Parameters.Add("@Nome", MySqlDbType.VarChar, 100).Value = nome;
                    comando.Parameters.Add("@Estado", MySqlDbType.VarChar, 20).Value = estado;

                    // An edit that matches no row, because the warehouse was deleted meanwhile, is
                    // not logged and leaves the form as it is.
                    if (comando.ExecuteNonQuery() == 0)
                    {
                        MessageBox.Show("O armazém selecionado já não existe.", "Armazéns", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // This runs after the command succeeded. armazemId still holds the edited id here,
                // because LimparArmazem only resets it afterwards.
                AuditoriaService.Registar(
                    "Armazém",
                    armazemId == 0 ? "CRIAR ARMAZÉM" : "EDITAR ARMAZÉM",
                    armazemId == 0
                        ? $"Armazém criado | Código: {codigo} | Nome: {nome} | Estado: {estado}"
                        : $"Armazém ID {armazemId} alterado | {detalheAlteracoes}");

                // The reload keeps the current filter, then the form returns to new-record mode.
                CarregarArmazens(txtArmazemPesquisa.Text);
                LimparArmazem();
            }
            catch (MySqlException ex)
            {
                // 1062 is MySQL's duplicate-entry error. All three numbers are shown as a
                // duplicated code, and the form is left filled so the user can correct it.
                if (ex.Number == 2601 || ex.Number == 2627 || ex.Number == 1062)
                {
                    MessageBox.Show("Já existe um armazém com esse código.", "Armazém duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show("Não foi possível guardar o armazém.\n\n" + ex.Message, "Armazéns", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnArmazemModificar_Click(object sender, RoutedEventArgs e)
        {
            // A selection is required. The shared Guardar handler then checks permission again and
            // runs an UPDATE, because armazemId is non-zero.
            if (armazemId == 0)
            {
                MessageBox.Show("Selecione um armazém para modificar.", "Armazéns", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnArmazemGuardar_Click(sender, e);
        }

        private void btnArmazemEliminar_Click(object sender, RoutedEventArgs e)
        {
            // Permission is checked before the selection check, so a user without permission never
            // reaches the selection warning.
            if (!VerificarEdicao())
                return;

            if (armazemId == 0)
            {
                MessageBox.Show("Seleciona um armazém para eliminar.", "Armazéns", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBoxResult resposta = MessageBox.Show(
                "Pretende eliminar o armazém selecionado?",
                "Confirmar eliminação",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (resposta != MessageBoxResult.Yes)
                return;

            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                using (MySqlCommand comando = new MySqlCommand("DELETE FROM Armazens WHERE Id = @Id", conexao))
                {
                    comando.Parameters.Add("@Id", MySqlDbType.Int32).Value = armazemId;
                    comando.ExecuteNonQuery();
                }

                // The audit text takes the code from the text box, not from the deleted database
                // row.
                AuditoriaService.Registar("Armazém", "ELIMINAR", $"Eliminou o armazém {txtArmazemCodigo.Text.Trim()}.");
                CarregarArmazens(txtArmazemPesquisa.Text);
                LimparArmazem();
            }
            catch (MySqlException ex)
            {
                // 1451 is MySQL's error for deleting a parent row that other rows reference.
                // Together with 547 it is reported as the warehouse having linked corridors; any
                // other error shows its own message.
                MessageBox.Show(ex.Number == 547 || ex.Number == 1451
                                    ? "Não é possível eliminar este armazém porque tem corredores associados."
                                    : "Não foi possível eliminar o armazém.\n\n" + ex.Message,
                                "Armazéns",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }

        private void btnArmazemNovo_Click(object sender, RoutedEventArgs e)
        {
            LimparArmazem();
        }

        private void gridArmazens_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as when LimparArmazem clears the grid, returns early so the form
            // fields are not overwritten.
            if (!(gridArmazens.SelectedItem is DataRowView linha))
                return;

            armazemId = Convert.ToInt32(linha["Id"]);
            txtArmazemCodigo.Text = Convert.ToString(linha["Codigo"]);
            txtArmazemNome.Text = Convert.ToString(linha["Nome"]);
            // Estado is matched ignoring case. An unknown value falls back to the first item.
            SelecionarComboItem(cmbArmazemEstado, Convert.ToString(linha["Estado"]));
        }

        private void txtArmazemPesquisa_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Before the window has loaded, no query runs; the constructor does the first load
            // itself.
            if (IsLoaded)
            {
                CarregarArmazens(txtArmazemPesquisa.Text);
            }
        }

        private void LimparArmazem()
        {
            armazemId = 0;
            txtArmazemCodigo.Clear();
            txtArmazemNome.Clear();
            cmbArmazemEstado.SelectedIndex = 0;
            // Clearing the selection raises SelectionChanged with no item, which that handler
            // ignores.
            gridArmazens.SelectedItem = null;
        }

        private string ObterComboItem(ComboBox combo, string valorPadrao)
        {
            // Items that are not ComboBoxItem, or that have null Content, give the default instead
            // of their text.
            if (!(combo.SelectedItem is ComboBoxItem item) || item.Content == null)
                return valorPadrao;

            return Convert.ToString(item.Content);
        }

        private void SelecionarComboItem(ComboBox combo, string valor)
        {
            foreach (object objeto in combo.Items)
            {
                // Only ComboBoxItem entries are compared; other kinds of items are skipped.
                if (!(objeto is ComboBoxItem item))
                    continue;

                if (string.Equals(Convert.ToString(item.Content), valor, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            combo.SelectedIndex = 0;
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
