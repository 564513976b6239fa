/*
 * Keeps a media bin's name, item count and active flag as change-notifying properties, with an
 * identity assigned at creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace WelvoVan.Models;

public partial class MediaBin : ObservableObject
{
    [ObservableProperty] private string _name = "Bin";
    [ObservableProperty] private int _itemCount;
    [ObservableProperty] private bool _isActive;

    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// A null, empty or whitespace Name shows as "Bin".
    /// </summary>
    public string DisplayLabel => !string.IsNullOrWhiteSpace(Name) ? Name : "Bin";
}
