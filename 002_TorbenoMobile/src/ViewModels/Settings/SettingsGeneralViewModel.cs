/*
 * Builds a settings screen's bindable state from stored preferences and server-supplied styling,
 * and writes most changes straight back to the shared State. The constructor fills the option
 * lists and picks each current selection, falling back to the first or last entry when nothing
 * matches. It then decides for each of the four colors whether the server dictates it, and only
 * then subscribes its own PropertyChanged handler. That handler runs the GPS consent flow,
 * confirms and carries out a move of stored data between internal storage and SD card, saves
 * State, and pushes color changes into the current space's styles. Color pickers go through
 * ShowColorDialog, which leaves the slot being edited in commandParam for the dialog callback to
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;

namespace Torbeno.Mobile.ViewModels.Settings
{
  /// <summary>
  /// Members used here but not declared here, such as State, Context, context, CurrentSpace and
  /// NotifyOfPropertyChange, come from the base class hierarchy.
  /// </summary>
  public class SettingsGeneralViewModel : FrameViewModelBase
  {
    /// <summary>
    /// Used to reset navigation after a storage move and to refresh the application bar after a
    /// color change.
    /// </summary>
    private IComposedNavigationService ComposedNavigation;

    /// <summary>
    /// Backing fields for the flags; each public setter stores the value here, copies it into State
    /// and then raises the change notification.
    /// </summary>
    private bool _IncludeGpsData;
    private bool _SendSystemInfoToZaltenex;
    private bool _autostartRoomQRCodeScan;
    private bool _autocompleteActive;

    private bool _SyncDWGFiles;
    private bool _disableBrowserAuthentication;

    /// <summary>
    /// Every visibility starts Collapsed; the constructor sets the ones it needs.
    /// </summary>
    private System.Windows.Visibility _QRSettVisibility =
        System.Windows.Visibility.Collapsed;

    private System.Windows.Visibility _autocompleteVisibility =
        System.Windows.Visibility.Collapsed;
    private System.Windows.Visibility _disableBrowserAuthenticationVisibility =
        System.Windows.Visibility.Collapsed;

    private System.Windows.Visibility _GpsDataVisibility =
        System.Windows.Visibility.Collapsed;

    private bool _SaveOnSDCard;

    /// <summary>
    /// In each Pair the second constructor argument is what Key returns, as the Key comparisons
    /// against stored values show; the first is the label shown.
    /// </summary>
    private List<Pair<int?>> _ImageSizes;
    private Pair<int?> _SelectedImageSize;

    private List<Pair<TimeSpan?>> _PictureDiffCriterions;
    private Pair<TimeSpan?> _SelectedPictureDiffCriterion;

    private List<Pair<int?>> _JpegQualities;
    private Pair<int?> _SelectedJpegQuality;

    private List<Pair<string>> _ColorPalette;
    private Pair<string> _SelectedMenuBarBackgroundColor;
    private System.Windows.Visibility _SelectedMenuBarBackgroundColorVisibility = System.Windows.Visibility.Collapsed;

    private Pair<string> _SelectedTabHostBackgroundColor;
    private System.Windows.Visibility _SelectedTabHostBackgroundColorVisibility = System.Windows.Visibility.Collapsed;

    private Pair<string> _SelectedTabHostSelectedBackgroundColor;
    private System.Windows.Visibility _SelectedTabHostSelectedBackgroundColorVisibility = System.Windows.Visibility.Collapsed;

    private Pair<string> _SelectedTilesBackgroundColor;
    private System.Windows.Visibility _SelectedTilesBackgroundColorVisibility = System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Slot number 1 to 4 chosen by ShowColorDialog and read later by
    /// HandlerShowColorDialogClickOK, so it must not change while a picker is open.
    /// </summary>
    private int commandParam;
    private readonly Java.Util.Concurrent.Semaphore dialogSemaphore = new Java.Util.Concurrent.Semaphore(0, true);
    private SpaceAdministration SpaceAdministration;

    /// <summary>
    /// Read by the color branch of the property-changed handler; it is true while the constructor
    /// assigns the initial colors and reset to false afterwards.
    /// </summary>
    private bool blockChange = false;
    /// <summary>
    /// One-shot flag: while true, the next SaveOnSDCard change skips the storage-change
    /// confirmation. The SaveOnSDCard setter clears it right after notifying, so it covers one
    /// assignment only.
    /// </summary>
    private bool SaveOnSDCard_BlockOnChanged;

    public SettingsGeneralViewModel(AppContext context, IComposedNavigationService composedNavigation,
        IFragmentNavigationService navigation, SpaceAdministration spaceAdministration, HomePageInfo hpi) :
      base(context, navigation,
        context.Tr("Settings", "Einstellungen", "Paramètres"))
    {
      SpaceAdministration = spaceAdministration;

      ComposedNavigation = composedNavigation;

      // Quality options 60 to 100 percent, each labeled like "80%".
      JpegQualities = new List<Pair<int?>>(
                new int[] { 60, 70, 80, 90, 100 }.Select(s => new Pair<int?>(s.ToString() + "%", s)));
      // Size 0 stands for the original size and gets its own label; every other size is labeled
      // like "1600 Pixel".
      ImageSizes = new List<Pair<int?>>(
                new int[] { 0, 800, 1200, 1600, 2000, 2500, 3000 }.Select(s => s > 0 ?
                    new Pair<int?>(s.ToString() + " Pixel", s) :
                    new Pair<int?>("Originalgröße", s)));
      // Labels are padded to the same width; keys are hex RGB codes that are compared with stored
      // colors and written into the space styles.
      var palette = new List<Pair<string>>();
      palette.Add(new Pair<string>(" Schwarz   ", "#000000"));
      palette.Add(new Pair<string>(" Rot       ", "#FF0000"));
      palette.Add(new Pair<string>(" Dunkelrot ", "#8B0000"));
      palette.Add(new Pair<string>(" Hellblau  ", "#0099FF"));
      palette.Add(new Pair<string>(" Blau      ", "#0000FF"));
      palette.Add(new Pair<string>(" Grün      ", "#008000"));
      palette.Add(new Pair<string>(" Dunkelgrün", "#006400"));
      palette.Add(new Pair<string>(" Orange    ", "#FF9900"));
      ColorPalette = palette;


      // Labels come from ToReadableString: 5 minutes gives "5 Minute(n)", 3 hours gives "3
      // Stunde(n)".
      PictureDiffCriterions = new TimeSpan[] {
                TimeSpan.FromMinutes(5),
                TimeSpan.FromMinutes(10),
                TimeSpan.FromMinutes(30),
                TimeSpan.FromHours(1),
                TimeSpan.FromHours(3),
                TimeSpan.FromHours(12) }.Select(ts =>
                new Pair<TimeSpan?>(ToReadableString(ts), ts)).ToList();

      // Picks the entry whose key equals the stored size, otherwise the first entry (original
      // size). The setter writes the chosen key back into State, so an unmatched stored value such
      // as 1500 becomes 0.
      SelectedImageSize = ImageSizes.SingleOrDefault(p =>
                p.Key == State.GetCapturedImageSize(Context.CurrentSpace))
                ?? ImageSizes.First();

      SelectedJpegQuality = JpegQualities.SingleOrDefault(p =>
                p.Key == State.GetJpegQuality(Context.CurrentSpace))
                ?? JpegQualities.First();

      SelectedPictureDiffCriterion = PictureDiffCriterions.SingleOrDefault(p =>
                p.Key == State.GetPictureDiffCriterion())
                ?? PictureDiffCriterions.First();
      // Waits synchronously for the home screen info; it decides which colors come from the server
      // and whether the autocomplete and QR options appear.
      HomePageInfo hInfo = Context.DataSource.GetHomeScreenInfo().Result;
      blockChange = true;
      // A color counts as server-side only if the styling exists, the version is at least 1, a
      // space is open and the color code is not blank. It is then labeled "Serverseitig" and its
      // Serverside flag blocks the picker for that slot.
      if (hInfo != null && hInfo.AppStyling != null && hInfo.MoCoVersion != null && hInfo.MoCoVersion >= 1 &&
          CurrentSpace != null && !string.IsNullOrWhiteSpace(hInfo.AppStyling.SecondaryColor.ColorCode))
      {
        SelectedMenuBarBackgroundColor = new Pair<string>("Serverseitig", hInfo.AppStyling.SecondaryColor.ColorCode);
        SelectedMenuBarBackgroundColorVisibility = Visibility.Visible;
        SelectedMenuBarBackgroundColorServerside = true;
      }
      else
      {
        // Otherwise the color stored on the space is looked up in the palette, falling back to the
        // first entry (black) when no palette key matches.
        SelectedMenuBarBackgroundColor = ColorPalette.SingleOrDefault(p =>
                  p.Key == CurrentSpace.GetMenuBarBackgroundColor())
                  ?? ColorPalette.First();
        SelectedMenuBarBackgroundColorVisibility = Visibility.Visible;
      }

      if (hInfo != null && hInfo.AppStyling != null && hInfo.MoCoVersion != null && hInfo.MoCoVersion >= 1 &&
          CurrentSpace != null && !string.IsNullOrWhiteSpace(hInfo.AppStyling.BarColor.ColorCode))
      {
        SelectedTabHostBackgroundColor = new Pair<string>("Serverseitig", hInfo.AppStyling.BarColor.ColorCode);
        SelectedTabHostBackgroundColorVisibility = Visibility.Visible;
        SelectedTabHostBackgroundColorServerside = true;
      }
      else
      {
        SelectedTabHostBackgroundColor = ColorPalette.SingleOrDefault(p =>
                  p.Key == CurrentSpace.GetTabHostBackgroundColor())
                  ?? ColorPalette.First();
        SelectedTabHostBackgroundColorVisibility = Visibility.Visible;
      }

      if (hInfo != null && hInfo.AppStyling != null && hInfo.MoCoVersion != null && hInfo.MoCoVersion >= 1 &&
          CurrentSpace != null && !string.IsNullOrWhiteSpace(hInfo.AppStyling.BarTextColor.ColorCode))
      {
        SelectedTabHostSelectedBackgroundColor = new Pair<string>("Serverseitig", hInfo.AppStyling.BarTextColor.ColorCode);
        SelectedTabHostSelectedBackgroundColorVisibility = Visibility.Visible;
        SelectedTabHostSelectedBackgroundColorServerside = true;
      }
      else
      {
        // For the selected-tab and tiles colors the fallback is the last palette entry (orange),
        // not the first.
        SelectedTabHostSelectedBackgroundColor = ColorPalette.SingleOrDefault(p =>
                  p.Key == CurrentSpace.GetTabHostSelectedBackgroundColor())
                  ?? ColorPalette.Last();
        SelectedTabHostSelectedBackgroundColorVisibility = Visibility.Visible;
      }

      if (hInfo != null && hInfo.AppStyling != null && hInfo.MoCoVersion != null && hInfo.MoCoVersion >= 1 &&
          CurrentSpace != null && !string.IsNullOrWhiteSpace(hInfo.AppStyling.PrimaryColor.ColorCode))
      {
        SelectedTilesBackgroundColor = new Pair<string>("Serverseitig", hInfo.AppStyling.PrimaryColor.ColorCode);
        SelectedTilesBackgroundColorVisibility = Visibility.Visible;
        SelectedTilesBackgroundColorServerside = true;
      }
      else
      {
        SelectedTilesBackgroundColor = ColorPalette.SingleOrDefault(p =>
                  p.Key == CurrentSpace.GetTilesBackgroundColor())
                  ?? ColorPalette.Last();
        SelectedTilesBackgroundColorVisibility = Visibility.Visible;
      }
      // Initial color assignment is done.
      blockChange = false;

      GpsDataVisibility = Visibility.Visible;
      IncludeGpsData = State.CaptureGpsData;
      SyncDWGFiles = State.SyncDWGFiles;
      // The browser authentication option exists only on Android 6.0 (API 23, M) and later.
      if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
      {
        DisableBrowserAuthenticationVisibility = Visibility.Visible;
        DisableBrowserAuthentication = State.DisableBrowserAuthentication;
      }
      else
      {
        // On older versions the option is forced on and hidden; the setter also writes true into
        // State.
        DisableBrowserAuthentication = true;
        DisableBrowserAuthenticationVisibility = Visibility.Collapsed;
      }

      // Autocomplete needs both the module flag from the home screen info and Android M or later;
      // otherwise it is forced off, and that value is written into State too.
      if (hInfo != null && hInfo.ModulMaengel && Build.VERSION.SdkInt >= BuildVersionCodes.M)
      {
        AutocompleteVisibility = Visibility.Visible;
        AutocompleteActive = State.AutocompleteActive;
      }
      else
      {
        AutocompleteActive = false;
        AutocompleteVisibility = Visibility.Collapsed;
      }
      
      
      SendSystemInfoToZaltenex = State.SendSystemInfoToZaltenex;

      // Each assignment to SaveOnSDCard clears the flag, so it is set again before the forced
      // false on devices with no SD card; that forced value is also written back into State.
      SaveOnSDCard_BlockOnChanged = true;
      SaveOnSDCard = State.SaveOnSDCard;
      if (!Context.ExternalStorageSDCardExists())
      {
        SaveOnSDCard_BlockOnChanged = true;
        SaveOnSDCard = false;
      }

      AutostartRoomQRCodeScan = State.AutostartRoomQRCodeScan;
      // The QR scan option is shown only when the module flag is set.
      QRSettVisibility = hInfo != null && hInfo.ModulMaengel ? Visibility.Visible : Visibility.Collapsed;
      // Subscribed last, so none of the constructor's assignments reach the handler.
      PropertyChanged += SettingsGeneralViewModel_PropertyChanged;
    }


    /// <summary>
    /// Turning this on starts the consent and permission flow in the property-changed handler,
    /// which may set it back to false.
    /// </summary>
    public bool IncludeGpsData
    {
      get
      {
        return _IncludeGpsData;
      }

      set
      {
        _IncludeGpsData = value;
        State.CaptureGpsData = value;
        NotifyOfPropertyChange(() => IncludeGpsData);
      }
    }

    public bool SendSystemInfoToZaltenex
    {
      get
      {
        return _SendSystemInfoToZaltenex;
      }

      set
      {
        _SendSystemInfoToZaltenex = value;
        State.SendSystemInfoToZaltenex = value;
        NotifyOfPropertyChange(() => SendSystemInfoToZaltenex);
      }
    }

    public bool AutostartRoomQRCodeScan
    {
      get
      {
        return _autostartRoomQRCodeScan;
      }
      set
      {
        _autostartRoomQRCodeScan = value;
        State.AutostartRoomQRCodeScan = value;
        NotifyOfPropertyChange(() => AutostartRoomQRCodeScan);
      }
    }

    public bool AutocompleteActive
    {
      get
      {
        return _autocompleteActive;
      }
      set
      {
        _autocompleteActive = value;
        State.AutocompleteActive = value;
        NotifyOfPropertyChange(() => AutocompleteActive);
      }
    }

    public System.Windows.Visibility QRSettVisibility
    {
      get 
      {
        return _QRSettVisibility;
      }

      set
      {
        _QRSettVisibility = value;
        NotifyOfPropertyChange(() => QRSettVisibility);
      }
    }

    public Visibility AutocompleteVisibility
    {
      get
      {
        return _autocompleteVisibility;
      }

      set
      {
        _autocompleteVisibility = value;
        NotifyOfPropertyChange(() => AutocompleteVisibility);
      }
    }

    public Visibility DisableBrowserAuthenticationVisibility
    {
      get
      {
        return _disableBrowserAuthenticationVisibility;
      }

      set
      {
        _disableBrowserAuthenticationVisibility = value;
        NotifyOfPropertyChange(() => DisableBrowserAuthenticationVisibility);
      }
    }

    public Visibility GpsDataVisibility
    {
      get
      {
        return _GpsDataVisibility;
      }

      set
      {
        _GpsDataVisibility = value;
        NotifyOfPropertyChange(() => GpsDataVisibility);
      }
    }

    public bool SyncDWGFiles
    {
      get
      {
        return _SyncDWGFiles;
      }

      set
      {
        _SyncDWGFiles = value;
        State.SyncDWGFiles = value;
        NotifyOfPropertyChange(() => SyncDWGFiles);
      }
    }

    public bool DisableBrowserAuthentication
    {
      get
      {
        return _disableBrowserAuthentication;
      }

      set
      {
        _disableBrowserAuthentication = value;
        State.DisableBrowserAuthentication = value;
        NotifyOfPropertyChange(() => DisableBrowserAuthentication);
      }
    }

    /// <summary>
    /// The setter consumes SaveOnSDCard_BlockOnChanged after notifying. Any later change asks for
    /// confirmation unless the flag is set again first.
    /// </summary>
    public bool SaveOnSDCard
    {
      get
      {
        return _SaveOnSDCard;
      }

      set
      {
        _SaveOnSDCard = value;
        State.SaveOnSDCard = value;
        NotifyOfPropertyChange(() => SaveOnSDCard);
        SaveOnSDCard_BlockOnChanged = false;
      }
    }

    public List<Pair<int?>> ImageSizes
    {
      get
      {
        return _ImageSizes;
      }

      set
      {
        _ImageSizes = value;
        NotifyOfPropertyChange(() => ImageSizes);
      }
    }

    /// <summary>
    /// The value must not be null because its Key is copied into State; key 0 means original size.
    /// </summary>
    public Pair<int?> SelectedImageSize
    {
      get
      {
        return _SelectedImageSize;
      }

      set
      {
        _SelectedImageSize = value;
        State.CapturedImageSize = value.Key;
        NotifyOfPropertyChange(() => SelectedImageSize);
      }
    }

    public List<Pair<TimeSpan?>> PictureDiffCriterions
    {
      get
      {
        return _PictureDiffCriterions;
      }

      set
      {
        _PictureDiffCriterions = value;
        NotifyOfPropertyChange(() => PictureDiffCriterions);
      }
    }

    /// <summary>
    /// The chosen TimeSpan key is stored in State.PictureDiffCriterion.
    /// </summary>
    public Pair<TimeSpan?> SelectedPictureDiffCriterion
    {
      get
      {
        return _SelectedPictureDiffCriterion;
      }

      set
      {
        _SelectedPictureDiffCriterion = value;
        State.PictureDiffCriterion = value.Key;
        NotifyOfPropertyChange(() => SelectedPictureDiffCriterion);
      }
    }

    public List<Pair<int?>> JpegQualities
    {
      get
      {
        return _JpegQualities;
      }

      set
      {
        _JpegQualities = value;
        NotifyOfPropertyChange(() => JpegQualities);
      }
    }

    public Pair<int?> SelectedJpegQuality
    {
      get
      {
        return _SelectedJpegQuality;
      }

      set
      {
        _SelectedJpegQuality = value;
        State.JpegQuality = value.Key;
        NotifyOfPropertyChange(() => SelectedJpegQuality);
      }
    }

    /// <summary>
    /// Raises no notification; the list is set once in the constructor, before the handler is
    /// subscribed.
    /// </summary>
    public List<Pair<string>> ColorPalette
    {
      get
      {
        return _ColorPalette;
      }

      set
      {
        _ColorPalette = value;
      }
    }

    /// <summary>
    /// The color setters do not write State; they are persisted through the styles branch of the
    /// property-changed handler.
    /// </summary>
    public Pair<string> SelectedMenuBarBackgroundColor
    {
      get
      {
        return _SelectedMenuBarBackgroundColor;
      }

      set
      {
        _SelectedMenuBarBackgroundColor = value;
        NotifyOfPropertyChange(() => SelectedMenuBarBackgroundColor);
      }
    }

    public Visibility SelectedMenuBarBackgroundColorVisibility
    {
      get
      {
        return _SelectedMenuBarBackgroundColorVisibility;
      }

      set
      {
        _SelectedMenuBarBackgroundColorVisibility = value;
        NotifyOfPropertyChange(() => SelectedMenuBarBackgroundColorVisibility);
      }
    }

    public Pair<string> SelectedTabHostBackgroundColor
    {
      get
      {
        return _SelectedTabHostBackgroundColor;
      }
      set
      {
        _SelectedTabHostBackgroundColor = value;
        NotifyOfPropertyChange(() => SelectedTabHostBackgroundColor);
      }
    }

    public Visibility SelectedTabHostBackgroundColorVisibility
    {
      get
      {
        return _SelectedTabHostBackgroundColorVisibility;
      }

      set
      {
        _SelectedTabHostBackgroundColorVisibility = value;
        NotifyOfPropertyChange(() => SelectedTabHostBackgroundColorVisibility);
      }
    }


    public Pair<string> SelectedTabHostSelectedBackgroundColor
    {
      get
      {
        return _SelectedTabHostSelectedBackgroundColor;
      }

      set
      {
        _SelectedTabHostSelectedBackgroundColor = value;
        NotifyOfPropertyChange(() => SelectedTabHostSelectedBackgroundColor);
      }
    }

    public Visibility SelectedTabHostSelectedBackgroundColorVisibility
    {
      get
      {
        return _SelectedTabHostSelectedBackgroundColorVisibility;
      }

      set
      {
        _SelectedTabHostSelectedBackgroundColorVisibility = value;
        NotifyOfPropertyChange(() => SelectedTabHostSelectedBackgroundColorVisibility);
      }
    }

    public Pair<string> SelectedTilesBackgroundColor
    {
      get
      {
        return _SelectedTilesBackgroundColor;
      }

      set
      {
        _SelectedTilesBackgroundColor = value;
        NotifyOfPropertyChange(() => SelectedTilesBackgroundColor);
      }
    }

    public Visibility SelectedTilesBackgroundColorVisibility
    {
      get
      {
        return _SelectedTilesBackgroundColorVisibility;
      }

      set
      {
        _SelectedTilesBackgroundColorVisibility = value;
        NotifyOfPropertyChange(() => SelectedTilesBackgroundColorVisibility);
      }
    }

    /// <summary>
    /// Set in the constructor when a color came from the server; ShowColorDialog refuses to open
    /// the picker for those slots.
    /// </summary>
    private bool SelectedMenuBarBackgroundColorServerside { get; set; }
    private bool SelectedTabHostBackgroundColorServerside { get; set; }
    private bool SelectedTabHostSelectedBackgroundColorServerside { get; set; }
    private bool SelectedTilesBackgroundColorServerside { get; set; }


    /// <summary>
    /// e.Which is used as an index into ColorPalette, which matches because ShowColorDialog hands
    /// that same list to the dialog. Assigning the slot raises PropertyChanged, and the handler
    /// then saves the styles.
    /// </summary>
    private void HandlerShowColorDialogClickOK(object sender, DialogClickEventArgs e)
    {
      var selected = ColorPalette[e.Which];
      switch (commandParam)
      {
        case 1:
          SelectedMenuBarBackgroundColor = selected;
          break;
        case 2:
          SelectedTabHostBackgroundColor = selected;
          break;
        case 3:
          SelectedTabHostSelectedBackgroundColor = selected;
          break;
        case 4:
          SelectedTilesBackgroundColor = selected;
          break;
      }
      (sender as Dialog).Dismiss();
    }

    /// <summary>
    /// Despite its name, colorsServerside ends up true when the slot may be edited locally. For
    /// example, cp 2 with a server bar color gives false and no dialog opens. An unknown cp leaves
    /// it true.
    /// </summary>
    private void ShowColorDialog(int cp)
    {
      bool colorsServerside = true;
      commandParam = cp;
      switch (commandParam)
      {
        case 1: colorsServerside = !SelectedMenuBarBackgroundColorServerside;
          break;
        case 2: colorsServerside = !SelectedTabHostBackgroundColorServerside;
          break;
        case 3: colorsServerside = !SelectedTabHostSelectedBackgroundColorServerside;
          break;
        case 4: colorsServerside = !SelectedTilesBackgroundColorServerside;
          break;
      }

      if (colorsServerside)
      {
        var ds = Mvx.Resolve<IDialogService>();
        ds.ShowListViewColorDialog(ColorPalette, "Farbe auswählen", HandlerShowColorDialogClickOK);
      }
    }

    /// <summary>
    /// Each read of these properties creates a new command; the four differ only in the slot number
    /// passed to ShowColorDialog.
    /// </summary>
    public ICommand ShowColorDialogCommand1
    {
      get
      {
        return new MvxCommand(() =>
        {
          ShowColorDialog(1);
        }
        );
      }
    }

    public ICommand ShowColorDialogCommand2
    {
      get
      {
        return new MvxCommand(() =>
        {
          ShowColorDialog(2);
        }
        );
      }
    }

    public ICommand ShowColorDialogCommand3
    {
      get
      {
        return new MvxCommand(() =>
        {
          ShowColorDialog(3);
        }
        );
      }
    }

    public ICommand ShowColorDialogCommand4
    {
      get
      {
        return new MvxCommand(() =>
        {
          ShowColorDialog(4);
        }
        );
      }
    }

    /// <summary>
    /// Visible only when the project settings carry a server JPEG quality; JpegQualityText relies
    /// on this to dereference the value safely.
    /// </summary>
    public System.Windows.Visibility isJpegQualityServerside
    {
      get
      {
        if (Context.CurrentSpace.ProjectSettingsInfo == null ||
            Context.CurrentSpace.ProjectSettingsInfo.PicJpegQuality == null) return System.Windows.Visibility.Collapsed;
        else return System.Windows.Visibility.Visible;
      }
    }

    /// <summary>
    /// Same check for a server-side picture resolution, used by PicSizeText.
    /// </summary>
    public System.Windows.Visibility isPicSizeServerside
    {
      get
      {
        if (Context.CurrentSpace.ProjectSettingsInfo == null ||
            Context.CurrentSpace.ProjectSettingsInfo.PicResolution == null) return System.Windows.Visibility.Collapsed;
        else return System.Windows.Visibility.Visible;
      }
    }

    /// <summary>
    /// Empty when no server value exists; a server quality of 80 gives "Gesetzt auf 80%
    /// (Serverseitig für dieses Projektraum)".
    /// </summary>
    public string JpegQualityText
    {
      get
      {
        if (isJpegQualityServerside == System.Windows.Visibility.Collapsed) return "";
        return "Gesetzt auf " + (Context.CurrentSpace.ProjectSettingsInfo.PicJpegQuality.Value.ToString()) +
            "% (Serverseitig für dieses Projektraum)";
      }
    }

    /// <summary>
    /// A server resolution of 1600 gives "Gesetzt auf 1600 Pixel (Serverseitig für dieses
    /// Projektraum)"; otherwise the text is empty.
    /// </summary>
    public string PicSizeText
    {
      get
      {
        if (isPicSizeServerside == System.Windows.Visibility.Collapsed) return "";
        return "Gesetzt auf " + Context.CurrentSpace.ProjectSettingsInfo.PicResolution.Value.ToString() +
            " Pixel (Serverseitig für dieses Projektraum)";
      }
    }

    /// <summary>
    /// Re-reads the system-info flag from State; the setter writes the same value back and notifies
    /// the binding.
    /// </summary>
    public void ReActivate()
    {
      SendSystemInfoToZaltenex = State.SendSystemInfoToZaltenex;
    }

    /// <summary>
    /// Uses the largest unit with a nonzero whole count and truncates: 90 minutes gives "1
    /// Stunde(n)". A day or more, or less than a second, falls back to TimeSpan.ToString, for
    /// example "1.00:00:00".
    /// </summary>
    private static string ToReadableString(TimeSpan ts)
    {
      string res;
      if ((int)ts.TotalDays > 0)
      {
        res = ts.ToString();
      }
      else if ((int)ts.TotalHours > 0)
      {
        res = ((int)ts.TotalHours).ToString() + " Stunde(n)";
      }
      else if ((int)ts.TotalMinutes > 0)
      {
        res = ((int)ts.TotalMinutes).ToString() + " Minute(n)";
      }
      else if ((int)ts.TotalSeconds > 0)
      {
        res = ((int)ts.TotalSeconds).ToString() + " Sekunde(n)";
      }
      else
      {
        res = ts.ToString();
      }
      return res;
    }

    /// <summary>
    /// Runs for every property change, in this order: GPS consent, storage confirmation,
    /// State.Save, the storage switch, then the style update. Assignments made inside it raise the
    /// event again and re-enter it.
    /// </summary>
    private async void SettingsGeneralViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // Only switching GPS on needs a check; switching it off passes straight through.
      if (e.PropertyName == "IncludeGpsData" && IncludeGpsData)
      {
        var dialogService = Mvx.Resolve<IDialogService>();
        var gpsCheck = dialogService.isGPSServiceAvailable(Context);

        // An empty message from the GPS check means location can be used, so only consent is asked
        // for.
        if (String.IsNullOrEmpty(gpsCheck.Message))
        {
          var confirmed = await Mvx.Resolve<IDialogService>().ShowAsync(
                    "Sie stimmen zu, dass während der Mangelerfassung sowie bei Fotoaufnahmen automatisch versucht wird, Ihren Standort zu bestimmen und, dass dieser dann später mit dem Projektserver synchronisiert werden darf. " +
                    "Bestätigen Sie mit OK.",
                      "Bestätigung", "OK", "Cancel", true);
          // Anything but an explicit confirm, including null, reverts the flag. The re-entry that
          // follows sees false and does nothing.
          if (!confirmed.GetValueOrDefault())
          {
            IncludeGpsData = false;
          }
        }
        else
        {
          // The flag is turned off first. If only the permission is missing it is requested, and
          // on success the flag is set again, which re-enters the handler and repeats the check.
          IncludeGpsData = false;
          if (gpsCheck.ServiceAvailable && !gpsCheck.PermissionsAvailable)
          {
            bool? result = await dialogService.RequestGPSPermissionsIfMissingAsync();
            if (result != null && result == true)
              IncludeGpsData = true;
          }
          else
          {
            // With no location service available, only the check's message is shown.
            await System.Windows.MessageBox.ShowAsync(gpsCheck.Message, "Standortspeicherung", "OK", "", true);
          }
        }
      }

      bool ChangeStorage = false;
      // Reacts only to changes not covered by SaveOnSDCard_BlockOnChanged, that is, changes made
      // by the user.
      if (e.PropertyName == "SaveOnSDCard" && SaveOnSDCard_BlockOnChanged == false)
      {
        var changeStorageQuestion = await System.Windows.MessageBox.ShowAsync(
                  "ACHTUNG! Nach der Änderung des Datenspeicherplatzes werden die vom Server übertragene Daten gelöscht! Eine erneute Synchronisierung wird für alle Projekträume benötigt. Soll Datenspeicherplatz geändert werden?",
                  "Speicherplatz ändern", "Ja", "Nein", true);

        // Only the OK result, from the "Ja" button, accepts the move. Otherwise the toggle is
        // flipped back with the block flag set, so the revert asks nothing.
        if (changeStorageQuestion == MessageBoxResult.OK)
        {
          ChangeStorage = true;
        }
        else
        {
          SaveOnSDCard_BlockOnChanged = true;
          SaveOnSDCard = !SaveOnSDCard;
        }
        if (ChangeStorage)
        {
          if (SaveOnSDCard)
          {
            //https://stackoverflow.com/questions/11281010/how-can-i-get-external-sd-card-path-for-android-4-0
            string sdCardPath = getExternalStorageSDCard()
              .Trim(); //z.B: /storage/extSdCard //  /storage/sdcard0 // /storage/self/primary
            // Derives the app's folder below the external storage root. For example, root
            // /storage/emulated/0 and files dir /storage/emulated/0/Android/data/app/files give
            // "Android/data/app/files".
            string subPath = "";
            string appdataFolder = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            string x = Android.App.Application.Context.GetExternalFilesDir(null).AbsolutePath;
            int startPosition = x.IndexOf(appdataFolder);
                if (startPosition>-1)
                subPath =
              x.Substring(startPosition +
                          appdataFolder
                              .Length);
            // Slashes and spaces are trimmed from both ends so Path.Combine appends the sub path
            // to the SD card path instead of treating it as rooted.
            subPath = subPath.Trim().TrimEnd(new[] { '/', ' ' }).Trim().TrimStart('/').Trim();
            var spath = Path.Combine(sdCardPath, subPath);
            string dirInfo = "";

            // With no SD card, the toggle is reverted under the block flag and ChangeStorage is
            // cleared, so the clearing step below is skipped.
            if (!Context.ExternalStorageSDCardExists())
            {
              //Auf SD-Karte kann nicht zugegriffen werden
              await System.Windows.MessageBox.ShowAsync(
                        "Ihr Gerät verfügt über keine SD-Karte. Die Änderung des Speicherortes ist nicht möglich." + dirInfo,
                            "Auf SD-Karte speichern", "OK", "", true);
              SaveOnSDCard_BlockOnChanged = true;
              SaveOnSDCard = false;
              ChangeStorage = false;
            }
            else
            {
              await System.Windows.MessageBox.ShowAsync(
                        "Die Dateien und Bilder werden ab jetzt auf SD-Karte gespeichert. Bitte synchronisieren Sie Ihre Projekträume neu." + dirInfo,
                            "Auf SD-Karte speichern", "OK", "", true);
            }

          }
          else //Intern speichern
          {
            await System.Windows.MessageBox.ShowAsync(
                      "Die Dateien und Bilder werden ab jetzt auf internem Speicher gespeichert. Bitte synchronisieren Sie Ihre Projekträume neu.",
                          "Auf internem Speicher speichern", "OK", "", true);

          }
        }

      }
      //Ende Änderung der Storageumgebung
      await State.Save();
      // Moves on only when the user confirmed a storage change and no block flag is pending. Old
      // data is cleared before the file system factory and the current space are switched to the
      // new location. Navigation is then reset.
      if (e.PropertyName == "SaveOnSDCard" & ChangeStorage && !SaveOnSDCard_BlockOnChanged)
      {
        var dserv = Mvx.Resolve<IDialogService>();
        var pd = dserv.ShowWaitSpinner("Daten werden gelöscht...", "");

        // Runs the clearing on the thread pool while the spinner is shown.
        await DoClearOldStoragePlaceAsync();

        dserv.CloseWaitSpinner(pd);

        context.SetFileSystemFactory(() => new FileSystemAndroid(State.SaveOnSDCard));
        context.CurrentSpace.SetFileAccess(new FileSystemAndroid(State.SaveOnSDCard));
        ComposedNavigation.Reset(false);
      }

      // Any of the four color slots triggers this. Each style field is compared with its
      // selection, and the styles are saved only when at least one differs.
      if (e.PropertyName == "SelectedMenuBarBackgroundColor" || e.PropertyName == "SelectedTabHostBackgroundColor"
          || e.PropertyName == "SelectedTabHostSelectedBackgroundColor" || e.PropertyName == "SelectedTilesBackgroundColor")
      {
        if (blockChange == false)
        {
          var styles = await CurrentSpace.GetSpaceStylesAsync();
          bool changed = false;
          if (styles.PrimaryColor.ColorCode != SelectedTilesBackgroundColor.Key)
          {
            styles.PrimaryColor.ColorCode = SelectedTilesBackgroundColor.Key;
            changed = true;
          }
          if (styles.SecondaryColor.ColorCode != SelectedMenuBarBackgroundColor.Key)
          {
            styles.SecondaryColor.ColorCode = SelectedMenuBarBackgroundColor.Key;
            changed = true;
          }
          if (styles.BarColor.ColorCode != SelectedTabHostBackgroundColor.Key)
          {
            styles.BarColor.ColorCode = SelectedTabHostBackgroundColor.Key;
            changed = true;
          }
          if (styles.BarTextColor.ColorCode != SelectedTabHostSelectedBackgroundColor.Key)
          {
            styles.BarTextColor.ColorCode = SelectedTabHostSelectedBackgroundColor.Key;
            changed = true;
          }
          if (changed)
          {
            await CurrentSpace.SaveSpaceStylesAsync(styles);
          }
          ComposedNavigation.SetApplicationBar(gcn);
        }


      }

    }

    /// <summary>
    /// Task.Run with an async lambda returns a task that finishes when the inner clearing finishes,
    /// so the caller's await covers the whole clear.
    /// </summary>
    private Task DoClearOldStoragePlaceAsync()
    {
      return Task.Run(() => ClearOldStoragePlaceAsync());
    }

    private async Task ClearOldStoragePlaceAsync()
    {
      // The factory is pointed at the old location, the opposite of the new State setting, so
      // SpaceAdministration clears that place. The handler installs the new location afterwards.
      context.SetFileSystemFactory(() => new FileSystemAndroid(!State.SaveOnSDCard));
      await SpaceAdministration.ClearOldStoragePlaceAsync();
    }

    /// <summary>
    /// Runs the "mount" command and scans its output. It skips lines containing "secure" or "asec"
    /// and takes the second space-separated field of lines containing "fat"; the last matching line
    /// wins. Any exception ends the scan and returns what was found so far, or an empty string.
    /// </summary>
    public string getExternalStorageSDCard()
    {
      //z.B: /storage/extSdCard //  /storage/sdcard0 // /storage/self/primary
      string sdCardPath = "";
      string sLine = "";
      try
      {
        var runtime = Java.Lang.Runtime.GetRuntime();
        var proc = runtime.Exec("mount");
        var inputstream = proc.InputStream;
        using (StreamReader sr = new StreamReader(inputstream))
        {
          using (StreamReader fr = sr)
          {
            while ((sLine = sr.ReadLine()) != null)
            {
              if (!sLine.Contains("secure") && !sLine.Contains("asec"))
              {
                if (sLine.Contains("fat"))//TF card
                {
                  // Splits on single spaces, so a line like "/dev/block/vold/179:97
                  // /storage/extSdCard vfat rw" yields "/storage/extSdCard" at index 1.
                  string[] parts = sLine.Split(new[] { " " }, StringSplitOptions.None);
                  if (parts != null && parts.Length > 1)
                  {
                    sdCardPath = parts[1];
                  }
                }
              }
            }
          }
        }

      }
      catch (Exception e)
      { }
      return (sdCardPath);
    }
  }
}
