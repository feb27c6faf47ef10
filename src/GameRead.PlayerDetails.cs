/*
 * Reads mentoring groups, player training details and squad context from the game's data model,
 * always through asynchronous GameData requests whose results arrive in callbacks rather than as
 * return values. Group reads are chained: first the team's group list, then fields of every group,
 * then fields of every player found, with each callback starting the next request. Answers come
 * back in the same order as the requested (value, field) pairs, so results are found by position.
 * Record fields without a name are looked up by numeric id through FieldById.
 */
using SI.Core;
using SI.Interop;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrainingAssistant;

static partial class GameRead
{
    /// <summary>
    /// Passes the set of person numbers found in every group's PlayersAvailableForMentoring and
    /// Players lists, or null when the team has no group list or an empty one.
    /// </summary>
    private static void MentoringEligible(TeamFacts team, Action<HashSet<long>> done)
    {
        GameData.AskAll(
            [(team.Reference, "MentoringGroups")],
            read =>
            {
                Il2CppSystem.Collections.Generic.List<TypedValue> list = GameData.AsList(read[0]);
                if (list == null || list.Count == 0)
                {
                    done(null);
                    return;
                }

                // Two requests are made per group, but every answer goes into one set, so their
                // order and any duplicates between groups do not matter here.
                GameData.AskAll(
                    [.. Enumerable.Range(0, list.Count).Select(i => TypedValue.CreateCopyFrom(list[i]))
                        .SelectMany(group => new[] { (group, "PlayersAvailableForMentoring"), (group, "Players") })],
                    values =>
                    {
                        HashSet<long> eligible = [];
                        foreach (TypedValue field in values)
                        {
                            Il2CppSystem.Collections.Generic.List<TypedValue> ids = GameData.AsList(field);
                            for (int i = 0; ids != null && i < ids.Count; i++)
                            {
                                eligible.Add(PersonNumber(TypedValue.CreateCopyFrom(ids[i])));
                            }
                        }

                        // Zero is removed so it is never reported as an eligible person number.
                        eligible.Remove(0);
                        done(eligible);
                    },
                    2f);
            },
            2f);
    }

    /// <summary>
    /// The first positive result wins: the first attribute field, then the second, then the value
    /// read directly. For example, 0 from the first field and 14 from the second gives 14. When
    /// neither field is positive, whatever Whole(value) returns is used.
    /// </summary>
    private static int Attribute(TypedValue value) =>
        Whole(FieldById(value, AttributeValueField)) is > 0 and var full ? full :
        Whole(FieldById(value, AttributeFallbackField)) is > 0 and var fallback ? fallback :
        Whole(value);

    /// <summary>
    /// The `of` delegate looks up a named field of this person. The id prefers UniqueId and falls
    /// back to a reference field, then to 0. A missing hierarchy category becomes -1, which
    /// ToCandidate treats as a signal to use the hierarchy word instead.
    /// </summary>
    private static MentoringPlayer ToMentoringPlayer(TypedValue person, bool youth, Func<string, TypedValue> of)
    {
        long id = GameData.Number(of("UniqueId"))
            ?? ReferenceField(person, PersonIdField) ?? 0;
        string name = Text(of("Name"));
        int age = Whole(of("Age"));
        string bestWord = Text(of("BestPositionShortString"));
        long bestCategory = GameData.Number(of("coachbestposition")) ?? 0;
        string personality = Text(of("Personality"));
        int determination = Attribute(of("AttributeDetermination"));
        int leadership = Attribute(of("AttributeLeadership"));
        int potential = Whole(of("PerceivedPotentialAbility"));
        long hierarchyCategory = GameData.Number(of("HierarchyInfluenceCategory")) ?? -1;
        string hierarchyWord = Text(of("HierarchyInfluenceCategoryString"));
        return new(person, id, name, age, youth, bestWord, bestCategory, personality,
            determination, leadership, potential, hierarchyCategory, hierarchyWord);
    }

