/*
 * Reads and changes the layer table of the active AutoCAD drawing behind the ICadLayerService
 * contract. Each public method fetches the active document and returns an empty, false or zero
 * result when none is open. Otherwise it locks the document and does its work inside one
 * transaction, and changes persist only when that method reaches its Commit call; an early return
 * disposes the transaction uncommitted, which discards it. Private helpers take the caller's
 * database and transaction, so scanning entities for layer use, resolving a name from an id,
 * creating a layer and moving the current layer away before hiding it all share one lock and one
 * commit. Layer names are compared ignoring case throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.AutoCAD
{
    public sealed class AutoCadLayerService : ICadLayerService
    {
        public void OpenNativeLayerManager()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Queues the LAYER command on the active document's command line; the trailing space
            // acts as Enter, and nothing happens when no drawing is open.
            document?.SendStringToExecute("_.LAYER ", true, false, true);
        }

        /// <summary>
        /// Reads every layer record into a snapshot, with the current layer name and the set of
        /// used names worked out once before the loop, so each record costs only string
        /// comparisons; the result is sorted by name ignoring case.
        /// </summary>
        public IReadOnlyList<CadLayerSnapshot> GetLayers()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return Array.Empty<CadLayerSnapshot>();
            }

            var layers = new List<CadLayerSnapshot>();
            // Locking the document lets these calls run outside a command, such as from a palette,
            // where opening database objects without a lock can fail.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var layerTable = transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTable == null)
                {
                    return layers;
                }

                var currentLayerName = GetLayerNameById(transaction, document.Database.Clayer);
                // Walks every entity in every block once, which makes this the costly step of the
                // method.
                var usedLayerNames = CollectUsedLayerNames(document.Database, transaction);

                foreach (ObjectId layerId in layerTable)
                {
                    var layer = transaction.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                    if (layer == null)
                    {
                        continue;
                    }

                    layers.Add(new CadLayerSnapshot
                    {
                        Name = layer.Name ?? string.Empty,
                        ColorIndex = ResolveColorIndex(layer.Color),
                        IsOff = layer.IsOff,
                        IsFrozen = layer.IsFrozen,
                        IsLocked = layer.IsLocked,
                        IsDependent = layer.IsDependent,
                        IsCurrent = string.Equals(layer.Name, currentLayerName, StringComparison.OrdinalIgnoreCase),
                        IsUsed = usedLayerNames.Contains(layer.Name ?? string.Empty)
                    });
                }

                // Nothing was modified, but committing ends the read-only transaction normally
                // instead of aborting it on dispose.
                transaction.Commit();
            }

            // Sorting happens after the transaction has ended; for example "b", "A", "0" come back
            // as "0", "A", "b".
            return layers.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the same case-insensitive set that GetLayers uses for its IsUsed flag; each name
        /// keeps the casing of the first entity found on that layer.
        /// </summary>
        public IReadOnlyCollection<string> GetUsedLayerNames()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return Array.Empty<string>();
            }

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var usedLayerNames = CollectUsedLayerNames(document.Database, transaction);
                transaction.Commit();
                return usedLayerNames.ToList();
            }
        }

        /// <summary>
        /// Creates all missing layers in one transaction and counts only the new ones; for
        /// definitions A (already present), B (missing) and null, the result is 1. A null sequence
        /// still commits and returns 0.
        /// </summary>
        public int EnsureLayers(IEnumerable<CadLayerDefinition> definitions)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            var created = 0;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (var definition in definitions ?? Enumerable.Empty<CadLayerDefinition>())
                {
                    if (definition == null)
                    {
                        continue;
                    }

                    // EnsureLayerInternal returns false for a blank name or an existing layer, so
                    // those add nothing to the count.
                    if (EnsureLayerInternal(document.Database, transaction, definition))
                    {
                        created++;
                    }
                }

                transaction.Commit();
            }

            return created;
        }

        /// <summary>
        /// Single-definition form of EnsureLayers; true only when a new layer record was added.
        /// </summary>
        public bool EnsureLayer(CadLayerDefinition definition)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || definition == null)
            {
                return false;
            }

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var created = EnsureLayerInternal(document.Database, transaction, definition);
                transaction.Commit();
                return created;
            }
        }

        public string GetCurrentLayer()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return string.Empty;
            }

            // This transaction is never committed and is aborted on dispose, which loses nothing
            // because the method only reads.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var currentLayer = transaction.GetObject(document.Database.Clayer, OpenMode.ForRead, false) as LayerTableRecord;
                return currentLayer?.Name ?? string.Empty;
            }
        }

        /// <summary>
        /// Makes an existing layer current, first turning it on and thawing it so the new current
        /// layer is never left hidden or frozen; an unknown or blank name returns false with no
        /// change.
        /// </summary>
        public bool SetCurrentLayer(string layerName)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(layerName))
            {
                return false;
            }

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var layerTable = transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTable == null || !layerTable.Has(layerName))
                {
                    return false;
                }

                var layerRecord = transaction.GetObject(layerTable[layerName], OpenMode.ForWrite, false) as LayerTableRecord;
                if (layerRecord == null)
                {
                    return false;
                }

                if (layerRecord.IsOff)
                {
                    layerRecord.IsOff = false;
                }

                if (layerRecord.IsFrozen)
                {
                    layerRecord.IsFrozen = false;
                }

                // Assigned after the visibility changes, so the record made current is already on
                // and thawed.
                document.Database.Clayer = layerRecord.ObjectId;
                transaction.Commit();
                return true;
            }
        }

        /// <summary>
        /// Sets the lock state on named layers and returns how many actually changed; for ["A",
        /// "a", "B", ""] with A unlocked, B already locked and locked=true, the targets are {A, B}
        /// and the result is 1.
        /// </summary>
        public int SetLayerLocked(IEnumerable<string> layerNames, bool locked)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            // Duplicates that differ only in case collapse here and blank names are dropped, so an
            // all-blank input returns 0 without opening the drawing.
            var targetNames = new HashSet<string>(
                (layerNames ?? Array.Empty<string>()).Where(name => !string.IsNullOrWhiteSpace(name)),
                StringComparer.OrdinalIgnoreCase);
            if (targetNames.Count == 0)
            {
                return 0;
            }

            var updated = 0;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var layerTable = transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTable == null)
                {
                    return 0;
                }

                // Names missing from the table are skipped rather than treated as failures.
                foreach (var targetName in targetNames)
                {
                    if (!layerTable.Has(targetName))
                    {
                        continue;
                    }

                    var layerRecord = transaction.GetObject(layerTable[targetName], OpenMode.ForWrite, false) as LayerTableRecord;
                    if (layerRecord == null)
                    {
                        continue;
                    }

                    if (layerRecord.IsLocked != locked)
                    {
                        layerRecord.IsLocked = locked;
                        updated++;
                    }
                }

                transaction.Commit();
            }

            return updated;
        }

        /// <summary>
        /// Erases layers that nothing uses and returns the count. Layers "0" and "DEFPOINTS", the
        /// caller's names and the current layer are never erased, nor are dependent, frozen or off
        /// layers.
        /// </summary>
        public int DeleteUnusedLayers(IEnumerable<string> protectedLayerNames)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            var deleted = 0;
            var protectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "0", "DEFPOINTS" };
            foreach (var layerName in protectedLayerNames ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(layerName))
                {
                    protectedNames.Add(layerName);
                }
            }

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var layerTable = transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTable == null)
                {
                    return 0;
                }

                // The current layer joins the protected set here because its name is known only
                // once the transaction is open.
                var usedLayerNames = CollectUsedLayerNames(document.Database, transaction);
                var currentLayerName = GetLayerNameById(transaction, document.Database.Clayer);
                if (!string.IsNullOrWhiteSpace(currentLayerName))
                {
                    protectedNames.Add(currentLayerName);
                }

                // Candidate ids are gathered first and erased in a second pass, so the layer table
                // is not modified while it is being enumerated.
                var deletableLayerIds = new List<ObjectId>();
                foreach (ObjectId layerId in layerTable)
                {
                    var layer = transaction.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                    if (layer == null)
                    {
                        continue;
                    }

                    if (protectedNames.Contains(layer.Name ?? string.Empty))
                    {
                        continue;
                    }

                    // Frozen or off layers are kept even when no entity uses them.
                    if (layer.IsDependent || layer.IsFrozen || layer.IsOff)
                    {
                        continue;
                    }

                    if (usedLayerNames.Contains(layer.Name ?? string.Empty))
                    {
                        continue;
                    }

                    deletableLayerIds.Add(layerId);
                }

                foreach (var layerId in deletableLayerIds)
                {
                    var layer = transaction.GetObject(layerId, OpenMode.ForWrite, false) as LayerTableRecord;
                    // The IsErased check avoids calling Erase twice on a record that is already
                    // erased.
                    if (layer == null || layer.IsErased)
                    {
                        continue;
                    }

                    layer.Erase(true);
                    deleted++;
                }

                transaction.Commit();
            }

            return deleted;
        }

        /// <summary>
        /// Hides one layer, moving the current layer elsewhere first if needed; the transaction is
        /// committed only on success, so a failed attempt leaves the drawing unchanged.
        /// </summary>
        public bool TurnOffLayer(string layerName)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(layerName))
            {
                return false;
            }

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var succeeded = TurnOffLayerInternal(document.Database, transaction, layerName);
                if (succeeded)
                {
                    transaction.Commit();
                }

                return succeeded;
            }
        }

        /// <summary>
        /// Leaves only the named layer, plus the current layer, turned on; the commit happens only
        /// when IsolateLayerInternal succeeds.
        /// </summary>
        public bool IsolateLayer(string layerName)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(layerName))
            {
                return false;
            }

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var succeeded = IsolateLayerInternal(document.Database, transaction, layerName);
                if (succeeded)
                {
                    transaction.Commit();
                }

                return succeeded;
            }
        }

        /// <summary>
        /// Turns on every layer that is off and returns how many changed; frozen layers stay
        /// frozen.
        /// </summary>
        public int TurnOnAllLayers()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            var updated = 0;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var layerTable = transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTable == null)
                {
                    return 0;
                }

                foreach (ObjectId layerId in layerTable)
                {
                    // Every record is opened for write, including those already on, so the check
                    // below decides what is counted.
                    var layerRecord = transaction.GetObject(layerId, OpenMode.ForWrite, false) as LayerTableRecord;
                    if (layerRecord == null)
                    {
                        continue;
                    }

                    if (layerRecord.IsOff)
                    {
                        layerRecord.IsOff = false;
                        updated++;
                    }
                }

                transaction.Commit();
            }

            return updated;
        }

        /// <summary>
        /// Adds a layer record with the definition's colour index when the name is not blank and
        /// not already in the table, returning true only in that case.
        /// </summary>
        private static bool EnsureLayerInternal(Database database, Transaction transaction, CadLayerDefinition definition)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.Name))
            {
                return false;
            }

            var layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (layerTable == null)
            {
                return false;
            }

            if (layerTable.Has(definition.Name))
            {
                return false;
            }

            // The table was opened for read, and it must be upgraded to write before Add can be
            // called.
            layerTable.UpgradeOpen();
            var newLayer = new LayerTableRecord
            {
                Name = definition.Name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
                    definition.ColorIndex)
            };

            layerTable.Add(newLayer);
            // Registering the record with the transaction ties it to the commit or abort of the
            // caller's transaction.
            transaction.AddNewlyCreatedDBObject(newLayer, true);
            return true;
        }

        /// <summary>
        /// Returns the case-insensitive set of layer names referenced by non-erased entities across
        /// all block table records; with no block table the set is empty.
        /// </summary>
        private static HashSet<string> CollectUsedLayerNames(Database database, Transaction transaction)
        {
            var usedLayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var blockTable = transaction.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (blockTable == null)
            {
                return usedLayerNames;
            }

            foreach (ObjectId blockId in blockTable)
            {
                var blockRecord = transaction.GetObject(blockId, OpenMode.ForRead, false) as BlockTableRecord;
                // Entities in model space, paper space and block definitions all count as use.
                if (blockRecord == null)
                {
                    continue;
                }

                foreach (ObjectId entityId in blockRecord)
                {
                    var entity = transaction.GetObject(entityId, OpenMode.ForRead, false) as Entity;
                    // Erased entities no longer count as use, and blank layer names are ignored.
                    if (entity == null || entity.IsErased || string.IsNullOrWhiteSpace(entity.Layer))
                    {
                        continue;
                    }

                    usedLayerNames.Add(entity.Layer);
                }
            }

            return usedLayerNames;
        }

        /// <summary>
        /// Returns the name of the layer record behind an id, or an empty string for a null
        /// transaction, a null id or an id that is not a layer record.
        /// </summary>
        private static string GetLayerNameById(Transaction transaction, ObjectId layerId)
        {
            if (transaction == null || layerId.IsNull)
            {
                return string.Empty;
            }

            var layer = transaction.GetObject(layerId, OpenMode.ForRead, false) as LayerTableRecord;
            return layer?.Name ?? string.Empty;
        }

        /// <summary>
        /// Passes a positive colour index through unchanged and uses 7 otherwise; index 1 gives 1,
        /// and index 0 or a null colour gives 7.
        /// </summary>
        private static short ResolveColorIndex(Autodesk.AutoCAD.Colors.Color color)
        {
            if (color == null)
            {
                return 7;
            }

            if (color.ColorIndex > 0)
            {
                return color.ColorIndex;
            }

            return 7;
        }

        /// <summary>
        /// Turns a layer off, but when it is the current layer, it first makes another layer
        /// current, turned on and thawed. If no fallback exists it returns false before changing
        /// anything. For example, with "Walls" current and "0" present, "0" becomes current and
        /// then Walls is turned off.
        /// </summary>
        private static bool TurnOffLayerInternal(
            Database database,
            Transaction transaction,
            string targetLayerName)
        {
            var layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (layerTable == null || !layerTable.Has(targetLayerName))
            {
                return false;
            }

            var targetLayer = transaction.GetObject(layerTable[targetLayerName], OpenMode.ForWrite, false) as LayerTableRecord;
            if (targetLayer == null)
            {
                return false;
            }

            var currentLayerName = GetLayerNameById(transaction, database.Clayer);
            // The target is compared with the current layer by name ignoring case, matching how
            // the rest of the class treats names.
            if (string.Equals(currentLayerName, targetLayerName, StringComparison.OrdinalIgnoreCase))
            {
                var fallbackLayerName = FindFallbackCurrentLayerName(layerTable, transaction, targetLayerName);
                if (string.IsNullOrWhiteSpace(fallbackLayerName))
                {
                    return false;
                }

                var fallbackLayer = transaction.GetObject(layerTable[fallbackLayerName], OpenMode.ForWrite, false) as LayerTableRecord;
                if (fallbackLayer == null)
                {
                    return false;
                }

                if (fallbackLayer.IsOff)
                {
                    fallbackLayer.IsOff = false;
                }

                if (fallbackLayer.IsFrozen)
                {
                    fallbackLayer.IsFrozen = false;
                }

                database.Clayer = fallbackLayer.ObjectId;
            }

            targetLayer.IsOff = true;
            return true;
        }

        /// <summary>
        /// Makes a non-dependent target current after turning it on and thawing it, then sets every
        /// layer so only the target and the current layer are on. For target "Doors" with "Walls"
        /// current, Doors becomes current and Walls goes off. A dependent target is not made
        /// current, so Walls stays current and both stay on; the frozen state of other layers is
        /// untouched.
        /// </summary>
        private static bool IsolateLayerInternal(
            Database database,
            Transaction transaction,
            string targetLayerName)
        {
            var layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (layerTable == null || !layerTable.Has(targetLayerName))
            {
                return false;
            }

            var targetLayer = transaction.GetObject(layerTable[targetLayerName], OpenMode.ForWrite, false) as LayerTableRecord;
            if (targetLayer == null)
            {
                return false;
            }

            if (!targetLayer.IsDependent)
            {
                if (targetLayer.IsOff)
                {
                    targetLayer.IsOff = false;
                }

                if (targetLayer.IsFrozen)
                {
                    targetLayer.IsFrozen = false;
                }

                database.Clayer = targetLayer.ObjectId;
            }

            // Read back after the possible change above, so it names the target unless the target
            // was dependent.
            var currentLayerName = GetLayerNameById(transaction, database.Clayer);

            foreach (ObjectId layerId in layerTable)
            {
                var layerRecord = transaction.GetObject(layerId, OpenMode.ForWrite, false) as LayerTableRecord;
                if (layerRecord == null)
                {
                    continue;
                }

                var shouldBeVisible =
                    string.Equals(layerRecord.Name, targetLayerName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(layerRecord.Name, currentLayerName, StringComparison.OrdinalIgnoreCase);

                // Assigned for every record, so layers already in the right state are written as
                // well.
                layerRecord.IsOff = !shouldBeVisible;
            }

            return true;
        }

        /// <summary>
        /// Chooses the layer to make current when the excluded one is hidden: "0" when it exists
        /// and is not excluded, otherwise the first non-dependent layer in table order with a
        /// different name, or null when none remains. Frozen or off layers can be chosen, so the
        /// caller turns them on and thaws them.
        /// </summary>
        private static string FindFallbackCurrentLayerName(
            LayerTable layerTable,
            Transaction transaction,
            string excludedLayerName)
        {
            if (layerTable.Has("0") && !string.Equals("0", excludedLayerName, StringComparison.OrdinalIgnoreCase))
            {
                return "0";
            }

            foreach (ObjectId layerId in layerTable)
            {
                var layerRecord = transaction.GetObject(layerId, OpenMode.ForRead, false) as LayerTableRecord;
                if (layerRecord == null || layerRecord.IsDependent)
                {
                    continue;
                }

                if (!string.Equals(layerRecord.Name, excludedLayerName, StringComparison.OrdinalIgnoreCase))
                {
                    return layerRecord.Name;
                }
            }

            return null;
        }
    }
}
