namespace OFF.Repositories;

/// <summary>Filter of the orders management report.</summary>
public sealed record FiltroGestao(DateTime De, DateTime Ate, string Cliente, string Cidade, string UF, int Teor);

public enum TipoRelatorioLocal { Clientes, Cobranca, Precos, Pedidos }
