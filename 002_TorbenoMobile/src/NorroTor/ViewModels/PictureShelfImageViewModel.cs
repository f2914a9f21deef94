/*
 * Shows one stored picture and, when its local file exists, offers a share button that sends a
 * renamed copy of the file by email. The constructor resolves the picture's relative path against
 * the current space to a local file path. ImageUri holds that path, and the share handler reads it
 * back later. Disposal replaces the path with a blank page address.
 */
using System;
using Android.OS;
using Android.Views;
using Torbeno.Mobile.Core;
using NLog;
using Android.Graphics;
using System.IO;
using Cirrious.CrossCore;

using AndroidUri = Android.Net.Uri;
using AndroidEnv = Android.OS.Environment;
using Android.Content;
using Android.Content.PM;
using Android.Views.Animations;
using Android.App;
using AndroidX.Core.App;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
  public class PictureShelfImageViewModel : FrameViewModelBase, IDisposable
  {
    #region Properties
    private string _DisplayFileUri;
    private ImageInfo ImageInfo;
    private AnnotatedPicture Picture;

    public string ImageUri
    {
      get { return _DisplayFileUri; }
      set
      {
        _DisplayFileUri = value;
        NotifyOfPropertyChange(() => ImageUri);
      }
    }

    /// <summary>
    /// Each instance builds its own share button, but it is only labelled, wired and shown when the
    /// picture file exists.
    /// </summary>
    private ApplicationBarIconButton buttonShare = new ApplicationBarIconButton { IconUri = new Uri("Content/Icons/feature.email.png", UriKind.Relative) };
    #endregion
    #region Lifecycle
    public PictureShelfImageViewModel(AppContext context, IFragmentNavigationService navigation, ImageInfo ii, AnnotatedPicture picture)
      : base(context, navigation)
    {
      this.ImageInfo = ii;
      Picture = picture;             

      var localPath = Context.CurrentSpace.GetLocalUri(ii.GetRelativePath());
      string filepath = localPath.LocalPath;
      ImageUri = filepath;
      
      // If the path is empty or the file is missing, ButtonsInternal is not filled here, so the
      // view gets no share button.
      if(!string.IsNullOrWhiteSpace(ImageUri) && File.Exists(ImageUri))
      {
        buttonShare.Text = context.Catalog.GetString("Versenden");
        buttonShare.Click += buttonShare_Click;
        ButtonsInternal = new BindableCollection<ApplicationBarIconButton>();
        ButtonsInternal.Add(buttonShare);
      }      
    }

    /// <summary>
    /// Because the handler is async void, no caller could observe a failure, so every exception is
    /// caught and logged below.
    /// </summary>
    private async void buttonShare_Click(object sender, EventArgs e)
    {
      try
      {
        if (File.Exists(ImageUri))
        {
          string lokalerProjektOrdner = Android.App.Application.Context.GetExternalFilesDir("").AbsolutePath;
          string directory = lokalerProjektOrdner + "/zaltenexAttachments";
          if (!Directory.Exists(directory))
          {
            Directory.CreateDirectory(directory);
          }

          directory = System.IO.Path.Combine(directory, "fotos");
          if (!Directory.Exists(directory))
          {
            Directory.CreateDirectory(directory);
          }
          else
          {
            DirectoryInfo directoryInfo = new DirectoryInfo(directory);
            directoryInfo.Delete(recursive: true);
            Directory.CreateDirectory(directory);
          }

          DateTime? exifZeit = await Context.CurrentSpace.GetExifDateAsync(ImageUri, true);

          // The name is the upper-cased project name, an underscore and a yyMMdd_HHmmss stamp, so
          // a project "haus" gives "HAUS_" plus the stamp. The stamp comes from the EXIF date, or
          // from the picture's first annotated timestamp when no EXIF date is found.
          string fileName = Context.CurrentSpace.ProjectName.ToUpper() + "_" + (exifZeit ?? Picture.FirstAnnotatedTimestamp).ToString("yyMMdd_HHmmss") + ".jpg";
          string filePath = System.IO.Path.Combine(directory, fileName);
          System.IO.File.Copy(ImageUri, filePath, true);

          var dialogService = Mvx.Resolve<IDialogService>();
          dialogService.OpenEMail(filePath, ""); 
        }
      }
      catch(Exception ex)
      {
        LogManager.GetLogger("general").Error(ex, "[TorbenoProject-Foto]");
      }
    }
    
    #region IDisposable members
    private void Dispose(bool disposing)
    {
      ImageUri = "about:blank";
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    ~PictureShelfImageViewModel()
    {
      Dispose(false);
    }
    #endregion

    #endregion
  }
}
