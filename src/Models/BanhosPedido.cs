using System.Collections.Generic;

namespace OFF.Models
{
    /// <summary>
    /// Define quais codigos de banho o OFF MOSTRA para o representante na hora de
    /// compor o pedido (seletor De Banho do item). Fica em Models — sem Forms, sem
    /// acesso a banco.
    /// </summary>
    public static class BanhosPedido
    {
        /// <summary>
        /// O que aparece no seletor do item do pedido: SO estes quatro codigos
        /// visiveis — AU, AG, ME e RD.
        /// </summary>
        public static IReadOnlyList<string> Visiveis { get; } = ["AU", "AG", "ME", "RD"];
    }
}
