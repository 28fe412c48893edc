using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace MeldaTro.ExportarTablas.Tests
{
    /// <summary>Schedules built on the Revit API stand-in, as a project would hold them.</summary>
    internal static class Ejemplo
    {
        /// <summary>
        /// A merged title over headings where "Nombre" and "Área" are merged down two rows and
        /// "Dimensiones" groups "Ancho" and "Alto"; then two data rows.
        /// </summary>
        public static ViewSchedule Habitaciones(Document doc, string nombre = "Habitaciones")
        {
            var tabla = new ViewSchedule(doc, nombre);
            TableSectionData titulo = tabla.GetTableData().GetSectionData(SectionType.Header);
            Llenar(titulo, new[] { "Habitaciones", "", "", "" });
            // The corners are top, left, bottom and right, all inclusive, so this covers row 0,
            // columns 0 to 3.
            titulo.MergeCells(new TableMergedCell(0, 0, 0, 3));
            TableSectionData cuerpo = tabla.GetTableData().GetSectionData(SectionType.Body);
            Llenar(cuerpo,
                new[] { "Nombre", "Área", "Dimensiones", "" },
                new[] { "", "", "Ancho", "Alto" },
                new[] { "Sala", "12,50 m²", "4,00 m", "2,50 m" },
                new[] { "Baño & <aseo>", "n/d", "1,5 m²", "-2 m" });
            // Nombre spans body rows 0 and 1 in column 0, and Área does the same in column 1. The
            // next merge spans Dimensiones over columns 2 and 3 of row 0.
            cuerpo.MergeCells(new TableMergedCell(0, 0, 1, 0));
            cuerpo.MergeCells(new TableMergedCell(0, 1, 1, 1));
            cuerpo.MergeCells(new TableMergedCell(0, 2, 0, 3));
            return tabla;
        }

        public static ViewSchedule Simple(Document doc, string nombre)
        {
            var tabla = new ViewSchedule(doc, nombre);
            Llenar(tabla.GetTableData().GetSectionData(SectionType.Body), new[] { "Marca" }, new[] { "P1" });
            return tabla;
        }

        private static void Llenar(TableSectionData seccion, params string[][] filas)
        {
            seccion.NumberOfRows = filas.Length;
            seccion.NumberOfColumns = filas[0].Length;
            for (int f = 0; f < filas.Length; f++)
                for (int c = 0; c < filas[f].Length; c++)
                    seccion.SetCellText(f, c, filas[f][c]);
        }
    }

    public class LectorTablasTests
    {
        [Fact]
        public void Tablas_deja_fuera_plantillas_y_revisiones_y_ordena_por_nombre()
        {
            var doc = new Document { Title = "Torre.rvt" };
            Ejemplo.Simple(doc, "ventanas");
            Ejemplo.Simple(doc, "Puertas");
            Ejemplo.Simple(doc, "Plantilla").IsTemplate = true;
            Ejemplo.Simple(doc, "Revisiones").IsTitleblockRevisionSchedule = true;
            new View(doc, "Planta baja");
            Ejemplo.Simple(doc, "Áreas");

            // Templates, title-block revision schedules and the plain View are left out. The
            // expected order is not by character code, where Á would follow lowercase v; lowercase
            // "ventanas" still comes after "Puertas".
            Assert.Equal(new[] { "Áreas", "Puertas", "ventanas" }, LectorTablas.Tablas(doc).Select(t => t.Name));
        }

        [Fact]
        public void Leer_con_titulo_pone_sus_filas_delante_y_baja_las_combinadas_del_cuerpo()
        {
            Hoja hoja = LectorTablas.Leer(Ejemplo.Habitaciones(new Document()), true);

            Assert.Equal("Habitaciones", hoja.Nombre);
            Assert.Equal("Habitaciones", hoja.Titulo);
            Assert.Equal(new[] { "Habitaciones", "", "", "" }, hoja.Filas[0]);
            Assert.Equal(new[] { "", "", "Ancho", "Alto" }, hoja.Filas[2]);
            Assert.Equal(new[] { "Baño & <aseo>", "n/d", "1,5 m²", "-2 m" }, hoja.Filas[4]);
            Assert.Equal(5, hoja.Filas.Count);
            // One title row plus the body's two heading rows.
            Assert.Equal(3, hoja.FilasEncabezado);
            // The title merge (0,0,0,3) becomes {0, 0, 1, 4}: one row by four columns. The body
            // merge (0,0,1,0) becomes {1, 0, 2, 1}, one row lower because of the title row.
            Assert.Equal(new[] { new[] { 0, 0, 1, 4 }, new[] { 1, 0, 2, 1 }, new[] { 1, 1, 2, 1 }, new[] { 1, 2, 1, 2 } },
                         hoja.Combinadas);
        }

        [Fact]
        public void Leer_sin_titulo_empieza_en_el_cuerpo_y_cuenta_sus_encabezados()
        {
            ViewSchedule tabla = Ejemplo.Habitaciones(new Document());
            Hoja hoja = LectorTablas.Leer(tabla, false);

            Assert.Equal("Habitaciones", hoja.Titulo);
            Assert.Equal(new[] { "Nombre", "Área", "Dimensiones", "" }, hoja.Filas[0]);
            Assert.Equal(4, hoja.Filas.Count);
            // Without the title, the body's two heading rows form the header, and the merges keep
            // their body rows, as in {0, 0, 2, 1}.
            Assert.Equal(2, hoja.FilasEncabezado);
            Assert.Equal(new[] { new[] { 0, 0, 2, 1 }, new[] { 0, 1, 2, 1 }, new[] { 0, 2, 1, 2 } }, hoja.Combinadas);

            // A schedule that hides its headings has none to count.
            tabla.Definition.ShowHeaders = false;
            Assert.Equal(0, LectorTablas.Leer(tabla, false).FilasEncabezado);
        }

        [Fact]
        public void SeparadorDecimal_sigue_las_unidades_del_documento()
        {
            var doc = new Document();
            // A new document's DecimalSymbol is the enum default, Dot, which gives '.'.
            Assert.Equal('.', LectorTablas.SeparadorDecimal(doc));
            doc.GetUnits().DecimalSymbol = DecimalSymbol.Comma;
            Assert.Equal(',', LectorTablas.SeparadorDecimal(doc));
        }
    }
}
