/*
 * Declares byte-sized enums for racing intent and corner phase, and the Alongside struct
 * describing a rival running beside the car.
 */
namespace BetterAI.Race;

/// <summary>
/// None is the zero value, so a default-initialized Intent means no intent.
/// </summary>
internal enum Intent : byte {
    None,
    Cover,
    AttackInside,
    AttackOutside,
    Tow,
    Pass,
    BreakTow,
    Opportunity,
}

internal enum CornerPhase : byte {
    Straight,
    Braking,
    Entry,
    Exit,
}

internal struct Alongside {
    public CarState Other;
    public int Side;
    public float SideGap;
    public float NoseAlong;
    public bool Inside;
}
