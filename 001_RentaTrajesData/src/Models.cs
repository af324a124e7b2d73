namespace RentaTrajes.Data;

/// <summary>
/// Reordering these members changes their underlying integer values.
/// </summary>
public enum EstadoRenta { Activa, Entregada, Cancelada }

public enum EstadoPedido { Apartado, Medido, Listo, Entregado, Devuelto }

public enum RolUsuario { Trabajador, Admin }

/// <summary>Qué copia del ticket se imprime.</summary>
public enum TicketCopia { Cliente, Tienda }
