/*
 * Holds what an xmeml import produced: a report of counters, lists of missing media, unmapped
 * effects, unmapped transitions and warnings, plus the resulting ProjectModel. Callers set the
 * counters and call the Add and Warn methods while importing. BuildSummary then renders the whole
 * report as one multi-line text. XmemlImportResult pairs the project with its report, and both
 * start as fresh instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using WelvoVan.Models;

namespace WelvoVan.Services;

public sealed partial class XmemlImportReport
{
    /// <summary>
    /// Both backing fields start as empty strings rather than null, so the names read as empty
    /// until a value is assigned.
    /// </summary>
    private string projectName = string.Empty;

    private string sequenceName = string.Empty;

    public string ProjectName
    {
        get
        {
            return projectName;
        }
        set
        {
            projectName = value;
        }
    }

    public string SequenceName
    {
        get
        {
            return sequenceName;
        }
        set
        {
            sequenceName = value;
        }
    }

    /// <summary>
    /// Width and height are written into the summary joined by an x, so 1920 and 1080 print as
    /// 1920x1080.
    /// </summary>
    public int SequenceWidth { get; set; }

    public int SequenceHeight { get; set; }

    public double SequenceFrameRate { get; set; }

    public int VideoTrackCount { get; set; }

    public int AudioTrackCount { get; set; }

    public int MediaItemCount { get; set; }

    /// <summary>
    /// These counters hold no logic of their own. The summary prints whatever values callers leave,
    /// so a count that is never set prints as 0.
    /// </summary>
    public int ClipCount { get; set; }

    public int LinkedClipCount { get; set; }

    public int TransitionCount { get; set; }

    public int CrossfadeCount { get; set; }

    public int FadeInCount { get; set; }

    public int FadeOutCount { get; set; }

    public int InferredPlacementCount { get; set; }

    public int EffectCount { get; set; }

    public int AnimatedParameterCount { get; set; }

    public int MarkerCount { get; set; }

    public int ImportedKeyframeCount { get; set; }

    /// <summary>
    /// The properties are getter-only, but the lists themselves can still be changed. Only the Add
    /// and Warn methods below skip duplicates, so adding straight to a list can repeat entries.
    /// </summary>
    public List<string> MissingMedia { get; } = new List<string>();

    public List<string> UnmappedEffects { get; } = new List<string>();

    public List<string> UnmappedTransitions { get; } = new List<string>();

    public List<string> Warnings { get; } = new List<string>();

    /// <summary>
    /// Ignores null, empty and already recorded paths. Comparison is exact and case-sensitive, so
    /// C:\a.mov and c:\a.mov are both kept. Unlike the other adders, this one accepts a path that
    /// is only whitespace.
    /// </summary>
    public void AddMissingMedia(string path)
    {
        if (!string.IsNullOrEmpty(path) && !MissingMedia.Contains(path))
        {
            MissingMedia.Add(path);
        }
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only names as well as exact duplicates. Each Contains
    /// call scans the list in order, so the cost grows with the list's length.
    /// </summary>
    public void AddUnmappedEffect(string name)
    {
        if (!string.IsNullOrWhiteSpace(name) && !UnmappedEffects.Contains(name))
        {
            UnmappedEffects.Add(name);
        }
    }

    public void AddUnmappedTransition(string name)
    {
        if (!string.IsNullOrWhiteSpace(name) && !UnmappedTransitions.Contains(name))
        {
            UnmappedTransitions.Add(name);
        }
    }

    /// <summary>
    /// An identical message raised many times during an import is kept once, at the position where
    /// it first appeared.
    /// </summary>
    public void Warn(string message)
    {
        if (!string.IsNullOrWhiteSpace(message) && !Warnings.Contains(message))
        {
            Warnings.Add(message);
        }
    }

    /// <summary>
    /// Renders the report as text. A header built from the sequence name, size and frame rate comes
    /// first. Next come lines of track, media, clip, transition, effect, marker, keyframe and
    /// placement counts. One section follows for each list that is not empty.
    /// </summary>
    public string BuildSummary()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(nuwf("09050e16131b4f321d032c331d0b23295d3128161a120b1b031647050116150216151d1f070c1e50171c16321b01061c17073c32351c1c09021b1b004f080b1c0107140b30061d071c08170a17032111471143260e0b2038280745363136410e08271e071711283a281c0b10054f031c0802170435050a12061b0c2f1f07150d170600150b1217")).Append(SequenceName).Append(nuwf("46")).Append(SequenceWidth).Append('x')
            .Append(SequenceHeight)
            .Append(nuwf("4652583c3521050a4203090b174416151d4351365831412f3d4e0c0a201f410a0c0b0f1a091b110110621b0b2a080d0a1f001d120512011107043b0a0810164210026718040114643f0f053f051f112f05181b160c062b371b0216240f42050043230f0508280a1256111902134e4517"));
        // Formatting with CultureInfo.InvariantCulture keeps the decimal separator a period on any
        // system locale, so 29.97 never prints as 29,97.
        double frameRate = SequenceFrameRate;
        stringBuilder.Append(frameRate.ToString(nuwf("465d510f0c0c37095c1c2d050c2a4c1310373c1d510f07"), CultureInfo.InvariantCulture)).Append(nuwf("46071f7b1f1f4d2f411b0b1f4233383a5d58000a1b07171c47123c0d5b21151f1c1d5e1332101a660418011a7e272d1113042a06105164")).AppendLine().Append(nuwf("0f0c1146301b05421f11070002073516102a0907190e1f3c6211151c0117180c0806045f201f453d191758"))
            .Append(VideoTrackCount)
            .Append(nuwf("0f0c1146301b05421f011d0005130a300d312b0c052b4610143a0d3300"))
            .Append(AudioTrackCount)
            .Append(nuwf("0f0c1146301b05421f0809080019172c1852031c150c191745460d04200f1b14342b041f2a24565c562b0308410e01291a000d2b052d3e0c171c0b3d05034e0a120214141300213a0a131f130112665c"))
            .Append(q.ahb.ywo())
            .Append(MediaItemCount)
            .Append(q.ahb.ywp())
            .Append(ClipCount)
            .Append(q.ahb.ywq())
            .Append(LinkedClipCount)
            .AppendLine().Append(nuwf("0f0c1146301b05421f551c1d1900030f02011d001e334041491c350b2b150f080a1407692f2c205f43433c3d165a"))
            .Append(TransitionCount)
            .Append(nuwf("0f0c1146301b05421f551c07020200041c3a1a2228102579475d4530071840011b241635160b190f3740"))
            .Append(CrossfadeCount)
            .Append(nuwf("0f0c1146301b05421f55110f150c173b113407582823213f0c0f1d454d4c1e2c083002452f261670495d13372a24053e2c353a21142014202c07551c053b412b0c0a1a"))
            .Append(FadeInCount)
            .Append(nuwf("0f0c1146301b05421f55110d18110031190307541918360345353d183a1f0b0d40171c58487e41622e2908"))
            .Append(FadeOutCount)
            .Append(')')
            .AppendLine()
            .Append(nuwf("0f0c1146301b05421f0809080019172c1852031c150c191745501c0601370e3c040e0b3c283f1375001706091e7b232f1504012e413c0716"))
            .Append(EffectCount)
            .Append(nuwf("0f0c1146301b05421f012c000b0102051d31080a04573f23650b143a041c0b062e0054152a15563a3e031d0731154c5f112a48634b4408441f1a10"))
            .Append(AnimatedParameterCount)
            .AppendLine()
            .Append(nuwf("0f0c1146301b05421f131a17001e1d0d4c320b1903021a3c60"))
            .Append(MarkerCount)
            .Append(nuwf("0f0c1146301b05421f131a15060838220e023d03021a3c64"))
            .Append(ImportedKeyframeCount)
            .AppendLine()
            .Append(nuwf("0f0c1146301b05421f551c1f0b180f11362c273f00520e0d22601c1b200c0f2b1f17230407043b2328024204190d1f"))
            .Append(InferredPlacementCount);
        // A list section is written only when the list has entries. Its heading line carries the
        // count, and each item follows on its own prefixed line, in insertion order.
        if (MissingMedia.Count > 0)
        {
            stringBuilder.AppendLine().Append(q.ahb.wyj()).Append(MissingMedia.Count).Append(nuwf("0f0c1146301b05421f0114110a062b0a281e1c4b1b0b412a09594528199537273d2004051d622d0041053623066202090063172b3239153f0b32062c391a6b"))
                .AppendLine();
            foreach (string item in MissingMedia)
            {
                stringBuilder.Append(nuwf("55680d0b")).AppendLine(item);
            }
        }
        // Same layout as the missing-media section: a count on the heading line, then one prefixed
        // line per effect name.
        if (UnmappedEffects.Count > 0)
        {
            stringBuilder.AppendLine().Append(q.ahb.wyo()).Append(UnmappedEffects.Count).Append(nuwf("0f0c1146301b05421f01030a000021312a0d1144222136190d3a263535006f170d3d7f0a0025222506")).AppendLine();
            foreach (string unmappedEffect in UnmappedEffects)
            {
                stringBuilder.Append(nuwf("55680d0b")).AppendLine(unmappedEffect);
            }
        }
        // Same layout again: a count on the heading line, then one prefixed line per transition
        // name.
        if (UnmappedTransitions.Count > 0)
        {
            stringBuilder.AppendLine().Append(q.ahb.wyp()).Append(UnmappedTransitions.Count).Append(nuwf("0f0c1146301b05421f551c17030217237f353e240300043d45491d03334047137d1308393208052e1f06396b")).AppendLine();
            foreach (string unmappedTransition in UnmappedTransitions)
            {
                stringBuilder.Append(nuwf("55680d0b")).AppendLine(unmappedTransition);
            }
        }
        if (Warnings.Count > 0)
        {
            // Unlike the sections above, the warnings heading carries no count, only the list of
            // messages below it.
            stringBuilder.AppendLine().AppendLine(nuwf("0f0c1146191417090002031b0c061b0e0e06036c"));
            foreach (string warning in Warnings)
            {
                stringBuilder.Append(nuwf("55680d0b")).AppendLine(warning);
            }
        }
        // No trailing newline is added after the last section, so the text ends with either the
        // placement count line or the last list item.
        return stringBuilder.ToString();
    }
}

public sealed class XmemlImportResult
{
    /// <summary>
    /// Starts as a new ProjectModel, and the report starts as a new XmemlImportReport, so a result
    /// created with the default constructor has both objects ready to fill.
    /// </summary>
    public ProjectModel Project { get; set; } = new ProjectModel();

    public XmemlImportReport Report { get; set; } = new XmemlImportReport();
}
