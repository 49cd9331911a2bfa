/*
 * Builds a MySQL connection from the environment or a built-in string and returns it already open,
 * through a single static factory method.
 */
using System;
using MySqlConnector;

namespace Transportadora_1
{
    public class Conexao
    {

        public static MySqlConnection Abrir()
        {
            // LOGISIMPLE_DB, when set, holds the whole connection string.
            MySqlConnection conn = new MySqlConnection(Environment.GetEnvironmentVariable("LOGISIMPLE_DB") ?? @"Server=db.example;
                  Port=3306;
                  Database=app_database;
                  User ID=<DB_USER>;
                  Password=<DB_PASSWORD>;
                  Character Set=utf8mb4;
                  SslMode=Required;");
            // Opening here means a failed connect throws to the caller, and the caller owns the
            // returned open connection and must close or dispose it.
            conn.Open();

            return conn;


        }
    }
}
