using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using System;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.CallContext;
using System.Net;
using System.Text.RegularExpressions;
using Zalmevan.Configurations.Enums;

namespace Zalmevan.ProductCore.Essentials.Tracking
{
    
    /// <summary>
    /// Buffers usage events and posts them in batches to the GA4 Measurement Protocol, either after
    /// one minute from the first buffered event or once 25 are waiting.
    /// </summary>
    public class AnalyticsApi
    {
        private enum HitType
        {
            @event, pageview, screenview
        }

        private string customerId;
        private List<object> eventsData;
        private string measurementId;
        private string apiSecret;
        static double timerInterval = 60000; // milliseconds (1 min)
        static int maxEventCount = 25; //GA4 allows max 25 events each time
        /// <summary>
        /// The "country" is only the local time zone id with "Standard Time" removed, read once per
        /// process.
        /// </summary>
        static string Country = System.TimeZoneInfo.Local.Id.Replace("Standard Time", string.Empty);
        private System.Timers.Timer timer;

        private object lockObject = new object();
        public AnalyticsApi(string customerId, string apiSecret, string measurementId)
        {
            this.customerId = customerId;
            this.apiSecret = apiSecret;
            this.measurementId = measurementId;
            createTimer();
        }
        
        #region GoogleAnalyticsEventTracking
        public void TrackEvent(string category, string action, string label, int? value = null)
        {
            Update(HitType.@event, category, action, label, value);
        }

        public void TrackPageview(string category, string action, string label, int? value = null)
        {
            Update(HitType.pageview, category, action, label, value);
        }

        public void TrackScreenview(string category, string action, string label, int? value = null)
        {
            Update(HitType.screenview, category, action, label, value);
        }

        
        private void Update(HitType type, string category, string action, string label, int? value = null)
        {
            // Both arguments are required because category becomes the event name and action the
            // event_action parameter.
            if (string.IsNullOrEmpty(category))
                throw new ArgumentNullException("category");
            if (string.IsNullOrEmpty(action))
                throw new ArgumentNullException("action");

            // build the  data for ga4
            Dictionary<string, object> eventData = new Dictionary<string, object>();//eventdata
            Dictionary<string, object> eventParams= new Dictionary<string, object>();//eventparams
            //name
            eventData["name"] = convertIntoEventName(category);

            // event_params
            eventParams.Add("event_action", action);
            
            //Application version
            eventParams.Add("app_name", MicroserviceContext.GetCurrentContext().GetCurrentProductId((int)Zalmevan.Configurations.Enums.ModulesEnum.SAM_CLOUD));

            eventParams.Add("app_version", InstallationConfig.productVersion);
            //For some reason, adding installationid under "user_properties" want work, so we add it as an event params too
            eventParams.Add("event_category", category);
            eventParams.Add("installationid", customerId);
            //Session serves no purpose in our case, adding it just to increase information about our events
            eventParams.Add("session_id", customerId);
            //Must if we have to log a higher amount of event
            eventParams.Add("engagement_time_msec", "100");

            // For screenviews the category doubles as the screen name and the action as the
            // document title.
            if (type == HitType.screenview)
            {
                // for screenviews, we use the hit arg as the screen name, and the title as the action
                eventParams.Add("screen_name", category);
                eventParams.Add("document_title", action);
            }
            if(!String.IsNullOrEmpty(label))
            {
                eventParams.Add("event_label", label);
            }
            if(value != null)
            {
                eventParams.Add("value", value.ToString());
            }
            //Event params add to main event data
            eventData["params"] = eventParams;
            //Add the main event data
            addEvents(eventData);
        }

