using Android.Content;
using Android.Runtime;
using Cirrious.MvvmCross.Droid.Platform;
using Cirrious.CrossCore.Droid;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.MvvmCross.Droid.Views;
using Cirrious.MvvmCross.Views;
using Cirrious.CrossCore.Core;
using Cirrious.CrossCore.Platform;
using Cirrious.MvvmCross.ViewModels;

using Cirrious.CrossCore;
using Torbeno.Mobile.NorroTor.Views;
using System;
using System.Threading.Tasks;
using Android.Net;
using Torbeno.Mobile;
using Torbeno.Mobile.Core;
using Torbeno.Mobile;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.ViewModels.Settings;
using Torbeno.Mobile.Networking;

using NLog;
using NLog.Targets;
using NLog.Config;
using NLog.Targets.Wrappers;
using System.Security;

using System.Net.Http;
using Android.Content.Res;
using Java.Util;
using System.Linq;
using Android.Content.PM;
using Android.OS;
using Java.IO;

using System.Collections.Generic;
using Cirrious.MvvmCross.Binding.Bindings.Target.Construction;
using DeapExtensions.Binding.Droid.Target;
using Cirrious.MvvmCross.Binding.Droid.Views;
using Cirrious.MvvmCross.Binding.Droid.Target;

using Android.Webkit;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;
using Android.Provider;
using Android.Util;
using System.IO;
using Android.Views;
using Cirrious.MvvmCross.Localization;
using DeapExtensions.Binding.Droid.Views;
using System.Reflection;
using System.Diagnostics;
using Cirrious.MvvmCross.Plugins.PictureChooser;
using Cirrious.MvvmCross.Plugins.PictureChooser.Droid;
using AndroidX.Core.Content.PM;

