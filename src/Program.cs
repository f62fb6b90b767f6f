/*
 * Downloads the file at the URL given as the first argument only when the hash text published at
 * that URL plus ".md5" differs from the copy saved after the previous download, then saves the new
 * hash.
 */
using System;
using System.IO;
using System.Net;

namespace norvemex
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("URL was not given as a parameter nor defined within the script. Exiting.");
                return;
            }
            try
            {
                WebClient downloadClient = new WebClient();
                string downloadURL = args[0];
                string downloadFileName = downloadURL.Substring(args[0].LastIndexOf("/")).Replace("/","");

                string localMD5FilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\" + downloadFileName + ".md5";

                // The remote hash is fetched before any local check, so a network failure here
                // ends the run through the catch below.
                string downloadMD5 = downloadClient.DownloadString(downloadURL + ".md5");

                Console.WriteLine("telnebex.io update checker:");
                Console.WriteLine("Subscription file: " + downloadFileName);
                Console.WriteLine("Update hash file: " + downloadFileName + ".md5");
                Console.WriteLine("");

                if (File.Exists(localMD5FilePath))
                {
                    Console.WriteLine("MD5 file for the subscription is present. Performing comparison with upstream.");
                    string localMD5 = File.ReadAllText(localMD5FilePath);

                    // Plain string equality, so any difference in case or whitespace counts as a
                    // change.
                    if (downloadMD5 == localMD5)
                    {
                        Console.WriteLine("Hashes are identical. Will not request an update from telnebex.io");
                        return;
                    }
                    else
                    {
                        Console.WriteLine("Mismatch between local copy and upstream. Downloading new content from telnebex.io");
                    }
                    
                }
                else
                {
                    Console.WriteLine("MD5 file for the subscription does not exist. Downloading new content from telnebex.io.");
                }
                
                downloadClient.DownloadFile(downloadURL, downloadFileName);
                // Saving the hash only after the download succeeds means a failed download leaves
                // the old hash, so the next run retries.
                File.WriteAllText(localMD5FilePath, downloadMD5);

            }
            catch (WebException e)
            {
                // Only web errors are reported here; other exceptions propagate out of Main.
                Console.WriteLine("Error downloading rule files: " + e.Message);
            }
            
        }
    }
}
