/*
 * Keeps three named collections in memory (motion presets, effect presets and effects packages),
 * loads them lazily from JSON files in two storage directories, and writes each change back to
 * disk. The first read of a collection property, or the first change, runs EnsureInitialized. That
 * call moves or merges a legacy presets file, loads presets and packages from disk, and then adds
 * each built-in default motion preset whose name is not yet taken. Names are matched ignoring
 * case, so each collection holds at most one entry per name. Motion and effect presets are each
 * stored as one whole-list file, while each package gets its own file, and disk errors are logged
 * or swallowed rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WelvoVan.Models;
using q;

namespace WelvoVan.Services
{
    /// <summary>
    /// Every public member calls EnsureInitialized before using the lists. Save, SaveEffectPreset
    /// and SavePackage first return early on a null argument or a blank name, so those calls never
    /// trigger loading.
    /// </summary>
    public class TransformationPresetService : ITransformationPresetService
    {
        /// <summary>
        /// Once initialized, this list also holds the built-in defaults, so SaveToDisk writes them
        /// into the motion file along with the user's presets.
        /// </summary>
        private List<TransformationPreset> _presets = new List<TransformationPreset>();
        /// <summary>
        /// Effect presets are always written back as a whole list by SaveEffectPresetsToDisk.
        /// </summary>
        private List<EffectPreset> _effectPresets = new List<EffectPreset>();
        /// <summary>
        /// Unlike the two preset lists, each package is stored in its own file.
        /// </summary>
        private List<EffectsPackage> _packages = new List<EffectsPackage>();
        /// <summary>
        /// Set at the start of EnsureInitialized, so loading runs at most once per instance, even
        /// if a step fails partway through.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Shared by every read and write. Case-insensitive property names let files with
        /// differently cased keys still deserialize, and indented output keeps the files readable.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>A preset name: not blank; letters, numbers, spaces, - and _ only.</summary>
        public static bool IsValidName(string name) =>
            !string.IsNullOrWhiteSpace(name) && name.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_');

        /// <summary>
        /// These paths are read from FLEXStorageService on every access rather than cached, so they
        /// follow whatever it returns at that moment.
        /// </summary>
        private static string PresetsDirectory => FLEXStorageService.PresetsDirectory;
        private static string PackagesDirectory => FLEXStorageService.PackagesDirectory;
        /// <summary>
        /// This file is the whole-list motion file. The same file name is used for the legacy file
        /// in MigrateLegacyDocumentsPresets, and LoadPresetsFromDisk routes this file by its exact
        /// name.
        /// </summary>
        private static string MotionPresetsFilePath => Path.Combine(PresetsDirectory, ahb.aaah());
        /// <summary>
        /// This file is the whole-list effect file, which LoadPresetsFromDisk also routes by its
        /// exact name.
        /// </summary>
        private static string EffectPresetsFilePath => Path.Combine(PresetsDirectory, ahb.adjs());

        /// <summary>
        /// Raised after a motion preset is saved, deleted or renamed, even when the file write
        /// failed, because SaveToDisk logs errors instead of throwing.
        /// </summary>
        public event Action? Changed;
        /// <summary>
        /// Raised only for changes to the effect-preset list.
        /// </summary>
        public event Action? EffectPresetsChanged;
        /// <summary>
        /// Raised for package changes; RenamePackage can raise it twice when it removes a
        /// conflicting package.
        /// </summary>
        public event Action? PackagesChanged;

        /// <summary>
        /// Returns the live internal list behind a read-only interface, so a caller holding it sees
        /// later changes without reading the property again.
        /// </summary>
        public IReadOnlyList<TransformationPreset> Presets
        {
            get
            {
                // The first access to any of the three properties loads all of them.
                EnsureInitialized();
                return _presets;
            }
        }

        public IReadOnlyList<EffectPreset> EffectPresets
        {
            get
            {
                EnsureInitialized();
                return _effectPresets;
            }
        }

        public IReadOnlyList<EffectsPackage> Packages
        {
            get
            {
                EnsureInitialized();
                return _packages;
            }
        }

        /// <summary>
        /// The order matters. The migration must run before LoadPresetsFromDisk so that a moved or
        /// merged legacy file is read in the same pass. The flag is set first so that no step here
        /// repeats on a later call.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            MigrateLegacyDocumentsPresets();
            LoadPresetsFromDisk();
            LoadPackagesFromDisk();
        }

        /// <summary>
        /// Handles a presets file left in a subfolder of the application-data folder. If the new
        /// motion file does not exist yet, the legacy file is simply moved there. Otherwise both
        /// files are read, and each legacy preset whose name is absent from the current file
        /// (ignoring case) is appended, so current entries win. Example: current [Zoom] and legacy
        /// [zoom, Pan] give [Zoom, Pan].
        /// </summary>
        private void MigrateLegacyDocumentsPresets()
        {
            try
            {
                string legacyPresetsFile = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    ahb.vnu(),
                    ahb.aaah());
                if (!File.Exists(legacyPresetsFile))
                {
                    return;
                }

                // The target directory must exist before File.Move or the merged write below.
                FLEXStorageService.EnsureDirectory(PresetsDirectory);
                string targetMotionFile = MotionPresetsFilePath;
                if (!File.Exists(targetMotionFile))
                {
                    File.Move(legacyPresetsFile, targetMotionFile);
                    return;
                }

                // Any failure in the merge is swallowed before File.Delete runs. An unreadable
                // legacy file therefore stays in place, and the merge is tried again on the next
                // initialization.
                try
                {
                    List<TransformationPreset>? legacyPresets = JsonSerializer.Deserialize<List<TransformationPreset>>(File.ReadAllText(legacyPresetsFile), JsonOptions);
                    List<TransformationPreset> currentPresets = JsonSerializer.Deserialize<List<TransformationPreset>>(File.ReadAllText(targetMotionFile), JsonOptions) ?? new List<TransformationPreset>();
                    // A legacy file that parses to JSON null leaves the current file untouched,
                    // but it is still deleted below.
                    if (legacyPresets is not null)
                    {
                        foreach (TransformationPreset legacyPreset in legacyPresets)
                        {
                            if (!currentPresets.Any(p => string.Equals(p.Name, legacyPreset.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                currentPresets.Add(legacyPreset);
                            }
                        }

                        File.WriteAllText(targetMotionFile, JsonSerializer.Serialize(currentPresets, JsonOptions));
                    }

                    File.Delete(legacyPresetsFile);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                // Failures in the outer steps, such as creating the directory or moving the file,
                // are logged, and initialization goes on to load whatever is on disk.
                AppLogger.LogError(ahb.adjt(), ahb.wad(), ex);
            }
        }

        /// <summary>
        /// Rebuilds both preset lists from each top-level file in the presets directory that ends
        /// in one of two accepted extensions. The two whole-list files are routed by exact file
        /// name; any other file is routed by the shape of its JSON. Within each list, the first
        /// preset loaded under a name wins, so the result depends on the order Directory.GetFiles
        /// returns, which is not guaranteed.
        /// </summary>
        private void LoadPresetsFromDisk()
        {
            _presets.Clear();
            _effectPresets.Clear();
            try
            {
                // With no directory there is nothing to read, so only the defaults are loaded. The
                // finally block runs LoadDefaultPresetsToMemory again on this path, and its name
                // check means that second pass adds nothing.
                if (!Directory.Exists(PresetsDirectory))
                {
                    LoadDefaultPresetsToMemory();
                    return;
                }

                List<string> files = Directory.GetFiles(PresetsDirectory, ahb.aaau(), SearchOption.TopDirectoryOnly)
                    .Where(file => file.EndsWith(ahb.vqp(), StringComparison.OrdinalIgnoreCase) ||
                                   file.EndsWith(ahb.adzb(), StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Each file has its own try block, so one unreadable or malformed file is skipped
                // without stopping the rest.
                foreach (string file in files)
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        // Blank files are skipped quietly, since JsonDocument.Parse would throw on
                        // them.
                        if (string.IsNullOrWhiteSpace(json))
                        {
                            continue;
                        }

                        string fileName = Path.GetFileName(file);
                        // The motion file is always read as a list of TransformationPreset
                        // regardless of its contents, and entries with blank names are dropped.
                        if (string.Equals(fileName, ahb.aaah(), StringComparison.OrdinalIgnoreCase))
                        {
                            List<TransformationPreset>? p = JsonSerializer.Deserialize<List<TransformationPreset>>(json, JsonOptions);
                            if (p is not null)
                            {
                                foreach (TransformationPreset preset in p.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
                                {
                                    if (!_presets.Any(existing => string.Equals(existing.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        _presets.Add(preset);
                                    }
                                }
                            }

                            continue;
                        }

                        // The effect file is likewise always read as a list of EffectPreset.
                        if (string.Equals(fileName, ahb.adjs(), StringComparison.OrdinalIgnoreCase))
                        {
                            List<EffectPreset>? p = JsonSerializer.Deserialize<List<EffectPreset>>(json, JsonOptions);
                            if (p is not null)
                            {
                                foreach (EffectPreset preset in p.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
                                {
                                    if (!_effectPresets.Any(existing => string.Equals(existing.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        _effectPresets.Add(preset);
                                    }
                                }
                            }

                            continue;
                        }

                        using JsonDocument document = JsonDocument.Parse(json);
                        // Any other file is classified by shape. The presence of the property
                        // named by ahb.adju() marks effect presets, and everything else is read as
                        // motion presets. TryGetProperty matches that name case-sensitively,
                        // unlike the case-insensitive deserialization that follows.
                        JsonElement root = document.RootElement;
                        if (root.ValueKind == JsonValueKind.Array)
                        {
                            // Only the first array element is inspected to classify the whole
                            // array. For an empty array, FirstOrDefault yields a default
                            // JsonElement whose ValueKind is Undefined, so the array falls to the
                            // motion branch and adds nothing.
                            JsonElement? firstObject = root.EnumerateArray().FirstOrDefault();
                            if (firstObject?.ValueKind == JsonValueKind.Object && firstObject.Value.TryGetProperty(ahb.adju(), out _))
                            {
                                List<EffectPreset>? p = JsonSerializer.Deserialize<List<EffectPreset>>(json, JsonOptions);
                                if (p is not null)
                                {
                                    foreach (EffectPreset preset in p.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
                                    {
                                        if (!_effectPresets.Any(existing => string.Equals(existing.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            _effectPresets.Add(preset);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                List<TransformationPreset>? p = JsonSerializer.Deserialize<List<TransformationPreset>>(json, JsonOptions);
                                if (p is not null)
                                {
                                    foreach (TransformationPreset preset in p.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
                                    {
                                        if (!_presets.Any(existing => string.Equals(existing.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            _presets.Add(preset);
                                        }
                                    }
                                }
                            }
                        }
                        else if (root.ValueKind == JsonValueKind.Object)
                        {
                            // A single JSON object holds one preset, and it is classified by the
                            // same property test as arrays.
                            if (root.TryGetProperty(ahb.adju(), out _))
                            {
                                EffectPreset? p = JsonSerializer.Deserialize<EffectPreset>(json, JsonOptions);
                                if (p is not null &&
                                    !string.IsNullOrWhiteSpace(p.Name) &&
                                    !_effectPresets.Any(existing => string.Equals(existing.Name, p.Name, StringComparison.OrdinalIgnoreCase)))
                                {
                                    _effectPresets.Add(p);
                                }
                            }
                            else
                            {
                                TransformationPreset? p = JsonSerializer.Deserialize<TransformationPreset>(json, JsonOptions);
                                if (p is not null &&
                                    !string.IsNullOrWhiteSpace(p.Name) &&
                                    !_presets.Any(existing => string.Equals(existing.Name, p.Name, StringComparison.OrdinalIgnoreCase)))
                                {
                                    _presets.Add(p);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Directory-level failures are logged. The finally block still adds the defaults,
                // so they are present even then.
                AppLogger.LogError(ahb.adjv(), ahb.wad(), ex);
            }
            finally
            {
                LoadDefaultPresetsToMemory();
            }
        }

        /// <summary>
        /// Adds each built-in default only when no loaded preset has its name (ignoring case). A
        /// user preset saved under a default's name therefore replaces that default, and the
        /// defaults land at the end of the list after the loaded presets. For the same reason, a
        /// default removed with Delete comes back on the next load.
        /// </summary>
        private void LoadDefaultPresetsToMemory()
        {
            foreach (TransformationPreset preset in BuildDefaultPresets())
            {
                if (!_presets.Any(existing => string.Equals(existing.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    _presets.Add(preset);
                }
            }
        }

        /// <summary>
        /// Builds new instances on each call, so the defaults placed in _presets are separate
        /// objects that Save or Rename can change without affecting later calls. In every preset,
        /// the first key is at time fraction 0 and the last at 1. Any property not passed to Key
        /// takes that method's default value.
        /// </summary>
        private static List<TransformationPreset> BuildDefaultPresets()
        {
            return new List<TransformationPreset>
            {
                new TransformationPreset
                {
                    // The first preset shows the pattern: scale 1 at fraction 0 to scale 1.25 at
                    // fraction 1. Names and easing strings come from ahb members and are used as
                    // given.
                    Name = ahb.adjw(),
                    Keys = { Key(0, easing: ahb.uov()), Key(1, scale: 1.25, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adjx(),
                    Keys = { Key(0, scale: 1.25, easing: ahb.uov()), Key(1, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adjy(),
                    Keys = { Key(0, positionX: 200, scale: 1.15, easing: ahb.uov()), Key(1, positionX: -200, scale: 1.15, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adjz(),
                    Keys = { Key(0, positionX: -200, scale: 1.15, easing: ahb.uov()), Key(1, positionX: 200, scale: 1.15, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adka(),
                    Keys = { Key(0, positionY: 150, scale: 1.15, easing: ahb.uov()), Key(1, positionY: -150, scale: 1.15, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkb(),
                    Keys = { Key(0, positionY: -150, scale: 1.15, easing: ahb.uov()), Key(1, positionY: 150, scale: 1.15, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkc(),
                    Keys = { Key(0, positionX: -1920, scale: 1, easing: ahb.adkd()), Key(0.25, easing: ahb.uov()), Key(1, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adke(),
                    Keys = { Key(0, positionX: 1920, scale: 1, easing: ahb.adkd()), Key(0.25, easing: ahb.uov()), Key(1, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkf(),
                    Keys = { Key(0, positionY: -1080, scale: 1, easing: ahb.adkd()), Key(0.25, easing: ahb.uov()), Key(1, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkg(),
                    Keys = { Key(0, positionY: 1080, scale: 1, easing: ahb.adkd()), Key(0.25, easing: ahb.uov()), Key(1, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkh(),
                    Keys = { Key(0, easing: ahb.uov()), Key(0.75, easing: ahb.adki()), Key(1, positionX: -1920, easing: ahb.adki()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkj(),
                    Keys = { Key(0, easing: ahb.uov()), Key(0.75, easing: ahb.adki()), Key(1, positionX: 1920, easing: ahb.adki()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkk(),
                    Keys = { Key(0, easing: ahb.uov()), Key(0.75, easing: ahb.adki()), Key(1, positionY: -1080, easing: ahb.adki()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkl(),
                    Keys = { Key(0, easing: ahb.uov()), Key(0.75, easing: ahb.adki()), Key(1, positionY: 1080, easing: ahb.adki()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkm(),
                    Keys = { Key(0, scale: 0.05, easing: ahb.adkn()), Key(0.25, easing: ahb.uov()), Key(1, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adko(),
                    Keys = { Key(0, scale: 0.1, rotation: -360, easing: ahb.adkd()), Key(0.3, easing: ahb.uov()), Key(1, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkp(),
                    Keys = { Key(0, scale: 0.1, rotation: 360, easing: ahb.adkd()), Key(0.3, easing: ahb.uov()), Key(1, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.vxd(),
                    Keys = { Key(0, easing: ahb.uov()), Key(0.85, easing: ahb.adki()), Key(1, positionX: -1920, easing: ahb.adki()) }
                },
                new TransformationPreset
                {
                    Name = ahb.vxf(),
                    Keys = { Key(0, easing: ahb.uov()), Key(0.85, easing: ahb.adki()), Key(1, positionX: 1920, easing: ahb.adki()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkq(),
                    Keys = { Key(0, scale: 0.8, rotationY: 90, easing: ahb.adkd()), Key(0.25, easing: ahb.uov()), Key(1, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkr(),
                    Keys = { Key(0, scale: 0.8, rotationX: 90, easing: ahb.adkd()), Key(0.25, easing: ahb.uov()), Key(1, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adks(),
                    Keys = { Key(0, scale: 1.05, easing: ahb.uov()), Key(0.25, positionX: 12, positionY: -8, scale: 1.05, rotation: 0.4, easing: ahb.uov()), Key(0.5, positionX: -10, positionY: 10, scale: 1.05, rotation: -0.3, easing: ahb.uov()), Key(0.75, positionX: 8, positionY: 6, scale: 1.05, rotation: 0.2, easing: ahb.uov()), Key(1, scale: 1.05, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adkt(),
                    Keys = { Key(0, easing: ahb.uov()), Key(0.12, scale: 1.35, easing: ahb.adkn()), Key(1, scale: 1.35, easing: ahb.uov()) }
                },
                new TransformationPreset
                {
                    Name = ahb.adku(),
                    Keys = { Key(0, positionX: -1920, positionY: 1080, scale: 1, easing: ahb.adkd()), Key(0.25, easing: ahb.uov()), Key(1, easing: ahb.uov()) }
                }
            };
        }

        /// <summary>
        /// Builds one keyframe. Omitted arguments default to offsets and rotations of 0, scale 1
        /// and the easing string "Smooth". Example: Key(1) is a key at time fraction 1 with only
        /// those defaults. The method is internal and static, so callers need no service instance.
        /// </summary>
        internal static TransformationPresetKey Key(double timeFraction, double positionX = 0, double positionY = 0, double scale = 1, double rotation = 0, double rotationX = 0, double rotationY = 0, string easing = "Smooth")
        {
            return new TransformationPresetKey
            {
                TimeFraction = timeFraction,
                PositionX = positionX,
                PositionY = positionY,
                Scale = scale,
                Rotation = rotation,
                RotationX = rotationX,
                RotationY = rotationY,
                Easing = easing
            };
        }

        /// <summary>
        /// Rebuilds the package list from top-level files in the packages directory that match
        /// either of two extensions, with each file holding one package object. A missing directory
        /// leaves the list empty, since packages have no defaults. Among files with the same
        /// package name (ignoring case), the first one read wins.
        /// </summary>
        private void LoadPackagesFromDisk()
        {
            _packages.Clear();
            try
            {
                if (!Directory.Exists(PackagesDirectory))
                {
                    return;
                }

                List<string> files = Directory.GetFiles(PackagesDirectory, ahb.aaau(), SearchOption.TopDirectoryOnly)
                    .Where(file => file.EndsWith(ahb.adla(), StringComparison.OrdinalIgnoreCase) ||
                                   file.EndsWith(ahb.vqp(), StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (string file in files)
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        if (string.IsNullOrWhiteSpace(json))
                        {
                            continue;
                        }

                        // A file that does not contain a package object throws here, and the catch
                        // below skips it.
                        EffectsPackage? package = JsonSerializer.Deserialize<EffectsPackage>(json, JsonOptions);
                        if (package is not null &&
                            !string.IsNullOrWhiteSpace(package.Name) &&
                            !_packages.Any(existing => string.Equals(existing.Name, package.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            _packages.Add(package);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ahb.adkv(), ahb.adkw(), ex);
            }
        }

        /// <summary>
        /// Inserts or replaces a preset by name, ignoring case. The name is first trimmed on the
        /// caller's own object. An existing match is replaced at its current index, so list order
        /// is kept; otherwise the preset is appended. Example: saving " zoom " when "Zoom" exists
        /// replaces that entry, and the stored name becomes "zoom". The whole list is then
        /// rewritten and Changed is raised.
        /// </summary>
        public void Save(TransformationPreset preset)
        {
            if (preset is null || string.IsNullOrWhiteSpace(preset.Name))
            {
                return;
            }

            EnsureInitialized();
            preset.Name = preset.Name.Trim();
            int existingIndex = _presets.FindIndex(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                _presets[existingIndex] = preset;
            }
            else
            {
                _presets.Add(preset);
            }

            SaveToDisk();
            Changed?.Invoke();
        }

        /// <summary>
        /// Removes the first entry matching name (ignoring case) and rewrites the motion file. It
        /// then deletes a standalone file named from the sanitized name, since the loader reads
        /// every such file and would otherwise bring the preset back. Unlike in Save, name is not
        /// trimmed here. A blank or unknown name returns false without raising Changed.
        /// </summary>
        public bool Delete(string name)
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            int index = _presets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }

            _presets.RemoveAt(index);
            SaveToDisk();

            // A failure to delete the standalone file is ignored; the in-memory removal and the
            // list rewrite have already happened.
            try
            {
                string fileName = Sanitize(name);
                string filePath = Path.Combine(PresetsDirectory, fileName + ahb.vqp());
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }

            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Renames in place, keeping the list position. The new name is trimmed but oldName is not.
        /// A result identical to oldName under ordinal comparison returns true without saving or
        /// raising Changed. A case-only change such as "zoom" to "Zoom" finds the same entry as the
        /// conflict, so nothing is removed. Any other preset already using the new name is
        /// discarded.
        /// </summary>
        public bool Rename(string oldName, string newName)
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
            {
                return false;
            }

            string trimmedNewName = newName.Trim();
            int index = _presets.FindIndex(p => string.Equals(p.Name, oldName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }

            if (string.Equals(trimmedNewName, oldName, StringComparison.Ordinal))
            {
                return true;
            }

            int conflictIndex = _presets.FindIndex(p => string.Equals(p.Name, trimmedNewName, StringComparison.OrdinalIgnoreCase));
            if (conflictIndex >= 0 && conflictIndex != index)
            {
                _presets.RemoveAt(conflictIndex);
            }

            // Removing an earlier entry shifts the renamed one down by one. Example: in [A, B, C],
            // renaming C to "a" gives index 2 and conflict 0; after A is removed, C sits at 1.
            if (conflictIndex >= 0 && conflictIndex < index)
            {
                index--;
            }

            _presets[index].Name = trimmedNewName;
            SaveToDisk();
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Rewrites the whole motion file from _presets, including the defaults. Errors are logged,
        /// not thrown, so callers go on to raise Changed even when the write failed.
        /// </summary>
        private void SaveToDisk()
        {
            try
            {
                FLEXStorageService.EnsureDirectory(PresetsDirectory);
                File.WriteAllText(MotionPresetsFilePath, JsonSerializer.Serialize(_presets, JsonOptions));
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ahb.adkx(), ahb.wad(), ex);
            }
        }

        /// <summary>
        /// Applies the same insert-or-replace rules as Save, using the effect-preset list, its file
        /// and its event.
        /// </summary>
        public void SaveEffectPreset(EffectPreset preset)
        {
            if (preset is null || string.IsNullOrWhiteSpace(preset.Name))
            {
                return;
            }

            EnsureInitialized();
            preset.Name = preset.Name.Trim();
            int existingIndex = _effectPresets.FindIndex(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                _effectPresets[existingIndex] = preset;
            }
            else
            {
                _effectPresets.Add(preset);
            }

            SaveEffectPresetsToDisk();
            EffectPresetsChanged?.Invoke();
        }

        /// <summary>
        /// Works like Delete. The standalone file it removes has an extra prefix from ahb.adky()
        /// before the sanitized name.
        /// </summary>
        public bool DeleteEffectPreset(string name)
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            int index = _effectPresets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }

            _effectPresets.RemoveAt(index);
            SaveEffectPresetsToDisk();

            try
            {
                string fileName = Sanitize(name);
                string filePath = Path.Combine(PresetsDirectory, ahb.adky() + fileName + ahb.vqp());
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }

            EffectPresetsChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Applies the same rules as Rename to effect presets, including the no-op for an identical
        /// name and the removal of a conflicting entry.
        /// </summary>
        public bool RenameEffectPreset(string oldName, string newName)
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
            {
                return false;
            }

            string trimmedNewName = newName.Trim();
            int index = _effectPresets.FindIndex(p => string.Equals(p.Name, oldName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }

            if (string.Equals(trimmedNewName, oldName, StringComparison.Ordinal))
            {
                return true;
            }

            int conflictIndex = _effectPresets.FindIndex(p => string.Equals(p.Name, trimmedNewName, StringComparison.OrdinalIgnoreCase));
            if (conflictIndex >= 0 && conflictIndex != index)
            {
                _effectPresets.RemoveAt(conflictIndex);
            }

            // Worked the same way as in Rename: a conflict removed before the renamed entry moves
            // that entry down by one.
            if (conflictIndex >= 0 && conflictIndex < index)
            {
                index--;
            }

            _effectPresets[index].Name = trimmedNewName;
            SaveEffectPresetsToDisk();
            EffectPresetsChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Rewrites the whole effect file; errors are logged and not thrown.
        /// </summary>
        private void SaveEffectPresetsToDisk()
        {
            try
            {
                FLEXStorageService.EnsureDirectory(PresetsDirectory);
                File.WriteAllText(EffectPresetsFilePath, JsonSerializer.Serialize(_effectPresets, JsonOptions));
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ahb.adkz(), ahb.wad(), ex);
            }
        }

        /// <summary>
        /// Inserts or replaces like Save, but writes only this package, to its own file named from
        /// its sanitized name plus the package extension, rather than rewriting a list.
        /// PackagesChanged is raised even if that write failed and was logged.
        /// </summary>
        public void SavePackage(EffectsPackage package)
        {
            if (package is null || string.IsNullOrWhiteSpace(package.Name))
            {
                return;
            }

            EnsureInitialized();
            package.Name = package.Name.Trim();
            int existingIndex = _packages.FindIndex(p => string.Equals(p.Name, package.Name, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                _packages[existingIndex] = package;
            }
            else
            {
                _packages.Add(package);
            }

            try
            {
                FLEXStorageService.EnsureDirectory(PackagesDirectory);
                string fileName = Sanitize(package.Name) + ahb.adla();
                string filePath = Path.Combine(PackagesDirectory, fileName);
                File.WriteAllText(filePath, JsonSerializer.Serialize(package, JsonOptions));
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ahb.adlb(), ahb.adkw(), ex);
            }

            PackagesChanged?.Invoke();
        }

        /// <summary>
        /// Removes the entry ignoring case. It deletes both the file with the current extension and
        /// the one with the other extension that LoadPackagesFromDisk also accepts, so neither file
        /// can restore the package on the next load. A blank or unknown name returns false.
        /// </summary>
        public bool DeletePackage(string name)
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            int index = _packages.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }

            _packages.RemoveAt(index);
            try
            {
                string fileName = Sanitize(name);
                string filePath = Path.Combine(PackagesDirectory, fileName + ahb.adla());
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                string legacyFilePath = Path.Combine(PackagesDirectory, fileName + ahb.vqp());
                if (File.Exists(legacyFilePath))
                {
                    File.Delete(legacyFilePath);
                }
            }
            catch
            {
            }

            PackagesChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// A conflicting package under the new name is removed through DeletePackage, which also
        /// deletes its files and raises PackagesChanged on its own. The index is then looked up
        /// again by oldName, because the removal may have shifted it. The identical-name check
        /// returns true early without any file work.
        /// </summary>
        public bool RenamePackage(string oldName, string newName)
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
            {
                return false;
            }

            string trimmedNewName = newName.Trim();
            int index = _packages.FindIndex(p => string.Equals(p.Name, oldName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }

            if (string.Equals(trimmedNewName, oldName, StringComparison.Ordinal))
            {
                return true;
            }

            int conflictIndex = _packages.FindIndex(p => string.Equals(p.Name, trimmedNewName, StringComparison.OrdinalIgnoreCase));
            if (conflictIndex >= 0 && conflictIndex != index)
            {
                DeletePackage(trimmedNewName);
                index = _packages.FindIndex(p => string.Equals(p.Name, oldName, StringComparison.OrdinalIgnoreCase));
            }

            EffectsPackage package = _packages[index];
            // The old file name is computed before the name changes. The old file is then deleted
            // and the package is written under the new name. Errors here are swallowed, so the
            // in-memory rename stands even if the files were not updated.
            string oldSanitizedName = Sanitize(oldName);
            package.Name = trimmedNewName;

            try
            {
                string oldFilePath = Path.Combine(PackagesDirectory, oldSanitizedName + ahb.adla());
                if (File.Exists(oldFilePath))
                {
                    File.Delete(oldFilePath);
                }

                string filePath = Path.Combine(PackagesDirectory, Sanitize(trimmedNewName) + ahb.adla());
                File.WriteAllText(filePath, JsonSerializer.Serialize(package, JsonOptions));
            }
            catch
            {
            }

            PackagesChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars reports for the current
        /// platform with an underscore. Example: "Intro/Outro" becomes "Intro_Outro". Other
        /// characters and the length stay the same. Callers pass only non-blank names, because a
        /// null value would throw.
        /// </summary>
        private static string Sanitize(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
