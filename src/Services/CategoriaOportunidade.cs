namespace OFF.Services;

/// <summary>Opportunity catalogue; the member names are stored in the web database and used as file names.</summary>
public enum CategoriaOportunidade { Promocao, Outlet }
