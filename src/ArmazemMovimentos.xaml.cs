/*
 * Registers warehouse stock movements (Entrada, Saída, Transferência) and lists past movements,
 * all stored in MySQL. The constructor checks the permission, then fills the article and location
 * combos and the grid. Registering validates the form, then changes StockLocalizacoes quantities,
 * updates each touched location's state and inserts a MovimentosStock row, all in one transaction.
 * Every write helper takes the caller's connection and transaction, so they only work inside that
 * shared transaction. After a commit the grid and combos are reloaded and the form is reset.
 */
using System;
using System.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;


using MySqlConnector;
namespace Transportadora_1
{
    public partial class ArmazemMovimentos : Window
    {
        public ArmazemMovimentos()
        {
            InitializeComponent();


            // The permission is decided once here; without it nothing is loaded, and the window
            // refuses access and closes itself.
            if (!PodeRegistarMovimentos())
            {
                // The refusal and Close run from the Loaded handler rather than directly in the
                // constructor, so they happen once the window is actually up.
                this.Loaded += (a, e) =>
                {
                    // False is passed as the permission flag, the same value VerificarMovimentos
                    // would pass for a user without access.
                    Permissao.Verificar(false, "Armazém - movimentos");
                    Close();
                };
            }
            else
            {
                // Combos load before the grid and the form reset, so LimparMovimento can select
                // the first type and clear the combos that are already filled.
                CarregarCombosMovimentos();
                CarregarMovimentos();
                LimparMovimento();
            }
        }


        /// <summary>
        /// Looks up a public static property by name on Sessao through reflection, so the
        /// permission is read from Sessao when such a property exists. If it is missing or is not a
        /// bool, the given default is used instead.
        /// </summary>
        private bool LerPermissaoOpcional(
            string nomePropriedade,
            bool valorPadrao)
        {
            PropertyInfo propriedade =
                typeof(Sessao).GetProperty(
                    nomePropriedade,
                    BindingFlags.Public | BindingFlags.Static);

            if (propriedade != null && propriedade.PropertyType == typeof(bool))
            {
                // Static properties are read with a null target.
                object valor = propriedade.GetValue(null, null);

                if (valor is bool)
                {
                    return (bool)valor;
                }
            }

            return valorPadrao;
        }


        /// <summary>
        /// The profile comparison ignores case, so "administrador" also counts.
        /// </summary>
        private bool EhAdministrador()
        {
            return string.Equals(
                Sessao.Perfil,
                "Administrador",
                StringComparison.OrdinalIgnoreCase);
        }


        private bool PodeRegistarMovimentos()
        {
            // With no PermArmazemMovimentos bool on Sessao, access falls back to the Administrador
            // profile. When the property exists, its value wins even for administrators.
            return LerPermissaoOpcional(
                "PermArmazemMovimentos",
                EhAdministrador());
        }


        private bool VerificarMovimentos()
        {
            // Runs the same permission check again when a movement is registered, not only when
            // the window opens.
            return Permissao.Verificar(
                PodeRegistarMovimentos(),
                "Armazém - movimentos");
        }


        // ==========================================================
        // CARREGAMENTO DE COMBOS
        // ==========================================================

        private void CarregarCombosMovimentos()
        {
            // Origin and destination are filled by the same query on separate connections, so both
            // offer the same locations.
            CarregarComboArtigosMovimento();
            CarregarComboLocalizacoesMovimento(cmbMovimentoOrigem);
            CarregarComboLocalizacoesMovimento(cmbMovimentoDestino);
        }

