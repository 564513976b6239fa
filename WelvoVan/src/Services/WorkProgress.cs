namespace WelvoVan.Services;

/// <summary>One progress snapshot: an overall percentage (0–100, or negative for indeterminate),
/// the current stage, and an optional finer-grained detail line.</summary>
public readonly record struct WorkProgress(int Percent, string Stage, string Detail = "")
{
    /// <summary>The progress as a step of a hundred, for "[step/total]" lines.</summary>
    public int Step => Percent;
    public int Total => 100;
    public string Message => string.IsNullOrEmpty(Detail) ? Stage : $"{Stage}: {Detail}";
}
