/*
 * Value type describing a view box by four doubles, PercX, PercY, PercWidth and PercHeight. The
 * constructor takes width before height.
 */
namespace CodeTrack.UC.Analyze
{
  public struct ViewboxInfo
  {   
    public double PercX { get; set; }
    public double PercY { get; set; }
    public double PercHeight { get; set; }
    public double PercWidth { get; set; }

    public ViewboxInfo(double percX, double percY, double percWidth, double percHeight)
      :this()
    {      
      PercX = percX;
      PercY = percY;
      PercHeight = percHeight;
      PercWidth = percWidth;
    }

    public static bool operator !=(ViewboxInfo a, ViewboxInfo b)
    {
      return !(a == b);
    }

    public static bool operator ==(ViewboxInfo a, ViewboxInfo b)
    {
      // Exact floating-point comparison of all four values, so results from different calculations
      // that look equal may still differ.
      return a.PercX == b.PercX
        && a.PercY == b.PercY
        && a.PercWidth == b.PercWidth
        && a.PercHeight == b.PercHeight;
    }
  }
}