    /// <summary>
    /// Always calls done, passing an empty list when the team has no groups. Answers for the group
    /// fields are laid out GroupAsks.Length per group, and the code treats slots 0 to 2 as player
    /// rows and slot 3 as the group name, so GroupAsks must keep that order. With a length of L,
    /// group 2's second player is at 2*L+1.
    /// </summary>
    public static void MentoringGroups(TeamFacts team, Action<IReadOnlyList<MentoringGroupFacts>> done)
    {
        GameData.AskAll(
            [(team.Reference, "MentoringGroups")],
            list =>
            {
                Il2CppSystem.Collections.Generic.List<TypedValue> items = GameData.AsList(list[0]);
                if (items == null || items.Count == 0)
                {
                    TrainingAssistantPlugin.Logger.LogInfo(
                        $"[Training] mentoring groups {team.Name}: {(items == null ? "no list" : "none")}");
                    done([]);
                    return;
                }

                List<TypedValue> groups = [.. Enumerable.Range(0, items.Count)
                        .Select(i => TypedValue.CreateCopyFrom(items[i]))];
                GameData.AskAll(
                    [.. groups.SelectMany(g => GroupAsks.Select(f => (g, f)))],
                    values =>
                    {
                        // Each player row keeps the index of its group. Null rows are skipped, so
                        // a position in this list does not match a slot number.
                        List<(int Group, TypedValue Row)> players = [];
                        for (int group = 0; group < groups.Count; group++)
                        {
                            for (int slot = 0; slot < 3; slot++)
                            {
                                TypedValue row = values[group * GroupAsks.Length + slot];
                                if (row != null)
                                {
                                    players.Add((group, row));
                                }
                            }
                        }

                        // Name and UniqueId are requested for each player in turn, so player i's
                        // name is at 2*i and its id is at 2*i+1.
                        GameData.AskAll(
                            [.. players.SelectMany(p => new[] { (p.Row, "Name"), (p.Row, "UniqueId") })],
                            named =>
                            {
                                List<MentoringGroupFacts> picked = [];
                                for (int group = 0; group < groups.Count; group++)
                                {
                                    // The index i is the player's position in the full players
                                    // list. It is needed to reach that player's answers in named.
                                    var mine = players.Select((p, i) => (p, i))
                                        .Where(x => x.p.Group == group).ToList();
                                    // A player whose name reads empty, or whose id does not read
                                    // as a number, is dropped from both lists, so PlayerNames and
                                    // PlayerIds keep lining up.
                                    var kept = mine.Select(x => (Name: Text(named[2 * x.i]), Id: GameData.Number(named[2 * x.i + 1])))
                                        .Where(p => p.Name.Length > 0 && p.Id is not null).ToList();
                                    picked.Add(new MentoringGroupFacts(
                                        Name: Text(values[group * GroupAsks.Length + 3]),
                                        PlayerNames: [.. kept.Select(p => p.Name)],
                                        PlayerIds: [.. kept.Select(p => p.Id!.Value)]));
                                }

                                TrainingAssistantPlugin.Logger.LogInfo(
                                    $"[Training] mentoring groups {team.Name}: {picked.Count}");
                                done(picked);
                            },
                            2f);
                    },
                    2f);
            },
            2f);
    }

    /// <summary>
    /// Game values are merged with the remembered values in memory, which may be null or may not
    /// contain this player. For determination, the player's own value is used if positive, then the
    /// remembered value, then 0. For potential, a positive remembered Cp is used before the
    /// player's Potential. Youth players get hierarchy 0 and the team's short name. The fourth
    /// argument is true only for a youth player when mayJoin is false.
    /// </summary>
    private static MentoringCandidate ToCandidate(MentoringPlayer player,
        IReadOnlyDictionary<long, PersonValues> memory, TeamFacts team, bool mayJoin)
    {
        PersonValues value = null;
        if (memory != null)
        {
            // If the player is missing, TryGetValue leaves value null, and the later ?. reads fall
            // back.
            memory.TryGetValue(player.Person, out value);
        }

        string youthTeam = player.Youth ? team.ShortName : "";
        int hier = player.Youth ? 0 :
            player.HierarchyCategory >= 0 ? MentoringRules.HierarchyOfCategory(player.HierarchyCategory)
            : MentoringRules.HierarchyOf(player.HierarchyWord);
        return new(player.Person, player.Name, player.Age, player.Youth && !mayJoin,
            MentoringRules.SectorOf(player.BestPosition), player.Label,
            MentoringRules.TierOf(player.Label), hier,
            player.Determination > 0 ? player.Determination : value?.Determination ?? 0,
            value?.Personality,
            value?.Cp > 0 ? value.Cp : player.Potential,
            false,
            player.Youth ? youthTeam : player.HierarchyWord,
            player.Position, youthTeam);
    }

