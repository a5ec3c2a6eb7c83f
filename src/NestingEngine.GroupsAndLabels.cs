using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Clipper2Lib;
using Corel.Interop.VGCore;

namespace KitFlow
{
	public partial class NestingEngine
	{
		/// <summary>
		/// Groups each frame's shapes. Frames with fewer than two shapes are skipped. Any failure
		/// is swallowed so the remaining frames still get grouped.
		/// </summary>
		private static void GroupFrames(dynamic corelApp, List<List<Shape>> framesShapes)
		{
			try
			{
				dynamic ActiveDocument = corelApp.ActiveDocument;
				foreach (List<Shape> frShapes in framesShapes)
				{
					if (frShapes.Count < 2)
					{
						continue;
					}
					try
					{
						dynamic sr = corelApp.CreateShapeRange();
						foreach (Shape sh in frShapes)
						{
							try
							{
								// A shape that cannot be added is skipped, and the group is formed
								// from the rest.
								sr.Add(sh);
							}
							catch
							{
							}
						}
						try
						{
							sr.Group();
						}
						catch
						{
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}

		private static void DrawFrameInfoLabel(dynamic corelApp, double fLeft, double frameBottomY, double widthDocUnits, double frameLenDocUnits, double partAreaDocUnits, int docUnit, int frameIndex)
		{
			try
			{
				double mPerDocUnit = 1.0;
				try
				{
					// If conversion fails the factor stays 1, so the label is still drawn.
					dynamic tmpV = corelApp.ConvertUnits(1.0, docUnit, (int)cdrUnit.cdrCentimeter);
					mPerDocUnit = (double)tmpV;
				}
				catch
				{
				}
				double frameAreaDocUnits = widthDocUnits * mPerDocUnit * (frameLenDocUnits * mPerDocUnit);
				double usedAreaDocUnits = partAreaDocUnits * mPerDocUnit * mPerDocUnit;
				// Clamped at zero so that overlap or rounding never shows a negative empty area.
				double emptyAreaDocUnits = Math.Max(0.0, frameAreaDocUnits - usedAreaDocUnits);
				// The guard avoids dividing by zero for a degenerate frame. For example, used 3 of
				// a frame of 4 gives 75.0%.
				double efficiency = ((frameAreaDocUnits > 1E-09) ? (usedAreaDocUnits / frameAreaDocUnits * 100.0) : 0.0);
				string labelText = $"Frame {frameIndex + 1}  ·  Area {frameAreaDocUnits / 10000.0:F2} m²  ·  Used {usedAreaDocUnits / 10000.0:F2} m²  ·  Empty {emptyAreaDocUnits / 10000.0:F2} m²  ·  Eff {efficiency:F1}%";
				dynamic ActiveDocument = corelApp.ActiveDocument;
				dynamic ActiveLayer = ActiveDocument.ActiveLayer;
				double textOffset = 8.0;
				try
				{
					dynamic tmpV = corelApp.ConvertUnits(8.0, (int)cdrUnit.cdrMillimeter, docUnit);
					textOffset = (double)tmpV;
				}
				catch
				{
				}
				double textY = frameBottomY - textOffset;
				dynamic textShape = null;
				try
				{
					textShape = ActiveLayer.CreateArtisticText(fLeft, textY, labelText);
				}
				catch
				{
				}
				// Without a created shape none of the later styling can apply.
				if (textShape == null)
				{
					return;
				}
				try
				{
					textShape.Name = FrameInfoName;
				}
				catch
				{
				}
				try
				{
					dynamic tmpV = corelApp.ConvertUnits(14.0, (int)cdrUnit.cdrMillimeter, docUnit);
					double textSize = (double)tmpV;
					// A non-positive converted size is ignored, and the default height is kept.
					if (textSize > 0.0)
					{
						textShape.SizeHeight = textSize;
					}
				}
				catch
				{
				}
				try
				{
					// Set after resizing so the final text's top-left sits at the frame's left
					// edge and textY.
					textShape.LeftX = fLeft;
					textShape.TopY = textY;
				}
				catch
				{
				}
				try
				{
					textShape.Fill.Color.RGBAssign(255, 0, 0);
				}
				catch
				{
				}
			}
			catch
			{
			}
		}
	}
}
