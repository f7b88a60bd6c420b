// Stand-in for the CAD host's entities: the drawing objects the plug-ins create or read, with
// their geometry, extents and transforms, in plain form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

#if AUTOCAD
namespace Autodesk.AutoCAD.DatabaseServices
#elif GSTARCAD
namespace GrxCAD.DatabaseServices
#elif ZWCAD
namespace ZwSoft.ZwCAD.DatabaseServices
#endif
{
    public enum LineWeight
    {
        ByLineWeightDefault = -3,
        ByBlock = -2,
        ByLayer = -1,
        LineWeight000 = 0,
        LineWeight025 = 25,
        LineWeight030 = 30,
        LineWeight050 = 50
    }

    public enum TextHorizontalMode
    {
        TextLeft = 0,
        TextCenter = 1,
        TextRight = 2,
        TextAlign = 3,
        TextMid = 4,
        TextFit = 5
    }

    public enum TextVerticalMode
    {
        TextBase = 0,
        TextBottom = 1,
        TextVerticalMid = 2,
        TextTop = 3
    }

    public enum AttachmentPoint
    {
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 3,
        MiddleLeft = 4,
        MiddleCenter = 5,
        MiddleRight = 6,
        BottomLeft = 7,
        BottomCenter = 8,
        BottomRight = 9
    }

    public enum ContentType
    {
        NoneContent = 0,
        BlockContent = 1,
        MTextContent = 2
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }

        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d point)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, point.X), Math.Min(MinPoint.Y, point.Y), Math.Min(MinPoint.Z, point.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, point.X), Math.Max(MaxPoint.Y, point.Y), Math.Max(MaxPoint.Z, point.Z));
        }

        public void AddExtents(Extents3d other)
        {
            AddPoint(other.MinPoint);
            AddPoint(other.MaxPoint);
        }

        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0)
            {
                throw new HostException(ErrorStatus.InvalidExtents);
            }

            var extents = new Extents3d(list[0], list[0]);
            foreach (var point in list)
            {
                extents.AddPoint(point);
            }

            return extents;
        }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";

        public ObjectId LayerId
        {
            get => Database == null ? ObjectId.Null : ((LayerTable)Database.Lookup(Database.LayerTableId.Value)).FindRecord(Layer)?.ObjectId ?? ObjectId.Null;
            set => Layer = ((SymbolTableRecord)value.Database.Lookup(value.Value)).Name;
        }

        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByLayer, 256);

        public int ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, (short)value);
        }

        private string _linetype = "ByLayer";

        /// <summary>
        /// Throws when the drawing has no linetype of that name, as the host does; ByLayer, ByBlock
        /// and Continuous are always there.
        /// </summary>
        public string Linetype
        {
            get => _linetype;
            set
            {
                var database = Database ?? ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database;
                var linetypes = database == null || database.LinetypeTableId.IsNull ? null : database.Lookup(database.LinetypeTableId.Value) as LinetypeTable;
                if (linetypes != null && !linetypes.Has(value) && !new[] { "ByLayer", "ByBlock", "Continuous" }.Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    throw new HostException(ErrorStatus.KeyNotFound, value);
                }

                _linetype = value;
            }
        }

        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        /// <summary>
        /// Throws when the entity has no geometry to measure, as the host does.
        /// </summary>
        public virtual Extents3d GeometricExtents => Extents3d.Of(DefiningPoints());

        public void SetDatabaseDefaults()
        {
            var database = Database ?? ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database;
            var layer = database == null || database.Clayer.IsNull ? null : database.Lookup(database.Clayer.Value) as SymbolTableRecord;
            if (layer != null && string.Equals(Layer, "0", StringComparison.Ordinal))
            {
                Layer = layer.Name;
            }
        }

        public virtual void TransformBy(Matrix3d transform)
        {
        }

        internal virtual IEnumerable<Point3d> DefiningPoints()
        {
            return Enumerable.Empty<Point3d>();
        }

        /// <summary>
        /// Called once the entity has been added to a drawing.
        /// </summary>
        internal virtual void JoinedDatabase()
        {
        }

        internal override void WriteFields(DrawingFields fields)
        {
            fields.Set("layer", Layer);
            fields.Set("color", Color.ColorIndex);
            fields.Set("linetype", Linetype);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            Layer = fields.Get("layer", "0");
            Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, (short)fields.GetDouble("color", 256));
            _linetype = fields.Get("linetype", "ByLayer");
        }
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get; set; }

        public virtual Point3d EndPoint { get; set; }

        public virtual bool Closed { get; set; }

        public double StartParam => 0d;

        /// <summary>
        /// A line runs from 0 to 1 and a polyline from 0 to its number of segments; a curve the
        /// stand-in does not trace has no parameters.
        /// </summary>
        public virtual double EndParam => throw new HostException(ErrorStatus.NotImplementedYet);

        public virtual Point3d GetPointAtParameter(double parameter)
        {
            throw new HostException(ErrorStatus.NotImplementedYet);
        }
    }

    public sealed class Line : Curve
    {
        public Line()
        {
        }

        public Line(Point3d start, Point3d end)
        {
            StartPoint = start;
            EndPoint = end;
        }

        public double Length => StartPoint.DistanceTo(EndPoint);

        public override double EndParam => 1d;

        public override Point3d GetPointAtParameter(double parameter)
        {
            return new Point3d(StartPoint.X + (EndPoint.X - StartPoint.X) * parameter, StartPoint.Y + (EndPoint.Y - StartPoint.Y) * parameter, StartPoint.Z + (EndPoint.Z - StartPoint.Z) * parameter);
        }

        public override void TransformBy(Matrix3d transform)
        {
            StartPoint = StartPoint.TransformBy(transform);
            EndPoint = EndPoint.TransformBy(transform);
        }

        internal override IEnumerable<Point3d> DefiningPoints()
        {
            return new[] { StartPoint, EndPoint };
        }

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("start", StartPoint);
            fields.Set("end", EndPoint);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            StartPoint = fields.GetPoint("start");
            EndPoint = fields.GetPoint("end");
        }
    }

    public class Circle : Curve
    {
        public Circle()
        {
        }

        public Circle(Point3d center, Vector3d normal, double radius)
        {
            Center = center;
            Radius = radius;
        }

        public Point3d Center { get; set; }

        public double Radius { get; set; }

        public override void TransformBy(Matrix3d transform)
        {
            Center = Center.TransformBy(transform);
            Radius *= transform.ScaleFactor;
        }

        internal override IEnumerable<Point3d> DefiningPoints()
        {
            return new[] { new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z), new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z) };
        }

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("center", Center);
            fields.Set("radius", Radius);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            Center = fields.GetPoint("center");
            Radius = fields.GetDouble("radius");
        }
    }

    /// <summary>
    /// An ellipse; the plug-ins only test for the type.
    /// </summary>
    public sealed class Ellipse : Curve
    {
        public Point3d Center { get; set; }
    }

    /// <summary>
    /// A spline; the plug-ins only test for the type and move it.
    /// </summary>
    public sealed class Spline : Curve
    {
    }

    /// <summary>
    /// A 3D polyline: its vertices, each an object of the drawing.
    /// </summary>
    public sealed class Polyline3d : Curve, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _vertices = new List<ObjectId>();

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return _vertices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class PolylineVertex3d : Entity
    {
        public Point3d Position { get; set; }
    }

    /// <summary>
    /// An object of an application that is not loaded; the plug-ins only test for the type.
    /// </summary>
    public sealed class ProxyEntity : Entity
    {
    }

    /// <summary>
    /// An arc, as far as the plug-ins read it.
    /// </summary>
    public sealed class Arc : Curve
    {
        public Point3d Center { get; set; }

        public double Radius { get; set; }

        /// <summary>
        /// Radians, counter-clockwise from the X axis.
        /// </summary>
        public double StartAngle { get; set; }

        public double EndAngle { get; set; }

        /// <summary>
        /// The swept angle, counter-clockwise from start to end, in [0, 2π).
        /// </summary>
        public double TotalAngle => ((EndAngle - StartAngle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
    }

    /// <summary>
    /// A table of text cells, as the plug-ins read it. In the drawing file it is `rows=`,
    /// `columns=` and `cells=`, the cells' texts row by row separated by `|`.
    /// </summary>
    public sealed class Table : Entity
    {
        private string[,] _texts = new string[0, 0];

        public TableCount Rows => new TableCount(_texts.GetLength(0));

        public TableCount Columns => new TableCount(_texts.GetLength(1));

        public TableCells Cells => new TableCells(_texts);

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("rows", Rows.Count);
            fields.Set("columns", Columns.Count);
            fields.Set("cells", string.Join("|", _texts.Cast<string>()));
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            _texts = new string[(int)fields.GetDouble("rows"), (int)fields.GetDouble("columns")];
            var cells = fields.Get("cells").Split('|');
            for (var i = 0; i < _texts.Length && i < cells.Length; i++)
            {
                _texts[i / _texts.GetLength(1), i % _texts.GetLength(1)] = cells[i];
            }
        }

        public sealed class TableCount
        {
            internal TableCount(int count)
            {
                Count = count;
            }

            public int Count { get; }
        }

        public sealed class TableCells
        {
            private readonly string[,] _texts;

            internal TableCells(string[,] texts)
            {
                _texts = texts;
            }

            public TableCell this[int row, int column] => new TableCell(_texts[row, column]);
        }

        public sealed class TableCell
        {
            internal TableCell(string text)
            {
                TextString = text;
            }

            public string TextString { get; }
        }
    }

    public enum HatchPatternType
    {
        UserDefined = 0,
        PreDefined = 1,
        CustomDefined = 2
    }

    /// <summary>
    /// A hatch: its pattern and how it is laid; it has no boundary loops here.
    /// </summary>
    public sealed class Hatch : Entity
    {
        public string PatternName { get; private set; } = string.Empty;

        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;

        public double PatternScale { get; set; } = 1d;

        public double PatternAngle { get; set; }

        public void SetHatchPattern(HatchPatternType patternType, string patternName)
        {
            PatternType = patternType;
            PatternName = patternName ?? string.Empty;
        }

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("pattern", PatternName);
            fields.Set("patterntype", (int)PatternType);
            fields.Set("patternscale", PatternScale);
            fields.Set("patternangle", PatternAngle);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            PatternName = fields.Get("pattern");
            PatternType = (HatchPatternType)(int)fields.GetDouble("patterntype", 1);
            PatternScale = fields.GetDouble("patternscale", 1);
            PatternAngle = fields.GetDouble("patternangle");
        }
    }

    /// <summary>
    /// A lightweight polyline of 2D vertices; bulges are kept but arcs are measured by their chords.
    /// </summary>
    public sealed class Polyline : Curve
    {
        private readonly List<Point2d> _vertices = new List<Point2d>();
        private readonly List<double> _bulges = new List<double>();

        public int NumberOfVertices => _vertices.Count;

        public double Elevation { get; set; }

        public double ConstantWidth { get; set; }

        public override Point3d StartPoint
        {
            get => _vertices.Count == 0 ? Point3d.Origin : To3d(_vertices[0]);
            set { }
        }

        public override Point3d EndPoint
        {
            get => _vertices.Count == 0 ? Point3d.Origin : To3d(_vertices[Closed ? 0 : _vertices.Count - 1]);
            set { }
        }

        public double Length
        {
            get
            {
                var length = 0d;
                var count = Closed ? _vertices.Count : _vertices.Count - 1;
                for (var i = 0; i < count; i++)
                {
                    length += _vertices[i].GetDistanceTo(_vertices[(i + 1) % _vertices.Count]);
                }

                return length;
            }
        }

        public double Area
        {
            get
            {
                var sum = 0d;
                for (var i = 0; i < _vertices.Count; i++)
                {
                    var a = _vertices[i];
                    var b = _vertices[(i + 1) % _vertices.Count];
                    sum += a.X * b.Y - b.X * a.Y;
                }

                return Math.Abs(sum) / 2d;
            }
        }

        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
            _vertices.Insert(index, point);
            _bulges.Insert(index, bulge);
        }

        public void RemoveVertexAt(int index)
        {
            _vertices.RemoveAt(index);
            _bulges.RemoveAt(index);
        }

        public Point2d GetPoint2dAt(int index)
        {
            return _vertices[index];
        }

        public Point3d GetPoint3dAt(int index)
        {
            return To3d(_vertices[index]);
        }

        public double GetBulgeAt(int index)
        {
            return _bulges[index];
        }

        public void SetPointAt(int index, Point2d point)
        {
            _vertices[index] = point;
        }

        /// <summary>
        /// Throws for an arc segment, as the host does.
        /// </summary>
        public LineSegment3d GetLineSegmentAt(int index)
        {
            if (_bulges[index] != 0)
            {
                throw new HostException(ErrorStatus.InvalidInput);
            }

            return new LineSegment3d(GetPoint3dAt(index), GetPoint3dAt((index + 1) % _vertices.Count));
        }

        public override double EndParam => Closed ? _vertices.Count : Math.Max(0, _vertices.Count - 1);

        /// <summary>
        /// Parameter i is vertex i; between vertices the point runs along the chord.
        /// </summary>
        public override Point3d GetPointAtParameter(double parameter)
        {
            var index = Math.Min((int)Math.Floor(parameter), Math.Max(0, (int)EndParam - 1));
            var start = _vertices[index];
            var end = _vertices[(index + 1) % _vertices.Count];
            var t = parameter - index;
            return To3d(new Point2d(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t));
        }

        /// <summary>
        /// The polyline moved sideways by the distance, to the left of its direction for a positive
        /// one; corners are mitred. Arcs are offset by their chords.
        /// </summary>
        public DBObjectCollection GetOffsetCurves(double distance)
        {
            var count = _vertices.Count;
            var segments = Closed ? count : count - 1;
            var lines = new List<(Point2d Start, Point2d End)>();
            for (var i = 0; i < segments; i++)
            {
                var a = _vertices[i];
                var b = _vertices[(i + 1) % count];
                var length = a.GetDistanceTo(b);
                var nx = -(b.Y - a.Y) / length * distance;
                var ny = (b.X - a.X) / length * distance;
                lines.Add((new Point2d(a.X + nx, a.Y + ny), new Point2d(b.X + nx, b.Y + ny)));
            }

            var offset = new Polyline { Closed = Closed, Layer = Layer, Elevation = Elevation };
            for (var i = 0; i < count; i++)
            {
                Point2d point;
                if (!Closed && i == 0)
                {
                    point = lines[0].Start;
                }
                else if (!Closed && i == count - 1)
                {
                    point = lines[segments - 1].End;
                }
                else
                {
                    point = Intersect(lines[(i - 1 + segments) % segments], lines[i % segments]);
                }

                offset.AddVertexAt(i, point, 0, 0, 0);
            }

            return new DBObjectCollection { offset };
        }

        private static Point2d Intersect((Point2d Start, Point2d End) first, (Point2d Start, Point2d End) second)
        {
            var d1x = first.End.X - first.Start.X;
            var d1y = first.End.Y - first.Start.Y;
            var d2x = second.End.X - second.Start.X;
            var d2y = second.End.Y - second.Start.Y;
            var cross = d1x * d2y - d1y * d2x;
            if (Math.Abs(cross) < 1e-12)
            {
                return first.End;
            }

            var t = ((second.Start.X - first.Start.X) * d2y - (second.Start.Y - first.Start.Y) * d2x) / cross;
            return new Point2d(first.Start.X + d1x * t, first.Start.Y + d1y * t);
        }

        public override void TransformBy(Matrix3d transform)
        {
            for (var i = 0; i < _vertices.Count; i++)
            {
                var moved = To3d(_vertices[i]).TransformBy(transform);
                _vertices[i] = new Point2d(moved.X, moved.Y);
            }
        }

        internal override IEnumerable<Point3d> DefiningPoints()
        {
            return _vertices.Select(To3d);
        }

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("closed", Closed);
            fields.Set("vertices", string.Join(";", _vertices.Select((point, index) =>
                DrawingFields.Format(point.X) + "," + DrawingFields.Format(point.Y) + "," + DrawingFields.Format(_bulges[index]))));
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            Closed = fields.GetBool("closed");
            foreach (var item in fields.Get("vertices").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var point = DrawingFields.ParsePoint(item);
                AddVertexAt(_vertices.Count, new Point2d(point.X, point.Y), point.Z, 0, 0);
            }
        }

        private Point3d To3d(Point2d point)
        {
            return new Point3d(point.X, point.Y, Elevation);
        }
    }

    /// <summary>
    /// Single-line text. Its box is measured plainly: each character is as wide as the height
    /// (CJK) or 0.6 of it (other characters).
    /// </summary>
    public class DBText : Entity
    {
        public string TextString { get; set; } = string.Empty;

        public double Height { get; set; } = 2.5d;

        public double Rotation { get; set; }

        public double WidthFactor { get; set; } = 1d;

        public Point3d Position { get; set; }

        public Point3d AlignmentPoint { get; set; }

        public TextHorizontalMode HorizontalMode { get; set; }

        public TextVerticalMode VerticalMode { get; set; }

        public ObjectId TextStyleId { get; set; }

        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;

        /// <summary>
        /// Sets Position from AlignmentPoint for text that is not left/baseline aligned.
        /// </summary>
        public void AdjustAlignment(Database alignmentDatabase)
        {
            if (!IsDefaultAlignment)
            {
                Position = LowerLeft();
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
            AlignmentPoint = AlignmentPoint.TransformBy(transform);
            Height *= transform.ScaleFactor;
            Rotation += transform.RotationAngle;
        }

        internal double TextWidth => (TextString ?? string.Empty).Sum(ch => ch > 0x2E80 ? 1d : 0.6d) * Height * WidthFactor;

        internal override IEnumerable<Point3d> DefiningPoints()
        {
            if (string.IsNullOrEmpty(TextString))
            {
                return Enumerable.Empty<Point3d>();
            }

            var origin = LowerLeft();
            var cos = Math.Cos(Rotation);
            var sin = Math.Sin(Rotation);
            return new[] { (0d, 0d), (TextWidth, 0d), (TextWidth, Height), (0d, Height) }
                .Select(corner => new Point3d(origin.X + corner.Item1 * cos - corner.Item2 * sin, origin.Y + corner.Item1 * sin + corner.Item2 * cos, origin.Z));
        }

        internal override void JoinedDatabase()
        {
            AdjustAlignment(Database);
        }

        private Point3d LowerLeft()
        {
            if (IsDefaultAlignment)
            {
                return Position;
            }

            var dx = HorizontalMode == TextHorizontalMode.TextCenter || HorizontalMode == TextHorizontalMode.TextMid ? TextWidth / 2d
                : HorizontalMode == TextHorizontalMode.TextRight ? TextWidth : 0d;
            var dy = VerticalMode == TextVerticalMode.TextVerticalMid || HorizontalMode == TextHorizontalMode.TextMid ? Height / 2d
                : VerticalMode == TextVerticalMode.TextTop ? Height : 0d;
            var cos = Math.Cos(Rotation);
            var sin = Math.Sin(Rotation);
            return new Point3d(AlignmentPoint.X - dx * cos + dy * sin, AlignmentPoint.Y - dx * sin - dy * cos, AlignmentPoint.Z);
        }

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("text", TextString);
            fields.Set("height", Height);
            fields.Set("rotation", Rotation);
            fields.Set("position", Position);
            fields.Set("align", AlignmentPoint);
            fields.Set("hmode", ((int)HorizontalMode).ToString(CultureInfo.InvariantCulture));
            fields.Set("vmode", ((int)VerticalMode).ToString(CultureInfo.InvariantCulture));
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            TextString = fields.Get("text");
            Height = fields.GetDouble("height", 2.5d);
            Rotation = fields.GetDouble("rotation");
            Position = fields.GetPoint("position");
            AlignmentPoint = fields.Has("align") ? fields.GetPoint("align") : Position;
            HorizontalMode = (TextHorizontalMode)(int)fields.GetDouble("hmode");
            VerticalMode = (TextVerticalMode)(int)fields.GetDouble("vmode");
        }
    }

    /// <summary>
    /// An attribute's definition in a block; a constant one is drawn as plain text of the block.
    /// </summary>
    public sealed class AttributeDefinition : DBText
    {
        public bool Constant { get; set; }

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("constant", Constant);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            Constant = fields.GetBool("constant");
        }
    }

    public sealed class AttributeReference : DBText
    {
        public string Tag { get; set; } = string.Empty;

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("tag", Tag);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            Tag = fields.Get("tag");
        }
    }

    /// <summary>
    /// Paragraph text; its box is the given width (or its longest line) by its lines' height.
    /// </summary>
    public sealed class MText : Entity
    {
        public string Contents { get; set; } = string.Empty;

        public string Text => (Contents ?? string.Empty).Replace("\\P", "\n");

        public Point3d Location { get; set; }

        public double TextHeight { get; set; } = 2.5d;

        public double Width { get; set; }

        public double Rotation { get; set; }

        public ObjectId TextStyleId { get; set; }

        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;

        public double ActualHeight => Text.Split('\n').Length * TextHeight * 1.5d;

        public override void TransformBy(Matrix3d transform)
        {
            Location = Location.TransformBy(transform);
            TextHeight *= transform.ScaleFactor;
        }

        internal override IEnumerable<Point3d> DefiningPoints()
        {
            if (string.IsNullOrEmpty(Contents))
            {
                return Enumerable.Empty<Point3d>();
            }

            var width = Width > 0 ? Width : Text.Split('\n').Max(line => line.Sum(ch => ch > 0x2E80 ? 1d : 0.6d)) * TextHeight;
            return new[] { Location, new Point3d(Location.X + width, Location.Y - ActualHeight, Location.Z) };
        }

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("contents", Contents);
            fields.Set("location", Location);
            fields.Set("height", TextHeight);
            fields.Set("width", Width);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            Contents = fields.Get("contents");
            Location = fields.GetPoint("location");
            TextHeight = fields.GetDouble("height", 2.5d);
            Width = fields.GetDouble("width");
        }
    }

    public sealed class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        private readonly List<long> _attributes = new List<long>();

        internal AttributeCollection(BlockReference owner)
        {
            _owner = owner;
        }

        public int Count => Items().Count();

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            var id = _owner.Database.AddObject(attribute, _owner.ObjectId);
            _attributes.Add(id.Value);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Items().Select(item => item.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Attach(long handle)
        {
            _attributes.Add(handle);
        }

        internal IEnumerable<AttributeReference> Items()
        {
            return _owner.Database == null
                ? Enumerable.Empty<AttributeReference>()
                : _attributes.Select(handle => _owner.Database.Lookup(handle) as AttributeReference).Where(item => item != null && !item.IsErased);
        }
    }

    /// <summary>
    /// An insert of a block definition at a position, rotation and uniform scale.
    /// </summary>
    public sealed class BlockReference : Entity
    {
        public BlockReference()
        {
            AttributeCollection = new AttributeCollection(this);
        }

        public BlockReference(Point3d position, ObjectId blockTableRecord)
            : this()
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }

        public double Rotation { get; set; }

        /// <summary>
        /// Uniform scale; the stand-in scales X, Y and Z alike.
        /// </summary>
        public double ScaleFactor { get; set; } = 1d;

        public Scale3d ScaleFactors
        {
            get => new Scale3d(ScaleFactor);
            set => ScaleFactor = value.X;
        }

        public ObjectId BlockTableRecord { get; set; }

        /// <summary>
        /// The stand-in has no dynamic blocks: the block's own definition.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;

        public AttributeCollection AttributeCollection { get; }

        public string Name => BlockTableRecord.IsNull ? string.Empty : ((SymbolTableRecord)BlockTableRecord.Database.Lookup(BlockTableRecord.Value))?.Name ?? string.Empty;

        public Matrix3d BlockTransform
        {
            get
            {
                var block = BlockTableRecord.IsNull ? null : BlockTableRecord.Database.Lookup(BlockTableRecord.Value) as BlockTableRecord;
                var origin = block?.Origin ?? Point3d.Origin;
                return Matrix3d.Displacement(Position - Point3d.Origin)
                    * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(ScaleFactor, Point3d.Origin)
                    * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
            Rotation += transform.RotationAngle;
            ScaleFactor *= transform.ScaleFactor;
            foreach (var attribute in AttributeCollection.Items())
            {
                attribute.TransformBy(transform);
            }
        }

        internal override IEnumerable<Point3d> DefiningPoints()
        {
            var block = BlockTableRecord.IsNull ? null : BlockTableRecord.Database.Lookup(BlockTableRecord.Value) as BlockTableRecord;
            var transform = BlockTransform;
            var points = new List<Point3d>();
            foreach (var entity in block?.Entities() ?? Enumerable.Empty<Entity>())
            {
                points.AddRange(entity.DefiningPoints().Select(point => point.TransformBy(transform)));
            }

            foreach (var attribute in AttributeCollection.Items())
            {
                points.AddRange(attribute.DefiningPoints());
            }

            return points;
        }

        internal override void AttachLoadedChild(DBObject child)
        {
            AttributeCollection.Attach(child.ObjectId.Value);
        }

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.SetHandle("block", BlockTableRecord);
            fields.Set("position", Position);
            fields.Set("rotation", Rotation);
            fields.Set("scale", ScaleFactor);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            BlockTableRecord = Database.Id(fields.GetHandle("block"));
            Position = fields.GetPoint("position");
            Rotation = fields.GetDouble("rotation");
            ScaleFactor = fields.GetDouble("scale", 1d);
        }
    }

    /// <summary>
    /// A dimension measuring the distance between two points, drawn through a third.
    /// </summary>
    public sealed class AlignedDimension : Entity
    {
        public AlignedDimension()
        {
        }

        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            XLine1Point = xLine1Point;
            XLine2Point = xLine2Point;
            DimLinePoint = dimLinePoint;
            DimensionText = dimensionText ?? string.Empty;
            DimensionStyle = dimensionStyle;
        }

        public Point3d XLine1Point { get; set; }

        public Point3d XLine2Point { get; set; }

        public Point3d DimLinePoint { get; set; }

        public string DimensionText { get; set; } = string.Empty;

        public ObjectId DimensionStyle { get; set; }

        public int Dimtfill { get; set; }

        public Colors.Color Dimclrd { get; set; }

        public Colors.Color Dimclre { get; set; }

        public Colors.Color Dimclrt { get; set; }

        public double Measurement => XLine1Point.DistanceTo(XLine2Point);

        public override void TransformBy(Matrix3d transform)
        {
            XLine1Point = XLine1Point.TransformBy(transform);
            XLine2Point = XLine2Point.TransformBy(transform);
            DimLinePoint = DimLinePoint.TransformBy(transform);
        }

        internal override IEnumerable<Point3d> DefiningPoints()
        {
            return new[] { XLine1Point, XLine2Point, DimLinePoint };
        }

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("xline1", XLine1Point);
            fields.Set("xline2", XLine2Point);
            fields.Set("dimline", DimLinePoint);
            fields.Set("text", DimensionText);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            XLine1Point = fields.GetPoint("xline1");
            XLine2Point = fields.GetPoint("xline2");
            DimLinePoint = fields.GetPoint("dimline");
            DimensionText = fields.Get("text");
        }
    }

    /// <summary>
    /// A multileader: leader lines of vertices, and its text (which it owns, not the drawing).
    /// </summary>
    public sealed class MLeader : Entity
    {
        private readonly List<List<Point3d>> _lines = new List<List<Point3d>>();

        public ContentType ContentType { get; set; }

        public MText MText { get; set; }

        public Point3d TextLocation { get; set; }

        public double TextHeight { get; set; }

        public bool EnableFrameText { get; set; }

        public bool EnableLanding { get; set; }

        public bool EnableDogleg { get; set; }

        public double LandingGap { get; set; }

        public double ArrowSize { get; set; }

        public Colors.Color LeaderLineColor { get; set; }

        public Colors.Color TextColor { get; set; }

        public int AddLeader()
        {
            return 0;
        }

        public int AddLeaderLine(int leaderIndex)
        {
            _lines.Add(new List<Point3d>());
            return _lines.Count - 1;
        }

        public void AddFirstVertex(int leaderLineIndex, Point3d point)
        {
            _lines[leaderLineIndex].Insert(0, point);
        }

        public void AddLastVertex(int leaderLineIndex, Point3d point)
        {
            _lines[leaderLineIndex].Add(point);
        }

        public override void TransformBy(Matrix3d transform)
        {
            TextLocation = TextLocation.TransformBy(transform);
            foreach (var line in _lines)
            {
                for (var i = 0; i < line.Count; i++)
                {
                    line[i] = line[i].TransformBy(transform);
                }
            }
        }

        internal override IEnumerable<Point3d> DefiningPoints()
        {
            return _lines.SelectMany(line => line).Concat(new[] { TextLocation });
        }

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("text", MText?.Contents ?? string.Empty);
            fields.Set("textlocation", TextLocation);
            fields.Set("textheight", TextHeight);
            fields.Set("frame", EnableFrameText);
            fields.Set("lines", string.Join("|", _lines.Select(line => string.Join(";", line.Select(point => DrawingFields.Format(point.X) + "," + DrawingFields.Format(point.Y) + "," + DrawingFields.Format(point.Z))))));
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            MText = new MText { Contents = fields.Get("text"), TextHeight = fields.GetDouble("textheight"), Location = fields.GetPoint("textlocation") };
            ContentType = ContentType.MTextContent;
            TextLocation = fields.GetPoint("textlocation");
            TextHeight = fields.GetDouble("textheight");
            EnableFrameText = fields.GetBool("frame");
            foreach (var line in fields.Get("lines").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                _lines.Add(line.Split(';').Select(DrawingFields.ParsePoint).ToList());
            }
        }
    }
}
