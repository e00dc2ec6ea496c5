/*
 * Holds the application-wide state that the other classes reach statically: the current order, the
 * view controller, the settings and the launch arguments. ProcessArgs turns the first argument
 * that contains the order marker into an Order. PostProcessUpdateUI then enables the download
 * button only when that order has files. The message helpers forward to the view controller, so
 * uiWindow must be set before they are called.
 */
using System;
using System.Threading.Tasks;

namespace WelteDex
{
    class WelteDexShared
    {

        public static string version = "Version 4.0.0";
        //store order
        public static Order CurrOrder;
        /// <summary>
        /// Set by ViewController.ViewDidLoad and null until the view has loaded.
        /// </summary>
        public static osx.ViewController uiWindow;
        public static Config appConfig;

        //app args
        public static string [] args;

        //get the copyright
        public static string getCopyright() {
            DateTime d = DateTime.Now;
            return "© " + d.Year + " BelroRix";
        }

        //process args
        public async static Task ProcessArgs() {
            if (args.Length >= 1) {

                foreach (string a in args) {
                    string hash = CleanArgs(a);
                    // Only the first argument that yields a hash is processed; later ones are
                    // ignored.
                    if (hash != null) {
                        CurrOrder = await Order.ProcessHashAsync(hash);
                        PostProcessUpdateUI();
                        break;
                    }
                }

            } else {
                WelteDexShared.AddMessage("No Order Found. Please use the download link within your order.");
            }
        }

        public static void PostProcessUpdateUI() {
            if (CurrOrder != null && CurrOrder.TotalDownloads > 0) {
                uiWindow.SetOverallProgress(0, CurrOrder.TotalDownloads);
                uiWindow.enableDownloadButton();
            } else {
                uiWindow.disableDownloadButton();
            }
        }

        public static string CleanArgs(string dirtyHash)
        {
            if (dirtyHash.Contains("rtudownload"))
            {
                // Keeps everything after the first 12 characters as the hash.
                return dirtyHash.Substring(12);
            }
            return null;
        }

        public static void AddMessage(string NewMessage) {
            uiWindow.addMessage(NewMessage);
        }

        public static void SetMessage(string NewMessage)
        {
            uiWindow.setMessage(NewMessage);
        }

        public static string getChosenPath() {
            return WelteDexShared.uiWindow.getDownloadFolderLocation();
        }

    }
}
