/*
 * Holds a client's name, document, phone, email and address as settable strings, unchecked.
 */
namespace Transportadora_1
{
    public class Cliente
    {
        public string Nome { get; set; }
        public string Documento { get; set; }
        public string Telefone { get; set; }
        public string Email { get; set; }
        public string Endereco { get; set; }
    }
}
