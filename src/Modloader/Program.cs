/*
 * Updates the firmware of one Modbus slave through its bootloader, over either serial or TCP. Main
 * parses the command line in two passes (first the protocol, then the parameters that depend on
 * it), checks the application file and the optional external eeprom file, and opens a connection
 * with application settings. ProcessSlave then asks the slave to reset into its bootloader,
 * reconnects with bootloader settings, reads the device info and decides whether to update. If so,
 * UpdateZone writes each file block by block before the app is started. The methods share static
 * fields: the parsed settings, the file objects, the Output log and the current Modbus object,
 * which each Switch method replaces. Every path ends in an ExitCode that Main returns as the
 * process exit code.
 */
using System;
using CmdLine;
using ConsolelogSpace;
using Modbus_net;
using System.IO.Ports;

namespace Modloader
{
    /// <summary>
    /// Main returns one of these as the process exit code; NoUpdateNeeded (4) means the slave was
    /// found up to date and restarted, so a nonzero code is not always a failure.
    /// </summary>
    enum ExitCode
    {
        Success                     = 0,
        CommandLineError            = 1,
        SRecordFileError            = 2,
        CommunicationInitError      = 3,
        NoUpdateNeeded              = 4,
        UpdateSignatureError        = 5,
        UpdateAddressError          = 6,
        UpdateVerifyError           = 7,
        UpdateCommunicationError    = 8
    }

    struct VersionInfo
    {
        public int Major;
        public int Minor;
        public int Revision;
        public int Build;
    }

    class Program
    {
        /// <summary>
        /// Defaults only; Main overwrites the ones for the chosen protocol with parsed command line
        /// values.
        /// </summary>
        static string BootloaderIpAddress = "127.0.0.1";
        static ushort BootloaderPort = 502;
        static byte AppSlaveId = 1;
        static uint AppBaudrate = 9600;
        /// <summary>
        /// Bootloader serial speed; SwitchToBootloaderSettings reconnects at this rate whatever
        /// baud rate the app uses.
        /// </summary>
        const uint cBootloaderBaudrate = 115200;       // this is fixed!
        static string AppIpAddress = "127.0.0.1";
        static ushort AppPort = 502;
        static string LogFile = "Log.txt";
        static string ComPort = "COM1";
        /// <summary>
        /// OpenModbus applies the timeout and DefaultTries to every new connection.
        /// DefaultFewerTries is set in ProcessSlave and SwitchToBootloader before the reset request
        /// is sent.
        /// </summary>
        static uint DefaultResponseTimeout = 1200;
        static uint DefaultTries = 10;
        static uint DefaultFewerTries = 3;
        /// <summary>
        /// Slave address sent with every request; both Switch methods set it to AppSlaveId.
        /// </summary>
        static byte CurrentSlaveId;
        static bool bReload = false;
        /// <summary>
        /// Copied into each file object's ProgramBlocksize before that file is loaded.
        /// </summary>
        static int ApplicationProgramBlocksize = 128;
        static int ExternEepromBlocksize = 128;
        static bool bSerial = false;

        static AppDataFile ApplicationFile;
        static DataFile ExternEepromFile;
        static Consolelog Output;
        /// <summary>
        /// Stays null until SwitchToAppSettings first runs; each Switch method replaces it with a
        /// newly created protocol object.
        /// </summary>
        static IModbusBootloaderProtocol Modbus;
        /// <summary>
        /// Hold the channel most recently created by CreateModbusSerial or CreateModbusTcp.
        /// </summary>
        static SerialChannel SerialPort;
        static TCPChannel EthernetPort;
        /// <summary>
        /// Set when the update starts; used only to report the duration after the app starts.
        /// </summary>
        static DateTime StartTime;

