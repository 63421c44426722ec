/*
 * Runs the update engine as a Windows service. OnStart builds and starts one ServiceEngine and
 * then lowers the process priority. OnStop stops the engine and clears the field, so a later start
 * makes a fresh one. Exceptions from starting or stopping are caught and written to the event log;
 * a failed start is then rethrown with the field cleared, so the service stops and can be started again.
 */
using System;
using System.ServiceProcess;
using MivoVel.Engine;
using MivoVel.Engine.Service;
using MivoVel.Engine.Diagnostics;
using System.Diagnostics;

namespace MivoVel.Service
{
    public class DADMService : ServiceBase
    {
        private ServiceEngine _engine;
        private System.ComponentModel.IContainer components;

        public DADMService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // A repeated OnStart does nothing while an engine exists.
                if (_engine == null)
                {
                    _engine = new ServiceEngine();
                    _engine.OnStart(new string[] {});

                    // This is reached only if the engine started without throwing, so a failed
                    // start leaves the priority unchanged.
                    Process.GetCurrentProcess().PriorityClass =
                            ProcessPriorityClass.BelowNormal;
                }
            }
            catch (Exception e)
            {
                LogMessageGenerator.Generate(this,
                    System.Diagnostics.EventLogEntryType.Error,
                    "Error trying to start service: " + e.ToString());
                _engine = null;
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                if (_engine != null)
                {
                    _engine.OnStop();
                    _engine = null;
                }
            }
            catch (Exception e)
            {
                LogMessageGenerator.Generate(this,
                    System.Diagnostics.EventLogEntryType.Error,
                    "Error trying to stop service: " + e.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// With AutoLog off, the base class writes no start or stop entries of its own, so only the
        /// catch blocks log.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoLog = false;
            this.ServiceName = "MivoVelSvc";
        }
    }
}
