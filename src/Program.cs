/*
 * Reads command-line options, then checks the license before any other work, even when parsing
 * failed or only help was asked for. It optionally prints license info. It then opens the journal
 * log and hands the input workbook to Refresher, whose return value becomes the process exit code.
 * The Excel check and all logging happen only once the input, output and journal paths are all
 * known. Exceptions not caught inside, license errors among them, are printed to the console and
 * give exit code 1.
 */
using System;
using System.IO;
using CommandLine;
using Robexcel.License;

namespace Robexcel
{
    /// <summary>
    /// The in, out and journal options are required, so leaving any out makes parsing fail and the
    /// WithParsed callback is skipped.
    /// </summary>
    public class Options
    {
        [Option('i', "info", Required = false, HelpText = "License information")]
        public bool Info { get; set; }

        [Option('l', "license", Required = false, HelpText = "License-file path")]
        public string License { get; set; }
        
        [Option("in", Required = true, HelpText = "Input excel-file (*xlsx)")]
        public string Input { get; set; }

        [Option("out", Required = true, HelpText = "Output excel-file (*xlsx)")]
        public string Output { get; set; }

        [Option("journal", Required = true, HelpText = "Journal for logging (*log)")]
        public string Journal { get; set; }
    }
    
    class Program
    {
        /// <summary>
        /// Default license path, relative to the current directory, used when -l is absent or
        /// empty.
        /// </summary>
        private const string LicenseFile = "robexcel.lic";

        public static void Main(string[] args)
        {
            try
            {
                // These defaults stay in place when parsing fails, because only the success
                // callback assigns them.
                var licenseFile = LicenseFile;
                var input = "";
                var output = "";
                var logFilePath = "";
                var displayInfo = false;
                var parseFailed = false;
                
                Parser.Default.ParseArguments<Options>(args)
                    .WithParsed(o =>
                    {
                        displayInfo = o.Info;
                        if (!string.IsNullOrEmpty(o.License))
                        {
                            licenseFile = o.License;
                        }
                        
                        input = o.Input;
                        output = o.Output;
                        logFilePath = o.Journal;
                    })
                    .WithNotParsed(errors => parseFailed = !errors.IsHelp() && !errors.IsVersion());

                var authorizer = new Authorizer(licenseFile);

                // A false result ends the run quietly, and the exit code keeps its default of 0.
                if (!authorizer.Authorize())
                {
                    return;
                }

                if (displayInfo)
                {
                    authorizer.DisplayLicenseInfo();
                }
                
                // An empty path means parsing failed or a value was blank. Nothing is logged here,
                // because there is no journal path yet; a parse error other than help or version
                // gives exit code 1.
                if (input == "" || output == "" || logFilePath == "")
                {
                    Environment.ExitCode = parseFailed ? 1 : 0;
                    return;
                }
                
                // Runs before the logger exists, so a missing Excel registration is reported on
                // the console, not in the journal.
                if (!ExcelInstalled())
                {
                    throw new Exception("Excel is not installed!");
                }
                
                var logger = new LoggerUtils.Logger(logFilePath);

                if (!File.Exists(input))
                {
                    // A missing input is logged with exit code 1, and no STARTED or ENDED lines
                    // are written for that run.
                    logger.Error(new ArgumentException($"File does not exist: {input}\r\nCurrent directory: {Directory.GetCurrentDirectory()}"));
                    Environment.ExitCode = 1;
                }
                else
                {
                    try
                    {
                        logger.Info($"STARTED\r\nFile {input} is processed.");
                        var refresher = new Refresher(input, output, logger);
                        Environment.ExitCode = refresher.Refresh();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                        Environment.ExitCode = 1;
                    }

                    // Written after failures too, so each processed run ends with a separator
                    // block in the journal.
                    logger.Info("ENDED\r\n" + new string('-', 50) + "\r\n");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message ?? "");
                
                Environment.ExitCode = 1;
            }
            finally
            {
                // Forces collection so that leftover COM wrappers are finalized before the process
                // exits.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        private static bool ExcelInstalled()
        {
            return Type.GetTypeFromProgID("Excel.Application") != null;
        }
    }
}
