using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace RentaTrajes.App.Printing;

/// <summary>Genera un código de barras Code 39 como imagen.
/// Codifica el FOLIO del recibo, para devolver la renta escaneándolo en vez de teclearlo.
/// De proposito sin dependencias: es un patron de barras puro y duro (9 elementos por caracter,
/// n (narrow) o w (wide)), con el '*' de inicio y fin, como lo pide el estandar para leerse al vuelo.</summary>
public static class Barcode39
{
    /// <summary>Cuantos digitos lleva el folio como minimo. Son 6 para que el codigo no se haga
    /// demasiado largo y pueda leerse al vuelo. El folio con ceros a la izquierda es el mismo numero:
    /// 000123 y 123 son la misma renta.</summary>
    public const int DigitosFolio = 6;

    // 9 elementos; los de posición PAR son barras, los IMPARES espacios. '1' = ancho , '0' = fino. (El '*' de inicio/fin es '010010100'.)
    private static bool[] P(string s) { bool[] b = new bool[9]; for (int i = 0; i < 9; i++) b[i] = s[i] == '1'; return b; }
    /// <summary>
    /// Each pattern holds 9 flags for the 9 elements of a character, where true means wide. The
    /// characters used as keys are the ones the tables in Tramos and Payload can look up.
    /// </summary>
    private static readonly Dictionary<char, bool[]> Tabla = new()
    {
        ['0']=P("000110100"),['1']=P("100100001"),['2']=P("001100001"),['3']=P("101100000"),['4']=P("000110001"),
        ['5']=P("100110000"),['6']=P("001110000"),['7']=P("000100101"),['8']=P("100100100"),['9']=P("001100100"),
        ['A']=P("100001001"),['B']=P("001001001"),['C']=P("101001000"),['D']=P("000011001"),['E']=P("100011000"),
        ['F']=P("001011000"),['G']=P("000001101"),['H']=P("100001100"),['I']=P("001001100"),['J']=P("000011100"),
        ['K']=P("100000011"),['L']=P("001000011"),['M']=P("101000010"),['N']=P("000010011"),['O']=P("100010010"),
        ['P']=P("001010010"),['Q']=P("000000111"),['R']=P("100000110"),['S']=P("001000110"),['T']=P("000010110"),
        ['U']=P("110000001"),['V']=P("011000001"),['W']=P("111000000"),['X']=P("010010001"),['Y']=P("110010000"),
        ['Z']=P("011010000"),['-']=P("010000101"),['.']=P("110000100"),[' ']=P("011000100"),['$']=P("010101000"),
        ['/']=P("010100010"),['+']=P("010001010"),['%']=P("000101010"),['*']=P("010010100"),
    };

    /// <summary>Zona muda en blanco antes y despues del codigo. El lector necesita ese margen;
    /// sin el se lee mal o no a la primera.</summary>
    public const int ZonaMudaModulos = 10;

    /// <summary>Lo que llevara el codigo: el folio solo con sus DIGITOS, rellenado con ceros a la
    /// izquierda hasta DigitosFolio. Si no trae ningun digito queda "000000".</summary>
    public static string Payload(string folio)
    {
        // Any character that is not a digit is dropped, so "A-261" and "261" give the same
        // payload. A null folio is treated as empty.
        string digitos = new string((folio ?? "").Where(char.IsDigit).ToArray());
        // An empty result becomes "0", which the padding then turns into "000000", so the barcode
        // is never empty.
        if (digitos.Length == 0) { digitos = "0"; }
        // Se rellena a 6 posiciones con ceros a la izquierda: es el mismo folio, y a 6 el codigo
        // sigue siendo angosto y legible.
        if (digitos.Length < DigitosFolio) { return digitos.PadLeft(DigitosFolio, '0'); }
        // Folios with 6 or more digits are returned whole and never cut, so a long folio makes a
        // wider code.
        return digitos;
    }

    /// <summary>Tramos del codigo en orden: (negro?, modulos de ancho fino). Incluye las zonas mudas y los asteriscos.</summary>
    private static List<(bool negro, int modulos)> Tramos(string data)
    {
        // The asterisks go on both ends of the data. They are the start and stop characters, and
        // they are never part of the payload.
        string codificado = "*" + data + "*";
        List<(bool, int)> t = new() { (false, ZonaMudaModulos) };
        for (int i = 0; i < codificado.Length; i++)
        {
            // A character missing from the table is drawn as '0' instead of throwing. Lowercase
            // letters are upper-cased first, so 'a' encodes as 'A'.
            if (!Tabla.TryGetValue(char.ToUpperInvariant(codificado[i]), out bool[] patron)) { patron = Tabla['0']; }
            // Even positions are bars and odd positions are spaces. A wide element is 3 modules
            // and a narrow one is 1. Each character has 3 wide elements, so it spans 6 + 3*3 = 15
            // modules.
            for (int e = 0; e < 9; e++) { t.Add((e % 2 == 0, patron[e] ? 3 : 1)); }   // ancho 3, fino 1
            // A narrow gap goes between characters but not after the last one.
            if (i < codificado.Length - 1) { t.Add((false, 1)); }                     // espacio entre caracteres
        }
        t.Add((false, ZonaMudaModulos));
        return t;
    }

    /// <summary>Unidades de ancho FINO que mide el codigo completo, zonas mudas incluidas.</summary>
    public static int Unidades(string data)
    {
        // For "000261" the count is 8 characters * 15 + 7 gaps + 2 * 10 quiet zone = 147 modules.
        int total = 0;
        foreach ((bool _, int ancho) in Tramos(data)) { total += ancho; }
        return total;
    }

    /// <summary>El codigo como imagen en BLANCO Y NEGRO nitidos (sin suavizado: un lector no lee grises).
    /// narrowPx = grosor, en pixeles, de una barra fina; heightPx = alto del codigo.</summary>
    public static Bitmap Render(string data, int narrowPx, int heightPx)
    {
        // A narrow bar is at least 1 px wide, and the height is at least ZonaMudaModulos px, so
        // the bitmap never has a zero size.
        narrowPx = Math.Max(1, narrowPx);
        heightPx = Math.Max(ZonaMudaModulos, heightPx);
        List<(bool negro, int modulos)> tramos = Tramos(data);
        int unidades = 0;
        foreach ((bool _, int ancho) in tramos) { unidades += ancho; }
        // With 2 px per module, "000261" renders 294 px wide. The width must be an exact multiple
        // of narrowPx, so every bar keeps whole pixels.
        Bitmap bmp = new(Math.Max(1, unidades * narrowPx), heightPx, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using Graphics g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;   // bordes duros, no grises
        // Only the black stretches get painted, so spaces and quiet zones rely on this white fill.
        g.Clear(Color.White);
        int x = 0;
        foreach ((bool negro, int modulos) in tramos)
        {
            int ancho = modulos * narrowPx;
            if (negro) { g.FillRectangle(Brushes.Black, x, 0, ancho, heightPx); }
            x += ancho;
        }
        return bmp;
    }
}
