/*
 * Carries data from schedule reading to workbook writing: each Hoja is one schedule already turned
 * into text cells, and OpcionesXlsx holds the writer settings.
 */
using System;
using System.Collections.Generic;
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
}
