/*
 * Gives every text the plugin shows by key. It looks in the current translation first, then in the
 * built-in English table, and last uses the key itself, filling in any placeholders. Words holds
 * the translation dictionary. It checks the game's language at most once a frame and, when the
 * language changes, builds a new dictionary from the embedded file that FileFor picks. FileFor
 * matches the language against each file's GameLanguages line, and Lines reads that file's
 * key=value pairs. SessionByName builds a reverse index from session names to ids and rebuilds it
 * whenever Words hands back a different dictionary object.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace TrainingAssistant;

/// Every piece of text the plugin shows, in the player's own language. The language is the
/// game's current one; the file for it is found by the `GameLanguages` line each embedded
/// translation carries, and any key a translation lacks, or a language with no file at all,
/// falls back to English.
internal static class Texts
{
    /// <summary>
    /// Only manifest resources whose names start with this prefix count as translations. The check
    /// is ordinal, so the case must match exactly.
    /// </summary>
    private const string ResourcePrefix = "TrainingAssistant.lang.";

    /// <summary>
    /// GameLanguagesOf looks for this key at the start of a line. Lines also reads every key=value
    /// line, so this line ends up in the translation dictionary too, as an ordinary entry under
    /// this key.
    /// </summary>
    private const string GameLanguagesKey = "GameLanguages";

    /// <summary>
    /// The fallback for any key the translation lacks, and the whole text when no file matches.
    /// Values with {0}, {1} are format strings filled by Of. Some values hold alternatives joined
    /// by '|' (for example "Delighted|Very Happy"), and Of returns them whole. MonthNames reads
    /// Month1 to Month12 from this table directly rather than through Of, so those twelve keys must
    /// stay here.
    /// </summary>
    private static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        ["ApplyingTitle"] = "Applying the training",
        ["ApplyingWeek"] = "Applying the week of {0}…",
        ["ApplyingHold"] = "The weeks are going into the game's calendar…",
        ["ApplyingCount"] = "{0} of {1}",
        ["WeekNumber"] = "Week",
        ["SeeCalendar"] = "See the calendar",
        ["OnlyOneMatch"] = "only one match",
        ["NoMatchShort"] = "week with no match",
        ["WeakestTag"] = "weakest",
        ["ButtonAlert"] = "Something changed that affects the plan: click to review it",
        ["GroupTactical"] = "Tactical understanding",
        ["GroupPreparation"] = "Match preparation",
        ["GroupDevelopment"] = "Footballing development",
        ["GroupPhysical"] = "Physical and recovery",
        ["GroupExtra"] = "Extracurricular",
        ["TipArea"] = "Understanding {0}: {1} from matches and {2} from training.",
        ["TipWeak"] = "One of the weakest areas.",
        ["TipPreparation"] = "Getting ready for the next match. Lifts sharpness more than the tactical sessions.",
        ["TipDevelopment"] = "Works on each player's attributes and role.",
        ["TipRecovery"] = "The day after a match. Gives condition back and takes fatigue away.",
        ["TipRest"] = "No load. Gives condition back, but loses sharpness.",
        ["TipPhysical"] = "Physical load. Raises the injury risk: better far from the match.",
        ["LineHigh"] = "Line of engagement: high",
        ["LineMid"] = "Line of engagement: mid",
        ["LineLow"] = "Line of engagement: low",
        ["DefenceMuchHigher"] = "Defensive line: much higher",
        ["DefenceHigher"] = "Defensive line: higher",
        ["DefenceStandard"] = "Defensive line: standard",
        ["DefenceDeeper"] = "Defensive line: deeper",
        ["DefenceMuchDeeper"] = "Defensive line: much deeper",
        ["Instruction.PassingMuchShorter"] = "Much shorter passing",
        ["Instruction.PassingShorter"] = "Shorter passing",
        ["Instruction.PassingDirect"] = "More direct passing",
        ["Instruction.PassingMuchDirect"] = "Much more direct passing",
        ["Instruction.PlayThroughPress"] = "Play through the press",
        ["Instruction.BypassPress"] = "Bypass the press",
        ["Instruction.MuchNarrower"] = "Much narrower in possession",
        ["Instruction.Narrower"] = "Narrower in possession",
        ["Instruction.Wider"] = "Wider in possession",
        ["Instruction.MuchWider"] = "Much wider in possession",
        ["Instruction.TrapInside"] = "Pressing trap: inside",
        ["Instruction.TrapOutside"] = "Pressing trap: outside",
        ["Day0"] = "Mon",
        ["Day1"] = "Tue",
        ["Day2"] = "Wed",
        ["Day3"] = "Thu",
        ["Day4"] = "Fri",
        ["Day5"] = "Sat",
        ["Day6"] = "Sun",
        ["NoCalendarOnScreen"] = "The game took too long to open the Training Schedule. Approve again; it usually opens faster the second time.",
        ["WeekOver"] = "This week is over: nothing in it changes now.",
        ["NotAccepted"] = "The sessions went out, but the game's calendar did not change. Click a session in the calendar, press Cancel and approve again.",
        ["MarkedByPlugin"] = "marked by the plugin",
        ["NoMatchesBand"] = "No matches this week. There is room to load the training.",
        ["Home"] = "Home",
        ["Away"] = "Away",
        ["Today"] = "Today",
        ["DaysGap"] = "{0} days",
        ["OneDayGap"] = "1 day",
        ["AppliedWeekTitle"] = "The week of {0} is in the game's calendar",
        ["AppliedWeekDetail"] = "Have a look at it on the Training screen.",
        ["AppliedSeasonTitle"] = "{0} weeks are in the game's calendar",
        ["AppliedSeasonDetail"] = "From {0} to {1}. Have a look at them on the Training screen.",
        ["ChosenAgrees"] = "You chose {0}, and that is what this week asks for.",
        ["ChosenDiffers"] = "You chose {0}. For this week alone, I would go with {1}.",
        ["DayFull0"] = "Monday",
        ["DayFull1"] = "Tuesday",
        ["DayFull2"] = "Wednesday",
        ["DayFull3"] = "Thursday",
        ["DayFull4"] = "Friday",
        ["DayFull5"] = "Saturday",
        ["DayFull6"] = "Sunday",
        ["ThisWeek"] = "This week:",
        ["MenuTraining"] = "Training",
        ["MenuYouth"] = "Youth Development|Development Centre",
        ["MenuSquad"] = "Squad",
        ["TeamsLeftOut"] = "{0} left out: the game did not open that team's training screen. Its plan did not change.",
        ["Teams"] = "Teams",
        ["TeamsNote"] = "mark the ones that take the plan",
        ["TeamWeekOne"] = "1 week",
        ["TeamWeeks"] = "{0} weeks",
        ["MissingBoth"] = "Objective and calendar missing",
        ["MissingObjective"] = "Objective missing",
        ["MissingCalendar"] = "Calendar missing",
        ["Choose"] = "Choose ›",
        ["ReadyToMark"] = "Ready to mark",
        ["YourTraining"] = "✓ The training is yours",
        ["WithStaff"] = "With the staff",
        ["TakeOverShort"] = "Take it over",
        ["MarkTeams"] = "Now mark the teams that take the plan, in the block Teams.",
        ["BuildOneTeam"] = "Build plan · 1 team",
        ["BuildTeams"] = "Build plan · {0} teams",
        ["ApplyTitle"] = "Which teams take the training?",
        ["ApplyNote"] = "Each team keeps its own matches and its own tactic.",
        ["ApplyOne"] = "Apply to 1 team",
        ["ApplyMany"] = "Apply to {0} teams",
        ["AppliedTeamsTitle"] = "The training of {0} teams is in the game's calendar",
        ["AppliedTeamsDetail"] = "{0}. Have a look at them on the Training screen.",
        ["SuggestedObjective"] = "{0} (suggestion)",
        ["StaffTitle"] = "The training of {0} is with the staff",
        ["StaffText"] = "Right now the staff is running the training of {0}. You can build the plan as you like, but it only goes into the calendar once the training is yours.",
        ["FootStaff"] = "The training of {0} is with the staff. To approve, take it over.",
        ["ChargeLocked"] = "The game does not let this training be taken over from here. Have a look at Responsibilities.",
        ["Brand"] = "FM TalvoRio",
        ["FirstTeam"] = "First Team",
        ["Individual"] = "Individual training",
        ["ReadingSquad"] = "Reading the squad…",
        ["IndAll"] = "All",
        ["IndRole"] = "Role",
        ["IndFocus"] = "Focus",
        ["IndIntensity"] = "Intensity",
        ["IndHappyTitle"] = "Happiness with training",
        ["ColRoleIn"] = "IP role",
        ["ColRoleOut"] = "OOP role",
        ["ColFocus"] = "Individual training focus",
        ["ColIntensity"] = "Training intensity",
        ["SelectAll"] = "Select All",
        ["SelectNone"] = "Clear Selection",
        ["SelectColumn"] = "Select",
        ["ClearColumn"] = "Clear",
        ["ChangeOne"] = "1 change",
        ["Changes"] = "{0} changes",
        ["PlayerOne"] = "1 player",
        ["Players"] = "{0} players",
        ["AgeYears"] = "{0} years old",
        ["GroupEleven"] = "XI",
        ["GroupOthers"] = "Other Squad Players",
        ["ReasonRole"] = "{0}; should train as",
        ["ReasonRival"] = "{0}; competing for the place with {1}",
        ["ReasonOutOfPosition"] = "{0}; out of the best position, should train as",
        ["ReasonFocus"] = "{0}; should train",
        ["ReasonIntensity"] = "{0}; physio recommends",
        ["NoFocus"] = "No additional training focus",
        ["NoRole"] = "No role",
        ["KeyChip"] = "Key: {0} {1}",
        ["PreferableChip"] = "Preferable: {0} {1}",
        ["FocusOf"] = "Individual training focus of {0}",
        ["CurrentFocus"] = "current",
        ["Face1"] = "Very Unhappy",
        ["Face2"] = "Unhappy",
        ["Face3"] = "Content",
        ["Face4"] = "Happy",
        ["Face5"] = "Delighted|Very Happy",
        ["SpeechRole"] = "{0} players do not train the tactic's role",
        ["SpeechRoleOne"] = "1 player does not train the tactic's role",
        ["SpeechFocus"] = "{0} have a focus to change",
        ["SpeechFocusOne"] = "1 has a focus to change",
        ["SpeechFocusAlone"] = "{0} players have a focus to change",
        ["SpeechFocusAloneOne"] = "1 player has a focus to change",
        ["SpeechIntensity"] = "{0} players have a training intensity to change",
        ["SpeechIntensityOne"] = "1 player has a training intensity to change",
        ["SpeechBoth"] = "{0} and {1}",
        ["SpeechStart"] = "I would start with the XI.",
        ["SpeechOutOfPosition"] = "I would start with the {0} in the XI who play out of their best position.",
        ["SpeechOutOfPositionOne"] = "I would start with the one in the XI who plays out of their best position.",
        ["SpeechDone"] = "It is all as the tactic asks. I would not touch a thing.",
        ["IndHint"] = "Select the changes, one by one or by column. Nothing goes into the game before you apply.",
        ["IndCount"] = "{0} in {1}. Nothing goes into the game before you apply.",
        ["ApplyingPlayers"] = "Applying the individual training…",
        ["AppliedPlayerOne"] = "The individual training of 1 player is in the game.",
        ["AppliedPlayers"] = "The individual training of {0} players is in the game.",
        ["NotAppliedPlayers"] = "The game did not take all of it for {0} of {1} players. Check them on the list.",
        ["ApplyPlayersNone"] = "Apply",
        ["ApplyChangeOne"] = "Apply 1 change",
        ["ApplyChanges"] = "Apply {0} changes",
        ["Reading"] = "Reading the tactic, the matches and the training…",
        ["ReadFailed"] = "The game did not answer. Open the Training screen and try again.",
        ["Objective"] = "Objective",
        ["ObjectiveNote"] = "for the whole season. The Suggestion decides week by week",
        ["Calendar"] = "Calendar",
        ["WeekOf"] = "week of {0}",
        ["FocusYouth"] = "Focus: development",
        ["FocusYouthText"] = "In {0} what counts is developing the players. Tactics go into the weakest areas, so effectiveness does not drop.",
        ["Slot1"] = "S1",
        ["Slot2"] = "S2",
        ["Slot3"] = "S3",
        ["DayMonth"] = "{0} {1}",
        ["Month1"] = "January",
        ["Month2"] = "February",
        ["Month3"] = "March",
        ["Month4"] = "April",
        ["Month5"] = "May",
        ["Month6"] = "June",
        ["Month7"] = "July",
        ["Month8"] = "August",
        ["Month9"] = "September",
        ["Month10"] = "October",
        ["Month11"] = "November",
        ["Month12"] = "December",
        ["MonthShort1"] = "Jan",
        ["MonthShort2"] = "Feb",
        ["MonthShort3"] = "Mar",
        ["MonthShort4"] = "Apr",
        ["MonthShort5"] = "May",
        ["MonthShort6"] = "Jun",
        ["MonthShort7"] = "Jul",
        ["MonthShort8"] = "Aug",
        ["MonthShort9"] = "Sep",
        ["MonthShort10"] = "Oct",
        ["MonthShort11"] = "Nov",
        ["MonthShort12"] = "Dec",
        ["ChangeWas"] = "was: {0}",
        ["ChangedTitle"] = "What changed",
        ["ChangedMatchIn"] = "New match: {0}, {1}.",
        ["ChangedMatchOut"] = "The match on {0} is gone.",
        ["ChangedCount"] = "The proposal swaps {0} in the days left.",
        ["ChangedOne"] = "1 session",
        ["ChangedMany"] = "{0} sessions",
        ["NothingTitle"] = "Nothing to change",
        ["NothingText"] = "What the game has for {0} is already what the proposal asks for.",
        ["SummaryWeek"] = "Week of {0}:",
        ["BackToThisWeek"] = "‹ Back to this week",
        ["ThisWeekTag"] = "This week",
        ["DayGone"] = "gone by",
        ["LegendChanged"] = "changed",
        ["Mentoring"] = "Mentoring",
        ["ComingSoon"] = "Coming soon",
        ["IndPreview"] = "Coming soon: see what the plugin suggests for each player. Applying it comes in the next version.",
        ["ScheduleTitle"] = "TA {0}: {1}",
        ["ScheduleSubjectOnly"] = "TA {0}",
        ["SubjectEffectiveness"] = "Effectiveness",
        ["SubjectTactical"] = "Tactical",
        ["SubjectPhysical"] = "Physical",
        ["SubjectBalanced"] = "Balanced",
        ["SubjectDevelopment"] = "Development",
        ["SubjectPreSeason"] = "Pre-season",
        ["SubjectSeasonStart"] = "Start",
        ["SubjectFinal"] = "Final",
        ["SubjectSeasonEnd"] = "Season end",
        ["SubjectTwoMatches"] = "2 matches",
        ["SubjectCongestion"] = "Many matches",
        ["FocusAttack"] = "Attack",
        ["FocusDefence"] = "Defence",
        ["FocusBalanced"] = "Balanced",
        ["FocusCondition"] = "Condition",
        ["WeekFocusLine"] = "Week's focus: {0}. In possession {1}, out of possession {2}.",
        ["Suggestion"] = "Suggestion",
        ["Balanced"] = "Balanced",
        ["Tactical"] = "Tactical",
        ["Physical"] = "Physical",
        ["Effectiveness"] = "Tactical effectiveness",
        ["Development"] = "Preparation and development",
        ["Cohesion"] = "Team cohesion",
        ["TypeNormal"] = "Normal week",
        ["TypeSeasonStart"] = "Season start",
        ["TypeFinal"] = "Playing a final",
        ["TypeSeasonEnd"] = "Season end",
        ["TypePreSeason"] = "Pre-season",
        ["TypeCongestion"] = "Many matches",
        ["TypeYouthDevelopment"] = "Youth development",
        ["TypeOnLoan"] = "On loan",
        ["Season"] = "Season {0}",
        ["WeeksLeft"] = "{0} weeks to the end",
        ["WeeksApproved"] = "{0} of {1} weeks approved",
        ["Match"] = "match",
        ["Preview"] = "Week preview",
        ["PickFirst"] = "Choose the objective and the calendar to see the week.",
        ["PickCalendar"] = "Choose the calendar to see the week.",
        ["Seen"] = "What weighs on this week",
        ["HowBuilt"] = "How the week was built",
        ["WhySuggestion"] = "Why this suggestion",
        ["MatchesInWeek"] = "Matches this week",
        ["DaysBetween"] = "{0} days apart",
        ["WeakestArea"] = "Weakest area",
        ["EffectivenessLabel"] = "Tactical effectiveness",
        ["WorstLevel"] = "lowest: {0} ({1})",
        ["InGoodCondition"] = "In good condition",
        ["InjuredOne"] = "1 injured",
        ["ShortInformation"] = "Information",
        ["ShortAbility"] = "Ability",
        ["ShortBuyIn"] = "Buy-in",
        ["ShortUnderstanding"] = "Understanding",
        ["Injured"] = "{0} injured",
        ["StartObjective"] = "Choose the objective to start.",
        ["NowCalendar"] = "Now choose the calendar.",
        ["StartCalendar"] = "Choose the calendar to start.",
        ["AfterApproval"] = "Nothing goes into the game before you approve.",
        ["Cancel"] = "Cancel",
        ["Build"] = "Build plan",
        ["MainTactic"] = "Main trained tactic",
        ["Mentality"] = "Mentality {0}",
        ["TacticEffectiveness"] = "Tactical effectiveness",
        ["Overall"] = "Overall level",
        ["Understanding"] = "Tactical understanding",
        ["RisesWithTraining"] = "rises with training",
        ["Ability"] = "Player ability",
        ["BuyIn"] = "Player buy-in",
        ["Information"] = "Next match information",
        ["NotTraining"] = "does not depend on training",
        ["CalendarFocus"] = "Calendar focus",
        ["PlanOf"] = "Plan: {0}",
        ["Intensity"] = "Intensity",
        ["CompareAssistant"] = "Compare with the assistant",
        ["CompareCurrent"] = "Compare with the current week",
        ["AssistantWeek"] = "Assistant's week",
        ["CurrentWeek"] = "Week now in the game",
        ["PredictedCondition"] = "Predicted condition",
        ["PredictedText"] = "drops with training and matches, rises with rest",
        ["AreaUnderstanding"] = "Understanding by area",
        ["SessionsThisWeek"] = "sessions this week",
        ["SessionsCompare"] = "sessions: plan and, dashed, current week",
        ["MatchTraining"] = "match {0} · training {1}",
        ["WeekImpact"] = "Impact on the week",
        ["ImpactNote"] = "sum of the sessions; green is good",
        ["ImpactTactical"] = "Tactical understanding",
        ["ImpactInjury"] = "Injury risk",
        ["ImpactCondition"] = "Condition",
        ["ImpactFatigue"] = "Fatigue",
        ["ImpactSharpness"] = "Match sharpness",
        ["ImpactHappiness"] = "Happiness",
        ["WhyWeek"] = "Why this week",
        ["GameAdvice"] = "the game's advice",
        ["TrainingCannot"] = "Training does not fix this",
        ["InformationFix"] = "Next match information ({0}). Ask for the opposition report.",
        ["AbilityFix"] = "Player ability ({0}). See who is playing out of position.",
        ["BuyInFix"] = "{0} ({1}). Praise the players who train well (Easy Training Talks does it from the training screen) and keep the dressing room together.",
        ["WhyConditionFirst"] = "We have two matches this week, so the priority is keeping the squad's condition up.",
        ["WhyAreas"] = "On the free days we work on the areas of {0} where we are furthest behind.",
        ["WhyBalanced"] = "The free days have a bit of everything: light fitness, the weakest areas of the tactic and individual development.",
        ["WhyPhysical"] = "The fitness work goes on the days furthest from the matches, and nothing heavy the day before one.",
        ["WhyDevelopment"] = "The tactic is well understood: the days before the match prepare it, and the others go to developing the squad, with one area of the tactic to keep it going.",
        ["WhyEffectiveness"] = "Of tactical effectiveness, training mostly moves understanding. So on each free day two sessions go to the areas of the tactic and the third to ball work.",
        ["WhyYouth"] = "At {0} what matters most is the players developing. Tactics only come in for the weakest areas, so effectiveness does not drop.",
        ["WhySeasonStart"] = "At the start of the season we need condition and tactical understanding at once, so each week takes some of both.",
        ["WhyFinal"] = "Two days before the big match we prepare for it, and the day before goes to set pieces.",
        ["WhySeasonEnd"] = "With the season ending, the squad has a lot of matches in its legs. We train less and rest more.",
        ["WhyPreSeason"] = "Pre-season is for building legs: heavy fitness work before the real matches start.",
        ["WhyCongestion"] = "With so many matches in a row, there is barely time to recover and prepare the next one.",
        ["WhyLeftOut"] = "The calendar as it is trains {0} and {1}.",
        ["WhyLeftOutPart"] = "leaves out {0}",
        ["SuggestStart"] = "Start of the season: the team needs legs and routines. I would go with {0}, with some light fitness in the week.",
        ["SuggestFinal"] = "A decisive match this week. I would go with {0}, set pieces the day before and nothing heavy.",
        ["SuggestEasy"] = "With this many matches I would go with {0}, with fewer sessions and more recovery.",
        ["SuggestTired"] = "The squad is tired. I would go with {0}.",
        ["SuggestArea"] = "Tactical understanding {0}, and {1} is what the team understands least ({2}). I would go with {3}.",
        ["SuggestNothing"] = "Tactical understanding {0}, so the week can be shared out. I would go with {1}.",
        ["SuggestDevelopment"] = "Tactical understanding {0}, so the tactic can take care of itself. I would go with {1}.",
        ["UnderstandingNow"] = "is at {0}",
        ["UnderstandingLater"] = "should be at {0} by then",
        ["SuggestCohesion"] = "Team cohesion is {0} ({1}), so team bonding goes in.",
        ["SuggestBuyIn"] = "{0} is at {1}, so team bonding goes in to bring the dressing room together.",
        ["FootTip"] = "Hover a session to see its effects, click to change it or drag it to another spot.",
        ["FootAssistant"] = "The training is with the assistant. To approve, take it over.",
        ["Back"] = "Back",
        ["ApproveWeek"] = "Approve week",
        ["ApproveSeason"] = "Approve season",
        ["Change"] = "Change session",
        ["AssistantTitle"] = "The training is with the assistant",
        ["AssistantText"] = "Right now the assistant is running the training. You can build the plan and compare as much as you like, but it only goes into the calendar once the training is yours.",
        ["AssistantHow"] = "You can also change this in Responsibilities.",
        ["SeePlan"] = "Just see the plan",
        ["AppliedTitle"] = "Training in the game",
        ["NotAppliedTitle"] = "The training did not go in",
        ["Ok"] = "OK",
        ["TakeOver"] = "Take the training",
        ["NeedsImport"] = "The schedule \"{0}\" is in the Schedules folder. Import it in the training editor and choose it for that week.",
        ["NotEditable"] = "That week can no longer be changed as a whole: it has started.",
        ["NotInCharge"] = "The training is not in your charge, so nothing went into the game.",
        ["WriteFailed"] = "The schedule could not be saved: {0}. Check the Schedules folder and try again.",
        ["TacticChanged"] = "The main tactic changed: the weeks not yet played need another look.",
        ["CalendarChanged"] = "The matches of {0} changed: that week needs another look.",
        ["CardTitle"] = "Training Assistant",
        ["CardRedo"] = "Redo the week",
        ["CardCompare"] = "Compare",
        ["CardSeePlan"] = "See the plan",
        ["CardBecomes"] = "becomes: {0}",
        ["CardMatchDay"] = "match day",
        ["CardNoPlan"] = "No plan yet for this team",
        ["CardNoPlanText"] = "Choose the objective and the calendar, and I will build the whole season.",
        ["CardBuild"] = "Build the plan",
        ["ButtonTooltip"] = "Build the training from the main tactic",
        ["ScheduleDescription"] = "Made by Training Assistant.",
        ["Harvest"] = "Fernhill training",
        ["HarvestLevel"] = "Fernhill level",
        ["HarvestLevelNote"] = "for the first team, all season. The youth teams take A",
        ["HarvestA"] = "A · minimal",
        ["HarvestB"] = "B · 2 areas a week",
        ["HarvestC"] = "C · 6 areas a week",
        ["HarvestShort"] = "Fernhill {0}",
        ["HarvestHelpWhat"] = "Training taken from the tests fernhill07 and pinecone_runs ran on FM27. It is a style focused on developing attributes: a single day of work a week, {1} on the others, and outfield players on the {0} focus.",
        ["HarvestHelpHow"] = "According to the tests, how much a player grows depends on age, minutes played, personality and the club's facilities. Training decides which attributes that growth goes to, and a few sessions are enough for it. More sessions mostly bring injuries. The {0} focus trains the two attributes that weigh most on results.",
        ["HarvestHelpLevels"] = "Level A has only that day. B adds 2 tactical areas a week, so each area comes back once a month. C adds 6, for squads deep enough to take more training. The youth teams always stay on A, and a week with 3 matches drops one level.",
        ["HarvestHelpLoss"] = "Tactical effectiveness grows more slowly on A. In the test, C lost more than twice as many days to injury as A.",
        ["HarvestHelpHand"] = "When you approve, the plugin also sets the {0} screen, with {1} on the three weakest condition levels and {2} on good and excellent. In individual training, it takes the roles off and lets each player's intensity follow that rule.",
        ["WhyHarvest"] = "Fernhill training, level {0}: one day of {1}, {2} and {3}{4}; every other day is {5}. The individual focus does the growing.",
        ["WhyHarvestB"] = ", plus 2 tactical areas on the eve of a match",
        ["WhyHarvestC"] = ", plus 6 tactical areas on the eves of the matches",
        ["HarvestYouthText"] = "Fernhill training: {0} always takes level A, one day of development and rest on the others, with no tactical session.",
        ["SpeechHarvest"] = "Fernhill: no role, {0} and {1}.",
        ["SpeechRoleOff"] = "{0} players still train a role",
        ["SpeechRoleOffOne"] = "1 player still trains a role",
        ["ReasonHarvest"] = "{0}; Fernhill uses",
        ["FocusQuickness"] = "Quickness",
        ["FocusAgilityBalance"] = "Agility and Balance",
        ["FocusShotStopping"] = "GK Shot Stopping",
        ["PositionOnly"] = "[%new_position#1-short] - Playing position",
        ["IntensityScreen"] = "Training Intensity",
        ["NoPitchOrGym"] = "No pitch or gym work",
        ["DoubleIntensity"] = "Double Intensity",
        ["MentorStrengthProfessionalism"] = "professionalism",
        ["MentorStrengthAmbition"] = "ambition",
        ["MentorStrengthDetermination"] = "determination",
        ["MentorStrengthSportsmanship"] = "sportsmanship",
        ["MentorStrengthPressure"] = "composure",
        ["MentorStrengthTemperament"] = "temperament",
        ["MentorStrengthControversy"] = "discretion",
        ["MentorStrengthLabel"] = "a personality the game rates highly",
        ["MentorReasonSteady"] = "A steady mentor: the young players gain more than they may lose, and none loses professionalism or determination.",
        ["MentorPasses"] = "Passes on: {0}",
        ["MentorFallbackNote"] = "Built from the personality label and Determination only: the hidden values could not be read.",
        ["MentorHierarchyNote"] = "The hierarchy could not be read for everyone: that rule was not applied.",
        ["MentorLeftNegativeLabel"] = "Negative personality: not a mentor.",
        ["MentorLeftHierarchy"] = "Too low in the hierarchy to be above anyone.",
        ["MentorLeftNoFit"] = "There is no group where he fits without putting a young player at risk.",
        ["MentorLeftNoMentorLeft"] = "No mentor left for him.",
        ["MentorLeftAge"] = "Outside the ages for a mentor or a mentee.",
        ["MentorLeftNoData"] = "The hidden values of this player could not be read.",
        ["AppliedDialogTitle"] = "Training applied",
        ["AppliedDialogNote"] = "It is on each team's calendar, on the Training screen.",
        ["AppliedDialogLeft"] = "left out: the game did not open its training screen",
        ["MentorLeftTaken"] = "The young players he could mentor went to mentors with more to pass on.",
        ["MentorAnd"] = "{0} and {1}",
        ["MentorGroupName"] = "TA {0}",
        ["MentorNowEmpty"] = "There are no mentoring groups in the game yet.",
        ["MentorNowAllHarm"] = "All {0} groups have a young player who may get worse",
        ["MentorNowSomeHarm"] = "{0} of the {1} groups have a young player who may get worse",
        ["MentorNowNoHarm"] = "No young player is at risk in these {0} groups",
        ["MentorNowReasonHarm"] = "In the red groups, someone with more influence is less professional or less determined than one of the young players and may drag him down.",
        ["MentorNowReasonWeak"] = "In some groups, the young players gain almost nothing.",
        ["MentorNowReasonFine"] = "Generate a proposal to compare.",
        ["MentorNowReasonAlone"] = "{0}, {1}, is in none of the groups.",
        ["MentorAloneLine"] = "{0}, in no group",
        ["MentorAloneWhy"] = "In no mentoring group.",
        ["MentorWhyMarks"] = "He is {0} and the most influential in the group, so the others tend to become like him.",
        ["MentorWhyPasses"] = "Has {0} to pass on.",
        ["MentorWhyBelow"] = "Has less {1} than {0}.",
        ["MentorWhyRisk"] = "May lose {0} because of {1}.",
        ["MentorWhyGains"] = "Should gain {0}.",
        ["MentorWhyLosses"] = "May lose a little {0}.",
        ["MentorWhyLittle"] = "Gains little from this group.",
        ["MentorWhyAge"] = "{0} years old.",
        ["MentorWhyTutor"] = "{0} and {1}, with more influence than both young players.",
        ["MentorWhySafe"] = "He is no less professional and no less determined than either of them.",
        ["MentorWhySafeLabel"] = "His personality is no worse and his determination no lower than either of theirs.",
        ["MentorProblemOne"] = "{0} may lose {1}.",
        ["MentorProblemBoth"] = "Both young players may lose {0}.",
        ["MentorProblemWeak"] = "The young players gain almost nothing.",
        ["MentorProblemGood"] = "No young player is at risk.",
        ["MentorShortPasses"] = "passes on {0}",
        ["MentorShortSteady"] = "steady mentor",
        ["MentorBestOverall"] = "the squad's most complete mentor",
        ["MentorBestProfessionalism"] = "the most professional in the squad",
        ["MentorBestAmbition"] = "the most ambitious in the squad",
        ["MentorBestDetermination"] = "the most determined mentor in the squad",
        ["MentorBestSportsmanship"] = "the best sportsman in the squad",
        ["MentorBestPressure"] = "the coolest head in the squad",
        ["MentorBestTemperament"] = "the best temperament in the squad",
        ["MentorBestControversy"] = "the most discreet in the squad",
        ["MentorBestLabel"] = "the best personality in the squad",
        ["MentorProposalTitle"] = "{0} groups with {1} young players, none at risk",
        ["MentorProposalEmpty"] = "With this squad, every group puts a young player at risk.",
        ["MentorProposalReason"] = "Each mentor has more influence than his two young players and is no less professional or determined than them. The young players with the most potential come first. Click a group to see what each one gains and what he may still lose.",
        ["MentorProposalReasonSub20"] = "Each mentor has more influence than his two young players and is no less professional or determined than them. The first team's and the youth teams' young players go in together, those with the most potential first. Click a group to see what each one gains and what he may still lose.",
        ["MentorViewNow"] = "Now in the game",
        ["MentorViewProposal"] = "Proposal",
        ["MentorIncludeSub20"] = "Include the youth teams",
        ["MentorLegend"] = "Predicted effect",
        ["MentorEffectNone"] = "None",
        ["MentorEffectSlight"] = "Light",
        ["MentorEffectMedium"] = "Average",
        ["MentorEffectSignificant"] = "Significant",
        ["MentorEffectLine"] = "Predicted effect: {0}",
        ["MentorClickHint"] = "Click a group to see it up close and why",
        ["MentorNotesNow"] = "{0} groups in the game",
        ["MentorNotesRemoved"] = "Today's {0} groups leave the game when the new ones are created.",
        ["MentorGenerate"] = "Generate groups",
        ["MentorNothingChanges"] = "Nothing changes in the game until you approve.",
        ["MentorReading"] = "Reading the squad and the groups…",
        ["MentorCreate"] = "Create {0} groups in the game",
        ["MentorCreateNote"] = "Nothing changes in the game until the groups are created.",
        ["MentorCreating"] = "Creating the groups in the game…",
        ["MentorCreatedTitle"] = "Mentoring groups created",
        ["MentorCreatedSome"] = "{0} of the {1} groups went in as proposed",
        ["MentorCreatedOk"] = "created",
        ["MentorCreatedMissing"] = "did not go in as proposed",
        ["MentorCreatedNote"] = "They are in Training > Mentoring.",
        ["MentorPanelMarks"] = "Sets the group's tone",
        ["MentorPanelMentor"] = "Mentor",
        ["MentorPanelYoung"] = "Young player",
        ["MentorPanelYoungSub20"] = "Young player from another team",
        ["MentorPanelBack"] = "‹ Back to all groups",
        ["MentorArrivedSee"] = "See in Mentoring",
        ["MentorArrivedCreateOne"] = "Create the remaining group",
        ["MentorArrivedCreate"] = "Create the {0} remaining groups",
        ["MentorArrivedGroupOne"] = "The mentoring group that was waiting can be created.",
        ["MentorArrivedGroups"] = "The {0} mentoring groups that were waiting can be created.",
        ["MentorArrivedMore"] = "{0} and {1} more",
        ["MentorArrivedOne"] = "{0} is now in the first team.",
        ["MentorArrived"] = "{0} are now in the first team.",
        ["MentorCreatedMovedNote"] = "The young players join the first team when the day goes on. Then open Mentoring and create the remaining groups.",
        ["MentorMoveFailed"] = "The young players could not be moved up to the first team. In the game, use Move To on each one's squad.",
        ["MentorMoveFailedTitle"] = "The young players did not move up",
        ["MentorMovedTitle"] = "Young players on their way to the first team",
        ["MentorCreatedNotMoved"] = "not created",
        ["MentorCreateMovingNoteOne"] = "1 young player moves up to the first team. His group waits until a day has passed.",
        ["MentorCreateMovingNote"] = "{0} young players move up to the first team. Their groups wait until a day has passed.",
        ["MentorMoveOnlyOne"] = "Move 1 young player up to the first team",
        ["MentorMoveOnly"] = "Move {0} young players up to the first team",
        ["MentorNotesMore"] = "and {0} more",
        ["MentorLeftTakenShort"] = "his young players went to other mentors",
        ["MentorLeftNoDataShort"] = "hidden values not read",
        ["MentorLeftAgeShort"] = "outside the mentoring ages",
        ["MentorLeftNoMentorLeftShort"] = "no mentor left for him",
        ["MentorLeftNoFitShort"] = "would put a young player at risk",
        ["MentorLeftHierarchyShort"] = "too little influence in the squad",
        ["MentorLeftNegativeLabelShort"] = "negative personality",
        ["MentorCreatedSomeOne"] = "1 of the {0} groups went in as proposed",
        ["MentorNowSomeHarmOne"] = "1 of the {0} groups has a young player who may get worse",
        ["MentorNowNoHarmOne"] = "No young player is at risk in this group",
        ["MentorNowAllHarmOne"] = "Today's group has a young player who may get worse",
        ["MentorProposalTitleOne"] = "1 group with {0} young players, none at risk",
        ["MentorCreateOne"] = "Create 1 group in the game",
        ["MentorNotesNowOne"] = "1 group in the game",
        ["MentorNotesRemovedOne"] = "Today's group leaves the game when the new ones are created.",
        ["MentorNotesMoveUpTitle"] = "Move up to the first team",
        ["MentorNotesLeftTitle"] = "Left out of the proposal",
        ["MentorCreatedWaiting"] = "{0} on the way to the first team",
        ["MentorWhyMoveUp"] = "Plays for the {0}. Creating the groups moves him up to the first team, and he joins this group once a day has passed.",
        ["MentorBadgeProposal"] = "The plugin's proposal, not in the game yet",
        ["MentorBadgeNow"] = "Groups in the game right now",
        ["MentorPanelSafe"] = "✓ No young player is at risk. The mentor is no less professional or determined than them, and no influential young player drags the other down. In the rest, each gains more than he loses."
    };

    /// <summary>
    /// The current translation. It is null only before the first call to Words. It stays empty when
    /// no file matches the language or reading the file failed. SessionByName compares this object
    /// by reference, so it is replaced only when the language changes.
    /// </summary>
    private static Dictionary<string, string>? shown;

    /// <summary>
    /// The language that `shown` was built for. It is null when the game's current language could
    /// not be read.
    /// </summary>
    private static string? shownLanguage;

    /// <summary>
    /// Returns the text for a key. The key itself comes back when neither the translation nor
    /// English has it, so a missing key shows on screen as its own name instead of throwing.
    /// Example: Of("Injured", 3) with no translation gives "3 injured", and Of("NoSuchKey") gives
    /// "NoSuchKey".
    /// </summary>
    public static string Of(string key, params object[] values)
    {
        // The translation wins over English key by key, so a partial translation mixes its own
        // lines with English ones.
        string text = Words().TryGetValue(key, out string? custom) ? custom!
            : English.TryGetValue(key, out string? shipped) ? shipped!
            : key;

        // With no values the text is returned untouched, so braces in it are not read as
        // placeholders. With values, placeholders are filled by position, and a text may use them
        // in any order. HarvestHelpWhat, for instance, puts {1} before {0}.
        return values.Length == 0 ? text : string.Format(text, values);
    }

    /// <summary>
    /// The shown name of a game session. It takes the first '|' alternative of the translated
    /// "Session.&lt;id&gt;" entry, or the catalog name when the id is known, or the number as text.
    /// For example, a translated entry "A|B" shows as "A", and an unknown id 901 shows as "901". No
    /// "Session." keys are in the English table, so the English names come from SessionCatalog.
    /// </summary>
    public static string Session(int id)
    {
        return Words().TryGetValue("Session." + id, out string? name) ? name.Split('|')[0]
            : SessionCatalog.Known(id) ? SessionCatalog.Get(id).Name : id.ToString();
    }

    /// Which game session a line is telling the assistant about, when the line says its
    /// name instead of its number.
    public static int? SessionByName(string name)
    {
        // Taken once, so the index is built from, and later compared with, the same dictionary
        // object.
        Dictionary<string, string> current = Words();

        // A reference check. Words returns the same object until the language changes and a new
        // dictionary is made, so the index is rebuilt exactly once per language. On the first call
        // sessionsNamedFrom is null and the index is always built, so sessionsByName is set by the
        // time it is read below.
        if (sessionsNamedFrom != current)
        {
            sessionsNamedFrom = current;
            // Case is ignored. Translated alternatives are stored through ScreenWeek.Plain, and
            // the name being looked up goes through ScreenWeek.Plain as well.
            sessionsByName = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

            // Collects every name with its session, duplicates included, so that
            // ScreenWeek.NamedTwice can see names shared by more than one session. The dictionary
            // keeps only the first of these.
            var named = new List<(string Choice, int Id)>();

            // The order of SessionCatalog.All decides which session keeps a name that several
            // sessions share, because the first TryAdd wins.
            foreach (Session s in SessionCatalog.All)
            {
                if (current.TryGetValue("Session." + s.Id, out string? choices))
                {
                    // Each '|' alternative of a translation is accepted as a name for the session,
                    // not only the first one that Session shows.
                    foreach (string choice in choices.Split('|'))
                    {
                        // TryAdd leaves an existing entry alone, so a later session with the same
                        // plain name does not replace the earlier one.
                        sessionsByName.TryAdd(ScreenWeek.Plain(choice), s.Id);
                        named.Add((choice, s.Id));
                    }
                }

                // The catalog name is added even when a translation exists, so a line that names
                // the session in English still resolves while the game runs in another language.
                sessionsByName.TryAdd(s.Name, s.Id);
                named.Add((s.Name, s.Id));
            }

            // Rebuilt together with the index. SessionByNameSure checks the plain name against
            // this set and gives no answer for a name in it.
            sessionsNamedTwice = ScreenWeek.NamedTwice(named);
        }

        // Returns null when no session goes by the name.
        return sessionsByName.TryGetValue(ScreenWeek.Plain(name), out int id) ? id : null;
    }

    /// The same, but with no answer for a name that more than one session goes by.
    public static int? SessionByNameSure(string name) =>
        SessionByName(name) is int id && !sessionsNamedTwice.Contains(ScreenWeek.Plain(name)) ? id : null;

    /// <summary>
    /// The dictionary that the name index was last built from. It is compared by reference with
    /// what Words returns.
    /// </summary>
    private static Dictionary<string, string>? sessionsNamedFrom;

    /// <summary>
    /// Plain session names, case ignored, mapped to session ids. It is set on the first call to
    /// SessionByName.
    /// </summary>
    private static Dictionary<string, int>? sessionsByName;

    /// <summary>
    /// Set by SessionByName. SessionByNameSure calls SessionByName before reading this set, because
    /// the &amp;&amp; evaluates left first, so the set exists by then.
    /// </summary>
    private static HashSet<string>? sessionsNamedTwice;

    /// <summary>
    /// The three slot labels in the current language. A new list is made on every call, so a
    /// language change shows up the next time it is asked for.
    /// </summary>
    public static IReadOnlyList<string> SlotLabels() =>
    [
        Of("Slot1"), Of("Slot2"), Of("Slot3")
    ];

    /// <summary>
    /// Twenty-four entries. The first twelve are "full|short" month names in the current language,
    /// for example "January|Jan" in English. The last twelve are always the English full names,
    /// read straight from the table whatever the language.
    /// </summary>
    public static IReadOnlyList<string> MonthNames() => Enumerable.Range(1, 12)
        .Select(month => Of("Month" + month) + "|" + Of("MonthShort" + month)).Concat(Enumerable.Range(1, 12).Select(month => English["Month" + month])).ToList();

    /// <summary>
    /// Returns the current translation dictionary, never null. It rebuilds only when the game's
    /// language differs from the one `shown` was made for.
    /// </summary>
    private static Dictionary<string, string> Words()
    {
        // Unity's frame counter, used to check the language no more than once a frame.
        int frame = UnityEngine.Time.frameCount;

        // The game's language is looked at no more than once a frame.
        if (shown != null && frame == wordsFrame)
        {
            // A language switch made during this frame shows up from the next frame on.
            return shown;
        }

        // Recorded before the language is read, so a failed read is not tried again within the
        // same frame.
        wordsFrame = frame;

        // Stays null when CurrentLanguage throws. FileFor then finds no file, and only English is
        // shown.
        string? language = null;

        // `CurrentLanguage` throws when the game has no current language yet.
        try
        {
            // The catch below is empty, so a failure here only leaves the language null.
            language = SI.Translation.TranslationManager.CurrentLanguage;
        }
        catch
        {
        }

        // Same language as before, including null twice in a row: the existing object is kept.
        // This keeps its identity, so SessionByName does not rebuild its index.
        if (shown != null && language == shownLanguage)
        {
            // Returns the dictionary already built for this language.
            return shown;
        }

        // Set before loading, so a file that fails to read is not retried every frame for the same
        // language. The player stays with English until the language changes.
        shownLanguage = language;

        // A fresh object, not a cleared one, so SessionByName can tell by reference that the texts
        // changed. It stays empty when the file is not found or the read fails.
        shown = new Dictionary<string, string>();

        // A translation this plugin cannot read leaves the player with English, and the log
        // says so.
        try
        {
            // Null when no embedded file claims the language.
            string? resource = FileFor(language);

            if (resource != null)
            {
                // Lines has already read the whole file into a list before this loop, so a read
                // error stops things before any entry is added. When a key appears twice, the
                // later line overwrites the earlier one.
                foreach ((string key, string value) in Lines(resource))
                {
                    // Keys are stored exactly as written after trimming, so lookups by Of are
                    // case-sensitive.
                    shown[key] = value;
                }
            }

            // Runs once per language change, because same-language calls return earlier.
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] game language \"{language}\": texts {resource ?? "English"}");
        }
        catch (System.Exception exception)
        {
            // Only the exception's type and message are logged, and `shown` stays empty, so
            // English is used.
            TrainingAssistantPlugin.Logger.LogWarning($"[Training] texts: {exception.GetType().Name}: {exception.Message}");
        }

        return shown;
    }

    /// <summary>
    /// Finds the embedded translation for a language name. It compares names only after Letters has
    /// lowercased them and dropped everything but letters and digits. It reads the GameLanguages
    /// line of every translation on each call, which happens only when the language changes.
    /// </summary>
    private static string? FileFor(string? language)
    {
        // For example, "English (UK)" becomes "englishuk".
        string name = Letters(language);

        // A null or empty language, or one with no letters or digits, gets no file and therefore
        // English only.
        if (name.Length == 0)
        {
            // No file to load for this language.
            return null;
        }

        // Maps each declared spelling, in its Letters form, to its resource. When two files
        // declare the same spelling, the one enumerated later replaces the earlier through the
        // indexer.
        var spellings = new Dictionary<string, string>();

        // Each translation's GameLanguages line is read from its own resource stream.
        foreach (string resource in Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(r => r.StartsWith(ResourcePrefix, System.StringComparison.Ordinal)))
        {
            // Spellings are separated by commas. A file without a GameLanguages line gives "",
            // which splits into one empty spelling. That spelling is skipped, so such a file is
            // never chosen.
            foreach (string spelling in GameLanguagesOf(resource).Split(','))
            {
                // Drops spellings with no letters or digits, such as those left by a trailing
                // comma.
                if (Letters(spelling).Length > 0)
                {
                    // The key is the spelling in its Letters form, so spaces, case and punctuation
                    // do not matter when matching.
                    spellings[Letters(spelling)] = resource;
                }
            }
        }

        // An exact match after normalising comes first. For example, a game language "Portuguese
        // (Brazil)" and a declared "Portuguese Brazil" both become "portuguesebrazil". Without
        // one, a declared "Portuguese" would still match by prefix below.
        if (spellings.TryGetValue(name, out string? exact))
        {
            // The exact match found above.
            return exact;
        }

        // The game's own name for a language can be longer than the one the file asks
        // for. Trying names longest first keeps a shorter name from taking the file meant
        // for a longer one.
        return spellings.Where(pair => name.StartsWith(pair.Key, System.StringComparison.Ordinal)).OrderByDescending(pair => pair.Key.Length).Select(pair => pair.Value).FirstOrDefault();
    }

    /// Everything after `GameLanguages =` on the translation's first such line, unparsed,
    /// or "" when the line is not there.
    private static string GameLanguagesOf(string resource)
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        // The name comes from GetManifestResourceNames in FileFor, so the stream exists for it.
        using var reader = new StreamReader(stream!);

        // Reads line by line and stops at the first matching line, so only the first such line
        // counts.
        for (string? line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            // Ordinal and case-sensitive, and only at the very start of the line. Any line that
            // begins with these letters counts, whatever follows them.
            if (line.StartsWith(GameLanguagesKey, System.StringComparison.Ordinal))
            {
                // One past the first '='. With no '=' on the line this is 0, and the whole line
                // comes back.
                int equals = line.IndexOf('=') + 1;
                // Only the outer whitespace is trimmed here. Spaces inside each spelling are
                // removed later by Letters.
                return line.Substring(equals, line.Length - equals).Trim();
            }
        }

        // Without the line, FileFor finds no usable spelling, so the file is never picked.
        return "";
    }

    /// <summary>
    /// Example: "English (UK)" gives "englishuk", and null gives "". char.IsLetterOrDigit also
    /// keeps accented letters.
    /// </summary>
    private static string Letters(string? text) => new string((text ?? "").ToLowerInvariant()
        .Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Parses a translation into key and value pairs. It reads eagerly into a list rather than
    /// yielding, so the stream is closed and any read error is thrown before the caller uses a
    /// single pair.
    /// </summary>
    private static IEnumerable<(string Key, string Value)> Lines(string resource)
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        using var reader = new StreamReader(stream!);

        // Filled completely before it is returned, so Words never works with half a file.
        var lines = new List<(string, string)>();

        // Reads to the end of the file, keeping every matching line in file order.
        for (string? line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            // The first '=' splits key from value, so a value may contain further '=' signs.
            int equals = line.IndexOf('=');

            // Lines without '=' (-1) and lines that start with '=' (empty key) are skipped. A '#'
            // counts as a comment only in the first column.
            if (equals > 0 && !line.StartsWith('#'))
            {
                // Key and value are both trimmed, and a written backslash followed by n becomes a
                // real line break. For example, "Ok = Okay" gives ("Ok", "Okay").
                lines.Add((line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim().Replace("\\n", "\n")));
            }
        }

        // Returns the pairs in file order. A key written twice appears twice here, and Words keeps
        // the later one.
        return lines;
    }

    /// <summary>
    /// -1 matches no real frame, so the first call to Words always reads the language.
    /// </summary>
    private static int wordsFrame = -1;
}
