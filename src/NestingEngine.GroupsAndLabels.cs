/*
 * Finishes a nesting layout in CorelDRAW: one helper groups each frame's shapes, and the other
 * writes a red statistics label under a frame. Every interop call has its own empty catch, so a
 * failed step is skipped, the later steps still run, and neither method throws.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace KitFlow
{
	public partial class NestingEngine
	{
		private static void GroupFrames(dynamic corelApp, List<List<Shape>> framesShapes)
		{
			try
			{
				foreach (List<Shape> frShapes in framesShapes)
				{
					// Frames with fewer than two shapes are left ungrouped.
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
				// If the conversion fails, the factor stays 1, so the label shows raw document
				// units as if they were centimetres.
				double cmPerDocUnit = 1.0;
				try
				{
					cmPerDocUnit = (double)corelApp.ConvertUnits(1.0, docUnit, (int)cdrUnit.cdrCentimeter);
				}
				catch
				{
				}
				// For example, a 100 cm by 200 cm frame gives 20000 cm², which the label shows as
				// 2.00 m².
				double frameAreaCm2 = widthDocUnits * cmPerDocUnit * (frameLenDocUnits * cmPerDocUnit);
				double usedAreaCm2 = partAreaDocUnits * cmPerDocUnit * cmPerDocUnit;
				double emptyAreaCm2 = Math.Max(0.0, frameAreaCm2 - usedAreaCm2);
				double efficiency = ((frameAreaCm2 > 1E-09) ? (usedAreaCm2 / frameAreaCm2 * 100.0) : 0.0);
				string labelText = $"Frame {frameIndex + 1}  ·  Area {frameAreaCm2 / 10000.0:F2} m²  ·  Used {usedAreaCm2 / 10000.0:F2} m²  ·  Empty {emptyAreaCm2 / 10000.0:F2} m²  ·  Eff {efficiency:F1}%";
				dynamic activeDoc = corelApp.ActiveDocument;
				dynamic activeLayer = activeDoc.ActiveLayer;
				double textOffset = 8.0;
				try
				{
					textOffset = (double)corelApp.ConvertUnits(8.0, (int)cdrUnit.cdrMillimeter, docUnit);
				}
				catch
				{
				}
				// The label goes 8 mm below the frame's bottom edge, or 8 document units if the
				// conversion fails.
				double textY = frameBottomY - textOffset;
				dynamic textShape = null;
				try
				{
					textShape = activeLayer.CreateArtisticText(fLeft, textY, labelText);
				}
				catch
				{
				}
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
					double textSize = (double)corelApp.ConvertUnits(14.0, (int)cdrUnit.cdrMillimeter, docUnit);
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
					// Setting the position again after the resize keeps the top-left corner at the
					// frame's left edge and at textY.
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
