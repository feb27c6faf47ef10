using BepInEx;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Core;
using TrainingAssistant;
using UnityEngine;
using UnityEngine.UIElements;
using static DataTree;

/// <summary>
/// The planner window as the loader starts the plug-in: a small club of a first team and a youth team,
/// the plug-in loaded, and its ticker run frame by frame.
/// </summary>
public class PlanWindowTests : IDisposable
{
    const uint FixtureDate = 1717859429, FixtureAway = 1717663572;
    static readonly DateOnly Today = new(2026, 8, 12);   // a Wednesday
    static int clubs;

    readonly string folder = Directory.CreateTempSubdirectory("planwindow").FullName;
    readonly List<UIDocument> documents = new();
    readonly TrainingAssistantPlugin plugin = new();
    readonly StringWriter log = new();
    // The updater that Load starts logs from a thread of its own, so the log is written and read under one lock.
    readonly TextWriter synced;
    readonly TextWriter console = Console.Out;
    // Each test is another club and manager, so nothing read for an earlier one counts as fresh.
    readonly int club = 800 + 2 * ++clubs, firstId, youthId;

    public PlanWindowTests()
    {
        (firstId, youthId) = (club * 10 + 1, club * 10 + 2);
        Paths.UseGameRoot(folder);
        Console.SetOut(synced = TextWriter.Synchronized(log));
        Fresh();
        plugin.Load();
    }

    string Log() { lock (synced) return log.ToString(); }

    public void Dispose()
    {
        Console.SetOut(console);
        PlanWindow.Close();
        documents.ForEach(UnityEngine.Object.Destroy);
        GameUi.ForgetRoots();
        Directory.Delete(folder, true);
    }

    static int Packed(DateOnly date) => (date.Year << 17) | (date.DayOfYear << 8);

    static TypedValue Person(int number, string name, int age) =>
        Ref(number, ("Name", name), ("Age", age), ("UniqueId", number), ("AttributeDetermination", 15),
            ("PerceivedPotentialAbility", 150), ("BestPositionShortString", "D (C)"), ("HierarchyInfluenceCategoryString", "Team Leader"));

    /// <summary>The club's two teams, whose training the user runs, and the day in the game.</summary>
    void World(TypedValue[] firstSquad, TypedValue[] youthSquad, DateOnly? day = null, int unitedIn = 10)
    {
        var tree = GameSubsystems.Get<SI.Bindable.BindingSubsystem>();
        var clubValue = Obj(("UniqueId", club), ("TrainingTeams", List()), ("TeamSettingsEditSession", Obj(("TrainingResponsibilityGroup", Obj(("IsUserInControl", true))))));
        var first = Ref(firstId, ("Name", "First XI"), ("TeamTypeStringTypeOnly", "Senior"), ("UniqueId", firstId), ("IsFirstTeam", true),
            ("Club", clubValue), ("PlayersAvailableForTraining", List(firstSquad)), ("FixtureList", List(
                Ref(new[] { (FixtureDate, Packed(Today.AddDays(3))), (FixtureAway, 300) },
                    ("TeamOpponent", Obj(("Name", "Rovers"), ("AbbreviatedName", "ROV"))), ("Competition", Obj(("UniqueId", 9), ("ShortName", "LGE")))),
                Ref(new[] { (FixtureDate, Packed(Today.AddDays(unitedIn))), (FixtureAway, firstId) },
                    ("TeamOpponent", Obj(("Name", "United"), ("AbbreviatedName", "UTD"))), ("Competition", Obj(("UniqueId", 9), ("ShortName", "LGE")))))));
        var youth = Ref(youthId, ("Name", "Under 19s"), ("TeamTypeStringTypeOnly", "U19"), ("UniqueId", youthId), ("IsFirstTeam", false),
            ("Club", clubValue), ("PlayersAvailableForTraining", List(youthSquad)));
        clubValue.SetTypedValue(".TrainingTeams", List(youth, first));
        tree.SetRoot("Human", Obj(("UniqueId", club + 1), ("Club", clubValue), ("Team", first)));
        tree.SetRoot("Game", Obj(("CurrentGameDay", Packed(day ?? Today))));
    }

    void World() => World(new[] { Person(11, "Mentor", 31) }, new[] { Person(21, "Youngster", 17) });

    /// <summary>Frames of the game, each with the plug-in's updates, until the condition holds.</summary>
    void Until(Func<bool> done, int frames = 3000)
    {
        for (int i = 0; i < frames && !done(); i++)
        {
            Time.NextFrame();
            plugin.UpdateComponents();
        }
        Assert.True(done(), "the plug-in never got there");
    }

    /// <summary>A game screen: a document whose root holds the given elements.</summary>
    VisualElement Screen(params VisualElement[] elements)
    {
        var document = new UIDocument();
        documents.Add(document);
        var root = document.rootVisualElement;
        root.style.width = 1920;
        root.style.height = 1080;
        foreach (var element in elements) root.Add(element);
        GameUi.ForgetRoots();
        return root;
    }

