/*
 * Maps tactic data onto the fixed pitch that TacticCard draws: position bit masks to player spots,
 * line codes to x positions and label keys, and instruction codes to text keys. Everything is a
 * pure lookup on constants, with a fallback value for codes that are not listed. x runs along the
 * pitch from the keeper's end and y runs across it.
 */
using System.Collections.Generic;
using System.Linq;

namespace TrainingAssistant;

// The formation pitch itself: where each player's place sits on it, where the two lines the
// instructions set are drawn, and the keys of their labels and of the instruction tags. No engine
// types: the coordinates only.
internal static class TacticSketch
{
    // The design size the coordinates below are given in.
    public const float Width = 336f;
    /// <summary>
    /// 138 is the outline's 126 plus a 6 margin on each side, just as 336 is 324 plus 12; Middle is
    /// half of 138.
    /// </summary>
    public const float Height = 138f;

    // The place codes of a tactic's positions, and the two side flags that can go with them.
    const long Goalkeeper = 0x1;
    const long DefenderRight = 0x4;
    const long DefenderLeft = 0x8;
    const long DefenderCentre = 0x10;
    const long WingBackRight = 0x20;
    const long WingBackLeft = 0x40;
    const long DefensiveMidfielderCentre = 0x80;
    const long MidfielderRight = 0x100;
    const long MidfielderLeft = 0x200;
    const long MidfielderCentre = 0x400;
    const long AttackingMidfielderRight = 0x800;
    const long AttackingMidfielderLeft = 0x1000;
    const long AttackingMidfielderCentre = 0x2000;
    const long AttackerCentre = 0x4000;
    const long AttackerRight = 0x8000;
    const long AttackerLeft = 0x10000;
    /// <summary>
    /// The side flags lie above every place bit, so clearing them leaves the place intact:
    /// DefenderCentre with LeftSided, 0x100010, becomes 0x10.
    /// </summary>
    const long LeftSided = 0x10_0000;
    const long RightSided = 0x20_0000;

    // The middle of the pitch across.
    const float Middle = 69f;

    // The instruction codes the two line labels read.
    const long LineOfEngagementHigh = 2033537859;
    const long LineOfEngagementMid = 1196979288;
    const long LineOfEngagementLow = 927550517;
    const long DefensiveLineMuchHigher = 1735747406;
    const long DefensiveLineHigher = 1329018200;
    const long DefensiveLineStandard = 894978671;
    const long DefensiveLineDeeper = 807423041;
    const long DefensiveLineMuchDeeper = 2003456321;

    // A position's place without its side flags.
    public static long PlaceOf(long mask) => mask & ~(RightSided | LeftSided);

    /// <summary>
    /// A keeper that carries a side flag still counts as a keeper, because the flags are stripped
    /// first.
    /// </summary>
    public static bool IsKeeper(long mask) => PlaceOf(mask) == Goalkeeper;

    // Where a position sits on the pitch. Central places are moved off the middle to the side
    // their flag names.
    public static (float X, float Y) Spot(long mask)
    {
        // LeftSided is tested first, so a mask with both flags goes left. A central defender sits
        // at (84, 55) with LeftSided, at (84, 83) with RightSided, and at (84, 69) with neither.
        float Side(float distance) => (mask & LeftSided) != 0 ? Middle - distance
            : (mask & RightSided) != 0 ? Middle + distance : Middle;

        // The switch compares the whole stripped mask, so a mask with two place bits or none
        // matches no case and falls to the centre spot (168, 69).
        switch (PlaceOf(mask))
        {
            case Goalkeeper: return (20, Middle);
            case DefenderCentre: return (84, Side(14));
            case DefenderRight: return (84, 112);
            case DefenderLeft: return (84, 26);
            case WingBackLeft: return (104, 26);
            case WingBackRight: return (104, 112);
            case DefensiveMidfielderCentre: return (132, Side(23));
            case MidfielderCentre: return (182, Side(23));
            case MidfielderLeft: return (182, 26);
            case MidfielderRight: return (182, 112);
            case AttackingMidfielderCentre: return (238, Side(34));
            case AttackingMidfielderLeft: return (238, 26);
            case AttackingMidfielderRight: return (238, 112);
            case AttackerCentre: return (296, Side(20));
            case AttackerLeft: return (296, 34);
            case AttackerRight: return (296, 104);
            default: return (168, Middle);
        }
    }

    // Position of the dashed line of engagement.
    public static float LineOfEngagementX(long code) => code switch
    {
        LineOfEngagementLow => 150,
        LineOfEngagementMid => 188,
        _ => 222,
    };

    // Position of the grey dashed defensive line.
    public static float DefensiveLineX(long code) => code switch
    {
        DefensiveLineMuchHigher => 124,
        DefensiveLineHigher => 108,
        DefensiveLineDeeper => 76,
        DefensiveLineMuchDeeper => 60,
        _ => 92,
    };

    /// <summary>
    /// Codes not listed return null, and the card then draws the line without a label. The x lookup
    /// above places such codes, like High, at 222.
    /// </summary>
    public static string? LineOfEngagementKey(long code) => code switch
    {
        LineOfEngagementHigh => "LineHigh",
        LineOfEngagementMid => "LineMid",
        LineOfEngagementLow => "LineLow",
        _ => null,
    };

    /// <summary>
    /// Standard has its own label key here, although its x of 92 is the same fallback that unknown
    /// codes get.
    /// </summary>
    public static string? DefensiveLineKey(long code) => code switch
    {
        DefensiveLineMuchHigher => "DefenceMuchHigher",
        DefensiveLineHigher => "DefenceHigher",
        DefensiveLineDeeper => "DefenceDeeper",
        DefensiveLineMuchDeeper => "DefenceMuchDeeper",
        DefensiveLineStandard => "DefenceStandard",
        _ => null,
    };

    // The text keys of the instructions among the given codes, in the order they are given.
    public static IReadOnlyList<string> InstructionKeys(IEnumerable<long> codes) =>
        codes.Where(InstructionNames.ContainsKey).Select(code => "Instruction." + InstructionNames[code]).ToList();

    // The tactic card's instruction tags.
    static readonly Dictionary<long, string> InstructionNames = new()
    {
        [1985571685] = "PassingMuchShorter",
        [1146434657] = "PassingShorter",
        [2019653698] = "PassingDirect",
        [1867543624] = "PassingMuchDirect",
        [1365857100] = "PlayThroughPress",
        [1702379875] = "BypassPress",
        [1716541542] = "MuchNarrower",
        [1111652208] = "Narrower",
        [1244744824] = "Wider",
        [1347573861] = "MuchWider",
        [1870092139] = "TrapInside",
        [1381658469] = "TrapOutside",
    };
}
