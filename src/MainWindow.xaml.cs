/*
 * Shows a WPF window for setting up and running a map-tile job. At startup it loads an array of
 * map descriptors from Maps.xml, writing defaults first if needed, and measures the largest bitmap
 * that can be allocated. It then fills the controls from the descriptor picked by _selectedMap.
 * Edits are checked on focus loss and copied into that same descriptor when Start is pressed. The
 * descriptor and an optional web proxy are then handed to the Map object. Map receives this
 * window, and the public on... callbacks re-post themselves to the UI dispatcher when called from
 * another thread.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using Microsoft.Win32;
using log4net;
using log4net.Config;
using Brushes = System.Windows.Media.Brushes;

namespace TopoMap
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Relative path, so it is resolved against the process's current working directory.
        /// writeMapDescriptors creates this file and readMapDescriptors loads it.
        /// </summary>
        private const string MAP_DESC_FILE_NAME = "Maps.xml";
        /// <summary>
        /// Matches the sixteen check boxes _zoom00 to _zoom15 that getZoomCheckBox can return.
        /// </summary>
        private const int MAX_ZOOM_LEVELS = 16;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(MainWindow));
        
        /// <summary>
        /// Loaded once in the constructor and indexed by _selectedMap. Every set... method writes
        /// into the selected entry, so edits stay attached to that map in memory when the user
        /// switches maps.
        /// </summary>
        private MapDescriptor[] _mapDescriptors;

        /// <summary>
        /// Dispatcher of the thread that built the window. The callbacks compare it with the
        /// caller's dispatcher to decide whether to marshal.
        /// </summary>
        private Dispatcher _dispatcher;

        private int _selectedMap;

        /// <summary>
        /// _latCheck and _lonCheck make the "bigger than" message boxes show once per run of
        /// invalid input. Validation runs on every focus loss, so without them the same message
        /// would repeat until the order is corrected.
        /// </summary>
        private bool _latCheck = true;
        private bool _lonCheck = true;
        private bool _test;

        /// <summary>
        /// Edge length in pixels of the largest square bitmap found by getMaxBitmapSize.
        /// checkMergingSize uses it as the cap.
        /// </summary>
        private int _maxBitMapSize;
        
        /// <summary>
        /// Taken from the selected descriptor's supportedMapFormats at the _mapFormat index.
        /// setMapFormat copies it into the descriptor when the job starts.
        /// </summary>
        private Format.MapFormat _selectedMapFormat ;

        private OpenFileDialog _browseDialog = null;

        /// <summary>
        /// Created with this window, so it can report through onStarted, onStopped, onProgressInfo
        /// and onNewZoomLevel.
        /// </summary>
        private Map _map = null;

//------------------------------------------------------------------------------------------
//
//  public methodes
//
//------------------------------------------------------------------------------------------
//
        public MainWindow()
        {
            // Must run first so the named controls used below exist.
            InitializeComponent();

            // Loads the log4net settings from the application configuration before the first log
            // call.
            XmlConfigurator.Configure();

            _logger.InfoFormat("Starting {0}",Assembly.GetExecutingAssembly().ToString() );
            
            // Lowers the priority of the whole process, including any threads Map uses for
            // downloading and merging.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

            _dispatcher = Dispatcher.CurrentDispatcher;

            _test = Properties.Settings.Default.test;

            // Order matters: readMapDescriptors opens the file with FileMode.Open and would throw
            // if it were missing. Writing first creates it on first run or when defaults are
            // forced.
            writeMapDescriptors();
            readMapDescriptors();

            // Initial state is map 0 and format 0. updateMapFormats later fills the format list
            // and sets _selectedMapFormat again.
            _mapFormat.SelectedIndex = 0;
            _selectedMapFormat = (Format.MapFormat)_mapFormat.SelectedIndex;
            _selectedMap     = 0;

            // The combo box index is used directly into the webProxies setting, so its entries
            // line up one to one with that string collection.
            _webProxyConfigurationTextBox.Text = Properties.Settings.Default.webProxies[_webProxyComboBox.SelectedIndex];
            _browseDialog = new OpenFileDialog();

            // Measured before the map UI is filled, because checkMergingSize depends on it.
            _maxBitMapSize = getMaxBitmapSize();

            _map  = new Map(this);
           
            // Fills the map combo box and pushes descriptor 0 into every control.
            initMapSelection();
            test();
        }

        //----
        private void window_Closed( object sender, EventArgs e )
        {
            // Stops any running job when the window goes away.
            _map.stop();
        }

        //----
        private void _areaInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !(Char.IsDigit(e.Text[0]) || e.Text[0] == '.' || e.Text[0] == '-' || e.Text[0] == ',') ; // only allow digits and separators
        }

        //------
        // Check Input Area
        private void _areaInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Checks only (store = false): out-of-range fields are reset and reported, but the
            // descriptor is not changed.
            checkInputArea(false);
        }

        //-----
        private void _mergingSize_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            checkMergingSize(false);
        }

        //------
        private void _mergingSize_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Minus signs and separators are rejected, so only non-negative whole numbers can be
            // typed.
            e.Handled = !(Char.IsDigit(e.Text[0])); // only allow digit
        }

        //------
        private void _mapFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo entries are parallel to this array, as filled by updateMapFormats. An
            // index past its end is forced back to 0. That assignment raises this handler again,
            // re-entrantly.
            Format.MapFormat[] supportedFormats = _mapDescriptors[_selectedMap].supportedMapFormats;

            if( _mapFormat.SelectedIndex >= supportedFormats.Length)
                _mapFormat.SelectedIndex = 0;
            
            // After the list is cleared or before anything is selected, SelectedIndex is -1. The
            // guard skips the lookup in that case.
            if (_mapFormat.SelectedIndex >= 0)
            {
                _selectedMapFormat = _mapDescriptors[_selectedMap].supportedMapFormats[_mapFormat.SelectedIndex];
                updateMergingSize();

            }
        }
 
        //------
        private void _mapSelection_SelectionChanged( object sender, SelectionChangedEventArgs e)
        {
            // The item is the display name added by initMapSelection. The index is found by a
            // linear search, and with duplicate names the first match wins.
            string name      = (string)e.AddedItems[0];
            int mapIndex = 0;

            foreach (MapDescriptor mapDesc in _mapDescriptors)
            {
                if (name == mapDesc.mapDisplayName)
                {
                    break;
                }
                    
                mapIndex++;
            }

            // Set before the format list is cleared, so format handlers fired from here already
            // see the new map.
            _selectedMap = mapIndex;
            // Emptying the list makes updateMapFormats (called from updateMapSelection) rebuild it
            // for the newly selected map.
            _mapFormat.Items.Clear();
            updateMapSelection();
        }

        //------
        public void onNewZoomLevel(int zoomLevel, string displayName)
        {
            // Called from another thread, the method re-posts itself asynchronously with Send
            // priority and returns. The UI is only touched in the else branch, on the window's own
            // thread. The same pattern is used in onProgressInfo, onStarted and onStopped.
            if (!Dispatcher.CurrentDispatcher.Equals(_dispatcher))
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Send, new OnNewZoomLevelDelegateType(onNewZoomLevel), zoomLevel, displayName);
            }
            else
            {
                _currentZoomLevel.Content = displayName;
            }
        }

        //------
        public delegate void OnNewZoomLevelDelegateType(int zoomLevel, string displayName);

        /// <summary>
        /// Updates one row of the progress display per step. remainingTime arrives in seconds and
        /// is shown in hours, so 5400 becomes 1.5. fractionDone is a fraction that is scaled to
        /// percent. Counts are zero-padded to seven digits, so 42 shows as 0000042.
        /// </summary>
        public void onProgressInfo(Map.StepEnum step, int successfullNumber, int failedNumber, int totalNumber, double fractionDone, double remainingTime)
        {
            if (!Dispatcher.CurrentDispatcher.Equals(_dispatcher))
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Send, new OnProgressInfoDelegateType(onProgressInfo), step, successfullNumber, failedNumber, totalNumber, fractionDone, remainingTime);
            }
            else
            {
                double remainingTimeHour = remainingTime / 3600;
                // A step counts as done when every item finished, whether it succeeded or failed.
                // A total of 0 never counts as done, which keeps an unstarted step from being
                // ticked.
                bool doneStep = (successfullNumber + failedNumber == totalNumber)?true:false;
                if (totalNumber == 0)
                    doneStep = false;

                _progressBar.Value = fractionDone * 100;

                // Only the download and merge steps have labels. Any other step value updates just
                // the progress bar.
                switch (step)
                {
                    case Map.StepEnum.STEP1_DOWNLOAD:
                        _labelSuccess1.Content = String.Format("{0:D7}", successfullNumber);
                        _labelFailed1.Content  = String.Format("{0:D7}", failedNumber);
                        _labelTotal1.Content   = String.Format("{0:D7}", totalNumber);
                        _labelTime1.Content    = String.Format("{0:F1}", remainingTimeHour);
                        _labelDone1.Content    = String.Format("{0:F1} %", fractionDone * 100);
                        _doneStep1.IsChecked   = doneStep;
                        
                        break;

                        case Map.StepEnum.STEP2_MERGE:
                        _labelSuccess2.Content = String.Format("{0:D7}", successfullNumber);
                        _labelFailed2.Content  = String.Format("{0:D7}", failedNumber);
                        _labelTotal2.Content   = String.Format("{0:D7}", totalNumber);
                        _labelTime2.Content    = String.Format("{0:F1}", remainingTimeHour);
                        _labelDone2.Content    = String.Format("{0:F1} %", fractionDone * 100);
                           _doneStep2.IsChecked = doneStep;
                        break;
                }
            }
        }
    
        //------
        public delegate void OnProgressInfoDelegateType(Map.StepEnum step, int successfullNumber, int failedNumber, int totalNumber, double fractionDone,double remainingTime);
    
        //------
        public void onStarted()
        {
            if (!Dispatcher.CurrentDispatcher.Equals(_dispatcher))
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Send, new OnStartedDelegateType(onStarted));
            }
            else
            {
                // Switches the window to the running state: Start greyed out and disabled, Stop
                // highlighted and enabled.
                startAnimation();

                _startButton.Background = Brushes.LightGray;
                _stopButton.Background = Brushes.LightSalmon;
                _startButton.IsEnabled = false;
                _stopButton.IsEnabled = true;

            }
        }

        //------
        public delegate void OnStartedDelegateType();

        //------
        public void onStopped()
        {
            if (!Dispatcher.CurrentDispatcher.Equals(_dispatcher))
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Send, new OnStoppedDelegateType(onStopped));
            }
            else
            {
                // Reverses onStarted's button states and resets the zoom label to its placeholder
                // text.
                stopAnimation();

                _startButton.Background = Brushes.LightGreen;
                _stopButton.Background = Brushes.LightGray;
                _stopButton.IsEnabled = false;
                _startButton.IsEnabled = true;
                _currentZoomLevel.Content = "Zoom-Level";

            }
        }

        //------
        public delegate void OnStoppedDelegateType();

        //------
        private void startAnimation()
        {
            // The Blue set here is replaced by the animation as soon as it starts. The color
            // cycles LightGray to LightYellow and back, one second each way, forever.
            SolidColorBrush myBrush = new SolidColorBrush();
            myBrush.Color = Colors.Blue;


            ColorAnimation animBright = new ColorAnimation();
            animBright.From = Colors.LightGray;
            animBright.To = Colors.LightYellow;
            animBright.Duration = new Duration(TimeSpan.FromMilliseconds(1000));
            animBright.AutoReverse = true;
            animBright.RepeatBehavior = RepeatBehavior.Forever;
            myBrush.BeginAnimation(SolidColorBrush.ColorProperty, animBright);

            _progressBar.Background = myBrush;

        }

        //------
        private void stopAnimation()
        {
            // Replacing the animated brush with a static one ends the pulsing. The bar is also
            // reset to zero.
            _progressBar.Value = 0;
            _progressBar.Background = Brushes.LightGray;
        }

        //------
        private void _startButton_Click(object sender, RoutedEventArgs e)
        {
            // Download tiles

            if (!checkInputArea(false))
                return;

            // The first pass only validates, so nothing is stored if either check fails. Because
            // && is not used, a bad area returns before the merging size is checked.
            if (!checkMergingSize(false))
                return;

            // The values passed the first pass, so no field is reset here. These calls only store
            // the area and merging size into the selected descriptor.
            checkInputArea(true);
            checkMergingSize(true);
            // Copies the remaining UI choices into the selected descriptor before Map.start reads
            // it.
            setZoomLevels();
            setSteps();
            setStorageLocation();
            setMapAreaName();
            setMapFormat();

            // A proxy is used only when its text box is enabled, which is controlled by the proxy
            // check box. The text is passed to WebProxy as its address.
            WebProxy webProxy = null;
            if( _webProxyConfigurationTextBox.IsEnabled)
            {
                webProxy = new WebProxy(_webProxyConfigurationTextBox.Text);
            }
                
            // The UI is switched to the running state before the job is handed to Map.
            onStarted();
            _map.start(_mapDescriptors[_selectedMap], webProxy);
        }

        //------
        private void _stopButton_Click(object sender, RoutedEventArgs e)
        {
            // The UI is reset before Map is told to stop.
            onStopped();
            _map.stop();
        }

        //------
        private void _browse_Click(object sender, RoutedEventArgs e)
        {
            // Cancelled: the storage path stays as it is.
            if (_browseDialog.ShowDialog() != true)
            {
                return;
            }
            // An empty file name clears the storage path.
            if(_browseDialog.FileName == "" )
            {
                _storgePathTextBox.Text = "";
                return;
            }

            // Only the folder of the picked file is kept. GetDirectoryName returns null for a root
            // path, which also clears the field.
            string directory = Path.GetDirectoryName(_browseDialog.FileName);
            if (directory == null)
            {
                _storgePathTextBox.Text = "";
                return;
            }

            _storgePathTextBox.Text = Path.GetDirectoryName(_browseDialog.FileName);
        }

        //-------
        private void _webProxyCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Enabling the text box also makes _startButton_Click create a WebProxy.
            _webProxyConfigurationTextBox.IsEnabled = true;
            _webProxyComboBox.IsEnabled = true;

        }

        //-------
        private void _webProxyCheckBox_unchecked(object sender, RoutedEventArgs e)
        {
            _webProxyConfigurationTextBox.IsEnabled = false;
            _webProxyComboBox.IsEnabled = false;
        }

        //-------
        private void _webProxyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Replaces any hand-edited proxy text with the setting for the newly chosen entry.
            _webProxyConfigurationTextBox.Text = Properties.Settings.Default.webProxies[_webProxyComboBox.SelectedIndex];
        }

//------------------------------------------------------------------------------------------
//
//  private methodes
//
//------------------------------------------------------------------------------------------
//

        //------
        private void _maximalArea_Click(object sender, RoutedEventArgs e)
        {
            // Resets the descriptor's area and then reloads all controls from the descriptor. Any
            // unsaved edits in other fields are overwritten too.
            _mapDescriptors[_selectedMap].setToMaximalArea();
            updateMapSelection();
        }
    
        //-------
        public bool checkInputArea(bool store)
        {
            // Parses the four bounds, range-checks them, then checks their order. An out-of-range
            // value is replaced by the descriptor's stored value and shown again. The order check
            // then uses that replacement. Example: latUp 47 and latDown 48 fails because the upper
            // bound is not bigger. The descriptor is written only when store is true and every
            // check passed.
            bool retVal = true;

            double latUp;
            double latDown;
            double lonLeft;
            double lonRight;

            try
            {
                // Uses the current culture. Empty or malformed text throws and is caught below.
                latUp = System.Convert.ToDouble(_latUp.Text);
                latDown = System.Convert.ToDouble(_latDown.Text);
                lonLeft = System.Convert.ToDouble(_lonLeft.Text);
                lonRight = System.Convert.ToDouble(_lonRight.Text);
            }
            catch (Exception)
            {
                // Restores every control, not just the four bounds, from the selected descriptor.
                updateMapSelection();
                MessageBox.Show("Is not a coordinate!");
                return false;
            }

            if (latUp > 90 || latUp < -90)
            {
                latUp = _mapDescriptors[_selectedMap].latUpperLeft;
                _latUp.Text = String.Format("{0}", latUp);
                MessageBox.Show("Latitude must be between -90° and +90°!");
                retVal = false;
            }

            if (latDown > 90 || latDown < -90)
            {
                latDown = _mapDescriptors[_selectedMap].latLowerRight;
                _latDown.Text = String.Format("{0}", latDown);
                MessageBox.Show("Latitude must be between -90° and +90°!");
                retVal = false;
            }

            if (lonLeft > 180 || lonLeft < -180)
            {
                lonLeft = _mapDescriptors[_selectedMap].lonUpperLeft;
                _lonLeft.Text = String.Format("{0}", lonLeft);
                MessageBox.Show("Longitude must be between -180° and +180°!");
                retVal = false;
            }

            if (lonRight > 180 || lonRight < -180)
            {
                lonRight = _mapDescriptors[_selectedMap].lonLowerRight;
                _lonRight.Text = String.Format("{0}", lonRight);
                MessageBox.Show("Longitude must be between -180° and +180°!");
                retVal = false;
            }

            // Equal bounds are rejected as well, since they give an empty area.
            if (latUp <= latDown)
            {
                if (_latCheck)
                {
                    _latCheck = false;
                    MessageBox.Show("Upper latitude must be biger then lower latitude!");
                }
                retVal = false;
            }
            else
            {
                _latCheck = true;
            }

            if (lonRight <= lonLeft)
            {
                if (_lonCheck)
                {
                    _lonCheck = false;
                    MessageBox.Show("Right longitude must be biger then left longitude!");
                }
                retVal = false;
            }
            else
            {
                _lonCheck = true;
            }

            if (store)
            {
                if (retVal)
                {
                    _mapDescriptors[_selectedMap].lonUpperLeft = lonLeft;
                    _mapDescriptors[_selectedMap].lonLowerRight = lonRight;
                    _mapDescriptors[_selectedMap].latUpperLeft = latUp;
                    _mapDescriptors[_selectedMap].latLowerRight = latDown;
                }
            }

            return retVal;
        }

        //--------
        public bool checkMergingSize(bool store)
        {
            // The merging size must be a multiple of the descriptor's xPixelIn and yPixelIn and
            // must fit under the bitmap limit. Bad values are corrected in the text boxes and
            // reported, and false is returned.
            bool retVal = true;

            int xSize;
            int ySize;

            int xDivisor = _mapDescriptors[_selectedMap].xPixelIn ;
            int yDivisor = _mapDescriptors[_selectedMap].yPixelIn ;
            
            try
            {
                xSize = System.Convert.ToInt32(_xMergingSize.Text);
                ySize = System.Convert.ToInt32(_yMergingSize.Text);
            }
            catch (System.Exception)
            {
                updateMapSelection();
                MessageBox.Show("Please enter only numbers!");
                return false;
            }

            // Int64 keeps the product from overflowing int: 50000 × 50000 × 3 is 7.5e9. The factor
            // 3 appears on both sides, so this compares total pixel count against _maxBitMapSize
            // squared, not each edge.
            Int64 imgSize = (Int64)xSize * ySize * 3;
            if (imgSize >= ((Int64)_maxBitMapSize * _maxBitMapSize * 3))
            {
                // Caps each edge at the largest multiple of its divisor. Example: limit 16000 with
                // divisor 256 gives 62 × 256 = 15872, which then passes the checks below.
                xSize = (_maxBitMapSize / xDivisor) * xDivisor;
                ySize = (_maxBitMapSize / yDivisor) * yDivisor;

                _xMergingSize.Text = string.Format("{0}", xSize);
                _yMergingSize.Text = string.Format("{0}", ySize);

                MessageBox.Show("Image Size too large!");
                retVal = false;
            }

            // Integer division drops the remainder, so the value is unchanged only for exact
            // multiples. Example: 1000 with divisor 256 becomes 768.
            if ((xSize / xDivisor * xDivisor) != xSize)
            {
                xSize = (xSize / xDivisor) * xDivisor;
                _xMergingSize.Text = string.Format("{0}", xSize);
                MessageBox.Show(string.Format("Merging Size in x must be a multiple of {0} meter! ", xDivisor));
                retVal = false;
            }

            if ((ySize / yDivisor * yDivisor) != ySize)
            {
                ySize = (ySize / yDivisor) * yDivisor;
                _yMergingSize.Text = string.Format("{0}", ySize);
                MessageBox.Show(string.Format("Merging Size in y must be a multiple of {0} meter! ", yDivisor));
                retVal = false;
            }

           if (store)
            {
                if (retVal)
                {
                    _mapDescriptors[_selectedMap].xPixelOut = xSize;
                    _mapDescriptors[_selectedMap].yPixelOut = ySize;
                }
            } 
            
            return retVal;
        }

        //-------
        private CheckBox getZoomCheckBox(int level)
        {
            // Returns null for any level outside 0 to 15.
            CheckBox retVal = null;

            switch (level)
            {
                case  0: retVal = _zoom00; break;
                case  1: retVal = _zoom01; break;
                case  2: retVal = _zoom02; break;
                case  3: retVal = _zoom03; break;
                case  4: retVal = _zoom04; break;
                case  5: retVal = _zoom05; break;
                case  6: retVal = _zoom06; break;
                case  7: retVal = _zoom07; break;
                case  8: retVal = _zoom08; break;
                case  9: retVal = _zoom09; break;
                case 10: retVal = _zoom10; break;
                case 11: retVal = _zoom11; break;
                case 12: retVal = _zoom12; break;
                case 13: retVal = _zoom13; break;
                case 14: retVal = _zoom14; break;
                case 15: retVal = _zoom15; break;
            }

            return retVal;
        }

 
        //--------
        private void setMapFormat()
        {
            _mapDescriptors[_selectedMap].mapFormat = _selectedMapFormat;
        }

        //------
        private void setStorageLocation()
        {
            _mapDescriptors[_selectedMap].storagePath = _storgePathTextBox.Text;
        }

        //-------
        private void setMapAreaName()
        {
            _mapDescriptors[_selectedMap].mapAreaName = _mapAreaNameTextBox.Text;
        }

        //------
        private void setSteps()
        {
            _mapDescriptors[_selectedMap].step1Download = _activateStep1.IsChecked.Value;
            _mapDescriptors[_selectedMap].step2Merge = _activateStep2.IsChecked.Value;
        }

        //------
        private void updateSteps()
        {
            _activateStep1.IsChecked = _mapDescriptors[_selectedMap].step1Download;
            _activateStep2.IsChecked = _mapDescriptors[_selectedMap].step2Merge;
        }
        
        //------
        private void setZoomLevels()
        {
            // Writes back only the levels this descriptor defines. Each ZoomLevel's level number
            // selects its check box.
            ZoomLevel[] levels = _mapDescriptors[_selectedMap].zoomLevels;

            foreach(ZoomLevel level in levels)
            {
                CheckBox checkBox = getZoomCheckBox(level.level);
                level.enable = checkBox.IsChecked.Value;
            }
        }

        //------
        private void updateZoomLevels()
        {
            // Every box is first cleared, disabled and blanked. Then only the levels the
            // descriptor defines are enabled below, so boxes left over from the previous map do
            // not stay active.
            for (int level = 0; level < MAX_ZOOM_LEVELS; level++)
            {
                CheckBox checkBox = getZoomCheckBox(level);
                checkBox.IsChecked = false;
                checkBox.IsEnabled = false;
                checkBox.Content = "";
            }

            ZoomLevel[] levels = _mapDescriptors[_selectedMap].zoomLevels;
            foreach (ZoomLevel level in levels)
            {
                CheckBox checkBox = getZoomCheckBox(level.level);
                checkBox.IsChecked = level.enable;
                checkBox.IsEnabled = true;
                checkBox.Content = level.displayName;
            }
        }

        //------
        private void updateMapSelection()
        {
            // Pushes every stored value of the selected descriptor into the controls. Used on map
            // change, after parse errors and by the maximal-area button.
            _storgePathTextBox.Text = _mapDescriptors[_selectedMap].storagePath;
            _mapAreaNameTextBox.Text = _mapDescriptors[_selectedMap].mapAreaName;
            _lonLeft.Text = String.Format("{0}", _mapDescriptors[_selectedMap].lonUpperLeft);
            _lonRight.Text = String.Format("{0}", _mapDescriptors[_selectedMap].lonLowerRight);
            _latUp.Text = String.Format("{0}", _mapDescriptors[_selectedMap].latUpperLeft);
            _latDown.Text = String.Format("{0}", _mapDescriptors[_selectedMap].latLowerRight);
            updateZoomLevels();
            updateSteps();
            // Runs before updateMergingSize so that, after a map change, _selectedMapFormat
            // already belongs to the new map.
            updateMapFormats();
            updateMergingSize();
        }

        //------
        private void updateMergingSize()
        {
            // The shown size is the tile size times the format's factor. Example: xPixelIn 256
            // with factor 4 shows 1024. A factor of 1 or less disables editing of that axis.
            int factorX = 0;
            int factorY = 0;

            Format.getMergingSizeFactors(_selectedMapFormat, out factorX, out factorY );

            if (factorX > 1)
                _xMergingSize.IsEnabled = true;
            else
                _xMergingSize.IsEnabled = false;
            _xMergingSize.Text = String.Format("{0}",_mapDescriptors[_selectedMap].xPixelIn * factorX);

            if (factorY > 1)
                _yMergingSize.IsEnabled = true;
            else
                _yMergingSize.IsEnabled = false;

            _yMergingSize.Text = String.Format("{0}",_mapDescriptors[_selectedMap].yPixelIn * factorY);
        }

        //-------
        private void updateMapFormats()
        {
            // Rebuilds only when empty, which happens at startup and after a map change clears the
            // list. Any other call keeps the user's current choice.
            if (_mapFormat.Items.Count == 0)
            {
                foreach (Format.MapFormat mapFormat in _mapDescriptors[_selectedMap].supportedMapFormats)
                {
                    _mapFormat.Items.Add(Format.getDisplayString(mapFormat));
                }
                _mapFormat.SelectedIndex = 0;
                _selectedMapFormat = _mapDescriptors[_selectedMap].supportedMapFormats[_mapFormat.SelectedIndex];
            }
        }

        //------
        private void initMapSelection()
        {
            // Items are added in array order, which is why _mapSelection_SelectionChanged can
            // recover the index by counting.
            foreach (MapDescriptor mapDesc in _mapDescriptors)
            {
                _mapSelection.Items.Add(mapDesc.mapDisplayName);

            }

            updateMapSelection();
        }

        //------
        private void test()
        {
        }

        //-------
        private void readMapDescriptors()
        {
            // The file holds a SOAP-serialized MapDescriptor array, as written by
            // writeMapDescriptors.
            IFormatter formatter = new SoapFormatter();

            using (Stream stream = new FileStream(MAP_DESC_FILE_NAME, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                _mapDescriptors = (MapDescriptor[])formatter.Deserialize(stream);
            }
        }
        //-------
        private void writeMapDescriptors()
        {
            // An existing file is kept unless the createDefautConfig setting asks for it to be
            // replaced with defaults.
            if (File.Exists(MAP_DESC_FILE_NAME))
            {
                if (Properties.Settings.Default.createDefautConfig)
                {
                    File.Delete(MAP_DESC_FILE_NAME);
                }
                else
                {
                    return;
                }
            }
            // Builds one default descriptor per map index, 0 up to getNumberMaps() - 1.
            MapDescriptor[] mapDesc = new MapDescriptor[MapDescriptor.getNumberMaps()];
            for (int map = 0; map < MapDescriptor.getNumberMaps(); map++)
            {
                mapDesc[map] = new MapDescriptor(map);
            }

            IFormatter formatter = new SoapFormatter();

            Stream stream = new FileStream(MAP_DESC_FILE_NAME, FileMode.Create, FileAccess.Write, FileShare.None);
            formatter.Serialize(stream, mapDesc);
            stream.Close();
        }

        //------
        private static int getMaxBitmapSize()
        {
            // Binary search over edge lengths 0 to 100000 for the largest square bitmap that can
            // be allocated. min always holds a size that succeeded and max one that failed, or the
            // upper limit. The loop ends once they are within 200 pixels.
            int min  = 0;
            int max = 100000;


            do
            {
                searchMaxBitmapSize(ref min, ref max);
            } while ((max - min) > 200);

            _logger.InfoFormat("Theoretical maximal Bitmap Size is {0} * {0} Pixel", min);
            // Only results above 16210 are reduced. Example: 20000 becomes 17000.
            if (min > 16210)
            {
                min = (int)(min * 0.85); // Correction in case of janitor might destroy the memory
            }
            
            _logger.InfoFormat("Practical maximal Bitmap Size is {0} * {0} Pixel", min);
            return min;
        }

        //------
        private static void searchMaxBitmapSize(ref int min, ref int max)
        {
            // Tries the midpoint: success raises min to it, an allocation failure lowers max. The
            // Bitmap8Bit setting picks one byte per pixel or three, so the size found depends on
            // it. GC.Collect frees the test bitmap's memory before the next probe.
            int trySize = (min + max) / 2;
            bool success = true;
            try
            {
                for (int i = 0; i < 1; i++)
                {
                    System.Drawing.Imaging.PixelFormat format = Properties.Settings.Default.Bitmap8Bit ? System.Drawing.Imaging.PixelFormat.Format8bppIndexed : System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                    Bitmap img = new Bitmap(trySize, trySize, format);
                    img.Dispose();
                    GC.Collect();
                }

            }
            catch (Exception)
            {
                success = false;
            }

            if (success)
                min = trySize;
            else
                max = trySize;
        }

    }
}
