/*
 * Maps a host-neutral BRIBEVO_ command name to the name that the active CAD host has registered,
 * using one static lookup table per supported host. Resolve is the only entry point. It returns
 * early for blank input, picks a table by the HostCadPlatform value, and does one case-insensitive
 * lookup. Whenever no entry matches, it falls back to the caller's string. The two dictionaries
 * are the only shared state: they are filled during type initialization, before the first Resolve
 * call can read them, and nothing writes them afterwards, so the same input always maps to the
 * same output.
 */
using System;
using System.Collections.Generic;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Toolbox
{
    /// <summary>
    /// The class is static and holds no state apart from the two tables, so there is nothing to
    /// construct or dispose. The field initializers run on first use of the type, and because every
    /// entry uses indexer assignment with a literal key, filling them cannot throw. If an entry
    /// were written in collection-initializer form, such as { "BRIBEVO_X", "BRIBEVO_ZW_X" }, a
    /// duplicate key would throw ArgumentException during type initialization. The first and every
    /// later call to Resolve would then fail with TypeInitializationException.
    /// </summary>
    public static class ToolboxHostCommandMapper
    {
        /// <summary>
        /// Shared name to ZwCAD command name. Every value is its key with "BRIBEVO_" replaced by
        /// "BRIBEVO_ZW_", for example BRIBEVO_LAYER_LOCK becomes BRIBEVO_ZW_LAYER_LOCK. Keys
        /// compare with OrdinalIgnoreCase. The initializer uses indexer assignment, so a repeated
        /// key, even one differing only in case, silently overwrites the earlier entry instead of
        /// throwing. The table is built once when the type initializes and is never changed
        /// afterwards, so concurrent reads from Resolve need no locking.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> ZwCadMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["BRIBEVO_CLOUD"] = "BRIBEVO_ZW_CLOUD",
                ["BRIBEVO_RENDER"] = "BRIBEVO_ZW_RENDER",
                ["BRIBEVO_AICHAT"] = "BRIBEVO_ZW_AICHAT",
                ["BRIBEVO_INDUSTRY"] = "BRIBEVO_ZW_INDUSTRY",
                ["BRIBEVO_INDUSTRY_RELIEF"] = "BRIBEVO_ZW_INDUSTRY_RELIEF",
                ["BRIBEVO_INDUSTRY_LEGEND"] = "BRIBEVO_ZW_INDUSTRY_LEGEND",
                ["BRIBEVO_INDUSTRY_EXPLOSION_ZONE"] = "BRIBEVO_ZW_INDUSTRY_EXPLOSION_ZONE",
                ["BRIBEVO_INDUSTRY_EQUIPMENT_TAG"] = "BRIBEVO_ZW_INDUSTRY_EQUIPMENT_TAG",
                ["BRIBEVO_INDUSTRY_PIPE_TAG"] = "BRIBEVO_ZW_INDUSTRY_PIPE_TAG",
                ["BRIBEVO_INDUSTRY_NOZZLE"] = "BRIBEVO_ZW_INDUSTRY_NOZZLE",
                ["BRIBEVO_TITLEBLOCK"] = "BRIBEVO_ZW_TITLEBLOCK",
                ["BRIBEVO_TITLEBLOCK_RECOGNIZE"] = "BRIBEVO_ZW_TITLEBLOCK_RECOGNIZE",
                ["BRIBEVO_TITLEBLOCK_EXTRACT"] = "BRIBEVO_ZW_TITLEBLOCK_EXTRACT",
                ["BRIBEVO_TITLEBLOCK_FILL"] = "BRIBEVO_ZW_TITLEBLOCK_FILL",
                ["BRIBEVO_TITLEBLOCK_CATALOG"] = "BRIBEVO_ZW_TITLEBLOCK_CATALOG",
                ["BRIBEVO_TOOLS"] = "BRIBEVO_ZW_TOOLS",
                ["BRIBEVO_TOOLS_TITLEBLOCK"] = "BRIBEVO_ZW_TOOLS_TITLEBLOCK",
                ["BRIBEVO_TOOLS_STAMP"] = "BRIBEVO_ZW_TOOLS_STAMP",
                ["BRIBEVO_TOOLS_SIGNATURE"] = "BRIBEVO_ZW_TOOLS_SIGNATURE",
                ["BRIBEVO_TOOLS_TEXT"] = "BRIBEVO_ZW_TOOLS_TEXT",
                ["BRIBEVO_MCCZ"] = "BRIBEVO_ZW_MCCZ",
                ["BRIBEVO_STAIR"] = "BRIBEVO_ZW_STAIR",
                ["BRIBEVO_COMPAT_INFO"] = "BRIBEVO_ZW_COMPAT_INFO",
                ["BRIBEVO_COMPAT_MATRIX"] = "BRIBEVO_ZW_COMPAT_MATRIX",
                ["BRIBEVO_COMPAT_EXPORT"] = "BRIBEVO_ZW_COMPAT_EXPORT",
                ["BRIBEVO_COMPAT_MODULES"] = "BRIBEVO_ZW_COMPAT_MODULES",
                ["BRIBEVO_COMPAT_EXPLOSION_SAMPLE"] = "BRIBEVO_ZW_COMPAT_EXPLOSION_SAMPLE",
                ["BRIBEVO_COMPAT_LEGEND_SAMPLE"] = "BRIBEVO_ZW_COMPAT_LEGEND_SAMPLE",
                ["BRIBEVO_COMPAT_TOOLBOX_SAMPLE"] = "BRIBEVO_ZW_COMPAT_TOOLBOX_SAMPLE",
                ["BRIBEVO_COMPAT_SMARTPRINT_SAMPLE"] = "BRIBEVO_ZW_COMPAT_SMARTPRINT_SAMPLE",
                ["BRIBEVO_SMARTPRINT"] = "BRIBEVO_ZW_SMARTPRINT",
                ["BRIBEVO_SMARTPRINT_SETTINGS"] = "BRIBEVO_ZW_SMARTPRINT_SETTINGS",
                ["BRIBEVO_SMARTPRINT_SAVE"] = "BRIBEVO_ZW_SMARTPRINT_SAVE",
                ["BRIBEVO_SMARTPRINT_OPENFOLDER"] = "BRIBEVO_ZW_SMARTPRINT_OPENFOLDER",
                ["BRIBEVO_SMARTPRINT_EXPORT"] = "BRIBEVO_ZW_SMARTPRINT_EXPORT",
                ["BRIBEVO_SMARTPRINT_PLAN"] = "BRIBEVO_ZW_SMARTPRINT_PLAN",
                ["BRIBEVO_SMARTPRINT_EXECUTE"] = "BRIBEVO_ZW_SMARTPRINT_EXECUTE",
                ["BRIBEVO_SMARTPRINT_SINGLE"] = "BRIBEVO_ZW_SMARTPRINT_SINGLE",
                ["BRIBEVO_SMARTPRINT_BATCH"] = "BRIBEVO_ZW_SMARTPRINT_BATCH",
                ["BRIBEVO_SMARTPRINT_NAMING"] = "BRIBEVO_ZW_SMARTPRINT_NAMING",
                ["BRIBEVO_TITLEBLOCK_SYNC"] = "BRIBEVO_ZW_TITLEBLOCK_SYNC",
                ["BRIBEVO_TITLEBLOCK_STORE_INFO"] = "BRIBEVO_ZW_TITLEBLOCK_STORE_INFO",
                ["BRIBEVO_INSERTFRAME"] = "BRIBEVO_ZW_INSERTFRAME",
                ["BRIBEVO_REVIEW"] = "BRIBEVO_ZW_REVIEW",
                ["BRIBEVO_INDEX"] = "BRIBEVO_ZW_INDEX",
                ["BRIBEVO_LAYER_CHECK"] = "BRIBEVO_ZW_LAYER_CHECK",
                ["BRIBEVO_RETREAT"] = "BRIBEVO_ZW_RETREAT",
                ["BRIBEVO_FIRE"] = "BRIBEVO_ZW_FIRE",
                ["BRIBEVO_ALL"] = "BRIBEVO_ZW_ALL",
                ["BRIBEVO_SETTING"] = "BRIBEVO_ZW_SETTING",
                ["BRIBEVO_DATA_PRE_RECOGNIZE"] = "BRIBEVO_ZW_DATA_PRE_RECOGNIZE",
                ["BRIBEVO_CUSTOM_LAYER"] = "BRIBEVO_ZW_CUSTOM_LAYER",
                ["BRIBEVO_ZT_BUILD_MARK"] = "BRIBEVO_ZW_ZT_BUILD_MARK",
                ["BRIBEVO_ZT_BUILD_MARK_EXISTING"] = "BRIBEVO_ZW_ZT_BUILD_MARK_EXISTING",
                ["BRIBEVO_ZT_BUILD_MARK_CONVERT"] = "BRIBEVO_ZW_ZT_BUILD_MARK_CONVERT",
                ["BRIBEVO_ZT_BUILD_MARK_SUMMARY"] = "BRIBEVO_ZW_ZT_BUILD_MARK_SUMMARY",
                ["BRIBEVO_ZT_TEXT_LAYER_PICK"] = "BRIBEVO_ZW_ZT_TEXT_LAYER_PICK",
                ["BRIBEVO_ZT_BUILD_SUMMARY"] = "BRIBEVO_ZW_ZT_BUILD_SUMMARY",
                ["BRIBEVO_PROJECT_STANDARD"] = "BRIBEVO_ZW_PROJECT_STANDARD",
                ["BRIBEVO_ZT_EXPORT_SUMMARY"] = "BRIBEVO_ZW_ZT_EXPORT_SUMMARY",
                ["BRIBEVO_ZT_INSERT_SUMMARY"] = "BRIBEVO_ZW_ZT_INSERT_SUMMARY",
                ["BRIBEVO_ZT_WORKFLOW"] = "BRIBEVO_ZW_ZT_WORKFLOW",
                ["BRIBEVO_SPACING_CHECK"] = "BRIBEVO_ZW_SPACING_CHECK",
                ["BRIBEVO_LAYER"] = "BRIBEVO_ZW_LAYER",
                ["BRIBEVO_LAYER_NATIVE"] = "BRIBEVO_ZW_LAYER_NATIVE",
                ["BRIBEVO_ENSURE_LAYERS"] = "BRIBEVO_ZW_ENSURE_LAYERS",
                ["BRIBEVO_LAYER_BUILDING"] = "BRIBEVO_ZW_LAYER_BUILDING",
                ["BRIBEVO_LAYER_DRAW"] = "BRIBEVO_ZW_LAYER_DRAW",
                ["BRIBEVO_LAYER_OFF"] = "BRIBEVO_ZW_LAYER_OFF",
                ["BRIBEVO_LAYER_ISOLATE"] = "BRIBEVO_ZW_LAYER_ISOLATE",
                ["BRIBEVO_LAYER_ONALL"] = "BRIBEVO_ZW_LAYER_ONALL",
                ["BRIBEVO_LAYER_LOCK"] = "BRIBEVO_ZW_LAYER_LOCK",
                ["BRIBEVO_LAYER_UNLOCK"] = "BRIBEVO_ZW_LAYER_UNLOCK",
                ["BRIBEVO_LAYER_UNLOCKALL"] = "BRIBEVO_ZW_LAYER_UNLOCKALL",
                ["BRIBEVO_LAYER_CLEAN"] = "BRIBEVO_ZW_LAYER_CLEAN",
                ["BRIBEVO_LAYER_OUTPUT"] = "BRIBEVO_ZW_LAYER_OUTPUT",
                ["BRIBEVO_DIALOG"] = "BRIBEVO_ZW_DIALOG",
                ["BRIBEVO_LICENSE"] = "BRIBEVO_ZW_LICENSE",
                ["BRIBEVO_LOGIN"] = "BRIBEVO_ZW_LOGIN",
                ["BRIBEVO_MANUAL"] = "BRIBEVO_ZW_MANUAL",
                ["BRIBEVO_TOOLBOX"] = "BRIBEVO_ZW_TOOLBOX",
                ["BRIBEVO_TOOLBOX_HIDE"] = "BRIBEVO_ZW_TOOLBOX_HIDE",
                ["BRIBEVO_STANDARD"] = "BRIBEVO_ZW_STANDARD",
                ["BRIBEVO_STANDARD_COMMON"] = "BRIBEVO_ZW_STANDARD_COMMON",
                ["BRIBEVO_STANDARD_FINE_CHEM"] = "BRIBEVO_ZW_STANDARD_FINE_CHEM",
                ["BRIBEVO_STANDARD_INDUSTRY_TRADE"] = "BRIBEVO_ZW_STANDARD_INDUSTRY_TRADE",
                ["BRIBEVO_STANDARD_PETROCHEM"] = "BRIBEVO_ZW_STANDARD_PETROCHEM",
                ["BRIBEVO_STANDARD_PHARMA"] = "BRIBEVO_ZW_STANDARD_PHARMA",
                ["BRIBEVO_STANDARD_COAL_CHEM"] = "BRIBEVO_ZW_STANDARD_COAL_CHEM",
                ["BRIBEVO_RULELIB_INIT"] = "BRIBEVO_ZW_RULELIB_INIT",
                ["BRIBEVO_RULELIB_STATUS"] = "BRIBEVO_ZW_RULELIB_STATUS",
                ["BRIBEVO_PROJECT_STANDARD_STATUS"] = "BRIBEVO_ZW_PROJECT_STANDARD_STATUS",
                ["BRIBEVO_SECURITY"] = "BRIBEVO_ZW_SECURITY",
                ["BRIBEVO_SECURITY_DRAWING_ENCRYPT"] = "BRIBEVO_ZW_SECURITY_DRAWING_ENCRYPT",
                ["BRIBEVO_SECURITY_COMMERCIAL"] = "BRIBEVO_ZW_SECURITY_COMMERCIAL",
                ["BRIBEVO_SECURITY_PROTECT"] = "BRIBEVO_ZW_SECURITY_PROTECT"
            };

        /// <summary>
        /// Shared name to GstarCAD command name, built with the same rules as ZwCadMap:
        /// OrdinalIgnoreCase keys, the last duplicate wins, and the table is read-only after type
        /// initialization. Each value inserts "GCAD_" after "BRIBEVO_". Entry order differs from
        /// ZwCadMap and has no effect on lookups. The key sets are not identical, so a name added
        /// to one table is not mapped on the other host until it is added there too.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> GcadMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["BRIBEVO_CLOUD"] = "BRIBEVO_GCAD_CLOUD",
                ["BRIBEVO_RENDER"] = "BRIBEVO_GCAD_RENDER",
                ["BRIBEVO_AICHAT"] = "BRIBEVO_GCAD_AICHAT",
                ["BRIBEVO_INDUSTRY"] = "BRIBEVO_GCAD_INDUSTRY",
                ["BRIBEVO_INDUSTRY_RELIEF"] = "BRIBEVO_GCAD_INDUSTRY_RELIEF",
                ["BRIBEVO_INDUSTRY_LEGEND"] = "BRIBEVO_GCAD_INDUSTRY_LEGEND",
                ["BRIBEVO_INDUSTRY_EXPLOSION_ZONE"] = "BRIBEVO_GCAD_INDUSTRY_EXPLOSION_ZONE",
                ["BRIBEVO_INDUSTRY_EQUIPMENT_TAG"] = "BRIBEVO_GCAD_INDUSTRY_EQUIPMENT_TAG",
                ["BRIBEVO_INDUSTRY_PIPE_TAG"] = "BRIBEVO_GCAD_INDUSTRY_PIPE_TAG",
                ["BRIBEVO_INDUSTRY_NOZZLE"] = "BRIBEVO_GCAD_INDUSTRY_NOZZLE",
                ["BRIBEVO_INSERTFRAME"] = "BRIBEVO_GCAD_INSERTFRAME",
                ["BRIBEVO_REVIEW"] = "BRIBEVO_GCAD_REVIEW",
                ["BRIBEVO_INDEX"] = "BRIBEVO_GCAD_INDEX",
                ["BRIBEVO_LAYER_CHECK"] = "BRIBEVO_GCAD_LAYER_CHECK",
                ["BRIBEVO_RETREAT"] = "BRIBEVO_GCAD_RETREAT",
                ["BRIBEVO_FIRE"] = "BRIBEVO_GCAD_FIRE",
                ["BRIBEVO_ALL"] = "BRIBEVO_GCAD_ALL",
                ["BRIBEVO_SETTING"] = "BRIBEVO_GCAD_SETTING",
                ["BRIBEVO_DATA_PRE_RECOGNIZE"] = "BRIBEVO_GCAD_DATA_PRE_RECOGNIZE",
                ["BRIBEVO_CUSTOM_LAYER"] = "BRIBEVO_GCAD_CUSTOM_LAYER",
                ["BRIBEVO_ZT_BUILD_MARK"] = "BRIBEVO_GCAD_ZT_BUILD_MARK",
                ["BRIBEVO_ZT_BUILD_MARK_EXISTING"] = "BRIBEVO_GCAD_ZT_BUILD_MARK_EXISTING",
                ["BRIBEVO_ZT_BUILD_MARK_CONVERT"] = "BRIBEVO_GCAD_ZT_BUILD_MARK_CONVERT",
                ["BRIBEVO_ZT_BUILD_MARK_SUMMARY"] = "BRIBEVO_GCAD_ZT_BUILD_MARK_SUMMARY",
                ["BRIBEVO_ZT_TEXT_LAYER_PICK"] = "BRIBEVO_GCAD_ZT_TEXT_LAYER_PICK",
                ["BRIBEVO_ZT_BUILD_SUMMARY"] = "BRIBEVO_GCAD_ZT_BUILD_SUMMARY",
                ["BRIBEVO_PROJECT_STANDARD"] = "BRIBEVO_GCAD_PROJECT_STANDARD",
                ["BRIBEVO_ZT_EXPORT_SUMMARY"] = "BRIBEVO_GCAD_ZT_EXPORT_SUMMARY",
                ["BRIBEVO_ZT_INSERT_SUMMARY"] = "BRIBEVO_GCAD_ZT_INSERT_SUMMARY",
                ["BRIBEVO_ZT_WORKFLOW"] = "BRIBEVO_GCAD_ZT_WORKFLOW",
                ["BRIBEVO_SPACING_CHECK"] = "BRIBEVO_GCAD_SPACING_CHECK",
                ["BRIBEVO_LAYER"] = "BRIBEVO_GCAD_LAYER",
                ["BRIBEVO_TITLEBLOCK"] = "BRIBEVO_GCAD_TITLEBLOCK",
                ["BRIBEVO_TITLEBLOCK_RECOGNIZE"] = "BRIBEVO_GCAD_TITLEBLOCK_RECOGNIZE",
                ["BRIBEVO_TITLEBLOCK_EXTRACT"] = "BRIBEVO_GCAD_TITLEBLOCK_EXTRACT",
                ["BRIBEVO_TITLEBLOCK_FILL"] = "BRIBEVO_GCAD_TITLEBLOCK_FILL",
                ["BRIBEVO_TITLEBLOCK_CATALOG"] = "BRIBEVO_GCAD_TITLEBLOCK_CATALOG",
                ["BRIBEVO_TOOLS"] = "BRIBEVO_GCAD_TOOLS",
                ["BRIBEVO_TOOLS_TITLEBLOCK"] = "BRIBEVO_GCAD_TOOLS_TITLEBLOCK",
                ["BRIBEVO_TOOLS_SPLIT"] = "BRIBEVO_GCAD_TOOLS_SPLIT",
                ["BRIBEVO_TOOLS_STAMP"] = "BRIBEVO_GCAD_TOOLS_STAMP",
                ["BRIBEVO_TOOLS_SIGNATURE"] = "BRIBEVO_GCAD_TOOLS_SIGNATURE",
                ["BRIBEVO_TOOLS_TEXT"] = "BRIBEVO_GCAD_TOOLS_TEXT",
                ["BRIBEVO_MCCZ"] = "BRIBEVO_GCAD_MCCZ",
                ["BRIBEVO_STAIR"] = "BRIBEVO_GCAD_STAIR",
                ["BRIBEVO_COMPAT_INFO"] = "BRIBEVO_GCAD_COMPAT_INFO",
                ["BRIBEVO_COMPAT_MATRIX"] = "BRIBEVO_GCAD_COMPAT_MATRIX",
                ["BRIBEVO_COMPAT_EXPORT"] = "BRIBEVO_GCAD_COMPAT_EXPORT",
                ["BRIBEVO_COMPAT_MODULES"] = "BRIBEVO_GCAD_COMPAT_MODULES",
                ["BRIBEVO_COMPAT_EXPLOSION_SAMPLE"] = "BRIBEVO_GCAD_COMPAT_EXPLOSION_SAMPLE",
                ["BRIBEVO_COMPAT_LEGEND_SAMPLE"] = "BRIBEVO_GCAD_COMPAT_LEGEND_SAMPLE",
                ["BRIBEVO_COMPAT_TOOLBOX_SAMPLE"] = "BRIBEVO_GCAD_COMPAT_TOOLBOX_SAMPLE",
                ["BRIBEVO_COMPAT_SMARTPRINT_SAMPLE"] = "BRIBEVO_GCAD_COMPAT_SMARTPRINT_SAMPLE",
                ["BRIBEVO_SMARTPRINT"] = "BRIBEVO_GCAD_SMARTPRINT",
                ["BRIBEVO_SMARTPRINT_SETTINGS"] = "BRIBEVO_GCAD_SMARTPRINT_SETTINGS",
                ["BRIBEVO_SMARTPRINT_SAVE"] = "BRIBEVO_GCAD_SMARTPRINT_SAVE",
                ["BRIBEVO_SMARTPRINT_OPENFOLDER"] = "BRIBEVO_GCAD_SMARTPRINT_OPENFOLDER",
                ["BRIBEVO_SMARTPRINT_EXPORT"] = "BRIBEVO_GCAD_SMARTPRINT_EXPORT",
                ["BRIBEVO_SMARTPRINT_PLAN"] = "BRIBEVO_GCAD_SMARTPRINT_PLAN",
                ["BRIBEVO_SMARTPRINT_EXECUTE"] = "BRIBEVO_GCAD_SMARTPRINT_EXECUTE",
                ["BRIBEVO_SMARTPRINT_SINGLE"] = "BRIBEVO_GCAD_SMARTPRINT_SINGLE",
                ["BRIBEVO_SMARTPRINT_BATCH"] = "BRIBEVO_GCAD_SMARTPRINT_BATCH",
                ["BRIBEVO_SMARTPRINT_NAMING"] = "BRIBEVO_GCAD_SMARTPRINT_NAMING",
                ["BRIBEVO_TITLEBLOCK_SYNC"] = "BRIBEVO_GCAD_TITLEBLOCK_SYNC",
                ["BRIBEVO_TITLEBLOCK_STORE_INFO"] = "BRIBEVO_GCAD_TITLEBLOCK_STORE_INFO",
                ["BRIBEVO_LAYER_NATIVE"] = "BRIBEVO_GCAD_LAYER_NATIVE",
                ["BRIBEVO_ENSURE_LAYERS"] = "BRIBEVO_GCAD_ENSURE_LAYERS",
                ["BRIBEVO_LAYER_BUILDING"] = "BRIBEVO_GCAD_LAYER_BUILDING",
                ["BRIBEVO_LAYER_DRAW"] = "BRIBEVO_GCAD_LAYER_DRAW",
                ["BRIBEVO_LAYER_OFF"] = "BRIBEVO_GCAD_LAYER_OFF",
                ["BRIBEVO_LAYER_ISOLATE"] = "BRIBEVO_GCAD_LAYER_ISOLATE",
                ["BRIBEVO_LAYER_ONALL"] = "BRIBEVO_GCAD_LAYER_ONALL",
                ["BRIBEVO_LAYER_LOCK"] = "BRIBEVO_GCAD_LAYER_LOCK",
                ["BRIBEVO_LAYER_UNLOCK"] = "BRIBEVO_GCAD_LAYER_UNLOCK",
                ["BRIBEVO_LAYER_UNLOCKALL"] = "BRIBEVO_GCAD_LAYER_UNLOCKALL",
                ["BRIBEVO_LAYER_CLEAN"] = "BRIBEVO_GCAD_LAYER_CLEAN",
                ["BRIBEVO_LAYER_OUTPUT"] = "BRIBEVO_GCAD_LAYER_OUTPUT",
                ["BRIBEVO_DIALOG"] = "BRIBEVO_GCAD_DIALOG",
                ["BRIBEVO_LICENSE"] = "BRIBEVO_GCAD_LICENSE",
                ["BRIBEVO_LOGIN"] = "BRIBEVO_GCAD_LOGIN",
                ["BRIBEVO_MANUAL"] = "BRIBEVO_GCAD_MANUAL",
                ["BRIBEVO_TOOLBOX"] = "BRIBEVO_GCAD_TOOLBOX",
                ["BRIBEVO_TOOLBOX_HIDE"] = "BRIBEVO_GCAD_TOOLBOX_HIDE",
                ["BRIBEVO_STANDARD"] = "BRIBEVO_GCAD_STANDARD",
                ["BRIBEVO_STANDARD_COMMON"] = "BRIBEVO_GCAD_STANDARD_COMMON",
                ["BRIBEVO_STANDARD_FINE_CHEM"] = "BRIBEVO_GCAD_STANDARD_FINE_CHEM",
                ["BRIBEVO_STANDARD_INDUSTRY_TRADE"] = "BRIBEVO_GCAD_STANDARD_INDUSTRY_TRADE",
                ["BRIBEVO_STANDARD_PETROCHEM"] = "BRIBEVO_GCAD_STANDARD_PETROCHEM",
                ["BRIBEVO_STANDARD_PHARMA"] = "BRIBEVO_GCAD_STANDARD_PHARMA",
                ["BRIBEVO_STANDARD_COAL_CHEM"] = "BRIBEVO_GCAD_STANDARD_COAL_CHEM",
                ["BRIBEVO_RULELIB_INIT"] = "BRIBEVO_GCAD_RULELIB_INIT",
                ["BRIBEVO_RULELIB_STATUS"] = "BRIBEVO_GCAD_RULELIB_STATUS",
                ["BRIBEVO_PROJECT_STANDARD_STATUS"] = "BRIBEVO_GCAD_PROJECT_STANDARD_STATUS",
                ["BRIBEVO_SECURITY"] = "BRIBEVO_GCAD_SECURITY",
                ["BRIBEVO_SECURITY_DRAWING_ENCRYPT"] = "BRIBEVO_GCAD_SECURITY_DRAWING_ENCRYPT",
                ["BRIBEVO_SECURITY_COMMERCIAL"] = "BRIBEVO_GCAD_SECURITY_COMMERCIAL",
                ["BRIBEVO_SECURITY_PROTECT"] = "BRIBEVO_GCAD_SECURITY_PROTECT"
            };

        /// <summary>
        /// Turns a shared BRIBEVO_ command name into the command registered for the given host.
        /// Names that are null, empty or whitespace are returned as they are, with no trimming. So
        /// are names missing from that host's table, and every name when the platform is neither
        /// ZwCad nor Gcad. The result is never null unless the input was null.
        /// </summary>
        public static string Resolve(HostCadPlatform platform, string commandName)
        {
            // This guard also keeps a null key away from TryGetValue, which throws
            // ArgumentNullException for null, so without it Resolve(ZwCad, null) would throw
            // instead of returning null. Whitespace-only strings could never match a key anyway,
            // so for them the guard only skips the lookup. The check runs before the platform is
            // examined, so blank input behaves the same on every platform.
            if (string.IsNullOrWhiteSpace(commandName))
            {
                return commandName;
            }

            // The table is selected by exact enum value. Any other value, including an integer
            // cast to HostCadPlatform that names no member, falls to default. Supporting another
            // host therefore takes both a new table and a new case here. A table added without its
            // case is never read, and until both exist that host receives the shared names
            // unchanged.
            switch (platform)
            {
                // This branch reads only ZwCadMap. OrdinalIgnoreCase folds case character by
                // character without consulting the current culture, so a lookup matches the same
                // keys whatever culture the host runs under. A name already resolved for the other
                // host is not a key here: Resolve(ZwCad, "BRIBEVO_GCAD_CLOUD") returns
                // "BRIBEVO_GCAD_CLOUD". Nothing trims before the lookup, so Resolve(ZwCad, "
                // BRIBEVO_CLOUD") misses and returns the string with its leading space.
                case HostCadPlatform.ZwCad:
                    // Lookup ignores case, but a miss returns the caller's own spelling unchanged.
                    // Resolve(ZwCad, "bribevo_cloud") gives "BRIBEVO_ZW_CLOUD", while
                    // Resolve(ZwCad, "bribevo_foo") gives "bribevo_foo". An already-resolved
                    // name such as "BRIBEVO_ZW_CLOUD" is not a key, so calling Resolve twice
                    // gives the same result as calling it once.
                    return ZwCadMap.TryGetValue(commandName, out var zw) ? zw : commandName;
                // This branch reads only GcadMap, with the same comparer, fallback and lack of
                // trimming as the ZwCad branch. On a hit the result takes the table's spelling,
                // not the caller's: Resolve(Gcad, "Bribevo_Layer_Lock") finds the key
                // BRIBEVO_LAYER_LOCK and returns "BRIBEVO_GCAD_LAYER_LOCK". Resolve(Gcad,
                // "BRIBEVO_ZW_LAYER_LOCK") is not a key and comes back unchanged.
                case HostCadPlatform.Gcad:
                    // GcadMap has a BRIBEVO_TOOLS_SPLIT entry that ZwCadMap lacks. Resolve(Gcad,
                    // "BRIBEVO_TOOLS_SPLIT") gives "BRIBEVO_GCAD_TOOLS_SPLIT", while the same
                    // name on ZwCad comes back unchanged.
                    return GcadMap.TryGetValue(commandName, out var g) ? g : commandName;
                // Every platform without its own case ends here and gets the shared name back. No
                // exception or other signal is raised, so the result alone cannot show whether a
                // case is missing or the name simply has no mapping.
                default:
                    return commandName;
            }
        }
    }
}
