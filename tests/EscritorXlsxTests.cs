using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace MeldaTro.ExportarTablas.Tests
{
    public class EscritorXlsxTests : IDisposable
    {
        private static readonly XNamespace Principal = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own path. Calling
        /// Exportar twice overwrites the same file, because File.Create truncates it.
        /// </summary>
        private readonly string _ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");

        /// <summary>
        /// File.Delete does not throw when the file is missing. That happens after the failing-path
        /// test, which never writes _ruta.
        /// </summary>
        public void Dispose() => File.Delete(_ruta);

        /// <summary>The export as Comando joins it: list the schedules, read each, write them all.</summary>
        private void Exportar(Document doc, bool numeros)
        {
            List<Hoja> hojas = LectorTablas.Tablas(doc).Select(t => LectorTablas.Leer(t, true)).ToList();
            var opciones = new OpcionesXlsx { NumerosComoNumeros = numeros, Decimal = LectorTablas.SeparadorDecimal(doc) };
            EscritorXlsx.Guardar(_ruta, hojas, opciones);
        }

        private XDocument Parte(string nombre)
        {
            using (var zip = ZipFile.OpenRead(_ruta))
            using (Stream s = zip.GetEntry(nombre).Open())
                return XDocument.Load(s);
        }

        private string[] NombresHojas() =>
            Parte("xl/workbook.xml").Descendants(Principal + "sheet").Select(h => (string)h.Attribute("name")).ToArray();

        /// <summary>Each written cell by reference: a double for a number, else its text.</summary>
        private Dictionary<string, object> Celdas(int hoja) =>
            Parte("xl/worksheets/sheet" + hoja + ".xml").Descendants(Principal + "c").ToDictionary(
                c => (string)c.Attribute("r"),
                c => (string)c.Attribute("t") == "inlineStr"
                    ? (object)c.Element(Principal + "is").Element(Principal + "t").Value
                    : double.Parse(c.Element(Principal + "v").Value, CultureInfo.InvariantCulture));

        [Fact]
        public void Guardar_escribe_una_hoja_por_tabla_con_celdas_combinadas_y_nombres_validos_y_unicos()
        {
            var doc = new Document();
            Ejemplo.Habitaciones(doc, "A: habitaciones/baños");
            Ejemplo.Simple(doc, "B Planificación de puertas y ventanas exteriores");
            Ejemplo.Simple(doc, "b PLANIFICACIÓN DE PUERTAS Y VENTANAS interiores");
            Ejemplo.Simple(doc, "[?*]");

            Exportar(doc, false);

            // Sheets follow the order LectorTablas.Tablas gives. In "[?*]" every character becomes
            // a space, so it trims to empty and turns into "Hoja". The ':' and '/' become spaces,
            // hence the double space. The third name is cut to 31 characters. The fourth, cut to
            // 31, equals the third ignoring case, so it keeps 27 characters plus " (2)".
            Assert.Equal(new[] { "Hoja", "A  habitaciones baños", "B Planificación de puertas y ve", "b PLANIFICACIÓN DE PUERTAS  (2)" },
                         NombresHojas());
            // Sheet 2 is the Habitaciones schedule read with its title first, so each body row
            // sits one row lower: headings on row 2, data from row 4.
            Dictionary<string, object> celdas = Celdas(2);
            Assert.Equal("Habitaciones", celdas["A1"]);
            Assert.Equal("Dimensiones", celdas["C2"]);
            // The ampersand and angle brackets are escaped on writing and come back as written.
            Assert.Equal("Baño & <aseo>", celdas["A5"]);
            // Without the option every cell keeps its text, headings included.
            Assert.Equal("12,50 m²", celdas["B4"]);
            Assert.Equal("Área", celdas["B2"]);
            // A3 holds an empty string, for which the writer emits no cell at all.
            Assert.False(celdas.ContainsKey("A3"));
            // Each Combinadas entry {row, column, rows, columns} becomes a range; for example {1,
            // 0, 2, 1} gives A2:A3.
            Assert.Equal(new[] { "A1:D1", "A2:A3", "B2:B3", "C2:D2" },
                         Parte("xl/worksheets/sheet2.xml").Descendants(Principal + "mergeCell").Select(m => (string)m.Attribute("ref")));
            // The plain schedule's header section has no rows, so the title adds none and P1 lands
            // on row 2.
            Assert.Equal("P1", Celdas(4)["A2"]);
        }

        [Fact]
        public void Numeros_como_numeros_pasan_la_unidad_al_encabezado_y_dejan_el_resto_como_texto()
        {
            var doc = new Document();
            doc.GetUnits().DecimalSymbol = DecimalSymbol.Comma;
            Ejemplo.Habitaciones(doc);

            // There are three header rows. In column B, "12,50 m²" becomes 12.5 with unit m². The
            // unit would go to B3, but B3 lies in the two-row merge under Área, so it joins B2's
            // text and B3 stays empty and unwritten.
            Exportar(doc, true);
            Dictionary<string, object> celdas = Celdas(1);
            Assert.Equal(12.5, celdas["B4"]);
            Assert.Equal("Área (m²)", celdas["B2"]);
            Assert.False(celdas.ContainsKey("B3"));
            Assert.Equal("n/d", celdas["B5"]);
            // Column C takes m from "4,00 m". "1,5 m²" has another unit and stays text. The merge
            // over Dimensiones spans two columns, so the unit stays on C3.
            Assert.Equal(4.0, celdas["C4"]);
            Assert.Equal("1,5 m²", celdas["C5"]);
            Assert.Equal("Ancho (m)", celdas["C3"]);
            Assert.Equal(-2.0, celdas["D5"]);
            Assert.Equal("Sala", celdas["A4"]);

            // With a dot as the decimal separator, "12,50 m²" is no number.
            doc.GetUnits().DecimalSymbol = DecimalSymbol.Dot;
            // With a dot, the number in "12,50 m²" matches only up to "12", and the rest starts
            // with a comma, which a unit may not. So the cell stays text, while "-2 m" has no
            // separator and is still a number.
            Exportar(doc, true);
            Assert.Equal("12,50 m²", Celdas(1)["B4"]);
            Assert.Equal(-2.0, Celdas(1)["D5"]);
        }

        [Fact]
        public void Guardar_deja_pasar_los_errores_del_sistema_de_archivos()
        {
            string ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "libro.xlsx");
            // The folder under the temporary path does not exist, so File.Create throws
            // DirectoryNotFoundException, an IOException, before any part is written.
            Assert.ThrowsAny<IOException>(() =>
                EscritorXlsx.Guardar(ruta, new List<Hoja> { new Hoja { Nombre = "A" } }, new OpcionesXlsx()));
        }
    }
}
