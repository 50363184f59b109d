namespace Stratum.Core;

public enum AbilityType
{
    /// <summary>
    /// Each ability's target mode comes from GameConfig.AbilityTargets.
    /// </summary>
    Dynamite,     // 다이너마이트
    Drill,        // 드릴
    Fracking,     // 프래킹
    Tremor,       // 진동
    LuckyStrike,  // 횡재
    Earthquake,   // 지진
    Metamorphism  // 변성
}