    /// <summary>
    /// Every key is built from the prefix s, for example s + ".person.Age". Attribute keys add the
    /// list name and row index, so prefix "p", list "L" and row 0 give
    /// "p.L0.AttributeTypeInfo.Name".
    /// </summary>
    private static PlayerFacts ToPlayer(string s, TypedValue person, Dictionary<string, TypedValue> values,
        Dictionary<string, TypedValue> lists, Dictionary<string, TypedValue> attributeValues)
    {
        TypedValue Of(string field) => Get(values, s + ".person." + field);
        string Words(string field) => ScreenWeek.ReadableName(Of(field)?.AsString()) ?? "";
        List<RoleAttribute> attributes = [];
        foreach (string list in AttributeLists)
        {
            Il2CppSystem.Collections.Generic.List<TypedValue> rows = GameData.AsList(Get(lists, s + ".person." + list));
            for (int i = 0; rows != null && i < rows.Count; i++)
            {
                string name = Get(attributeValues, $"{s}.{list}{i}.AttributeTypeInfo.Name")?.AsString();
                // Attribute names are deduplicated across all lists, so the first row read for a
                // name wins and later rows with that name are ignored.
                if (name != null && name.Length > 0 && !attributes.Any(a => a.Name == name))
                {
                    attributes.Add(new(name, Whole(Get(attributeValues,
                        $"{s}.{list}{i}.AttributeValues.PropertyValue")),
                        Whole(Get(attributeValues,
                            $"{s}.{list}{i}.AttributeTypeInfo.AttributeHighlightCategory"))));
                }
            }
        }

        TypedValue happiness = Of("HappinessTraining");
        // The readable names of the intensity rows are passed to RecommendedIntensity. The first
        // of them becomes AutomaticIntensity, which is null when the list is empty.
        var intensityRows = Rows(Of("PlayerTraining.IndividualTrainingIntensityList"));
        List<string> offered = [.. intensityRows.Select(RowName)];
        string shown = Words("PlayerTraining.TrainingIntensityOrRest.IndividualTrainingIntensityRow.DisplayValue");
        return new(
            Reference: person,
            Person: ReferenceField(person, PersonIdField) ?? 0,
            Name: Words("Name"),
            Age: Whole(Of("Age")),
            Positions: Words("PositionCombinedString"),
            Condition: Whole(Of("Condition")),
            Sharpness: Whole(Of("Sharpness")),
            Happiness: ScreenWeek.ReadableName(FieldByName(happiness, "Description")) ?? "",
            HappyReason: FirstReason(FieldById(happiness, HappyField)),
            Complaint: FirstReason(FieldById(happiness, ComplaintField)),
            Workload: Words("PlayerTraining.Workload"),
            Rating: GameData.Decimal(Of("PlayerTraining.TrainingRating")),
            Focus: Words("PlayerTraining.AdditionalFocus.IndividualTrainingType.Name"),
            CanFocus: GameData.IsTrue(Of("PlayerTraining.AdditionalFocus.CanEdit")),
            RoleIn: Words("PlayerTraining.TrainingPosition.NewPositionAndRoleRow.DisplayValue"),
            Suitability: Words("PlayerTraining.TrainingPosition.NewPositionSuitabilityString"),
            CanRole: GameData.IsTrue(Of("PlayerTraining.TrainingPosition.CanEdit")),
            RoleOut: Words("PlayerTraining.OOPTraining.IndividualOOPTrainingRole.Name"),
            Intensity: shown,
            CanIntensity: GameData.IsTrue(Of("PlayerTraining.TrainingIntensityOrRest.CanEdit")),
            IntensityWanted: IndividualRules.RecommendedIntensity(shown, offered,
                GameData.Number(Of("PlayerTraining.TrainingIntensityOrRest.IntensityRecommendation")) ?? 0),
            BestPosition: GameData.Number(Of("coachbestposition")) ?? 0,
            Attributes: [.. attributes],
            Focuses: [.. FocusChoices(Of("PlayerTraining.IndividualTrainingAdditionalFocusList"))],
            AutomaticIntensity: offered.FirstOrDefault());
    }

    /// <summary>
    /// Returns the value field of the first row whose readable name equals name exactly, or null
    /// when no row matches.
    /// </summary>
    public static TypedValue RowNamed(TypedValue list, string name) =>
        Rows(list).Where(row => RowName(row) == name).Select(row => FieldById(row, RowValueField)).FirstOrDefault();

    /// <summary>
    /// Only rows without sub-rows are considered. GameData.Number returns a nullable value, so a
    /// line with no readable id is never equal to 0 and is skipped.
    /// </summary>
    public static TypedValue PositionOnlyLine(TypedValue list) =>
        Rows(list).Where(row => FieldById(row, SubRowsField) == null)
            .Select(row => FieldById(row, RowValueField))
            .FirstOrDefault(line => line != null && GameData.Number(FieldById(line, RowIdField)) == 0);

    /// <summary>
    /// Matches a row with no sub-rows whose name field is present and contains only dashes and
    /// spaces, or is empty. Unlike RowNamed, this returns the row itself and not its value field.
    /// </summary>
    public static TypedValue NoRoleOutLine(TypedValue list) =>
        Rows(list).FirstOrDefault(row =>
            FieldById(row, SubRowsField) == null
            && (FieldById(row, RowNameField)?.AsString() ?? "")
                .Trim('-', ' ').Length == 0
            && FieldById(row, RowNameField) != null);

