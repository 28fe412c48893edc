/*
 * Writes the Hojas into one .xlsx workbook, a worksheet per Hoja in the order given, without Excel
 * or any other package: the few Office Open XML parts a workbook needs, zipped with
 * System.IO.Compression. Cells hold inline text; with NumerosComoNumeros, a number below the header
 * rows is stored as a number and its unit moves once to the column's last header row. Errors of
 * the file system are not caught here, since Comando turns them into messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace MeldaTro.ExportarTablas
{
    /// <summary>Escribe las hojas en un libro de Excel (.xlsx), una hoja por tabla.</summary>
    public static class EscritorXlsx
    {
        private const string Principal = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Relaciones = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string Paquete = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>Replaces the file at ruta when there is one.</summary>
        public static void Guardar(string ruta, List<Hoja> hojas, OpcionesXlsx opciones)
        {
            List<string> nombres = NombresHojas(hojas);
            var tipos = new StringBuilder("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
            var libro = new StringBuilder("<workbook xmlns=\"" + Principal + "\" xmlns:r=\"" + Relaciones + "\"><sheets>");
            var enlaces = new StringBuilder("<Relationships xmlns=\"" + Paquete + "\">");
            for (int i = 1; i <= hojas.Count; i++)
            {
                tipos.Append("<Override PartName=\"/xl/worksheets/sheet" + i + ".xml\" " +
                             "ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                libro.Append("<sheet name=\"" + SecurityElement.Escape(nombres[i - 1]) + "\" sheetId=\"" + i + "\" r:id=\"rId" + i + "\"/>");
                enlaces.Append("<Relationship Id=\"rId" + i + "\" Type=\"" + Relaciones + "/worksheet\" Target=\"worksheets/sheet" + i + ".xml\"/>");
            }

            using (var zip = new ZipArchive(File.Create(ruta), ZipArchiveMode.Create))
            {
                Parte(zip, "[Content_Types].xml", tipos + "</Types>");
                Parte(zip, "_rels/.rels", "<Relationships xmlns=\"" + Paquete + "\"><Relationship Id=\"rId1\" Type=\"" +
                                          Relaciones + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Parte(zip, "xl/workbook.xml", libro + "</sheets></workbook>");
                Parte(zip, "xl/_rels/workbook.xml.rels", enlaces + "</Relationships>");
                for (int i = 1; i <= hojas.Count; i++)
                    Parte(zip, "xl/worksheets/sheet" + i + ".xml", Hoja(hojas[i - 1], opciones));
            }
        }

        private static void Parte(ZipArchive zip, string nombre, string xml)
        {
            using (var escritor = new StreamWriter(zip.CreateEntry(nombre).Open(), new UTF8Encoding(false)))
                escritor.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
        }

        /// <summary>
        /// Excel takes sheet names of at most 31 characters, none of : \ / ? * [ ], not blank and
        /// unique ignoring case; a repeated name ends in " (2)", " (3)"... within those 31.
        /// </summary>
        private static List<string> NombresHojas(List<Hoja> hojas)
        {
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nombres = new List<string>();
            foreach (Hoja hoja in hojas)
            {
                string nombre = Regex.Replace(hoja.Nombre ?? "", @"[:\\/?*\[\]]", " ").Trim();
                if (nombre.Length == 0) nombre = "Hoja";
                string unico = nombre.Length > 31 ? nombre.Substring(0, 31) : nombre;
                for (int n = 2; !usados.Add(unico); n++)
                {
                    string sufijo = " (" + n + ")";
                    unico = nombre.Substring(0, Math.Min(nombre.Length, 31 - sufijo.Length)) + sufijo;
                }
                nombres.Add(unico);
            }
            return nombres;
        }

        private static string Hoja(Hoja hoja, OpcionesXlsx opciones)
        {
            // Each cell is its text, or a double once it is stored as a number.
            object[][] celdas = hoja.Filas.Select(f => f.Cast<object>().ToArray()).ToArray();
            int encabezado = Math.Min(hoja.FilasEncabezado, celdas.Length);
            int ancho = celdas.Select(f => f.Length).DefaultIfEmpty(0).Max();
            for (int c = 0; opciones.NumerosComoNumeros && c < ancho; c++)
            {
                // The column's unit is that of its first number; a sheet without header rows has
                // nowhere to move a unit, so there only numbers without one are taken.
                string unidadColumna = null;
                for (int f = encabezado; f < celdas.Length; f++)
                {
                    if (c >= celdas[f].Length || !Numero((string)celdas[f][c], opciones.Decimal, out double valor, out string unidad))
                        continue;
                    if (unidadColumna == null && (encabezado > 0 || unidad.Length == 0)) unidadColumna = unidad;
                    if (unidad == unidadColumna) celdas[f][c] = valor;
                }
                if (string.IsNullOrEmpty(unidadColumna)) continue;

                // A heading merged down over the last header row shows the text of its top cell.
                int fila = encabezado - 1;
                foreach (int[] m in hoja.Combinadas)
                    if (m[1] == c && m[3] == 1 && m[0] <= fila && fila < m[0] + m[2]) fila = m[0];
                celdas[fila][c] = ((string)celdas[fila][c] + " (" + unidadColumna + ")").TrimStart();
            }

            var xml = new StringBuilder("<worksheet xmlns=\"" + Principal + "\"><sheetData>");
            for (int f = 0; f < celdas.Length; f++)
            {
                xml.Append("<row r=\"" + (f + 1) + "\">");
                for (int c = 0; c < celdas[f].Length; c++)
                {
                    string celda = "<c r=\"" + Columna(c) + (f + 1) + "\"";
                    if (celdas[f][c] is double numero)
                        xml.Append(celda + "><v>" + numero.ToString("R", CultureInfo.InvariantCulture) + "</v></c>");
                    else if (!string.IsNullOrEmpty((string)celdas[f][c]))
                        xml.Append(celda + " t=\"inlineStr\"><is><t xml:space=\"preserve\">" +
                                   SecurityElement.Escape((string)celdas[f][c]) + "</t></is></c>");
                }
                xml.Append("</row>");
            }
            xml.Append("</sheetData>");
            if (hoja.Combinadas.Count > 0)
            {
                xml.Append("<mergeCells count=\"" + hoja.Combinadas.Count + "\">");
                foreach (int[] m in hoja.Combinadas)
                    xml.Append("<mergeCell ref=\"" + Columna(m[1]) + (m[0] + 1) + ":" + Columna(m[1] + m[3] - 1) + (m[0] + m[2]) + "\"/>");
                xml.Append("</mergeCells>");
            }
            return xml.Append("</worksheet>").ToString();
        }

        /// <summary>
        /// A number written with the given decimal separator, optionally followed by a unit that
        /// does not start with a digit, a sign or a separator: "12,50 m²" gives 12.5 and "m²".
        /// </summary>
        private static bool Numero(string texto, char separador, out double valor, out string unidad)
        {
            Match m = Regex.Match(texto ?? "", @"^\s*(-?\d+(?:" + Regex.Escape(separador.ToString()) + @"\d+)?)(?:\s*([^\d\s.,+-].*?))?\s*$");
            valor = m.Success ? double.Parse(m.Groups[1].Value.Replace(separador, '.'), CultureInfo.InvariantCulture) : 0;
            unidad = m.Groups[2].Value;
            return m.Success;
        }

        /// <summary>0 is A, 25 is Z, 26 is AA.</summary>
        private static string Columna(int c)
        {
            string letras = "";
            for (c++; c > 0; c = (c - 1) / 26) letras = (char)('A' + (c - 1) % 26) + letras;
            return letras;
        }
    }
}
