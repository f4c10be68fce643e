/*
 * Lets the user either pick one of a note's existing attachments or choose new files to attach, in
 * a modal dialog built entirely in code. The list shows each attachment's ChipText; a double-click
 * on an item or OK fills Chosen, while the file button fills FilesToAttach, and either path sets
 * DialogResult to true, which closes the window. After ShowDialog returns true, the caller reads
 * whichever of the two properties is non-null. Cancel or Escape closes with false and leaves both
 * null.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Notizi.Models;
using Notizi.Services;

namespace Notizi.Views;

/// <summary>
/// Auswahl für "Anhang einfügen": einen vorhandenen Anhang der Notiz wählen
/// (Doppelklick oder OK) oder neue Dateien zum Anhängen aussuchen.
/// </summary>
public sealed class AttachmentPickerWindow : Window
{
    private readonly ListBox _list;

    public Attachment? Chosen { get; private set; }
    public string[]? FilesToAttach { get; private set; }

    public AttachmentPickerWindow(Window owner, ObservableCollection<Attachment> attachments)
    {
        Title = "Anhang einfügen";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Owner = owner;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(245, 245, 245));
        FontFamily = new FontFamily("Segoe UI");
        ShowInTaskbar = false;
        Icon = IconFactory.AppIconSource;

        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock
        {
            Text = attachments.Count > 0
                ? "Anhang wählen, auf den im Text verwiesen wird:"
                : "Diese Notiz hat noch keine Anhänge.",
            Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
            Margin = new Thickness(0, 0, 0, 8),
        });

        var itemStyle = new Style(typeof(ListBoxItem));
        // The handler sits on each item container, so a double-click on empty list space chooses
        // nothing.
        itemStyle.Setters.Add(new EventSetter(Control.MouseDoubleClickEvent, new MouseButtonEventHandler((_, _) => Choose())));
        _list = new ListBox
        {
            Height = 180,
            ItemsSource = attachments,
            DisplayMemberPath = nameof(Attachment.ChipText),
            ItemContainerStyle = itemStyle,
            SelectedIndex = attachments.Count > 0 ? 0 : -1,
        };
        stack.Children.Add(_list);

        var buttons = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        var files = new Button { Content = "Dateien anhängen…", MinWidth = 140, Padding = new Thickness(12, 5, 12, 5) };
        files.Click += (_, _) => PickFiles();
        buttons.Children.Add(files);
        var cancel = new Button { Content = "Abbrechen", MinWidth = 90, Padding = new Thickness(12, 5, 12, 5), IsCancel = true };
        DockPanel.SetDock(cancel, Dock.Right);
        buttons.Children.Add(cancel);
        var ok = new Button { Content = "OK", MinWidth = 90, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), IsDefault = true, IsEnabled = _list.SelectedItem is not null };
        ok.Click += (_, _) => Choose();
        DockPanel.SetDock(ok, Dock.Right);
        buttons.Children.Add(ok);
        // Keeps OK enabled only while an item is selected, matching its starting state.
        _list.SelectionChanged += (_, _) => ok.IsEnabled = _list.SelectedItem is not null;
        stack.Children.Add(buttons);

        Content = stack;
        Loaded += (_, _) => _list.Focus();
    }

    private void Choose()
    {
        // Without a selection the method returns and the window stays open.
        if (_list.SelectedItem is not Attachment attachment) return;
        Chosen = attachment;
        DialogResult = true;
    }

    private void PickFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Dateien anhängen",
            Multiselect = true
        };
        // If the file dialog is cancelled, the picker stays open so the user can still choose an
        // existing attachment.
        if (dialog.ShowDialog(this) != true) return;

        FilesToAttach = dialog.FileNames;
        // Setting DialogResult closes the picker; this works only while it is shown modally.
        DialogResult = true;
    }
}
