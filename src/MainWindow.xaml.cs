/*
 * Main window of a desktop tool that checks a dropped or opened PDF or XML invoice and shows the
 * verdict, the extracted invoice data, every field, the findings and, for valid XML, a rendered
 * page preview. A file enters through drag and drop (including Outlook attachments that exist only
 * virtually), the open dialog or the first command-line argument, and LoadAsync runs the check off
 * the UI thread before Show fills the tabs from the one result. The checked path and the preview
 * data are shared state: printing, saving as PDF and copying or moving to target folders read
 * them, and a move clears the path. Settings are loaded once, changed by the mode radios, folder
 * choices and the settings dialog, and written back through TrySave; at most once a day a short
 * rules check may offer newer check rules.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ERechnungsPruefer;

public partial class MainWindow : Window
{
    /// <summary>
    /// German culture for every number, money and date string built here, so decimals use a comma
    /// and thousands a dot, e.g. 1234.5m with "N2" becomes "1.234,50".
    /// </summary>
    static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Text colours for the finding rows: red for errors, orange for warnings, gray for infos and
    /// the empty result.
    /// </summary>
    static readonly Brush Red = new SolidColorBrush(Color.FromRgb(176, 32, 32));
    static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(179, 107, 0));
    static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(85, 85, 85));

    // Pfad der geprüften Datei; null, sobald sie verschoben wurde.
    private string? _path;
    // Daten zur Druck-Darstellung; null, wenn keine E-Rechnung geprüft wurde.
    private InvoiceData? _previewData;
    /// <summary>
    /// Set while a load is in progress; LoadAsync ignores any further file until the running check
    /// and preview are done.
    /// </summary>
    private bool _loading;

    // Einstellungen; noch nicht aktualisierte Prüfregeln für den Hinweis beim Start.
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// Release found by the start-up check that is newer than the installed rules; the hint's
    /// update button installs it and then clears it.
    /// </summary>
    private RegelRelease? _newRules;

    /// <summary>
    /// The radios are set from the stored mode before the window is loaded, which is why
    /// OnModeChanged ignores the events this raises.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        MoveRadio.IsChecked = _settings.Verschieben;
        CopyRadio.IsChecked = !_settings.Verschieben;
        // No file is loaded yet, so this only labels the target buttons and leaves them disabled.
        ApplyTargets();
        // Die Regeln erst nach dem Öffnen der Oberfläche prüfen – und nur kurz.
        Loaded += (_, _) =>
        {
            // Started without awaiting so the window stays responsive; its own catch keeps any
            // failure out of the start-up.
            _ = CheckRulesAtStartAsync();
            // Index 0 is the program path, so the first real argument (e.g. a file opened via the
            // shell) sits at index 1 and is loaded only if it names an existing file.
            var args = Environment.GetCommandLineArgs();
            if (args.Length > 1 && File.Exists(args[1])) _ = LoadAsync(args[1]);
        };
    }

    // Fragt höchstens einmal am Tag nach neuen Prüfregeln. Ohne Netz bleibt alles still.
    async Task CheckRulesAtStartAsync()
    {
        // Skips when the user turned the check off or it already ran today, comparing dates only,
        // so a second start on the same day makes no network request.
        if (!_settings.RegelnBeimStartPruefen || _settings.LetztePruefungRegeln.Date == DateTime.Today) return;
        try
        {
            // Eight-second limit; a cancelled or failed request ends in the catch below without a
            // message.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var release = await RegelAktualisierung.NeuesteAsync(cts.Token);
            // The date is stored only after a successful answer, so a failed attempt is repeated
            // at the next start.
            _settings.LetztePruefungRegeln = DateTime.Today;
            TrySave();
            // Ordinal string comparison of the tags: only a published tag sorting after the
            // installed one counts as new and shows the hint.
            if (string.CompareOrdinal(release.Tag, RegelQuelle.Version().Tag) > 0)
            {
                _newRules = release;
                RulesHintText.Text = $"Neue Prüfregeln verfügbar ({release.Tag}). Mit den aktuellen Regeln kann das Ergebnis von der amtlichen Prüfung abweichen.";
                RulesHint.Visibility = Visibility.Visible;
            }
        }
        catch { /* der Start wird davon nicht gestört */ }
    }

    /// <summary>
    /// Both hint buttons are disabled during the download so the install cannot be started twice or
    /// the hint dismissed midway.
    /// </summary>
    async void OnRulesHintUpdate(object sender, RoutedEventArgs e)
    {
        if (_newRules is null) return;
        RulesHintUpdate.IsEnabled = RulesHintLater.IsEnabled = false;
        RulesHintText.Text = "Lade und prüfe die neuen Prüfregeln …";
        try
        {
            await RegelAktualisierung.InstallierenAsync(_newRules);
            RulesHintText.Text = $"Die Prüfregeln wurden aktualisiert ({RegelQuelle.Version().Anzeige}). Sie gelten ab der nächsten Prüfung.";
            RulesHintUpdate.Visibility = Visibility.Collapsed;
            RulesHintLater.Content = "Schließen";
            _newRules = null;
        }
        catch (Exception ex)
        {
            // Only the first line of the exception text is shown to keep the hint short; the
            // update button is re-enabled so the user can retry.
            RulesHintText.Text = "Die Aktualisierung war nicht möglich: " + ex.Message.Split('\n')[0];
            RulesHintUpdate.IsEnabled = true;
        }
        finally { RulesHintLater.IsEnabled = true; }
    }

    void OnRulesHintLater(object sender, RoutedEventArgs e) => RulesHint.Visibility = Visibility.Collapsed;

    // ---------------------------------------------------------------- Ablegen

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // A drop is accepted for ordinary file lists and for virtual files such as mail
        // attachments that have no path yet.
        bool ok = e.Data.GetDataPresent(DataFormats.FileDrop) || VirtualFileDrop.IsVirtual(e.Data);
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        // The tag marks the drop zone as hovered while a usable drag is over it; it is cleared
        // again on leave and on drop.
        DropZone.Tag = ok ? "over" : null;
        e.Handled = true;
    }

    private void OnDragLeave(object sender, DragEventArgs e) => DropZone.Tag = null;

    // Legt Outlook den Anhang nur virtuell ab, wird er hier als Datei übernommen.
    private async void OnDrop(object sender, DragEventArgs e)
    {
        DropZone.Tag = null;
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        bool fromMail = false;
        // Only when no real file list came along are the virtual contents written to temporary
        // files, whose paths then take the place of the file list.
        if (files is null or { Length: 0 } && VirtualFileDrop.IsVirtual(e.Data))
        {
            try
            {
                files = VirtualFileDrop.SaveToTemp(e.Data).ToArray();
                fromMail = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Der Anhang konnte nicht übernommen werden:\n\n" + ex.Message +
                    "\n\nSpeichern Sie ihn bitte zuerst als Datei und legen Sie diese ab.",
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        if (files is null or { Length: 0 }) return;
        // Exactly one file is checked per drop; several files are refused as a whole rather than
        // taking the first.
        if (files.Length > 1)
        {
            MessageBox.Show(this, "Bitte legen Sie nur eine Datei auf einmal ab.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await LoadAsync(files[0]);
        // The temporary path means nothing to the user, so the attachment name is shown instead,
        // but only if this file was really loaded; a running load or a folder leaves _path
        // unchanged and the label untouched.
        if (fromMail && _path == files[0]) FileText.Text = "Aus E-Mail-Anhang: " + Path.GetFileName(files[0]);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        VirtualFileDrop.CleanUp();
    }

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "PDF- und XML-Dateien|*.pdf;*.xml|Alle Dateien|*.*", Title = "Datei prüfen" };
        if (dlg.ShowDialog(this) == true) await LoadAsync(dlg.FileName);
    }

    private async Task LoadAsync(string path)
    {
        // Re-entry guard: a second drop or open while checking returns at once without touching
        // the displayed result.
        if (_loading) return;
        _loading = true;
        Cursor = Cursors.Wait;
        try
        {
            if (Directory.Exists(path))
            {
                MessageBox.Show(this, "Bitte legen Sie eine Datei ab, keinen Ordner.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The path is stored before the check, so even an invalid file can still be copied or
            // moved afterwards.
            _path = path;
            FileText.Text = path;

            // The check runs on a thread pool thread; its result object carries both the verdict
            // and the parsed data used below.
            var result = await Task.Run(() => Checker.Check(path));

            // Die Darstellung kommt aus denselben Daten wie die Prüfung – die Datei
            // wird also nur genau einmal gelesen und ausgewertet.
            IReadOnlyList<byte[]> pages = Array.Empty<byte[]>();
            // Reset first so print and save never act on the previous invoice when this one has no
            // preview.
            _previewData = null;
            string? previewError = null;
            // A preview is only rendered for valid XML invoices; PDFs and invalid files keep an
            // empty page list and the preview tab stays hidden.
            if (result != null && result.Art == InputKind.Xml && result.Status == CheckStatus.Gueltig)
            {
                var data = result.Daten;
                if (data is not null)
                {
                    try
                    {
                        // Rendered at 110 as the resolution argument for on-screen viewing;
                        // printing asks for a higher one.
                        pages = await Task.Run(() => InvoicePreview.ToImages(data, 110));
                        _previewData = data;
                    }
                    catch (Exception ex)
                    {
                        // A rendering failure does not fail the check; it becomes an extra warning
                        // row in the findings.
                        previewError = "Die PDF-Darstellung konnte nicht erzeugt werden: " + ex.Message;
                    }
                }
            }

            Show(result, pages, previewError);
        }
        finally
        {
            Cursor = null;
            _loading = false;
        }
    }

    // -------------------------------------------------------------- Anzeige

    // Das Mausrad über der Positionstabelle blättert den ganzen Datenbereich.
    private void OnGridWheel(object sender, MouseWheelEventArgs e)
    {
        // The grid would otherwise swallow the wheel event; it is re-raised on the outer scroll
        // viewer so the whole data area scrolls.
        e.Handled = true;
        DataScroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sender
        });
    }

    /// <summary>
    /// Fills every part of the window from one check result; pages and previewError come from
    /// LoadAsync's preview step.
    /// </summary>
    private void Show(CheckResult r, IReadOnlyList<byte[]> pages, string? previewError)
    {
        var istXml = r.Art == InputKind.Xml;
        // An empty or missing profile gives an empty label instead of calling ProfileLabel.
        var profil = r.Daten?.Profil is { Length: > 0 } p ? CiiParser.ProfileLabel(p) : "";

        // Kopfzeile
        string title, detail;
        Color back, fore;
        // Any status other than valid or invalid falls into the default branch, where the first
        // error, if any, explains why the file is not an invoice.
        switch (r.Status)
        {
            case CheckStatus.Gueltig:
                // A valid result with warnings or infos still counts as valid but gets a suffix in
                // the title so the findings are not overlooked.
                title = (istXml ? "Gültige E-Rechnung" : "Gültiges ZUGFeRD")
                      + (r.Warnungen.Count + r.Infos.Count > 0 ? " (es liegen Hinweise in der Prüfung vor)" : "");
                // The detail names the deepest check that ran: rules with their version, otherwise
                // schema, otherwise only structure and calculation.
                detail = $"Profil: {profil}. " + (r.RegelnGeprueft
                    ? $"Schema und Regeln der EN 16931 / XRechnung wurden geprüft ({r.RegelnVersion})."
                    : r.SchemaGeprueft
                        ? "Aufbau, Rechenregeln und Schema wurden geprüft."
                        : "Aufbau und Rechenregeln wurden geprüft (Schemaprüfung nicht verfügbar).");
                back = Color.FromRgb(227, 245, 230);
                fore = Color.FromRgb(61, 154, 82);
                break;
            case CheckStatus.Ungueltig:
                title = (istXml ? "E-Rechnung ungültig" : "ZUGFeRD ungültig");
                detail = $"Das Dokument ist als {(istXml ? "E-Rechnung" : "ZUGFeRD")} aufgebaut, enthält aber {r.Fehler.Count} Fehler.";
                back = Color.FromRgb(251, 228, 228);
                fore = Color.FromRgb(192, 57, 57);
                break;
            default:
                title = istXml ? "Keine E-Rechnung" : "Kein ZUGFeRD";
                detail = r.Fehler.FirstOrDefault() ?? "";
                back = Color.FromRgb(251, 228, 228);
                fore = Color.FromRgb(192, 57, 57);
                break;
        }
        StatusTitle.Text = title;
        StatusDetail.Text = detail;
        StatusBanner.Background = new SolidColorBrush(back);
        StatusBanner.BorderBrush = new SolidColorBrush(fore);
        StatusBanner.BorderThickness = new Thickness(1);
        StatusBanner.Visibility = Visibility.Visible;

        // Kleinbetragshinweis
        HintBanner.Visibility = r.Kleinbetragshinweis is null ? Visibility.Collapsed : Visibility.Visible;
        HintText.Text = r.Kleinbetragshinweis ?? "";

        // Rechnungsdaten
        if (r.Daten is { } d)
        {
            FieldList.ItemsSource = Fields(r, d);
            LineGrid.ItemsSource = d.Positionen.Select(p =>
            {
                // Up to four decimals without trailing zeros, e.g. 2.5 becomes "2,5"; a missing
                // quantity gives an empty string before the unit.
                var menge = p.Menge is { } m ? m.ToString("0.####", De) : "";
                var einheit = menge + " " + InvoicePreview.Unit(p.Einheit);
                // The price column prefers the gross price and falls back to the unit price, which
                // also gets its own column.
                var preis = Money(p.Bruttopreis ?? p.Einzelpreis);
                var rabatt = Discount(p);
                var netto = Money(p.Netto);
                // Shows the tax rate when present, otherwise the tax category code.
                var ust = p.Steuersatz is { } s ? s.ToString("0.##", De) + " %" : p.Kategorie;
                var abschlaege = string.Join("\n", p.ZuAbschlaege.Select(z => AllowanceText(z, d.Waehrung)));
                return new LineRow(p.Pos, p.Text, einheit, preis, rabatt, Money(p.Einzelpreis), ust, netto, abschlaege);
            }).ToList();
            TabData.Visibility = Visibility.Visible;
        }
        else
        {
            FieldList.ItemsSource = null;
            LineGrid.ItemsSource = null;
            TabData.Visibility = Visibility.Collapsed;
        }

        // Alle Felder der E-Rechnung, nach Abschnitten geordnet
        AllFieldsList.ItemsSource = r.Felder.GroupBy(f => f.Abschnitt)
            .Select(g => new FeldAbschnitt(g.Key, g.GroupBy(f => f.Bereich)
                .Select(b => new FeldBlock(b.Key, b.ToList())).ToList()))
            .ToList();
        var fehler = r.Felder.Count(f => f.Ergebnis == "Fehler");
        // Example: 40 fields of which 3 have the result "Fehler" give "Alle Felder (40, 3
        // fehlerhaft)"; with no fields the tab is hidden.
        TabFields.Header = r.Felder.Count > 0
            ? $"Alle Felder ({r.Felder.Count}{(fehler > 0 ? $", {fehler} fehlerhaft" : "")})"
            : "Alle Felder";
        TabFields.Visibility = r.Felder.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Prüfung
        var rows = new List<FindingRow>();
        // Order of the findings list: errors, warnings, the preview warning, then infos; an empty
        // list gets a single "no objections" row.
        rows.AddRange(r.Fehler.Select(t => new FindingRow("Fehler", t, Red)));
        rows.AddRange(r.Warnungen.Select(t => new FindingRow("Warnung", t, Orange)));
        if (previewError is not null) rows.Add(new FindingRow("Warnung", previewError, Orange));
        rows.AddRange(r.Infos.Select(t => new FindingRow("Info", t, Gray)));
        if (rows.Count == 0) rows.Add(new FindingRow("Ergebnis", "Keine Beanstandungen.", Gray));
        FindingList.ItemsSource = rows;
        TabCheck.Header = r.Fehler.Count > 0 ? $"Prüfung ({r.Fehler.Count} Fehler)" : "Prüfung";

        // Darstellung – wird bei einem Fehler gar nicht erst erzeugt
        if (pages.Count > 0)
        {
            PreviewPages.ItemsSource = pages.Select(ToBitmap).ToList();
            TabPreview.Visibility = Visibility.Visible;
        }
        else
        {
            PreviewPages.ItemsSource = null;
            TabPreview.Visibility = Visibility.Collapsed;
        }
        // Print and save depend only on whether preview data exists, not on the current tab.
        SavePdfButton.IsEnabled = PrintButton.IsEnabled = _previewData is not null;

        Tabs.Visibility = Visibility.Visible;
        // A valid result with data opens the preview for XML with pages and the data tab
        // otherwise; any other result opens the check tab.
        Tabs.SelectedItem = r.Daten is not null && r.Status == CheckStatus.Gueltig
            ? (istXml && pages.Count > 0 ? TabPreview : TabData)
            : TabCheck;
        // Runs again now that _path is set, enabling the target buttons for the loaded file.
        ApplyTargets();
    }

    // --------------------------------------------------------------- Daten

    private static List<FieldRow> Fields(CheckResult r, InvoiceData d)
    {
        // Builds label and value rows for the data tab; optional values may be empty strings,
        // which the filter at the end drops.
        var rows = new List<FieldRow>
        {
            new("Profil", CiiParser.ProfileLabel(d.Profil) + " (" + d.Syntax + ")"),
            new("Art / Nummer", (InvoicePreview.DocTitle(d.Typ) + " " + d.Nummer).Trim()),
            new("Datum", Date(d.Datum)),
        };
        // A service period is shown only when both ends are set; otherwise a single service date,
        // if any.
        if (d.LeistungVon is { } vonDatum && d.LeistungBis is { } bis)
            rows.Add(new("Leistungszeitraum", $"{Date(vonDatum)} – {Date(bis)}"));
        else if (d.Leistungsdatum != null)
            rows.Add(new("Leistungsdatum", Date(d.Leistungsdatum)));
        rows.Add(new("Fällig am", Date(d.Faelligkeit)));
        rows.Add(new("Verkäufer", Join(d.Verkaeufer.Name, d.VerkaeuferAdresse)));
        rows.Add(new("Verkäufer Steuer-ID", Join(
            d.Verkaeufer.UstId.Length > 0 ? "USt-IdNr. " + d.Verkaeufer.UstId : "",
            d.Verkaeufer.Steuernummer.Length > 0 ? "Steuernr. " + d.Verkaeufer.Steuernummer : "")));
        rows.Add(new("Käufer", Join(d.Kaeufer.Name, d.KaeuferAdresse)));
        rows.Add(new("Käuferreferenz", d.Kaeuferreferenz));
        rows.Add(new("Zahlung", Join(
            d.Iban.Length > 0 ? "IBAN " + d.Iban : "",
            d.Bic.Length > 0 ? "BIC " + d.Bic : "",
            d.Zahlungsbedingungen)));
        foreach (var s in d.Skonto) rows.Add(new("Skonto", SkontoText(s, d)));
        if (d.Bezug.Length > 0) rows.Add(new("Bezug auf Rechnung", d.Bezug));
        // The line sum is worth showing only when document-level allowances or charges make it
        // differ from the net amount.
        if (d.ZuAbschlaege.Count > 0 || d.Nachlaesse is > 0 || d.Zuschlaege is > 0)
            rows.Add(new("Summe Positionen", MoneyCur(d.SummePositionen, d.Waehrung)));
        foreach (var z in d.ZuAbschlaege)
            rows.Add(new(z.IstZuschlag ? "Zuschlag" : "Nachlass", AllowanceDetail(z, d.Waehrung)));
        rows.Add(new("Netto", MoneyCur(d.Netto, d.Waehrung)));
        foreach (var t in d.Steuern)
            rows.Add(new("USt " + (t.Satz is { } s ? s.ToString("0.##", De) + " %" : t.Kategorie),
                MoneyCur(t.Betrag, d.Waehrung) + " auf " + MoneyCur(t.Basis, d.Waehrung)));
        rows.Add(new("Brutto", MoneyCur(d.Brutto, d.Waehrung)));
        // Prepayments appear as a negative amount, and the payable amount is added only when it
        // differs from the gross total.
        if (d.Angezahlt is > 0) rows.Add(new("Bereits gezahlt", "−" + MoneyCur(d.Angezahlt, d.Waehrung) + " (Anzahlung/Abschlag)"));
        if (d.Zahlbetrag != d.Brutto) rows.Add(new("Zahlbetrag", MoneyCur(d.Zahlbetrag, d.Waehrung)));
        foreach (var b in d.Bemerkungen) rows.Add(new("Bemerkung", b));
        // Removing empty values here lets every optional field above be added without its own
        // check.
        return rows.Where(f => f.Value.Length > 0).ToList();
    }

    // Was auf der Position an Preisnachlass und Zu-/Abschlägen stand.
    static string Discount(Line p)
    {
        var teile = new List<string>();
        // A positive price discount is shown with a minus sign; the percentage relates it to the
        // gross price, e.g. gross 50.00 and discount 5.00 give "10 % (−5,00 € je Einheit)".
        if (p.Preisnachlass != 0)
        {
            // Without a positive gross price no percentage can be computed and only the amount is
            // shown.
            var prozent = p.Bruttopreis > 0 ? Math.Abs(p.Preisnachlass / p.Bruttopreis.Value * 100).ToString("0.##", De) + " % " : "";
            teile.Add($"{prozent}({(p.Preisnachlass > 0 ? "−" : "+")}{Money(Math.Abs(p.Preisnachlass))} je Einheit)");
        }
        // Line allowances and charges that cancel out to zero are reported as their count with
        // "ausgeglichen" instead of an amount.
        if (p.ZuAbschlaege.Count > 0)
            teile.Add(p.Positionsnachlass == 0
                ? $"{p.ZuAbschlaege.Count} Zu-/Abschläge, ausgeglichen"
                : (p.Positionsnachlass > 0 ? "−" : "+") + Money(Math.Abs(p.Positionsnachlass)) + " auf Position");
        return string.Join(", ", teile);
    }

    // Art, Prozent, Basis und Betrag eines Zu-/Abschlags in einer Zeile.
    static string AllowanceDetail(ZuAbschlag z, string currency)
    {
        // Example: 3 % on a base of 1000.00 EUR with amount 30.00 and no reason gives "3 % auf
        // 1.000,00 €: −30,00 €"; without percent and base only the signed amount remains.
        var teile = new[] {
            z.Prozent is { } pr ? pr.ToString("0.##", De) + " %" : "",
            z.Basis is { } b ? "auf " + MoneyCur(b, currency) : ""
        };
        var anteil = JoinSpaced(teile);
        var betrag = (z.IstZuschlag ? "+" : "−") + MoneyCur(z.Betrag, currency) + (z.Grund.Length > 0 ? " (" + z.Grund + ")" : "");
        return anteil.Length > 0 ? anteil + ": " + betrag : betrag;
    }

    // Ein Zu- oder Abschlag als Zeile, die Art vorangestellt.
    static string AllowanceText(ZuAbschlag z, string currency)
        => (z.IstZuschlag ? "Zuschlag " : "Nachlass ") + AllowanceDetail(z, currency);

    // Eine Skontoregel in lesbarer Form.
    static string SkontoText(SkontoRegel s, InvoiceData d)
    {
        // Example: 14 days, 2 %, discount 20.00 and payable 1000.00 EUR give "bei Zahlung (14
        // Tage): 2 % = 20,00 €, dann zu zahlen: 980,00 €"; a missing deadline date is simply left
        // out.
        var bis = s.Bis is { } b ? "bis " + b.ToString("dd.MM.yyyy", De) : "";
        var tage = s.Tage is { } e ? $"({e} {(e == 1 ? "Tag" : "Tage")})" : "";
        var anteil = s.Prozent is { } pr ? pr.ToString("0.##", De) + " %" : "";
        var betrag = s.Betrag is { } sb ? "= " + MoneyCur(sb, d.Waehrung) : "";
        // The remaining amount is only computed when both the payable total and the discount
        // amount are known.
        var rest = d.Zahlbetrag is { } z && s.Betrag is { } m ? ", dann zu zahlen: " + MoneyCur(z - m, d.Waehrung) : "";
        return "bei Zahlung " + JoinSpaced(bis, tage) + ": " + JoinSpaced(anteil, betrag) + rest;
    }

    // Teile mit einem Leerzeichen verbinden, leere Teile weglassen.
    static string JoinSpaced(params string[] parts) => string.Join(" ", parts.Where(p => p.Length > 0));

    /// <summary>
    /// OnLoad reads the whole stream inside EndInit, so the image no longer needs the stream;
    /// Freeze makes it immutable and usable from any thread.
    /// </summary>
    private static BitmapImage ToBitmap(byte[] png)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(png);
        img.EndInit();
        img.Freeze();
        return img;
    }

    /// <summary>
    /// Joins the non-empty parts with a middle dot, e.g. name and address on one line.
    /// </summary>
    private static string Join(params string[] parts) => string.Join(" · ", parts.Where(p => p.Length > 0));

    /// <summary>
    /// Money always appends the euro sign, while MoneyCur shows the euro sign only for "EUR" or an
    /// empty code and the currency code otherwise; null gives an empty string in both.
    /// </summary>
    private static string Money(decimal? v) => v is not { } x ? "" : x.ToString("N2", De) + " €";
    private static string MoneyCur(decimal? v, string? cur) => v is not { } x ? "" : x.ToString("N2", De) + " " + (cur == "EUR" || cur == "" ? "€" : cur);
    private static string Date(DateOnly? d) => d?.ToString("dd.MM.yyyy", De) ?? "";

    // --------------------------------------------------------------- Aktionen

    private void OnSavePdf(object sender, RoutedEventArgs e)
    {
        // Needs the file path as well, because the suggested file name and folder come from it;
        // after a move it is null and saving stops.
        if (_previewData is null || _path is null) return;
        var dlg = new SaveFileDialog
        {
            Filter = "PDF-Datei|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(_path) + ".pdf",
            InitialDirectory = Path.GetDirectoryName(_path),
            Title = "PDF-Darstellung speichern"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The PDF is generated anew from the preview data, not copied from the screen images.
            File.WriteAllBytes(dlg.FileName, InvoicePreview.ToPdf(_previewData));
            FileText.Text = "PDF gespeichert: " + dlg.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Das PDF konnte nicht gespeichert werden:\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // Die Seiten werden zum Drucken in höherer Auflösung neu erzeugt.
    private void OnPrint(object sender, RoutedEventArgs e)
    {
        if (_previewData is null) return;
        try
        {
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return;

            // DIN A4 in geräteunabhängigen Einheiten (96 dpi).
            var size = new Size(793.7, 1122.5);
            var doc = new FixedDocument();
            doc.DocumentPaginator.PageSize = size;
            // Rendered at 200, higher than the on-screen 110, and each image is stretched to fill
            // a whole page.
            foreach (var png in InvoicePreview.ToImages(_previewData, 200))
            {
                var page = new FixedPage { Width = size.Width, Height = size.Height };
                page.Children.Add(new System.Windows.Controls.Image
                {
                    Source = ToBitmap(png),
                    Width = size.Width,
                    Height = size.Height,
                    Stretch = Stretch.Fill
                });
                // Each page is measured and arranged before it is added, so it has a finished
                // layout when the paginator hands it to the printer.
                page.Measure(size);
                page.Arrange(new Rect(size));
                page.UpdateLayout();
                var content = new PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(page);
                doc.Pages.Add(content);
            }
            dlg.PrintDocument(doc.DocumentPaginator, "E-Rechnung " + _previewData.Nummer);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Das Drucken ist fehlgeschlagen:\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // -------------------------------------------------- Ziele & Einstellungen

    bool MoveMode => MoveRadio.IsChecked == true;

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Also writes the chosen mode at once, so it persists even if the app is closed without
        // other changes.
        if (!IsLoaded) return;                       // beim Aufbau des Fensters
        _settings.Verschieben = MoveMode;
        TrySave();
    }

    private void ApplyTargets()
    {
        // Target buttons are usable only while the checked file still exists at its stored path.
        var hasFile = _path is not null && File.Exists(_path);
        // Expects at least two configured targets, at indexes 0 and 1.
        ConfigureTarget(Target1Button, _settings.Ziele[0], hasFile);
        ConfigureTarget(Target2Button, _settings.Ziele[1], hasFile);
        OtherButton.IsEnabled = hasFile;
    }

    static void ConfigureTarget(Button button, TargetFolder target, bool hasFile)
    {
        // An unnamed target is labelled "Ziel"; a target without a folder stays disabled and
        // explains why in its tooltip.
        var name = string.IsNullOrWhiteSpace(target.Name) ? "Ziel" : target.Name;
        button.Content = name;
        var hasPath = !string.IsNullOrWhiteSpace(target.Path);
        button.IsEnabled = hasFile && hasPath;
        button.ToolTip = hasPath
            ? target.Path
            : "In den Einstellungen ist noch kein Ordner hinterlegt.";
    }

    void OnTarget1(object sender, RoutedEventArgs e)
        => Transfer(new[] { _settings.Ziele[0].Path });

    void OnTarget2(object sender, RoutedEventArgs e)
        => Transfer(new[] { _settings.Ziele[1].Path });

    private void OnOtherFolder(object sender, RoutedEventArgs e)
    {
        // Starts in the last chosen folder if one was stored, otherwise the dialog's own default.
        var dlg = new OpenFolderDialog
        {
            Title = "Zielordner wählen",
            InitialDirectory = _settings.LetzterOrdner.Length > 0 ? _settings.LetzterOrdner : null
        };
        if (dlg.ShowDialog(this) != true) return;
        // The chosen folder is remembered before the transfer, so it is the start folder next time
        // even if the transfer fails.
        _settings.LetzterOrdner = dlg.FolderName;
        TrySave();
        Transfer(new[] { dlg.FolderName });
    }

    private void Transfer(IReadOnlyList<string> folders)
    {
        if (_path is null || !File.Exists(_path)) return;

        // Returns one outcome per folder and whether the source file was moved; AskConflict
        // decides each name clash.
        var (outcomes, moved) = FileTransfer.Run(_path, folders, MoveMode, AskConflict);

        var done = outcomes.Where(o => o.Ok).ToList();
        var failed = outcomes.Where(o => !o.Ok).ToList();

        // Successful folders are listed in the status line; failures are reported separately in
        // one message below.
        if (done.Count > 0)
            FileText.Text = (MoveMode ? "Verschoben" : "Kopiert") + $" nach {done.Count} Ordner: {string.Join("; ", done.Select(o => o.Folder))}";

        // Nach dem Verschieben gibt es die Datei nicht mehr.
        if (moved)
        {
            // With no file left, the target buttons are disabled by ApplyTargets, and Save, which
            // needs the path, too.
            _path = null;
            ApplyTargets();
            SavePdfButton.IsEnabled = false;
            PrintButton.IsEnabled = _previewData is not null;
        }

        if (failed.Count > 0)
            MessageBox.Show(this,
                "Nicht alles konnte ausgeführt werden:\n\n" + string.Join("\n", failed.Select(o => $"• {o.Folder}: {o.Message}")),
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Yes overwrites, No saves under a new name, and Cancel or closing the box skips this target.
    /// </summary>
    ConflictChoice AskConflict(string target)
    {
        var result = MessageBox.Show(this,
            $"Im Zielordner existiert bereits eine Datei mit diesem Namen:\n\n{target}\n\n" +
            "Ja = Überschreiben\nNein = Unter neuem Namen speichern\nAbbrechen = Überspringen",
            Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return result switch
        {
            MessageBoxResult.Yes => ConflictChoice.Overwrite,
            MessageBoxResult.No => ConflictChoice.Rename,
            _ => ConflictChoice.Skip
        };
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        var win = new SettingsWindow(_settings) { Owner = this };
        // Settings are saved and the target buttons relabelled only when the dialog is confirmed.
        if (win.ShowDialog() == true)
        {
            TrySave();
            ApplyTargets();
        }
    }

    // Einstellungen speichern; ein Fehler wird nur gemeldet.
    private void TrySave()
    {
        // Failing to save does not undo the change in memory; the current session keeps using it.
        try { _settings.Save(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Die Einstellungen konnten nicht gespeichert werden:\n\n" + ex.Message,
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