    /// <summary>
    /// Yields a copy of each item lazily, one per iteration. Nothing is yielded when the value is
    /// not a list.
    /// </summary>
    public static IEnumerable<TypedValue> Rows(TypedValue list)
    {
        var items = GameData.AsList(list);
        for (int i = 0; items != null && i < items.Count; i++) yield return TypedValue.CreateCopyFrom(items[i]);
    }

    /// <summary>
    /// Reads the name from inside the row's value field. Returns "" when either field is missing.
    /// </summary>
    private static string RowName(TypedValue row) =>
        ScreenWeek.ReadableName(FieldById(FieldById(row, RowValueField), RowNameField)?.AsString()) ?? "";

    /// <summary>
    /// The attribute field holds comma-separated names, which are trimmed, and empty pieces are
    /// dropped. For example, "A, B,," gives A and B. A choice is dropped when it has no attributes
    /// left.
    /// </summary>
    private static List<FocusChoice> FocusChoices(TypedValue list)
    {
        return [.. Rows(list).Select(row =>
        {
            return new FocusChoice(RowName(row),
                [.. (FieldById(row, FocusAttributesField)?.AsString() ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]);
        }).Where(choice => choice.Attributes.Count > 0)];
    }

    /// <summary>
    /// Returns the readable name of the first role that is a record with its chosen flag set.
    /// Returns null when there is no such role.
    /// </summary>
    private static string ChosenRole(TypedValue list)
    {
        foreach (TypedValue row in Rows(list))
        {
            TypedValue role = FieldById(FieldById(row, RowValueField), RowNameField);
            if (GameData.AsRecord(role) != null && GameData.IsTrue(FieldById(role, RoleChosenField)))
            {
                return ScreenWeek.ReadableName(FieldById(role, RoleNameField)?.AsString());
            }
        }

        return null;
    }

    /// <summary>
    /// Only the first row's text is passed on, and it is null when the list is empty.
    /// </summary>
    private static string FirstReason(TypedValue list) =>
        IndividualRules.ReasonOrNothing(Rows(list).Select(row => row?.AsString()).FirstOrDefault());

    private static string FieldByName(TypedValue value, string name) =>
        GameData.Field(GameData.AsRecord(value), name)?.AsString();

    /// <summary>
    /// Scans the record's entries in order and returns the value of the first key equal to id.
    /// Returns null when the value is not a record or has no such key.
    /// </summary>
    public static TypedValue FieldById(TypedValue value, uint id)
    {
        Record record = GameData.AsRecord(value);
        if (record == null)
        {
            return null;
        }

        foreach (Il2CppSystem.Collections.Generic.KeyValuePair<uint, TypedValue> pair in record)
        {
            if (pair.Key == id)
            {
                return pair.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads all four paths in one request. done receives null if the session guid, club, human
    /// or coach reads as 0, or if the team list is empty.
    /// </summary>
    public static void SquadContext(Action<SquadMover.Context> done) =>
        ReadAll([HumanPath, "Human.Club", TeamsPath, HumanPath + ".Team.AssistantManagerOrBestCoach"],
        values =>
        {
            TypedValue human = Get(values, HumanPath);
            InteropReference reference = human != null && !human.IsNull
                ? human.Get()?.TryCast<InteropReference>() : null;
            int guid = 0;
            // Every entry of the reference's id list is checked. If the id appears more than once,
            // the last match sets guid.
            for (int i = 0; reference?.m_id != null && i < reference.m_id.Count; i++)
            {
                if (reference.m_id[i].ID == 1198877028u)
                {
                    guid = reference.m_id[i].Value;
                }
            }

            List<long> order = [];
            Il2CppSystem.Collections.Generic.List<TypedValue> teams = GameData.AsList(Get(values, TeamsPath));
            for (int i = 0; teams != null && i < teams.Count; i++)
            {
                order.Add(PersonNumber(TypedValue.CreateCopyFrom(teams[i])));
            }

            // These numbers are returned together with the team order and the session guid. If any
            // one of them is zero, the whole context is dropped.
            long club = PersonNumber(Get(values, "Human.Club"));
            long humanNumber = PersonNumber(human);
            long assistant = PersonNumber(Get(values,
                HumanPath + ".Team.AssistantManagerOrBestCoach"));
            done(guid == 0 || club == 0 || humanNumber == 0 || assistant == 0 || order.Count == 0
                ? null : new(guid, humanNumber, club, order, assistant));
        });

    public static long NumberOf(TypedValue reference) => PersonNumber(reference);
}
