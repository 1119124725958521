// Stand-in for the phone: runs the real app on a UI thread of its own, with do-nothing handlers,
// shows the current page as text and hands on the user's commands. It holds no app logic.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using SeldeZo.Services;

namespace SeldeZo.Host;

/// <summary>
/// One run of the app. Start shows the first screen; Run takes one command and returns what the
/// app showed: its alerts, the labels printed, then the screen.
/// Commands: type NAME=TEXT, enter NAME, press TEXT-or-NAME, check NAME, pick NAME=N,
/// date NAME=yyyy-MM-dd, tap N, back, yes, no; several joined by ';' run at once.
/// </summary>
public sealed class Session : IDisposable
{
    private readonly UiThread _ui = new();
    private readonly LabelPrinter _printer = new();
    private readonly StringBuilder _shown = new();
    private IMauiContext _context = null!;
    private Window _window = null!;
    private TaskCompletionSource<bool>? _question;

    private Shell Shell => (Shell)_window.Page!;

    public string Start()
    {
        AppState.PrinterHost = "127.0.0.1";
        AppState.PrinterPort = _printer.Port;
        _ui.Invoke(() =>
        {
            var app = MauiProgram.CreateMauiApp();
            _context = new MauiContext(new HostServices(app.Services, new Func<Page, AlertArguments, Task<bool>>(Alert)));
            _window = (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(null);
            _window.Handler = new NullHandler(_context);
            Shell.Handler = new NullHandler(_context);
            return 0;
        });
        return Screen();
    }

    /// <summary>Commands joined by ';' run in one go, as quick taps that come before the app has settled.</summary>
    public string Run(string command)
    {
        try
        {
            _ui.Invoke(() => { foreach (string one in command.Split(';')) Do(one); return 0; });
        }
        catch (Exception ex)
        {
            _shown.AppendLine("? " + (ex.InnerException ?? ex).Message);
        }
        return Screen();
    }

    private void Do(string command)
    {
        string[] words = command.Trim().Split(' ', 2);
        string[] argument = (words.Length > 1 ? words[1] : string.Empty).Split('=', 2);
        string verb = words[0], name = argument[0].Trim(), value = argument.Length > 1 ? argument[1] : string.Empty;
        var page = Shell.CurrentPage;
        switch (verb)
        {
            case "yes" or "no": Answer(verb == "yes"); break;
            case "type": Find<Entry>(page, name, e => e.Placeholder).Text = value; break;
            case "enter": Find<Entry>(page, name, e => e.Placeholder).SendCompleted(); break;
            case "press": Find<Button>(page, name, b => b.Text).SendClicked(); break;
            case "check": var box = Find<CheckBox>(page, name, _ => null); box.IsChecked = !box.IsChecked; break;
            case "pick": Find<Picker>(page, name, _ => null).SelectedIndex = int.Parse(value); break;
            case "date": Find<DatePicker>(page, name, _ => null).Date = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture); break;
            case "tap": Tap(page, int.Parse(name)); break;
            case "back": Back(); break;
            default: throw new ArgumentException($"Unknown command '{verb}'.");
        }
    }

    /// <summary>The phone's back button; async void, as the platform's, so the host waits for it.</summary>
    private async void Back() => await Shell.GoToAsync("..");

    /// <summary>Taps row N of the page's list, as the platform does: the row's Tapped with the row as sender.</summary>
    private static void Tap(Page page, int number)
    {
        var list = Visible(page).OfType<CollectionView>().First();
        var row = Row(list, Items(list)[number - 1]);
        var tap = row.GestureRecognizers.OfType<TapGestureRecognizer>().First();
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(tap, [row, null]);
    }

    private void Answer(bool yes)
    {
        var question = _question ?? throw new InvalidOperationException("No question is open.");
        _question = null;
        question.TrySetResult(yes);
    }

    /// <summary>The phone's alert dialog: a one-button alert is dismissed at once, a two-button one waits for yes or no.</summary>
    private Task<bool> Alert(Page page, AlertArguments alert)
    {
        string text = $"ALERT {alert.Title}: {alert.Message.Replace('\n', ' ')}";
        if (alert.Accept is null)
        {
            _shown.AppendLine($"{text} [{alert.Cancel}]");
            return Task.FromResult(false);
        }
        _shown.AppendLine($"{text} [{alert.Accept}/{alert.Cancel}]");
        _question = new TaskCompletionSource<bool>();
        return _question.Task;
    }

