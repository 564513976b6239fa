namespace WelvoVan.Models;

public partial class EffectParameter
{
    /// <summary>The parameters that the mask editor writes (the masks' data and their colour).</summary>
    public bool IsEditableMaskProperty =>
        Name == ClipEffect.MasksDataParam || Name == HistoryEffectNames.MaskColor();
}
