// Stands in for GenomeStudio's report API (namespace Illumina.GenomeStudio.Reports), which no
// registry serves: only the members that the Merlin Input Report calls, taken from its calls.
namespace Illumina.GenomeStudio.Reports
{
    public abstract class ReportPlugin
    {
        public abstract object ReportProperties { get; set; }
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract string Company { get; }
        public abstract string Version { get; }
        public abstract string CreateDate { get; }
        public abstract void GenerateReport(IReportInformation reportData);
    }

    public interface IReportInformation
    {
        string Filename { get; }
        int NumberOfSamples { get; }
        SampleInformation GetSampleData(int index);
        bool SampleIncluded(int index);
        bool SNPIncluded(int index);
        void UpdateProgressMessage(string message);
        void UpdateProgressPercent(int percent);
        IGenomeStudioTable GetTableInformation();
        IGenomeStudioTable GetFullDataTableInformation();
        ISampleTable GetSampleTableInformation();
    }

    public class SampleInformation
    {
        public SampleInformation(string sampleID)
        {
            this.SampleID = sampleID;
        }

        public string SampleID { get; }
    }

    public interface IGenomeStudioTable
    {
        int NumberOfRows(string tableName);
        int IndependentColumnIndex(string tableName, string columnName);
        object IndependentColumnValue(string tableName, int rowIndex, int columnIndex);
        string[] SuperColumnNames(string tableName);
        int SuperColumnIndex(string tableName, string superColumnName);
        int SubColIndex(string tableName, string subColumnName);
        object SubColumnValue(string tableName, int rowIndex, int superColumnIndex, int subColumnIndex);
    }

    public interface ISampleTable
    {
        object GetSampleData(int index, string columnName);
    }
}
