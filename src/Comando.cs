/*
 * Runs when the button is pressed: it checks that a project is open, collects its schedules, lets
 * the user pick tables and options in VentanaExportar, reads each pick into a Hoja and writes them
 * all with EscritorXlsx. A table that cannot be read is recorded and skipped instead of stopping
 * the export, and save errors become messages telling the user what to try. Afterwards a summary
 * of rows and failed tables is shown, or the saved file is opened. The window's selected indices
 * point back into the schedule list it was built from, so that list must keep its order between
 * the two steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MeldaTro.ExportarTablas
{
    [Transaction(TransactionMode.Manual)]
    public class Comando : IExternalCommand
    {
        private const string Titulo = "Exportar tablas a Excel";

        public Result Execute(ExternalCommandData datos, ref string mensaje, ElementSet elementos)
        {
            try
            {
                UIDocument ui = datos.Application.ActiveUIDocument;
                if (ui == null) { Aviso("Abre un proyecto de Revit antes de exportar."); return Result.Cancelled; }
                Document doc = ui.Document;
                if (doc.IsFamilyDocument)
                {
                    Aviso("Este comando funciona en proyectos, no en el editor de familias.");
                    return Result.Cancelled;
                }

                List<ViewSchedule> tablas = LectorTablas.Tablas(doc);
                if (tablas.Count == 0)
                {
                    Aviso("Este proyecto no tiene tablas de planificación.");
                    return Result.Cancelled;
                }

                // Only a schedule being viewed is passed as the active name; any other view passes
                // null.
                string activa = doc.ActiveView is ViewSchedule ? doc.ActiveView.Name : null;
                var ventana = new VentanaExportar(
                    tablas.Select(t => t.Name).ToList(),
                    activa,
                    NombreSugerido(doc),
                    CarpetaSugerida(doc));

                // Making Revit's main window the owner keeps the dialog in front of Revit while
                // ShowDialog blocks.
                new System.Windows.Interop.WindowInteropHelper(ventana)
                    { Owner = datos.Application.MainWindowHandle };

                if (ventana.ShowDialog() != true) return Result.Cancelled;

                var hojas = new List<Hoja>();
                var fallas = new List<string>();
                // Elegidas holds indices into tablas, which works because the window received the
                // names in the same order.
                foreach (int i in ventana.Elegidas)
                {
                    try { hojas.Add(Leer(doc, tablas[i], ventana.ConTitulo)); }
                    catch (Exception ex) { fallas.Add(tablas[i].Name + ": " + ex.Message); }
                }

                // The command fails only when every chosen table failed; partial failures are
                // listed later in the summary.
                if (hojas.Count == 0)
                {
                    Aviso("No se pudo leer ninguna tabla.\n\n" + string.Join("\n", fallas));
                    return Result.Failed;
                }

                var opciones = new OpcionesXlsx
                {
                    NumerosComoNumeros = ventana.NumerosComoNumeros,
                    Decimal = LectorTablas.SeparadorDecimal(doc)
                };
                try
                {
                    EscritorXlsx.Guardar(ventana.Ruta, hojas, opciones);
                }
                catch (IOException)
                {
                    // An IOException is reported as a file that cannot be written, with the hint
                    // that an open workbook may be holding it.
                    Aviso("No se pudo guardar el archivo:\n" + ventana.Ruta +
                          "\n\nSi lo tienes abierto en Excel, ciérralo y vuelve a exportar.");
                    return Result.Failed;
                }
                catch (UnauthorizedAccessException)
                {
                    Aviso("No hay permiso para guardar en esa carpeta:\n" + ventana.Ruta +
                          "\n\nElige otra carpeta, por ejemplo Documentos.");
                    return Result.Failed;
                }

                // Header rows are not counted: a sheet of 12 rows with 2 header rows adds 10, and
                // Math.Max keeps a sheet with fewer rows than headers from subtracting.
                int filas = hojas.Sum(h => Math.Max(0, h.Filas.Count - h.FilasEncabezado));
                var resumen = new TaskDialog(Titulo)
                {
                    MainInstruction = hojas.Count == 1 ? "Tabla exportada" : hojas.Count + " tablas exportadas",
                    MainContent = filas + (filas == 1 ? " fila" : " filas") + " en:\n" + ventana.Ruta +
                                  (fallas.Count > 0 ? "\n\nNo se pudieron leer:\n" + string.Join("\n", fallas) : ""),
                    CommonButtons = TaskDialogCommonButtons.Ok,
                    FooterText = "MeldaTro · meldatro.example"
                };

                // When the file is to be opened, the summary appears only if the shell cannot open
                // it or some tables failed.
                if (ventana.AbrirAlTerminar)
                {
                    try { Process.Start(new ProcessStartInfo(ventana.Ruta) { UseShellExecute = true }); }
                    catch { if (fallas.Count == 0) resumen.Show(); }
                    if (fallas.Count > 0) resumen.Show();
                }
                else resumen.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any other exception goes back to Revit through mensaje together with Failed.
                mensaje = "Exportar tablas a Excel: " + ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Intenta leer sin transacción; si no puede, abre una y revierte.</summary>
        private static Hoja Leer(Document doc, ViewSchedule tabla, bool conTitulo)
        {
            try
            {
                return LectorTablas.Leer(tabla, conTitulo);
            }
            catch (Exception)
            {
                // The original error is rethrown when a transaction cannot or need not be started:
                // the document is read-only, or already modifiable because one is open.
                if (doc.IsReadOnly || doc.IsModifiable) throw;
                using (var t = new Transaction(doc, "Leer tabla de planificación"))
                {
                    t.Start();
                    try { return LectorTablas.Leer(tabla, conTitulo); }
                    finally { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); }
                }
            }
        }

        private static void Aviso(string texto) => TaskDialog.Show(Titulo, texto);

        private static string NombreSugerido(Document doc)
        {
            // Example: a title of Torre.rvt gives Torre - Tablas; characters invalid in file names
            // become spaces, and a title that is empty after trimming becomes Proyecto.
            string nombre = doc.Title ?? "Proyecto";
            if (nombre.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                nombre = nombre.Substring(0, nombre.Length - 4);
            foreach (char c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, ' ');
            nombre = nombre.Trim();
            return (nombre.Length == 0 ? "Proyecto" : nombre) + " - Tablas";
        }

        private static string CarpetaSugerida(Document doc)
        {
            try
            {
                // An unsaved document has an empty PathName; that case, a path that is not rooted,
                // a folder that no longer exists, and any exception all fall back to the user's
                // Documents folder.
                string ruta = doc.PathName;
                if (!string.IsNullOrEmpty(ruta) && Path.IsPathRooted(ruta))
                {
                    string carpeta = Path.GetDirectoryName(ruta);
                    if (!string.IsNullOrEmpty(carpeta) && Directory.Exists(carpeta)) return carpeta;
                }
            }
            catch { }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }
}
