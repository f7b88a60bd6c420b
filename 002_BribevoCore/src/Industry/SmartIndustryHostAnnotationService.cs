/*
 * Draws four kinds of industrial plant annotations (an explosion hazard zone marker, an equipment
 * tag, a pipeline number label and a nozzle orientation diagram) through the host CAD
 * environment's input, layer, drafting and message services. Each annotation has a parameterless
 * entry point that gathers text by prompting and then hands a filled input object to an overload
 * that draws it. That overload asks for a placement point, makes sure the four annotation layers
 * exist, draws polylines and centered text on its own layer, and writes a three-line confirmation
 * message. Cancelling any text prompt or the point pick ends the command before anything is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Industry
{
    /// <summary>
    /// Stateless apart from the injected environment, so one instance can serve repeated commands;
    /// every drawing call goes through the environment's services.
    /// </summary>
    public sealed class SmartIndustryHostAnnotationService
    {
        /// <summary>
        /// Shared by all methods for prompting, layer setup, drafting and messages; the constructor
        /// rejects null so later calls need no null checks.
        /// </summary>
        private readonly ICadHostEnvironment _environment;
        /// <summary>
        /// Each layer constant is paired in EnsureIndustryHostLayers with the same color index that
        /// its drawing methods pass to each entity.
        /// </summary>
        private const string HazardLayerName = "BRIBEVO_智慧工业_爆炸危险区域";
        private const string EquipmentLayerName = "BRIBEVO_智慧工业_设备位号";
        private const string PipelineLayerName = "BRIBEVO_智慧工业_管道编号";
        private const string NozzleLayerName = "BRIBEVO_智慧工业_管口方位";

        public SmartIndustryHostAnnotationService(ICadHostEnvironment environment)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        /// <summary>
        /// Prompts run in a fixed order, and a null from any of them (a cancelled prompt) returns
        /// before the next prompt or any drawing.
        /// </summary>
        public void InsertExplosionHazardZone()
        {
            var zoneName = PromptText("请输入爆炸危险区域编号", "EX-ZONE-01");
            if (zoneName == null)
            {
                return;
            }

            var zoneClass = PromptText("请输入区域等级，例如 0区/1区/2区/20区/21区/22区", "2区");
            if (zoneClass == null)
            {
                return;
            }

            var medium = PromptText("请输入危险介质", "可燃气体");
            if (medium == null)
            {
                return;
            }

            InsertExplosionHazardZone(new IndustrialExplosionHazardZoneInput
            {
                ZoneName = zoneName,
                ZoneClass = zoneClass,
                Medium = medium
            });
        }

        /// <summary>
        /// A null input is replaced by a default-constructed input, so the drawing still happens
        /// using that object's default text and size.
        /// </summary>
        public void InsertExplosionHazardZone(IndustrialExplosionHazardZoneInput input)
        {
            var normalizedInput = input ?? new IndustrialExplosionHazardZoneInput();

            // Cancelling the point pick returns before EnsureIndustryHostLayers, so a cancelled
            // command leaves neither layers nor entities behind.
            var center = _environment.DraftingService.PromptForPoint("请选择爆炸危险区域标识中心点");
            if (center == null)
            {
                return;
            }

            EnsureIndustryHostLayers();
            // The rectangle plus the two diagonals below form a boxed X centered on the picked
            // point; the diagonals reuse the same half-width and half-height as the box corners.
            DrawBoxOutline(center, normalizedInput.Width, normalizedInput.Height, HazardLayerName, 1);
            DrawLine(
                new CadPoint(center.X - normalizedInput.Width / 2.0, center.Y - normalizedInput.Height / 2.0),
                new CadPoint(center.X + normalizedInput.Width / 2.0, center.Y + normalizedInput.Height / 2.0),
                HazardLayerName,
                1);
            DrawLine(
                new CadPoint(center.X - normalizedInput.Width / 2.0, center.Y + normalizedInput.Height / 2.0),
                new CadPoint(center.X + normalizedInput.Width / 2.0, center.Y - normalizedInput.Height / 2.0),
                HazardLayerName,
                1);
            // Three text rows are spaced 520 drawing units apart: the zone name above the center,
            // the zone class on the center, and the medium below, the last in smaller text.
            DrawCenteredText(normalizedInput.ZoneName, new CadPoint(center.X, center.Y + 520.0), 260.0, HazardLayerName, 1);
            DrawCenteredText("爆炸危险区域 " + normalizedInput.ZoneClass, center, 260.0, HazardLayerName, 1);
            DrawCenteredText("介质: " + normalizedInput.Medium, new CadPoint(center.X, center.Y - 520.0), 200.0, HazardLayerName, 1);

            _environment.MessageService.WriteMessage(
                BuildInsertedMessage("爆炸危险区域", normalizedInput.ZoneName, HazardLayerName));
        }

        /// <summary>
        /// Unlike the nozzle command, this one has no numeric prompt; both values come through
        /// PromptText, so an empty reply uses the shown default.
        /// </summary>
        public void InsertEquipmentTag()
        {
            var tag = PromptText("请输入设备位号", "E-101");
            if (tag == null)
            {
                return;
            }

            var name = PromptText("请输入设备名称", "设备");
            if (name == null)
            {
                return;
            }

            InsertEquipmentTag(new IndustrialEquipmentTagInput
            {
                Tag = tag,
                Name = name
            });
        }

        public void InsertEquipmentTag(IndustrialEquipmentTagInput input)
        {
            var normalizedInput = input ?? new IndustrialEquipmentTagInput();

            var center = _environment.DraftingService.PromptForPoint("请选择设备位号插入点");
            if (center == null)
            {
                return;
            }

            EnsureIndustryHostLayers();
            // The circle is drawn with 32 segments, and the horizontal line then runs through it
            // and sticks out 250 units past the radius on both sides, so the tag sits above the
            // line and the name below it.
            DrawCircle(center, normalizedInput.Radius, 32, EquipmentLayerName, 3);
            DrawLine(
                new CadPoint(center.X - (normalizedInput.Radius + 250.0), center.Y),
                new CadPoint(center.X + (normalizedInput.Radius + 250.0), center.Y),
                EquipmentLayerName,
                3);
            DrawCenteredText(normalizedInput.Tag, new CadPoint(center.X, center.Y + 220.0), 260.0, EquipmentLayerName, 3);
            DrawCenteredText(normalizedInput.Name, new CadPoint(center.X, center.Y - 260.0), 200.0, EquipmentLayerName, 3);

            _environment.MessageService.WriteMessage(
                BuildInsertedMessage("设备位号", normalizedInput.Tag, EquipmentLayerName));
        }

        /// <summary>
        /// Cancelling any of the three text prompts returns without drawing or writing a message.
        /// </summary>
        public void InsertPipelineNumber()
        {
            var pipelineNumber = PromptText("请输入管道编号", "P-101");
            if (pipelineNumber == null)
            {
                return;
            }

            var mediumCode = PromptText("请输入介质代号", "W");
            if (mediumCode == null)
            {
                return;
            }

            var specification = PromptText("请输入管径/等级", "DN100-PN16");
            if (specification == null)
            {
                return;
            }

            InsertPipelineNumber(new IndustrialPipelineNumberInput
            {
                PipelineNumber = pipelineNumber,
                MediumCode = mediumCode,
                Specification = specification
            });
        }

        public void InsertPipelineNumber(IndustrialPipelineNumberInput input)
        {
            var normalizedInput = input ?? new IndustrialPipelineNumberInput();

            var start = _environment.DraftingService.PromptForPoint("请选择管道编号插入点");
            if (start == null)
            {
                return;
            }

            EnsureIndustryHostLayers();
            // The center line is centered on the picked point. For example, a CenterLineLength of
            // 3000 would run from X−1500 to X+1500 at the picked Y.
            var halfLength = normalizedInput.CenterLineLength / 2.0;
            DrawLine(
                new CadPoint(start.X - halfLength, start.Y),
                new CadPoint(start.X + halfLength, start.Y),
                PipelineLayerName,
                4);

            // The label box is centered 520 units above the line, and the three fields are joined
            // with " | " into one centered line inside it.
            var labelCenter = new CadPoint(start.X, start.Y + 520.0);
            DrawBoxOutline(labelCenter, normalizedInput.BoxWidth, normalizedInput.BoxHeight, PipelineLayerName, 4);
            DrawCenteredText(
                normalizedInput.PipelineNumber + " | " + normalizedInput.MediumCode + " | " + normalizedInput.Specification,
                labelCenter,
                200.0,
                PipelineLayerName,
                4);

            _environment.MessageService.WriteMessage(
                BuildInsertedMessage("管道编号", normalizedInput.PipelineNumber, PipelineLayerName));
        }

        public void InsertNozzleOrientation()
        {
            var equipmentTag = PromptText("请输入所属设备位号", "E-101");
            if (equipmentTag == null)
            {
                return;
            }

            var nozzleNumber = PromptText("请输入管口编号", "N1");
            if (nozzleNumber == null)
            {
                return;
            }

            // PromptDouble never returns a cancellation marker, so an empty or cancelled angle
            // reply still draws, using 90.
            var angle = PromptDouble("请输入管口方位角度，0=东，90=北", 90.0);
            InsertNozzleOrientation(new IndustrialNozzleOrientationInput
            {
                EquipmentTag = equipmentTag,
                NozzleNumber = nozzleNumber,
                AngleDegrees = angle
            });
        }

        public void InsertNozzleOrientation(IndustrialNozzleOrientationInput input)
        {
            var normalizedInput = input ?? new IndustrialNozzleOrientationInput();

            var center = _environment.DraftingService.PromptForPoint("请选择管口方位图插入点");
            if (center == null)
            {
                return;
            }

            EnsureIndustryHostLayers();
            // A 40-segment circle with horizontal and vertical diameters forms the compass rose
            // behind the nozzle arrow.
            DrawCircle(center, normalizedInput.Radius, 40, NozzleLayerName, 5);
            DrawLine(
                new CadPoint(center.X - normalizedInput.Radius, center.Y),
                new CadPoint(center.X + normalizedInput.Radius, center.Y),
                NozzleLayerName,
                5);
            DrawLine(
                new CadPoint(center.X, center.Y - normalizedInput.Radius),
                new CadPoint(center.X, center.Y + normalizedInput.Radius),
                NozzleLayerName,
                5);

            // Angles are counterclockwise from +X, matching the prompt's 0=east, 90=north. For
            // example, 90° gives π/2 radians, so the tip lands at (center.X, center.Y + Radius) on
            // the circle.
            var radians = (normalizedInput.AngleDegrees * Math.PI) / 180.0;
            var arrowTip = new CadPoint(
                center.X + Math.Cos(radians) * normalizedInput.Radius,
                center.Y + Math.Sin(radians) * normalizedInput.Radius);
            DrawLine(center, arrowTip, NozzleLayerName, 5);
            DrawArrowHead(arrowTip, radians, NozzleLayerName, 5);

            // Compass letters sit 260 units outside the circle on each axis; the summary label
            // goes 620 below center, clear of the "S" letter.
            DrawCenteredText("N", new CadPoint(center.X, center.Y + normalizedInput.Radius + 260.0), 200.0, NozzleLayerName, 5);
            DrawCenteredText("E", new CadPoint(center.X + normalizedInput.Radius + 260.0, center.Y), 200.0, NozzleLayerName, 5);
            DrawCenteredText("S", new CadPoint(center.X, center.Y - normalizedInput.Radius - 260.0), 200.0, NozzleLayerName, 5);
            DrawCenteredText("W", new CadPoint(center.X - normalizedInput.Radius - 260.0, center.Y), 200.0, NozzleLayerName, 5);
            // "0.#" with the invariant culture prints at most one decimal and no trailing zero, so
            // 90 prints "90" and 22.5 prints "22.5".
            DrawCenteredText(
                normalizedInput.EquipmentTag + " / " + normalizedInput.NozzleNumber + " / " + normalizedInput.AngleDegrees.ToString("0.#", CultureInfo.InvariantCulture) + "°",
                new CadPoint(center.X, center.Y - normalizedInput.Radius - 620.0),
                200.0,
                NozzleLayerName,
                5);

            _environment.MessageService.WriteMessage(
                BuildInsertedMessage("管口方位", normalizedInput.EquipmentTag + "-" + normalizedInput.NozzleNumber, NozzleLayerName));
        }

        public string BuildRuntimeSummary()
        {
            return "智慧工业子功能已接入正式宿主绘图链路: 爆炸危险区域、设备位号、管道编号、管口方位。";
        }

        /// <summary>
        /// Called on every insert and always passes all four layers, whichever annotation is being
        /// drawn.
        /// </summary>
        private void EnsureIndustryHostLayers()
        {
            _environment.LayerService.EnsureLayers(new[]
            {
                new CadLayerDefinition(HazardLayerName, 1),
                new CadLayerDefinition(EquipmentLayerName, 3),
                new CadLayerDefinition(PipelineLayerName, 4),
                new CadLayerDefinition(NozzleLayerName, 5)
            });
        }

        /// <summary>
        /// Returns null only when the input service returns null, which callers treat as cancel. A
        /// blank or whitespace reply returns the default, and any other reply is trimmed, so "
        /// E-102 " becomes "E-102".
        /// </summary>
        private string PromptText(string prompt, string defaultValue)
        {
            var value = _environment.InputService.PromptForString(prompt + " <" + defaultValue + ">");
            if (value == null)
            {
                return null;
            }

            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        /// <summary>
        /// Blank input and a null reply both return the default, so this prompt cannot cancel a
        /// command. Parsing tries the invariant culture first and then the current culture. For
        /// example, "45.5" gives 45.5, while "abc" fails both, writes a warning and returns 90 for
        /// the nozzle prompt.
        /// </summary>
        private double PromptDouble(string prompt, double defaultValue)
        {
            var value = _environment.InputService.PromptForString(
                prompt + " <" + defaultValue.ToString("0.#", CultureInfo.InvariantCulture) + ">");
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            double parsed;
            if (double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                || double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
            {
                return parsed;
            }

            _environment.MessageService.WriteMessage("输入角度无效，已使用默认值: " + defaultValue.ToString("0.#", CultureInfo.InvariantCulture));
            return defaultValue;
        }

        private void DrawBoxOutline(CadPoint center, double width, double height, string layerName, short colorIndex)
        {
            // Corners go counterclockwise from bottom-left, and the polyline is closed so the
            // fourth corner joins back to the first.
            var vertices = new[]
            {
                new CadPoint(center.X - width / 2.0, center.Y - height / 2.0),
                new CadPoint(center.X + width / 2.0, center.Y - height / 2.0),
                new CadPoint(center.X + width / 2.0, center.Y + height / 2.0),
                new CadPoint(center.X - width / 2.0, center.Y + height / 2.0)
            };
            _environment.DraftingService.DrawPolyline(vertices, true, layerName, colorIndex);
        }

        /// <summary>
        /// Approximates a circle with a closed polyline rather than a true arc. Segment counts
        /// below 12 are raised to 12; with 32 segments each step is 11.25°, and vertex 0 lies at
        /// angle 0, straight east of the center.
        /// </summary>
        private void DrawCircle(CadPoint center, double radius, int segmentCount, string layerName, short colorIndex)
        {
            var vertices = new List<CadPoint>();
            var effectiveSegments = Math.Max(12, segmentCount);
            for (var index = 0; index < effectiveSegments; index++)
            {
                var angle = (Math.PI * 2.0 * index) / effectiveSegments;
                vertices.Add(new CadPoint(
                    center.X + Math.Cos(angle) * radius,
                    center.Y + Math.Sin(angle) * radius));
            }

            _environment.DraftingService.DrawPolyline(vertices, true, layerName, colorIndex);
        }

        /// <summary>
        /// Two 280-unit barbs leave the tip at ±π/7 from the arrow's direction, pointing back
        /// toward the center. For 90°, the barbs end about 121.5 units left and right and 252.3
        /// units below the tip.
        /// </summary>
        private void DrawArrowHead(CadPoint tip, double radians, string layerName, short colorIndex)
        {
            var left = new CadPoint(
                tip.X - Math.Cos(radians - Math.PI / 7.0) * 280.0,
                tip.Y - Math.Sin(radians - Math.PI / 7.0) * 280.0);
            var right = new CadPoint(
                tip.X - Math.Cos(radians + Math.PI / 7.0) * 280.0,
                tip.Y - Math.Sin(radians + Math.PI / 7.0) * 280.0);
            DrawLine(tip, left, layerName, colorIndex);
            DrawLine(tip, right, layerName, colorIndex);
        }

        /// <summary>
        /// A straight segment is an open two-vertex polyline, so every drawn element on these
        /// layers is a polyline or text.
        /// </summary>
        private void DrawLine(CadPoint start, CadPoint end, string layerName, short colorIndex)
        {
            _environment.DraftingService.DrawPolyline(new[] { start, end }, false, layerName, colorIndex);
        }

        private void DrawCenteredText(string text, CadPoint position, double height, string layerName, short colorIndex)
        {
            _environment.DraftingService.DrawText(
                text,
                position,
                height,
                layerName,
                colorIndex,
                CadTextAlignment.Center);
        }

        /// <summary>
        /// Builds three lines: feature and identifier, then layer, then a status line. The last
        /// line is appended without a trailing newline.
        /// </summary>
        private static string BuildInsertedMessage(string featureName, string identifier, string layerName)
        {
            var builder = new StringBuilder();
            builder.AppendLine(featureName + "已插入: " + identifier);
            builder.AppendLine("图层: " + layerName);
            builder.Append("状态: 已生成宿主 CAD 图元，可继续扩展专用计算或校核规则。");
            return builder.ToString();
        }
    }
}
