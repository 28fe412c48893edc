/*
 * Stand-in for Revit's part, on the Revit API stand-in: a console program that does what the host
 * does with the add-in and no more. It reads the .addin manifest whose path it is given, loads the
 * assembly it names, creates its application class and calls OnStartup, then prints the ribbon
 * that it got. It then builds a small document with schedules and presses the button: it creates
 * the button's class by name from the button's assembly, calls Execute and prints the Result and
 * the message. Under Mono it ends at the first WPF type the add-in reaches, with Mono's error.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Revit
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Uso: Revit.exe <ruta del manifiesto .addin>");
                return 2;
            }

            // Revit reads each AddIn of type Application and resolves its assembly beside the manifest.
            string manifiesto = Path.GetFullPath(args[0]);
            XElement addin = XDocument.Load(manifiesto).Root.Elements("AddIn")
                                      .First(a => (string)a.Attribute("Type") == "Application");
            string ensamblado = Path.Combine(Path.GetDirectoryName(manifiesto), (string)addin.Element("Assembly"));
            var app = (IExternalApplication)Assembly.LoadFrom(ensamblado).CreateInstance((string)addin.Element("FullClassName"));

            Console.WriteLine("Cargado: " + app.GetType().FullName + " de " + ensamblado);
            var ui = new UIControlledApplication();
            Console.WriteLine("OnStartup: " + app.OnStartup(ui));
            PushButton boton = null;
            foreach (string pestana in ui.Tabs)
                foreach (RibbonPanel panel in ui.GetRibbonPanels(pestana))
                    foreach (PushButton b in panel.GetItems().OfType<PushButton>())
                    {
                        Console.WriteLine(pestana + " > " + panel.Name + " > " + b.ItemText.Replace('\n', ' ') +
                                          " -> " + b.AssemblyName + " : " + b.ClassName);
                        boton = boton ?? b;
                    }
            if (boton == null) return 1;

            var comando = (IExternalCommand)Assembly.LoadFrom(boton.AssemblyName).CreateInstance(boton.ClassName);
            var datos = new ExternalCommandData
            {
                Application = new UIApplication { ActiveUIDocument = new UIDocument(Documento()) }
            };
            string mensaje = "";
            Result resultado = comando.Execute(datos, ref mensaje, new ElementSet());
            Console.WriteLine("Execute: " + resultado + (mensaje.Length > 0 ? " - " + mensaje : ""));
            app.OnShutdown(ui);
            return 0;
        }

        /// <summary>A saved project with a titled schedule whose area column carries a unit, and one plain schedule.</summary>
        private static Document Documento()
        {
            var doc = new Document { Title = "Torre.rvt", PathName = Path.Combine(Path.GetTempPath(), "Torre.rvt") };
            doc.GetUnits().DecimalSymbol = DecimalSymbol.Comma;

            var habitaciones = new ViewSchedule(doc, "Habitaciones");
            Llenar(habitaciones, SectionType.Header, new[] { "Tabla de habitaciones", "" });
            habitaciones.GetTableData().GetSectionData(SectionType.Header).MergeCells(new TableMergedCell(0, 0, 0, 1));
            Llenar(habitaciones, SectionType.Body,
                   new[] { "Nombre", "Área" }, new[] { "Sala", "24,35 m²" }, new[] { "Cocina", "9,80 m²" });

            var puertas = new ViewSchedule(doc, "Puertas");
            Llenar(puertas, SectionType.Body, new[] { "Marca", "Ancho" }, new[] { "P1", "0,90 m" });

            doc.ActiveView = habitaciones;
            return doc;
        }

        private static void Llenar(ViewSchedule tabla, SectionType tipo, params string[][] filas)
        {
            TableSectionData seccion = tabla.GetTableData().GetSectionData(tipo);
            seccion.NumberOfRows = filas.Length;
            seccion.NumberOfColumns = filas[0].Length;
            for (int f = 0; f < filas.Length; f++)
                for (int c = 0; c < filas[f].Length; c++)
                    seccion.SetCellText(f, c, filas[f][c]);
        }
    }
}
