/*
 * Decides whether debug logging is on for one module. It ORs four sources: the atStart flag, a
 * file flag named after the assembly, a shared file flag and an optional alsoOn callback that a
 * poller queries. Whenever the combined state flips, update prints a console line, starts or stops
 * the logger and raises onChanged. Callers construct it, assign the callbacks (alsoOn must be set
 * before Start for polling to begin), call Start, and finally Dispose, which stops the poller, the
 * flags and the logger.
 */
using System;
using System.Reflection;

using SOLNOTEC.Support;

using Crestron.SimplSharp;

namespace SOLNOTEC.License {
    public class SOLNOTECDebugSwitch : IDisposable {
        /// <summary>
        /// Raised with the new state after the lock is released, only when the state changes.
        /// </summary>
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        /// <summary>
        /// If this is null when Start runs, no poller is created.
        /// </summary>
        public Func<bool> alsoOn;
        private readonly object sync = new object();
        private SOLNOTECLogger logger = new SOLNOTECLogger();
        private bool enabled;
        private string version = ap.lp(293913474);
        private Assembly assembly;
        private string module;
        private bool atStart;
        private SOLNOTECFileFlag dllFlag;
        private SOLNOTECFileFlag allFlag;
        private SOLNOTECPolling poller;
        /// <summary>
        /// Last value returned by alsoOn; pollAlsoOn calls update only when this changes.
        /// </summary>
        private bool alsoOnState;
        private bool disposed;
        /// <summary>
        /// With atStart true, logging begins here before Start. Because update ORs atStart in, the
        /// switch then never turns off.
        /// </summary>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart) {
            this.assembly = assembly;
            this.module = module;
            this.atStart = atStart;
            setOn(atStart);
            if (isOn) startLogging();
        }
        public SOLNOTECLogger Logger {
            get => logger;
        }
        private void setLogger(SOLNOTECLogger value) {
            logger = value;
        }
        public bool isOn {
            get => enabled;
        }
        private void setOn(bool value) {
            enabled = value;
        }
        public string driverVersion {
            get => version;
        }
        private void setDriverVersion(string value) {
            version = value;
        }
        /// <summary>
        /// disposed is set first so that poll and flag callbacks arriving later return early in
        /// pollAlsoOn and update.
        /// </summary>
        public void Dispose() {
            onConsole?.Invoke(ap.lp(293913482));
            disposed = true;
            poller?.Dispose();
            dllFlag?.Dispose();
            allFlag?.Dispose();
            Logger?.Stop();
        }
        /// <summary>
        /// The version read from the manifest falls back to the initial default when empty. Both
        /// flags watch the same folder: one is named after the assembly and one uses the shared
        /// name that SOLNOTECLicenseFiles.flagExists also checks. Callbacks are wired before each
        /// flag starts so its first report reaches update.
        /// </summary>
        public void Start() {
            string name = assembly.GetName().Name;
            setDriverVersion(SOLNOTECLicenseFiles.driverVersion(assembly));
            if (driverVersion == string.Empty) setDriverVersion(ap.lp(293913474));
            onConsole?.Invoke(ap.lp(293913513) + name);
            if (atStart) CrestronConsole.PrintLine(module + ap.lp(293921055) + driverVersion + ap.lp(293913577));
            dllFlag = new SOLNOTECFileFlag(ap.lp(293913597), name);
            allFlag = new SOLNOTECFileFlag(ap.lp(293913597), ap.lp(293913637));
            SOLNOTECFileFlag[] flags = new SOLNOTECFileFlag[]{dllFlag, allFlag};
            foreach (SOLNOTECFileFlag flag in flags) {
                flag.onException = flagException;
                flag.onChanged = flagChanged;
                flag.Start();
            }
            if (alsoOn == null) return;
            poller = new SOLNOTECPolling();
            poller.lowPriority = false;
            poller.onException = pollException;
            poller.onTimedout = pollAlsoOn;
            // An immediate poll follows so the first alsoOn value does not wait for the first
            // timeout.
            poller.Start(30);
            pollAlsoOn();
        }
        /// <summary>
        /// If the callback throws, the exception is reported and the value is treated as false.
        /// </summary>
        private void pollAlsoOn() {
            if (disposed) return;
            bool state = false;
            try {
                state = alsoOn?.Invoke() ?? false;
            } catch (Exception ex) {
                onException?.Invoke(ap.lp(293913647), ex);
            }
            if (state == alsoOnState) return;
            alsoOnState = state;
            update();
        }
        public void Log(string message) {
            Logger.Log(message);
        }
        /// <summary>
        /// Returns without action when the combined state is unchanged, so repeated flag events do
        /// not restart the logger.
        /// </summary>
        private void update() {
            onConsole?.Invoke(ap.lp(293913677));
            if (disposed) return;
            bool state;
            lock (sync) {
                state = atStart || alsoOnState || dllFlag?.isSet == true || allFlag?.isSet == true;
                if (state == isOn) return;
                CrestronConsole.PrintLine(module + ap.lp(293921055) + driverVersion + ap.lp(293913707) + (state ? ap.lp(293921244) : ap.lp(293921234)));
                setOn(state);
                if (state) startLogging(); else Logger.Stop();
            }
            onChanged?.Invoke(state);
        }
        /// <summary>
        /// A display handler already set on the logger is kept; module-prefixed console output is
        /// only the default.
        /// </summary>
        private void startLogging() {
            Logger.Start();
            if (Logger.displayMessage == null) Logger.displayMessage = display;
        }
        private void flagException(string message, Exception ex) {
            onException?.Invoke(message, ex);
        }
        private void flagChanged(bool set) {
            update();
        }
        private void pollException(string message, Exception ex) {
            onException?.Invoke(message, ex);
        }
        private void display(string message) {
            CrestronConsole.PrintLine(module + ap.lp(293921055) + message);
        }
    }
}