        /// <summary>
        /// Throws on an empty string, which Update already rules out; for example "9 Reports/Run"
        /// becomes "A_Reports_Run".
        /// </summary>
        private string convertIntoEventName(string eventName)
        {
            //First character must be a letter
            if (Char.IsDigit(eventName[0]))
            {
                // Replace the first character with 'A'
                eventName = 'A' + eventName.Substring(1);
            }
            // Replace non-alphanumeric characters with underscores
            return Regex.Replace(eventName, @"[^a-zA-Z0-9]+", "_");
        }
        //To reduce number of posts of the same event repetitively.
        //Data are collected only for maximum of 1 min or maximum 25 events (based on GA)
        //TimerInterval is the preset time interval
        //If event Data exceed the maximum 25, send the data immediately
        private void addEvents(Dictionary<string, object> eventData)
        {
            List<object> fullEventList = null;
            //Allow only one thread access analytics object
            lock (lockObject)
            {
                // A full list of 25 is taken before the new event is added, and sent below without
                // waiting for the timer, so the list never grows past 25.
                if (eventsData != null && eventsData.Count >= maxEventCount)
                {
                    stopTimer();
                    fullEventList = eventsData;
                    eventsData = null;
                }
                //When the first event is received, creates a list and start time to send current events
                if (eventsData == null)
                {
                    eventsData = new List<object>();
                    startTimer();
                }
                eventsData.Add(eventData);
            }
            if (fullEventList != null)
                sendEvent(GetMeasurementData(fullEventList));
        }

        private void createTimer()
        {
            timer = new System.Timers.Timer();
            timer.Interval = timerInterval;
            // One-shot timer: it is started again only when the next first event of a batch
            // arrives.
            timer.AutoReset = false;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(sendDataMeasureMentDataByTimer);
        }

        //This method is executed when the timer elapses
        private void sendDataMeasureMentDataByTimer(object sender, EventArgs e)
        {
            List<object> currentEventList = null;
            lock (lockObject)
            {
                // An earlier manual send or Flush may already have taken the list, so an empty
                // buffer just returns.
                if (eventsData == null || eventsData.Count == 0)
                {
                    return ;
                }
                
                currentEventList = eventsData;
                eventsData = null;
            }

            Dictionary<string, object> measurementData = GetMeasurementData(currentEventList);

            sendEvent(measurementData);
        }
        private void stopTimer()
        {
            if (timer.Enabled)
                timer.Stop();
        }
        private void startTimer()
        {
            if (!timer.Enabled)
                timer.Start();
        }

        /// <summary>
        /// Sends whatever is buffered now, for example before shutdown, instead of waiting for the
        /// timer.
        /// </summary>
        public void Flush()
        {
            List<object> currentEventList = null;
            lock (lockObject)
            {
                if (eventsData == null || eventsData.Count == 0)
                {
                    Log.Info("AnalyticsApi.Flush: No pending events to flush");
                    return;
                }

                Log.Info($"AnalyticsApi.Flush: Flushing {eventsData.Count} pending events");
                stopTimer();

                currentEventList = eventsData;
                eventsData = null;
            }

            // Use the same method that the timer uses for sending
            Dictionary<string, object> measurementData = GetMeasurementData(currentEventList);
            sendEvent(measurementData);
        }

        /// <summary>
        /// The customer id fills both client_id and user_id, so every event from this installation
        /// is attributed to one user.
        /// </summary>
        private Dictionary<string, object> GetMeasurementData(List<object> eventsData) {
            return new Dictionary<string, object>
            {
                { "client_id", customerId },
                { "user_id", customerId},
                {
                    "user_properties", new Dictionary<string, object>
                    {
                        { "UserCountry", new Dictionary<string, object> { { "value", getCountry() } } }
                    }
                },
                {"events", eventsData }
            };
        }

        private void sendEvent(Dictionary<string, object> measurementData)
        {
            try
            {
                string analyticsUri = $"https://www.google-analytics.com/mp/collect?measurement_id={measurementId}&api_secret={apiSecret}";
                string serializedMeasurementData = JsonConvert.SerializeObject(measurementData);

                WebRequest req = WebRequest.Create(analyticsUri);
                req.Method = "POST";
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(serializedMeasurementData);
                req.ContentLength = bytes.Length;
                using (var os = req.GetRequestStream())
                {
                    os.Write(bytes, 0, bytes.Length);
                }

                //Must wait for the respond to complete. Caused freeze on delegation testing
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    resp.Close();
                }
            }
            catch (Exception ex)
            {
                Log.TrackException(ex);
            }
        }

        private string getCountry() {
            //Derived from the local time zone id
            return Country;
        }
        #endregion
    }
}
