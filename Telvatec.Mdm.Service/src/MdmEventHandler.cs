/*
 * Routes events from inputs to the WCF clients kept in the static subscriber lists of the config
 * and measurement services. Response events go to every input; measurement data goes to both
 * lists; base and device config updates go only to config clients. Each client is called on its
 * own task, or through Parallel.ForEach for base updates. A client that throws or whose channel is
 * not open is removed by ConfigCallbackLost or MeasurementCallbackLost, which reset the connection
 * state once its list is empty. A five-minute timer sends KeepAlive to every client, so dead
 * sessions are dropped even when no data flows.
 */
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Telvatec.Mdm.Service
{
    /// <summary>
    /// All Events from MDM are Processet in this Class
    /// </summary>
    internal class MdmEventHandler
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Repeats every five minutes, since AutoReset is left at its default of true; Elapsed is
        /// raised on a thread-pool thread, so it can overlap the event handlers.
        /// </summary>
        private System.Timers.Timer _keepAliveTimer;

        /// <summary>
        /// Initial count 1, so only one UpdatedConfigData call delivers at a time; the other
        /// handlers do not use it.
        /// </summary>
        private SemaphoreSlim _semaphore = new SemaphoreSlim(1);

        /// <summary>
        /// One entry per device, overwritten with the local time of its latest measurement; only
        /// NewMeasureDataMeasurementService writes it.
        /// </summary>
        internal readonly Dictionary<MeasurementDevice, DateTime> LastMeasurement = new Dictionary<MeasurementDevice, DateTime>();

        /// <summary>
        /// Matches a number with a comma decimal part and optional dot-grouped thousands, plus one
        /// following character that is not a digit or dot, or the end of the string; for example
        /// "1.002.213,00;" matches whole.
        /// </summary>
        private readonly Regex _regex = new Regex(@"\d+(\.\d{3})*,\d+([^\d\.]|$)");

        /// <summary>
        /// Konstruktor der Eventhandlung und Eventregelung
        /// </summary>
        public MdmEventHandler()
        {
            _logger.Trace("MdmEventHandler Construktor");

            // 5 * 60 * 1000 = 300000 ms, that is five minutes.
            _keepAliveTimer = new System.Timers.Timer(5 * 60 * 1000);

            _keepAliveTimer.Elapsed += KeepAliveTimer_Elapsed;

            // Starts the timer at construction, so the first KeepAlive goes out five minutes after
            // the handler is created.
            _keepAliveTimer.Enabled = true;
        }

        /// <summary>
        /// Alle Inputs bekommen neue Daten
        /// </summary>
        /// <param name="sender"> Sender des Events </param>
        /// <param name="e"> Argument des Events </param>
        public void NewResponseData(object sender, EventArgs e)
        {
            _logger.Trace("MdmEventHandler NewResponseData(Sender: {0}, Event: {1})", sender, e);

            // Every input gets the same event object; e must be an EventResponseData or the cast
            // throws.
            foreach (var input in Database.Instance.InputList.Values)
            {
                ((InputBase)input).ResponseData((EventResponseData)e);
            }
        }

        /// <summary>
        /// Neue Werte werden an den Config Client gesendet
        /// </summary>
        /// <param name="sender"> Sender des Events </param>
        /// <param name="e"> Argument des Events </param>
        public void NewMeasureDataConfigService(object sender, EventArgs e)
        {
            _logger.Trace("MdmEventHandler NewMeasureDataConfigService(Sender: {0}, Event: {1})");

            string input = ((InputBase)sender).Id;
            string data = ((EventMeasureData)e).MeasureData;
            string serialnumber = ((EventMeasureData)e).Sender.SerialNumber;

            _logger.Debug("NewMeasureDataConfigService: {0} , {1} , {2}", input, serialnumber, data);

            // The lock is held while walking the list because ConfigCallbackLost removes entries
            // under this same lock; Monitor locks are reentrant, so the call in the else branch on
            // this thread does not block.
            lock (MdmWcfConfigService.configSubscribers)
            {
                // Walks backwards so that removing the current entry in ConfigCallbackLost leaves
                // the lower indexes still valid.
                for (var i = MdmWcfConfigService.configSubscribers.Count - 1; i >= 0; i--)
                {
                    MdmWcfConfigCallback callback = MdmWcfConfigService.configSubscribers[i];

                    if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                    {
                        // The client is called on a task so a slow client does not hold the lock;
                        // callback is declared inside the loop, so each lambda captures its own
                        // client.
                        Task.Factory.StartNew((() =>
                        {
                            try
                            {
                                callback.OnNewMeasure(input, serialnumber, data);
                            }
                            catch (Exception ioe)
                            {
                                _logger.Error("NewMeasureData Config Timeout Error: {0}", ioe);
                                // Callback is Dead!
                                ConfigCallbackLost(callback);
                            }
                        }));
                    }
                    else
                    {
                        ConfigCallbackLost(callback);
                    }
                }
            }
        }

        /// <summary>
        /// Neue Werte werden an den Measurement Client gesendet
        /// </summary>
        /// <param name="sender"> Sender des Events </param>
        /// <param name="e"> Argument des Events </param>
        public void NewMeasureDataMeasurementService(object sender, EventArgs e)
        {
            _logger.Trace("MdmEventHandler NewMeasureDataMeasurementService(Sender: {0}, Event: {1})");

            string input = ((InputBase)sender).Id;
            string data = ((EventMeasureData)e).MeasureData;
            string serialnumber = ((EventMeasureData)e).Sender.SerialNumber;
            // Recorded before the decimals are rewritten and before any client is called, so a
            // device counts as measured even when no client is subscribed.
            LastMeasurement[((EventMeasureData)e).Sender] = DateTime.Now;

            _logger.Debug("NewMeasureDataMeasurementService: {0} , {1} , {2}", input, serialnumber, data);

            // Only measurement clients get the rewritten decimals; config clients receive the raw
            // text.
            data = CorrectDecimal(data);

            lock (MdmWcfMeasurementService.measurementSubscribers)
            {
                for (var i = MdmWcfMeasurementService.measurementSubscribers.Count - 1; i >= 0; i--)
                {
                    MdmWcfMeasurementCallback callback = MdmWcfMeasurementService.measurementSubscribers[i];

                    if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                    {
                        Task.Factory.StartNew((() =>
                        {
                            try
                            {
                                callback.OnNewMeasure(input, serialnumber, data);
                            }
                            catch (Exception ioe)
                            {
                                _logger.Error("NewMeasureData Timeout Error: {0}", ioe);
                                // Callback is Dead!
                                MeasurementCallbackLost(callback);
                            }
                        }));
                    }
                    else
                    {
                        MeasurementCallbackLost(callback);
                    }
                }
            }
        }

        /// <summary>
        /// Dekodiert 1,002,213.00
        /// </summary>
        private string CorrectDecimal(string measureData)
        {
            // Every match in the string is replaced with the evaluator's result; text outside the
            // matches is left unchanged.
            return _regex.Replace(measureData, match => evaluator(match));
        }

        private string evaluator(Match m)
        {
            string val = m.Value;
            // Drops the last character of the match, which is either the delimiter or, at the end
            // of the string, the final digit.
            val = val.Substring(0, val.Length - 1);

            // Swaps the separators through ';' as a temporary, so commas and dots do not overwrite
            // each other: "1.002,5" becomes "1.002;5", then "1,002;5", then "1,002.5".
            val = val.Replace(','  , ';');
            val = val.Replace('.', ',');
            val = val.Replace(';','.');

            // val is one character shorter than the match, so this re-appends the dropped
            // character unchanged: "12,5" at the end of the string gives "12." plus "5", which is
            // "12.5".
            return val + m.Value.Substring(val.Length, 1);
        }

        /// <summary>
        /// Neue Konfiguration Trafische
        /// </summary>
        /// <param name="sender"> Sender des Events </param>
        /// <param name="e"> Argument des Events </param>
        public void UpdatedConfigData(object sender, EventArgs e)
        {
            _logger.Trace("MdmEventHandler UpdatedConfigData(Sender: {0}, Event: {1})");

            // The input id comes from the event, not from sender as in the other handlers.
            string input = ((EventUpdatedConfig)e).Id;
            string parameter = ((EventUpdatedConfig)e).Parameter;
            string[] value = ((EventUpdatedConfig)e).Value;

            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("UpdatedConfigData: {0} , {1} , {2} ", input, parameter, string.Join(";", value));
            }

            // Blocks until an earlier UpdatedConfigData has finished delivering to every client.
            _semaphore.Wait();
            try
            {
                MdmWcfConfigCallback[] subscribers;
                lock (MdmWcfConfigService.configSubscribers)
                {
                    // Copies the list under the lock and then releases it, so ConfigCallbackLost
                    // can remove entries while the copy is being walked.
                    subscribers = MdmWcfConfigService.configSubscribers.ToArray();
                }
                {
                    // Parallel.ForEach returns only after every client call has finished, so the
                    // semaphore covers the whole delivery, unlike the fire-and-forget tasks used
                    // elsewhere.
                    Parallel.ForEach(
                        subscribers,
                        callback =>
                            {
                                if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                                {
                                    try
                                    {
                                        callback.OnBaseUpdate(input, parameter, value);
                                    }
                                    catch (Exception ioe)
                                    {
                                        _logger.Error("UpdatedConfigData Timeout Error: {0}", ioe);
                                        // Callback is Dead!
                                        ConfigCallbackLost(callback);
                                    }
                                }
                                else
                                {
                                    ConfigCallbackLost(callback);
                                }
                            });
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Neue Konfiguration des Transmitter
        /// </summary>
        /// <param name="sender"> Sender des Events </param>
        /// <param name="e"> Argument des Events </param>
        public void UpdatedDeviceConfigData(object sender, EventArgs e)
        {
            _logger.Trace("MdmEventHandler UpdatedDeviceConfigData(Sender: {0}, Event: {1})");

            // The input id comes from sender, and the serial number comes from the event.
            string input = ((InputBase)sender).Id;
            string parameter = ((EventUpdatedConfig)e).Parameter;
            string serialNumber = ((EventUpdatedConfig)e).SerialNumber;
            string[] value = ((EventUpdatedConfig)e).Value;

            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("UpdatedDeviceConfigData: {0} , {1} , {2} , {3}", input, serialNumber, parameter, string.Join(";", value));
            }

            lock (MdmWcfConfigService.configSubscribers)
            {
                for (var i = MdmWcfConfigService.configSubscribers.Count - 1; i >= 0; i--)
                {
                    MdmWcfConfigCallback callback = MdmWcfConfigService.configSubscribers[i];

                    if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                    {
                        Task.Factory.StartNew((() =>
                        {
                            try
                            {
                                callback.OnDeviceUpdate(input, serialNumber, parameter, value);
                            }
                            catch (Exception ioe)
                            {
                                _logger.Error("UpdatedDeviceConfigData Timeout Error: {0}", ioe);
                                // Callback is Dead!
                                ConfigCallbackLost(callback);
                            }
                        }));
                    }
                    else
                    {
                        ConfigCallbackLost(callback);
                    }
                }
            }
        }

        /// <summary>
        /// Pings both subscriber lists in the same way the data handlers do, so clients whose
        /// channel is no longer open or whose call throws are removed.
        /// </summary>
        private void KeepAliveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Debug("Keep Alive");

            try
            {
                // Each list is walked under its own lock, the one the lost handlers take to remove
                // entries, so both loops run backwards; the config list is let go before the
                // measurement one is taken, since a lost measurement client tells config clients.
                lock (MdmWcfConfigService.configSubscribers)
                {
                    for (var i = MdmWcfConfigService.configSubscribers.Count - 1; i >= 0; i--)
                    {
                        MdmWcfConfigCallback callback = MdmWcfConfigService.configSubscribers[i];

                        if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                        {
                            Task.Factory.StartNew((() =>
                            {
                                try
                                {
                                    callback.KeepAlive();
                                }
                                catch (Exception ioe)
                                {
                                    _logger.Error("KeepAlive Config Timeout Error: {0}", ioe);
                                    // Callback is Dead!
                                    ConfigCallbackLost(callback);
                                }
                            }));
                        }
                        else
                        {
                            ConfigCallbackLost(callback);
                        }
                    }
                }
                lock (MdmWcfMeasurementService.measurementSubscribers)
                {
                    for (var i = MdmWcfMeasurementService.measurementSubscribers.Count - 1; i >= 0; i--)
                    {
                        MdmWcfMeasurementCallback callback = MdmWcfMeasurementService.measurementSubscribers[i];

                        if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                        {
                            Task.Factory.StartNew((() =>
                            {
                                try
                                {
                                    callback.KeepAlive();
                                }
                                catch (Exception ioe)
                                {
                                    _logger.Error("KeepAlive Measurement Timeout Error: {0}", ioe);
                                    // Callback is Dead!
                                    MeasurementCallbackLost(callback);
                                }
                            }));
                        }
                        else
                        {
                            MeasurementCallbackLost(callback);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called from the locked loops and from failing tasks; the list is changed under its own
        /// lock, as the existing comment states.
        /// </summary>
        private void ConfigCallbackLost(MdmWcfConfigCallback callback)
        {
            _logger.Error("> Config Session lost");

            // Callbacks fail on their own tasks, so the list is changed under the lock its loops take.
            lock (MdmWcfConfigService.configSubscribers)
            {
                MdmWcfConfigService.configSubscribers.IndexOf(callback);
                MdmWcfConfigService.configSubscribers.Remove(callback);
                // Runs even when Remove found nothing, so a second loss report for the same client
                // repeats the reset if the list is empty.
                if (MdmWcfConfigService.configSubscribers.Count == 0)
                {
                    // When no config client is left, every input and output is marked as having no
                    // config client connected.
                    foreach (IInputBase input in Database.Instance.InputList.Values)
                    {
                        ((InputBase)input).ConfigClientConnected = false;
                    }
                    foreach (OutputBase output in Database.Instance.OutputList.Values)
                    {
                        output.ConfigClientConnected = false;
                    }
                }
            }
        }

        private void MeasurementCallbackLost(MdmWcfMeasurementCallback callback)
        {
            _logger.Error("> Measurement Session lost");

            // The same lock that SubscribeMeasurementCallback and the handler loops take on this
            // list.
            lock (MdmWcfMeasurementService.measurementSubscribers)
            {
                MdmWcfMeasurementService.measurementSubscribers.IndexOf(callback);
                MdmWcfMeasurementService.measurementSubscribers.Remove(callback);
                // The same reset that UnsubscribeMeasurementCallback performs; it undoes the state
                // that SubscribeMeasurementCallback sets for the first subscriber.
                if (MdmWcfMeasurementService.measurementSubscribers.Count == 0)
                {
                    Database.Instance.WcfMeasurementClientConnected = false;
                    Database.Instance.WcfClientName = "";
                }
            }
        }
    }
}
