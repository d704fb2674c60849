/*
 * Runs the synchronisation as a Windows service. On start it builds the configuration, licence
 * check, message queue, directory and log-puller components, hands them to the sync engine, then
 * drives all later work from four timers. The main timer runs a sync and then recomputes its own
 * interval. The other timers purge old logs, reload configuration into the shared ConfigManager
 * instance, and revalidate the licence. Each handler stops its timer while it works and restarts
 * it afterwards, so the next interval counts from the end of a run rather than from its start.
 */
using System;
using SyncAD.Licensing;
using System.ServiceProcess;
using System.Timers;
using SyncAD.Core;

namespace SyncAD
{
    public partial class ADService : ServiceBase
    {
        /// <summary>
        /// The same instance is passed to every component built in OnStart, and TimerManagerElapsed
        /// updates it in place rather than replacing it, so later reads of its fields see the
        /// reloaded values.
        /// </summary>
        private ConfigManager _cm;
        private Licensing.Licensing _lc;
        private RabbitManager _rbMQ;
        private EntraIDManager _eIDm;
        private SyncAD.Core.SyncAD _sAd;
        private LogPuller _lp;
        /// <summary>
        /// All four timers stay null until OnStart reaches them, so a start that fails early leaves
        /// them null.
        /// </summary>
        private System.Timers.Timer _timerMain;
        private System.Timers.Timer _timerLogs;
        private System.Timers.Timer _timerConfigManager;
        private System.Timers.Timer _timerLicensing;

        public ADService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the normal start sequence outside the service control manager; the null args are
        /// never read by OnStart.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }

        private void TimerMainElapsed(object sender, ElapsedEventArgs a)
        {
            _cm.logger.Log("DEBUG", "TimerDatabaseElapsed:start", 0);

            // Stopping first keeps the timer from raising another Elapsed while a long sync is
            // still running on a pool thread.
            _timerMain.Stop();
            try
            {
                _sAd.GetElementsToSync();
            }
            catch (Exception ex)
            {
                // A failed sync is only logged; the timer is still rearmed below, so the next
                // cycle runs as usual.
                _cm.logger.Log("ERROR", "When main timer elapsed: " + ex.Message + " | " + ex.StackTrace, 0);
            }
          
            // The interval is recalculated from the clock on every cycle, so runs stay aligned to
            // the configured minute instead of drifting by the length of each sync.
            _timerMain.Interval = TimeExec();
            _timerMain.Start();
        }

