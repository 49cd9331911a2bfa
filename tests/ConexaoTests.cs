/*
 * Checks that Conexao.Abrir returns an open connection whose current database, read back through
 * SELECT DATABASE(), is app_database.
 */
using MySqlConnector;
using Transportadora_1;
using Xunit;

namespace Transportadora_1.Tests
{
    public class ConexaoTests
    {
        [Fact]
        public void Abrir_OpensTheDatabaseThatLogisimpleDbNames()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                using (MySqlCommand cmd = new MySqlCommand("SELECT DATABASE()", conn))
                {
                    Assert.Equal("app_database", cmd.ExecuteScalar());
                }
            }
        }
    }
}
