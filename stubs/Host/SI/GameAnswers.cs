// Stand-in for the game's side of the events its interop bridge takes: the training calendar's
// session edits and schedules, the training charge, the squad move, mentoring groups and individual
// training. Each event changes the data tree as the game would, and the calendar screens' day lists
// show each team's sessions by the game's names for them, which its data holds under SessionTypes.
using System.Globalization;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using SI.Interop;
using UnityEngine;
using UnityEngine.UIElements;
using ValueList = Il2CppSystem.Collections.Generic.List<SI.Core.TypedValue>;

namespace FM.GamePlugin
{
    public class GameAnswers : Il2CppSystem.Object
    {
        // The game's event ids and record fields, as the plug-in names them.
        const uint BeginEdit = 1222759635, SelectSession = 1483633258, ConfirmSession = 3824478846,
            CommitWeek = 4108082463, CancelWeek = 4108082471, ApplySchedule = 1632595570,
            NewCustomSchedule = 1132029239, CreateCustomSchedule = 827224151,
            TakeResponsibilityGroup = 142, CommitTeamSettings = 1733778041, MoveEvent = 44,
            DeleteGroup = 62, AddGroup = 63, SetPlayers = 64, SetName = 74,
            RoleInChanged = 0x7A4F514F, RoleOutChanged = 0x4620366D, FocusChanged = 0x4C555134,
            IntensityChanged = 0x67787731, IntensityRowChanged = 0x64393268;
        const uint DateField = 1131498817, SessionIndexField = 1382758229, SessionTypeField = 1330735726,
            GroupNumberField = 1835493732, ActionField = 0x61636964, NumberField = 0x64726566,
            ConditionLevelField = 0x636E646E, FocusLineField = 0x72396D4D, RoleInLineField = 0x58745A59,
            RoleOutLineField = 0x4634466C, LineNameField = 1903577654, LinePositionField = 1886680684;
        const int ChangeClubSquad = 0x5A676A67, SlotsInDay = 3;
        const string SessionCell = "calendar-training-session-gradient-element";
        static readonly string[] PlayerSlots = { "MentoringGroupPlayerOne", "MentoringGroupPlayerTwo", "MentoringGroupPlayerThree" };
        static uint nextField = 200000;

        // Each team's sessions by day, three slots a day, once the calendar has changed them.
        readonly Dictionary<(long Team, DateOnly Day), string[]> days = new();
        // Calendar edits begun and not yet committed: the slot selected and the sessions confirmed.
        readonly Dictionary<InteropReference, ((DateOnly, int)? Selected, Dictionary<(DateOnly Day, int Slot), int> Sessions)> edits = new();
        // Responsibility groups taken and not yet committed.
        readonly List<Record> taking = new();

        static BindingSubsystem Tree => GameSubsystems.Get<BindingSubsystem>();

