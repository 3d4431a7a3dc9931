namespace OFF.Forms;

public enum AcaoBaseDesatualizada { Cancelar, Atualizar, Continuar }

/// <summary>Choice in the pending-data dialog; closing it leaves <see cref="Retornar"/>.</summary>
public enum AcaoPendencias { Retornar, Transmitir, Descartar }

/// <summary>Saved preferences of the orders management screen.</summary>
public sealed record PreferenciasGestao(int Periodo, int DiasCompra, int DiasFaturamento, string Cidade, string UF, int Teor);
