using System.Windows;
using System.Windows.Media;

namespace MediaExplorer.Services;

/// <summary>
/// A region to light up for a place, with an optional point to place its label.
/// </summary>
internal sealed record MapRegion(string Name, StreamGeometry Shape, Point? Label);

internal sealed record MapCity(string Name, double Longitude, double Latitude, int Rank);
