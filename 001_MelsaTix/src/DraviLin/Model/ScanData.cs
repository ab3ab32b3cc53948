/*
 * Pairs a scanned data string with the action string that goes with it.
 */
using System;


namespace DraviLin.Model
{
    public class ScanData
    {
        public string Data { get; set; }
        public string Action { get; set; }
        public ScanData()
        {
        }
    }
}