        // Carries out an event sent to the bridge; the data tree's bindings then hear of the change.
        public void Carry(uint id, InteropReference target, TypedValue data)
        {
            switch (id)
            {
                case BeginEdit: edits[target] = (null, new()); break;
                case SelectSession when edits.TryGetValue(target, out var edit):
                    edits[target] = ((DateOf(Field(data, DateField)), (int)Number(Field(data, SessionIndexField))), edit.Sessions);
                    break;
                case ConfirmSession when edits.TryGetValue(target, out var edit) && edit.Selected is { } slot:
                    edit.Sessions[slot] = (int)Number(Field(data, SessionTypeField));
                    break;
                case CommitWeek when edits.Remove(target, out var edit): Commit(target, edit.Sessions); break;
                case CancelWeek: edits.Remove(target); break;
                // A schedule the plug-in makes holds no sessions of its own, so the week that takes it
                // keeps its days until the sessions that follow fill them.
                case ApplySchedule: break;
                case NewCustomSchedule:
                    foreach (var name in new[] { "Name", "FileName" }) Set(target.Fields, name, TypedValue.Create(""));
                    break;
                case CreateCustomSchedule: AddSchedule(data.AsString()); break;
                case TakeResponsibilityGroup: taking.Add(target.Fields); break;
                case CommitTeamSettings:
                    foreach (var group in taking.Where(g => Child(g, "CanHumanTakeControl")?.AsString() != "False"))
                        Set(group, "IsUserInControl", TypedValue.Create(true));
                    taking.Clear();
                    break;
                case MoveEvent when target.m_id is { } ids && Enumerable.Range(0, ids.Count).Any(i => ids[i].ID == ActionField && ids[i].Value == ChangeClubSquad):
                    MoveUp(Number(Field(Field(data, NumberField), NumberField)));
                    break;
                case DeleteGroup when TeamOf("TeamTraining", target) is { } team:
                    Replace(team, "MentoringGroups", Items(Child(team, "MentoringGroups")).Where(g => NumberOf(g) != Number(data)));
                    break;
                case AddGroup when TeamOf("TeamTraining", target) is { } team:
                    var groups = Items(Child(team, "MentoringGroups"));
                    var number = new Il2CppSystem.Collections.Generic.List<InteropReference.Pair>();
                    number.Add(new InteropReference.Pair(GroupNumberField, (int)groups.Select(NumberOf).DefaultIfEmpty().Max() + 1));
                    var made = new Record();
                    Set(made, "Name", TypedValue.Create(""));
                    Set(made, "SelectedPlayers", TypedValue.Create(new ValueList()));
                    Set(made, "PlayersAvailableForMentoring", TypedValue.Create(new ValueList(Items(Child(team, "PlayersAvailableForTraining")))));
                    Replace(team, "MentoringGroups", groups.Append(TypedValue.Create(new InteropReference(number, made))));
                    break;
                case SetPlayers:
                    // The players are the ones selected in the group's widget, the mentor first.
                    var selected = Items(Child(target.Fields, "SelectedPlayers"));
                    for (int slot = 0; slot < PlayerSlots.Length; slot++)
                        Set(target.Fields, PlayerSlots[slot], slot < selected.Count ? selected[slot] : null);
                    break;
                case SetName: Set(target.Fields, "Name", TypedValue.Create(data.AsString())); break;
                case RoleInChanged: Take(target, "TrainingPosition", data, RoleInLineField, "NewPositionAndRoleRow", "DisplayValue"); break;
                case RoleOutChanged: Take(target, "OOPTraining", data, RoleOutLineField, "IndividualOOPTrainingRole", "Name"); break;
                case FocusChanged: Take(target, "AdditionalFocus", data, FocusLineField, "IndividualTrainingType", "Name"); break;
                case IntensityChanged:
                    Set(Fields(Child(target.Fields, "TrainingIntensityOrRest")), "IndividualTrainingIntensityRow", data);
                    break;
                case IntensityRowChanged:
                    // The team's intensity for each condition level, one row a level.
                    var rows = Items(Child(target.Fields, "IntensityRows"));
                    int level = (int)Number(Field(data, ConditionLevelField));
                    while (rows.Count <= level) rows.Add(null);
                    rows[level] = data;
                    Set(target.Fields, "IntensityRows", TypedValue.Create(new ValueList(rows)));
                    break;
            }
            Tree.Changed();
        }

        // A committed edit: each slot takes the session confirmed for it, where the game offers that
        // session: its session types are named by their ids. A calendar that is no team's takes nothing.
        void Commit(InteropReference calendar, Dictionary<(DateOnly Day, int Slot), int> sessions)
        {
            if (TeamOf("TrainingCalendar", calendar) is not { } team) return;
            foreach (var ((day, slot), type) in sessions)
                if (slot is >= 0 and < SlotsInDay && Fields(Tree.Resolve(null, "SessionTypes"))?[(uint)type]?.AsString() is { } name)
                    DayOf(team, day)[slot] = name;
            Show();
        }

