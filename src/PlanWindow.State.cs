/*
 * Holds the shared static state of the training plan window and the nested types it uses. The
 * state covers the window size, a per-team data cache keyed by a long id, caches of week plans,
 * the UI elements already drawn, and colour tables. For each player, a PlayerLine works out the
 * current, wanted and displayed value of the four training settings and whether applying the plan
 * would change each one. A setting the user has marked only counts while it still differs from the
 * current value. PlacedGroup and MentorStage keep the layout, camera and selection state of the
 * mentoring scene, and Fact appends coloured factor cards to a card's factor list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FM.Bindings.Calendar;
using FM.Message.UI;
using Il2CppFootball11.AppCore;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;
using FM.Bindings.PlayerImage;
using FM.Message.Bindings;
using FM.Message.Data;
using Football11.AppCore;
using Il2CppInterop.Runtime;

namespace TrainingAssistant;

internal static partial class PlanWindow
{
    private static float WindowWidth = MaxWindowWidth;

    private static float WindowHeight = MaxWindowHeight;

    /// <summary>
    /// Starts empty rather than null, so code can enumerate it before any team has been loaded.
    /// </summary>
    private static IReadOnlyList<TeamFacts> teams = Array.Empty<TeamFacts>();

    /// <summary>
    /// Per-team data cache keyed by a long id, each entry holding that team's matches, plan,
    /// tactic, fitness, cohesion and player lines.
    /// </summary>
    private static readonly Dictionary<long, TeamData> data = new Dictionary<long, TeamData>();

    /// <summary>
    /// Keyed by a (long, string) pair, so the same string key gives separate entries for different
    /// ids.
    /// </summary>
    private static readonly Dictionary<(long, string), int[][]> knownWeeks =
        new Dictionary<(long, string), int[][]>();
    private static readonly Dictionary<string, int[][]> lastMessage = new Dictionary<string, int[][]>();

    private static IReadOnlyList<DateOnly> weeks = Array.Empty<DateOnly>();
    /// <summary>
    /// A set, so each id is stored at most once however often it is added.
    /// </summary>
    private static readonly HashSet<long> chargeWarned = new HashSet<long>();
    private static readonly Dictionary<string, string[][]> gameWeeks =
        new Dictionary<string, string[][]>();
    /// <summary>
    /// Actions kept in a list until they are run; order of addition is preserved.
    /// </summary>
    private static readonly List<Action> whenLoaded = new List<Action>();

    private static readonly Dictionary<int, List<VisualElement>> stripsShown = new();
    private static readonly Dictionary<int, VisualElement> areaRows = new();

    private static readonly bool IndividualReady = true;

    private static readonly List<DragSlot> dragSlots = new();

    /// <summary>
    /// The four settings every PlayerLine is checked against; ChangesAny and AnyMarked walk this
    /// array and stop at the first hit.
    /// </summary>
    private static readonly TrainingSetting[] TrainingSettings = new[]
    {
        TrainingSetting.RoleIn,
        TrainingSetting.RoleOut,
        TrainingSetting.Focus,
        TrainingSetting.Intensity,
    };

    private static System.Collections.Generic.List<PlanWindow.PlayerLine> squadLines = new List<PlayerLine>();

    private static readonly Color MentorGold = TrainingAssistant.Ui.Hex("#f2cd52");
    private static readonly Color MentorRed = TrainingAssistant.Ui.Hex("#f0653f");
    private static readonly Color MentorDarkRed = TrainingAssistant.Ui.Hex("#c0442a");
    private static readonly Color MentorTeal = TrainingAssistant.Ui.Hex("#7fd0c6");
    private static readonly Color MentorRungGrey = TrainingAssistant.Ui.Hex("#555555");

    /// <summary>
    /// EffectColors and EffectStrength both have four entries, so an index valid for one is valid
    /// for the other.
    /// </summary>
    private static readonly Color[] EffectColors = new[]
    {
        TrainingAssistant.Ui.Hex("#cfcfcf"),
        TrainingAssistant.Ui.Hex("#36c3d1"),
        TrainingAssistant.Ui.Hex("#e4d23c"),
        TrainingAssistant.Ui.Hex("#72d257"),
    };

    private static readonly float[] EffectStrength = new[]
    {
        0.15f,
        0.45f,
        0.72f,
        1.00f,
    };

    private static float captionWidth = 320f;

    private static readonly List<MentoringWaiting> mentorArrived = new List<MentoringWaiting>();

    // One factor as a coloured card: the value large on the left, the label and its detail beside it.
    private static void Fact(VisualElement factors, string label, string value, string detail, UnityEngine.Color color, [Optional] [DefaultParameterValue(false)] bool first, [Optional] [DefaultParameterValue(1f)] float grow)
    {
        VisualElement box = TrainingAssistant.Ui.Grow(TrainingAssistant.Ui.Row(), grow);
        box.style.alignItems = Align.FlexStart;
        if (!first)
            box.style.marginLeft = 6f;
        box.style.backgroundColor = TrainingAssistant.Ui.Foot;
        TrainingAssistant.Ui.Border(box, TrainingAssistant.Ui.Hex("#3a3a3a"));
        box.style.borderLeftWidth = 3f;
        box.style.borderLeftColor = color;
        TrainingAssistant.Ui.Round(box, 4f);
        TrainingAssistant.Ui.Pad(box, 4f, 8f, 4f, 9f);
        Label valueLabel = TrainingAssistant.Ui.Text(value, 24f, color, bold: true);
        valueLabel.style.minWidth = 30f;
        box.Add(TrainingAssistant.Ui.Margin(valueLabel, 0f, 9f));
        VisualElement words = TrainingAssistant.Ui.Grow(TrainingAssistant.Ui.Column());
        words.style.minWidth = 0f;
        words.Add(TrainingAssistant.Ui.Cut(TrainingAssistant.Ui.Semi(label, 12.5f)));
        words.Add(TrainingAssistant.Ui.Margin(TrainingAssistant.Ui.Cut(TrainingAssistant.Ui.Text(detail, 12f, TrainingAssistant.Ui.Hex("#c9ccd1"), bold: false)), 1f));
        box.Add(words);
        factors.Add(box);
    }

    /// <summary>
    /// Closes the dialog before running the follow-up, so the follow-up never runs while the dialog
    /// is still shown; a null follow-up just dismisses.
    /// </summary>
    internal static void Answer(Action then)
    {
        DismissDialog();
        if (then != null)
            then();
    }

    /// <summary>
    /// Exactly one uses the key with "One" appended and no count; any other count, including 0 or a
    /// negative number, uses the plain key formatted with the count (for example 3 gives
    /// Texts.Of(key, 3)).
    /// </summary>
    internal static string Counted(int count, string key)
    {
            if (count != 1)
                return Texts.Of(key, count);
            return Texts.Of(key + "One");
    }

    private sealed class TeamData
    {
        public TeamFacts Team;

        public IReadOnlyList<GameMatch> Matches = Array.Empty<GameMatch>();

        public TeamPlan Plan;

        public TacticFacts Tactic;

        public SquadFitness Fitness;

        public TeamCohesion Cohesion;

        public Dictionary<DateOnly, PlannedWeek> Ahead;

        public List<PlayerLine> Lines;

        public DateOnly AheadFrom;

        public DateOnly? FirstLeagueMatch;

        public string[][] CurrentWeekNames;

        public bool Read;
        public VisualElement TacticCardBuilt;
    }

    /// <summary>
    /// A positional record, so two CardFacts with equal members compare equal.
    /// </summary>
    public record CardFacts(DateOnly Week, bool Ready, bool HumanControlled, int[][] Plan, int[][] Shown, bool Differs, IReadOnlyDictionary<int, GameMatch> Games);

    /// <summary>
    /// Records compare by value, so two DragSlots with the same day, slot, id and strip are equal.
    /// </summary>
    private sealed record DragSlot(int Day, int Slot, int Id, VisualElement Strip);

    private sealed class PlayerLine
    {
        public PlayerFacts Facts;

        public PlanWindow.TeamData Team;

        public TacticPlace Place;

        public string Rival;

        public IReadOnlyList<ValueTuple<FocusChoice, float>> Ranked;

        public string FocusWanted;

        /// <summary>
        /// GetValueOrDefault alone is not enough. With no Place, person is null and defaults to 0,
        /// so a player whose Person is 0 would match. The HasValue check makes that case return
        /// false.
        /// </summary>
        public bool InEleven
        {
            get
            {
                long? person = Place?.Person;
                if (person.GetValueOrDefault() == Facts.Person)
                {
                    return person.HasValue;
                }

                return false;
            }
        }

        /// <summary>
        /// In possession checks the in-possession role; out of possession checks the other one.
        /// </summary>
        public bool OutOfPosition(bool inPossession)
        {
            return IndividualRules.OutOfBestPosition(Place, Facts.Person, Facts.BestPosition, inPossession);
        }

        /// <summary>
        /// A player counts as out of position only in a phase whose role the plan would change. A
        /// player already out of position whose role stays the same is not flagged.
        /// </summary>
        public bool PlaysOutOfPosition
        {
            get
            {
                if (Changes(TrainingSetting.RoleIn) && OutOfPosition(inPossession: true))
                {
                    return true;
                }

                return Changes(TrainingSetting.RoleOut) && OutOfPosition(inPossession: false);
            }
        }

        /// <summary>
        /// Null when the player cannot take a role. Under an individual plan this is the tactic
        /// place's in-possession role, which is also null when there is no place. Under any other
        /// plan it is the "∅" marker, which asks for no role at all.
        /// </summary>
        private string RoleInWanted
        {
            get
            {
                if (!Facts.CanRole)
                {
                    return null;
                }

                if (Harvest == HarvestLevel.Off)
                {
                    return Place?.RoleIn;
                }

                return "∅";
            }
        }

        private string RoleOutWanted
        {
            get
            {
                if (!Facts.CanRole)
                {
                    return null;
                }

                if (Harvest == HarvestLevel.Off)
                {
                    return Place?.RoleOut;
                }

                return "∅";
            }
        }

        /// <summary>
        /// Under an individual plan, or when there is no automatic value, the player's own wanted
        /// intensity is used; otherwise the automatic value takes over.
        /// </summary>
        private string IntensityWanted
        {
            get
            {
                if (Harvest == HarvestLevel.Off || Facts.AutomaticIntensity == null)
                {
                    return Facts.IntensityWanted;
                }

                return Facts.AutomaticIntensity;
            }
        }

        /// <summary>
        /// A current role or focus made only of dashes and spaces (for example "--" or " - ") trims
        /// to empty and is shown as the no-role or no-focus text; intensity is returned as is.
        /// </summary>
        public string Now(TrainingSetting setting)
        {
            return setting switch
            {
                TrainingSetting.RoleIn => Facts.RoleIn.Trim('-', ' ').Length == 0 ? Texts.Of("NoRole") : Facts.RoleIn,
                TrainingSetting.RoleOut => Facts.RoleOut.Trim('-', ' ').Length == 0 ? Texts.Of("NoRole") : Facts.RoleOut,
                TrainingSetting.Focus => Facts.Focus.Trim('-', ' ').Length == 0 ? Texts.Of("NoFocus") : Facts.Focus,
                _ => Facts.Intensity,
            };
        }

        public string Wanted(TrainingSetting setting)
        {
            return setting switch
            {
                TrainingSetting.RoleIn => RoleInWanted,
                TrainingSetting.RoleOut => RoleOutWanted,
                TrainingSetting.Focus => FocusWanted,
                _ => IntensityWanted,
            };
        }

        /// <summary>
        /// Replaces the "∅" marker with the no-role text for display; every other wanted value,
        /// null included, is returned unchanged.
        /// </summary>
        public string Shown(TrainingSetting setting)
        {
            if (!(Wanted(setting) == "∅"))
            {
                return Wanted(setting);
            }

            return Texts.Of("NoRole");
        }

        /// <summary>
        /// When the wanted role is "∅", it is a change only if the player currently has a role for
        /// that phase. Otherwise a null or empty wanted role (for example when the player cannot
        /// take a role) is never a change, and any other value is a change when it differs from the
        /// current one. Focus and intensity count only when the player allows that setting.
        /// </summary>
        public bool Changes(TrainingSetting setting)
        {
            return setting switch
            {
                TrainingSetting.RoleIn => RoleInWanted == "∅" ? PlanWindow.HasRoleIn(Facts.RoleIn) : !string.IsNullOrEmpty(RoleInWanted) && RoleInWanted != Facts.RoleIn,
                TrainingSetting.RoleOut => RoleOutWanted == "∅" ? IndividualRules.HasRoleOut(Facts.RoleOut) : !string.IsNullOrEmpty(RoleOutWanted) && RoleOutWanted != Facts.RoleOut,
                TrainingSetting.Focus => Facts.CanFocus && FocusWanted != Facts.Focus,
                _ => Facts.CanIntensity && IntensityWanted != Facts.Intensity,
            };
        }

        public bool ChangesAny
        {
            get
            {
                return TrainingSettings.Any(Changes);
            }
        }

        /// <summary>
        /// A mark alone is not enough: a marked setting that no longer differs from the current
        /// value reports false, so old marks cannot trigger changes.
        /// </summary>
        public bool IsMarked(TrainingSetting setting)
        {
            if (Marked.Contains(setting))
            {
                return Changes(setting);
            }

            return false;
        }

        public bool AnyMarked
        {
            get
            {
                return TrainingSettings.Any(IsMarked);
            }
        }

        /// <summary>
        /// Returns null for unmarked or unchanged settings, so callers get a value only for
        /// settings that will actually be applied.
        /// </summary>
        public string MarkedWanted(TrainingSetting setting)
        {
            if (!IsMarked(setting))
            {
                return null;
            }

            return Wanted(setting);
        }

        public readonly System.Collections.Generic.HashSet<TrainingSetting> Marked = new System.Collections.Generic.HashSet<TrainingSetting>();

        /// <summary>
        /// Holds at most one element per setting, so adding again for the same setting replaces the
        /// earlier element.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<TrainingSetting, UnityEngine.UIElements.VisualElement> Tickets = new System.Collections.Generic.Dictionary<TrainingSetting, UnityEngine.UIElements.VisualElement>();
    }

    private sealed class PlacedGroup
    {
        public SceneGroup Group;

        public float X;

        public float Y;

        public Vector2 Mentor;

        public readonly List<VisualElement> Tutor = new List<VisualElement>();

        public readonly List<VisualElement> Young = new List<VisualElement>();

        /// <summary>
        /// Each word block with its mentee, its line, the mentee's count of lines and whether it
        /// sits left of the mentor.
        /// </summary>
        public readonly List<(Label Block, int Mentee, int Line, int Total, bool OnLeft)> Words = new();

        public Vector2 A;

        public Vector2 B;

        /// <summary>
        /// Index 0 returns A; any other index, negative ones included, returns B.
        /// </summary>
        public Vector2 At(int i)
        {
            if (i != 0)
            {
                return B;
            }

            return A;
        }
    }

    private sealed class MentorStage
    {
        public UnityEngine.UIElements.VisualElement Root;

        public UnityEngine.UIElements.VisualElement World;

        public UnityEngine.UIElements.VisualElement Helices;

        public UnityEngine.UIElements.VisualElement Tip;

        public UnityEngine.UIElements.VisualElement Panel;

        public UnityEngine.UIElements.VisualElement Hint;

        public UnityEngine.UIElements.VisualElement Speech;

        public readonly System.Collections.Generic.List<PlanWindow.PlacedGroup> Groups = new System.Collections.Generic.List<PlanWindow.PlacedGroup>();

        public readonly List<(SceneNote Note, Vector2 At, List<VisualElement> Parts)> Alone = new();

        public MentoringCandidate TipFor;

        public MentoringScene Scene;

        public System.Collections.Generic.IReadOnlyDictionary<long, SI.Core.TypedValue> References;

        public TeamFacts Team;

        /// <summary>
        /// Starts at -1 rather than 0.
        /// </summary>
        public System.Int32 Focus = -1;

        public System.Single Started;

        /// <summary>
        /// The starting 845 is half of the 1690 window width.
        /// </summary>
        public System.Single CamX = 845f;

        public System.Single CamY = 369f;

        public System.Single CamS = 1f;

        public System.Single ShiftX;

        public System.Single ShiftY;

        public System.Single Fit = 1f;

        public System.Single Scale = 1f;
    }
}
