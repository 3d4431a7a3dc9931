// TEMPORARY shell
namespace OFF.Services;
public sealed partial class CatalogoOportunidadesService { public static void ValidarPacote(byte[] pacote) => throw new NotImplementedException(); }
