/*
 * Stand-in for Revit's API (RevitAPI.dll and RevitAPIUI.dll), which only Revit itself provides.
 * It holds just the members that the add-in, its tests and the host example call, under the real
 * API's names and signatures, and keeps whatever its caller puts in: documents with their views
 * and schedule cells, transactions, the ribbon built at start-up. TaskDialog writes to the console.
 * The constructors and setters that Revit keeps to itself are open here so that a test or the host
 * example can build a document; nothing else is computed beyond what Revit would report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public class Document
    {
        internal readonly List<Element> Elements = new List<Element>();
        internal Transaction Open;
        private readonly Units _units = new Units();

        public string Title { get; set; }
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModifiable => Open != null;
        public View ActiveView { get; set; }
        public Units GetUnits() => _units;
    }

    public enum DecimalSymbol { Dot = 0, Comma = 1 }

    public class Units
    {
        public DecimalSymbol DecimalSymbol { get; set; }
    }

    public class Element
    {
        /// <summary>Each new element joins its document, where a FilteredElementCollector finds it.</summary>
        public Element(Document document, string name)
        {
            Name = name;
            document.Elements.Add(this);
        }

        public string Name { get; set; }
    }

    public class ElementSet { }

    public class View : Element
    {
        public View(Document document, string name) : base(document, name) { }
        public bool IsTemplate { get; set; }
    }

    public class ViewSchedule : View
    {
        private readonly TableData _table = new TableData();

        public ViewSchedule(Document document, string name) : base(document, name) { }
        public bool IsTitleblockRevisionSchedule { get; set; }
        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();
        public TableData GetTableData() => _table;
        public string GetCellText(SectionType sectionType, int row, int column) =>
            _table.GetSectionData(sectionType).GetCellText(row, column);
    }

    public class ScheduleDefinition
    {
        public bool ShowTitle { get; set; } = true;
        public bool ShowHeaders { get; set; } = true;
    }

    public enum SectionType { Header = 0, Body = 1 }

    public class TableData
    {
        private readonly TableSectionData _header = new TableSectionData();
        private readonly TableSectionData _body = new TableSectionData();

        public TableSectionData GetSectionData(SectionType sectionType)
        {
            if (sectionType == SectionType.Header) return _header;
            if (sectionType == SectionType.Body) return _body;
            throw new ArgumentException("The sectionType is not a valid type for this view.");
        }
    }

    public class TableSectionData
    {
        private readonly Dictionary<(int, int), string> _texts = new Dictionary<(int, int), string>();
        private readonly List<TableMergedCell> _merged = new List<TableMergedCell>();

        public int NumberOfRows { get; set; }
        public int NumberOfColumns { get; set; }

        public void SetCellText(int nRow, int nCol, string text) => _texts[Check(nRow, nCol)] = text;

        public string GetCellText(int nRow, int nCol) =>
            _texts.TryGetValue(Check(nRow, nCol), out string text) ? text : "";

        public void MergeCells(TableMergedCell mergedCell) => _merged.Add(mergedCell);

        /// <summary>The merged region that holds the cell, or the cell alone when none does.</summary>
        public TableMergedCell GetMergedCell(int nRow, int nCol)
        {
            Check(nRow, nCol);
            return _merged.FirstOrDefault(m => m.Top <= nRow && nRow <= m.Bottom && m.Left <= nCol && nCol <= m.Right)
                   ?? new TableMergedCell(nRow, nCol, nRow, nCol);
        }

        private (int, int) Check(int row, int column)
        {
            if (row < 0 || row >= NumberOfRows || column < 0 || column >= NumberOfColumns)
                throw new ArgumentOutOfRangeException(nameof(row), "The given row or column number is invalid.");
            return (row, column);
        }
    }

    public class TableMergedCell
    {
        public TableMergedCell(int top, int left, int bottom, int right)
        {
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }

        public int Top { get; set; }
        public int Left { get; set; }
        public int Bottom { get; set; }
        public int Right { get; set; }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private Type _type = typeof(Element);

        public FilteredElementCollector(Document document) { _document = document; }

        /// <summary>
        /// Each call replaces the class filter, so only the last OfClass counts. In Revit, each
        /// filter applied to a collector narrows it further.
        /// </summary>
        public FilteredElementCollector OfClass(Type type)
        {
            _type = type;
            return this;
        }

        /// <summary>
        /// With no OfClass call, this yields every element of the document, whereas Revit throws
        /// when a collector with no filter applied is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            _document.Elements.Where(e => _type.IsInstanceOfType(e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2 }

    /// <summary>While started, its document is modifiable; rolling back or disposing ends that.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        /// <summary>
        /// The name is dropped here; Revit keeps it and returns it from GetName.
        /// </summary>
        public Transaction(Document document, string name) { _document = document; }

        public TransactionStatus Start()
        {
            if (_document.IsReadOnly || _document.Open != null)
                throw new InvalidOperationException("A transaction cannot be started on this document now.");
            _document.Open = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started)
                throw new InvalidOperationException("The transaction has not been started.");
            _document.Open = null;
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }

    /// <summary>Keeps the tabs and panels made on it; like Revit, refuses a tab that already exists.</summary>
    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        /// <summary>Not in Revit's API: the tab names, in the order created, for the host example.</summary>
        public IEnumerable<string> Tabs => _tabs.Keys;

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName))
                throw new ArgumentException("A tab named \"" + tabName + "\" already exists.");
            _tabs.Add(tabName, new List<RibbonPanel>());
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel { Name = panelName };
            Panels(tabName).Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => new List<RibbonPanel>(Panels(tabName));

        private List<RibbonPanel> Panels(string tabName)
        {
            if (!_tabs.TryGetValue(tabName, out List<RibbonPanel> panels))
                throw new ArgumentException("There is no tab named \"" + tabName + "\".");
            return panels;
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        public string Name { get; set; }

        /// <summary>
        /// Only PushButtonData is accepted: any other RibbonItemData fails the cast with
        /// InvalidCastException, whereas Revit's AddItem also takes other item data such as
        /// PulldownButtonData. The tooltip, long description and images are not carried over to the
        /// button, unlike Revit's PushButton, which keeps them.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var data = (PushButtonData)itemData;
            var button = new PushButton
            {
                ItemText = data.Text,
                AssemblyName = data.AssemblyName,
                ClassName = data.ClassName
            };
            _items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract class RibbonItemData
    {
        public string Name { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class RibbonItem
    {
        public string ItemText { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1 }

    public enum TaskDialogResult { Ok = 1, Close = 8 }

    /// <summary>Writes its texts to the console instead of showing a dialog.</summary>
    public class TaskDialog
    {
        private readonly string _title;

        public TaskDialog(string title) { _title = title; }

        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public TaskDialogResult Show()
        {
            Console.WriteLine("[" + _title + "] " + MainInstruction + "\n" + MainContent + "\n" + FooterText);
            return CommonButtons.HasFlag(TaskDialogCommonButtons.Ok) ? TaskDialogResult.Ok : TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }
}
