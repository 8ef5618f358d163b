/*
 * Builds a print-preview window for a list of shortcut rows, shown at first with plain 1 cm
 * margins. Once the window has loaded, local and connected print queues are listed and the default
 * one is selected. Each selection builds an A4 portrait ticket for that queue and rebuilds the
 * document with margins widened to the printer's imageable area. Printing becomes possible only
 * after that ticket validates. A successful send locks the controls and closes the window two
 * seconds later, and closing disposes the print objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Printing;
using System.Windows.Threading;

namespace ExpansorDeTexto
{
    public sealed class ShortcutPrintWindow : Window
    {
        /// <summary>
        /// One table line; Category is printed per row, apart from the header category passed to
        /// the constructor.
        /// </summary>
        public sealed record PrintRow(string Shortcut, string Phrase, string Category);
        private readonly List<PrintRow> _rows;
        private readonly string _category;
        /// <summary>
        /// One centimetre in WPF device-independent units: 96 units per inch divided by 2.54 cm per
        /// inch.
        /// </summary>
        private const double Cm = 37.795275590551181;
        /// <summary>
        /// Shows each PrintQueue by FullName, the same property LoadPrinters uses to find the
        /// default printer.
        /// </summary>
        private readonly ComboBox _printers = new()
        {
            MinWidth = 220,
            DisplayMemberPath = nameof(PrintQueue.FullName)
        };
        private readonly TextBox _copies = new()
        {
            Text = "1",
            Width = 48
        };
        private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _pageLabel = new() { VerticalAlignment = VerticalAlignment.Center };
        private readonly DocumentPageView _pageView = new();
        /// <summary>
        /// The starting 85 matches the 0.85 ScaleTransform set in the constructor, because
        /// ValueChanged does not fire for the initial value.
        /// </summary>
        private readonly Slider _zoom = new() { Minimum = 25, Maximum = 200, Value = 85, Width = 150 };
        private readonly Button _print = new()
        {
            Content = "Imprimir",
            IsEnabled = false,
            Padding = new Thickness(22, 8, 22, 8)
        };
        private readonly Button _previous = new()
        {
            Content = "◀",
            Padding = new Thickness(10, 5, 10, 5)
        };
        private readonly Button _next = new()
        {
            Content = "▶",
            Padding = new Thickness(10, 5, 10, 5)
        };
        private LocalPrintServer? _server;
        private PrintQueueCollection? _queues;
        private FlowDocument? _document;
        /// <summary>
        /// Validated ticket for the selected printer, or null while no printer is usable;
        /// Print_Click clones it per job, so the copy count is never written here.
        /// </summary>
        private PrintTicket? _ticket;
        private int _page;
        /// <summary>
        /// Runs once after a successful send; its Tick handler stops it and closes the window.
        /// </summary>
        private readonly DispatcherTimer _closeTimer = new()
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        /// <summary>
        /// Set by ConfirmPrintSent so the finally block in Print_Click leaves the print button off.
        /// </summary>
        private bool _sent;

        public double PreviewZoom => _zoom.Value;
        public void SetPreviewZoom(double percent) => _zoom.Value = percent;
        /// <summary>
        /// The cast holds because the constructor and the zoom handler only ever assign a
        /// ScaleTransform.
        /// </summary>
        public double PreviewScale => ((ScaleTransform)_pageView.LayoutTransform).ScaleX;

        public ShortcutPrintWindow(Window owner, List<PrintRow> rows, string category)
        {
            Owner = owner;
            Title = "Abrevio — Prévia de impressão";
            Icon = owner.Icon;
            Width = 880;
            Height = 700;
            MinWidth = 650;
            MinHeight = 450;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            _rows = rows;
            _category = category;

            var root = new DockPanel { Margin = new Thickness(16) };
            var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            top.Children.Add(new TextBlock
            {
                Text = "Impressora: ",
                VerticalAlignment = VerticalAlignment.Center
            });
            top.Children.Add(_printers);
            top.Children.Add(new TextBlock
            {
                Text = "  Cópias: ",
                VerticalAlignment = VerticalAlignment.Center
            });
            top.Children.Add(_copies);
            top.Children.Add(new TextBlock
            {
                Text = "  A4 • Retrato • Margens de 1 cm",
                VerticalAlignment = VerticalAlignment.Center
            });
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            var bottom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            bottom.Children.Add(_status);
            var pager = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 8)
            };
            pager.Children.Add(_previous);
            pager.Children.Add(_pageLabel);
            pager.Children.Add(_next);
            pager.Children.Add(new TextBlock { Text = "   Zoom: ", VerticalAlignment = VerticalAlignment.Center });
            pager.Children.Add(_zoom);
            var zoomText = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            pager.Children.Add(zoomText);
            _pageView.LayoutTransform = new ScaleTransform(.85, .85);
            // Replaces the whole transform, so PreviewScale always follows the slider; a value of
            // 120 gives a scale of 1.2.
            _zoom.ValueChanged += (_, _) =>
            {
                _pageView.LayoutTransform = new ScaleTransform(_zoom.Value / 100, _zoom.Value / 100);
                zoomText.Text = $"{_zoom.Value:0}%";
            };
            zoomText.Text = "85%";
            // Buttons only move the index by one; UpdatePage clamps it and sets both buttons'
            // enabled state.
            _previous.Click += (_, _) => { _page--; UpdatePage(); };
            _next.Click += (_, _) => { _page++; UpdatePage(); };
            bottom.Children.Add(pager);
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var cancel = new Button { Content = "Cancelar", Padding = new Thickness(22, 8, 22, 8), IsCancel = true };
            _print.Click += Print_Click;
            cancel.Click += (_, _) => Close();
            actions.Children.Add(_print);
            actions.Children.Add(cancel);
            bottom.Children.Add(actions);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            var pageFrame = new Border { Background = Brushes.White, Child = _pageView, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(16) };
            root.Children.Add(new ScrollViewer { Content= pageFrame, HorizontalScrollBarVisibility= ScrollBarVisibility.Auto, VerticalScrollBarVisibility= ScrollBarVisibility.Auto, Background= Brushes.LightGray });
            Content = root;
            // The preview appears before any printer is known; ConfigurePrinter replaces it once a
            // printer validates.
            SetDocument(CreateDocument(new Thickness(Cm)));
            _printers.SelectionChanged += (_, _) => ConfigurePrinter();
            // Setting SelectedItem in LoadPrinters raises SelectionChanged, so the first
            // ConfigurePrinter call comes from there.
            Loaded += (_, _) => LoadPrinters();
            _closeTimer.Tick += (_, _) => { _closeTimer.Stop(); Close(); };
            Closed += (_, _) => 
            {
                _closeTimer.Stop();
                // Detach the paginator before the print queues are released.
                _pageView.DocumentPaginator = null;
                _queues?.Dispose();
                _server?.Dispose();
            };
        }

        private void SetDocument(FlowDocument document)
        {
            _document = document;
            // Computing the page count first lets UpdatePage read a real PageCount for the label
            // and buttons.
            var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
            paginator.ComputePageCount();
            _pageView.DocumentPaginator = paginator;
            _page = 0;
            UpdatePage();
        }

        private void UpdatePage()
        {
            int count = _pageView.DocumentPaginator?.PageCount ?? 1;
            // Keeps the index within 0..count-1: with three pages, an index pushed to 3 is pulled
            // back to 2. Math.Max keeps the upper bound at 0 when count is 0.
            _page = Math.Clamp(_page, 0, Math.Max(0, count - 1));
            _pageView.PageNumber = _page;
            _pageLabel.Text = $"  Página {_page + 1} de {count}  ";
            _previous.IsEnabled = _page > 0;
            _next.IsEnabled = _page + 1 < count;
        }

        private void LoadPrinters()
        {
            try
            {
                _server = new LocalPrintServer();
                _queues = _server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
                var printers = _queues.ToList();
                _printers.ItemsSource = printers;
                string? defaultName = null;
                // A failure reading the default queue is swallowed; defaultName stays null and the
                // first listed printer is selected instead.
                try
                {
                    using var defaultQueue = LocalPrintServer.GetDefaultPrintQueue();
                    defaultName = defaultQueue.FullName;
                }
                catch { }
                _printers.SelectedItem = printers.FirstOrDefault(p => p.FullName == defaultName) ?? printers.FirstOrDefault();
                // With no printers, SelectedItem is null, Print stays disabled and the 1 cm
                // preview remains.
                if (printers.Count == 0)
                    _status.Text = "Nenhuma impressora instalada. A prévia continua disponível.";
            }
            catch (Exception ex)
            {
                _status.Text = "Não foi possível listar as impressoras: " + ex.Message;
            }
        }

        private void ConfigurePrinter()
        {
            // Reset first so a failure anywhere below leaves printing disabled.
            _print.IsEnabled = false;
            _ticket = null;
            if (_printers.SelectedItem is not PrintQueue queue) return;
            try
            {
                // Falls back from the user's ticket to the queue default to an empty ticket, and
                // clones it so the queue's own ticket is not changed.
                var requested = (queue.UserPrintTicket ?? queue.DefaultPrintTicket ?? new PrintTicket()).Clone();
                requested.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                requested.PageOrientation = PageOrientation.Portrait;
                // The printer may alter settings it cannot honour, so the validated ticket is kept
                // and checked for A4 below.
                _ticket = queue.MergeAndValidatePrintTicket(queue.DefaultPrintTicket, requested).ValidatedPrintTicket;
                var area = queue.GetPrintCapabilities(_ticket).PageImageableArea;
                var margins = new Thickness(Cm);
                // Each margin is the larger of 1 cm and the unprintable strip on that side:
                // origins give left and top, page size minus origin minus extent gives right and
                // bottom. An 18.9-unit left origin still yields 37.8.
                if (area != null)
                    margins = new Thickness(
                        Math.Max(Cm, area.OriginWidth),
                        Math.Max(Cm, area.OriginHeight),
                        Math.Max(Cm, 210 * 96 / 25.4 - area.OriginWidth - area.ExtentWidth),
                        Math.Max(Cm, 297 * 96 / 25.4 - area.OriginHeight - area.ExtentHeight));
                // A rejection jumps to the catch before the preview is rebuilt, so the earlier
                // document stays on screen.
                if (_ticket.PageMediaSize?.PageMediaSizeName != PageMediaSizeName.ISOA4)
                    throw new InvalidOperationException("Esta impressora não confirmou suporte a A4. Selecione outra impressora.");
                SetDocument(CreateDocument(margins));
                _status.Text = "Confira as páginas e clique em Imprimir para enviar à impressora selecionada.";
                _print.IsEnabled = true;
            }
            catch (Exception ex)
            {
                _ticket = null;
                _status.Text = "Não foi possível preparar a impressora: " + ex.Message;
            }
        }

        public FlowDocument CreateDocument(Thickness margins)
        {
            // A4 in device-independent units: 210 × 96 / 25.4 ≈ 793.7 wide and 297 mm ≈ 1122.5
            // high. An infinite ColumnWidth keeps the text in a single column.
            var document = new FlowDocument
            {
                PageWidth = 210 * 96 / 25.4,
                PageHeight = 297 * 96 / 25.4,
                PagePadding = margins,
                ColumnWidth = double.PositiveInfinity,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10,
                IsHyphenationEnabled = false,
                Background = Brushes.White
            };
            document.Blocks.Add(new Paragraph(new Run("Abrevio — Atalhos"))
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold
            });
            document.Blocks.Add(new Paragraph(new Run($"{_category} • {_rows.Count} atalhos"))
            {
                FontSize = 11
            });

            var table = new Table { CellSpacing = 0 };
            // Side columns are 3.5 cm each and the middle one is 14 cm minus both side margins, so
            // the three fill the 21 cm page inside its margins: with 1 cm margins, 3.5 + 12 + 3.5
            // = 19 cm. The middle column never drops below 1 cm.
            table.Columns.Add(new TableColumn { Width = new GridLength(35 * Cm / 10.0) });
            table.Columns.Add(new TableColumn { Width = new GridLength(Math.Max(Cm, 140 * Cm / 10.0 - margins.Left - margins.Right)) });
            table.Columns.Add(new TableColumn { Width = new GridLength(35 * Cm / 10.0) });
            var groups = new TableRowGroup();
            table.RowGroups.Add(groups);
            groups.Rows.Add(Row("Atalho", "Frase", "Categoria", heading: true));
            foreach (var row in _rows) groups.Rows.Add(Row(row.Shortcut, row.Phrase, row.Category, false));
            document.Blocks.Add(table);
            return document;
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returns silently unless a printer, a validated ticket and a document all exist.
                if (_printers.SelectedItem is not PrintQueue queue || _ticket == null || _document == null) return;
                // Accepts whole numbers 1 to 999 only; input such as "0" or "abc" shows a message
                // and returns before any job is sent.
                if (!int.TryParse(_copies.Text, out int copies) || copies is < 1 or > 999)
                {
                    _status.Text = "Informe uma quantidade de cópias entre 1 e 999.";
                    _copies.Focus();
                    return;
                }
                var printTicket = _ticket.Clone();
                printTicket.CopyCount = copies;
                PrintDialog dialog = new();
                dialog.PrintQueue = queue;
                dialog.PrintTicket = printTicket;
                _print.IsEnabled = false;
                // Sends the same paginator the preview shows, so the printed pages use the margins
                // computed for this printer.
                dialog.PrintDocument(((IDocumentPaginatorSource)_document).DocumentPaginator, "Abrevio — Atalhos");
                ConfirmPrintSent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível imprimir. Verifique a impressora.\n" + ex.Message, "Abrevio", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs after success and failure alike: after a send _sent keeps the button off,
                // after an error it returns if a ticket is still set.
                _print.IsEnabled = !_sent && _ticket != null;
            }
        }

        private void ConfirmPrintSent()
        {
            // Disables printer, copies and print controls so the job cannot be sent again, shows a
            // bold confirmation, then starts the close timer.
            _sent = true;
            _print.IsEnabled = false;
            _printers.IsEnabled = false;
            _copies.IsEnabled = false;
            _status.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x07, 0x87, 0xDA));
            _status.FontWeight = FontWeights.Bold;
            _status.Text = "Documento enviado à fila de impressão.";
            _closeTimer.Start();
        }
        
        /// <summary>
        /// Builds a three-cell row; heading rows are bold on AliceBlue, others normal on white.
        /// </summary>
        internal static TableRow Row(string first, string second, string third, bool heading = false)
        {
            var row = new TableRow();
            foreach (var text in new[] { first, second, third })
            {
                // KeepTogether is off so a long phrase can split across a page break instead of
                // moving whole to the next page.
                row.Cells.Add(new TableCell(new Paragraph(new Run(text)) { Margin = new Thickness(0), KeepTogether = false })
                {
                    Padding = new Thickness(6),
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(.5),
                    FontWeight = heading ? FontWeights.Bold : FontWeights.Normal,
                    Background = heading ? Brushes.AliceBlue : Brushes.White
                });
            }
            return row;
        }
    }
}
