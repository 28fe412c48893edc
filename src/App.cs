/*
 * Registers one ribbon button at startup that runs Comando from this same assembly, creating its
 * tab and panel only when they are missing. Both button icons are painted in code at 32 and 16
 * pixels, so no image files are needed, and shutdown has nothing to undo.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MeldaTro.ExportarTablas
{
    /// <summary>Crea la pestaña "MeldaTro" con el panel "Tablas".</summary>
    public class App : IExternalApplication
    {
        public const string Pestana = "MeldaTro";
        public const string Panel   = "Tablas";
        public const string Version = "1.0.2";

        public Result OnStartup(UIControlledApplication app)
        {
            // CreateRibbonTab throws when the tab already exists, so the empty catch lets startup
            // go on and reuse that tab.
            try { app.CreateRibbonTab(Pestana); } catch { }

            // The panel is looked up by name before being created, so a tab that already holds it
            // does not fail on a duplicate.
            RibbonPanel panel = app.GetRibbonPanels(Pestana)
                                   .FirstOrDefault(p => p.Name == Panel);
            if (panel == null) panel = app.CreateRibbonPanel(Pestana, Panel);

            // Revit binds the button to the assembly path and the class's full name, so renaming
            // Comando or its namespace changes what the button runs.
            var boton = new PushButtonData(
                "MeldaTro.ExportarTablas",
                "Exportar\na Excel",
                Assembly.GetExecutingAssembly().Location,
                typeof(Comando).FullName);
            boton.ToolTip = "Exporta tablas de planificación a un libro de Excel (.xlsx), una hoja por tabla.";
            boton.LongDescription =
                "Elige las tablas, dónde guardar el archivo y listo. No necesita tener Excel instalado.\n" +
                "MeldaTro · meldatro.example · versión " + Version + " (gratis)";
            boton.LargeImage = Icono(32);
            boton.Image      = Icono(16);

            panel.AddItem(boton);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;

        // -------- Icono dibujado tabla + flecha de descarga (sin recursos externos) --------
        private static ImageSource Icono(int lado)
        {
            // Every coordinate below sits on a 16-unit grid scaled by this factor: at 32 pixels it
            // is 2, so the rectangle spanning 1 to 15 becomes 2 to 30.
            double escala = lado / 16.0;
            var dib = new DrawingVisual();
            using (DrawingContext dc = dib.RenderOpen())
            {
                var verde = new SolidColorBrush(Color.FromRgb(0x1D, 0x7A, 0x46));
                var blanco = Brushes.White;

                dc.DrawRoundedRectangle(verde, null, new Rect(1 * escala, 1 * escala, 14 * escala, 14 * escala), 2 * escala, 2 * escala);

                // Pen widths have floors of 1 here and 1.4 for the arrow so strokes stay visible
                // at 16 pixels, where the factor is 1.
                var lapiz = new Pen(blanco, Math.Max(1, escala));
                dc.DrawLine(lapiz, new Point(3 * escala, 5.5 * escala), new Point(13 * escala, 5.5 * escala));
                dc.DrawLine(lapiz, new Point(3 * escala, 8.5 * escala), new Point(9 * escala, 8.5 * escala));
                dc.DrawLine(lapiz, new Point(3 * escala, 11.5 * escala), new Point(8 * escala, 11.5 * escala));
                dc.DrawLine(lapiz, new Point(6.5 * escala, 3.5 * escala), new Point(6.5 * escala, 12.5 * escala));

                var flecha = new Pen(blanco, Math.Max(1.4, 1.6 * escala))
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                dc.DrawLine(flecha, new Point(9.5 * escala, 12.5 * escala), new Point(13 * escala, 9 * escala));
                dc.DrawLine(flecha, new Point(10.5 * escala, 9 * escala), new Point(13 * escala, 9 * escala));
                dc.DrawLine(flecha, new Point(13 * escala, 9 * escala), new Point(13 * escala, 11.5 * escala));
            }

            // At 96 dpi one unit is one pixel, so the bitmap is exactly lado by lado; Freeze makes
            // it immutable before the ribbon uses it.
            var mapa = new RenderTargetBitmap(lado, lado, 96, 96, PixelFormats.Pbgra32);
            mapa.Render(dib);
            mapa.Freeze();
            return mapa;
        }
    }
}
