/*
 * Builds, in code and without markup, a dialog that lists table names as check boxes, narrows that
 * list as the user types, and collects the checked positions, three export options and a save path
 * for the caller. Typing in the search box runs Filtrar, which hides boxes whose accent-free
 * lowercase key lacks any typed word. Checking or unchecking runs Contar, which keeps the counter
 * current and turns the export button on or off. Aceptar reads the checked boxes into Elegidas,
 * asks for a file location and, only if one is chosen, sets Ruta and closes the window with a true
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MeldaTro.ExportarTablas
{
    /// <summary>
    /// Ventana para elegir tablas y el destino de la exportación.
    /// </summary>
    public sealed class VentanaExportar : Window
    {
        private static readonly Brush Tinta = new SolidColorBrush(Color.FromRgb(0x2C, 0x27, 0x43));
        private static readonly Brush Suave = new SolidColorBrush(Color.FromRgb(0x5C, 0x5A, 0x73));
        private static readonly Brush Borde = new SolidColorBrush(Color.FromRgb(0xC6, 0xCB, 0xE8));
        private static readonly Brush Fondo = new SolidColorBrush(Color.FromRgb(0xF4, 0xF4, 0xF5));

        /// <summary>
        /// _casillas and _claves are parallel lists: position i in both, and the Tag of each box,
        /// is the table's position in the list given to the constructor.
        /// </summary>
        private readonly List<CheckBox> _casillas = new List<CheckBox>();
        private readonly List<string> _claves = new List<string>();
        private readonly TextBox _buscar = new TextBox();
        private readonly TextBlock _cuenta = new TextBlock();
        private readonly TextBlock _sinResultados = new TextBlock();
        private readonly CheckBox _titulo = new CheckBox();
        private readonly CheckBox _numeros = new CheckBox();
        private readonly CheckBox _abrir = new CheckBox();
        private readonly Button _exportar = new Button();

        private readonly string _nombreSugerido;
        private readonly string _carpetaSugerida;

        /// <summary>
        /// Positions of the checked tables in the caller's list, in ascending order, set by
        /// Aceptar; it stays empty if the user never confirms.
        /// </summary>
        public List<int> Elegidas { get; private set; }
        public string Ruta { get; private set; }
        /// <summary>
        /// These three read the check boxes live, so the caller can still query them after the
        /// window has closed.
        /// </summary>
        public bool ConTitulo { get { return _titulo.IsChecked == true; } }
        public bool NumerosComoNumeros { get { return _numeros.IsChecked == true; } }
        public bool AbrirAlTerminar { get { return _abrir.IsChecked == true; } }

        /// <summary>
        /// Every table whose name equals marcada starts checked, so duplicate names are all
        /// preselected; a null marcada leaves all boxes unchecked.
        /// </summary>
        public VentanaExportar(IList<string> tablas, string marcada, string nombreSugerido, string carpetaSugerida)
        {
            _nombreSugerido = nombreSugerido;
            _carpetaSugerida = carpetaSugerida;
            Elegidas = new List<int>();

            Title = "Exportar tablas a Excel";
            Width = 520;
            Height = 640;
            MinWidth = 420;
            MinHeight = 460;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = Fondo;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Foreground = Tinta;
            UseLayoutRounding = true;

            Grid grid = new Grid();
            grid.Margin = new Thickness(18);

            // Only row 3, the bordered list, is star sized, so the list takes whatever height the
            // header, search, actions, options and buttons rows leave.
            for (int i = 0; i < 6; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

            StackPanel cabecera = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            cabecera.Children.Add(new TextBlock { Text = "Exportar tablas a Excel", FontSize = 19, FontWeight = FontWeights.SemiBold });
            cabecera.Children.Add(new TextBlock
            {
                Text = "Marca las tablas de planificación que quieres llevar a Excel. " +
                       "Cada una queda en su hoja del mismo libro.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Suave,
                Margin = new Thickness(0, 4, 0, 0)
            });
            Poner(grid, cabecera, 0);

            Grid buscador = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            buscador.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            buscador.ColumnDefinitions.Add(new ColumnDefinition());
            // The underscore makes B an access key, and Target moves focus to the search box when
            // Alt+B is pressed.
            Label etiqueta = new Label
            {
                Content = "_Buscar",
                Target = _buscar,
                Padding = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Tinta
            };
            _buscar.Padding = new Thickness(6, 4, 6, 4);
            _buscar.BorderBrush = Borde;
            _buscar.TextChanged += (s, e) => Filtrar();
            Grid.SetColumn(_buscar, 1);
            buscador.Children.Add(etiqueta);
            buscador.Children.Add(_buscar);
            Poner(grid, buscador, 1);

            // With LastChildFill off, the two buttons dock left and the counter docked right stays
            // at the far edge rather than stretching.
            DockPanel acciones = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = false };
            Button marcar = Enlace("Marcar _todas");
            // Both buttons act only on boxes the current filter shows; hidden boxes keep their
            // state.
            marcar.Click += (s, e) => MarcarVisibles(true);
            Button ninguna = Enlace("_Ninguna");
            ninguna.Click += (s, e) => MarcarVisibles(false);
            ninguna.Margin = new Thickness(8, 0, 0, 0);
            acciones.Children.Add(marcar);
            acciones.Children.Add(ninguna);
            _cuenta.Foreground = Suave;
            _cuenta.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(_cuenta, Dock.Right);
            acciones.Children.Add(_cuenta);
            Poner(grid, acciones, 2);

            StackPanel lista = new StackPanel { Margin = new Thickness(4) };
            for (int i = 0; i < tablas.Count; i++)
            {
                // The TextBlock text equals the table name, and Aceptar reads it back to suggest a
                // file name; the tooltip shows the full name when the ellipsis cuts it.
                CheckBox casilla = new CheckBox
                {
                    Content = new TextBlock { Text = tablas[i], TextTrimming = TextTrimming.CharacterEllipsis },
                    ToolTip = tablas[i],
                    Tag = i,
                    Padding = new Thickness(6, 0, 0, 0),
                    Margin = new Thickness(4, 4, 4, 4),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Foreground = Tinta,
                    IsChecked = marcada != null && tablas[i] == marcada
                };
                // Handlers are attached after IsChecked is set in the initializer, so preselection
                // raises no Contar call; the constructor calls Contar itself at the end.
                casilla.Checked += (s, e) => Contar();
                casilla.Unchecked += (s, e) => Contar();
                _casillas.Add(casilla);
                // The search key is computed once per table here, so filtering never recomputes
                // it.
                _claves.Add(Clave(tablas[i]));
                lista.Children.Add(casilla);
            }
            _sinResultados.Text = "Ninguna tabla coincide con la búsqueda.";
            _sinResultados.Foreground = Suave;
            _sinResultados.Margin = new Thickness(8);
            _sinResultados.Visibility = Visibility.Collapsed;
            lista.Children.Add(_sinResultados);

            Border marco = new Border
            {
                BorderBrush = Borde,
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                CornerRadius = new CornerRadius(4),
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = lista
                }
            };
            Poner(grid, marco, 3);

            StackPanel opciones = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            Opcion(opciones, _titulo, "Poner el título de la tabla en la primera fila", true);
            Opcion(opciones, _numeros, "Guardar los números como números (12,50 m² queda 12,5 y la unidad pasa al encabezado)", true);
            Opcion(opciones, _abrir, "Abrir el archivo al terminar", true);
            Poner(grid, opciones, 4);

            DockPanel botones = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
            TextBlock version = new TextBlock
            {
                Text = "MeldaTro · versión " + App.Version + " · gratis",
                Foreground = Suave,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            };
            botones.Children.Add(version);

            // IsCancel lets Escape close the window without a true result.
            Button cancelar = new Button
            {
                Content = "Cancelar",
                IsCancel = true,
                MinWidth = 96,
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(8, 0, 0, 0),
                Background = Brushes.White,
                BorderBrush = Borde,
                Foreground = Tinta
            };
            DockPanel.SetDock(cancelar, Dock.Right);
            botones.Children.Add(cancelar);

            _exportar.Content = "_Exportar…";
            // IsDefault lets Enter trigger Aceptar whenever the button is enabled.
            _exportar.IsDefault = true;
            _exportar.MinWidth = 120;
            _exportar.Padding = new Thickness(14, 7, 14, 7);
            _exportar.Background = Tinta;
            _exportar.BorderBrush = Tinta;
            _exportar.Foreground = Brushes.White;
            _exportar.FontWeight = FontWeights.SemiBold;
            _exportar.Click += (s, e) => Aceptar();
            DockPanel.SetDock(_exportar, Dock.Right);
            botones.Children.Add(_exportar);
            Poner(grid, botones, 5);

            Content = grid;
            // Needed because preselected boxes raised no Checked event; this sets the counter and
            // enables the export button if marcada matched.
            Contar();
            Loaded += (s, e) => { _buscar.Focus(); Keyboard.Focus(_buscar); };
        }

        private static void Poner(Grid grid, UIElement hijo, int fila)
        {
            Grid.SetRow(hijo, fila);
            grid.Children.Add(hijo);
        }

        private static Button Enlace(string texto)
        {
            return new Button
            {
                Content = texto,
                Padding = new Thickness(10, 3, 10, 3),
                Background = Brushes.White,
                BorderBrush = Borde,
                Foreground = Tinta
            };
        }

        private static void Opcion(Panel panel, CheckBox casilla, string texto, bool marcada)
        {
            casilla.Content = new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap };
            casilla.IsChecked = marcada;
            casilla.Margin = new Thickness(0, 3, 0, 3);
            casilla.Padding = new Thickness(6, 0, 0, 0);
            casilla.Foreground = Tinta;
            panel.Children.Add(casilla);
        }

        /// <summary>
        /// Decomposes to FormD, drops combining marks and lowercases, so "Áreas" becomes "A", a
        /// combining accent and "reas", which leaves "areas"; null becomes an empty key.
        /// </summary>
        private static string Clave(string texto)
        {
            StringBuilder sb = new StringBuilder();
            string descompuesto = (texto ?? "").Normalize(NormalizationForm.FormD);
            for (int i = 0; i < descompuesto.Length; i++)
            {
                char c = descompuesto[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every space-separated word must occur somewhere in the key, in any order: "pl ár"
        /// matches "Planificación de áreas" because "planificacion de areas" contains both "pl" and
        /// "ar". An empty or blank search gives no words, All returns true, and every box shows.
        /// </summary>
        private void Filtrar()
        {
            string[] palabras = Clave(_buscar.Text).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int visibles = 0;
            for (int i = 0; i < _casillas.Count; i++)
            {
                // Checked boxes that the filter hides stay checked and are still counted and
                // exported.
                bool coincide = palabras.All(p => _claves[i].Contains(p));
                _casillas[i].Visibility = coincide ? Visibility.Visible : Visibility.Collapsed;
                if (coincide) visibles++;
            }
            _sinResultados.Visibility = visibles == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void MarcarVisibles(bool valor)
        {
            foreach (CheckBox c in _casillas)
                if (c.Visibility == Visibility.Visible) c.IsChecked = valor;
        }

        /// <summary>
        /// Counts every checked box, visible or hidden, for example "1 de 5 marcada", and the
        /// export button is enabled only while at least one is checked.
        /// </summary>
        private void Contar()
        {
            int n = _casillas.Count(c => c.IsChecked == true);
            _cuenta.Text = n + " de " + _casillas.Count + (n == 1 ? " marcada" : " marcadas");
            _exportar.IsEnabled = n > 0;
        }

        private void Aceptar()
        {
            // Order follows _casillas, so positions come out ascending whatever order the boxes
            // were checked in.
            Elegidas = _casillas
                .Where(c => c.IsChecked == true)
                .Select(c => (int)c.Tag)
                .ToList();
            if (Elegidas.Count == 0) return;

            string nombreSugerido = _nombreSugerido;
            // With one table, the suggested file name is that table's name, with characters not
            // allowed in file names turned into spaces and the ends trimmed; if nothing remains,
            // or with several tables, the name passed to the constructor is used.
            if (Elegidas.Count == 1)
            {
                nombreSugerido = ((TextBlock)_casillas[Elegidas[0]].Content).Text;
                foreach (char c in Path.GetInvalidFileNameChars())
                    nombreSugerido = nombreSugerido.Replace(c, ' ');
                nombreSugerido = nombreSugerido.Trim();
                if (nombreSugerido.Length == 0) nombreSugerido = _nombreSugerido;
            }

            Microsoft.Win32.SaveFileDialog guardar = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Guardar el libro de Excel",
                Filter = "Libro de Excel (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = nombreSugerido + ".xlsx"
            };
            // The suggested folder is used only if it is non-empty and exists; otherwise the save
            // dialog picks its own starting folder.
            if (!string.IsNullOrEmpty(_carpetaSugerida) && Directory.Exists(_carpetaSugerida))
                guardar.InitialDirectory = _carpetaSugerida;

            // Cancelling the save dialog leaves this window open with Ruta unchanged, so the user
            // can adjust and try again; setting DialogResult then closes the window.
            if (guardar.ShowDialog(this) != true) return;
            Ruta = guardar.FileName;
            DialogResult = true;
        }
    }
}