        /// <summary>
        /// The returned int is the process exit code, taken from ExitCode.
        /// </summary>
        static int Main(string[] args)
        {

            System.Version version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;

            ExitCode ReturnCode = ExitCode.Success;

            Console.WriteLine("Modloader v" + version.Major + "." + version.Minor + "." + version.Revision);

            // debug output
            Output = new Consolelog();
            // File output stays off until the log file name is known after the second parse.
            Output.OutputToConsole = true;
            Output.OutputToFile = false;

            // create application file and extern eeprom file instances
            ApplicationFile = new AppDataFile(Output);
            ExternEepromFile = new DataFile(Output);

            // set up command line parser
            ConsoleCmdLine cmdLine = new ConsoleCmdLine();

            // select communication protocol first
            CmdLineString cmdSelectProtocol = new CmdLineString("Protocol", eUsage.Fixed, "Specify communication protocol (tcp or serial)");
            cmdLine.RegisterParameter(cmdSelectProtocol);

            // The first pass registers only the protocol, so the rest of the parameter set can
            // depend on it. Both a false result and any exception end as CommandLineError.
            try { if (!cmdLine.Parse(args)) { LogCommandLineError("Global return code: " + ExitCode.CommandLineError.ToString(), args); return (int)ExitCode.CommandLineError; } }
            catch (Exception) { LogCommandLineError("Global return code: " + ExitCode.CommandLineError.ToString(), args); return (int)ExitCode.CommandLineError; }

            // The comparison ignores case because the value is lower-cased first. Any value other
            // than tcp or serial is a command line error.
            if (cmdSelectProtocol.Value.ToLower().Equals("tcp")) { bSerial = false; }
            else if (cmdSelectProtocol.Value.ToLower().Equals("serial")) { bSerial = true; }
            else { Console.WriteLine("Specify communication protocol: tcp or serial"); LogCommandLineError("Global return code: " + ExitCode.CommandLineError.ToString(), args); return (int)ExitCode.CommandLineError; }

            // All parameters are created, but only those for the chosen protocol are registered,
            // and the unregistered ones are never read.
            CmdLineString cmdComport = new CmdLineString("Comport", eUsage.Fixed, "PC serial port");
            // The last two arguments give the accepted range, 300 to 19200.
            CmdLineInt cmdAppBaudrate = new CmdLineInt("Baudrate", eUsage.Fixed, "Baud rate (300, 1200, 2400, 4800, 9600, 19200)", 300, 19200);
            CmdLineString cmdAppIpAddress = new CmdLineString("IP address", eUsage.Fixed, "IP Address");
            CmdLineInt cmdAppPort = new CmdLineInt("Port", eUsage.Fixed, "Port (1 - 65535 )", 1, 65535);
            CmdLineString cmdBootloaderIpAddress = new CmdLineString("IP address (boot)", eUsage.Fixed, "IP Address for bootloader");
            CmdLineInt cmdBootloaderPort = new CmdLineInt("Port (boot)", eUsage.Fixed, "Port for bootloader (1 - 65535 )", 1, 65535);
            CmdLineSwitch cmdReload = new CmdLineSwitch("r", eUsage.Optional, "Reload same software version");
            if (bSerial)
            {
                cmdLine.RegisterParameter(cmdComport);
                cmdLine.RegisterParameter(cmdAppBaudrate);
            }
            else
            {
                cmdLine.RegisterParameter(cmdAppIpAddress);
                cmdLine.RegisterParameter(cmdAppPort);
                cmdLine.RegisterParameter(cmdBootloaderIpAddress);
                cmdLine.RegisterParameter(cmdBootloaderPort);
            }

            
            // These are registered for both protocols. The 1..255 range lets the value be cast to
            // byte later without loss.
            CmdLineInt cmdSlaveID = new CmdLineInt("Slave id", eUsage.Fixed, "Start modbus address (1..255)", 1, 255);
            CmdLineString cmdAppFilename = new CmdLineString("p", eUsage.Required, "Program File to load (.mot format)");
            CmdLineString cmdExternEepromFilename = new CmdLineString("x", eUsage.Optional, "External eeprom file to load (.mot format)");
            CmdLineString cmdLogFilename = new CmdLineString("l", eUsage.Optional, "Log file");
            cmdLine.RegisterParameter(cmdSlaveID);
            cmdLine.RegisterParameter(cmdAppFilename);
            cmdLine.RegisterParameter(cmdExternEepromFilename);
            cmdLine.RegisterParameter(cmdReload);
            cmdLine.RegisterParameter(cmdLogFilename);
            // The second pass reparses the same args with the full parameter set. Unlike the first
            // pass, it has no try block around it.
            if (!cmdLine.Parse(args)) { LogCommandLineError("Global return code: " + ExitCode.CommandLineError.ToString(), args); return (int)ExitCode.CommandLineError; }

            // store com port
            if (bSerial)
            {
                // CmdLineString values are read through an explicit cast to string.
                ComPort = (string)cmdComport;
                AppBaudrate = (uint)cmdAppBaudrate.Value;
            }
            else
            {
                AppIpAddress = (string)cmdAppIpAddress;
                // The 1..65535 range given to the parser keeps both ports within ushort.
                AppPort = (ushort)cmdAppPort.Value;
                BootloaderIpAddress = (string)cmdBootloaderIpAddress;
                BootloaderPort = (ushort)cmdBootloaderPort.Value;
                // The endpoints are built only to validate the addresses and are discarded. A
                // FormatException prints its message and the help screen, then exits as a command
                // line error.
                try { CreateIPEndPoint(AppIpAddress, AppPort); CreateIPEndPoint(BootloaderIpAddress, BootloaderPort); }
                catch (FormatException e) { Console.WriteLine(e.Message + "\n"); Console.Write(cmdLine.HelpScreen()); LogCommandLineError("Global return code: " + ExitCode.CommandLineError.ToString(), args); return (int)ExitCode.CommandLineError; }
            }
            // store slave id
            AppSlaveId = (byte)cmdSlaveID.Value;
            // store hex filename
            ApplicationFile.FilePath = (string)cmdAppFilename;
            // store extern eeprom filename
            if (cmdExternEepromFilename.Exists) { ExternEepromFile.FilePath = (string)cmdExternEepromFilename; }

            // With -r, ProcessSlave updates even when the slave's version matches the file.
            bReload = cmdReload.Exists;

            if (cmdLogFilename.Exists) { LogFile = (string)cmdLogFilename; }

            // Logging to file starts only now. Earlier messages went to the console or, on command
            // line errors, to the separate error log.
            Output.LogFilename = LogFile;
            Output.OutputToFile = true;

            Output.LineToFile("");
            Output.LineToFile("");
            Output.LineToFile("");
            Output.LineToFile("********************************************************************************");
            Output.LineToFile(System.DateTime.Now.ToString());
            Output.LineToFile("Modloader v" + version.Major + "." + version.Minor + "." + version.Revision);
            if (bSerial) { Output.LineToFile("Communication: Serial"); }
            else { Output.LineToFile("Communication: TCP"); }


            // The files are checked before any port is opened, so a bad file exits without talking
            // to the slave.
            ReturnCode = CheckInputFiles();
            if (ReturnCode != ExitCode.Success) {
                Output.Line("Global return code: " + ReturnCode.ToString());
                return (int)ReturnCode; 
            }
            
            // Opens the first connection with app settings; Modbus is still null here.
            ReturnCode = SwitchToAppSettings();
            if (ReturnCode != ExitCode.Success) {
                Output.Line("Global return code: " + ReturnCode.ToString());
                return (int)ReturnCode; 
            }
                        
            ReturnCode = ProcessSlave();

            // ProcessSlave may have replaced Modbus with the bootloader connection, so this closes
            // whichever connection is current.
            if (Modbus.IsOpen) {Modbus.Close();}

            Console.WriteLine("See log file " + LogFile + " for details...");
            Output.Line("Global return code: " + ReturnCode.ToString());
            return (int)ReturnCode;
        }

