// Stand-in for AutoCAD's .NET API (Geometry, Colors), written for this project; not AutoCAD's code.
using System;

namespace Autodesk.AutoCAD.Geometry {
  public struct Point3d {
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public double DistanceTo(Point3d p) =>
      Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y) + (p.Z - Z) * (p.Z - Z));
  }

  public struct Vector3d {
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);
  }
}

namespace Autodesk.AutoCAD.Colors {
  public enum ColorMethod { ByAci }

  public sealed class Color {
    private Color(short index) { ColorIndex = index; }
    public short ColorIndex { get; }
    public static Color FromColorIndex(ColorMethod method, short index) => new Color(index);
  }
}
