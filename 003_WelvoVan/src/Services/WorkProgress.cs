namespace WelvoVan.Services;

/// <summary>One progress snapshot: an overall percentage (0–100, or negative for indeterminate),
/// the current stage, and an optional finer-grained detail line.</summary>
public readonly record struct WorkProgress(int Percent, string Stage, string Detail = "");
