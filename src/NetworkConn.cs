/*
 * Fetches the order listing and the order's files over HTTP and writes the files under the folder
 * chosen in the window. The base address is resolved once from the saved "downloadURL" setting and
 * cached in RootURL. Both the listing URL and each file URL are built by appending to it.
 * DownloadOrder walks the current order's files one at a time, awaiting each DownloadFile so only
 * one transfer runs at once, and reports progress through the shared view controller. Each file
 * request is retried on HTTP failures, streamed to disk in 8 KB chunks, and checked so its target
 * path stays inside the download folder.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using Polly;

namespace WelteDex
{
    class NetworkConn
    {

        /// <summary>
        /// One client is shared by all requests so connections can be reused rather than opened per
        /// call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Used by the retry policy in DownloadFile. With 5 retries and 2 seconds between them, a
        /// file gets up to six attempts and about ten seconds of waiting in all.
        /// </summary>
        public static int MaxRetryAttempts = 5;
        public static TimeSpan PauseBetweenFailures = TimeSpan.FromSeconds(2);

		public static string RootURL;

		public static string GetRootURL()
		{
			// Once set, RootURL is not read from the config again, so a changed "downloadURL"
			// setting only takes effect while RootURL is still empty.
			if (string.IsNullOrEmpty(RootURL))
			{
                string SettingRootURL = WelteDexShared.appConfig.GetSetting("downloadURL");
				// A missing setting and the literal "null" written by Config's defaults both
				// select the built-in address.
				if (string.IsNullOrEmpty(SettingRootURL)|| SettingRootURL == "null")
				{
					RootURL = "https://www.belrorix.com/photographer/";
				}
				else {
					RootURL = SettingRootURL;
				}
			}
			return RootURL;
		}

        public async static Task<string> GetResource(string rawURL) {
            try
            {
                var response = await client.GetAsync(rawURL);
                // The body is returned whatever the status code. Only a transport-level
                // HttpRequestException gives null to the caller.
                return await response.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException)
            {

                return null;
            }

        }

        public async static Task<string> getOrderXMLAsync(string Hash) {
            // The hash is appended as it is, with no URL escaping.
            string LiveURL = GetRootURL() + "xmloutput.php?q=" + Hash;
            return await GetResource(LiveURL);
        }

        public async static Task<bool> DownloadOrder() {
            // The button stays disabled for the whole run and is not re-enabled here; only its
            // text changes when the loop ends.
            WelteDexShared.uiWindow.disableDownloadButton();
            WelteDexShared.uiWindow.addMessage("Starting Downloads (processing files, this may take a while)");
            WelteDexShared.uiWindow.changeDownloadButtonText("DOWNLOADING...");
            int FilesCompleted = 0;
            int TotalFiles = WelteDexShared.CurrOrder.TotalDownloads;

            //perform each file download async 
            foreach (OrderFile ofile in WelteDexShared.CurrOrder.OrderFiles) {
                // DownloadFile's result is not checked, so a failed file still counts as completed
                // and the loop moves on. The final messages are shown either way.
                await DownloadFile(ofile);
                FilesCompleted++;
                // For example, after the third of eight files the overall bar shows 37 percent
                // (300 / 8 in integer arithmetic).
                WelteDexShared.uiWindow.SetOverallProgress(FilesCompleted, TotalFiles);
            }

            WelteDexShared.uiWindow.changeDownloadButtonText("DOWNLOADS COMPLETE");
            WelteDexShared.uiWindow.addMessage("All Downloads Complete");
            return true;
        }

        public async static Task<bool> DownloadFile(OrderFile CurrFile) {
            WelteDexShared.uiWindow.SetCurrentFileLabel(CurrFile.Filename);
         
            //get the path for the file
            string downLocation = WelteDexShared.getChosenPath();
            try {
                //check folder
                if (!Directory.Exists(downLocation))
                {
                    Directory.CreateDirectory(downLocation);
                }
            
                // RelPath is a folder path built by Order, for example "A/B", so this is the
                // directory the file goes into, not the file itself.
                string ReqFilePath = downLocation + System.IO.Path.DirectorySeparatorChar + CurrFile.RelPath;
                // Checked before any directory is created, so a RelPath containing ".." cannot
                // make folders outside the chosen location.
                if (!IsInsideFolder(downLocation, ReqFilePath))
                {
                    WelteDexShared.uiWindow.addMessage("Error Downloading: " + CurrFile.Filename);
                    WelteDexShared.uiWindow.addMessage("Folder lies outside the download location: " + CurrFile.RelPath);
                    return false;
                }
                if (!Directory.Exists(ReqFilePath))
                {
                    Directory.CreateDirectory(ReqFilePath);
                }
                WelteDexShared.uiWindow.addMessage("Downloading: "+CurrFile.Filename);
                var FileFinalLocation = ReqFilePath + System.IO.Path.DirectorySeparatorChar + CurrFile.Filename;
                // The file name is checked separately because it also comes from the listing. This
                // throw is handled by the catch below like any other failure.
                if (!IsInsideFolder(downLocation, FileFinalLocation))
                {
                    throw new IOException("File lies outside the download location: " + CurrFile.Filename);
                }
                string FileURL = NetworkConn.GetRootURL() + CurrFile.FileURL;
                // Only HttpRequestException triggers a retry; other exception types go straight to
                // the catch below.
                var retryPolicy = Policy
                            .Handle<HttpRequestException>()
                            .WaitAndRetryAsync(MaxRetryAttempts, i => PauseBetweenFailures);
                
                using HttpResponseMessage result = await retryPolicy.ExecuteAsync(async () =>
                {
                   // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                   // read as a stream below instead of being buffered in memory.
                   HttpResponseMessage response = await client.GetAsync(FileURL, HttpCompletionOption.ResponseHeadersRead);
                   if (!response.IsSuccessStatusCode)
                   {
                       // A failed response is disposed before EnsureSuccessStatusCode throws,
                       // because the throw means it is never returned to the using that would
                       // dispose it.
                       response.Dispose();
                   }
                   // A non-success status throws HttpRequestException, which the policy treats as
                   // retryable, so error status answers are retried as well.
                   response.EnsureSuccessStatusCode();
                   return response;
                });
                

                // Null when the server sends no Content-Length. It is then passed on as -1, which
                // SetCurrFileProgress ignores.
                var Filesize = result.Content.Headers.ContentLength;

                long totalRead = 0L;
                long totalReads = 0;

                // FileMode.Create replaces an existing file of the same name.
                using (Stream contentStream = await result.Content.ReadAsStreamAsync(),
                    fileStream = new FileStream(FileFinalLocation, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    var buffer = new byte[8192];
                    var isMoreToRead = true;

                    do
                    {
                        var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                        if (read == 0)
                        {
                            isMoreToRead = false;
                        }
                        else
                        {
                            await fileStream.WriteAsync(buffer, 0, read);

                            totalRead += read;
                            totalReads += 1;

                            // The bar is updated every 50 reads rather than on every chunk. With
                            // full 8192-byte reads, that is about every 400 KB.
                            if (totalReads % 50 == 0)
                            {
                                WelteDexShared.uiWindow.SetCurrFileProgress(totalRead, Filesize ?? -1);
                            }
                        }
                    }
                    while (isMoreToRead);
                }
                //finalize progress bar
                WelteDexShared.uiWindow.SetCurrFileProgress(totalRead, Filesize ?? -1);
                WelteDexShared.uiWindow.addMessage("Completed");
                return true;

            }
            catch (Exception e)
            {
                // Any failure, including the path checks and exhausted retries, is logged and
                // returned as false. A partly written file is left in place.
                WelteDexShared.uiWindow.addMessage("Error Downloading: " + CurrFile.Filename);
                WelteDexShared.uiWindow.addMessage(e.Message);
                return false;
            }

        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // The trailing separator keeps a sibling such as "/x/Desktop2" from matching the base
            // "/x/Desktop". GetFullPath resolves "..", so "/x/Desktop/../y" becomes "/x/y" and
            // fails the test. The ordinal comparison is case-sensitive.
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.Ordinal);
        }
    }
}
