using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Timers;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using System.Linq;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// This module uses FFMPEG for advanced processing of video files.
    /// </summary>
    public class VideoHelpers
    {
        /// <summary>
        /// Resolved next to the entry assembly, not through the search path.
        /// </summary>
        private static string converterExeFilename = "ffmpeg.exe";

        /// <summary>
        /// Send a copy command to FFMPEG to convert a video file to another video format (re-wrap)
        /// </summary>
        /// <param name="inputFile">name of source video file</param>
        /// <param name="outputFile">name of output video file</param>
        /// <param name="timeout">Ammount of time in MS to wait for cmd line tool to exit; 
        /// used to prevent app lockup if cmd line tool has an error.</param>
        /// <param name="sourceData">dictionary containing track numbers</param>
        public static bool MatroskaToAVIOutOfProc(string inputFile, string outputFile, int timeout, ref Dictionary<string, object> sourceData)
        {
            // local vars
            bool rtn = false;
            string path = Path.GetDirectoryName(inputFile);

            // get the mangled filename for the input file
            string mangledFileName = GetMangledFilename(inputFile);

            // build ffmpeg arguments from dictionary
            string trackMappings = buildFFMpegTrackMappingString(ref sourceData);

            // build command for ffmpeg (options before the output file: ffmpeg ignores trailing ones)
            string args = "-i \"" + mangledFileName + "\" " + trackMappings + "-acodec copy -vcodec copy \"" + outputFile + "\"";
            string fullPathInputFile = new FileInfo(inputFile).FullName;

            // build process to execute FFMPEG
            System.Diagnostics.ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), converterExeFilename),
                                                                                                args);
            startInfo.CreateNoWindow = true;
            // The working directory is the input's folder because the converter is given only the
            // short file name, not a full path.
            startInfo.WorkingDirectory = Path.GetDirectoryName(inputFile);
            // Must be false for the standard error redirection that RunFFMPEG turns on later.
            startInfo.UseShellExecute = false;

            //get the duration of this movie file
            string durationStr = GetDuration(inputFile);

            //
            // NOTE NOTE NOTE
            //
            // if the duration for the movie is less than 2 minutes, we run in process (synchronous)
            // since this will run 30X faster than real time or better.  If it takes longer then
            // absorb the extra overhead of starting a process.


            int duration = 0;
            // GetDuration returns "error" if no Duration line is found, and the converter may
            // report "N/A". Either one leaves duration at 0, which takes the synchronous branch.
            if (durationStr != "error" && durationStr != "N/A")
            {
                // For example "00:03:15.42" gives 195420 ms.
                duration = convertToMS(durationStr);
            }


            //NOTE NOTE NOTE NOTE
            // had to 'temper' this to a time BEFORE spinning a new process, since we have observed the
            // performance of ffmpeg to be around 1/3 realtime, which is the threshold that causes a new
            // worker thread to be spun for movie conversion
            // NOTE NOTE NOTE NOTE
            if (duration < (2 * 60 * 1000))
            {
                // Recordings shorter than 120000 ms are converted on this thread with no dialog.
                // Longer ones go to a background worker with a progress dialog.
                try
                {
                    // delete destination file if it exists
                    if (File.Exists(outputFile))
                    {
                        try
                        {
                            // A failed delete is ignored and the conversion still starts.
                            File.Delete(outputFile);
                        }
                        catch (Exception e) { }
                    }


                    // run the file conversion command and wait for it to exit
                    Process process = System.Diagnostics.Process.Start(startInfo);
                    // Polls every 100 ms. On timeout it stops waiting without stopping the
                    // converter, and the result is false because HasExited is still false.
                    DateTime timeStart = DateTime.Now;

                    // wait for command for timeout period (assume that meaningful output is never more than 250M)
                    while (false == process.HasExited)
                    {
                        // Check to see if this wait has exceeded the timeout
                        if ((DateTime.Now - timeStart).TotalMilliseconds > timeout)
                        {
                            // Bail out w/ all the error handling that comes with a failure
                            break;
                        }

                        // This process could take a *LONG* time (500MB in 5 minutes), so we can't be 
                        // sitting around running in a tight loop waiting for it to complete (thus pegging
                        // the CPU.  Throttle back.
                        System.Threading.Thread.Sleep(100);
                    }

                    // did it exit, and without an error? (we're done)
                    rtn = process.HasExited && process.ExitCode == 0;

                    // close the startup process
                    process.Close();
                }
                catch (Exception e)
                {
                }


                // return result
                return rtn;
            }
            else
            {
                // Longer recordings run on a BackgroundWorker so the modal dialog can show
                // progress from its ReportProgress calls.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(RunFFMPEG);
                bw.WorkerReportsProgress = true;
                // The order must match the unpacking in RunFFMPEG: output file, timeout, start
                // info, duration in ms, and the outcome that the worker leaves there.
                object[] inputObjects = { outputFile, timeout, startInfo, duration, false };
                bw.RunWorkerAsync(inputObjects);
                // let the user know of what's going on
                PopUpFormProgressBar pfpb = new PopUpFormProgressBar(bw);
                pfpb.StartPosition = FormStartPosition.CenterParent;
                // Blocks this thread until the form closes itself once progress exceeds 98.
                pfpb.ShowDialog();
                // True once the converter has exited without an error, as on the short path.
                return (bool)inputObjects[4];
            }


        }

        /// <summary>
        /// Worker body. It reads the converter's standard error and reports elapsed media time as a
        /// percentage of the total duration.
        /// </summary>
        private static void RunFFMPEG(object sender, DoWorkEventArgs e)
        {
            object[] inputObjects = e.Argument as object[];
            // Only the first three entries are checked. The fourth is unboxed as int directly.
            if (inputObjects[0] == null || inputObjects[1] == null || inputObjects[2] == null)
            {
                return; // should not happen
            }
            string outputFile = (string)inputObjects[0];
            int timeout = (int)inputObjects[1];
            ProcessStartInfo startInfo = (ProcessStartInfo)inputObjects[2];
            int totalDuration = (int)inputObjects[3];
            int currentDuration = 0;
            
            // build process to execute FFMPEG
            Process process = new Process();
            process.StartInfo = startInfo;
            process.EnableRaisingEvents = false;
            // These settings change the same startInfo object built in MatroskaToAVIOutOfProc.
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;

            try
            {
                // delete destination file if it exists
                if (File.Exists(outputFile))
                {
                    try
                    {
                        File.Delete(outputFile);
                    }
                    catch (Exception ef) { }
                }


                // run the file conversion command and wait for it to exit
                process.Start();
                // The timeout is checked only after standard error has been read to its end, and
                // it allows 2000 ms beyond the value given.
                DateTime timeStart = DateTime.Now;

                // wait for command for timeout period (assume that meaningful output is never more than 250M)
                while (false == process.HasExited)
                {
                    // make the process bar move
                    int pVal = ((int)(((double)currentDuration / (double)totalDuration) * 100d));
                    ((BackgroundWorker)sender).ReportProgress(pVal);
                    
                    // get the mangled output (there's an easier way?) stderr...
                    StreamReader sr = process.StandardError;
                    do
                    {
                        // ReadLine blocks until the converter writes a line. Progress lines carry
                        // "time=hh:mm:ss.ff", and splitting on space, comma and '=' leaves the
                        // value in the token after "time".
                        string line = sr.ReadLine();
                        if (line != null && line.Contains("time"))
                        {
                            string[] parts = line.Split(new Char[] { ' ', ',', '='});
                            for (int idx2 = 0; idx2 < parts.Length; idx2++)
                            {
                                // Tokens that are no time, such as the date after "creation_time"
                                // or "time=N/A", are skipped.
                                TimeSpan elapsed;
                                if (parts[idx2].Contains("time") && TimeSpan.TryParse(parts[idx2 + 1], out elapsed))
                                {
                                    currentDuration = (int)elapsed.TotalMilliseconds; // get the value
                                }
                            }

                            // For example, time 00:01:10 of a 00:03:00 recording is 70000 /
                            // 180000, reported as 38 after truncation.
                            pVal = (int)(((double)currentDuration / ((double)totalDuration * 1d)) * 100d);
                            ((BackgroundWorker)sender).ReportProgress(pVal);
                        }

                    } while (!sr.EndOfStream);

                    // Check to see if this wait has exceeded the timeout
                    if ((DateTime.Now - timeStart).TotalMilliseconds > timeout + 2000)
                    {
                        // Bail out w/ all the error handling that comes with a failure
                        break;
                    }
                }
                
                inputObjects[4] = process.HasExited && process.ExitCode == 0;
                // close the startup process
                process.Close();
                ((BackgroundWorker)sender).ReportProgress(100); // on success, make it NOW
            }
            catch (Exception ep)
            {
                // Bail out w/ all the error handling that comes with a failure; the dialog closes.
                ((BackgroundWorker)sender).ReportProgress(100);
            }
        }

        /// <summary>
        /// A method to convert a timestamp string to an int in MS
        /// </summary>
        private static int convertToMS(string time)
        {
            // Expects hh:mm:ss.ff as the converter prints it, so "00:00:05.50" gives 5500. Text
            // that TimeSpan.Parse rejects throws FormatException.
            return (int)TimeSpan.Parse(time).TotalMilliseconds;
        }

        /// <summary>
        /// Get the length of the movie
        /// </summary>
        /// <param name="file">Movie to find the duration for</param>
        /// <returns>String with the movie duration as reported by FFMPEG, or "error" on failure</returns>
        private static string GetDuration(string file)
        {
            // Stays "error" unless a line containing "Duration:" appears on standard error.
            string duration = "error";

            //build the args to FFMPEG to get the Movie time out
            string args = "-i " + "\"" + file + "\"";

            //spin Up a Process
            Process caller = new Process();
            string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            caller.StartInfo.FileName = Path.Combine(path, "ffmpeg.exe");
            caller.StartInfo.Arguments = args;
            caller.EnableRaisingEvents = false;
            caller.StartInfo.UseShellExecute = false;
            caller.StartInfo.CreateNoWindow = true;
            caller.StartInfo.RedirectStandardOutput = true;
            caller.StartInfo.RedirectStandardError = true;

            //start the Process
            caller.Start();
            // Given only -i, the converter prints stream details on standard error. "Duration:
            // 00:03:15.42, start:" yields "00:03:15.42" because the comma is a split character.
            StreamReader reader = caller.StandardError;

            //Process the Reader Stream...then loop
            do
            {
                string line = reader.ReadLine();
                if (line.Contains("Duration"))
                {
                    string[] parts = line.Split(new Char[] { ' ', ',' });
                    for (int idx = 0; idx < parts.Length; idx++)
                    {
                        if (parts[idx].Contains("Duration:"))
                        {
                            duration = parts[idx + 1];
                            // Returns at the first match without waiting for the process to exit.
                            return duration;
                        }
                    }
                }
            } while (!reader.EndOfStream);


            return duration;
        }


        /// <summary>
        /// Method to build a FFMPEG argument string to map tracks
        /// </summary>
        /// <param name="sourceData">Track numbers</param>
        /// <returns>string with argument to FFMPEG to map track numbers</returns>
        private static string buildFFMpegTrackMappingString(ref Dictionary<string, object> sourceData)
        {
            // local vars
            StringBuilder sb = new StringBuilder();




            // Will use the TrackNumbers Dictionary to get the track numbers for VIS and Audio
            if (sourceData.ContainsKey("TrackNumbers"))
            {
                // local vars
                int vlTkNum = -1;
                int audioTkNum = -1;

                // TrackNumbers must hold a Dictionary<string, object> with boxed int values. Other
                // types throw InvalidCastException.
                Dictionary<string, object> tkNums = (Dictionary<string, object>)sourceData["TrackNumbers"];
                if (tkNums.ContainsKey("VLTrackNumber"))
                {
                    vlTkNum = (int)tkNums["VLTrackNumber"];
                    // A track number of -1 or less adds no mapping.
                    if (vlTkNum > -1)
                    {
                        // Track numbers start at 1 while "-map 0:n" stream indexes start at 0, so
                        // track 1 becomes "-map 0:0". The trailing space separates it from the
                        // next argument.
                        sb.Append("-map 0:" + (vlTkNum - 1) + " ");
                    }
                }

                if (tkNums.ContainsKey("AudioTrackNumber"))
                {
                    audioTkNum = (int)tkNums["AudioTrackNumber"];
                    if (audioTkNum > -1)
                    {
                        sb.Append("-map 0:" + (audioTkNum - 1) + " ");
                    }
                }
            }

            // Empty when no track numbers are given, and then the converter picks streams itself.
            return sb.ToString();
        }


        /// <summary>
        /// Method to get the file name w/o the extension for the input file.
        /// Resoloves file names > 8 chars and mangles them...
        /// </summary>
        /// <param name="inputFileName">File to get previous filename of</param>
        public static string GetMangledFilename(string inputFileName)
        {
            // local vars
            string exitPath = String.Empty;
            // Fallback used when no short name can be obtained.
            string inputFileNameNoPath = Path.GetFileName(inputFileName);

            // ask the file system for the short (8.3) name of the file
            try
            {
                string fullPath = Path.GetFullPath(inputFileName);
                // A call with a null buffer returns the required size including the terminator,
                // and the second call fills a buffer of that size. Zero from either call means
                // failure.
                uint len = GetShortPathName(fullPath, null, 0);
                if (len > 0)
                {
                    StringBuilder shortPath = new StringBuilder((int)len);
                    if (GetShortPathName(fullPath, shortPath, len) > 0)
                    {
                        // Only the file-name part of the short path is kept. The working directory
                        // supplies the folder.
                        exitPath = Path.GetFileName(shortPath.ToString());
                    }
                }
            }
            catch (Exception e) { }

            // did we get a full path of any kind?
            if (string.IsNullOrEmpty(exitPath))
            {
                exitPath = inputFileNameNoPath;
            }

            return exitPath;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);
    } // EOC
}
