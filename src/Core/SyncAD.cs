/*
 * Runs a sync cycle over the broker. When licensed, GetElementsToSync sends one parameter request
 * per stereotype to the sync-proxy queue. ReaderSyncConfiguration registers the handler for
 * replies on the sync queue. Each result reply that passes the tag and time checks is added to the
 * static SyncAccumulator buffer and restarts a one-shot five-second timer, so a burst is handled
 * together once replies stop arriving. BuildFinalObject then drains the buffer, groups elements
 * into exceptions, gets the user mapping and, only if users come back, publishes the combined
 * object plus a last-execution time for each element; log-puller requests go straight to
 * LogPuller.
 */
namespace SyncAD.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Timers;
    using Model;
    using Newtonsoft.Json;
    using RabbitMQ.Client;
    using RabbitMQ.Client.Events;

    internal class SyncAD
    {
        private readonly ConfigManager _cm;

        private readonly EntraIDManager _eIDm;

        private readonly RabbitManager _rbMQ;

        private readonly LogPuller _lp;

        public SyncAD(ConfigManager cm, RabbitManager rbMQ, LogPuller lp, EntraIDManager eIDm)
        {
            _cm = cm;
            _eIDm = eIDm;
            _rbMQ = rbMQ;
            _lp = lp;
        }

        public void GetElementsToSync()
        {
            _cm.logger.Log("DEBUG", "start GetElementsToSync", 0);

            if (_cm.LICENSED)
            {
                // These four stereotype strings are the same ones BuildFinalObject and
                // TagsParentValidator match on, so a change to one must be made in every place.
                var syncParameter = MakeSyncParameterModel("Is active", "True", "All users of AD group");
                var syncParameter1 = MakeSyncParameterModel("Is active", "True", "Ignore EA group");
                var syncParameter2 = MakeSyncParameterModel("Is active", "True", "Ignore EA user");
                var syncParameter3 = MakeSyncParameterModel("Is active", "True", "Ignore EA user group");

                // SendToRabbitSyncParameter logs and swallows its own failures, so a failed
                // publish does not stop the remaining sends.
                this.SendToRabbitSyncParameter(syncParameter);
                _cm.logger.Log("DEBUG", "sqlParameter with stereotype: " + syncParameter.Stereotype + " was sent to Rabbit", 0);
                this.SendToRabbitSyncParameter(syncParameter1);
                _cm.logger.Log("DEBUG", "sqlParameter with stereotype: " + syncParameter1.Stereotype + " was sent to Rabbit", 0);
                this.SendToRabbitSyncParameter(syncParameter2);
                _cm.logger.Log("DEBUG", "sqlParameter with stereotype: " + syncParameter2.Stereotype + " was sent to Rabbit", 0);
                this.SendToRabbitSyncParameter(syncParameter3);
                _cm.logger.Log("DEBUG", "sqlParameter with stereotype: " + syncParameter3.Stereotype + " was sent to Rabbit", 0);

                _cm.logger.Log("INFO", "All sqlParameter were sent to Rabbit", 0);
            }
            else
            {
                _cm.logger.Log("ERROR", "This computer is not licensed Please get a valid license at https://licencias.example", 0);
            }
        }

        /// <summary>
        /// Only the "All users of AD group" request carries a port rule, linked to "Must be members
        /// of EA group" with an empty target; the others get an empty list. The routing key and
        /// queue name point at the sync queue that ReaderSyncConfiguration consumes, while the
        /// request itself is published on the sync-proxy key.
        /// </summary>
        private SyncParameters MakeSyncParameterModel(string tagName, string tagValue, string stereotype)
        {
            this._cm.logger.Log("DEBUG", "start MakeSyncParameterModel", 0);
            List<SyncParameters.PortRule> portRules = new List<SyncParameters.PortRule>();
            if (stereotype == "All users of AD group")
            {
                portRules.Add(new SyncParameters.PortRule()
                {
                    StereotypeSource = "Must be members of EA group",
                    StereotypeTarget = string.Empty,
                });
            }

            return new SyncParameters()
            {
                TagName = tagName,
                TagValue = tagValue,
                Stereotype = stereotype,
                PortRules = portRules,
                RoutingKey = this._cm.MQ_SYNCENTRAID_ROUTING_KEY,
                MessageType = Message.Mode.GET_PARAMETERS,
                QueueName = this._cm.MQ_SYNCENTRAID_QUEUE_NAME,
                ProductName = this._cm.PRODUCT_NAME,
            };
        }

        public void ReaderSyncConfiguration()
        {
            // The handler is attached before BasicConsume below, so no delivery arrives without
            // it. The queue uses automatic acknowledgement, so a message whose handling throws is
            // logged here and is not redelivered.
            _rbMQ.consumerSyncEntraId.Received += (model, msj) =>
            {
                _cm.logger.Log("DEBUG", "ReaderSecurityConfiguration - Rabbit Received", 0);
                var message = Encoding.UTF8.GetString(msj.Body.ToArray());

                try
                {
                    // The type is detected by searching the raw text for "MessageType": followed
                    // directly by the enum's integer. A sender that puts a space after the colon
                    // matches neither branch, and its message is ignored.
                    if (message.Contains("\"MessageType\":" + (int)Message.Mode.GET_PARAMETERS_RESULT))
                    {
                        SecurityConfiguration element = JsonConvert.DeserializeObject<SecurityConfiguration>(message);
                        _cm.logger.Log("INFO", "Received the element '" + element.Name + "- Stereotype: " + element.Stereotype + " and guid: " + element.Guid, 0);

                        // Elements that fail either check are dropped without being buffered and
                        // without restarting the timer.
                        if (this.TagsParentValidator(element) && this.TimeValidator(element))
                        {
                            // Agregamos el mensaje al buffer compartido de forma segura
                            lock (SyncAccumulator._lock)
                            {
                                // The lock guards both the buffer and the timer reference, because
                                // BuildFinalObject drains the buffer from the timer's thread-pool
                                // thread.
                                SyncAccumulator.RawMessages.Add(element);

                                // Reiniciamos el temporizador de nuestro Acumulador Global
                                if (SyncAccumulator.AccumulationTimer != null)
                                {
                                    // Replacing the timer on every arrival keeps only the newest
                                    // countdown; replies at 0 s, 2 s and 4 s lead to a single
                                    // BuildFinalObject call at about 9 s.
                                    SyncAccumulator.AccumulationTimer.Stop();
                                    SyncAccumulator.AccumulationTimer.Dispose();
                                }

                                SyncAccumulator.AccumulationTimer = new Timer(5000);
                                SyncAccumulator.AccumulationTimer.Elapsed += (s, e) =>
                                {
                                    try
                                    {
                                        // System.Timers.Timer swallows exceptions thrown from
                                        // Elapsed, so without this catch a failure while building
                                        // would leave no trace in the log.
                                        this.BuildFinalObject();
                                    }
                                    catch (Exception ex)
                                    {
                                        _cm.logger.Log("ERROR", "BuildFinalObject-Exception: " + ex, 0);
                                    }
                                };
                                // The timer fires once; the next accepted reply creates a new one.
                                SyncAccumulator.AccumulationTimer.AutoReset = false;
                                SyncAccumulator.AccumulationTimer.Start();
                            }
                        }
                    }
                    else if (message.Contains("\"MessageType\":" + (int)Message.Mode.GET_PARAMETERS_LOGPULLER))   // LOG PULLER MODULE
                    {
                        SyncParameters syncParameter = JsonConvert.DeserializeObject<SyncParameters>(message);
                        // The log request is handled inline in this callback, so zipping and
                        // publishing finish before this handler returns.
                        _lp.LogPullerModuleMain(syncParameter);
                    }
                }
                catch (JsonSerializationException e)
                {
                    // This catch must stay ahead of the general one because
                    // JsonSerializationException derives from Exception.
                    _cm.logger.Log("ERROR", "ReaderSyncConfiguration: Incorrect Object Type: " + e, 0);
                }
                catch (Exception e)
                {
                    _cm.logger.Log("ERROR", "ReaderSyncConfiguration-Exception: " + e, 0);
                }
            };

            _rbMQ.readChannelSyncEntraId.BasicConsume(_cm.MQ_SYNCENTRAID_QUEUE_NAME, true, _rbMQ.consumerSyncEntraId);
        }

        // El método que aglutina los datos tras el periodo buffer
        private void BuildFinalObject()
        {
            List<SecurityConfiguration> batch;
            lock (SyncAccumulator._lock)
            {
                // A timer that fires after the buffer was already drained does nothing.
                if (SyncAccumulator.RawMessages.Count == 0) return;

                // Copiamos la ráfaga y limpiamos la lista principal
                batch = new List<SecurityConfiguration>(SyncAccumulator.RawMessages);
                // Clearing under the lock means replies that arrive while this batch is processed
                // start the next batch and its own timer.
                SyncAccumulator.RawMessages.Clear();
            }

            _cm.logger.Log("INFO", $"Procesando ráfaga de {batch.Count} elementos recibidos.", 0);

            // Creamos el objeto final fuera del lock para no retener el proceso mientras se obtienen los usuarios
            EntraIDElement entraIdElement = new EntraIDElement
            {
                EntraIdUsers = new List<EntraIdUser>(),
                UserGroupsExceptions = new List<UserGroupException>(),
                UserExceptions = new List<string>(),
                GroupExceptions = new GroupExceptions
                {
                    Exact = new List<string>(),
                    Prefix = new List<string>(),
                    Suffix = new List<string>()
                }
            };

            // Aglutinamos los datos agrupando por subconjuntos independientes dentro de la única ráfaga recibida
            entraIdElement.UserGroupsExceptions = batch
                .Where(m => m.Stereotype == "Ignore EA user group")
                .Select(m => new UserGroupException
                {
                    Login = m.TagValues.ContainsKey("EA User login") ? m.TagValues["EA User login"].Trim() : string.Empty,
                    Group = m.TagValues.ContainsKey("EA Group Name") ? m.TagValues["EA Group Name"].Trim() : string.Empty
                })
                .ToList();

            // User exceptions use each element's trimmed Name. The user-group exceptions above
            // read the login and group tags instead, and a missing tag gives an empty string.
            entraIdElement.UserExceptions = batch
                .Where(m => m.Stereotype == "Ignore EA user")
                .Select(m => m.Name.Trim())
                .ToList();

            var flatListGroupExceptions = batch.Where(m => m.Stereotype == "Ignore EA group").ToList();
            // Group exceptions are split by the case-sensitive "Match type" tag; an element with
            // no tags, no such tag, or another value such as "exact" ends up in none of the three
            // lists.
            entraIdElement.GroupExceptions.Exact = flatListGroupExceptions
                .Where(m => m.TagValues != null && m.TagValues.ContainsKey("Match type") && m.TagValues["Match type"] == "Exact")
                .Select(m => m.Name.Trim()).ToList();

            entraIdElement.GroupExceptions.Prefix = flatListGroupExceptions
                .Where(m => m.TagValues != null && m.TagValues.ContainsKey("Match type") && m.TagValues["Match type"] == "Prefix")
                .Select(m => m.Name.Trim()).ToList();

            entraIdElement.GroupExceptions.Suffix = flatListGroupExceptions
                .Where(m => m.TagValues != null && m.TagValues.ContainsKey("Match type") && m.TagValues["Match type"] == "Suffix")
                .Select(m => m.Name.Trim()).ToList();

            // Llamada única para poblar los usuarios con la carga combinada
            entraIdElement.EntraIdUsers = _eIDm.GetUsersMapping(batch);

            // With no users, nothing is published and no execution time is written back, so these
            // elements keep their old "Last execution at" for the next TimeValidator check.
            if (entraIdElement.EntraIdUsers.Count > 0)
            {
                SendToRabbitSecurityObject(entraIdElement);
                // Timestamps are sent only for this batch, after the combined object.
                // SendToRabbitSecurityObject swallows publish errors, so they are sent even if
                // that publish failed.
                SendLastReadToRabbit(batch);
            }
            else
            {
                _cm.logger.Log("INFO", "No EntraID users to sync with the received configuration. The final object was not sent to Rabbit", 0);
            }
        }

        /// <summary>
        /// Returns false only for an "Ignore EA user group" element whose "EA Group Name" or "EA
        /// User login" tag is present but empty or null. A missing tag passes, other stereotypes
        /// always pass, and the loop stops at the first empty tag.
        /// </summary>
        private bool TagsParentValidator(SecurityConfiguration modelSecurityConfig)
        {
            this._cm.logger.Log("DEBUG", "Start TagsParentValidator", 0);
            var validator = true;

            var tagValues = modelSecurityConfig.TagValues;
            var stereotype = modelSecurityConfig.Stereotype;
            foreach (var valuesClass in tagValues)
            {
                var tagValue = valuesClass.Value;
                var tagName = valuesClass.Key;
                if (stereotype == "Ignore EA user group")
                {
                    if (tagName == "EA Group Name" || tagName == "EA User login")
                    {
                        if (string.IsNullOrEmpty(tagValue))
                        {
                            this._cm.logger.Log("ERROR", "TagsParentValidator - Please fill tag value: " + tagName + " for SyncAWS element with guid: " + modelSecurityConfig.Guid + ", to sync element", 0);
                            validator = false;
                            break;
                        }
                    }
                }
            }

            this._cm.logger.Log("DEBUG", "TagsParentValidator = " + validator, 0);
            return validator;
        }

        /// <summary>
        /// Accepts an element only during the clock hour given by EXECUTE_ONLY_AFTER, and then only
        /// if it never ran or its last run plus EXECUTE_EVERY_HOURS is at or before the start of
        /// the current hour.
        /// </summary>
        private bool TimeValidator(SecurityConfiguration elementConfig)
        {
            _cm.logger.Log("DEBUG", "start TimeValidator", 0);
            // If the tag is missing, the indexer throws; the consumer handler logs it and the
            // element is not buffered.
            var LastExecutedAt = elementConfig.TagValues["Last execution at"];
            string executeOnlyAfter = this._cm.EXECUTE_ONLY_AFTER;
            string executeEveryHours = this._cm.EXECUTE_EVERY_HOURS;

            // The current time truncated to the hour: 14:37 gives 14:00 today.
            var hoursNow = DateTime.Today.AddHours(DateTime.Now.Hour);
            // EXECUTE_ONLY_AFTER is read by position, characters 0–1 as hours and 3–4 as minutes,
            // so "02:30" gives 02:30 today; only its hour is compared below.
            var hoursOnly = DateTime.Today.AddHours(double.Parse(executeOnlyAfter.Substring(0, 2)));
            var minutesOnly = hoursOnly.AddMinutes(double.Parse(executeOnlyAfter.Substring(3, 2)));

            bool executeValidation = false;
            DateTime lastExtractedAtFormat = default(DateTime);
            if (!string.IsNullOrEmpty(LastExecutedAt))
            {
                lastExtractedAtFormat = DateTime.ParseExact(LastExecutedAt, _cm.DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
                // A last run stored as 02:00 with EXECUTE_EVERY_HOURS "24" becomes 02:00 the next
                // day, so with "02:30" the element passes from 02:00 to 02:59 that day and is
                // refused at other hours.
                lastExtractedAtFormat = lastExtractedAtFormat.AddHours(Convert.ToDouble(executeEveryHours));
            }

            if ((string.IsNullOrEmpty(LastExecutedAt) && minutesOnly.Hour == hoursNow.Hour) || (lastExtractedAtFormat <= hoursNow && minutesOnly.Hour == hoursNow.Hour))
            {
                executeValidation = true;
            }
            else
            {
                _cm.logger.Log("INFO", "TimeValidator: " + "there are not elements with read data only or valid syncronize values for " +
                                       $"element with Guid: {elementConfig.Guid}. Waiting for valid items. read data only: {minutesOnly} / Time now: " +
                                       $"{hoursNow} / Temp time: {lastExtractedAtFormat}", 0);
            }

            _cm.logger.Log("DEBUG", "TimeValidator = " + executeValidation, 0);
            return executeValidation;
        }

        private void SendToRabbitSecurityObject(EntraIDElement securityObject)
        {
            _cm.logger.Log("DEBUG", "start SendSecurityObject", 0);
            try
            {
                // Convertimos el objeto de .NET a un objeto de texto String en formato Json.
                var securityObjectString = JsonConvert.SerializeObject(securityObject);

                // The combined object goes to the directory queue on its own channel.
                _rbMQ.Publish(securityObjectString, _cm.MQ_DIRECTORY_ROUTING_KEY, _rbMQ.publishChannelDirectory);
            }
            catch (Exception e)
            {
                _cm.logger.Log("ERROR", "SendSecurityObject-Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]", 0);
            }
        }

        private void SendToRabbitSyncParameter(SyncParameters syncParameter)
        {
            try
            {
                // Convertimos el objeto de .NET a un objeto de texto String en formato Json.
                var syncParameterString = JsonConvert.SerializeObject(syncParameter);

                // Parameter requests and execution-time updates both leave on the sync-proxy key.
                _rbMQ.Publish(syncParameterString, _cm.MQ_SYNCPROXY_ROUTING_KEY, _rbMQ.publishChannelSyncProxy);
            }
            catch (Exception e)
            {
                _cm.logger.Log("ERROR", "SendSecurityObject-Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]", 0);
            }
        }

        private void SendLastReadToRabbit(List<SecurityConfiguration> securityConfigElements)
        {
            // Tomamos la hora actual truncada a la hora en punto.
            DateTime now = DateTime.Now;
            // Storing the start of the hour, 14:00 for a run at 14:37, lines up with
            // TimeValidator's hoursNow, so a 24-hour interval makes the element due again at 14:00
            // the next day.
            DateTime readAtFormat = now.AddMinutes(-now.Minute).AddSeconds(-now.Second).AddMilliseconds(-now.Millisecond);

            // Obtenemos la hora formateada en un string siguiendo el formato pedido.
            string newDateFormat = readAtFormat.ToString(_cm.DEFAULT_TIMESTAMP_FORMAT);
            // Enviamos la hora de la última ejecución de cada elemento.
            foreach (var secObject in securityConfigElements)
            {
                // Each timestamp is a separate SET_EXECUTION_TIME parameter keyed only by the
                // element's ObjectID.
                var syncParameter = this.SetLastReadAt(secObject, newDateFormat);
                this.SendToRabbitSyncParameter(syncParameter);
                _cm.logger.Log("DEBUG", "The element with name " + secObject.Name + " Stereotype: " + secObject.Stereotype + " and guid: " + secObject.Guid + " was synced at " + newDateFormat, 0);
            }

            _cm.logger.Log("INFO", "The EntraID resources elements was synced at " + newDateFormat, 0);
        }

        private SyncParameters SetLastReadAt(SecurityConfiguration modelSecurityConfig, string newDateFormat)
        {
            return new SyncParameters
            {
                ObjectID = modelSecurityConfig.ObjectID,
                TagName = "Last execution at",
                TagValue = newDateFormat,
                MessageType = Message.Mode.SET_EXECUTION_TIME,
            };
        }

        /// <summary>
        /// Static fields make the buffer, timer and lock shared by every SyncAD instance in the
        /// process; SyncAD reads and writes RawMessages and AccumulationTimer only while holding
        /// _lock.
        /// </summary>
        public static class SyncAccumulator
        {
            public static System.Timers.Timer AccumulationTimer;
            public static List<SecurityConfiguration> RawMessages = new List<SecurityConfiguration>();
            public static readonly object _lock = new object();
        }
    }
}
