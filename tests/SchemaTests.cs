using System.Data;
using MySqlConnector;
using Transportadora_1;
using Xunit;

namespace Transportadora_1.Tests
{
    /// <summary>
    /// The rules of db/schema.sql that the modules' SQL rests on, checked through Conexao.Abrir().
    /// </summary>
    public class SchemaTests
    {
        private static object Scalar(MySqlConnection conn, string sql)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                return cmd.ExecuteScalar();
        }

        [Fact]
        public void OficinaManutencoes_ValorTotalIsThePartsLabourAndOtherValues()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                Scalar(conn, "INSERT INTO OficinaViaturas (Matricula) VALUES ('TT-00-01')");
                Scalar(conn, @"INSERT INTO OficinaManutencoes (OficinaViaturaId, DataEntrada, ValorPecas, ValorMaoObra, ValorOutros)
                               VALUES (LAST_INSERT_ID(), CURDATE(), 10.50, 20, 1.25)");

                Assert.Equal(31.75m, Scalar(conn, "SELECT ValorTotal FROM OficinaManutencoes WHERE Id = LAST_INSERT_ID()"));
            }
        }

        [Fact]
        public void Flags_AreReadAsBooleansThatADataViewFilterAccepts()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                Scalar(conn, "INSERT INTO OficinaViaturas (Matricula) VALUES ('TT-00-02')");
                DataTable tabela = new DataTable();
                new MySqlDataAdapter("SELECT Ativo FROM OficinaViaturas WHERE Matricula = 'TT-00-02'", conn).Fill(tabela);

                tabela.DefaultView.RowFilter = "Ativo = true";

                Assert.Equal(typeof(bool), tabela.Columns["Ativo"].DataType);
                Assert.Equal(1, tabela.DefaultView.Count);
            }
        }

        [Fact]
        public void DuplicatesAndInUseRows_AreRefusedWithTheErrorsTheModulesCatch()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                Scalar(conn, "INSERT INTO Armazens (Codigo, Nome) VALUES ('TST', 'Teste')");
                Scalar(conn, "INSERT INTO Corredores (ArmazemId, Codigo) VALUES (LAST_INSERT_ID(), 'C1')");

                MySqlException duplicado = Assert.Throws<MySqlException>(
                    () => Scalar(conn, "INSERT INTO Armazens (Codigo, Nome) VALUES ('TST', 'Outro')"));
                MySqlException emUso = Assert.Throws<MySqlException>(
                    () => Scalar(conn, "DELETE FROM Armazens WHERE Codigo = 'TST'"));

                Assert.Equal(1062, duplicado.Number);
                Assert.Equal(1451, emUso.Number);
            }
        }
    }
}
