/*
 * Starts an external program with no window, blocks until it exits and returns its exit code,
 * logging the process's memory, priority and processor times about once a second while it runs; it
 * also loads a MessageData object from an XML file in the working directory. Both methods write
 * through LogManager, so their output appears only when logging is switched on. Neither method
 * throws to its caller: ProcessCaller turns any error into the internal-error exit code, and
 * GetMessageXml turns any error into null.
 */
using com.pelvitia.mc.tool.common;
using System;
using System.Text;
using System.Xml.Serialization;

namespace com.pelvitia.mc.tool.core
{
    public class FileManager
    {
        public FileManager()
        {
        }

        /// <summary>
        /// プロセスを実行する
        /// </summary>
        /// <param name="tempFilename">実行プロセス名</param>
        /// <param name="tempArg">コマンド引数</param>
        /// <returns>戻り値</returns>
        public int ProcessCaller(string tempFilename, string tempArg)
        {
            // One builder is reused for every log line: each AppendFormat is followed by Log and
            // then Clear, so lines never run together.
            StringBuilder log = new StringBuilder();
            int result;
            // The peaks stay 0 if the process exits before any poll reads them, so a very short
            // run logs zeros.
            long peakPagedMemorySize = 0;
            long peakWorkingSet = 0;
            long peakVirtualMemorySize = 0;

            System.Diagnostics.Process myProcess
                = new System.Diagnostics.Process();

            try
            {
                myProcess.StartInfo.FileName = tempFilename;
                myProcess.StartInfo.Arguments = tempArg;
                // UseShellExecute false starts the file directly as an executable rather than
                // through the shell, which CreateNoWindow needs in order to take effect.
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.CreateNoWindow = true;
                // Start throws if the file cannot be found or run, and the outer catch then
                // returns the internal-error code instead of an exit code.
                myProcess.Start();

                // The body runs before the first wait, and WaitForExit(1000) returns false each
                // second the process is still running, so a run of about 2.5 s gives about three
                // status blocks.
                do
                {
                    // The process can exit between WaitForExit and these reads, so they are
                    // guarded again here; the properties below throw once it has exited, and a
                    // read that throws ends this poll only (WaitForExit then ends the loop).
                    if (!myProcess.HasExited)
                    try
                    {
                        // Refresh drops cached process values so each poll reads current figures.
                        myProcess.Refresh();

                        log.AppendFormat("{0} -", myProcess.ToString());
                        LogManager.Log(log.ToString());
                        log.Clear();

                        log.AppendFormat("-------------------------------------");
                        LogManager.Log(log.ToString());
                        log.Clear();

                        log.AppendFormat("  physical memory usage: {0}",
                            myProcess.WorkingSet64);
                        LogManager.Log(log.ToString());
                        log.Clear();

                        log.AppendFormat("  base priority: {0}", myProcess.BasePriority);
                        LogManager.Log(log.ToString());
                        log.Clear();

                        log.AppendFormat("  priority class: {0}", myProcess.PriorityClass);
                        LogManager.Log(log.ToString());
                        log.Clear();

                        log.AppendFormat("  user processor time: {0}",
                            myProcess.UserProcessorTime);
                        LogManager.Log(log.ToString());
                        log.Clear();

                        log.AppendFormat("  privileged processor time: {0}",
                            myProcess.PrivilegedProcessorTime);
                        LogManager.Log(log.ToString());
                        log.Clear();

                        log.AppendFormat("  total processor time: {0}",
                            myProcess.TotalProcessorTime);
                        LogManager.Log(log.ToString());
                        log.Clear();

                        // Peak values are kept from the last poll while the process was still
                        // running, because they cannot be read after exit.
                        peakPagedMemorySize = myProcess.PeakPagedMemorySize64;
                        peakVirtualMemorySize = myProcess.PeakVirtualMemorySize64;
                        peakWorkingSet = myProcess.PeakWorkingSet64;

                        if (myProcess.Responding)
                        {
                            log.AppendFormat("Status = Running");
                            LogManager.Log(log.ToString());
                            log.Clear();
                        }
                        else
                        {
                            log.AppendFormat("Status = Not Responding");
                            LogManager.Log(log.ToString());
                            log.Clear();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                } while (myProcess.WaitForExit(1000) == false);

                // ExitCode can be read here because the loop only ends once WaitForExit has
                // returned true.
                log.AppendFormat("Process exit code: {0}",
                    myProcess.ExitCode);
                LogManager.Log(log.ToString());
                log.Clear();

                result = myProcess.ExitCode;

                //exitCodeとして格納する
                log.AppendFormat("Exit code ({0}) is stored", result);
                LogManager.Log(log.ToString());
                log.Clear();

                log.AppendFormat("Peak physical memory usage of the process: {0}",
                    peakWorkingSet);
                LogManager.Log(log.ToString());
                log.Clear();

                log.AppendFormat("Peak paged memory usage of the process: {0}",
                    peakPagedMemorySize);
                LogManager.Log(log.ToString());
                log.Clear();

                log.AppendFormat("Peak virtual memory usage of the process: {0}",
                    peakVirtualMemorySize);
                LogManager.Log(log.ToString());
                log.Clear();
            }
            catch (Exception ex)
            {
                LogManager.Log(ex.ToString());
                // 99 also comes back when the process itself exits with 99; callers cannot tell
                // the two apart.
                result = Const.EXITCODE_INNERERROR;
            }
            finally
            {
                if (myProcess != null)
                {
                    // Close releases the process handle on both the success and the error path; it
                    // does not end the process.
                    myProcess.Close();
                    log.AppendFormat("Process closed");
                    LogManager.Log(log.ToString());
                    log.Clear();
                }
            }

            // The separator is written after the handle is closed and marks the end of this call's
            // log block.
            log.AppendFormat("-------------------------------------");
            LogManager.Log(log.ToString());
            return result;
        }

        /// <summary>
        /// Loads Message.xml from the current working directory, not from the program's folder.
        /// Returns null if the file is missing or cannot be parsed.
        /// </summary>
        public MessageData GetMessageXml()
        {
            // This default instance is always replaced, either by the deserialized object or by
            // null.
            MessageData messageData = new MessageData();
            System.IO.FileStream fsMessage = null;

            try
            {
                XmlSerializer serializerMessage = new XmlSerializer(typeof(MessageData));

                // FileMode.Open throws if the file is absent, and the catch below turns that into
                // null; the path is joined with a backslash, the Windows separator.
                fsMessage = new System.IO.FileStream(
                    System.IO.Directory.GetCurrentDirectory() + @"\Message.xml",
                    System.IO.FileMode.Open);

                // Malformed XML makes Deserialize throw, which is also caught below and gives
                // null.
                messageData = serializerMessage.Deserialize(fsMessage) as MessageData;
            }
            catch (Exception ex)
            {
                LogManager.Log("GetMessageXml() Error");
                LogManager.Log(ex.ToString());
                messageData = null;
            }
            finally
            {
                if (fsMessage != null)
                {
                    // Closing in finally releases the file after both a successful and a failed
                    // parse.
                    fsMessage.Close();
                }
                else
                {
                    // No stream means the file never opened, so null is returned even when no
                    // exception was logged.
                    messageData = null;
                }
            }

            return messageData;
        }
    }

}
