using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Notizi.Models;
using Notizi.Services;

namespace Notizi.Views;

/// <summary>Verwaltet die Datenbank-Profile: anlegen, hinzufügen, aktivieren, entfernen, sichern.</summary>
public sealed class DatabasesWindow : Window
{
    private readonly ListBox _list;
    private readonly Button _remove;

    public DatabasesWindow()
    {
        Title = "Datenbanken";
        Width = 560; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // Das Owner-Fenster wird erst nach dem Konstruktor gesetzt; CenterScreen nimmt dann dessen Bildschirm.
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5));
        FontFamily = new FontFamily("Segoe UI");
        ShowInTaskbar = false;
        Icon = IconFactory.AppIconSource;

        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(new TextBlock
        {
            Text = "Jede Datenbank ist eine eigene Datei. „Entfernen“ nimmt sie nur aus der Liste – die Datei bleibt erhalten.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 0, 0, 8),
            Foreground = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77)),
        });

        _list = new ListBox { Height = 220 };
        root.Children.Add(_list);

        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(ActionButton("Neue Datenbank…", CreateNew));
        actions.Children.Add(ActionButton("Vorhandene hinzufügen…", AddExisting));
        actions.Children.Add(ActionButton("Aktivieren", SwitchTo));
        actions.Children.Add(_remove = ActionButton("Entfernen", Remove));
        actions.Children.Add(ActionButton("Sicherung…", Backup));
        root.Children.Add(actions);

        root.Children.Add(new Border
        {
            Height = 1, Background = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
            Margin = new Thickness(0, 14, 0, 10),
        });
        // IsCancel closes the dialog on a click and on Escape.
        root.Children.Add(new Button
        {
            Content = "Schließen", MinWidth = 100, Padding = new Thickness(12, 5, 12, 5),
            HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true,
        });

        Content = root;
        Refresh();

        // Wie die Einstellungen: nach dem Schließen prüfen, ob das Programm sich beenden soll.
        Closed += static (_, _) => NoteWindowManager.CheckAutoExit();
    }

    private Button ActionButton(string caption, Action<DatabaseProfile?> run)
    {
        var button = new Button { Content = caption, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 6) };
        button.Click += (_, _) =>
        {
            // The selected item's Tag carries the profile. With nothing selected, the action
            // receives null.
            try { run((_list.SelectedItem as ListBoxItem)?.Tag as DatabaseProfile); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Datenbanken", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Runs after success and after an error alike, so the list always reflects the stored
            // profiles.
            Refresh();
        };
        return button;
    }

    private void Refresh()
    {
        _list.Items.Clear();
        foreach (var p in AppSettings.Current.Profiles)
        {
            var entry = new StackPanel { Margin = new Thickness(2, 3, 2, 3) };
            entry.Children.Add(new TextBlock
            {
                Text = p.IsActive ? p.Name + "  (aktiv)" : p.Name,
                FontWeight = p.IsActive ? FontWeights.SemiBold : FontWeights.Normal,
            });
            entry.Children.Add(new TextBlock
            {
                Text = p.Path, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)),
            });
            // After every action the active profile is preselected again, and any earlier
            // selection is dropped.
            _list.Items.Add(new ListBoxItem { Content = entry, Tag = p, IsSelected = p.IsActive });
        }
        // With a single profile left, Remove is disabled, so the list cannot be emptied from here.
        _remove.IsEnabled = AppSettings.Current.Profiles.Count > 1;
    }

    private void CreateNew(DatabaseProfile? _)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Neue Datenbank",
            Filter = "Datenbank (*.db)|*.db",
            DefaultExt = ".db",
            FileName = "Notizen.db",
            InitialDirectory = AppSettings.AppDataDirectory,
        };
        if (dialog.ShowDialog(this) != true) return;
        var name = PromptWindow.Ask(this, "Neue Datenbank", "Name",
            Path.GetFileNameWithoutExtension(dialog.FileName));
        // A cancelled or blank name adds nothing, even though a file path was already chosen.
        if (string.IsNullOrWhiteSpace(name)) return;
        // Die Datei entsteht beim ersten Öffnen.
        DatabaseManager.AddProfile(name.Trim(), dialog.FileName);
    }

    private void AddExisting(DatabaseProfile? _)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Vorhandene Datenbank hinzufügen",
            Filter = "Datenbank (*.db)|*.db|Alle Dateien (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;
        // The profile is named after the file without its extension. No name is asked for.
        DatabaseManager.AddProfile(Path.GetFileNameWithoutExtension(dialog.FileName), dialog.FileName);
    }

    private void SwitchTo(DatabaseProfile? profile)
    {
        // Without a selection nothing happens.
        if (profile is not null) DatabaseManager.SwitchTo(profile);
    }

    private void Remove(DatabaseProfile? profile)
    {
        if (profile is null) return;
        if (MessageBox.Show(this, $"„{profile.Name}“ aus der Liste entfernen?\n\nDie Datei bleibt erhalten:\n{profile.Path}",
                "Datenbank entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        DatabaseManager.RemoveProfile(profile);
    }

    private void Backup(DatabaseProfile? _)
    {
        // Always backs up the active database; the list selection is ignored. Notizen.db is
        // suggested as "Notizen yyyy-MM-dd.db" with today's date.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Sicherung speichern",
            Filter = "Datenbank (*.db)|*.db",
            DefaultExt = ".db",
            FileName = $"{Path.GetFileNameWithoutExtension(DatabaseManager.Current.DatabasePath)} {DateTime.Now:yyyy-MM-dd}.db",
        };
        if (dialog.ShowDialog(this) != true) return;
        DatabaseManager.Current.BackupTo(dialog.FileName);
        MessageBox.Show(this, "Sicherung gespeichert:\n" + dialog.FileName, "Sicherung",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
