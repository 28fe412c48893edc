/*
 * Carries data from schedule reading to workbook writing: each Hoja is one schedule already turned
 * into text cells, and OpcionesXlsx holds the writer settings.
 * LectorTablas lists a document's schedules, reads one into a Hoja and gives the document's decimal
 * separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MeldaTro.ExportarTablas
{
    /// <summary>Una hoja del libro = una tabla (ViewSchedule) convertida a celdas una sola vez.</summary>
    public sealed class Hoja
    {
        public string Nombre;                 // nombre de la hoja (tabla)
        public string Titulo;                 // título de la tabla (si lo hay)
        /// <summary>
        /// Number of leading rows in Filas that are headers; Comando leaves them out of the
        /// exported row total.
        /// </summary>
        public int FilasEncabezado;
        public List<string[]> Filas = new List<string[]>(); // celdas ya formateadas, alineadas
        /// <summary>Celdas combinadas: {fila, columna, alto, ancho} desde 0, sólo si es más de una.</summary>
        public List<int[]> Combinadas = new List<int[]>();
    }

    public sealed class OpcionesXlsx
    {
        /// <summary>
        /// Defaults only; Comando sets both fields from the dialog and the document.
        /// </summary>
        public bool NumerosComoNumeros = true;
        public char Decimal = ',';
    }

    /// <summary>Lee las tablas de planificación de un documento y las convierte en hojas.</summary>
    public static class LectorTablas
    {
        /// <summary>
        /// The schedules a user can export, by name: view templates and title-block revision
        /// schedules are left out. Comando reads the window's choices back by position in this list.
        /// </summary>
        public static List<ViewSchedule> Tablas(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(t => !t.IsTemplate && !t.IsTitleblockRevisionSchedule)
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// With conTitulo the header section's rows (the title) come first, then the body's; every
        /// row is as wide as the body, and merged cells are counted in Filas.
        /// </summary>
        public static Hoja Leer(ViewSchedule tabla, bool conTitulo)
        {
            TableData datos = tabla.GetTableData();
            TableSectionData titulo = datos.GetSectionData(SectionType.Header);
            TableSectionData cuerpo = datos.GetSectionData(SectionType.Body);
            bool hayTitulo = tabla.Definition.ShowTitle && titulo.NumberOfRows > 0 && titulo.NumberOfColumns > 0;

            var hoja = new Hoja { Nombre = tabla.Name };
            if (hayTitulo) hoja.Titulo = tabla.GetCellText(SectionType.Header, 0, 0);
            if (conTitulo && hayTitulo) Copiar(tabla, SectionType.Header, titulo, cuerpo.NumberOfColumns, hoja);
            hoja.FilasEncabezado = hoja.Filas.Count + Encabezados(tabla, cuerpo);
            Copiar(tabla, SectionType.Body, cuerpo, cuerpo.NumberOfColumns, hoja);
            return hoja;
        }

        /// <summary>Revit's decimal symbol for the document's units.</summary>
        public static char SeparadorDecimal(Document doc)
        {
            return doc.GetUnits().DecimalSymbol == DecimalSymbol.Comma ? ',' : '.';
        }

        private static void Copiar(ViewSchedule tabla, SectionType seccion, TableSectionData datos, int ancho, Hoja hoja)
        {
            // Merges are given in Filas's rows, so a body merge moves down by the title rows taken.
            int desde = hoja.Filas.Count;
            int columnas = Math.Min(ancho, datos.NumberOfColumns);
            for (int f = 0; f < datos.NumberOfRows; f++)
            {
                var fila = new string[ancho];
                for (int c = 0; c < ancho; c++)
                    fila[c] = c < columnas ? tabla.GetCellText(seccion, f, c) : "";
                hoja.Filas.Add(fila);

                for (int c = 0; c < columnas; c++)
                {
                    TableMergedCell m = datos.GetMergedCell(f, c);
                    if (m.Top == f && m.Left == c && (m.Bottom > f || m.Right > c))
                        hoja.Combinadas.Add(new[] { desde + f, c, m.Bottom - f + 1, Math.Min(m.Right, columnas - 1) - c + 1 });
                }
            }
        }

        /// <summary>
        /// Column headings are the body's first rows when the schedule shows them. Grouped headings
        /// add a row above for each level: a row where every column lies under a group wider than
        /// one column, or under a heading merged further down, and the headings end at the first
        /// row that is not such a group row.
        /// </summary>
        private static int Encabezados(ViewSchedule tabla, TableSectionData cuerpo)
        {
            if (!tabla.Definition.ShowHeaders || cuerpo.NumberOfRows == 0) return 0;
            int f = 0;
            while (f + 1 < cuerpo.NumberOfRows && Enumerable.Range(0, cuerpo.NumberOfColumns).All(c =>
            {
                TableMergedCell m = cuerpo.GetMergedCell(f, c);
                return m.Right > m.Left || m.Bottom > f;
            })) f++;
            return f + 1;
        }
    }
}
