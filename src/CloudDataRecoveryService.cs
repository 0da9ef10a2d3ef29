/*
 * Runs as a Windows service that keeps one single-shot timer armed for the earliest due cloud
 * backup among the applications in the local database, runs that backup when the timer fires, then
 * arms a timer for the next one. OnStart purges entries whose database is not on this machine and
 * calls prepareNextTimer, which picks the application and has buildTimer create the timer whose
 * Elapsed event reaches OnElapsed and then OnElapsedAsync. Once a run ends, the timer field is
 * cleared and prepareNextTimer is called again, so runs form a chain of one-shot timers. The timer
 * field and the stopping flag are the state that the timed runs and OnStop share.
 */
using CloudDataRecoveryService.Common;
using CloudDataRecoveryService.Helpers;
using CloudDataRecovery.Shared;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace CloudDataRecoveryService
{
    public class CloudDataRecoveryService : ServiceBase
    {
        /// <summary>
        /// The timer for the next due backup. buildTimer replaces it, a finished run sets it to
        /// null, and OnStop disposes it; WaitEndProcess reads it to tell whether a run is in
        /// progress.
        /// </summary>
        private TimerExtended timer;
        private IContainer components;
        // Set by OnStop, so a run still under way then arms no further timer.
        private volatile bool stopping;

        public CloudDataRecoveryService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Logs the process environment and a snapshot of the local database, then runs the cleanup
        /// and arms the first timer. prepareNextTimer runs the cleanup again itself, so at start it
        /// happens twice. Any exception is logged as fatal and rethrown, so the start fails instead
        /// of the service running with no timer.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                Log.Information("=== OnStart ENTER ===");
                Log.Information("Args: {Args}", args != null ? string.Join(" ", args) : "(null)");
                Log.Information("ServiceName: {ServiceName}", this.ServiceName);
                Log.Information("ProcessId: {Pid}", Process.GetCurrentProcess().Id);
                Log.Information("User: {User}", Environment.UserName);
                Log.Information("BaseDir: {BaseDir}", AppDomain.CurrentDomain.BaseDirectory);
                Log.Information("CurDir: {CurDir}", Environment.CurrentDirectory);
                Log.Information("Is64BitProcess: {Is64BitProcess}", Environment.Is64BitProcess);

                Log.Information("LocalDB path: {LocalDbPath}", LocalDatabase.LocalDatabaseFilename);
                var snapshot = LocalDatabase.Get();
                // Only whether an API key exists is logged, as *** or (none), never its value.
                Log.Information("LocalDB snapshot at OnStart - ApiKey={ApiKey}, Apps={AppsCount}", string.IsNullOrEmpty(snapshot.ApiKey) ? "(none)" : "***", (snapshot.Applications?.Count ?? 0));

                var cleanupStopwatch = Stopwatch.StartNew();
                Log.Information("OnStart -> CleanupInvalidScheduledBackups START");
                CleanupInvalidScheduledBackups();
                cleanupStopwatch.Stop();
                Log.Information("OnStart -> CleanupInvalidScheduledBackups END ({ElapsedMs} ms)", cleanupStopwatch.ElapsedMilliseconds);

                var prepareStopwatch = Stopwatch.StartNew();
                Log.Information("OnStart -> prepareNextTimer START");
                prepareNextTimer();
                prepareStopwatch.Stop();
                Log.Information("OnStart -> prepareNextTimer END ({ElapsedMs} ms)", prepareStopwatch.ElapsedMilliseconds);

                stopwatch.Stop();
                Log.Information("=== OnStart EXIT OK ({ElapsedMs} ms) ===", stopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Log.Fatal(ex, "=== OnStart FAILED after {ElapsedMs} ms ===", stopwatch.ElapsedMilliseconds);
                throw;
            }
        }

        /// <summary>
        /// Polls every 2.5 seconds for up to timeout seconds. A null timer or an enabled one both
        /// count as idle, and only a stopped one makes it keep waiting. With 30 it sleeps at most
        /// about twelve times, then returns whether or not the run has ended.
        /// </summary>
        private void WaitEndProcess(int timeout)
        {
            var stopWatch = new Stopwatch();

            stopWatch.Start();
            while (stopWatch.Elapsed < TimeSpan.FromSeconds(timeout))
            {
                var endProcess = true;
                if (timer != null)
                {
                    // OnElapsed stops the timer while its backup runs: wait for the run to end.
                    if (!timer.Enabled)
                    {
                        endProcess = false;
                    }
                }

                if (endProcess)
                {
                    break;
                }
                Thread.Sleep(2500);
            }
            stopWatch.Stop();
        }

        /// <summary>
        /// Raises stopping before the wait, so a run that ends during the wait calls
        /// prepareNextTimer and arms nothing. The log is flushed last, in finally, so the flush
        /// happens even if writing the stop warning throws.
        /// </summary>
        protected override void OnStop()
        {
            stopping = true;
            WaitEndProcess(30);

            if (timer != null)
            {
                timer.Dispose();
            }

            try
            {
                Log.Warning("=== OnStop CALLED ===");
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Re-reads the local database on every call, so it sees changes saved by the previous run
        /// or by cleanup. Any exception is logged and swallowed, which leaves no timer armed until
        /// the next start. Once the service is stopping it arms nothing.
        /// </summary>
        private void prepareNextTimer()
        {
            if (stopping)
            {
                return;
            }

            try
            {
                var sw = Stopwatch.StartNew();
                Log.Information("prepareNextTimer -> CleanupInvalidScheduledBackups START");
                CleanupInvalidScheduledBackups();
                sw.Stop();
                Log.Information("prepareNextTimer -> CleanupInvalidScheduledBackups END ({ElapsedMs} ms)", sw.ElapsedMilliseconds);

                Log.Information("prepareNextTimer");

                var localDatabase = LocalDatabase.Get();

                // With a missing or empty application list, ServiceBase.Stop stops the whole
                // service and nothing is scheduled.
                if (localDatabase.Applications == null || localDatabase.Applications.Count == 0)
                {
                    Log.Information("stoppo");
                    Stop();
                    return;
                }

                Log.Information("application trovata");

                // Keeps applications that have a due date, are not Suspended and have a license
                // number with at least three characters, not all blank, because its first three
                // characters become the software type. Of these it takes the one due first.
                var applicationItem = localDatabase.Applications
                    .Where(x => x.NextBackupDateTimeUtc.HasValue && x.BackupType.Value != BackupTypeEnum.Suspended && !string.IsNullOrWhiteSpace(x.LicenseNumber) && x.LicenseNumber.Length >= 3)
                    .OrderBy(x => x.NextBackupDateTimeUtc).FirstOrDefault();

                Log.Information("applicationItem: " + JsonConvert.SerializeObject(applicationItem));
                if (applicationItem == null)
                {
                    Log.Information("Nessun backup programmato valido trovato");
                    Stop();
                    return;
                }

                // For a license number XYZ0001 the software type is XYZ.
                var softwareType = applicationItem.LicenseNumber.Substring(0, 3);
                // The API key comes from the database root, not from the application entry, and
                // travels with the timer to OnElapsedAsync.
                buildTimer(applicationItem.LicenseNumber, localDatabase.ApiKey, applicationItem.NextBackupDateTimeUtc.Value, softwareType);

                Log.Information("  ");
            }
            catch (Exception ex)
            {
                Log.Error("prepareTimers() {ex}", ex);
            }
        }

        /// <summary>
        /// Crea il timer per il prossimo backup programmato
        /// </summary>
        /// <param name="licenseNumber"></param>
        /// <param name="apiKey"></param>
        /// <param name="NextBackupDateTimeUtc"></param>
        private void buildTimer(string licenseNumber, string apiKey, DateTime NextBackupDateTimeUtc, string softwareType)
        {
            try
            {
                Log.Information("prova a buildare timer");
                // Each scheduled run gets a new TimerExtended carrying license, key and software
                // type, so OnElapsedAsync reads them from the event sender instead of the
                // database.
                timer = new TimerExtended(licenseNumber, apiKey, softwareType);

                // The interval is the time left until the due moment, both in UTC. A backup due in
                // 2 hours gives 7,200,000 ms. A timer takes at most int.MaxValue ms (about 24.8
                // days): a later date gets that much, and OnElapsed arms the timer again.
                TimeSpan span = (NextBackupDateTimeUtc - DateTime.UtcNow);
                Log.Information("span: " + span);
                int millisecondInterval = (int)Math.Min(span.TotalMilliseconds, int.MaxValue);

                // Se è negativo, esegui dopo 15 secondi
                if (millisecondInterval < 0)
                {
                    // Example: a backup due 3 hours ago gives a span of -10,800,000 ms, which
                    // becomes 15000.
                    millisecondInterval = 15000; // 15 secondi
                    Log.Warning("Backup in ritardo! NextBackup era {NextBackup}, ora è {Now}. Esecuzione tra {Ms}ms",
        NextBackupDateTimeUtc, DateTime.UtcNow, millisecondInterval);
                }

                Log.Information($"milliseconds: {millisecondInterval}");
                Log.Information("UTC ORA: {UtcNow}", DateTime.UtcNow);
                Log.Information("UTC PROSSIMO BACKUP: {NextBackupUtc}", NextBackupDateTimeUtc);
                Log.Information("LOCALE ORA: {LocalNow}", DateTime.Now);
                Log.Information("LOCALE PROSSIMO BACKUP: {NextBackupLocal}", NextBackupDateTimeUtc.ToLocalTime());

                timer.Interval = millisecondInterval;
                timer.Elapsed += new ElapsedEventHandler(OnElapsed);
                // With AutoReset off each timer fires once; the next run needs a fresh timer from
                // prepareNextTimer.
                timer.AutoReset = false;
                timer.Start();

                Log.Information($"Timer service created license => {timer.LicenseNumber} nextBackupDateTime => {NextBackupDateTimeUtc.ToLocalTime()} millisecondInterval {millisecondInterval} softwareType => {softwareType}");
                Log.Information("Timer.Enabled = {Enabled}, Timer.AutoReset = {AutoReset}", timer.Enabled, timer.AutoReset);

                Log.Logger.Information("CHECKPOINT: Timer creato e avviato - waiting for elapsed event...");
                Task.Delay(100).Wait(); // Dai tempo al timer di inizializzarsi
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Eccezzione buildTimer");
            }
        }

        /// <summary>
        /// A failure while sending is logged and swallowed here, so it never reaches the caller.
        /// </summary>
        private void sendEmail(NotificationHubHelper notificationHubHelper, string subject, string body, List<string> recipients)
        {
            try
            {
                notificationHubHelper.SendListMessages(subject, body, recipients);
            }
            catch (Exception emailEx)
            {
                Log.Error("Errore durante l'invio dell'email => {emailEx}", emailEx);
            }
        }

        /// <summary>
        /// Receives the Elapsed event and blocks on OnElapsedAsync, so its exceptions land in this
        /// catch. After an escaped exception it drops the timer, waits 5 seconds and calls
        /// prepareNextTimer, so the chain of scheduled runs goes on.
        /// </summary>
        public void OnElapsed(object sender, ElapsedEventArgs args)
        {
            try
            {
                OnElapsedAsync(sender, args).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // CRITICO: Errori non gestiti qui potrebbero far fermare il servizio
                Log.Fatal(ex, "CRITICAL: Eccezione non gestita in OnElapsed - License potrebbe essere persa");

                // Tenta di recuperare preparando un nuovo timer
                try
                {
                    timer = null;
                    Thread.Sleep(5000);
                    prepareNextTimer();
                }
                catch (Exception recoverEx)
                {
                    Log.Fatal(recoverEx, "CRITICAL: Impossibile preparare il prossimo timer dopo errore");
                }
            }
        }

        private async Task OnElapsedAsync(object sender, ElapsedEventArgs args)
        {
            // Prefers the timer that raised the event and falls back to the field.
            TimerExtended currentTimer = sender as TimerExtended ?? timer;

            if (currentTimer == null)
            {
                Log.Warning("OnElapsed chiamato ma TimerExtended è null.");
                return;
            }

            string softwareType = currentTimer.SoftwareType;
            string licenceNumber = currentTimer.LicenseNumber;

            Log.Information("=== OnElapsed START - License={License}, SignalTime={SignalTime}, CurrentTime={CurrentTime} ===",
                licenceNumber, args.SignalTime, DateTime.Now);

            try
            {
                // Stopping the timer and detaching the handler keep this timer from raising
                // OnElapsed again. While it stays stopped, OnStop's wait treats the run as in
                // progress.
                currentTimer.Stop();
                currentTimer.Elapsed -= new ElapsedEventHandler(OnElapsed);
                Log.Information("Timer fermato per License={LicenseNumber}", licenceNumber);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Errore durante lo stop del timer per License={LicenseNumber}", licenceNumber);
            }

            // The longest interval ended before the backup's date: the timer is armed again.
            if (currentTimer.Interval == int.MaxValue)
            {
                // The field is cleared before rearming, so prepareNextTimer builds a fresh timer
                // for the same, still future, date.
                timer = null;
                prepareNextTimer();
                return;
            }

            // Verifica se il database è in locale
            if (!GarverioDbChecker.IsDbLocalhostForPrefix(softwareType) && !string.IsNullOrEmpty(softwareType))
            {
                string softwareName = GarverioDbChecker.GetSoftwareNameForPrefix(softwareType);
                Log.Warning("Database non trovato in localhost per licenza {LicenseNumber}, Software: {SoftwareName}. Backup saltato perchè non è questa la postazione principale. ",
                    licenceNumber, softwareName);

                // Riprogramma manualmente il prossimo backup per domani
                try
                {
                    var localDb = LocalDatabase.Get();
                    // Only the first entry with this license number is rescheduled. If none
                    // matches, nothing is saved, but the timer is still armed again below.
                    var appItem = localDb.Applications.FirstOrDefault(x => x.LicenseNumber == licenceNumber);
                    if (appItem != null)
                    {
                        // Forza il ricalcolo per domani (aggiunge 1 giorno)
                        appItem.SchedulateNextBackupDateTimeUtc(DateTime.Now.AddDays(1));
                        LocalDatabase.Set(localDb);
                        Log.Information("Prossimo backup per licenza {LicenseNumber} riprogrammato a {NextBackup} (locale: {NextBackupLocal})",
                            licenceNumber, appItem.NextBackupDateTimeUtc, appItem.NextBackupDateTimeUtc?.ToLocalTime());
                    }
                }
                catch (Exception recalcEx)
                {
                    Log.Error(recalcEx, "Errore durante il ricalcolo del prossimo backup per License={LicenseNumber}", licenceNumber);
                }

                timer = null;
                Thread.Sleep(5000);
                prepareNextTimer();
                Log.Information("=== OnElapsed END (DB non trovato - skip a domani) ===");
                return;
            }

            DatabaseManagerHelper backupHelper = new DatabaseManagerHelper(licenceNumber);
            // A failed result is turned into an exception below, so an unsuccessful result and a
            // throwing BackupAsync end in the same catch.
            var backupResult = new BackupResult { Success = false };
            // The notifier is built before the backup so the catch can mail through it with the
            // timer's API key.
            NotificationHubHelper notificationHubHelper = new NotificationHubHelper(currentTimer.ApiKey, licenceNumber);

            try
            {
                Log.Information("Inizio backup per License={LicenseNumber}", licenceNumber);
                backupResult = await backupHelper.BackupAsync();
                if (!backupResult.Success)
                {
                    throw new Exception(backupResult.ErrorMessage ?? "Impossibile effettuare il backup consultare il log.");
                }

                Log.Information("Backup completato con successo per License={LicenseNumber}", licenceNumber);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Service backup cloud execution error. License={LicenseNumber}", licenceNumber);
                try
                {
                    // Records the error message, then mails the customer and the supplier, using
                    // the license data held in backupHelper.apiResponseLicense. If that data or
                    // its fields are null, the resulting exception is caught and logged by the
                    // inner catch.
                    LastServiceBackupErrorHelper.GenerateLastError(ex.Message);
                    var apiResponseLicense = backupHelper.apiResponseLicense;
                    sendEmail(notificationHubHelper,
                        subject: "[BACKUP CLOUD] Attenzione backup non riuscito",
                        body: $@"Gentile utente non è stato possibile effettuare il backup schedulato per la licenza {apiResponseLicense.Response.LicenseNumber} ({ex.Message}). Si consiglia di verificare lo stato dei backup ed eventualmente contattare assistenza.",
                        recipients: new List<string>
                        {
                            apiResponseLicense.Response.Customer.Email,
                            apiResponseLicense.Response.Supplier.Email
                        });
                }
                catch (Exception emailEx)
                {
                    Log.Error(emailEx, "Errore durante l'invio email per License={LicenseNumber}", licenceNumber);
                }
            }

            // Whatever the backup's outcome, the field is cleared, the thread pauses 5 seconds and
            // the next timer is armed. prepareNextTimer re-reads the database, so it works from
            // the current saved state.
            timer = null;
            Thread.Sleep(5000);
            Log.Information("Preparazione prossimo timer dopo backup License={LicenseNumber}...", licenceNumber);
            prepareNextTimer();

            Log.Information("=== OnElapsed END - License={LicenseNumber} ===", licenceNumber);
        }

        /// <summary>
        /// Verifica e cancella i backup programmati che non sono più validi
        /// (es. database non più presente in localhost)
        /// </summary>
        private void CleanupInvalidScheduledBackups()
        {
            try
            {
                Log.Information("Inizio controllo validità backup programmati...");

                // Any failure outside the per-license steps is logged by the outer catch, and the
                // cleanup simply ends.
                var localDatabase = LocalDatabase.Get();

                if (localDatabase?.Applications == null || localDatabase.Applications.Count == 0)
                {
                    Log.Information("Nessun backup programmato presente");
                    return;
                }

                // Lista per tenere traccia di quali licenze cancellare
                List<string> licensesToDelete = new List<string>();

                // Controlla ogni applicazione
                foreach (var app in localDatabase.Applications)
                {
                    try
                    {
                        // Verifica se il database è in locale
                        if (!GarverioDbChecker.IsDbLocalhostForPrefix(app.Prefix))
                        {
                            Log.Warning("Database non trovato per licenza " + app.LicenseNumber + ", Software: " + GarverioDbChecker.GetSoftwareNameForPrefix(app.Prefix) + ". Backup programmato verrà eliminato.");
                            licensesToDelete.Add(app.LicenseNumber);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Errore durante il controllo del database per licenza " + app.LicenseNumber + ": " + ex.Message);
                    }
                }

                // Cancella i backup non validi
                if (licensesToDelete.Count > 0)
                {
                    Log.Information($"Rimozione di {licensesToDelete.Count} backup programmati...");
                    foreach (var licenseNumber in licensesToDelete)
                    {
                        try
                        {
                            // Each license is deleted by its own call, so a failing delete is
                            // logged and the remaining deletes still run.
                            LocalDatabase.Delete(licenseNumber);
                            Log.Information("Backup programmato eliminato per licenza: " + licenseNumber);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Errore durante l'eliminazione del backup per licenza " + licenseNumber + ": " + ex.Message);
                        }
                    }
                    Log.Information($"Pulizia completata. {licensesToDelete.Count} backup programmati eliminati.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Errore durante la pulizia dei backup programmati: " + ex.Message);
            }
        }

        /// <summary>
        /// Disposes the container only when called with disposing true, then lets ServiceBase
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the same name that ProjectInstaller registers for the service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "CloudDataRecoveryService";
        }
    }
}