    /// <summary>Waits until the app has settled, shows the page it is on, then returns all that it showed.</summary>
    private string Screen()
    {
        do WaitUntilSettled();
        while (_ui.Invoke(ShowCurrentPage));

        foreach (var label in _printer.Received())
            _shown.AppendLine(label);
        _shown.Append(_ui.Invoke(() => Render(Shell.CurrentPage)));
        if (_question is not null)
            _shown.AppendLine("(answer yes or no)");

        string text = _shown.ToString();
        _shown.Clear();
        return text;
    }

    private void WaitUntilSettled()
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        for (int calm = 0; calm < 5 && DateTime.UtcNow < deadline;)
        {
            Thread.Sleep(10);
            calm = _ui.Idle(_question is null ? 0 : 1) ? calm + 1 : 0;
        }
    }

    /// <summary>
    /// Creates the current ShellContent's page if none is shown yet and gives the page a handler;
    /// true when it did either, so that the app settles again.
    /// </summary>
    private bool ShowCurrentPage()
    {
        var page = Shell.CurrentPage;
        if (page is null)
        {
            ((IShellContentController)Shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            return true;
        }
        if (page.Handler is not null)
            return false;
        page.Handler = new NullHandler(_context);
        return true;
    }

    private static string Render(Page page)
    {
        var text = new StringBuilder($"=== {page.Title} ===\n");
        foreach (var element in Visible(page))
        {
            string? line = element switch
            {
                Label label => label.Text,
                Entry entry => $"{Name(entry) ?? entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}",
                Button button => $"({button.Text})",
                CheckBox box => $"[{(box.IsChecked ? "x" : " ")}] {Name(box)}",
                Picker picker => $"{Name(picker)}: " + string.Join("  ",
                    picker.Items.Select((item, i) => (i == picker.SelectedIndex ? "*" : "") + $"{i}={item}")),
                DatePicker date => $"{Name(date)}: {date.Date:yyyy-MM-dd}",
                CollectionView list => Rows(list),
                _ => null
            };
            if (!string.IsNullOrEmpty(line))
                text.AppendLine(line);
        }
        return text.ToString();
    }

    private static string? Rows(CollectionView list)
    {
        var items = Items(list);
        if (items.Count == 0)
            return list.EmptyView is Label empty ? empty.Text : list.EmptyView?.ToString();
        return string.Join("\n", items.Select((item, i) => $"{i + 1}. " + string.Join(" / ",
            ((IVisualTreeElement)Row(list, item)).GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text))));
    }

    private static List<object> Items(CollectionView list) =>
        (list.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? [];

    /// <summary>A list row, made as the platform makes it: from the ItemTemplate with the item as BindingContext.</summary>
    private static View Row(CollectionView list, object item)
    {
        var row = (View)list.ItemTemplate.CreateContent();
        row.BindingContext = item;
        return row;
    }

    /// <summary>The page's visible elements in order; a list's rows are not in the tree.</summary>
    private static IEnumerable<Element> Visible(IVisualTreeElement parent)
    {
        foreach (var child in parent.GetVisualChildren().OfType<Element>())
        {
            if (child is VisualElement { IsVisible: false })
                continue;
            yield return child;
            if (child is not CollectionView)
                foreach (var descendant in Visible(child))
                    yield return descendant;
        }
    }

    private static string? Name(Element element) => string.IsNullOrEmpty(element.StyleId) ? null : element.StyleId;

    private static T Find<T>(Page page, string name, Func<T, string?> other) where T : Element =>
        Visible(page).OfType<T>().FirstOrDefault(e => e.StyleId == name || other(e) == name)
        ?? throw new ArgumentException($"No {typeof(T).Name.ToLowerInvariant()} '{name}' on this screen.");

    public void Dispose()
    {
        _ui.Dispose();
        _printer.Dispose();
    }
}
