// Stand-in for the game: SemiFunc answers the state that the host program sets, ExtractionPoint
// asks whether its Halloween parts show, and the other tracked types are empty.
using System.Runtime.CompilerServices;

public static class SemiFunc
{
    public static bool masterClientOrSingleplayer = true, multiplayer, runIsLevel, halloween;

    public static bool IsMasterClientOrSingleplayer() => masterClientOrSingleplayer;
    public static bool IsMultiplayer() => multiplayer;
    public static bool RunIsLevel() => runIsLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GameEventIsHalloween() => halloween;
}

public class ExtractionPoint
{
    public bool halloweenPartsShown;

    public void Start() => halloweenPartsShown = SemiFunc.GameEventIsHalloween();
}

public class ExtractionHalloweenAudio { }
public class ExtractionHalloweenBeams { }
public class ExtractionHalloweenContact { }
public class ExtractionHalloweenPillars { }
public class ExtractionHalloweenPumpkin { }
public class ExtractionHalloweenReward { }
public class ExtractionHalloweenTower { }
public class ValuableObject { }
public class PhysGrabObject { }
