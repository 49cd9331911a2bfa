/*
 * Holds the signed-in user's identity and permission flags as static state that lives for the
 * whole process and that any code in the assembly can read or change. Every flag starts false, so
 * each module or action stays denied until some caller sets its flag to true.
 */
namespace Transportadora_1
{
    public static class Sessao
    {
        /// <summary>
        /// Zero is the value before any assignment, so it serves as the "no user set" marker.
        /// </summary>
        public static int UsuarioId { get; set; } = 0;
        /// <summary>
        /// Nome and Perfil start as null, not empty, so readers must handle null before a session
        /// is filled.
        /// </summary>
        public static string Nome { get; set; }
        public static string Perfil { get; set; }

        // Modulos
        public static bool PermClientes { get; set; } = false;
        public static bool PermPedidos { get; set; } = false;
        public static bool PermMotoristas { get; set; } = false;
        public static bool PermVeiculos { get; set; } = false;
        public static bool PermOficina { get; set; } = false;
        public static bool PermRotas { get; set; } = false;
        public static bool PermFretes { get; set; } = false;
        public static bool PermFinanceiro { get; set; } = false;
        public static bool PermRelatorios { get; set; } = false;
        public static bool PermBackup { get; set; } = false;
        public static bool PermUsuarios { get; set; } = false;

        // Subpermissões
        public static bool PermClientesEditar { get; set; } = false;
        public static bool PermClientesEliminar { get; set; } = false;
        public static bool PermPedidosCriar { get; set; } = false;
        public static bool PermPedidosEditar { get; set; } = false;
        public static bool PermPedidosEliminar { get; set; } = false;
        public static bool PermMercadoriasAlterar { get; set; } = false;
        public static bool PermTarifasEditar { get; set; } = false;
        public static bool PermRotasCriar { get; set; } = false;
        public static bool PermRotasEditar { get; set; } = false;
        public static bool PermMotoristasEditar { get; set; } = false;
        public static bool PermVeiculosEditar { get; set; } = false;
        /// <summary>
        /// PermArmazem and the five PermArmazem flags after it are independent booleans, so setting
        /// PermArmazem to true does not set any of them.
        /// </summary>
        public static bool PermArmazem { get; set; } = false;
        public static bool PermArmazemEstrutura { get; set; } = false;
        public static bool PermArmazemStock { get; set; } = false;
        public static bool PermArmazemMovimentos { get; set; } = false;
        public static bool PermArmazemInventario { get; set; } = false;
        public static bool PermArmazemRelatorios { get; set; } = false;
    }
}
