using System;

using Foundation;
using AppKit;
using System.IO;
using WelteDex;

namespace WelteDex.osx
{
    public partial class ViewController : AppKit.NSViewController
    {
        public ViewController(IntPtr handle) : base(handle){ }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            // Must come first, because initArgs below leads to AddMessage and PostProcessUpdateUI,
            // which call through uiWindow.
            WelteDexShared.uiWindow = this;
            this.VersionLabel.StringValue = WelteDexShared.version;
            this.CopyrightLabel.StringValue = WelteDexShared.getCopyright();

            string savedSavePath = WelteDexShared.appConfig.GetSetting("defaultSavePath");
            // A missing setting or a folder that no longer exists falls back to the Desktop, and
            // that fallback is not saved to the config.
            if (!Directory.Exists(savedSavePath))
            {
                savedSavePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            this.DownloadFolderLocation.StringValue = savedSavePath;

            this.initArgs();
        }

        /// <summary>
        /// This is async void, so callers such as the Apple event handler cannot await it, and its
        /// exceptions do not reach them.
        /// </summary>
        public async void initArgs()
        {
            if (WelteDexShared.args != null && WelteDexShared.args.Length >= 1)
            {
                await WelteDexShared.ProcessArgs();
            }

        }

       
        partial void BrowseFileLocation_Click(NSObject sender)
        {

            var openPanel = NSOpenPanel.OpenPanel;
            openPanel.CanChooseDirectories = true;
            openPanel.CanChooseFiles = false;
            openPanel.CanCreateDirectories = true;

            // 1 is the panel's OK response; cancelling leaves the field and the setting unchanged.
            if (openPanel.RunModal() == 1)
            {
                var url = openPanel.Urls[0];
                if (url != null)
                {
                    this.DownloadFolderLocation.StringValue = url.Path;
                }
                // The choice is written to disk right away, so the next launch shows it.
                WelteDexShared.appConfig.UpdateSetting("defaultSavePath", url.Path);
                WelteDexShared.appConfig.SaveConfig();
            }

        }

        async partial void DownloadButton_Click(NSObject sender)
        {
            //perform file downloads
            await NetworkConn.DownloadOrder();
        }

        //log
        public void addMessage(string newMessage) {
            if (string.IsNullOrEmpty(this.LogWindow.Value))
            {
                this.LogWindow.TextStorage.SetString(new NSAttributedString(newMessage));

            }
            else
            {
                this.LogWindow.TextStorage.Append(new NSAttributedString(Environment.NewLine + newMessage));
            }
			// This is how far the text view extends below the visible area. For example, a
			// 500-point log in a 200-point view gives 300, padded to 330, which scrolls to the
			// bottom after each message.
			float documentHeight = (float)(this.LogWindow.Bounds.Height - this.LogWindowScroll.ContentView.Bounds.Height);
			//pad it if not 0
			if (documentHeight > 0.0f) { documentHeight += 30.0f; }

            this.LogWindowScroll.ContentView.ScrollToPoint(new CoreGraphics.CGPoint(0.0f, documentHeight));
        }

        public void setMessage(string Message)
        {
            // Replaces the whole log instead of appending to it, and scrolls back to the top.
            this.LogWindow.TextStorage.SetString(new NSAttributedString(Message));
            this.LogWindowScroll.ContentView.ScrollToPoint(new CoreGraphics.CGPoint(0.0f, 0.0f));
        }

        //update total progress label
        public void UpdateTotalProgressLabel(string newLabelText) {
            this.TotalProgressLabel.StringValue = newLabelText;       
        }

        public void enableDownloadButton() {
            this.DownloadButton.Enabled = true;
        }

        public void disableDownloadButton()
        {
            this.DownloadButton.Enabled = false;
        }

        public void changeDownloadButtonText(string newText)
        {
            this.DownloadButton.Title = newText;
        }

        //update the overall progress here
        public void SetOverallProgress(int FilesCompleted, int TotalFiles) {
            // An integer percent; for example, 3 of 8 files gives 37.
            int newProgressValue = (100 * FilesCompleted) / TotalFiles;
            this.OverallProgress.DoubleValue = newProgressValue;
            UpdateTotalProgressLabel(FilesCompleted.ToString() + " /  " + TotalFiles.ToString()+" Downloaded");
        }

        public void SetCurrentFileLabel(string Filename) {
            this.CurrFileLabel.StringValue = Filename;
        }

        public void SetCurrFileProgress(long BytesDownloaded, long BytesTotal) {
            // A total of zero or less, as sent when the size is unknown, leaves the bar and label
            // unchanged and avoids dividing by zero.
            if (BytesTotal <= 0)
            {
                return;
            }
            // For example, 4,096 of 10,000 bytes gives 40 percent. The product is computed as a
            // long, so large byte counts do not overflow.
            long CurrFileProgValue = (100 * BytesDownloaded) / BytesTotal;
            this.CurrFileProgress.DoubleValue = CurrFileProgValue;
            UpdateCurrFileProgressBarLabel(CurrFileProgValue.ToString()+"%");       
        }

        public void UpdateCurrFileProgressBarLabel(string newLabelText)
        {
            this.CurrFileProgressBarLabel.StringValue = newLabelText;
        }

        public string getDownloadFolderLocation() {
            return this.DownloadFolderLocation.StringValue;
        }

        public override NSObject RepresentedObject {
            get { return base.RepresentedObject; }
            set { base.RepresentedObject = value; }
        }
    }
}
