using RentaTrajes.Data;

namespace RentaTrajes.App;

/// <summary>El usuario que entro y desde cuando (el corte de turno cuenta desde ahi).</summary>
public static class AppSession
{
    public static Usuario? Current { get; set; }
    public static bool IsAdmin => Current?.Rol == RolUsuario.Admin;
    public static DateTime LoginTime { get; set; } = DateTime.Now;
}
