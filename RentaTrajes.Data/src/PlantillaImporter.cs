/*
 * Supplies header-only CSV templates for clients and catalog items, and turns filled-in CSV text
 * into ImportData. Names and addresses are uppercased and warnings are collected per row. Warning
 * row numbers count the header as row 1, so the first data row reports as Fila 2, as in the
 * spreadsheet.
 */
using static RentaTrajes.Data.ImportComun;

namespace RentaTrajes.Data;

/// <summary>
/// Plantillas CSV (clientes y catalogo) que se llenan en Excel, y su lectura a ImportData.
/// La primera fila es el encabezado y se salta.
/// </summary>
public static class PlantillaImporter
{
    public static string PlantillaClientes()
        => "Nombre,Apellido paterno,Apellido materno,Telefono,Telefono 2,Direccion,Colonia\r\n";

    public static string PlantillaCatalogo() => "Nombre,Precio\r\n";

    public static ImportData Clientes(string texto)
    {
        var data = new ImportData();
        var filas = Csv.Parse(texto);
        // Starting at 1 skips the header; text with only a header yields empty data.
        for (int i = 1; i < filas.Count; i++)
        {
            var f = filas[i];
            var c = new Cliente
            {
                Nombre = Up(Campo(f, 0)),
                ApellidoPaterno = Up(Campo(f, 1)),
                ApellidoMaterno = Up(Campo(f, 2)),
                Telefono = Campo(f, 3),
                Telefono2 = Campo(f, 4),
                Direccion = Up(Campo(f, 5)),
                Colonia = Up(Campo(f, 6)),
            };
            // A row without a name is dropped with a warning instead of stopping the import.
            if (c.Nombre.Length == 0) { data.Avisos.Add($"Fila {i + 1}: sin nombre, se omitió."); continue; }
            // El telefono raro se conserva tal cual; solo se avisa.
            foreach (var tel in new[] { c.Telefono, c.Telefono2 })
                if (tel.Length > 0 && !EsTelefono(tel))
                    data.Avisos.Add($"Fila {i + 1}: teléfono \"{tel}\" no parece válido (se guardó igual).");
            data.Clientes.Add(c);
        }
        return data;
    }

    public static ImportData Catalogo(string texto)
    {
        var data = new ImportData();
        var filas = Csv.Parse(texto);
        for (int i = 1; i < filas.Count; i++)
        {
            var nombre = Up(Campo(filas[i], 0));
            if (nombre.Length == 0) { data.Avisos.Add($"Fila {i + 1}: sin nombre, se omitió."); continue; }
            // Only the name decides whether a row is kept; the price column is not checked here.
            data.Prendas.Add(new PrendaCatalogo { Nombre = nombre, Precio = Money(Campo(filas[i], 1)) });
        }
        return data;
    }
}