        // A day's sessions, for the calendar to change: as it last changed them, else as the team's
        // training lists this week's, else none.
        string[] DayOf(TypedValue team, DateOnly day)
        {
            var key = (Number(Child(team, "UniqueId")), day);
            if (days.TryGetValue(key, out var sessions)) return sessions;
            var week = Items(Child(Fields(Child(team, "TeamTraining")), "CurrentWeekTraining"));
            int at = day.DayNumber - MondayOf(Today).DayNumber;
            return days[key] = at is >= 0 and < 7 && week.Count >= 28
                ? Enumerable.Range(at * 4 + 1, SlotsInDay).Select(i => week[i]?.AsString() ?? "").ToArray()
                : new[] { "", "", "" };
        }

        // The days the calendar changed show in each team's training list of this week, and on the
        // calendar screens: those of the month each screen's dropdown names, laid out from the Monday
        // on or before the 1st, for the team named on the screen's team dropdown, else the first team.
        void Show()
        {
            foreach (var team in Teams())
            {
                var training = Fields(Child(team, "TeamTraining"));
                var week = Items(Child(training, "CurrentWeekTraining"));
                for (int d = 0; d < 7 && week.Count >= 28; d++)
                    if (days.TryGetValue((Number(Child(team, "UniqueId")), MondayOf(Today).AddDays(d)), out var sessions))
                        for (int s = 0; s < SlotsInDay; s++) week[d * 4 + 1 + s] = TypedValue.Create(sessions[s]);
                if (week.Count >= 28) Set(training, "CurrentWeekTraining", TypedValue.Create(new ValueList(week)));
            }
            foreach (var document in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<UIDocument>(), FindObjectsSortMode.None))
                foreach (var dropdown in ((UIDocument)document).rootVisualElement.Query("MonthDropdown").Matches())
                {
                    var block = ((UIDocument)document).rootVisualElement;
                    if (!DateTime.TryParseExact(TextOf(dropdown), "MMMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
                        continue;
                    var named = block.Query("SecondaryTabDropdownButton").Matches().Select(TextOf).FirstOrDefault();
                    long team = Number(Child(Teams().FirstOrDefault(t => Child(t, "Name")?.AsString() == named) ?? FirstTeam(), "UniqueId"));
                    var first = MondayOf(DateOnly.FromDateTime(month));
                    var lists = block.Query("EventsList").Matches().ToList();
                    for (int i = 0; i < lists.Count; i++)
                        if (days.TryGetValue((team, first.AddDays(i)), out var sessions)) Draw(lists[i], sessions);
                }
        }

        // A day's list shows the day's sessions on its session cells in order; a day short of cells
        // gets more.
        static void Draw(VisualElement list, string[] sessions)
        {
            var names = list.Query("Name").Matches().OfType<TextElement>().ToList();
            for (int s = 0; s < sessions.Length; s++)
            {
                if (s < names.Count)
                {
                    names[s].text = sessions[s];
                    continue;
                }
                var cell = new VisualElement();
                cell.AddToClassList(SessionCell);
                var button = new SIButton();
                button.Add(new Label(sessions[s]) { name = "Name" });
                cell.Add(button);
                list.Add(cell);
            }
        }

        static string TextOf(VisualElement element) =>
            element.Query().Matches().OfType<TextElement>().Select(t => t.text).FirstOrDefault(t => !string.IsNullOrEmpty(t));

        // A schedule made from the draft goes on the schedule list of every team's calendar.
        static void AddSchedule(string name)
        {
            var row = new Record();
            Set(row, "Name", TypedValue.Create(name));
            var data = new Record();
            Set(data, "Name", TypedValue.Create(name));
            Set(row, "EventData", TypedValue.Create(data));
            var lists = new HashSet<Il2CppSystem.Object>();
            foreach (var calendar in Teams().Append(Tree.Resolve(null, "Human")).Select(t => Fields(Child(t, "TrainingCalendar"))).Where(c => c != null))
                if (Child(calendar, "TrainingSchedules") is { } list && lists.Add(list.Get()))
                    Set(calendar, "TrainingSchedules", TypedValue.Create(new ValueList(Items(list).Append(TypedValue.Create(row)))));
        }

        // The player joins the first team's squad from whichever team he was in.
        void MoveUp(long player)
        {
            var first = FirstTeam();
            foreach (var team in Teams().Where(t => Fields(t) != Fields(first)))
            {
                var squad = Items(Child(team, "PlayersAvailableForTraining"));
                var moving = squad.Where(p => Number(Child(p, "UniqueId")) == player).ToList();
                if (moving.Count == 0) continue;
                Replace(team, "PlayersAvailableForTraining", squad.Except(moving));
                Replace(first, "PlayersAvailableForTraining", Items(Child(first, "PlayersAvailableForTraining")).Concat(moving));
            }
        }

        // The training state takes the one the player chose: every field sent; and the line chosen, by
        // its name or by that of the position row it holds, is what the state shows.
        static void Take(InteropReference training, string state, TypedValue chosen, uint line, string shown, string name)
        {
            if (Fields(Child(training.Fields, state)) is not { } fields || Fields(chosen) is not { } sent) return;
            foreach (var field in sent) fields[field.Key] = field.Value;
            if ((Field(sent[line], LineNameField) ?? Field(Field(sent[line], LinePositionField), LineNameField))?.AsString() is { } text)
                Set(fields, shown, TypedValue.Create(Named(name, text)));
        }

        static Record Named(string field, string name)
        {
            var record = new Record();
            Set(record, field, TypedValue.Create(name));
            return record;
        }

        static List<TypedValue> Teams() => Items(Tree.Resolve(null, "Human.Club.TrainingTeams"));

        static TypedValue FirstTeam() => Teams().FirstOrDefault(t => Child(t, "IsFirstTeam")?.AsString() == "True") ?? Teams().FirstOrDefault();

        // The team whose field holds the object the event was sent to.
        static TypedValue TeamOf(string field, InteropReference target) =>
            Teams().FirstOrDefault(t => ReferenceEquals(Child(t, field)?.Get(), target));

        static DateOnly Today => DateOf(Tree.Resolve(null, "Game.CurrentGameDay"));

        static DateOnly MondayOf(DateOnly day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));

