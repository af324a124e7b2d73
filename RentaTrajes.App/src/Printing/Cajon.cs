using RentaTrajes.Data;

namespace RentaTrajes.App.Printing;

/// <summary>Abre el cajon de dinero conectado a la impresora del ticket. El cajon no es un aparato aparte:
/// se manda por el MISMO cable de la impresora. Se le habla en modo raw (sin dialogo) con el pulso de
/// apertura de las impresoras termicas. Se manda sin pedir confirmación.</summary>
public static class Cajon
{
    // ESC p 0 t1 t2: activa la bobina del cajón el tiempo indicado.
    private static readonly byte[] Pulso = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

    /// <summary>Manda el pulso de apertura. Devuelve si quedó en la cola de la impresora; si no hay
    /// impresora o el spooler falla, devuelve false y no pasa nada más.</summary>
    public static bool Abrir(string impresora = null)
    {
        // The printer is chosen in this order: the argument, then the configured printer, then the
        // system default.
        string destino = !string.IsNullOrWhiteSpace(impresora) ? impresora
                       : (!string.IsNullOrWhiteSpace(ShopInfo.Impresora) ? ShopInfo.Impresora
                       : Predeterminada());
        // With no printer at all, nothing is sent and the call returns false.
        if (string.IsNullOrWhiteSpace(destino)) { return false; }
        try { return RawPrinterHelper.Enviar(destino, Pulso); }
        catch { return false; }
    }

    private static string Predeterminada()
    {
        System.Drawing.Printing.PrinterSettings settings = new();
        // PrinterSettings starts out pointing at the system default. If it is not valid, for
        // example because no printer is installed, this returns null.
        return settings.IsValid ? settings.PrinterName : null;
    }
}
