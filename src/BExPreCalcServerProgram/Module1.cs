/*
 * Main reads gateway settings for each subkey of
 * HKEY_CLASSES_ROOT\SAP.BusinessExplorer.Analyzer\BW_PRECALC\Servers, builds connector servers on
 * one shared host and starts it. Every server sends TraceStepEvent to pRfcServer_TraceStepEvent,
 * which writes lines "Class,Number,Message,Params" to a trace file in TEMP and copies class E
 * lines to the event log. ClearLogEvent goes to flushTrace, which restarts that file. The listener
 * and file name are static state shared by all three, so Main sets them up before the host starts.
 * The process runs until a line is read from standard input.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using SAP.Connector;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace BExPrecalcServerProgram
{
    [StandardModule]
    internal sealed class Module1
    {

        // RFC SERVER
        [AccessedThroughProperty("pRfcServerController")]
        private static BExPreCalcRFCServer.BExPreCalcRFCServerImpl _pRfcServerController;
        /// <summary>
        /// Reassigned for each subkey, so after the loop it refers only to the controller built
        /// last.
        /// </summary>
        private static BExPreCalcRFCServer.BExPreCalcRFCServerImpl pRfcServerController
        {
            get
            {
                return _pRfcServerController;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pRfcServerController = value;
            }
        }

        [AccessedThroughProperty("pRfcServer1")]
        private static BExPreCalcRFCServer.BExPreCalcRFCServerImpl _pRfcServer1;
        /// <summary>
        /// Assigned three times per subkey; each assignment drops the reference to the server
        /// before.
        /// </summary>
        private static BExPreCalcRFCServer.BExPreCalcRFCServerImpl pRfcServer1
        {
            get
            {
                return _pRfcServer1;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pRfcServer1 = value;
            }
        }

        private static SAPServerHost pHost;

        // Logging
        private static TextWriterTraceListener pTracelist;
        /// <summary>
        /// flushTrace deletes and recreates this same path.
        /// </summary>
        private static string pTraceFilename;

        private static int pInstances = 1;
        private static EventLog pEventlog = new EventLog();

        // Event PRocessing
        [AccessedThroughProperty("pEventClass")]
        private static com.sap.bi.et.precalculation.BExPrecInstance.BExPrecEvents _pEventClass = new com.sap.bi.et.precalculation.BExPrecInstance.BExPrecEvents();

        private static com.sap.bi.et.precalculation.BExPrecInstance.BExPrecEvents pEventClass
        {
            get
            {
                return _pEventClass;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pEventClass = value;
            }
        }

        [STAThread]
        public static void Main()
        {
            RegistryKey psubkey;
            string sprogid;
            string[] pInstancesregistry;
            RegistryKey pRK = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("SAP.BusinessExplorer.Analyzer\\BW_PRECALC");
            // retrieve Settings

            // the Parameters are started with the Registry Key "HKEY_CLASSES_ROOT\SAP.BusinessExplorer.Analyzer\BW_PRECALC\Servers"  
            // Every subkey represents one Instance of Precalculation service with DWORD Value "Instances" 



            pEventlog.Source = "SAP BW Precalcultion Service";
            pHost = new SAPServerHost();


            //  create trace Output
            pTraceFilename = Environment.GetEnvironmentVariable("TEMP") + @"\BExPrecalcLog.txt";

            // Visual Basic stores this under HKEY_CURRENT_USER\Software\VB and VBA Program
            // Settings\BEXPREC\FILES as value LOGFILE.
            Interaction.SaveSetting("BEXPREC", "FILES", "LOGFILE", pTraceFilename);
            pTracelist = new TextWriterTraceListener(pTraceFilename);

            Trace.Listeners.Add(pTracelist);

            pRK?.Close();
            // The Servers key must exist: OpenSubKey returns null for a missing key, and
            // GetSubKeyNames below would then throw before the host starts.
            pRK = Registry.ClassesRoot.OpenSubKey("SAP.BusinessExplorer.Analyzer\\BW_PRECALC\\Servers");
            Trace.AutoFlush = true;

            // The timestamp appears both as the message and as the single parameter.
            Trace.WriteLine("I,610,TRACE Opened at " + gettimestring() + "," + gettimestring());
            // loop through Instances


            pInstancesregistry = new string[3];


            foreach (string psubkeyname in pRK.GetSubKeyNames())
            {
                Trace.WriteLine("I,611,Starting Precalcservice " + psubkeyname + "," + psubkeyname);
                psubkey = pRK.OpenSubKey(psubkeyname);
                // A missing value gives the default, so an absent PROGID yields the bare argument
                // "-a".
                sprogid = Conversions.ToString(psubkey.GetValue("PROGID", ""));
                var pGWHOST = Conversions.ToString(psubkey.GetValue("GWHOST", ""));
                var pGWSERVICE = Conversions.ToString(psubkey.GetValue("GWSERVICE", ""));
                psubkey.Close();

                // RFC Server

                pInstancesregistry[0] = "-a" + sprogid;
                // PROGID BEXPREC, GWHOST localhost and GWSERVICE sapgw00 give "-aBEXPREC",
                // "-glocalhost" and "-xsapgw00".
                pInstancesregistry[1] = "-g" + pGWHOST;
                pInstancesregistry[2] = "-x" + pGWSERVICE;
                pRfcServerController = new BExPreCalcRFCServer.BExPreCalcRFCServerImpl(pInstancesregistry, pHost);
                // importnant :1st Instance is the controller to wait for all the other Instances to login

                pRfcServerController.pInstanceName = "CONTROLLER";
                // Errors are forwarded through TraceStepEvent, whose handler is added only a few
                // lines below; until then the null-conditional invoke drops them.
                pRfcServerController.AddHandlers();

                try
                {

                    pEventlog.WriteEntry(psubkeyname + ": Parameters PROGID:" + sprogid + " GWHOST:" + pGWHOST + " GWSERVICE: " + pGWSERVICE, EventLogEntryType.Information);

                }
                catch (Exception ex)
                {
                }


                pRfcServerController.TraceStepEvent += new BExPreCalcRFCServer.BExPreCalcRFCServerImpl.TraceStep(pRfcServer_TraceStepEvent);
                pRfcServerController.ClearLogEvent += new BExPreCalcRFCServer.BExPreCalcRFCServerImpl.ClearLogFile(flushTrace);

                try
                {

                    // other instances
                    pRfcServer1 = new BExPreCalcRFCServer.BExPreCalcRFCServerImpl(pInstancesregistry, pHost);
                    // Each subkey yields four servers with the same arguments; only the controller
                    // and this first pRfcServer1 get AddHandlers, so connector errors of the other
                    // two are not traced.
                    pRfcServer1.AddHandlers();
                    pRfcServer1.TraceStepEvent += new BExPreCalcRFCServer.BExPreCalcRFCServerImpl.TraceStep(pRfcServer_TraceStepEvent);
                    pRfcServer1.ClearLogEvent += new BExPreCalcRFCServer.BExPreCalcRFCServerImpl.ClearLogFile(flushTrace);



                    pRfcServer1.pInstanceName = psubkeyname;


                    pRfcServer1 = new BExPreCalcRFCServer.BExPreCalcRFCServerImpl(pInstancesregistry, pHost);
                    pRfcServer1.pInstanceName = psubkeyname;
                    pRfcServer1.TraceStepEvent += new BExPreCalcRFCServer.BExPreCalcRFCServerImpl.TraceStep(pRfcServer_TraceStepEvent);
                    pRfcServer1.ClearLogEvent += new BExPreCalcRFCServer.BExPreCalcRFCServerImpl.ClearLogFile(flushTrace);

                    pRfcServer1 = new BExPreCalcRFCServer.BExPreCalcRFCServerImpl(pInstancesregistry, pHost);
                    pRfcServer1.pInstanceName = psubkeyname;
                    pRfcServer1.TraceStepEvent += new BExPreCalcRFCServer.BExPreCalcRFCServerImpl.TraceStep(pRfcServer_TraceStepEvent);
                    pRfcServer1.ClearLogEvent += new BExPreCalcRFCServer.BExPreCalcRFCServerImpl.ClearLogFile(flushTrace);

                    // Message 612 is written only if every constructor and subscription above
                    // succeeded; otherwise 617 carries the exception text and the loop moves to
                    // the next subkey.
                    Trace.WriteLine("I,612,try to initialize Event Queue");
                }
                catch (Exception ex)
                {

                    Trace.WriteLine("E,617,Error initializing Event Queue:" + ex.Message);
                }
            }
            pRK.Close();




            Trace.WriteLine("I,613,All Instances initialized Host started");
            // The host serves until Main returns after one line, or end of input, on standard
            // input.
            pHost.Start();
            Console.ReadLine();
        }

        /// <summary>
        /// Commas become spaces because trace fields are comma-separated, and a long date can hold
        /// a comma after the weekday name.
        /// </summary>
        private static string gettimestring()
        {

            return (Strings.Replace(DateAndTime.Now.ToLongDateString() + " " + DateAndTime.Now.ToLongTimeString(), ",", " "));
        }

        // LOGGING
        private static void pRfcServer_TraceStepEvent(BExPreCalcRFCServer.BExPreCalcRFCServerImpl iInstance, int Messagenr, string Class, string Message, string[] Params)
        {
            // Paramstring starts null, which concatenates as empty: Params {"noprog", ""} gives
            // ",noprog," and an empty array gives no suffix.
            int i;
            string Paramstring = default;
            if ((Params.Length > 0))
            {
                for (i = 0; i <= (Params.Length - 1); i += 1)
                {
                    Paramstring = Paramstring + "," + Params[i];
                }
            }
            Trace.WriteLine(Class + "," + Conversions.ToString(Messagenr) + "," + Message + Paramstring);
            switch (Class)
            {
                case "E":
                    try
                    {
                        EventLog.WriteEntry("SAP BW Precalcultion Service", Class + "," + Conversions.ToString(Messagenr) + "," + Message + Paramstring, EventLogEntryType.Error, Messagenr, 1);
                    }
                    catch (Exception ex)
                    {
                    }

                    break;
                case "I":
                    break;
            }
        }


        /// <summary>
        /// The listener is closed and removed before the file is deleted, then a new one is added,
        /// so message 615 is the first line of the new file and ClearLog's 621 follows it.
        /// </summary>
        private static void flushTrace()
        {
            pTracelist.Close();
            Trace.Listeners.Remove(pTracelist);

            File.Delete(pTraceFilename);
            pTracelist = new TextWriterTraceListener(pTraceFilename);
            pTracelist.Flush();

            Trace.Listeners.Add(pTracelist);
            Trace.AutoFlush = true;
            Trace.WriteLine("I,615,Trace File refreshed " + gettimestring() + "," + gettimestring());


        }

    }

}
