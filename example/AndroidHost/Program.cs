// The host's part of Android for a run of the app on the stand-in device: it sets up the device data
// folder, starts the launcher activity as Android does, then reads one command a line from standard
// input and after each prints the top screen. Commands (a view is named by its id, its text or its hint,
// or by its type and its index among the visible views of that type, from 0: ImageView[1], or ImageView
// for the first):
//   tap <view>          click a view (a check box toggles; one without text is named by the label after
//                       it); also one in a list row
//   tap <view> in row <n> [<list>]  click the view in row n of the list (the first, or named as in row)
//   type <view> <text>  put text into a field (named also by the label before it, of one word or more; a
//                       dialog's first), also one in a list row; type <view> <text> in row <n> [<list>]: in row n
//   set <view> <value>  turn a number picker's wheel to the value (a number or a shown value), or a date
//                       picker (a dialog's first) to the date (dd.MM.yyyy): the app hears of it as on Android
//   tab <title>         choose a tab of the tab screen
//   menu <title>        choose an options-menu item (not one the app disabled: "(disabled)" on the menu line)
//   row <n> [<list>]    choose row n (from 0) of a list or spinner, named by id or type (in a row with a check box: toggle it),
//                       or as one in a row of another list: <list> in row <m> [<list>]
//   check <n> [<list>]  the same as row: taps the check box of a row that has one
//   sdcard out          take the SD card out of the phone while the app runs (device/settings.json "SdCard")
//   link <url>          tap the link to the address in the page a web view shows
//   dialog <text>       press a dialog button or choose a dialog item
//   back                the back key
//   wait <ms>           let the time pass (for what the app posted with a delay)
//   wait <text>         wait (up to a minute) until the screen shows the text: for work the app does off
//                       the main thread (a scan, a download) that outlasts the usual settling
//   open <url>          the browser goes to the address: the app's activity whose intent filter takes
//                       it gets a VIEW intent (the sign-in's redirect to the app)
//   longpress <view> <x> <y>           a finger held down at the point (in the view's pixels; a drawn view
//                                      is as big as the window, 480 x 800) past the long-press timeout
//   drag <view> <x1> <y1> <x2> <y2>    a finger moved from one point to the other (a stroke or a pan); it
//                                      rests before it lifts, so it flings nothing
//   pinch <view> <x> <y> <from> <to>   two fingers either side of the point, <from> pixels apart, moved
//                                      until they are <to> apart (a zoom in or out)
//   quit
// After each screen it prints the intents the app started since the last command that no activity of
// the app takes (camera, gallery, browser, mail, dial, viewers; see Android.App.Device), one
// "started: <action> <data>" line each (a chooser adds its target). A picture shows as its size and the
// file it came from (below the device folder), a spinner with its chosen item (a list or spinner in a list's
// row also with its rows), the action bar and the tab bar with the colours the app gave them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace AndroidHost
{
    public static class Program
    {
        static readonly Instrumentation Device = new Instrumentation();
        static readonly Dictionary<int, string> IdNames = ConstantNames(typeof(Torbeno.Mobile.Resource.Id));

        // The names of a Resource class's constants by their values (the first where one value has several).
        static Dictionary<int, string> ConstantNames(Type constants) => constants
            .GetFields(BindingFlags.Public | BindingFlags.Static).GroupBy(f => (int)f.GetRawConstantValue())
            .ToDictionary(g => g.Key, g => g.First().Name);

        public static int Main(string[] args)
        {
            // The device data folder holds the app's files: Personal is $HOME/Documents here.
            var dataFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "device");
            Environment.SetEnvironmentVariable("HOME", dataFolder);
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));

            launcher = typeof(Torbeno.Mobile.Resource).Assembly.GetTypes()
                .Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Device.StartActivitySync(new Intent(Device.TargetContext, launcher));
            Console.WriteLine(Settle() + Started());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0)
                    continue;
                Console.WriteLine("> " + line);
                try
                {
                    string error = null;
                    // A pause lets work the app posted for later (Handler.PostDelayed) come due.
                    if (line.Trim().StartsWith("wait ") && int.TryParse(line.Trim().Substring(5), out var pause))
                        Thread.Sleep(pause);
                    else if (line.Trim().StartsWith("wait "))
                        error = WaitFor(line.Trim().Substring(5).Trim());
                    else if (new[] { "longpress", "drag", "pinch" }.Contains(line.Trim().Split(' ')[0]))
                        error = Touch(line.Trim());
                    else
                        Device.RunOnMainSync(() => error = Execute(line.Trim()));
                    if (error != null)
                        Console.WriteLine("! " + error);
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.GetType().Name + ": " + e.Message);
                }
                Console.WriteLine(Settle() + Started());
            }
            return 0;
        }

        static int startedShown;

        // The intents started since the last call, a line each.
        static string Started()
        {
            var text = new StringBuilder();
            lock (Android.App.Device.Started)
            {
                foreach (var intent in Android.App.Device.Started.Skip(startedShown))
                    text.Append(Environment.NewLine + "started: " + Line(intent));
                startedShown = Android.App.Device.Started.Count;
            }
            return text.ToString();
        }

        // An intent's action and data; a chooser's also its target's action, type and text and address extras.
        static string Line(Intent intent)
        {
            var line = (intent.Action + " " + intent.Data).TrimEnd();
            if (intent.Extras?.Map.TryGetValue("android.intent.extra.INTENT", out var target) == true && target is Intent send)
                line += " " + Line(send) + (send.Type == null ? "" : " " + send.Type) + string.Concat((send.Extras?.Map ?? new Dictionary<string, object>())
                    .Select(e => (Name: e.Key.Replace("android.intent.extra.", ""), Value: e.Value is string[] values ? string.Join(",", values) : e.Value is Android.Net.Uri uri ? uri.ToString() : e.Value as string))
                    .Where(e => e.Value != null).Select(e => " " + e.Name + "=" + e.Value));
            return line;
        }

        // Waits until the app's background work has come to rest: the launcher (the splash screen
        // shown while the app sets up) has gone and the screen stays the same for a second.
        static string Settle()
        {
            string last = null;
            int same = 0;
            for (int i = 0; i < 400 && same < 7; i++)
            {
                Device.WaitForIdleSync();
                Thread.Sleep(150);
                string screen = null;
                Device.RunOnMainSync(() => screen = Describe());
                same = screen == last && TopScreen?.GetType() != launcher ? same + 1 : 0;
                last = screen;
            }
            return last;
        }

        static Type launcher;

        static string WaitFor(string text)
        {
            for (int i = 0; i < 600; i++)
            {
                Device.WaitForIdleSync();
                string screen = null;
                Device.RunOnMainSync(() => screen = Describe());
                if (screen.Contains(text))
                    return null;
                Thread.Sleep(100);
            }
            return "the screen did not show " + text;
        }

        static Activity TopScreen => ActivityThread.Screens.LastOrDefault();

        // The activity that gets the back key: the tab content of a tab screen, else the screen itself.
        static Activity Focused
        {
            get
            {
                var activity = TopScreen;
                while (activity is ActivityGroup group && activity is TabActivity tabs && tabs.TabHost != null
                    && group.LocalActivityManager.Activities.TryGetValue(tabs.TabHost.CurrentTabTag ?? "", out var child))
                    activity = child;
                return activity;
            }
        }

        static string Execute(string line)
        {
            var space = line.IndexOf(' ');
            var verb = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            var dialog = Dialog.Showing.LastOrDefault();
            switch (verb)
            {
                case "dialog":
                    return dialog == null ? "no dialog" : AnswerDialog(dialog, rest);
                case "back":
                    if (dialog != null)
                    {
                        if (dialog.Cancelable)
                            dialog.Cancel();
                        return null;
                    }
                    Focused?.OnBackPressed();
                    return null;
                case "tab":
                    var host = (TopScreen as TabActivity)?.TabHost;
                    var titles = host == null ? new List<string>() : TabTitles(host).ToList();
                    var index = titles.IndexOf(rest);
                    if (index < 0)
                        return "no tab " + rest;
                    host.CurrentTab = index;
                    return null;
                case "open":
                    var view = new Intent(Intent.ActionView, Android.Net.Uri.Parse(rest));
                    var type = Android.App.Device.AppActivityFor(view);
                    if (type == null)
                        return "no activity of the app takes " + rest;
                    ActivityThread.Launch(type, view, null, -1);
                    return null;
                case "menu":
                    var menu = OptionsMenu(TopScreen);
                    var item = Items(menu).FirstOrDefault(i => i.Title == rest && i.IsVisible);
                    if (item == null)
                        return "no menu item " + rest;
                    if (!item.IsEnabled)
                        return "menu item " + rest + " is disabled";
                    TopScreen.OnOptionsItemSelected(item);
                    return null;
                case "sdcard":
                    if (rest != "out")
                        return "sdcard out, not " + rest;
                    if (!Android.App.Device.SdCardIn)
                        return "no SD card in the phone";
                    Android.App.Device.TakeOutSdCard();
                    return null;
            }
            var views = Views(Root).ToList();
            // A field of the dialog on top (a code to enter, a date picker) is typed into before those of the screen.
            if ((verb == "type" || verb == "set") && (dialog as AlertDialog)?.Source?.View != null)
                views = Views(((AlertDialog)dialog).Source.View).Concat(views).ToList();
            switch (verb)
            {
                case "tap":
                    View view;
                    var inRow = InRow(views, rest);
                    if (inRow.Name != null)
                    {
                        if (inRow.Row == null)
                            return "no row " + inRow.Of;
                        rest = inRow.Name;
                        view = Find(inRow.Row, rest);
                    }
                    else
                        view = Find(views, rest) ?? RowViews(views).Select(r => Find(r, rest)).FirstOrDefault(v => v != null);
                    if (view == null)
                        return "no view " + rest;
                    if (!view.Enabled)
                        return "view " + rest + " is disabled";
                    // As on Android, a tap lands on the nearest view that handles clicks (a check box toggles itself).
                    for (var v = view; v != null; v = v.Parent as View)
                        if (v.PerformClick())
                            return null;
                    return view is CompoundButton ? null : "nothing handles a tap on " + rest;
                case "type":
                    var typeInRow = InRow(views, rest);
                    if (typeInRow.Name != null && typeInRow.Row == null)
                        return "no row " + typeInRow.Of;
                    var (field, typed) = Named(typeInRow.Name ?? rest, name => FindField(typeInRow.Row ?? views, name));
                    if (field == null && typeInRow.Name == null)
                    {
                        var rows = RowViews(views).ToList();
                        (field, typed) = Named(rest, name => rows.Select(r => FindField(r, name)).FirstOrDefault(f => f != null));
                    }
                    if (field == null)
                        return "no field " + rest;
                    field.Text = typed;
                    return null;
                case "set":
                    var (picker, value) = Named(rest, name => Find(views, name) is View v && (v is NumberPicker || v is DatePicker) ? v : null);
                    if (picker is DatePicker date)
                    {
                        if (!DateTime.TryParseExact(value, new[] { "d.M.yyyy", "yyyy-MM-dd" }, null, System.Globalization.DateTimeStyles.None, out var day))
                            return "no date " + value;
                        date.UpdateDate(day.Year, day.Month - 1, day.Day);
                        return null;
                    }
                    if (!(picker is NumberPicker wheel))
                        return "no picker " + rest;
                    var turned = wheel.DisplayedValues == null ? -1 : Array.IndexOf(wheel.DisplayedValues, value);
                    if (turned >= 0)
                        turned += wheel.MinValue;
                    else if (!int.TryParse(value, out turned))
                        return "no value " + value;
                    if (turned < wheel.MinValue || turned > wheel.MaxValue)
                        return "value " + value + " is not on the wheel";
                    wheel.Turn(turned);
                    return null;
                case "link":
                    // The user taps a link of the page the web view shows (its address as the document decodes it): its
                    // client may take it, else the view loads it.
                    var web = views.OfType<WebView>().LastOrDefault(w => w.Page != null && w.Page.Links.Any(a => a.GetAttribute("href") == rest));
                    if (web == null)
                        return "no link " + rest;
                    if (web.Client?.ShouldOverrideUrlLoading(web, rest) != true)
                        web.LoadUrl(rest);
                    return null;
                case "row":
                case "check":
                    var parts = rest.Split(' ', 2);
                    var list = ListNamed(views, parts.Length > 1 ? parts[1] : null);
                    if (list == null || !int.TryParse(parts[0], out var n) || n < 0 || n >= list.Count)
                        return "no row " + rest;
                    if (list is Spinner spinner)
                    {
                        spinner.SetSelection(n);
                        return null;
                    }
                    var row = list.RawAdapter.GetView(n, null, list);
                    // A row with a check box: the tap lands on the box, which toggles.
                    var box = Views(row).OfType<CompoundButton>().FirstOrDefault();
                    if (box != null)
                        box.PerformClick();
                    else if (!row.PerformClick())
                        list.PerformItemClick(row, n, n);
                    return null;
            }
            return "unknown command " + verb;
        }

        // A finger gesture on a view: its touch events go to the view's DispatchTouchEvent on the main thread
        // at the times a finger makes them (moves 10 ms apart), so the looper runs what the app timed in between.
        static string Touch(string line)
        {
            var parts = line.Split(' ');
            var count = parts[0] == "longpress" ? 2 : 4;
            if (parts.Length < count + 2 || !parts.Skip(parts.Length - count).All(p => float.TryParse(p, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)))
                return "usage: " + parts[0] + " <view> " + (count == 2 ? "<x> <y>" : parts[0] == "drag" ? "<x1> <y1> <x2> <y2>" : "<x> <y> <from> <to>");
            var name = string.Join(" ", parts.Skip(1).Take(parts.Length - 1 - count));
            var n = parts.Skip(parts.Length - count).Select(p => float.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            View view = null;
            Device.RunOnMainSync(() => view = Find(Views(Root).ToList(), name));
            if (view == null)
                return "no view " + name;
            void Send(MotionEventActions action, params Android.Graphics.PointF[] points) =>
                Device.RunOnMainSync(() => view.DispatchTouchEvent(new MotionEvent(Environment.TickCount64, action, points)));
            Android.Graphics.PointF At(float x, float y) => new Android.Graphics.PointF(x, y);
            var second = (MotionEventActions)(1 << (int)MotionEventActions.PointerIndexShift);
            switch (parts[0])
            {
                case "longpress":
                    Send(MotionEventActions.Down, At(n[0], n[1]));
                    Thread.Sleep(1000);
                    Send(MotionEventActions.Up, At(n[0], n[1]));
                    break;
                case "drag":
                    Send(MotionEventActions.Down, At(n[0], n[1]));
                    for (int i = 1; i <= 10; i++)
                    {
                        Thread.Sleep(10);
                        Send(MotionEventActions.Move, At(n[0] + (n[2] - n[0]) * i / 10, n[1] + (n[3] - n[1]) * i / 10));
                    }
                    Thread.Sleep(60);
                    Send(MotionEventActions.Up, At(n[2], n[3]));
                    break;
                case "pinch":
                    Send(MotionEventActions.Down, At(n[0] - n[2] / 2, n[1]));
                    Send(MotionEventActions.PointerDown | second, At(n[0] - n[2] / 2, n[1]), At(n[0] + n[2] / 2, n[1]));
                    for (int i = 1; i <= 10; i++)
                    {
                        Thread.Sleep(10);
                        var d = n[2] + (n[3] - n[2]) * i / 10;
                        Send(MotionEventActions.Move, At(n[0] - d / 2, n[1]), At(n[0] + d / 2, n[1]));
                    }
                    Thread.Sleep(60);
                    Send(MotionEventActions.PointerUp | second, At(n[0] - n[3] / 2, n[1]), At(n[0] + n[3] / 2, n[1]));
                    Send(MotionEventActions.Up, At(n[0] - n[3] / 2, n[1]));
                    break;
            }
            return null;
        }

        static string AnswerDialog(Dialog dialog, string text)
        {
            if (dialog is AlertDialog alert)
            {
                foreach (DialogButtonType which in Enum.GetValues(typeof(DialogButtonType)))
                {
                    var button = alert.GetButton((int)which);
                    if (button != null && button.Text == text)
                    {
                        if (!button.Enabled)
                            return "dialog button " + text + " is disabled";
                        button.PerformClick();
                        return null;
                    }
                }
                var source = alert.Source;
                var items = source?.Items ?? source?.ItemsFormatted?.Select(i => i.ToString()).ToArray();
                // An item is named by its text, or by its text without the blanks it is padded with.
                var index = items == null ? -1 : Array.IndexOf(items, text);
                if (index < 0 && items != null)
                    index = Array.FindIndex(items, i => i?.Trim() == text);
                if (index >= 0)
                {
                    if (source.MultiChoiceHandler != null)
                    {
                        source.CheckedItems[index] = !source.CheckedItems[index];
                        source.MultiChoiceHandler(dialog, new DialogMultiChoiceClickEventArgs(index, source.CheckedItems[index]));
                    }
                    else
                    {
                        source.ItemsHandler?.Invoke(dialog, new DialogClickEventArgs(index));
                        if (source.CheckedItem < 0)
                            dialog.Dismiss();
                    }
                    return null;
                }
                var inView = source?.View == null ? null : Find(Views(source.View).ToList(), text);
                if (inView != null)
                {
                    inView.PerformClick();
                    return null;
                }
            }
            return "no dialog button or item " + text;
        }

        static MenuBuilder OptionsMenu(Activity activity)
        {
            // The device made the menu when the activity started; as on Android, it is prepared each time it opens.
            var menu = activity.PerformCreateOptionsMenu();
            activity.OnPrepareOptionsMenu(menu);
            return menu;
        }

        static IEnumerable<MenuItemImpl> Items(MenuBuilder menu)
        {
            for (int i = 0; i < menu.Size(); i++)
            {
                var item = (MenuItemImpl)menu.GetItem(i);
                yield return item;
                if (item.SubMenuBuilder != null)
                    foreach (var sub in Items(item.SubMenuBuilder))
                        yield return sub;
            }
        }

        static View Root => TopScreen?.Window.DecorView;

        // The visible views, depth first.
        static IEnumerable<View> Views(View view)
        {
            if (view == null || view.Visibility != ViewStates.Visible)
                yield break;
            yield return view;
            if (view is ViewGroup group && !(view is AdapterView) && !(view is TabWidget))
                for (int i = 0; i < group.ChildCount; i++)
                    foreach (var child in Views(group.GetChildAt(i)))
                        yield return child;
        }

        // The tab indicators' titles (android:id/title).
        static IEnumerable<string> TabTitles(TabHost host)
        {
            for (int i = 0; i < host.TabWidget.ChildCount; i++)
                yield return host.TabWidget.GetChildAt(i).FindViewById<TextView>(Android.Resource.Id.Title)?.Text;
        }

        // A field is named by its id, its hint, its type and index or the label just before it.
        static EditText FindField(List<View> views, string name) =>
            views.OfType<EditText>().FirstOrDefault(e => IdName(e) == name || e.Hint == name
                || (views.Take(views.IndexOf(e)).LastOrDefault(v => v is TextView && !(v is EditText)) as TextView)?.Text == name)
            ?? OfTypeAt(views, name) as EditText;

        // The view named by the longest start of the words that names one, and the words after it.
        static (T View, string After) Named<T>(string words, Func<string, T> find) where T : class
        {
            for (var end = words.Length; end > 0; end = words.LastIndexOf(' ', end - 1))
            {
                var found = find(words.Substring(0, end));
                if (found != null)
                    return (found, end < words.Length ? words.Substring(end + 1) : "");
            }
            return (null, null);
        }

        // The view of the type (its class name) with the index among those on the screen: "ImageView[1]";
        // the type alone names the first.
        static View OfTypeAt(List<View> views, string name)
        {
            var typeAt = Regex.Match(name, "^(\\w+)(?:\\[(\\d+)\\])?$");
            return typeAt.Success ? views.Where(v => v.GetType().Name == typeAt.Groups[1].Value)
                .ElementAtOrDefault(typeAt.Groups[2].Success ? int.Parse(typeAt.Groups[2].Value) : 0) : null;
        }

        // A list named by id, type, or type and index, or as one in a row of another list: "<list> in row <n> [<list>]";
        // no name: the first.
        static AdapterView ListNamed(List<View> views, string name)
        {
            var inRow = name == null ? default : InRow(views, name);
            if (inRow.Name != null)
                return inRow.Row == null ? null : ListNamed(inRow.Row, inRow.Name);
            return name == null ? views.OfType<AdapterView>().FirstOrDefault()
                : views.OfType<AdapterView>().FirstOrDefault(a => IdName(a) == name || a.GetType().Name == name) ?? OfTypeAt(views, name) as AdapterView;
        }

        // "<name> in row <n> [<list>]": the name, and the views of row n of the list (named as in ListNamed, the first
        // when none is named; null when it has no such row) with the row's words; no name when the words name no row.
        static (string Name, List<View> Row, string Of) InRow(List<View> views, string words)
        {
            var inRow = Regex.Match(words, "^(.+?) in row (\\d+)(?: (.+))?$");
            if (!inRow.Success)
                return (null, null, null);
            var list = ListNamed(views, inRow.Groups[3].Success ? inRow.Groups[3].Value : null);
            var at = int.Parse(inRow.Groups[2].Value);
            var of = words.Substring(inRow.Groups[2].Index);
            return (inRow.Groups[1].Value, list == null || at >= list.Count ? null : Views(list.RawAdapter.GetView(at, null, list)).ToList(), of);
        }

        // The views of each row of the lists (and of lists in rows), for a view or field not on the screen
        // itself (rows are made on demand).
        static IEnumerable<List<View>> RowViews(List<View> views) =>
            views.OfType<AdapterView>().Where(a => !(a is Spinner))
                .SelectMany(list => Enumerable.Range(0, list.Count).Select(i => Views(list.RawAdapter.GetView(i, null, list)).ToList()))
                .SelectMany(row => new[] { row }.Concat(RowViews(row)));

        // A view is named by its id, its text, its hint or its type and index, a check box without text also
        // by the label just after it.
        static View Find(List<View> views, string name) =>
            views.FirstOrDefault(v => IdName(v) == name)
            ?? views.OfType<CompoundButton>().FirstOrDefault(b => string.IsNullOrEmpty(b.Text)
                && (views.Skip(views.IndexOf(b) + 1).FirstOrDefault(v => v is TextView && !(v is EditText)) as TextView)?.Text == name)
            ?? views.OfType<TextView>().FirstOrDefault(v => v.Text == name)
            ?? views.OfType<TextView>().FirstOrDefault(v => v.Hint == name)
            ?? OfTypeAt(views, name);

        static string IdName(View view) => IdNames.TryGetValue(view.Id, out var name) ? name : null;

        static string Describe()
        {
            var text = new StringBuilder();
            var screen = TopScreen;
            if (screen == null)
                return "(no screen)";
            text.Append("== ").Append(Focused.GetType().Name);
            if (screen.ActionBar.TitleFormatted != null)
                text.Append(" \"").Append(screen.ActionBar.TitleFormatted).Append('"');
            if (screen.ActionBar.BackgroundDrawable is Android.Graphics.Drawables.ColorDrawable bar)
                text.Append(" (bar ").Append(Colour(bar.Color)).Append(')');
            text.AppendLine();
            if (screen is TabActivity tabs && tabs.TabHost != null)
            {
                var titles = TabTitles(tabs.TabHost).Select((t, i) => (i == tabs.TabHost.CurrentTab ? "*" : "") + t);
                // The tab bar's colour: the tabs' backgrounds, the chosen one's when it differs.
                var colours = Enumerable.Range(0, tabs.TabHost.TabWidget.ChildCount)
                    .Select(i => (Chosen: i == tabs.TabHost.CurrentTab, Colour: (tabs.TabHost.TabWidget.GetChildAt(i).Background as Android.Graphics.Drawables.ColorDrawable)?.Color))
                    .Where(c => c.Colour != null).ToList();
                var barColour = colours.Where(c => !c.Chosen).Select(c => Colour(c.Colour.Value)).FirstOrDefault();
                var chosenColour = colours.Where(c => c.Chosen).Select(c => Colour(c.Colour.Value)).FirstOrDefault();
                text.AppendLine("tabs: " + string.Join(" | ", titles) + (colours.Count == 0 ? ""
                    : " (bar " + (barColour ?? chosenColour) + (chosenColour != null && chosenColour != barColour ? ", chosen " + chosenColour : "") + ")"));
            }
            foreach (var view in Views(Root))
                DescribeView(text, view, "  ");
            if (screen.OptionsMenu is MenuBuilder menu)
                text.AppendLine("menu: " + string.Join(" | ", Items(menu).Where(i => i.IsVisible).Select(i => i.Title + (i.IsEnabled ? "" : " (disabled)"))));
            foreach (var dialog in Dialog.Showing)
                DescribeDialog(text, dialog);
            return text.ToString().TrimEnd();
        }

        static void DescribeView(StringBuilder text, View view, string indent)
        {
            var id = IdName(view);
            var label = view.GetType().Name + (id == null ? "" : "#" + id);
            switch (view)
            {
                case AdapterView list:
                    // A spinner shows its chosen item.
                    text.AppendLine(indent + label + Chosen(list) + " (" + list.Count + " rows)");
                    for (int i = 0; i < list.Count; i++)
                        text.AppendLine(indent + "  " + i + ": " + RowText(list, i));
                    break;
                case NumberPicker wheel:
                    var values = wheel.DisplayedValues ?? Enumerable.Range(wheel.MinValue, wheel.MaxValue - wheel.MinValue + 1).Select(v => v.ToString()).ToArray();
                    var shown = wheel.Value - wheel.MinValue >= 0 && wheel.Value - wheel.MinValue < values.Length ? values[wheel.Value - wheel.MinValue] : wheel.Value.ToString();
                    text.AppendLine(indent + label + " [" + shown + "] (" + string.Join(" | ", values) + ")");
                    break;
                case DatePicker date:
                    text.AppendLine(indent + label + " [" + new DateTime(date.Year, date.Month + 1, date.DayOfMonth).ToString("dd.MM.yyyy") + "]");
                    break;
                case ImageView image when image.ImageBitmap != null || id != null || Background(view) != "":
                    text.AppendLine(indent + label + (image.ImageBitmap == null ? "" : " picture " + Picture(image.ImageBitmap)) + Background(view));
                    break;
                case ViewGroup when Background(view) != "":
                    text.AppendLine(indent + label + Background(view));
                    break;
                case CompoundButton box:
                    text.AppendLine(indent + label + " [" + (box.Checked ? "x" : " ") + "] \"" + box.Text + "\"");
                    break;
                case EditText field:
                    text.AppendLine(indent + label + " [" + field.Text + "]" + (string.IsNullOrEmpty(field.Hint) ? "" : " (" + field.Hint + ")"));
                    break;
                case TextView label2 when !string.IsNullOrEmpty(label2.Text) || id != null:
                    text.AppendLine(indent + label + " \"" + label2.Text + "\"");
                    break;
                case WebView web:
                    // The document the view shows, as it is now, shows as its text (without its title, style sheets and scripts),
                    // else the address; the last script it was asked to run follows on one line, as far as its last 200 characters.
                    var html = web.Html;
                    var page = html == null ? web.Url : Android.Text.Html.FromHtml(Regex.Replace(html, "<(style|script|title)\\b.*?</\\1>", "",
                        RegexOptions.Singleline | RegexOptions.IgnoreCase)).ToString().Replace('\n', ' ').Trim();
                    text.AppendLine(indent + label + " " + (page.Length > 300 ? page.Substring(0, 300) + "..." : page));
                    var script = web.Scripts.Count == 0 ? null : Regex.Replace(web.Scripts[web.Scripts.Count - 1], "\\s+", " ").Trim();
                    if (script != null)
                        text.AppendLine(indent + "  script: " + (script.Length > 200 ? "..." + script.Substring(script.Length - 200) : script));
                    break;
            }
        }

        // The texts of a list's row (a list or spinner in it as its type, a spinner's chosen item and its rows:
        // MvxSpinner "b" [0: a | 1: b]), then its pictures.
        static string RowText(AdapterView list, int i)
        {
            var row = Views(list.RawAdapter.GetView(i, null, list)).ToList();
            var texts = row.Select(v => v is CompoundButton c ? (c.Checked ? "[x] " : "[ ] ") + c.Text : v is TextView t ? t.Text
                    : v is AdapterView inner ? inner.GetType().Name + Chosen(inner) + " [" + string.Join(" | ", Enumerable.Range(0, inner.Count).Select(n => n + ": " + RowText(inner, n))) + "]" : null)
                .Concat(row.OfType<ImageView>().Where(v => v.ImageBitmap != null).Select(v => "picture " + Picture(v.ImageBitmap))).Where(t => !string.IsNullOrEmpty(t));
            return string.Join(" / ", texts);
        }

        // A spinner's chosen item, "" for none or another list.
        static string Chosen(AdapterView list) => list is Spinner && list.SelectedItemPosition >= 0 && list.SelectedItemPosition < list.Count
            ? " \"" + RowText(list, list.SelectedItemPosition) + "\"" : "";

        // A picture's size and the file it came from, below the device folder.
        static string Picture(Android.Graphics.Bitmap bitmap) => bitmap.Width + "x" + bitmap.Height
            + (bitmap.Source == null ? "" : " from " + Path.GetRelativePath(Environment.GetEnvironmentVariable("HOME"), bitmap.Source));

        // A view's background picture (or drawable resource), "" for none.
        static string Background(View view) => view.Background is Android.Graphics.Drawables.BitmapDrawable picture && picture.Bitmap != null
            ? " background " + Picture(picture.Bitmap)
            : view.BackgroundResource != 0 ? " background drawable/" + DrawableNames.GetValueOrDefault(view.BackgroundResource, view.BackgroundResource.ToString()) : "";

        static readonly Dictionary<int, string> DrawableNames = ConstantNames(typeof(Torbeno.Mobile.Resource.Drawable));

        static string Colour(Android.Graphics.Color colour) => "#" + colour.R.ToString("X2") + colour.G.ToString("X2") + colour.B.ToString("X2");

        static void DescribeDialog(StringBuilder text, Dialog dialog)
        {
            text.AppendLine("dialog: " + dialog.Title);
            if (dialog is AlertDialog alert)
            {
                if (!string.IsNullOrEmpty(alert.Message))
                    text.AppendLine("  " + alert.Message);
                var source = alert.Source;
                var items = source?.Items ?? source?.ItemsFormatted?.Select(i => i.ToString()).ToArray();
                if (items != null)
                    for (int i = 0; i < items.Length; i++)
                        text.AppendLine("  - " + (source.CheckedItems != null ? (source.CheckedItems[i] ? "[x] " : "[ ] ") : "") + items[i]);
                if (source?.View != null)
                    foreach (var view in Views(source.View))
                        DescribeView(text, view, "  ");
                var buttons = Enum.GetValues(typeof(DialogButtonType)).Cast<DialogButtonType>()
                    .Select(w => alert.GetButton((int)w)?.Text).Where(t => t != null);
                text.AppendLine("  buttons: " + string.Join(" | ", buttons));
            }
        }
    }
}
