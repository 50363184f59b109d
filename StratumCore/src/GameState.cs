/*
 * Enumerates three game phases: idle, processing a move, game over.
 */
namespace Stratum.Core;

public enum GameState
{
    Idle,
    Processing,
    GameOver
}
