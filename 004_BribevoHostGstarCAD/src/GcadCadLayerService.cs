/*
 * Reads and changes layers in the active GstarCAD document and maps them to host-neutral
 * snapshots. Every method except OpenNativeLayerManager first takes the MDI active document and
 * returns an empty, false or zero result when there is none. It then locks the document and opens
 * one transaction that covers all the reads and writes. The private helpers receive that same
 * database and transaction, so their changes commit or roll back with the caller's. Changes
 * persist only when a method reaches its Commit; an early return or exception disposes the
 * transaction uncommitted. Layer names are matched case-insensitively, and "in use" means some
 * non-erased entity in any block table record names the layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GrxApplication = GrxCAD.ApplicationServices.Application;
using GrxDatabase = GrxCAD.DatabaseServices.Database;
using GrxDocument = GrxCAD.ApplicationServices.Document;
using GrxDocumentManager = GrxCAD.ApplicationServices.DocumentCollection;
using GrxDocumentLock = GrxCAD.ApplicationServices.DocumentLock;
using GrxLayerTableRecord = GrxCAD.DatabaseServices.LayerTableRecord;
using GrxTransaction = GrxCAD.DatabaseServices.Transaction;
using GrxBlockTable = GrxCAD.DatabaseServices.BlockTable;
using GrxBlockTableRecord = GrxCAD.DatabaseServices.BlockTableRecord;
using GrxEntity = GrxCAD.DatabaseServices.Entity;
using GrxLayerTable = GrxCAD.DatabaseServices.LayerTable;
using GrxOpenMode = GrxCAD.DatabaseServices.OpenMode;
using GrxObjectId = GrxCAD.DatabaseServices.ObjectId;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// GstarCAD 下的 CAD 图层服务实现。
    /// </summary>
    public sealed class GcadCadLayerService : ICadLayerService
    {
        /// <summary>
        /// 打开 GstarCAD 原生图层管理器。
        /// </summary>
        public void OpenNativeLayerManager()
        {
            // 通过当前活动文档发送 LAYER 命令。
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            // The "_." prefix requests the global, non-redefined LAYER command, and the trailing
            // space submits it like Enter; with no active document nothing is sent.
            document?.SendStringToExecute("_.LAYER ", true, false, true);
        }

        /// <summary>
        /// 获取当前宿主下的图层快照。
        /// 这里用最小字段把宿主特定图层状态转换成跨宿主 DTO，并补入当前层与是否在用。
        /// </summary>
        public IReadOnlyList<CadLayerSnapshot> GetLayers()
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                // With no active document there is nothing to read, so callers get an empty list
                // rather than null.
                return Array.Empty<CadLayerSnapshot>();
            }

            List<CadLayerSnapshot> snapshots = new List<CadLayerSnapshot>();
            // 图层属性和使用状态都需要在 LayerTable 事务内读取。
            using (document.LockDocument())
            {
                using (GrxTransaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // The "as" cast gives null for anything that is not a layer table; the early
                    // return then leaves an empty list, and the read-only transaction is disposed
                    // uncommitted with nothing lost.
                    GrxLayerTable layerTable = transaction.GetObject(document.Database.LayerTableId, GrxOpenMode.ForRead) as GrxLayerTable;
                    if (layerTable == null)
                    {
                        return snapshots;
                    }

                    // The current layer name and the used-name set are both resolved once before
                    // the loop, so each record only does string comparisons instead of reopening
                    // objects.
                    string currentLayerName = GetLayerNameById(transaction, document.Database.Clayer);
                    HashSet<string> usedLayerNames = CollectUsedLayerNames(document.Database, transaction);

                    foreach (GrxObjectId layerId in layerTable)
                    {
                        // Records that cannot be opened as layer table records are skipped, so the
                        // snapshot count can be lower than the table's entry count.
                        GrxLayerTableRecord layerRecord = transaction.GetObject(layerId, GrxOpenMode.ForRead, false) as GrxLayerTableRecord;
                        if (layerRecord == null)
                        {
                            continue;
                        }

                        // A null name is stored and looked up as an empty string; ColorIndex falls
                        // back to 7 through ResolveColorIndex, and IsCurrent matches the current
                        // layer's name ignoring case.
                        snapshots.Add(new CadLayerSnapshot
                        {
                            Name = layerRecord.Name ?? string.Empty,
                            ColorIndex = ResolveColorIndex(layerRecord.Color),
                            IsOff = layerRecord.IsOff,
                            IsFrozen = layerRecord.IsFrozen,
                            IsLocked = layerRecord.IsLocked,
                            IsDependent = layerRecord.IsDependent,
                            IsCurrent = string.Equals(layerRecord.Name, currentLayerName, StringComparison.OrdinalIgnoreCase),
                            IsUsed = usedLayerNames.Contains(layerRecord.Name ?? string.Empty)
                        });
                    }

                    transaction.Commit();
                }
            }

            // The sort ignores case, so names "b", "A", "C" come back as "A", "b", "C" instead of
            // ordinal order "A", "C", "b".
            return snapshots
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// 扫描当前宿主文档里图元实际引用到的图层名称。
        /// </summary>
        public IReadOnlyCollection<string> GetUsedLayerNames()
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return Array.Empty<string>();
            }

            using (document.LockDocument())
            {
                using (GrxTransaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // The set keeps the spelling of the first entity seen for each name, so "Wall"
                    // and "WALL" on two entities yield one entry; the list order follows the set
                    // and is not sorted.
                    HashSet<string> usedLayerNames = CollectUsedLayerNames(document.Database, transaction);
                    transaction.Commit();
                    return usedLayerNames.ToList();
                }
            }
        }

        /// <summary>
        /// 批量确保当前宿主下的图层存在。
        /// </summary>
        public int EnsureLayers(IEnumerable<CadLayerDefinition> definitions)
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            int createdCount = 0;
            using (document.LockDocument())
            {
                using (GrxTransaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // A null sequence counts as empty and null items are skipped; the return value
                    // counts only newly created layers, so layers that already exist add nothing
                    // and are not updated.
                    foreach (CadLayerDefinition definition in definitions ?? Enumerable.Empty<CadLayerDefinition>())
                    {
                        if (definition != null && EnsureLayerInternal(document.Database, transaction, definition))
                        {
                            createdCount++;
                        }
                    }

                    // A single commit covers the whole batch, so an exception partway through
                    // discards every layer created earlier in this call.
                    transaction.Commit();
                }
            }

            return createdCount;
        }

        /// <summary>
        /// 单层确保存在。
        /// </summary>
        public bool EnsureLayer(CadLayerDefinition definition)
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            // A null definition is rejected here, before the document is locked.
            if (document == null || definition == null)
            {
                return false;
            }

            using (document.LockDocument())
            {
                using (GrxTransaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    bool created = EnsureLayerInternal(document.Database, transaction, definition);
                    transaction.Commit();
                    return created;
                }
            }
        }

        /// <summary>
        /// 读取当前层。
        /// </summary>
        public string GetCurrentLayer()
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return string.Empty;
            }

            using (document.LockDocument())
            {
                using (GrxTransaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // The transaction is only read and is never committed; disposing it aborts
                    // without effect.
                    GrxLayerTableRecord layerRecord = transaction.GetObject(document.Database.Clayer, GrxOpenMode.ForRead, false) as GrxLayerTableRecord;
                    return layerRecord?.Name ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// 设置当前层。
        /// </summary>
        public bool SetCurrentLayer(string layerName)
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(layerName))
            {
                return false;
            }

            using (document.LockDocument())
            {
                using (GrxTransaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    GrxLayerTable layerTable = transaction.GetObject(document.Database.LayerTableId, GrxOpenMode.ForRead) as GrxLayerTable;
                    // Checking Has first keeps the indexer on the next line limited to names the
                    // table holds; a missing name returns false with nothing changed.
                    if (layerTable == null || !layerTable.Has(layerName))
                    {
                        return false;
                    }

                    GrxLayerTableRecord layerRecord = transaction.GetObject(layerTable[layerName], GrxOpenMode.ForWrite, false) as GrxLayerTableRecord;
                    if (layerRecord == null)
                    {
                        return false;
                    }

                    // The layer is turned on and thawed before it becomes current, so objects
                    // drawn on it afterwards are visible; its lock state is left alone.
                    if (layerRecord.IsOff)
                    {
                        layerRecord.IsOff = false;
                    }

                    if (layerRecord.IsFrozen)
                    {
                        layerRecord.IsFrozen = false;
                    }

                    document.Database.Clayer = layerRecord.ObjectId;
                    transaction.Commit();
                    return true;
                }
            }
        }

        /// <summary>
        /// 批量切换图层锁定状态。
        /// </summary>
        public int SetLayerLocked(IEnumerable<string> layerNames, bool locked)
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            // Null input counts as empty, blank names are dropped, and the case-insensitive set
            // merges duplicates, so ["A", "a", " "] gives one target.
            HashSet<string> targets = new HashSet<string>((layerNames ?? Array.Empty<string>()).Where(name => !string.IsNullOrWhiteSpace(name)), StringComparer.OrdinalIgnoreCase);
            if (targets.Count == 0)
            {
                return 0;
            }

            int changedCount = 0;
            using (document.LockDocument())
            {
                using (GrxTransaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    GrxLayerTable layerTable = transaction.GetObject(document.Database.LayerTableId, GrxOpenMode.ForRead) as GrxLayerTable;
                    if (layerTable == null)
                    {
                        return 0;
                    }

                    // Names missing from the table are skipped silently rather than failing the
                    // whole batch.
                    foreach (string layerName in targets)
                    {
                        if (!layerTable.Has(layerName))
                        {
                            continue;
                        }

                        // 锁图层只切 IsLocked，避免把冻结或关闭状态一并改掉。
                        GrxLayerTableRecord layerRecord = transaction.GetObject(layerTable[layerName], GrxOpenMode.ForWrite, false) as GrxLayerTableRecord;
                        // Layers already in the requested state are not counted. For example, with
                        // targets A, B, C where B is missing and C is already locked, locking
                        // returns 1.
                        if (layerRecord == null || layerRecord.IsLocked == locked)
                        {
                            continue;
                        }

                        layerRecord.IsLocked = locked;
                        changedCount++;
                    }

                    transaction.Commit();
                }
            }

            return changedCount;
        }

        /// <summary>
        /// 删除未被实体使用且不属于受保护列表的可删除图层。
        /// </summary>
        public int DeleteUnusedLayers(IEnumerable<string> protectedLayerNames)
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            int deletedCount = 0;
            // Layers "0" and "DEFPOINTS" are always protected, whatever the caller passes; the
            // caller's non-blank names are added to them.
            HashSet<string> protectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "0",
                "DEFPOINTS"
            };

            foreach (string protectedLayerName in protectedLayerNames ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(protectedLayerName))
                {
                    protectedNames.Add(protectedLayerName);
                }
            }

            using (document.LockDocument())
            {
                using (GrxTransaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    GrxLayerTable layerTable = transaction.GetObject(document.Database.LayerTableId, GrxOpenMode.ForRead) as GrxLayerTable;
                    if (layerTable == null)
                    {
                        return 0;
                    }

                    // 删除前再次确认当前层和受保护层不会被误删。
                    HashSet<string> usedLayerNames = CollectUsedLayerNames(document.Database, transaction);
                    // The current layer joins the protected set, so it is kept even when no entity
                    // uses it.
                    string currentLayerName = GetLayerNameById(transaction, document.Database.Clayer);
                    if (!string.IsNullOrWhiteSpace(currentLayerName))
                    {
                        protectedNames.Add(currentLayerName);
                    }

                    // Ids are gathered first and erased in a second pass, so the layer table is
                    // not modified while it is being enumerated.
                    List<GrxObjectId> deleteTargetIds = new List<GrxObjectId>();
                    foreach (GrxObjectId layerId in layerTable)
                    {
                        GrxLayerTableRecord layerRecord = transaction.GetObject(layerId, GrxOpenMode.ForRead, false) as GrxLayerTableRecord;
                        if (layerRecord == null)
                        {
                            continue;
                        }

                        if (protectedNames.Contains(layerRecord.Name ?? string.Empty))
                        {
                            continue;
                        }

                        // Dependent, frozen and off layers are kept even when unused. For example,
                        // with layers 0, DEFPOINTS, A (current), B (empty, on), C (empty, off) and
                        // D (holding a line), only B is erased and 1 is returned.
                        if (layerRecord.IsDependent || layerRecord.IsFrozen || layerRecord.IsOff)
                        {
                            continue;
                        }

                        if (usedLayerNames.Contains(layerRecord.Name ?? string.Empty))
                        {
                            continue;
                        }

                        deleteTargetIds.Add(layerId);
                    }

                    foreach (GrxObjectId targetId in deleteTargetIds)
                    {
                        GrxLayerTableRecord layerRecord = transaction.GetObject(targetId, GrxOpenMode.ForWrite, false) as GrxLayerTableRecord;
                        // Skipping records that are already erased keeps the deleted count to
                        // layers erased by this call.
                        if (layerRecord == null || layerRecord.IsErased)
                        {
                            continue;
                        }

                        layerRecord.Erase(true);
                        deletedCount++;
                    }

                    transaction.Commit();
                }
            }

            return deletedCount;
        }

        /// <summary>
        /// 关闭指定图层。
        /// </summary>
        public bool TurnOffLayer(string layerName)
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(layerName))
            {
                return false;
            }

            using (document.LockDocument())
            {
                using (GrxTransaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    bool turnedOff = TurnOffLayerInternal(document.Database, transaction, layerName);
                    // Commit happens only on success; on failure the disposed transaction rolls
                    // back anything the helper opened.
                    if (turnedOff)
                    {
                        transaction.Commit();
                    }

                    return turnedOff;
                }
            }
        }

        /// <summary>
        /// 仅保留指定图层可见。
        /// </summary>
        public bool IsolateLayer(string layerName)
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(layerName))
            {
                return false;
            }

            using (document.LockDocument())
            {
                using (GrxTransaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    bool isolated = IsolateLayerInternal(document.Database, transaction, layerName);
                    // As with TurnOffLayer, a failed isolate is rolled back by disposing the
                    // uncommitted transaction.
                    if (isolated)
                    {
                        transaction.Commit();
                    }

                    return isolated;
                }
            }
        }

        /// <summary>
        /// 打开所有图层。
        /// </summary>
        public int TurnOnAllLayers()
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            int changedCount = 0;
            using (document.LockDocument())
            {
                using (GrxTransaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    GrxLayerTable layerTable = transaction.GetObject(document.Database.LayerTableId, GrxOpenMode.ForRead) as GrxLayerTable;
                    if (layerTable == null)
                    {
                        return 0;
                    }

                    foreach (GrxObjectId layerId in layerTable)
                    {
                        // Every record is opened for write, but only those that are off get
                        // changed and counted; frozen and locked flags stay as they were.
                        GrxLayerTableRecord layerRecord = transaction.GetObject(layerId, GrxOpenMode.ForWrite, false) as GrxLayerTableRecord;
                        if (layerRecord == null || !layerRecord.IsOff)
                        {
                            continue;
                        }

                        // 批量打开图层时只清 IsOff，避免误改已冻结或锁定状态。
                        layerRecord.IsOff = false;
                        changedCount++;
                    }

                    transaction.Commit();
                }
            }

            return changedCount;
        }

        /// <summary>
        /// Adds the layer only when its name is missing; returns true only when a record is
        /// created, and false for a blank name, a missing table or an existing layer.
        /// </summary>
        private static bool EnsureLayerInternal(GrxDatabase database, GrxTransaction transaction, CadLayerDefinition definition)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.Name))
            {
                return false;
            }

            GrxLayerTable layerTable = transaction.GetObject(database.LayerTableId, GrxOpenMode.ForRead) as GrxLayerTable;
            if (layerTable == null)
            {
                return false;
            }

            // Because the table is read inside the caller's transaction, a name created earlier in
            // the same EnsureLayers batch already counts as present and is not added twice.
            if (layerTable.Has(definition.Name))
            {
                return false;
            }

            // The table was opened for read, so it is upgraded to write before a record is added
            // to it.
            layerTable.UpgradeOpen();
            // The color is set from definition.ColorIndex as an ACI color with no range check
            // here; only the name and color are set on the new record.
            GrxLayerTableRecord layerRecord = new GrxLayerTableRecord
            {
                Name = definition.Name,
                Color = GrxCAD.Colors.Color.FromColorIndex(GrxCAD.Colors.ColorMethod.ByAci, definition.ColorIndex)
            };

            // Add puts the record in the table, and AddNewlyCreatedDBObject gives it to the
            // transaction so a commit keeps it and an abort discards it; both calls are needed.
            layerTable.Add(layerRecord);
            transaction.AddNewlyCreatedDBObject(layerRecord, true);
            return true;
        }

        /// <summary>
        /// Every block table record is scanned, not just model space, so entities inside block
        /// definitions and layouts also mark their layers as used.
        /// </summary>
        private static HashSet<string> CollectUsedLayerNames(GrxDatabase database, GrxTransaction transaction)
        {
            HashSet<string> usedLayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            GrxBlockTable blockTable = transaction.GetObject(database.BlockTableId, GrxOpenMode.ForRead) as GrxBlockTable;
            if (blockTable == null)
            {
                return usedLayerNames;
            }

            foreach (GrxObjectId blockId in blockTable)
            {
                GrxBlockTableRecord blockRecord = transaction.GetObject(blockId, GrxOpenMode.ForRead, false) as GrxBlockTableRecord;
                if (blockRecord == null)
                {
                    continue;
                }

                foreach (GrxObjectId entityId in blockRecord)
                {
                    GrxEntity entity = transaction.GetObject(entityId, GrxOpenMode.ForRead, false) as GrxEntity;
                    // Non-entity objects, erased entities and entities with blank layer names
                    // contribute nothing.
                    if (entity == null || entity.IsErased || string.IsNullOrWhiteSpace(entity.Layer))
                    {
                        continue;
                    }

                    usedLayerNames.Add(entity.Layer);
                }
            }

            return usedLayerNames;
        }

        private static string GetLayerNameById(GrxTransaction transaction, GrxObjectId layerId)
        {
            // A null transaction or null id gives an empty string, as does an id that does not
            // open as a layer record; callers compare against it without null checks.
            if (transaction == null || layerId.IsNull)
            {
                return string.Empty;
            }

            GrxLayerTableRecord layerRecord = transaction.GetObject(layerId, GrxOpenMode.ForRead, false) as GrxLayerTableRecord;
            return layerRecord?.Name ?? string.Empty;
        }

        /// <summary>
        /// Maps a layer color to a positive ACI index: a null color or a ColorIndex of zero or
        /// below gives 7, while index 1 stays 1.
        /// </summary>
        private static short ResolveColorIndex(GrxCAD.Colors.Color color)
        {
            if (color == null)
            {
                return 7;
            }

            return color.ColorIndex > 0 ? color.ColorIndex : (short)7;
        }

        private static bool TurnOffLayerInternal(GrxDatabase database, GrxTransaction transaction, string targetLayerName)
        {
            GrxLayerTable layerTable = transaction.GetObject(database.LayerTableId, GrxOpenMode.ForRead) as GrxLayerTable;
            if (layerTable == null || !layerTable.Has(targetLayerName))
            {
                return false;
            }

            // The target is opened for write before the current-layer check, so a failed fallback
            // below leaves it unchanged only because the caller does not commit.
            GrxLayerTableRecord layerRecord = transaction.GetObject(layerTable[targetLayerName], GrxOpenMode.ForWrite, false) as GrxLayerTableRecord;
            if (layerRecord == null)
            {
                return false;
            }

            // 当前层不能关掉，先把活动层切走。
            if (string.Equals(GetLayerNameById(transaction, database.Clayer), targetLayerName, StringComparison.OrdinalIgnoreCase))
            {
                // When the target is the current layer, another layer must become current first;
                // if no fallback exists, the method fails and the target stays on.
                string fallbackLayerName = FindFallbackCurrentLayerName(layerTable, transaction, targetLayerName);
                if (string.IsNullOrWhiteSpace(fallbackLayerName))
                {
                    return false;
                }

                GrxLayerTableRecord fallbackLayerRecord = transaction.GetObject(layerTable[fallbackLayerName], GrxOpenMode.ForWrite, false) as GrxLayerTableRecord;
                if (fallbackLayerRecord == null)
                {
                    return false;
                }

                // The fallback is turned on and thawed so it can take over as current. For
                // example, turning off current layer "A" makes "0" current when "0" exists.
                if (fallbackLayerRecord.IsOff)
                {
                    fallbackLayerRecord.IsOff = false;
                }

                if (fallbackLayerRecord.IsFrozen)
                {
                    fallbackLayerRecord.IsFrozen = false;
                }

                database.Clayer = fallbackLayerRecord.ObjectId;
            }

            // Only IsOff is set on the target, and its frozen and locked states stay as they were.
            layerRecord.IsOff = true;
            return true;
        }

        private static bool IsolateLayerInternal(GrxDatabase database, GrxTransaction transaction, string targetLayerName)
        {
            GrxLayerTable layerTable = transaction.GetObject(database.LayerTableId, GrxOpenMode.ForRead) as GrxLayerTable;
            if (layerTable == null || !layerTable.Has(targetLayerName))
            {
                return false;
            }

            GrxLayerTableRecord targetRecord = transaction.GetObject(layerTable[targetLayerName], GrxOpenMode.ForWrite, false) as GrxLayerTableRecord;
            if (targetRecord == null)
            {
                return false;
            }

            // A dependent target is not thawed or made current, so the existing current layer
            // stays current and also stays visible in the loop below.
            if (!targetRecord.IsDependent)
            {
                if (targetRecord.IsOff)
                {
                    targetRecord.IsOff = false;
                }

                if (targetRecord.IsFrozen)
                {
                    targetRecord.IsFrozen = false;
                }

                database.Clayer = targetRecord.ObjectId;
            }

            // The current name is read after the possible switch, so when the target became
            // current the two names are the same.
            string currentLayerName = GetLayerNameById(transaction, database.Clayer);
            foreach (GrxObjectId layerId in layerTable)
            {
                GrxLayerTableRecord layerRecord = transaction.GetObject(layerId, GrxOpenMode.ForWrite, false) as GrxLayerTableRecord;
                if (layerRecord == null)
                {
                    continue;
                }

                bool shouldStayVisible = string.Equals(layerRecord.Name, targetLayerName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(layerRecord.Name, currentLayerName, StringComparison.OrdinalIgnoreCase);
                // Every layer is written: the target and the current layer end up on, and all
                // others off. For example, with layers 0 (current), A and B, isolating A makes A
                // current, turns A on, and turns off 0 and B; frozen flags on other layers are not
                // touched.
                layerRecord.IsOff = !shouldStayVisible;
            }

            return true;
        }

        /// <summary>
        /// Prefers "0" unless it is the excluded name; otherwise it returns the first non-dependent
        /// layer in table order other than the excluded one, and null when none qualifies.
        /// </summary>
        private static string FindFallbackCurrentLayerName(GrxLayerTable layerTable, GrxTransaction transaction, string excludedLayerName)
        {
            if (layerTable.Has("0") && !string.Equals("0", excludedLayerName, StringComparison.OrdinalIgnoreCase))
            {
                return "0";
            }

            foreach (GrxObjectId layerId in layerTable)
            {
                // The fallback found here may be off or frozen; TurnOffLayerInternal turns it on
                // and thaws it before making it current.
                GrxLayerTableRecord layerRecord = transaction.GetObject(layerId, GrxOpenMode.ForRead, false) as GrxLayerTableRecord;
                if (layerRecord == null || layerRecord.IsDependent)
                {
                    continue;
                }

                if (string.Equals(layerRecord.Name, excludedLayerName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return layerRecord.Name;
            }

            return null;
        }
    }
}
