/*
 * Controls access to a module: true passes straight through, while false writes an ACESSO NEGADO
 * audit entry, shows a blocking warning dialog and then returns false.
 */
using System.Windows;

namespace Transportadora_1
{
    public static class Permissao
    {
        public static bool Verificar(bool permitido, string modulo)
        {
            if (permitido)
                return true;

            AuditoriaService.Registar(
                modulo,
                "ACESSO NEGADO",
                "Tentativa de acesso ao módulo '" + modulo + "' sem permissão.");

            MessageBox.Show(
                "Não tem permissão para aceder a " + modulo + ".",
                "Acesso negado",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }
    }
}
