using Clipper2Lib;

namespace KitFlow.TrueContour
{
    public sealed class ExtractedPart
    {
        public double OffsetX, OffsetY;
        public double MinX, MinY, MaxX, MaxY;
        /// <summary>
        /// Width and Height come from the bounds, so they stay in step with any change to Min or
        /// Max.
        /// </summary>
        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;
        public double Area;
        public int PointCount;
        /// <summary>
        /// Set when the outline could not be captured and the part's bounding box is used instead.
        /// </summary>
        public bool IsFallbackBox;
        // Per-part breakdown of how the outline was built: a line segment is a STRAIGHT
        // edge, a curve segment is a CURVED one.
        public int SegTotal;
        public int SegCurved;
        public int SegStraight;
        public object Shape = null;
        /// <summary>
        /// Outline loops in Clipper2 double-precision form, used for nesting.
        /// </summary>
        public PathsD Loops = new PathsD();
        public string Signature = "";
        public string Method = "";
    }
}
