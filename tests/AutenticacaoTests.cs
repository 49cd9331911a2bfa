/*
 * Tests sign-in against the live database that Conexao.Abrir opens, and check what Entrar leaves
 * in the static Sessao and in Autenticacao.Permissoes. Each test that needs a user other than the
 * seeded admin first inserts one through CriarUtilizador, then calls Entrar. The second test signs
 * in twice in a row to show that the last login replaces the earlier one's permissions.
 */
using MySqlConnector;
using Transportadora_1;
using Xunit;

namespace Transportadora_1.Tests
{
    public class AutenticacaoTests
    {
        /// <summary>
        /// Inserts an ordinary user with only PermClientes set, storing CalcularHash of the plain
        /// password so a later Entrar with that password is expected to match.
        /// </summary>
        private static void CriarUtilizador(string utilizador, string senha, bool ativo)
        {
            using (MySqlConnection conn = Conexao.Abrir())
            using (MySqlCommand cmd = new MySqlCommand(
                @"INSERT INTO Usuarios (Nome, Utilizador, SenhaHash, Perfil, Ativo, PermClientes)
                  VALUES (@Utilizador, @Utilizador, @SenhaHash, 'Utilizador', @Ativo, TRUE)", conn))
            {
                // The same value fills both Nome and Utilizador, which is why the second test can
                // expect Sessao.Nome to equal the login name.
                cmd.Parameters.AddWithValue("@Utilizador", utilizador);
                cmd.Parameters.AddWithValue("@SenhaHash", Autenticacao.CalcularHash(senha));
                cmd.Parameters.AddWithValue("@Ativo", ativo);
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void Entrar_WithTheSeededAdministrator_FillsSessaoWithEveryPermission()
        {
            Assert.True(Autenticacao.Entrar("admin", "admin"));

            Assert.True(Sessao.UsuarioId > 0);
            Assert.Equal("Administrador", Sessao.Perfil);
            Assert.Equal(28, Autenticacao.Permissoes.Length);
            // Each entry is read as a static member with GetValue(null) and must hold true.
            Assert.All(Autenticacao.Permissoes, p => Assert.True((bool)p.GetValue(null)));
        }

        [Fact]
        public void Entrar_AfterAnAdministrator_GivesTheNextUserOnlyTheirOwnPermissions()
        {
            CriarUtilizador("operador", "segredo", true);
            Assert.True(Autenticacao.Entrar("admin", "admin"));

            // After the admin login, every permission was true, so these assertions check that
            // Entrar resets the permissions the operator lacks.
            Assert.True(Autenticacao.Entrar("operador", "segredo"));

            Assert.Equal("operador", Sessao.Nome);
            Assert.True(Sessao.PermClientes);
            Assert.False(Sessao.PermUsuarios);
            Assert.False(Sessao.PermBackup);
        }

        [Fact]
        public void Entrar_RefusesAWrongPasswordAnInactiveUserAndAnEmptyEntry()
        {
            CriarUtilizador("inativo", "segredo", false);

            Assert.False(Autenticacao.Entrar("admin", "errada"));
            // The password is right here, so only Ativo = false is left to cause the refusal.
            Assert.False(Autenticacao.Entrar("inativo", "segredo"));
            Assert.False(Autenticacao.Entrar("", ""));
        }
    }
}
