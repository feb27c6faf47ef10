/*
 * Turns requested training settings into events sent through the game's interop subsystem. Apply
 * first has GameRead load one training menu per player. For each player it copies the current menu
 * state, swaps one field for the row found in that menu's list, and sends one event per non-null
 * setting. HarvestIntensity instead sends one plain record per condition level to the team's
 * training. Both count only the sends that did not throw and pass that count to their callback,
 * while failures are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FM.GamePlugin;
using SI.Bindable;
using SI.Core;
using SI.Interop;

namespace TrainingAssistant;

/// <summary>
/// Sends training changes for single players. Each change goes to the player's own
/// PlayerTraining as the row the game sends for that setting.
/// </summary>
internal static class IndividualWriter
{
    /// <summary>
    /// The four "Changed" ids and IntensityRowChanged are event ids passed to SendEvent; the rest
    /// are keys looked up in or written to game records.
    /// </summary>
    private const uint FocusChanged = 0x4C555134; //player selects a different driving force
    private const uint RoleInChanged = 0x7A4F514F; //player selects a different role in the pitch position
    private const uint RoleOutChanged = 0x4620366D; //player selects a different individual role
    private const uint IntensityChanged = 0x67787731; //player selects a different intensity
    private const uint FocusLineField = 0x72396D4D; //focus
    private const uint RoleInLineField = 0x58745A59; //role in pitch
    private const uint RoleOutLineField = 0x4634466C; //role
    private const uint IntensityRowChanged = 0x64393268; //player selects a different pitch or gym intensity
    private const uint ConditionLevelField = 0x636E646E; //condition level
    private const uint SessionField = 0x7074766C; //session of a level
    private const uint SessionNameField = 0x71764A36; //name of the session
    private const uint PositionBlockField = 0x34453354; //rows under a line
    private const uint PositionField = 0x7074766C; //position of a row
    private const uint LabelField = 0x506F7369; //place of a position
    private const uint NameField = 0x71764A36; //name
    private const uint LineListField = 0x34453354; //lines under a block
    private const int NoPitchOrGym = 0; //the intensity level with neither
    private const int DoubleIntensity = 3;

    /// <summary>
    /// One player and the settings to send to him. A null setting is left as it is;
    /// "∅" clears the role.
    /// </summary>
    public record Wanted(
        TypedValue Person, string Focus, string RoleIn, long Position,
        string RoleOut, string Intensity);

    public static void Apply(TeamFacts team, IReadOnlyList<Wanted> changes,
        Action<int> done)
    {
        // The callback's menus are indexed like changes, so menus[i] belongs to changes[i]; the
        // loop relies on that pairing and on there being at least changes.Count menus.
        GameRead.TrainingMenus(team, changes.Select(c => c.Person).ToList(), menus =>
        {
            GameInteropSubsystem interop = GameSubsystems.Get<GameInteropSubsystem>();
            int sent = 0;
            for (int i = 0; i < changes.Count; i++) {
                Wanted change = changes[i];
                TrainingMenu menu = menus[i];
                // A null training reference, or one that does not cast to InteropReference, skips
                // every setting of this player without counting anything.
                InteropReference? target = menu.Training is { IsNull: false } tr
                    ? tr.Get()?.TryCast<InteropReference>()
                    : null;
                if (target == null) {
                    TrainingAssistantPlugin.Logger.LogWarning(
                        "[Training] no PlayerTraining to write to");
                    continue;
                }
                // Each setting is sent on its own, in the order role in position, individual role,
                // focus, intensity, so a row that is not found stops only that one send; "∅" picks
                // the line without a role instead of searching by name.
                if (change.RoleIn != null) {
                    Send(RoleInChanged, change.RoleIn, WithField(menu.RoleIn, RoleInLineField,
                        change.RoleIn == "∅"
                            ? GameRead.PositionOnlyLine(menu.RoleInList)
                            : RoleInRow(menu.RoleInList, change.Position, change.RoleIn)),
                        interop, target, ref sent);
                }
                if (change.RoleOut != null) {
                    Send(RoleOutChanged, change.RoleOut, WithField(menu.RoleOut, RoleOutLineField,
                        change.RoleOut == "∅"
                            ? GameRead.NoRoleOutLine(menu.RoleOutList)
                            : RoleOutRow(menu.RoleOutList, change.RoleOut)),
                        interop, target, ref sent);
                }
                if (change.Focus != null) {
                    Send(FocusChanged, change.Focus, WithField(menu.Focus, FocusLineField,
                        GameRead.RowNamed(menu.FocusList, change.Focus)),
                        interop, target, ref sent);
                }
                // Intensity is sent as the bare row from its list, not wrapped in the menu state
                // as the other three are.
                if (change.Intensity != null) {
                    Send(IntensityChanged, change.Intensity,
                        GameRead.RowNamed(menu.IntensityList, change.Intensity),
                        interop, target, ref sent);
                }
            }
            // done runs once, after all players, with the number of events sent without an
            // exception; for example three players with two settings each and one row not found
            // give 5.
            done(sent);
        });
    }

    /// <summary>
    /// The session set at each condition level: none at the lower three levels,
    /// a double session at the top two.
    /// </summary>
    private static readonly int[] HarvestByLevel = [NoPitchOrGym, NoPitchOrGym, NoPitchOrGym, DoubleIntensity, DoubleIntensity];

    /// <summary>
    /// Sets the team's training intensity for each condition level and reports how
    /// many levels were sent.
    /// </summary>
    public static void HarvestIntensity(TeamFacts team, string noPitchName,
        string doubleName, Action<int> done)
    {
        // Works from the team's training reference rather than a player's, and still calls done
        // with 0 when there is none.
        GameRead.TeamTraining(team, training =>
        {
            InteropReference? target = training is { IsNull: false } tr
                ? tr.Get()?.TryCast<InteropReference>()
                : null;
            if (target == null) {
                TrainingAssistantPlugin.Logger.LogWarning(
                    $"[Training] no team training of {team.Name} for its intensity");
                done(0);
                return;
            }
            GameInteropSubsystem interop = GameSubsystems.Get<GameInteropSubsystem>();
            int sent = 0;
            // One event per level from 0 to 4, each a fresh record of session, session name and
            // level: (0, noPitchName, 0), (0, noPitchName, 1), (0, noPitchName, 2), (3,
            // doubleName, 3), (3, doubleName, 4).
            for (int level = 0; level < HarvestByLevel.Length; level++) {
                Record row = new Record();
                row[SessionField] = TypedValue.Create(HarvestByLevel[level]);
                row[SessionNameField] = TypedValue.Create(HarvestByLevel[level] == DoubleIntensity
                    ? doubleName : noPitchName);
                row[ConditionLevelField] = TypedValue.Create(level);
                // A failed level is logged and the loop goes on, so sent ends anywhere from 0 to
                // 5.
                try {
                    interop.SendEvent(IntensityRowChanged, target, TypedValue.Create(row));
                    sent++;
                } catch (Exception e) {
                    TrainingAssistantPlugin.Logger.LogError(
                        $"[Training] intensity of {team.Name}, level {level}: {e.Message}");
                }
            }
            TrainingAssistantPlugin.Logger.LogInfo(
                $"[Training] Harvestgreen intensity of {team.Name}: {sent} of {HarvestByLevel.Length} levels sent");
            done(sent);
        });
    }

    /// <summary>The role row for the player's place in the tactic.</summary>
    private static TypedValue? RoleInRow(TypedValue list, long position, string role)
    {
        // The position is first reduced to its place in the tactic, and that place is compared
        // with each row's label as a number.
        long place = TacticSketch.PlaceOf(position);
        // Searches lines, then the blocks under each line; the first block whose place and name
        // both match is returned, so a later duplicate is never used, and null means no match.
        foreach (TypedValue line in GameRead.Rows(list)) {
            foreach (TypedValue block in GameRead.Rows(GameRead.FieldById(line, PositionBlockField))) {
                TypedValue entry = GameRead.FieldById(block, PositionField)!;
                if (GameData.Number(GameRead.FieldById(entry, LabelField)) == place
                    && GameRead.FieldById(entry, NameField)?.AsString() == role) {
                    return block;
                }
            }
        }
        return null;
    }

    /// <summary>The line of the named role.</summary>
    private static TypedValue? RoleOutRow(TypedValue list, string role)
    {
        // Same two-level search as RoleInRow but by name alone, returning the inner line rather
        // than the outer block.
        foreach (TypedValue block in GameRead.Rows(list)) {
            foreach (TypedValue line in GameRead.Rows(GameRead.FieldById(block, LineListField))) {
                if (GameRead.FieldById(line, NameField)?.AsString() == role) {
                    return line;
                }
            }
        }
        return null;
    }

    /// <summary>The player's state with one field's line and everything else unchanged.</summary>
    private static TypedValue? WithField(TypedValue? state, uint field, TypedValue? line)
    {
        // Returns null, after logging which input was missing, when the state is not a record or
        // no row was found; Send then logs that there is nothing to send and skips the event.
        Record? record = GameData.AsRecord(state);
        if (record == null || line == null) {
            TrainingAssistantPlugin.Logger.LogWarning(
                $"[Training] field {field}: state {(record == null ? "not read" : "read")}, line {(line == null ? "not found" : "found")}");
            return null;
        }
        // Every key is copied into a new record, so the state read from the game is not modified,
        // with line put under the one key equal to field.
        Record copy = new Record();
        bool replaced = false;
        foreach (Il2CppSystem.Collections.Generic.KeyValuePair<uint, TypedValue> entry in record) {
            bool changed = entry.Key == field;
            copy[entry.Key] = changed ? line : entry.Value;
            replaced = replaced || changed;
        }
        // If the state had no key equal to field, the copy would only repeat the old state, so
        // null is returned and nothing is sent.
        return replaced ? TypedValue.Create(copy) : null;
    }

    private static void Send(uint id, string what, TypedValue? data,
        GameInteropSubsystem interop, InteropReference target, ref int sent)
    {
        // A null payload means a row or state was missing, and it is not counted.
        if (data == null) {
            TrainingAssistantPlugin.Logger.LogWarning($"[Training] nothing to send for {what}");
            return;
        }
        // sent grows only when SendEvent returns; an exception is logged with the requested value
        // and the caller moves on.
        try {
            interop.SendEvent(id, target, data);
            sent++;
        } catch (Exception e) {
            TrainingAssistantPlugin.Logger.LogError($"[Training] {what}: {e.Message}");
        }
    }
}
