// Stands in for GenomeStudio's project data: the samples and SNP calls that the host hands a report
// plug-in, read from a project folder's "Samples Table.txt" and "Full Data Table.txt" as GenomeStudio
// exports them (tab-delimited, a header row). A Full Data Table column "<Sample ID>.<sub column>"
// belongs to that sample's super column; the other columns are independent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Illumina.GenomeStudio.Reports
{
    /// <summary>
    /// Serves a report the samples and genotype table read from two tab-delimited files in the
    /// project folder. The constructor splits each Full Data Table header at its last dot into
    /// super and sub column names, and keeps headers without a dot as independent columns. Later
    /// lookups find a cell by rebuilding the "super.sub" header. Exclusions come only from the two
    /// public sets, and progress goes to the console.
    /// </summary>
    public class ProjectFolder : IReportInformation, IGenomeStudioTable, ISampleTable
    {
        public HashSet<int> ExcludedSamples = new HashSet<int>();
        public HashSet<int> ExcludedSNPs = new HashSet<int>();

        private string[] sampleHeader;
        private string[] dataHeader;
        private List<string[]> sampleRows;
        private List<string[]> dataRows;
        private List<int> independentColumns = new List<int>();
        private List<string> superColumnNames = new List<string>();
        private List<string> subColumnNames = new List<string>();

        public ProjectFolder(string projectDir, string reportFileName)
        {
            this.Filename = Path.Combine(projectDir, reportFileName);
            this.sampleRows = ReadTable(Path.Combine(projectDir, "Samples Table.txt"), out this.sampleHeader);
            this.dataRows = ReadTable(Path.Combine(projectDir, "Full Data Table.txt"), out this.dataHeader);

            for (int column = 0; column < this.dataHeader.Length; ++column)
            {
                int dot = this.dataHeader[column].LastIndexOf('.');
                if (dot < 0)
                {
                    this.independentColumns.Add(column);
                    continue;
                }
                string superColumnName = this.dataHeader[column].Substring(0, dot);
                string subColumnName = this.dataHeader[column].Substring(dot + 1);
                if (!this.superColumnNames.Contains(superColumnName))
                {
                    this.superColumnNames.Add(superColumnName);
                }
                if (!this.subColumnNames.Contains(subColumnName))
                {
                    this.subColumnNames.Add(subColumnName);
                }
            }
        }

        private static List<string[]> ReadTable(string path, out string[] header)
        {
            string[] lines = File.ReadAllLines(path);
            header = lines[0].Split('\t');
            return lines.Skip(1).Select(line => line.Split('\t')).ToList();
        }

        public string Filename { get; }

        public int NumberOfSamples => this.sampleRows.Count;

        public SampleInformation GetSampleData(int index) => new SampleInformation(GetSampleData(index, "Sample ID").ToString());

        public bool SampleIncluded(int index) => !this.ExcludedSamples.Contains(index);

        public bool SNPIncluded(int index) => !this.ExcludedSNPs.Contains(index);

        public void UpdateProgressMessage(string message) => Console.WriteLine(message);

        public void UpdateProgressPercent(int percent) => Console.WriteLine(percent + "%");

        public IGenomeStudioTable GetTableInformation() => this;

        public IGenomeStudioTable GetFullDataTableInformation() => this;

        public ISampleTable GetSampleTableInformation() => this;

        public object GetSampleData(int index, string columnName) => this.sampleRows[index][Array.IndexOf(this.sampleHeader, columnName)];

        // The folder holds one SNP table, the Full Data Table, whatever table name is asked for.
        public int NumberOfRows(string tableName) => this.dataRows.Count;

        public int IndependentColumnIndex(string tableName, string columnName) => this.independentColumns.IndexOf(Array.IndexOf(this.dataHeader, columnName));

        public object IndependentColumnValue(string tableName, int rowIndex, int columnIndex) => this.dataRows[rowIndex][this.independentColumns[columnIndex]];

        public string[] SuperColumnNames(string tableName) => this.superColumnNames.ToArray();

        public int SuperColumnIndex(string tableName, string superColumnName) => this.superColumnNames.IndexOf(superColumnName);

        public int SubColIndex(string tableName, string subColumnName) => this.subColumnNames.IndexOf(subColumnName);

        public object SubColumnValue(string tableName, int rowIndex, int superColumnIndex, int subColumnIndex)
        {
            string columnName = this.superColumnNames[superColumnIndex] + "." + this.subColumnNames[subColumnIndex];
            return this.dataRows[rowIndex][Array.IndexOf(this.dataHeader, columnName)];
        }
    }
}
