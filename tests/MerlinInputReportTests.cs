/*
 * Tests a report plug-in from outside, through the example host's FindPlugins, which must find
 * exactly one plug-in. Each test writes a Samples Table, a Full Data Table and optional pedigree
 * and trait files into its own temporary project folder. It sets report properties through
 * TypeDescriptor, the way the property grid does, and runs GenerateReport while a timer records
 * and closes every message box. It then checks the Proj.* files written. Parallel runs are off
 * because the timer closes every open form in the process, so concurrent tests would take each
 * other's message boxes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Illumina.GenomeStudio.Reports;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test creates the plug-in as the example host does, from the Modules folder beside this program,
// and runs it on a project folder of its own, named Proj under a path with a space, so that the files written are Proj.ped and so on.
public class MerlinInputReportTests
{
    private const string PedigreeHeader = "Sample ID\tProband ID\tPedigree\tFather\tMother\tAffected";
    /// <summary>
    /// Three rows of Sample ID, Proband ID, Pedigree, Father, Mother and Affected: S3 is the child
    /// of S1 and S2, and only S3 is affected (2).
    /// </summary>
    private const string Family = "S1 P1 F1 0 0 1;S2 P2 F1 0 0 1;S3 P3 F1 S1 S2 2";
    /// <summary>
    /// A new test-class instance is made for each test, so every test gets a fresh GUID folder and
    /// no files left by another test.
    /// </summary>
    private readonly string projectDir = Path.Combine(Path.GetTempPath(), "Merlin " + Guid.NewGuid().ToString("N"), "Proj");
    private ReportPlugin plugin = NewPlugin();

    private static ReportPlugin NewPlugin() => ExampleHost.Program.FindPlugins(Application.StartupPath).Single();

    // Rows are separated by ';' and fields by ' ': "S1 Male;S2 Female".
    private string Write(string fileName, string header, string rows)
    {
        // Because every space becomes a tab, no field written here can hold a space, and ";;" or a
        // trailing ";" yields a blank line.
        Directory.CreateDirectory(this.projectDir);
        string path = Path.Combine(this.projectDir, fileName);
        File.WriteAllText(path, header + "\n" + rows.Replace(';', '\n').Replace(' ', '\t') + "\n");
        return path;
    }

    // samples: "<Sample ID> <Gender>;..."; snps: "<Name> <Chr> <Position> <GType of each sample>;..."
    private ProjectFolder Project(string samples, string snps, string pedigree)
    {
        Write("Samples Table.txt", "Sample ID\tGender", samples);
        // For "S1 Male;S2 Female" the header is "Name\tChr\tPosition\tS1.GType\tS2.GType": three
        // independent columns, and one super column per sample with the sub column GType.
        string header = "Name\tChr\tPosition" + string.Concat(samples.Split(';').Select(row => "\t" + row.Split(' ')[0] + ".GType"));
        Write("Full Data Table.txt", header, snps);
        // With null, PedigreeFile stays unset, which PedigreeFileChecks relies on for its first
        // message.
        if (pedigree != null)
        {
            Set("PedigreeFile", Write("pedigree.txt", PedigreeHeader, pedigree));
        }
        return new ProjectFolder(this.projectDir, "report.txt");
    }

    private void Set(string property, object value)
    {
        // The name must match a property exactly: an unknown name gives a null descriptor and a
        // NullReferenceException here.
        TypeDescriptor.GetProperties(this.plugin.ReportProperties)[property].SetValue(this.plugin.ReportProperties, value);
    }

    // Runs the report and answers each message box that it shows; returns their texts.
    private List<string> Generate(ProjectFolder project)
    {
        List<string> messages = new List<string>();
        // This timer ticks through the message loop, which a modal message box keeps running while
        // GenerateReport waits on it.
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += (sender, e) =>
            {
                // The list is copied first because closing a form changes OpenForms during the
                // loop. Every open form is read as a message box with a private msgbox_text field,
                // so any other open form would fail here.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                    form.Close();
                }
            };
            timer.Start();
            this.plugin.GenerateReport(project);
        }
        return messages;
    }

    /// <summary>
    /// The report names its files after the project folder, so "ped" reads Proj.ped.
    /// </summary>
    private string[] Output(string extension) => File.ReadAllLines(Path.Combine(this.projectDir, "Proj." + extension));

    /// <summary>
    /// Invariant culture parses values such as "2.5" whatever the machine's locale.
    /// </summary>
    private float[] MapPositions() => Output("map").Select(line => float.Parse(line.Split('\t')[2], CultureInfo.InvariantCulture)).ToArray();

    [Fact]
    public void LoadsFromModulesFolderWithItsSettings()
    {
        Assert.Equal("Merlin Input Report", this.plugin.Name);
        Assert.Equal("2.0.1", this.plugin.Version);
        Assert.Equal("GeneticDistanceMap.txt", TypeDescriptor.GetProperties(this.plugin.ReportProperties)["GeneticDistanceFileName"].GetValue(this.plugin.ReportProperties));
    }

    [Fact]
    public void PropertyGridOffersPedigreeAndTraitFilesWithPedigreeDirectoryDialog()
    {
        // Only these two properties are browsable. UseProbandIDs and the other settings used below
        // are hidden from the grid but still reachable through Set.
        PropertyDescriptorCollection shown = TypeDescriptor.GetProperties(this.plugin.ReportProperties, new Attribute[] { BrowsableAttribute.Yes });
        Assert.Equal(new[] { "PedigreeFile", "TraitDataFile" }, shown.Cast<PropertyDescriptor>().Select(p => p.Name).OrderBy(name => name));
        Assert.All(shown.Cast<PropertyDescriptor>(), p => Assert.Equal("Report Input Parameters", p.Category));

        Generate(Project("S1 Male", "rs1 1 1000 AA", null)); // the last report's project folder becomes the default
        UITypeEditor editor = (UITypeEditor)shown["PedigreeFile"].GetEditor(typeof(UITypeEditor));
        OpenFileDialog dialog = new OpenFileDialog();
        // InitializeDialog is protected, so it is called by reflection, as the editor's EditValue
        // would call it.
        editor.GetType().GetMethod("InitializeDialog", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, new object[] { dialog });
        Assert.Equal("Default Pedigree Directory", dialog.Title);
        Assert.Equal(this.projectDir, dialog.InitialDirectory);
    }

    [Fact]
    public void GenerateReportWritesMerlinInputFilesCodingGenotypesAndSex()
    {
        List<string> messages = Generate(Project("S1 Male;S2 Female;S3 Unknown", "rs1 1 2500000 AA AB BA;rs2 2 1000000 BB II ID;rs3 X 3000000 DI DD NC", Family + ";S4 P4;"));

        Assert.Empty(messages);
        Assert.Equal(new[] { "F1 S1 0 0 1 1 1 1 2 2 2 1 ", "F1 S2 0 0 2 1 1 2 1 1 2 2 ", "F1 S3 S1 S2 0 2 2 1 1 2 0 0 " }, Output("ped"));
        Assert.Equal(new[] { "1\trs1\t2.5", "2\trs2\t1", "X\trs3\t3" }, Output("map"));
        Assert.Equal(new[] { "A\tCondition", "M\trs1", "M\trs2", "M\trs3" }, Output("dat"));
        string p = Path.Combine(this.projectDir, "Proj.");
        Assert.Equal("merlin.exe --fastAssoc --tabulate --quiet --filter 0.000001 -p \"" + p + "ped\" -d \"" + p + "dat\" -m \"" + p + "map\" > \"" + p + "out\"", Output("bat")[0]);
        Assert.Equal("File: " + p + "ped", File.ReadAllLines(Path.Combine(this.projectDir, "report.txt")).Last());
    }

    [Fact]
    public void TraitValuesEndPedLinesAndNameTraits()
    {
        ProjectFolder project = Project("S1 Male;S2 Female", "rs1 1 1000 AA AB", "S1 P1 F1 0 0 1;S2 P2 F1 0 0 2");
        // The blank line between the two trait rows must be skipped without a message.
        Set("TraitDataFile", Write("traits.txt", "Sample ID\tHeight\tWeight", "S1 180 82;;S2 165 60"));
        Generate(project);

        // Trait values follow the genotypes with no trailing space. S2 is Female with AB, giving
        // "2 2 1 2".
        Assert.Equal(new[] { "F1 S1 0 0 1 1 1 1 180 82", "F1 S2 0 0 2 2 1 2 165 60" }, Output("ped"));
        // Skip(2) passes "A\tCondition" and the single marker line.
        Assert.Equal(new[] { "T\tHeight", "T\tWeight" }, Output("dat").Skip(2));
        // GenerateTblFile is a public method of the plug-in, run on its own after the report.
        this.plugin.GetType().GetMethod("GenerateTblFile").Invoke(this.plugin, null);
        Assert.Equal(new[] { "TRAIT\tHeight", "TRAIT\tWeight" }, Output("tbl"));
    }

    [Fact]
    public void MapPlacesSnpsOnShippedGeneticDistanceFile()
    {
        Generate(Project("S1 Male", "a 1 2500000 AA;b 22 150000000 AA;c XY 500000 AA;d Y 7000000 AA;e MT 8000 AA", "S1 P1 F1 0 0 1"));

        Assert.Equal(new[] { 2.5f, 150f, 0.5f, 7f, 0.008f }, MapPositions(), new FloatComparer());
    }

    [Fact]
    public void ProbandIDsStandForSamplesParentsAndTraitRowsInTabDelimitedPed()
    {
        ProjectFolder project = Project("S1 Male;S2 Female;S3 Male", "rs1 1 1000 AA AB AB", Family);
        Set("TraitDataFile", Write("traits.txt", "Sample ID\tHeight\tWeight", "S3 172 70"));
        Set("UseProbandIDs", true);
        Set("UseTabDelimited", true);
        Generate(project);

        // S3 becomes P3 with parents P1 and P2, and its trait row is still found by Sample ID.
        Assert.Equal("F1\tP3\tP1\tP2\t1\t2\t1\t2\t172\t70", Output("ped")[2]);
    }

    [Fact]
    public void LeavesOutExcludedSamplesAndSnpsAndSamplesMissingFromPedigree()
    {
        ProjectFolder project = Project("S1 Male;S9 Male;S2 Female;S3 Male", "rs1 1 1000 AA AA AB BB;rs2 1 2000 AA AA AB BB;rs3 1 3000 AA AA BB AB", Family);
        // Index 0 is S1 and SNP index 1 is rs2. S1 still appears as S3's father, because parents
        // are written by name.
        project.ExcludedSamples.Add(0);
        project.ExcludedSNPs.Add(1);
        Set("NotifyAboutMissingSamples", true);
        List<string> messages = Generate(project);

        // S9 is not in Family, so it is reported and given no ped line.
        Assert.Equal(new[] { "Sample ID: S9 was not found in Pedigree file." }, messages);
        Assert.Equal(new[] { "F1 S2 0 0 2 1 1 2 2 2 ", "F1 S3 S1 S2 1 2 2 2 1 2 " }, Output("ped"));
        Assert.Equal(new[] { "rs1", "rs3" }, Output("map").Select(line => line.Split('\t')[1]));
        Assert.Equal(new[] { "A\tCondition", "M\trs1", "M\trs3" }, Output("dat"));
    }

    [Fact]
    public void PedigreeFileChecks()
    {
        Assert.Equal(new[] { "Please provide the full path to the pedigree file.  Exiting report..." }, Generate(Project("S1 Male", "rs1 1 1000 AA", null)));
        ProjectFolder project = Project("S1 Male;S2 Male", "rs1 1 1000 AA AB", "S2 P2 F1 0 0 1;S7 P7 F1 0 0 1");
        // S1, the only included sample, is missing from a pedigree that holds S2 and S7, so no ped
        // file may be written.
        project.ExcludedSamples.Add(1); // the pedigree names no included sample
        Assert.Equal(new[] { "The sample names in pedigree file do not match this project.  Exiting report..." }, Generate(project));
        Assert.False(File.Exists(Path.Combine(this.projectDir, "Proj.ped")));

        // A new plug-in with its own properties, so the first two runs leave nothing behind.
        this.plugin = NewPlugin();
        project = Project("S1 Male;S2 Male", "rs1 1 1000 AA AB", "S1 P1 F1 0 0 1;S1 P1 F9 0 0 2;S2 P2 F1 0 0 1");
        // Appended directly because Write would turn the space in "S 5" into a tab.
        File.AppendAllText(Path.Combine(this.projectDir, "pedigree.txt"), "S 5\tP5\tF1\t0\t0\t1\n");
        Assert.Equal(new[] { "Skipping Duplicate Sample ID: S1", "Whitespace in sample names not allowed: S 5" }, Generate(project));
        // The first S1 row (F1, unaffected) is kept and the F9 duplicate dropped.
        Assert.Equal(new[] { "F1 S1 0 0 1 1 1 1 ", "F1 S2 0 0 1 1 1 2 " }, Output("ped"));
    }

    [Fact]
    public void GeneticMapInterpolatesAndExtrapolatesBetweenDistinctRows()
    {
        // Rows out of order; m3 lies within 0.5 cM of m2, and m4 within 0.5 cM of m5; all of chromosome 2 within 0.5 cM; a blank line at the end.
        string map = Write("map.txt", "1\tm1\t0\t2000000\t2.6", "1 m5 0 4200000 4.8;1 m2 0 1000000 0.5;1 m3 0 1200000 0.8;1 m4 0 4000000 4.4;M mt 0 100 3.25;2 n1 0 1000000 1;2 n2 0 2000000 1.2;");
        Set("GeneticDistanceFileName", map);
        Generate(Project("S1 Male", "a 1 3000000 AA;b 1 900000 AA;c 1 100000 AA;d 1 5200000 AA;e MT 99999 AA;f 9 5000 AA;g 2 500000 AA;h 2 3000000 AA", "S1 P1 F1 0 0 1"));

        // Expected values: a = 2.6 + 1.0 × (4.4 − 2.6)/(4.0 − 2.0) = 3.5. b = 0.5 − 0.1 × 2.1 =
        // 0.29, using slope m2 to m1, with m3 passed over. c would be 0.5 − 0.9 × 2.1 < 0, so it
        // is 0. d = 4.8 + 1.0 × 1.0 = 5.8, using slope m1 to m5, with m4 passed over. e takes M's
        // single value 3.25 and f, with no chromosome 9 rows, gets 0. g and h use n1 to n2 at 0.2
        // per Mb.
        Assert.Equal(new[] { 3.5f, 0.29f, 0f, 5.8f, 3.25f, 0f, 0.9f, 1.4f }, MapPositions(), new FloatComparer());

        this.plugin = NewPlugin();
        Set("GeneticDistanceFileName", "missing.txt");
        Assert.StartsWith("Genetic distance file not found: ", Generate(Project("S1 Male", "a 1 3000000 AA", "S1 P1 F1 0 0 1")).Single());
        // After the missing-file message the report still runs, placing every SNP at 0.
        Assert.Equal(new[] { 0f }, MapPositions());
    }

    [Fact]
    public void ProbeInfoSortsChromosomesNumericallyThenXYAndM()
    {
        Type probeInfo = this.plugin.GetType().Assembly.GetType("MerlinInputReport.ProbeInfo");
        ArrayList probes = new ArrayList();
        foreach (string chr in new[] { "M", "10", "Y", "chr3", "X", "Un", "2" })
        {
            object probe = Activator.CreateInstance(probeInfo);
            probeInfo.GetField("chr").SetValue(probe, chr);
            probes.Add(probe);
        }
        probes.Sort();

        // Numbers sort by value (including "chr3" as 3), then X, Y and M, and an unrecognised name
        // goes last.
        Assert.Equal(new[] { "2", "chr3", "10", "X", "Y", "M", "Un" }, probes.Cast<object>().Select(probe => probeInfo.GetField("chr").GetValue(probe)));
    }

    private class FloatComparer : IEqualityComparer<float>
    {
        /// <summary>
        /// Tolerates float rounding in the map values. The constant hash keeps hashing consistent
        /// with this loose equality.
        /// </summary>
        public bool Equals(float x, float y) => Math.Abs(x - y) < 0.0001f;

        public int GetHashCode(float value) => 0;
    }
}
