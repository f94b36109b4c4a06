/*
 * Applies a chosen style model to a still image, an animated GIF or a video by running the bundled
 * generate.exe on each file or frame. Frames come from the bundled ffmpeg/ffprobe for video and
 * ImageMagick identify/convert for GIFs. A file picked in the dialog or dropped on the window goes
 * through loadFile, which empties the temp folder, sets isVideo and isGif, and shows a preview;
 * for video the preview is one frame extracted into tempPath. processBtn saves the output-size
 * setting, checks free disk space and hands off to processImage (BackgroundWorker), processVideo
 * (split, style each frame, join with audio) or, in run-all mode, processImageTask once per model.
 * The jobs share filepath/fileName, previousFilepath/previousFileName, fps, progressBarValue and
 * CancelJobProcess through fields. startProgressbar locks the inputs before a job and
 * stopProgressbar unlocks them and clears the cancel flag afterward.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Style
{
    public partial class MainWindow : Window
    {
        // APP vars
        private string VERSION = "2.2.0.4";
        /// <summary>
        /// Full path of the file being previewed and used as job input. It is empty until something
        /// is loaded, and openInFinder and setModel test for that. After a successful job it points
        /// at the generated output.
        /// </summary>
        private string filepath = "";
        /// <summary>
        /// Path the back button reloads. loadFile sets it when setAsPrevious is true, and the
        /// completion handlers set it just before filepath is switched to the output, so it keeps
        /// the source while the output is shown.
        /// </summary>
        private string previousFilepath = "";
        private string fileName;
        private string previousFileName = "";
        /// <summary>
        /// Relative folder scanned for model thumbnails. Directory.GetFiles returns paths that
        /// still start with this prefix, which loadModelImages then joins to the application base
        /// directory to build absolute URIs.
        /// </summary>
        private string ModelPath = @"Assets\models\";
        /// <summary>
        /// Lower-cased extension including the dot, such as ".mp4". loadFile compares it against
        /// its lists of image and movie types.
        /// </summary>
        private string ext;
        private string currentAssemblyPath;
        /// <summary>
        /// Computed from the setting as it stands when the window is created. An empty setting
        /// gives an empty path. The constructor and updateTempDirs recompute it whenever tempDir
        /// changes. For example, a tempDir of "D:\work\" yields "D:\work\\style\".
        /// </summary>
        private string tempPath = global::Style.Properties.Settings.Default.tempDir == "" ? "" : global::Style.Properties.Settings.Default.tempDir + "\\style\\";
        /// <summary>
        /// Folder for numbered frame PNGs produced by ffmpegSplit and gifsplit and consumed by
        /// ffmpegJoin and gifJoin. flushTempDir recreates it after every flush so those tools
        /// always have somewhere to write.
        /// </summary>
        private string tempMoviePath = global::Style.Properties.Settings.Default.tempDir + "\\style\\movie\\";
        /// <summary>
        /// Model file name such as "Candy.model.npz", built from the upper-cased list name. It
        /// stays empty until a model is chosen, and loadFile only enables Process when it is
        /// non-empty.
        /// </summary>
        private string selectedModel = "";
        /// <summary>
        /// Receives each stdout line from generate.exe once the first eleven lines have been
        /// counted toward progress, so it ends up holding the last line printed.
        /// </summary>
        private string timetaken = "";
        /// <summary>
        /// Starts at "24". ffmpegSplit overwrites it with the rate parsed from ffmpeg's log, such
        /// as "29.97", and gifGetInfo overwrites it with the first GIF frame's delay. ffmpegJoin
        /// uses it as -framerate and gifJoin uses it as -delay, and the value carries over between
        /// jobs when parsing finds no match.
        /// </summary>
        private string fps = "24";

        /// <summary>
        /// Running progress total across all frames of a GIF job, raised by 10 per early output
        /// line. It is set to -10 on cancel and reset to 0 by stopProgressbar.
        /// </summary>
        private int progressBarValue;

        /// <summary>
        /// Byte size of the extracted video preview PNG. processBtn multiplies it by the frame
        /// count to estimate the temporary space needed for all split frames.
        /// </summary>
        private long videoPreviewFileSize;

        private bool isOwner = false;
        private bool isGif = false;
        private bool isVideo = false;
        private bool useImageColours = false;
        /// <summary>
        /// Shared cancel flag read by worker threads between frames and between output lines. The
        /// cancel button and delTempDir set it; stopProgressbar and updateTempDirs clear it.
        /// </summary>
        private bool CancelJobProcess = false;
        /// <summary>
        /// True while the "Run all models" entry is selected in the model list; processBtn then
        /// loops over every model instead of running one job.
        /// </summary>
        private bool isAll = false;
        /// <summary>
        /// Set by startProgressbar and processImage, and cleared when processImage's worker
        /// finishes.
        /// </summary>
        private bool isfileProcessing = false;

        private string licenseLink = "https://store.example/product/stylewindows";

        private IProgress<int> Tprogress = new Progress<int>();

        /*
         * Window init
         */
        public MainWindow()
        {
            // On a 32-bit system the error box is shown and a shutdown is requested. The rest of
            // the constructor still runs after the request.
            if (!Environment.Is64BitOperatingSystem)
            {
                showMessage("error", "Style for Windows only works on 64bit systems. Sorry for the inconvenience.");
                Application.Current.Shutdown();
            }

            // InitializeComponent must come first because loadModelImages assigns
            // modelList.ItemsSource and later steps read and write named controls.
            InitializeComponent();
            loadModelImages();

            // Disable process until a picture is selected.
            btnProcess.IsEnabled = false;

            // The watermark checkbox is only touched when the saved setting is false, so the
            // initial checked state otherwise comes from the window markup.
            if (!global::Style.Properties.Settings.Default.watermark)
            {
                watermark.IsChecked = false;
            }

            // The stored license code is rechecked on every start. A valid one restores owner
            // status, the "Settings" label and the unrestricted output-size options.
            if (this.checkIfOwner(global::Style.Properties.Settings.Default.code))
            {
                this.isOwner = true;
                this.btnSettings.Content = "Settings";
            
                this.outputSizeNoRestriction.IsEnabled = true;
                this.outputSizeNoRestriction1920.IsEnabled = true;
            }

            // Set title
            this.Title = "STYLE v" + this.VERSION;

            // Handle duff save settings.  
            if (global::Style.Properties.Settings.Default.saveTo == "")
            {
                // An empty save setting falls back to Pictures\style\ without any message.
                global::Style.Properties.Settings.Default.saveTo = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\style\\";
            }
            else
            {
                // A saved folder that no longer exists is replaced by the Pictures default, and
                // the user is told which path is now used.
                if (!Directory.Exists(global::Style.Properties.Settings.Default.saveTo))
                {
                    global::Style.Properties.Settings.Default.saveTo = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\style\\";
                    showMessage("error", "Save to directory doesn't exist. Reverted to default: " + global::Style.Properties.Settings.Default.saveTo);
                }
            }

            // Handle duff temp settings. 
            if (global::Style.Properties.Settings.Default.tempDir == "")
            {
                // An empty temp setting falls back to the system temp folder plus "style\".
                // updateTempDirs then deletes the old tempPath, recomputes tempPath and
                // tempMoviePath from the new setting, and recreates them.
                global::Style.Properties.Settings.Default.tempDir = Path.GetTempPath() + "style\\";
                this.updateTempDirs();

            } else
            {
                // A temp setting pointing at a missing folder gets the same fallback, plus an
                // error box naming the new path.
                if (!Directory.Exists(global::Style.Properties.Settings.Default.tempDir))
                {
                    global::Style.Properties.Settings.Default.tempDir = Path.GetTempPath() + "style\\";
                    updateTempDirs();
                    showMessage("error", "Temporary directory doesn't exist. Reverted to default: " + global::Style.Properties.Settings.Default.tempDir);
                }
            }

            // Set input text fields data: 
            this.tempDir.Text = global::Style.Properties.Settings.Default.tempDir;
            // Both text boxes are filled only after the fallbacks above, so they show the paths
            // that will actually be used.
            this.saveTo.Text = global::Style.Properties.Settings.Default.saveTo;

            // Creates and empties tempPath so each session starts with no leftover frames, and
            // ensures the movie subfolder exists.
            this.createTempDir();

            // On some computers the correct folder wont exist it over one drive, this fixes that! :) 
            if (global::Style.Properties.Settings.Default.saveTo == Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\style\\")
            {
                // Only the default save folder is created here. Directory.CreateDirectory does
                // nothing when the folder exists, so the call is only expected to fail when the
                // Pictures location itself is unreachable.
                string dirPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\style\\";
                try {
                    Directory.CreateDirectory(dirPath);
                } catch (Exception er)
                {
                    showMessage("error", "OneDrive is offline: " + er.ToString());
                }
            }

            Console.WriteLine("OSVersion: {0}", Environment.OSVersion.ToString());

        }

        public string DataDirectory { get; }
        /// <summary>
        /// Bound to modelList as its ItemsSource; the run-all loop in processBtn walks the same
        /// list through ItemsSource.
        /// </summary>
        public List<MyModelImages> modelImages { get; set; }

        /*
         * Load model thumb nails
         */
        private void loadModelImages()
        {
            // BaseDirectory is used as a prefix for the relative thumbnail paths and for every
            // bundled tool path (generate.exe, ffmpeg, ImageMagick). Those concatenations rely on
            // it ending with a separator.
            this.currentAssemblyPath = AppDomain.CurrentDomain.BaseDirectory;
            this.modelImages = new List<MyModelImages>();
            // The extension test is a substring match against this single string, so any extension
            // that appears inside it passes, including the empty extension of a file without one.
            string supportedExtensions = "*.jpg,*.gif,*.png,*.bmp,*.jpe,*.jpeg";
            try
            {
                // Get all image paths at specified location
                var images = Directory.GetFiles(ModelPath, "*.*", SearchOption.AllDirectories).Where(s => supportedExtensions.Contains(Path.GetExtension(s).ToLower()));

                foreach (string image in images)
                {
                    MyModelImages m = new MyModelImages();
                    m.Image = new BitmapImage(new Uri(currentAssemblyPath + image, UriKind.Absolute));
                    // The name shown in the list is the upper-cased file name without its
                    // extension; for example "candy.jpg" becomes "CANDY". Names starting with 'Z'
                    // are left out of the list. A name that is empty makes the index throw, which
                    // the catch below reports, and that stops the rest of the scan.
                    string modelName = Path.GetFileNameWithoutExtension(Path.GetFileName(image)).ToUpper();
                    //hide models starting with Z
                    if (modelName[0] != 'Z')
                    {
                        m.Name = modelName;
                        this.modelImages.Add(m);
                    }
                }
                // ItemsSource is assigned only after the whole scan succeeds, so an exception
                // leaves the list empty.
                this.modelList.ItemsSource = this.modelImages;

            }
            catch (Exception err)
            {
                // The exception is passed to errors.Log, and errors.Display shows its result with
                // a hand icon.
                errors.Display(errors.Log(err), null, MessageBoxImage.Hand);
            }
        }
        /*
         * Temp Directory
         */
        private void createTempDir()
        {
            // CreateDirectory is a no-op when tempPath already exists. The flush that follows
            // removes its contents and recreates the movie subfolder.
            Console.WriteLine(tempPath);
            Directory.CreateDirectory(tempPath);
            flushTempDir();
        }

        /// <summary>
        /// Called on window close and by updateTempDirs before the temp location changes. Raising
        /// the cancel flag makes any running worker stop at its next check, and clearing the
        /// preview drops the window's reference to an image that may sit in the folder about to be
        /// deleted.
        /// </summary>
        private void delTempDir()
        {
            // Cancel any jobs
            this.CancelJobProcess = true;
            // Free memory 
            imageHolder.Source = null;

            // Failures while deleting are swallowed, so closing the window or switching folders
            // never raises an error here.
            try {
                if (Directory.Exists(tempPath))
                {
                    Console.Write(">>> " + tempPath);
                    this.flushTempDir();
                    Directory.Delete(tempPath, true);
                }
            }
            catch(Exception er) {
                return;
            }
            
        }

        /// <summary>
        /// Empties tempPath but keeps the folder itself, and always returns true. loadFile,
        /// createTempDir, delTempDir and ffmpegSplit call it before reusing the folder.
        /// </summary>
        private bool flushTempDir()
        {
            Console.WriteLine("FLUSH DIR");

            // A full collection and a wait for pending finalizers run before deleting, so objects
            // already unreachable get finalized before the files are removed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The first file or folder that cannot be deleted ends the whole loop, and the error
            // is ignored. Later entries stay on disk until the next flush.
            try
            {
                DirectoryInfo di = new DirectoryInfo(tempPath);

                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    dir.Delete(true);
                }
            }
            catch (Exception er)
            {
                // Ignore
            }
            // The movie folder is recreated whether or not the deletion succeeded, so the frame
            // tools can always write into it.
            Directory.CreateDirectory(tempMoviePath);
            return true;
        }

        /*
         * Show preview in finder
         */
        private void openInFinder(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens before a file is loaded. Otherwise Explorer opens with the current
            // file highlighted, which after a job is the generated output.
            if (filepath != "")
            {
                var argument = "/select, \"" + filepath + "\"";
                System.Diagnostics.Process.Start("explorer.exe", argument);
            }
        }

        /*
         * Load image and display preview
         */
        private void loadimage(object sender, RoutedEventArgs e)
        {

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Title = "Open Image Or Movie";
            // The filter only offers bmp, jpg, jpeg, png, gif, mp4, mpg, mpeg and avi. Dropping a
            // file can bring in the other movie types loadFile accepts.
            openFileDialog.Filter = "Image or movie files (*.bmp;*.jpg;*.jpeg;*.png;*.gif;*.mp4;*.mpg;*.mpeg;*.avi)|*.BMP;*.JPG;*.JPEG;*.PNG;*.GIF;*.MP4;*.MPG;*.MPEG;*.AVI";

            // Process open file dialog box results
            if (openFileDialog.ShowDialog() == true)
            {
                // Open document
                Console.WriteLine(openFileDialog.FileName);

                // SafeFileName is the name without its folder, so fileName holds the display name
                // and filepath holds the full path.
                this.filepath = openFileDialog.FileName;
                this.fileName = openFileDialog.SafeFileName;
                this.ext = System.IO.Path.GetExtension(this.filepath).ToLower();

                // loadFile uses the default setAsPrevious of true, so a freshly chosen file also
                // becomes the back-button target.
                this.loadFile();
            }
            else {
                // Cancelling the dialog leaves the current file and fields unchanged and only
                // updates the status line.
                showMessage("message", "Cancelled.");
            }

        }

        private void loadDroppedFile(object sender, DragEventArgs e)
        {
            // btnLoad is disabled by startProgressbar during a job, so drops are refused while
            // anything is processing.
            if (this.btnLoad.IsEnabled)
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    Activate();
                    // Note that you can have more than one file.
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    // cannot debug this!
                    Console.WriteLine(files[0]);

                    // Only the first dropped file is used, and the rest are ignored.
                    this.filepath = files[0];
                    this.ext = System.IO.Path.GetExtension(this.filepath).ToLower();
                    // The display name is rebuilt from the base name and the lower-cased
                    // extension, so "Clip.MP4" is shown as "Clip.mp4".
                    this.fileName = Path.GetFileNameWithoutExtension(files[0]) + this.ext;
                    this.loadFile();
                }
            }
            else
            {
                showMessage("error", "STYLE is processing an image, please wait until it is finished or cancel the job and try again");
            }
        }

        /// <summary>
        /// Validates the extension, resets isVideo and isGif, builds the preview and updates the
        /// title and size text. Pass false for setAsPrevious when loading a generated output, so
        /// the back button still points at the source.
        /// </summary>
        private void loadFile(bool setAsPrevious = true)
        {
            // The wait cursor is reset on both branches below.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            // Clear temp
            Task.Run(() => flushTempDir()).Wait();

            // Extension check for every supported type; anything else shows an error and changes
            // nothing except ext, filepath and fileName, which the callers have already set.
            if (this.ext == ".mp4" || 
                this.ext == ".mpg" || 
                this.ext == ".mpeg" || 
                this.ext == ".avi" ||
                this.ext == ".wmv" || 
                this.ext == ".m4v" || 
                this.ext == ".flv" ||
                this.ext == ".jpg" ||
                this.ext == ".jpeg" ||
                this.ext == ".png" ||
                this.ext == ".gif" ||
                this.ext == ".bmp"
                ) 
            {
                // Recording the file as previous here is what lets the back button and the cancel
                // handlers return to it.
                if (setAsPrevious)
                {
                    // Save original files
                    this.previousFilepath = filepath;
                    this.previousFileName = fileName;
                }


                // imageData becomes the preview source: the file itself for pictures, or an
                // extracted frame for movies.
                bool failedToOpen = false;
                var imageData = this.filepath;
                this.isVideo = false;

                // Handle movie file types. 
                if (this.ext == ".mp4" ||
                this.ext == ".mpg" ||
                this.ext == ".mpeg" ||
                this.ext == ".avi"
                || this.ext == ".wmv" ||
                this.ext == ".m4v" ||
                this.ext == ".flv"
                )
                {
                    // The movie list here must match the one above; a type missing from it would
                    // be previewed as if it were a still image.
                    this.isVideo = true;

                    // Try to get a frame 
                    imageData = ffmpegGetFrame(this.filepath);
                    // ffmpegGetFrame returns an empty string when no frame could be written, and
                    // failedToOpen then skips the preview.
                    if (imageData == "")
                    {
                        showMessage("error", "Cannot open video file. Please try another.");
                        failedToOpen = true;
                    }
                }

                // Reset on every load so that a still image loaded after a GIF is not split into
                // frames.
                this.isGif = false;
                // Handle .gif
                if (this.ext == ".gif"){
                    isGif = true;
                }


                if (!failedToOpen)
                {
                    // Load image into preview box
                    imageHolder.Source = new BitmapImage(new Uri(imageData));
                    this.Title = "STYLE v" + this.VERSION + " - " + fileName;

                    // SetUp sizes: 
                    imageSize.Text = Math.Round(imageHolder.Source.Width) + "px X " + Math.Round(imageHolder.Source.Height) + "px";

                    showMessage("message", fileName + " loaded.");

                    // Enable process button
                    if (selectedModel != "")
                    {
                        btnProcess.IsEnabled = true;
                    }
                    this.TitleText.Visibility = Visibility.Hidden;
                }
                // The temp folder is flushed again after the preview is built. A file still in use
                // only cuts the flush short, because flushTempDir swallows its errors.
                flushTempDir();
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }
            else
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                // Reached for unsupported types; ext, filepath and fileName already hold the
                // rejected file's values.
                showMessage("error", "File type "+this.ext +" not supported. Please try another movie or image");
            }
        }


        /*
         * Load previous image (back button)
         */
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // Swaps the previous file back in. Because loadFile is called with the default
            // setAsPrevious of true, the previous fields then point at that same file, so going
            // back only works once.
            Console.WriteLine("BACK");
            Console.WriteLine(this.previousFilepath);
            Console.WriteLine(this.previousFileName);
            showMessage("message", "Load orginal image: " + previousFilepath);
            this.filepath = this.previousFilepath;
            this.ext = System.IO.Path.GetExtension(this.filepath).ToLower();
            this.fileName = this.previousFileName;

            this.loadFile();
            btnBack.Visibility = Visibility.Hidden;


        }

        /*
         * Checkbox - use image colours
         * */
        private void checkBox_clicked(object sender, RoutedEventArgs e)
        {
            // Mirrors the checkbox into useImageColours, which makes every generate.exe call add
            // --original_colors.
            if ((bool)imageColoursCheckbox.IsChecked)
            {
                this.useImageColours = true;
            }
            else {
                this.useImageColours = false;
            }
        }

        /*
         * Settings
         */
        private void btnSettings_Click(object sender, RoutedEventArgs e) {
            // show bg grey
            bgGrey.Visibility = Visibility.Visible;
            // set dropdown to current size:
            switch (global::Style.Properties.Settings.Default.outputSize)
            {
                // Maps the stored resize argument back to a combo index from 0 to 5. Any other
                // stored value, such as the 50px option, leaves the selection unchanged. These
                // strings must stay identical to the ones processBtn writes.
                case "":
                    this.outputSizeComboBox.SelectedIndex = 0;
                    break;
                case "--resize \"1920,1920\"":
                    this.outputSizeComboBox.SelectedIndex = 1;
                    break;
                case "--resize \"1024,1024\"":
                    this.outputSizeComboBox.SelectedIndex = 2;
                    break;
                case "--resize \"768,768\"":
                    this.outputSizeComboBox.SelectedIndex = 3;
                    break;
                case "--resize \"512,512\"":
                    this.outputSizeComboBox.SelectedIndex = 4;
                    break;
                case "--resize \"320,320\"":
                    this.outputSizeComboBox.SelectedIndex = 5;
                    break;


            }

            // Shows licences settings if user is an owner
            if (this.isOwner) {
                // Owners see the paid license panel instead of the purchase panel.
                this.licenseGroupBox.Visibility = Visibility.Hidden;
                this.licenseGroupPaidBox.Visibility = Visibility.Visible;
            } 
        }

        /// <summary>
        /// Closing the overlay persists the watermark choice through saveSettings, which also saves
        /// any pending path changes, and restores the button label that matches the license state.
        /// </summary>
        private void btnSettingsClose_Click(object sender, RoutedEventArgs e)
        {
            this.bgGrey.Visibility = Visibility.Hidden;

            // save settings: 
            saveSettings();

            if (this.isOwner)
            {
                this.btnSettings.Content = "Settings";
            }
            else
            {
                this.btnSettings.Content = "Buy / Settings";
            }
        }

        /*
         * Process engine 
         */
        private void processBtn(object sender, RoutedEventArgs e)
        {
            // Save current settings
           switch (this.outputSizeComboBox.Text)
            {
                // The combo text becomes the resize argument passed to generate.exe, and "None"
                // removes resizing entirely. Text matching no case leaves the previous setting in
                // place. The setting is saved before every start or cancel.
                case "None":
                        global::Style.Properties.Settings.Default.outputSize = "";
                    break;
                case "1920px X 1920px":
                        global::Style.Properties.Settings.Default.outputSize = "--resize \"1920,1920\"";
                    break;
                case "1024px X 1024px":
                        global::Style.Properties.Settings.Default.outputSize = "--resize \"1024,1024\"";
                    break;
                case "768px X 768px":
                        global::Style.Properties.Settings.Default.outputSize = "--resize \"768,768\"";
                    break;
                case "512px X 512px":
                        global::Style.Properties.Settings.Default.outputSize = "--resize \"512,512\"";
                    break;
                case "320px X 320px":
                        global::Style.Properties.Settings.Default.outputSize = "--resize \"320,320\"";
                    break;
                case "50px X 50px":
                    global::Style.Properties.Settings.Default.outputSize = "--resize \"50,50\"";
                    break;
            }
            // Persisting here also writes any saveTo or tempDir change made in the settings panel.
            global::Style.Properties.Settings.Default.Save();

            // parse drop down 
            if ((string)this.btnProcess.Content == "Process")
            {

                // check if min drive space is available 
                long availableSpace = GetFreeSpace();
                // The threshold is 1024 * 1024 * 200 = 209,715,200 bytes on the temp drive.
                // GetFreeSpace returns 0 when the drive cannot be read, which also lands here.
                if (availableSpace < (1024 * 1024 * 200)) //200MB
                {
                    showMessage("error", "Not enough free disk space, please delete some files and try again");
                    return;
                }  else
                {
                    // Locks the load, model, settings, colour and back controls and sets the wait
                    // cursor before any work begins.
                    startProgressbar();
                }

                // Enable cancel button
                btnProcess.Content = "Cancel";
                var bc = new BrushConverter();
                btnProcess.Background = (System.Windows.Media.Brush)bc.ConvertFrom("#FFB00000");

                // Random message 30% of the time
                Random rand = new Random();
                // NextDouble is uniform in [0, 1), so values above 0.7 occur about 30% of the
                // time, and only for users who are not owners.
                if (!this.isOwner && rand.NextDouble() > 0.7)
                {
                    showMessage("buy", "Thanks for using STYLE! Do you want to purchase a copy to help support development? :)");
                }

                // Run-all mode processes every listed model in turn. Video inputs are skipped
                // inside the loop, although the per-model box is still shown.
                if (isAll)
                {
                    showMessage("error", "running all: " + selectedModel);
                    // The source is remembered because each pass ends by loading its output into
                    // filepath and fileName.
                    string originalFilepath = this.filepath;
                    string originalFileName = this.fileName;
                    foreach (MyModelImages model in modelList.ItemsSource)
                    {
                        if (model.Name.ToUpper() != "RUN ALL MODELS")
                        {
                            // Each style runs on the original, not on the previous style's output.
                            this.filepath = originalFilepath;
                            this.fileName = originalFileName;
                            Console.WriteLine("RUN: " + model.Name);
                            // Rebuilds the model file name the same way setModel does; for example
                            // "CANDY" becomes "candy.model.npz" and then "Candy.model.npz".
                            selectedModel = model.Name.ToLower() + ".model.npz";
                            selectedModel = FirstCharToUpper(selectedModel);
                            if (!isVideo)
                            {
                                // processImageTask contains no await, so it runs to the end on the
                                // UI thread before Wait returns. Its Progress callbacks are posted
                                // to this busy thread and only run afterward.
                                processImageTask(this.filepath).Wait();
                                
                            }

                            showMessage("error", selectedModel + " ran");
                        }
                    }
                    // The selection is restored so the list entry and selectedModel agree again
                    // after the loop overwrote it.
                    this.selectedModel = "Run all models";
                    stopProgressbar();
                    return;
                }

                // Movies are checked against the disk estimate before anything is split; stills
                // and GIFs go straight to processImage.
                if (this.isVideo)
                {
                    // Check we have enough disk space. 
                    long fc = getVideoFrameCount(this.filepath);
                    // The estimate is frame count times the preview frame size. For example, 1,000
                    // frames at 2 MB each needs about 2 GB, and that must be below the free space.
                    // A frame count of 0 from a failed probe always passes.
                    if (fc * videoPreviewFileSize < availableSpace)
                    {

                        // Even when space suffices, the user must confirm; declining unlocks the
                        // UI without starting anything.
                        if (MessageBox.Show("Processing this video requires approximately " + BytesToString(fc * videoPreviewFileSize) + " of temporary disk space. \n You have " + BytesToString(availableSpace) + " available. \n Are you sure you wish to proceed?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            processVideo();
                        }
                        else
                        {
                            stopProgressbar();
                        }
                    } else {
                        // The message reports the shortfall, that is the estimate minus the free
                        // space.
                        showMessage("error", "You need approximately " + BytesToString(fc * videoPreviewFileSize - availableSpace) + " of free disk space to process this video. Please free up some space and try again.");
                        stopProgressbar();
                    }
                }
                else
                {
                    this.processImage(this.filepath);
                }

            }
            else
            {
                // Cancelling only raises the flag; the workers notice it between frames or output
                // lines. The button stays disabled until stopProgressbar runs at the end of the
                // job.
                this.CancelJobProcess = true;
                this.btnProcess.IsEnabled = false;
                this.btnProcess.Content = "Cancelling...";
                Console.WriteLine("CANCEL called..");
                this.showMessage("message", "Cancelling job...");
            }
        }

        /// <summary>
        /// Reports free bytes on the drive holding the temp directory setting, because split frames
        /// are written there.
        /// </summary>
        private long GetFreeSpace() {
            try
            {
                // Only IOException is caught. Any other exception from these DriveInfo calls
                // reaches processBtn.
                DriveInfo info = new DriveInfo(global::Style.Properties.Settings.Default.tempDir);
                DriveInfo drive = new DriveInfo(info.Name);
                // The second DriveInfo is built from the first one's root name, for example "C:\",
                // and AvailableFreeSpace honours per-user quotas.
                return drive.AvailableFreeSpace;

            }
            catch (IOException er) {
                Console.WriteLine(er);
            }
            // 0 signals that the drive could not be read, which makes processBtn refuse to start.
            return 0;
        }

        /// <summary>
        /// Formats a byte count with one decimal and a binary unit. For example, 1536 gives log
        /// base 1024 of about 1.06, so place is 1 and the result is 1.5 followed by "KB". Negative
        /// counts keep their sign.
        /// </summary>
        static string BytesToString(long byteCount)
        {
            string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" }; //Longs run out around EB
            // Zero is handled first because the logarithm of 0 is negative infinity.
            if (byteCount == 0)
                return "0" + suf[0];
            long bytes = Math.Abs(byteCount);
            // The largest long is about 8 EB, so place stays within the seven suffixes.
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double num = Math.Round(bytes / Math.Pow(1024, place), 1);
            return (Math.Sign(byteCount) * num).ToString() + suf[place];
        }

        /// <summary>
        /// The arrow cursor over the button keeps Cancel looking clickable while the rest of the
        /// window shows the wait cursor.
        /// </summary>
        private void processBtnHover(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }
        /// <summary>
        /// The wait cursor is restored only while a job is running, which is when the label is not
        /// "Process".
        /// </summary>
        private void processBtnLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if ((string)this.btnProcess.Content != "Process")
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            }
        }

        /// <summary>
        /// Marks every key event on the button as handled, so Space or Enter cannot start or cancel
        /// a job; only mouse clicks can.
        /// </summary>
        private void processBtn_PreviewKeyDown(object sender, KeyEventArgs e)
        { 
            // Ignore key input (should only do this on process button, but not sure how else to disable?)
            e.Handled = true;
        }

        /*
         * Video Process
         *
         * So here's the rub, the reason this is quite complexed is:
         *
         * 1. We have to set the frame rate at the end
         * 2. Generate lots of stuff crashes the machine so we ask for confirmation if they have enough space.
         *
         */
        private void processVideo()
        {

            // The pipeline runs in four stages. ffmpegSplit writes numbered PNG frames and sets
            // fps. A worker runs generate.exe once per frame, overwriting each frame in place.
            // ffmpegJoin re-encodes the frames at fps and copies the source audio back in. Frame
            // styling runs on a BackgroundWorker; the split before it and the join in the
            // completion handler run on the UI thread.
            Console.WriteLine("Process Video");
            // Split video 
            string tempImagePath = this.ffmpegSplit(this.filepath);
            // ffmpegSplit returns an empty string only when an exception occurred. This early
            // return leaves the UI locked by startProgressbar.
            if (tempImagePath == "")
            {
                showMessage("error", "Stopping process due to error");

                return;
            }

             // get frames as we to pass to converts so video is formed propely. 
            DirectoryInfo dinfo = new DirectoryInfo(tempImagePath);

            // Progress bar 
            MainProgressBar.Maximum = dinfo.EnumerateFiles().Count();

            // The count of every file in the movie folder becomes the progress maximum and the N
            // in "frame x/N".
            Console.WriteLine(dinfo.EnumerateFiles().Count());
            showMessage("message", "Processing frame 1/"+ MainProgressBar.Maximum + " @ "+fps+"FPS");
            // Start off an async process
            var worker = new BackgroundWorker();
            // WorkerSupportsCancellation is set, but the loop actually stops through the shared
            // CancelJobProcess flag.
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;


            // DoWork runs on a thread-pool thread. It touches only fields and the file system and
            // hands UI updates to ReportProgress.
            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                BackgroundWorker helperBW = s as BackgroundWorker;
                // A cancel raised before the worker starts skips all frames and goes straight to
                // the cancelled path of the completion handler.
                if (CancelJobProcess) {
                    args.Cancel = true;
                }
                else
                {
    
                    // Loop through files (this wont work properly as needs to be ordered :/ 
                    int fileCount = 0;

                    // Same substring match as in loadModelImages, applied to the split frames.
                    string supportedExtensions = "*.jpg,*.gif,*.png,*.bmp,*.jpe,*.jpeg";

                    // The enumeration order does not matter for the result, because ffmpegJoin
                    // reads the frames by their numbered names.
                    var images = Directory.GetFiles(tempImagePath, "*.*", SearchOption.AllDirectories).Where(st => supportedExtensions.Contains(Path.GetExtension(st).ToLower()));

                    foreach (string image in images)
                    {
                        // Checked before each frame, so a cancel stops at a frame boundary.
                        if (CancelJobProcess)
                        {
                            args.Cancel = true;
                            return;
                        }
                        Console.WriteLine("Process Image: " + image);

                        // generate.exe runs from the Assets folder, so the relative "models\" path
                        // in its arguments points at the bundled model files.
                        ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\generate.exe");
                        start.WorkingDirectory = currentAssemblyPath + @"\Assets\";

                        // Every run passes the cipher argument. The colour option adds
                        // --original_colors, and three specific models also get --smooth. Those
                        // names are compared exactly, so they must match what FirstCharToUpper
                        // produces.
                        string advancedParams = " --cipher \"MODEL_CIPHER_PLACEHOLDER\"";
                        if (useImageColours)
                        {
                            advancedParams += " --original_colors";
                        }

                        if (selectedModel == "Candy.model.npz" || selectedModel == "Edtaonisl.model.npz" || selectedModel == "Colored pencil lines.model.npz")
                        {
                            advancedParams += " --smooth";
                        }


                        // Turning the watermark off adds --nonwm. The frame path is passed both as
                        // the input and after --model, which the single-image branch shows is
                        // where the output goes, so each frame is restyled in place.
                        if (!global::Style.Properties.Settings.Default.watermark)
                        {
                            start.Arguments = "\"" + image + "\" --out \"models\\" + selectedModel + "\" --model \"" + image + "\" -g gpu0 " + global::Style.Properties.Settings.Default.outputSize + " --nonwm " + advancedParams;
                        }
                        else
                        {
                            start.Arguments = "\"" + image + "\" --out \"models\\" + selectedModel + "\" --model \"" + image + "\" -g gpu0 " + global::Style.Properties.Settings.Default.outputSize + " " + advancedParams;
                            Console.WriteLine(start.Arguments);
                        }


                        // Output is redirected so generate.exe runs without a console window and
                        // its logs go to this process's console.
                        start.CreateNoWindow = true;
                        start.UseShellExecute = false;
                        start.RedirectStandardOutput = true;
                        start.RedirectStandardError = true;

                        Process process = Process.Start(start);

                        Console.WriteLine("------- IMAGE");
                        // Standard output is read to the end before the cancel check below, so a
                        // cancel raised during a frame takes effect only after that frame has been
                        // written.
                        Console.WriteLine(process.StandardOutput.ReadToEnd());
                        Console.WriteLine(process.StandardError.ReadToEnd());
                        Console.WriteLine("-------");

                        // Cancel
                        if (process != null)
                        {
                            // A cancel seen here kills the process before the wait and close that
                            // follow.
                            if (CancelJobProcess)
                            {
                                process.Kill();
                            }
                        }
                        // WaitForExit makes sure the frame file is complete before its progress
                        // report is sent.
                        process.WaitForExit();
                        process.Close();
                        // fileCount is the 1-based number of the frame just finished, which
                        // becomes the x in "frame x/N".
                        fileCount++;
                        if (CancelJobProcess)
                        {
                            // A negative count tells the progress handler to show the cancelling
                            // message instead of a frame number.
                            fileCount = -1;
                        }

                        // Show progress
                        helperBW.ReportProgress(fileCount, image);
                    }
                }
            };

            // This is to update the status of the process
            worker.ProgressChanged +=
                delegate (object s, ProgressChangedEventArgs args)
                {
                    // ProgressChanged runs on the UI thread that created the worker, so it can
                    // update controls directly.
                    if (args.ProgressPercentage < 0)
                    {
                            showMessage("message", "Cancelling job...");
                            return;
                    }
                    showMessage("message", "Processing frame " + args.ProgressPercentage + "/" + MainProgressBar.Maximum+ " @ "+fps+"FPS" );

                    // Update preivew to new image
                      imageHolder.Source = new BitmapImage(new Uri((string)args.UserState));
                    MainProgressBar.Value = args.ProgressPercentage;

                };

            // Runs on the UI thread after DoWork returns, whether the job finished or was
            // cancelled.
            worker.RunWorkerCompleted +=
                delegate (object s, RunWorkerCompletedEventArgs args)
                {
                    // A cancelled job reloads the still-unchanged filepath. loadFile flushes the
                    // temp folder, which discards the partly styled frames.
                    if (args.Cancelled  || CancelJobProcess)
                    {
                        showMessage("error", "Job has been cancelled!");
                        showMessage("message", "Cancelled!");
                        // Reload origina source image
                        this.loadFile();

                    } else {

                        // ffmpegJoin returns an empty string on an exception. File.Exists then
                        // fails, so any failed join ends in the error branch.
                        string outputMovieFilePath = ffmpegJoin(tempImagePath);
                        Console.WriteLine(outputMovieFilePath);
                        // The join output has to exist on disk; this is the only check on whether
                        // the two ffmpeg passes succeeded.
                        if (!File.Exists(@outputMovieFilePath))
                        {
                            showMessage("error", "There was an error processing this image. Please try again or try another image.");
                            stopProgressbar();
                            return;
                        }

                        string outputFileName = Path.GetFileNameWithoutExtension(@outputMovieFilePath);
                        this.Title = "STYLE v" + this.VERSION + " - " + outputFileName;
                        showMessage("message", "Done. New file: " + outputFileName + " loaded.");
                        // Save original files
                        this.previousFilepath = filepath;
                        this.previousFileName = fileName;


                        // Load new image
                        this.filepath = outputMovieFilePath;
                        // The output is not passed through loadFile, so the preview keeps showing
                        // the last styled frame and isVideo stays true.
                        this.fileName = Path.GetFileName(@outputMovieFilePath);
                        btnBack.Visibility = Visibility.Visible;
                    }
                    this.stopProgressbar();
                };


            // A new worker is created on every call, so IsBusy is always false at this point.
            if (!worker.IsBusy) {
                worker.RunWorkerAsync();
            }
            
        }

        /// <summary>
        /// Synchronous counterpart of processImage, used by the run-all loop. It has the same GIF
        /// and still-image branches, but runs them on the calling thread and reports through
        /// Progress&lt;int&gt; instead of ReportProgress.
        /// </summary>
        private async Task processImageTask(string processFileName) {

            // Progress<int> captures the UI synchronization context, so its handler runs later on
            // the UI thread even though it is called from this method.
            IProgress<int> progress = new Progress<int>(value =>
            {
                MainProgressBar.Value = value;
            });
            // One image for stills. For GIFs it becomes the frame count, and the bar gets 100
            // units per image; for example, 12 frames give a maximum of 1200.
            int imageCount = 1;
            if (this.isGif)
            {
                // show that we're getting file info 

                this.fps = gifGetInfo(this.filepath);
                this.startProgressbar();
                if (fps != "")
                {
                    imageCount = gifsplit(this.filepath);
                }
                else {
                    showMessage("error", "Oh no! This .gif could not be read or is corrupt. Please try another one.");
                }
            }

            // The maximum is set after splitting so it reflects the real frame count.
            MainProgressBar.Maximum = imageCount * 100;
            Console.WriteLine("------- PROCESS " + processFileName + ": " + imageCount + " IMAGEs >>");

            string savePath = global::Style.Properties.Settings.Default.saveTo; 
            string selectedModelName = Path.GetFileNameWithoutExtension(this.selectedModel);
            string inputFileExt = Path.GetExtension(processFileName);
            string inputFileBaseName = Path.GetFileNameWithoutExtension(processFileName);

            // The output name is the input base name, an underscore, and the model name with
            // spaces turned into underscores and ".model" removed, then the input extension. For
            // example, "cat.jpg" with "Colored pencil lines.model.npz" gives
            // "cat_Colored_pencil_lines.jpg", or "cat_Colored_pencil_lines_1.jpg" when that name
            // is taken.
            string newFileNameDisplay = getNewFileName(savePath, inputFileBaseName + "_" + selectedModelName.Replace(' ', '_').Replace(".model","") + inputFileExt);
            string newFileName = savePath + newFileNameDisplay;

            showMessage("message", "Processing...");

            // A cancel raised before this point skips generation and goes to the cancelled branch.
            if (!CancelJobProcess)
            {
                if (isGif)
                {
                    // The frame filter is again a substring match; ".png" and ".gif" both appear
                    // in this string.
                    string supportedExtensions = "*.png;*.gif";
                    try {
                        
                        // Loop through files (this wont work properly as needs to be ordered :/ 
                        int fileCount = 0;
                        // gifsplit wrote the coalesced frames into the movie folder. Each frame is
                        // restyled in place, and gifJoin later collects the folder's PNGs.
                        string[] files = Directory.GetFiles(tempMoviePath, "*.*", SearchOption.AllDirectories).Where(s => supportedExtensions.Contains(Path.GetExtension(s).ToLower())).ToArray();

                        foreach (string image in files)
                        {
                            if (CancelJobProcess)
                            {

                                break;
                            }
                            
                            // Arguments follow the video frame loop. The frame path is both input
                            // and --model target, so each frame is overwritten.
                            ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\generate.exe");
                            start.WorkingDirectory = currentAssemblyPath + @"\Assets\";

                            string advancedParams = " --cipher \"MODEL_CIPHER_PLACEHOLDER\"";
                            if (useImageColours)
                            {
                                advancedParams += " --original_colors";
                            }

                            if (selectedModel == "Candy.model.npz" || selectedModel == "Edtaonisl.model.npz" || selectedModel == "Colored pencil lines.model.npz")
                            {
                                advancedParams += " --smooth";
                            }
                            if (!global::Style.Properties.Settings.Default.watermark)
                            {
                                start.Arguments = "\"" + image + "\" --out \"models\\" + selectedModel + "\" --model \"" + image + "\" -g gpu0 --nonwm " + global::Style.Properties.Settings.Default.outputSize + " " + advancedParams;
                            }
                            else
                            {
                                start.Arguments = "\"" + image + "\" --out \"models\\" + selectedModel + "\" --model \"" + image + "\" -g gpu0 " + global::Style.Properties.Settings.Default.outputSize + " " + advancedParams;

                            }
                            Console.WriteLine(start.Arguments);

                            start.CreateNoWindow = true;
                            start.UseShellExecute = false;
                            start.RedirectStandardOutput = true;
                            start.RedirectStandardError = true;

                            // Process.Start is not wrapped by its own handler; a launch failure is
                            // caught by the try around the whole GIF loop.
                            Process process = Process.Start(start);

                            Console.WriteLine("------- PROCESS GIF IMAGE " + fileCount + " >>");
                            Console.WriteLine(image);


                            // The first eleven stdout lines of each frame (i from 0 to 10) each
                            // add 10 to the running total, so one frame can add up to 110. Later
                            // lines are only stored in timetaken.
                            int i = 0;
                            while (!process.StandardOutput.EndOfStream)
                            {
                                string line = process.StandardOutput.ReadLine();
                                System.Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd") + ": " + line);

                                if (CancelJobProcess)
                                {
                                    // On cancel the bar is fed -10, the process is killed
                                    // mid-frame and reading stops.
                                    progress.Report(-10);

                                    process.Kill();
                                    break;
                                }
                                else
                                {
                                    // We first want to wait for weights to be loaded before we show progress bar on status. 
                                    if (i <= 10)
                                    {
                                        i++;
                                        // The total keeps growing across frames, so frame two
                                        // starts where frame one ended; for example, from 110
                                        // after a full first frame.
                                        progressBarValue = progressBarValue + 10;
                                        progress.Report(progressBarValue);
                                    }
                                    else
                                    {
                                        this.timetaken = line;
                                    }
                                }
                            }

                            // Standard error is drained after stdout closes, then the process is
                            // waited on and released.
                            Console.WriteLine(process.StandardError.ReadToEnd());

                            process.WaitForExit();
                            process.Close();

                            // program got cancelled, so just reset our counter.
                            if (CancelJobProcess)
                            {
                                // The counter is set to -10 after a cancel so the report below
                                // does not show a partial value.
                                progressBarValue = -10;
                            }

                            // Reports the total after each frame, or -10 after a cancel.
                            progress.Report(progressBarValue);


                            fileCount++;                            
                        }

                        // Add to the progress bar... :/ It doesnt DEFO updated. 
                        progress.Report(progressBarValue + 1);
                        // The frames are only joined when the job was not cancelled. gifJoin
                        // derives its output name from fileName, which normally has the same base
                        // as processFileName, so the existence check below finds the joined GIF.
                        if (!CancelJobProcess)
                        {
                            // fps holds the first frame delay from gifGetInfo, and it is passed on
                            // as the GIF's -delay.
                            gifJoin(fileName, fps);
                        }

                        Console.WriteLine(fileCount);
                    }
                    catch (Exception er)
                    {
                        errors.Display(errors.Log(er), null, MessageBoxImage.Hand);

                    }
                }
                else
                {
                    // Single still image: generate.exe reads processFileName and writes to
                    // newFileName, which follows --model.
                    ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\generate.exe");
                    start.WorkingDirectory = currentAssemblyPath + @"\Assets\";

                    string advancedParams = " --cipher \"MODEL_CIPHER_PLACEHOLDER\"";
                    if (useImageColours)
                    {
                        advancedParams += " --original_colors";
                    }

                    if (selectedModel == "Candy.model.npz" || selectedModel == "Edtaonisl.model.npz" || selectedModel == "Colored pencil lines.model.npz")
                    {
                        advancedParams += " --smooth";
                    }


                    // The only difference between the two argument forms is the --nonwm switch,
                    // which is added when the watermark setting is off.
                    if (!global::Style.Properties.Settings.Default.watermark)
                    {
                        start.Arguments = "\"" + processFileName + "\" --out \"models\\" + selectedModel + "\" --model \"" + newFileName + "\" -g gpu0 --nonwm " + global::Style.Properties.Settings.Default.outputSize + " " + advancedParams;
                    }
                    else
                    {
                        start.Arguments = "\"" + processFileName + "\" --out \"models\\" + selectedModel + "\" --model \"" + newFileName + "\" -g gpu0 " + global::Style.Properties.Settings.Default.outputSize + " " + advancedParams;
                        Console.WriteLine(start.Arguments);
                    }

                    start.CreateNoWindow = true;
                    start.UseShellExecute = false;
                    start.RedirectStandardOutput = true;
                    start.RedirectStandardError = true;

                    // Async add in the process

                    Process process = Process.Start(start);

                    Console.WriteLine("------- PROCESS IMAGE >>");



                    int i = 0;
                    // Progress advances 10 per stdout line up to i = 11, so the reported value
                    // stays at 110 for all later lines. The bar's maximum for a still is 100.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        string line = process.StandardOutput.ReadLine();
                        System.Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd") + ": " + line);
                        if (CancelJobProcess)
                        {
                            progress.Report(-10);
                            process.Kill();
                            break;
                        }
                        else
                        {
                            // We first want to wait for weights to be loaded before we show progress bar on status. 
                            if (i <= 10)
                            {
                                i++;
                                // Reports i * 10 after incrementing, so the first line shows 10
                                // and the eleventh shows 110.
                                progress.Report(i * 10);
                               
                            }
                            else
                            {
                                this.timetaken = line;
                                progress.Report(i * 10);
                            }
                        }
                    }

                    Console.WriteLine("-------");
                    // ReadToEndAsync().Result blocks just like ReadToEnd does.
                    Console.WriteLine(process.StandardError.ReadToEndAsync().Result);
                    process.WaitForExit();
                    process.Close();
                }
            }

            Console.WriteLine("-------<");

            // We're done! or was it cancelled? 
            if (CancelJobProcess)
            {
                // showMessage with "error" opens a modal box, so a cancelled job waits for the
                // user before the original file is reloaded.
                showMessage("error", "Job has been cancelled!");
                showMessage("message", "Cancelled!");
                // Reload origina source image
                this.loadFile();

            } else
            {
                // A missing output file means generate.exe or gifJoin did not produce it. The UI
                // is unlocked and the loaded file stays as it was.
                if (!File.Exists(newFileName))
                {
                    showMessage("error", "There was an error processing this image. Please try again or try another image.");
                    stopProgressbar();
                    return;
                }

                // The title is set from fileName while it still names the source; loadFile below
                // sets it again to the output name.
                this.Title = "STYLE v" + this.VERSION + " - " + fileName;


                // Save original files
                this.previousFilepath = filepath;
                // The source is saved as previous before filepath moves on, and loadFile is then
                // called with false so it does not overwrite this.
                this.previousFileName = fileName;

                // Load new image
                this.filepath = newFileName;
                this.fileName = newFileNameDisplay;
                // Loading the output resets isGif and isVideo from its extension and flushes the
                // temp folder.
                this.loadFile(false);

                btnBack.Visibility = Visibility.Visible;

                showMessage("message", "Done. New file: " + newFileNameDisplay + " loaded.");
            }

            // Disable cancel button
            stopProgressbar();

            // This "error" box is modal, so each pass of the run-all loop stops here until the
            // user dismisses it.
            showMessage("error", "task complete");
        }

        /// <summary>
        /// Runs generation for a still image or GIF on a BackgroundWorker so the window stays
        /// responsive. GIF info and splitting still run on the UI thread before the worker starts.
        /// </summary>
        private void processImage(string processFileName)
        {

            Console.WriteLine("Process Image");

            // isfileProcessing is cleared at the end of DoWork.
            isfileProcessing = true;

            int imageCount = 1;
            // fileCount is captured by both the worker and the progress handler. The worker
            // increments it per frame and the handler shows it as the 1-based frame number.
            int fileCount = 0;
            if (this.isGif)
            {
                // show that we're getting file info 

                this.fps = gifGetInfo(this.filepath);
                // Splitting happens only when gifGetInfo produced a delay; an empty result shows
                // the error and leaves imageCount at 1.
                this.startProgressbar();
                if (fps != "")
                {
                    imageCount = gifsplit(this.filepath);
                }
                else {
                    showMessage("error", "Oh no! This .gif could not be read or is corrupt. Please try another one.");
                }
            }

            // As in processImageTask, each image gets 100 progress units.
            MainProgressBar.Maximum = imageCount * 100;
            Console.WriteLine("------- PROCESS " + processFileName + ": " +imageCount+ " IMAGEs >>");

                string savePath = global::Style.Properties.Settings.Default.saveTo; 
                string selectedModelName = Path.GetFileNameWithoutExtension(this.selectedModel);
                string inputFileExt = Path.GetExtension(processFileName);
                string inputFileBaseName = Path.GetFileNameWithoutExtension(processFileName);

                // The same naming rule as processImageTask, so repeated runs get numbered names
                // such as "_1" and "_2" through getNewFileName.
                string newFileNameDisplay = getNewFileName(savePath, inputFileBaseName + "_" + selectedModelName.Replace(' ', '_').Replace(".model", "") + inputFileExt);
                string newFileName = savePath + newFileNameDisplay;

                

                // A new worker per call; ReportProgress values are forwarded to the handler on the
                // UI thread.
                var worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                worker.WorkerSupportsCancellation = true;
                // DoWork only reads fields set before the worker started and reports through
                // ReportProgress; the UI updates happen in the handlers below.
                worker.DoWork += delegate (object s, DoWorkEventArgs args)
                {
                    BackgroundWorker helperBW = s as BackgroundWorker;
                    // A cancel raised before the worker starts marks the run as cancelled, and the
                    // completion handler reloads the source.
                    if (CancelJobProcess)
                    {
                        args.Cancel = true;
                    } else if (isGif)
                    {
                        string supportedExtensions = "*.png;*.gif";
                        try {


                            // Loop through files (this wont work properly as needs to be ordered :/ 
                            string[] files = Directory.GetFiles(tempMoviePath, "*.*", SearchOption.AllDirectories).Where(st => supportedExtensions.Contains(Path.GetExtension(st).ToLower())).ToArray();

                            // A cancel stops at a frame boundary and marks the worker cancelled,
                            // and gifJoin below is skipped.
                            foreach (string image in files)
                            {
                                if (CancelJobProcess)
                                {

                                    args.Cancel = true;
                                    break;
                                }

                                ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\generate.exe");
                                start.WorkingDirectory = currentAssemblyPath + @"\Assets\";

                                string advancedParams = " --cipher \"MODEL_CIPHER_PLACEHOLDER\"";
                                if (useImageColours)
                                {
                                    advancedParams += " --original_colors";
                                }

                                if (selectedModel == "Candy.model.npz" || selectedModel == "Edtaonisl.model.npz" || selectedModel == "Colored pencil lines.model.npz")
                                {
                                    advancedParams += " --smooth";
                                }
                                if (!global::Style.Properties.Settings.Default.watermark)
                                {
                                    start.Arguments = "\"" + image + "\" --out \"models\\" + selectedModel + "\" --model \"" + image + "\" -g gpu0 --nonwm " + global::Style.Properties.Settings.Default.outputSize + " " + advancedParams;
                                }
                                else
                                {
                                    start.Arguments = "\"" + image + "\" --out \"models\\" + selectedModel + "\" --model \"" + image + "\" -g gpu0 " + global::Style.Properties.Settings.Default.outputSize + " " + advancedParams;
                                }

                                Console.WriteLine(start.Arguments);

                                start.CreateNoWindow = true;
                                start.UseShellExecute = false;
                                start.RedirectStandardOutput = true;
                                start.RedirectStandardError = true;

                                // Launch and argument errors inside the GIF loop are caught by the
                                // surrounding try and shown through errors.Display.
                                Process process = Process.Start(start);

                                Console.WriteLine("------- PROCESS GIF IMAGE " + fileCount + " >>");
                                Console.WriteLine(image);

                                // i counts this frame's early output lines. Once it reaches 11,
                                // further lines only update timetaken.
                                int i = 0;
                                string line;
                                while (!process.StandardOutput.EndOfStream)
                                {
                                    line = process.StandardOutput.ReadLine();
                                    System.Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd") + ": " + line);

                                    if (CancelJobProcess)
                                    {
                                        helperBW.ReportProgress(-10);
                                        process.Kill();
                                        break;
                                    }
                                    else
                                    {
                                        // We first want to wait for weights to be loaded before we show progress bar on status. 
                                        if (i <= 10)
                                        {
                                            i++;
                                            // Progress is cumulative across frames, so with 3
                                            // frames (maximum 300) the total can pass 300, and the
                                            // handler then shows "Saving image...".
                                            progressBarValue = progressBarValue + 10;
                                            helperBW.ReportProgress(progressBarValue);
                                            
                                        }
                                        else
                                        {
                                            this.timetaken = line;
                                        }

                                    }
                                }

                                Console.WriteLine(process.StandardError.ReadToEnd());
                                process.WaitForExit();
                                process.Close();


                                // program got cancelled, so just reset our counter.
                                if (CancelJobProcess)
                                {
                                    // After a kill the counter is set to -10, so the report below
                                    // makes the handler show the cancelling message.
                                    progressBarValue = -10;
                                }

                                // The frame path is sent as UserState so the progress handler can
                                // show the restyled frame.
                                helperBW.ReportProgress(progressBarValue, image);

                                fileCount++;


                            }

                            // Add to the progress bar... :/ It doesnt DEFO updated. 
                            helperBW.ReportProgress(progressBarValue + 1);
                            // Frames are joined into the output GIF only when the job was not
                            // cancelled; the cancelled path reloads the source instead.
                            if (!CancelJobProcess)
                            {
                                gifJoin(fileName, fps);
                            }

                            Console.WriteLine(fileCount);
                        }
                        catch (Exception er)
                        {
                            errors.Display(errors.Log(er), null, MessageBoxImage.Hand);

                        }
                    }
                    else
                    {
                        // Still image: input processFileName, output newFileName after --model,
                        // checked with File.Exists in the completion handler.
                        ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\generate.exe");
                        start.WorkingDirectory = currentAssemblyPath + @"\Assets\";

                        string advancedParams = " --cipher \"MODEL_CIPHER_PLACEHOLDER\"";
                        if (useImageColours)
                        {
                            advancedParams += " --original_colors";
                        }

                        if (selectedModel == "Candy.model.npz" || selectedModel == "Edtaonisl.model.npz" || selectedModel == "Colored pencil lines.model.npz")
                        {
                            advancedParams += " --smooth";
                        }


                        if (!global::Style.Properties.Settings.Default.watermark)
                        {
                            start.Arguments = "\"" + processFileName + "\" --out \"models\\" + selectedModel + "\" --model \"" + newFileName + "\" -g gpu0 --nonwm " + global::Style.Properties.Settings.Default.outputSize + " " + advancedParams;
                        }
                        else
                        {
                            start.Arguments = "\"" + processFileName + "\" --out \"models\\" + selectedModel + "\" --model \"" + newFileName + "\" -g gpu0 " + global::Style.Properties.Settings.Default.outputSize + " " + advancedParams;
                            Console.WriteLine(start.Arguments);
                        }

                        start.CreateNoWindow = true;
                        start.UseShellExecute = false;
                        start.RedirectStandardOutput = true;
                        start.RedirectStandardError = true;

                        // Async add in the process

                        Process process = Process.Start(start);

                        Console.WriteLine("------- PROCESS IMAGE >>");
                        


                        int i = 0;
                        // Each stdout line bumps progress by 10 up to 110 and then holds. A cancel
                        // kills the process and reports -10.
                        while (!process.StandardOutput.EndOfStream)
                        {
                            string line = process.StandardOutput.ReadLine();
                            System.Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd") + ": " + line);
                            if (CancelJobProcess)
                            {
                                helperBW.ReportProgress(-10);
                                process.Kill();
                                break;
                            }
                            else
                            {
                                // We first want to wait for weights to be loaded before we show progress bar on status. 
                                if (i <= 10)
                                {
                                    i++;
                                    helperBW.ReportProgress(i * 10);
                                }
                                else
                                {
                                    this.timetaken = line;
                                    helperBW.ReportProgress(i * 10);
                                }
                            } 
                        }

                        Console.WriteLine(process.StandardError.ReadToEnd());
                        process.WaitForExit();
                        process.Close();
                    }
                    // Cleared on every path out of DoWork that does not throw, including cancel.
                    isfileProcessing = false;
                };

            // This is to update the status of the process
            worker.ProgressChanged +=
                delegate (object s, ProgressChangedEventArgs args)
                {
                // Progress values are negative for cancel, up to the maximum for work in progress,
                // and above it once the GIF total overshoots.
                Console.WriteLine(args.ProgressPercentage);
                     if (args.ProgressPercentage < 0)
                        {
                                showMessage("message", "Cancelling job...");
                                return;
                        }
                        // Values above the maximum mean the frame totals have passed the bar's
                        // range, so only the saving message is shown.
                        if (args.ProgressPercentage <= MainProgressBar.Maximum)
                        {
                            if (isGif)
                            {
                                // MainProgressBar.Maximum / 100 turns the maximum back into the
                                // frame count; for example, 1200 gives 12.
                                showMessage("message", "Processing frame " + (fileCount + 1) + "/" + (MainProgressBar.Maximum/100));
                                if (args.UserState != null)
                                {

                                    // Loading the frame can fail while generate.exe is still
                                    // writing it. The preview simply keeps its previous image in
                                    // that case.
                                    try
                                    {
                                        // Update preivew to new image
                                        imageHolder.Source = new BitmapImage(new Uri((string)args.UserState));
                                    }
                                    catch (Exception er)
                                    {
                                        // Do not show any errors, as this usally because image process is really fast (like on aggression)
                                        // would be nice to find a fix to this. 
                                    }
                                }
                            }
                            else
                            {
                                showMessage("message", "Processing image...");
                            }

                            // Also covers the +1 report sent after the GIF loop, so the bar moves
                            // once more before joining finishes.
                            MainProgressBar.Value = args.ProgressPercentage;
                       

                        }
                        else
                        {
                            showMessage("message", "Saving image...");
                        }

                    };

                // Runs on the UI thread after DoWork, for both success and cancel.
                worker.RunWorkerCompleted +=
                    delegate (object s, RunWorkerCompletedEventArgs args)
                    {
                        // A cancel before or during the worker reloads the source file, which also
                        // flushes the split frames.
                        if (args.Cancelled || CancelJobProcess)
                        {
                            showMessage("error", "Job has been cancelled!");
                            showMessage("message", "Cancelled!");
                            // Reload origina source image
                            this.loadFile();

                        }
                        else
                        {

                            // Missing output means generation or the GIF join failed; the UI is
                            // unlocked and the source stays loaded.
                            if (!File.Exists(@newFileName))
                            {
                                showMessage("error", "There was an error processing this image. Please try again or try another image.");
                                stopProgressbar();
                                return;
                            }

                            this.Title = "STYLE v" + this.VERSION + " - " + fileName;


                            // Save original files
                            this.previousFilepath = filepath;
                            this.previousFileName = fileName;

                            // Load new image
                            this.filepath = newFileName;
                            this.fileName = newFileNameDisplay;
                            // false keeps previousFilepath on the source, so the back button
                            // restores it.
                            loadFile(false);


                            btnBack.Visibility = Visibility.Visible;

                            showMessage("message", "Done. New file: " + newFileNameDisplay + " loaded.");
                        }
                        // Disable cancel button
                        stopProgressbar();
                    };
            // A fresh worker, so it is never busy here.
            if (!worker.IsBusy)
            {
                worker.RunWorkerAsync();
            }
        }

        /* Get a new file name with a check to see if name exists
         * appends a number to the path (or adds up a number)
         */ 
        private string getNewFileName(string pathToFolder, string newfilename, int i=0)
        {
            // Returns the first free name in the folder. For a taken "cat_Candy.jpg", trailing
            // digits and underscores are trimmed from "cat_Candy" and "_1" is appended; if
            // "cat_Candy_1.jpg" also exists, the recursion trims "_1" and tries "cat_Candy_2.jpg".
            // i carries the counter through the recursion.
            if (File.Exists(pathToFolder + newfilename))
            {
                string getExt = System.IO.Path.GetExtension(newfilename);
                string getName = System.IO.Path.GetFileNameWithoutExtension(newfilename);
                i++;
                // Trimming before appending keeps names from growing as "_1_2"; this relies on the
                // base ending in a non-digit, which the model part of generated names provides.
                newfilename = getNewFileName(pathToFolder, getName.TrimEnd(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '_' }) + "_" + i + getExt, i);
            }
            return newfilename;
        }

        /// <summary>
        /// Locks every input that could change the job's fields while it runs. Process stays
        /// enabled so it can act as the cancel button.
        /// </summary>
        private void startProgressbar()
        {
            showMessage("message", "Job setup... Please be patient, this may take a long time...");
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            btnLoad.IsEnabled = false;
            modelList.IsEnabled = false;
            btnSettings.IsEnabled = false;
            imageColoursCheckbox.IsEnabled = false;
            btnBack.IsEnabled = false;
            this.isfileProcessing = true;
        }

        /// <summary>
        /// Unlocks the UI and clears the cancel flag. It has to run only after a worker has
        /// finished, because clearing the flag earlier would let a cancelled loop carry on.
        /// </summary>
        private void stopProgressbar()
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            MainProgressBar.Value = 0;
            this.progressBarValue = 0;
            // Disable cancel button
            this.btnLoad.IsEnabled = true;
            this.modelList.IsEnabled = true;
            this.btnSettings.IsEnabled = true;
            this.imageColoursCheckbox.IsEnabled = true;
            this.btnProcess.Content = "Process";
            this.btnProcess.IsEnabled = true;
            btnBack.IsEnabled = true;
            var bc = new BrushConverter();
            this.btnProcess.Background = (System.Windows.Media.Brush)bc.ConvertFrom("#FF00B088");
            // Cleared last so the next job starts uncancelled.
            this.CancelJobProcess = false;
        }


        /// <summary>
        /// Handles model list selection. The "Run all models" entry switches processBtn into
        /// run-all mode; any other entry sets selectedModel to a file name such as
        /// "Candy.model.npz".
        /// </summary>
        private void setModel(object sender, SelectionChangedEventArgs e)
        {
            //Get the selected item.
            dynamic item = modelList.SelectedItem;
            this.isAll = false;
            // The name comparison is case-insensitive, so the list's upper-cased "RUN ALL MODELS"
            // matches.
            if (item != null && item.Name.ToLower() == "run all models") {
                this.isAll = true;
            }
            // For the run-all entry this produces "Run all models.model.npz", which processBtn
            // overwrites for each model in its loop.
            this.selectedModel = FirstCharToUpper(item.Name.ToLower() + ".model.npz");

            // Process is enabled only once both a file and a model are chosen; loadFile handles
            // the opposite order.
            if (this.filepath != "") {
                btnProcess.IsEnabled = true;
            }
        }

        /// <summary>
        /// Upper-cases only the first character; for example "candy.model.npz" becomes
        /// "Candy.model.npz". Null or empty input throws ArgumentException.
        /// </summary>
        public static string FirstCharToUpper(string input)
        {
            if (string.IsNullOrEmpty(input))
                throw new ArgumentException("ARGH!");
            return input.First().ToString().ToUpper() + input.Substring(1);
        }

        /*
         * FFMPEG
         */  
        private long getVideoFrameCount(string filePath) {

            // Returns the number of video frames, or 0 on any failure, which makes the disk
            // estimate 0.
            showMessage("message", "Checking movie file...");

            try
            {

                ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\ffmpeg\\ffprobe.exe");
                start.WorkingDirectory = currentAssemblyPath + @"\Assets\ffmpeg";
                // -count_frames makes ffprobe decode the whole first video stream, so long videos
                // take a while. The output format prints only the number.
                start.Arguments = " -v error -count_frames -select_streams v:0 -show_entries stream=nb_read_frames -of default=nokey=1:noprint_wrappers=1 \"" + filePath + "\"";
                start.CreateNoWindow = true;
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;

                Process process = Process.Start(start);

                Console.WriteLine("------- FFMPEG GET FRAMES");
                string output = process.StandardOutput.ReadToEnd();
                Console.WriteLine("output");
                Console.WriteLine(output);

                string stderr = process.StandardError.ReadToEnd();
                Console.WriteLine("Error");
                Console.WriteLine(stderr);
                Console.WriteLine("-------");


                process.WaitForExit();
                process.Close();

                // long.Parse tolerates the trailing newline ffprobe prints; empty or non-numeric
                // output throws and ends up returning 0.
                return long.Parse(output);

            } catch (Exception er)
            {
                errors.Display(errors.Log(er), null, MessageBoxImage.Hand);
                // 0 frames means the disk-space check in processBtn always passes.
                return 0;
            }
        }

        // Get single image from video
        private string ffmpegGetFrame(string filePath)
        {
            // Extracts one frame to a PNG in tempPath for the preview, records its size in
            // videoPreviewFileSize, and returns its path. It returns an empty string when no frame
            // file exists afterward.
            showMessage("message", "Loading movie file...");
            // The frame file is named after the video's base name, so videos with the same name in
            // different folders share the same preview file.
            string tmpFile = this.tempPath + System.IO.Path.GetFileNameWithoutExtension(filePath) + ".png";
            // An existing frame is reused without running ffmpeg again.
            if (!File.Exists(tmpFile))
            {
                try
                {

                    ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\ffmpeg\\ffmpeg.exe");
                    start.WorkingDirectory = currentAssemblyPath + @"\Assets\ffmpeg";
                    // The select filter keeps frames whose index n is at least 1, and -vframes 1
                    // writes only the first of those, so the preview is the video's second frame.
                    // The comma is escaped with a backslash inside the filter expression.
                    start.Arguments = " -i \"" + filePath + "\" -vf \"select = gte(n\\, 1)\" -vframes 1 \"" + tmpFile + "\"";
                    start.CreateNoWindow = true;
                    start.UseShellExecute = false;
                    start.RedirectStandardOutput = true;
                    start.RedirectStandardError = true;

                    Process process = Process.Start(start);

                    Console.WriteLine("------- FFMPEG 1 FRAME");
                    string output = process.StandardOutput.ReadToEnd();
                    Console.WriteLine("output");
                    Console.WriteLine(output);

                    string stderr = process.StandardError.ReadToEnd();
                    Console.WriteLine("Error");
                    Console.WriteLine(stderr);
                    Console.WriteLine("-------");


                    process.WaitForExit();
                    process.Close();

                }
                catch (Exception er)
                {
                    errors.Display(errors.Log(er), null, MessageBoxImage.Hand);
                    return "";
                }
            }
            else {
                Console.WriteLine("File already found");
            }

            // Get the filesize of the image.
            if (tmpFile != "" && File.Exists(tmpFile))
            {
                // The frame's byte size becomes the per-frame estimate for the disk check in
                // processBtn.
                FileInfo fileInfo = new FileInfo(tmpFile);
                this.videoPreviewFileSize = fileInfo.Length;
                return tmpFile;

            }

            // An empty string tells loadFile the video could not be opened.
            return "";
        }

        /// <summary>
        /// Splits a video into image_00001.png, image_00002.png and so on in tempMoviePath and
        /// parses the frame rate from ffmpeg's log into fps. It returns the folder path, or an
        /// empty string on an exception.
        /// </summary>
        public string ffmpegSplit(string processFilePath)
        {
            Console.WriteLine("------- FFMPEG SPLIT");


            // The folder is flushed first, so only this video's frames are counted and joined.
            flushTempDir();

            try
            {

                ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\ffmpeg\\ffmpeg.exe");
                start.WorkingDirectory = currentAssemblyPath + @"\Assets\ffmpeg";
                // %05d gives five-digit zero-padded frame numbers, and ffmpegJoin reads them back
                // with the same pattern.
                start.Arguments = "-i \"" + processFilePath + "\" \"" + tempMoviePath + "image_%05d.png\"";
                Console.WriteLine("ffmpeg -i \"" + processFilePath + "\" " + tempMoviePath + "image_%05d.png");
                start.CreateNoWindow = true;
                start.UseShellExecute = false;
                // Only stderr is redirected, since ffmpeg writes its log, including stream
                // details, there.
                start.RedirectStandardError = true;
                start.RedirectStandardInput = true;
                start.WindowStyle = ProcessWindowStyle.Hidden;

                Process process = Process.Start(start);
                // Reading stderr to the end before WaitForExit keeps a full pipe buffer from
                // blocking ffmpeg.
                string error = process.StandardError.ReadToEnd();

                Console.WriteLine("ERROR:");
                Console.WriteLine(error);
                Console.WriteLine("-------");

                process.WaitForExit();
                process.Close();

                // Regex: 
                // 90473 kb/s, 29.97 fps,
                //

                Regex regex = new Regex(@", (\d+(?:\.\d+)?) fps,", RegexOptions.Singleline);
                // The pattern needs ", " before the number and " fps," after it, matching stream
                // lines like "90473 kb/s, 29.97 fps,"; in that case fps becomes "29.97".
                Match match = regex.Match(error);

                if (match.Success)
                {
                    Console.WriteLine("FPS: Match found! Fps set to -->");
                    // Without a match, fps keeps its previous value: "24" at first, or whatever
                    // the last video or GIF set.
                    fps = match.Groups[1].Value;
                }

                // Overide default
                Console.WriteLine("FPS:"+fps);

            } catch (Exception er)
            {
                errors.Display(errors.Log(er), null, MessageBoxImage.Hand);
                return "";
            }

            // The returned folder is what processVideo enumerates and later passes to ffmpegJoin.
            return tempMoviePath;
        }

        /// <summary>
        /// Rebuilds the video in two ffmpeg passes: first the frames are encoded into a silent
        /// video at fps, then the source audio is muxed with it into the save folder. It returns
        /// the output path, or an empty string on an exception; exit codes are not checked, so
        /// callers test that the file exists.
        /// </summary>
        private string ffmpegJoin(string folderPath)
        {
            string moviePath = "";
            Console.WriteLine("------- FFMPEG JOIN");

            try {
 
                string savePath = global::Style.Properties.Settings.Default.saveTo;
                string selectedModelName = Path.GetFileNameWithoutExtension(this.selectedModel);
                string inputFileExt = Path.GetExtension(this.fileName);
                string inputFileBaseName = Path.GetFileNameWithoutExtension(this.fileName);

                // Same naming rule as stills, based on fileName. For example "My clip.mp4" with
                // Candy gives "My clip_Candy.mp4"; only spaces in the model name become
                // underscores.
                string newFileNameDisplay = getNewFileName(savePath, inputFileBaseName + "_" + selectedModelName.Replace(' ', '_').Replace(".model", "") + inputFileExt);
                string newFileName = savePath + newFileNameDisplay;

                // The intermediate silent video goes in the frame folder, named after the source
                // with spaces turned into underscores, so the next flush removes it.
                string newExportMovieName = Path.GetFileNameWithoutExtension(this.filepath).Replace(' ', '_');
                // The intermediate video keeps the input extension.
                string newMovieFileName = folderPath + newExportMovieName + inputFileExt;


                ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\ffmpeg\\ffmpeg.exe");
                start.WorkingDirectory = currentAssemblyPath + @"\Assets\ffmpeg";
                // -framerate sets the rate at which the numbered PNGs are read, which restores the
                // source timing. libx264 with -qp 18 and yuv420p produces widely playable H.264.
                start.Arguments = "-framerate " + fps + " -i \"" + folderPath + "image_%05d.png\" -c:v libx264 -qp 18 -pix_fmt yuv420p \"" + newMovieFileName + "\"";
                Console.WriteLine("FFMPG CALL: ffmpeg -framerate " + fps + " -i \"" + folderPath + "image_%05d.png\" -c:v libx264 -qp 18 -pix_fmt yuv420p \"" + newMovieFileName + "\"");
                start.CreateNoWindow = true;
                start.UseShellExecute = false;

                Process process = Process.Start(start);
                
                Console.WriteLine("-------");

                // Output is not redirected here, so there is no pipe to drain before waiting.
                process.WaitForExit();
                process.Close();


                // Now add in the audio 

                Console.WriteLine("Copy over audio!");

                ProcessStartInfo start2 = new ProcessStartInfo(currentAssemblyPath + "Assets\\ffmpeg\\ffmpeg.exe");
                start2.WorkingDirectory = currentAssemblyPath + @"\Assets\ffmpeg";
                // Input 0 is the original file and input 1 is the silent video. "0:a:0?" takes the
                // first audio stream if there is one, so sources without audio still work. -c copy
                // avoids re-encoding and -shortest ends the output with the shorter stream.
                start2.Arguments = "-i \"" + this.filepath + "\" -i \"" + newMovieFileName + "\" -map 0:a:0? -map 1:v:0 -c copy -shortest \"" + newFileName + "\"";
                Console.WriteLine("FFMPG CALL: ffmpeg -i \"" + this.filepath + "\" -i \"" + newMovieFileName + "\" -map 0:a:0? -map 1:v:0 -c copy -shortest \"" + newFileName + "\"");
                start2.CreateNoWindow = true;
                start2.UseShellExecute = false;

                Process process2 = Process.Start(start2);
  
                process2.WaitForExit();
                process2.Close();
                // The path is set only after both passes return without an exception.
                moviePath = newFileName;

            } catch (Exception er)
            {

                errors.Display(errors.Log(er), null, MessageBoxImage.Hand);
            }

            // An empty string means an exception occurred; processVideo's File.Exists check covers
            // both that case and a silent ffmpeg failure.
            return moviePath;
        }

        /*
         * ImageMagick GIFs
         */
        private string gifGetInfo(string input)
        {

            // Runs identify once per frame of the GIF and stores the first frame's delay in fps,
            // returning it; the return is an empty string on an exception.
            try
            {
                    ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\imagemagick\\identify.exe");
                    start.WorkingDirectory = currentAssemblyPath + @"\Assets\imagemagick";
                // The format prints "Frame <scene>: <delay>cs" for each frame, with identify
                // expanding the literal backslash-n into a newline; the delay is in hundredths of
                // a second.
                start.Arguments = "-format \"Frame %s: %Tcs" + @"\n" + "\" \"" + input+"\"";
                                      
                    
                    start.CreateNoWindow = true;
                    start.UseShellExecute = false;
                    start.RedirectStandardOutput = true;
                    start.RedirectStandardError = true;

                    Process process = Process.Start(start);

                    string output = process.StandardOutput.ReadToEnd();
                    Console.WriteLine("OUTPUT:");
                    Console.WriteLine(output);
                    string error = process.StandardError.ReadToEnd();
                    Console.WriteLine("ERROR:");
                    Console.WriteLine(error);
                    Console.WriteLine("-------");

                    process.WaitForExit();
                    process.Close();

                // Only frame 0's delay is used; for example "Frame 0: 10cs" sets fps to "10", and
                // gifJoin passes that on as -delay.
                Regex regex = new Regex(@"Frame 0: (\d+)", RegexOptions.Singleline);
                Match match = regex.Match(output);

                if (match.Success)
                {
                    Console.WriteLine("FPS: Match found! Fps set to -->");
                    // Without a match, fps keeps the previous value, which can be a video rate
                    // such as "29.97" left over from an earlier job.
                    fps = match.Groups[1].Value;
                }

                // Overide default
                Console.WriteLine("FPS:" + fps);
            }
            catch (Exception er)
            {
                errors.Display(errors.Log(er), null, MessageBoxImage.Hand);
                // The empty return makes the callers skip the split and show the corrupt-GIF
                // error.
                return "";
            }

            // The returned value and the fps field are the same string.
            return fps;
       }

        /*
         * Split gif into individual .pngs
         * 
         */
        private int gifsplit(string input)
        {
            // Recreates and empties the temp folders, expands the GIF into full frames in the
            // movie folder, and returns the number of files there, or 0 on an exception.
            Console.WriteLine("------- GIF SPLIT");

            // Force ASYNC so we have control over progress bar (so we can kill process if required)
            Task task = Task.Run(() => {
                // The temp folder is rebuilt on a thread-pool thread, but the Wait below still
                // blocks the caller until it is done.
                createTempDir();
           });
            // The folder must be empty before convert writes, since the count at the end includes
            // every file in it.
            task.Wait();

            try
            {

                ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\imagemagick\\convert.exe");
                start.WorkingDirectory = currentAssemblyPath + @"\Assets\imagemagick";
                // -coalesce turns each frame into a complete image instead of a partial delta, so
                // each can be styled on its own; %03d numbers them from 000.
                start.Arguments = "-coalesce \"" + input + "\" \"" + tempMoviePath + "/image_%03d.png\"";
                start.CreateNoWindow = true;
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;

                Process process = Process.Start(start);

                string output = process.StandardOutput.ReadToEnd();
                Console.WriteLine("OUTPUT:");
                Console.WriteLine(output);
                string error = process.StandardError.ReadToEnd();
                Console.WriteLine("ERROR:");
                Console.WriteLine(error);
                Console.WriteLine("-------");

                process.WaitForExit();
                process.Close();

            }
            catch (Exception er)
            {
                errors.Display(errors.Log(er), null, MessageBoxImage.Hand);
                // 0 frames leaves the bar maximum at 0, and the frame loop finds nothing to
                // process.
                return 0;
            }

            // The file count assumes the folder holds only this GIF's frames, which createTempDir
            // above ensures.
            DirectoryInfo dinfo = new DirectoryInfo(tempMoviePath);

            // Count how many files this directory has...
            return dinfo.EnumerateFiles().Count();
        }


        /*
         * Join gif from individual .pngs
         * 
         */
        private string gifJoin(string input, string frameRate)
        {

            // Builds the styled GIF in the save folder from the movie folder's PNGs. It returns
            // tempPath on success and an empty string on an exception; processImage and
            // processImageTask ignore the return.
            try
            {
                string savePath = global::Style.Properties.Settings.Default.saveTo;
                string selectedModelName = Path.GetFileNameWithoutExtension(this.selectedModel);
                string inputFileExt = Path.GetExtension(input);
                string inputFileBaseName = Path.GetFileNameWithoutExtension(input);

                // The name is derived from the input name given, which the callers pass as
                // fileName, following the same rule as the other outputs.
                string newFileNameDisplay = getNewFileName(savePath, inputFileBaseName + "_" + selectedModelName.Replace(' ', '_').Replace(".model", "") + inputFileExt);
                string newFileName = savePath + newFileNameDisplay;


                ProcessStartInfo start = new ProcessStartInfo(currentAssemblyPath + "Assets\\imagemagick\\convert.exe");
                start.WorkingDirectory = currentAssemblyPath + @"\Assets\imagemagick";
                // -delay uses the first frame's delay for every frame, and -loop 0 makes the GIF
                // repeat forever. The "*png" pattern picks up the frames, whose zero-padded
                // numbers keep them sorted in order.
                start.Arguments = "-delay " + frameRate + " -loop 0 \"" + tempMoviePath + "/*png\" " + "\"" + newFileName + "\"";
                Console.WriteLine(start.Arguments);
                start.CreateNoWindow = true;
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;

                Process process = Process.Start(start);

                string output = process.StandardOutput.ReadToEnd();
                Console.WriteLine("OUTPUT:");
                Console.WriteLine(output);
                string error = process.StandardError.ReadToEnd();
                Console.WriteLine("ERROR:");
                Console.WriteLine(error);
                Console.WriteLine("-------");

                process.WaitForExit();
                process.Close();
            }
            catch (Exception er)
            {
                errors.Display(errors.Log(er), null, MessageBoxImage.Hand);
                return "";
            }

            // The returned path is the temp folder, not the new GIF; the callers recompute the
            // output name themselves.
            return tempPath;
        }

        /*
         * Generic Messageing
         */
        void showMessage(string type, string message)
        {
            // Error
            if (type == "error")
            {
                // "error", "info" and "buy" open modal boxes that block until dismissed; any other
                // type, such as "message", only updates the status line. Some progress notices in
                // the run-all loop use "error" and so also block.
                MessageBox.Show(message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
            } else if (type == "info")
            {
                MessageBox.Show(message, "INFO", MessageBoxButton.OK, MessageBoxImage.Information);

            } else if (type == "buy")
            {

                // Answering Yes opens the purchase link through the shell.
                if (MessageBox.Show(message, "Support us!", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    System.Diagnostics.Process.Start(licenseLink);
                }

                // Always default
            } else
            {
                // Status text is replaced, not appended, so only the latest message is visible.
                ResultTextBlock.Text = message;
            }
        }


        /// <summary>
        /// Closing the window cancels any job and deletes the whole temp folder.
        /// </summary>
        void Window_Closed(Object sender, EventArgs e)
        {
            delTempDir();
        }

        /*
         * License sales handler
         */
        private void btnLicenseBuy_click(object sender, RoutedEventArgs e)
        {
            // Process.Start with a link opens it through the shell's default handler.
            System.Diagnostics.Process.Start(this.licenseLink);
        }

        /// <summary>
        /// One specific key is rejected as expired before the general check. A key that passes
        /// checkIfOwner is saved to settings and unlocks the paid panel and unrestricted sizes at
        /// once.
        /// </summary>
        private void btnValidateLicense_Click(object sender, RoutedEventArgs e)
        {
            // Checks market place promo code.
            if (this.input_LicenceNumber.Text == "3406163355-3529620144")
            {
                showMessage("error", "Sorry, but promo License Key has expired. Please buy a new one.");
                this.isOwner = false;
                return;
            }

            // A failed check also clears owner status for this session; the previously saved code
            // stays in settings until a valid one replaces it.
            this.isOwner = checkIfOwner(this.input_LicenceNumber.Text);
            if (this.isOwner)
            {

                // Save this for future:
                global::Style.Properties.Settings.Default.code = this.input_LicenceNumber.Text;
                global::Style.Properties.Settings.Default.Save();

                this.licenseGroupBox.Visibility = Visibility.Hidden;
                this.licenseGroupPaidBox.Visibility = Visibility.Visible;

                this.outputSizeNoRestriction.IsEnabled = true;
                this.outputSizeNoRestriction1920.IsEnabled = true;

                showMessage("info", "License has been registered sucessfully. Thank you for your purchase! ");

            }
            else
            {
                showMessage("error", "Sorry, but that is not a valid License Key. Please try again.");
            }

        }


        /*
         * Validation 
         * 
         * there simple check sum to validate a license key.
         */
        private bool checkIfOwner(string serial)
        {
            // Ignore if empty
            if (serial == "")
            {
                // An empty key is never valid.
                return false;
            }

            // Strip tabs spaces etc from string.
            // strip elements from the end, typically a [CR] is sent as well.
            serial = System.Text.RegularExpressions.Regex.Replace(serial, @"\t|\n|\r|\s|\[|\]", "");


            // From electron
            if (serial.StartsWith("st://"))
            {
                serial = serial.Substring(5);
            } 

            // The key must be exactly two dash-separated parts after whitespace and square
            // brackets have been stripped.
            string[] result = serial.Split('-');
            Console.WriteLine(result[0]);
            // Any other number of parts, such as a key without a dash, is rejected.
            if (result.Length == 2) {
                long res1 = 0;
                long res2 = 0;
               // Both parts must parse as 64-bit integers; otherwise the key is rejected.
               if (long.TryParse(result[0], out res1) && long.TryParse(result[1], out res2)) {
                    // Valid only when the second number minus the constant equals the first.
                    if (res1 == res2 - 123456789)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Saves existing settings 
        private void saveSettings() {

            // Copies the watermark checkbox into settings. The null case of the nullable IsChecked
            // is not handled by this cast.
            if ((bool)this.watermark.IsChecked)
            {
                global::Style.Properties.Settings.Default.watermark = true;
            } else
            {
                global::Style.Properties.Settings.Default.watermark = false;
            }
            
            // Save persists every pending setting, including save and temp folder changes made in
            // the panel.
            global::Style.Properties.Settings.Default.Save();
        }

        // Legal
        private void btnOpenLegal_Click(object sender, RoutedEventArgs e)
        {
            // The relative name resolves against the process's current directory and opens in the
            // default text handler.
            Process.Start("Credits.txt");
        }

        /* File system dialog handlers
         * 
         */
        private void btnSaveTo_Click(object sender, RoutedEventArgs e)
        {
            // Folder picker for the output folder, starting at the current setting.
            string currentSaveToPath = global::Style.Properties.Settings.Default.saveTo;
            var dialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
            dialog.Title = "Save output to:";
            dialog.IsFolderPicker = true;
            dialog.InitialDirectory = currentSaveToPath;

            dialog.AddToMostRecentlyUsedList = false;
            dialog.AllowNonFileSystemItems = false;
            dialog.DefaultDirectory = currentSaveToPath;
            dialog.EnsureFileExists = true;
            dialog.EnsurePathExists = true;
            dialog.EnsureReadOnly = false;
            dialog.EnsureValidNames = true;
            dialog.Multiselect = false;
            dialog.ShowPlacesList = true;

            // Only a confirmed choice changes anything; cancelling keeps the previous folder.
            if (dialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
            {
                string path = dialog.FileName;
                
                this.saveTo.Text = path;
                // A trailing separator is added because output names are appended directly to
                // saveTo. The change is written to disk by the next Settings.Save call.
                global::Style.Properties.Settings.Default.saveTo = path+"\\";
            }
        }

        /// <summary>
        /// Restores the Pictures\style\ default; the constructor creates that folder on the next
        /// start if it is missing.
        /// </summary>
        private void btnSaveToDefault_Click(object sender, RoutedEventArgs e)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\style\\";
            this.saveTo.Text = path;
            global::Style.Properties.Settings.Default.saveTo = path;

        }

        /// <summary>
        /// Folder picker for the temp location. Only empty folders are accepted, and choosing one
        /// moves the working folders there straight away.
        /// </summary>
        private void btnTempDir_Click(object sender, RoutedEventArgs e)
        {
            string currentTempPath = global::Style.Properties.Settings.Default.tempDir;
            var dialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
            dialog.Title = "Set temporary directory to:";
            dialog.IsFolderPicker = true;
            dialog.InitialDirectory = currentTempPath;

            dialog.AddToMostRecentlyUsedList = false;
            dialog.AllowNonFileSystemItems = false;
            dialog.DefaultDirectory = currentTempPath;
            dialog.EnsureFileExists = true;
            dialog.EnsurePathExists = true;
            dialog.EnsureReadOnly = false;
            dialog.EnsureValidNames = true;
            dialog.Multiselect = false;
            dialog.ShowPlacesList = true;



            if (dialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
            {
                // Ensure folder is emptyR
                DirectoryInfo di = new DirectoryInfo(dialog.FileName);

                // A folder that contains anything is refused, because the temp tools empty their
                // working folder.
                if (di.GetFiles().Length != 0 || di.GetDirectories().Length != 0)
                {
                    showMessage("error", "Please make sure the temp directory you choose is empty to ensure you don't have possible data loss.");
                    // The picker reopens recursively until the user chooses an empty folder or
                    // cancels.
                    btnTempDir_Click(sender, e);
                    return;
                }

                string path = dialog.FileName;

                this.tempDir.Text = path;
                // A separator is added as for saveTo, and updateTempDirs moves the working folders
                // to the new place.
                global::Style.Properties.Settings.Default.tempDir = path+"\\";
                this.updateTempDirs();
            }
        }

        /// <summary>
        /// Restores the system temp folder plus "style\" and rebuilds the working folders there.
        /// </summary>
        private void btnTempDirDefault_Click(object sender, RoutedEventArgs e)
        {
            string path = Path.GetTempPath() + "style\\";
            this.tempDir.Text = path;
            global::Style.Properties.Settings.Default.tempDir = path;
            this.updateTempDirs();
        }

        // helper function.
        private void updateTempDirs()
        {
            // The old working folder is deleted first. delTempDir raises the cancel flag, which is
            // cleared again on the next line so later jobs are not cancelled at once.
            delTempDir();
            // Without this reset, the flag set by delTempDir would cancel the next job
            // immediately.
            this.CancelJobProcess = false;
            // Both paths are rebuilt from the new setting; for example "D:\work\" gives
            // "D:\work\\style\" and "D:\work\\style\movie\".
            this.tempPath = global::Style.Properties.Settings.Default.tempDir + "\\style\\";
            this.tempMoviePath = global::Style.Properties.Settings.Default.tempDir + "\\style\\movie\\";


            Console.Write("Update Temp Dirs() ");
            this.createTempDir();
            // A loaded file is reloaded so its preview and any extracted video frame come from the
            // new folder, because the old one was just deleted.
            if (filepath != "")
            {
                loadFile(true);
            }
        }

    }
}
