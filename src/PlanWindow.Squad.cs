/*
 * Builds the squad view of individual training. Each player becomes a PlayerLine that carries his
 * suggested focus, the teammate holding his place and his lineup order. These lines feed a summary
 * sentence, a header per setting and rows grouped by team, with one ticket per setting. The
 * class-level squadLines, squadFilter and the squadSpeech, squadHead and squadList containers are
 * shared by every Fill method, and each of those methods clears its container before rebuilding
 * it. Marking a change is followed by a refill, so the tickets, the counts and the Select/Clear
 * labels stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
namespace TrainingAssistant
{
    internal static partial class PlanWindow
    {
        /// <summary>
        /// Falls back to Off when there is no plan, so every harvest branch below is skipped while
        /// plan is null.
        /// </summary>
        private static HarvestLevel Harvest => plan?.Harvest ?? HarvestLevel.Off;

        private static List<PlayerLine> LinesOf(SquadFacts squad, TeamData team)
        {
            // ToDictionary throws if two players share a Person. The map is used only to name the
            // player who holds someone else's place.
            var names = squad.Players.ToDictionary(p => p.Person, p => p.Name);
            return squad.Players.Select(player =>
                {
                    var ranked = IndividualRules.RankFocus(player.Attributes, player.Focuses);
                    // Rival is set only when the place belongs to another person who is also in
                    // this squad; otherwise it stays null.
                    var place = IndividualRules.PlaceFor(player.Person, player.BestPosition, squad.Places);
                    return new PlayerLine
                    {
                        Facts = player,
                        Team = team,
                        Place = place,
                        Rival = place != null && place.Person != player.Person && names.TryGetValue(place.Person, out var rival) ? rival : null,
                        Ranked = ranked,
                        FocusWanted = FocusSuggestion(player, ranked),
                    };
                })
                .OrderBy(line =>
                {
                    // Sorts lines into squad.Places order, and players with no place get
                    // int.MaxValue so they come last, ordered by name. For example, with Places
                    // [A, B] and players C, B, A, the order is A, B, C. The places list is copied
                    // again for each line.
                    var index = squad.Places.ToList().FindIndex(p => p.Person == line.Facts.Person);
                    return index < 0 ? int.MaxValue : index;
                })
                .ThenBy(line => line.Facts.Name, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>True when the role the save reads for the player is one it already has.</summary>
        private static bool HasRoleIn(string shown) => IndividualRules.HasRoleIn(shown, Texts.Of("PositionOnly"));

        /// <summary>
        /// A null wanted means no change was asked for, so the role counts as taken. "∅" means the
        /// role should be cleared, so it is taken once hasRole is false; any other value must match
        /// exactly.
        /// </summary>
        private static bool TookRole(string now, string wanted, System.Func<string, bool> hasRole) =>
            wanted == null || (wanted == "∅" ? !hasRole(now) : now == wanted);

        /// <summary>What the focus changes into: the harvest focus while harvesting, otherwise the best ranked one.</summary>
        private static string FocusSuggestion(PlayerFacts player, IReadOnlyList<(FocusChoice Choice, float Percent)> ranked) =>
            Harvest != HarvestLevel.Off
                ? IndividualRules.HarvestFocus(player.Focus, player.Focuses, TacticSketch.IsKeeper(player.BestPosition)
                    ? new[] { Texts.Of("FocusShotStopping") }
                    : new[] { Texts.Of("FocusQuickness") })
                : IndividualRules.SuggestFocus(player.Focus, ranked);

        /// <summary>Recomputes what every focus should change into.</summary>
        private static void SuggestFocusesAgain()
        {
            // Only teams whose Lines are already built are updated. Call this after the harvest
            // level changes so that FocusWanted follows it.
            foreach (var line in data.Values.Where(team => team.Lines != null).SelectMany(team => team.Lines))
                line.FocusWanted = FocusSuggestion(line.Facts, line.Ranked);
        }

        private static string SquadSpeech()
        {
            var lines = squadLines;
            // A player who changes both RoleIn and RoleOut is counted once here. The total on the
            // next lines can count one player up to three times, but only whether it is zero
            // matters.
            var roleChanges = lines.Count(l => l.Changes(TrainingSetting.RoleIn) || l.Changes(TrainingSetting.RoleOut));
            var focusChanges = lines.Count(l => l.Changes(TrainingSetting.Focus));
            var intensityChanges = lines.Count(l => l.Changes(TrainingSetting.Intensity));
            var changes = roleChanges + focusChanges + intensityChanges;
            if (changes == 0) return Texts.Of("SpeechDone");

            string roles;
            // roles holds a text key, not text; Counted receives it just like the literal keys
            // below.
            if (Harvest != HarvestLevel.Off)
                roles = "SpeechRoleOff";
            else
                roles = "SpeechRole";
            // Roles and focus are both named when both change. Intensity is mentioned only when
            // neither does, so 2 role, 0 focus and 5 intensity changes mention only the 2 roles.
            string sentence = roleChanges > 0 && focusChanges > 0 ? Texts.Of("SpeechBoth", Counted(roleChanges, roles), Counted(focusChanges, "SpeechFocus"))
                : roleChanges > 0 ? Counted(roleChanges, roles)
                : focusChanges > 0 ? Counted(focusChanges, "SpeechFocusAlone")
                : Counted(intensityChanges, "SpeechIntensity");
            var outOfPosition = lines.Count(l => l.Team.Team.FirstTeam && l.PlaysOutOfPosition);
            // The note follows a fixed priority. Harvest names quickness and the first non-null
            // automatic intensity, or empty text if none exists. Next comes the count of
            // first-team players out of position, then a start note if any first-team starter has
            // a change, and otherwise no note.
            string note = Harvest != HarvestLevel.Off ? Texts.Of("SpeechHarvest", Texts.Of("FocusQuickness"), lines.Select(l => l.Facts.AutomaticIntensity).FirstOrDefault(name => name != null) ?? "")
                : outOfPosition == 1 ? Texts.Of("SpeechOutOfPositionOne")
                : outOfPosition > 1 ? Texts.Of("SpeechOutOfPosition", outOfPosition)
                : lines.Any(l => l.Team.Team.FirstTeam && l.InEleven && l.ChangesAny) ? Texts.Of("SpeechStart") : null;
            // The sentence always ends with a period, and the note follows after one space.
            return sentence + "." + (note != null ? " " + note : "");
        }

        private static void FillSpeech()
        {
            // The whole bar is rebuilt on each call, which is how the highlighted segment follows
            // squadFilter after a click.
            squadSpeech.Clear();
            squadSpeech.Add(Ui.Grow(Ui.Cut(Ui.Text(SquadSpeech(), 19, Ui.White))));
            var segments = Ui.Row(height: 28f);
            Ui.Border(segments, Ui.Hex("#555555"));
            Ui.Round(segments, 4f);
            segments.style.overflow = Overflow.Hidden;
            // The order of these calls sets the order of the segments. The local function can be
            // called before its declaration because it only captures segments.
            AddSegment(SquadFilter.All, Texts.Of("IndAll"));
            AddSegment(SquadFilter.Role, Texts.Of("IndRole"));
            AddSegment(SquadFilter.Focus, Texts.Of("IndFocus"));
            AddSegment(SquadFilter.Intensity, Texts.Of("IndIntensity"));
            squadSpeech.Add(Ui.Margin(segments, left: 14));

            void AddSegment(SquadFilter value, string text)
            {
                // A flat segment inside the bordered row: its caption, centred, and the click.
                var segment = Ui.Row(height: 28f);
                segment.style.justifyContent = Justify.Center;
                segment.Add(Ui.Semi(text, 12.5f, Ui.Dim));
                Ui.OnClick(segment, () =>
                {
                    // Rebuilding the list recreates its rows and their tickets, so the tickets
                    // need no separate refill here.
                    squadFilter = value;
                    FillSpeech();
                    FillList();
                    FillHead();
                });
                segment.style.minWidth = 32f;
                segment.style.paddingLeft = 8;
                segment.style.paddingRight = 8;
                segment.style.unityTextAlign = TextAnchor.MiddleCenter;
                // Only the segment for the current filter gets the darker background and white
                // label.
                if (value == squadFilter)
                {
                    segment.style.backgroundColor = Ui.Hex("#3a3a3a");
                    segment.Q<Label>().style.color = Ui.White;
                }
                segments.Add(segment);
            }

            // This uses every changing line, ignoring the active filter.
            var open = squadLines.Where(l => l.ChangesAny).ToList();
            // all is true only when every changing setting of every open line is marked. With no
            // open lines it is false, so the button reads SelectAll and clicking it touches
            // nothing.
            var all = open.Count > 0 && open.All(l => TrainingSettings.Where(l.Changes).All(l.IsMarked));
            squadSpeech.Add(Ui.Margin(Dimmed(Ui.TintedButton(Texts.Of(all ? "SelectNone" : "SelectAll"), OrNudge(() =>
            {
                // Only settings that actually change are added or removed; all other marks are
                // left as they are.
                foreach (var line in open)
                    foreach (var setting in TrainingSettings.Where(line.Changes))
                        if (all) line.Marked.Remove(setting); else line.Marked.Add(setting);
                FillAllTickets();
            }), height: 28f, fontSize: 12f)), left: 14));
        }

        /// <summary>
        /// All, and any value not listed, lets every line through.
        /// </summary>
        private static bool PassesFilter(PlayerLine line) => squadFilter switch
            {
                SquadFilter.Role => line.Changes(TrainingSetting.RoleIn) || line.Changes(TrainingSetting.RoleOut),
                SquadFilter.Focus => line.Changes(TrainingSetting.Focus),
                SquadFilter.Intensity => line.Changes(TrainingSetting.Intensity),
                _ => true
            };

        /// <summary>
        /// A column of the table: the role columns grow equally, the focus column that bit more of its own.
        /// The 8px are the gap between the columns, so the header and the rows read as aligned.
        /// </summary>
        private static T SettingColumn<T>(T element, TrainingSetting setting) where T : VisualElement
        {
            // These values must match the tickets in PlayerRow, or the header and the rows drift
            // apart. With a zero basis, width follows grow alone: three columns at 1 and focus at
            // 1.2 give focus 1.2/4.2 of the space.
            element.style.flexGrow = setting == TrainingSetting.Focus ? 1.2f : 1;
            element.style.flexBasis = 0;
            element.style.flexShrink = 1;
            // A zero minWidth lets a column shrink below its text, which Ui.Cut then shortens.
            element.style.minWidth = 0;
            element.style.marginLeft = SettingGap;
            return element;
        }

        private static void FillHead()
        {
            squadHead.Clear();
            // The 300px width matches the player cell in PlayerRow, so the setting columns line up
            // with the tickets.
            var player = Sized(Ui.Row(), PlayerColumnWidth);
            player.style.justifyContent = Justify.FlexEnd;
            player.Add(Ui.Cut(Ui.Text(Texts.Of("IndHappyTitle"), 11, Ui.Dim)));
            squadHead.Add(player);
            foreach (var setting in TrainingSettings)
            {
                // The count covers all squad lines, not only those the filter shows, and 1 takes
                // the singular text.
                var open = squadLines.Where(l => l.Changes(setting)).ToList();
                var all = open.Count > 0 && open.All(l => l.IsMarked(setting));
                var column = SettingColumn(Ui.Row(), setting);
                column.Add(Ui.Cut(Ui.Text(Texts.Of(setting switch
                {
                    TrainingSetting.RoleIn => "ColRoleIn",
                    TrainingSetting.RoleOut => "ColRoleOut",
                    TrainingSetting.Focus => "ColFocus",
                    _ => "ColIntensity"
                }), 12, Ui.Dim)));
                column.Add(Ui.Margin(Ui.Text(open.Count == 1 ? Texts.Of("ChangeOne") : Texts.Of("Changes", open.Count), 11, Ui.Mute), left: 8));
                // A column with no changes gets no Select/Clear button.
                if (open.Count > 0)
                {
                    var selection = Dimmed(Ui.TintedButton(Texts.Of(all ? "ClearColumn" : "SelectColumn"), OrNudge(() =>
                    {
                        // This toggles one column, then FillAllTickets refreshes the tickets, the
                        // speech, the header and the foot.
                        foreach (var line in open)
                            if (all) line.Marked.Remove(setting); else line.Marked.Add(setting);
                        FillAllTickets();
                    }), height: 24, fontSize: 11.5f));
                    selection.style.flexShrink = 0;
                    // The auto left margin pushes the button to the right end of the column.
                    selection.style.marginLeft = StyleKeyword.Auto;
                    selection.style.marginRight = 4;
                    column.Add(selection);
                }
                squadHead.Add(column);
            }
        }

        private static void FillList()
        {
            squadList.Clear();
            // The filter is applied once. Groups are first-team starters, then the rest of the
            // first team, then each other team in order of first appearance, so first-team lines
            // never reach the later groups.
            var open = squadLines.Where(PassesFilter).ToList();
            Group(Texts.Of("GroupEleven"), open.Where(l => l.Team.Team.FirstTeam && l.InEleven).ToList());
            Group(Texts.Of("GroupOthers"), open.Where(l => l.Team.Team.FirstTeam && !l.InEleven).ToList());
            foreach (var team in open.Select(l => l.Team).Distinct().Where(t => !t.Team.FirstTeam))
                Group(TeamName(team.Team), open.Where(l => l.Team == team).ToList());

            void Group(string title, List<PlayerLine> lines)
            {
                // An empty group adds no title.
                if (lines.Count == 0) return;
                squadList.Add(Ui.Margin(Ui.Semi(title, 13, Ui.Gold), top: 8, bottom: 4));
                foreach (var line in lines)
                    squadList.Add(PlayerRow(line));
            }
        }

        /// <summary>Re-fills every ticket, the speech, the header and the foot.</summary>
        private static void FillAllTickets()
        {
            // This refreshes only the tickets that PlayerRow registered, in place, without
            // rebuilding any row.
            foreach (var line in squadLines)
                foreach (var setting in line.Tickets.Keys)
                    FillTicket(line, setting);
            FillSpeech();
            FillHead();
            FillFoot();
        }
        /// <summary>A column with the given background.</summary>
        private static VisualElement Filled(Color back)
        {
            var element = Ui.Column();
            element.style.backgroundColor = back;
            return element;
        }

        private static T Sized<T>(T element, float width) where T : VisualElement
        {
            element.style.width = width;
            element.style.flexShrink = 0;
            return element;
        }

        /// <summary>One player's row: who he is, then a ticket for each setting.</summary>
        private static VisualElement PlayerRow(PlayerLine line)
        {
            var row = Ui.Row(height: PlayerRowHeight);
            row.style.alignItems = Align.Stretch;
            Ui.Pad(row, 4, 0, 4, 0);
            row.style.borderTopWidth = 1;
            row.style.borderTopColor = Ui.Hex("#2a2a2a");
            var player = Sized(Ui.Row(), PlayerColumnWidth);
            player.Add(Ui.Margin(PlayerPhotos.For(line.Facts.Person, line.Facts.Reference, 38), right: 9));
            var who = Ui.Grow(Ui.Column());
            who.Add(Ui.Cut(Ui.Semi(line.Facts.Name, 13, Ui.White)));
            who.Add(Ui.Cut(Ui.Text(Texts.Of("AgeYears", line.Facts.Age) + ", " + line.Facts.Positions, 11, Ui.Mute)));
            player.Add(who);
            var styleAndMood = Ui.Column();
            styleAndMood.style.flexShrink = 0;
            styleAndMood.style.alignItems = Align.FlexEnd;
            styleAndMood.style.justifyContent = Justify.Center;
            styleAndMood.Add(RatingPill(line.Facts.Rating, 36f, 17f, 11f));
            styleAndMood.Add(Ui.Margin(HappyFace(line.Facts), top: 3));
            player.Add(Ui.Margin(styleAndMood, left: 8));
            row.Add(player);
            // These flex values copy SettingColumn, so each ticket sits under its header.
            foreach (var setting in TrainingSettings)
            {
                var ticket = Ui.Box();
                ticket.style.flexGrow = setting == TrainingSetting.Focus ? 1.2f : 1;
                ticket.style.flexBasis = 0;
                ticket.style.flexShrink = 1;
                ticket.style.minWidth = 0;
                ticket.style.marginLeft = SettingGap;
                // Registering the ticket lets FillAllTickets refill it later without rebuilding
                // the row.
                line.Tickets[setting] = ticket;
                FillTicket(line, setting);
                row.Add(ticket);
            }
            return row;
        }

        /// <summary>The player's happiness face and text, marked where he has a complaint.</summary>
        private static VisualElement HappyFace(PlayerFacts facts)
        {
            var smiley = Ui.Row();
            // FaceLevel receives the five texts Face1 to Face5. A result of 0 picks the neutral
            // icon; any other value goes into the icon name, so 3 gives
            // "...-happiness-3-size-small...".
            var face = IndividualRules.FaceLevel(facts.Happiness, Enumerable.Range(1, 5).Select(level => Texts.Of($"Face{level}")).ToList());
            smiley.Add(Ui.Margin(Ui.Icon($"scaling-icons-morale-happiness-{(face == 0 ? "neutral" : face.ToString())}-size-small-16px-filled-false", 16), right: 5));
            // The happiness text turns red whenever the player has a non-empty complaint.
            smiley.Add(Ui.Text(facts.Happiness, 11.5f, facts.Complaint.Length > 0 ? Ui.Bad : Ui.Dim));
            return smiley;
        }

        /// <summary>The reason behind a training ticket.</summary>
        private static string TicketReason(PlayerLine line, TrainingSetting setting)
        {
            // While harvesting, one reason covers every setting.
            if (Harvest != HarvestLevel.Off)
                return Texts.Of("ReasonHarvest", line.Now(setting));
            switch (setting)
            {
                // Cases are tried in order. For RoleIn a rival comes first and is named by the
                // last space-separated word of his name, so "Ann Lee" gives "Lee". Out of position
                // is checked next, with true for RoleIn and false for RoleOut, and role rows
                // matching neither fall to ReasonRole.
                case TrainingSetting.RoleIn when line.Rival != null:
                    return Texts.Of("ReasonRival", line.Now(setting), line.Rival.Split(' ').Last());
                case TrainingSetting.RoleIn when line.OutOfPosition(true):
                case TrainingSetting.RoleOut when line.OutOfPosition(false):
                    return Texts.Of("ReasonOutOfPosition", line.Now(setting));
                case TrainingSetting.Focus:
                    return Texts.Of("ReasonFocus", line.Now(setting));
                case TrainingSetting.Intensity:
                    return Texts.Of("ReasonIntensity", line.Now(setting));
                default:
                    return Texts.Of("ReasonRole", line.Now(setting));
            }
        }

        /// <summary>
        /// There are six bands: up to 8, 9–10, 11–12, 13–14, 15–16, and 17 or more. A value of 12
        /// takes the third colour.
        /// </summary>
        private static Color AttributeHeat(int value) => Ui.Hex(value <= 8 ? "#a8322a" : value <= 10 ? "#c2601f" : value <= 12 ? "#a98a1c" :
            value <= 14 ? "#6f8f24" : value <= 16 ? "#3d8a3a" : "#1f7a4a");
    }
}