        // A date as the game packs it: the year from bit 17, the day of the year from bit 8.
        static DateOnly DateOf(TypedValue value)
        {
            long packed = Number(value);
            return new DateOnly((int)(packed >> 17), 1, 1).AddDays((int)((packed >> 8) & 0x1FF) - 1);
        }

        static long Number(TypedValue value) =>
            long.TryParse(value?.AsString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;

        static long NumberOf(TypedValue group)
        {
            var ids = (group?.Get() as InteropReference)?.m_id;
            for (int i = 0; ids != null && i < ids.Count; i++)
                if (ids[i].ID == GroupNumberField) return ids[i].Value;
            return 0;
        }

        static Record Fields(TypedValue value) => value?.Get() as Record ?? (value?.Get() as InteropReference)?.Fields;

        static TypedValue Field(TypedValue value, uint id) => Fields(value)?[id];

        static TypedValue Child(TypedValue value, string field) => value?.Child(field);

        static TypedValue Child(Record record, string field) => record?.IdOf(field) is { } id ? record[id] : null;

        static List<TypedValue> Items(TypedValue value)
        {
            var items = new List<TypedValue>();
            for (int i = 0; value?.Get() is ValueList list && i < list.Count; i++) items.Add(list[i]);
            return items;
        }

        static void Replace(TypedValue owner, string field, IEnumerable<TypedValue> items) =>
            Set(Fields(owner), field, TypedValue.Create(new ValueList(items)));

        // Sets a record's field by name, naming the field first where the game's data has no such field yet.
        static void Set(Record record, string field, TypedValue value)
        {
            if (record == null) return;
            var id = record.IdOf(field) ?? nextField++;
            if (PropertyIdentifierSet.Instance.GetInfo(new PropertyID(id)) == null) PropertyIdentifierSet.Instance.Add(id, field);
            record[id] = value;
        }
    }
}
