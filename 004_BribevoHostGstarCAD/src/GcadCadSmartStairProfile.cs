using System;
using System.Runtime.Serialization;
#if AUTOCAD
using StairProfile = Bribevo.Host.AutoCAD.AutoCadSmartStairProfile;
#else
using StairProfile = Bribevo.Host.GstarCAD.GcadCadSmartStairProfile;
#endif

// AutoCAD builds this file too, under its define, as AutoCadSmartStairProfile.
#if AUTOCAD
namespace Bribevo.Host.AutoCAD
#else
namespace Bribevo.Host.GstarCAD
#endif
{
    #region 配置模型 / 业务规则 / 数据处理 / 插入 / 保存面板

    /// <summary>
    /// 楼梯剖面配置持久化模型。
    /// 
    /// <para>保存楼梯剖面详图的完整参数状态，并按首层、二层、标准层、顶层和机房层
    /// 分别保存分层参数；同时提供参数规范化和派生值计算。</para>
    /// </summary>
    [DataContract]
#if AUTOCAD
    internal sealed class AutoCadSmartStairProfile
#else
    internal sealed class GcadCadSmartStairProfile
#endif
    {
        /// <summary>
        /// This 100 is used as the lower bound for beam width, wall thickness and column sizes, as
        /// the upper bound for finish and protection thickness, and as the replacement slab
        /// thickness in Normalize. Changing it shifts all of these together.
        /// </summary>
        private const double AxisToWallOffset = 100.0;

        /// <summary>
        /// The level keys, as NormalizeLevelKey accepts them.
        /// </summary>
        public const string FloorFirst = "First";
        public const string FloorSecond = "Second";
        public const string FloorStandard = "Standard";
        public const string FloorTop = "Top";
        public const string FloorMachine = "Machine";

        /// <summary>
        /// 标记将CAD中的填充图案分解为线段。
        /// </summary>
        [DataMember]
        public bool ExplodeHatch { get; set; }

        /// <summary>
        /// 首层参数。
        /// </summary>
        [DataMember]
        public StairLevelParameters FirstFloorParameters { get; set; }

        /// <summary>
        /// 二层参数。
        /// </summary>
        [DataMember]
        public StairLevelParameters SecondFloorParameters { get; set; }

        /// <summary>
        /// 标准层参数。
        /// </summary>
        [DataMember]
        public StairLevelParameters StandardFloorParameters { get; set; }

        /// <summary>
        /// 顶层参数。
        /// </summary>
        [DataMember]
        public StairLevelParameters TopFloorParameters { get; set; }

        /// <summary>
        /// 机房层参数。
        /// </summary>
        [DataMember]
        public StairLevelParameters MachineRoomFloorParameters { get; set; }

        /// <summary>
        /// 作为块插入。
        /// </summary>
        [DataMember]
        public bool AsBlock { get; set; }

        /// <summary>
        /// 旋转角，单位：度。
        /// </summary>
        [DataMember]
        public double RotationAngle { get; set; }

        /// <summary>
        /// 启用变形缝。
        /// </summary>
        [DataMember]
        public bool EnableExpansionJoint { get; set; }

        /// <summary>
        /// 楼层平台降低值。
        /// </summary>
        [DataMember]
        public double FloorPlatformDrop { get; set; }

        /// <summary>
        /// 休息平台降低值。
        /// </summary>
        [DataMember]
        public double RestPlatformDrop { get; set; }

        /// <summary>
        /// 剖面门偏移。
        /// </summary>
        [DataMember]
        public double SectionDoorOffset { get; set; }

        /// <summary>
        /// Rotation for the open-source algorithm format, in degrees. Normalize clamps it to
        /// -360..360 separately from RotationAngle.
        /// </summary>
        [DataMember]
        public double OpenSourceRotationAngle { get; set; }

        /// <summary>
        /// 按当前业务规则构建一个经过规范化整理的楼梯参数 profile。
        /// 
        /// <para>返回值始终是一个全新对象。</para>
        /// </summary>
        public static StairProfile CreateDefault()
        {
            // A fresh instance starts with the "First" level and no stored level sets. Normalize
            // therefore copies the shared defaults into the First level instead of loading from
            // it.
            return Normalize(new StairProfile());
        }

        // 将用户输入参数规范化为内部可执行的标准参数集合。
        // 这一步不做绘图，只整理数据范围、默认值和上下层参数。
        public static StairProfile Normalize(StairProfile profile)
        {
            // A null input is replaced by a new default object, so the result is never null. In
            // every other case the same instance is changed in place and returned.
            profile = profile ?? new StairProfile();
            profile.DetailScale = NormalizeText(profile.DetailScale, "1:25");
            profile.DrawingType = NormalizeText(profile.DrawingType, "楼梯剖面详图");
            profile.RunType = NormalizeText(profile.RunType, "双跑");
            profile.FirstRunSide = NormalizeText(profile.FirstRunSide, "Right");
            profile.FloorType = NormalizeText(profile.FloorType, "Standard");
            // Unknown level keys fall back to "First" rather than to the standard level.
            profile.ActiveParameterLevel = NormalizeLevelKey(profile.ActiveParameterLevel);
            // Known English category keys are turned into their Chinese labels, so saved keys and
            // labels end up the same.
            profile.StairCategory = NormalizeStairCategory(profile.StairCategory);
            // This must be checked before EnsureLevelParameters runs, because that call fills
            // every null slot. After it, every level would look loaded.
            bool controlFloorParametersLoaded = profile.FirstFloorParameters != null
                || profile.SecondFloorParameters != null
                || profile.StandardFloorParameters != null
                || profile.TopFloorParameters != null
                || profile.MachineRoomFloorParameters != null;
            // After this call all five level slots are non-null, so GetLevelParameters below never
            // returns null.
            profile.EnsureLevelParameters();
            if (controlFloorParametersLoaded)
            {
                // Loaded level values overwrite the shared fields here, before the clamping below.
                // This way values read from a saved level are range-checked as well.
                profile.ApplyActiveLevelParameters();
            }
            else
            {
                // With no stored levels, the shared values seed the active level, so they are not
                // replaced by level defaults.
                profile.SaveCurrentToActiveLevel();
            }

            // The range clamps run after the level values are applied. A NaN or infinite value
            // becomes the lower bound, not zero.
            profile.LeftFlightWidth = Clamp(profile.LeftFlightWidth, 500.0, 4000.0);
            profile.RightFlightWidth = Clamp(profile.RightFlightWidth, 500.0, 4000.0);
            profile.WellWidth = Clamp(profile.WellWidth, 0.0, 1000.0);
            profile.TotalStairWidth = Clamp(profile.TotalStairWidth, 1000.0, 10000.0);
            profile.LandingPlatformWidth = Clamp(profile.LandingPlatformWidth, 600.0, 4000.0);
            profile.FloorPlatformWidth = Clamp(profile.FloorPlatformWidth, 0.0, 4000.0);
            profile.TotalStairDepth = Clamp(profile.TotalStairDepth, 1200.0, 12000.0);
            profile.LeftRunHeight = Clamp(profile.LeftRunHeight, 0.0, 10000.0);
            profile.RightRunHeight = Clamp(profile.RightRunHeight, 0.0, 10000.0);
            profile.LeftStepCount = (int)Clamp(profile.LeftStepCount, 1.0, 60.0);
            profile.RightStepCount = (int)Clamp(profile.RightStepCount, 1.0, 60.0);
            profile.LeftTreadWidth = Clamp(profile.LeftTreadWidth, 120.0, 500.0);
            profile.RightTreadWidth = Clamp(profile.RightTreadWidth, 120.0, 500.0);
            // TotalStepCount is clamped before FirstRunStepCount because it is that clamp's upper
            // bound. Both are recomputed again further down.
            profile.TotalStepCount = (int)Clamp(profile.TotalStepCount, 2.0, 200.0);
            // This clamp is an interim value only; line 265 overwrites it with the left step
            // count.
            profile.FirstRunStepCount = (int)Clamp(profile.FirstRunStepCount, 1.0, profile.TotalStepCount);
            profile.RotationAngle = Clamp(profile.RotationAngle, -360.0, 360.0);
            profile.TreadCount = (int)Clamp(profile.TreadCount, 2.0, 60.0);
            profile.TotalFloorHeight = Clamp(profile.TotalFloorHeight, 1000.0, 10000.0);
            profile.FlightWidth = Clamp(profile.FlightWidth, 500.0, 4000.0);
            profile.RiserHeight = Clamp(profile.RiserHeight, 80.0, 260.0);
            profile.TreadDepth = Clamp(profile.TreadDepth, 120.0, 500.0);
            profile.FrontNosing = Clamp(profile.FrontNosing, 0.0, 30.0);
            profile.StepNoseRadius = Clamp(profile.StepNoseRadius, 0.0, 50.0);
            profile.StairSlabThickness = Clamp(profile.StairSlabThickness, 60.0, 500.0);
            profile.BottomPlaster = Clamp(profile.BottomPlaster, 0.0, 60.0);
            profile.StartUpstand = Clamp(profile.StartUpstand, 0.0, 200.0);
            profile.SupportSeatLength = Clamp(profile.SupportSeatLength, 60.0, 400.0);
            profile.FloorPlatformDepth = Clamp(profile.FloorPlatformDepth, 600.0, 4000.0);
            profile.RestPlatformDepth = Clamp(profile.RestPlatformDepth, 600.0, 4000.0);
            profile.PlatformSlabThickness = Clamp(profile.PlatformSlabThickness, 60.0, 500.0);
            profile.FloorPlatformDrop = Clamp(profile.FloorPlatformDrop, 0.0, 300.0);
            profile.RestPlatformDrop = Clamp(profile.RestPlatformDrop, 0.0, 300.0);
            profile.SafetyWarningWidth = Clamp(profile.SafetyWarningWidth, 60.0, 300.0);
            profile.StairWidth = Clamp(profile.StairWidth, 700.0, 3000.0);
            profile.BeamWidth = Clamp(profile.BeamWidth, AxisToWallOffset, 1000.0);
            profile.BeamHeight = Clamp(profile.BeamHeight, 120.0, 1500.0);
            profile.WallThickness = Clamp(profile.WallThickness, AxisToWallOffset, 1000.0);
            profile.ColumnWidth = Clamp(profile.ColumnWidth, AxisToWallOffset, 2000.0);
            profile.ColumnHeight = Clamp(profile.ColumnHeight, AxisToWallOffset, 2000.0);
            profile.AntiSlipSlotWidth = Clamp(profile.AntiSlipSlotWidth, 0.0, 30.0);
            profile.WaterDripOffset = Clamp(profile.WaterDripOffset, 0.0, 50.0);
            // The finish and protection thicknesses are capped at AxisToWallOffset (100).
            profile.StepFinishThickness = Clamp(profile.StepFinishThickness, 0.0, AxisToWallOffset);
            profile.RiserFinishThickness = Clamp(profile.RiserFinishThickness, 0.0, AxisToWallOffset);
            profile.StairEdgeBand = NormalizeText(profile.StairEdgeBand, "水泥砂浆压光");
            profile.CornerStyle = NormalizeText(profile.CornerStyle, "倒角");
            profile.RailingHeight = Clamp(profile.RailingHeight, 800.0, 1800.0);
            profile.HandrailHeight = Clamp(profile.HandrailHeight, 700.0, 1400.0);
            profile.SectionDoorSide = NormalizeText(profile.SectionDoorSide, "None");
            profile.SectionDoorOffset = Clamp(profile.SectionDoorOffset, 0.0, 4000.0);
            profile.SectionDoorHeight = Clamp(profile.SectionDoorHeight, 1200.0, 4000.0);
            profile.SectionWindowSide = NormalizeText(profile.SectionWindowSide, "Right");
            profile.SectionWindowOffset = Clamp(profile.SectionWindowOffset, 0.0, 4000.0);
            profile.SectionWindowHeight = Clamp(profile.SectionWindowHeight, 300.0, 4000.0);
            profile.BalusterSpacing = Clamp(profile.BalusterSpacing, 60.0, 300.0);
            profile.HandrailDiameter = Clamp(profile.HandrailDiameter, 20.0, 120.0);
            profile.HandrailMaterial = NormalizeText(profile.HandrailMaterial, "不锈钢");
            profile.WaterproofThickness = Clamp(profile.WaterproofThickness, 0.0, 50.0);
            profile.ProtectionThickness = Clamp(profile.ProtectionThickness, 0.0, AxisToWallOffset);
            profile.InsulationThickness = Clamp(profile.InsulationThickness, 0.0, 200.0);
            profile.SkirtingHeight = Clamp(profile.SkirtingHeight, 0.0, 500.0);
            profile.WaterproofUpturnHeight = Clamp(profile.WaterproofUpturnHeight, 0.0, 800.0);
            profile.DrainSlopePercent = Clamp(profile.DrainSlopePercent, 0.0, 10.0);
            profile.DimensionTextHeight = Clamp(profile.DimensionTextHeight, 2.0, 20.0);
            profile.ArrowSize = Clamp(profile.ArrowSize, 1.0, 20.0);
            profile.LeaderOffset = Clamp(profile.LeaderOffset, 1.0, 200.0);
            profile.ElevationMarkScale = Clamp(profile.ElevationMarkScale, 0.2, 20.0);
            profile.DimensionLayer = NormalizeText(profile.DimensionLayer, "jz-楼梯标注");
            profile.NoteText = NormalizeText(profile.NoteText, "按现行规范校核踏步尺寸与栏杆高度。");
            // Uses local time, and only when the stored text is blank. An existing timestamp is
            // kept as it is.
            profile.UpdatedTime = NormalizeText(profile.UpdatedTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            profile.OpenSourceRunType = NormalizeText(profile.OpenSourceRunType, "双跑");
            profile.OpenSourceTotalHeight = Clamp(profile.OpenSourceTotalHeight, 1000.0, 12000.0);
            profile.OpenSourceLowerStepCount = (int)Clamp(profile.OpenSourceLowerStepCount, 1.0, 60.0);
            // The upper step count may be 0 here, unlike the lower count. Line 279 turns 0 back
            // into the lower count for double-run types.
            profile.OpenSourceUpperStepCount = (int)Clamp(profile.OpenSourceUpperStepCount, 0.0, 60.0);
            profile.OpenSourceLowerTreadWidth = Clamp(profile.OpenSourceLowerTreadWidth, 120.0, 500.0);
            profile.OpenSourceUpperTreadWidth = Clamp(profile.OpenSourceUpperTreadWidth, 120.0, 500.0);
            profile.OpenSourceEntryPlatformWidth = Clamp(profile.OpenSourceEntryPlatformWidth, 600.0, 4000.0);
            profile.OpenSourceLandingWidth = Clamp(profile.OpenSourceLandingWidth, 600.0, 4000.0);
            profile.OpenSourceBeamWidth = Clamp(profile.OpenSourceBeamWidth, 120.0, 1000.0);
            profile.OpenSourceBeamHeight = Clamp(profile.OpenSourceBeamHeight, 120.0, 1500.0);
            profile.OpenSourceSlabThickness = Clamp(profile.OpenSourceSlabThickness, 60.0, 500.0);
            profile.OpenSourceBottomPlaster = Clamp(profile.OpenSourceBottomPlaster, 0.0, 60.0);
            profile.OpenSourceRotationAngle = Clamp(profile.OpenSourceRotationAngle, -360.0, 360.0);
            profile.StandardFloorStartLevel = (int)Clamp(profile.StandardFloorStartLevel, 3.0, 200.0);
            // The end level is clamped with the start level as its minimum, so the end is never
            // below the start. For example, start 5 and end 3 give end 5.
            profile.StandardFloorEndLevel = (int)Clamp(profile.StandardFloorEndLevel, profile.StandardFloorStartLevel, 200.0);
            // A slab thickness of exactly 120 (within 0.001) is stored as AxisToWallOffset (100).
            // Any other value inside 60..500 is kept.
            if (Math.Abs(profile.StairSlabThickness - 120.0) < 0.001)
            {
                profile.StairSlabThickness = AxisToWallOffset;
            }

            // A beam height of exactly 300 (within 0.001) is stored as 400. Other values inside
            // 120..1500 are kept.
            if (Math.Abs(profile.BeamHeight - 300.0) < 0.001)
            {
                profile.BeamHeight = 400.0;
            }

            // Run heights were clamped to at least 0, so "<= 0" means unset. If both are unset,
            // the floor height is split in two. For example, 3300 gives 1650 and 1650. Math.Round
            // rounds halves to even, so 3301 gives 1650 on the left and 1651 on the right. After
            // this block at least one height is positive.
            if (profile.LeftRunHeight <= 0.0 && profile.RightRunHeight <= 0.0)
            {
                profile.LeftRunHeight = Math.Round(profile.TotalFloorHeight * 0.5, 0);
                profile.RightRunHeight = Math.Round(profile.TotalFloorHeight - profile.LeftRunHeight, 0);
            }
            else if (profile.LeftRunHeight <= 0.0)
            {
                // A single unset run stays at zero, so the profile is treated as single-run.
                profile.LeftRunHeight = 0.0;
            }
            else if (profile.RightRunHeight <= 0.0)
            {
                profile.RightRunHeight = 0.0;
            }

            // Riser height is run height divided by step count, rounded to whole units. For
            // example, 1650 / 11 = 150. The step count was clamped to at least 1, and Math.Max
            // guards the division anyway.
            profile.LeftRiserHeight = Math.Round(profile.LeftRunHeight / Math.Max(profile.LeftStepCount, 1), 0);
            profile.RightRiserHeight = Math.Round(profile.RightRunHeight / Math.Max(profile.RightStepCount, 1), 0);
            // Step counts are at least 1 and flight widths at least 500 here, so usability depends
            // only on the run heights. After the block above at least one is positive. One usable
            // run gives single-run; with two, a stored single-run type is turned into double-run.
            bool leftRunInactive = profile.HasUsableLeftRun() && !profile.HasUsableRightRun();
            bool rightRunInactive = profile.HasUsableRightRun() && !profile.HasUsableLeftRun();
            if (leftRunInactive || rightRunInactive)
            {
                profile.RunType = "单跑";
            }
            else if (string.Equals(profile.RunType, "单跑", StringComparison.OrdinalIgnoreCase))
            {
                profile.RunType = "双跑";
            }

            // The plan length uses step count minus one per run. For example, (11 - 1) * 280 =
            // 2800.
            double dominantPlanRunLength = profile.GetDominantPlanRunLength();
            profile.TotalStairWidth = Clamp(profile.TotalStairWidth, 1000.0, 10000.0);
            // The floor platform width is derived, not taken from input. It is depth minus
            // landing, dominant run and a fixed 200. Defaults give 5200 - 1200 - 2800 - 200 =
            // 1000, clamped to 0..4000.
            profile.FloorPlatformWidth = Clamp(
                profile.TotalStairDepth - profile.LandingPlatformWidth - dominantPlanRunLength - 200.0,
                0.0,
                4000.0);
            profile.TotalStairDepth = Clamp(profile.TotalStairDepth, 1200.0, 12000.0);
            // The summary fields from here to line 272 are recomputed from the left and right run
            // values. Any values loaded for them are discarded.
            profile.TotalFloorHeight = profile.GetEffectiveTotalHeight();
            profile.TotalStepCount = profile.GetEffectiveTotalStepCount();
            profile.FirstRunStepCount = Math.Max(1, profile.LeftStepCount);
            profile.FlightWidth = profile.GetPrimaryFlightWidth();
            profile.TreadDepth = profile.GetPrimaryTreadWidth();
            profile.RiserHeight = profile.GetPrimaryRiserHeight();
            // TreadCount is total steps minus one, with at least 2. For example, 22 steps give 21
            // treads.
            profile.TreadCount = Math.Max(profile.TotalStepCount - 1, 2);
            // The rest and floor platform depths mirror their width fields. Their own clamps above
            // are then overwritten.
            profile.RestPlatformDepth = profile.LandingPlatformWidth;
            profile.FloorPlatformDepth = profile.FloorPlatformWidth;
            profile.StairWidth = Math.Max(profile.LeftFlightWidth, profile.RightFlightWidth);
            // For the open-source single-run type the upper count is forced to 0. For double-run,
            // a count of 0 copies the lower count.
            if (string.Equals(profile.OpenSourceRunType, "单跑", StringComparison.OrdinalIgnoreCase))
            {
                profile.OpenSourceUpperStepCount = 0;
            }
            else if (profile.OpenSourceUpperStepCount <= 0)
            {
                profile.OpenSourceUpperStepCount = profile.OpenSourceLowerStepCount;
            }

            // The normalized shared values are written back, so the active level always holds
            // clamped data after Normalize.
            profile.SaveCurrentToActiveLevel();
            return profile;
        }

        /// <summary>
        /// 切换当前需要展示和编辑的上下层参数级别。
        /// 
        /// <para>切换后把目标级别参数同步到对象状态。</para>
        /// </summary>
        public void SetActiveParameterLevel(string levelKey)
        {
            // FloorType is kept equal to the normalized level key.
            ActiveParameterLevel = NormalizeLevelKey(levelKey);
            FloorType = ActiveParameterLevel;
            EnsureLevelParameters();
            // Shared values are overwritten from the target level without first being saved to the
            // previously active level. Call SaveCurrentToActiveLevel before switching to keep
            // edits. Applied values are not clamped here.
            ApplyActiveLevelParameters();
        }

        /// <summary>
        /// 获取当前激活级别的参数。
        /// </summary>
        public StairLevelParameters GetActiveLevelParameters()
        {
            EnsureLevelParameters();
            // Returns the stored instance, not a copy, so changes to it change the profile.
            return GetLevelParameters(ActiveParameterLevel);
        }

        /// <summary>
        /// 将当前共享参数区域的值回写到当前激活的上下层参数集合。
        /// </summary>
        public void SaveCurrentToActiveLevel()
        {
            EnsureLevelParameters();
            StairLevelParameters target = GetLevelParameters(ActiveParameterLevel);
            // This guard is not reachable after EnsureLevelParameters, but it keeps the method
            // safe to run on its own.
            if (target == null)
            {
                return;
            }

            // This copies exactly the fields that ApplyLevelParameters reads back. If a field is
            // added to one method, it must be added to the other.
            target.RunType = RunType;
            target.FirstRunSide = FirstRunSide;
            target.TotalStairWidth = TotalStairWidth;
            target.TotalStairDepth = TotalStairDepth;
            target.LeftFlightWidth = LeftFlightWidth;
            target.WellWidth = WellWidth;
            target.RightFlightWidth = RightFlightWidth;
            target.LandingPlatformWidth = LandingPlatformWidth;
            target.FloorPlatformWidth = FloorPlatformWidth;
            target.LeftRunHeight = LeftRunHeight;
            target.RightRunHeight = RightRunHeight;
            target.LeftStepCount = LeftStepCount;
            target.RightStepCount = RightStepCount;
            target.LeftTreadWidth = LeftTreadWidth;
            target.RightTreadWidth = RightTreadWidth;
            target.WallThickness = WallThickness;
            target.RotationAngle = RotationAngle;
            target.HandrailHeight = HandrailHeight;
            target.SectionDoorSide = SectionDoorSide;
            target.SectionDoorOffset = SectionDoorOffset;
            target.SectionDoorHeight = SectionDoorHeight;
            target.SectionWindowSide = SectionWindowSide;
            target.SectionWindowOffset = SectionWindowOffset;
            target.SectionWindowHeight = SectionWindowHeight;
            // Set on every save. Nothing shown here resets it to false.
            target.HasStoredValues = true;
        }

        /// <summary>
        /// 将当前激活级别的参数应用到对象内的共享参数。
        /// </summary>
        public void ApplyActiveLevelParameters()
        {
            EnsureLevelParameters();
            // Applies the level values without clamping; only Normalize clamps them.
            ApplyLevelParameters(GetLevelParameters(ActiveParameterLevel));
            FloorType = ActiveParameterLevel;
        }

        /// <summary>
        /// 确保各级别的参数对象均已创建。
        /// </summary>
        public void EnsureLevelParameters()
        {
            if (FirstFloorParameters == null)
            {
                FirstFloorParameters = StairLevelParameters.CreateDefault();
            }

            if (SecondFloorParameters == null)
            {
                SecondFloorParameters = StairLevelParameters.CreateDefault();
            }

            if (StandardFloorParameters == null)
            {
                StandardFloorParameters = StairLevelParameters.CreateDefault();
            }

            if (TopFloorParameters == null)
            {
                TopFloorParameters = StairLevelParameters.CreateDefault();
            }

            if (MachineRoomFloorParameters == null)
            {
                MachineRoomFloorParameters = StairLevelParameters.CreateDefault();
            }
        }

        // 踢面数：踏面数加一，至少为一。
        public int GetRiserCount()
        {
            // For example, 21 treads give 22 risers. A negative TreadCount still gives at least 1.
            return Math.Max(1, TreadCount + 1);
        }

        /// <summary>
        /// 按踢面数和单级高度计算总高度。
        /// </summary>
        public double GetComputedTotalHeight()
        {
            // For example, 22 risers * 150 = 3300, rounded to whole units.
            return Math.Round(GetRiserCount() * RiserHeight, 0);
        }

        /// <summary>
        /// 按踏面数和踏步宽计算梯段水平长度。
        /// </summary>
        public double GetComputedRunLength()
        {
            // This uses treads minus one. For example, (21 - 1) * 280 = 5600. A TreadCount of 1 or
            // less gives 0.
            return Math.Round(Math.Max(0, TreadCount - 1) * TreadDepth, 0);
        }

        /// <summary>
        /// 判断左跑参数是否可用。
        /// </summary>
        /// <remarks>
        /// <para>只检查高度、级数、净宽是否均大于零，不判断规范合理性；
        /// 单跑识别和总楼梯汇总都依赖本方法。</para>
        /// </remarks>
        public bool HasUsableLeftRun()
        {
            // Only the three values for a run are checked. The same test is used for single-run
            // detection, totals and the primary values.
            return LeftRunHeight > 0.0 && LeftStepCount > 0 && LeftFlightWidth > 0.0;
        }

        /// <summary>
        /// 判断右跑参数是否可用。
        /// </summary>
        public bool HasUsableRightRun()
        {
            return RightRunHeight > 0.0 && RightStepCount > 0 && RightFlightWidth > 0.0;
        }

        /// <summary>
        /// 根据左右跑是否都可用计算总级数。
        /// </summary>
        public int GetEffectiveTotalStepCount()
        {
            // Both runs are added only when both are usable and the effective type is not
            // single-run. The result is at least 2. For example, 11 + 11 = 22.
            if (HasUsableLeftRun() && HasUsableRightRun() && !GetEffectiveRunType().Contains("单跑"))
            {
                return Math.Max(2, LeftStepCount + RightStepCount);
            }

            // If neither run is usable, the right run's count is used and then raised to at least
            // 2.
            return Math.Max(2, HasUsableLeftRun() ? LeftStepCount : RightStepCount);
        }

        /// <summary>
        /// 根据左右跑是否都可用计算总高度。
        /// </summary>
        public double GetEffectiveTotalHeight()
        {
            // Follows the same rule as the step count. The result is raised to at least 1000. For
            // example, 1650 + 1650 = 3300.
            if (HasUsableLeftRun() && HasUsableRightRun() && !GetEffectiveRunType().Contains("单跑"))
            {
                return Math.Max(1000.0, LeftRunHeight + RightRunHeight);
            }

            return Math.Max(1000.0, HasUsableLeftRun() ? LeftRunHeight : RightRunHeight);
        }

        /// <summary>
        /// 返回主梯段踏面宽：优先左跑，其次右跑。
        /// </summary>
        public double GetPrimaryTreadWidth()
        {
            if (HasUsableLeftRun()) return LeftTreadWidth;
            if (HasUsableRightRun()) return RightTreadWidth;
            // Falls back to the stored TreadDepth when neither run is usable.
            return TreadDepth;
        }

        /// <summary>
        /// 返回主梯段踢面高度：优先左跑，其次右跑。
        /// </summary>
        public double GetPrimaryRiserHeight()
        {
            if (HasUsableLeftRun()) return LeftRiserHeight;
            if (HasUsableRightRun()) return RightRiserHeight;
            return RiserHeight;
        }

        /// <summary>
        /// 返回主梯段跑宽：左右跑都可用时取较大值。
        /// </summary>
        public double GetPrimaryFlightWidth()
        {
            // When both runs are usable, the wider one is taken whatever the run type.
            if (HasUsableLeftRun() && HasUsableRightRun()) return Math.Max(LeftFlightWidth, RightFlightWidth);
            if (HasUsableLeftRun()) return LeftFlightWidth;
            if (HasUsableRightRun()) return RightFlightWidth;
            return FlightWidth;
        }

        /// <summary>
        /// 计算左跑长度。
        /// </summary>
        /// <remarks>
        /// <para>左跑长度按左跑级数和左跑踏面宽计算。</para>
        /// </remarks>
        public double GetLeftRunLength()
        {
            // This uses the full step count. For example, 11 * 280 = 3080. The plan length in
            // GetDominantPlanRunLength uses count minus one, which gives 2800.
            return Math.Max(0, LeftStepCount) * LeftTreadWidth;
        }

        /// <summary>
        /// 计算右跑长度。
        /// </summary>
        public double GetRightRunLength()
        {
            return Math.Max(0, RightStepCount) * RightTreadWidth;
        }

        /// <summary>
        /// 计算主梯段长度：双跑时取左右跑中较长者。
        /// </summary>
        public double GetDominantRunLength()
        {
            // For a single-run type only one run is measured: the left if usable, otherwise the
            // right.
            if (HasUsableLeftRun() && HasUsableRightRun() && !GetEffectiveRunType().Contains("单跑"))
            {
                return Math.Max(GetLeftRunLength(), GetRightRunLength());
            }

            return HasUsableLeftRun() ? GetLeftRunLength() : GetRightRunLength();
        }

        /// <summary>
        /// 根据左右跑可用性修正跑数类型。
        /// </summary>
        public string GetEffectiveRunType()
        {
            // One usable run alone forces single-run whatever RunType says. If both runs or
            // neither are usable, the stored type is used, with double-run as the default.
            if (HasUsableLeftRun() && !HasUsableRightRun()) return "单跑";
            if (!HasUsableLeftRun() && HasUsableRightRun()) return "单跑";
            return NormalizeText(RunType, "双跑");
        }

        // 开源算法格式：总级数。
        public int GetOpenSourceTotalStepCount()
        {
            // For single-run the upper count is ignored even if nonzero. The total is at least 1.
            // For example, 11 + 11 = 22.
            int upper = string.Equals(OpenSourceRunType, "单跑", StringComparison.OrdinalIgnoreCase)
                ? 0
                : OpenSourceUpperStepCount;
            return Math.Max(1, OpenSourceLowerStepCount + Math.Max(0, upper));
        }

        /// <summary>
        /// 返回开源算法格式楼梯的踢面高度。
        /// </summary>
        public double GetOpenSourceRiserHeight()
        {
            // The riser height is total height divided by total steps, rounded to 3 decimals. For
            // example, 3300 / 22 = 150.
            return Math.Round(OpenSourceTotalHeight / Math.Max(1, GetOpenSourceTotalStepCount()), 3);
        }

        /// <summary>
        /// 返回开源算法格式楼梯的下跑高度。
        /// </summary>
        public double GetOpenSourceLowerRunHeight()
        {
            // The lower step count is raised to at least 1. For example, 150 * 11 = 1650.
            return Math.Round(GetOpenSourceRiserHeight() * Math.Max(1, OpenSourceLowerStepCount), 3);
        }

        /// <summary>
        /// 返回开源算法格式楼梯的上跑高度，单跑时为零。
        /// </summary>
        public double GetOpenSourceUpperRunHeight()
        {
            if (string.Equals(OpenSourceRunType, "单跑", StringComparison.OrdinalIgnoreCase))
            {
                return 0.0;
            }

            return Math.Round(GetOpenSourceRiserHeight() * Math.Max(0, OpenSourceUpperStepCount), 3);
        }

        /// <summary>
        /// 计算开源算法格式楼梯的下跑长度。
        /// </summary>
        public double GetOpenSourceLowerRunLength()
        {
            // The full count times the tread is used. For example, 11 * 280 = 3080, rounded to 3
            // decimals.
            return Math.Round(Math.Max(1, OpenSourceLowerStepCount) * OpenSourceLowerTreadWidth, 3);
        }

        /// <summary>
        /// 计算开源算法格式楼梯的上跑长度，单跑时为零。
        /// </summary>
        public double GetOpenSourceUpperRunLength()
        {
            if (string.Equals(OpenSourceRunType, "单跑", StringComparison.OrdinalIgnoreCase))
            {
                return 0.0;
            }

            return Math.Round(Math.Max(0, OpenSourceUpperStepCount) * OpenSourceUpperTreadWidth, 3);
        }

        /// <summary>
        /// 计算开源算法格式楼梯的主梯段长度。
        /// </summary>
        public double GetOpenSourceDominantRunLength()
        {
            return Math.Max(GetOpenSourceLowerRunLength(), GetOpenSourceUpperRunLength());
        }

        /// <summary>
        /// 返回开源算法格式楼梯的总深度。
        /// </summary>
        public double GetOpenSourceTotalDepth()
        {
            // Entry platform, dominant run and landing are added. For example, 1200 + 3080 + 1200
            // = 5480.
            return Math.Round(OpenSourceEntryPlatformWidth + GetOpenSourceDominantRunLength() + OpenSourceLandingWidth, 3);
        }

        private StairLevelParameters GetLevelParameters(string levelKey)
        {
            // Any key that is not known ends up at the standard level set, while NormalizeLevelKey
            // itself maps unknown keys to "First".
            switch (NormalizeLevelKey(levelKey))
            {
                case "First":
                    return FirstFloorParameters;
                case "Second":
                    return SecondFloorParameters;
                case "Top":
                    return TopFloorParameters;
                case "Machine":
                    return MachineRoomFloorParameters;
                default:
                    return StandardFloorParameters;
            }
        }

        private void ApplyLevelParameters(StairLevelParameters source)
        {
            if (source == null)
            {
                return;
            }

            // The profile's own depth is kept, and the level's stored TotalStairDepth is ignored.
            // The floor platform width below is based on this depth.
            double decorativeDepth = TotalStairDepth;
            // A blank level text keeps the current shared text.
            RunType = NormalizeText(source.RunType, RunType);
            FirstRunSide = NormalizeText(source.FirstRunSide, FirstRunSide);
            TotalStairWidth = source.TotalStairWidth;
            TotalStairDepth = decorativeDepth;
            LeftFlightWidth = source.LeftFlightWidth;
            WellWidth = source.WellWidth;
            RightFlightWidth = source.RightFlightWidth;
            LandingPlatformWidth = source.LandingPlatformWidth;
            FloorPlatformWidth = source.FloorPlatformWidth;
            LeftRunHeight = source.LeftRunHeight;
            RightRunHeight = source.RightRunHeight;
            LeftStepCount = source.LeftStepCount;
            RightStepCount = source.RightStepCount;
            LeftTreadWidth = source.LeftTreadWidth;
            RightTreadWidth = source.RightTreadWidth;
            WallThickness = source.WallThickness;
            RotationAngle = source.RotationAngle;
            HandrailHeight = source.HandrailHeight;
            SectionDoorSide = NormalizeText(source.SectionDoorSide, SectionDoorSide);
            SectionDoorOffset = source.SectionDoorOffset;
            SectionDoorHeight = source.SectionDoorHeight;
            SectionWindowSide = NormalizeText(source.SectionWindowSide, SectionWindowSide);
            SectionWindowOffset = source.SectionWindowOffset;
            SectionWindowHeight = source.SectionWindowHeight;
            // The stored floor platform width is replaced by a derived one. It is held at 0 or
            // above, but unlike Normalize it is not capped at 4000.
            FloorPlatformWidth = Math.Max(
                0.0,
                TotalStairDepth - LandingPlatformWidth - GetDominantPlanRunLength() - 200.0);
        }

        /// <summary>
        /// 返回左右跑中较长梯段的平面投影长度。
        /// </summary>
        public double GetDominantPlanRunLength()
        {
            // Each run counts steps minus one, and the longer of the two is returned. For example,
            // (11 - 1) * 280 = 2800.
            return Math.Max(
                Math.Max(0, LeftStepCount - 1) * LeftTreadWidth,
                Math.Max(0, RightStepCount - 1) * RightTreadWidth);
        }

        private static string NormalizeLevelKey(string levelKey)
        {
            string normalized = NormalizeText(levelKey, "First");
            // The comparison is exact and case-sensitive, so "first" becomes "First".
            if (normalized == "First" || normalized == "Second" || normalized == "Standard"
                || normalized == "Top" || normalized == "Machine")
            {
                return normalized;
            }

            return "First";
        }

        // 基础文本与数值归一化工具。
        // 文本为空白时使用默认值，否则去除首尾空白。
        private static string NormalizeText(string value, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Only leading and trailing white space is removed; the inner text is unchanged.
                return value.Trim();
            }

            return fallback;
        }

        private static string NormalizeStairCategory(string value)
        {
            string normalized = NormalizeText(value, "其他建筑楼梯");
            // The match is case-sensitive. Unknown values, including existing Chinese labels, pass
            // through unchanged.
            switch (normalized)
            {
                case "ResidencePublicStair":
                    return "住宅公共楼梯";
                case "ResidenceIndoorStair":
                    return "住宅套内楼梯";
                case "PrimaryDormitoryStair":
                    return "小学宿舍楼梯";
                case "DormitoryStair":
                    return "其他宿舍楼梯";
                case "ResidenceBuildingStair":
                    return "住宅建筑楼梯";
                case "PublicBuildingStair":
                    return "公共建筑楼梯";
                case "KindergartenStair":
                    return "托儿所、幼儿园楼梯";
                case "PrimarySchoolStair":
                    return "小学校楼梯";
                case "CrowdedBuildingStair":
                    return "人员密集且竖向交通繁忙的建筑和大、中学校楼梯";
                case "OtherBuildingStair":
                    return "其他建筑楼梯";
                case "SuperHighRiseCoreStair":
                    return "超高层建筑核心筒内楼梯";
                case "ServiceStair":
                    return "检修及内部服务楼梯";
                case "BarrierFreeStair":
                    return "无障碍楼梯";
                default:
                    return normalized;
            }
        }

        private static double Clamp(double value, double min, double max)
        {
            // A NaN or infinite value maps to the lower bound. The bounds are assumed to satisfy
            // min <= max; they are not checked.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return min;
            }

            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// 详图比例。
        /// </summary>
        [DataMember]
        public string DetailScale { get; set; } = "1:25";

        /// <summary>
        /// 图纸类型。
        /// </summary>
        [DataMember]
        public string DrawingType { get; set; } = "楼梯剖面详图";

        /// <summary>
        /// 自动配置切线图层。
        /// </summary>
        [DataMember]
        public bool AutoTangentLayer { get; set; } = true;

        /// <summary>
        /// 自动索引详图。
        /// </summary>
        [DataMember]
        public bool AutoDetailIndex { get; set; } = true;

        /// <summary>
        /// 建筑类别。
        /// </summary>
        [DataMember]
        public string StairCategory { get; set; } = "其他建筑楼梯";

        /// <summary>
        /// 跑数类型。
        /// </summary>
        [DataMember]
        public string RunType { get; set; } = "双跑";

        /// <summary>
        /// 首跑方向。
        /// </summary>
        [DataMember]
        public string FirstRunSide { get; set; } = "Right";

        /// <summary>
        /// 楼层类型。
        /// </summary>
        [DataMember]
        public string FloorType { get; set; } = "Standard";

        /// <summary>
        /// 当前激活参数级别。
        /// </summary>
        [DataMember]
        public string ActiveParameterLevel { get; set; } = "First";

        /// <summary>
        /// 标准层起始层。
        /// </summary>
        [DataMember]
        public int StandardFloorStartLevel { get; set; } = 3;

        /// <summary>
        /// 标准层结束层。
        /// </summary>
        [DataMember]
        public int StandardFloorEndLevel { get; set; } = 3;

        /// <summary>
        /// 总楼梯净宽。
        /// </summary>
        [DataMember]
        public double TotalStairWidth { get; set; } = 2160.0;

        /// <summary>
        /// 楼梯总进深。
        /// </summary>
        [DataMember]
        public double TotalStairDepth { get; set; } = 5200.0;

        /// <summary>
        /// 左跑跑宽。
        /// </summary>
        [DataMember]
        public double LeftFlightWidth { get; set; } = 1020.0;

        /// <summary>
        /// 右跑跑宽。
        /// </summary>
        [DataMember]
        public double RightFlightWidth { get; set; } = 1020.0;

        /// <summary>
        /// 休息平台宽度。
        /// </summary>
        [DataMember]
        public double LandingPlatformWidth { get; set; } = 1200.0;

        /// <summary>
        /// 楼层平台宽度。
        /// </summary>
        [DataMember]
        public double FloorPlatformWidth { get; set; } = 1200.0;

        /// <summary>
        /// 左跑跑高。
        /// </summary>
        [DataMember]
        public double LeftRunHeight { get; set; } = 1650.0;

        /// <summary>
        /// 右跑跑高。
        /// </summary>
        [DataMember]
        public double RightRunHeight { get; set; } = 1650.0;

        /// <summary>
        /// 左跑级数。
        /// </summary>
        [DataMember]
        public int LeftStepCount { get; set; } = 11;

        /// <summary>
        /// 右跑级数。
        /// </summary>
        [DataMember]
        public int RightStepCount { get; set; } = 11;

        /// <summary>
        /// 左跑踏面宽。
        /// </summary>
        [DataMember]
        public double LeftTreadWidth { get; set; } = 280.0;

        /// <summary>
        /// 右跑踏面宽。
        /// </summary>
        [DataMember]
        public double RightTreadWidth { get; set; } = 280.0;

        /// <summary>
        /// 左跑实际踢面高度。
        /// </summary>
        [DataMember]
        public double LeftRiserHeight { get; set; } = 150.0;

        /// <summary>
        /// 右跑实际踢面高度。
        /// </summary>
        [DataMember]
        public double RightRiserHeight { get; set; } = 150.0;

        /// <summary>
        /// 总级数。
        /// </summary>
        [DataMember]
        public int TotalStepCount { get; set; } = 22;

        /// <summary>
        /// 第一跑级数。
        /// </summary>
        [DataMember]
        public int FirstRunStepCount { get; set; } = 11;

        /// <summary>
        /// 总楼梯高度。
        /// </summary>
        [DataMember]
        public double TotalFloorHeight { get; set; } = 3300.0;

        /// <summary>
        /// 梯段净宽。
        /// </summary>
        [DataMember]
        public double FlightWidth { get; set; } = 1020.0;

        /// <summary>
        /// 级数。
        /// </summary>
        [DataMember]
        public int TreadCount { get; set; } = 21;

        /// <summary>
        /// 单级高度。
        /// </summary>
        [DataMember]
        public double RiserHeight { get; set; } = 150.0;

        /// <summary>
        /// 踏步宽。
        /// </summary>
        [DataMember]
        public double TreadDepth { get; set; } = 280.0;

        /// <summary>
        /// 踏面出沿。
        /// </summary>
        [DataMember]
        public double FrontNosing { get; set; } = 15.0;

        /// <summary>
        /// 踏步阳角半径。
        /// </summary>
        [DataMember]
        public double StepNoseRadius { get; set; } = 8.0;

        /// <summary>
        /// 梯板厚。
        /// </summary>
        [DataMember]
        public double StairSlabThickness { get; set; } = 100.0;

        /// <summary>
        /// 梯板底抹灰厚度。
        /// </summary>
        [DataMember]
        public double BottomPlaster { get; set; } = 15.0;

        /// <summary>
        /// 起步墙上踏步高度。
        /// </summary>
        [DataMember]
        public double StartUpstand { get; set; } = 60.0;

        /// <summary>
        /// 支座段长度。
        /// </summary>
        [DataMember]
        public double SupportSeatLength { get; set; } = 120.0;

        /// <summary>
        /// 楼层平台深度。
        /// </summary>
        [DataMember]
        public double FloorPlatformDepth { get; set; } = 1200.0;

        /// <summary>
        /// 休息平台深度。
        /// </summary>
        [DataMember]
        public double RestPlatformDepth { get; set; } = 1200.0;

        /// <summary>
        /// 平台板厚。
        /// </summary>
        [DataMember]
        public double PlatformSlabThickness { get; set; } = 120.0;

        /// <summary>
        /// 锁定对齐标高。
        /// </summary>
        [DataMember]
        public bool LockElevation { get; set; } = true;

        /// <summary>
        /// 临空井宽。
        /// </summary>
        [DataMember]
        public double WellWidth { get; set; } = 120.0;

        /// <summary>
        /// 安全警示带宽。
        /// </summary>
        [DataMember]
        public double SafetyWarningWidth { get; set; } = 110.0;

        /// <summary>
        /// 兼容旧配置的楼梯宽度。
        /// </summary>
        [DataMember]
        public double StairWidth { get; set; } = 1100.0;

        /// <summary>
        /// 梁宽。
        /// </summary>
        [DataMember]
        public double BeamWidth { get; set; } = 200.0;

        /// <summary>
        /// 梁高。
        /// </summary>
        [DataMember]
        public double BeamHeight { get; set; } = 400.0;

        /// <summary>
        /// 墙厚。
        /// </summary>
        [DataMember]
        public double WallThickness { get; set; } = 200.0;

        /// <summary>
        /// 柱宽。
        /// </summary>
        [DataMember]
        public double ColumnWidth { get; set; } = 400.0;

        /// <summary>
        /// 柱深。
        /// </summary>
        [DataMember]
        public double ColumnHeight { get; set; } = 400.0;

        /// <summary>
        /// 防滑槽宽。
        /// </summary>
        [DataMember]
        public double AntiSlipSlotWidth { get; set; } = 8.0;

        /// <summary>
        /// 滴水线内退距离。
        /// </summary>
        [DataMember]
        public double WaterDripOffset { get; set; } = 10.0;

        /// <summary>
        /// 踏步面抹灰厚度。
        /// </summary>
        [DataMember]
        public double StepFinishThickness { get; set; } = 20.0;

        /// <summary>
        /// 踢面抹灰或粘贴厚度。
        /// </summary>
        [DataMember]
        public double RiserFinishThickness { get; set; } = 15.0;

        /// <summary>
        /// 踏步前缘处理工艺。
        /// </summary>
        [DataMember]
        public string StairEdgeBand { get; set; } = "水泥砂浆压光";

        /// <summary>
        /// 楼梯收口工艺。
        /// </summary>
        [DataMember]
        public string CornerStyle { get; set; } = "倒角";

        /// <summary>
        /// 栏杆高度。
        /// </summary>
        [DataMember]
        public double RailingHeight { get; set; } = 1100.0;

        /// <summary>
        /// 扶手高度。
        /// </summary>
        [DataMember]
        public double HandrailHeight { get; set; } = 900.0;

        /// <summary>
        /// 剖面门位置。
        /// </summary>
        [DataMember]
        public string SectionDoorSide { get; set; } = "None";

        /// <summary>
        /// 剖面门高度。
        /// </summary>
        [DataMember]
        public double SectionDoorHeight { get; set; } = 2100.0;

        /// <summary>
        /// 剖面窗位置。
        /// </summary>
        [DataMember]
        public string SectionWindowSide { get; set; } = "Right";

        /// <summary>
        /// 剖面窗中心高度。
        /// </summary>
        [DataMember]
        public double SectionWindowOffset { get; set; } = 900.0;

        /// <summary>
        /// 剖面窗高度。
        /// </summary>
        [DataMember]
        public double SectionWindowHeight { get; set; } = 1500.0;

        /// <summary>
        /// 栏杆间距。
        /// </summary>
        [DataMember]
        public double BalusterSpacing { get; set; } = 110.0;

        /// <summary>
        /// 扶手直径。
        /// </summary>
        [DataMember]
        public double HandrailDiameter { get; set; } = 50.0;

        /// <summary>
        /// 扶手材料。
        /// </summary>
        [DataMember]
        public string HandrailMaterial { get; set; } = "不锈钢";

        /// <summary>
        /// 起步弯头。
        /// </summary>
        [DataMember]
        public bool StartBend { get; set; } = true;

        /// <summary>
        /// 防水层厚度。
        /// </summary>
        [DataMember]
        public double WaterproofThickness { get; set; } = 2.0;

        /// <summary>
        /// 建筑保护层厚度。
        /// </summary>
        [DataMember]
        public double ProtectionThickness { get; set; } = 20.0;

        /// <summary>
        /// 保温层厚度。
        /// </summary>
        [DataMember]
        public double InsulationThickness { get; set; } = 30.0;

        /// <summary>
        /// 地面/踢脚高度。
        /// </summary>
        [DataMember]
        public double SkirtingHeight { get; set; } = 120.0;

        /// <summary>
        /// 防水层上翻高度。
        /// </summary>
        [DataMember]
        public double WaterproofUpturnHeight { get; set; } = 250.0;

        /// <summary>
        /// 平台排水坡度。
        /// </summary>
        [DataMember]
        public double DrainSlopePercent { get; set; } = 1.0;

        /// <summary>
        /// 标注文字高度。
        /// </summary>
        [DataMember]
        public double DimensionTextHeight { get; set; } = 3.5;

        /// <summary>
        /// 箭头大小。
        /// </summary>
        [DataMember]
        public double ArrowSize { get; set; } = 2.5;

        /// <summary>
        /// 引线偏移。
        /// </summary>
        [DataMember]
        public double LeaderOffset { get; set; } = 12.0;

        /// <summary>
        /// 标高比例。
        /// </summary>
        [DataMember]
        public double ElevationMarkScale { get; set; } = 1.0;

        /// <summary>
        /// 标注图层。
        /// </summary>
        [DataMember]
        public string DimensionLayer { get; set; } = "jz-楼梯标注";

        /// <summary>
        /// 剖面图说信息。
        /// </summary>
        [DataMember]
        public string NoteText { get; set; } = "按现行规范校核踏步尺寸与栏杆高度。";

        /// <summary>
        /// 最近更新时间。
        /// </summary>
        [DataMember]
        public string UpdatedTime { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// 开源算法跑数。
        /// </summary>
        [DataMember]
        public string OpenSourceRunType { get; set; } = "双跑";

        /// <summary>
        /// 开源算法总高度。
        /// </summary>
        [DataMember]
        public double OpenSourceTotalHeight { get; set; } = 3300.0;

        /// <summary>
        /// 开源算法下跑级数。
        /// </summary>
        [DataMember]
        public int OpenSourceLowerStepCount { get; set; } = 11;

        /// <summary>
        /// 开源算法上跑级数。
        /// </summary>
        [DataMember]
        public int OpenSourceUpperStepCount { get; set; } = 11;

        /// <summary>
        /// 开源算法下跑踏宽。
        /// </summary>
        [DataMember]
        public double OpenSourceLowerTreadWidth { get; set; } = 280.0;

        /// <summary>
        /// 开源算法上跑踏宽。
        /// </summary>
        [DataMember]
        public double OpenSourceUpperTreadWidth { get; set; } = 280.0;

        /// <summary>
        /// 开源算法入口平台宽度。
        /// </summary>
        [DataMember]
        public double OpenSourceEntryPlatformWidth { get; set; } = 1200.0;

        /// <summary>
        /// 开源算法休息平台长。
        /// </summary>
        [DataMember]
        public double OpenSourceLandingWidth { get; set; } = 1200.0;

        /// <summary>
        /// 开源算法中间梁宽。
        /// </summary>
        [DataMember]
        public double OpenSourceBeamWidth { get; set; } = 200.0;

        /// <summary>
        /// 开源算法中间梁高。
        /// </summary>
        [DataMember]
        public double OpenSourceBeamHeight { get; set; } = 400.0;

        /// <summary>
        /// 开源算法梯板厚。
        /// </summary>
        [DataMember]
        public double OpenSourceSlabThickness { get; set; } = 100.0;

        /// <summary>
        /// 开源算法梯板底抹灰。
        /// </summary>
        [DataMember]
        public double OpenSourceBottomPlaster { get; set; } = 15.0;

        #region 楼梯剖面详图内置配置 DTO

        /// <summary>
        /// 按首层、二层、标准层、顶层和机房层保存的分层参数。
        /// </summary>
        [DataContract]
        public sealed class StairLevelParameters
        {
            /// <summary>
            /// Set to true by SaveCurrentToActiveLevel.
            /// </summary>
            [DataMember] public bool HasStoredValues { get; set; }
            /// <summary>
            /// The defaults match those of the outer profile, so an unset level behaves like the
            /// default profile.
            /// </summary>
            [DataMember] public string RunType { get; set; } = "双跑";
            [DataMember] public string FirstRunSide { get; set; } = "Right";
            [DataMember] public double TotalStairWidth { get; set; } = 2160.0;
            [DataMember] public double TotalStairDepth { get; set; } = 5200.0;
            [DataMember] public double LeftFlightWidth { get; set; } = 1020.0;
            [DataMember] public double WellWidth { get; set; } = 120.0;
            [DataMember] public double RightFlightWidth { get; set; } = 1020.0;
            [DataMember] public double LandingPlatformWidth { get; set; } = 1200.0;
            [DataMember] public double FloorPlatformWidth { get; set; } = 1200.0;
            [DataMember] public double LeftRunHeight { get; set; } = 1650.0;
            [DataMember] public double RightRunHeight { get; set; } = 1650.0;
            [DataMember] public int LeftStepCount { get; set; } = 11;
            [DataMember] public int RightStepCount { get; set; } = 11;
            [DataMember] public double LeftTreadWidth { get; set; } = 280.0;
            [DataMember] public double RightTreadWidth { get; set; } = 280.0;
            [DataMember] public double WallThickness { get; set; } = 200.0;
            [DataMember] public double RotationAngle { get; set; }
            [DataMember] public double HandrailHeight { get; set; } = 900.0;
            [DataMember] public string SectionDoorSide { get; set; } = "None";
            [DataMember] public double SectionDoorOffset { get; set; }
            [DataMember] public double SectionDoorHeight { get; set; } = 2100.0;
            [DataMember] public string SectionWindowSide { get; set; } = "Right";
            [DataMember] public double SectionWindowOffset { get; set; } = 900.0;
            [DataMember] public double SectionWindowHeight { get; set; } = 1500.0;

            /// <summary>
            /// 创建一组默认的分层参数。
            /// </summary>
            public static StairLevelParameters CreateDefault()
            {
                // Each call returns a new instance, so the levels do not share state.
                return new StairLevelParameters();
            }
        }
        #endregion
    }

    #endregion
}