        /// <summary>
        /// Returns the first non-success code as soon as a step fails. The app file is loaded, its
        /// app data is verified and its checksum is checked. The eeprom file is only loaded and
        /// checksum-checked. With neither file present, it returns Success.
        /// </summary>
        static ExitCode CheckInputFiles()
        {
            ExitCode result = ExitCode.Success;
            // load and check strec files file
            if (ApplicationFile.IsPresent())
            {
                Output.LineToFile("***************************************");
                Output.LineToFile("New app file: \"" + ApplicationFile.FilePath + "\"");
                // The block size is set before loadFile runs.
                ApplicationFile.ProgramBlocksize = ApplicationProgramBlocksize;

                result = ApplicationFile.loadFile();
                if (result != ExitCode.Success) { return result; }
                result = ApplicationFile.verifyApp();
                if (result != ExitCode.Success) { return result; }
                result = ApplicationFile.verifyChecksum();
                if (result != ExitCode.Success) { return result; }
            }
            if (ExternEepromFile.IsPresent())
            {
                Output.LineToFile("***************************************");
                Output.LineToFile("New external eeprom file: \"" + ExternEepromFile.FilePath + "\"");
                ExternEepromFile.ProgramBlocksize = ExternEepromBlocksize;
                // The eeprom file gets a checksum offset of 8, set before it is loaded and
                // checked.
                ExternEepromFile.ChecksumOffset = 8;
                result = ExternEepromFile.loadFile();
                if (result != ExitCode.Success) { return result; }
                result = ExternEepromFile.verifyChecksum();
                if (result != ExitCode.Success) { return result; }
            }
            Output.LineToFile("***************************************");
            return result;
        }

