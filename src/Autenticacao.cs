using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;

namespace Transportadora_1
{
    /// <summary>
    /// Checks a login against the Usuarios table and fills Sessao with the user that matched.
    /// </summary>
    public static class Autenticacao
    {
        /// <summary>
        /// Every permission flag of Sessao (PermClientes … PermArmazemRelatorios). Usuarios has one
        /// column of the same name for each.
        /// </summary>
        public static readonly PropertyInfo[] Permissoes = typeof(Sessao)
            .GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(bool) && p.Name.StartsWith("Perm", StringComparison.Ordinal))
            .ToArray();

        /// <summary>
        /// The SHA-256 hash of the password as lower-case hex, the form kept in Usuarios.SenhaHash.
        /// </summary>
        public static string CalcularHash(string senha)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(senha))).ToLowerInvariant();
        }

        /// <summary>
        /// On a match with an active user, sets every Sessao field, so nothing of the previous user
        /// stays, and returns true; an Administrador gets every permission. Otherwise Sessao is left
        /// as it is and false is returned.
        /// </summary>
        public static bool Entrar(string utilizador, string senha)
        {
            if (string.IsNullOrWhiteSpace(utilizador) || string.IsNullOrEmpty(senha))
                return false;

            using (MySqlConnection conexao = Conexao.Abrir())
            using (MySqlCommand comando = new MySqlCommand(@"
                SELECT *
                FROM Usuarios
                WHERE Utilizador = @Utilizador
                  AND SenhaHash = @SenhaHash
                  AND Ativo = TRUE", conexao))
            {
                comando.Parameters.AddWithValue("@Utilizador", utilizador.Trim());
                comando.Parameters.AddWithValue("@SenhaHash", CalcularHash(senha));

                using (MySqlDataReader leitor = comando.ExecuteReader())
                {
                    if (!leitor.Read())
                        return false;

                    string perfil = Convert.ToString(leitor["Perfil"]);
                    bool administrador = string.Equals(perfil, "Administrador", StringComparison.OrdinalIgnoreCase);

                    Sessao.UsuarioId = Convert.ToInt32(leitor["Id"]);
                    Sessao.Nome = Convert.ToString(leitor["Nome"]);
                    Sessao.Perfil = perfil;

                    foreach (PropertyInfo permissao in Permissoes)
                        permissao.SetValue(null, administrador || Convert.ToBoolean(leitor[permissao.Name]));

                    return true;
                }
            }
        }
    }
}
