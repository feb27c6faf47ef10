/*
 * Steers the game's UI to one team's training screen by simulating clicks, then reports success or
 * failure through a callback. GoTo chooses the route. The first team presses the side training
 * entry directly. Other teams press the youth or squad entry, poll for the team's dropdown and
 * select its training entry. Both routes end in the same wait for a visible session. Polling
 * reschedules itself every 0.1 s through GameData.After until a session or menu appears or
 * GameData.WaitedLongEnough says Patience has run out. Moved lets Back press the training entry
 * only after a successful move.
 */
using System;
using System.Linq;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

/// <summary>
///     Takes the game to one side's team menu and to the training screen of a team on it.
/// </summary>
internal static class TeamScreens
{
    // The class, in the game's kebab-case style sheet naming, that every side menu entry carries.
    private const string SideEntry = "buttons-button-navigation-default";
    private const string TeamMenu = "SecondaryTabDropdownButton";

    /// <summary>The entry of a team's menu that opens its training.</summary>
    private const int TrainingInTeamMenu = 2;

    /// <summary>How long the game is given to settle after a press before the screen is looked at.</summary>
    private const float Settles = 0.8f;

    /// <summary>The longest the game may sit unchanged waiting on one team.</summary>
    private const float Patience = 10f;

    /// <summary>
    /// Set as soon as a side press succeeds, even if the later wait fails; Back clears it, so a
    /// second Back does nothing.
    /// </summary>
    public static bool Moved { get; private set; }

    public static void GoTo(TeamFacts team, Action<bool> done)
    {
        if (team.FirstTeam) {
            if (!PressSide("MenuTraining")) { done(false); return; }
            Moved = true;
            WaitForSessions(done);
            return;
        }

        // The youth entry is tried first and squad only when no youth button is found, because of
        // short-circuiting; a failed youth lookup still logs its own warning.
        if (!PressSide("MenuYouth") && !PressSide("MenuSquad")) { done(false); return; }
        Moved = true;
        // The start time and frame are passed to GameData.WaitedLongEnough, which decides when
        // Patience has run out.
        var started = Time.unscaledTime;
        var startedFrame = Time.frameCount;
        GameData.After(Settles, Check);
        return;

        void Check()
        {
            var menu = MenuOf(team);
            if (menu is not null) {
                // Entry 2 of the team's dropdown opens its training, after which this route shares
                // the first team's session wait.
                menu.TriggerSelectionEvent(TrainingInTeamMenu);
                WaitForSessions(done);
                return;
            }
            if (GameData.WaitedLongEnough(started, startedFrame, Patience)) {
                TrainingAssistantPlugin.Logger.LogWarning($"[Training] no menu of {team.Name} on screen");
                done(false);
            }
            else GameData.After(0.1f, Check);
        }
    }

    public static void Back()
    {
        if (!Moved) return;
        Moved = false;
        PressSide("MenuTraining");
    }

    /// <summary>Done as soon as a training session is on the screen, which is when its results mean something.</summary>
    private static void WaitForSessions(Action<bool> done) => GameData.After(Settles, () => {
        // The clock starts only after the first Settles delay, so the full wait can exceed
        // Patience by that delay.
        var started = Time.unscaledTime;
        var startedFrame = Time.frameCount;
        Check();
        return;

        void Check()
        {
            if (WeekWriter.VisibleSession() is not null) { done(true); return; }
            if (GameData.WaitedLongEnough(started, startedFrame, Patience)) { TrainingAssistantPlugin.Logger.LogWarning($"[Training] no session on the team's training screen: {WeekWriter.WhyNoSession()}"); done(false); }
            else GameData.After(0.1f, Check);
        }
    });

    private static bool PressSide(string key)
    {
        var name = Texts.Of(key);
        // One text entry may list several accepted labels separated by '|', so "A|B" matches a
        // button whose plain text is A or B, ignoring case.
        var names = name.Split('|');
        var button = GameUi.WithClass(SideEntry).Where(GameUi.IsShown)
            .FirstOrDefault(e => GameUi.Descendants(e).Select(GameUi.TextOf).Any(text => names.Any(known => string.Equals(ScreenWeek.Plain(text), known, StringComparison.OrdinalIgnoreCase))))
            ?.TryCast<SIButton>();
        if (button is null) { TrainingAssistantPlugin.Logger.LogWarning($"[Training] no \"{name}\" in the game's side menu"); return false; }
        button.SimulateButtonClick();
        return true;
    }

    /// <summary>
    /// When several shown dropdowns carry the team's readable name, the last one in GameUi.Named
    /// order is used.
    /// </summary>
    private static SIDropdown? MenuOf(TeamFacts team) =>
        GameUi.Named(TeamMenu).Where(GameUi.IsShown)
            .LastOrDefault(e => GameUi.Descendants(e).Select(GameUi.TextOf).Any(text => string.Equals(ScreenWeek.ReadableName(text), team.Name, StringComparison.OrdinalIgnoreCase)))
            ?.TryCast<SIDropdown>();

    /// <summary>
    ///     The name shown by the first team menu on top that sits in an active entry, or null when there is none.
    /// </summary>
    public static string? ActiveTeamName()
    {
        foreach (var dropdown in GameUi.Named(TeamMenu).Where(e => GameUi.IsShown(e) && GameUi.IsOnTop(e))) {
            // Walks up from the dropdown through its parents, and stops at the enclosing streamed
            // list item so ancestors above it are never checked for the active marker.
            for (VisualElement? node = dropdown; node is not null; node = node.hierarchy.parent) {
                if (GameUi.Describe(node).Contains("-active-true")) return GameUi.Descendants(dropdown).Select(GameUi.TextOf).Select(ScreenWeek.ReadableName).FirstOrDefault(text => !string.IsNullOrEmpty(text));
                if (node.ClassListContains("streamed-object-list-item")) break;
            }
        }
        return null;
    }
}
