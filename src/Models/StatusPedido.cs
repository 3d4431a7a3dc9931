namespace OFF.Models;

/// <summary>
/// Order status. The first six are stored as one letter (N, D, T, I, C, F); the web statuses
/// Pendente, Aprovado and Reprovado have no local letter.
/// </summary>
public enum StatusPedido { Rascunho, Digitado, Transferido, Importado, Cancelado, Faturado, Pendente, Aprovado, Reprovado }

/// <summary>How the representative handles a client's overdue instalments; the order is shown to the user.</summary>
public enum TratativaFinanceiraPedido { VaiPagarBoleto, VaiFazerDeposito, RecebiEmMaos, BoletoJaPago }

/// <summary>Client sync state, stored as 0 to 3 in Clientes.Situacao_Sincronizacao.</summary>
public enum SituacaoSincronizacao { Sincronizado, Novo, Alterado, Erro }

public enum OperacaoSincronizacao { Atualizar, Descarregar }

/// <summary>A notice published on the web database for all or one representative.</summary>
public sealed record Aviso(long IdWeb, string Titulo, string Mensagem, string? CodRepr, int Prioridade, DateTime DataInicio,
    DateTime? DataFim, bool Ativo, DateTime DataAlteracao, bool Lido, string? MensagemRtf);
