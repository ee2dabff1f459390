/*
 * Builds Merlin linkage-analysis input files (.ped, .map, .dat and a .bat command line) from a
 * GenomeStudio project's genotype table, a tab-delimited pedigree file, an optional trait file and
 * a genetic distance file. MerlinInputReportProperties loads its defaults from the plugin DLL's
 * config file and exposes them for editing. GenerateReport parses the pedigree, checks that at
 * least one included sample appears in it, loads traits and genetic distances into dictionaries,
 * and then writes each output file into the project directory. The ped, map and dat writers walk
 * the included SNP rows in the same table order, so the marker columns line up across files. Map
 * positions in centimorgans come from linear interpolation over per-chromosome probe lists sorted
 * with ProbeInfo.CompareTo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using Illumina.GenomeStudio.Reports;

namespace MerlinInputReport
{
    /// <summary>
    /// Holds the report's settings: defaults are read once from the plugin's config file in the
    /// constructor, and the property grid can then edit the browsable ones before the report runs.
    /// </summary>
    public class MerlinInputReportProperties
    {
        /// <summary>
        /// Empty strings and false are the values kept when the matching config entry is empty.
        /// </summary>
        private string pedigreeFile = string.Empty;
        private string traitDataFile = string.Empty;
        private string geneticDistanceFileName = string.Empty;
        private bool useProbandIDs;
        private bool useTabDelimited;
        private bool notifyAboutMissingSamples;
        /// <summary>
        /// File name of the plugin assembly whose .config file supplies the defaults.
        /// </summary>
        protected string dllFile = "MerlinInputReport.dll";
        /// <summary>
        /// Plugin folder under the application startup path; it is also the directory that
        /// GenerateReport combines with GeneticDistanceFileName.
        /// </summary>
        public string configPath;
        private KeyValueConfigurationCollection appSettings;
        private Configuration config;

        /// <summary>
        /// Static, so CustomFileNameEditor can read it without an instance; GenerateReport
        /// overwrites it with the project directory on every run.
        /// </summary>
        public static string defaultPedigreePath = string.Empty;

        /// <summary>
        /// Throws when the DLL is not found in the plugin folder, so constructing MerlinInputReport
        /// fails as well.
        /// </summary>
        public MerlinInputReportProperties()
        {
            this.configPath = Path.Combine(Application.StartupPath, "Modules\\BSGT\\ReportPlugins\\MerlinInputReport");
            string fileName = Path.Combine(this.configPath, this.dllFile);
            if (File.Exists(fileName))
            {
                // OpenExeConfiguration given an assembly path loads the file of that path plus
                // ".config".
                this.config = ConfigurationManager.OpenExeConfiguration(fileName);
                this.appSettings = this.config.AppSettings.Settings;
                SetProperties();
                return;
            }
            throw new Exception("Missing config file: " + fileName);
        }

        /// <summary>
        /// Copies each non-empty appSettings value into its field and leaves empty ones at their
        /// defaults. Each of the seven keys must be present, since the indexer result is
        /// dereferenced with no null check.
        /// </summary>
        private void SetProperties()
        {
            // DefaultPedigreePath sets the static field shared with the file dialog, not an
            // instance field.
            if (!string.IsNullOrEmpty(appSettings["DefaultPedigreePath"].Value))
            {
                defaultPedigreePath = appSettings["DefaultPedigreePath"].Value;
            }
            // Convert.ToBoolean accepts "True" or "False" in any letter case and throws
            // FormatException on any other non-empty text.
            if (!string.IsNullOrEmpty(appSettings["UseProbandIDs"].Value))
            {
                this.useProbandIDs = Convert.ToBoolean(appSettings["UseProbandIDs"].Value);
            }
            if (!string.IsNullOrEmpty(appSettings["UseTabDelimited"].Value))
            {
                this.useTabDelimited = Convert.ToBoolean(appSettings["UseTabDelimited"].Value);
            }
            if (!string.IsNullOrEmpty(appSettings["NotifyAboutMissingSamples"].Value))
            {
                this.notifyAboutMissingSamples = Convert.ToBoolean(appSettings["NotifyAboutMissingSamples"].Value);
            }
            if (!string.IsNullOrEmpty(appSettings["PedigreeFile"].Value))
            {
                this.pedigreeFile = appSettings["PedigreeFile"].Value;
            }
            if (!string.IsNullOrEmpty(appSettings["TraitDataFile"].Value))
            {
                this.traitDataFile = appSettings["TraitDataFile"].Value;
            }
            if (!string.IsNullOrEmpty(appSettings["GeneticDistanceFileName"].Value))
            {
                this.geneticDistanceFileName = appSettings["GeneticDistanceFileName"].Value;
            }
        }

        /// <summary>
        /// Shown in the property grid with a file picker that opens in defaultPedigreePath.
        /// GenerateReport stops with a message when this is empty.
        /// </summary>
        [Browsable(true)]
        [Category("Report Input Parameters")]
        [Description("The path to the pedigree file.  (Required)")]
        [Editor(typeof(CustomFileNameEditor), typeof(UITypeEditor))]
        public string PedigreeFile
        {
            get {
                return this.pedigreeFile;
            }
            set {
                this.pedigreeFile = value;
            }
        }

        /// <summary>
        /// Optional; when empty or not found, no trait columns are appended to the ped file and no
        /// T lines go into the dat file.
        /// </summary>
        [Browsable(true)]
        [Category("Report Input Parameters")]
        [Description("The path to the trait data file. (Optional)")]
        [Editor(typeof(CustomFileNameEditor), typeof(UITypeEditor))]
        public string TraitDataFile
        {
            get {
                return this.traitDataFile;
            }
            set {
                this.traitDataFile = value;
            }
        }

        /// <summary>
        /// Hidden from the property grid, so only the config file sets it. It names a file inside
        /// the plugin folder, not in the project.
        /// </summary>
        [Browsable(false)]
        [Category("Report Input Parameters")]
        [Description("The name of the genetic distance file.")]
        [Editor(typeof(CustomFileNameEditor), typeof(UITypeEditor))]
        public string GeneticDistanceFileName
        {
            get {
                return this.geneticDistanceFileName;
            }
            set {
                this.geneticDistanceFileName = value;
            }
        }

        /// <summary>
        /// When true, ParsePedigreeFile keys the pedigree tables by proband ID and the ped file
        /// writes proband IDs in place of sample IDs. The column-1 lookup through probandTable
        /// still uses sample IDs.
        /// </summary>
        [Browsable(false)]
        [Category("Report Input Parameters")]
        [Description("If set to true, then use the Proband ID from the pedigree file as the sample identifier.  If set to false, then use the Sample ID as the sample identifier.")]
        public bool UseProbandIDs
        {
            get {
                return this.useProbandIDs;
            }
            set {
                this.useProbandIDs = value;
            }
        }

        /// <summary>
        /// Only the ped file and trait values follow this; the map, dat and tbl files always use
        /// tabs.
        /// </summary>
        [Browsable(false)]
        [Category("Report Input Parameters")]
        [Description("If set to true, then separate most fields using tabs.  If false, then use spaces as delimiter.")]
        public bool UseTabDelimited
        {
            get {
                return this.useTabDelimited;
            }
            set {
                this.useTabDelimited = value;
            }
        }

        /// <summary>
        /// Missing samples are always skipped and reported in the progress message; true adds a
        /// message box for each one.
        /// </summary>
        [Browsable(false)]
        [Category("Report Input Parameters")]
        [Description("If set to true, then notify user about each sample that is missing from the Pedigree file.  If false, then just skip missing samples without notification.")]
        public bool NotifyAboutMissingSamples
        {
            get {
                return this.notifyAboutMissingSamples;
            }
            set {
                this.notifyAboutMissingSamples = value;
            }
        }
    }

    /// <summary>
    /// File picker for the path properties; the dialog starts in the directory held by
    /// MerlinInputReportProperties.defaultPedigreePath.
    /// </summary>
    public class CustomFileNameEditor : FileNameEditor
    {
        protected override void InitializeDialog(OpenFileDialog openFileDialog)
        {
            base.InitializeDialog(openFileDialog);
            // Read each time the dialog opens, so after a report has run it points at the last
            // project directory.
            openFileDialog.InitialDirectory = MerlinInputReportProperties.defaultPedigreePath;
            openFileDialog.Title = "Default Pedigree Directory";
        }
    }

    /// <summary>
    /// Report plugin entry point. The host calls GenerateReport, which fills the dictionaries below
    /// from the input files and then writes the Merlin files in a fixed order.
    /// </summary>
    public class MerlinInputReport : ReportPlugin
    {
        private MerlinInputReportProperties properties;
        private IReportInformation reportData;

        // Key = ID, Value = Parent
        private Dictionary<string, string> fatherTable;
        private Dictionary<string, string> motherTable;
        /// <summary>
        /// Always keyed by the pedigree file's sample ID, with the proband ID as value. It is both
        /// the membership test for project samples and the sample-to-proband translation.
        /// </summary>
        private Dictionary<string, string> probandTable;
        /// <summary>
        /// Pedigree, father, mother and affection tables are keyed by proband ID when UseProbandIDs
        /// is true, otherwise by sample ID.
        /// </summary>
        private Dictionary<string, string> pedigreeTable;
        private Dictionary<string, string> affectedTable;
        /// <summary>
        /// Per-sample trait values as one pre-delimited string, appended unchanged to the end of
        /// that sample's ped line.
        /// </summary>
        private Dictionary<string, string> traitValuesMap = new Dictionary<string, string>();
        /// <summary>
        /// Chromosome label from the distance file mapped to its probes, sorted by position once
        /// parsing ends.
        /// </summary>
        private Dictionary<string, List<ProbeInfo>> geneticDistanceMap = new Dictionary<string, List<ProbeInfo>>();

        /// <summary>
        /// Set to the .ped path by GeneratePedFile and later named on the cover page.
        /// </summary>
        private string finalReportPath;
        private string projectDir;
        private string pedigreeFile;
        private string traitDataFile;
        private string geneticDistanceFile;
        /// <summary>
        /// Space or tab, set at the start of GenerateReport from UseTabDelimited; ped data lines
        /// and the name line use it.
        /// </summary>
        private string delimiter;
        /// <summary>
        /// Filled only while the ped header is being built, which happens only when
        /// removeHeaderFromPedFile is false.
        /// </summary>
        private List<string> snpNames;
        /// <summary>
        /// Stays null unless a trait file was parsed; GenerateDatFile checks for null before
        /// writing T lines.
        /// </summary>
        private string[] traitProbeNames;
        /// <summary>
        /// True, so GeneratePedFile writes no SNP name line and the ped file holds only data lines.
        /// </summary>
        private bool removeHeaderFromPedFile = true;
        /// <summary>
        /// The setter discards assigned values; the getter always returns the instance made in the
        /// constructor.
        /// </summary>
        public override object ReportProperties
        {
            get {
                return this.properties;
            }
            set {
            }
        }

        public override string Name
        {
            get {
                return "Merlin Input Report";
            }
        }

        public override string Author
        {
            get {
                return "Example Genomics, Inc.";
            }
        }

        public override string Company
        {
            get {
                return "Example Genomics, Inc.";
            }
        }

        public override string Version
        {
            get {
                return "2.0.1";
            }
        }

        public override string CreateDate
        {
            get {
                return "10 February 2009";
            }
        }

        /// <summary>
        /// Creating the properties reads the config file, so this constructor throws when the
        /// plugin DLL is missing from its folder.
        /// </summary>
        public MerlinInputReport()
        {
            this.motherTable = new Dictionary<string, string>();
            this.fatherTable = new Dictionary<string, string>();
            this.probandTable = new Dictionary<string, string>();
            this.pedigreeTable = new Dictionary<string, string>();
            this.affectedTable = new Dictionary<string, string>();
            this.properties = new MerlinInputReportProperties();
        }

        /// <summary>
        /// Runs the whole report. Order matters: the pedigree must be parsed before
        /// CheckPedigreeFile and the trait file, the trait and distance files before the dat and
        /// map writers, and GeneratePedFile before GenerateCoverPage, which names the path it sets.
        /// </summary>
        public override void GenerateReport(IReportInformation reportData)
        {
            // Chosen first because GeneratePedFile and GenerateNameLine read the delimiter field,
            // not the property.
            if (properties.UseTabDelimited)
            {
                this.delimiter = "\t";
            }
            else
            {
                this.delimiter = " ";
            }
            this.reportData = reportData;
            FileInfo fileInfo = new FileInfo(reportData.Filename);
            this.projectDir = fileInfo.DirectoryName;
            // The next file dialog opens in this project's directory.
            MerlinInputReportProperties.defaultPedigreePath = this.projectDir;
            this.pedigreeFile = this.properties.PedigreeFile;
            this.traitDataFile = this.properties.TraitDataFile;
            // The distance file is always looked up in the plugin folder, whatever directory the
            // project uses.
            this.geneticDistanceFile = Path.Combine(this.properties.configPath, this.properties.GeneticDistanceFileName);

            // Only an empty string stops here; a path to a file that does not exist passes, leaves
            // the tables empty and fails CheckPedigreeFile.
            if (string.Empty == this.pedigreeFile)
            {
                MessageBox.Show("Please provide the full path to the pedigree file.  Exiting report...");
            }
            else
            {
                ParsePedigreeFile();

                // False when no included sample matches, for example when the pedigree file was
                // missing or belongs to a different project.
                bool proceed = CheckPedigreeFile();

                if (proceed)
                {
                    ParseTraitDataFile();
                    ParseGeneticDistanceFile();
                    GeneratePedFile();
                    GenerateMapFile();
                    GenerateDatFile();
                    GenerateBatchFile();
                    // Runs last and overwrites the host's report file with a note pointing at the
                    // generated files.
                    GenerateCoverPage();
                }
                else
                {
                    MessageBox.Show("The sample names in pedigree file do not match this project.  Exiting report...");
                }
            }
        }

        /// <summary>
        /// Reads the pedigree file into the five tables. Row 0 is a header; each later row needs
        /// six tab-separated columns: sample ID, proband ID, pedigree ID, father, mother and
        /// affection status.
        /// </summary>
        private void ParsePedigreeFile()
        {
            if (File.Exists(this.pedigreeFile))
            {
                string[] lines = File.ReadAllLines(pedigreeFile);
                for (int index = 1; index < lines.Length; ++index)//Ignore header in pedigree file
                {
                    // Trim runs before Split, so leading and trailing tabs are removed along with
                    // spaces.
                    string[] tokens = lines[index].Trim().Split('\t');

                    // Skip blank lines and short rows
                    if (tokens.Length < 6)
                    {
                        continue;
                    }

                    string sampleId = tokens[0];

                    //strings containing a space are inconvenient
                    //for pre-makeped tsv files
                    if (sampleId.Contains(" ")) {
                        // The return stops the whole parse, so rows after this one are not loaded,
                        // while rows already read stay in the tables.
                        MessageBox.Show("Whitespace in sample names not allowed: " + sampleId);
                        return;
                    }

                    string probandID = tokens[1];
                    // Only the first row for a sample ID is kept; later duplicates are announced
                    // and dropped.
                    if (probandTable.ContainsKey(sampleId))
                    {
                        MessageBox.Show("Skipping Duplicate Sample ID: " + sampleId);
                    }
                    else
                    {
                        probandTable.Add(sampleId, probandID);

                        string key = sampleId;
                        // With proband keys, the row is stored under its proband ID. A proband ID
                        // repeated across different sample IDs makes the Add calls below throw
                        // ArgumentException.
                        if (properties.UseProbandIDs)
                        {
                            key = probandID;
                        }

                        pedigreeTable.Add(key, tokens[2]);
                        fatherTable.Add(key, tokens[3]);
                        motherTable.Add(key, tokens[4]);
                        affectedTable.Add(key, tokens[5]);
                    }
                }
            }
        }

        /// <summary>
        /// Counts included project samples whose ID is in probandTable. One match is enough: for
        /// example, 1 matching sample out of 96 returns true, and the other 95 are skipped later in
        /// GeneratePedFile.
        /// </summary>
        private bool CheckPedigreeFile()
        {
            int count = 0;

            for (int index = 0; index < this.reportData.NumberOfSamples; ++index)
            {
                string sampleId = this.reportData.GetSampleData(index).SampleID;

                // Excluded samples never count, even when they appear in the pedigree.
                if (this.reportData.SampleIncluded(index) && probandTable.ContainsKey(sampleId))
                {
                    ++count;
                }
            }

            // If the pedigree file matches just one of our samples,
            // then proceed as planned.
            if (count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the optional trait file. The header's first column is skipped and the remaining
        /// columns become trait names. Each later row is split at its first tab into an ID and the
        /// rest of the line, which is kept as one string.
        /// </summary>
        private void ParseTraitDataFile()
        {
            if (!string.IsNullOrEmpty(this.traitDataFile) && File.Exists(this.traitDataFile))
            {
                string[] lines = File.ReadAllLines(this.traitDataFile);

                // First parse the header to determine the trait names.
                string header = lines[0].Trim();
                string[] headerTokens = header.Split('\t');
                // For a header "ID\tBMI\tHeight" this yields the two names BMI and Height. The
                // file needs at least a header line, since lines[0] is read directly.
                this.traitProbeNames = new string[headerTokens.Length - 1];
                Array.Copy(headerTokens, 1, this.traitProbeNames, 0, headerTokens.Length - 1);

                // Now fill the map with values.
                for (int index = 1; index < lines.Length; ++index)
                {
                    string row = lines[index];
                    // Only the first tab splits the row; the values after it are not split or
                    // counted against the header.
                    int firstTab = row.IndexOf("\t");
                    // Skip blank lines and rows without values
                    if (firstTab < 0)
                    {
                        continue;
                    }
                    string traitValues = row.Substring(firstTab + 1);
                    string dataName = row.Substring(0, firstTab);

                    // Converts the value separators to match the space-delimited ped line.
                    if (!properties.UseTabDelimited)
                    {
                        traitValues = traitValues.Replace("\t", " ");
                    }

                    string key = string.Empty;
                    // With proband IDs, the row's first column is treated as a sample ID and
                    // turned into its proband ID. Rows whose ID is not in the pedigree are
                    // dropped.
                    if (properties.UseProbandIDs)
                    {
                        if (!probandTable.ContainsKey(dataName))
                        {
                            continue;
                        }
                        key = probandTable[dataName];
                    }
                    else
                    {
                        key = dataName;
                    }

                    // Dictionary.Add throws ArgumentException on a repeated key, so each ID may
                    // appear only once in the trait file.
                    this.traitValuesMap.Add(key, traitValues);
                }
            }
        }

        /// <summary>
        /// Loads the tab-delimited distance file into geneticDistanceMap. Columns 0, 1, 3 and 4 are
        /// chromosome, ID, physical position and centimorgan value. When the file is not defined or
        /// not found, a message is shown and the map stays empty, so every map distance becomes 0.
        /// </summary>
        private void ParseGeneticDistanceFile()
        {
            this.reportData.UpdateProgressMessage("Parsing Genetic Distance File...");

            if (!string.IsNullOrEmpty(this.geneticDistanceFile))
            {
                if (File.Exists(this.geneticDistanceFile))
                {
                    string[] lines = File.ReadAllLines(this.geneticDistanceFile);

                    // Unlike the pedigree and trait readers, this loop starts at row 0, so every
                    // row with five or more fields must hold numbers in columns 3 and 4.
                    for (int index = 0; index < lines.Length; ++index)
                    {
                        string row = lines[index].Trim();
                        string[] tokens = row.Split('\t');
                        // Skip blank lines and short rows
                        if (tokens.Length < 5)
                        {
                            continue;
                        }

                        ProbeInfo thisProbeInfo = new ProbeInfo();
                        thisProbeInfo.chr = tokens[0];
                        thisProbeInfo.id = tokens[1];
                        // int.Parse and float.Parse use the current culture and throw
                        // FormatException on text that is not numeric.
                        thisProbeInfo.position = int.Parse(tokens[3]);
                        thisProbeInfo.cM = float.Parse(tokens[4]);

                        // There can be multiple probes per chromosome.
                        if (!geneticDistanceMap.ContainsKey(thisProbeInfo.chr))
                        {
                            geneticDistanceMap.Add(thisProbeInfo.chr, new List<ProbeInfo>());
                        }

                        // Add this specific probe to the collection.
                        geneticDistanceMap[thisProbeInfo.chr].Add(thisProbeInfo);
                    }
                }
                else
                {
                    MessageBox.Show("Genetic distance file not found: " + this.geneticDistanceFile);
                    return;
                }
            }
            else
            {
                MessageBox.Show("Genetic distance file not defined: " + this.geneticDistanceFile);
                return;
            }

            // Sort the lists of probe infos
            var keys = geneticDistanceMap.Keys;
            // Each list is sorted by position with ProbeInfo.CompareTo; InterpolateDistance
            // depends on this order when it searches for the enclosing pair of probes.
            foreach (var key in keys)
            {
                List<ProbeInfo> probeInfoList = geneticDistanceMap[key];
                probeInfoList.Sort();
            }
        }

        /// <summary>
        /// Writes one ped line per included sample found in the pedigree: six pedigree fields, an
        /// allele pair for each included SNP, then any trait values. The file is opened again for
        /// each sample; the first write truncates it and later writes append.
        /// </summary>
        public void GeneratePedFile()
        {
            this.finalReportPath = GetReportFilePath("ped");

            IGenomeStudioTable table = this.reportData.GetTableInformation();
            ISampleTable sampleTable = this.reportData.GetSampleTableInformation();
            string tableName = "Full Data Table";
            // Sample genotype columns are reached by offsetting this first super column by the
            // sample index (see the SubColumnValue call below).
            string superColumnName = table.SuperColumnNames(tableName)[0];
            int superColumnIndex = table.SuperColumnIndex(tableName, superColumnName);
            int includedSamples = CalcIncludedSamples();
            int numRows = this.reportData.GetTableInformation().NumberOfRows(tableName);
            // Index of the GType sub-column inside each sample's super column; for example, a
            // stored value of "AB" becomes the allele pair 1 2.
            int genotypeColumnIndex = table.SubColIndex(tableName, "GType");
            int nameIdx = table.IndependentColumnIndex(tableName, "Name");

            this.snpNames = new List<string>();
            bool headerWritten = false;
            bool append = false;

            bool useProband = properties.UseProbandIDs;

            // Loops over every sample index, so index below stays the table position used for
            // genotype lookup, not a count of included samples.
            for (int index = 0; index < this.reportData.NumberOfSamples; ++index)
            {
                // If this particular sample is not to be included
                // in the report, then skip it, otherwise...
                if (this.reportData.SampleIncluded(index))
                {
                    List<GenotypeCall> genotypeCalls = new List<GenotypeCall>();

                    // Regardless of whether or not we write the header, we will still
                    // need to loop all the way through to fill the ReportEntry member.
                    this.reportData.UpdateProgressMessage("Analyzing sample: " + (index + 1) + " of " + includedSamples);

                    // The index counts all samples, including excluded ones, while the divisor
                    // counts only included samples.
                    this.reportData.UpdateProgressPercent((index * 100) / includedSamples);
                    ReportEntry reportEntry = new ReportEntry();
                    string currentSampleID = sampleTable.GetSampleData(index, "Sample ID").ToString();

                    // Samples are matched by their project Sample ID, which is the key of
                    // probandTable whatever UseProbandIDs says.
                    if (!probandTable.ContainsKey(currentSampleID))
                    {
                        if (properties.NotifyAboutMissingSamples)
                        {
                            MessageBox.Show("Sample ID: " + currentSampleID + " was not found in Pedigree file.");
                            this.reportData.UpdateProgressMessage("Sample: " + currentSampleID + " not found in Pedigree file - skipping...");
                        }
                        else
                        {
                            this.reportData.UpdateProgressMessage("Sample: " + currentSampleID + " not found in Pedigree file - skipping...");
                        }
                        continue;
                    }

                    // From here on, currentSampleID is the key the pedigree tables were built
                    // with, so pedigreeTable and affectedTable lookups must follow this
                    // translation.
                    if (useProband)
                    {
                        currentSampleID = probandTable[currentSampleID];
                    }

                    // Fill in the metadata for the sample
                    reportEntry.sampleID = currentSampleID;

                    reportEntry.pedigreeID = pedigreeTable[currentSampleID];


                    if (fatherTable.ContainsKey(reportEntry.sampleID))
                    {
                        reportEntry.fatherID = fatherTable[reportEntry.sampleID];
                        // Parent IDs other than "0" are treated as sample IDs and translated to
                        // proband IDs, so every parent must itself have a row in the pedigree
                        // file.
                        if (useProband && reportEntry.fatherID != "0")
                        {
                            reportEntry.fatherID = probandTable[reportEntry.fatherID];
                        }
                    }
                    else
                    {
                        reportEntry.fatherID = "0";
                    }

                    if (motherTable.ContainsKey(reportEntry.sampleID))
                    {
                        reportEntry.motherID = motherTable[reportEntry.sampleID];
                        if (useProband && reportEntry.motherID != "0")
                        {
                            reportEntry.motherID = probandTable[reportEntry.motherID];
                        }
                    }
                    else
                    {
                        reportEntry.motherID = "0";
                    }

                    // Codes gender as 1 for Male, 2 for Female and 0 for any other value.
                    string gender = string.Empty;
                    string genderString = sampleTable.GetSampleData(index, "Gender").ToString();
                    if (genderString == "Male")
                    {
                        gender = "1";
                    }
                    else if (genderString == "Female")
                    {
                        gender = "2";
                    }
                    else
                    {
                        gender = "0";
                    }
                    reportEntry.gender = gender;

                    reportEntry.affection = affectedTable[currentSampleID];

                    // Only SNPs included in the report get a call, in table row order, which
                    // matches the M lines in the dat file and the map lines.
                    for (int snpIndex = 0; snpIndex < numRows; ++snpIndex)
                    {
                        // Only if we want to write the header
                        if (reportData.SNPIncluded(snpIndex))
                        {
                            // With removeHeaderFromPedFile true, no names are collected here.
                            if (!headerWritten)
                            {
                                if (!removeHeaderFromPedFile)
                                {
                                    this.snpNames.Add(table.IndependentColumnValue(tableName, snpIndex, nameIdx).ToString());
                                }
                            }

                            GenotypeCall genotypeCall = new GenotypeCall();
                            // The sample's column is index + superColumnIndex; for example, with
                            // the first super column at 0, sample 5 reads super column 5.
                            string genotype = table.SubColumnValue(tableName, snpIndex, index + superColumnIndex, genotypeColumnIndex).ToString();

                            switch (genotype)
                            {
                                case "AA":
                                    {
                                        genotypeCall.allele1 = "1";
                                        genotypeCall.allele2 = "1";
                                        break;
                                    }
                                case "AB":
                                    {
                                        genotypeCall.allele1 = "1";
                                        genotypeCall.allele2 = "2";
                                        break;
                                    }
                                case "BA":
                                    {
                                        genotypeCall.allele1 = "2";
                                        genotypeCall.allele2 = "1";
                                        break;
                                    }
                                case "BB":
                                    {
                                        genotypeCall.allele1 = "2";
                                        genotypeCall.allele2 = "2";
                                        break;
                                    }
                                case "II":
                                    {
                                        genotypeCall.allele1 = "1";
                                        genotypeCall.allele2 = "1";
                                        break;
                                    }
                                case "ID":
                                    {
                                        genotypeCall.allele1 = "1";
                                        genotypeCall.allele2 = "2";
                                        break;
                                    }
                                case "DI":
                                    {
                                        genotypeCall.allele1 = "2";
                                        genotypeCall.allele2 = "1";
                                        break;
                                    }
                                case "DD":
                                    {
                                        genotypeCall.allele1 = "2";
                                        genotypeCall.allele2 = "2";
                                        break;
                                    }
                                case "NC":
                                    {
                                        genotypeCall.allele1 = "0";
                                        genotypeCall.allele2 = "0";
                                        break;
                                    }
                            }

                            // Add the Genotype Call to the GenotypeCall list.
                            genotypeCalls.Add(genotypeCall);
                        }
                    }

                    // Finish building the reportEntry
                    reportEntry.genotypeCalls = genotypeCalls;

                    // Write the Name line if we need to.
                    if (!headerWritten)
                    {
                        if (!removeHeaderFromPedFile)
                        {
                            using (TextWriter tw = new StreamWriter(this.finalReportPath, false))
                            {
                                string nameLine = GenerateNameLine();
                                tw.WriteLine(nameLine);
                            }

                            headerWritten = true;
                            append = true;
                        }
                    }

                    // Samples with no trait row get an empty string, so their line ends with a
                    // bare delimiter.
                    string traitValues = string.Empty;
                    if (this.traitValuesMap.ContainsKey(currentSampleID))
                    {
                        traitValues = this.traitValuesMap[currentSampleID];
                    }

                    // Write the Data line.
                    using (TextWriter tw = new StreamWriter(this.finalReportPath, append))
                    {
                        // Writes the line, then sets append so the next sample does not truncate
                        // the file.
                        string dataLine = GenerateDataLine(reportEntry);
                        tw.WriteLine(dataLine + delimiter + traitValues);
                        
                        // Make sure subsequent writes append
                        append = true;
                    }
                }
            }
        }

        /// <summary>
        /// Joins the collected SNP names with the delimiter and leaves no trailing delimiter; with
        /// snpNames empty it returns an empty string.
        /// </summary>
        private string GenerateNameLine()
        {
            IGenomeStudioTable table = this.reportData.GetFullDataTableInformation();
            StringBuilder nameLine = new StringBuilder();

            // Loop through and add all the snp names.
            for (int index = 0; index < snpNames.Count; ++index)
            {
                nameLine.Append(snpNames[index]);
                if (index < snpNames.Count - 1)
                {
                    nameLine.Append(delimiter);
                }
            }
            return nameLine.ToString();
        }

        /// <summary>
        /// Builds a ped line with six fixed fields, each followed by the delimiter, then allele
        /// pairs. With a space delimiter, entry fam1/s1, parents 0/0, gender 1, affection 2 and
        /// calls AB and NC, the line is "fam1 s1 0 0 1 2 1 2 0 0".
        /// </summary>
        private string GenerateDataLine(ReportEntry entry)
        {
            StringBuilder dataLine = new StringBuilder();

            // Add the pedigree id to the line.
            dataLine.Append(entry.pedigreeID);
            dataLine.Append(delimiter);

            // Add the sample id to the line.
            dataLine.Append(entry.sampleID);
            dataLine.Append(delimiter);

            // Add the father id to the line.
            dataLine.Append(entry.fatherID);
            dataLine.Append(delimiter);

            // Add the mother id to the line.
            dataLine.Append(entry.motherID);
            dataLine.Append(delimiter);

            // Add the gender to the line.
            dataLine.Append(entry.gender);
            dataLine.Append(delimiter);

            // Add affection status to the line.
            dataLine.Append(entry.affection);
            dataLine.Append(delimiter);

            // Go through all the genotype calls and add them to the data line.
            int noGenotypeCalls = entry.genotypeCalls.Count;
            for (int index = 0; index < noGenotypeCalls; ++index)
            {
                dataLine.Append(entry.genotypeCalls[index].allele1);
                dataLine.Append(delimiter);
                dataLine.Append(entry.genotypeCalls[index].allele2);
                // No delimiter after the last allele; GeneratePedFile adds one before the trait
                // values.
                if (index < noGenotypeCalls - 1)
                {
                    dataLine.Append(delimiter);
                }
            }

            return dataLine.ToString();
        }

        /// <summary>
        /// Counts included samples; GeneratePedFile uses it for the progress text and percentage.
        /// </summary>
        private int CalcIncludedSamples()
        {
            int count = 0;
            for (int index = 0; index < reportData.NumberOfSamples; ++index)
            {
                if (reportData.SampleIncluded(index))
                {
                    ++count;
                }
            }

            return count;
        }

        /// <summary>
        /// Sets the finalReportPath field to Pedigree_Linkage_Report_&lt;project folder
        /// name&gt;.txt in the project directory and returns it.
        /// </summary>
        private string GetReportFilePath()
        {
            string reportFileName = string.Empty;
            this.finalReportPath = string.Empty;
            FileInfo fileInfo = new FileInfo(this.projectDir);
            string directoryName = fileInfo.Name;
            try
            {
                reportFileName = "Pedigree_Linkage_Report_" + directoryName + ".txt";
                this.finalReportPath = Path.Combine(this.projectDir, reportFileName);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error: " + e.Message + "\n" + e.StackTrace);
            }
            return this.finalReportPath;
        }

        /// <summary>
        /// Builds &lt;project folder name&gt;.&lt;extension&gt; inside the project directory; for a
        /// project directory ending in Study1 and "ped", this gives Study1.ped there. The local
        /// variable hides the field, so the field is left unchanged.
        /// </summary>
        private string GetReportFilePath(string extention)
        {
            string reportFileName = string.Empty;
            string finalReportPath = string.Empty;
            FileInfo fileInfo = new FileInfo(this.projectDir);
            string directoryName = fileInfo.Name;
            try
            {
                reportFileName = directoryName + "." + extention;
                finalReportPath = Path.Combine(this.projectDir, reportFileName);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error: " + e.Message + "\n" + e.StackTrace);
            }
            return finalReportPath;
        }

        /// <summary>
        /// Writes the .map file: one tab-separated line per included SNP with chromosome, SNP name
        /// and the interpolated centimorgan position, in the same row order as the ped and dat
        /// files.
        /// </summary>
        public void GenerateMapFile()
        {
           this.reportData.UpdateProgressMessage("Creating map file...");

            using (TextWriter textWriter = new StreamWriter(GetReportFilePath("map"), false))
            {
                string tableName = "Full Data Table";
                int numRows = this.reportData.GetTableInformation().NumberOfRows(tableName);
                IGenomeStudioTable table = this.reportData.GetTableInformation();

                int chrIdx = table.IndependentColumnIndex(tableName, "Chr");
                int nameIdx = table.IndependentColumnIndex(tableName, "Name");
                int posIdx = table.IndependentColumnIndex(tableName, "Position");

                for (int rowIndex = 0; rowIndex < numRows; ++rowIndex)
                {
                    // Progress is updated every 200 rows to limit update calls on large tables.
                    if (rowIndex % 200 == 0)
                    {
                        this.reportData.UpdateProgressMessage("Computing probe map position: " + (rowIndex + 1) + " of " + numRows);

                        this.reportData.UpdateProgressPercent((rowIndex * 100) / numRows);
                    }
                    
                    if (reportData.SNPIncluded(rowIndex))
                    {
                        StringBuilder mapLine = new StringBuilder();

                        string chr = table.IndependentColumnValue(tableName, rowIndex, chrIdx).ToString();
                        mapLine.Append(chr);

                        mapLine.Append("\t");

                        mapLine.Append(table.IndependentColumnValue(tableName, rowIndex, nameIdx).ToString());

                        mapLine.Append("\t");

                        string rawPositionString = table.IndependentColumnValue(tableName, rowIndex, posIdx).ToString();
                        // float.Parse throws FormatException on a Position value that is not
                        // numeric.
                        float rawPosition = float.Parse(rawPositionString);

                        // The table's Chr text must match the chromosome labels in the distance
                        // file exactly, apart from the "M" handling in CalculateGeneticDistance,
                        // or the distance is 0.
                        float geneticDistance = CalculateGeneticDistance(chr, rawPosition);

                        mapLine.Append(geneticDistance);
                        textWriter.WriteLine(mapLine.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Writes the .dat file that describes the ped columns in order: one affection column named
        /// Condition, an M line for each included SNP, then a T line for each trait name in
        /// trait-file header order.
        /// </summary>
        public void GenerateDatFile()
        {
            string reportPath = GetReportFilePath("dat");
            string tableName = "Full Data Table";
            int numRows = this.reportData.GetTableInformation().NumberOfRows(tableName);
            IGenomeStudioTable table = this.reportData.GetTableInformation();
            int nameIdx = table.IndependentColumnIndex(tableName, "Name");

            using (TextWriter tw = new StreamWriter(reportPath, false))
            {
                StringBuilder headerLine = new StringBuilder();
                headerLine.Append("A");
                headerLine.Append("\t");
                headerLine.Append("Condition");
                tw.WriteLine(headerLine.ToString());

                for (int index = 0; index < numRows; ++index)
                {
                    // Uses the same SNPIncluded test and row order as the ped and map writers so
                    // the marker count and order match.
                    if (reportData.SNPIncluded(index))
                    {
                        StringBuilder dataLine = new StringBuilder();
                        dataLine.Append("M");
                        dataLine.Append("\t");
                        dataLine.Append(table.IndependentColumnValue(tableName, index, nameIdx).ToString());
                        tw.WriteLine(dataLine.ToString());
                    }
                }

                // Null when no trait file was parsed, and then the dat file lists no traits.
                if (traitProbeNames != null)
                {
                    for (int index = 0, size = traitProbeNames.Length; index < size; ++index)
                    {
                        StringBuilder dataLine = new StringBuilder();
                        dataLine.Append("T");
                        dataLine.Append("\t");
                        dataLine.Append(traitProbeNames[index]);
                        tw.WriteLine(dataLine.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Writes one "TRAIT &lt;name&gt;" line per trait name into a .tbl file. traitProbeNames
        /// must be set, since its Length is read without a null check.
        /// </summary>
        public void GenerateTblFile()
        {
            string reportPath = GetReportFilePath("tbl");
            using (TextWriter tw = new StreamWriter(reportPath, false))
            {
                for (int index = 0, size = traitProbeNames.Length; index < size; ++index)
                {
                    StringBuilder line = new StringBuilder();
                    line.Append("TRAIT");
                    line.Append("\t");
                    line.Append(traitProbeNames[index]);
                    tw.WriteLine(line.ToString());
                }
            }
        }

        /// <summary>
        /// Writes a one-line .bat that runs merlin.exe on the ped, dat and map files and redirects
        /// its output to a .out file next to them. Paths are quoted so project directories with
        /// spaces work.
        /// </summary>
        public void GenerateBatchFile()
        {
            string reportPath = GetReportFilePath("bat");
            using (TextWriter tw = new StreamWriter(reportPath, false))
            {
                StringBuilder batchLine = new StringBuilder();
                batchLine.Append("merlin.exe ");
                batchLine.Append("--fastAssoc ");
                batchLine.Append("--tabulate ");
                batchLine.Append("--quiet ");
                batchLine.Append("--filter 0.000001 ");
                batchLine.Append("-p \"" + GetReportFilePath("ped") + "\" ");
                batchLine.Append("-d \"" + GetReportFilePath("dat") + "\" ");
                batchLine.Append("-m \"" + GetReportFilePath("map") + "\" ");
                // WriteLine adds a second line break after this explicit one.
                batchLine.Append("> \"" + GetReportFilePath("out") + "\"" + Environment.NewLine);

                tw.WriteLine(batchLine.ToString());
            }
        }

        /// <summary>
        /// Overwrites the host's report file with a short notice.
        /// </summary>
        public void GenerateCoverPage()
        {
            using (TextWriter tw = new StreamWriter(this.reportData.Filename, false))
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("The Merlin Input Report files have been created in the BeadStudio project directory.\n\n");
                // finalReportPath holds the .ped path at this point because GeneratePedFile set it
                // earlier in GenerateReport.
                builder.Append("File: " + finalReportPath);
                tw.WriteLine(builder.ToString());
            }
        }

        private float CalculateGeneticDistance(string chr, float rawPosition)
        {
            float geneticDistance = 0;

            // Special handling for Merlin
            // genetic distance calculator.
            if (chr.Contains("M"))
            {
                // Any label containing "M" is reduced to "M" before lookup, so it only finds
                // probes stored under the key "M".
                chr = "M";
            }

            // Returns 0 for chromosomes absent from the distance file, and for all chromosomes
            // when that file was not loaded.
            if (this.geneticDistanceMap.ContainsKey(chr))
            {
                List<ProbeInfo> infos = geneticDistanceMap[chr];

                // Interpolation needs two probes; with one probe its centimorgan value is returned
                // for every position on that chromosome.
                if (infos.Count > 1)
                {
                    geneticDistance = InterpolateDistance(infos, rawPosition);
                } 
                else
                {
                    geneticDistance = infos[0].cM;
                }
            } 
            else
            {
                geneticDistance = 0;
            }
            return geneticDistance;
        }

        /// <summary>
        /// Computes a centimorgan value by linear interpolation or extrapolation between two probes
        /// of one chromosome's list. The list must be sorted by position with at least two entries.
        /// For probes at 1000 (1.0 cM) and 3000 (2.0 cM), a position of 2000 gives 1.0/2000*1000 +
        /// 1.0 = 1.5. Results below zero are clamped to 0.
        /// </summary>
        private float InterpolateDistance(List<ProbeInfo> probeInfo, float rawPosition)
        {
            float geneticDistance = 0;

            // Find the bounding probes
            int lastIndex = probeInfo.Count - 1;
            ProbeInfo thisProbeInfo = new ProbeInfo();
            ProbeInfo nextProbeInfo = new ProbeInfo();

            if (rawPosition < probeInfo[0].position)
            {
                // Starting below the first probe will create a negative gd value.
                int pidx = 1;
                // Before the first probe, the line is extended back from probe 0. The far probe
                // moves forward, as long as one remains, while its cM is within 0.5 of the first
                // probe's, so the slope comes from a visible rise. For probes at 1000 (1.0) and
                // 3000 (2.0), position 500 gives 0.75.
                thisProbeInfo = probeInfo[0];
                nextProbeInfo = probeInfo[pidx];
                // Skip bums with concordant cMs
                while (pidx < lastIndex && nextProbeInfo.cM <= (thisProbeInfo.cM + 0.5)) {
                    pidx++;
                    nextProbeInfo = probeInfo[pidx];
                }
            } 
            else if (rawPosition > probeInfo[lastIndex].position)
            {
                // Past the last probe, the line runs from an earlier probe to the last one. The
                // near probe moves back while its cM is within 0.5 of the last probe's, stopping
                // at index 0.
                thisProbeInfo = probeInfo[lastIndex - 1];
                nextProbeInfo = probeInfo[lastIndex];
                int pidx = lastIndex - 1;
                // Skip bums with concordant cMs
                while (pidx > 0 && thisProbeInfo.cM + 0.5 >= nextProbeInfo.cM) {
                    pidx--;
                    thisProbeInfo = probeInfo[pidx];
                }
            } 
            else
            {
                // Go until we have enclosed the raw position.
                bool positionWithin = false;
                // Stops at the first adjacent pair whose positions enclose the value. Ties at a
                // shared boundary take the lower pair.
                for (int index = 0; index < lastIndex && !positionWithin; ++index)
                {
                    if (rawPosition >= probeInfo[index].position 
                        && rawPosition <= probeInfo[index+1].position)
                    {
                        positionWithin = true;
                        thisProbeInfo = probeInfo[index];
                        nextProbeInfo = probeInfo[index+1];
                    }
                }
            }

            // Interpolate the genetic distance
            geneticDistance = (nextProbeInfo.cM - thisProbeInfo.cM) / (nextProbeInfo.position - thisProbeInfo.position) * (rawPosition - thisProbeInfo.position) + thisProbeInfo.cM;
            // Extrapolation before the first probe can go negative; negative distances are written
            // as 0.
            if (geneticDistance < 0) {
                geneticDistance = 0;
            }

            return geneticDistance;
        }
    }

    /// <summary>
    /// One genotype as two allele codes: "1", "2", or "0" for a missing call.
    /// </summary>
    public class GenotypeCall
    {
        public string allele1;
        public string allele2;
    }

    /// <summary>
    /// The fields for one ped line, filled by GeneratePedFile and written out by GenerateDataLine.
    /// </summary>
    public class ReportEntry
    {
        public string pedigreeID;
        public string sampleID;
        public string fatherID;
        public string motherID;
        public string gender;
        public List<GenotypeCall> genotypeCalls;
        public string affection;
    }

    /// <summary>
    /// One row of the genetic distance file: chromosome, ID, physical position and centimorgan
    /// value. It sorts by chromosome number, then by position.
    /// </summary>
    public class ProbeInfo : IComparable
    {
        public string chr;
        public int position;
        public string id;
        public float cM;

        /// <summary>
        /// Compares chromosome numbers first and positions only when they are equal. Inside one
        /// chromosome's list this orders probes by position.
        /// </summary>
        public int CompareTo(object objItem)
        {
            // The cast throws InvalidCastException when the other object is not a ProbeInfo.
            ProbeInfo aProbeInfo = (ProbeInfo) objItem;
            int otherChrom = getNumericChromosome(aProbeInfo.chr);
            int thisChrom = getNumericChromosome(chr);
    
            if (thisChrom.Equals(otherChrom))
            {    
                return position.CompareTo(aProbeInfo.position);
            }
            return thisChrom.CompareTo(otherChrom);
        }

        /// <summary>
        /// Maps a chromosome label to a sort number: digits give their value, X gives 23, Y and XY
        /// both give 24, any label containing M gives 25, and anything else gives 26. For example,
        /// "chr7" gives 7 and "chrX" gives 23.
        /// </summary>
        private int getNumericChromosome(string chrString)
        {
            String chrName = string.Empty;
            
            // warning - contains false positives
            if (chrString.Contains("chr"))
            {
                // Removes the first three characters whenever "chr" occurs anywhere in the label,
                // not only at its start.
                chrName = chrString.Substring(3, chrString.Length - 3);
            }
            else {
                chrName = chrString;
            }

            // special cases
            if (chrName == "X")
            {
                return 23;
            }
            else if (chrName == "Y")
            {
                return 24;
            }
            else if (chrName == "XY")
            {
                return 24;
            }

            // don't assume only 'chr' as a prefix
            if (chrName.Contains("M"))
            {
                // Checked after X, Y and XY, so those keep their own numbers even though the check
                // below is a plain substring test.
                return 25;
            }

            // all despecialized chrome is numeric
            int numChrom;
            // TryParse accepts forms such as "07", so "07" and "7" sort as equal chromosomes.
            if (int.TryParse(chrName, out numChrom))
            {
                return numChrom;
            }

            // anything unexpected
            return 26;
        }
    }
}