        private void TimerManagerElapsed(object sender, ElapsedEventArgs a)
        {
            _cm.logger.Log("DEBUG", "TimerManagerElapsed:start", 0);

            _timerConfigManager.Stop();
            ConfigManager newCM;
            try
            {
                // If a fresh ConfigManager cannot be built, the current values are kept, the error
                // is logged and the timer is rearmed for the next attempt.
                newCM = new ConfigManager();
            }
            catch (Exception ex)
            {
                _cm.logger.Log("ERROR", "When config timer elapsed: " + ex.Message + " | " + ex.StackTrace, 0);
                _timerConfigManager.Start();
                return;
            }

            // Values are copied field by field into the existing object. LICENSED,
            // INSTALLATION_PATH and logger are not among them and keep their current values. A new
            // DELTA_TIMER_IN_MIN takes effect at the next TimeExec call, after the next sync.
            _cm.EXECUTE_EVERY_HOURS = newCM.EXECUTE_EVERY_HOURS;
            _cm.EXECUTE_ONLY_AFTER = newCM.EXECUTE_ONLY_AFTER;
            _cm.USER_FIRST_NAME = newCM.USER_FIRST_NAME;
            _cm.USER_SUR_NAME = newCM.USER_SUR_NAME;
            _cm.USER_LOGIN = newCM.USER_LOGIN;
            _cm.USER_DEPARTMENT = newCM.USER_DEPARTMENT;
            _cm.DELETE_OLDER_THAN_DAYS = newCM.DELETE_OLDER_THAN_DAYS;
            _cm.LOGGER_LEVEL = newCM.LOGGER_LEVEL;
            _cm.LOG_PULLER_INTERVAL_IN_MIN = newCM.LOG_PULLER_INTERVAL_IN_MIN;
            _cm.DELTA_TIMER_IN_MIN = newCM.DELTA_TIMER_IN_MIN;
            _cm.MQ_AUTH_TYPE = newCM.MQ_AUTH_TYPE;
            _cm.MQ_HOSTNAME = newCM.MQ_HOSTNAME;
            _cm.MQ_VIRTUALHOST = newCM.MQ_VIRTUALHOST;
            _cm.MQ_PORT = newCM.MQ_PORT;
            _cm.MQ_USERNAME = newCM.MQ_USERNAME;
            _cm.MQ_PASSWORD = newCM.MQ_PASSWORD;
            _cm.MQ_EXCHANGE_NAME = newCM.MQ_EXCHANGE_NAME;
            _cm.MQ_SYNCENTRAID_QUEUE_NAME = newCM.MQ_SYNCENTRAID_QUEUE_NAME;
            _cm.MQ_DIRECTORY_QUEUE_NAME = newCM.MQ_DIRECTORY_QUEUE_NAME;
            _cm.MQ_LOGPULLER_QUEUE_NAME = newCM.MQ_LOGPULLER_QUEUE_NAME;
            _cm.MQ_SYNCPROXY_QUEUE_NAME = newCM.MQ_SYNCPROXY_QUEUE_NAME;
            _cm.MQ_SYNCENTRAID_ROUTING_KEY = newCM.MQ_SYNCENTRAID_ROUTING_KEY;
            _cm.MQ_DIRECTORY_ROUTING_KEY = newCM.MQ_DIRECTORY_ROUTING_KEY;
            _cm.MQ_LOGPULLER_ROUTING_KEY = newCM.MQ_LOGPULLER_ROUTING_KEY;
            _cm.MQ_SYNCPROXY_ROUTING_KEY = newCM.MQ_SYNCPROXY_ROUTING_KEY;
            _cm.ENTRAID_AUTHORITY_HOST = newCM.ENTRAID_AUTHORITY_HOST;
            _cm.ENTRAID_GRAPH_URL = newCM.ENTRAID_GRAPH_URL;
            // Replacing LICENSE does not change LICENSED; that only happens on the next
            // ValidateLicense call.
            _cm.LICENSE = newCM.LICENSE;
            _cm.CONNECTIONS = newCM.CONNECTIONS;

            _timerConfigManager.Start();
        }

        private void TimerLogElapsed(object sender, ElapsedEventArgs e)
        {
            _cm.logger.Log("DEBUG", "Timer Log Elapsed", 0);

            _timerLogs.Stop();
            try
            {
                // A failure is logged and the 24-hour cycle continues.
                _cm.logger.DeleteOlder();
            }
            catch (Exception ex)
            {
                _cm.logger.Log("ERROR", "When log timer elapsed: " + ex.Message+" | "+ex.StackTrace, 0);
            }
            _timerLogs.Start();
        }

        private void TimerLicensingElapsed(object sender, ElapsedEventArgs a)
        {
            _cm.logger.Log("DEBUG", "TimerLicensingElapsed:start", 0);

            _timerLicensing.Stop();
            // Updates LICENSED on the shared configuration.
            _lc.ValidateLicense();
            _timerLicensing.Start();
        }

        /// <summary>
        /// Components are built in dependency order: configuration and logger first, then
        /// licensing, then the queue, directory and log puller clients that SyncAD needs. Any
        /// exception skips every later step, including timer creation, is logged and fails the start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Must come first: every later component and every log call uses _cm and its
                // logger.
                _cm = new ConfigManager();
                _cm.logger.Log("INFO", "OnStart Service loading the configuration", 0);
                _cm.logger.Log("INFO", "ConfigManager Singleton created", 0);

                _lc = new Licensing.Licensing(_cm);
                _cm.logger.Log("INFO", "Licensing Singleton created", 0);
                // An invalid licence does not throw here; it only sets LICENSED, so start-up
                // continues. An exception from reading or parsing the key file does abort the
                // start.
                _lc.ValidateLicense();

                _rbMQ = new RabbitManager(_cm);
                _cm.logger.Log("INFO", "RabbitManager Singleton created", 0);

                _eIDm = new EntraIDManager(_cm);
                _cm.logger.Log("INFO", "EntraIDManager Singleton created", 0);

