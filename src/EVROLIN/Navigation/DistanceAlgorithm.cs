/*
 * Selects the grid distance metric: Manhattan or chessboard.
 */
namespace EVROLIN.Navigation
{
    public enum DistanceAlgorithm
    {
        ManhatanDistance,
        ChessBoardDistance,
    }
}
