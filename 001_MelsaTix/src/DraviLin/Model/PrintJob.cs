/*
 * Holds one report to print: an id, a name, a description and the report text, with the three
 * strings starting empty.
 */
namespace DraviLin.Model
{
    public class PrintJob
    {
        public int Id { get; set; }
        public string ReportName { get; set; }
        public string ReportDescription { get; set; }
        public string ReportText { get; set; }

        public PrintJob()
        {
            ReportName = "";
            ReportDescription = "";
            ReportText = "";
        }
    }
}
