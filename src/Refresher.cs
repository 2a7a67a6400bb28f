/*
 * Opens the input workbook in a hidden, non-interactive COM automation instance and checks that
 * each external link source can be read from disk. If all can be read, it saves the workbook in
 * place or as a copy at the output path. If any link is missing, nothing is saved and a JSON error
 * file is written next to the output instead. Refresh returns 0 or 1 and, in its finally block,
 * closes and releases the workbook, the workbook collection and the application. Logger appends
 * timestamped lines to the journal file, and ErrorLogger writes the error file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Robexcel.LoggerUtils;

namespace Robexcel
{
    public class Refresher
    {
        private readonly string _inputPath;
        private readonly string _outputPath;
        private readonly ErrorLogger _errorLogger;
        private readonly Logger _logger;

        public Refresher(string input, string output, Logger logger)
        {
            _inputPath = input;
            _outputPath = output;
            // Writes its error file to the output path plus ".json".
            _errorLogger = new ErrorLogger(_outputPath);
            _logger = logger;
        }

        /// <summary>
        /// Returns 0 when the workbook is saved or the error file is written, and 1 for COM or
        /// read-only errors or a failed error file. Other exceptions pass to the caller after the
        /// finally block has run.
        /// </summary>
        public int Refresh()
        {
            var errorCode = 0;
            // Creates the COM server from its class id and casts it to the interop Application
            // type.
            var excelApp = (Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));
            // Alerts, info window, interaction and visibility are all turned off so that no dialog
            // blocks an unattended run.
            excelApp.DisplayAlerts = false;
            excelApp.DisplayInfoWindow = false;
            excelApp.Interactive = false;
            excelApp.Visible = false;
            // Declared outside the try so the finally block can release whatever was obtained;
            // null means that step was never reached.
            Workbooks workBookCollection = null;
            Workbook workBook = null;

            try
            {
                string xlSource = Path.GetFullPath(_inputPath);
                workBookCollection = excelApp.Workbooks;
                _logger.Info($"Trying to open workbook: {xlSource}");
                
                try
                {
                    workBook = workBookCollection.Open(xlSource, 
                        UpdateLinks: 3,
                        ReadOnly: false,
                        IgnoreReadOnlyRecommended: true);
                }
                catch (Exception ex)
                {
                    // Waits three seconds and tries once more; a second failure goes to the outer
                    // handlers, where a COMException gives 1.
                    _logger.Error(ex);
                    Thread.Sleep(3000);
                    _logger.Info($"Trying to open workbook (second try): {xlSource}");
                    
                    workBook = workBookCollection.Open(xlSource, 
                        UpdateLinks: 3,
                        ReadOnly: false,
                        IgnoreReadOnlyRecommended: true);
                }
                
                _logger.Info($"Opened workbook: {xlSource}\r\nLooking for broken links...");

                var notFound = new List<string>();
                // When the result is not an array, linkSources is null and the link check is
                // skipped.
                var linkSources = workBook.LinkSources() as Array;

                if (linkSources != null)
                {
                    foreach (var link in linkSources)
                    {
                        _logger.Info($"Checking the source: {link}");
                        
                        try
                        {
                            // Reading the file is only an existence probe. A missing file or
                            // directory counts as a missing link. Other failures, such as denied
                            // access, are logged and do not stop the save.
                            File.ReadAllText((string)link);
                        }
                        catch (FileNotFoundException ex)
                        {
                            // Records the path reported by the exception, which can differ in form
                            // from the link text.
                            notFound.Add(ex.FileName);
                        }
                        catch (DirectoryNotFoundException)
                        {
                            notFound.Add((string)link);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex);
                        }
                    }
                    
                    linkSources = null;
                    
                    if (notFound.Any())
                    {
                        _logger.Info($"Not found: {string.Join("; ", notFound)}");
                    }
                }

                _logger.Info("Files refreshed.");
                
                // Thrown so that the FileNotFoundException handler below writes the error file
                // instead of saving.
                if (notFound.Any())
                {
                    throw new FileNotFoundException("Can't find links: " + string.Join("; ", notFound));
                }
                
                // Save data
                if (string.Equals(xlSource, _outputPath) && !workBook.ReadOnly)
                {
                    workBook.Save();
                }
                else
                {
                    workBook.SaveCopyAs(_outputPath);
                }
                
                _logger.Info($"Refreshed excel saved: {_outputPath}.");
            }
            catch (System.Data.ReadOnlyException ex)
            {
                _logger.Error(ex);
                
                errorCode = 1;
            }
            catch (COMException ex)
            {
                // COM failures are logged with stack trace, HRESULT and inner exception.
                _logger.ErrorDetails(ex);
                
                errorCode = 1;
            }
            catch (FileNotFoundException ex)
            {
                // The error code stays 0 once the error file is written, so success is judged by
                // whether a .json error file appears.
                try
                {
                    // FileName holds the output path, while the message lists the missing links.
                    _errorLogger.CreateErrorFile(_outputPath, ex.Message);
                    _logger.Info($"ErrorFile saved: {_outputPath}.");
                }
                catch (Exception ex2)
                {
                    _logger.Error(ex2);
                    errorCode = 1;
                }
            }
            finally
            {
                // Closes before FinalReleaseComObject so the runtime wrapper is dropped only after
                // Excel has finished with the workbook.
                if (workBook != null)
                {
                    workBook.Close();
                    Marshal.FinalReleaseComObject(workBook);
                    workBook = null;
                    _logger.Info("Workbook closed.");
                }

                if (workBookCollection != null)
                {
                    workBookCollection.Close();
                    Marshal.FinalReleaseComObject(workBookCollection);
                    workBookCollection = null;
                }

                excelApp.Quit();
                // FinalReleaseComObject returns the remaining reference count, and 0 means the
                // wrapper is fully released.
                _logger.Info(Marshal.FinalReleaseComObject(excelApp) == 0 ? "Excel closed." : "Excel was not properly closed.");
                excelApp = null;

                // Two rounds, because finalizers run in the first can free further COM wrappers
                // that only the second collects.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();

                _logger.Info("GC cleaned up.");
            }
            
            return errorCode;
        }
    }

    namespace LoggerUtils
    {
        /// <summary>
        /// Declares only Info and Error; ErrorDetails exists on Logger alone, which is why
        /// Refresher holds a Logger.
        /// </summary>
        public interface ILogger
        {
            void Info(string message);

            void Error(Exception exception);
        }

        /// <summary>
        /// Serialized by Json.NET into an object with FileName and ErrorMessage keys.
        /// </summary>
        internal class ErrorFile
        {
            public string FileName { get; set; }

            public string ErrorMessage { get; set; }
        }
        
        internal class ErrorLogger
        {
            private readonly string _outputPath;

            public ErrorLogger(string outputPath)
            {
                _outputPath = outputPath;
            }

            public void CreateErrorFile(string fileName, string message)
            {
                var errorFile = new ErrorFile
                {
                    FileName = fileName,
                    ErrorMessage = message
                };

                // Overwrites any earlier file, e.g. output "report.xlsx" gives "report.xlsx.json".
                File.WriteAllText($"{_outputPath}.json", Newtonsoft.Json.JsonConvert.SerializeObject(errorFile));
            }
        }

        public class Logger : ILogger
        {
            private readonly string _logFilePath;

            public Logger(string logFilePath)
            {
                _logFilePath = logFilePath;
            }

            public void Info(string message)
            {
                // Each call opens, appends and closes the file, creating it on first use, and
                // stamps local time.
                File.AppendAllText(_logFilePath, string.Format("{0} => {1}\r\n", DateTime.Now, message));
            }

            public void Error(Exception exception)
            {
                // Frames the message between two lines of 50 '!' characters so failures stand out
                // in the journal.
                File.AppendAllText(_logFilePath,
                    $"{new string('!', 50)}\r\n{DateTime.Now} => Exception: {exception.Message}.\r\n{new string('!', 50)}\r\n");
            }

            public void ErrorDetails(Exception exception)
            {
                File.AppendAllText(_logFilePath,
                    $"{new string('!', 50)}\r\n{DateTime.Now} => Exception: {exception.Message}\r\n" +
                    $"    Stack trace: {exception.StackTrace}\r\n" +
                    $"    HRESULT: {exception.HResult}\r\n" +
                    $"    Inner exception: {exception.InnerException}\r\n" +
                    $"{new string('!', 50)}\r\n");
            }
        }
    }
}
