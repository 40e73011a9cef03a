// Stand-in for the Windows host's System.ServiceProcess, which Mono cannot serve on Linux (its
// ServiceController throws NotImplementedException there). It answers from the registry's
// SYSTEM\CurrentControlSet\Services\<name> key, as Windows' service manager knows the services
// from there: no key is error 1060, "the service does not exist"; a Start value of 0, 1 or 2
// (boot, system, automatic) reads as Running, anything else as Stopped. Only the members the
// program calls are here. It is built by stubs/build and loaded through MONO_PATH, never by the
// main build.
using System;
using System.ComponentModel;
using System.Reflection;
using Microsoft.Win32;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.ServiceProcess {
    public enum ServiceControllerStatus {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public class ServiceController : IDisposable {
        private readonly string name;

        public ServiceController(string name) {
            this.name = name;
        }

        public ServiceControllerStatus Status {
            get {
                // The key is left to the collector: closing it would close Mono's one shared handle
                // of that key, and the caller may hold the same key open.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
                if (key == null) {
                    throw new InvalidOperationException("Cannot open " + name + " service on computer '.'.", new Win32Exception(1060));
                }
                object start = key.GetValue("Start");
                return start is int && (int)start >= 0 && (int)start <= 2 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Dispose() {
        }
    }
}
