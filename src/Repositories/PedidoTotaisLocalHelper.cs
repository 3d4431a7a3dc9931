using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
namespace OFF.Repositories; internal static class PedidoTotaisLocalHelper { public static async Task RecalcularAsync(SqliteConnection connection, SqliteTransaction transaction, long pedidoIdLocal, CancellationToken cancellationToken) { using var command=connection.CreateCommand(); command.Transaction=transaction; command.CommandText=@"WITH Linhas AS (
    SELECT i.Pedido_Id_Local,
           v.Referencia_Normal,
           v.CodTer,
           v.Preco_Base_Normal,
           v.Preco_Base_Baixo_Teor,
           i.Colecao,
           IFNULL(v.Marca, '') AS Marca,
           v.Promocao, v.Outlet,
           SUM(v.Quantidade) AS Quantidade,
           ROUND(
               CASE
                   WHEN p.Baixo_Teor = 1 THEN
                       COALESCE(
                           v.Preco_Base_Baixo_Teor,
                           v.Preco_Base_Normal
                       )
                   ELSE v.Preco_Base_Normal
               END *
               CASE
                   WHEN v.Promocao = 1 OR v.Outlet = 1 THEN 1
                   ELSE 1 + p.Tabela_Percentual / 100.0
               END,
               2
           ) AS Preco_Unitario,
           CASE WHEN v.Outlet = 1 THEN 0 ELSE p.Desconto_Percentual END AS Desconto_Percentual,
           p.Tipo_Venda_Codigo
      FROM Pedido_Itens i
      JOIN Pedido_Item_Variacoes v
        ON v.Pedido_Item_Id_Local = i.Id_Local
      JOIN Pedidos p
        ON p.Id_Local = i.Pedido_Id_Local
     WHERE i.Pedido_Id_Local = $pedidoId
     GROUP BY i.Pedido_Id_Local,
              v.Referencia_Normal,
              v.CodTer,
              v.Preco_Base_Normal,
              v.Preco_Base_Baixo_Teor,
              i.Colecao,
              IFNULL(v.Marca, ''),
              v.Promocao, v.Outlet,
              p.Baixo_Teor,
              p.Tabela_Percentual,
              p.Desconto_Percentual,
              p.Tipo_Venda_Codigo
),
Valores AS (
    SELECT Pedido_Id_Local,
           ROUND(Quantidade * Preco_Unitario, 2) AS Valor_Bruto,
           ROUND(
               ROUND(Quantidade * Preco_Unitario, 2) *
               Desconto_Percentual / 100.0,
               2
           ) AS Valor_Desconto,
           ROUND(
               ROUND(Quantidade * Preco_Unitario, 2) *
               CASE
                   WHEN Tipo_Venda_Codigo = '05' THEN 0
                   ELSE 7.8
               END / 100.0,
               2
           ) AS Valor_Ipi
      FROM Linhas
)
UPDATE Pedidos
   SET Valor_Bruto = COALESCE((
           SELECT ROUND(SUM(Valor_Bruto), 2)
             FROM Valores
       ), 0),
       Valor_Desconto = COALESCE((
           SELECT ROUND(SUM(Valor_Desconto), 2)
             FROM Valores
       ), 0),
       Valor_Ipi = COALESCE((
           SELECT ROUND(SUM(Valor_Ipi), 2)
             FROM Valores
       ), 0),
       Valor_Total_Sem_Ipi = COALESCE((
           SELECT ROUND(SUM(Valor_Bruto - Valor_Desconto), 2)
             FROM Valores
       ), 0),
       Valor_Total_Com_Ipi = COALESCE((
           SELECT ROUND(SUM(
               Valor_Bruto - Valor_Desconto + Valor_Ipi
           ), 2)
             FROM Valores
       ), 0)
 WHERE Id_Local = $pedidoId;"; command.Parameters.AddWithValue("$pedidoId",pedidoIdLocal); if(await command.ExecuteNonQueryAsync(cancellationToken)!=1) throw new InvalidOperationException("O pedido não foi encontrado."); } }
