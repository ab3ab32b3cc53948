/*
 * Holds one piece of label text identified by Key and Index, along with its report name, prefix
 * and printer. All strings default to "".
 */
using System;

namespace DraviLin.Model
{
    public class LabelText
    {
        public string Key { get; set; }

        public int Index { get; set; }

        public string Text { get; set; }

        public string ReportName { get; set; }

        public string ReportPrefix { get; set; }

        public string PrinterName { get; set; }

        public LabelText()
        {
            Key = "";
            Text = "";
            ReportName = "";
            ReportPrefix = "";
            PrinterName = "";
        }
    }
}
