/*
 * A fixed table of the game's training sessions, looked up by integer id, with a check of which
 * side each session is offered to and a cap for each group. The ids fall into bands: tactical in
 * the single digits, preparation from 100, development from 200, physical from 300, extra from 400
 * and the match at 500. OfferedTo works only on these bands. For example, id 202 is neither at
 * most 200 nor at least 300, so it goes to the ternary. It is below 220, so it is offered to the
 * first team and not to an age group. Id 230 gives the reverse result.
 */
namespace TrainingAssistant;

// The game's training sessions: their ids, names, groups, effects and limits.
internal static class SessionCatalog
{
    // The development sessions that head their own lists.
    public const int IndividualDevelopment = 200, AttackingBallWork = 201, DefensiveBallWork = 202, PossessionBallWork = 203;

    // Where the attacking and defending development sessions begin.
    public const int AttackingBalanced = 220, DefendingBalanced = 224;

    /// <summary>
    /// Physical sessions begin at Rest. OfferedTo returns true for both sides for every id from
    /// here up, including the IM variants 305 to 307.
    /// </summary>
    public const int Rest = 300, Recovery = 301, LightConditioning = 302, Conditioning = 303, HeavyConditioning = 304;
    /// <summary>
    /// Community Outreach (401) has no constant of its own. Like these ids, it lies at or above
    /// Rest, so both sides are offered it.
    /// </summary>
    public const int TeamBonding = 400, Travel = 402, Match = 500;

    /// <summary>
    /// Returns the array in its declared order, grouped by band, so callers listing sessions get
    /// that order without sorting.
    /// </summary>
    public static IReadOnlyList<Session> All => sessions;
    /// <summary>
    /// The indexer throws KeyNotFoundException for an id not in the table. Call Known first when
    /// the id comes from game data.
    /// </summary>
    public static Session Get(int id) => byId[id];
    /// <summary>
    /// Needed because Get has no fallback for an unknown id.
    /// </summary>
    public static bool Known(int id) => byId.ContainsKey(id);
    // The development sessions after Individual Development belong to one side: an age group takes those from
    // Attacking - Balanced on, the first team those before it.
    public static bool OfferedTo(int id, bool ageGroup) =>
        id is <= IndividualDevelopment or >= Rest ? true
        : ageGroup ? id >= AttackingBalanced
        : id < AttackingBalanced;

    /// <summary>
    /// The discard arm gives 21 to every group not named, which covers Development and Physical.
    /// Adding a new group without an arm here gives it that same 21.
    /// </summary>
    public static int GroupLimit(SessionGroup group) => group switch
    {
        SessionGroup.Tactical => 16, SessionGroup.Preparation => 9, SessionGroup.Extra => 2, SessionGroup.Match => 7, _ => 21,
    };

