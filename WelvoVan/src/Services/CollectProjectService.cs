/*
 * Data shapes for collecting a project. The options choose what gets copied, and every option
 * starts as true. The stats describe a project's media before collecting. The result holds the
 * target path, the copy counts and any warnings.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

public sealed class CollectProjectOptions
{
    public bool CopyUsedMedia { get; set; } = true;
    public bool IncludeUnusedMedia { get; set; } = true;
    public bool CollectNests { get; set; } = true;
    public bool CopyProxies { get; set; } = true;
}

public sealed class CollectProjectStats
{
    public string ProjectName { get; init; } = "Untitled";
    public int TotalMediaItems { get; init; }
    public int UsedMediaCount { get; init; }
    public int UnusedMediaCount { get; init; }
    public int NestCount { get; init; }
    public int ProxyCount { get; init; }
}

public sealed class CollectProjectResult
{
    public string TargetProjectPath { get; init; } = string.Empty;
    public int CopiedMediaCount { get; init; }
    public int CopiedProxyCount { get; init; }
    public int CollectedNestCount { get; init; }
    /// <summary>
    /// Warnings has no setter and starts empty, so callers add entries to it rather than replace
    /// the list.
    /// </summary>
    public List<string> Warnings { get; } = [];
}