    static IEnumerable<VisualElement> Tree(VisualElement element) =>
        new[] { element }.Concat(Enumerable.Range(0, element.hierarchy.childCount).SelectMany(i => Tree(element.hierarchy.ElementAt(i))));

    static List<string> Words(VisualElement element) => Tree(element).OfType<TextElement>().Select(t => t.text).ToList();

    static VisualElement Window(VisualElement screen) =>
        screen.panel.visualTree.Q("training-assistant-window");

    [Fact]
    public void The_entry_button_beside_the_month_opens_the_window_on_the_first_teams_plan_page()
    {
        World();
        var month = new VisualElement { name = "MonthDropdown" };
        month.style.width = 200;
        month.style.height = 30;
        var row = new VisualElement();
        row.Add(month);
        var page = new VisualElement();
        page.Add(new VisualElement { name = "HasData" });
        page.Add(row);
        var screen = Screen(page);

        Until(() => row.Q("training-assistant-button") != null);
        row.Q("training-assistant-button").Dispatch(new ClickEvent());
        Until(() => Window(screen) is { } window && !Words(window).Contains(Texts.Of("Reading")));

        var words = Words(Window(screen));
        Assert.Contains(Texts.Of("Objective").ToUpperInvariant(), words);
        // The first team's match is in the week band; the youth team has none.
        Assert.Contains("Rovers", words);
    }

    [Fact]
    public void Load_reads_both_teams_so_the_window_then_opens_on_them_at_once()
    {
        World();
        var screen = Screen();

        PlanWindow.ReadAhead(waitForQuiet: false);
        Until(() => Log().Contains("[Training] read 2 teams"));
        PlanWindow.OpenPlan(screen);

        // Each team's line counts its weeks once the team is read: the first team's run to its last match.
        var words = Words(Window(screen));
        Assert.DoesNotContain(Texts.Of("Reading"), words);
        Assert.Contains(Texts.Of("TeamWeeks", 2), words);
        Assert.Contains(words, w => w.EndsWith(" · " + Texts.Of("TeamWeeks", 12)));
    }