    /// <summary>
    /// Each entry is an id, a name, a group, five signed values, one further count, and the
    /// Assignable flag. Only Rest, Rest (IM) and Travel set Assignable. The named constants appear
    /// as the ids of several entries, so changing a constant's value also changes that entry's id
    /// and the bands OfferedTo reads. Every id must be unique: ToDictionary below throws on a
    /// duplicate key, and because that runs during static initialisation, the whole class would
    /// fail to load.
    /// </summary>
    private static readonly Session[] sessions =
    [
        new(0, "Passing Style", SessionGroup.Tactical, -1, 0, -1, 1, 0, 8, false),
        new(1, "Build Up", SessionGroup.Tactical, -1, 0, -1, 1, 0, 8, false),
        new(2, "Chance Creation", SessionGroup.Tactical, -1, 0, -1, 1, 0, 8, false),
        new(3, "In Possession Shape", SessionGroup.Tactical, -1, 0, -1, 1, 0, 8, false),
        new(4, "Line of Engagement", SessionGroup.Tactical, -1, 0, -1, 1, 0, 8, false),
        new(5, "Pressing Intensity", SessionGroup.Tactical, -1, 0, -1, 1, 0, 8, false),
        new(6, "Pressing Trap", SessionGroup.Tactical, -1, 0, -1, 1, 0, 8, false),
        new(7, "Out Of Possession Shape", SessionGroup.Tactical, -1, 0, -1, 1, 0, 8, false),
        new(100, "Press Avoidance", SessionGroup.Preparation, -1, 0, -1, 2, 0, 1, false),
        new(101, "Ball Progression", SessionGroup.Preparation, -1, 0, -1, 2, 0, 1, false),
        new(102, "Final Third", SessionGroup.Preparation, -1, 0, -1, 2, 0, 1, false),
        new(103, "Defensive Block", SessionGroup.Preparation, -1, 0, -1, 2, 0, 1, false),
        new(104, "Defensive Positioning", SessionGroup.Preparation, -1, 0, -1, 2, 0, 1, false),
        new(105, "Defensive Engagement", SessionGroup.Preparation, -1, 0, -1, 2, 0, 1, false),
        new(106, "Corners", SessionGroup.Preparation, -1, 0, -1, 2, 0, 1, false),
        new(107, "Free Kicks", SessionGroup.Preparation, -1, 0, -1, 2, 0, 1, false),
        new(108, "Penalties", SessionGroup.Preparation, -1, 0, -1, 2, 0, 1, false),
        new(IndividualDevelopment, "Individual Development", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(AttackingBallWork, "Attacking Ball Work", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(DefensiveBallWork, "Defensive Ball Work", SessionGroup.Development, -1, -1, -1, 1, 1, 7, false), new(PossessionBallWork, "Possession Ball Work", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false),
        new(AttackingBalanced, "Attacking - Balanced", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(221, "Attacking - Patient", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(222, "Attacking - Direct", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(223, "Attacking - Wings", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false),
        new(DefendingBalanced, "Defending - Balanced", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(225, "Defending - Engaged", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(226, "Defending - Disengaged", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(227, "Defending - Wide", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false),
        new(228, "Theory - Attacking Shadow Play", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(229, "Theory - Defensive Shadow Play", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false),
        new(230, "Technical - Chance Creation", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(231, "Technical - Chance Conversion", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(232, "Technical - Ball Retention", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(233, "Technical - Ground Defence", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(234, "Technical - Aerial Defence", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false),
        new(235, "Transition - Restrict", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(236, "Transition - Press", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(237, "Transition - Progress", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false),
        new(238, "GK - Balanced", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(239, "GK - Shot Stopping", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(240, "GK - Handling", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(241, "GK - One On Ones", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(242, "GK - Distribution", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false),
        new(243, "Set Pieces - Delivery", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false), new(244, "Set Pieces - Penalties", SessionGroup.Development, -1, -1, -1, 0, 1, 7, false),
        new(Rest, "Rest", SessionGroup.Physical, 3, 1, 0, -3, 2, 21, Assignable: true),
        new(Recovery, "Recovery", SessionGroup.Physical, 1, 2, 1, -2, 1, 7, false),
        new(LightConditioning, "Light Conditioning", SessionGroup.Physical, -1, -1, -2, -1, -1, 7, false),
        new(Conditioning, "Conditioning", SessionGroup.Physical, -3, -2, -2, -1, -2, 7, false),
        new(HeavyConditioning, "Heavy Conditioning", SessionGroup.Physical, -3, -3, -2, -1, -3, 7, false),
        new(305, "Rest (IM)", SessionGroup.Physical, 0, 0, 0, 0, 0, 21, Assignable: true),
        new(306, "Recovery (IM)", SessionGroup.Physical, 0, 0, 0, 0, 0, 7, false),
        new(307, "Light Conditioning (IM)", SessionGroup.Physical, 0, 0, 0, 0, 0, 7, false),
        new(TeamBonding, "Team Bonding", SessionGroup.Extra, 1, 0, 0, -3, 3, 2, false), new(401, "Community Outreach", SessionGroup.Extra, 1, 0, 0, -3, 3, 2, false),
        new(Travel, "Travel", SessionGroup.Extra, 1, 0, 0, -3, 0, 21, Assignable: true),
        new(Match, "Match", SessionGroup.Match, 0, 0, 0, 0, 0, 7, false),
    ];

    /// <summary>
    /// Static field initialisers run in textual order, so sessions is already filled when this line
    /// runs. Moving this field above the array would pass null to ToDictionary.
    /// </summary>
    private static readonly Dictionary<int, Session> byId = sessions.ToDictionary(s => s.Id, s => s);
}