namespace Torbeno.Mobile.NorroTor
{
    public class Setup
		:
		MvxAndroidSetup
    {
		private NLog.Logger _logger;

		public Setup(Context applicationContext)
			: base(applicationContext)
		{
			// Handlers are attached in the constructor so that exceptions during the rest of
			// start-up are caught too.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironment_UnhandledExceptionRaiser;
		}

		private void AndroidEnvironment_UnhandledExceptionRaiser(object sender, RaiseThrowableEventArgs e)
		{
			// Breaks into an attached debugger before the error is logged.
			if (System.Diagnostics.Debugger.IsAttached)
				System.Diagnostics.Debugger.Break();

			// Marking the throwable handled stops the Android runtime from ending the process for
			// it.
			e.Handled = true;

			HandleError("AndroidEnvironment_UnhandledExceptionRaiser", null, e.Exception);
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			if (System.Diagnostics.Debugger.IsAttached)
				System.Diagnostics.Debugger.Break();

			HandleError("CurrentDomain_UnhandledException", e.IsTerminating, e.ExceptionObject);
		}

		/// <summary>
		/// isTerminating is null when the source does not report it and is then printed as
		/// "undefined".
		/// </summary>
		static void HandleError(string source, bool? isTerminating, object error)
		{
			string errorMessage = null;
			// A non-Exception object is logged through ToString; null gives an empty message part.
			if (error is Exception)
				errorMessage = GetExceptionMessage((Exception)error);
			else
				errorMessage = error != null ? error.ToString() : null;

			var isTerminatingString = "IsTerminating: " + (isTerminating.HasValue ? isTerminating.Value.ToString() : "undefined");

			var message = source + " -- " + errorMessage + " --- " + isTerminatingString;

			LogDebug(message);
		}

		static string GetExceptionMessage(Exception ex)
		{
			return ex.GetType().FullName + ": " + ex.Message + " - " + ex.StackTrace;
		}

		/// <summary>
		/// async void so it can be started without awaiting from a handler; exceptions from the
		/// dialog are caught inside.
		/// </summary>
		static async void TryShowErrorDialogAsync(string source, string errorMessage)
		{
			await TryShowErrorDialogImplAsync(source, errorMessage);
		}

		static async Task TryShowErrorDialogImplAsync(string source, string errorMessage)
		{
			// The dialog is shown only on the main looper thread; on other threads nothing is
			// shown.
			if (Android.OS.Looper.MainLooper.IsCurrentThread) //main thread
			{
				try
				{
					var response = await System.Windows.MessageBox.ShowAsync(
						string.Format("Fehlermeldung -- {0}.", errorMessage),
						"Fehler in der App",
						"OK", "",
						true);
				}
				catch (Exception ex2)
				{
					LogDebug("Show error dialog failed: " + GetExceptionMessage(ex2));
				}
			}
		}

		static void LogDebug(string message)
		{
			LogManager.GetLogger("general").Debug(message);
			LogManager.Flush();
		}

		protected override IMvxApplication CreateApp()
		{
			var dirConfig = new DirectoryInfo(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "nlog"));
			// Create does nothing when the folder already exists.
			dirConfig.Create();

			var configFilePath = Path.Combine(dirConfig.FullName, "NLog.config");
			var internalLogFilePath = Path.Combine(dirConfig.FullName, "nlog-internal.txt");
			// file1 receives Error and above from every logger, one file per UTC day. file2 is per
			// logger name and its timestamp is cached, so one run writes one file per logger.
			// createDirs is false, so the nlog folder created above must exist.
			var configXML = @"<?xml version=""1.0"" encoding=""utf-8"" ?>
<nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd""
      xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
      autoReload=""false""
      throwExceptions=""false""
      internalLogLevel=""Debug""
      internalLogFile=""[[nlog_internal_log_file_path]]""
      internalLogToConsole=""true"">
    <variable name=""file_name_datetime_format"" value=""yyyy-MM-ddTHH-mm-ssZ"" />
    <variable name=""nlogs_directory_path"" value=""[[nlogs_directory_path]]"" />
    <targets async=""true"">
        <target name=""console""
            xsi:type=""Console""
            layout=""${date:format=yyyy-MM-dd HH\:mm\:ss.fffK} ${pad:padding=5:inner=${level:uppercase=true}} (tid ${pad:padding=3:inner=${threadid}}) ${message}${onexception:inner=${exception:format=ToString:maxInnerExceptionLevel=10}}""
        />
        <target name=""file1""
            xsi:type=""File""
            layout=""${date:format=yyyy-MM-dd HH\:mm\:ss.fffK} ${pad:padding=5:inner=${level:uppercase=true}} (tid ${pad:padding=3:inner=${threadid}}) ${message}${onexception:inner=${exception:format=ToString:maxInnerExceptionLevel=10}}""
            fileName=""${nlogs_directory_path}/${date:universalTime=true:format=yyyy-MM-ddT00-00-00Z}-error.txt""
            encoding=""UTF-8""
            lineEnding=""LF""
            createDirs=""false""
            cleanupFileName=""false""
            keepFileOpen=""false"">
        </target>
        <target name=""file2""
            xsi:type=""File""
            layout=""${date:format=yyyy-MM-dd HH\:mm\:ss.fffK} ${pad:padding=5:inner=${level:uppercase=true}} (tid ${pad:padding=3:inner=${threadid}}) ${message}${onexception:inner=${exception:format=ToString:maxInnerExceptionLevel=10}}""
            fileName=""${nlogs_directory_path}/${cached:cached=true:Inner=${date:universalTime=true:format=${file_name_datetime_format}}}-${logger}.txt""
            encoding=""UTF-8""
            lineEnding=""LF""
            createDirs=""false""
            cleanupFileName=""false""
            keepFileOpen=""false"">
        </target>
    </targets>
    <rules>
        <logger name=""*"" minlevel=""Trace"" writeTo=""console"" />
        <logger name=""general"" minlevel=""Trace"" writeTo=""file2"" />
        <logger name=""gps"" minlevel=""Trace"" writeTo=""file2"" />
        <logger name=""gpsPic"" minlevel=""Trace"" writeTo=""file2"" />
        <logger name=""http"" minlevel=""Trace"" writeTo=""file2"" />
        <logger name=""*"" minlevel=""Error"" writeTo=""file1"" />
    </rules>
</nlog>
";
			var currentNLogInternalFilePath = "[[nlog_internal_log_file_path]]";
			var nlogsDirectoryPath = dirConfig.FullName;
			var nlogInternalFilePattern = "nlog-internal_{0}.txt";
			// The internal log file name carries the UTC date, for example
			// nlog-internal_2024_03_05.txt, so each day starts a new internal log in the same
			// folder.
			configXML = configXML.Replace(currentNLogInternalFilePath, Path.Combine(dirConfig.FullName, string.Format(nlogInternalFilePattern, DateTime.UtcNow.Date.ToString("yyyy_MM_dd", System.Globalization.CultureInfo.InvariantCulture))));
			// The placeholder is substituted before parsing; the XML variable nlogs_directory_path
			// then feeds both file targets.
			configXML = configXML.Replace("[[nlogs_directory_path]]", dirConfig.FullName);

			// Parsed from the in-memory string, so the deleted NLog.config files below are never
			// read.
			var configuration = new NLog.Config.XmlLoggingConfiguration(System.Xml.XmlReader.Create(new System.IO.StringReader(configXML)), null, true);

			// Both the copy in the nlog folder and one in the working directory are removed, so
			// only the configuration built here is used.
			var configFile = new FileInfo(configFilePath);
			if (configFile.Exists)
				configFile.Delete();

			configFile = new FileInfo("NLog.config");
			if (configFile.Exists)
				configFile.Delete();

			// Configuration must be set before GetLogger so the "general" logger gets the file2
			// rule.
			NLog.LogManager.Configuration = configuration;
			_logger = NLog.LogManager.GetLogger("general");

			_logger.Info("Hello Android");
			
			// The whole state load runs on a pool thread and is blocked on with Wait(), so
			// CreateApp does not return until every singleton below is registered; the app created
			// afterwards can resolve them. An exception thrown inside surfaces here wrapped in an
			// AggregateException.
			Task.Run(async () =>
			{
				// Registered before AppState.Retrieve so that code resolving Context during the
				// load finds it.
				Cirrious.CrossCore.Mvx.RegisterSingleton<Context>(ApplicationContext);
				var state = await AppState.Retrieve(() => new FileSystemAndroid(false), false);

				if (state != null)
				{
					var currentSettings = state.GetCurrentSettings();
					// With no current account selected, the first known server login becomes
					// current and is read back, so currentSettings reflects what
					// SetCurrentSettings stored.
					if (currentSettings == null)
					{
						var firstServer = state.KnownServerLogins.First();
						await state.SetCurrentSettings(firstServer);
						currentSettings = state.GetCurrentSettings();
					}

					var familyConfig = new BasicCatalog();
					var networkStatus = new NetworkStatusBroadcastReceiver();
					var connectivityManager = (ConnectivityManager)global::Android.App.Application.Context.GetSystemService(global::Android.App.Application.ConnectivityService);
					global::Android.App.Application.Context.RegisterReceiver(networkStatus, new Android.Content.IntentFilter(ConnectivityManager.ConnectivityAction));

					var watchStorage = new SDCardRemovedBroadcastReceiver();
					var filter = new Android.Content.IntentFilter(global::Android.Content.Intent.ActionMediaBadRemoval);
					filter.AddAction(global::Android.Content.Intent.ActionMediaRemoved);
					filter.AddAction(global::Android.Content.Intent.ActionMediaUnmounted);
					filter.AddAction(global::Android.Content.Intent.ActionMediaEject);
					filter.AddDataScheme("file");
					global::Android.App.Application.Context.RegisterReceiver(watchStorage, filter);

					var sysInfo = new UserSystemInfo();

					string appVersionNr = "2.3.2";
					string appVersion = "";
					try
					{
						PackageInfo app = global::Android.App.Application.Context.PackageManager.GetPackageInfo(global::Android.App.Application.Context.PackageName, 0);
						// Before API 28 VersionCode is used; from 28 on the long version code
						// comes from PackageInfoCompat. For example "App Version: 2.4 Build: 57".
						appVersion = "App Version: " + app.VersionName + " Build: " + (Build.VERSION.SdkInt < BuildVersionCodes.P ? app.VersionCode : PackageInfoCompat.GetLongVersionCode(app)).ToString();
						// appVersionNr keeps the "2.3.2" default if the package lookup fails.
						appVersionNr = app.VersionName;
					}
					catch (System.Exception e)
					{
					}

					RandomAccessFile reader = null;
					string load = "-";
					try
					{
						// Only the first line of /proc/meminfo is read, which is stored as
						// RAMSize.
						using (reader = new RandomAccessFile("/proc/meminfo", "r"))
						{
							load = reader.ReadLine();
						}
					}
					catch (System.Exception ex)
					{
					}

					string deviceName = "-";
					try
					{
						deviceName = global::Android.OS.Build.Model;
					}
					catch (System.Exception e)
					{
					}

					string deviceManufacturer = "-";
					try
					{
						deviceManufacturer = global::Android.OS.Build.Manufacturer;
					}
					catch (System.Exception e)
					{
					}

					string osVersion = "-";
					try
					{
						osVersion = global::Android.OS.Build.VERSION.Release;
					}
					catch (System.Exception e)
					{
					}

					var displayResolution = "-";
					float? displayResolutionDPI = null;
					try
					{
						var displayMetrics = this.ApplicationContext.Resources.DisplayMetrics;
						var widthPixels = displayMetrics.WidthPixels;
						var heightPixels = displayMetrics.HeightPixels;

						// Density is scaled by 160, the baseline dpi; a density of 2.75 gives 440
						// dpi, shown next to DensityDpi in parentheses.
						var pixelDensity = ((int)(displayMetrics.Density * 160f)).ToString() + " dpi (" + displayMetrics.DensityDpi + ")";

						// The same value is stored as a number, truncated to a whole dpi.
						displayResolutionDPI = (int)(displayMetrics.Density * 160f);

						displayResolution = widthPixels + " x " + heightPixels + " px, " + pixelDensity;
					}
					catch (System.Exception e)
					{
					}

					var deviceId = "-";
					try
					{
						deviceId = global::Android.Provider.Settings.Secure.GetString(this.ApplicationContext.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
					}
					catch (System.Exception)
					{
					}

					// The SaveOnSDCard flag from the loaded state decides which storage this file
					// system reports on.
					var fsa = new FileSystemAndroid(state.SaveOnSDCard);
					string primaryStorage = "";
					string secundaryStorage = "";
					string primaryStorage2 = "";
					string secundaryStorage2 = "";

					try
					{
						var placesDictionary = fsa.getStoragePaths();

						primaryStorage = placesDictionary.internalStorages;
						secundaryStorage = placesDictionary.externalStorages;
					}
					catch (Exception)
					{
						//ignore
					}

					// Each storage probe is guarded separately, so one failing lookup leaves the
					// others filled and its own value as "".
					try
					{
						primaryStorage2 = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
						if (primaryStorage2 == null)
							primaryStorage2 = "";
					}
					catch (Exception)
					{
						//ignore
					}

					try
					{
						var @object = Android.App.Application.Context.GetExternalFilesDir(null);
						secundaryStorage2 = @object.AbsolutePath;

						if (secundaryStorage2 == null)
							secundaryStorage2 = "";
					}
					catch (Exception)
					{
						//ignore
					}

					try
					{
						sysInfo.FontScale = ApplicationContext.Resources.Configuration.FontScale;

						// Configuration.Locales exists from API 24; older versions use the single
						// Locale property. Only the first locale is reported.
						var locale = (Build.VERSION.SdkInt < BuildVersionCodes.N ? ApplicationContext.Resources.Configuration.Locale : ApplicationContext.Resources.Configuration.Locales.Get(0));
						sysInfo.Locale = "Country: " + locale.Country + "; Language: " + locale.Language;

						sysInfo.Orientation = ApplicationContext.Resources.Configuration.Orientation;
					}
					catch (Exception)
					{
						//ignore
					}

					var deviceUserName = "";
					try
					{
						var cResolver = Mvx.Resolve<IMvxAndroidGlobals>().ApplicationContext.ContentResolver;
						global::Android.Provider.Settings.Secure.GetString(cResolver, "bluetooth_name");
						deviceUserName = global::Android.Provider.Settings.Global.GetString(cResolver, "device_name");
					}
					catch (Exception)
					{
						//ignore
					}

					// Falls back to the model name when the device name setting is empty or could
					// not be read.
					if (string.IsNullOrWhiteSpace(deviceUserName))
						deviceUserName = deviceName;

					// -1 marks a size that could not be read, which becomes an empty string below.
					long freeMemoryInternal = -1;
					long freeMemoryExternal = -1;
					try
					{
						freeMemoryInternal = FileSystemAndroid.freeSize(global::Android.App.Application.Context.FilesDir.ToString());
						// External free space is only measured when an SD card is present.
						if (FileSystemAndroid.HasSDCard())
							freeMemoryExternal = FileSystemAndroid.freeSize(FileSystemAndroid.getExternalStorageSDCard());
					}
					catch (Exception)
					{
						//ignore
					}

					// For example a readable size is shown as its scaled byte string followed by "
					// frei"; -1 becomes "".
					sysInfo.AvailableFreeSpaceInternal = freeMemoryInternal >= 0 ? freeMemoryInternal.ToScaledByteString() + " frei" : "";
					sysInfo.AvailableFreeSpaceExternal = freeMemoryExternal >= 0 ? freeMemoryExternal.ToScaledByteString() + " frei" : "";
					sysInfo.StorageExternalPath_selfDetected = secundaryStorage;
					sysInfo.StorageInternalPath_selfDetected = primaryStorage;
					sysInfo.StoragePathAPI_ExternalStorageDirectory = primaryStorage2;
					sysInfo.StoragePathAPI_GetExternalFilesDirNull = secundaryStorage2;
					sysInfo.DisplayResolution = displayResolution;
					sysInfo.DisplayResolutionDPI = displayResolutionDPI;
					sysInfo.AppVersion = appVersion;
					sysInfo.DeviceManufacturer = deviceManufacturer;
					sysInfo.DeviceUserName = deviceUserName;
					sysInfo.DeviceName = deviceName;
					sysInfo.RAMSize = load;
					sysInfo.OSVersion = osVersion;
					sysInfo.AppVersionNr = appVersionNr;
					sysInfo.Platform = "android";

					// The HTTP client and file system are passed as factories, so AppContext can
					// create new instances; the other services are shared single objects.
					var familyServerNetworking = new AppContext(
						state, (ap, ap2FA) => new HttpClientWP8(ap, ap2FA), new NetworkingAndroid(null, connectivityManager, networkStatus),
						new JsonSerializerWP7(), () => new FileSystemAndroid(state.SaveOnSDCard),
						sysInfo,
						new WatchStorageAndroid(watchStorage));

					var currentSpace = new Torbeno.Mobile.Space(state, currentSettings, new FileSystemAndroid(state.SaveOnSDCard), new JsonSerializerWP7());
					// The space must be attached before AppContext is registered so consumers see
					// it set.
					familyServerNetworking.CurrentSpace = currentSpace;

					var navigation = new NavigationServiceAndroid();

					Cirrious.CrossCore.Mvx.RegisterSingleton<Torbeno.Mobile.Space>(currentSpace);
					Cirrious.CrossCore.Mvx.RegisterSingleton<Torbeno.Mobile.AppContext>(familyServerNetworking);
					Cirrious.CrossCore.Mvx.RegisterSingleton<INavigationService>(navigation);

					// The composed navigation wraps the plain one together with the Bouncer of
					// AppContext, so it is built after both exist.
					var composendNavigation = new ComposedNavigationServiceAndroid(familyServerNetworking.Bouncer, navigation);
					Cirrious.CrossCore.Mvx.RegisterSingleton<IComposedNavigationService>(composendNavigation);
					// Registered under the interface and the concrete type so either can be
					// resolved and both give the same instance.
					Cirrious.CrossCore.Mvx.RegisterSingleton<ComposedNavigationServiceAndroid>(composendNavigation);

					Cirrious.CrossCore.Mvx.RegisterSingleton<IDialogService>(new DialogService());
					Cirrious.CrossCore.Mvx.RegisterSingleton<IDataPickerDialogService>(new DataPickerDialogService());
					// Registered as a type, so each resolve builds a new picture chooser task.
					Cirrious.CrossCore.Mvx.RegisterType<IMvxPictureChooserTask, MvxPictureChooserTask>();
				}
			})
			.Wait();

			return new NorroTorApp();
		}

		/// <summary>
		/// Custom bindings map a property name used in layouts to a target binding for that view
		/// type. The same name, such as BackgroundColor, can be registered for several view types.
		/// </summary>
		protected override void FillTargetFactories(IMvxTargetBindingFactoryRegistry registry)
		{
			base.FillTargetFactories(registry);

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<TextView>("TextColor", (textView) => new MyCustomBinding(textView)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<LinearLayout>("Background", (linearLayout) => new LinearLayoutBackgroundBinding(linearLayout)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<WebView>("DisplayFileUri", (webview) => new WebViewImageBinding(webview, ApplicationContext)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<ImageView>("Src", (imageView) => new ImageViewSrcBinding(imageView)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<ImageView>("AssetImagePath", (imageView) => new Cirrious.MvvmCross.Binding.Droid.Target.MvxImageViewImageTargetBinding(imageView)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<Android.Views.View>("Visible", (view) => new VisibilityBinding(view)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<GridLayout>("GridBackground", (gridLayout) => new GridLayoutBackgroundBinding(gridLayout)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<TextView>("TVTextColor", (gridLayout) => new TextViewTextColorBinding(gridLayout)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<TextView>("TVBackground", (gridLayout) => new TextViewBackgroundBinding(gridLayout)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<LinearLayout>("BackgroundColor", (linearLayout) => new LinearLayoutBackgroundColorBinding(linearLayout)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<CheckBox>("BackgroundColor", (checkbox) => new CheckBoxBackgroundColorBinding(checkbox)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<Android.Views.View>("BackgroundColor", (view) => new ViewBackgroundColorBinding(view)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<SubsamplingScaleImageView>("ImageSrc", (simageView) => new SubsamplingScaleImageViewSrcBinding(simageView)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<SubsamplingScaleImageView>("Action", (simageView) => new SubsamplingScaleImageViewActionBinding(simageView)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<SubsamplingScaleImageView>("PointColor", (simageView) => new SubsamplingScaleImageViewPointColorBinding(simageView)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<ImageButton>("ImgBtnBackground", (imgBtn) => new ImageButtonBackgroundBinding(imgBtn)));

			// Value on TorbenoNumberPicker is bound through a property-info binding rather than a
			// custom factory.
			registry.RegisterFactory(
			  new MvxSimplePropertyInfoTargetBindingFactory(typeof(TorbenoNumberPickerValueTargetBinding), typeof(TorbenoNumberPicker), "Value"));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<TorbenoNumberPicker>("MaxValue", (npView) => new MaxValueBinding(npView)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<TorbenoNumberPicker>("MinValue", (npView) => new MinValueBinding(npView)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<TorbenoNumberPicker>("DisplayedValues", (npView) => new DisplayedValuesBinding(npView)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<ImageView>("ContainerSize", (imageView) => new ImageViewContainerSizeBinding(imageView)));

			registry.RegisterFactory(
			  new MvxCustomBindingFactory<MvxSpinner>("CustomSelectedItem", (spinner) => new MvxSpinnerCustomSelectedItemBinding(spinner)));

			registry.RegisterCustomBindingFactory<EditText>(
			  "FocusText", textView => new MvxEditTextFocusChangeTextSpecialTargetBinding(textView));

			base.FillTargetFactories(registry);
		}

		/// <summary>
		/// Adds the assembly of MvxLanguageConverter so its converters are found by name in
		/// bindings.
		/// </summary>
		protected override System.Collections.Generic.List<Assembly> ValueConverterAssemblies
		{
			get
			{
				var value = base.ValueConverterAssemblies;
				value.Add(typeof(MvxLanguageConverter).Assembly);
				return value;
			}
		}

		protected override void FillViewTypes(Cirrious.CrossCore.IoC.IMvxTypeCache<global::Android.Views.View> cache)
		{
			base.FillViewTypes(cache);
			// Makes the custom views in that assembly usable by their type name in layout files.
			cache.AddAssembly(typeof(BindableGroupListView).Assembly);
		}

		/// <summary>
		/// Each screen model is mapped to its view explicitly; a model missing here cannot be
		/// shown.
		/// </summary>
		protected override void InitializeViewLookup()
		{
			var viewsContainer = Mvx.Resolve<IMvxViewsContainer>();
			var viewModelViewLookup = new Dictionary<Type, Type>()
			{
				{ typeof(MainPageViewModel), typeof(MainPageView) },
				{ typeof(HelpViewModel), typeof(HelpView) },
				{ typeof(FileTreeImageViewModel), typeof(FileTreeImageView) },
				{ typeof(FileTreeListViewModel), typeof(FileTreeListView) },
				{ typeof(HomeViewModel), typeof(HomeView) },
				{ typeof(QRCodeScanContainerViewModel), typeof(QRCodeScanContainerView) },
				{ typeof(QRCodeScanViewModel), typeof(QRCodeScanView) },
				{ typeof(QRCodeScanServerCheckViewModel), typeof(QRCodeScanServerCheckView) },
				{ typeof(FileTreeContainerViewModel), typeof(FileTreeContainerView) },
				{ typeof(FileTreeListItemViewModel), typeof(FileTreeListItemView) },
				{ typeof(MemberDetailViewModel), typeof(MemberDetailView) },
				{ typeof(MemberListItemViewModel), typeof(MemberListItemView) },
				{ typeof(MemberListViewModel), typeof(MemberListView) },
				{ typeof(MembersContainerViewModel), typeof(MembersContainerView) },
				{ typeof(SettingsAddAccountViewModel), typeof(SettingsAddAccountView) },
				{ typeof(SettingsContainerViewModel), typeof(SettingsContainerView) },
				{ typeof(SettingsGeneralViewModel), typeof(SettingsGeneralView) },
				{ typeof(SettingsHomeViewModel), typeof(SettingsHomeView) },
				{ typeof(SettingsOfficeAccountViewModel), typeof(SettingsOfficeAccountView) },
				{ typeof(SettingsSpaceEditViewModel), typeof(SettingsSpaceEditView) },
				{ typeof(SettingsSpaceListViewModel), typeof(SettingsSpaceListView) },
				{ typeof(SnagsContainerViewModel), typeof(SnagListContainerView) },
				{ typeof(SnagListViewModel), typeof(SnagListView) },
				{ typeof(SnagEditViewModel), typeof(SnagEditView) },
				{ typeof(SyncViewModel), typeof(SyncView) },
				{ typeof(ZaltenexWebViewModel), typeof(ZaltenexWebView) },
				{ typeof(ZaltenexWebContainerViewModel), typeof(ZaltenexWebContainer) },
				{ typeof(PictureShelfContainerViewModel), typeof(PictureShelfContainerView) },
				{ typeof(PictureShelfHomeViewModel), typeof(PictureShelfHomeView) },
				{ typeof(PictureShelfGroupViewModel), typeof(PictureShelfGroupView) },
				{ typeof(PictureShelfSlideContainerViewModel), typeof(PictureShelfSlideContainerView) },
				{ typeof(PictureShelfAddMiscTagViewModel), typeof(PictureShelfAddMiscTagView) },
				{ typeof(DiaryContainerViewModel), typeof(DiaryListContainerView) },
				{ typeof(DiaryListViewModel), typeof(DiaryListView) },
				{ typeof(DiaryCopyListViewModel), typeof(DiaryCopyListView) },
				{ typeof(DiaryEditViewModel), typeof(DiaryEditView) },
				{ typeof(RoomPickerViewModel), typeof(RoomPickerView) },
			};
			viewsContainer.AddAll(viewModelViewLookup);
		}

		protected override Cirrious.CrossCore.Platform.IMvxTrace CreateDebugTrace()
		{
			return base.CreateDebugTrace();
		}
	}
}
