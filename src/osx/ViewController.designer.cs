using Foundation;

namespace WelteDex.osx
{
    [Register("ViewController")]
    partial class ViewController
    {
        [Outlet]
        AppKit.NSTextField CopyrightLabel { get; set; }

        [Outlet]
        AppKit.NSTextField CurrFileLabel { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator CurrFileProgress { get; set; }

        [Outlet]
        AppKit.NSTextField CurrFileProgressBarLabel { get; set; }

        [Outlet]
        AppKit.NSButton DownloadButton { get; set; }

        [Outlet]
        AppKit.NSTextField DownloadFolderLocation { get; set; }

        [Outlet]
        AppKit.NSTextView LogWindow { get; set; }

        [Outlet]
        AppKit.NSScrollView LogWindowScroll { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator OverallProgress { get; set; }

        [Outlet]
        AppKit.NSTextField TotalProgressLabel { get; set; }

        [Outlet]
        AppKit.NSTextField VersionLabel { get; set; }

        [Action("BrowseFileLocation_Click:")]
        partial void BrowseFileLocation_Click(NSObject sender);

        [Action("DownloadButton_Click:")]
        partial void DownloadButton_Click(NSObject sender);

        void ReleaseDesignerOutlets()
        {
            if (CopyrightLabel != null)
            {
                CopyrightLabel.Dispose();
                CopyrightLabel = null;
            }

            if (CurrFileLabel != null)
            {
                CurrFileLabel.Dispose();
                CurrFileLabel = null;
            }

            if (CurrFileProgress != null)
            {
                CurrFileProgress.Dispose();
                CurrFileProgress = null;
            }

            if (CurrFileProgressBarLabel != null)
            {
                CurrFileProgressBarLabel.Dispose();
                CurrFileProgressBarLabel = null;
            }

            if (DownloadButton != null)
            {
                DownloadButton.Dispose();
                DownloadButton = null;
            }

            if (DownloadFolderLocation != null)
            {
                DownloadFolderLocation.Dispose();
                DownloadFolderLocation = null;
            }

            if (LogWindowScroll != null)
            {
                LogWindowScroll.Dispose();
                LogWindowScroll = null;
            }

            if (LogWindow != null)
            {
                LogWindow.Dispose();
                LogWindow = null;
            }

            if (OverallProgress != null)
            {
                OverallProgress.Dispose();
                OverallProgress = null;
            }

            if (TotalProgressLabel != null)
            {
                TotalProgressLabel.Dispose();
                TotalProgressLabel = null;
            }

            if (VersionLabel != null)
            {
                VersionLabel.Dispose();
                VersionLabel = null;
            }
        }
    }
}