        /// <summary>
        /// Opens nothing yet. It builds an 8 data bit, no parity, one stop bit serial channel,
        /// keeps it in SerialPort and returns the RTU protocol through the out parameter.
        /// </summary>
        static void CreateModbusSerial(string comPort, uint baudrate, out IModbusBootloaderProtocol modbus)
        {
            SerialPort = new SerialChannel(comPort, baudrate, 8, Parity.None, StopBits.One);
            modbus = new ModbusRTUProtocol(SerialPort, Output);
        }

        /// <summary>
        /// CreateIPEndPoint throws FormatException on a bad address or port; Main has already
        /// validated both address pairs.
        /// </summary>
        static void CreateModbusTcp(string ipAddress, ushort port, out IModbusBootloaderProtocol modbus)
        {
            EthernetPort = new TCPChannel(CreateIPEndPoint(ipAddress, port));
            modbus = new ModbusTCPProtocol(EthernetPort, Output);
        }

        /// <summary>
        /// Closes the current connection and builds a new one at 115200 baud or at the bootloader
        /// IP and port, then opens it. Modbus must be non-null; the only caller is
        /// SwitchToBootloader, which runs after SwitchToAppSettings has succeeded.
        /// </summary>
        static ExitCode SwitchToBootloaderSettings()
        {
            if (Modbus.IsOpen)
            {
                Modbus.Close();
            }

            if (bSerial)
            {
                CreateModbusSerial(ComPort, cBootloaderBaudrate, out Modbus);
            }
            else
            {
                CreateModbusTcp(BootloaderIpAddress, BootloaderPort, out Modbus);
            }      
            // The slave address stays the same after the switch to the bootloader.
            CurrentSlaveId = AppSlaveId;

            return OpenModbus();
        }

        /// <summary>
        /// Builds and opens a connection with the app baud rate or app IP and port.
        /// </summary>
        static ExitCode SwitchToAppSettings()
        {
            // The null check is needed because the first call from Main comes before any protocol
            // object exists.
            if (Modbus != null)
            {
                if (Modbus.IsOpen)
                {
                    Modbus.Close();
                }
            }

            if (bSerial)
            {
                CreateModbusSerial(ComPort, AppBaudrate, out Modbus);
            }
            else
            {
                CreateModbusTcp(AppIpAddress, AppPort, out Modbus);
            }

            CurrentSlaveId = AppSlaveId;
            return OpenModbus();
        }

        /// <summary>
        /// Sets the timeout, tries and auto-reconnect on the new object before opening, so each
        /// connection starts from the same settings. Any exception from Open is logged and becomes
        /// CommunicationInitError.
        /// </summary>
        private static ExitCode OpenModbus()
        {
            Modbus.ResponseTimeout = DefaultResponseTimeout;
            Modbus.Tries = DefaultTries;
            Modbus.ReconnectIfConnectionLost = true;
        
            try
            {
                Modbus.Open();
            }
            catch (Exception e)
            {
                Output.Line("ERROR: Can't open com/tcp port: " + e.Message);
                return ExitCode.CommunicationInitError;
            }
            return ExitCode.Success;
        }

