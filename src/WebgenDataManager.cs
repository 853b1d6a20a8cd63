/*
 * Holds telemetry for one device in shared static state and posts it through the tracking library.
 * Text builds up in the string builder and detail pairs in _ledmDict until PostDataToPepto starts
 * the tracker and posts a survey form carrying that text, then the details. It then clears the
 * state; on an exception ClearData does the same.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HP.PdsmqManaged.Extra.Tracking;
using HP.PdsmqManaged.Extra.Eventing;
using HP.PdsmqManaged.Extra.Eventing.SessionTracker;
using System.Linq;
using HP.PdsmqManaged.Core;
using HP.PdsmqManaged.Core.Utils;

namespace PSDrTelemetryWatch
{
    public static class WebgenDataManager
    {
        static StringBuilder _telemetryDataString = new StringBuilder();
        public static StringBuilder TelemetryDataString
        {
            get { return _telemetryDataString; }
            // The setter appends instead of replacing, so assigning "a" and then "b" leaves "ab";
            // only Clear empties it.
            set { _telemetryDataString.Append(value); }
        }
        public static Dictionary<string, string> strSurveyDict = new Dictionary<string, string>();
        public static Dictionary<string, string> _ledmDict = new Dictionary<string, string>();
        /// <summary>
        /// Declared async void, so callers cannot await it or see its exceptions. If the tracker is
        /// not started, nothing is posted or cleared, and the data waits for the next call.
        /// </summary>
        public async static void PostDataToPepto()
        {
            try
            {        
                Settings.LocalSettingsSubfolder = AppDomain.CurrentDomain.BaseDirectory;
                await AutoTracker.Instance.StartupAsync(
                "PSDrTelemetryWatch",
                new OnRamp(OnRamp.HowType.Programmatic, OnRamp.WhyType.Unknown));

                if (AutoTracker.Instance.IsStarted)
                {
                    await AutoTracker.Instance.SetUserOptInAsync(true);
                    FillSurveyDictionary();
                    EventingEvent ee = EventingActors.EventingUser.Submitted(new GenericForm("x-cscr_psdr_form_survey/1.0", strSurveyDict));
                    await AutoTracker.Instance.PostEventAsync(ee);

                    // Clearing here lets the next FillSurveyDictionary call add the same keys
                    // without a duplicate-key exception.
                    strSurveyDict.Clear();
                    TelemetryDataString.Clear();

                    if (_ledmDict.Any())
                    {
                        await AutoTracker.Instance.PostDataAsync(_ledmDict, "dev_detail_ledm");
                        _ledmDict.Clear();
                    }
                }
            }
            catch (Exception)
            {
                // A failed post drops this device's data too, so the next device's Add calls do
                // not meet its keys.
                ClearData();
            }
        }

        /// <summary>
        /// Add throws on an existing key, so the dictionary must be empty first; only the eighth
        /// answer carries the collected text.
        /// </summary>
        public static void FillSurveyDictionary()
        {
            strSurveyDict.Add(Constants.QUESTION1, string.Empty);
            strSurveyDict.Add(Constants.QUESTION2, string.Empty);
            strSurveyDict.Add(Constants.QUESTION3, string.Empty);
            strSurveyDict.Add(Constants.QUESTION4, string.Empty);
            strSurveyDict.Add(Constants.QUESTION5, string.Empty);
            strSurveyDict.Add(Constants.QUESTION6, string.Empty);
            strSurveyDict.Add(Constants.QUESTION7, string.Empty);
            strSurveyDict.Add(Constants.QUESTION8, TelemetryDataString.ToString());          
        }

        public static void ClearData()
        {
            _telemetryDataString.Clear();
            strSurveyDict.Clear();
            _ledmDict.Clear();
        }
    }
}
