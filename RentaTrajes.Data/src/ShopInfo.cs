/*
 * Holds business identity, printing and receipt layout settings as mutable static fields shared
 * across the process. Empty strings mark data that is not yet set, and any code can overwrite
 * these values at run time.
 */
namespace RentaTrajes.Data;

/// <summary>Datos del negocio para recibos.</summary>
public static class ShopInfo
{
    public static string Nombre = "RENTA DE TRAJES";
    public static string Giro = "";
    public static string Propietario = "";
    public static string Rfc = "";
    public static string Direccion = "";
    public static string Ciudad = "";
    public static string Telefono = "";
    public static int AnchoTicket = 40;
    public static int DiasEntrega = 2;

    // Impresión
    public static string Impresora = "";
    /// <summary>
    /// TieneCajon and AbrirCajon are separate flags, and both start false.
    /// </summary>
    public static bool TieneCajon = false;
    public static bool AbrirCajon = false;
    public static bool TextoDirecto = false;

    // Formato del documento
    public static bool ImprimirCodigoBarras = true;
    public static bool ImprimirHorario = false;
    /// <summary>
    /// Multi-line texts such as Horario and PieRecibo separate their lines with \n.
    /// </summary>
    public static string Horario = "Lun a Vie: 9:00 - 19:00\nSábado: 10:00 - 14:00\nDomingo: Cerrado";
    public static bool Separadores = true;
    public static bool Resguardo = true;
    public static bool Firma = true;
    public static string LogoPath = "";
    public static string PieRecibo = "Gracias por su preferencia.\nConserve este ticket para recoger sus prendas.";
    public static string Pagare = "DEBO(EMOS) Y PAGARE(MOS) INCONDICIONALMENTE EL VALOR DE LAS PRENDAS AQUI DESCRITAS, MISMAS QUE ME COMPROMETO A DEVOLVER EN LA FECHA ACORDADA Y EN BUEN ESTADO. EN CASO DE DAÑO, PERDIDA O NO DEVOLUCION, CUBRIRE SU VALOR TOTAL.";
    /// <summary>
    /// Configurado starts false and is a plain field, so nothing here changes it when the other
    /// values are assigned.
    /// </summary>
    public static bool Configurado = false;
}
