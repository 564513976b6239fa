// Readable string tables of WelvoVan.UI.Strings. The keys of ZhUnits and zh are codes that carry no
// readable text: each holds its own name, and CoreUiStrings.Get hands back a key that has no entry.
namespace WelvoVan.UI.Strings;

public static class CoreUiStrings
{
    public static string Get(string key) => key;
}

public static class ZhUnits
{
    public const string T2177e74e_ff75_53c2_9707_73076cf1c633 = nameof(T2177e74e_ff75_53c2_9707_73076cf1c633);
    public const string T2f8ab813_9130_5f1c_b940_9731915f68b7 = nameof(T2f8ab813_9130_5f1c_b940_9731915f68b7);
    public const string T5641d8d7_eb55_58c8_a001_b85a8a60834a = nameof(T5641d8d7_eb55_58c8_a001_b85a8a60834a);
    public const string T677c232f_1711_5082_bdf2_b78caa2ffb04 = nameof(T677c232f_1711_5082_bdf2_b78caa2ffb04);
    public const string T895be14f_8725_5472_ae07_094b1d1712aa = nameof(T895be14f_8725_5472_ae07_094b1d1712aa);
    public const string T95f6fbb4_19208cde = nameof(T95f6fbb4_19208cde);
    public const string Tc0daa55c_5c59_5da8_afce_ddb778871329 = nameof(Tc0daa55c_5c59_5da8_afce_ddb778871329);
    public const string Tdc5856d4_9bad_5b95_b3bd_2ebd7087a663 = nameof(Tdc5856d4_9bad_5b95_b3bd_2ebd7087a663);
    public const string Ted4203e4_c094_54ea_ac67_d47c467f678b = nameof(Ted4203e4_c094_54ea_ac67_d47c467f678b);
    public const string Tf04e1dd7_b146_571b_a64b_f2e171afd631 = nameof(Tf04e1dd7_b146_571b_a64b_f2e171afd631);
}

// The timeline view reads these only through nameof, as its transition-menu modes.
public static class zh
{
    public const string OverlapInEasingOut = nameof(OverlapInEasingOut);
    public const string OverlapInEasingOutDescription = nameof(OverlapInEasingOutDescription);
    public const string OverlapInStepDescription = nameof(OverlapInStepDescription);
    public const string OverlapInTransition = nameof(OverlapInTransition);
    public const string OverlapInTransitionEasingIn = nameof(OverlapInTransitionEasingIn);
    public const string OverlapInTransitionEasingOut = nameof(OverlapInTransitionEasingOut);
}
