/*
 * Declares three live-view fit options; an unset value equals LlenarPantallaConRecorte, the zero
 * member.
 */
namespace TorvoTec.Core.Modelo;

public enum AjusteVistaEnVivo
{
    LlenarPantallaConRecorte,
    AjustarDentro,
    Estirar
}