        /// <summary>
        /// Resets the slave into its bootloader and reads its info. It decides on an update if the
        /// app is absent, the app version differs, an eeprom file is given and the slave reports
        /// the eeprom invalid, or -r was given. A signature mismatch or no response returns before
        /// anything is written. Otherwise it writes the zones and starts the app.
        /// </summary>
        static ExitCode ProcessSlave()
        {
            bool NeedsUpdate = false;
            IModbusProtocol.Result modbusresult = IModbusProtocol.Result.NORESPONSE;
   
            // switch to fewer tries
            Modbus.Tries = DefaultFewerTries;

            // switch to bootloader if necessary
            Output.Line("Switching to bootloader");
            // The returned value is ignored; SwitchToBootloader returns SUCCESS on every path.
            SwitchToBootloader();

            // Read in device info
            UInt16 signature = 0;
            // BootloaderGetInfo fills these by ref: three bootloader version parts and four app
            // version parts.
            UInt16[] bootloaderVersion = new UInt16[3];
            byte appPresent = 0;
            byte externEepromValid = 0;
            UInt16[] appVersion = new UInt16[4];
            // communicate with slave
            modbusresult = Modbus.BootloaderGetInfo(CurrentSlaveId, ref signature, ref bootloaderVersion, ref appPresent, ref appVersion, ref externEepromValid);
            if (modbusresult == IModbusProtocol.Result.SUCCESS)
            {
                // print signature and bootloader version
                Output.Line("Bootloader signature " + signature.ToString("X") + ", version " + bootloaderVersion[0] + "." + bootloaderVersion[1] + "." + bootloaderVersion[2]);

                // check boot signature
                if(signature == ApplicationFile.FileAppSignature) 
                {
                    Output.Line("Signature match");
                }
                else //  invalid signature
                {
                    Output.Line("ERROR: Slave signature does not match! Different type of board! Not updated!");
                    return ExitCode.UpdateSignatureError;
                }
                 
                // application program check
                if (appPresent == 1)
                {
                    Output.Line("App loaded: Yes");
                    Output.Line("App version " + ApplicationFile.FormatAppVersionString(appVersion[0], appVersion[1], appVersion[2], appVersion[3]));

                    // check version number
                    if (appVersion[0] == ApplicationFile.fileAppVersion.Major && appVersion[1] == ApplicationFile.fileAppVersion.Minor && appVersion[2] == ApplicationFile.fileAppVersion.Revision && appVersion[3] == ApplicationFile.fileAppVersion.Build)
                    {
                        Output.Line("Same version. No application update needed");
                    }
                    else
                    {
                        Output.Line("Different application version. Update");
                        NeedsUpdate = true;
                    }
                }
                else // not valid
                {
                    Output.Line("App loaded: No");
                    NeedsUpdate = true;
                }

                // The slave's eeprom flag is considered only when an eeprom file was given.
                if (ExternEepromFile.IsPresent())
                {
                    if (externEepromValid == 1)
                    {
                        Output.Line("External eeprom valid: Yes");
                    }
                    else // not valid
                    {
                        Output.Line("External eeprom valid: No! Will update!");
                        NeedsUpdate = true;
                    }
                }

 
            }
            else // slave not responding to request
            {
                Output.Line("ERROR: Failed (" + modbusresult.ToString() + "). No response. Not updated!");
                return ExitCode.UpdateCommunicationError;
            }

            // check for reload
            if (bReload)
            {
            	Output.Line("Reload switch: Force update!");
                NeedsUpdate = true;
            }
            
            // needs update
            if (NeedsUpdate)
            {
                StartTime = System.DateTime.Now;

                ExitCode returnCode = ExitCode.Success;
                Output.Line("Will update to " + ApplicationFile.FormatAppVersionString(ApplicationFile.fileAppVersion.Major, ApplicationFile.fileAppVersion.Minor, ApplicationFile.fileAppVersion.Revision, ApplicationFile.fileAppVersion.Build));
                Output.LineToFile("***************************************");
                
                // update application in flash
                if (ApplicationFile.IsPresent())
                {
                    Output.Line("Update application in flash");
                    // Zone 0 is passed for the application flash and zone 2 for the external
                    // eeprom; UpdateZone hands the zone to BootloaderSelect.
                    returnCode = UpdateZone(ApplicationFile, 0);
                    if (returnCode != ExitCode.Success) { return returnCode; }   //  on error
                    Output.LineToFile("***************************************");
                }
                
                // update data in external eeprom
                if (ExternEepromFile.IsPresent())
                {
                    Output.Line("Update data in external EEPROM");
                    returnCode = UpdateZone(ExternEepromFile, 2);
                    if (returnCode != ExitCode.Success) { return returnCode; }   //  on error
                    Output.LineToFile("***************************************");
                }
                            
                // start app
                Output.Line("Starting app");
                // A SLAVEDEVICEFAILURE reply to start-app is reported as a verify error; any other
                // failure is reported as a communication error.
                modbusresult = Modbus.BootloaderStartApp(CurrentSlaveId);
                if (modbusresult == IModbusProtocol.Result.SUCCESS)
                {
                    long duration;
                    // Casting to long drops the fraction; 83.9 seconds is logged as 83.
                    duration = (long)(System.DateTime.Now - StartTime).TotalSeconds;
                    Output.Line("Duration: " + duration.ToString() + " seconds");
                    return ExitCode.Success;
                }
                else
                {
                    if (modbusresult == IModbusProtocol.Result.SLAVEDEVICEFAILURE)
                    {
                        Output.Line("ERROR: App checksum verification failed: " + modbusresult.ToString());
                        return ExitCode.UpdateVerifyError;
                    }
                    else
                    {
                        Output.Line("ERROR: Sending 'Start App' failed: " + modbusresult.ToString());
                        return ExitCode.UpdateCommunicationError;
                    }
                }
            }
            else // no update needed
            {
                // The slave was put into the bootloader even though no update is needed, so the
                // app still has to be started. Success then returns NoUpdateNeeded.
                Output.Line("Restarting app");
                modbusresult = Modbus.BootloaderStartApp(CurrentSlaveId);
                if (modbusresult == IModbusProtocol.Result.SUCCESS)
                {
                    return ExitCode.NoUpdateNeeded;
                }
                else
                {
                    Output.Line("ERROR: Sending 'Start App' failed: " + modbusresult.ToString());
                    return ExitCode.UpdateCommunicationError;
                }
            }
        }

