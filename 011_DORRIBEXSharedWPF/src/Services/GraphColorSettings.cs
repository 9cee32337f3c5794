/*
 * Keeps per-user graph styling for profile, spectrum, post-processing and line-style plots in four
 * XML files under a folder in the user's Documents, and copies the loaded dictionaries into the
 * static BKColors. InitilizeNewGraphSettings and InitilizeNewFastGraphSettings collect parameter
 * descriptions and drop those already stored, comparing names with "Fast" and "2nd" removed. They
 * give each remaining parameter an initial colour, sort and save the result, then call
 * LoadSettings to read every file back. SaveSettings and SaveSimpleSettings write one edited value
 * into the in-memory dictionary and rewrite that whole file, and the Reset methods clear or
 * regenerate a file and reload. A Loading flag makes saves that arrive while LoadSettings runs do
 * nothing.
 */
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross;
using MvvmCross.Base;
using OxyPlot;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DORRIBEX.Shared.WPF.Services
{
    public class GraphColorSettings : ViewModelBase, IGraphColorSettings
    {
        #region fields     
        private readonly string _appName;
        /// <summary>
        /// Cached full paths, each filled on first read of its matching property and reused after
        /// that.
        /// </summary>
        private string _profileGraphColorsFile;
        private string _spectrumGraphColorsFile;
        private string _postProcessingGraphColorsFile;
        private string _lineStyleFile;
        private IProjectService _projectService;
        private IAppDetails _appDetails;

        /// <summary>
        /// Keyed by AcousticalWeightingType name when generated by GenerateLineStyleFile.
        /// </summary>
        private Dictionary<string, GraphSettings> _lineGraphStyles;
        /// <summary>
        /// Keyed by parameter name with "Fast" and "2nd" removed; set to null when the file exists
        /// but cannot be parsed.
        /// </summary>
        private Dictionary<string, GraphSettingsParameter> _profileGraphColors;
        private Dictionary<string, GraphSettingsParameter> _spectrumGraphColors;
        /// <summary>
        /// Keyed Parameter1 to Parameter10 when generated; GeneratePostProcessingFile never fills
        /// it for the Noise application.
        /// </summary>
        private Dictionary<string, GraphSettings> _postProcessingGraphColors;
        #endregion fields   

        #region properties
        /// <summary>
        /// True only while LoadSettings runs; SaveSettings and SaveSimpleSettings return early
        /// while it is set, and LoadSettings itself refuses to re-enter.
        /// </summary>
        private bool Loading { get; set; }
        public static GraphColorSettings Instance { get; set; }
        public ResxTextProvider ResxTextProvider { get; private set; }
        #endregion properties

        public GraphColorSettings(MvvmCross.Localization.IMvxTextProvider resxTextProvider, IProjectService projectservice, string appName = "Noise Partner")
        {
            _appName = appName;
            // The as cast leaves this property null when the provider passed in is not a
            // ResxTextProvider.
            ResxTextProvider = resxTextProvider as ResxTextProvider;
            _projectService = projectservice;
            // Resolved from the MvvmCross container at construction, so IAppDetails must be
            // registered before this object is created.
            _appDetails = Mvx.IoCProvider.Resolve<IAppDetails>();
            // The static is overwritten on each construction, so the most recently built instance
            // is the one reached through Instance.
            Instance = this;
        }

        #region Properties
        public string AppDataBaseFolder
        {
            get
            {
                // Recomputed on every read, and the folder is created when missing, so the first
                // read of any file path property can create a directory.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), _appName);
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                return folder;
            }
        }

        public string ProfileGraphColorsFile
        {
            get 
            {
                // The path is built once and cached, so a later change of the Documents location
                // is not picked up.
                if (string.IsNullOrEmpty(_profileGraphColorsFile))
                    _profileGraphColorsFile = Path.Combine(AppDataBaseFolder, @"ProfileGraphColors.xml");

                return _profileGraphColorsFile;
            }
        }

        public string SpectrumGraphColorsFile
        {
            get 
            {
                if (string.IsNullOrEmpty(_spectrumGraphColorsFile))
                    _spectrumGraphColorsFile = Path.Combine(AppDataBaseFolder, @"SpectrumGraphColors.xml");

                return _spectrumGraphColorsFile;
            }
        }

        public string PostProcessingGraphColorsFile
        {
            get
            {
                if (string.IsNullOrEmpty(_postProcessingGraphColorsFile))
                    _postProcessingGraphColorsFile = Path.Combine(AppDataBaseFolder, @"PostProcessingGraphColors.xml");

                return _postProcessingGraphColorsFile;
            }
        }
        public string LineStyleFile
        {
            get 
            {
                if (string.IsNullOrEmpty(_lineStyleFile))
                    _lineStyleFile = Path.Combine(AppDataBaseFolder, @"LineStyle.xml");

                return _lineStyleFile;
            }
        }

        public Dictionary<string, GraphSettings> LineGraphStyles
        {
            get { return _lineGraphStyles; }
            set { _lineGraphStyles = value; }
        }

        public Dictionary<string, GraphSettingsParameter> ProfileGraphColors
        {
            get { return _profileGraphColors; }
            set { _profileGraphColors = value; }
        }

        public Dictionary<string, GraphSettingsParameter> SpectrumGraphColors
        {
            get { return _spectrumGraphColors; }
            set { _spectrumGraphColors = value; }
        }

        public Dictionary<string, GraphSettings> PostProcessingGraphColors
        {
            get { return _postProcessingGraphColors; }
            set { _postProcessingGraphColors = value; }
        }


        #endregion Properties

        #region Private Methods

        /// <summary>
        /// Reads a flat file in which each child of the root is one entry: the element name becomes
        /// the key, the DefaultValue attribute is the first GraphSettings argument and the element
        /// text the second. A missing file, a child without a DefaultValue attribute, duplicate
        /// element names or malformed XML all give null rather than an exception, so callers treat
        /// null as no usable file.
        /// </summary>
        private Dictionary<string, GraphSettings> LoadXML(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists)
                {
                    XElement load = XElement.Load(filePath);
                    Dictionary<string, GraphSettings> dictionary = load.Elements().ToDictionary((XElement x) => x.Name.LocalName, (XElement x) => new GraphSettings(x.Attribute("DefaultValue").Value, x.Value));

                    if(dictionary == null)
                        return null;

                    load.DisposeIfDisposable();
                    return dictionary;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Each child of the root must contain both GraphConfigurationSetting and GraphSetting, and
        /// children missing either are skipped. LocalName may be absent, but a missing Type,
        /// Weighting or Name element throws inside the try (Name is needed to build the key). The
        /// whole load then returns null, not a partial dictionary.
        /// </summary>
        private Dictionary<string, GraphSettingsParameter> LoadGraphSettingsParameterXML(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                if(fileInfo.Exists)
                {
                    XDocument load = XDocument.Load(filePath);
                    Dictionary<string, GraphSettingsParameter> dictionary = new Dictionary<string, GraphSettingsParameter>();
                    // Entries are stored with the indexer, so when two children reduce to the same
                    // key, e.g. "LAeqFast" and "LAeq" both to "LAeq", the later one in the file
                    // replaces the earlier.
                    foreach (XElement element in load.Root.Elements())
                    {
                        XElement getConfigSettingsElement = element.Element("GraphConfigurationSetting");
                        XElement getGraphSettingsElement = element.Element("GraphSetting");
                        if (getConfigSettingsElement == null || getGraphSettingsElement == null)
                        {
                            continue;
                        }

                        // Type and Weighting are parsed with ToEnum from the enum text that
                        // SaveGraphSettingsParameterXml writes.
                        GraphParameterConfigurationSettings graphParameterConfigurationSettings = new GraphParameterConfigurationSettings
                        {
                            Name = getConfigSettingsElement.Element("Name")?.Value,
                            LocalName = getConfigSettingsElement.Element("LocalName")?.Value,
                            Type = getConfigSettingsElement.Element("Type").Value.ToEnum<FunctionType>(),
                            Weighting = getConfigSettingsElement.Element("Weighting").Value.ToEnum<AcousticalWeightingType>()
                        };
                        GraphSettings grapnSettings = new GraphSettings
                        {
                            DefaultValue = getGraphSettingsElement.Attribute("DefaultValue")?.Value,
                            Value = getGraphSettingsElement.Value
                        };

                        GraphSettingsParameter parameter = new GraphSettingsParameter
                        {
                            GraphConfigurationSetting = graphParameterConfigurationSettings,
                            GraphSetting = grapnSettings
                        };

                        //The keyname for Fast datas is without 'Fast', to avoid duplication.
                        dictionary[graphParameterConfigurationSettings.Name.Replace("Fast", "").Replace("2nd", "")] = parameter;
                    }

                    load.DisposeIfDisposable();
                    return dictionary;
                }
            }
            catch
            {
                return null;
            }
          
            return null;
        }
        /// <summary>
        /// Writes the layout that LoadGraphSettingsParameterXML reads: a Graph root with one
        /// element per dictionary key. Each holds a GraphConfigurationSetting block (Name,
        /// LocalName, Type, Weighting) and a GraphSetting element whose text is Value and whose
        /// DefaultValue attribute is DefaultValue. Keys become element names, so each must be a
        /// valid XML name.
        /// </summary>
        public void SaveGraphSettingsParameterXml(string filePath, Dictionary<string, GraphSettingsParameter> dict)
        {
            // The tree is built outside the try, so errors while building it, such as a key that
            // is not a valid XML name, reach the caller; only the write itself is guarded.
            XElement xelement = new XElement("Graph",
                from keyValue in dict
                select new XElement(keyValue.Key, new object[]
                {
                    new XElement("GraphConfigurationSetting", new object[]
                    {
                        new XElement("Name", keyValue.Value.GraphConfigurationSetting.Name),
                        new XElement("LocalName", keyValue.Value.GraphConfigurationSetting.LocalName),
                        new XElement("Type", keyValue.Value.GraphConfigurationSetting.Type),
                        new XElement("Weighting", keyValue.Value.GraphConfigurationSetting.Weighting)
                    }),
                    new XElement("GraphSetting", new object[]
                    {
                        keyValue.Value.GraphSetting.Value,
                        new XAttribute("DefaultValue", keyValue.Value.GraphSetting.DefaultValue)
                    })
                })
            );

            // A failed write is swallowed and not reported to the caller.
            try
            {
                xelement.Save(filePath);
            }
            catch { }
            finally
            {
                xelement.DisposeIfDisposable();
            }
        }

        /// <summary>
        /// Flat counterpart of SaveGraphSettingsParameterXml, producing the layout LoadXML reads:
        /// one element per key under Graph, with Value as its text and a DefaultValue attribute.
        /// </summary>
        public void SaveXML(string filePath, Dictionary<string, GraphSettings> dict)
        {
            XElement xelement = new XElement("Graph", from keyValue in dict
           select new XElement(keyValue.Key, new object[]
           {
                        keyValue.Value.Value, new XAttribute("DefaultValue", keyValue.Value.DefaultValue)
           }));

            try
            {
                xelement.Save(filePath);
            }
            catch { }
            finally
            {
                xelement.DisposeIfDisposable();
            }
        }

        /// <summary>
        /// isPP selects the post-processing dictionary, otherwise the line-style one, and only an
        /// existing key is updated; unknown keys are ignored. The post-processing branch copies
        /// only Value, while the line-style branch also copies DefaultValue. The chosen dictionary
        /// is queried without a null check, so it must have been loaded first.
        /// </summary>
        public void SaveSimpleSettings(KeyValuePair<string, GraphSettings> setting, bool isPP)
        {
            if (Loading)
                return;

            if (isPP && PostProcessingGraphColors.ContainsKey(setting.Key))
            {
                PostProcessingGraphColors[setting.Key].Value = setting.Value.Value;
                SaveXML(PostProcessingGraphColorsFile, PostProcessingGraphColors);
            }
            else if (!isPP && LineGraphStyles.ContainsKey(setting.Key))
            {
                LineGraphStyles[setting.Key].DefaultValue = setting.Value.DefaultValue;
                LineGraphStyles[setting.Key].Value = setting.Value.Value;
                SaveXML(LineStyleFile, LineGraphStyles);
            }

        }

        public void SaveSettings(KeyValuePair<string, GraphSettingsParameter> setting, bool IsProfile)
        {
            if (Loading)
                return;

            // The incoming key is reduced the same way stored keys were, so "LAeqFast" updates the
            // entry stored under "LAeq".
            string removeFastKey = setting.Key.Replace("Fast", "").Replace("2nd", "");

            // Only GraphSetting.Value is copied; the stored configuration part is kept, and the
            // whole profile or spectrum file is rewritten.
            if (IsProfile && ProfileGraphColors != null && ProfileGraphColors.ContainsKey(removeFastKey))
            {
                ProfileGraphColors[removeFastKey].GraphSetting.Value = setting.Value.GraphSetting.Value;
                SaveGraphSettingsParameterXml(ProfileGraphColorsFile, ProfileGraphColors);
            }
            else if(!IsProfile && SpectrumGraphColors != null && SpectrumGraphColors.ContainsKey(removeFastKey))
            {
                SpectrumGraphColors[removeFastKey].GraphSetting.Value = setting.Value.GraphSetting.Value;
                SaveGraphSettingsParameterXml(SpectrumGraphColorsFile, SpectrumGraphColors);
            }
        }

        /// <summary>
        /// A dictionary is replaced only when its file exists, so a missing file leaves the
        /// in-memory dictionary as it was. A file that exists but cannot be parsed replaces it with
        /// null. In both cases the current values are then pushed into the static BKColors.
        /// </summary>
        public void LoadSettings()
        {
            if (Loading)
                return;

            try
            {
                Loading = true;

                if (File.Exists(ProfileGraphColorsFile))
                    ProfileGraphColors = LoadGraphSettingsParameterXML(ProfileGraphColorsFile);

                if(File.Exists(SpectrumGraphColorsFile))
                    SpectrumGraphColors = LoadGraphSettingsParameterXML(SpectrumGraphColorsFile);

                if (File.Exists(PostProcessingGraphColorsFile))
                    PostProcessingGraphColors = LoadXML(PostProcessingGraphColorsFile);
                
                if (File.Exists(LineStyleFile))
                    LineGraphStyles = LoadXML(LineStyleFile);

                BKColors.ProfileGraphColors = this.ProfileGraphColors;
                BKColors.SpectrumGraphColors = this.SpectrumGraphColors;
                BKColors.PostProcessingGraphColors = this.PostProcessingGraphColors;
                BKColors.LineGraphStyles = this.LineGraphStyles;
            }
            finally
            {
                // Runs even when a load step throws, so later saves are not blocked.
                Loading = false;
            }
        }

        /// <summary>
        /// Returns the candidates that have no stored entry, comparing names with "Fast" and "2nd"
        /// removed on both sides, and keeps the first candidate met for each reduced name. With
        /// stored key "LAeq" and candidates "LAeq", "LAeqFast" and "LCpeak2nd", only "LCpeak2nd"
        /// remains. When there is no stored collection, the input set itself is returned without
        /// deduplication.
        /// </summary>
        public HashSet<GraphParameterConfigurationSettings> GetNewFilteredBroadBandParameters(HashSet<GraphParameterConfigurationSettings> hashbroadbandbuffer, Dictionary<string, GraphSettingsParameter> profileGraphColorsCollection)
        {
            if (profileGraphColorsCollection == null)
                return hashbroadbandbuffer;

            HashSet<GraphParameterConfigurationSettings> filteredProfiles = new HashSet<GraphParameterConfigurationSettings>(hashbroadbandbuffer
              .Where(c => !profileGraphColorsCollection.Keys.Any(k => k.Replace("Fast", "").Replace("2nd", "") == c.Name.Replace("Fast", "").Replace("2nd", "")))
              .DistinctBy(c => c.Name.Replace("Fast", "").Replace("2nd", "")));

            return filteredProfiles;
        }

        /// <summary>
        /// Same rule as GetNewFilteredBroadBandParameters, applied to the spectrum buffer and the
        /// stored spectrum colours.
        /// </summary>
        public HashSet<GraphParameterConfigurationSettings> GetNewFilteredSpectrumParameters(HashSet<GraphParameterConfigurationSettings> hashspectrumbuffer, Dictionary<string, GraphSettingsParameter> spectrumGraphColorsCollection)
        {
            if (spectrumGraphColorsCollection == null)
                return hashspectrumbuffer;

            HashSet<GraphParameterConfigurationSettings> filteredSpectrumProfiles = new HashSet<GraphParameterConfigurationSettings>(hashspectrumbuffer
              .Where(c => !spectrumGraphColorsCollection.Keys.Any(k => k.Replace("Fast", "").Replace("2nd", "") == c.Name.Replace("Fast", "").Replace("2nd", "")))
              .DistinctBy(c => c.Name.Replace("Fast", "").Replace("2nd", "")));

            return filteredSpectrumProfiles;
        }
        /// <summary>
        /// Gathers parameters from every initialized measurement of the current project. Unlike
        /// InitilizeNewFastGraphSettings, it always goes through CreateSortedCollectionsAndSave and
        /// LoadSettings even when nothing new was found, which also makes sure the line-style and
        /// post-processing files exist.
        /// </summary>
        public void InitilizeNewGraphSettings()
        {
            HashSet<GraphParameterConfigurationSettings> hashbroadbandbuffer = new HashSet<GraphParameterConfigurationSettings>();
            HashSet<GraphParameterConfigurationSettings> hashspectrumbuffer = new HashSet<GraphParameterConfigurationSettings>();
            Dictionary<string, GraphSettingsParameter> profileGraphColorsCollection = new Dictionary<string, GraphSettingsParameter>();
            Dictionary<string, GraphSettingsParameter> spectrumGraphColorsCollection = new Dictionary<string, GraphSettingsParameter>();

            // Filling broadband buffer
            foreach (Measurement measurement in _projectService.CurrentProject.Measurements.Where(m => m.Initialized))
            {
                // && binds tighter than ||, so a parameter is kept either when it is a weather
                // parameter that IsWeatherLineParameter accepts, or when its name contains none of
                // "_upper", "_lower", "$" or "Mov" and it is neither a weather, CIC nor CIC status
                // parameter.
                hashbroadbandbuffer.AddRange(measurement.BroadbandBufferTotal.Where(c =>
                     (GeneralHelper.IsWeatherParameter(c.Key) && GeneralHelper.IsWeatherLineParameter(c.Key.Name))
                     || !c.Key.Name.Contains("_upper")
                     && !c.Key.Name.Contains("_lower")
                     && !c.Key.Name.Contains("$")
                     && !c.Key.Name.Contains("Mov")
                     && !GeneralHelper.IsWeatherParameter(c.Key)
                     && !GeneralHelper.IsCICParameter(c.Key)
                     && !GeneralHelper.IsCICStatusParameter(c.Key)
                     ).Select(c => new GraphParameterConfigurationSettings(c.Key.FunctionType, c.Key.Weighting, c.Key.Name, c.Key.LocalName)));

                // The spectrum buffer is filtered by name only, with no weather or CIC checks.
                hashspectrumbuffer.AddRange(measurement.SpectrumBufferTotal.Where(c =>
                     !c.Key.Name.Contains("_upper")
                     && !c.Key.Name.Contains("_lower")
                     && !c.Key.Name.Contains("$")
                     && !c.Key.Name.Contains("Mov")).Select(c => new GraphParameterConfigurationSettings(c.Key.FunctionType, c.Key.Weighting, c.Key.Name, c.Key.LocalName)));
            }

            // When a file exists but fails to load, the collection becomes null here. The filter
            // then treats everything as new, and CreateSortedCollectionsAndSave starts from an
            // empty collection.
            if (File.Exists(ProfileGraphColorsFile))
                profileGraphColorsCollection = LoadGraphSettingsParameterXML(ProfileGraphColorsFile);

            if(File.Exists(SpectrumGraphColorsFile))
                spectrumGraphColorsCollection = LoadGraphSettingsParameterXML(SpectrumGraphColorsFile);

            var filteredBroadBandBuffer = GetNewFilteredBroadBandParameters(hashbroadbandbuffer, profileGraphColorsCollection);
            var filteredSpectrumBandBuffer = GetNewFilteredSpectrumParameters(hashspectrumbuffer, spectrumGraphColorsCollection);

            CreateSortedCollectionsAndSave(profileGraphColorsCollection, spectrumGraphColorsCollection, filteredBroadBandBuffer, filteredSpectrumBandBuffer);

            LoadSettings();
        }

        /// <summary>
        /// Adds each new parameter under its full name with GraphSettings built from
        /// BKColors.GetInitialBandColor and an empty second argument. Then it re-sorts both
        /// collections with GraphParameterConfigurationSettingsComparer and re-keys every entry by
        /// the name with "Fast" and "2nd" removed before saving.
        /// </summary>
        private void CreateSortedCollectionsAndSave(Dictionary<string, GraphSettingsParameter> profileGraphColorsCollection, Dictionary<string, GraphSettingsParameter> spectrumGraphColorsCollection, HashSet<GraphParameterConfigurationSettings> filteredBroadBandBuffer, HashSet<GraphParameterConfigurationSettings> filteredSpectrumBandBuffer)
        {
            Dictionary<string, GraphSettingsParameter> newDict = new Dictionary<string, GraphSettingsParameter>(); //Profile
            Dictionary<string, GraphSettingsParameter> newSpectrumDict = new Dictionary<string, GraphSettingsParameter>(); //Spectrum
            // A null collection, from a file that exists but could not be read, becomes empty
            // here, so the rewritten file then holds only the new parameters.
            profileGraphColorsCollection = profileGraphColorsCollection ?? new Dictionary<string, GraphSettingsParameter>();
            spectrumGraphColorsCollection = spectrumGraphColorsCollection ?? new Dictionary<string, GraphSettingsParameter>();

            // This is to check  if there is any new graphcolor to be added to the list. If yes, get those graph colors. If no, keep as is.
            if (filteredBroadBandBuffer != null && filteredBroadBandBuffer.Count > 0)
            {
                foreach (GraphParameterConfigurationSettings graphConfigSet in filteredBroadBandBuffer)
                {
                    Color color = BKColors.GetInitialBandColor(graphConfigSet.Name);

                    newDict.Add(graphConfigSet.Name, new GraphSettingsParameter(graphConfigSet, new GraphSettings(color.ToRgbString(), "")));
                }

                profileGraphColorsCollection.AddRange(newDict);
            }

            if (filteredSpectrumBandBuffer != null && filteredSpectrumBandBuffer.Count > 0)
            {
                foreach (GraphParameterConfigurationSettings graphConfigSet in filteredSpectrumBandBuffer)
                {
                    Color color = BKColors.GetInitialBandColor(graphConfigSet.Name);

                    newSpectrumDict.Add(graphConfigSet.Name, new GraphSettingsParameter(graphConfigSet, new GraphSettings(color.ToRgbString(), "")));
                }

                spectrumGraphColorsCollection.AddRange(newSpectrumDict);
            }

            // The line-style and post-processing defaults are written before the profile and
            // spectrum files, whether or not anything new was found.
            GenerateLineStyleFile();
            GeneratePostProcessingFile();

            // Keys switch from strings to the configuration objects for sorting; ToDictionary
            // throws if two entries hold equal configuration objects.
            Dictionary<GraphParameterConfigurationSettings, GraphSettings> keyValues = profileGraphColorsCollection.ToDictionary(c => c.Value.GraphConfigurationSetting, c => c.Value.GraphSetting);
            SortedDictionary<GraphParameterConfigurationSettings, GraphSettings> profSortedDictionary = new SortedDictionary<GraphParameterConfigurationSettings, GraphSettings>(keyValues, new GraphParameterConfigurationSettingsComparer());

            Dictionary<GraphParameterConfigurationSettings, GraphSettings> spectrumKeyValues = spectrumGraphColorsCollection.ToDictionary(c => c.Value.GraphConfigurationSetting, c => c.Value.GraphSetting);
            SortedDictionary<GraphParameterConfigurationSettings, GraphSettings> spectrumSortedDictionary = new SortedDictionary<GraphParameterConfigurationSettings, GraphSettings>(spectrumKeyValues, new GraphParameterConfigurationSettingsComparer());

            // Keys are reduced again here, so a newly added "LAeqFast" is saved under "LAeq",
            // matching the keys the loader produces.
            Dictionary<string, GraphSettingsParameter> profileDictionary = profSortedDictionary.ToDictionary(c => c.Key.Name.Replace("Fast", "").Replace("2nd", ""), c => new GraphSettingsParameter(c.Key, c.Value));
            Dictionary<string, GraphSettingsParameter> spectrumDictionary = spectrumSortedDictionary.ToDictionary(c => c.Key.Name.Replace("Fast", "").Replace("2nd", ""), c => new GraphSettingsParameter(c.Key, c.Value));

            // Files are rewritten only when new parameters were added; otherwise the sorted result
            // is discarded.
            bool IsProfileChanged = filteredBroadBandBuffer.Count > 0;
            bool IsSpectrumChanged = filteredSpectrumBandBuffer.Count > 0;
            SaveProfileAndSpectrumToDisk(profileDictionary, IsProfileChanged, spectrumDictionary, IsSpectrumChanged);
        }

        /// <summary>
        /// Takes the parameter lists directly instead of reading the project's measurements. It
        /// drops only names containing "_upper", "_lower" or "$", with no "Mov", weather or CIC
        /// checks, and writes and reloads only when at least one profile or spectrum parameter is
        /// new.
        /// </summary>
        public void InitilizeNewFastGraphSettings(IEnumerable<ParameterConfiguration> buffer, ICollection<ParameterConfiguration> spectrumBuffer)
        {
            HashSet<GraphParameterConfigurationSettings> hashbroadbandbuffer = new HashSet<GraphParameterConfigurationSettings>();
            HashSet<GraphParameterConfigurationSettings> hashspectrumbuffer = new HashSet<GraphParameterConfigurationSettings>();

            Dictionary<string, GraphSettingsParameter> profileGraphColorsCollection = new Dictionary<string, GraphSettingsParameter>();
            Dictionary<string, GraphSettingsParameter> spectrumGraphColorsCollection = new Dictionary<string, GraphSettingsParameter>();

            hashbroadbandbuffer.AddRange(buffer.Where(c =>
                 !c.Name.Contains("_upper")
                 && !c.Name.Contains("_lower")
                 && !c.Name.Contains("$")
                 ).Select(c => new GraphParameterConfigurationSettings(c.FunctionType, c.Weighting, c.Name, c.LocalName)));

            hashspectrumbuffer.AddRange(spectrumBuffer.Where(c =>
                 !c.Name.Contains("_upper")
                 && !c.Name.Contains("_lower")
                 && !c.Name.Contains("$")
                 ).Select(c => new GraphParameterConfigurationSettings(c.FunctionType, c.Weighting, c.Name, c.LocalName)));

            // As in InitilizeNewGraphSettings, an unreadable file turns the collection into null,
            // which makes every filtered parameter count as new.
            if (File.Exists(ProfileGraphColorsFile))
                profileGraphColorsCollection = LoadGraphSettingsParameterXML(ProfileGraphColorsFile);

            if (File.Exists(SpectrumGraphColorsFile))
                spectrumGraphColorsCollection = LoadGraphSettingsParameterXML(SpectrumGraphColorsFile);

            var filteredBroadBandBuffer = GetNewFilteredBroadBandParameters(hashbroadbandbuffer, profileGraphColorsCollection);
            var filteredSpectrumBandBuffer = GetNewFilteredSpectrumParameters(hashspectrumbuffer, spectrumGraphColorsCollection);

            if (filteredBroadBandBuffer.Count > 0 || filteredSpectrumBandBuffer.Count > 0)
            {
                CreateSortedCollectionsAndSave(profileGraphColorsCollection, spectrumGraphColorsCollection, filteredBroadBandBuffer, filteredSpectrumBandBuffer);

                LoadSettings();
            }
        }
        /// <summary>
        /// A file is rewritten only when its side gained parameters and its dictionary is not
        /// empty, so an unchanged side keeps its file untouched.
        /// </summary>
        private void SaveProfileAndSpectrumToDisk(Dictionary<string, GraphSettingsParameter> profileDictionary, bool IsProfileChanged, Dictionary<string, GraphSettingsParameter> spectrumDictionary, bool IsSpectrumChanged)
        {
            if (profileDictionary !=null && profileDictionary.Count != 0 && IsProfileChanged)
                SaveGraphSettingsParameterXml(ProfileGraphColorsFile, profileDictionary);

            if (spectrumDictionary != null && spectrumDictionary.Count != 0 && IsSpectrumChanged)
                SaveGraphSettingsParameterXml(SpectrumGraphColorsFile, spectrumDictionary);
        }

        public void GenerateLineStyleFile()
        {
            // Defaults are written only when LoadXML returns null, meaning no file or an
            // unreadable one; a readable file is left as is even if some weighting keys are
            // missing.
            var lineGrahStyle = LoadXML(LineStyleFile);
            if(lineGrahStyle == null)
            {
                // Each entry pairs an OxyPlot LineStyle name with a text value; NoHf is the only
                // weighting given "2", all others "1".
                lineGrahStyle = new Dictionary<string, GraphSettings>
                    {
                        { AcousticalWeightingType.NA.ToString(), new GraphSettings(LineStyle.Solid.ToString(),"1") },
                        { AcousticalWeightingType.A.ToString(), new GraphSettings(LineStyle.Solid.ToString(),"1") },
                        { AcousticalWeightingType.Ct.ToString(), new GraphSettings(LineStyle.Dash.ToString(),"1") },
                        { AcousticalWeightingType.Ctat.ToString(), new GraphSettings(LineStyle.DashDot.ToString(),"1") },
                        { AcousticalWeightingType.C.ToString(), new GraphSettings(LineStyle.Solid.ToString(),"1") },
                        { AcousticalWeightingType.Ci.ToString(), new GraphSettings(LineStyle.Solid.ToString(),"1") },
                        { AcousticalWeightingType.NoLf.ToString(), new GraphSettings(LineStyle.Solid.ToString(),"1") },
                        { AcousticalWeightingType.NoHf.ToString(), new GraphSettings(LineStyle.Solid.ToString(),"2")},
                    };
                SaveXML(LineStyleFile, lineGrahStyle);
            }
        }

        public void GeneratePostProcessingFile()
        {
            // The Noise application has no post-processing colours, so no file is created for it and
            // PostProcessingGraphColors stays as it was, normally null.
            if (_appDetails.BkApplication == BkApplication.Noise)
                return;

            // Same pattern as GenerateLineStyleFile: ten fixed entries, Parameter1 to Parameter10,
            // each with an HTML colour code converted to ToRgbString text, written only when no
            // readable file exists.
            var postProcessingGraphStyle = LoadXML(PostProcessingGraphColorsFile);
            if(postProcessingGraphStyle == null)
            {
                postProcessingGraphStyle = new Dictionary<string, GraphSettings>
                    {
                        { "Parameter1", new GraphSettings(ColorTranslator.FromHtml("#b45c1f").ToRgbString(), "") },
                        { "Parameter2", new GraphSettings(ColorTranslator.FromHtml("#ff7f0e").ToRgbString(), "") },
                        { "Parameter3", new GraphSettings(ColorTranslator.FromHtml("#2ca02c").ToRgbString(), "") },
                        { "Parameter4", new GraphSettings(ColorTranslator.FromHtml("#c02324").ToRgbString(), "") },
                        { "Parameter5", new GraphSettings(ColorTranslator.FromHtml("#9467bd").ToRgbString(), "") },
                        { "Parameter6", new GraphSettings(ColorTranslator.FromHtml("#8c564b").ToRgbString(), "") },
                        { "Parameter7", new GraphSettings(ColorTranslator.FromHtml("#e377c2").ToRgbString(), "") },
                        { "Parameter8", new GraphSettings(ColorTranslator.FromHtml("#7f7f7f").ToRgbString(), "") },
                        { "Parameter9", new GraphSettings(ColorTranslator.FromHtml("#bcbd22").ToRgbString(), "") },
                        { "Parameter10", new GraphSettings(ColorTranslator.FromHtml("#17becf").ToRgbString(), "") },
                    };
                SaveXML(PostProcessingGraphColorsFile, postProcessingGraphStyle);
            }
        }

        /// <summary>
        /// Reads the file rather than the in-memory ProfileGraphColors and empties each
        /// GraphSetting.Value, keeping DefaultValue and the configuration part. It then saves and
        /// reloads so BKColors sees the change, and does nothing if the file is missing or
        /// unreadable.
        /// </summary>
        public void ResetProfileGraphColors()
        {
            Dictionary<string, GraphSettingsParameter> profileGraphColorsCollection = LoadGraphSettingsParameterXML(ProfileGraphColorsFile);
            if (profileGraphColorsCollection == null)
                return;

            foreach(var item in profileGraphColorsCollection)
            {
                item.Value.GraphSetting.Value = "";
            }

            SaveGraphSettingsParameterXml(ProfileGraphColorsFile, profileGraphColorsCollection);
            LoadSettings();
        }
        /// <summary>
        /// Spectrum counterpart of ResetProfileGraphColors, with the same steps and the same early
        /// return on a missing or unreadable file.
        /// </summary>
        public void ResetSpectrumGraphColors()
        {
            Dictionary<string, GraphSettingsParameter> spectrumGraphColorsCollection = LoadGraphSettingsParameterXML(SpectrumGraphColorsFile);
            if (spectrumGraphColorsCollection == null)
                return;

            foreach (var item in spectrumGraphColorsCollection)
            {
                item.Value.GraphSetting.Value = "";
            }

            SaveGraphSettingsParameterXml(SpectrumGraphColorsFile, spectrumGraphColorsCollection);
            LoadSettings();
        }
        /// <summary>
        /// Deleting and regenerating restores the ten default entries. For the Noise application no
        /// file is regenerated, and because LoadSettings skips missing files,
        /// PostProcessingGraphColors keeps its in-memory value.
        /// </summary>
        public void ResetPostProcessingGraphColors()
        {
            File.Delete(PostProcessingGraphColorsFile);
            GeneratePostProcessingFile();
            LoadSettings();
        }
        /// <summary>
        /// Deleting first forces GenerateLineStyleFile to write its defaults, which LoadSettings
        /// then reads back into LineGraphStyles and BKColors.
        /// </summary>
        public void ResetLineGraphStyles()
        {
            File.Delete(LineStyleFile);
            GenerateLineStyleFile();
            LoadSettings();
        }

        #endregion Private Methods
    }
}
