/*
 * WPF window that downloads a video from a YouTube watch page, either as a file the user names or
 * as a temporary file whose MP3 sound is then extracted. A button handler normalizes the typed
 * address, findLink fetches the page and builds a get_video link from the video_id and t values,
 * and WebClient downloads it asynchronously into tmpFile. The completion handler reads tmpFile
 * and, when _audio is set, passes it to toMp3, which runs FLVFile with PromptOverwrite and then
 * deletes the temporary file. The static title, filled by findLink, names the default file in
 * every save dialog. A hidden WinForms browser only supplies the page title for a label.
 */
using System;
using System.Windows;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Web;
using MessageBox = System.Windows.MessageBox;

namespace iTube_Lite
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Set by a button handler before the download starts, and read later by the completion
        /// handler and by the fallback copy in toMp3.
        /// </summary>
        private string tmpFile;
        /// <summary>
        /// Static so that the static PromptOverwrite can read it. Empty when the page has no usable
        /// title, and the dialogs then fall back to "video" or "audioTrack".
        /// </summary>
        private static string title;
        /// <summary>
        /// Never shown. Its DocumentTitle after a navigation is the only thing the window takes
        /// from it.
        /// </summary>
        private WebBrowser wb = new WebBrowser();
        private System.Windows.Forms.Integration.WindowsFormsHost _MyHost = new System.Windows.Forms.Integration.WindowsFormsHost();
        /// <summary>
        /// Chosen by the button pressed. It tells the completion handler whether to extract the
        /// sound and delete tmpFile.
        /// </summary>
        private bool _audio = false;
        public MainWindow()
        {
            InitializeComponent();
            // The compact state is 135 pixels high with progress widgets hidden. A download
            // enlarges the window to 314, and the finish restores 135.
            HiddeLabels();
            this.Height = 135;
            // The WinForms browser can sit inside the WPF _container only through the host.
            _MyHost.Child = wb;
            wb.Visible = false;
            _container.Children.Add(_MyHost);
            wb.Navigated += new WebBrowserNavigatedEventHandler(wb_Navigated);
            wb.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(wb_DocumentCompleted);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            GlassHelper.ExtendGlassFrame(this, new Thickness(-1));
        }

        /// <summary>
        /// Hides the progress and path widgets, both at start-up and after a download has finished.
        /// </summary>
        private void HiddeLabels()
        {
            this.lblProgress.Visibility = Visibility.Hidden;
            this.lblSize.Visibility = Visibility.Hidden;
            this.lblState.Visibility = Visibility.Hidden;
            this.lblTitle.Visibility = Visibility.Hidden;
            this.progressBar1.Visibility = Visibility.Hidden;
            this.lbl.Visibility = Visibility.Hidden;
            this.lblPath.Visibility = Visibility.Hidden;
        }
        private void ShowLabels()
        {
            this.lblProgress.Visibility = Visibility.Visible;
            this.lblSize.Visibility = Visibility.Visible;
            this.lblState.Visibility = Visibility.Visible;
            this.lblTitle.Visibility = Visibility.Visible;
            this.progressBar1.Visibility = Visibility.Visible;
            this.lbl.Visibility = Visibility.Visible;
            this.lblPath.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Downloads the whole video to a path the user picks. The extension of that path decides
        /// the format parameter added to the link.
        /// </summary>
        private void btnAll_Click(object sender, RoutedEventArgs e)
        {
            _audio = false;
            lockGui();
            this.progressBar1.Visibility = Visibility.Visible;
            this.progressBar1.IsIndeterminate = true;
            string url =txtUrl.Text.Trim();
            if(url.StartsWith("www.")) url ="http://"+url;
             url = url.Replace("www.youtube.com", "youtube.com");

            // The browser gets the raw box text, not the normalized url, and the title label is
            // filled from its Navigated event.
            wb.Navigate(txtUrl.Text);
            if (url.StartsWith("http://youtube.com/v/")) url = url.Replace("http://youtube.com/v/", "http://youtube.com/watch?v=");
            if (!url.StartsWith("http://youtube.com/watch"))
            {
                MessageBox.Show("Invalid YouTube Address!", "iTube Lite");
                unlockGui();
                progressBar1.Visibility = Visibility.Hidden;
                lblState.Content = "Status: Invalid Url";
                return;
            }

            string videoLink=null;
            try
            {
                // findLink throws when the page cannot be read or its parameters are missing. The
                // message is then shown and the inputs are unlocked.
                videoLink = findLink(url, out title);

            }
            catch (Exception er)
            {
                MessageBox.Show(er.Message, "iTube Lite Error");
                unlockGui();
                lblState.Content = "Status: Error";
                return;
            }
            //ask for save file
            var savePath = saveVideo();
            // saveVideo returns null when the dialog is cancelled, and nothing is downloaded.
            if (string.IsNullOrEmpty(savePath))
            {

                unlockGui();
                return;
            }
            else
            {
                lblPath.Content = savePath;
            }


            // The ".mp4", ".3gp" and ".flv" extensions each append their own fmt value to the
            // link. Any other extension leaves the link unchanged and appends ".flv" to the path,
            // so "clip.avi" becomes "clip.avi.flv".
            switch (Path.GetExtension(savePath).ToLower())
            {
                case ".mp4":
                    videoLink += "&fmt=18";
                    break;
                case ".3gp":
                    videoLink += "&fmt=17";
                    break;
                case ".flv":
                    videoLink += "&fmt=5";
                    break;
                default:
                    savePath += ".flv";
                    break;
            }
            // Here tmpFile is the final file. It is not deleted, because _audio is false.
            tmpFile = savePath;
            try
            {
                WebClient wc = new WebClient();
                wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
                wc.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(wc_DownloadFileCompleted);
                // Returns at once. Progress and completion events arrive later through the
                // synchronization context captured on the UI thread, so the handlers update
                // controls directly.
                wc.DownloadFileAsync(new Uri(videoLink), tmpFile);
                ShowLabels();
                lblState.Content = "Status: Downloading...";
                this.Height = 314;
                expander.Height = 142;
                this.progressBar1.IsIndeterminate = false;
                this.progressBar1.Value = 0;


            }
            catch (Exception)
            {
                MessageBox.Show("Unspected error ocurred");
                unlockGui();
            }



        }

        /// <summary>
        /// Finishes both kinds of download. On every path except cancellation it resets the window
        /// and shows "Finished.", even after an error message.
        /// </summary>
        private void wc_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Only a cancelled download stops the handler here, and then the inputs stay locked. A
            // failed download that was not cancelled is reported by the catch below.
            if (e.Cancelled)
            {
                MessageBox.Show(e.Error.Message, "iTube Lite");
                return;
            }
            try
            {
                if (e.Error != null)
                    throw e.Error;
                // A file smaller than 4 bytes is treated as a failed download. Only a message is
                // shown, and no extraction is attempted.
                FileInfo fi = new FileInfo(tmpFile);

                if (fi.Length < 4)
                    MessageBox.Show("Unspected error ocurred during download");
                else
                {

                    progressBar1.Value = 0;
                        // Brings the window forward before toMp3 can open its save or error
                        // dialogs.
                        Activate();
                    // Download Audio downloaded the video to tmpFile; its sound is extracted now.
                    if (_audio)
                        toMp3(tmpFile);

                }
            }
            catch (Exception er)
            {
                Activate();
                MessageBox.Show("Error: "+er.Message, "iTube Lite");
            }
            // The audio temp file holds the whole video. It is no longer needed, whether or not its
            // sound could be extracted.
            if (_audio)
                File.Delete(tmpFile);
            // Also clears the URL box, so the next download starts from an empty address.
            unlockGui();
            lblState.Content = "Status: Finished";
            HiddeLabels();
            this.Height = 135;
            MessageBox.Show("Finished.","iTube Lite");

        }

        /// <summary>
        /// Example: 5,242,880 bytes / 1024 / 1024 gives 5.0 megabytes.
        /// </summary>
        static double ConvertBytesToMegabytes(long bytes)
        {
            return (bytes / 1024f) / 1024f;
        }

        private void wc_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            string tasaRecibida = ConvertBytesToMegabytes(e.BytesReceived).ToString("0.0");
            string tamanoArchivo = ConvertBytesToMegabytes(e.TotalBytesToReceive).ToString("0.0");
            // The label shows the same percentage as the bar. The size line shows received and
            // total megabytes to one decimal place.
            progressBar1.Value = e.ProgressPercentage;
            lblProgress.Content = e.ProgressPercentage + "%";
            lblSize.Content = "Size: " + tasaRecibida + " MB of " + tamanoArchivo + " MB";
        }

        /// <summary>
        /// Disables btnAll and the address box while a request or download runs.
        /// </summary>
        private void lockGui()
        {
            btnAll.IsEnabled = false;
            txtUrl.IsEnabled = false;
        }
        /// <summary>
        /// Re-enables the inputs, clears the address and gives it focus.
        /// </summary>
        private void unlockGui()
        {
            btnAll.IsEnabled = true;
            txtUrl.IsEnabled = true;
            txtUrl.Text = "";
            Cursor = System.Windows.Input.Cursors.Arrow;
            txtUrl.Focus();


        }

        private string findLink(string url, out string title)
        {
            string buffer = getContent(url);
            if (string.IsNullOrEmpty(buffer))
            {
                throw new Exception("Error communicating with YouTube.");
            }
            // title is written through the out parameter before any parsing. It is therefore
            // already updated when a later step throws.
            title = keepTitlePage(buffer);
            const string beginSWF_ARGS = "SWF_ARGS";
            const string endSWF_ARGS = "}";

            int begin = buffer.IndexOf(beginSWF_ARGS, StringComparison.CurrentCultureIgnoreCase);
            if (begin < 0)
                throw new ExecutionEngineException(
                    "Youtube has changed something in video parameters. Try to update iTube Lite to resolve problem.");

            int end = buffer.IndexOf(endSWF_ARGS, begin, StringComparison.CurrentCultureIgnoreCase);
            if (end < 0)
                throw new ExecutionEngineException(
                    "Youtube has changed something in video parameters. Try to update iTube Lite to resolve problem.");

            // Takes the text after "SWF_ARGS" up to, but not including, the closing brace.
            string swfArgs = buffer.Substring(begin + beginSWF_ARGS.Length, end - (begin + beginSWF_ARGS.Length));

            string beginTag = "\"video_id\": \"";
            string endTag = "\"";
            // Each value runs from its opening tag to the next double quote. When a tag is absent,
            // IndexOf returns -1 and Substring throws, which the caller reports as an error.
            string varVideo_id = swfArgs.Substring(swfArgs.IndexOf(beginTag),
                                                   swfArgs.IndexOf(endTag,
                                                                   swfArgs.IndexOf(beginTag) +
                                                                   beginTag.Length) - swfArgs.IndexOf(beginTag))
                .Substring(beginTag.Length);

            beginTag = "\"t\": \"";

            string varT = swfArgs.Substring(swfArgs.IndexOf(beginTag),
                                            swfArgs.IndexOf(endTag,
                                                            swfArgs.IndexOf(beginTag) + beginTag.Length) -
                                            swfArgs.IndexOf(beginTag)).Substring(beginTag.Length);

            // Catches values that are present but empty, such as "t": "".
            if (string.IsNullOrEmpty(varVideo_id) || string.IsNullOrEmpty(varT))
                throw new ExecutionEngineException("Parameter not found!");

            return "http://youtube.com/get_video?video_id=" + varVideo_id + "&t=" + varT;
        }

        /// <summary>
        /// Matches OverwriteDelegate for FLVFile, which proposes its input path with ".mp3". Only
        /// that extension is used: "mp3" becomes the default extension and the filter. Returns true
        /// with the chosen path, or false on cancel so no audio is written.
        /// </summary>
        private static bool PromptOverwrite(ref string Path)
        {
            SaveFileDialog save_file = new SaveFileDialog();
            save_file.FileName = string.IsNullOrEmpty(title) ? "audioTrack" : title;
            save_file.DefaultExt = System.IO.Path.GetExtension(Path).Substring(1);
            save_file.Filter = save_file.DefaultExt + " audio file |*." + save_file.DefaultExt;
            save_file.AddExtension = true;
            save_file.RestoreDirectory = true;
            if (save_file.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Path = save_file.FileName;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the text between the title tags with a leading "Youtube -" removed, entities
        /// decoded and characters that are invalid in file names replaced. Example: "YouTube - a:
        /// b?" becomes " a: b?", then " a b.", and finally "a b.". Any failure gives "".
        /// </summary>
        private string keepTitlePage(string buffer)
        {
            try
            {
                int tBeginTag = buffer.IndexOf("<title>", StringComparison.CurrentCultureIgnoreCase);
                if (tBeginTag < 0)
                    throw new Exception("The page not contains a title tag");
                int tEnd = buffer.IndexOf("</title>", tBeginTag, StringComparison.CurrentCultureIgnoreCase);
                if (tEnd < 0)
                    throw new Exception("The page not contains a </title> tag");
                // 7 is the length of "<title>".
                string title = buffer.Substring(tBeginTag + 7, tEnd - tBeginTag - 7);
                if (title.StartsWith("Youtube -", StringComparison.CurrentCultureIgnoreCase))
                    title = title.Substring(9);
                title = HttpUtility.HtmlDecode(title);
                title = title.Replace("?", ".").Replace("*", "").Replace(":", "").Replace("<", "(").Replace(">",
                                                                                                                   ")")
                    .Replace(
                        "|", "").Replace("\\", "-").Replace("/", "-").Replace("\"", "'");
                return title.Trim();
            }
            catch (Exception)
            {
                return "";
                
            }
        }

        /// <summary>
        /// Lists mp4, flv and 3gp. With DefaultExt and AddExtension, a name typed without an
        /// extension gets ".mp4". Returns null on cancel.
        /// </summary>
        private string saveVideo()
        {
        
            SaveFileDialog save_file = new SaveFileDialog();
            save_file.FileName = string.IsNullOrEmpty(title) ? "video" : title;
            save_file.Filter = "HighQuality Video (*.mp4)|*.mp4|Youtube Quality (*.flv)|*.flv|Mobile Quality (*.3gp)|*.3gp";
            save_file.DefaultExt = "mp4";
            save_file.AddExtension = true;
            save_file.RestoreDirectory = true;
            if (save_file.ShowDialog() == System.Windows.Forms.DialogResult.OK) return save_file.FileName;
            return null;
        }

        /// <summary>
        /// Sends an empty POST and returns the whole response as text. Any failure gives null,
        /// which findLink turns into "Error communicating with YouTube."
        /// </summary>
        private string getContent(string url)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentLength = 0;
                req.ContentType = "application/x-www-form-urlencoded";
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(res.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts the MP3 sound of the downloaded FLV through FLVFile, with the user choosing the
        /// output path. When extraction throws, for instance on a non-FLV file or non-MP3 audio, it
        /// offers to copy the temporary video under a .flv name. This must happen before the
        /// completion handler deletes tmpFile.
        /// </summary>
        private void toMp3(string inputPath)
        {

            try
            {
                
                using (FLVFile file = new FLVFile(Path.GetFullPath(inputPath)))
                {
                    file.ExtractStreams(new OverwriteDelegate(PromptOverwrite));
                }
            }
            catch (Exception er)
            {
                DialogResult dr =  System.Windows.Forms.MessageBox.Show("Error: " + er.Message+Environment.NewLine+Environment.NewLine+"Try to save video file?",
                       "Itube Lite", MessageBoxButtons.YesNo, MessageBoxIcon.Error);

                if (dr == System.Windows.Forms.DialogResult.Yes)
                {
                    try
                    {
                        

                        SaveFileDialog sf = new SaveFileDialog();
                        sf.FileName = string.IsNullOrEmpty(title) ? "video" : title;
                        sf.DefaultExt = "flv";
                        sf.Filter = "FlashVideo |*.flv";
                        sf.AddExtension = true;
                        sf.RestoreDirectory = true;
                        if (sf.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                           System.IO.File.Copy(tmpFile, sf.FileName, true);
                    }
                    catch (Exception error)
                    {
                        System.Windows.Forms.MessageBox.Show("Impossible to save file:" + Environment.NewLine + " -" + error.Message, "iTube Lite");
                        return;
                    }
                }
            }
        }
     
        private void lblTitle_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {

        }
        /// <summary>
        /// about:blank is skipped so that resetting the browser leaves the title label as it is.
        /// </summary>
        private void wb_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            if (wb.Url.ToString() == "about:blank") return;
            lblTitle.Content = "Title: " + wb.DocumentTitle.Replace("YouTube - ", "");
        }

        private void lblTitle_TextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {

        }


        private void wb_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Any change in the label's visibility sends the browser back to about:blank, which
        /// wb_Navigated ignores.
        /// </summary>
        private void lblTitle_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            wb.Navigate("about:blank");

        }

        private void btnshow_Click(object sender, RoutedEventArgs e)
        {
            // Opens a new, non-modal itube_player window on each click.
            itube_player player = new itube_player();
            player.Show();
        }

        /// <summary>
        /// Downloads the video to a temporary file, and the completion handler extracts its sound.
        /// No format parameter is added to the link, and no browser navigation is made.
        /// </summary>
        private void btnMP3_Click(object sender, RoutedEventArgs e)
        {
            _audio = true;
            lockGui();
            this.progressBar1.Visibility = Visibility.Visible;
            this.progressBar1.IsIndeterminate = true;
            string url = txtUrl.Text.Trim();
            if (url.StartsWith("www.")) url = "http://" + url;
            url = url.Replace("www.youtube.com", "youtube.com");

            if (url.StartsWith("http://youtube.com/v/")) url = url.Replace("http://youtube.com/v/", "http://youtube.com/watch?v=");
            if (!url.StartsWith("http://youtube.com/watch"))
            {
                System.Windows.Forms.MessageBox.Show("Invalid youtube url!", "Itube Lite", MessageBoxButtons.OK, MessageBoxIcon.Error);
                unlockGui();
                return;
            }

            string videoLink = null;
            try
            {
                videoLink = findLink(url, out title);
            }
            catch (Exception er)
            {
                System.Windows.Forms.MessageBox.Show(er.Message, "Itube Lite error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                unlockGui();
                return;
            }


            // GetTempFileName creates an empty .tmp file, which the download then overwrites.
            // FLVFile later proposes this name with ".mp3", and PromptOverwrite only uses its
            // extension.
            tmpFile = Path.GetTempFileName();

            try
            {
                WebClient wc = new WebClient();
                wc.DownloadProgressChanged +=
                new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
                wc.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(wc_DownloadFileCompleted);

                wc.DownloadFileAsync(new Uri(videoLink), tmpFile);
                ShowLabels();
                lblState.Content = "Status: Downloading...";
                this.Height = 314;
                expander.Height = 142;
                this.progressBar1.IsIndeterminate = false;
                this.progressBar1.Value = 0;
                // The output path is not known yet, because it is asked for only after the
                // download completes.
                lblPath.Content = "Wait for video to finish download";
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Unexpected error occured.");
                unlockGui();
            }
        }

        private void expander_Expanded(object sender, RoutedEventArgs e)
        {
            // The expanded heights, 142 and 312, are close to the 142 and 314 set when a download
            // starts.
            expander.Height = 142;
            this.Height = 312;
        }

        private void expander_Collapsed(object sender, RoutedEventArgs e)
        {
            // The collapsed expander takes 26 pixels, and the window shrinks to 196.
            expander.Height = 26;
            this.Height = 196;
        }




    }
}