        /// <summary>
        /// Selects the zone, sends every record in order, ends programming, waits 2 seconds and
        /// reads the valid flag. The first failing step returns its mapped ExitCode.
        /// </summary>
        static ExitCode UpdateZone(DataFile dataFile, byte zone)
        {
            IModbusProtocol.Result ModbusRet = IModbusProtocol.Result.SUCCESS;

            // select for all 
            byte memoryManufacturerId = 1;

            ModbusRet = Modbus.BootloaderSelect(CurrentSlaveId, zone, memoryManufacturerId);
            if (ModbusRet != IModbusProtocol.Result.SUCCESS)
            {
                Output.Line("ERROR: select fail: " + ModbusRet.ToString());
                return ExitCode.UpdateCommunicationError;
            }

            bool Result = true;
            int percentCmp = 0;
            int percentOld = 0;

            Console.WriteLine("Sending data blocks ...");

            // Records are sent in index order; any failure inside returns at once.
            for (int RecordCounter = 0; (RecordCounter < dataFile.GetNumberOfRecords()) && (Result == true); RecordCounter++)
            {
                byte[] DataBlock;
                uint Addrs;
                // GetRecord gives the target address and the data bytes for the record at this
                // index.
                dataFile.GetRecord(RecordCounter, out Addrs, out DataBlock);

                ModbusRet = Modbus.BootloaderProgramBlock(CurrentSlaveId, Addrs, DataBlock);
                if (ModbusRet == IModbusProtocol.Result.SUCCESS)
                {
                    // Progress is measured over records. With 21 records, record 10 gives
                    // 100*10/20 = 50. A single record gives 100 directly, which avoids dividing by
                    // zero.
                    percentCmp = (dataFile.GetNumberOfRecords() > 1) ? (100 * RecordCounter) / (dataFile.GetNumberOfRecords() - 1) : 100;
                    // Prints only when progress has risen at least 10 points since the last print,
                    // then stores it. From 0, 15 prints and sets 15; 20 is skipped; 25 prints.
                    for (; percentCmp >= (percentOld + 10); percentOld = percentCmp)
                    {
                        Console.WriteLine(" " + percentCmp + "%");
                    }
                }
                else
                {
                    Console.WriteLine("");
                    Output.Line("ERROR: Sending data blocks failed, blocknr " + RecordCounter + ", " + ModbusRet.ToString());
                    Result = false;

                    // select return code
                    if (ModbusRet == IModbusProtocol.Result.SLAVEDEVICEFAILURE)
                    {
                        return ExitCode.UpdateVerifyError;
                    }
                    else if (ModbusRet == IModbusProtocol.Result.ILLEGALADDRESS)
                    {
                        return ExitCode.UpdateAddressError;
                    }
                    else
                    {
                        return ExitCode.UpdateCommunicationError;
                    }
                    
                }
            }

            // sucess
            Console.WriteLine("");
            // Sent only after every block succeeded; the valid flag is read afterwards.
            ModbusRet = Modbus.BootloaderProgramEnd(CurrentSlaveId);
            if (ModbusRet == IModbusProtocol.Result.SUCCESS)
            {
                Output.Line("Programming OK");
            }
            else
            {
                Output.Line("ERROR: Sending 'program end' failed: " + ModbusRet.ToString());
                return ExitCode.UpdateCommunicationError;
            }

            // give microcontroller some time to verify program
            System.Threading.Thread.Sleep(2000);
            
            byte valid = 0;
            
            // A nonzero valid byte means the slave's checksum check passed.
            ModbusRet = Modbus.BootloaderGetValid(CurrentSlaveId, ref valid);
            if (ModbusRet == IModbusProtocol.Result.SUCCESS)
            {
                if (valid != 0)
                {
                    Output.Line("Checksum OK");
                }
                else
                {
                    Output.Line("Checksum FAILED");
                    return ExitCode.UpdateVerifyError;
                }
            }
            else
            {
                Output.Line("ERROR: Sending 'program valid request' failed: " + ModbusRet.ToString());
                return ExitCode.UpdateCommunicationError;
            }
            return ExitCode.Success;
        }

