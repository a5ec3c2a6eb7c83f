/*
 * Plain data types for a 2D nesting step: NestInput carries each part's outline loops,
 * NestPlacement records where one part landed, and NestResult gathers placements with per-sheet
 * totals.
 */
using System.Collections.Generic;
using Clipper2Lib;

namespace KitFlow.TrueContour
{
    public sealed class NestInput
    {
        public int Id;
        /// <summary>
        /// Starts empty rather than null, so readers can enumerate it without a check.
        /// </summary>
        public PathsD Loops = new PathsD();
        public string Group = "";
    }

    public sealed class NestPlacement
    {
        public int Id;
        public bool Placed;
        public int Sheet;
        public double TargetMinX;     // final bbox min X on physical sheet
        public double TargetMinYFromBottom; // final bbox min Y (distance from strip front edge)
        public bool Rotated180;
    }

    public sealed class NestResult
    {
        public List<NestPlacement> Placements = new List<NestPlacement>();
        public int Sheets;
        public double TotalPartArea;
        public List<double> UsedLengthPerSheet = new List<double>();
        public List<double> PartAreaPerSheet = new List<double>();
        public int Unplaced;
    }
}
