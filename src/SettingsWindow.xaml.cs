/*
 * Edits the two sorting targets and the rule-check-on-start flag held in an AppSettings object,
 * and lets the user fetch newer check rules or go back to the built-in ones. The constructor
 * copies Ziele[0] and Ziele[1] into the text boxes. OnSave writes the trimmed values back and sets
 * DialogResult, so the settings object is changed only when saving and never on cancel. The rule
 * buttons call RegelAktualisierung and then refresh the version label from RegelQuelle.Version.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ERechnungsPruefer;

/// <summary>Einstellungsdialog: die beiden Sortierziele (Name + Ordner).</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Written to only in OnSave.
    /// </summary>
    private readonly AppSettings _settings;

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();

        _settings = settings;
        // Needs Ziele to hold at least two entries; with fewer, indexing throws here.
        Name1.Text = settings.Ziele[0].Name;
        Path1.Text = settings.Ziele[0].Path;
        Name2.Text = settings.Ziele[1].Name;
        Path2.Text = settings.Ziele[1].Path;
        ShowRulesVersion();
        CheckOnStartBox.IsChecked = settings.RegelnBeimStartPruefen;
    }

    /// <summary>Welche Prüfregeln gerade gelten — und ob sie nachgeladen sind.</summary>
    private void ShowRulesVersion()
    {
        var (tag, beschrieben, nachgeladen) = RegelQuelle.Version();
        RulesText.Text = "Aktuell: " + beschrieben + (nachgeladen ? " (nachgeladen)" : "");
        // Resetting only means something while downloaded rules are active, so the button is
        // enabled just then.
        ResetRulesButton.IsEnabled = nachgeladen;
    }

    private async void OnCheckRules(object sender, RoutedEventArgs e)
    {
        // Disabled so a second check cannot start during the awaits; the finally block turns it
        // back on for every path, including the early returns and errors.
        CheckRulesButton.IsEnabled = false;
        RulesStatus.Text = "Prüfe auf neue Regeln …";
        try
        {
            var neu = await RegelAktualisierung.NeuesteAsync();
            // If the newest published tag equals the active one, there is nothing to install.
            if (neu.Tag == RegelQuelle.Version().Tag)
            {
                RulesStatus.Text = "Die Prüfregeln sind aktuell.";
                return;
            }

            // Integer division truncates, so a size of 2500 shows as 2 KB.
            if (MessageBox.Show(this,
                    $"Neue Prüfregeln verfügbar: {neu.Tag} ({neu.Groesse / 1024} KB).\n\n" +
                    "Quelle: github.com/itplr-kosit/validator-configuration-xrechnung\n\n" +
                    "Jetzt laden und verwenden?",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
            {
                RulesStatus.Text = "";
                return;
            }

            RulesStatus.Text = "Lade und prüfe die neuen Regeln …";
            await RegelAktualisierung.InstallierenAsync(neu);
            ShowRulesVersion();
            RulesStatus.Text = "Die Prüfregeln wurden aktualisiert. Sie gelten ab der nächsten Prüfung.";
        }
        catch (Exception ex)
        {
            // Only the first line of the exception message is shown, to keep the status line
            // short.
            RulesStatus.Text = "Die Aktualisierung war nicht möglich: " + ex.Message.Split('\n')[0];
        }
        finally
        {
            CheckRulesButton.IsEnabled = true;
        }
    }

    private void OnResetRules(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Die nachgeladenen Prüfregeln werden entfernt. Danach gelten wieder die in der Anwendung eingebauten.\n\nFortfahren?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            RegelAktualisierung.AufEingebauteZuruecksetzen();
            ShowRulesVersion();
            RulesStatus.Text = "Es gelten wieder die eingebauten Prüfregeln.";
        }
        catch (Exception ex)
        {
            RulesStatus.Text = "Das Zurücksetzen war nicht möglich: " + ex.Message.Split('\n')[0];
        }
    }

    private void OnBrowse1(object sender, RoutedEventArgs e) => Browse(Path1);
    private void OnBrowse2(object sender, RoutedEventArgs e) => Browse(Path2);

    private void Browse(TextBox box)
    {
        // Falls back to the dialog's default start folder when the box holds no existing
        // directory.
        var dialog = new OpenFolderDialog
        {
            Title = "Ordner wählen",
            InitialDirectory = Directory.Exists(box.Text) ? box.Text : null,
        };
        if (dialog.ShowDialog(this) == true)
            box.Text = dialog.FolderName;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // A missing target folder only needs confirming, so it doesn't go unnoticed.
        foreach (var (pfad, name) in new[] { (Path1.Text.Trim(), "Ordner 1"), (Path2.Text.Trim(), "Ordner 2") })
        {
            // Empty paths are accepted without asking. Declining for either folder aborts the
            // whole save, and nothing is written.
            if (pfad.Length > 0 && !Directory.Exists(pfad))
            {
                if (MessageBox.Show(this,
                        $"{name} existiert nicht:\n\n{pfad}\n\nTrotzdem speichern?",
                        Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }
        }

        _settings.RegelnBeimStartPruefen = CheckOnStartBox.IsChecked == true;
        _settings.Ziele[0].Name = Name1.Text.Trim();
        _settings.Ziele[0].Path = Path1.Text.Trim();
        _settings.Ziele[1].Name = Name2.Text.Trim();
        _settings.Ziele[1].Path = Path2.Text.Trim();
        // In WPF, setting DialogResult closes a window opened with ShowDialog and returns true to
        // the caller.
        DialogResult = true;
    }
}