                // LogPuller needs _rbMQ, and SyncAD needs _rbMQ, _lp and _eIDm, so this
                // construction order must be kept.
                _lp = new LogPuller(_cm, _rbMQ);
                _cm.logger.Log("INFO", "logPuller Singleton created", 0);
                _sAd = new SyncAD.Core.SyncAD(_cm, _rbMQ, _lp, _eIDm);
                _cm.logger.Log("INFO", "SyncAD Singleton created", 0);


                // 24 h = 86,400,000 ms.
                _timerLogs = new System.Timers.Timer(TimeSpan.FromHours(24).TotalMilliseconds);
                _timerLogs.Elapsed += new System.Timers.ElapsedEventHandler(TimerLogElapsed);
                _timerLogs.Start();

                // 180 min = 10,800,000 ms.
                _timerConfigManager = new System.Timers.Timer(TimeSpan.FromMinutes(180).TotalMilliseconds);
                _timerConfigManager.Elapsed += new System.Timers.ElapsedEventHandler(TimerManagerElapsed);
                _timerConfigManager.Start();

                // 397 min = 23,820,000 ms.
                _timerLicensing = new System.Timers.Timer(TimeSpan.FromMinutes(397).TotalMilliseconds);
                _timerLicensing.Elapsed += new System.Timers.ElapsedEventHandler(TimerLicensingElapsed);
                _timerLicensing.Start();

                // The first interval comes from TimeExec, which needs _cm, so the first sync waits
                // for the configured minute rather than running at once.
                _timerMain = new System.Timers.Timer(TimeExec());
                _timerMain.Elapsed += new System.Timers.ElapsedEventHandler(TimerMainElapsed);
                _timerMain.Start();

                _sAd.ReaderSyncConfiguration();
                // LICENSED only selects which message is logged; the service starts in either
                // case.
                if (_cm.LICENSED)
                {
                    _cm.logger.Log("INFO", "Set new timer. Wait to Sync", 0);
                }
                else
                {
                    _cm.logger.Log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licencias.example", 0);
                }

            }
            catch (Exception ex)
            {
                // If the ConfigManager constructor threw, _cm is null and nothing is logged.
                _cm?.logger.Log("ERROR", "OnStart Service: " + ex.Message + " | " + ex.StackTrace, 0);
                // Rethrowing makes the service control manager see the start as failed.
                throw;
            }

        }

        //check how many miliseconds must execute the timer
        private double TimeExec()
        {
            // Returns the milliseconds from now until ten seconds past the configured minute of
            // the next clock hour. The target is always at least one hour and ten seconds after
            // the start of the current hour, so the result is always positive.
            _cm.logger.Log("DEBUG", "start TimeExec", 0);

            DateTime localDate = DateTime.Now;
            DateTime newDate = DateTime.Now;

            // An empty or non-numeric value makes int.Parse throw, and a minute outside 0–59 makes
            // the DateTime constructor throw. Either exception goes to the caller.
            if (_cm.DELTA_TIMER_IN_MIN != null)
            {
                // Example with "5": at 14:37:20 the target is 15:05:10, which is 1,670,000 ms
                // away. At 14:03:00 the target is the same 15:05:10, which is 3,730,000 ms away.
                newDate = new DateTime(newDate.Year, newDate.Month, newDate.Day, newDate.Hour, int.Parse(_cm.DELTA_TIMER_IN_MIN), 10).AddHours(1);
            }
            else
            {
                _cm.logger.Log("ERROR", "TimeExec: DELTA_TIMER_IN_MIN value is empty in .config file setup", 0);
                // With no setting, the next run is about one hour from now and is not aligned to
                // any minute.
                newDate = newDate.AddHours(1);
            }

            _cm.logger.Log("INFO", "TimeExec: current datetime;" + localDate.ToString() + ". Next hour to sync: " + newDate.ToString(), 0);
            return newDate.Subtract(localDate).TotalMilliseconds;

        }

        /// <summary>
        /// Stopping a timer prevents new ticks but does not wait for a handler that is already
        /// running.
        /// </summary>
        protected override void OnStop()
        {
            // If OnStart failed early, these fields may be null and are skipped.
            _rbMQ?.CloseRabbitConnection();
            _timerMain?.Stop();
            _timerLogs?.Stop();
            _timerConfigManager?.Stop();
            _timerLicensing?.Stop();
            _cm?.logger.Log("DEBUG", "Timer stopped", 0);
            _cm?.logger.Log("INFO", "Service Stopped", 0);
        }
    }
}