        private void CarregarComboArtigosMovimento()
        {
            // Only MySqlException is caught here; the error is shown and the combo keeps whatever
            // it held before.
            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                using (MySqlCommand comando = new MySqlCommand(@"
                    SELECT
                        Id,
                        Codigo,
                        Nome,
                        CONCAT(Codigo, ' - ', Nome) AS Descricao
                    FROM ArtigosArmazem
                    WHERE Estado = 'Ativo'
                    ORDER BY Codigo, Nome", conexao))
                {
                    DataTable dados = new DataTable();
                    new MySqlDataAdapter(comando).Fill(dados);
                    // Items are DataRowView rows; the selected value used later as the article id
                    // is converted with Convert.ToInt32 when registering.
                    cmbMovimentoArtigo.ItemsSource = dados.DefaultView;
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar os artigos dos movimentos.\n\n" +
                    ex.Message,
                    "Movimentos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lists every location whose Estado is not 'Inativa', so both 'Ocupada' and 'Disponível'
        /// appear. The shown text is the code, plus " - Descricao" only when the description is not
        /// null or empty; for example "A-01" with no description stays "A-01", and with "Corredor
        /// 1" it becomes "A-01 - Corredor 1".
        /// </summary>
        private void CarregarComboLocalizacoesMovimento(ComboBox combo)
        {
            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                using (MySqlCommand comando = new MySqlCommand(@"
                    SELECT
                        Id,
                        Codigo,
                        CONCAT(Codigo,
                            CASE
                                WHEN IFNULL(Descricao, '') = '' THEN ''
                                ELSE CONCAT(' - ', Descricao)
                            END) AS Descricao
                    FROM ArmazemLocalizacoes
                    WHERE Estado <> 'Inativa'
                    ORDER BY Codigo", conexao))
                {
                    DataTable dados = new DataTable();
                    new MySqlDataAdapter(comando).Fill(dados);
                    combo.ItemsSource = dados.DefaultView;
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar as localizações dos movimentos.\n\n" +
                    ex.Message,
                    "Movimentos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        // ==========================================================
        // GRELHA
        // ==========================================================

        private void CarregarMovimentos(string pesquisa = "")
        {
            // The LEFT JOINs keep movements whose origin or destination is null (an Entrada has no
            // origin, a Saída no destination), and IFNULL turns those missing codes into '' so
            // both the grid and the LIKE filters see an empty string. The first condition makes an
            // empty search return every row. Rows come newest first, with Id breaking ties between
            // movements that have the same timestamp.
            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                using (MySqlCommand comando = new MySqlCommand(@"
                    SELECT
                        M.Id,
                        M.DataMovimento,
                        M.Tipo,
                        A.Codigo AS ArtigoCodigo,
                        A.Nome AS ArtigoNome,
                        IFNULL(LO.Codigo, '') AS OrigemCodigo,
                        IFNULL(LD.Codigo, '') AS DestinoCodigo,
                        M.Quantidade,
                        M.Utilizador,
                        M.Observacao
                    FROM MovimentosStock M
                    INNER JOIN ArtigosArmazem A
                        ON A.Id = M.ArtigoId
                    LEFT JOIN ArmazemLocalizacoes LO
                        ON LO.Id = M.LocalizacaoOrigemId
                    LEFT JOIN ArmazemLocalizacoes LD
                        ON LD.Id = M.LocalizacaoDestinoId
                    WHERE @Pesquisa = ''
                       OR M.Tipo LIKE CONCAT('%', @Pesquisa, '%')
                       OR A.Codigo LIKE CONCAT('%', @Pesquisa, '%')
                       OR A.Nome LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(LO.Codigo, '') LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(LD.Codigo, '') LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(M.Utilizador, '') LIKE CONCAT('%', @Pesquisa, '%')
                       OR IFNULL(M.Observacao, '') LIKE CONCAT('%', @Pesquisa, '%')
                    ORDER BY M.DataMovimento DESC, M.Id DESC", conexao))
                {
                    // The search is trimmed before binding, so whitespace alone becomes '' and
                    // matches all rows. A value like "A1" matches any movement whose type, article
                    // code or name, location codes, user or note contains "A1".
                    comando.Parameters.Add("@Pesquisa", MySqlDbType.VarChar, 100).Value =
                        pesquisa.Trim();

                    DataTable dados = new DataTable();
                    new MySqlDataAdapter(comando).Fill(dados);
                    gridMovimentos.ItemsSource = dados.DefaultView;
                }
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Não foi possível carregar os movimentos.\n\n" +
                    ex.Message,
                    "Movimentos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        // ==========================================================
        // MOVIMENTOS
        // ==========================================================

        private string ObterTipoMovimento()
        {
            // The type is the Content text of the selected ComboBoxItem. Every later branch
            // compares this text with the exact strings "Entrada", "Saída" and "Transferência".
            ComboBoxItem item = cmbMovimentoTipo.SelectedItem as ComboBoxItem;
            return item == null ? string.Empty : Convert.ToString(item.Content);
        }

        /// <summary>
        /// Enables only the location combos the chosen type needs: Saída uses origin, Entrada uses
        /// destination, Transferência uses both, and any other text disables both.
        /// </summary>
        private void cmbMovimentoTipo_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            string tipo = ObterTipoMovimento();

            bool necessitaOrigem =
                tipo == "Saída" || tipo == "Transferência";

            bool necessitaDestino =
                tipo == "Entrada" || tipo == "Transferência";

            cmbMovimentoOrigem.IsEnabled = necessitaOrigem;
            cmbMovimentoDestino.IsEnabled = necessitaDestino;

            // The location that is no longer needed is cleared so a stale id is not sent. Entrada
            // clears origin and Saída clears destination, which keeps the MovimentosStock row null
            // on the unused side.
            if (tipo == "Entrada")
            {
                cmbMovimentoOrigem.SelectedIndex = -1;
            }
            else if (tipo == "Saída")
            {
                cmbMovimentoDestino.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Parses the trimmed text with the current culture and the style returned by
        /// FormatoNumero.Estilo. It rejects text that does not parse and negative values, and
        /// rejects zero when aceitarZero is false. On failure it warns, focuses the box and returns
        /// false; on success the parsed value is left in valor.
        /// </summary>
        private bool TentarLerDecimal(
            TextBox caixa,
            string nomeCampo,
            bool aceitarZero,
            out decimal valor)
        {
            string texto = caixa.Text.Trim();

            if (!decimal.TryParse(texto, FormatoNumero.Estilo(texto), System.Globalization.CultureInfo.CurrentCulture, out valor) ||
                valor < 0 ||
                (!aceitarZero && valor == 0))
            {
                // The message matches the rule in force, for example "A quantidade deve conter um
                // valor numérico superior a zero." when zero is refused.
                MessageBox.Show(
                    nomeCampo + " deve conter um valor numérico " +
                    (aceitarZero ? "igual ou superior a zero." : "superior a zero."),
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                caixa.Focus();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Sets a location to 'Ocupada' when any article still has a positive quantity there,
        /// otherwise to 'Disponível'. Rows in 'Inativa' are left alone by the WHERE clause. For
        /// example, after the last 3 units of the only article in a location are removed, no row is
        /// above zero and it becomes 'Disponível'.
        /// </summary>
        private void AtualizarEstadoLocalizacao(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int localizacaoId)
        {
            using (MySqlCommand comando = new MySqlCommand(@"
                UPDATE ArmazemLocalizacoes
                SET Estado =
                    CASE
                        WHEN EXISTS
                        (
                            SELECT 1
                            FROM StockLocalizacoes
                            WHERE LocalizacaoId = @LocalizacaoId
                              AND Quantidade > 0
                        )
                        THEN 'Ocupada'
                        ELSE 'Disponível'
                    END
                WHERE Id = @LocalizacaoId
                  AND Estado <> 'Inativa'", conexao, transacao))
            {
                comando.Parameters.Add("@LocalizacaoId", MySqlDbType.Int32).Value =
                    localizacaoId;

                comando.ExecuteNonQuery();
            }
        }

        private decimal ObterQuantidadeStock(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int artigoId,
            int localizacaoId)
        {
            // FOR UPDATE locks the matching stock row inside the transaction until commit or
            // rollback, so the quantity checked here cannot change before the following update.
            using (MySqlCommand comando = new MySqlCommand(@"
                SELECT Quantidade
                FROM StockLocalizacoes
                WHERE ArtigoId = @ArtigoId
                  AND LocalizacaoId = @LocalizacaoId
                FOR UPDATE", conexao, transacao))
            {
                comando.Parameters.Add("@ArtigoId", MySqlDbType.Int32).Value = artigoId;
                comando.Parameters.Add("@LocalizacaoId", MySqlDbType.Int32).Value = localizacaoId;

                object valor = comando.ExecuteScalar();

                // A missing row gives null and a null column gives DBNull; both count as 0 stock.
                return valor == null || valor == DBNull.Value
                    ? 0
                    : Convert.ToDecimal(valor);
            }
        }

        /// <summary>
        /// Inserts a new stock row with StockMinimo 0, or, when the insert hits an existing key,
        /// adds the quantity to the stored one. For example, 4 in stock plus 2.5 gives 6.5. The
        /// location state is recalculated afterwards, inside the same transaction.
        /// </summary>
        private void AdicionarStock(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int artigoId,
            int localizacaoId,
            decimal quantidade)
        {
            using (MySqlCommand comando = new MySqlCommand(@"
                INSERT INTO StockLocalizacoes
                    (ArtigoId, LocalizacaoId, Quantidade,
                     StockMinimo, DataAtualizacao)
                VALUES
                    (@ArtigoId, @LocalizacaoId, @Quantidade,
                     0, NOW())
                ON DUPLICATE KEY UPDATE
                    Quantidade = Quantidade + @Quantidade,
                    DataAtualizacao = NOW()", conexao, transacao))
            {
                comando.Parameters.Add("@ArtigoId", MySqlDbType.Int32).Value = artigoId;
                comando.Parameters.Add("@LocalizacaoId", MySqlDbType.Int32).Value = localizacaoId;

                MySqlParameter pQuantidade =
                    comando.Parameters.Add("@Quantidade", MySqlDbType.Decimal);
                // Precision 18 and scale 3 allow up to three decimal places, the same number the
                // insufficient-stock message prints with "0.###".
                pQuantidade.Precision = 18;
                pQuantidade.Scale = 3;
                pQuantidade.Value = quantidade;

                comando.ExecuteNonQuery();
            }

            AtualizarEstadoLocalizacao(conexao, transacao, localizacaoId);
        }

        /// <summary>
        /// Reads the current quantity under lock and refuses to go below zero before subtracting.
        /// For example, with 5 available and 7 requested it throws "Stock insuficiente na
        /// localização de origem. Disponível: 5". With no stock row, the available amount is 0, so
        /// any positive quantity throws.
        /// </summary>
        private void RetirarStock(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int artigoId,
            int localizacaoId,
            decimal quantidade)
        {
            decimal quantidadeAtual = ObterQuantidadeStock(
                conexao,
                transacao,
                artigoId,
                localizacaoId);

            if (quantidadeAtual < quantidade)
            {
                // The exception leaves the using blocks in the caller without Commit, so the
                // transaction's changes are discarded and no movement row is written.
                throw new InvalidOperationException(
                    "Stock insuficiente na localização de origem. Disponível: " +
                    quantidadeAtual.ToString("0.###"));
            }

            using (MySqlCommand comando = new MySqlCommand(@"
                UPDATE StockLocalizacoes
                SET Quantidade = Quantidade - @Quantidade,
                    DataAtualizacao = NOW()
                WHERE ArtigoId = @ArtigoId
                  AND LocalizacaoId = @LocalizacaoId", conexao, transacao))
            {
                comando.Parameters.Add("@ArtigoId", MySqlDbType.Int32).Value = artigoId;
                comando.Parameters.Add("@LocalizacaoId", MySqlDbType.Int32).Value = localizacaoId;

                MySqlParameter pQuantidade =
                    comando.Parameters.Add("@Quantidade", MySqlDbType.Decimal);
                pQuantidade.Precision = 18;
                pQuantidade.Scale = 3;
                pQuantidade.Value = quantidade;

                comando.ExecuteNonQuery();
            }

            // Emptying a location can turn it from 'Ocupada' into 'Disponível'.
            AtualizarEstadoLocalizacao(conexao, transacao, localizacaoId);
        }

        /// <summary>
        /// Checks run in this order: permission, type, article, quantity, origin, destination,
        /// distinct locations. Each failure warns, focuses the field where there is one, and stops
        /// before anything touches the database.
        /// </summary>
        private void btnMovimentoRegistar_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarMovimentos())
            {
                return;
            }

            string tipo = ObterTipoMovimento();

            if (string.IsNullOrWhiteSpace(tipo))
            {
                MessageBox.Show(
                    "Seleciona o tipo de movimento.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                cmbMovimentoTipo.Focus();
                return;
            }

            if (cmbMovimentoArtigo.SelectedValue == null)
            {
                MessageBox.Show(
                    "Seleciona o artigo.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                cmbMovimentoArtigo.Focus();
                return;
            }

            decimal quantidade;

            // Zero is refused, so the "0" that LimparMovimento leaves in the box has to be
            // replaced before a movement can be saved.
            if (!TentarLerDecimal(
                txtMovimentoQuantidade,
                "A quantidade",
                false,
                out quantidade))
            {
                return;
            }

            // SelectedValue is known to be non-null here, because the check above returned early
            // otherwise.
            int artigoId = Convert.ToInt32(cmbMovimentoArtigo.SelectedValue);

            int? origemId = null;
            int? destinoId = null;

            // Ids are read from whichever location combos have a selection; the type-specific
            // checks below decide which of them are required.
            if (cmbMovimentoOrigem.SelectedValue != null)
            {
                origemId = Convert.ToInt32(cmbMovimentoOrigem.SelectedValue);
            }

            if (cmbMovimentoDestino.SelectedValue != null)
            {
                destinoId = Convert.ToInt32(cmbMovimentoDestino.SelectedValue);
            }

            if ((tipo == "Saída" || tipo == "Transferência") && origemId == null)
            {
                MessageBox.Show(
                    "Seleciona a localização de origem.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                cmbMovimentoOrigem.Focus();
                return;
            }

            if ((tipo == "Entrada" || tipo == "Transferência") && destinoId == null)
            {
                MessageBox.Show(
                    "Seleciona a localização de destino.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                cmbMovimentoDestino.Focus();
                return;
            }

            // The checks above guarantee both ids exist for a Transferência, so reading Value
            // cannot fail here.
            if (tipo == "Transferência" && origemId.Value == destinoId.Value)
            {
                MessageBox.Show(
                    "A localização de origem e de destino devem ser diferentes.",
                    "Validação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            try
            {
                using (MySqlConnection conexao = Conexao.Abrir())
                using (MySqlTransaction transacao = conexao.BeginTransaction())
                {
                    // Any type other than Entrada or Saída reaches the last branch, which is the
                    // Transferência path.
                    if (tipo == "Entrada")
                    {
                        AdicionarStock(
                            conexao,
                            transacao,
                            artigoId,
                            destinoId.Value,
                            quantidade);
                    }
                    else if (tipo == "Saída")
                    {
                        RetirarStock(
                            conexao,
                            transacao,
                            artigoId,
                            origemId.Value,
                            quantidade);
                    }
                    else
                    {
                        // The origin is debited before the destination is credited, so an
                        // insufficient-stock exception stops the transfer before the destination
                        // is touched. Both steps run in the same transaction, so a failure in
                        // either undoes both.
                        RetirarStock(
                            conexao,
                            transacao,
                            artigoId,
                            origemId.Value,
                            quantidade);

                        AdicionarStock(
                            conexao,
                            transacao,
                            artigoId,
                            destinoId.Value,
                            quantidade);
                    }

                    // The movement row is written last, inside the transaction, so it exists only
                    // when the stock changes succeed too.
                    using (MySqlCommand comando = new MySqlCommand(@"
                        INSERT INTO MovimentosStock
                            (Tipo, ArtigoId, LocalizacaoOrigemId,
                             LocalizacaoDestinoId, Quantidade,
                             Observacao, Utilizador, DataMovimento)
                        VALUES
                            (@Tipo, @ArtigoId, @OrigemId,
                             @DestinoId, @Quantidade,
                             @Observacao, @Utilizador, NOW())", conexao, transacao))
                    {
                        comando.Parameters.Add("@Tipo", MySqlDbType.VarChar, 20).Value = tipo;
                        comando.Parameters.Add("@ArtigoId", MySqlDbType.Int32).Value = artigoId;
                        // A location that was not selected is stored as NULL, which the grid query
                        // later shows as an empty code.
                        comando.Parameters.Add("@OrigemId", MySqlDbType.Int32).Value =
                            origemId == null ? (object)DBNull.Value : origemId.Value;
                        comando.Parameters.Add("@DestinoId", MySqlDbType.Int32).Value =
                            destinoId == null ? (object)DBNull.Value : destinoId.Value;

                        MySqlParameter pQuantidade =
                            comando.Parameters.Add("@Quantidade", MySqlDbType.Decimal);
                        pQuantidade.Precision = 18;
                        pQuantidade.Scale = 3;
                        pQuantidade.Value = quantidade;

                        // A blank note is stored as NULL; otherwise the trimmed text is bound as
                        // VarChar 250.
                        comando.Parameters.Add("@Observacao", MySqlDbType.VarChar, 250).Value =
                            string.IsNullOrWhiteSpace(txtMovimentoObservacao.Text)
                                ? (object)DBNull.Value
                                : txtMovimentoObservacao.Text.Trim();

                        // A blank session name is recorded as "Sistema".
                        comando.Parameters.Add("@Utilizador", MySqlDbType.VarChar, 100).Value =
                            string.IsNullOrWhiteSpace(Sessao.Nome)
                                ? "Sistema"
                                : Sessao.Nome;

                        comando.ExecuteNonQuery();
                    }

                    // Nothing above is saved until this commit succeeds.
                    transacao.Commit();
                }

                // The audit entry is written only after the commit; its text starts with the type,
                // for example "Saída de stock registada.".
                AuditoriaService.Registar(
                    "Armazém",
                    "MOVIMENTO",
                    tipo + " de stock registada.");

                MessageBox.Show(
                    "Movimento registado com sucesso.",
                    "Movimentos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The grid reloads with the current search text, so the active filter is kept
                // after saving.
                CarregarMovimentos(txtMovimentoPesquisa.Text);
                CarregarCombosMovimentos();
                LimparMovimento();
            }
            catch (InvalidOperationException stockEx)
            {
                // Insufficient-stock exceptions from RetirarStock land here, and their message,
                // including the available amount, is shown as a warning.
                MessageBox.Show(
                    stockEx.Message,
                    "Stock insuficiente",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (MySqlException ex)
            {
                // Database errors anywhere in the transaction land here; leaving the using blocks
                // without a commit discards any partial stock changes.
                MessageBox.Show(
                    "Não foi possível registar o movimento.\n\n" +
                    ex.Message,
                    "Movimentos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnMovimentoLimpar_Click(object sender, RoutedEventArgs e)
        {
            LimparMovimento();
        }


        /// <summary>
        /// TextChanged raised before the window has loaded is ignored; the constructor fills the
        /// grid on its own.
        /// </summary>
        private void txtMovimentoPesquisa_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (this.IsLoaded)
            {
                CarregarMovimentos(txtMovimentoPesquisa.Text);
            }
        }

        /// <summary>
        /// Resets the form to an Entrada with no article, no locations, quantity "0" and an empty
        /// note.
        /// </summary>
        private void LimparMovimento()
        {
            // Index 0 is the Entrada option, the type the combo states set at the end of this
            // method depend on.
            cmbMovimentoTipo.SelectedIndex = 0;
            cmbMovimentoArtigo.SelectedIndex = -1;
            cmbMovimentoOrigem.SelectedIndex = -1;
            cmbMovimentoDestino.SelectedIndex = -1;
            txtMovimentoQuantidade.Text = "0";
            txtMovimentoObservacao.Clear();

            // A primeira opção é Entrada, por isso estes valores ficam coerentes
            // com o tipo predefinido do movimento.
            cmbMovimentoOrigem.IsEnabled = false;
            cmbMovimentoDestino.IsEnabled = true;
        }


        /// <summary>
        /// Closes the window without saving what is on the form.
        /// </summary>
        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
