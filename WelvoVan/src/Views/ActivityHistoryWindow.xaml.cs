/*
 * Shows the logger's recent entries in a list and follows new ones live. The constructor fills an
 * observable copy of AppLogger.RecentHistory, binds it to the list and subscribes to EntryLogged;
 * Closed drops the subscription so a closed window stops growing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using WelvoVan.Services;

namespace WelvoVan.Views;

/// <summary>The status bar's ACTIVITY window: the logger's recent entries, followed live while open.</summary>
public partial class ActivityHistoryWindow : Window
{
    private readonly ObservableCollection<AppLogger.LogEntry> _entries;

    public ActivityHistoryWindow()
    {
        InitializeComponent();
        _entries = new ObservableCollection<AppLogger.LogEntry>(AppLogger.RecentHistory);
        EntriesList.ItemsSource = _entries;
        AppLogger.EntryLogged += OnEntryLogged;
        Closed += (_, _) => AppLogger.EntryLogged -= OnEntryLogged;
    }

    private void OnEntryLogged(object? sender, AppLogger.LogEntry entry)
    {
        // The add goes through the dispatcher because the bound collection must change on the UI
        // thread, and the event's thread is not assumed.
        Dispatcher.BeginInvoke(() => _entries.Add(entry));
    }

    private void OnCopyClicked(object sender, RoutedEventArgs e)
    {
        // Each shown entry becomes one line: time to the millisecond, level, category, message.
        Clipboard.SetText(string.Join(Environment.NewLine,
            _entries.Select(x => $"{x.Timestamp:HH:mm:ss.fff} [{x.Level}] {x.Category}: {x.Message}")));
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();
}
