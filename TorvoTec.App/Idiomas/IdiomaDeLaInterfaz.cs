namespace TorvoTec.App.Idiomas;

/// <summary>Un idioma de la interfaz: su código y su nombre escrito.</summary>
public sealed record IdiomaDeLaInterfaz(string Codigo, string Nombre)
{
    /// <summary>
    /// Lists and combo boxes show the written name, not the code.
    /// </summary>
    public override string ToString() => Nombre;
}
