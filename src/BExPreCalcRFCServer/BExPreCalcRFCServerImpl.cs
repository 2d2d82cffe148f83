/*
 * Wraps one connector server so its errors and the ClearLog call from the SAP system reach the
 * host program as events. The owner sets pInstanceName, subscribes to TraceStepEvent and
 * ClearLogEvent, and calls AddHandlers so that connector errors are traced as message 620 of class
 * E.
 */
using SAP.Connector;
using System;

namespace BExPreCalcRFCServer
{
    // RFC server of one precalculation instance
    public class BExPreCalcRFCServerImpl : SAPServer
    {
        public string pInstanceName;

        public delegate void TraceStep(BExPreCalcRFCServerImpl iInstance, int Messagenr, string Class, string Message, string[] Params);
        public event TraceStep TraceStepEvent;

        public delegate void ClearLogFile();
        public event ClearLogFile ClearLogEvent;

        public BExPreCalcRFCServerImpl(string[] args, SAPServerHost host) : base(args, host)
        {
        }

        public void AddHandlers()
        {
            ServerError += pServer_Error;
        }

        private void pServer_Error(SAPServer Server, Exception Error)
        {
            TraceStepEvent?.Invoke(this, 620, "E", Error.Message, new string[] { pInstanceName, ProgramID });
        }

        // The SAP system asks for a new trace file
        [RfcMethod]
        public void ClearLog()
        {
            // The listeners clear the log first, so message 621 becomes a line of the new trace
            // file.
            ClearLogEvent?.Invoke();
            TraceStepEvent?.Invoke(this, 621, "I", "Log cleared by instance", new string[] { pInstanceName });
        }
    }
}
