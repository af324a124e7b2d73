/*
 * Plain data types for clients, rentals with their line items and payments, catalog garments,
 * expenses and users, with enums for rental state, order progress, user role and ticket copy.
 * Timestamps default to the local clock at construction, and a Renta starts with empty item and
 * payment lists. EstadosPedido takes the order workflow from the declaration order of
 * EstadoPedido, so inserting or reordering members changes which step follows which. Its Parse
 * falls back to Apartado for unknown names and for numeric strings that TryParse accepts but that
 * match no member.
 */
namespace RentaTrajes.Data;

public enum EstadoRenta { Activa, Entregada, Cancelada }

public enum EstadoPedido { Apartado, Medido, Listo, Entregado, Devuelto }

public enum RolUsuario { Trabajador, Admin }

/// <summary>Qué copia del ticket se imprime.</summary>
public enum TicketCopia { Cliente, Tienda }

public sealed class Cliente
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public string ApellidoPaterno { get; set; } = "";
    public string ApellidoMaterno { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Telefono2 { get; set; } = "";
    public string Direccion { get; set; } = "";
    public string Colonia { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>Nombre y apellidos no vacíos, separados por un espacio.</summary>
    public string NombreCompleto => string.Join(' ',
        new[] { Nombre, ApellidoPaterno, ApellidoMaterno }.Where(s => !string.IsNullOrWhiteSpace(s)));
}

public sealed class Renta
{
    public long Id { get; set; }
    public string Folio { get; set; } = "";
    public long ClienteId { get; set; }
    public string Evento { get; set; } = "";
    public DateTime FechaRegistro { get; set; } = DateTime.Now;
    public DateTime FechaRenta { get; set; }
    public DateTime FechaEntrega { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    /// <summary>
    /// TicketBuilder uses it only in the discount label, and only when it is above zero; the amount
    /// subtracted on the ticket is always Descuento, and nothing here keeps the two in step.
    /// </summary>
    public decimal DescuentoPct { get; set; }
    /// <summary>Saldo pendiente: subtotal - descuento - lo pagado.</summary>
    public decimal Total { get; set; }
    public EstadoRenta Estado { get; set; } = EstadoRenta.Activa;
    public EstadoPedido EstadoPedido { get; set; } = EstadoPedido.Apartado;
    public long CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Both lists start empty rather than null; TicketBuilder.Renta iterates Items without a null
    /// check.
    /// </summary>
    public List<RentaItem> Items { get; set; } = new();
    public List<Abono> Abonos { get; set; } = new();
}

public sealed class RentaItem
{
    public long Id { get; set; }
    public long RentaId { get; set; }
    public int Cantidad { get; set; } = 1;
    public string Descripcion { get; set; } = "";
    public decimal Importe { get; set; }

    /// <summary>
    /// C0 formats with the current culture's currency symbol and grouping and no decimals, unlike
    /// the bare $ amounts that TicketBuilder prints.
    /// </summary>
    public override string ToString() => $"{Cantidad} x {Descripcion}  {Importe:C0}";
}

public sealed class Abono
{
    public long Id { get; set; }
    public long RentaId { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Monto { get; set; }
    public long CreatedBy { get; set; }

    public override string ToString() => $"{Fecha:dd/MM/yyyy HH:mm}  {Monto:C0}";
}

public sealed class PrendaCatalogo
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public decimal Precio { get; set; }
    public bool Activo { get; set; } = true;
}

public sealed class Gasto
{
    public long Id { get; set; }
    public DateTime Fecha { get; set; }
    public string Concepto { get; set; } = "";
    public decimal Monto { get; set; }
    public long CreatedBy { get; set; }
}

public sealed class Usuario
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public RolUsuario Rol { get; set; }
    public bool Activo { get; set; } = true;
}

/// <summary>Flujo del estado de un pedido, en el orden del enum.</summary>
public static class EstadosPedido
{
    public static readonly IReadOnlyList<EstadoPedido> Flujo = Enum.GetValues<EstadoPedido>();

    /// <summary>El estado que sigue en el flujo; null despues del ultimo.</summary>
    public static EstadoPedido? Siguiente(EstadoPedido estado)
    {
        // An estado outside Flujo, such as a cast integer, gives -1 and so null. Listo at index 2
        // yields Entregado, while Devuelto at index 4 has no index 5 after it and yields null.
        int i = Flujo.ToList().IndexOf(estado);
        return i >= 0 && i + 1 < Flujo.Count ? Flujo[i + 1] : null;
    }

    /// <summary>El valor guardado en rentas.estado_pedido; Apartado (el default de la columna) si no se reconoce.</summary>
    public static EstadoPedido Parse(string texto)
        => Enum.TryParse<EstadoPedido>(texto, out var e) && Enum.IsDefined(e) ? e : EstadoPedido.Apartado;
}
