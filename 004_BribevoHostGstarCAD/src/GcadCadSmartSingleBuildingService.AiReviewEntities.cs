/*
 * Turns one drawing entity into an AiReviewEntity record and labels that record's geometry.
 * BuildAiReviewEntity reads the entity inside the caller's transaction. It rounds the extents to
 * three decimals and fills length, closure, area or text according to the entity's runtime type.
 * ResolveGeometryState then reads only those record fields (IsClosed, Area, Type, Width, Height,
 * Length) to choose its labels. GetPositiveMin is a standalone helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bribevo.Cad.Abstractions;
using Bribevo.Core;
using gdb = GrxCAD.DatabaseServices;
using gas = GrxCAD.ApplicationServices;
using gsm = GrxCAD.EditorInput;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartSingleBuildingService
    {
        /// <summary>
        /// Yields one or two labels. For example, a closed polyline with area 50, width 0.5, height
        /// 100 and length 201 gets 完整闭合, then 断线重叠 because 0.5 is below 1. A null entity yields
        /// only 图元截断.
        /// </summary>
        private static List<string> ResolveGeometryState(AiReviewEntity entity)
        {
            List<string> states = new List<string>();
            if (entity == null)
            {
                states.Add("图元截断");
                return states;
            }

            // The branches are exclusive: a Line or an open Polyline is labelled 图元截断 even when
            // its extents are valid.
            if (entity.IsClosed && entity.Area > 0)
            {
                states.Add("完整闭合");
            }
            else if (string.Equals(entity.Type, "Line", StringComparison.OrdinalIgnoreCase)
                || (!entity.IsClosed && string.Equals(entity.Type, "Polyline", StringComparison.OrdinalIgnoreCase)))
            {
                states.Add("图元截断");
            }
            else if (entity.Width <= 0 || entity.Height <= 0)
            {
                states.Add("断线重叠");
            }

            // This thin-strip test is independent of the branches above. It needs Length above
            // zero, and Length is filled only for lines and polylines.
            if (entity.Width > 0 && entity.Height > 0 && entity.Length > 0 && Math.Min(entity.Width, entity.Height) < 1)
            {
                states.Add("断线重叠");
            }

            // Entities that match no rule, such as text with positive extents, fall back to 完整闭合.
            if (states.Count == 0)
            {
                states.Add("完整闭合");
            }

            return states.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Treats zero, negative and NaN inputs as absent. For example, (0, 3) gives 3 and (-1, 0)
        /// gives 0.
        /// </summary>
        private static double GetPositiveMin(double first, double second)
        {
            bool hasFirst = first > 0;
            bool hasSecond = second > 0;
            if (hasFirst && hasSecond)
            {
                return Math.Min(first, second);
            }

            if (hasFirst)
            {
                return first;
            }

            return hasSecond ? second : 0;
        }

        private static AiReviewEntity BuildAiReviewEntity(gdb.Entity entity, gdb.Transaction transaction)
        {
            AiReviewEntity item = new AiReviewEntity
            {
                Handle = entity.Handle.ToString(),
                Layer = entity.Layer ?? string.Empty,
                Type = entity.GetType().Name,
                ColorIndex = (short)entity.ColorIndex
            };

            // GeometricExtents can throw for some entities. The empty catch then leaves the extent
            // fields as the object initializer left them.
            try
            {
                gdb.Extents3d extents = entity.GeometricExtents;
                item.MinX = Math.Round(extents.MinPoint.X, 3);
                item.MinY = Math.Round(extents.MinPoint.Y, 3);
                item.MaxX = Math.Round(extents.MaxPoint.X, 3);
                item.MaxY = Math.Round(extents.MaxPoint.Y, 3);
                item.Width = Math.Round(Math.Abs(extents.MaxPoint.X - extents.MinPoint.X), 3);
                item.Height = Math.Round(Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y), 3);
            }
            catch
            {
            }

            // The first matching cast wins, so each record gets the type-specific fields of one
            // branch at most.
            gdb.Line line = entity as gdb.Line;
            if (line != null)
            {
                item.Length = Math.Round(line.Length, 3);
            }
            else
            {
                gdb.Polyline polyline = entity as gdb.Polyline;
                if (polyline != null)
                {
                    item.IsClosed = polyline.Closed;
                    item.Length = Math.Round(polyline.Length, 3);
                    // Open polylines keep an area of 0, so ResolveGeometryState cannot treat them
                    // as closed areas.
                    item.Area = polyline.Closed ? Math.Round(Math.Abs(polyline.Area), 3) : 0;
                }
                else
                {
                    gdb.DBText text = entity as gdb.DBText;
                    if (text != null)
                    {
                        item.Text = text.TextString ?? string.Empty;
                        item.TextHeight = Math.Round(text.Height, 3);
                    }
                    else
                    {
                        gdb.MText mText = entity as gdb.MText;
                        if (mText != null)
                        {
                            // Only the \P paragraph code becomes a newline; other MText formatting
                            // codes stay in the text.
                            item.Text = (mText.Contents ?? string.Empty).Replace("\\P", "\n");
                            item.TextHeight = Math.Round(mText.TextHeight, 3);
                        }
                        else
                        {
                            gdb.BlockReference blockReference = entity as gdb.BlockReference;
                            if (blockReference != null)
                            {
                                item.Text = ExtractBlockAttributeText(blockReference, transaction);
                            }
                        }
                    }
                }
            }

            return item;
        }
    }
}
