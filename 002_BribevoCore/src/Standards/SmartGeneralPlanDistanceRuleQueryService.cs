/*
 * Looks up fire-distance rules for a pair of site objects in a SQLite database. GetSelectionItems
 * lists the standards a user can choose from. ResolveFireDistanceRules takes two object profiles
 * and the chosen standard ids, and loads every rule of those standards in one query. It then keeps
 * the rules whose A and B conditions fit the two profiles in either order, checking them through
 * Fits and Same. Each public call opens and disposes its own connection, so the service holds
 * nothing but the database path and its calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace Bribevo.Core.Standards
{
    /// <summary>
    /// Describes one object on the site plan for rule matching. Fits compares SubjectKind,
    /// FormalObjectType, FireCategory, FireResistanceLevel and HeightCategory, each after trimming
    /// and without case.
    /// </summary>
    public sealed class SmartGeneralPlanDistanceRuleProfile
    {
        public string DisplayName { get; set; } = string.Empty;

        public string LayerName { get; set; } = string.Empty;

        public string SubjectKind { get; set; } = string.Empty;

        public string FormalObjectType { get; set; } = string.Empty;

        public string FireCategory { get; set; } = string.Empty;

        public string FireResistanceLevel { get; set; } = string.Empty;

        public string HeightCategory { get; set; } = string.Empty;

        public double HeightMeters { get; set; }

        public int FloorCount { get; set; }
    }

    /// <summary>
    /// One FireDistanceRule row with its standard's code and name. The A and B columns are kept as
    /// stored. When the rule fitted with the profiles swapped, the A columns therefore describe the
    /// second profile passed in, not the first.
    /// </summary>
    public sealed class SmartGeneralPlanDistanceRuleMatch
    {
        public string StandardId { get; set; } = string.Empty;

        public string StandardCode { get; set; } = string.Empty;

        public string StandardName { get; set; } = string.Empty;

        public string RuleTableName { get; set; } = string.Empty;

        public string ClauseNumber { get; set; } = string.Empty;

        public string ClauseContent { get; set; } = string.Empty;

        public string EntityTypeA { get; set; } = string.Empty;

        public string EntityTypeB { get; set; } = string.Empty;

        public string FireClassA { get; set; } = string.Empty;

        public string FireClassB { get; set; } = string.Empty;

        public string FireResistA { get; set; } = string.Empty;

        public string FireResistB { get; set; } = string.Empty;

        public string HeightA { get; set; } = string.Empty;

        public string HeightB { get; set; } = string.Empty;

        public string RuleCode { get; set; } = string.Empty;

        public string RuleText { get; set; } = string.Empty;

        /// <summary>
        /// Zero when the stored distance is NULL.
        /// </summary>
        public double RequiredDistance { get; set; }
    }

    /// <summary>
    /// Reads SiteDb.db: the standards offered to the distance review (ProjectStandard) and the
    /// fire-distance rules (FireDistanceRule). The schema is created by SmartStandardRuntimeService
    /// when it seeds the database. A missing database file reads as empty.
    /// </summary>
    public sealed class SmartGeneralPlanDistanceRuleQueryService
    {
        /// <summary>
        /// Used verbatim as the SQLite Data Source. Every read first checks that this file exists.
        /// </summary>
        private readonly string _databasePath;

        public SmartGeneralPlanDistanceRuleQueryService(string databasePath)
        {
            // Only null is rejected. An empty or wrong path is accepted here and then makes every
            // query return an empty list, because File.Exists fails.
            _databasePath = databasePath ?? throw new ArgumentNullException(nameof(databasePath));
        }

        /// <summary>
        /// The project standards in SortOrder. DisplayText reads "code - name", or the one that is
        /// not blank.
        /// </summary>
        public IReadOnlyList<SmartStandardSelectionItem> GetSelectionItems()
        {
            var items = new List<SmartStandardSelectionItem>();
            if (!File.Exists(_databasePath))
            {
                return items;
            }

            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // StandardId breaks ties between equal SortOrder values, so the list comes back in
                // the same order on every call.
                command.CommandText = "SELECT StandardId, StandardCode, StandardName, GroupName FROM ProjectStandard ORDER BY SortOrder, StandardId";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Code and name are trimmed before they are joined. For example, code "A1"
                        // and name "Roads" give "A1 - Roads", code "A1" with a blank name gives
                        // "A1", and both blank give an empty DisplayText. StandardId and GroupName
                        // are passed through untrimmed.
                        var code = GetText(reader, 1).Trim();
                        var name = GetText(reader, 2).Trim();
                        items.Add(new SmartStandardSelectionItem
                        {
                            StandardId = GetText(reader, 0),
                            GroupName = GetText(reader, 3),
                            DisplayText = code.Length == 0 ? name : name.Length == 0 ? code : code + " - " + name
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// The rules of the selected standards (ids compared without case) whose A side fits one
        /// object and B side the other, in either order. Each rule is returned once. A condition
        /// fits when it is blank or equals the profile's value, trimmed and without case: entity
        /// type against SubjectKind ("BUILD"/"STRUCT") or FormalObjectType, fire class against
        /// FireCategory, fire resistance against FireResistanceLevel, height against
        /// HeightCategory. No selected standard gives no rules. A blank standard code is filled
        /// with the standard id.
        /// </summary>
        public IReadOnlyList<SmartGeneralPlanDistanceRuleMatch> ResolveFireDistanceRules(
            SmartGeneralPlanDistanceRuleProfile profileA,
            SmartGeneralPlanDistanceRuleProfile profileB,
            IEnumerable<string> selectedStandardIds)
        {
            var matches = new List<SmartGeneralPlanDistanceRuleMatch>();
            // Blank ids are dropped and the rest are trimmed and de-duplicated without case,
            // keeping the first spelling. For example, [" a ", "A", ""] becomes ["a"].
            var ids = (selectedStandardIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Each of these cases returns the empty list before any connection is opened.
            if (profileA == null || profileB == null || ids.Count == 0 || !File.Exists(_databasePath))
            {
                return matches;
            }

            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // One parameter per selected id; the ids themselves never enter the SQL text.
                var names = ids.Select((id, index) => "@id" + index).ToList();
                // The parameter names are @id0, @id1 and so on. COLLATE NOCASE on r.StandardId
                // makes the IN test ignore ASCII letter case, in step with the case-insensitive
                // de-duplication above. The LEFT JOIN keeps rules that have no standard row; those
                // arrive with an empty code and name. Results come in standard SortOrder, then
                // RulePk.
                command.CommandText = "SELECT r.StandardId, s.StandardCode, s.StandardName, r.RuleTableName, r.ClauseNumber, r.ClauseContent, r.EntityTypeA, r.EntityTypeB, r.FireClassA, r.FireClassB, r.FireResistA, r.FireResistB, r.HeightA, r.HeightB, r.RuleCode, r.RuleText, r.RequiredDistance " +
                    "FROM FireDistanceRule r LEFT JOIN ProjectStandard s ON s.StandardId = r.StandardId " +
                    "WHERE r.StandardId COLLATE NOCASE IN (" + string.Join(", ", names) + ") ORDER BY s.SortOrder, r.RulePk";
                for (var index = 0; index < ids.Count; index++)
                {
                    // Each id is bound to the name at the same index, so the two lists must stay
                    // in step.
                    command.Parameters.AddWithValue(names[index], ids[index]);
                }

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var match = new SmartGeneralPlanDistanceRuleMatch
                        {
                            StandardId = GetText(reader, 0),
                            StandardCode = GetText(reader, 1),
                            StandardName = GetText(reader, 2),
                            RuleTableName = GetText(reader, 3),
                            ClauseNumber = GetText(reader, 4),
                            ClauseContent = GetText(reader, 5),
                            EntityTypeA = GetText(reader, 6),
                            EntityTypeB = GetText(reader, 7),
                            FireClassA = GetText(reader, 8),
                            FireClassB = GetText(reader, 9),
                            FireResistA = GetText(reader, 10),
                            FireResistB = GetText(reader, 11),
                            HeightA = GetText(reader, 12),
                            HeightB = GetText(reader, 13),
                            RuleCode = GetText(reader, 14),
                            RuleText = GetText(reader, 15),
                            RequiredDistance = reader.IsDBNull(16) ? 0d : Convert.ToDouble(reader.GetValue(16))
                        };
                        // Gives a rule whose standard row is missing, or whose code is blank, a
                        // non-empty StandardCode to show.
                        if (string.IsNullOrWhiteSpace(match.StandardCode))
                        {
                            match.StandardCode = match.StandardId;
                        }

                        // Example: a rule has EntityTypeA "BUILD" and all its other conditions
                        // blank, profileA has SubjectKind "STRUCT" and profileB has "BUILD". The
                        // first order fails on profileA, the second order fits, and the rule is
                        // added once. A rule whose eight conditions are all blank fits every pair.
                        if ((Fits(profileA, match.EntityTypeA, match.FireClassA, match.FireResistA, match.HeightA) && Fits(profileB, match.EntityTypeB, match.FireClassB, match.FireResistB, match.HeightB)) ||
                            (Fits(profileB, match.EntityTypeA, match.FireClassA, match.FireResistA, match.HeightA) && Fits(profileA, match.EntityTypeB, match.FireClassB, match.FireResistB, match.HeightB)))
                        {
                            matches.Add(match);
                        }
                    }
                }
            }

            return matches;
        }

        /// <summary>
        /// All four conditions must fit. The entity type alone may match either of two profile
        /// values, so a rule can name either the subject kind or the formal object type.
        /// </summary>
        private static bool Fits(SmartGeneralPlanDistanceRuleProfile profile, string entityType, string fireClass, string fireResist, string height)
        {
            return (Same(entityType, profile.SubjectKind) || Same(entityType, profile.FormalObjectType))
                && Same(fireClass, profile.FireCategory)
                && Same(fireResist, profile.FireResistanceLevel)
                && Same(height, profile.HeightCategory);
        }

        /// <summary>
        /// A blank condition fits anything.
        /// </summary>
        private static bool Same(string condition, string value)
        {
            // A null profile value counts as empty, so a non-blank condition never fits a blank
            // value. The comparison is ordinal after folding case, with no culture rules.
            return string.IsNullOrWhiteSpace(condition)
                || string.Equals(condition.Trim(), (value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private SQLiteConnection Open()
        {
            // The caller owns the returned open connection and disposes it through using.
            var connection = new SQLiteConnection("Data Source=" + _databasePath + ";Version=3;");
            connection.Open();
            return connection;
        }

        private static string GetText(SQLiteDataReader reader, int index)
        {
            // NULL becomes an empty string and any other value is turned into text, so a stored
            // number 5 reads as "5".
            return reader.IsDBNull(index) ? string.Empty : Convert.ToString(reader.GetValue(index)) ?? string.Empty;
        }
    }
}
