/*
 * Finds folders that directly hold .ndb files under a root and checks whether folders can be
 * reached. The async search recurses depth first and passes found paths to a callback in batches.
 * It ends with one call whose isFinished is true. The synchronous search walks a stack within a
 * millisecond budget and returns partial results with IsFinished false when time runs out.
 * CanAddFolder rejects a folder equal to, inside or containing any stored folder. For paths
 * starting with \\, a ping to the host comes before the directory check.
 */
using Newtonsoft.Json.Linq;
using BelroNia.Application.Constants;
using BelroNia.Application.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;





namespace BelroNia.Application.Logic
{
    public class DatastoreLogic : IDataStoreLogic
    {
        public DatastoreLogic()
        {

        }

        /// <summary>
        /// Example: with "C:\Data" stored, "c:\data\sub" and "C:\" give false, while "C:\Database"
        /// gives true. An empty stored list always gives true.
        /// </summary>
        public bool CanAddFolder(string newFolder, List<string> storedFolders)
        {
            string newPath = NormalizePath(newFolder);

            foreach (var storedFolder in storedFolders)
            {
                string storedPath = NormalizePath(storedFolder);

                // Check if the paths are exactly the same
                if (string.Equals(newPath, storedPath, StringComparison.OrdinalIgnoreCase))
                    return false;

                // Check if newPath is a subfolder of storedPath
                if (newPath.StartsWith(storedPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return false;

                // Check if storedPath is a subfolder of newPath
                if (storedPath.StartsWith(newPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // If no conflicts were found, the folder can be added
            return true;
        }

        /// <summary>
        /// A relative path is resolved against the current directory. An empty or whitespace path
        /// makes GetFullPath throw ArgumentException.
        /// </summary>
        private string NormalizePath(string path)
        {
            // The trailing separator is trimmed so "C:\a\" and "C:\a" compare equal, and so the
            // separator added in the StartsWith checks stops "C:\ab" matching "C:\a". It is trimmed
            // after GetFullPath, so a drive root "C:\" gives "c:" and not the current directory.
            return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
        }
        /// <summary>
        /// For a UNC path, Uri yields the server name as Host, and the host gets a 200 ms ping.
        /// Only a TimedOut status returns false. Other statuses, and a PingException that leaves
        /// reply null, fall through to Directory.Exists.
        /// </summary>
        public async Task<bool> CheckIfDirectoryExistWithPing(string path)
        {
            if (path.StartsWith("\\\\"))
            {

                using Ping ping = new Ping();
                Uri uri = new Uri(path);
                string host = uri.Host;
                PingReply reply = null;
                try
                {
                    reply = await ping.SendPingAsync(host, 200);
                }
                catch (PingException)
                {
                    // A host that cannot be resolved falls through to Directory.Exists.
                }
                if (reply?.Status == IPStatus.TimedOut)
                {
                    return false;
                }
                else
                {
                    return Directory.Exists(path);

                }
            }
            return Directory.Exists(path);


        }



        /// <summary>
        /// This function traverses through the tree starting at the root folder. It filters out folders which has a .ndb file in it and returns them by call back.
        /// </summary>
        public async Task GetLeafDirectoriesWithNdbFilesAsync(
    string rootFolder,
    Func<List<string>, bool, Task> progressCallback,
    int batchSize = 5000,
    System.Threading.CancellationToken cancellationToken = default)
        {
            var batchBuffer = new List<string>();
            var batchLock = new object();

            // Cancellation throws OperationCanceledException. The traversal's catch blocks do not
            // handle that exception, so it propagates to the caller and the buffered paths are not
            // flushed.
            cancellationToken.ThrowIfCancellationRequested();
            await TraverseDirectoriesAsync(rootFolder, batchSize, batchBuffer, batchLock, progressCallback, cancellationToken);

            // Final flush of any remaining
            async Task flushRemaining(bool isFinished)
            {
                List<string> pathBatchToSend = new List<string>();
                lock (batchLock)
                {
                    if (batchBuffer.Count > 0)
                    {
                        // The batch is copied and the buffer cleared under the lock, so the
                        // callback gets a list that the traversal no longer changes.
                        pathBatchToSend = new List<string>(batchBuffer);
                        batchBuffer.Clear();
                    }
                }
                if (pathBatchToSend.Count > 0 || isFinished)
                    await progressCallback(pathBatchToSend,isFinished);
            }
            // Called with isFinished true even when the buffer is empty at the end, so the caller
            // learns the search is done.
            await flushRemaining(true);
        }

        /// <summary>
        /// A folder that holds .ndb files is reported and its subfolders are still searched, so
        /// nested matches are reported too.
        /// </summary>
        private async Task TraverseDirectoriesAsync(
            string currentDir,
            int batchSize,
            List<string> batchBuffer,
            object batchLock,
            Func<List<string>, bool, Task> progressCallback,
            System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                if (Directory.EnumerateFiles(currentDir, "*.ndb").Any())
                {
                    bool flush = false;
                    lock (batchLock)
                    {
                        batchBuffer.Add(currentDir);
                        // The callback gets a batch when the buffer reaches batchSize. With 5000,
                        // the 5000th match sends 5000 paths, and the final flush sends any
                        // remainder. A batchSize of 1 or less sends each match alone.
                        if (batchBuffer.Count >= batchSize)
                            flush = true;
                    }

                    if (flush)
                    {
                        List<string> pathBatchToSend = null;
                        lock (batchLock)
                        {
                            // The count is checked again under the lock, and the list is taken
                            // only if it is still full.
                            if (batchBuffer.Count >= batchSize)
                            {
                                pathBatchToSend = new List<string>(batchBuffer);
                                batchBuffer.Clear();
                            }
                        }
                        if (pathBatchToSend != null && pathBatchToSend.Count > 0)
                            await progressCallback(pathBatchToSend, false);
                    }
                }

                // An exception while enumerating is caught below, so an unreadable folder is
                // skipped along with its whole subtree.
                foreach (var subDir in Directory.EnumerateDirectories(currentDir))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await TraverseDirectoriesAsync(subDir, batchSize, batchBuffer, batchLock, progressCallback, cancellationToken);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"Access denied to folder: {currentDir}, skipping. {ex.Message}");
            }
            catch (IOException ex)
            {
                Console.WriteLine($"Error processing folder: {currentDir}. {ex.Message}");
            }
        }

        

        /// <summary>
        /// The timeout is in milliseconds and is checked only between folders, so one slow folder
        /// can run past it. With a timeout of 0, even the root is not read, and the result is empty
        /// with IsFinished false. The stack is last-in first-out, so paths come out unsorted. The
        /// HashSet drops duplicates.
        /// </summary>
        public NDBFileModel GetLeafDirectoriesWithNdbFiles(string rootFolder, int timeout)
        {
            var resultSet = new HashSet<string>();
            var stack = new Stack<string>();
            stack.Push(rootFolder);

            var timer = Stopwatch.StartNew(); // Start the timer to track timeout

            while (stack.Count > 0)
            {
                // Check timeout
                if (timer.ElapsedMilliseconds >= timeout)
                {
                    return new NDBFileModel
                    {
                        Paths = resultSet.ToList(),
                        IsFinished = false
                    };
                }

                // Pop the current folder to process
                var currentFolder = stack.Pop();

                try
                {
                    // Check for any .ndb files
                    if (Directory.EnumerateFiles(currentFolder, "*.ndb").Any())
                    {
                        resultSet.Add(currentFolder);
                    }

                    // Push subdirectories onto the stack
                    foreach (var subDir in Directory.EnumerateDirectories(currentFolder))
                    {
                        stack.Push(subDir);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    Console.WriteLine($"Access denied to folder: {currentFolder}, skipping. {ex.Message}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"An error occurred while processing folder: {currentFolder}. {ex.Message}");
                }
            }

            // Return the results if finished without timeout
            return new NDBFileModel
            {
                Paths = resultSet.ToList(),
                IsFinished = true
            };
        }




        /// <summary>
        /// Item1 is true when the path cannot be used: the host is unreachable, the folder is
        /// missing or an error occurs. Item1 is false when the path exists. A ping error lands in
        /// the catch and returns true.
        /// </summary>
        public async Task<Tuple<bool, string>> GetAllRecordNamesFromPath(string path)
        {
            try
            {
                if (path.StartsWith("\\\\"))
                {

                    using Ping ping = new Ping();
                    Uri uri = new Uri(path);
                    string host = uri.Host;
                    PingOptions options = new PingOptions();
                    options.DontFragment = true;

                    // Waits up to 10 seconds. On a timeout, the host is rejected only if
                    // IsComputerReachable also fails. Any other status goes on to the directory
                    // check.
                    PingReply reply = await ping.SendPingAsync(host, 10000);
                    if (reply.Status == IPStatus.TimedOut)
                    {
                        if (!IsComputerReachable(host))
                        {
                            return new Tuple<bool, string>(true, path);
                        }
                    }
                }
                if (!Directory.Exists(path))
                {
                    return new Tuple<bool, string>(true, path);
                }
                GetLeafDirectoriesWithNdbFiles(path, 100);
                return new Tuple<bool, string>(false, path);
            }
            catch (Exception ex)
            {

                Serilog.Log.Error(ex.Message);
                return new Tuple<bool, string>(true, path);
            }
        }


        /// <summary>
        /// Runs "arp -a" with the argument and returns true when the output text contains the
        /// argument string.
        /// </summary>
        public bool IsComputerReachable(string ipAddress)
        {
            using Process process = new Process
            {
                StartInfo =
                {
                    FileName = "arp",
                    Arguments = "-a " + ipAddress,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                }
            };
            process.Start();

            // The output is read to the end before WaitForExit. Waiting first could block once the
            // redirected pipe fills.
            string outputResults = process.StandardOutput.ReadToEnd();

            process.WaitForExit();
            return outputResults.Contains(ipAddress);
        }
    }

    public class DatastoreLogicWorker
    {
        IDataStoreLogic _datastoreLogic;
        public DatastoreLogicWorker(IDataStoreLogic datastoreLogic)
        {
            _datastoreLogic = datastoreLogic;
        }
    }

}
