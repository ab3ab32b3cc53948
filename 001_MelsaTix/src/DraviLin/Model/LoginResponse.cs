/*
 * The result of a login: contractors, settings, menu options, inspection items, labels, and any
 * failure text.
 */
using System.Collections.Generic;

using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class LoginResponse
    {
        public List<Contractor> Contractors { get; set; }
        public Settings Settings { get; set; }
        public List<MainMenuOption> MainMenuOptions { get; set; }
        public string WebServiceError { get; set; }
        public bool OnDuty { get; set; }
        public List<Inspection> InspectionItems { get; set; }
        public List<LabelText> Labels { get; set; }
        public string FailureMessage { get; set; }

        /// <summary>
        /// Only these four members get defaults. Settings, MainMenuOptions and WebServiceError stay
        /// null until set.
        /// </summary>
        public LoginResponse()
        {
            Contractors = new List<Contractor>();
            Labels = new List<LabelText>();
            InspectionItems = new List<Inspection>();
            FailureMessage = "";
        }
    }
}
