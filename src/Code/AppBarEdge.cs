/*
 * Enumerates the four screen edges, with -1 for an unknown edge.
 */
using System.Windows;

namespace SolvoNo
{
    public enum AppBarEdge
    {
        Unknown = -1,
        Left,
        Top,
        Right,
        Bottom
    }
}