        /// <summary>
        /// Asks the running app to reset into the bootloader by writing 1 to holding register 0xF9.
        /// Success waits 2 seconds for the reset. A failure is only logged, since the bootloader
        /// may already be running. It then reconnects with bootloader settings either way and
        /// returns SUCCESS on every path.
        /// </summary>
        static IModbusProtocol.Result SwitchToBootloader()
        {
            Modbus.Tries = DefaultFewerTries;
            IModbusProtocol.Result ModbusRet = Modbus.WriteMultipleHoldingRegisters(CurrentSlaveId, 0xF9, 1, new short[] { 0x0001 });
            if (ModbusRet == IModbusProtocol.Result.SUCCESS)
            {
                System.Threading.Thread.Sleep(2000);
                Output.Line("Resetting to bootloader: Success");
            }
            else
            {
                Output.Line("Reset to bootloader: Failed (bootloader might be already active)");
            }
            SwitchToBootloaderSettings();
            return IModbusProtocol.Result.SUCCESS;
        }

        /// <summary>
        /// Uses its own Consolelog writing to CommandLineErrors.txt, because Output's log file is
        /// not set while parsing. It logs the message and each argument with its index.
        /// </summary>
        static void LogCommandLineError(string errMsg, string[] args)
        {
            System.Version version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;

            Consolelog clog = new Consolelog();
            clog.LogFilename = "CommandLineErrors.txt";
            clog.OutputToFile = true;
            clog.OutputToConsole = true;
            clog.LineToFile("");
            clog.LineToFile("");
            clog.LineToFile("********************************************************************************");
            clog.LineToFile(System.DateTime.Now.ToString());
            clog.LineToFile("Modloader v" + version.Major + "." + version.Minor + "." + version.Revision);
            clog.Line(errMsg);
            clog.Line("Command line arguments: ");
            for (int i = 0; i < args.Length; i++)
            {
                clog.Line(i + ": " + args[i]);
            }
        }

        /// <summary>
        /// Both parse failures throw FormatException. Main calls it once for each address after
        /// parsing, so a bad IP address ends as a command line error.
        /// </summary>
        static System.Net.IPEndPoint CreateIPEndPoint(string ip, int port)
        {
            System.Net.IPAddress iPAddress;
            // TryParse accepts IPv4 and IPv6 text forms.
            if (!System.Net.IPAddress.TryParse(ip, out iPAddress))
                throw new FormatException("Invalid ip-adress");
            // Port 0 and values above 65535 are rejected.
            if (port <= 0 || port > 65535)
                throw new FormatException("Invalid port");

            return new System.Net.IPEndPoint(iPAddress, port);
        }
    }
}
