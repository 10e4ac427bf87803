/*
 * Lets the user sketch freehand strokes on a gridded canvas, keeps them with undo and redo, saves
 * and loads them as JSON, and turns them into text commands for a two-wheeled drawing robot on a
 * USB serial port. Mouse handlers build each stroke's point list, thin out collinear points, and
 * call updateGraph, which redraws the grid and every shown stroke. send runs on a worker task and
 * simulates the robot pose with GLOBALPOSITION. It converts each move into wheel encoder counts
 * and queues hex-encoded commands in sendCmmandBuffer, starting with setInitCommand and ending
 * with setEndCommand. It then finds a port, performs a handshake, and flushSencCmd writes the
 * commands in acknowledged chunks. drawLines with undoIndex, isSending and _abortDrawingFlag are
 * the state shared between the UI thread and the sending task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Drawing
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>

    public partial class MainWindow : Window , INotifyPropertyChanged
    {
        /// <summary>
        /// Created on first read and then reused, so every binding to undoCommand gets the same
        /// instance; the redo and clear commands below follow the same pattern.
        /// </summary>
        private RelayCommand _undoCommand;
        public RelayCommand undoCommand
        {
            get
            {
                return _undoCommand ??
                    (_undoCommand = new RelayCommand(
                        () =>
                        {
                            undo();
                        })
                    );
            }
        }

        private RelayCommand _redoCommand;
        public RelayCommand redoCommand
        {
            get
            {
                return _redoCommand ??
                    (_redoCommand = new RelayCommand(
                        () =>
                        {
                            redo();
                        })
                    );
            }
        }

        private RelayCommand _clearCommand;
        public RelayCommand clearCommand
        {
            get
            {
                return _clearCommand ??
                    (_clearCommand = new RelayCommand(
                        () =>
                        {
                            clear();
                        })
                    );
            }
        }

        /// <summary>
        /// Number of strokes at the end of drawLines that are currently undone and hidden; 0 means
        /// every stroke is shown. The undoIndex setter keeps it within 0..drawLines.Count.
        /// </summary>
        private int _undoIndex;

        /// <summary>
        /// Undo is possible while at least one stroke is still shown. For example, with 3 strokes
        /// and undoIndex 3 nothing is shown and undo is disabled. Both undo and redo are also
        /// disabled while a send is running.
        /// </summary>
        public bool enableUndo
        {
            get
            {
                return (this._undoIndex < this.drawLines.Count) && !this.isSending;
            }
        }

        /// <summary>
        /// Redo is possible whenever at least one stroke has been undone.
        /// </summary>
        public bool enableRedo
        {
            get
            {
                return (this._undoIndex != 0) && !this.isSending;
            }
        }

        public int undoIndex
        {
            get
            {
                return this._undoIndex;
            }
            // Clamps into 0..drawLines.Count, so redo at 0 or undo with nothing left leaves the
            // value unchanged. Both enable flags depend on this value and are notified here.
            set
            {
                this._undoIndex = value;
                if(_undoIndex < 0)
                {
                    _undoIndex = 0;
                } else if(_undoIndex > this.drawLines.Count)
                {
                    _undoIndex = this.drawLines.Count;
                }
                this.NotifyPropertyChanged("enableUndo");
                this.NotifyPropertyChanged("enableRedo");
            }
        }

        /// <summary>
        /// Derived from isSending, so it has no backing field; the isSending setter raises its
        /// change notification.
        /// </summary>
        public Visibility isProcessing
        {
            get
            {
                if (isSending)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Starts true so the progress bar runs without a range during port discovery and the
        /// handshake. send sets it false just before flushSencCmd sets prog_max and prog_value.
        /// </summary>
        private bool _isIndeterminate = true;
        public bool isIndeterminate
        {
            get
            {
                return _isIndeterminate;
            }
            set
            {
                _isIndeterminate = value;
                this.NotifyPropertyChanged("isIndeterminate");
            }
        }

        /// <summary>
        /// Set by flushSencCmd on the worker task to the number of queued commands.
        /// </summary>
        public int _prog_max;
        public int prog_max
        {
            get
            {
                return this._prog_max;
            }
            set
            {
                this._prog_max = value;
                this.NotifyPropertyChanged("prog_max");
            }
        }

        /// <summary>
        /// Advanced by flushSencCmd to the index of the last handled command, so it ends at
        /// prog_max - 1.
        /// </summary>
        public int _prog_value;
        public int prog_value
        {
            get
            {
                return this._prog_value;
            }
            set
            {
                this._prog_value = value;
                this.NotifyPropertyChanged("prog_value");
            }
        }

        /// <summary>
        /// One button both starts and stops sending (Button_Click_1), so its caption follows
        /// isSending.
        /// </summary>
        public string sendButtonText
        {
            get
            {
                if(this.isSending)
                {
                    return "Stop";
                } else
                {
                    return "Send";
                }
            }
        }

        /// <summary>
        /// Its R, G and B bytes are written as hex into the pen-down LED commands.
        /// </summary>
        private static Color writingCol = Colors.DarkGray;
        /// <summary>
        /// Packed as two little-endian hex bytes in the M command of setInitCommand; 4096 gives
        /// "0010".
        /// </summary>
        private static int accel = 4096;

        public static double ROUND_DRAW_MIN_LENGTH_MM = 2.0;
        /// <summary>
        /// Threshold in degrees used in send: a corrective turn larger than this is made with the
        /// pen lifted.
        /// </summary>
        public static double ONCE_PENUP_DIR = 60;
        public static double LED_BRIGHTNESS_GAIN = 0.2;

        /// <summary>
        /// Tolerance in mm passed as stepX from send. If a planned arc would end farther than this
        /// from its target, the arc is rejected and replaced by a turn followed by a straight move.
        /// </summary>
        public double REWRITE_DIFF_TH = 1.0;

        public const double DEFAULT_WHEEL_WIDTH = 60.0;  //[mm]
        public const double DEFAULT_WHEEL_ARC_LENGTH = 128.8;  //[mm]
        /// <summary>
        /// Encoder pulses per wheel revolution. Combined with WHEEL_ARC_LENGTH (mm travelled per
        /// revolution), it gives the pulse and mm conversion rates below.
        /// </summary>
        public const double ENC_ROUND_COUNT = 2376.048;  //[pls/rev]
        public const double WHEELDEPTH_ROVERD_RATE = 2000.0;  //[pls]
        public const double ARCLENGTH_TIRECIRCUM_RATE = 1.0;  //[pls]
        /// <summary>
        /// Used as the diameter of the circle each wheel traces when the robot spins in place, and
        /// as the wheel travel per revolution.
        /// </summary>
        public double WHEEL_WIDTH = 60.6;
        public double WHEEL_ARC_LENGTH = 129.67584;

        /// <summary>
        /// With the values above, 2376.048 / 129.67584 is about 18.32 pulses per mm.
        /// </summary>
        public double ENC_MILLI_RATE
        {
            get
            {
                return ENC_ROUND_COUNT / WHEEL_ARC_LENGTH;  //[pls/mm]
            }
        }
        /// <summary>
        /// The inverse rate, about 0.0546 mm per pulse.
        /// </summary>
        public double MILLI_ENC_RATE
        {
            get
            {
                return WHEEL_ARC_LENGTH / ENC_ROUND_COUNT;  //[mm/pls]
            }
        }

        /// <summary>
        /// Distance one wheel travels during a full spin in place: 60.6 * π is about 190.4 mm.
        /// </summary>
        public double WHEEL_AROUND_LENGTH
        {
            get
            {
                return WHEEL_WIDTH * Math.PI;
            }
        }
        /// <summary>
        /// The same full-spin distance in pulses, about 190.4 * 18.32, or 3488. encToXYTH_Diff
        /// divides the wheel count sum by this value to recover the rotation angle.
        /// </summary>
        public double HALFAROUND_ENC_COUNT
        {
            get
            {
                return WHEEL_WIDTH * Math.PI * ENC_MILLI_RATE;
            }
        }
        public double TURN_AROUND_ARC
        {
            get
            {
                return WHEEL_WIDTH * Math.PI;
            }
        }

        /// <summary>
        /// Drawing area size in mm; the display properties scale it by CANVAS_SHOW_SIZE_RATE,
        /// giving 750 by 600 for the values here.
        /// </summary>
        public static double CANVAS_WIDTH_MM = 250;
        public static double CANVAS_HEIGHT_MM = 200;
        public static double CANVAS_SHOW_SIZE_RATE = 3.0;

        public double displayCanvasWidth
        {
            get
            {
                return CANVAS_WIDTH_MM * CANVAS_SHOW_SIZE_RATE;
            }
        }
        public double displayCanvasHeight
        {
            get
            {
                return CANVAS_HEIGHT_MM * CANVAS_SHOW_SIZE_RATE;
            }
        }
        /// <summary>
        /// Actual pixel size of mainCanvas, filled in by the constructor's Loaded-priority
        /// callback. While it is 0, MouseMove treats any point with positive X or Y as out of
        /// field.
        /// </summary>
        private double CANVAS_WIDTH = 0;
        private double CANVAS_HEIGHT = 0;

        /// <summary>
        /// Scale between canvas pixels and drawing units; getDrawCoodinate divides pixel positions
        /// by twice this value.
        /// </summary>
        public static double DRAW_RATE = 1;

        /// <summary>
        /// Minimum pixel distance between recorded stroke points; the setter keeps it at 1 or more.
        /// </summary>
        public int _DRAW_POINT_LEN = 12;
        public int DRAW_POINT_LEN
        {
            get
            {
                return _DRAW_POINT_LEN;
            }
            set
            {
                this._DRAW_POINT_LEN = value;
                if (this._DRAW_POINT_LEN < 1)
                {
                    this._DRAW_POINT_LEN = 1;
                }
                NotifyPropertyChanged("DRAW_POINT_LEN");
            }
        }

        /// <summary>
        /// Static initializers run in source order, so DRAW_RATE is already 1 here and the grid
        /// cell is 10 pixels.
        /// </summary>
        public static double GRID_SIZE = 10.0 * DRAW_RATE;
        /// <summary>
        /// Robot speed sent in the M command and used to divide totalRunLength for the time
        /// estimate. The setter clamps it to the range 16..SENDBUFF_MAXLENGTH (64).
        /// </summary>
        private int _speed = 60;
        public int spd
        {
            get
            {
                return this._speed;
            }
            set
            {
                this._speed = value;
                if(this._speed > SENDBUFF_MAXLENGTH)
                {
                    this._speed = SENDBUFF_MAXLENGTH;
                } else if(this._speed < 16)
                {
                    this._speed = 16;
                }
                NotifyPropertyChanged("spd");
            }
        }

        /// <summary>
        /// The enable flags, button text and progress visibility are computed from this value, so
        /// the setter raises a change notification for each of them.
        /// </summary>
        private bool _isSending;
        public bool isSending
        {
            get
            {
                return this._isSending;
            }
            set
            {
                this._isSending = value;
                this.NotifyPropertyChanged("enableUndo");
                this.NotifyPropertyChanged("enableRedo");
                this.NotifyPropertyChanged("enableCtrl");
                this.NotifyPropertyChanged("isProcessing");
                this.NotifyPropertyChanged("sendButtonText");
            }
        }
        public bool enableCtrl
        {
            get
            {
                return !this.isSending;
            }
        }

        private bool _isDrawing;
        public bool isDrawing
        {
            get
            {
                return this._isDrawing;
            }
            set
            {
                this._isDrawing = value;
                this.NotifyPropertyChanged("isDrawing");
            }
        }

        /// <summary>
        /// The last point recorded into the current stroke; nowPoint is the live mouse position
        /// used for the preview.
        /// </summary>
        private Point lastPoint
        {
            get;
            set;
        }

        private Point nowPoint
        {
            get;
            set;
        }

        /// <summary>
        /// All strokes in the order they were drawn; the last undoIndex entries are hidden.
        /// sendCmmandBuffer holds single commands, each ending in 'L' except the final "Q".
        /// </summary>
        private List<DrawLineClass> drawLines = new List<DrawLineClass>();
        private List<string> sendCmmandBuffer = new List<string>();

        /// <summary>
        /// The stroke being drawn; null when no mouse drag is in progress.
        /// </summary>
        private DrawLineClass nowDrawingLine
        {
            get;
            set;
        }
        /// <summary>
        /// Builds a new list of the first Count - undoIndex strokes each time it is read. For
        /// example, 5 strokes with undoIndex 2 give the first 3.
        /// </summary>
        private List<DrawLineClass> displayedLines
        {
            get
            {
                List<DrawLineClass> line = new List<DrawLineClass>();
                for (int i = 0; i < (this.drawLines.Count - this.undoIndex); i++)
                {
                    line.Add(this.drawLines[i]);
                }
                return line;
            }
        }


        /// <summary>
        /// Limit on characters per serial line in flushSencCmd, which flushes once adding the next
        /// command would reach 62, leaving room for the 2-character prefix.
        /// </summary>
        private const int SENDBUFF_MAXLENGTH = 64;
        /// <summary>
        /// Delay in ms between reads while waiting for the robot's acknowledgement.
        /// </summary>
        private const int THREAD_INTERVAL = 33;
        /// <summary>
        /// Text the robot must return in reply to "T" commands before a send proceeds.
        /// </summary>
        private const string FIRM_TCMD_MES = "This is Nanorover. Made by Lorvoto Co., Ltd.";
        /// <summary>
        /// Rounds to 12 decimals before taking the sign, so floating residue such as 1e-15 counts
        /// as zero when comparing angles and lengths.
        /// </summary>
        private class MyMath
        {
            public static int Sign(double f)
            {
                return Math.Sign(Math.Round(f, 12));
            }
        }
        /// <summary>
        /// Simulated robot pose in drawing mm and radians. After encToXYTH_Diff, diff holds the
        /// predicted new pose; after waitUntilEndDrivePoint, it holds the remaining error to the
        /// target. Clone copies diff too, so a trial move leaves the caller's pose untouched.
        /// </summary>
        private class GLOBALPOSITION
        {
            private double x;
            private double y;
            private double dir;
            public double X
            {
                get
                {
                    return x;
                }
                set
                {
                    x = value;
                }
            }
            public double Y
            {
                get
                {
                    return y;
                }
                set
                {
                    y = value;
                }
            }
            public double Dir
            {
                get
                {
                    return dir;
                }
                set
                {
                    dir = value;
                }
            }
            public GLOBALPOSITION Clone()
            {
                return new GLOBALPOSITION()
                {
                    x = this.x,
                    y = this.y,
                    dir = this.dir,
                    diff = this.diff.Clone()
                };
            }
            public DIFF diff = new DIFF();
        }
        private class DIFF
        {
            public double x;
            public double y;
            public double th;
            public DIFF Clone()
            {
                return new DIFF()
                {
                    x = this.x,
                    y = this.y,
                    th = this.th
                };
            }
        }
        /// <summary>
        /// Places the window at the screen's top-left corner. ActualWidth and ActualHeight are 0
        /// until layout has run, so the canvas size is read in a callback queued at Loaded
        /// priority. DataContext is the window itself so the XAML binds to these properties.
        /// </summary>
        public MainWindow()
        {
            Left = 0.0;
            Top = 0.0;

            InitializeComponent();

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.CANVAS_HEIGHT = this.mainCanvas.ActualHeight;
                this.CANVAS_WIDTH = this.mainCanvas.ActualWidth;
            }), DispatcherPriority.Loaded);
            this.DataContext = this;
            this.updateGraph();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private bool isOutOfField
        {
            get;
            set;
        }
        /// <summary>
        /// Starts a new stroke at the press point. Capturing the mouse keeps move and release
        /// events arriving even when the pointer leaves the canvas.
        /// </summary>
        private void mainCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.lastPoint = Mouse.GetPosition(this.mainCanvas);
            this.nowPoint = Mouse.GetPosition(this.mainCanvas);
            this.nowDrawingLine = new DrawLineClass();
            this.nowDrawingLine.pointList.Add(this.lastPoint);
            this.isDrawing = true;
            this.isOutOfField = false;

            Mouse.Capture(this.mainCanvas);
            this.updateGraph();
        }
        /// <summary>
        /// nowDrawingLine is null when the press did not start on the canvas, so the release is
        /// ignored.
        /// </summary>
        private void mainCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.nowDrawingLine == null)
            {
                return;
            }
            this.lastPoint = Mouse.GetPosition(this.mainCanvas);

            // Compares the release point with the stroke's first point. A click without movement,
            // or a stroke that ends exactly where it began, has zero length and is discarded.
            Vector direction = nowDrawingLine.pointList[0] - this.lastPoint;
            
            if (MyMath.Sign(Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y)) != 0)
            {

                // Drawing a new stroke after undoing drops the undone strokes, which ends redo.
                // For example, with 5 strokes and undoIndex 2, RemoveRange(3, 2) leaves 3.
                if (this.undoIndex > 0)
                {
                    this.drawLines.RemoveRange(this.drawLines.Count - this.undoIndex, this.undoIndex);
                    this.undoIndex = 0;
                }
                // The release point is kept even when it is closer than DRAW_POINT_LEN to the last
                // recorded point, so the stroke ends exactly where the button was released.
                nowDrawingLine.pointList.Add(this.lastPoint);
                // Thinning happens before the stroke is stored, so makePath later caches the
                // reduced point list.
                this.ommitPathCheck(this.nowDrawingLine);
                drawLines.Add(this.nowDrawingLine);
                // The undoIndex setter is not called when undoIndex was already 0, so the enable
                // flags are notified here after drawLines.Count changes.
                this.NotifyPropertyChanged("enableUndo");
                this.NotifyPropertyChanged("enableRedo");
            }

            this.isDrawing = false;
            this.nowDrawingLine = null;
            Mouse.Capture(null);
            this.updateGraph();
        }
        private void mainCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDrawing)
            {
                this.nowPoint = Mouse.GetPosition(this.mainCanvas);

                Vector direction = this.lastPoint - this.nowPoint;
                // Points outside the canvas are not recorded, but the preview still follows the
                // mouse.
                this.isOutOfField = (this.nowPoint.X < 0 || this.nowPoint.Y < 0 || this.nowPoint.X > this.CANVAS_WIDTH || this.nowPoint.Y > this.CANVAS_HEIGHT);
                if (!this.isOutOfField)
                {
                    // A point is recorded only when it is at least DRAW_POINT_LEN pixels from the
                    // last recorded one; with 12, a 7-pixel move only updates the preview.
                    if (Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y) >= this.DRAW_POINT_LEN)
                    {
                        this.lastPoint = this.nowPoint;
                        this.nowDrawingLine.pointList.Add(this.lastPoint);
                    }
                }
                this.updateGraph();
            }
        }
        /// <summary>
        /// Rebuilds all canvas content on every call: a tiled dotted background, the major grid,
        /// and one path holding every shown stroke plus the stroke in progress.
        /// </summary>
        public void updateGraph()
        {
            this.mainCanvas.Children.Clear();

            // One tile draws only the bottom and right edges of a GRID_SIZE cell, so tiling it
            // produces the dotted minor grid.
            GeometryDrawing lb = new GeometryDrawing();
            LineGeometry small_x = new LineGeometry(new Point(0, GRID_SIZE), new Point(GRID_SIZE, GRID_SIZE));
            LineGeometry small_y = new LineGeometry(new Point(GRID_SIZE, 0), new Point(GRID_SIZE, GRID_SIZE));
            GeometryGroup mg = new GeometryGroup();
            mg.Children.Add(small_x);
            mg.Children.Add(small_y);

            lb.Geometry = mg;
            lb.Pen = new System.Windows.Media.Pen(Brushes.LightBlue, 1);
            lb.Pen.DashStyle = DashStyles.Dot;
            lb.Brush = Brushes.White;
            DrawingBrush smb = new DrawingBrush(lb);
            smb.Viewport = new Rect(new Point(), new Size(GRID_SIZE, GRID_SIZE));
            smb.TileMode = TileMode.Tile;
            smb.ViewportUnits = BrushMappingMode.Absolute;

            Rectangle rec = new Rectangle();
            rec.Width = this.mainCanvas.Width;
            rec.Height = this.mainCanvas.Height;
            rec.Stroke = Brushes.Black;
            rec.StrokeThickness = 1;
            rec.Fill = smb;

            this.mainCanvas.Background = smb;

            PathFigureCollection fc = new PathFigureCollection();

            // Major lines every 5 cells over a 50 by 40 cell area, from 0 to 500 by 50 (11
            // vertical lines) and from 0 to 400 (9 horizontal lines). This 500 by 400 pixel area
            // is the region getDrawCoodinate maps onto 250 by 200 mm.
            for (double i = 0; i <= GRID_SIZE * 50.0; i += GRID_SIZE * 5.0)
            {
                PathFigure fig = new PathFigure();
                fig.Segments = new PathSegmentCollection();
                fig.StartPoint = new Point(i, 0);
                LineSegment seg = new LineSegment(new Point(i, GRID_SIZE * 40.0), true);
                fig.Segments.Add(seg);
                fc.Add(fig);
            }
            for (double i = 0; i <= GRID_SIZE * 40.0; i += GRID_SIZE * 5.0)
            {
                PathFigure fig = new PathFigure();
                fig.Segments = new PathSegmentCollection();
                fig.StartPoint = new Point(0, i);
                LineSegment seg = new LineSegment(new Point(GRID_SIZE * 50.0, i), true);
                fig.Segments.Add(seg);
                fc.Add(fig);
            }

            var gridLine = new PathGeometry();
            gridLine.Figures = fc;
            // Freezing makes the geometry read-only, which lets WPF skip change tracking on it.
            gridLine.Freeze();

            var gridPath = new System.Windows.Shapes.Path();
            gridPath.Stroke = Brushes.Blue;
            gridPath.Opacity = 0.2;
            gridPath.StrokeThickness = 1;
            gridPath.Data = gridLine;
            gridPath.Fill = Brushes.Transparent;
            this.mainCanvas.Children.Add(gridPath);

            PathFigureCollection fc2 = new PathFigureCollection();
            // makePath reads pointList[1], so strokes with fewer than 2 points are skipped.
            // Passing true caches each stored stroke's figure.
            foreach (DrawLineClass l in this.displayedLines)
            {
                if (l.pointList.Count >= 2)
                {
                    fc2.Add(makePath(l, true));
                }
            }
            // The live mouse point is added only while the preview figure is built and is removed
            // again. The figure is not cached because the stroke is still changing.
            if (this.nowDrawingLine != null)
            {
                this.nowDrawingLine.pointList.Add(nowPoint);
                if (this.nowDrawingLine.pointList.Count >= 2)
                {
                    fc2.Add(makePath(this.nowDrawingLine));
                }
                this.nowDrawingLine.pointList.Remove(nowPoint);

                PathFigure fig = new PathFigure();
                fig.Segments = new PathSegmentCollection();
                fig.StartPoint = this.nowDrawingLine.pointList.Last();
                LineSegment seg = new LineSegment(lastPoint, true);
                fig.Segments.Add(seg);
                fc2.Add(fig);
            }
            var myLine = new PathGeometry();
            myLine.Figures = fc2;
            myLine.Freeze();

            var linePath = new System.Windows.Shapes.Path();
            linePath.Stroke = Brushes.Black;
            linePath.StrokeThickness = 1;
            linePath.Data = myLine;
            linePath.Fill = Brushes.Transparent;
            this.mainCanvas.Children.Add(linePath);

            mainCanvas.ClipToBounds = true;
        }
        /// <summary>
        /// Removes interior points on straight runs. A point i - 1 is dropped when the heading into
        /// it equals both the heading into i - 2 and the heading out of it. For example, (0,0),
        /// (1,0), (2,0), (3,0) loses (2,0). RemoveAll matches by value, so every point equal to a
        /// listed one is removed.
        /// </summary>
        public void ommitPathCheck(DrawLineClass l)
        {
            List<Point> ommitPointList = new List<Point>();
            int len = l.pointList.Count;
            bool flag = false;
            // NaN marks that no previous point or heading exists yet; the first two points only
            // set these values.
            double prex = double.NaN;
            double prey = double.NaN;
            double preTh = double.NaN;

            for (int i = 0; i < len; i++)
            {
                var p = l.pointList[i];
                if (!double.IsNaN(prex) && !double.IsNaN(prey))
                {
                    var th = Math.Atan2(p.Y - prey, p.X - prex);
                    if (!double.IsNaN(preTh)) {
                        if(MyMath.Sign(th - preTh) == 0)
                        {
                            // flag is true when the previous heading comparison was also equal;
                            // only a second equal comparison in a row drops a point.
                            if (flag)
                            {
                                ommitPointList.Add(l.pointList[i - 1]);
                            }
                            flag = true;
                        } else
                        {
                            flag = false;
                        }
                    }
                    preTh = th;
                }
                prex = p.X;
                prey = p.Y;
            }
            l.pointList.RemoveAll(s => ommitPointList.Contains(s));
        }
        /// <summary>
        /// Returns any cached figure first, whatever isCache is. Otherwise it walks the points:
        /// when the heading is unchanged or changes by more than 90°, it adds a straight segment;
        /// otherwise it adds a circular arc. Indices of the sharp turns are collected in disCon.
        /// </summary>
        public PathFigure makePath(DrawLineClass l, bool isCache = false)
        {
            if (l.myPathFigure != null)
            {
                return l.myPathFigure;
            }
            else
            {
                PathFigure fig = new PathFigure();
                fig.Segments = new PathSegmentCollection();
                List<int> disCon = new List<int>();
                // Starting prevDir at the first chord's heading makes the first segment's
                // difference zero, so it is always a straight line.
                double prevDir = Math.Atan2(l.pointList[1].Y - l.pointList[0].Y, l.pointList[1].X - l.pointList[0].X);
                double prevx = l.pointList[0].X;
                double prevy = l.pointList[0].Y;
                bool isOnce = true;
                int cnt = 0;
                foreach (var p in l.pointList)
                {
                    if (isOnce)
                    {
                        fig.StartPoint = p;
                        isOnce = false;
                        cnt++;
                        continue;
                    }
                    double tgDir = Math.Atan2((p.Y - prevy), (p.X - prevx));
                    double diffTg = tgDir - prevDir;
                    // The difference is not wrapped, so a heading going from 170° to -170° counts
                    // as a 340° change. That falls into the straight-segment branch and is
                    // recorded as a sharp turn.
                    if (MyMath.Sign(diffTg) == 0 || Math.Abs(tgDir - prevDir) > Math.PI / 2)
                    {
                        LineSegment seg = new LineSegment(p, true);
                        fig.Segments.Add(seg);
                        if (Math.Abs(tgDir - prevDir) > Math.PI / 2)
                        {
                            disCon.Add(cnt);
                        }
                    }
                    else
                    {
                        // radius is the chord length. For a chord of 10 and a heading change of
                        // π/4, med = 0.707 * 5 / 0.707 = 5, and sizx = (100 + 25) / 10 = 12.5 for
                        // both arc radii.
                        double radius = Math.Sqrt(Math.Pow(p.X - prevx, 2) + Math.Pow(p.Y - prevy, 2));
                        double med = Math.Cos(diffTg) * (radius * (0.5) / Math.Sin(diffTg));
                        double sizx = (radius * radius + med * med) / (radius);

                        ArcSegment seg = new ArcSegment(p, new Size(sizx, sizx), diffTg, false, diffTg > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true);
                        fig.Segments.Add(seg);
                    }

                    // The next comparison is made against this chord's own heading.
                    prevDir = Math.Atan2(p.Y - prevy, p.X - prevx);
                    prevx = p.X;
                    prevy = p.Y;
                    cnt++;
                }
                // Only stored strokes are cached; the live preview passes false so each mouse move
                // rebuilds its figure.
                if (isCache)
                {
                    l.myPathFigure = fig;
                    l.disContinuePointList = disCon;
                }
                return fig;
            }
        }
        /// <summary>
        /// Drops every stroke and the stroke in progress. The undoIndex setter refreshes the enable
        /// flags.
        /// </summary>
        private void clear()
        {
            this.nowDrawingLine = null;
            this.drawLines.Clear();
            this.undoIndex = 0;
            this.updateGraph();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            clear();
        }
        /// <summary>
        /// Running total in mm of the farther-travelling wheel over all queued moves; send divides
        /// it by spd to estimate the drawing time.
        /// </summary>
        double totalRunLength { get; set; }

        /// <summary>
        /// Signed angle from vec1 to vec2 in [-π, π]: the size comes from acos of the normalized
        /// dot product and the sign from the cross product. For (1,0) to (0,1) it gives +π/2. A
        /// zero-length vector makes acos NaN, which is returned as 0.
        /// </summary>
        private double getTheteFromDotAndCross(Point vec1, Point vec2)
        {
            double len1 = Math.Sqrt(vec1.X * vec1.X + vec1.Y * vec1.Y);
            double len2 = Math.Sqrt(vec2.X * vec2.X + vec2.Y * vec2.Y);

            Point vec1_norm = new Point(vec1.X / len1, vec1.Y / len1);
            Point vec2_norm = new Point(vec2.X / len2, vec2.Y / len2);

            double st = Math.Acos(vec1_norm.X * vec2_norm.X + vec1_norm.Y * vec2_norm.Y);
            if (double.IsNaN(st))
                st = 0;
            else if (MyMath.Sign(vec1_norm.X * vec2_norm.Y - vec1_norm.Y * vec2_norm.X) < 0)
                st = -st;
            return st;
        }
        /// <summary>
        /// Converts a move of len mm combined with a heading change of tgDir radians into target
        /// counts for the left and right wheels; the right count has its sign flipped. Straight:
        /// len 10 gives about +183 and -183. Spin: len 0 and tgDir π/2 gives og 0.25, an offset of
        /// 47.6 mm, and about -872 on both wheels.
        /// </summary>
        private void lenDirToEncLR(double len, double tgDir, out int encL, out int encR)
        {
            double[] tgCnt = new double[2];
            if (MyMath.Sign(tgDir) == 0)
            {
                tgCnt[0] = (len) * ENC_MILLI_RATE;
                tgCnt[1] = (-len) * ENC_MILLI_RATE;
            }
            else
            {
                var og = tgDir / (2 * Math.PI);
                tgCnt[0] = (len - og * WHEEL_AROUND_LENGTH) * ENC_MILLI_RATE;
                tgCnt[1] = (-1* (len + og * WHEEL_AROUND_LENGTH)) * ENC_MILLI_RATE;
            }
            // Rounding away from zero keeps half-pulse values symmetric between forward and
            // backward moves.
            encL = (int)Math.Round(tgCnt[0], MidpointRounding.AwayFromZero);
            encR = (int)Math.Round(tgCnt[1], MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Predicts the pose after the given counts and writes it into gpos.diff, leaving X, Y and
        /// Dir unchanged. For the spin example, -(-872 - 872) / 3488 * π gives π/2. (encL - encR) /
        /// 2 is integer division, so an odd difference loses half a pulse before it is scaled to
        /// mm.
        /// </summary>
        private void encToXYTH_Diff(int encL, int encR, ref GLOBALPOSITION gpos)
        {
            double gx = gpos.X;
            double gy = gpos.Y;
            double theta = gpos.Dir;

            double og = -(encL + encR) / HALFAROUND_ENC_COUNT * Math.PI;  //rad
            double len = (encL - encR) / 2 * MILLI_ENC_RATE; //mm
            double rad = 0;

            // Turning radius for a combined move, used to place the rotation center.
            if (MyMath.Sign(og) != 0 && MyMath.Sign(len) != 0)
            {
                rad = Math.Abs(len / og);
            }

            if (MyMath.Sign(og) != 0) //curve or rotation
            {
                if (MyMath.Sign(len) != 0) //curve
                {
                    Point temp;
                    Point center;
                    double vector;
                    // The rotation center lies on the side of the wheel with the smaller count.
                    // center is the offset from that rotation center to the robot, temp is the
                    // rotation center itself, and the new position is temp plus the offset rotated
                    // by og.
                    if (Math.Abs(encL) > Math.Abs(encR))
                    {
                        vector = theta - Math.PI / 2;
                    }
                    else
                    {
                        vector = theta + Math.PI / 2;
                    }
                    center = new Point(-Math.Cos(vector) * rad, -Math.Sin(vector) * rad);
                    temp = new Point(-center.X + gx, -center.Y + gy);

                    double xc = center.X * Math.Cos(og) - center.Y * Math.Sin(og);
                    double yc = center.X * Math.Sin(og) + center.Y * Math.Cos(og);

                    gx = temp.X + xc;
                    gy = temp.Y + yc;

                }
                // The heading is wrapped by one 2π step only when it passes ±2π, so it stays
                // within about (-2π, 2π) rather than (-π, π].
                theta += og;

                if (theta > Math.PI * 2.0)
                {
                    theta = -Math.PI * 2.0 + theta;
                }
                else if (theta < -Math.PI * 2.0)
                {
                    theta = Math.PI * 2.0 + theta;
                }
            }
            else if (len != 0) //directional
            {
                // Pure translation along the current heading.
                gx = Math.Cos(theta) * len + gx;
                gy = Math.Sin(theta) * len + gy;
            }
            gpos.diff.x = gx;
            gpos.diff.y = gy;
            gpos.diff.th = theta;
        }

        /// <summary>
        /// Queues one wheel move; it does not block. The move is predicted on a clone, the
        /// predicted pose becomes the new X, Y and Dir, and diff becomes the error to (tX, tY) and
        /// to the intended heading. When stepX is given and the position error exceeds it, nothing
        /// is queued, _gpos is unchanged, and false is returned.
        /// </summary>
        private bool waitUntilEndDrivePoint(double len, double tgDir, ref GLOBALPOSITION _gpos, double tX, double tY, double? stepX = null)
        {
            GLOBALPOSITION gpos = _gpos.Clone();
            int encL, encR;
            lenDirToEncLR(len, tgDir, out encL, out encR);
            encToXYTH_Diff(encL, encR, ref gpos);
            // The intended heading is the starting heading plus tgDir. send later reads -diff.th
            // as the heading correction to fold into the next segment.
            double desTheta = gpos.Dir + tgDir;
            if (desTheta > Math.PI * 2.0)
            {
                desTheta = -Math.PI * 2.0 + desTheta;
            }
            else if (desTheta < -Math.PI * 2.0)
            {
                desTheta = Math.PI * 2.0 + desTheta;
            }

            gpos.X = gpos.diff.x;
            gpos.Y = gpos.diff.y;
            gpos.Dir = gpos.diff.th;
            gpos.diff.x = tX - gpos.diff.x;
            gpos.diff.y = tY - gpos.diff.y;
            gpos.diff.th = desTheta - gpos.diff.th;

            double cmdlen = Math.Sqrt(gpos.diff.x * gpos.diff.x + gpos.diff.y * gpos.diff.y);
            if (stepX != null)
            {
                if (cmdlen > stepX)
                {
                    System.Console.WriteLine(cmdlen.ToString());
                    return false;
                }
            }

            // From here the move is accepted, so the caller's pose takes the predicted values.
            _gpos = gpos;

            var cmd = "J";

            // The larger-magnitude wheel count sets the distance added to totalRunLength.
            var max_cnt = Math.Abs(encL) < Math.Abs(encR) ? encR : encL;
            this.totalRunLength += Math.Abs(max_cnt) * this.MILLI_ENC_RATE;

            // Each count is written as four little-endian bytes in two's complement, so -872
            // (0xFFFFFC98) becomes "98FCFFFF", and the full spin command is "J98FCFFFF98FCFFFFL".
            cmd += ((encL >> 0) & 0xff).ToString("X2");
            cmd += ((encL >> 8) & 0xff).ToString("X2");
            cmd += ((encL >> 16) & 0xff).ToString("X2");
            cmd += ((encL >> 24) & 0xff).ToString("X2");

            cmd += ((encR >> 0) & 0xff).ToString("X2");
            cmd += ((encR >> 8) & 0xff).ToString("X2");
            cmd += ((encR >> 16) & 0xff).ToString("X2");
            cmd += ((encR >> 24) & 0xff).ToString("X2");
            cmd += "L";

            if (!string.IsNullOrEmpty(cmd))
            {
                this.setSendCmd(cmd);
            }
            return true;
        }
        /// <summary>
        /// Packs queued commands into serial lines. The first line is prefixed "n " and the rest "a
        /// ". After each write it polls every 33 ms until the reply contains "written" or
        /// "appended", or an abort is requested. With 18-character commands, three make 54
        /// characters; adding a fourth would reach 72, so the three are sent and the fourth starts
        /// the next line.
        /// </summary>
        private void flushSencCmd(SerialPort serialPort)
        {
            string strTotal = "";
            bool isOnce = true;
            this.prog_max = this.sendCmmandBuffer.Count;
            this.prog_value = 0;
            for (int i = 0; i < this.prog_max; i++)
            {
                // The last command is always appended and flushed, even if that takes the line
                // past the limit. With an empty buffer the loop body never runs and nothing is
                // written.
                if (strTotal.Length + this.sendCmmandBuffer[i].Length >= SENDBUFF_MAXLENGTH - 2 || i == this.sendCmmandBuffer.Count - 1)
                {
                    if (i == this.sendCmmandBuffer.Count - 1)
                    {
                        strTotal += this.sendCmmandBuffer[i];
                    }
                    if (isOnce)
                    {
                        strTotal = "n " + strTotal;
                    } else
                    {
                        strTotal = "a " + strTotal;
                    }
                    isOnce = false;
                    try
                    {
                        if (!serialPort.IsOpen)
                        {
                            return;
                        }
                        serialPort.WriteLine(strTotal);

                        string read = "";
                        // This loop ends only on an acknowledgement or an abort.
                        while (true)
                        {
                            Thread.Sleep(THREAD_INTERVAL);
                            string tmp_read = serialPort.ReadExisting();
                            read += tmp_read;
                            if (read.IndexOf("written") >= 0 || read.IndexOf("appended") >= 0 || drawAbortCheck())
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine(e.Message);
                        // Rethrown so send's handler shows the error; the buffer is then left as
                        // it was.
                        throw;
                    }
                    // An abort during the wait is turned into an exception, which stops the send
                    // and reaches the message box in send.
                    if (drawAbortCheck())
                    {
                        throw new Exception("書き込みを中断しました。");
                    }

                    // The command that triggered the flush starts the next line, so no command is
                    // lost between chunks.
                    strTotal = String.Copy(this.sendCmmandBuffer[i]);
                }
                else
                {
                    strTotal += this.sendCmmandBuffer[i];
                }
                this.prog_value = i;
            }
            sendCmmandBuffer = new List<string>();
        }
        /// <summary>
        /// Splits a concatenated command string at each 'L', drops empty pieces, and queues each
        /// piece with its 'L' restored; a bare "Q" is queued without one. The hex digits used in
        /// commands (0-9, A-F) never contain 'L', so the split does not cut inside a value. Once an
        /// abort is flagged, nothing more is queued.
        /// </summary>
        private void setSendCmd(string cmd)
        {
            string[] cmdArray = cmd.Split(new char[] { 'L' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string c in cmdArray)
            {
                if (drawAbortCheck())
                {
                    return;
                }
                else if (c.Length > 0)
                {
                    string tmp = String.Copy(c);
                    if (tmp != "Q")
                    {
                        tmp += "L";
                    }
                    this.sendCmmandBuffer.Add(tmp);
                }
            }
        }
        /// <summary>
        /// Starts a new buffer and queues "SC800L", "PUL" and the M command, which carries accel
        /// and spd as two little-endian bytes each. With the defaults this gives "M00103C00L". It
        /// must run before any move is queued, because it replaces the buffer.
        /// </summary>
        private void setInitCommand()
        {
            string cmd = "SC800";

            cmd += "L";
            cmd += "P";
            cmd += "U";
            cmd += "L";

            cmd += "M";
            cmd += ((accel >> 0) & 0xff).ToString("X2");
            cmd += ((accel >> 8) & 0xff).ToString("X2");
            cmd += ((spd >> 0) & 0xff).ToString("X2");
            cmd += ((spd >> 8) & 0xff).ToString("X2");
            cmd += "L";

            sendCmmandBuffer = new List<string>();

            this.setSendCmd(cmd);
        }
        /// <summary>
        /// Queues three commands, the last being "Q" with no terminator. send queues it after the
        /// return move and before flushing.
        /// </summary>
        private void setEndCommand()
        {
            string cmd = "";
            cmd += "I";
            cmd += "F";
            cmd += "F";
            cmd += "0";
            cmd += "A";
            cmd += "0";
            cmd += "A";
            cmd += "0";
            cmd += "A";
            cmd += "L";
            cmd += "S";
            cmd += "C";
            cmd += "8";
            cmd += "0";
            cmd += "0";
            cmd += "L";
            cmd += "Q";

            this.setSendCmd(cmd);
        }
        /// <summary>
        /// Queues a pen command ("PUL" or "PDL") and then two LED commands, with FF and 00
        /// prefixes, that carry the same RGB hex. For DarkGray (169,169,169) the colour part is
        /// "A9A9A9".
        /// </summary>
        private void setPenUDCommand(bool isUP, byte r, byte g, byte b, bool isLED = true)
        {
            string cmd = "";
            cmd += "P";
            if (isUP)
            {
                cmd += "U";
            }
            else
            {
                cmd += "D";
            }
            cmd += "L";
            cmd += "I";
            cmd += "F";
            cmd += "F";
            cmd += r.ToString("X2");
            cmd += g.ToString("X2");
            cmd += b.ToString("X2");
            cmd += "L";
            cmd += "I";
            cmd += "0";
            cmd += "0";
            cmd += r.ToString("X2");
            cmd += g.ToString("X2");
            cmd += b.ToString("X2");
            cmd += "L";
            this.setSendCmd(cmd);
        }

        /// <summary>
        /// Set on the UI thread through abortDrawingTask and read on the sending task. send clears
        /// it at the start of each run.
        /// </summary>
        private bool _abortDrawingFlag
        {
            get;
            set;
        }
        public void abortDrawingTask()
        {
            this._abortDrawingFlag = true;
        }

        private bool drawAbortCheck()
        {
            if (this._abortDrawingFlag)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Distance between two points, in the points' own units.
        /// </summary>
        private static double hypot(Point sp, Point ep)
        {
            var dx = sp.X - ep.X;
            var dy = sp.Y - ep.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double atan(Point sp, Point ep)
        {
            var dx = sp.X - ep.X;
            return Math.Atan2(sp.Y-ep.Y, dx);
        }

        /// <summary>
        /// Runs on the UI thread until the await. isSending disables editing and turns the button
        /// into Stop, and the planning and serial work run on a pool thread. The pose starts at
        /// (0,0), which is the canvas center in drawing coordinates, with heading 0 along +X.
        /// </summary>
        private async void send()
        {
            this._abortDrawingFlag = false;
            this.totalRunLength = 0;
            this.isSending = true;
            double? drawSec = null;
            await Task.Run(() =>
            {
                GLOBALPOSITION gpos = new GLOBALPOSITION();
                gpos.X = 0;
                gpos.Y = 0;
                gpos.Dir = 0;

                SerialPort back_serialPort = null;
                try
                {
                    setInitCommand();

                    // Each stroke starts pen-up: turn toward its first point, drive there
                    // (possibly backward), turn toward the second point, lower the pen. Each
                    // segment is then driven as an arc or straight line.
                    foreach (DrawLineClass l in this.displayedLines)
                    {
                        bool isReserve = true;
                        Point bfPos = new Point(gpos.X, gpos.Y);
                        int lnCnt = l.pointList.Count;

                        setPenUDCommand(true, 0, 0, 0);

                        for (int k = 0; k < lnCnt - 1; k++)
                        {
                            int nx_k = k + 1;
                            Point bfp = getDrawCoodinate(l.pointList[k]);
                            Point nxp = getDrawCoodinate(l.pointList[nx_k]);
                            if (isReserve)
                            {
                                bool isBackward = false;
                                double tgX = bfp.X;
                                double nextX = nxp.X;
                                double tgY = bfp.Y;
                                double nextY = nxp.Y;
                                bfPos = new Point(gpos.X, gpos.Y);
                                // % keeps the dividend's sign, so the result lies in (-2π, 2π),
                                // and the branch below folds it into [-π, π]. For example, 270°
                                // becomes -90°.
                                double diff_th = (Math.Atan2(tgY - gpos.Y, tgX - gpos.X) - gpos.Dir) % (Math.PI * 2);
                                if (Math.Abs(diff_th) > Math.PI)
                                {
                                    if (diff_th < 0)
                                    {
                                        diff_th = Math.PI * 2 + diff_th;
                                    }
                                    else
                                    {
                                        diff_th = diff_th - Math.PI * 2;
                                    }
                                }
                                // A target 90° or more off the heading is reached by turning less
                                // and reversing. For example, 150° becomes -30° with a negative
                                // drive length.
                                if (Math.Abs(diff_th) >= Math.PI / 2)
                                {
                                    isBackward = true;
                                    if (MyMath.Sign(diff_th) > 0)
                                    {
                                        diff_th -= Math.PI;
                                    }
                                    else
                                    {
                                        diff_th += Math.PI;
                                    }

                                }
                                // A length of 0 with the current position as target makes this a
                                // spin in place.
                                waitUntilEndDrivePoint(0, diff_th, ref gpos, gpos.X, gpos.Y);
                                double tgLen = hypot(new Point(gpos.X, gpos.Y), new Point(tgX, tgY));
                                if (isBackward)
                                {
                                    tgLen = -tgLen;
                                }
                                waitUntilEndDrivePoint(tgLen, 0, ref gpos, tgX, tgY);
                                tgX = nextX;
                                tgY = nextY;
                                Point vector = new Point(tgX - gpos.X, tgY - gpos.Y);
                                diff_th = (Math.Atan2(vector.Y, vector.X) - gpos.Dir) % (Math.PI * 2);
                                if (Math.Abs(diff_th) > Math.PI)
                                {
                                    if (diff_th < 0)
                                    {
                                        diff_th = Math.PI * 2 + diff_th;
                                    }
                                    else
                                    {
                                        diff_th = diff_th - Math.PI * 2;
                                    }
                                }
                                double deltd_th = 0;

                                waitUntilEndDrivePoint(0, diff_th + deltd_th, ref gpos, gpos.X, gpos.Y);

                                gpos.Dir = gpos.Dir - deltd_th;

                                // bfPos equals the current pose here, so the first segment's
                                // vecCur has zero length and getTheteFromDotAndCross returns 0 for
                                // it.
                                bfPos.X = gpos.X;
                                bfPos.Y = gpos.Y;


                                if (isReserve)
                                {
                                    setPenUDCommand(false, MainWindow.writingCol.R, MainWindow.writingCol.G, MainWindow.writingCol.B);
                                }
                                isReserve = false;
                            }
                            Point desPos = new Point(nxp.X, nxp.Y);
                            // Starts from the heading error left by the previous move, so each
                            // segment corrects the drift predicted for the last one.
                            double delta_th = -gpos.diff.th;
                            Point vecCur = new Point(gpos.X - bfPos.X, gpos.Y - bfPos.Y);
                            Point vecDes = new Point(desPos.X - gpos.X, desPos.Y - gpos.Y);
                            double th = getTheteFromDotAndCross(vecCur, vecDes);

                            // When another point follows, the turn is the average of the turn into
                            // this segment and the turn out of it, so the robot arrives pointing
                            // between the two; the last segment uses the turn into it alone.
                            if (k + 2 < lnCnt)
                            {
                                Point nnp = getDrawCoodinate(l.pointList[nx_k + 1]);
                                Point vecNext = new Point(nnp.X - nxp.X, nnp.Y - nxp.Y);
                                var diff_th = getTheteFromDotAndCross(vecDes, vecNext);
                                delta_th += (th + diff_th) / 2;
                            }
                            else
                            {
                                delta_th += th;
                            }

                            bfPos.X = gpos.X;
                            bfPos.Y = gpos.Y;

                            double len = hypot(new Point(gpos.X, gpos.Y), desPos);
                            double tgDir = delta_th;
                            // Positive when the planned turn exceeds half a circle.
                            int th_round = MyMath.Sign(Math.Abs(tgDir) - Math.PI);


                            if (MyMath.Sign(delta_th) == 0)
                            {
                                waitUntilEndDrivePoint(len, tgDir, ref gpos, desPos.X, desPos.Y);
                            }
                            else
                            {
                                // A turn above π is replaced by its positive complement; for
                                // example, 200° becomes 160°.
                                if (th_round > 0)
                                {
                                    tgDir = Math.PI * 2 - Math.Abs(tgDir);
                                }
                                // This expression reduces to the absolute value of len.
                                var r1 = Math.Abs(len / tgDir * tgDir);
                                var tgDir_ = (tgDir) % (Math.PI * 2);
                                // If the arc would end more than REWRITE_DIFF_TH mm from the
                                // point, nothing is queued. The fallback instead turns in place
                                // toward the point and drives straight to it.
                                if (!waitUntilEndDrivePoint(r1, tgDir_, ref gpos, desPos.X, desPos.Y, REWRITE_DIFF_TH))
                                {
                                    double diff_th = (Math.Atan2(desPos.Y - gpos.Y, desPos.X - gpos.X) - gpos.Dir) % (Math.PI * 2);
                                    if (Math.Abs(diff_th) > Math.PI)
                                    {
                                        if (diff_th < 0)
                                        {
                                            diff_th = Math.PI * 2 + diff_th;
                                        }
                                        else
                                        {
                                            diff_th = diff_th - Math.PI * 2;
                                        }
                                    }

                                    // A corrective turn above ONCE_PENUP_DIR degrees is made with
                                    // the pen up, so pivoting in place does not leave a mark; the
                                    // pen is lowered again afterwards.
                                    if (Math.Abs(diff_th) / Math.PI * 180 > ONCE_PENUP_DIR)
                                    {
                                        setPenUDCommand(true, writingCol.R, writingCol.G, writingCol.B);
                                        waitUntilEndDrivePoint(0, diff_th, ref gpos, gpos.X, gpos.Y);
                                        setPenUDCommand(false, writingCol.R, writingCol.G, writingCol.B);
                                    } else
                                    {
                                        waitUntilEndDrivePoint(0, diff_th, ref gpos, gpos.X, gpos.Y);
                                    }

                                    var hyp = hypot(new Point(gpos.X, gpos.Y), desPos);
                                    waitUntilEndDrivePoint(hyp, 0, ref gpos, desPos.X, desPos.Y);
                                }
                            }
                        }
                        // After an abort, the remaining queuing calls add nothing because
                        // setSendCmd returns at once. The abort then surfaces as an exception in
                        // the handshake or in flushSencCmd.
                        if (drawAbortCheck())
                        {
                            break;
                        }
                    }
                    setPenUDCommand(true, 0, 0, 0);

                    // The parking point depends on the quadrant of the final pose. For example, a
                    // pose at (-30,-20) uses pixel (0,200), which getDrawCoodinate maps to (-125,
                    // 0).
                    Point returnPos = getDrawCoodinate(new Point(0, 0));
                    if (gpos.X < 0 && gpos.Y < 0)
                    {
                        returnPos = getDrawCoodinate(new Point(0, CANVAS_HEIGHT_MM * DRAW_RATE));
                    }
                    else if (gpos.X > 0 && gpos.Y < 0)
                    {
                        returnPos = getDrawCoodinate(new Point(CANVAS_WIDTH_MM * DRAW_RATE, CANVAS_HEIGHT_MM * DRAW_RATE));
                    }
                    else if (gpos.X > 0 && gpos.Y > 0)
                    {
                        returnPos = getDrawCoodinate(new Point(CANVAS_WIDTH_MM * DRAW_RATE, 0));
                    }
                    else
                    {
                        returnPos = getDrawCoodinate(new Point(0, 0));
                    }
                    // Same wrap and reverse-if-behind rule as the approach to a stroke's first
                    // point.
                    double desTheta = Math.Atan2(returnPos.Y - gpos.Y, returnPos.X - gpos.X);
                    desTheta = (desTheta - gpos.Dir) % (Math.PI * 2);
                    if (Math.Abs(desTheta) > Math.PI)
                    {
                        if (desTheta < 0)
                        {
                            desTheta = Math.PI * 2 + desTheta;
                        }
                        else
                        {
                            desTheta = desTheta - Math.PI * 2;
                        }
                    }
                    bool isBack = false;
                    double ret_x = returnPos.X;
                    double ret_y = returnPos.Y;
                    if (Math.Abs(desTheta) >= Math.PI / 2)
                    {
                        isBack = true;
                        if (MyMath.Sign(desTheta) > 0)
                        {
                            desTheta -= Math.PI;
                        }
                        else
                        {
                            desTheta += Math.PI;
                        }

                    }
                    waitUntilEndDrivePoint(0, desTheta, ref gpos, gpos.X, gpos.Y);
                    double retLen = hypot(new Point(gpos.X, gpos.Y), new Point(ret_x, ret_y));
                    if (isBack)
                    {
                        retLen = -retLen;
                    }
                    waitUntilEndDrivePoint(retLen, 0, ref gpos, ret_x, ret_y);

                    setEndCommand();

                    // The progress bar has no range during port discovery and the handshake.
                    this.isIndeterminate = true;

                    string portName = "";
                    // The first USB serial port found is used.
                    string[] portNames = this.getSerialPortList();
                    if (portNames.Length > 0)
                    {
                        portName = portNames[0];
                    }
                    else
                    {
                        portName = "";
                    }

                    if (!String.IsNullOrEmpty(portName))
                    {
                        //接続を開始する
                        back_serialPort = new SerialPort();
                        back_serialPort.PortName = portName;
                        back_serialPort.BaudRate = 115200;
                        back_serialPort.DataBits = 8;
                        back_serialPort.Parity = Parity.None;
                        back_serialPort.StopBits = StopBits.One;
                        back_serialPort.Handshake = Handshake.None;
                        // The write timeout is in milliseconds, so 100000 is 100 s. NewLine "\n"
                        // makes WriteLine end each chunk with a line feed.
                        back_serialPort.WriteTimeout = 100000;
                        back_serialPort.NewLine = "\n";
                        System.Console.WriteLine("ロボットに接続します...");
                        back_serialPort.Open();
                        System.Console.WriteLine("ロボットに接続しました。");

                        // ロボットが接続されるまで待つ
                        int sleepTime = 200;
                        // After 200 ms, the handshake runs only if the device has already sent
                        // something. It then sends "T" every 500 ms and collects the replies until
                        // they contain FIRM_TCMD_MES. sleepTime goes 200, 700, …, 5200, so after
                        // 11 misses it reaches 5700 and the send fails.
                        Thread.Sleep(sleepTime);
                        int interval = 500;
                        if (!string.IsNullOrEmpty(back_serialPort.ReadExisting()))
                        {
                            string connectionString = "";
                            while (sleepTime <= 5000 + interval)
                            {
                                Thread.Sleep(interval);
                                string tcmdRet = back_serialPort.ReadExisting();
                                back_serialPort.WriteLine("T");

                                Console.WriteLine("T");

                                if (!string.IsNullOrEmpty(tcmdRet))
                                {
                                    connectionString += tcmdRet;
                                    System.Console.WriteLine(tcmdRet);
                                }
                                if (connectionString.IndexOf(FIRM_TCMD_MES) >= 0)
                                {
                                    break;
                                }
                                else
                                {
                                    sleepTime += interval;
                                }
                                if (drawAbortCheck())
                                {
                                    throw new Exception("書き込みを中断しました。");
                                }
                            }
                            if (sleepTime > 5000 + interval)
                            {
                                throw new Exception("ロボットとの通信を開始できませんでした。");
                            }
                            // Leftover handshake text is discarded so it cannot be mistaken for an
                            // acknowledgement during the flush.
                            Thread.Sleep(interval);
                            back_serialPort.DiscardInBuffer();
                            back_serialPort.DiscardOutBuffer();
                        }
                    }

                    // Switches the bar to the determinate range that flushSencCmd fills in.
                    this.isIndeterminate = false;

                    flushSencCmd(back_serialPort);

                    back_serialPort.Close();

                    // Estimated seconds: mm travelled divided by spd, plus 2 s for each entry in
                    // drawLines. For example, 1200 mm at 60 with 3 strokes gives 20 + 6 = 26 s.
                    drawSec = this.totalRunLength / this.spd;
                    drawSec = drawSec + (this.drawLines.Count * 2);

                    System.Console.WriteLine("約" + drawSec + "秒かかる");

                } catch (Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message, e.GetType().ToString(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                // Closes the port on both the success and the error path.
                if (back_serialPort != null && back_serialPort.IsOpen)
                {
                    back_serialPort.Close();
                }
            });
            // Runs on the UI thread again after the await.
            this.isSending = false;

            // drawSec is set only when the whole try block finished. The text is built from the
            // Minutes and Seconds components, so 90 s reads as 1 minute 30 seconds and hours are
            // not shown.
            if (drawSec != null)
            {
                TimeSpan drawTime = TimeSpan.FromSeconds((double)drawSec);
                String drawTimeText = "";
                if (drawTime.Minutes > 0)
                {
                    drawTimeText += drawTime.Minutes + "分";
                }
                if (drawTime.Seconds > 0)
                {
                    drawTimeText += drawTime.Seconds + "秒";
                }
                System.Windows.MessageBox.Show("書き込みが完了しました。この図形の描画時間は約"+drawTimeText+"です。", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Starts a send when idle; otherwise requests an abort, which the sending task picks up at
        /// its next check.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (!this.isSending)
            {
                this.send();
            }
            else
            {
                this.abortDrawingTask();
            }
        }


        /// <summary>
        /// Converts canvas pixels to mm with the origin at the drawing center and Y pointing up.
        /// With DRAW_RATE 1, pixel (250,200) becomes (0,0) and pixel (0,0) becomes (-125, 100).
        /// </summary>
        private Point getDrawCoodinate(Point p)
        {
            double r = DRAW_RATE * 2;
            return new Point(p.X / r - CANVAS_WIDTH_MM / 2.0, CANVAS_HEIGHT_MM / 2.0 - p.Y / r);
        }

        /// <summary>
        /// Keeps the system port names that appear inside a Plug and Play device name containing
        /// "USB Serial Port (COM"; each device adds at most the first matching name. The order
        /// follows the WMI enumeration.
        /// </summary>
        private string[] getSerialPortList()
        {
            var portNames = SerialPort.GetPortNames();
            List<string> tmpPortNames = new List<string>();
            ManagementClass mng = new ManagementClass("Win32_PnPEntity");
            foreach (ManagementObject obj in mng.GetInstances())
            {
                String deviceName = (string)obj.GetPropertyValue("Name");
                System.Console.WriteLine(deviceName);
                if (!string.IsNullOrEmpty(deviceName) && deviceName.Contains("USB Serial Port (COM"))
                {
                    foreach (var pn in portNames)
                    {
                        if (deviceName.Contains(pn))
                        {
                            tmpPortNames.Add(pn);
                            break;
                        }
                    }
                }
            }
            return tmpPortNames.ToArray();
        }

        /// <summary>
        /// Hides one more stroke; the setter's clamp makes undo with nothing shown leave the value
        /// unchanged.
        /// </summary>
        private void undo()
        {
            this.undoIndex++;
            this.updateGraph();
        }
        /// <summary>
        /// Shows one more undone stroke; at 0 the clamp makes this leave the value unchanged.
        /// </summary>
        private void redo()
        {
            this.undoIndex--;
            this.updateGraph();
        }
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            this.undo();
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            this.redo();
        }

        /// <summary>
        /// File dialog filter: the display text before '|' and the match pattern after it.
        /// </summary>
        private static string FILE_EXT = ".ndp|*.ndp";

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog();
            dialog.FilterIndex = 1;
            dialog.Filter = FILE_EXT;

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Only the shown strokes are saved, so undone strokes are left out of the
                    // file.
                    string json = JsonConvert.SerializeObject(this.displayedLines, Formatting.Indented);
                    StreamWriter sw = new StreamWriter(dialog.FileName, false, System.Text.Encoding.GetEncoding("UTF-8"));
                    sw.Write(json);
                    sw.Close();
                } catch (Exception)
                {
                    System.Windows.MessageBox.Show("ファイルの保存に失敗しました。", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.FilterIndex = 1;
            dialog.Filter = FILE_EXT;

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    StreamReader sr = new StreamReader(dialog.FileName, System.Text.Encoding.GetEncoding("UTF-8"), false);
                    string str = sr.ReadToEnd();
                    sr.Close();
                    // A file containing only JSON null deserializes to null and is reported
                    // through the same error message.
                    List<DrawLineClass> drawLine = JsonConvert.DeserializeObject<List<DrawLineClass>>(str);
                    if (drawLine == null)
                    {
                        throw new JsonException();
                    }
                    this.drawLines = drawLine;
                    // Set through the field, not the property, so no enableUndo or enableRedo
                    // notification is raised at this point.
                    this._undoIndex = 0;
                    this.updateGraph();
                } catch (Exception)
                {
                    System.Windows.MessageBox.Show("ファイルの読み込みに失敗しました。", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

    }
}
