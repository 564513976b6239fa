/*
 * Pairs a file path with a project name and the time it was saved.
 */
using System;
namespace WelvoVan.Models;
public class AutoSaveEntry
{
    public string FilePath { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public DateTime SavedAt { get; set; } = DateTime.MinValue;
}
