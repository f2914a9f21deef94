/*
 * Shows one file from the project file tree on Android and lets the user mark it, draw on it,
 * share it or download the original. OnInitialize fetches the display version of the file and then
 * picks an image view, an IFC model view (requested as .wexbim) or an external launch. Those
 * visibility changes, like changes to PendingAcquisition, EllipsePoint, PaintOnOff and
 * ActualiseFlag, rebuild the app bar through the PropertyChanged handler set up in the
 * constructor. User commands set Action; when a rendering of the marked area reaches
 * SaveRedPointImage, Action and the Context.Bus subscriptions decide whether it becomes a snag
 * extract, a photo marking, a new or duplicated snag mark, or an e-mail attachment.
 * Context.Bus.PointForNewSnag carries mark requests between this view and the defects tab, and the
 * static GoToTab event switches tabs once a result is published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.Core;
using Torbeno;
using Torbeno.Mobile.Data;
using Windows.Foundation;
using System.Reactive.Linq;
using System.Windows;
using PageFiles.Tree;
using System.IO;
using System.Drawing;
using Android.Graphics;
using Android.Content;
using System.Drawing.Imaging;
using Torbeno.Mobile.Data.Model;
using System.ComponentModel;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.ViewModels.SnagList;
using NorroTor.Model.Drawing;
using Torbeno.Mobile.Networking;
using System.Windows.Input;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class FileTreeImageViewModel : FrameViewModelBase, IDisposable
    {
        /// <summary>
        /// The displayed file. Its Id keys the rotation lookup, the display and original downloads
        /// and the mark filter in ShowMarksForPlan, and its Name sets the title and the attachment
        /// name. The constructor reads Node.Name, so a null node fails at construction.
        /// </summary>
        private FileNode Node;
        /// <summary>
        /// Snag tree metadata. CanAddMark and the filter view read it, and a null value turns
        /// marking off in setButtonsAndMenuItems.
        /// </summary>
        private Tree3Info SnagTree;
        private HomePageInfo HPI;

        /// <summary>
        /// True while paint, mark or duplicate selection is in progress. It is one of the property
        /// names that make the PropertyChanged handler rebuild the app bar.
        /// </summary>
        private bool pendingAcquisition;
        public bool PendingAcquisition
        {
            get
            {
                return pendingAcquisition;
            }
            set
            {
                pendingAcquisition = value;
                NotifyOfPropertyChange(() => PendingAcquisition);
            }
        }

        /// <summary>
        /// Falls back to 0 when no node is set. GetFileIfcInfo passes this value on.
        /// </summary>
        public int NodeId => Node?.Id ?? 0;

        /// <summary>
        /// Position of the marking ellipse drawn by the view. ClearEllipse resets it, and each
        /// change rebuilds the app bar.
        /// </summary>
        private Windows.Foundation.Point ellipsePoint;
        public Windows.Foundation.Point EllipsePoint
        {
            get
            {
                return ellipsePoint;
            }
            set
            {
                ellipsePoint = value;
                NotifyOfPropertyChange(() => EllipsePoint);
            }
        }

        private Windows.Foundation.Size actualImageSize;
        public Windows.Foundation.Size ActualImageSize
        {
            get
            {
                return actualImageSize;
            }
            set
            {
                actualImageSize = value;
                NotifyOfPropertyChange(() => ActualImageSize);
                // Each new image size resets the view to idle through Actualise and, while the
                // marking hint area is visible, redraws the marks. CalcPosition scales stored mark
                // positions against this size, so it must be set before marks are shown.
                Actualise();
            }

        }

        private RenderingInfoExt clickedMark;

        public RenderingInfoExt ClickedMark
        {
            get
            {
                return clickedMark;
            }
            set
            {
                clickedMark = value;
                NotifyOfPropertyChange(() => ClickedMark);
                // The mark is handled on the UI thread of the current top activity.
                // doJumpToSnagForMark sets ClickedMark back to null first, and this null check
                // keeps that reset from scheduling another jump.
                if (ClickedMark != null)
                    Cirrious.CrossCore.Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity.RunOnUiThread(async () => await doJumpToSnagForMark(clickedMark));
            }

        }

        private RenderingInfo newMarkForDuplicate;
        public RenderingInfo NewMarkForDuplicate
        {
            get
            {
                return newMarkForDuplicate;
            }
            set
            {
                newMarkForDuplicate = value;
                NotifyOfPropertyChange(() => NewMarkForDuplicate);
            }

        }
      
        /// <summary>
        /// Handles a tapped mark in one of three ways, depending on Action. In normal viewing it
        /// asks the defects tab to jump to the mark's snag. In DuplicateRecords it switches to
        /// SelectMarkingForDuplicate and confirms at once. If the view is already in
        /// SelectMarkingForDuplicate, nothing happens.
        /// </summary>
        private async Task doJumpToSnagForMark(RenderingInfoExt mark)
        {   
            ClickedMark = null;
            if(Action != ViewAction.DuplicateRecords && Action !=  ViewAction.SelectMarkingForDuplicate)
            {
                // The mark's TreeId serves as both the snag id and the temporary id. The
                // "SetJumpToMark" action tells the defects tab which snag to open.
                Context.Bus.PointForNewSnag = new SnagPinpointResult()
                {
                    CapturedImageInfo = null,
                    FileExtract = null,
                    Renderinginfo = mark,
                    Action = "SetJumpToMark",
                    SnagId = mark.TreeId,
                    SnagTempId = mark.TreeId
                };

                GoToTab(context.Tr("Defects", "Mängel", "Défauts"));
            }
            else if (Action != ViewAction.SelectMarkingForDuplicate)
            {
                // The duplication request carries no rendering info. SaveRedPointImage later sees
                // "SetJumpToMark" with DoDuplicate set and uses NewMarkForDuplicate as the new
                // mark's rendering.
                Action = ViewAction.SelectMarkingForDuplicate;
                Context.Bus.PointForNewSnag = new SnagPinpointResult()
                {
                    CapturedImageInfo = null,
                    FileExtract = null,
                    Renderinginfo = null,
                    Action = "SetJumpToMark",
                    SnagId = mark.TreeId,
                    SnagTempId = mark.TreeId,
                    DoDuplicate = true
                }; ;
                // Runs the same path as the user tapping confirm, so Action becomes Confirm and
                // PendingAcquisition false. That step comes after PointForNewSnag is set so the
                // confirm flow sees the duplication request.
                buttonConfirm.raiseClick();
            }
        }
        /// <summary>
        /// Shown after a file is launched in an external application, offering to relaunch it.
        /// downloadOriginalFile hides it again when a new download starts.
        /// </summary>
        private Visibility _HintAreaVisibility = Visibility.Collapsed;
        public Visibility HintAreaVisibility
        {
            get
            {
                return _HintAreaVisibility;
            }
            set
            {
                _HintAreaVisibility = value;
                NotifyOfPropertyChange(() => HintAreaVisibility);
            }

        }

        /// <summary>
        /// ShowMarksForPlan raises this event with no null check, so the view must attach a handler
        /// before marks are shown.
        /// </summary>
        public event OnNotifyShowMarks NotifyShowMarks;

        private Visibility _ImageControlVisibility;
        public Visibility ImageControlVisibility
        {
            get
            {
                return _ImageControlVisibility;
            }
            set
            {
                _ImageControlVisibility = value;
                NotifyOfPropertyChange(() => ImageControlVisibility);
            }

        }

        private Visibility _MarkingHintAreaVisibility;
        /// <summary>
        /// Upper bound on the recently viewed list kept by AddToLastViewedFiles. A value of 0
        /// empties the list and stops new entries from being added.
        /// </summary>
        private int MaxLastViewedFiles = 10;
        public Visibility MarkingHintAreaVisibility
        {
            get
            {
                return _MarkingHintAreaVisibility;
            }
            set
            {
                _MarkingHintAreaVisibility = value;
                NotifyOfPropertyChange(() => MarkingHintAreaVisibility);
            }

        }

        private Visibility _DuplicateSetingsVisibility;

        /// <summary>
        /// Toggled by ToggleVisibilityMarkingAndroid. When it is false, ShowMarksForPlan still
        /// raises NotifyShowMarks, but with an empty list, which hides all marks.
        /// </summary>
        private bool MarkingVisible = true;

        private List<bool> selectedItemPos = new List<bool>();

        public Visibility DuplicateSetingsVisibility
        {
            get
            {
                // The stored field alone does not decide visibility; MarkingHintTextVisibility
                // must also be Visible. Its getter returns Visible, so in practice the result
                // follows the stored field.
                return (this.MarkingHintTextVisibility == Visibility.Visible && this._DuplicateSetingsVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed);
            }
            set
            {
                _DuplicateSetingsVisibility = value;
                NotifyOfPropertyChange(() => DuplicateSetingsVisibility);
            }
        }

        private Uri Uri;
        private string _DisplayFileUri;

        public string HintTextExternallyLaunched
        {
            get
            {
                // Fixed German hint text for the externally launched state, bound by the view.
                return "Die Datei wurde in einer externen Anwendung geöffnet. Drücken Sie den Knopf, um sie noch einmal zu starten oder kehren Sie zur Dateiliste zurück.";
            }
        }

        public string DisplayFileUri
        {
            get
            {
                return _DisplayFileUri;
            }
            set
            {
                _DisplayFileUri = value;
                NotifyOfPropertyChange(() => DisplayFileUri);
            }
        }

        public event OnLaunchIfcFile NotifyIfcFile;
        /// <summary>
        /// Setting the path raises NotifyIfcFile at once, if a handler is attached, so the view can
        /// load the model. OnInitialize sets it for .wexbim display files.
        /// </summary>
        public string IfcFileUri
        {
            get
            {
                return _IfcFileUri;
            }
            set
            {
                _IfcFileUri = value;
                if (NotifyIfcFile != null)
                    NotifyIfcFile(_IfcFileUri);
            }
        }

        private string _IfcFileUri;

        private string _MarkingHintText;
        public string MarkingHintText
        {
            get
            {
                return _MarkingHintText;
            }
            set
            {
                _MarkingHintText = value;
                // Each new hint text resets the colour to the default grey. A caller that wants
                // another colour, as CopyMarkingAndroid does, must set MarkingHintTextColor after
                // the text.
                MarkingHintTextColor = "#C1C1C1";
                NotifyOfPropertyChange(() => MarkingHintText);
            }

        }

        private string _MarkingHintTextColor;
        public string MarkingHintTextColor
        {
            get
            {
                return _MarkingHintTextColor;
            }
            set
            {
                _MarkingHintTextColor = value;
                NotifyOfPropertyChange(() => MarkingHintTextColor);
            }

        }

        private Visibility _MarkingHintTextVisibility = Visibility.Collapsed;
        public Visibility MarkingHintTextVisibility
        {
            // The getter reports Visible whatever was stored. The setter still raises change
            // notices for both this property and DuplicateSetingsVisibility, because the latter's
            // getter depends on it.
            get { return Visibility.Visible; }
            set
            {
                _MarkingHintTextVisibility = value;
                NotifyOfPropertyChange(() => MarkingHintTextVisibility);
                NotifyOfPropertyChange(() => DuplicateSetingsVisibility);
            }
        }        

        private Visibility _ProgressBarVisibility;
        public Visibility ProgressBarVisibility
        {
            get
            {
                return _ProgressBarVisibility;
            }
            set
            {
                _ProgressBarVisibility = value;
                NotifyOfPropertyChange(() => ProgressBarVisibility);
            }

        }

        private Visibility _WebBrowserVisibility;
        public Visibility WebBrowserVisibility
        {
            get
            {
                return _WebBrowserVisibility;
            }
            set
            {
                _WebBrowserVisibility = value;
                NotifyOfPropertyChange(() => WebBrowserVisibility);
            }

        }

        private Visibility _IfcBrowserVisibility;
        public Visibility IfcBrowserVisibility
        {
            get
            {
                return _IfcBrowserVisibility;
            }
            set
            {
                _IfcBrowserVisibility = value;
                NotifyOfPropertyChange(() => IfcBrowserVisibility);
            }

        }

        public event OnLaunchFile NotifyLanunchFile;

        private FileNode _launchFile;
        /// <summary>
        /// ReOpenDocumentAndroid assigns the current value back to this property to launch the same
        /// file again.
        /// </summary>
        public FileNode LaunchFile
        {
            get { return _launchFile; }
            set
            {
                _launchFile = value;
                // notify directly, so the file is launched again even if the same file is set twice
                if (NotifyLanunchFile != null)
                {
                    NotifyLanunchFile(_launchFile);
                }
            }
        }

        public event OnPreserverEllipse NotifyPreserverEllipse;

        private ProgressState _Progress;

        public ProgressState Progress
        {
            get
            {
                // ProgressText is recomputed on every read as a truncated percentage. For example,
                // Value 512 and Maximum 2048 give 0.25 × 100 = 25, shown as "25 % abgeschlossen".
                ProgressText = "Übertragung vom Server: " + 
                    (int)((_Progress.Value / (double)_Progress.Maximum) * 100) + " % abgeschlossen.";
                return _Progress;
            }
            set
            {

                _Progress = value;
                NotifyOfPropertyChange(() => Progress);
            }
        }

        private string _ProgressText;

        public string ProgressText
        {
            get
            {
                return _ProgressText;
            }
            set
            {
                _ProgressText = value;
                NotifyOfPropertyChange(() => ProgressText);
            }

        }

        private ViewAction _Action;
        /// <summary>
        /// Action drives SaveRedPointImage and the button layout, but setting it does not rebuild
        /// the app bar by itself. Only a PaintOnOff change it causes, or another listed property,
        /// does that.
        /// </summary>
        public ViewAction Action
        {
            get
            {
                return _Action;
            }
            set
            {
                _Action = value;
                // PaintOnOff and Cancel are the only actions that change PaintOnOff. Undo, Redo,
                // Share and the others leave drawing mode as it is.
                if (_Action == ViewAction.PaintOnOff)
                    PaintOnOff = true;

                if (_Action == ViewAction.Cancel)
                    PaintOnOff = false;

                NotifyOfPropertyChange(() => Action);
            }
        }

        private Android.Graphics.Color pointColor;
        public Android.Graphics.Color PointColor
        {
            get
            {
                return pointColor;
            }
            set
            {
                pointColor = value;
                NotifyOfPropertyChange(() => PointColor);
            }
        }

        private bool paintOnOff;
        public bool PaintOnOff
        {
            get
            {
                return paintOnOff;
            }
            set
            {
                paintOnOff = value;
                NotifyOfPropertyChange(() => PaintOnOff);
            }
        }

        /// <summary>
        /// Listed in the PropertyChanged handler, so setting it forces the app bar to be rebuilt.
        /// </summary>
        private bool actualiseFlag;
        public bool ActualiseFlag
        {
            get
            {
                return actualiseFlag;
            }
            set
            {
                actualiseFlag = value;
                NotifyOfPropertyChange(() => ActualiseFlag);
            }
        }

        /// <summary>
        /// Drawing tool the view uses. buttonPaint_Click resets it to Arrow, and ShowMarksForPlan
        /// switches it to MarkingPoint after marks are drawn.
        /// </summary>
        private DrawTypeEnum _DrawType = DrawTypeEnum.Arrow;
        public DrawTypeEnum DrawType
        {
            get
            {
                return _DrawType;
            }
            set
            {
                _DrawType = value;
                NotifyOfPropertyChange(() => DrawType);
            }
        }

        private Android.Graphics.Color _DrawColor = Android.Graphics.Color.Red;
        public Android.Graphics.Color DrawColor
        {
            get
            {
                return _DrawColor;
            }
            set
            {
                _DrawColor = value;
                NotifyOfPropertyChange(() => DrawColor);
            }

        }

        /// <summary>
        /// Stroke width for drawing. The default of 5 matches the "Mittel" width item.
        /// </summary>
        private float _DrawLineThickness = 5;
        public float DrawLineThickness
        {
            get
            {
                return _DrawLineThickness;
            }
            set
            {
                _DrawLineThickness = value;
                NotifyOfPropertyChange(() => DrawLineThickness);
            }

        }

        /// <summary>
        /// Each read opens the asset and decodes a new bitmap. Any failure, such as no top activity
        /// or a missing asset, yields null.
        /// </summary>
        public Android.Graphics.Bitmap Balloon
        {
            get
            {   
                try
                {
                    IMvxAndroidCurrentTopActivity Mya = Cirrious.CrossCore.Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
                    string resourceName = "Content/Icons/appbar.map.png";
                    using (var file = Mya.Activity.Assets.Open(resourceName.ToString()))
                    {
                        return BitmapFactory.DecodeStream(file);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public float? DisplayResolution
        {
            get
            {
                return Context.USI.DisplayResolutionDPI;
            }
        }

        #region Constructor
        /// <summary>
        /// Wires up the buttons and menus and registers the handler that rebuilds the app bar.
        /// Properties set before the handler is registered, such as Progress and PointColor, do not
        /// trigger a rebuild. The node must not be null because Node.Name is read here.
        /// </summary>
        public FileTreeImageViewModel(AppContext context, IFragmentNavigationService navigation, FileNode node, HomePageInfo hpi, Tree3Info snagTree, 
            RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel, TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel) : base(context, navigation)
        {                     
            Node = node;
            GetPickerViewModel = getPickerViewModel;
            GetMemberPickerViewModel = getMemberPickerViewModel;
            // Created before any download because the Progress getter and the progress callbacks
            // dereference it.
            Progress = new ProgressState();
            SnagTree = snagTree;
            HPI = hpi;
            // The async void call is not awaited, so the recently viewed list is trimmed and
            // updated while construction continues. Its errors are only logged.
            AddToLastViewedFiles(context, node);

            Title = Node.Name;
            buttonCancel.Text = context.Catalog.GetString("Abbrechen");
            buttonConfirm.Text = context.Catalog.GetString("Übernehmen");
            buttonPaint.Text = context.Catalog.GetString("Zeichnen");
            buttonMark.Text = context.Catalog.GetString("Markierung");
            buttonShare.Text = context.Catalog.GetString("Versenden");
            buttonDownload.Text = context.Catalog.GetString("Im Original herunterladen");
            buttonHelpIfc.Text = context.Catalog.GetString("Hilfe zu Ifc");

            buttonPaint.Click += buttonPaint_Click;
            buttonMark.Click += buttonMark_Click;
            buttonCancel.Click += buttonCancel_Click;
            buttonConfirm.Click += buttonConfirm_Click;
            buttonShare.Click += buttonShare_Click;
            buttonDownload.Click += buttonDownload_Click;
            buttonHelpIfc.Click += ButtonHelpIfc_Click;

            // Both collections are cleared and refilled by setButtonsAndMenuItems on each relevant
            // property change.
            ButtonsInternal = new BindableCollection<ApplicationBarIconButton>();
            BindableCollection<ApplicationBarMenuItem> menuItems = new BindableCollection<ApplicationBarMenuItem>();

            //Tool Menu
            menuItemTool = new ApplicationBarMenuItem("Tool...");
            // Each parent menu holds its entries in SubItems, and the sub-items are marked
            // IsMainItem false. The parents are collected in menuItems, which reaches
            // ItemsInternal only in paint mode.
            menuItemTool.Click += menuItemTool_Click;
            BindableCollection<ApplicationBarMenuItem> toolSubItems = new BindableCollection<ApplicationBarMenuItem>();
            
            menuItemLine.IsMainItem = false;
            menuItemLine.Click += menuItemLine_Click;
            menuItemArrow.IsMainItem = false;
            menuItemArrow.Click += menuItemArrow_Click;
            menuItemPen.IsMainItem = false;
            menuItemPen.Click += menuItemPen_Click;
            menuItemPoint.IsMainItem = false;
            menuItemPoint.Click += menuItemPoint_Click;
            menuItemRectangle.IsMainItem = false;
            menuItemRectangle.Click += menuItemRectangle_Click;
            menuItemCheckMark.IsMainItem = false;
            menuItemCheckMark.Click += menuItemCheckMark_Click;
            menuItemCross.IsMainItem = false;
            menuItemCross.Click += menuItemCross_Click;
            menuItemErase.IsMainItem = false;
            menuItemErase.Click += menuItemErase_Click;

            toolSubItems.Add(menuItemLine);
            toolSubItems.Add(menuItemArrow);
            toolSubItems.Add(menuItemPen);
            toolSubItems.Add(menuItemPoint);
            toolSubItems.Add(menuItemRectangle);
            toolSubItems.Add(menuItemCheckMark);
            toolSubItems.Add(menuItemCross);
            toolSubItems.Add(menuItemErase);

            menuItemTool.SubItems = toolSubItems;
            menuItems.Add(menuItemTool);
            
            //Color Menu
            menuItemColor.Click += menuItemTool_Click;
            // The colour, width and edit parents reuse the empty menuItemTool_Click handler, so
            // only their sub-items change state.
            BindableCollection<ApplicationBarMenuItem> colorSubItems = new BindableCollection<ApplicationBarMenuItem>();
            
            menuItemRed.IsMainItem = false;
            menuItemRed.Click += menuItemRed_Click;
            menuItemGreen.IsMainItem = false;
            menuItemGreen.Click += menuItemGreen_Click;
            menuItemBlue.IsMainItem = false;
            menuItemBlue.Click += menuItemBlue_Click;
            menuItemOrange.IsMainItem = false;
            menuItemOrange.Click += menuItemOrange_Click;
            colorSubItems.Add(menuItemRed);
            colorSubItems.Add(menuItemGreen);
            colorSubItems.Add(menuItemBlue);
            colorSubItems.Add(menuItemOrange);

            menuItemColor.SubItems = colorSubItems;
            menuItems.Add(menuItemColor);
            
            //Width Menu
            menuItemWidth.Click += menuItemTool_Click;
            BindableCollection<ApplicationBarMenuItem> widthSubItems = new BindableCollection<ApplicationBarMenuItem>();
            
            menuItemVeryThin.IsMainItem = false;
            menuItemVeryThin.Click += menuItemVeryThin_Click;
            menuItemThin.IsMainItem = false;
            menuItemThin.Click += menuItemThin_Click;
            menuItemMiddle.IsMainItem = false;
            menuItemMiddle.Click += menuItemMiddle_Click;
            menuItemThick.IsMainItem = false;
            menuItemThick.Click += menuItemThick_Click;
            menuItemVeryThick.IsMainItem = false;
            menuItemVeryThick.Click += menuItemVeryThick_Click;

            widthSubItems.Add(menuItemVeryThin);
            widthSubItems.Add(menuItemThin);
            widthSubItems.Add(menuItemMiddle);
            widthSubItems.Add(menuItemThick);
            widthSubItems.Add(menuItemVeryThick);
            
            menuItemWidth.SubItems = widthSubItems;
            menuItems.Add(menuItemWidth);
            
            //Edit Menu
            menuItemEdit.Click += menuItemTool_Click;
            BindableCollection<ApplicationBarMenuItem> editSubItems = new BindableCollection<ApplicationBarMenuItem>();

            menuItemUndo.IsMainItem = false;
            menuItemUndo.Click += menuItemUndo_Click;
            menuItemRedo.IsMainItem = false;
            menuItemRedo.Click += menuItemRedo_Click;

            editSubItems.Add(menuItemUndo);
            editSubItems.Add(menuItemRedo);
            
            menuItemEdit.SubItems = editSubItems;
            menuItems.Add(menuItemEdit);

            try
            {
                // An empty or whitespace colour setting yields red. Android's Color.ParseColor
                // throws on a string it cannot parse, and the catch below also falls back to red,
                // so "#00FF00" gives green and "grün" gives red.
                if (string.IsNullOrWhiteSpace(hpi.ColorOfMarkingPoint))
                    PointColor = Android.Graphics.Color.Red;
                else
                    PointColor = Android.Graphics.Color.ParseColor(hpi.ColorOfMarkingPoint);
            }
            catch (Exception)
            {
                PointColor = Android.Graphics.Color.Red;
            }
            ItemsInternal = new BindableCollection<ApplicationBarMenuItem>();

            // Rebuilds the app bar from the current state. Callers clear ButtonsInternal and
            // ItemsInternal first, because this method only adds. The image view branch depends on
            // whether a snag or photo container opened the file through the bus, and on Action.
            System.Action setButtonsAndMenuItems = delegate()
                {
                    if (this.WebBrowserVisibility == Visibility.Visible)
                    {
                        // canMark needs the snag module and a loaded tree. userCanMark also needs
                        // write access to the mark field, as checked by CanAddMark.
                        bool canMark = HPI.ModulMaengel && SnagTree != null;
                        bool userCanMark = CanAddMark();

                        // Marking hints appear only when this view was opened standalone. When the
                        // snags or picture shelf container opened it, the caller drives the
                        // marking.
                        if (canMark && !Context.Bus.IsSubscribedTo<SnagsContainerViewModel, FileTreeContainerViewModel>()
                            && !Context.Bus.IsSubscribedTo<PictureShelfContainerViewModel, FileTreeContainerViewModel>() )
                        {
                            MarkingHintAreaVisibility = Visibility.Visible;
                        }
                        else
                        {
                            MarkingHintAreaVisibility = Visibility.Collapsed;
                            MarkingHintTextVisibility = Visibility.Collapsed;
                            DuplicateSetingsVisibility = Visibility.Collapsed;
                        }

                        // The original download button comes first in every image state except the
                        // two duplicate-selection states.
                        if (Action != ViewAction.DuplicateRecords && Action != ViewAction.SelectMarkingForDuplicate)
                        {
                            ButtonsInternal.Add(buttonDownload);
                        }
                        // Interactive state: something is being acquired, an ellipse point exists,
                        // or drawing is on. The idle branch below adds only paint or mark plus
                        // share.
                        if (PendingAcquisition || EllipsePoint != null || Action == ViewAction.PaintOnOff)
                        {
                            // Standalone: duplicate selection offers cancel, plus confirm when
                            // marking is permitted, and plain acquisition adds paint and share as
                            // well.
                            if (!Context.Bus.IsSubscribedTo<SnagsContainerViewModel, FileTreeContainerViewModel>()
                                &&  ! Context.Bus.IsSubscribedTo<PictureShelfContainerViewModel, FileTreeContainerViewModel>())
                            {
                                if (Action == ViewAction.DuplicateRecords)
                                {
                                    ButtonsInternal.AddRange(new ApplicationBarIconButton[]
                                    {
                                        buttonCancel
                                    });
                                }
                                else if (Action == ViewAction.SelectMarkingForDuplicate)
                                {
                                    ButtonsInternal.AddRange(new ApplicationBarIconButton[]
                                    {
                                        buttonCancel
                                    });
                                    if (canMark && userCanMark)
                                    {
                                        ButtonsInternal.Add(buttonConfirm);
                                    }
                                }
                                else
                                {
                                    ButtonsInternal.Add(buttonCancel);
                                    if (canMark && userCanMark)
                                    {
                                        ButtonsInternal.Add(buttonConfirm);
                                    }
                                    ButtonsInternal.Add(buttonPaint);

                                    ButtonsInternal.Add(buttonShare);
                                }
                                // The hint text appears with the buttons. The duplicate settings
                                // link appears only when the user may add marks.
                                if (this.MarkingHintAreaVisibility == Visibility.Visible)
                                {
                                    this.MarkingHintTextVisibility = Visibility.Visible;
                                    this.DuplicateSetingsVisibility = (userCanMark ? Visibility.Visible : Visibility.Collapsed);
                                }
                            }
                            else
                            {
                                // Opened by a snag or photo container: paint mode and ordinary
                                // acquisition both offer cancel, confirm, mark and share, and the
                                // duplicate states mirror the standalone rules.
                                if (Action == ViewAction.PaintOnOff)
                                {
                                    ButtonsInternal.AddRange(new ApplicationBarIconButton[]
                                    {
                                        buttonCancel,
                                        buttonConfirm,
                                        buttonMark,
                                        buttonShare
                                    });
                                }
                                else if (Action == ViewAction.DuplicateRecords)
                                {
                                    ButtonsInternal.AddRange(new ApplicationBarIconButton[]
                                    {
                                        buttonCancel,
                                    });

                                }
                                else if (Action == ViewAction.SelectMarkingForDuplicate)
                                {
                                    ButtonsInternal.AddRange(new ApplicationBarIconButton[]
                                    {
                                        buttonCancel,
                                    });
                                    if (canMark && userCanMark)
                                    {
                                        ButtonsInternal.Add(buttonConfirm);
                                    }
                                }
                                else
                                {
                                    ButtonsInternal.AddRange(new ApplicationBarIconButton[]
                                    {
                                        buttonCancel,
                                        buttonConfirm,
                                        buttonMark,
                                        buttonShare
                                    });
                                }
                            }
                        }
                        else
                        {
                            // Idle standalone view offers drawing and sharing. A container-opened
                            // view offers marking and sharing.
                            if (!Context.Bus.IsSubscribedTo<SnagsContainerViewModel, FileTreeContainerViewModel>()
                                && ! Context.Bus.IsSubscribedTo<PictureShelfContainerViewModel, FileTreeContainerViewModel>())
                            {
                                ButtonsInternal.AddRange(new ApplicationBarIconButton[]
                                {
                                    buttonPaint,
                                    buttonShare
                                });
                            }
                            else
                            {
                                ButtonsInternal.AddRange(new ApplicationBarIconButton[] { buttonMark, buttonShare });
                            }
                        }

                        // Both buttons are re-enabled on every rebuild of the image view, whatever
                        // state they were left in.
                        buttonCancel.IsEnabled = true;
                        buttonConfirm.IsEnabled = true;
                        
                        // The tool, colour, width and edit menus are shown only while drawing.
                        if (Action == ViewAction.PaintOnOff)
                            ItemsInternal.AddRange(menuItems);
                    }
                    else
                    {
                        // Outside the image view no marking is possible. The IFC viewer gets help
                        // and download buttons, and other states show no buttons.
                        MarkingHintAreaVisibility = Visibility.Collapsed;
                        if (this.IfcBrowserVisibility == Visibility.Visible)
                        {
                            ButtonsInternal.AddRange(new ApplicationBarIconButton[]
                                {
                                    buttonHelpIfc,
                                    buttonDownload
                                });
                        }
                    }
                    gcn.Refresh();
                }
            ;
            // Only the six listed property names cause a rebuild. setButtonsAndMenuItems itself
            // sets MarkingHintAreaVisibility, MarkingHintTextVisibility and
            // DuplicateSetingsVisibility, which are not listed, so a rebuild does not trigger
            // another.
            PropertyChanged += delegate(object sender, PropertyChangedEventArgs e)
                {
                    if (new[] { "EllipsePoint", "PendingAcquisition", "WebBrowserVisibility" , "PaintOnOff", "ActualiseFlag", "IfcBrowserVisibility"}.Contains(e.PropertyName))
                    {
                        ButtonsInternal.Clear();
                        ItemsInternal.Clear();
                        setButtonsAndMenuItems();
                    }
                }
            ;
        }
        #endregion Constructor

        /// <summary>
        /// Keeps the recently viewed list at most MaxLastViewedFiles long, with this file as the
        /// newest entry. Entries are ordered by Id, and the lowest Id is deleted first. The list is
        /// reloaded after each delete. An entry for this file is removed so that the insert below
        /// replaces it; otherwise the list is cut to one below the limit to make room. Failures are
        /// logged and the list may be left part-updated.
        /// </summary>
        private async void AddToLastViewedFiles(AppContext context, FileNode node)
        {
            try
            {
                var lastViewedFiles = context.CurrentSpace.LastViewedFiles;
                List<FileNodeSubscription> subscriptions = (await lastViewedFiles.GetAllAsync()).OrderBy(f => f.Id).ToList();
                // Example: with a limit of 10 and 12 stored entries, the two lowest Ids are
                // deleted, leaving 10.
                while (subscriptions.Count > MaxLastViewedFiles && MaxLastViewedFiles >= 0)
                {
                    await lastViewedFiles.DeleteAsync(subscriptions.First());
                    subscriptions = (await lastViewedFiles.GetAllAsync()).OrderBy(f => f.Id).ToList();
                }

                // Matching is by root folder and path prefix, so a stored path that starts with
                // this file's FullName counts as the same file.
                FileNodeSubscription existing = subscriptions.FirstOrDefault(s => s.RootFolderId == node.RootFolderId && s.Path.StartsWith(node.FullName));
                if (existing != null)
                {
                    await lastViewedFiles.DeleteAsync(existing);
                }
                else
                {
                    // Example: with 10 entries and no match, one more is deleted, so after the
                    // insert the list holds 10.
                    while (subscriptions.Count > MaxLastViewedFiles - 1 && MaxLastViewedFiles - 1 >= 0)
                    {
                        await lastViewedFiles.DeleteAsync(subscriptions.First());
                        subscriptions = (await lastViewedFiles.GetAllAsync()).OrderBy(f => f.Id).ToList();
                    }
                }

                if (MaxLastViewedFiles > 0)
                {
                    await lastViewedFiles.InsertAsync(new FileNodeSubscription(node.RootFolderId, node.FullName, true));
                }
                // Deletes and the insert are saved together here; an exception before this point
                // skips the save.
                await lastViewedFiles.PersistChangesAsync();
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetLogger("general").Error(ex, "[addToLastViewedFiles_Exception] Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Despite its name, this returns synchronously. It runs the load on a pool thread and
        /// blocks the caller on Result until the tree info arrives.
        /// </summary>
        public Tree3Info GetSnagTreeAsync()
        {
            return Task.Run<Tree3Info>(async() => await Context.DataSource.Snags.GetTreeInfo()).Result;
        }

        private async void buttonDownload_Click(object sender, EventArgs e)
        {

            // A dismissed dialog yields null, which GetValueOrDefault treats as a refusal.
            if ((await Mvx.Resolve<IDialogService>().ShowAsync(
                        "Wollen Sie diese Datei im Original herunterladen?", "Herunterladen",
                        "OK", "Abbrechen", false)).GetValueOrDefault())
            {
                await downloadOriginalFile();
            }
        }

        /// <summary>
        /// Maps stored mark positions onto the current image. Each mark is first scaled by the
        /// ratio of the longer side of the current image to the longer side of the mark's image. It
        /// is then rotated by the difference between the file's current rotation and the rotation
        /// it was marked at. The input marks are cloned, not changed.
        /// </summary>
        private async Task<List<RenderingInfoExt>> CalcPosition(List<RenderingInfoExt> Marks, RenderingInfoExt markToShow)
        {
            List<RenderingInfoExt> MarksRotated = new List<RenderingInfoExt>();
            int? screenRotation = await Context.CurrentSpace.GetFileRotationInfoAsync(Node.Id);
            foreach (RenderingInfoExt r in Marks)
            {
                // Example: a mark made on a 1000×800 image shown at 2000×1600 gives 1000 and 2000,
                // a factor of 2, so (100, 50) becomes (200, 100).
                double latus = Math.Max(r.ImageSize.Width, r.ImageSize.Height);
                double srcLatus = Math.Max(this.ActualImageSize.Width, this.ActualImageSize.Height);
                float latusCalc = 1.0f;
                if (latus != srcLatus)
                    latusCalc = (float)(srcLatus / latus);

                Windows.Foundation.Point imagePos = r.MarkingPosition;
                int? markImageRotation = r.ImageRotation;
                // Missing rotations count as 0. A negative difference is wrapped once by 360:
                // screen 90 and mark 180 give -90, then 270.
                int sRotation = screenRotation.GetValueOrDefault() - markImageRotation.GetValueOrDefault();
                if (sRotation < 0)
                    sRotation = 360 + sRotation;
                double angle = sRotation * Math.PI / 180;
                RenderingInfoExt nr = RenderingInfoExt.Clone(r);

                Windows.Foundation.Size frameSize = new Windows.Foundation.Size(this.ActualImageSize.Width, this.ActualImageSize.Height);

                // For quarter turns the frame's width and height swap, so the pivot is taken from
                // the swapped frame.
                if (sRotation == 90 || sRotation == 270)
                {
                    frameSize = new Windows.Foundation.Size(this.ActualImageSize.Height, this.ActualImageSize.Width);
                }
                // rotate converts the integer sRotation itself, so the angle value in radians does
                // not affect the result.
                nr.MarkingPosition = rotate((float)angle, new Windows.Foundation.Point(imagePos.X * latusCalc,
                    imagePos.Y * latusCalc), frameSize, sRotation, screenRotation.GetValueOrDefault(), markImageRotation.GetValueOrDefault());

                // Flags the mark that a "ShowMark" request asked for. ShowMarksForPlan uses the
                // flag to clear the request once the mark is found.
                nr.isToShow = (markToShow != null ? nr.TreeId == markToShow.TreeId : false);
                MarksRotated.Add(nr);
            }

            return MarksRotated;
        }

        /// <summary>
        /// Uses the centre of a rectangle of size sz as the pivot and rotates by resRotation
        /// degrees. Width and height are rounded to integers first.
        /// </summary>
        public Windows.Foundation.Point rotate(float degrees, Windows.Foundation.Point markPos, 
            Windows.Foundation.Size sz, int resRotation, int fileRoration, int markFileRotation)
        {
                 Android.Graphics.Rect srcArea = new Android.Graphics.Rect(0, 0, Convert.ToInt32(sz.Width), Convert.ToInt32(sz.Height));
                return rotatePointWithTranslateCoord((float)markPos.X, (float)markPos.Y, srcArea.ExactCenterX(), srcArea.ExactCenterY(), resRotation);
          }

        /// <summary>
        /// Rotates (x, y) about (xm, ym) by a degrees, clockwise in screen coordinates where y
        /// grows downward. For 90 and 270 it translates back to the swapped centre, because the
        /// rotated frame swaps its width and height. Example: centre (400, 300), a = 90, point
        /// (500, 300): dx = 100, dy = 0, so x2 = 0 + 300 = 300 and y2 = 100 + 400 = 500.
        /// </summary>
        public static Windows.Foundation.Point  rotatePointWithTranslateCoord(float x, float y, float xm, float ym, float a)
        {
            float xm1 = xm;
            float ym1 = ym;
            if (a == 90 || a == 270)
            {
                xm1 = ym;
                ym1 = xm;
            }
            a = (float)(a * Math.PI / 180);
            double cosA = Math.Cos(a);
            double sinA = Math.Sin(a);

            float x2 = (float)((x - xm) * cosA - ((y - ym) * sinA) + xm1);
            float y2 = (float)((x - xm) * sinA + ((y - ym) * cosA) + ym1);

            return new Windows.Foundation.Point(x2, y2);
        }

        /// <summary>
        /// Parent menu entries only open their sub-items, so their shared click handler does
        /// nothing.
        /// </summary>
        private async void menuItemTool_Click(object sender, EventArgs e) { }

        private ApplicationBarMenuItem menuItemTool = new ApplicationBarMenuItem("Tool...");

        /// <summary>
        /// The tool handlers only set DrawType. The view reads the property when the user draws.
        /// </summary>
        private async void menuItemLine_Click(object sender, EventArgs e)
        {
            DrawType = DrawTypeEnum.Line;
        }
        private ApplicationBarMenuItem menuItemLine = new ApplicationBarMenuItem("Linie");

        private async void menuItemArrow_Click(object sender, EventArgs e)
        {
            DrawType = DrawTypeEnum.Arrow;
        }
        private ApplicationBarMenuItem menuItemArrow = new ApplicationBarMenuItem("Pfeil");

        private async void menuItemPen_Click(object sender, EventArgs e)
        {
            DrawType = DrawTypeEnum.Pen;
        }
        private ApplicationBarMenuItem menuItemPen = new ApplicationBarMenuItem("Stift");

        private async void menuItemPoint_Click(object sender, EventArgs e)
        {
            DrawType = DrawTypeEnum.Point;
        }
        private ApplicationBarMenuItem menuItemPoint = new ApplicationBarMenuItem("Punkt");

        private async void menuItemRectangle_Click(object sender, EventArgs e)
        {
            DrawType = DrawTypeEnum.Rectangle;
        }
        private ApplicationBarMenuItem menuItemRectangle = new ApplicationBarMenuItem("Rechteck");

        private async void menuItemCheckMark_Click(object sender, EventArgs e)
        {
            DrawType = DrawTypeEnum.CheckMark;
        }
        private ApplicationBarMenuItem menuItemCheckMark = new ApplicationBarMenuItem("Häkchen");

        private async void menuItemCross_Click(object sender, EventArgs e)
        {
            DrawType = DrawTypeEnum.Cross;
        }
        private ApplicationBarMenuItem menuItemCross = new ApplicationBarMenuItem("Kreuz");

        private async void menuItemErase_Click(object sender, EventArgs e)
        {
            DrawType = DrawTypeEnum.Erase;
        }
        private ApplicationBarMenuItem menuItemErase = new ApplicationBarMenuItem("Löschen");

        /// <summary>
        /// Colour handlers set DrawColor, which defaults to red, like the first entry.
        /// </summary>
        private async void menuItemRed_Click(object sender, EventArgs e)
        {
            DrawColor = Android.Graphics.Color.Red;
        }
        private ApplicationBarMenuItem menuItemRed = new ApplicationBarMenuItem("Rot");

        private async void menuItemGreen_Click(object sender, EventArgs e)
        {
            DrawColor = Android.Graphics.Color.Green;
        }
        private ApplicationBarMenuItem menuItemGreen = new ApplicationBarMenuItem("Grün");

        private async void menuItemBlue_Click(object sender, EventArgs e)
        {
            DrawColor = Android.Graphics.Color.Blue;
        }
        private ApplicationBarMenuItem menuItemBlue = new ApplicationBarMenuItem("Blau");

        private async void menuItemOrange_Click(object sender, EventArgs e)
        {
            DrawColor = Android.Graphics.Color.Orange;
        }
        private ApplicationBarMenuItem menuItemOrange = new ApplicationBarMenuItem("Orange");

        private ApplicationBarMenuItem menuItemColor = new ApplicationBarMenuItem("Farbe...");

        /// <summary>
        /// The width entries map to 1, 3, 5, 8 and 14, from very thin to very thick.
        /// </summary>
        private async void menuItemVeryThin_Click(object sender, EventArgs e)
        {
            DrawLineThickness = 1;
        }
        private ApplicationBarMenuItem menuItemVeryThin = new ApplicationBarMenuItem("Sehr dünn");

        private async void menuItemThin_Click(object sender, EventArgs e)
        {
            DrawLineThickness = 3;
        }
        private ApplicationBarMenuItem menuItemThin = new ApplicationBarMenuItem("Dünn");

        private async void menuItemMiddle_Click(object sender, EventArgs e)
        {
            DrawLineThickness = 5;
        }
        private ApplicationBarMenuItem menuItemMiddle = new ApplicationBarMenuItem("Mittel");

        private async void menuItemThick_Click(object sender, EventArgs e)
        {
            DrawLineThickness = 8;
        }
        private ApplicationBarMenuItem menuItemThick = new ApplicationBarMenuItem("Breit");

        private async void menuItemVeryThick_Click(object sender, EventArgs e)
        {
            DrawLineThickness = 14;
        }
        private ApplicationBarMenuItem menuItemVeryThick = new ApplicationBarMenuItem("Sehr Breit");

        private ApplicationBarMenuItem menuItemWidth = new ApplicationBarMenuItem("Stärke...");

        private ApplicationBarMenuItem menuItemEdit = new ApplicationBarMenuItem("Bearbeiten...");

        /// <summary>
        /// Undo and Redo travel through Action. The Action setter leaves PaintOnOff unchanged for
        /// them, so drawing mode stays on.
        /// </summary>
        private async void menuItemUndo_Click(object sender, EventArgs e)
        {
            Action = ViewAction.Undo;
        }
        private ApplicationBarMenuItem menuItemUndo = new ApplicationBarMenuItem("Rückgängig");

        private async void menuItemRedo_Click(object sender, EventArgs e)
        {
            Action = ViewAction.Redo;
        }
        private ApplicationBarMenuItem menuItemRedo = new ApplicationBarMenuItem("Wiederholen");


        /// <summary>
        /// Action is set to Confirm before PendingAcquisition is cleared, so the app bar rebuild
        /// already sees Confirm. SaveRedPointImage needs Action to still be Confirm when the
        /// rendering arrives.
        /// </summary>
        private async void buttonConfirm_Click(object sender, EventArgs e)
        {
            Action = ViewAction.Confirm;
            PendingAcquisition = false;
            MarkingHintTextVisibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Icon paths are relative to the app's content; the button labels are set in the
        /// constructor.
        /// </summary>
        private ApplicationBarIconButton buttonCancel = new ApplicationBarIconButton()
        {
            IconUri = new Uri("Content/Icons/cancel.png", UriKind.Relative)
        };

        private ApplicationBarIconButton buttonConfirm = new ApplicationBarIconButton()
        {             
            IconUri = new Uri("Content/Icons/check.png", UriKind.Relative)
        }; 

        private ApplicationBarIconButton buttonPaint = new ApplicationBarIconButton()
        {
            IconUri = new Uri("Content/Icons/ic_action_draw.png", UriKind.Relative)
        };
        private ApplicationBarIconButton buttonMark = new ApplicationBarIconButton()
        {
            IconUri = new Uri("Content/Icons/appbar.target.png", UriKind.Relative)
        };
        private ApplicationBarIconButton buttonShare = new ApplicationBarIconButton()
        {
            IconUri = new Uri("Content/Icons/feature.email.png", UriKind.Relative)
        };
        private ApplicationBarIconButton buttonDownload = new ApplicationBarIconButton()
        {
             IconUri = new Uri("Content/Icons/downloadFromServer.png", UriKind.Relative)
        };

        private ApplicationBarIconButton buttonHelpIfc = new ApplicationBarIconButton()
        {
            IconUri = new Uri("Content/Icons/helpIfc.png", UriKind.Relative)
        };

        /// <summary>
        /// Enters marking mode. Setting PendingAcquisition rebuilds the app bar with the
        /// acquisition buttons.
        /// </summary>
        private async void buttonMark_Click(object sender, EventArgs e)
        {
            Action = ViewAction.Mark;
            PendingAcquisition = true;
        }

        /// <summary>
        /// The Action setter turns PaintOnOff on, which shows the drawing menus; the tool is reset
        /// to Arrow each time.
        /// </summary>
        private async void buttonPaint_Click(object sender, EventArgs e)
        {
            Action = ViewAction.PaintOnOff;
            PendingAcquisition = true;
            DrawType = DrawTypeEnum.Arrow;
        }

        private async void buttonCancel_Click(object sender, EventArgs e)
        {
            // Returns the view to idle first, which clears the ellipse, the duplicate mark and the
            // pending state.
            Actualise();

            // When the defects tab had requested a new mark for a known snag, the request is
            // turned back into a jump to that snag, without duplication, and the defects tab is
            // shown again.
            if (Context.Bus.PointForNewSnag != null && context.Bus.PointForNewSnag.Action == "NewMark" &&
                (Context.Bus.PointForNewSnag.SnagId != null || Context.Bus.PointForNewSnag.SnagTempId != null))
            {
                SnagPinpointResult pointForNewSnag = Context.Bus.PointForNewSnag;
                pointForNewSnag.Action = "SetJumpToMark";
                pointForNewSnag.DoDuplicate = false;
                Context.Bus.PointForNewSnag = pointForNewSnag;
                GoToTab(context.Tr("Defects", "Mängel", "Défauts"));
            }
        }

        /// <summary>
        /// Picks the marking hint text from the permission and the pending request. With permission
        /// and a request whose action is neither null, "ShowMark" nor "NewMark", the text is left
        /// unchanged.
        /// </summary>
        private void ActualiseMarkingControls()
        {
            if (this.CanAddMark())
            {
                if (context.Bus.PointForNewSnag == null || context.Bus.PointForNewSnag.Action == "ShowMark")
                {
                    this.DuplicateSetingsVisibility = Visibility.Collapsed;
                    this.MarkingHintText = "Um die Markierung zu setzen drücken Sie lange an einer Stelle im Plan. Anschließen klicken Sie auf das Häkchen "
                        + "um einen neuen Mangel auf Basis der Markierung zu erstellen.";
                }
                else if (context.Bus.PointForNewSnag != null && context.Bus.PointForNewSnag.Action == "NewMark")
                {
                    this.DuplicateSetingsVisibility = Visibility.Collapsed;
                    this.MarkingHintText = "Um die Markierung zu setzen drücken Sie lange an einer Stelle im Plan. Anschließen klicken Sie auf das Häkchen um "
                        + "diese in den ausgewählten Mangel zu übernehmen.";
                }
            }
            else
            {
                this.DuplicateSetingsVisibility = Visibility.Collapsed;
                this.MarkingHintText = "Sie haben keine Berechtigung um neue Markierung zu setzen.";
            }
        }

        /// <summary>
        /// Sharing waits for the view to pass the rendered area to SaveRedPointImage, which then
        /// sends the e-mail.
        /// </summary>
        private async void buttonShare_Click(object sender, EventArgs e)
        {
            Action = ViewAction.Share;
        }

        /// <summary>
        /// Routes a rendering of the marked area. A Confirm from a snags container stores a plan
        /// extract for the snag, a Confirm from a photo container sends the marking to the photo,
        /// and a standalone Confirm starts a new, existing-snag or duplicated mark. Share e-mails
        /// the extract, and any other action does nothing. A null ViewMarkingPosition means no
        /// marking was set.
        /// </summary>
        public async void SaveRedPointImage(RenderingInfo ri)
        {

            if (Action == ViewAction.Confirm)
            {
                if (Context.Bus.IsSubscribedTo<SnagsContainerViewModel, FileTreeContainerViewModel>())
                {
                    // Declining returns the view to idle without storing anything.
                    var result = await MessageBox.ShowAsync("Planausschnitt in den Mangel übernehmen?", "Bestätigung", "OK", "Abbrechen", false);
                    if (result == MessageBoxResult.OK)
                    {
                        try
                        {
                            if (ri.ViewMarkingPosition != null)
                            {
                                ri.Purpose = "Snag";
                                await CaptureAsync(ri);
                            }
                            else
                            {
                                ShowNoMarkingMessage();
                            }
                            
                        }
                        finally
                        {
                            // The ellipse is cleared even if storing fails, so the next marking
                            // starts fresh.
                            ClearEllipse();
                        }
                    }
                    else
                    {
                        Actualise();
                    }
                }
                else if (Context.Bus.IsSubscribedTo<PictureShelfContainerViewModel, FileTreeContainerViewModel>())
                {
                    var result = await MessageBox.ShowAsync("Markierung ins Foto übernehmen?", "Bestätigung", "OK", "Abbrechen", false);
                    if (result == MessageBoxResult.OK)
                    {
                        try
                        {
                            if (ri.ViewMarkingPosition != null)
                            {
                                ri.Purpose = "Foto";
                                await CaptureAsync(ri);
                            }
                            else
                            {
                                ShowNoMarkingMessage();
                            }
                        }
                        finally
                        {
                            ClearEllipse();
                        }
                    }
                    else
                    {
                        Actualise();
                    }
                }
                else
                {
                    // Purpose defaults to "NewSnag". Any other pending request action, other than
                    // a jump or show, becomes the purpose, so a "NewMark" request yields "NewMark"
                    // and later the bus action "SetNewMark".
                    try
                    {
                        if (ri.ViewMarkingPosition != null)
                        {
                            ri.Purpose = "NewSnag";
                            if (Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Action != "SetJumpToMark" && Context.Bus.PointForNewSnag.Action != "ShowMark")
                            {
                                ri.Purpose = Context.Bus.PointForNewSnag.Action;
                            }
                            else if (Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Action == "SetJumpToMark" && Context.Bus.PointForNewSnag.DoDuplicate)
                            {
                                // For duplication the view's own rendering is replaced by the mark
                                // chosen for duplication, so NewMarkForDuplicate must be set by
                                // then.
                                ri = NewMarkForDuplicate;
                                ri.Purpose = "Duplicate";
                            }
                            await CaptureAsync(ri);
                        }
                        else
                        {
                            ShowNoMarkingMessage();
                            // Raised with no null check, so the view must subscribe before a
                            // confirm without a marking. It lets the view keep its ellipse state.
                            NotifyPreserverEllipse(ri.ViewMarkingPosition);
                        }
                         
                    }
                    finally
                    {
                        ClearEllipse();
                    }
                }
            }
            else if (Action == ViewAction.Share)
            {
                await SendEmail(ri);
                // After sharing, the view is told to keep its ellipse, so the marking stays on
                // screen.
                NotifyPreserverEllipse(ri.ViewMarkingPosition);
            }
         }

        private void ClearEllipse()
        {
            // Setting EllipsePoint rebuilds the app bar through the PropertyChanged handler.
            EllipsePoint = null;
        }

        private static void ShowNoActionMessage()
        {
            MessageBox.Show(
                "Keine Aktion möglich. Rufen Sie die Planmarkierung von einem geöffneten Mangel heraus auf oder"
                +" nutzen Sie die E-Mail-Funktion am unteren Bildschirmrand.\n\nEin schneller Wechsel zur Mangelliste ist über die obere Leiste möglich - der Planausschnitt bleibt so auch bis zur Rückkehr erhalten.");
        }

        private void ShowNoMarkingMessage()
        {
            MessageBox.Show("Es wurde keine Markierung gesetzt. \n\nBitte setzen Sie die Markierung durch langes Drücken auf einer Stelle.");
            // After the message, the view is reset to idle, ending the confirm attempt.
            Actualise();
        }

        /// <summary>
        /// For "Snag", it writes the rendering and extract rows, stores the rendered image and
        /// passes both to the snags container. If the image file is missing, the rows are still
        /// written, but no result is sent and no tab switch happens. Other purposes build a
        /// RenderingInfoExt with the file's current rotation and ids and route it by purpose. An
        /// unrecognised purpose sends nothing.
        /// </summary>
        public async Task CaptureAsync(RenderingInfo info)
        {
            if (info.Purpose == "Snag")
            {
                FileExtractRow efr = await InsertIntoDatabaseAsync(Context.DataSource, Node, info);
                ImageInfo ii = null;
                if (File.Exists(info.AttachmentFullName))
                {
                    using (var fs = File.OpenRead(info.AttachmentFullName))
                    {
                        ii = await Context.DataSource.PersistCapturedImage(Context.State, ".jpg", fs, info);
                    }
                }
                

                if (ii != null)
                {
                    Context.Bus.NotifyOfResult<FileTreeContainerViewModel, SnagsContainerViewModel>(new SnagPinpointResult()
                    {
                        CapturedImageInfo = ii,
                        FileExtract = efr,
                        Renderinginfo = null                           
                    });

                    GoToTab(context.Tr("Defects", "Mängel", "Défauts"));
                }
            }
            else
            {
                int? rotation = await Context.CurrentSpace.GetFileRotationInfoAsync(Node.Id);
                // SourceFileId is the node id. ShowMarksForPlan later keeps only marks whose
                // SourceFileId matches the displayed file.
                var r = new RenderingInfoExt
                {
                    Action = info.Action,
                    AttachmentFullName = info.AttachmentFullName,
                    FileId = Node.Id,
                    FileName = Node.Name,
                    ImageRotation = rotation,
                    ImageSize = info.ImageSize,
                    MarkingPosition = info.MarkingPosition,
                    Purpose = info.Purpose,
                    RenderScale = info.RenderScale,
                    SourceFileId = Node.Id,
                    Timestamp = info.Timestamp,
                    ViewAngle = info.ViewAngle,
                    ViewMarkingPosition = info.ViewMarkingPosition,
                    ViewMarkingRect = info.ViewMarkingRect,
                    ViewRect = info.ViewRect,
                    ViewScale = info.ViewScale
                };

                SnagPinpointResult spr = new SnagPinpointResult()
                {
                    CapturedImageInfo = null,
                    FileExtract = null,
                    Renderinginfo = r
                };

                if (info.Purpose == "Foto")
                {
                    Context.Bus.NotifyOfResult<FileTreeContainerViewModel, PictureShelfContainerViewModel>(spr);
                    GoToTab(context.Tr("Photos", "Fotos", "Photos"));
                }
                if (info.Purpose == "NewSnag" || info.Purpose == "NewMark")
                {
                    // For example, "NewSnag" becomes "SetNewSnag". The snag id and temporary id of
                    // a pending request are carried over so the defects tab can match the target
                    // snag.
                    spr.Action = "Set" + info.Purpose;
                    if (Context.Bus.PointForNewSnag != null)
                    {
                        spr.SnagId = Context.Bus.PointForNewSnag.SnagId;
                        spr.SnagTempId = Context.Bus.PointForNewSnag.SnagTempId;
                    }
                    Context.Bus.PointForNewSnag = spr;
                    GoToTab(context.Tr("Defects", "Mängel", "Défauts"));
                }
                if (info.Purpose == "Duplicate")
                {
                    // Duplication updates the pending request in place and keeps its snag ids and
                    // DoDuplicate flag. A null request here would throw.
                    SnagPinpointResult spr1 = Context.Bus.PointForNewSnag;
                    spr1.Renderinginfo = r;
                    Context.Bus.PointForNewSnag = spr1;
                    GoToTab(context.Tr("Defects", "Mängel", "Défauts"));
                }
                    
                    

            }
        }

        /// <summary>
        /// Records the extract in the database as a side effect, then opens a mail draft with a
        /// German message naming the file, project and path. No mail opens if the attachment file
        /// does not exist.
        /// </summary>
        public async Task SendEmail(RenderingInfo info)
        {

            await InsertIntoDatabaseAsync(Context.DataSource, Node, info);

            var file = Node;
            var msg = "Sehr geehrte Damen und Herren \n\n" +
                        "Anbei ein Ausschnitt aus dem Plan\n" + Node.Name + "\nZu finden auf dem Zaltenex des Projektes '" + Context.CurrentSpace.ProjectName + "' unter:\n" + file.AbsolutePath;

            string attach = GetFileNameForAttach(info.AttachmentFullName);
            if (File.Exists(attach))
            {   
                Mvx.Resolve<IDialogService>().OpenEMail(attach, msg);
            }
        }

        /// <summary>
        /// Copies the rendered file next to itself under a readable name, overwriting any earlier
        /// copy. Example: Node.Name "Plan.pdf" and /x/abc.jpg give /x/Plan_App-Ausschnitt.jpg. If
        /// the source is missing or the copy fails, the original name is returned.
        /// </summary>
        private string GetFileNameForAttach(string filename)
        {
            string attachfile = filename;
            try
            {
                if (File.Exists(filename))
                {
                    string AttachFileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filename), System.IO.Path.GetFileNameWithoutExtension(Node.Name) + "_App-Ausschnitt.jpg");
                    File.Copy(filename, AttachFileName, true);

                    attachfile = AttachFileName;
                }

            }
            catch (Exception)
            {

            }
            return attachfile;
        }


        /// <summary>
        /// Static, so a handler receives tab requests from every instance. It is raised with no
        /// null check, so a handler must be attached before any tab switch.
        /// </summary>
        public static event OnGoToTab GoToTab;

  
        /// <summary>
        /// Writes the file's current rotation into the caller's info object, then inserts the
        /// rendering row and the extract row, sharing one timestamp, in one transaction. The
        /// extract row links to the result of the rendering insert, so the order matters. The inner
        /// awaits drop the captured context, so no UI is touched here.
        /// </summary>
        private async Task<FileExtractRow> InsertIntoDatabaseAsync(ZaltenexDataSource ds, FileNode file, RenderingInfo info)
        {
            int? rotation = await Context.CurrentSpace.GetFileRotationInfoAsync(file.Id);
            info.ImageRotation = rotation;

            IDatabase db = await ds.OpenDatabaseAsync().ConfigureAwait(false);
            DateTimeOffset ts = DateTimeOffset.Now;

            db.BeginTransaction();
            var rstore = new RenderingStore(db, Context.Serializer);
            var car = new FileExtractStore(db, Context.Serializer);
            var upd = await rstore.InsertAsync(ts, info).ConfigureAwait(false);
            var efr = await car.InsertAsync(ts, file, upd).ConfigureAwait(false);   
            await db.CommitAsync().ConfigureAwait(false);
            
            return efr;
        }

        /// <summary>
        /// Static variant that also links the extract to an image through a localization row. It
        /// uses the info's own timestamp and source file id. Nullable.Value throws
        /// InvalidOperationException when either is null.
        /// </summary>
        public static async Task<FileExtractRow> CloneIntoDatabaseAsync(AppContext context, ZaltenexDataSource ds, RenderingInfo info, ImageInfo ii)
        {
            var file = new FileNode();
            file.Id = info.SourceFileId.Value;

            IDatabase db = await ds.OpenDatabaseAsync().ConfigureAwait(false);
            DateTimeOffset ts = info.Timestamp.Value;

            db.BeginTransaction();
            var car = new SnagLocalizationStore(db, context.Serializer);
            var rstore = new RenderingStore(db, context.Serializer);
            var store = new FileExtractStore(db, context.Serializer);
            var upd = await rstore.InsertAsync(ts, info).ConfigureAwait(false);
            var efr = await store.InsertAsync(ts, file, upd).ConfigureAwait(false);
            await car.InsertAsync(ts, efr, ii).ConfigureAwait(false);
            await db.CommitAsync().ConfigureAwait(false);
            return efr;
        }

        #region IDisposable Store
        private void Dispose(bool disposing)
        {
            // This runs on both the dispose and the finalizer path, so the bound display URI is
            // blanked either way.
            DisplayFileUri = "about:blank";
            if (disposing)
            {
                // Detaches the handlers attached in the constructor, so the menu items and buttons
                // no longer call into this instance.
                buttonPaint.Click -= buttonPaint_Click;
                buttonMark.Click -= buttonMark_Click;
                buttonCancel.Click -= buttonCancel_Click;
                buttonConfirm.Click -= buttonConfirm_Click;
                buttonShare.Click -= buttonShare_Click;

                menuItemTool.Click -= menuItemTool_Click;
                menuItemLine.Click -= menuItemLine_Click;
                menuItemArrow.Click -= menuItemArrow_Click;
                menuItemPen.Click -= menuItemPen_Click;
                menuItemPoint.Click -= menuItemPoint_Click;
                menuItemRectangle.Click -= menuItemRectangle_Click;
                menuItemCheckMark.Click -= menuItemCheckMark_Click;
                menuItemCross.Click -= menuItemCross_Click;
                menuItemErase.Click -= menuItemErase_Click;
                menuItemColor.Click -= menuItemTool_Click;
                menuItemRed.Click -= menuItemRed_Click;
                menuItemGreen.Click -= menuItemGreen_Click;
                menuItemBlue.Click -= menuItemBlue_Click;
                menuItemOrange.Click -= menuItemOrange_Click;
                menuItemWidth.Click -= menuItemTool_Click;
                menuItemVeryThin.Click -= menuItemVeryThin_Click;
                menuItemThin.Click -= menuItemThin_Click;
                menuItemMiddle.Click -= menuItemMiddle_Click;
                menuItemThick.Click -= menuItemThick_Click;
                menuItemVeryThick.Click -= menuItemVeryThick_Click;
                menuItemEdit.Click -= menuItemTool_Click;
                menuItemUndo.Click -= menuItemUndo_Click;
                menuItemRedo.Click -= menuItemRedo_Click;
            
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer only repeats the blanking of the display URI, so it is suppressed
            // after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        ~FileTreeImageViewModel()
        {
            Dispose(false);
        }
        #endregion IDisposable Store


        /// <summary>
        /// Resets the view to idle. Setting Action to Cancel turns painting off, and clearing the
        /// ellipse and the pending state rebuilds the app bar. While the marking hint area is
        /// visible, the hint text is refreshed and the marks are reloaded; ShowMarksForPlan is
        /// async void and is not awaited.
        /// </summary>
        public override void Actualise()
        {
            NewMarkForDuplicate = null;
            this.ClearEllipse();
            Action = ViewAction.Cancel;
            PendingAcquisition = false;
            MarkingHintTextVisibility = Visibility.Collapsed;
            NotifyOfPropertyChange(() => ShowFilterMarkingBackground);
            NotifyOfPropertyChange(() => VisibilityMarkingBackground);

            if (MarkingHintAreaVisibility == Visibility.Visible) 
            {
                ActualiseMarkingControls();
                DuplicateSetingsVisibility = Visibility.Collapsed;
                ShowMarksForPlan();
            }
        }

        /// <summary>
        /// Downloads the display version of the file with progress updates, then decides how to
        /// show it from the local file's extension. Images go to the web view, .wexbim to the IFC
        /// view, and anything else is launched externally with the relaunch hint. Errors are logged
        /// and shown. ActualiseMarkingControls and the base initialisation run afterwards even when
        /// loading failed.
        /// </summary>
        protected override async void OnInitialize()
        {
            this.IsWaiting = true;
            try
            {                
                int fileId = Node.Id;
                IfcBrowserVisibility = Visibility.Collapsed;
                WebBrowserVisibility = Visibility.Collapsed;
                ProgressBarVisibility = Visibility.Visible;

                string extension = System.IO.Path.GetExtension(Node.Name);
                // IFC models are requested in their converted .wexbim display form, which the IFC
                // viewer loads.
                if (extension.Equals(".ifc", StringComparison.InvariantCultureIgnoreCase))
                    extension = ".wexbim";

                ZaltenexDataSource ds = Context.GetDataSource(RetrievalMode.Remote);
                bool success = false;
                using (var http = await ds.HttpFactoryAsync())
                {                    
                    success = await ds.EnsureDisplayFile(http, fileId, extension, delegate(TaskObservables to)
                        {
                            to.Received.Subscribe(delegate(System.Net.Http.Handlers.HttpProgressEventArgs e)
                            {
                                // Each transfer event replaces the progress range and value.
                                // Reading Progress afterwards recomputes the percentage text.
                                Progress.Maximum = (int) e.TotalBytes;
                                Progress.Minimum = 0;
                                Progress.Value = (int)e.BytesTransferred;
                            });
                        }
                    );
                }
                
                // The bar is forced to complete whether or not the transfer succeeded.
                Progress.Value = Progress.Maximum;
                // A failed transfer only changes the text. The lookup below still runs, and it can
                // still yield a file.
                if (!success)
                {
                    ProgressText = "Datei " + this.Title + " konnte vom Server nicht abgerufen werden.";
                }
                
                Uri file = await Context.DataSource.GetDisplayFileUri(fileId, extension);
                if (file != null)
                {
                    this.Uri = file;
                    string localPath = file.LocalPath;
                    string fileType = System.IO.Path.GetExtension(localPath);
                    // Extension checks ignore case, so ".JPG" counts as an image.
                    bool isImage = new[] { ".png", ".jpg", ".jpeg" }.Any(e => e.Equals(fileType, StringComparison.InvariantCultureIgnoreCase));

                    bool isIfc = ".wexbim".Equals(fileType, StringComparison.InvariantCultureIgnoreCase);

                    ProgressBarVisibility = Visibility.Collapsed;
                    IfcBrowserVisibility = Visibility.Collapsed;
                    // Non-image, non-model files are launched, and assigning LaunchFile raises
                    // NotifyLanunchFile so the view can open them.
                    if (!isImage && !isIfc)
                    {
                        await this.Launch(file);
                        
                        var t = new FileNode
                        {
                            AbsolutePath = localPath,
                            Name = Node.Name
                        };
                        LaunchFile = t;
                        HintAreaVisibility = Visibility.Visible;
                    }
                    else
                    {
                        if (isIfc)
                        {
                            WebBrowserVisibility = Visibility.Collapsed;
                            IfcBrowserVisibility = Visibility.Visible;
                            // Setting the path raises NotifyIfcFile right away, after the IFC view
                            // has been made visible.
                            IfcFileUri = localPath;
                            var t = new FileNode
                            {
                                AbsolutePath = localPath,
                                Name = Node.Name
                            };
                            
                        }
                        else
                        {
                            // The web view shows the local image. Making it visible rebuilds the
                            // app bar with the marking buttons.
                            DisplayFileUri = localPath;
                            WebBrowserVisibility = Visibility.Visible;
                        }
                    }                    
                }                
            }
            catch (NetworkingException ex)
            {
                NLog.LogManager.GetLogger("general").Error(ex, "[FileTree_OnInitialize] Error:" + ex.Message + " StackTrace: " + ex.StackTrace);
                // A 2FA authorisation error shows the server's own message. Other network errors
                // show a generic no-connection message.
                if (ex.NetworkingErrorType == NetworkingErrorType.Unauthorized2FA)
                {
                    MessageBox.Show(ex.Message);
                }
                else
                {
                    MessageBox.Show("Fehler: Wahrscheinlich steht zur Zeit keine Datenverbindung zur Verfügung.");
                }
            }
            catch (Exception ex)
            {
                // A general failure blanks the bound display URI before reporting.
                this.DisplayFileUri = "";
                NLog.LogManager.GetLogger("general").Error(ex, "[FileTree_OnInitialize] Error:" + ex.Message + " StackTrace: " + ex.StackTrace);
                MessageBox.Show("Fehler: Wahrscheinlich steht zur Zeit keine Datenverbindung zur Verfügung.");
            }
            finally
            {
                this.IsWaiting = false;
            }

            // Runs after the finally block, so the hint text is set even when loading failed.
            ActualiseMarkingControls();
            base.OnInitialize();
        }

        /// <summary>
        /// Same flow as OnInitialize but for the original file. The result is launched externally
        /// and set as LaunchFile so it can be reopened.
        /// </summary>
        protected async Task downloadOriginalFile()
        {
            this.IsWaiting = true;
            try
            {

                int fileId = Node.Id;
                HintAreaVisibility = Visibility.Collapsed;
                ProgressBarVisibility = Visibility.Visible;

                string extension = System.IO.Path.GetExtension(Node.Name);

                ZaltenexDataSource ds = Context.GetDataSource(RetrievalMode.Remote);
                bool success = false;
                using (var http = await ds.HttpFactoryAsync())
                {
                    success = await ds.EnsureDisplayOriginalFile(http, fileId, extension, delegate(TaskObservables to)
                    {
                        to.Received.Subscribe(delegate(System.Net.Http.Handlers.HttpProgressEventArgs e)
                        {
                            Progress.Maximum = (int)e.TotalBytes;
                            Progress.Minimum = 0;
                            Progress.Value = (int)e.BytesTransferred;
                        });
                    }
                    );
                }

                Progress.Value = Progress.Maximum;
                if (!success)
                {
                    ProgressText = "Datei " + this.Title + " konnte vom Server nicht abgerufen werden.";
                }

                // The download URI comes from a separate lookup from the display file used in
                // OnInitialize.
                Uri file = await Context.DataSource.GetDisplayFileDownloadUri(fileId, extension);
                if (file != null)
                {
                    this.Uri = file;
                    string localPath = file.LocalPath;
    
                    ProgressBarVisibility = Visibility.Collapsed;
                        // Launch is awaited before LaunchFile is set, so the launch event follows
                        // it.
                        await this.Launch(file);

                        var t = new FileNode
                        {
                            AbsolutePath = localPath,
                            Name = Node.Name
                        };
                        LaunchFile = t;
                 
                }
            }
            catch (NetworkingException ex)
            {
                NLog.LogManager.GetLogger("general").Error(ex, "[FileTree_OnInitialize] Error:" + ex.Message + " StackTrace: " + ex.StackTrace);
                if (ex.NetworkingErrorType == NetworkingErrorType.Unauthorized2FA)
                {
                    MessageBox.Show(ex.Message);
                }
                else
                {
                    MessageBox.Show("Fehler: Wahrscheinlich steht zur Zeit keine Datenverbindung zur Verfügung.");
                }
            }
            catch (Exception ex)
            {
                this.DisplayFileUri = "";
                NLog.LogManager.GetLogger("general").Error(ex, "[FileTree_downloadOriginalFile] Error:" + ex.Message + " StackTrace: " + ex.StackTrace);
                MessageBox.Show("Fehler: Wahrscheinlich steht zur Zeit keine Datenverbindung zur Verfügung. ");
            }
            finally
            {
                this.IsWaiting = false;
            }
        }

        /// <summary>
        /// Uses the URI stored by the last successful load in OnInitialize or downloadOriginalFile.
        /// </summary>
        public async Task Launch()
        {
            await this.Launch(Uri);
        }

        private async Task Launch(Uri uri)
        {
        }


        #region Android

        /// <summary>
        /// A new command is created on each read of the property.
        /// </summary>
        public System.Windows.Input.ICommand ReOpenDocument
        {
            get
            {
                return new MvxCommand(ReOpenDocumentAndroid);
            }
        }

        private void ReOpenDocumentAndroid()
        {
            // Assigning the same value raises the launch event again, as the LaunchFile setter
            // notifies without comparing.
            this.LaunchFile = this.LaunchFile;
        }

        public System.Windows.Input.ICommand ToggleVisibilityMarking
        {
            get
            {
                return new MvxCommand(ToggleVisibilityMarkingAndroid);
            }
        }

        /// <summary>
        /// Ignored during duplicate selection. Otherwise it flips mark visibility and calls
        /// Actualise, whose ShowMarksForPlan passes an empty list while marks are hidden.
        /// </summary>
        private void ToggleVisibilityMarkingAndroid()
        {
            if (Action != ViewAction.DuplicateRecords && Action != ViewAction.SelectMarkingForDuplicate)
            {
                this.MarkingVisible = !this.MarkingVisible;
                NotifyOfPropertyChange(() => VisibilityMarkingBackground);
                Actualise();
            }
        }
        /// <summary>
        /// Returns the drawable name for the eye icon, matching MarkingVisible.
        /// </summary>
        public string VisibilityMarkingBackground
        {
            get
            {
                if (this.MarkingVisible)
                    return "outline_visibility_white_24";
                else
                    return "outline_visibility_off_white_24";
            }
        }

        /// <summary>
        /// The "off" filter icon shows while a filter result is active. FiltersChangedAsync sets
        /// FilteredSnags to null when no rule applies.
        /// </summary>
        public string ShowFilterMarkingBackground
        {
            get
            {
                if (FilteredSnags != null)
                    return "outline_filter_list_off_white_24";
                else
                    return "outline_filter_list_white_24";
            }
        }

        #region MarkingHelp
        public System.Windows.Input.ICommand ShowMarkingHelp
        {
            get
            {
                return new MvxCommand(DoShowMarkingHelpDialog);
            }
        }

        /// <summary>
        /// The wait spinner stays up while the help HTML loads and is closed after the dialog
        /// opens.
        /// </summary>
        private async void DoShowMarkingHelpDialog()
        {
            IDialogService dserv = Mvx.Resolve<IDialogService>();
            Android.App.ProgressDialog pd = dserv.ShowWaitSpinner("Wird geladen...", "Mängel - Markierungen");
            string html = await dserv.GetMarkHelpHtml(Context);
            dserv.ShowHTMLDialog(html, "Hilfe");
            dserv.CloseWaitSpinner(pd);

        }

        private async void ButtonHelpIfc_Click(object sender, EventArgs e)
        {
            IDialogService dserv = Mvx.Resolve<IDialogService>();
            Android.App.ProgressDialog pd = dserv.ShowWaitSpinner("Wird geladen...", "Hilfe");
            string html = await dserv.GetIfcHelpHtml(Context);
            dserv.ShowHTMLDialog(html, "Hilfe");
            dserv.CloseWaitSpinner(pd);
        }


        public System.Windows.Input.ICommand AddMarking
        {
            get
            {
                return new MvxCommand(AddMarkingAndroid);
            }
        }

        /// <summary>
        /// Shows the marking instructions when marking is allowed. Unlike ActualiseMarkingControls,
        /// any pending request other than "NewMark" gets the new-snag text, and the hint is made
        /// visible.
        /// </summary>
        private async void AddMarkingAndroid()
        {

            if (Action != ViewAction.DuplicateRecords && Action != ViewAction.SelectMarkingForDuplicate)
            {
                this.ActualiseMarkingControls();
                if (this.CanAddMark())
                {
                    this.DuplicateSetingsVisibility = Visibility.Collapsed;
                    if (context.Bus.PointForNewSnag != null && context.Bus.PointForNewSnag.Action == "NewMark")
                    {
                        this.MarkingHintText = "Um die Markierung zu setzen drücken Sie lange an einer Stelle im Plan. "
                            + "Anschließen klicken Sie auf das Häkchen um diese in den ausgewählten Mangel zu übernehmen.";
                    }
                    else
                    {
                        this.MarkingHintText = "Um die Markierung zu setzen drücken Sie lange an einer Stelle im Plan. Anschließen klicken Sie auf das Häkchen "
                            + "um einen neuen Mangel auf Basis der Markierung zu erstellen.";
                    }
                    this.MarkingHintTextVisibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Marking needs the snag module, a loaded tree whose user may add items, and a tree field
        /// named Char049 (case-insensitive) with write access. Any missing piece returns false.
        /// </summary>
        private bool CanAddMark()
        {
            bool result = false;
            if (HPI.ModulMaengel && SnagTree != null && SnagTree.UserCanAddItems)
            {
                Tree3Info.Field f = SnagTree.Fields.Where(fld => fld.Intern.Equals("Char049", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

                if (f != null && f.Access == Tree3Info.Field.AccEnum.Write)
                {
                    result = true;
                }
            }
            return result;
        }

        public System.Windows.Input.ICommand CopyMarking
        {
            get
            {
                return new MvxCommand(CopyMarkingAndroid);
            }
        }

        /// <summary>
        /// Starts duplicate selection once marks are on the plan. MarksForPlan is null until
        /// ShowMarksForPlan has run, which also leads to the message. The blue colour is set after
        /// the hint text, because setting the text resets the colour.
        /// </summary>
        private async void CopyMarkingAndroid()
        {
            if (MarksForPlan != null && MarksForPlan.Count > 0)
            {
                if (Action != ViewAction.DuplicateRecords && Action != ViewAction.SelectMarkingForDuplicate)
                {
                    ClearEllipse();
                    // DuplicateRecords with PendingAcquisition rebuilds the app bar to show only
                    // cancel. A tapped mark then goes through doJumpToSnagForMark.
                    Action = ViewAction.DuplicateRecords;
                    PendingAcquisition = true;
                    NotifyOfPropertyChange(() => ShowFilterMarkingBackground);
                    NotifyOfPropertyChange(() => VisibilityMarkingBackground);
                    MarkingHintText = "Wählen Sie jetzt eine Markierung aus um den damit verbundenen Mangel zu duplizieren. Die Auswahl funktioniert durch langes Drücken auf das Markierungssymbol";
                    MarkingHintTextColor = "#93D9FF";
                    MarkingHintTextVisibility = Visibility.Visible;
                    DuplicateSetingsVisibility = Visibility.Visible;
                }
            }
            else
            {
                await MessageBox.ShowAsync(context.Tr("This function is only available if there is at least one marker on the plan.", "Diese Funktion steht erst zur Verfügung, wenn mindestens eine Markierung auf dem Plan vorhanden ist.", ""),
                    "Keine Markierungen vorhanden", "OK", "", false);
            }
        }

        public System.Windows.Input.ICommand DuplicateSettingsCommand
        {
            get
            {
                return new MvxCommand(ShowDuplicateRecordSettingsDialog);
            }
        }

        public void ShowDuplicateRecordSettingsDialog()
        {
            Mvx.Resolve<IDialogService>().ShowSnagDuplicateSettings(context);
        }


        public System.Windows.Input.ICommand ShowFilterMarking
        {
            get
            {
                return new MvxCommand(ShowFilterMarkingAndroid);
            }
        }

        /// <summary>
        /// The rotated marks last drawn on this plan. CopyMarkingAndroid uses it to check that at
        /// least one mark exists.
        /// </summary>
        public List<RenderingInfoExt> MarksForPlan { get; private set; }

        /// <summary>
        /// Loads rooms and current snags and opens the filter view, passing the current Filters and
        /// FiltersChangedAsync as the callback. IsWaiting is reset even if loading throws.
        /// </summary>
        private async void ShowFilterMarkingAndroid()
        {
            if (Action != ViewAction.DuplicateRecords && Action != ViewAction.SelectMarkingForDuplicate)
            {
                IsWaiting = true;
                try
                {
                    SnagsDataSource snags = Context.DataSource.Snags;
                    RoomInfo = await snags.GetRoomsInfo();
                    List<SnagRecord> snagRecords = (await snags.Manager.GetCurrentSnags()).ToList();
                    FilterListViewModel filter = new FilterListViewModel(Context, this.SnagTree, snagRecords, this.Filters, FiltersChangedAsync, gcn, RoomInfo, GetPickerViewModel, await Context.DataSource.IsSnagFeedbackEnabledAsync());
                    gcn.Go(filter);
                }
                finally
                {
                    IsWaiting = false;
                }
            }
        }

        private System.Collections.Generic.IList<FilterInfoBase> Filters;


        private RoomInfo RoomInfo;

        private TreeMemberEditViewModel.GetPickerViewModelDelegate GetMemberPickerViewModel;

        private RoomEditViewModel.GetPickerViewModelDelegate GetPickerViewModel;

        private System.Collections.Generic.List<SnagRecord> FilteredSnags;

        /// <summary>
        /// Stores the new filters and computes FilteredSnags, which ShowMarksForPlan passes to
        /// GetMarks. Only the filter icon is refreshed here; the marks are redrawn on the next
        /// ShowMarksForPlan.
        /// </summary>
        private async Task FiltersChangedAsync(IList<FilterInfoBase> newFilters)
        {
            Filters = newFilters;
            List<List<FilterBase>> filters;
            if (Filters != null)
            {
                // the user may have made no useful filter selections; filter out all filters that do not
                // contain any FilterRule in a List<FilterRule>
                filters = Filters.Select(fi => fi.GetFilter()).Where(f => f != null && f.Count > 0).ToList();
            }
            else
            {
                filters = null;
            }

            SnagsDataSource snags = Context.DataSource.Snags;
            List<SnagRecord> snagRecords = (await snags.Manager.GetCurrentSnags()).ToList();
            IList<SnagRecord> filteredSnags = null;

            // With no usable filter, FilteredSnags becomes null and the filter icon shows as
            // inactive.
            if (filters != null && filters.Count > 0)
            {
                // A snag passes when every filter group has at least one rule that includes it.
                // Example: groups [[A, B], [C]] keep a snag when (A or B) and C hold.
                filteredSnags =
                    snagRecords.Where(snag => !filters.Any(fs => !fs.Any(f => f.Include(snag)))).ToList();
            }


            this.FilteredSnags = filteredSnags != null ? filteredSnags.ToList() : null;
            NotifyOfPropertyChange(() => ShowFilterMarkingBackground);
        }

        /// <summary>
        /// Loads marks, keeps those on this file that have a position (or none while marks are
        /// hidden), maps them to the current image, hands them to the view and stores them in
        /// MarksForPlan. A pending "ShowMark" request highlights its mark.
        /// </summary>
        private async void ShowMarksForPlan()
        {

            SnagsDataSource snags = Context.DataSource.Snags;
            List<RenderingInfoExt> marks = await snags.GetMarks("all marks", FilteredSnags);
            List<RenderingInfoExt> list = new List<RenderingInfoExt>();
            if (MarkingVisible)
            {
                list.AddRange(marks.Where(m => m.SourceFileId == Node.Id && m.MarkingPosition != null));
            }

            RenderingInfoExt mark = null;
            if (Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Action == "ShowMark")
            {
                mark = Context.Bus.PointForNewSnag.Renderinginfo;
            }

            List<RenderingInfoExt> marksDrawed = await CalcPosition(list, mark);
            NotifyShowMarks(marksDrawed);
            DrawType = DrawTypeEnum.MarkingPoint;
            if (mark != null)
            {
                // A request whose mark is found is cleared, so it is highlighted once. An
                // unmatched request stays on the bus.
                if (marksDrawed.Any(m => m.isToShow))
                {
                    Context.Bus.PointForNewSnag = null;
                }
            }
            MarksForPlan = marksDrawed;
            // MarksForPlan changed, so bindings on the duplicate settings visibility are
            // refreshed.
            NotifyOfPropertyChange(() => DuplicateSetingsVisibility);

        }
        public delegate void OnGoToTab(string TabName);

        public delegate void OnLaunchFile(FileNode node);

        public delegate void OnNotifyShowMarks(List<RenderingInfoExt> marks);

        public delegate void OnPreserverEllipse(Windows.Foundation.Point ep);

        public delegate void OnLaunchIfcFile(string path);

        /// <summary>
        /// Asks the current space for the IFC details of this node. NodeId gives 0 when no node is
        /// set.
        /// </summary>
        public async Task<TorbenoIfc> GetFileIfcInfo()
        {
            return await context.CurrentSpace.GetFileIfcInfoAsync(this.NodeId);
        }
        #endregion Android
    }
    #endregion
}