    /// <summary>A week's training message as its texts read: each day's label, then each slot's label and session.</summary>
    static List<string> WeekOnScreen(DateOnly monday, int matchDay)
    {
        string[] dayNames = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];
        var texts = new List<string>();
        for (var d = 0; d < 7; d++)
            texts.AddRange([$"{dayNames[d]} {monday.AddDays(d).Day}", Texts.Of("Slot1"), Texts.Session(0),
                Texts.Of("Slot2"), Texts.Session(d == matchDay ? 500 : 300), Texts.Of("Slot3"), Texts.Session(301)]);
        return texts;
    }

    PlanWindow.CardFacts Card(List<string> texts)
    {
        PlanWindow.CardFacts? card = null;
        PlanWindow.ReadForCard(texts, true, facts => card = facts);
        Until(() => card != null);
        return card!;
    }

    [Fact]
    public void The_card_gets_the_week_on_screen_with_its_match_and_reads_again_once_the_game_moved_on()
    {
        World();
        var card = Card(WeekOnScreen(new DateOnly(2026, 8, 10), 5));

        Assert.Equal(new DateOnly(2026, 8, 10), card.Week);
        Assert.Equal(new[] { 0, 300, 301 }, card.Shown[2]);
        Assert.Equal(new[] { 0, 500, 301 }, card.Shown[5]);
        Assert.Equal((5, "Rovers"), card.Games.Select(g => (g.Key, g.Value.Opponent)).Single());

        // The game moves to the next Monday, and the next match to the Sunday: what was read is stale.
        World(new[] { Person(11, "Mentor", 31) }, new[] { Person(21, "Youngster", 17) }, Today.AddDays(5), unitedIn: 11);
        card = Card(WeekOnScreen(new DateOnly(2026, 8, 17), 6));

        Assert.Equal(new DateOnly(2026, 8, 17), card.Week);
        Assert.Equal((6, "United"), card.Games.Select(g => (g.Key, g.Value.Opponent)).Single());
    }

    [Fact]
    public void After_loading_a_waiting_group_whose_youngster_came_up_counts_as_arrived()
    {
        PlanStore.Save(new SeasonPlan
        {
            Club = club,
            Manager = club + 1,
            MentoringWaiting =
            {
                new() { Name = "Arrived", Sent = "2026-08-10", Players = { 11, 21 }, Names = { "Mentor", "Youngster" }, Arriving = { 21 } },
                new() { Name = "Waiting", Sent = "2026-08-10", Players = { 12, 22 }, Names = { "Captain", "Stays" }, Arriving = { 22 } },
            },
        });
        World(new[] { Person(11, "Mentor", 31), Person(12, "Captain", 33), Person(21, "Youngster", 17) }, new[] { Person(22, "Stays", 16) });
        var screen = Screen();

        PlanWindow.ReadAhead(waitForQuiet: false);
        Until(() => Log().Contains("[Training] mentoring: 2 groups waited"));

        Assert.Equal(1, PlanWindow.AlertCount());
        PlanWindow.OpenPlan(screen);
        var words = Words(Window(screen));
        Assert.Contains(words, w => w.StartsWith(Texts.Of("MentorArrivedOne", "Youngster")));
        Assert.DoesNotContain(words, w => w.Contains("Stays"));
    }

    /// <summary>The window opened over a bare screen on the first team, once read, whose plan was chosen before.</summary>
    VisualElement Planned(params VisualElement[] elements)
    {
        var plan = new SeasonPlan { Club = club, Manager = club + 1 };
        plan.Team(firstId).Objective = Objective.Balanced;
        plan.Team(firstId).CalendarChosen = true;
        plan.Team(firstId).Marked = true;
        PlanStore.Save(plan);
        World();
        PlanWindow.ReadAhead(waitForQuiet: false);
        Until(() => Log().Contains("[Training] read 2 teams"));
        var screen = Screen(elements);
        // The window takes its size from the game's screen, laid out.
        RunLayout.Fix(screen.panel.visualTree, new Rect(0f, 0f, 1920f, 1080f));
        RunLayout.Lay(screen.panel.visualTree);
        PlanWindow.OpenPlan(screen);
        return screen;
    }

    static void Click(VisualElement window, string text) =>
        Tree(window).OfType<TextElement>().First(t => t.text.StartsWith(text)).Dispatch(new ClickEvent());

    [Fact]
    public void A_team_tab_switches_the_window_to_that_teams_plan()
    {
        var screen = Planned();
        Assert.Contains("Rovers", Words(Window(screen)));

        Click(Window(screen), "U19");
        Until(() => !Words(Window(screen)).Contains(Texts.Of("Reading")));

        // The youth team has no objective and no match; its own weeks are on the strip.
        var words = Words(Window(screen));
        Assert.DoesNotContain("Rovers", words);
        Assert.DoesNotContain(Texts.Of("Objective").ToUpperInvariant(), words);
    }

    [Fact]
    public void A_session_is_changed_from_its_menu_and_two_are_swapped_by_dragging_one_onto_the_other()
    {
        var screen = Planned();
        Click(Window(screen), Texts.Of("Build"));
        // Friday 14 August: Press Avoidance, Defensive Block, Ball Progression.
        Click(Window(screen), "Press Avoidance");
        Click(Window(screen).Q("menu"), Texts.Session(SessionCatalog.TeamBonding));

        // The game lays the window out each frame, so once it has opened each strip has its place to press and drop on.
        VisualElement Strip(string name) => Tree(Window(screen)).OfType<TextElement>().First(t => t.text == name).hierarchy.parent;
        Until(() => { RunLayout.Lay(screen.panel.visualTree); return Strip("Ball Progression").worldBound.width > 0; });
        Vector3 At(string name) => new(Strip(name).worldBound.center.x, Strip(name).worldBound.center.y, 0f);
        var (from, to) = (At("Defensive Block"), At("Ball Progression"));
        Strip("Defensive Block").Dispatch(new PointerDownEvent { position = from });
        Strip("Ball Progression").Dispatch(new PointerMoveEvent { position = to });
        Strip("Ball Progression").Dispatch(new PointerUpEvent { position = to });

        var friday = PlanStore.Load(club, club + 1).Team(firstId).HandEdited["2026-08-10"][4];
        Assert.Equal(new[] { SessionCatalog.TeamBonding, Texts.SessionByName("Ball Progression")!.Value, Texts.SessionByName("Defensive Block")!.Value }, friday);
    }

    [Fact]
    public void Compare_turns_the_games_calendar_to_the_weeks_month_and_sets_the_week_read_there_beside_the_plan()
    {
        // The game's calendar shows September; its Prev button turns it to August, a grid of five
        // weeks of rest from Monday 27 July. A panel before it on the screen has a Prev of its own.
        var month = new Label("September 2026");
        var dropdown = new VisualElement { name = "MonthDropdown" };
        dropdown.style.width = 200;
        dropdown.style.height = 30;
        dropdown.Add(month);
        var prev = new SIButton { name = "Prev" };
        prev.style.width = prev.style.height = 30;
        var grid = new VisualElement();
        prev.RegisterCallback(DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(new Action<ClickEvent>(_ =>
        {
            month.text = "August 2026";
            for (var d = 0; d < 35; d++)
            {
                var day = new VisualElement { name = "EventsList" };
                for (var s = 0; s < 3; s++) day.Add(new Label(Texts.Session(SessionCatalog.Rest)) { name = "Name" });
                grid.Add(day);
            }
        })));
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.Add(prev);
        row.Add(dropdown);
        var page = new VisualElement();
        page.Add(new VisualElement { name = "HasData" });
        page.Add(row);
        page.Add(grid);
        var other = new VisualElement();
        other.Add(new SIButton { name = "Prev" });
        var screen = Planned(other, page);
        Click(Window(screen), Texts.Of("Build"));

        Click(Window(screen), Texts.Of("CompareCurrent"));
        Until(() => Words(Window(screen)).Contains(Texts.Of("CurrentWeek")));
        Assert.Equal("August 2026", month.text);
    }
}
