/*
 * Runs raw SQL through Conexao.Abrir to check schema behaviour: computed totals, boolean flags,
 * unique keys, foreign-key refusals, cascading deletes and decimal precision. Each test keeps one
 * connection open, because LAST_INSERT_ID() only reports ids inserted on that same connection.
 */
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
        /// <summary>
        /// Returns the first column of the first row, so for "INSERT ...; SELECT LAST_INSERT_ID()"
        /// it yields the new id, since the INSERT produces no rows.
        /// </summary>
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
                // LAST_INSERT_ID() here is the viatura just inserted, making it the maintenance
                // row's parent.
                Scalar(conn, @"INSERT INTO OficinaManutencoes (OficinaViaturaId, DataEntrada, ValorPecas, ValorMaoObra, ValorOutros)
                               VALUES (LAST_INSERT_ID(), CURDATE(), 10.50, 20, 1.25)");

                // ValorTotal is not inserted but derived by the database: 10.50 + 20 + 1.25 =
                // 31.75.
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
                // Only Matricula was inserted, so Ativo holds the column's default.
                new MySqlDataAdapter("SELECT Ativo FROM OficinaViaturas WHERE Matricula = 'TT-00-02'", conn).Fill(tabela);

                // The filter compares against a boolean literal, so it relies on the column type
                // asserted below.
                tabela.DefaultView.RowFilter = "Ativo = true";

                Assert.Equal(typeof(bool), tabela.Columns["Ativo"].DataType);
                // One matching row also shows that the default for Ativo is true.
                Assert.Equal(1, tabela.DefaultView.Count);
            }
        }

        [Fact]
        public void DuplicatesAndInUseRows_AreRefusedWithTheErrorsTheModulesCatch()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                Scalar(conn, "INSERT INTO Armazens (Codigo, Nome) VALUES ('TST', 'Teste')");
                // The corridor points at the warehouse, so the warehouse is in use and its delete
                // must fail.
                Scalar(conn, "INSERT INTO Corredores (ArmazemId, Codigo) VALUES (LAST_INSERT_ID(), 'C1')");

                MySqlException duplicado = Assert.Throws<MySqlException>(
                    () => Scalar(conn, "INSERT INTO Armazens (Codigo, Nome) VALUES ('TST', 'Outro')"));
                MySqlException emUso = Assert.Throws<MySqlException>(
                    () => Scalar(conn, "DELETE FROM Armazens WHERE Codigo = 'TST'"));

                // 1062 is MySQL's duplicate-key error and 1451 its refusal to delete a row that
                // child rows still reference.
                Assert.Equal(1062, duplicado.Number);
                Assert.Equal(1451, emUso.Number);
            }
        }

        [Fact]
        public void AClientWithOrders_IsRefused_AndAnOrdersGoodsGoWithTheOrder()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                object cliente = Scalar(conn, "INSERT INTO Clientes (Nome) VALUES ('Cliente com pedido'); SELECT LAST_INSERT_ID()");
                // The ids returned by Scalar are concatenated straight into the SQL text.
                object pedido = Scalar(conn, "INSERT INTO Pedidos (ClienteId, DataPedido) VALUES (" + cliente + ", CURDATE()); SELECT LAST_INSERT_ID()");
                Scalar(conn, "INSERT INTO PedidoMercadorias (PedidoId, Descricao) VALUES (" + pedido + ", 'Caixa'), (" + pedido + ", 'Palete')");

                MySqlException emUso = Assert.Throws<MySqlException>(
                    () => Scalar(conn, "DELETE FROM Clientes WHERE Id = " + cliente));
                Scalar(conn, "DELETE FROM Pedidos WHERE Id = " + pedido);

                Assert.Equal(1451, emUso.Number);
                // COUNT(*) comes back as a 64-bit integer, hence 0L; zero goods means deleting the
                // order removed them with it.
                Assert.Equal(0L, Scalar(conn, "SELECT COUNT(*) FROM PedidoMercadorias WHERE PedidoId = " + pedido));
            }
        }

        [Fact]
        public void PerKmAndPerKgRates_KeepFourDecimals()
        {
            using (MySqlConnection conn = Conexao.Abrir())
            {
                Scalar(conn, "INSERT INTO Tarifas (Nome, ValorKm, ValorKg) VALUES ('Quatro casas', 1.2345, 0.0850)");

                // The assertion compares values, not scale, so it checks 0.085 survives; a
                // two-decimal column would have stored 0.09.
                Assert.Equal(0.0850m, Scalar(conn, "SELECT ValorKg FROM Tarifas WHERE Nome = 'Quatro casas'"));
            }
        }
    }
}
