/*
 * Sends raw bytes to a Windows printer through the spooler. Enviar opens a printer handle, starts
 * a RAW document and page, writes the whole buffer from unmanaged memory, then ends the page and
 * the document. It returns false on a blank name, on null or empty data, or when opening or
 * starting fails; otherwise it returns what WritePrinter reported. The buffer and the handle are
 * released in finally.
 */
using System;
using System.Runtime.InteropServices;

namespace RentaTrajes.App.Printing;

/// <summary>Manda bytes crudos a una impresora de driver Windows (spooler en RAW) por la API
/// Winspool — el patrón de siempre, sin depender de ningún paquete.</summary>
internal static class RawPrinterHelper
{
    /// <summary>
    /// Sequential Unicode layout matching DOC_INFO_1, which StartDocPrinter reads at level 1, so
    /// the field order must stay as it is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFO
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
    }

    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string src, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartDocPrinter(IntPtr hPrinter, int level, ref DOCINFO di);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    public static bool Enviar(string impresora, byte[] datos)
    {
        if (string.IsNullOrWhiteSpace(impresora) || datos == null || datos.Length == 0) { return false; }
        if (!OpenPrinter(impresora, out IntPtr hPrinter, IntPtr.Zero)) { return false; }
        IntPtr mem = IntPtr.Zero;
        try
        {
            // The "RAW" data type makes the spooler pass the bytes to the printer untranslated, so
            // control codes arrive intact.
            DOCINFO di = new() { pDocName = "Rentea RAW", pDataType = "RAW" };
            // WritePrinter takes a pointer, so the managed array is copied into CoTaskMem, which
            // is freed in finally.
            mem = Marshal.AllocCoTaskMem(datos.Length);
            Marshal.Copy(datos, 0, mem, datos.Length);
            if (!StartDocPrinter(hPrinter, 1, ref di)) { return false; }
            // The document was already started, so it must be ended before bailing out.
            if (!StartPagePrinter(hPrinter)) { EndDocPrinter(hPrinter); return false; }
            bool ok = WritePrinter(hPrinter, mem, datos.Length, out _);
            // The page and the document are closed even when the write failed, so the job does not
            // stay open.
            EndPagePrinter(hPrinter);
            EndDocPrinter(hPrinter);
            return ok;
        }
        finally
        {
            if (mem != IntPtr.Zero) { Marshal.FreeCoTaskMem(mem); }
            // The handle is valid here, because a failed OpenPrinter returned before the try.
            ClosePrinter(hPrinter);
        }
    }
}
